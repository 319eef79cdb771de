using Gemstone.Data;
using Gemstone.Data.Model;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Text.RegularExpressions;

namespace DNP3ConfigLoader.TableOperations;

/// <summary>
/// Provides utilities for working with measurements and measurement data, including retrieval, creation, and lookup
/// operations for device measurements.
/// </summary>
/// <remarks>The <see cref="MeasurementOperations"/> class is a static utility class, meaning it cannot be
/// instantiated.</remarks>
public static partial class MeasurementOperations
{
    /// <summary>
    /// The pattern is anchored at the end and matched case-insensitively, so "Dev-av7" yields
    /// suffix "av" and index 7, while "-AV12x" or "AV12" with no dash do not match.
    /// </summary>
    private static readonly Regex SignalReferenceIndexRegex = GenSignalReferenceIndexRegex();

    [GeneratedRegex(@"-(?<Suffix>AV|DV)(?<Index>\d+)$", RegexOptions.IgnoreCase)]
    private static partial Regex GenSignalReferenceIndexRegex();

    /// <summary>
    /// Loads all DNP3 measurement records from the database and populates the provided output collections
    /// with lookup structures and orphan tracking by device.
    /// </summary>
    /// <param name="measurementOps">Table operations used to query measurement records.</param>
    /// <param name="bySignalReference">Dictionary mapping signal-reference tags to measurement records.</param>
    /// <param name="bySignalID">Dictionary mapping signal IDs to measurement records.</param>
    /// <param name="byDeviceAndPointTag">Dictionary mapping device-and-point-tag composite keys to measurement records.</param>
    /// <param name="byDeviceID">Dictionary holding all measurements per device, used during post-run orphan cleanup.</param>
    /// <param name="signalReferenceIndexByDevice">Dictionary tracking the highest known signal-reference suffix per device.</param>
    /// <param name="warnings">Collection to append warning messages to.</param>
    public static void LoadAllForDNP3(TableOperations<Measurement> measurementOps, Dictionary<string, Measurement> bySignalReference,
        Dictionary<Guid, Measurement> bySignalID, Dictionary<string, Measurement> byDeviceAndPointTag,
        Dictionary<int, List<Measurement>> byDeviceID, Dictionary<string, int> signalReferenceIndexByDevice,
        List<string> warnings)
    {
        // Load all DNP3 measurements with a single query
        IEnumerable<Measurement> measurements =
            from record in measurementOps
                .QueryRecordsWhere("DeviceID IN (SELECT D.ID FROM Device D INNER JOIN Protocol P ON D.ProtocolID = P.ID WHERE P.Acronym = 'DNP3')")
            where record is not null
            select record;

        // Ordering by PointID makes the lowest PointID win when two records share a device and
        // point tag; later duplicates only produce a warning.
        foreach (Measurement record in measurements.OrderBy(record => record.PointID))
        {
            // Every record is indexed by SignalID, even without a device or point tag, so
            // FlushPendingInserts and orphan deletion can find it.
            bySignalID[record.SignalID] = record;

            if (!string.IsNullOrEmpty(record.SignalReference))
            {
                bySignalReference[record.SignalReference] = record;
                // Seeding runs for every existing reference, so AllocateSignalReference continues
                // past the highest index already used on the device.
                SeedSignalReferenceIndex(signalReferenceIndexByDevice, record);
            }

            if (record.DeviceID is not null && !string.IsNullOrEmpty(record.PointTag))
            {
                // Only records with a device and a point tag are tracked per device, so records
                // missing either are never considered by RemoveUnreferencedMeasurements.
                Track(byDeviceID, record);

                string deviceAndPointTag = ProcessParameters.MeasurementKey(record.DeviceID.Value, record.PointTag);

                // Duplicates keep the first-seen record in the point-tag lookup, but both remain
                // tracked by device and SignalID.
                if (byDeviceAndPointTag.TryGetValue(deviceAndPointTag, out Measurement? existingMeasurement))
                {
                    warnings.Add($"Duplicate PointTag \"{record.PointTag}\" on DeviceID " +
                         $"{record.DeviceID.Value}: keeping PointID {existingMeasurement.PointID} " +
                         $"(SignalReference \"{existingMeasurement.SignalReference}\"), " +
                         $"ignoring PointID {record.PointID} (SignalReference \"{record.SignalReference}\")");
                }
                else
                {
                    byDeviceAndPointTag[deviceAndPointTag] = record;
                }
            }
        }
    }

