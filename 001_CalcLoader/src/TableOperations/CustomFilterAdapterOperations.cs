using SeldeRex;
using Gemstone.Data;
using Gemstone.Data.Model;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;

namespace CalcLoader.TableOperations;

/// <summary>
/// Abstraction over  <see cref="CustomFilterAdapter"/>.
/// </summary>
/// <remarks>
/// Mirrors <see cref="CustomActionAdapterOperations"/>/<see cref="DeviceOperations"/>: each method
/// wraps one CustomFilterAdapter RDBMS operation and returns the <see cref="TableAction"/> taken so
/// callers can increment their own counters. The main loader keeps a cache (see <see cref="LoadAll"/>)
/// of every existing <c>CALC!%</c> filter row, seeded once at startup; rather than reloading from the
/// database per row, callers look a record up in that cache and hand it to <see cref="GetOrCreate"/>,
/// which compares the mutable configuration fields (NodeID/AssemblyName/TypeName/ConnectionString)
/// and only issues an UPDATE when something actually changed. A genuinely brand-new adapter is written
/// from <c>pendingInserts</c> via <see cref="FlushPendingInserts"/>, which bulk-inserts them all with
/// one <c>SqlBulkCopy</c> (falling back to row-at-a-time off SQL Server) instead of one round-trip per
/// row. The companion action-adapter row the SOE needs is
/// reconciled separately by the caller through its own cache (see <see cref="CustomActionAdapterOperations"/>).
/// </remarks>
public static class CustomFilterAdapterOperations
{
    /// <summary>
    /// Upserts the <see cref="CustomFilterAdapter"/> for one built filter-adapter row. When
    /// <paramref name="existingAdapter"/> (the matching record from the seeded cache) already has the
    /// wanted NodeID/AssemblyName/TypeName/ConnectionString it is reused without a query or write --
    /// the common steady-state case. When the record is new it is stamped and, if
    /// <paramref name="pendingInserts"/> is supplied, queued for a later <see cref="FlushPendingInserts"/>
    /// bulk insert and returned (so the caller can still reference the persisted identity in the
    /// service response) without an immediate round-trip; with no queue it is inserted via
    /// <c>AddNewRecord</c> right away. When it exists but differs it is stamped and updated via
    /// <c>UpdateRecord</c>.
    /// </summary>
    public static (CustomFilterAdapter? Adapter, TableAction Action) GetOrCreate(TableOperations<CustomFilterAdapter> adapterOps, Guid nodeID, string adapterName, string? assemblyName, string? typeName, string? connectionString, CustomFilterAdapter? existingAdapter = null, List<CustomFilterAdapter>? pendingInserts = null)
    {
        try
        {
            CustomFilterAdapter? adapter = existingAdapter;

            // Only these four fields are compared; AdapterName, LoadOrder and Enabled are never
            // reconciled, so a disabled cached row that matches comes back as None and stays
            // disabled.
            if (adapter is not null &&
                adapter.NodeID == nodeID &&
                adapter.AssemblyName == assemblyName &&
                adapter.TypeName == typeName &&
                adapter.ConnectionString == connectionString)
            {
                return (adapter, TableAction.None);
            }

            // Decided before NewRecord replaces the null, because that decides whether the record
            // is inserted or updated.
            bool isNew = adapter is null;

            if (adapter is null)
                adapter = adapterOps.NewRecord();

            adapter.NodeID = nodeID;
            adapter.AdapterName = adapterName;
            adapter.AssemblyName = assemblyName;
            adapter.TypeName = typeName;
            adapter.ConnectionString = connectionString;

            if (isNew)
            {
                // LoadOrder and Enabled are set only on creation, so updates keep whatever values
                // the row has now.
                adapter.LoadOrder = 0;
                adapter.Enabled = true;

                if (pendingInserts is not null)
                {
                    // A queued record has no database identity until FlushPendingInserts runs, yet
                    // it is already reported as Created.
                    pendingInserts.Add(adapter);
                    return (adapter, TableAction.Created);
                }

                adapterOps.AddNewRecord(adapter);
                return (adapter, TableAction.Created);
            }

            adapterOps.UpdateRecord(adapter);
            return (adapter, TableAction.Updated);
        }
        catch (Exception ex)
        {
            // Errors are logged and returned as Failed so one bad row does not stop the whole
            // loader.
            Console.WriteLine($"ERROR upserting CustomFilterAdapter \"{adapterName}\": {ex.Message}");
            return (null, TableAction.Failed);
        }
    }

    /// <summary>Populate <paramref name="target"/> with every existing <c>CALC!%</c> filter adapter,
    /// keyed by its <c>AdapterName</c>. Called once to seed the per-row cache.</summary>
    public static void LoadAll(TableOperations<CustomFilterAdapter> adapterOps, Dictionary<string, CustomFilterAdapter> target)
    {
        // Only adapters whose names start with CALC! are loaded; the same prefix is used for the
        // action-adapter cache, so the two can be matched by name.
        foreach (CustomFilterAdapter adapter in adapterOps.QueryRecordsWhere("AdapterName LIKE {0}", "CALC!%"))
        {
            if (adapter is not null && !string.IsNullOrEmpty(adapter.AdapterName))
                target[adapter.AdapterName] = adapter;
        }
    }

