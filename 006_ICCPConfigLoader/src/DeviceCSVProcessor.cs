using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using static ICCPConfigLoader.Common;
using static ICCPConfigLoader.Settings;
using static ICCPConfigLoader.TableOperations.DeviceOperations;
using static ICCPConfigLoader.TableOperations.MeasurementOperations;

namespace ICCPConfigLoader;

/// <summary>
/// Processes the configured device and its tag map CSV into openMIC device + measurement records.
/// </summary>
public static class DeviceCSVProcessor
{
    /// <summary>
    /// Keyed by the first four characters of the mapped ICCP data type, ignoring case. "Real" and
    /// "Disc" both become analog (ALOG) points and "Stat" becomes digital (DIGI). Any other prefix
    /// aborts the load.
    /// </summary>
    private static readonly Dictionary<string, string> s_mapTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Real"] = "ALOG",
        ["Stat"] = "DIGI",
        ["Disc"] = "ALOG"
    };

    /// <summary>
    /// Validates the configured DeviceName, processes it, and registers the resulting acronym against the shared
    /// state so a later AdapterInitializer pass can init it.
    /// </summary>
    /// <param name="processParams">Context shared across the load.</param>
    public static void ProcessDevice(ProcessParameters processParams)
    {
        Settings settings = processParams.Settings;
        string deviceName = settings.DeviceName;

        if (string.IsNullOrWhiteSpace(deviceName))
        {
            Console.WriteLine("ERROR: DeviceName setting is empty -- nothing to process.");
            return;
        }

        // Only a device whose record was obtained is queued for the later init pass.
        string? acronym = ProcessDevice(processParams, deviceName, settings.DeviceConnectionString, settings.TagMapFileName);

        if (acronym is not null)
            processParams.ProcessedAcronyms.Add(acronym);
    }

    /// <summary>
    /// Creates/updates one device record and processes its tag map CSV, cleaning up unreferenced measurements after.
    /// </summary>
    /// <param name="processParams">Context shared across the load - connection, lookup caches, settings.</param>
    /// <param name="deviceName">Configured device name used for the row's Name field.</param>
    /// <param name="connectionString">Device connection string written to the row's ConnectionString column.</param>
    /// <param name="tagMapFileName">Path to the tag map CSV to process.</param>
    /// <returns>The processed device's acronym, or <c>null</c> when the device record could not be obtained.</returns>
    private static string? ProcessDevice(ProcessParameters processParams, string deviceName, string connectionString, string tagMapFileName)
    {
        // The cleaned acronym keys the device cache and prefixes every signal reference and
        // default point ID.
        string acronym = GetCleanIdentifier(deviceName);

        Console.WriteLine();
        Console.WriteLine(">> Processing device: " + deviceName);

        // Find existing device record
        processParams.DeviceByAcronym.TryGetValue(acronym, out Device? deviceRecord);

        deviceRecord = GetDeviceRecord(
            processParams.DeviceTable,
            processParams.NodeID,
            processParams.HistorianID,
            processParams.ProtocolID,
            acronym,
            deviceName,
            connectionString,
            processParams.Settings.DefaultEnableDevices,
            deviceRecord);

        if (deviceRecord == null)
            return null;

        // Caches the returned record, so later lookups by this acronym find it.
        processParams.DeviceByAcronym[acronym] = deviceRecord;

        // Read the CSV up front so progress output can report totals
        List<TagMapRow> tagMapRows = ReadTagMapCSV(processParams, tagMapFileName);
        int count = tagMapRows.Count;

        Console.WriteLine($"      Processing tag map \"{Path.GetFileName(tagMapFileName)}\" with {count:N0} rows...");

        // Build/update measurement rows, tracking which signal references to keep

        processParams.KeptSignalReferences.Clear();

        // Kept references were cleared just above, so only this pass decides which measurements
        // survive cleanup. Indexes restart at zero on every load, so references follow row order:
        // the third digital row is always DV3. Inserting a row shifts the reference of every later
        // row of its kind.
        Dictionary<string, int> indexes = new Dictionary<string, int>()
        {
            ["digitalIndex"] = 0,
            ["analogIndex"] = 0
        };

        DateTime reportedProgress = DateTime.UtcNow;
        DateTime lastEstimation = DateTime.UtcNow;
        // The stopwatch is stopped while progress prints, so totalElapsedSeconds counts only
        // row-processing time.
        Stopwatch stopWatch = Stopwatch.StartNew();
        double totalElapsedSeconds = 0D;
        int affectedCount = 0;
        int rowCount = 0;
        List<(string Tag, string DataType)> includedPoints = [];

        foreach (TagMapRow tagMapRow in tagMapRows)
        {
            (string tag, string dataType, bool wasAffected) = ProcessTagMapCSVRow(processParams, tagMapRow, deviceRecord, indexes);

            // Rows skipped for an unmapped data type return empty strings and are left out of the
            // config rewrite.
            if (!string.IsNullOrEmpty(tag) && !string.IsNullOrEmpty(dataType))
                includedPoints.Add((tag, dataType));

            rowCount++;

            if (wasAffected)
                affectedCount++;

            // Report progress at most every two seconds
            if ((DateTime.UtcNow - reportedProgress).TotalSeconds < 2.0D)
                continue;

            stopWatch.Stop();
            totalElapsedSeconds += stopWatch.Elapsed.TotalSeconds;

            int remainingCount = count - rowCount;

            // The loop only runs when count is at least 1, so the percentage never divides by
            // zero.
            Console.WriteLine($"         >> Processed {rowCount:N0} of {count:N0} ICCP measurement definitions, {(double)rowCount / count * 100.0D:F2}% complete...");

            // The remaining-time estimate prints at most every 30 s, and only on a 2-second
            // progress tick.
            if ((DateTime.UtcNow - lastEstimation).TotalSeconds >= 30.0D)
            {
                string remainingTime;

                // The estimate is time per affected row, not per processed row, times the rows
                // left. For example, 60 s over 300 affected rows with 900 rows left gives 180 s.
                if (affectedCount > 0 && totalElapsedSeconds > 0.0D)
                    remainingTime = Gemstone.Units.Time.ToElapsedTimeString(totalElapsedSeconds / affectedCount * remainingCount);
                else
                    remainingTime = "calculating...";

                if (remainingCount > 0)
                    Console.WriteLine(Environment.NewLine + "         Estimated time remaining: " + remainingTime + Environment.NewLine);

                lastEstimation = DateTime.UtcNow;
            }

            reportedProgress = DateTime.UtcNow;
            stopWatch = Stopwatch.StartNew();
        }

        Console.WriteLine($"      Done! Processed {rowCount:N0} ICCP measurement definitions");

        // Purge measurements no longer referenced by this device
        Console.WriteLine("\n      Checking for unreferenced DIGI measurements...");

        // Cleanup runs only after every row is processed, so KeptSignalReferences holds this
        // load's full set. DIGI and ALOG are purged separately by signal type ID.
        RemoveUnreferencedMeasurements(
            processParams.Connection,
            processParams.MeasurementBySignalReference,
            processParams.KeptSignalReferences,
            deviceRecord.ID,
            processParams.SignalTypeIDs["DIGI"],
            "DIGI");

        Console.WriteLine("\n      Checking for unreferenced ALOG measurements...");

        RemoveUnreferencedMeasurements(
            processParams.Connection,
            processParams.MeasurementBySignalReference,
            processParams.KeptSignalReferences,
            deviceRecord.ID,
            processParams.SignalTypeIDs["ALOG"],
            "ALOG");

        // When no points were produced, the config file is left untouched.
        if (processParams.Settings.UpdateICCPConfig && includedPoints.Count > 0)
        {
            Console.WriteLine($"      Updating ICCP configuration file with {includedPoints.Count:N0} data values...");

            ICCPConfigUpdater.UpdateICCPConfig(processParams, includedPoints);

            Console.WriteLine("      Done! Updated ICCP configuration file.");
        }

        return acronym;
    }

    /// <summary>
    /// Parses the tag map CSV into rows using the column names from settings.
    /// </summary>
    /// <param name="processParams">Context shared across the load - settings and tag map path.</param>
    /// <param name="tagMapPath">Path to the tag map CSV.</param>
    /// <returns>Parsed rows in file order, or an empty list when the CSV does not exist.</returns>
    private static List<TagMapRow> ReadTagMapCSV(ProcessParameters processParams, string tagMapPath)
    {
        List<TagMapRow> rows = [];
        Settings settings = processParams.Settings;

        // A missing file is not an error here; the device is processed with zero rows.
        if (!File.Exists(tagMapPath))
            return rows;

        using StreamReader reader = new StreamReader(tagMapPath);

        string? csvHeaders = reader.ReadLine();

        // Without a header row there are no columns to map, so treat the file as empty
        if (csvHeaders == null)
            return rows;

        string[] csvHeaderValues = ParseCSVLine(csvHeaders);

        while (true)
        {
            string? csvRow = reader.ReadLine();

            if (csvRow == null)
                break;

            // A row counts as a comment only when the raw line begins with CommentChar; a leading
            // space makes it data.
            if (csvRow.StartsWith(settings.CommentChar))
                continue;

            string[] csvRowValues = ParseCSVLine(csvRow);
            Dictionary<string, string> keyValuePairs = new Dictionary<string, string>();

            // Cells pair with headers by position, and extra cells or extra headers are ignored. A
            // repeated header name keeps the last column's value.
            for (int i = 0; i < csvHeaderValues.Length && i < csvRowValues.Length; i++)
                keyValuePairs[csvHeaderValues[i].Trim()] = csvRowValues[i].Trim();

            // Surrounding single quotes are stripped, so 'PT01' becomes PT01. Rows without a tag
            // are dropped.
            string tagName = string.IsNullOrEmpty(settings.ColTagName) || !keyValuePairs.TryGetValue(settings.ColTagName, out string? tagNameCell)
                ? ""
                : tagNameCell?.Trim().Trim('\'') ?? "";

            if (string.IsNullOrEmpty(tagName))
                continue;

            string csvDataType = string.IsNullOrEmpty(settings.ColDataType) || !keyValuePairs.TryGetValue(settings.ColDataType, out string? dataTypeCell)
                ? ""
                : dataTypeCell?.Trim() ?? "";

            string outputName = string.IsNullOrEmpty(settings.ColOutputName) || !keyValuePairs.TryGetValue(settings.ColOutputName, out string? outputNameCell)
                ? ""
                : outputNameCell?.Trim() ?? "";

            string signalId = string.IsNullOrEmpty(settings.ColSignalID) || !keyValuePairs.TryGetValue(settings.ColSignalID, out string? signalIdCell)
                ? ""
                : signalIdCell?.Trim() ?? "";

            // "VMD" applies only when the scope column is unset or absent. A present but blank
            // cell still goes through ExtractScope.
            string scope = !string.IsNullOrEmpty(settings.ColScope) && keyValuePairs.TryGetValue(settings.ColScope, out string? scopeCell)
                ? ExtractScope(scopeCell ?? "")
                : "VMD";

            rows.Add(new TagMapRow
            {
                TagName = tagName,
                OutputName = outputName,
                CsvDataType = csvDataType,
                SignalID = signalId,
                Scope = scope
            });
        }

        return rows;
    }

    /// <summary>
    /// Builds an ICCP device tag map key/value pair from one CSV row.
    /// </summary>
    /// <param name="processParams">Context shared across the load - settings, lookup caches, pending inserts.</param>
    /// <param name="tagMapRow">Parsed CSV row to process.</param>
    /// <param name="deviceRecord">Target openMIC device record.</param>
    /// <param name="indexes">Running analog/digital index counters that this method increments per measurement.</param>
    /// <returns>Tag name, ICCP data type, and whether the measurement record was created or updated.</returns>
    private static (string TagName, string DataType, bool MeasurementCreatedOrUpdated) ProcessTagMapCSVRow(ProcessParameters processParams, TagMapRow tagMapRow, Device deviceRecord, Dictionary<string, int> indexes)
    {
        string tagName = tagMapRow.TagName;
        string tag = GetCleanIdentifier(tagName);
        string csvDataType = tagMapRow.CsvDataType;

        // Unmapped types leave the row before any index is incremented, so a skipped row consumes
        // no DV or AV number. Only non-empty unmapped types are reported.
        if (!processParams.DataTypeMap.TryGetValue(csvDataType, out string? dataType))
        {
            if (!string.IsNullOrEmpty(csvDataType))
                Console.WriteLine("     ERROR: undefined CSV data type \"" + csvDataType + "\" encountered for device - row skipped");

            return ("", "", false);
        }

        // First four chars derive the signal type; anything outside Real/Stat/Disc is a setup error
        string mapTypePrefix = dataType.Length >= 4 ? dataType[..4] : dataType;

        if (!s_mapTypes.TryGetValue(mapTypePrefix, out string? mapType))
            throw new Exception($"Invalid ICCP data type \"{dataType}\" defined for \"{csvDataType}\" in DataTypeMap setting");

        string mapIndex;
        int mapIndexValue;

        // Analog and digital counters are separate, so DV1 and AV1 can both exist for one device.
        if (mapType == "DIGI")
        {
            indexes["digitalIndex"]++;
            mapIndexValue = indexes["digitalIndex"];
            mapIndex = "DV";
        }
        else
        {
            indexes["analogIndex"]++;
            mapIndexValue = indexes["analogIndex"];
            mapIndex = "AV";
        }

        // OutputName column first, tag+index fallback when empty
        string pointId = string.IsNullOrEmpty(tagMapRow.OutputName)
            ? $"{processParams.CompanyAcronym}_{deviceRecord.Acronym}-{tag}:{mapType}{mapIndexValue}"
            : GetCleanIdentifier(tagMapRow.OutputName);

        // This reference keys the existing-measurement lookup. For example, device ACR's second
        // digital row gives "ACR-DV2", and its default point ID for tag "pt 1" ends
        // "_ACR-PT_1:DIGI2".
        string signalReference = $"{deviceRecord.Acronym}-{mapIndex}{mapIndexValue}";

        string scope = tagMapRow.Scope;

        // Type letter is ToUpper'd so lowercase source types like "real" still produce "Real" not "real".
        string description = $"{deviceRecord.Name} {char.ToUpper(dataType[0])}{dataType[1..]} {tagName} in {scope} scope -- {mapType} {mapIndexValue}";
        string? signalId = tagMapRow.SignalID;

        if (!string.IsNullOrEmpty(signalId))
            description += ", ID: " + signalId;

        // Non-VMD scopes prefix the alternate tag
        string scopePrefix = scope == "VMD" ? "" : scope + "/";
        // Braces are doubled in the interpolated string, and the raw tag name is used, not the
        // cleaned one. For example, PT01 of type Real gives ICCP{S1/PT01:Real} in scope S1 and
        // ICCP{PT01:Real} in VMD.
        string alternateTag = $"ICCP{{{scopePrefix}{tagName}:{dataType}}}";

        processParams.MeasurementBySignalReference.TryGetValue(signalReference, out Measurement? measurementRecord);

        (Measurement? newMeasurementRecord, bool affected) = GetMeasurementRecord(
            processParams.MeasurementTable,
            deviceRecord.ID,
            deviceRecord.HistorianID,
            processParams.SignalTypeIDs[mapType],
            pointId,
            alternateTag,
            signalReference,
            1.0D,
            description,
            signalId,
            measurementRecord,
            processParams.PendingMeasurementInserts);

        // A null result is neither cached nor added to the kept references.
        if (newMeasurementRecord != null)
        {
            // Keep all measurement records for later cleanup
            processParams.MeasurementBySignalReference[signalReference] = newMeasurementRecord;
            processParams.KeptSignalReferences.Add(signalReference);
        }

        // Returns the raw tag and the mapped ICCP type, not the CSV token; the config rewrite
        // writes these as ObjName and DataType.
        return (tagName, dataType, affected);
    }
}