    /// <summary>
    /// Adds a record to its device's list, creating the list on first use; a null DeviceID is
    /// ignored and a SignalID already present is not added twice.
    /// </summary>
    public static void Track(Dictionary<int, List<Measurement>> byDeviceID, Measurement record)
    {
        if (record.DeviceID is null)
            return;

        if (!byDeviceID.TryGetValue(record.DeviceID.Value, out List<Measurement>? deviceMeasurements))
        {
            deviceMeasurements = [];
            byDeviceID[record.DeviceID.Value] = deviceMeasurements;
        }

        // This is a linear scan, so tracking many records on one device costs time quadratic in
        // the number of records.
        if (!deviceMeasurements.Any(measurement => measurement.SignalID == record.SignalID))
            deviceMeasurements.Add(record);
    }

    /// <summary>
    /// Seeds the per-device signal-reference counter from a measurement's existing
    /// <see cref="Measurement.SignalReference"/>. The record's existing suffix is parsed
    /// (e.g., <c>"-AV12"</c> yields index 12) and the device's counter is raised to that
    /// index if it is higher than what is currently tracked. This ensures that
    /// newly-allocated references continue past values already in use on that device,
    /// rather than restarting at 1 and colliding.
    /// </summary>
    private static void SeedSignalReferenceIndex(Dictionary<string, int> signalReferenceIndexByDevice, Measurement record)
    {
        if (record.DeviceID is null)
            return;

        Match match = SignalReferenceIndexRegex.Match(record.SignalReference);

        if (!match.Success || !int.TryParse(match.Groups["Index"].Value, out int index))
            return;

        // The suffix is upper-cased so "av" and "AV" share one counter; AllocateSignalReference
        // uses the suffix as given, so callers must pass it upper-case to hit the same key.
        string key = ProcessParameters.SignalReferenceIndexKey(record.DeviceID.Value, match.Groups["Suffix"].Value.ToUpperInvariant());

        // The counter only rises: a lower index found later never lowers it, so gaps in numbering
        // are never reused.
        if (!signalReferenceIndexByDevice.TryGetValue(key, out int existingIndex) || index > existingIndex)
            signalReferenceIndexByDevice[key] = index;
    }


    /// <summary>
    /// Accepts a Guid, or a string that parses as one, because the SignalID column can come back as
    /// either type depending on the database; anything else returns false with Guid.Empty.
    /// </summary>
    private static bool TryGetSignalID(object? value, out Guid signalID) => value switch
    {
        Guid guid => (signalID = guid) != Guid.Empty || true,
        string s when Guid.TryParse(s, out Guid parsedGuid) => (signalID = parsedGuid) == parsedGuid,
        _ => (signalID = Guid.Empty) != Guid.Empty
    };

    /// <summary>
    /// Parses the integer suffix of an existing signal reference (e.g. <c>"-AV12"</c> yields <c>12</c>).
    /// </summary>
    /// <returns>The parsed index, or <c>0</c> if the reference does not match the expected pattern.</returns>
    public static int GetSignalReferenceIndex(string signalReference)
    {
        Match match = SignalReferenceIndexRegex.Match(signalReference);

        return match.Success && int.TryParse(match.Groups["Index"].Value, out int index)
            ? index
            : 0;
    }

    /// <summary>
    /// Allocates the next signal reference for a device and signal type, scoped per device.
    /// </summary>
    public static string AllocateSignalReference(Dictionary<string, int> signalReferenceIndexByDevice, int deviceID, string deviceAcronym, string signalTypeSuffix)
    {
        string key = ProcessParameters.SignalReferenceIndexKey(deviceID, signalTypeSuffix);
        // With no seeded entry the first reference is 1; with a seeded 12 the next is 13, stored
        // back so the following call yields 14.
        int index = signalReferenceIndexByDevice.TryGetValue(key, out int existingIndex) ? existingIndex + 1 : 1;

        signalReferenceIndexByDevice[key] = index;

        return $"{deviceAcronym}-{signalTypeSuffix}{index}";
    }

