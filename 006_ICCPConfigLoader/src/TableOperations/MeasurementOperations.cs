using System;
using System.Collections.Generic;
using System.Linq;
using Gemstone.Data;
using Gemstone.Data.Model;
using Microsoft.Data.SqlClient;

namespace ICCPConfigLoader.TableOperations;

/// <summary>
/// Measurement operations
/// </summary>
public static class MeasurementOperations
{
    /// <summary>
    /// Loads all measurements for ICCP devices
    /// </summary>
    /// <param name="measurementOps">Table operation object for Measurement model</param>
    /// <param name="bySignalReference">Dictionary of measurements keyed by signal reference</param>
    public static void LoadAllForICCP(TableOperations<Measurement> measurementOps, Dictionary<string, Measurement> bySignalReference)
    {
        // Matches devices by protocol acronym rather than ID, so every ICCP device's measurements
        // are loaded in one query.
        const string Restriction =
            "DeviceID IN (\n" +
            "    SELECT D.ID \n" +
            "        FROM Device D \n" +
            "        INNER JOIN Protocol P ON D.ProtocolID = P.ID \n" +
            "        WHERE P.Acronym = 'ICCP')";

        // Load all measurements restricted to ICCP devices by record restriction
        IEnumerable<Measurement?> measurements = measurementOps.QueryRecordsWhere(Restriction);

        foreach (Measurement? record in measurements)
        {
            if (record is null || string.IsNullOrEmpty(record.SignalReference))
                continue;

            // Signal reference is the key; a duplicate reference in the table keeps only the last
            // row read.
            bySignalReference[record.SignalReference] = record;
        }
    }

