/*
 * Keeps the CustomActionAdapter table in step with a wanted set of adapters. LoadAll builds a
 * name-keyed cache of existing rows. GetCustomActionAdapterRecord reconciles one adapter against
 * that cache, and Disable or Delete retire rows. New rows can be queued in a caller-owned list
 * instead of being inserted at once; FlushPendingInserts must then run to write them, using
 * SqlBulkCopy on SQL Server or one insert per row elsewhere, and it empties the list. Record
 * methods log failures to the console and return null or TableAction.Failed, while the flush lets
 * exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Gemstone.Data;
using Gemstone.Data.Model;
using Microsoft.Data.SqlClient;

namespace DNP3ConfigLoader.TableOperations;

/// <summary>
/// Operations (table queries and modifications) for the <see cref="CustomActionAdapter"/> table.
/// </summary>
public static class CustomActionAdapterOperations
{

    /// <summary>
    /// Loads every existing CustomActionAdapter record into a name-keyed dictionary.
    /// </summary>
    public static void LoadAll(TableOperations<CustomActionAdapter> adapterOps,
        Dictionary<string, CustomActionAdapter> byName)
    {
        // Only rows with a positive ID are read, and rows with a null or empty name are skipped so
        // they never reach the cache.
        foreach (CustomActionAdapter record in adapterOps.QueryRecordsWhere("ID > 0"))
        {
            if (record is null || string.IsNullOrEmpty(record.AdapterName))
                continue;

            // The indexer assignment means that when two rows share a name, the one enumerated
            // later replaces the earlier one instead of throwing as Add would.
            byName[record.AdapterName] = record;
        }
    }

    /// <summary>
    /// Reads a CustomActionAdapter record, creating it when missing. New rows are appended to
    /// <paramref name="pendingInserts"/> when supplied, deferring the insert to the next flush.
    /// </summary>
    public static CustomActionAdapter GetCustomActionAdapterRecord(TableOperations<CustomActionAdapter> adapterOps, Guid nodeID, string adapterName, string assemblyName, string typeName, string connectionString, CustomActionAdapter? existingRecord = null, List<CustomActionAdapter>? pendingInserts = null)
    {
        try
        {
            // Skip the update for a cached row whose values already match
            if (existingRecord is { } cached)
            {
                if (cached.NodeID == nodeID && cached.AssemblyName == assemblyName &&
                    cached.TypeName == typeName && cached.ConnectionString == connectionString)
                    return cached;
            }

            // A supplied record is edited in place, so the caller's cached object carries the new
            // values; otherwise NewRecord supplies a fresh row, which the ID check below treats as
            // unsaved.
            CustomActionAdapter adapter = existingRecord ?? adapterOps.NewRecord();
            
            adapter.NodeID = nodeID;
            adapter.AdapterName = adapterName;
            adapter.AssemblyName = assemblyName;
            adapter.TypeName = typeName;
            adapter.ConnectionString = connectionString;

            // ID 0 marks a row not yet in the database. An existing row keeps its LoadOrder and
            // Enabled values, so a disabled adapter stays disabled when its other fields are
            // updated.
            if (adapter.ID == 0)
            {
                adapter.LoadOrder = 0;
                adapter.Enabled = true;

                // With a buffer, the row is only queued and no database call is made here; it is
                // written when FlushPendingInserts runs. Without one it is inserted immediately.
                if (pendingInserts is not null)
                {
                    pendingInserts.Add(adapter);
                    return adapter;
                }

                adapterOps.AddNewRecord(adapter);
            }
            else
            {
                adapterOps.UpdateRecord(adapter);
            }

            return adapter;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error occurred while reading or creating CustomActionAdapter record for \"{adapterName}\": {ex.Message}");
            // Callers must check for null: any exception from the query, insert or update is
            // logged and ends here.
            return null;
        }
    }

    /// <summary>
    /// Turns off an adapter row's Enabled flag, leaving the row in place.
    /// </summary>
    public static TableAction Disable(TableOperations<CustomActionAdapter> adapterOps, CustomActionAdapter adapter)
    {
        try
        {
            // An already disabled row returns None with no database write.
            if (!adapter.Enabled)
                return TableAction.None;

            adapter.Enabled = false;
            adapterOps.UpdateRecord(adapter);

            return TableAction.Disabled;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ERROR disabling CustomActionAdapter \"{adapter.AdapterName}\": {ex.Message}");
            // Only enabled rows reach the update, so setting true again puts the in-memory flag
            // back to match the row that failed to change.
            adapter.Enabled = true;
            return TableAction.Failed;
        }
    }

    /// <summary>
    /// Deletes an existing CustomActionAdapter record.
    /// </summary>
    public static TableAction Delete(TableOperations<CustomActionAdapter> adapterOps, CustomActionAdapter adapter)
    {
        try
        {
            adapterOps.DeleteRecord(adapter);

            return TableAction.Deleted;
        }
        catch (Exception ex)
        {
            // A failed delete is logged and reported as Failed rather than thrown, and the record
            // object is left untouched.
            Console.WriteLine($"ERROR deleting CustomActionAdapter \"{adapter.AdapterName}\": {ex.Message}");
            return TableAction.Failed;
        }
    }

    /// <summary>
    /// Flushes every buffered new row via SqlBulkCopy (with per-row inserts for other providers),
    /// clearing the buffer.
    /// </summary>
    public static int FlushPendingInserts(AdoDataConnection? connection, List<CustomActionAdapter> pendingInserts)
    {
        // An empty buffer returns 0 before the connection is even inspected.
        if (pendingInserts.Count == 0)
            return 0;

        // The count is captured now because the list is cleared before returning.
        int flushed = pendingInserts.Count;

        // Bulk copy is used only when the provider is SQL Server and the underlying connection is
        // a SqlConnection; any other combination falls back to row-by-row inserts.
        if (connection is not null && connection.DatabaseType == DatabaseType.SQLServer && connection.Connection is SqlConnection sqlConnection)
        {
            DataTable table = new();

            // Each column name must match a destination column, since every column is mapped by
            // name below; ID is left out so the server assigns it.
            table.Columns.Add("NodeID", typeof(Guid));
            table.Columns.Add("AdapterName", typeof(string));
            table.Columns.Add("AssemblyName", typeof(string));
            table.Columns.Add("TypeName", typeof(string));
            table.Columns.Add("ConnectionString", typeof(string));
            table.Columns.Add("LoadOrder", typeof(int));
            table.Columns.Add("Enabled", typeof(bool));
            table.Columns.Add("CreatedOn", typeof(DateTime));
            table.Columns.Add("CreatedBy", typeof(string));
            table.Columns.Add("UpdatedOn", typeof(DateTime));
            table.Columns.Add("UpdatedBy", typeof(string));

            foreach (CustomActionAdapter adapter in pendingInserts)
            {
                // Values must follow the column order above. A null ConnectionString is written as
                // DBNull so the column receives SQL NULL.
                table.Rows.Add(
                    adapter.NodeID,
                    adapter.AdapterName,
                    adapter.AssemblyName,
                    adapter.TypeName,
                    adapter.ConnectionString ?? (object)DBNull.Value,
                    adapter.LoadOrder,
                    adapter.Enabled,
                    adapter.CreatedOn,
                    adapter.CreatedBy,
                    adapter.UpdatedOn,
                    adapter.UpdatedBy
                );
            }

            using SqlBulkCopy bulkCopy = new(sqlConnection, SqlBulkCopyOptions.FireTriggers, null);

            // FireTriggers makes the table's insert triggers run, which SqlBulkCopy otherwise
            // skips. The null transaction argument means the copy is not enlisted in an outside
            // transaction.
            bulkCopy.DestinationTableName = "CustomActionAdapter";
            // Rows go to the server in batches of 1000, so 2,500 pending rows are sent as batches
            // of 1000, 1000 and 500.
            bulkCopy.BatchSize = 1000;

            foreach (DataColumn column in table.Columns)
                bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);

            bulkCopy.WriteToServer(table);
        }
        else
        {
            // The fallback inserts the queued records one at a time through a new TableOperations
            // bound to the same connection.
            TableOperations<CustomActionAdapter> adapterOps = new(connection);

            foreach (CustomActionAdapter adapter in pendingInserts)
                adapterOps.AddNewRecord(adapter);
        }

        // Clearing happens only after the write succeeds; an exception above propagates and leaves
        // the buffer intact.
        pendingInserts.Clear();

        return flushed;
    }
}