    /// <summary>
    /// Creates or updates a measurement and reports what happened through action; returns null only
    /// when an exception was caught, with action set to Failed.
    /// </summary>
    public static Measurement? GetMeasurementRecord(TableOperations<Measurement> measurementOps, int deviceID, int? historianID, int signalTypeID, string pointTag, string alternateTag, string signalReference, double scale, double offset, string description, out TableAction action, Measurement? existingRecord = null, List<Measurement>? pendingInserts = null)
    {
        action = TableAction.None;

        try
        {
            Measurement? record;

            // Skip write entirely if the existing enabled record matches all scalar fields
            if (existingRecord is not null && existingRecord.Enabled && existingRecord.DeviceID == deviceID
                && existingRecord.HistorianID == historianID
                && existingRecord.SignalTypeID == signalTypeID
                && existingRecord.PointTag == pointTag
                && existingRecord.AlternateTag == alternateTag
                && existingRecord.SignalReference == signalReference
                && Math.Abs(existingRecord.Multiplier - scale) < 0.0001
                && Math.Abs(existingRecord.Adder - offset) < 0.0001
                && existingRecord.Description == description)
            {
                return existingRecord;
            }

            if (existingRecord is not null)
            {
                record = existingRecord;
            }
            else
            {
                record = measurementOps.NewRecord();
            }

            record.HistorianID = historianID;
            record.DeviceID = deviceID;
            record.PointTag = pointTag;
            record.AlternateTag = alternateTag;
            record.SignalReference = signalReference;
            record.SignalTypeID = signalTypeID;
            record.Multiplier = scale;
            record.Adder = offset;
            record.Description = description;

            // These flags are forced on every write, so an existing record that was disabled is
            // re-enabled when it is updated.
            record.Internal = true;
            record.Subscribed = false;
            record.Enabled = true;

            // PointID 0 marks a record that the database has not yet assigned an identity to.
            if (record.PointID == 0)
            {
                action = TableAction.Created;

                if (pendingInserts is not null)
                {
                    // Buffer for bulk insert; caller flushes via FlushPendingInserts()
                    pendingInserts.Add(record);
                    // A buffered record keeps PointID 0 until FlushPendingInserts reads the
                    // assigned value back.
                    return record;
                }

                measurementOps.AddNewRecord(record);
            }
            else
            {
                action = TableAction.Updated;
                measurementOps.UpdateRecord(record);
            }
            return record;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error occurred while reading or creating Measurement record for \"{pointTag}: {description}\": {ex.Message}");
            action = TableAction.Failed;
            return null;
        }
    }

    /// <summary>
    /// Flushes buffered measurement inserts to SQL. SQL Server connections insert via SqlBulkCopy;
    /// other connection types fall back to AddNewRecord per record.
    /// After insert, backfills the server-assigned PointID onto each buffered record
    /// using the SignalID cache.
    /// </summary>
    /// <returns>Number of rows flushed.</returns>
    public static int FlushPendingInserts(AdoDataConnection connection, List<Measurement> pendingInserts, Dictionary<Guid, Measurement> bySignalID)
    {
        // Empty input returns early so no bulk-copy or read-back query is issued.
        if (pendingInserts.Count == 0)
            return 0;

        int count = pendingInserts.Count;

        // Only a SqlConnection can take SqlBulkCopy; any other provider, or a SQL Server type
        // whose connection is not a SqlConnection, inserts row by row.
        if (connection is not null && connection.DatabaseType == DatabaseType.SQLServer && connection.Connection is SqlConnection sqlConnection)
        {
            // Columns are named to match the Measurement table; the mappings below are by name, so
            // a misspelt column here fails the copy.
            DataTable table = new();
            table.Columns.Add("SignalID", typeof(Guid));
            table.Columns.Add("HistorianID", typeof(int));
            table.Columns.Add("DeviceID", typeof(int));
            table.Columns.Add("PointTag", typeof(string));
            table.Columns.Add("AlternateTag", typeof(string));
            table.Columns.Add("SignalTypeID", typeof(int));
            table.Columns.Add("SignalReference", typeof(string));
            table.Columns.Add("Adder", typeof(double));
            table.Columns.Add("Multiplier", typeof(double));
            table.Columns.Add("Description", typeof(string));
            table.Columns.Add("Internal", typeof(bool));
            table.Columns.Add("Subscribed", typeof(bool));
            table.Columns.Add("Enabled", typeof(bool));
            table.Columns.Add("CreatedOn", typeof(DateTime));
            table.Columns.Add("CreatedBy", typeof(string));
            table.Columns.Add("UpdatedOn", typeof(DateTime));
            table.Columns.Add("UpdatedBy", typeof(string));

            foreach (Measurement record in pendingInserts)
            {
                // Values must follow the column order above; nullable fields become DBNull so the
                // copy writes NULL instead of failing.
                table.Rows.Add(
                    record.SignalID,
                    (object?)record.HistorianID ?? DBNull.Value,
                    (object?)record.DeviceID ?? DBNull.Value,
                    record.PointTag,
                    (object?)record.AlternateTag ?? DBNull.Value,
                    record.SignalTypeID,
                    record.SignalReference,
                    record.Adder,
                    record.Multiplier,
                    (object?)record.Description ?? DBNull.Value,
                    record.Internal,
                    record.Subscribed,
                    record.Enabled,
                    record.CreatedOn,
                    record.CreatedBy,
                    record.UpdatedOn,
                    record.UpdatedBy
                );
            }

            using SqlBulkCopy bulkCopy = new(sqlConnection, SqlBulkCopyOptions.FireTriggers, null)
            {
                DestinationTableName = "Measurement",
                BatchSize = 1000
            };

            foreach (DataColumn column in table.Columns)
                bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);

            bulkCopy.WriteToServer(table);
        }
        else
        {
            // The fallback also runs when connection is null, and the read-back below then uses
            // that same connection.
            TableOperations<Measurement> operations = new(connection);

            foreach (Measurement record in pendingInserts)
                operations.AddNewRecord(record);
        }

        // The server assigns the IDENTITY PointID but leaves our buffered records at 0.
        // Pull PointID back by SignalID so the caller's lookup caches see the real PointIDs.
        for (int offset = 0; offset < pendingInserts.Count; offset += 1000)
        {
            // Batches of 1000 keep the IN list under SQL Server's 2100-parameter limit; for 2500
            // rows the batches hold 1000, 1000 and 500.
            int batchCount = Math.Min(offset + 1000, pendingInserts.Count) - offset;
            object[] parameters = new object[batchCount];
            string[] placeholders = new string[batchCount];

            for (int i = 0; i < batchCount; i++)
            {
                // connection.Guid converts the value to the form the database type expects, so the
                // comparison matches how SignalID is stored.
                parameters[i] = connection.Guid(pendingInserts[offset + i].SignalID);
                placeholders[i] = "{" + i + "}";
            }

            string sql = "SELECT PointID, SignalID FROM Measurement WHERE SignalID IN (" + string.Join(",", placeholders) + ")";

            foreach (DataRow row in connection.RetrieveData(sql, parameters).Rows)
            {
                int pointID = Convert.ToInt32(row["PointID"]);
                // Only records already present in bySignalID receive their PointID, so callers
                // must add new records to that cache before flushing.
                if (TryGetSignalID(row["SignalID"], out Guid signalID) && bySignalID.TryGetValue(signalID, out Measurement? measurement))
                    measurement.PointID = pointID;
            }
        }

        // The buffer is cleared only after read-back, so a failed insert or query leaves the rows
        // in place for the caller.
        pendingInserts.Clear();

        return count;
    }

    public static List<(Measurement Measurement, TableAction Action)> RemoveUnreferencedMeasurements(
        AdoDataConnection connection, TableOperations<Measurement> measurementOps,
        Dictionary<string, Measurement> bySignalReference, Dictionary<Guid, Measurement> bySignalID,
        Dictionary<string, Measurement> byDeviceAndPointTag, Dictionary<int, List<Measurement>> byDeviceID,
        HashSet<string> keptPointTags, int deviceID, int signalTypeID, string signalType, OrphanHandlingMode mode)
    {
        List<Measurement> unreferenced = [];

        if (!byDeviceID.TryGetValue(deviceID, out List<Measurement>? deviceMeasurements))
        {
            Console.WriteLine("        Done! No unreferenced " + signalType + " measurements found");
            return [];
        }

        foreach (Measurement record in deviceMeasurements)
        {
            // Records not yet saved (PointID 0 or less), with no point tag, of another signal
            // type, or named in keptPointTags are never treated as orphans.
            if (record.SignalTypeID != signalTypeID || record.PointID <= 0 || string.IsNullOrEmpty(record.PointTag) || keptPointTags.Contains(record.PointTag))
                continue;

            unreferenced.Add(record);
        }

        if (unreferenced.Count == 0)
        {
            Console.WriteLine("        Done! No unreferenced " + signalType + " measurements found");
            return [];
        }

        switch (mode)
        {
            case OrphanHandlingMode.Leave:
                Console.WriteLine($"        NOTICE: {unreferenced.Count:N0} unreferenced {signalType} measurements found - left in place (OrphanHandling=Leave)");
                // Leave changes nothing but still reports each orphan so callers can count them.
                return unreferenced.Select(measurement => (measurement, TableAction.Orphaned)).ToList();

            case OrphanHandlingMode.Disable:
                foreach (Measurement measurement in unreferenced)
                {
                    measurement.Enabled = false;
                    measurementOps.UpdateRecord(measurement);
                }

                Console.WriteLine($"        Done! Disabled {unreferenced.Count:N0} unreferenced {signalType} measurements");
                return unreferenced.Select(measurement => (measurement, TableAction.Disabled)).ToList();

            case OrphanHandlingMode.Delete:
                // Delete from the database first, then purge the lookup caches.
                DeleteBySignalID(connection, unreferenced);

                foreach (Measurement measurement in unreferenced)
                {
                    // The per-device list is not purged, so a later call for the same device and
                    // signal type would find these records again.
                    bySignalID.Remove(measurement.SignalID);

                    if (!string.IsNullOrEmpty(measurement.SignalReference))
                        bySignalReference.Remove(measurement.SignalReference);

                    if (measurement.DeviceID.HasValue)
                        byDeviceAndPointTag.Remove(ProcessParameters.MeasurementKey(measurement.DeviceID.Value, measurement.PointTag));
                }

                Console.WriteLine($"        Done! Removed {unreferenced.Count:N0} unreferenced {signalType} measurements");
                return unreferenced.Select(measurement => (measurement, TableAction.Deleted)).ToList();

            default:
                throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unhandled orphan handling mode.");
        }
    }

    /// <summary>
    /// Unconditionally deletes all given measurements from the database.
    /// </summary>
    public static void DeleteAll(AdoDataConnection connection, List<Measurement> toDelete)
    {
        if (toDelete.Count == 0)
            return;

        DeleteBySignalID(connection, toDelete);
    }

    private static void DeleteBySignalID(AdoDataConnection connection, List<Measurement> toDelete)
    {
        // SQL Server allows max 2100 parameters per query; batch to stay within limits
        const int batchSize = 500;

        for (int offset = 0; offset < toDelete.Count; offset += batchSize)
        {
            int count = Math.Min(offset + batchSize, toDelete.Count) - offset;
            object[] parameters = new object[count];
            string[] placeholders = new string[count];

            for (int i = 0; i < count; i++)
            {
                parameters[i] = connection.Guid(toDelete[offset + i].SignalID);
                placeholders[i] = "{" + i + "}";
            }

            string deleteSQL = "DELETE FROM Measurement WHERE SignalID IN (" + string.Join(",", placeholders) + ")";
            connection.ExecuteNonQuery(deleteSQL, parameters);
        }
    }
}
