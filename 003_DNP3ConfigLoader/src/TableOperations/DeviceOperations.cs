/*
 * Synchronizes DNP3 rows in the Device table, keyed by Acronym. LoadAllForDNP3 builds the cache
 * and reports duplicate acronyms as warnings. GetDeviceRecord reconciles one device against a
 * cached row and reports what it did through an out TableAction, and Disable and Delete retire
 * rows. Devices created with a buffer are queued rather than inserted. FlushPendingInserts writes
 * them in bulk, then queries their server-assigned IDs by Acronym and stores them on the matching
 * objects in the acronym dictionary; only devices found in that dictionary get their real IDs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Gemstone.Data;
using Gemstone.Data.Model;
using Microsoft.Data.SqlClient;

namespace DNP3ConfigLoader.TableOperations;

/// <summary>
/// Operations (table queries and modifications) for the <see cref="Device"/> table. Existing DNP3
/// devices are keyed by their Acronym.
/// </summary>
public static class DeviceOperations
{

    /// <summary>
    /// Loads every existing DNP3 Device record (ProtocolID = <paramref name="dnp3ProtocolID"/>) into an
    /// acronym-keyed dictionary, in ID order so the lowest-ID row is kept when acronyms collide.
    /// </summary>
    public static void LoadAllForDNP3(TableOperations<Device> deviceOps, int dnp3ProtocolID, Dictionary<string, Device> byAcronym, List<string> warnings)
    {
        // Rows with a null record or empty Acronym are dropped, and the rest are sorted by ID so
        // that the first row seen for an acronym is the lowest-ID one.
        foreach (Device record in deviceOps
                     .QueryRecordsWhere("ProtocolID = {0}", dnp3ProtocolID)
                     .Where(record => record is not null && !string.IsNullOrEmpty(record.Acronym))
                     .OrderBy(device => device.ID))
        {
            // A later row with an acronym already in the dictionary is reported and skipped, so
            // the lowest ID is kept. For example, with IDs 4 and 9 sharing an acronym, 4 is kept
            // and 9 is named in the warning.
            if (byAcronym.TryGetValue(record.Acronym, out Device keptRecord))
            {
                warnings.Add($"Duplicate device Acronym \"{record.Acronym}\": keeping ID {keptRecord.ID}, ignoring ID {record.ID}");
                continue;
            }

            // Keys already placed in the dictionary by the caller also win over rows loaded here,
            // since they hit the duplicate branch.
            byAcronym[record.Acronym] = record;
        }
    }

    /// <summary>
    /// Turns off a device row's Enabled flag, leaving the row in place.
    /// </summary>
    public static TableAction Disable(TableOperations<Device> deviceOps, Device device)
    {
        try
        {
            // A device that is already disabled returns None with no database write.
            if (!device.Enabled)
                return TableAction.None;

            device.Enabled = false;
            deviceOps.UpdateRecord(device);

            return TableAction.Disabled;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error occurred while disabling Device record \"{device.Acronym}\": {ex.Message}");
            // Only enabled devices reach the update, so setting true restores the in-memory flag
            // to match the unchanged row.
            device.Enabled = true;
            return TableAction.Failed;
        }
    }

    /// <summary>
    /// Deletes a device row by its ID.
    /// </summary>
    public static TableAction Delete(AdoDataConnection connection, Device device)
    {
        try
        {
            // The ID is passed as a {0} parameter of the data connection, not pasted into the SQL
            // text.
            connection.ExecuteNonQuery("DELETE FROM Device WHERE ID = {0}", device.ID);

            return TableAction.Deleted;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error occurred while deleting Device record \"{device.Acronym}\": {ex.Message}");
            return TableAction.Failed;
        }
    }

    /// <summary>
    /// Creates or updates one Device row and reports the outcome in action: None for a cached row
    /// that already matches, Created for a new row (queued or inserted), Updated for a stored row,
    /// and Failed with a null result on any exception.
    /// </summary>
    public static Device GetDeviceRecord(TableOperations<Device> deviceOps, Guid nodeID, int? historianID, int? protocolID, string deviceAcronym, string deviceName, string connectionString, bool enabled, out TableAction action, Device? existingRecord = null, List<Device>? pendingInserts = null)
    {
        // Action is set first so the out parameter is assigned on every path, including the early
        // return for a matching cached row.
        action = TableAction.None;

        try
        {
            // Skip the update for a cached row whose values already match
            if (existingRecord is { } cached)
            {
                // Acronym and Enabled are not compared; a match on node, historian, protocol, name
                // and connection string returns the cached row with no write.
                if (cached.NodeID == nodeID &&
                    cached.HistorianID == historianID &&
                    cached.ProtocolID == protocolID &&
                    cached.Name == deviceName &&
                    cached.ConnectionString == connectionString)
                {
                    return cached;
                }
            }

            // The supplied record is updated in place, so the caller's acronym cache reflects the
            // change; otherwise NewRecord provides an unsaved row.
            Device device = existingRecord ?? deviceOps.NewRecord();

            device.NodeID = nodeID;
            device.Acronym = deviceAcronym;
            device.Name = deviceName;
            device.HistorianID = historianID;
            device.ProtocolID = protocolID;
            device.ConnectionString = connectionString;
            // Every device written here is marked as not a concentrator, whatever the stored row
            // held before.
            device.IsConcentrator = false;

            // ID 0 means the row has not been stored yet.
            if (device.ID == 0)
            {
                action = TableAction.Created;
                // The enabled argument applies only to new rows; updating a stored device leaves
                // its current Enabled state alone.
                device.Enabled = enabled;

                // A buffered device is reported as Created even though it reaches the database
                // only when FlushPendingInserts runs, and its ID stays 0 until then.
                if (pendingInserts is not null)
                {
                    pendingInserts.Add(device);
                    return device;
                }

                deviceOps.AddNewRecord(device);
            }
            else
            {
                action = TableAction.Updated;
                deviceOps.UpdateRecord(device);
            }

            return device;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error occurred while reading or creating Device record for \"{deviceName}\": {ex.Message}");
            action = TableAction.Failed;
            // Callers must treat a null result together with Failed as the error signal; the
            // exception has already been logged.
            return null;
        }
    }

    /// <summary>
    /// Flushes every buffered new row via SqlBulkCopy (with per-row inserts for other providers),
    /// reads the new IDs back by Acronym and clears the buffer.
    /// </summary>
    public static int FlushPendingInserts(AdoDataConnection? connection, List<Device> pendingInserts, Dictionary<string, Device> byAcronym)
    {
        // An empty buffer returns 0 without touching the connection.
        if (pendingInserts.Count == 0)
            return 0;

        // The count is captured before the list is cleared.
        int flushed = pendingInserts.Count;

        // Bulk copy needs a SQL Server provider with a real SqlConnection underneath; every other
        // case uses per-row inserts.
        if (connection is not null && connection.DatabaseType == DatabaseType.SQLServer && connection.Connection is SqlConnection sqlConnection)
        {
            DataTable table = new();

            // Each column name is also its destination name in the mappings below. ID is omitted
            // so the server assigns it and the read-back can fetch it.
            table.Columns.Add("NodeID", typeof(Guid));
            table.Columns.Add("UniqueID", typeof(Guid));
            table.Columns.Add("Acronym", typeof(string));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("IsConcentrator", typeof(bool));
            table.Columns.Add("HistorianID", typeof(int));
            table.Columns.Add("AccessID", typeof(int));
            table.Columns.Add("ProtocolID", typeof(int));
            table.Columns.Add("ConnectionString", typeof(string));
            table.Columns.Add("FramesPerSecond", typeof(int));
            table.Columns.Add("TimeAdjustmentTicks", typeof(long));
            table.Columns.Add("DataLossInterval", typeof(double));
            table.Columns.Add("AllowedParsingExceptions", typeof(int));
            table.Columns.Add("ParsingExceptionWindow", typeof(double));
            table.Columns.Add("DelayedConnectionInterval", typeof(double));
            table.Columns.Add("AllowUseOfCachedConfiguration", typeof(bool));
            table.Columns.Add("AutoStartDataParsingSequence", typeof(bool));
            table.Columns.Add("SkipDisableRealTimeData", typeof(bool));
            table.Columns.Add("MeasurementReportingInterval", typeof(int));
            table.Columns.Add("ConnectOnDemand", typeof(bool));
            table.Columns.Add("LoadOrder", typeof(int));
            table.Columns.Add("Enabled", typeof(bool));
            table.Columns.Add("CreatedOn", typeof(DateTime));
            table.Columns.Add("CreatedBy", typeof(string));
            table.Columns.Add("UpdatedOn", typeof(DateTime));
            table.Columns.Add("UpdatedBy", typeof(string));

            foreach (Device device in pendingInserts)
            {
                // Values follow the column order above. Nullable fields such as Name, HistorianID,
                // ProtocolID and ConnectionString are written as DBNull so their columns receive
                // SQL NULL.
                table.Rows.Add(
                    device.NodeID,
                    device.UniqueID,
                    device.Acronym,
                    device.Name ?? (object)DBNull.Value,
                    device.IsConcentrator,
                    device.HistorianID ?? (object)DBNull.Value,
                    device.AccessID,
                    device.ProtocolID ?? (object)DBNull.Value,
                    device.ConnectionString ?? (object)DBNull.Value,
                    device.FramesPerSecond,
                    device.TimeAdjustmentTicks,
                    device.DataLossInterval,
                    device.AllowedParsingExceptions,
                    device.ParsingExceptionWindow,
                    device.DelayedConnectionInterval,
                    device.AllowUseOfCachedConfiguration,
                    device.AutoStartDataParsingSequence,
                    device.SkipDisableRealTimeData,
                    device.MeasurementReportingInterval,
                    device.ConnectOnDemand,
                    device.LoadOrder,
                    device.Enabled,
                    device.CreatedOn,
                    device.CreatedBy,
                    device.UpdatedOn,
                    device.UpdatedBy
                );
            }

            using SqlBulkCopy bulkCopy = new(sqlConnection, SqlBulkCopyOptions.FireTriggers, null);

            // FireTriggers makes insert triggers on the table run during the copy, and the null
            // transaction argument keeps it outside any outside transaction.
            bulkCopy.DestinationTableName = "Device";
            // Rows are sent 1000 per batch; 2,200 devices, for example, go as batches of 1000,
            // 1000 and 200.
            bulkCopy.BatchSize = 1000;

            foreach (DataColumn column in table.Columns)
                bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);

            bulkCopy.WriteToServer(table);
        }
        else
        {
            // The fallback inserts each queued device through a new TableOperations bound to this
            // connection.
            TableOperations<Device> deviceOps = new(connection);

            foreach (Device device in pendingInserts)
                deviceOps.AddNewRecord(device);
        }

        // Read the server-assigned IDs back by Acronym, in batches of 500 parameters
        for (int offset = 0; offset < pendingInserts.Count; offset += 500)
        {
            // The count is the size of the current slice. With 1,200 pending devices the offsets
            // are 0, 500 and 1000, giving counts of 500, 500 and 200.
            int count = Math.Min(offset + 500, pendingInserts.Count) - offset;
            object[] acronymParameters = new object[count];
            string[] clauseParts = new string[count];

            for (int index = 0; index < count; index++)
            {
                acronymParameters[index] = pendingInserts[offset + index].Acronym;
                // Each acronym gets a numbered placeholder, so three names produce {0},{1},{2},
                // which RetrieveData fills from acronymParameters.
                clauseParts[index] = "{" + index + "}";
            }

            string selectSql = "SELECT ID, Acronym FROM Device WHERE Acronym IN (" + string.Join(",", clauseParts) + ")";

            // Returned rows are matched to cached devices by acronym, not by position, so their
            // order does not matter.
            foreach (DataRow row in connection!.RetrieveData(selectSql, acronymParameters).Rows)
            {
                int id = Convert.ToInt32(row["ID"]);
                string acronym = (string)row["Acronym"];

                // Only devices present in byAcronym receive their ID; rows for any other acronym
                // are ignored.
                if (byAcronym.TryGetValue(acronym, out Device device))
                    device.ID = id;
            }
        }

        // Clearing must come after the read-back, which walks pendingInserts to build its queries.
        pendingInserts.Clear();

        return flushed;
    }
}
