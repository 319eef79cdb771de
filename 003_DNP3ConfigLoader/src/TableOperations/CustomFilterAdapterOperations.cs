/*
 * Maintains the CustomFilterAdapter table with the same cache, reconcile and flush pattern used
 * for action adapters. LoadAll caches existing rows by name. GetCustomFilterAdapterRecord updates
 * the supplied row or creates a new one, either inserting it at once or queueing it in a
 * caller-owned list. FlushPendingInserts writes the queued rows and empties the list. Record
 * lookups log errors and return null, while the flush lets exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Gemstone.Data;
using Gemstone.Data.Model;
using Microsoft.Data.SqlClient;

namespace DNP3ConfigLoader.TableOperations;

/// <summary>
/// Operations (table queries and modifications) for the <see cref="CustomFilterAdapter"/> table.
/// </summary>
public static class CustomFilterAdapterOperations
{

    /// <summary>
    /// Loads every existing CustomFilterAdapter record into a name-keyed dictionary
    /// </summary>
    public static void LoadAll(TableOperations<CustomFilterAdapter> adapterOps,
        Dictionary<string, CustomFilterAdapter> byName)
    {
        // Only rows with a positive ID are read, and a row with a null or empty AdapterName is
        // skipped rather than used as a key.
        foreach (CustomFilterAdapter record in adapterOps.QueryRecordsWhere("ID > 0"))
        {
            if (record is null || string.IsNullOrEmpty(record.AdapterName))
                continue;

            // When names collide, the row enumerated last wins, because the indexer overwrites
            // instead of throwing.
            byName[record.AdapterName] = record;
        }
    }

    /// <summary>
    /// Reads a CustomFilterAdapter record, creating it when missing. New rows are appended to
    /// <paramref name="pendingInserts"/> when supplied, deferring the insert to the next flush.
    /// </summary>
    public static CustomFilterAdapter GetCustomFilterAdapterRecord(TableOperations<CustomFilterAdapter> adapterOps, Guid nodeID, string adapterName, string assemblyName, string typeName, string connectionString, CustomFilterAdapter? existingRecord = null, List<CustomFilterAdapter>? pendingInserts = null)
    {
        try
        {
            // A cached row whose node, assembly, type and connection string already match is
            // returned untouched, with no database write.
            if (existingRecord is { } cached)
            {
                if (cached.NodeID == nodeID && cached.AssemblyName == assemblyName &&
                    cached.TypeName == typeName && cached.ConnectionString == connectionString)
                    return cached;
            }

            // The supplied record is changed in place, so the caller's cache sees the new values;
            // without one, NewRecord supplies an unsaved row.
            CustomFilterAdapter adapter = existingRecord ?? adapterOps.NewRecord();

            adapter.NodeID = nodeID;
            adapter.AdapterName = adapterName;
            adapter.AssemblyName = assemblyName;
            adapter.TypeName = typeName;
            adapter.ConnectionString = connectionString;

            // ID 0 means the row is not yet stored. LoadOrder and Enabled are set only for new
            // rows, so updating an existing row keeps its current values.
            if (adapter.ID == 0)
            {
                adapter.LoadOrder = 0;
                adapter.Enabled = true;

                // With a buffer, the row is only queued and returned; it reaches the database when
                // FlushPendingInserts runs.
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
            Console.WriteLine($"Error occurred while reading or creating CustomFilterAdapter record for \"{adapterName}\": {ex.Message}");
            // Any exception is logged and turned into null, so callers must check the result.
            return null;
        }
    }

    /// <summary>
    /// Flushes every buffered new row via SqlBulkCopy (with per-row inserts for other providers),
    /// clearing the buffer.
    /// </summary>
    public static int FlushPendingInserts(AdoDataConnection? connection, List<CustomFilterAdapter> pendingInserts)
    {
        // An empty buffer returns 0 without using the connection.
        if (pendingInserts.Count == 0)
            return 0;

        // The count is read before the list is cleared at the end.
        int flushed = pendingInserts.Count;

        // SqlBulkCopy is used only for a SQL Server provider whose underlying connection is a
        // SqlConnection; otherwise each row is inserted on its own.
        if (connection is not null && connection.DatabaseType == DatabaseType.SQLServer && connection.Connection is SqlConnection sqlConnection)
        {
            DataTable table = new();

            // Column names double as destination names in the mappings below; ID is omitted so the
            // server assigns it.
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

            foreach (CustomFilterAdapter adapter in pendingInserts)
            {
                // Values are added in column order, and a null ConnectionString becomes DBNull so
                // the column receives SQL NULL.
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

            // FireTriggers lets insert triggers on the table run during the bulk copy.
            bulkCopy.DestinationTableName = "CustomFilterAdapter";
            // With a batch size of 1000, for example, 1,500 rows are sent as batches of 1000 and
            // 500.
            bulkCopy.BatchSize = 1000;

            foreach (DataColumn column in table.Columns)
                bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);

            bulkCopy.WriteToServer(table);
        }
        else
        {
            // The fallback inserts each queued record through a new TableOperations bound to this
            // connection.
            TableOperations<CustomFilterAdapter> adapterOps = new(connection);

            foreach (CustomFilterAdapter adapter in pendingInserts)
                adapterOps.AddNewRecord(adapter);
        }

        // An exception during the write skips this line, so the buffer is emptied only after the
        // rows are written.
        pendingInserts.Clear();

        return flushed;
    }
}