    /// <summary>
    /// Gets Measurement record
    /// </summary>
    /// <param name="measurementOps">Table operation object for Measurement model</param>
    /// <param name="deviceID">Parent device ID</param>
    /// <param name="historianID">Historian ID</param>
    /// <param name="signalTypeID">Signal Type ID for measurement (ie., digital or analog)</param>
    /// <param name="pointTag">Historian point tag for measurement</param>
    /// <param name="alternateTag">Alternate friendly tag for measurement</param>
    /// <param name="signalReference">Signal reference for measurement</param>
    /// <param name="scale">Scaling factor for measurement</param>
    /// <param name="description">Optional measurement description</param>
    /// <param name="signalID">Optional specific GUID-based signal ID - will only be used when record does not already exist</param>
    /// <param name="existingRecord">Preloaded existing measurement, if any. When its natural key matches, no database call is made.</param>
    /// <param name="pendingInserts">Optional list to which a new (unsaved) measurement will be queued for a later bulk insert.</param>
    /// <returns>Measurement record and whether it was added or updated</returns>
    public static (Measurement? record, bool success) GetMeasurementRecord(TableOperations<Measurement> measurementOps, int deviceID, int? historianID, int signalTypeID, string pointTag,
        string? alternateTag, string signalReference, double scale, string? description, string signalID = "", Measurement? existingRecord = null, List<Measurement>? pendingInserts = null)
    {
        // Exceptions are logged and reported as (null, false), letting the caller move on to the
        // next measurement.
        try
        {
            // If already cached in memory, we can skip further database calls
            if (existingRecord is not null &&
                existingRecord.DeviceID == deviceID && 
                existingRecord.HistorianID == historianID &&
                existingRecord.SignalTypeID == signalTypeID && 
                existingRecord.PointTag == pointTag && 
                existingRecord.AlternateTag == alternateTag &&
                existingRecord.SignalReference == signalReference && 
                Math.Abs(existingRecord.Multiplier - scale) < 0.0001 && 
                existingRecord.Description == description)
            {
                // false signals "nothing written", which callers can use to count only added or
                // updated records.
                return (existingRecord, false);
            }

            Measurement? record = existingRecord ?? measurementOps.NewRecord() ?? throw new InvalidOperationException("Failed to create new Measurement record.");
            bool isNewRecord = existingRecord is null;

            // We use the specified signal ID, if provided, only when creating a new record:
            if (isNewRecord && !string.IsNullOrEmpty(signalID) && Guid.TryParse(signalID, out Guid newSignalID))
                record.SignalID = newSignalID;

            record.HistorianID = historianID;
            record.DeviceID = deviceID;
            record.PointTag = pointTag;
            record.AlternateTag = alternateTag;
            record.SignalReference = signalReference;
            record.SignalTypeID = signalTypeID;
            record.Multiplier = scale;
            record.Description = description;
            record.Internal = true;
            record.Subscribed = false;
            record.Enabled = true;

            if (isNewRecord)
            {
                // A queued record has no PointID until FlushPendingInserts runs, and it is
                // reported as a success even though nothing was written yet.
                if (pendingInserts is not null)
                {
                    // Defer the insert so a large run can be batched on the server (see FlushPendingInserts).
                    pendingInserts.Add(record);
                    return (record, true);
                }

                measurementOps.AddNewRecord(record);
            }
            else
            {
                measurementOps.UpdateRecord(record);
            }

            return (record, true);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error occurred while reading or creating Measurement record for \"{pointTag}: {description}\": {ex.Message}"); // Move to next measurement
            return (null, false); // Return no record and failure status
        }
    }

    /// <summary>
    /// Flushes the queued new measurements to the database. On SQL Server this uses a single bulk copy;
    /// other providers fall back to per-record inserts.
    /// </summary>
    /// <param name="connection">Database connection to flush the records to</param>
    /// <param name="pendingInserts">New measurements queued by <see cref="GetMeasurementRecord"/>; cleared when flushed</param>
    /// <returns>The number of measurements flushed</returns>
    public static int FlushPendingInserts(AdoDataConnection? connection, List<Measurement> pendingInserts)
    {
        // An empty list returns 0 without touching the connection, so a null connection is fine
        // here.
        if (pendingInserts.Count == 0)
            return 0;

        int flushed = pendingInserts.Count;

        // Bulk copy is used only when the provider is SQL Server and the underlying connection
        // really is a SqlConnection; otherwise, including a null connection, the per-record path
        // runs.
        if (connection?.DatabaseType == DatabaseType.SQLServer && connection.Connection is SqlConnection sqlConnection)
        {
            // Column list matches the Measurement model's explicit field mappings with an explicit SignalID column.
            // SignalID is included so the Measurement records do not need to be requeried.
            var table = new System.Data.DataTable();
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
                    record.UpdatedBy);
            }

            // FireTriggers keeps insert triggers running, which bulk copy skips by default.
            using var bulkCopy = new SqlBulkCopy(sqlConnection, SqlBulkCopyOptions.FireTriggers, null);
            bulkCopy.DestinationTableName = "Measurement";
            // Rows are sent in batches of 1000; earlier batches may stay committed if a later
            // batch fails.
            bulkCopy.BatchSize = 1000;

            foreach (System.Data.DataColumn column in table.Columns)
                bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);

            bulkCopy.WriteToServer(table);
        }
        else
        {
            // Other providers insert a record at a time via AddNewRecord:
            var measurementOps = new TableOperations<Measurement>(connection);

            foreach (Measurement record in pendingInserts)
                measurementOps.AddNewRecord(record);
        }

        // The list is cleared only after every insert succeeds; on an exception the records stay
        // queued.
        pendingInserts.Clear();

        return flushed;
    }

    /// <summary>
    /// Removes unreferenced measurements in dictionary and from database
    /// </summary>
    /// <param name="connection">Database connection</param>
    /// <param name="bySignalReference">Dictionary of measurements keyed by signal reference</param>
    /// <param name="keptSignalReferences">Hash set of signal references found in ICCP measurement files</param>
    /// <param name="deviceID">Current device for measurements</param>
    /// <param name="signalTypeID">Current measurements signal type</param>
    /// <param name="signalType">Signal type description as text string</param>
    /// <returns>Number of removed measurements</returns>
    public static int RemoveUnreferencedMeasurements(AdoDataConnection connection, Dictionary<string, Measurement> bySignalReference, HashSet<string> keptSignalReferences, int deviceID,
        int signalTypeID, string signalType)
    {
        // Find measurements for this device and type that are not referenced in the ICCP files
        var unreferencedReferences = new List<string>();

        foreach ((string signalReference, Measurement measurement) in bySignalReference)
        {
            // Only stored measurements for this device and signal type are candidates, so records
            // queued but not yet flushed (PointID 0) are never deleted.
            if (measurement.DeviceID == deviceID && measurement.SignalTypeID == signalTypeID && measurement.PointID > 0 && // PointID > 0 means record had already been assigned
                !keptSignalReferences.Contains(signalReference))
            {
                unreferencedReferences.Add(signalReference);
            }
        }

        if (unreferencedReferences.Count == 0)
        {
            Console.WriteLine($"        No unreferenced {signalType} measurements to remove.");
            return 0;
        }

        // Unreferenced items are deleted from the database and the dictionary in batches of 1000
        for (int bookmark = 0; bookmark < unreferencedReferences.Count; bookmark += 1000)
        {
            // For 2500 references the batches hold 1000, 1000 and 500 items; the last batch is
            // clamped to what is left.
            int count = Math.Min(bookmark + 1000, unreferencedReferences.Count) - bookmark;
            // Placeholders start at {1} because {0} is reserved for the device ID, e.g. count 3
            // gives "{1},{2},{3}".
            string placeholders = string.Join(",", Enumerable.Range(1, count).Select(i => "{" + i + "}"));
            object[] parameters = new object[1 + count];
            parameters[0] = deviceID;

            for (int i = 0; i < count; i++)
                parameters[i + 1] = unreferencedReferences[bookmark + i];

            // Batching keeps the parameter count per statement bounded, which matters with
            // thousands of stale references.
            connection.ExecuteNonQuery($"DELETE FROM Measurement WHERE DeviceID = {{0}} AND SignalReference IN ({placeholders})", parameters);

            // Entries leave the dictionary only after their batch deletes, so a failed batch
            // leaves the cache matching the database.
            for (int i = 0; i < count; i++)
                bySignalReference.Remove(unreferencedReferences[bookmark + i]);
        }

        Console.WriteLine($"        Done! Removed {unreferencedReferences.Count:N0} unreferenced {signalType} measurements.");

        return unreferencedReferences.Count;
    }
}
