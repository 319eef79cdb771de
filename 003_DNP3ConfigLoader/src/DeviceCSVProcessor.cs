/*
 * Reads a device CSV and, for each device row, creates or reuses the device record, writes a comms
 * XML file and a mapping XML file for it, and upserts its measurements from that device's tag map
 * CSV. ProcessDeviceCSV drives the loop and prints progress. ProcessDeviceCSVRow handles one
 * device, calling ProcessTagMapCSVRow for each tag map row; that method in turn creates the
 * intermediate, quality-flag and adapter records that concatenation, bit inversion and flag
 * publishing need. All state is shared through the ProcessParameters instance: lookup
 * dictionaries, pending insert lists, kept point tags and action logs. Pending device inserts must
 * be flushed before a device's ID is used. Pending measurement inserts must be flushed before the
 * mapping XML reads measurement IDs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace DNP3ConfigLoader;

/// <summary>
/// Stateless processor; every piece of mutable state it touches lives in the ProcessParameters
/// passed into each call.
/// </summary>
public static class DeviceCSVProcessor
{
    #region [ Processor ]

    /// <summary>
    /// Runs the whole device pass. Devices are handled one at a time, and only devices that finish
    /// without being skipped add to the progress counters and to ProcessedAcronyms.
    /// </summary>
    public static void ProcessDeviceCSV(ProcessParameters processParams)
    {
        // All device rows are read into memory first, so rowCount is known and can serve as the
        // denominator for the progress and time estimates.
        List<CIMDevice> cimDevices = ReadDeviceCSV(processParams.Settings.DeviceCSVFilePath, processParams.Settings.CommentChar);
        int rowCount = cimDevices.Count;

        Console.WriteLine($"\nProcessing device CSV file \"{processParams.Settings.DeviceCSVFilePath}\" with {rowCount:N0} rows...");

        // Process each device row
        int index = 0;
        // Running sums over successfully processed devices only. They feed the per-mapping time
        // average used for the remaining-time estimate.
        double totalElapsedTime = 0.0D;
        int totalTagMapRows = 0;

        foreach (CIMDevice deviceInfo in cimDevices)
        {
            // The stopwatch starts before the row is processed, so the measured time includes file
            // writes, tag map processing and any inserts flushed for this device.
            Stopwatch sw = Stopwatch.StartNew();
            (string? deviceAcronym, int tagMapRowCount) = ProcessDeviceCSVRow(processParams, deviceInfo);

            // A null acronym means the device was skipped. The stopwatch is simply abandoned, and
            // neither index nor the totals advance for that row.
            if (deviceAcronym is null)
                continue;

            sw.Stop();
            totalElapsedTime += sw.Elapsed.TotalSeconds;

            totalTagMapRows += tagMapRowCount;
            index++;

            string estimatedTime;

            if (totalTagMapRows > 0)
            {
                // The estimate assumes the remaining devices average as many tag map rows as the
                // finished ones. Example: 30 s spent on 600 mappings over 3 devices gives 0.05 s
                // per mapping and 200 mappings per device. With 10 rows, 7 remain, so 7 × 200 ×
                // 0.05 = 70 s.
                double averageTimePerMapping = totalElapsedTime / totalTagMapRows;
                double averageMappingsPerIndex = (double)totalTagMapRows / index;

                // The estimated remaining seconds are converted to readable elapsed-time text by
                // the Gemstone time utility.
                estimatedTime = Gemstone.Units.Time.ToElapsedTimeString(averageTimePerMapping * ((rowCount - index) * averageMappingsPerIndex), 2);
            }
            else
            {
                // Until some device has produced tag map rows, there is no per-mapping rate to
                // extrapolate from, so placeholder text is shown instead.
                estimatedTime = "calculating...";
            }

            Console.WriteLine("\nProcessing complete for " + deviceAcronym + "\n");
            Console.WriteLine($"{index:N0} out of {rowCount:N0} CSV device rows processed, {(double)index / rowCount * 100.0D:F2}% complete...");
            Console.WriteLine($"{totalTagMapRows:N0} total tag map rows processed");

            // The estimate is printed only while device rows remain after this one.
            if (rowCount - index > 0)
                Console.WriteLine("Estimated time remaining: " + estimatedTime);

            Console.WriteLine();
            Console.WriteLine(new string('-', 80));

            // The device acronym is recorded here only after its row fully succeeded. Adapter
            // names used by its points were already added to the same collection during tag map
            // processing.
            processParams.ProcessedAcronyms.Add(deviceAcronym);
        }
    }

    /// <summary>
    /// Parses the device CSV into CIMDevice objects. The first line must be a header; later rows
    /// are matched to columns by header name, so column order does not matter. An empty file
    /// returns an empty list.
    /// </summary>
    private static List<CIMDevice> ReadDeviceCSV(string csvPath, char commentChar)
    {
        List<CIMDevice> cimDevices = [];

        using StreamReader reader = new(csvPath);

        // A file with no lines at all has no header, so there are no devices.
        string? headerRow = reader.ReadLine();
        if (headerRow is null)
            return cimDevices;

        string[] headers = Common.ParseCSVLine(headerRow);

        string? rowText;

        while ((rowText = reader.ReadLine()) is not null)
        {
            // Rows whose first character is the configured comment character or a semicolon are
            // dropped here, before any parsing.
            if (rowText.StartsWith(commentChar) || rowText.StartsWith(';'))
                continue;

            string[] values = Common.ParseCSVLine(rowText);
            Dictionary<string, string> rowData = [];

            // Values are paired with headers only up to the shorter of the two arrays. Extra
            // values are ignored, and missing trailing columns are left absent so the defaults
            // below apply. If a header name appears twice, the later column wins.
            for (int i = 0; i < headers.Length && i < values.Length; i++)
                rowData[headers[i].Trim()] = values[i].Trim();

            // Name is the only required column. Rows without it, or with a blank name, are
            // silently dropped.
            if (!rowData.TryGetValue(nameof(CIMDevice.Name), out string? deviceName) || string.IsNullOrWhiteSpace(deviceName))
                continue;

            // Defaults apply only when a column is absent: Substation falls back to the device
            // name, and the other fields fall back to empty strings. A Substation column that is
            // present but blank stays blank here and is replaced later when the device record is
            // built.
            cimDevices.Add(new CIMDevice
            {
                Name = deviceName,
                Substation = rowData.GetValueOrDefault(nameof(CIMDevice.Substation), deviceName) ?? deviceName,
                Connection = rowData.GetValueOrDefault(nameof(CIMDevice.Connection), "") ?? "",
                TagMapFileName = rowData.GetValueOrDefault(nameof(CIMDevice.TagMapFileName), "") ?? ""
            });
        }

        return cimDevices;
    }

    /// <summary>
    /// Processes one device end to end. It gets or creates the device record, ensures the record
    /// has a real ID, writes the comms file, processes the tag map rows, prunes unreferenced
    /// measurements, then writes the mapping file and records reassignments. It returns a null
    /// acronym when the device is skipped; otherwise it returns the acronym and the number of tag
    /// map rows iterated.
    /// </summary>
    private static (string? deviceAcronym, int tagMapRowCount) ProcessDeviceCSVRow(ProcessParameters processParams, CIMDevice deviceInfo)
    {
        string cimDeviceName = deviceInfo.Name;

        // A name can still begin with one of these characters, for example when the Name column is
        // not the first column of the row. The row is then treated as commented out, and its
        // acronym is built from the name without that first character.
        if (cimDeviceName.StartsWith('#') || cimDeviceName.StartsWith(';')) // Commented out with hash or semicolon
        {
            string normalName = cimDeviceName[1..];
            Console.WriteLine(">> Skipping device: " + normalName + " -- row commented out in CSV file");
            // Skipped acronyms get the same "-DNP3" suffix as processed ones, so the two lists can
            // be compared directly.
            processParams.SkippedDeviceAcronyms.Add($"{Common.GetCleanIdentifier(normalName)}-DNP3");
            return (null, 0);
        }

        // Both output file names and the database acronym are derived from this acronym.
        string deviceAcronym = $"{Common.GetCleanIdentifier(cimDeviceName)}-DNP3";

        Console.WriteLine();
        Console.WriteLine(">> Processing device: " + cimDeviceName);

        // The output directory is joined by plain concatenation, so it must already end with a
        // path separator.
        string commsFile = processParams.OutputDirectory + deviceAcronym + "-config.xml";
        string mappingFile = processParams.OutputDirectory + deviceAcronym + "-mapping.xml";

        // Forward slashes in the embedded file paths become backslashes. The tripled braces around
        // PollingIntervals emit one literal pair of braces around the configured value.
        string connectionString = $"CommsFilePath={commsFile.Replace('/', '\\')}; " +
                                  $"MappingFilePath={mappingFile.Replace('/', '\\')}; " +
                                  $"MapQualityToStateFlags={processParams.Settings.MapQualityToStateFlags.ToString().ToLowerInvariant()}; " +
                                  $"PublishFlagsAsSeparateMeasurements={processParams.Settings.PublishFlagsAsSeparateMeasurements.ToString().ToLowerInvariant()}; " +
                                  $"TagMatchPattern={processParams.Settings.TagMatchPattern}; " +
                                  $"QualityTagSuffix={processParams.Settings.QualityTagSuffix}; " +
                                  $"PollingIntervals={{{processParams.Settings.PollingIntervals}}}";

        // Handles a Substation column that is present but blank, which ReadDeviceCSV leaves empty
        // instead of defaulting.
        string dataSubstation = string.IsNullOrWhiteSpace(deviceInfo.Substation) ? cimDeviceName : deviceInfo.Substation;

        // The cached device for this acronym, or null if there is none. It is passed on so an
        // existing record can be reused instead of looked up again.
        processParams.DeviceByAcronym.TryGetValue(deviceAcronym, out Device? currentDevice);

        Device? deviceRecord = DNP3ConfigLoader.TableOperations.DeviceOperations.GetDeviceRecord(processParams.DeviceTable, processParams.NodeID, processParams.HistorianID, processParams.ProtocolID, deviceAcronym, dataSubstation, connectionString, processParams.Settings.DefaultEnableDevices, out DNP3ConfigLoader.TableOperations.TableAction deviceAction, currentDevice, processParams.PendingDeviceInserts);

        // No record means the device cannot be configured. It is listed as skipped, and nothing is
        // written for it.
        if (deviceRecord is null)
        {
            processParams.SkippedDeviceAcronyms.Add(deviceAcronym);
            return (null, 0);
        }

        processParams.ProcessedDeviceAcronyms.Add(deviceAcronym);
        processParams.DeviceActions.Add((deviceAcronym, deviceAction));
        // The cache is updated so later lookups in this run see the record that was just chosen.
        processParams.DeviceByAcronym[deviceAcronym] = deviceRecord;

        // An ID of zero marks a record that is still only queued for insertion. Flushing the
        // pending device inserts through the open connection is the step that can give it a real
        // ID.
        if (deviceRecord.ID == 0)
            DNP3ConfigLoader.TableOperations.DeviceOperations.FlushPendingInserts(processParams.Connection,
                processParams.PendingDeviceInserts, processParams.DeviceByAcronym);

        // This repeats the check after the flush, on the same record object, to see whether the
        // flush assigned an ID.
        if (deviceRecord.ID == 0)
        {
            // Skip the device entirely rather than write mapping rows keyed by a device ID of zero
            string failure = $"Device \"{deviceAcronym}\" has no ID after flush -- skipping device to avoid ambiguous measurement identity";
            Console.WriteLine("     ERROR: " + failure);
            processParams.Warnings.Add(failure);
            // The acronym moves from the processed list to the skipped list so the run summary
            // counts it only once.
            processParams.ProcessedDeviceAcronyms.Remove(deviceAcronym);
            processParams.SkippedDeviceAcronyms.Add(deviceAcronym);
            return (null, 0);
        }

        // Set up XML device configuration file (comms)
        string[] connectionStringTokens = deviceInfo.Connection.Split(':');
        // The Connection column is read as host:port. An empty host falls back to the loopback
        // address, a missing port falls back to the configured default DNP3 port, and any further
        // colon-separated tokens are ignored.
        string ipAddress = connectionStringTokens.Length > 0 && !string.IsNullOrWhiteSpace(connectionStringTokens[0]) ? connectionStringTokens[0] : "127.0.0.1";
        string port = connectionStringTokens.Length > 1 ? connectionStringTokens[1] : processParams.Settings.DefaultDNP3Port.ToString();

        // The comms file is rebuilt from the template each run and overwrites any existing file at
        // that path.
        string commsFileText = processParams.DeviceTemplate.Replace("{HostIP}", ipAddress).Replace("{Port}", port);
        File.WriteAllText(commsFile, commsFileText);

        // Set up XML device mapping file (runtime) - this file is written at the end, after keep/remove bookkeeping
        // and reassignment diff have recorded the complete before/after picture.
        Dictionary<(string MapType, int DNPIndex), int> previousMappings = MappingDiff.ReadExisting(mappingFile, processParams.Warnings);

        // Process points from tag map CSV
        string tagMapPath = deviceInfo.TagMapFileName;

        // This uses the same case-insensitive comparer as s_mapTypes, so a map type accepted from
        // the CSV in any letter case indexes straight into mapSections.
        Dictionary<string, List<IndexMapping>> mapSections = new(s_mapTypes.Comparer);

        // Create separate mapping sets by type for each section
        foreach (string? mapType in s_mapTypes.Keys)
            mapSections[mapType] = [];

        // A missing tag map file yields no rows. The device then gets a mapping file with no
        // sections, and KeptPointTags stays empty for the checks below.
        List<TagMapRow> tagMapRows = ReadTagMapCSV(tagMapPath, processParams.Settings.CommentChar);
        int tagCount = tagMapRows.Count;

        Console.WriteLine($"      Processing tag map \"{Path.GetFileName(tagMapPath)}\" with {tagCount:N0} rows...");

        // Kept tags are collected per device, because the unreferenced-measurement checks below
        // are scoped to this device's ID.
        processParams.KeptPointTags.Clear();

        int index = 0;

        DateTime lastTagUpdate = DateTime.Now;

        foreach (TagMapRow tagMapRow in tagMapRows)
        {
            List<string> adapterNames = ProcessTagMapCSVRow(processParams, tagMapRow, deviceRecord, mapSections);
            // Names of shared and per-point adapters join the processed acronyms. Duplicates from
            // many rows collapse in the set.
            processParams.ProcessedAcronyms.UnionWith(adapterNames);

            index++;

            // Display processing progress every 2 seconds
            if ((DateTime.Now - lastTagUpdate).TotalSeconds >= 2.0D)
            {
                // This line runs only inside the row loop, so tagCount is at least one and the
                // division is safe.
                Console.WriteLine($"         >> Processed {index:N0} tag map rows so far, {(double)index / tagCount * 100.0D:F2}% complete...");
                lastTagUpdate = DateTime.Now;
            }
        }

        Console.WriteLine($"      Done! Processed {index:N0} tag map rows for \"{Path.GetFileName(tagMapPath)}\"");

        // Finalize new measurement identities before the mapping XML reads measurement IDs
        DNP3ConfigLoader.TableOperations.MeasurementOperations.FlushPendingInserts(processParams.Connection,
            processParams.PendingMeasurementInserts, processParams.MeasurementBySignalID);

        // SignalTypeIDs must contain all three keys. CALC covers the intermediate measurements
        // created for concatenated points.
        foreach (string dataType in new[] { "DIGI", "ALOG", "CALC" })
        {
            Console.WriteLine($"\n      Checking for unreferenced {dataType} measurements...");

            // Remove unused points from measurement table for specific device and type
            processParams.MeasurementActions.AddRange(
                DNP3ConfigLoader.TableOperations.MeasurementOperations.RemoveUnreferencedMeasurements(
                    processParams.Connection,
                    processParams.MeasurementTable,
                    processParams.MeasurementBySignalReference,
                    processParams.MeasurementBySignalID,
                    processParams.MeasurementByDeviceAndPointTag,
                    processParams.MeasurementByDeviceID,
                    processParams.KeptPointTags,
                    deviceRecord.ID,
                    processParams.SignalTypeIDs[dataType],
                    dataType,
                    processParams.Settings.OrphanHandling));
        }

        // Write XML device mapping file (runtime) now that Keep/Remove bookkeeping is complete
        StringBuilder mapSectionsString = new();

        // Sections with no mappings are left out entirely, and each section that remains is
        // wrapped in an element named after its map type.
        foreach ((string mapType, List<IndexMapping> mapping) in mapSections)
        {
            if (mapping.Count == 0)
                continue;

            mapSectionsString.AppendLine($"  <{mapType}Map>");

            // Entries are sorted by DNP index. Because OrderBy is stable, entries with equal
            // indexes keep the order in which rows added them.
            foreach (IndexMapping map in mapping.OrderBy(mapping => mapping.Index))
            {
                // Each entry fills the {ID}, {Source} and {Index} placeholders of the per-index
                // template.
                string indexMapText = processParams.IndexMapTemplate
                    .Replace("{ID}", map.ID.ToString())
                    .Replace("{Source}", map.Source)
                    .Replace("{Index}", map.Index.ToString());

                mapSectionsString.AppendLine(indexMapText);
            }

            mapSectionsString.AppendLine($"  </{mapType}Map>");
        }

        // The previous mappings were read before this point and before the file is overwritten
        // below, so the comparison sees the old file contents against the new sections.
        processParams.Reassignments.AddRange(MappingDiff.Compare(deviceAcronym, previousMappings, mapSections));

        string mappingFileText = processParams.MappingTemplate.Replace("{MapSections}", mapSectionsString.ToString());
        File.WriteAllText(mappingFile, mappingFileText);

        // The count includes every row iterated, including rows that ProcessTagMapCSVRow rejected
        // or skipped.
        return (deviceAcronym, index);
    }

    /// <summary>
    /// Parses a tag map CSV into TagMapRow objects using the same header-by-name pairing as the
    /// device CSV. A missing file or a file with no lines returns an empty list.
    /// </summary>
    private static List<TagMapRow> ReadTagMapCSV(string tagMapPath, char commentChar)
    {
        List<TagMapRow> tagMapRows = [];

        if (!File.Exists(tagMapPath))
            return tagMapRows;

        using StreamReader reader = new(tagMapPath);

        string? headerRow = reader.ReadLine();
        if (headerRow is null)
            return tagMapRows;

        string[] headers = Common.ParseCSVLine(headerRow);

        string? rowText;

        while ((rowText = reader.ReadLine()) is not null)
        {
            // Only the configured comment character is honoured here. Unlike the device CSV, a
            // leading semicolon does not mark a comment.
            if (rowText.StartsWith(commentChar))
                continue;

            string[] values = Common.ParseCSVLine(rowText);
            Dictionary<string, string> rowData = [];

            for (int i = 0; i < headers.Length && i < values.Length; i++)
                rowData[headers[i].Trim()] = values[i].Trim();

            // A row is kept only if it has an integer DNPIndex and a non-blank TagName; anything
            // else is dropped without a message.
            if (!rowData.TryGetValue(nameof(TagMapRow.DNPIndex), out string? dnpIndex))
                continue;

            if (!int.TryParse(dnpIndex, out int dnpIndexValue))
                continue;

            if (!rowData.TryGetValue(nameof(TagMapRow.TagName), out string? tagName) || string.IsNullOrWhiteSpace(tagName))
                continue;

            // Parse optional scaling values
            if (!rowData.TryGetValue(nameof(TagMapRow.Scale), out string? scaleText) || !double.TryParse(scaleText, out double scale))
                scale = 1.0D;

            // Scale and Offset fall back to 1 and 0 when absent or unparsable. Parsing uses the
            // current culture's number format.
            if (!rowData.TryGetValue(nameof(TagMapRow.Offset), out string? offsetText) || !double.TryParse(offsetText, out double offset))
                offset = 0.0D;

            // MapType defaults to binary only when the column is absent; a blank value is kept and
            // later rejected as an invalid map type. Each flag is true only for the text TRUE in
            // any letter case, and every other value counts as false.
            tagMapRows.Add(new TagMapRow
            {
                MapType = rowData.GetValueOrDefault(nameof(TagMapRow.MapType), "binary") ?? "binary",
                DNPIndex = dnpIndexValue,
                TagName = tagName,
                AlternateTag = rowData.GetValueOrDefault(nameof(TagMapRow.AlternateTag), "") ?? "",
                Scale = scale,
                Offset = offset,
                Negate = string.Equals(rowData.GetValueOrDefault(nameof(TagMapRow.Negate), "FALSE"), "TRUE", StringComparison.OrdinalIgnoreCase),
                Concatenate = string.Equals(rowData.GetValueOrDefault(nameof(TagMapRow.Concatenate), "FALSE"), "TRUE", StringComparison.OrdinalIgnoreCase),
                InvertSBit = string.Equals(rowData.GetValueOrDefault(nameof(TagMapRow.InvertSBit), "FALSE"), "TRUE", StringComparison.OrdinalIgnoreCase),
                InvertXBit = string.Equals(rowData.GetValueOrDefault(nameof(TagMapRow.InvertXBit), "FALSE"), "TRUE", StringComparison.OrdinalIgnoreCase)
            });
        }

        return tagMapRows;
    }

    // Find existing calc measurement for point tag or create a new one
    private static Measurement? UpsertIntermediateMeasurement(ProcessParameters processParams, Device deviceRecord, string pointTag, string alternateTag, string signalReference, string description)
    {
        // Intermediate measurements are keyed by device ID and point tag, the same way as regular
        // points, so a rerun finds and reuses them.
        string intermediateMeasurementKey = ProcessParameters.MeasurementKey(deviceRecord.ID, pointTag);
        processParams.MeasurementByDeviceAndPointTag.TryGetValue(intermediateMeasurementKey, out Measurement? currentMeasurement);

        // Intermediate values are stored as CALC signals with unit scale and zero offset. Any
        // cached measurement is passed along so an existing record can be reused.
        Measurement? calcMeasurement = DNP3ConfigLoader.TableOperations.MeasurementOperations.GetMeasurementRecord(processParams.MeasurementTable, deviceRecord.ID, deviceRecord.HistorianID, processParams.SignalTypeIDs["CALC"], pointTag, alternateTag, signalReference, 1.0D, 0.0D, description, out DNP3ConfigLoader.TableOperations.TableAction calcAction, currentMeasurement, processParams.PendingMeasurementInserts);

        if (calcMeasurement is null)
            return null;

        // The record is registered in every lookup and in KeptPointTags, so the CALC pass of the
        // unreferenced check keeps it.
        processParams.MeasurementBySignalReference[signalReference] = calcMeasurement;
        processParams.MeasurementBySignalID[calcMeasurement.SignalID] = calcMeasurement;
        processParams.MeasurementByDeviceAndPointTag[intermediateMeasurementKey] = calcMeasurement;
        DNP3ConfigLoader.TableOperations.MeasurementOperations.Track(processParams.MeasurementByDeviceID, calcMeasurement);
        processParams.MeasurementActions.Add((calcMeasurement, calcAction));
        processParams.KeptPointTags.Add(pointTag);

        return calcMeasurement;
    }

    /// <summary>
    /// Turns one tag map row into a measurement record and index mappings, creating any
    /// intermediate, quality-flag and adapter records the row needs. It returns the names of the
    /// adapters the row uses, and returns early on rows it rejects.
    /// </summary>
    private static List<string> ProcessTagMapCSVRow(ProcessParameters processParams, TagMapRow tagMapRow, Device deviceRecord, Dictionary<string, List<IndexMapping>> mapSections)
    {
        List<string> customAdapters = [];

        string mapType = tagMapRow.MapType;

        // Verify valid map type
        if (!s_mapTypes.TryGetValue(mapType, out string? dataType))
        {
            // A row with an unknown map type contributes nothing: no measurement, no mapping and
            // no adapters.
            Console.WriteLine("     ERROR: invalid map type name \"" + mapType + "\" for device - mapping row skipped");
            return customAdapters;
        }

        // Only the exact type binary, in any letter case, counts as binary here. doubleBitBinary
        // and the status types are digital but do not qualify for concatenation or bit inversion.
        bool isBinaryMap = string.Equals(mapType, "binary", StringComparison.OrdinalIgnoreCase);
        string referencePrefix = dataType == "DIGI" ? "DV" : "AV";

        int dnp3Index = tagMapRow.DNPIndex;
        string pointTag = Common.GetCleanIdentifier(tagMapRow.TagName);

        // Reuse signal reference when the point already exists, otherwise allocate the next one for the device
        string pointLookupKey = ProcessParameters.MeasurementKey(deviceRecord.ID, pointTag);
        processParams.MeasurementByDeviceAndPointTag.TryGetValue(pointLookupKey, out Measurement? prebuiltMeasurement);

        // An existing point keeps its signal reference. A new point takes the next per-device
        // reference, prefixed DV for digitals and AV for everything else.
        string signalReference = string.IsNullOrEmpty(prebuiltMeasurement?.SignalReference)
            ? DNP3ConfigLoader.TableOperations.MeasurementOperations.AllocateSignalReference(
                processParams.SignalReferenceIndexByDevice, deviceRecord.ID, deviceRecord.Acronym, referencePrefix)
            : prebuiltMeasurement.SignalReference;

        int deviceIndex = DNP3ConfigLoader.TableOperations.MeasurementOperations.GetSignalReferenceIndex(signalReference);

        // The numeric part of the signal reference is zero-padded to four digits; for example,
        // index 7 under DIGI becomes DIGI0007.
        string description = deviceRecord.Name + " " + mapType + " " + pointTag + ", DNP3 index: " + dnp3Index + " [" + dataType + deviceIndex.ToString("D4") + "]";

        string tagAlternateTag = tagMapRow.AlternateTag;
        bool negate = tagMapRow.Negate;
        bool concatenate = tagMapRow.Concatenate;
        // The row asks for inversion, but the global settings must also enable it before it takes
        // effect.
        bool invertSBit = tagMapRow.InvertSBit && processParams.Settings.ApplySBitInversion;
        bool invertXBit = tagMapRow.InvertXBit && processParams.Settings.ApplyXBitInversion;

        if (dataType == "ALOG")
        {
            // Limit alternate tag to 16 characters for IEEE C37.118 versions before 2011
            if (processParams.Settings.IEEEC37_118Version < 2011)
                tagAlternateTag = tagAlternateTag.Length > 16 ? tagAlternateTag[..16] : tagAlternateTag.PadRight(16);
        }
        else if (processParams.Settings.IEEEC37_118Version < 2011)
        {
            // Older digital alternate tags take the place of the first 16-character label in a
            // 256-character label block: the tag is padded or cut to 16 characters and followed by
            // the 240 characters of DIGITAL01 through DIGITAL15.
            tagAlternateTag = (tagAlternateTag.Length > 16 ? tagAlternateTag[..16] : tagAlternateTag.PadRight(16)) + DefaultDigitalLabel[16..];
        }

        // Normalize scale and offset
        double measurementScale = tagMapRow.Scale;

        // Negation flips only the scale; the offset is unchanged. For example, scale 2.5 becomes
        // -2.5.
        if (negate)
            measurementScale = -measurementScale;

        double measurementOffset = tagMapRow.Offset;

        Measurement? firstIntermediateMeasurement = null;
        Measurement? secondIntermediateMeasurement = null;

        if (concatenate)
        {
            // Concatenation joins two single bits, at DNP indexes n and n+1, so it is accepted
            // only for binary rows.
            if (!isBinaryMap)
            {
                Console.WriteLine($"     ERROR: concatenation only supported for \"binary\" type - mapping row for \"{pointTag}\" skipped");
                return customAdapters;
            }

            // Find or create intermediate points for low and high bits

            // * Intermediate points suffixed with "!LOW" and "!HIGH" also sorts them adjacently in the measurement grid
            string lowIntermediatePointTag = pointTag + "!LOW";
            string highIntermediatePointTag = pointTag + "!HIGH";
            // The intermediate signal references are built from the acronym and point tag, not
            // from the per-device counter, so they stay stable across runs.
            string lowIntermediateSignalReference = deviceRecord.Acronym + "." + pointTag + "-CV1";
            string highIntermediateSignalReference = deviceRecord.Acronym + "." + pointTag + "-CV2";

            // Only the low intermediate's description carries the flags-source marker, which is
            // what the state flags transfer adapter selects on.
            firstIntermediateMeasurement = UpsertIntermediateMeasurement(
                processParams,
                deviceRecord,
                lowIntermediatePointTag,
                tagAlternateTag + "!LOW",
                lowIntermediateSignalReference,
                $"{deviceRecord.Name} first intermediate {mapType} (low bit) of concatenated measurement for {pointTag}, DNP3 index: {dnp3Index} ({DeviceCSVProcessor.FlagsSource})");

            secondIntermediateMeasurement = UpsertIntermediateMeasurement(
                processParams,
                deviceRecord,
                highIntermediatePointTag,
                tagAlternateTag + "!HIGH",
                highIntermediateSignalReference,
                $"{deviceRecord.Name} second intermediate {mapType} (high bit) of concatenated measurement for {pointTag}, DNP3 index: {dnp3Index + 1}");

            // The description is replaced, not appended to, and it carries the flags-destination
            // marker that pairs this point with its low intermediate in the transfer adapter.
            description = deviceRecord.Name + " concatenated " + pointTag + ", DNP3 indexes: " + dnp3Index + " and " + (dnp3Index + 1) + " [" + dataType + deviceIndex.ToString("D4") + "] (" + DeviceCSVProcessor.FlagsDestination + ")";
        }

        if (invertSBit)
        {
            if (isBinaryMap)
            {
                // This marker text in the description is the filter key the shared S-bit inverter
                // uses to find its input measurements.
                description += " (" + DeviceCSVProcessor.SBitInverted + ")";
            }
            else
            {
                Console.WriteLine($"     WARNING: S-bit inversion only supported for \"binary\" type - S-bit inversion for \"{pointTag}\" skipped");
                // Clearing the flag here stops the adapter from being created or listed further
                // down.
                invertSBit = false;
            }
        }

        if (invertXBit)
        {
            // X-bit inversion requires both binary and concatenation; any other row drops it with
            // a warning.
            if (isBinaryMap && concatenate)
            {
                description += " (" + DeviceCSVProcessor.XBitInverted + ")";
            }
            else
            {
                Console.WriteLine($"     WARNING: X-bit inversion only supported for concatenated \"binary\" type - X-bit inversion for \"{pointTag}\" skipped");
                invertXBit = false;
            }
        }

        // The main record uses the normalized scale and offset and the possibly rewritten
        // alternate tag.
        Measurement? measurementRecord = DNP3ConfigLoader.TableOperations.MeasurementOperations.GetMeasurementRecord(processParams.MeasurementTable, deviceRecord.ID, deviceRecord.HistorianID, processParams.SignalTypeIDs[dataType], pointTag, tagAlternateTag, signalReference, measurementScale, measurementOffset, description, out DNP3ConfigLoader.TableOperations.TableAction pointAction, prebuiltMeasurement, processParams.PendingMeasurementInserts);

        // If no record comes back, the row stops here with no mapping. Any intermediates created
        // above stay registered.
        if (measurementRecord is null)
            return customAdapters;

        // All four lookups and KeptPointTags are updated, so later rows and the unreferenced check
        // see this point.
        processParams.MeasurementBySignalReference[signalReference] = measurementRecord;
        processParams.MeasurementBySignalID[measurementRecord.SignalID] = measurementRecord;
        processParams.MeasurementByDeviceAndPointTag[pointLookupKey] = measurementRecord;
        DNP3ConfigLoader.TableOperations.MeasurementOperations.Track(processParams.MeasurementByDeviceID, measurementRecord);
        processParams.MeasurementActions.Add((measurementRecord, pointAction));
        processParams.KeptPointTags.Add(pointTag);

        if (invertSBit)
        {
            // Create or update the shared S-bit inverter adapter once per run
            if (processParams.VerifiedAdapterNames.Add(DeviceCSVProcessor.SBitInverterAdapterName))
            {
                processParams.CustomFilterAdapterByName.TryGetValue(DeviceCSVProcessor.SBitInverterAdapterName, out CustomFilterAdapter? sbitPrebuilt);

                CustomFilterAdapter? sbitFilterAdapterRecord = DNP3ConfigLoader.TableOperations.CustomFilterAdapterOperations.GetCustomFilterAdapterRecord(
                    processParams.CustomFilterAdapterTable,
                    processParams.NodeID,
                    DeviceCSVProcessor.SBitInverterAdapterName,
                    "SeldeRex.dll",
                    "SeldeRex.BitInverter",
                    "InputMeasurementKeys=FILTER ActiveMeasurements WHERE Description LIKE '%" + DeviceCSVProcessor.SBitInverted + "%'; TargetBits=1",
                    sbitPrebuilt,
                    processParams.PendingFilterAdapterInserts);

                if (sbitFilterAdapterRecord is not null)
                    processParams.CustomFilterAdapterByName[DeviceCSVProcessor.SBitInverterAdapterName] = sbitFilterAdapterRecord;
            }
            // The name is listed even when no adapter record came back from the call above.
            customAdapters.Add(DeviceCSVProcessor.SBitInverterAdapterName);
        }

        if (invertXBit)
        {
            // Create or update the shared X-bit inverter adapter once per run
            if (processParams.VerifiedAdapterNames.Add(DeviceCSVProcessor.XBitInverterAdapterName))
            {
                processParams.CustomFilterAdapterByName.TryGetValue(DeviceCSVProcessor.XBitInverterAdapterName, out CustomFilterAdapter? xbitPrebuilt);

                CustomFilterAdapter? xbitFilterAdapterRecord = DNP3ConfigLoader.TableOperations.CustomFilterAdapterOperations.GetCustomFilterAdapterRecord(
                    processParams.CustomFilterAdapterTable,
                    processParams.NodeID,
                    DeviceCSVProcessor.XBitInverterAdapterName,
                    "SeldeRex.dll",
                    "SeldeRex.BitInverter",
                    "InputMeasurementKeys=FILTER ActiveMeasurements WHERE Description LIKE '%" + DeviceCSVProcessor.XBitInverted + "%'; TargetBits=2",
                    xbitPrebuilt,
                    processParams.PendingFilterAdapterInserts);

                if (xbitFilterAdapterRecord is not null)
                    processParams.CustomFilterAdapterByName[DeviceCSVProcessor.XBitInverterAdapterName] = xbitFilterAdapterRecord;
            }
            customAdapters.Add(DeviceCSVProcessor.XBitInverterAdapterName);
        }

        if (concatenate)
        {
            // With either intermediate missing, the point stays registered but is left out of the
            // mapping file and gets no calculation adapter.
            if (firstIntermediateMeasurement is null || secondIntermediateMeasurement is null)
            {
                Console.WriteLine($"     ERROR: concatenation specified for \"{pointTag}\" but intermediate measurements not found - mapping row skipped");
                return customAdapters;
            }

            // The transfer adapter is shared by all concatenated points. It selects sources and
            // destinations by their description markers, and both sets are ordered by
            // AlternateTag.
            if (processParams.VerifiedAdapterNames.Add(DeviceCSVProcessor.StateFlagsTransferAdapterName))
            {
                processParams.CustomFilterAdapterByName.TryGetValue(DeviceCSVProcessor.StateFlagsTransferAdapterName, out CustomFilterAdapter? stateFlagsTransferPrebuilt);

                CustomFilterAdapter? transferAdapterRecord = DNP3ConfigLoader.TableOperations.CustomFilterAdapterOperations.GetCustomFilterAdapterRecord(
                    processParams.CustomFilterAdapterTable,
                    processParams.NodeID,
                    DeviceCSVProcessor.StateFlagsTransferAdapterName,
                    "DataQualityMonitoring.dll",
                    "DataQualityMonitoring.StateFlagsTransferAdapter",
                    "SourceMeasurements=FILTER ActiveMeasurements WHERE Description LIKE '%" + DeviceCSVProcessor.FlagsSource + "%' ORDER BY AlternateTag; DestinationMeasurements=FILTER ActiveMeasurements WHERE Description LIKE '%" + DeviceCSVProcessor.FlagsDestination + "%' ORDER BY AlternateTag; Flags=0xFFFFFFFF",
                    stateFlagsTransferPrebuilt,
                    processParams.PendingFilterAdapterInserts);

                if (transferAdapterRecord is not null)
                    processParams.CustomFilterAdapterByName[DeviceCSVProcessor.StateFlagsTransferAdapterName] = transferAdapterRecord;
            }
            customAdapters.Add(DeviceCSVProcessor.StateFlagsTransferAdapterName);

            // Register intermediate measurements in map sections for mapping file
            mapSections[mapType].Add(new IndexMapping { Measurement = firstIntermediateMeasurement, Source = processParams.Settings.TargetSource, Index = tagMapRow.DNPIndex });
            mapSections[mapType].Add(new IndexMapping { Measurement = secondIntermediateMeasurement, Source = processParams.Settings.TargetSource, Index = tagMapRow.DNPIndex + 1 });

            // Dynamic calc combines low + high into destination digital
            string inputVariableList = $"first={firstIntermediateMeasurement.SignalID}; " +
                                       $"second={secondIntermediateMeasurement.SignalID}";

            string outputMeasurements = $"VariableList={{{inputVariableList}}}; " +
                                        $"OutputMeasurements={measurementRecord.SignalID}; ";

            // The output takes bit 0 from the first value and bit 1 from the second. For example,
            // first=1 and second=1 give 1 OR 2 = 3, and first=0 and second=1 give 2.
            string expressionText = "ExpressionText={(CAST(first, int) AND 1) OR ((CAST(second, int) AND 1) << 1)}; ";
            string calculationInterval = $"CalculationInterval={processParams.Settings.DigitalPollingInterval}; ";
            string lagAndLeadTime = $"LagTime={processParams.Settings.ValidTimeRange}; " +
                                    $"LeadTime={processParams.Settings.ValidTimeRange}; ";

            string commonOptions = "FramesPerSecond=1; UsePrecisionTimer=false; UseLatestValues=true; TimestampSource=LocalClock; UseLocalClockAsRealTime=true; IgnoreBadTimestamps=true; RoundToNearestTimestamp=true; PerformTimestampReasonabilityCheck=false; OutlierOperation=PublishWithBadState";

            string adapterSettings = outputMeasurements +
                                     expressionText +
                                     calculationInterval +
                                     lagAndLeadTime +
                                     commonOptions;
            // Each concatenated point has its own calculator adapter, named from the device
            // acronym and point tag so a rerun finds the same record.
            string concatenateAdapterAcronym = deviceRecord.Acronym + "." + pointTag + "!CONCAT-CALC";
            processParams.CustomActionAdapterByName.TryGetValue(concatenateAdapterAcronym, out CustomActionAdapter? concatenatePrebuilt);

            CustomActionAdapter? dynamicCalculationAdapterRecord = DNP3ConfigLoader.TableOperations.CustomActionAdapterOperations.GetCustomActionAdapterRecord(
                processParams.CustomActionAdapterTable,
                processParams.NodeID,
                concatenateAdapterAcronym,
                "DynamicCalculator.dll",
                "DynamicCalculator.DynamicCalculator",
                adapterSettings,
                concatenatePrebuilt,
                processParams.PendingActionAdapterInserts);

            if (dynamicCalculationAdapterRecord is not null)
                processParams.CustomActionAdapterByName[concatenateAdapterAcronym] = dynamicCalculationAdapterRecord;

            customAdapters.Add(concatenateAdapterAcronym);
        }
        else
        {
            // Register single measurement in map sections for mapping file
            mapSections[mapType].Add(new IndexMapping { Measurement = measurementRecord, Source = processParams.Settings.TargetSource, Index = tagMapRow.DNPIndex });
        }

        // Instantiate quality flags measurement for the point
        if (!processParams.Settings.PublishFlagsAsSeparateMeasurements)
            return customAdapters;

        // Quality flags are always analog, whatever the point's own type, so the type and prefix
        // are overwritten for the rest of the method.
        dataType = "ALOG";
        referencePrefix = "AV";

        // For concatenated points, the quality tag follows the low intermediate's name; for
        // example, pointTag!LOW plus the suffix.
        string qualityPointTag = pointTag + (concatenate ? "!LOW" : "") + processParams.Settings.QualityTagSuffix;
        string qualityKey = ProcessParameters.MeasurementKey(deviceRecord.ID, qualityPointTag);
        processParams.MeasurementByDeviceAndPointTag.TryGetValue(qualityKey, out Measurement? prebuiltQuality);

        signalReference = string.IsNullOrEmpty(prebuiltQuality?.SignalReference)
            ? DNP3ConfigLoader.TableOperations.MeasurementOperations.AllocateSignalReference(
                processParams.SignalReferenceIndexByDevice, deviceRecord.ID, deviceRecord.Acronym, referencePrefix)
            : prebuiltQuality.SignalReference;

        deviceIndex = DNP3ConfigLoader.TableOperations.MeasurementOperations.GetSignalReferenceIndex(signalReference);

        description = deviceRecord.Name + " " + (concatenate ? "concatenated" : mapType) + " " + pointTag + " Quality Flags [" + dataType + deviceIndex.ToString("D4") + "]";

        string qualityAlternateTag = tagMapRow.AlternateTag;

        // Only version 2011 appends the suffix freely. Every other version takes the 16-character
        // fitting path below.
        if (processParams.Settings.IEEEC37_118Version == 2011)
            qualityAlternateTag += processParams.Settings.QualityTagSuffix;
        else
        {
            // Keep alternate tag plus suffix (at most 10 characters) within 16 characters
            string qualityTagSuffix = processParams.Settings.QualityTagSuffix;
            // The suffix is capped at 10 characters, and the base tag is padded or cut to the rest
            // of 16. For example, a 3-character suffix leaves 13 characters for the base tag.
            int suffixLength = Math.Min(qualityTagSuffix.Length, 10);
            qualityTagSuffix = qualityTagSuffix[..suffixLength];

            int remainingAlternateTagLength = 16 - suffixLength;

            qualityAlternateTag = (qualityAlternateTag.Length > remainingAlternateTagLength
                                       ? qualityAlternateTag[..remainingAlternateTagLength]
                                       : qualityAlternateTag.PadRight(remainingAlternateTagLength)) + qualityTagSuffix;
        }

        Measurement? qualityMeasurementRecord = DNP3ConfigLoader.TableOperations.MeasurementOperations.GetMeasurementRecord(processParams.MeasurementTable, deviceRecord.ID, deviceRecord.HistorianID, processParams.SignalTypeIDs[dataType], qualityPointTag, qualityAlternateTag, signalReference, 1.0D, 0.0D, description, out DNP3ConfigLoader.TableOperations.TableAction qualityAction, prebuiltQuality, processParams.PendingMeasurementInserts);

        // When no record comes back, nothing is registered, and the quality tag is not kept.
        if (qualityMeasurementRecord is not null)
        {
            processParams.MeasurementBySignalReference[signalReference] = qualityMeasurementRecord;
            processParams.MeasurementBySignalID[qualityMeasurementRecord.SignalID] = qualityMeasurementRecord;
            processParams.MeasurementByDeviceAndPointTag[qualityKey] = qualityMeasurementRecord;
            DNP3ConfigLoader.TableOperations.MeasurementOperations.Track(processParams.MeasurementByDeviceID, qualityMeasurementRecord);
            processParams.MeasurementActions.Add((qualityMeasurementRecord, qualityAction));
            processParams.KeptPointTags.Add(qualityPointTag);
        }

        return customAdapters;
    }

    #endregion

    #region [ Static ]

    // Static Fields

    private static readonly Dictionary<string, string> s_mapTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        { "binary", "DIGI" },
        { "doubleBitBinary", "DIGI" },
        { "analog", "ALOG" },
        { "counter", "ALOG" },
        { "frozenCounter", "ALOG" },
        { "controlStatus", "DIGI" },
        { "setpointStatus", "DIGI" }
    };

    /// <summary>
    /// These markers are written into measurement descriptions and also used in the LIKE filters of
    /// the shared adapters, so both sides always read them from these constants.
    /// </summary>
    private const string FlagsSource = "DNP3 Flags Source";
    private const string FlagsDestination = "DNP3 Flags Destination";
    private const string SBitInverted = "S-bit inverted";
    private const string XBitInverted = "X-bit inverted";

    // Shared across all DNP3 devices
    internal const string SBitInverterAdapterName = "DNP3!S-BIT-INVERTER";
    internal const string XBitInverterAdapterName = "DNP3!X-BIT-INVERTER";
    internal const string StateFlagsTransferAdapterName = "DNP3!STATE-FLAGS-TRANSFERER";

    /// <summary>
    /// Sixteen labels of 16 characters each; only the part after the first label is appended to
    /// older digital alternate tags.
    /// </summary>
    private const string DefaultDigitalLabel = "DIGITAL00       DIGITAL01       DIGITAL02       DIGITAL03       DIGITAL04       DIGITAL05       DIGITAL06       DIGITAL07       DIGITAL08       DIGITAL09       DIGITAL10       DIGITAL11       DIGITAL12       DIGITAL13       DIGITAL14       DIGITAL15       ";

    // Names of the singleton filter adapters shared across all devices
    internal static readonly string[] SingletonFilterAdapterNames =
    [
        SBitInverterAdapterName,
        XBitInverterAdapterName,
        StateFlagsTransferAdapterName
    ];

    #endregion
}