    /// <summary>Bulk-insert all filter adapters queued by <see cref="GetOrCreate"/> (used for new-adapter
    /// rows so their values match) in one <c>SqlBulkCopy</c>, then clear the queue. Falls back to
    /// row-at-a-time inserts off SQL Server. Returns the number written.</summary>
    public static int FlushPendingInserts(AdoDataConnection connection, List<CustomFilterAdapter> pendingInserts)
    {
        if (pendingInserts.Count == 0)
            return 0;

        int count = pendingInserts.Count;

        // Bulk copy needs a native SqlConnection; any other provider goes to the per-record path.
        if (connection is not null && connection.DatabaseType == Gemstone.Data.DatabaseType.SQLServer && connection.Connection is SqlConnection sqlConnection)
        {
            DataTable dataTable = new DataTable();
            dataTable.Columns.Add("NodeID", typeof(Guid));
            dataTable.Columns.Add("AdapterName", typeof(string));
            dataTable.Columns.Add("AssemblyName", typeof(string));
            dataTable.Columns.Add("TypeName", typeof(string));
            dataTable.Columns.Add("ConnectionString", typeof(string));
            dataTable.Columns.Add("LoadOrder", typeof(int));
            dataTable.Columns.Add("Enabled", typeof(bool));
            dataTable.Columns.Add("CreatedOn", typeof(DateTime));
            dataTable.Columns.Add("CreatedBy", typeof(string));
            dataTable.Columns.Add("UpdatedOn", typeof(DateTime));
            dataTable.Columns.Add("UpdatedBy", typeof(string));

            foreach (CustomFilterAdapter adapter in pendingInserts)
            {
                dataTable.Rows.Add(
                    adapter.NodeID,
                    adapter.AdapterName,
                    adapter.AssemblyName,
                    adapter.TypeName,
                    (object?)adapter.ConnectionString ?? DBNull.Value,
                    adapter.LoadOrder,
                    adapter.Enabled,
                    adapter.CreatedOn,
                    adapter.CreatedBy,
                    adapter.UpdatedOn,
                    adapter.UpdatedBy);
            }

            using SqlBulkCopy bulkCopy = new SqlBulkCopy(sqlConnection, SqlBulkCopyOptions.FireTriggers, null);
            bulkCopy.DestinationTableName = "CustomFilterAdapter";
            bulkCopy.BatchSize = 1000;

            foreach (DataColumn column in dataTable.Columns)
                bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);

            bulkCopy.WriteToServer(dataTable);
        }
        else
        {
            TableOperations<CustomFilterAdapter> adapterOps = new TableOperations<CustomFilterAdapter>(connection!);

            foreach (CustomFilterAdapter adapter in pendingInserts)
                adapterOps.AddNewRecord(adapter);
        }

        // The queue is cleared only after a write succeeds; on an exception it is kept and the
        // exception reaches the caller.
        pendingInserts.Clear();
        return count;
    }

    /// <summary>Delete the matching <c>CustomActionAdapter</c> row when a stale filter adapter is
    /// removed, since the action-adapter cache used by this run still holds it and would otherwise
    /// leave an orphaned action row behind. Looked up in the caller's seeded cache; silently no-ops
    /// when there is none. Best-effort: the orphan would be harmless once the filter adapter is gone.</summary>
    public static void DeleteFromActionTable(TableOperations<CustomActionAdapter> actionOps, Dictionary<string, CustomActionAdapter> actionCache, string adapterName)
    {
        try
        {
            // The action row is found by the filter adapter's name, so both tables have to use the
            // same AdapterName.
            if (!actionCache.TryGetValue(adapterName, out CustomActionAdapter? actionAdapter))
                return;

            actionOps.DeleteRecord(actionAdapter);
            // The cache entry is removed only after the delete succeeds, so a failed delete leaves
            // the cache and the table in step.
            actionCache.Remove(adapterName);
        }
        catch (Exception ex)
        {
            // A failure is logged as a warning and not passed on, so the caller's filter deletion
            // still goes ahead.
            Console.WriteLine($"WARNING failed to delete stale CustomActionAdapter row \"{adapterName}\": {ex.Message}");
        }
    }

    /// <summary>Disable a stale filter adapter (preserves runtime state and log rows).
    /// Returns <see cref="TableAction.None"/> when already disabled.</summary>
    public static TableAction Disable(TableOperations<CustomFilterAdapter> adapterOps, CustomFilterAdapter adapter)
    {
        try
        {
            // An already disabled row is not written again, so reruns do not issue extra updates.
            if (!adapter.Enabled)
                return TableAction.None;

            adapter.Enabled = false;
            adapterOps.UpdateRecord(adapter);
            return TableAction.Disabled;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ERROR disabling CustomFilterAdapter \"{adapter.AdapterName}\": {ex.Message}");
            return TableAction.Failed;
        }
    }

    /// <summary>Hard-delete an (already disabled) stale filter adapter.</summary>
    public static TableAction Delete(TableOperations<CustomFilterAdapter> adapterOps, CustomFilterAdapter adapter)
    {
        try
        {
            // Delete does not check Enabled; calling Disable first is up to the caller.
            adapterOps.DeleteRecord(adapter);
            return TableAction.Deleted;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ERROR deleting CustomFilterAdapter \"{adapter.AdapterName}\": {ex.Message}");
            return TableAction.Failed;
        }
    }
}
