using System.Text.RegularExpressions;
using CalcLoader.TableOperations;

namespace CalcLoader;

/// <summary>
/// Outcome of reconciling one orphaned adapter.
/// </summary>
public sealed class Pass3RowReport
{
    public required string AdapterName { get; init; }
    public required string Table { get; init; }
    public required OrphanHandlingMode Mode { get; init; }
    public required TableOperations.TableAction TableAction { get; init; }
    public int MeasurementsAffected { get; init; }
    public List<string> Warnings { get; } = [];
}

/// <summary>
/// Orphan reconciliation: find the per-row <c>CALC!</c> adapters that were not written during this run, apply the configured
/// disable-delete-leave setting to them and, unless leaving them, to their output measurements that no surviving adapter references;
/// then reconcile calc constant measurements that are no longer referenced.
/// </summary>
public static partial class Pass3
{
    [GeneratedRegex(@"[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}", RegexOptions.Compiled)]
    private static partial Regex GuidRegex();

    [GeneratedRegex(@"OutputMeasurements\s*=\s*\{([^}]*)\}", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex OutputMeasurementsRegex();

    /// <summary>
    /// Reconciles orphaned CALC! adapters (those whose names were not written by this run) and orphaned calc constant measurements.
    /// </summary>
    public static List<Pass3RowReport> Run(ProcessParameters processParameters, List<MeasurementOrphanReport> orphanReports, List<string> globalWarnings)
    {
        OrphanHandlingMode mode = processParameters.Settings.OrphanHandling;
        Console.WriteLine();
        Console.WriteLine($"Pass 3 — orphan reconciliation (mode = {mode})...");

        // Snapshot all CALC! rows up front (single SELECT each).
        List<CustomActionAdapter> allActionAdapters = processParameters.CustomActionAdapterTable
            .QueryRecordsWhere("AdapterName LIKE {0}", "CALC!%")
            .Where(a => a is not null)
            .Select(a => a!)
            .ToList();

        List<CustomFilterAdapter> allFilterAdapters = processParameters.CustomFilterAdapterTable
            .QueryRecordsWhere("AdapterName LIKE {0}", "CALC!%")
            .Where(a => a is not null)
            .Select(a => a!)
            .ToList();

        // An adapter is an orphan only if it has the per-row name form and this run did not write
        // it; a CALC! row with fewer than two '!' is never touched here.
        List<CustomActionAdapter> orphanActions = allActionAdapters
            .Where(a => IsPerRowAdapterName(a.AdapterName))
            .Where(a => !processParameters.WrittenAdapterNames.Contains(a.AdapterName))
            .ToList();

        List<CustomFilterAdapter> orphanFilters = allFilterAdapters
            .Where(a => IsPerRowAdapterName(a.AdapterName))
            .Where(a => !processParameters.WrittenAdapterNames.Contains(a.AdapterName))
            .ToList();

        int orphanCount = orphanActions.Count + orphanFilters.Count;

        // With no orphan adapter the steps below find nothing, and the constants are still reconciled
        Console.WriteLine(orphanCount == 0 ? "    No orphan CALC! adapters found." : $"    Orphan adapters detected: {orphanCount:N0} (action={orphanActions.Count:N0}, filter={orphanFilters.Count:N0})");

        // Pre-compute: which measurements are touched by the orphans?
        // We need to preserve any measurement that is also referenced by a surviving CALC! adapter.
        HashSet<int> orphanActionIds = orphanActions.Select(a => a.ID).ToHashSet();
        HashSet<int> orphanFilterIds = orphanFilters.Select(a => a.ID).ToHashSet();

        // Collect all SignalIDs that appear in surviving adapter rows (these must NOT be disabled/deleted).
        HashSet<Guid> survivingReferences = [];

        // Survivors include every CALC! row not chosen as an orphan, including ones not in per-row
        // form, so a measurement they reference is kept even when an orphan also lists it as
        // output.
        foreach (CustomActionAdapter survivor in allActionAdapters.Where(a => !orphanActionIds.Contains(a.ID)))
            CollectGuids(survivor.ConnectionString, survivingReferences);

        foreach (CustomFilterAdapter survivor in allFilterAdapters.Where(a => !orphanFilterIds.Contains(a.ID)))
            CollectGuids(survivor.ConnectionString, survivingReferences);

        // Process orphans.
        List<Pass3RowReport> reports = [];
        int disabled = 0;
        int deleted = 0;
        int failed = 0;
        int measurementsAffected = 0;

        foreach (CustomActionAdapter adapter in orphanActions)
        {
            // The table action is passed as a delegate so ProcessOrphan can catch a throw from it
            // and record Failed instead of stopping the whole pass.
            Pass3RowReport report = ProcessOrphan(
                processParameters,
                mode,
                adapter.AdapterName,
                "CustomActionAdapter",
                adapter.ConnectionString,
                survivingReferences,
                () => mode switch
                {
                    OrphanHandlingMode.Leave => TableOperations.TableAction.None,
                    OrphanHandlingMode.Disable => CustomActionAdapterOperations.Disable(processParameters.CustomActionAdapterTable, adapter),
                    OrphanHandlingMode.Delete => CustomActionAdapterOperations.Delete(processParameters.CustomActionAdapterTable, adapter),
                    _ => TableOperations.TableAction.None
                });

            reports.Add(report);
            TallyTableAction(report.TableAction, ref disabled, ref deleted, ref failed);
            measurementsAffected += report.MeasurementsAffected;
        }

        foreach (CustomFilterAdapter adapter in orphanFilters)
        {
            Pass3RowReport report = ProcessOrphan(
                processParameters,
                mode,
                adapter.AdapterName,
                "CustomFilterAdapter",
                adapter.ConnectionString,
                survivingReferences,
                () => mode switch
                {
                    OrphanHandlingMode.Leave => TableOperations.TableAction.None,
                    OrphanHandlingMode.Disable => CustomFilterAdapterOperations.Disable(processParameters.CustomFilterAdapterTable, adapter),
                    OrphanHandlingMode.Delete => CustomFilterAdapterOperations.Delete(processParameters.CustomFilterAdapterTable, adapter),
                    _ => TableOperations.TableAction.None
                });

            reports.Add(report);
            TallyTableAction(report.TableAction, ref disabled, ref deleted, ref failed);
            measurementsAffected += report.MeasurementsAffected;
        }

        // Carry warnings into the global list and emit a summary line.
        foreach (Pass3RowReport report in reports)
        {
            // Warnings are copied only after all orphans are processed, so they appear grouped by
            // adapter in processing order.
            foreach (string warning in report.Warnings)
                globalWarnings.Add($"Pass 3 ({report.AdapterName}): {warning}");
        }

        Console.WriteLine($"    Adapters disabled:     {disabled:N0}");
        Console.WriteLine($"    Adapters deleted:      {deleted:N0}");
        Console.WriteLine($"    Adapter failures:      {failed:N0}");
        Console.WriteLine($"    Measurements affected: {measurementsAffected:N0}");

        // Reconcile calc constant measurements orphaned by changes in which slots hold a pinned value. Every constant Mrid referenced
        // by this run is pinned in the exclusion set, since a constant measurement has no AlternateTag and so cannot be recognized as
        // one of our adapter-output measurements by GUID alone.
        int constantOrphans = MeasurementOrphans.Reconcile(processParameters, Common.ConstantToken, "constant", ReferencedConstantMrids(processParameters), orphanReports, globalWarnings);
        // The summary uses the same mode as the adapters, so Leave also leaves orphaned constants
        // in place.
        MeasurementOrphans.WriteSummary("constant", constantOrphans, mode, orphanReports);

        return reports;
    }

    // The set of constant Mrids this run references (any slot, any row) and therefore must not count as orphans.
    private static HashSet<string> ReferencedConstantMrids(ProcessParameters processParameters)
    {
        HashSet<string> pinned = [];

        // Slots with a null or empty Mrid are dropped, so an empty string never enters the pinned
        // set.
        foreach (string mrid in from row in processParameters.CalcRows
                                from slot in row.PopulatedSlots
                                where slot.IsConstant && !string.IsNullOrEmpty(slot.Mrid)
                                select slot.Mrid)
        {
            pinned.Add(mrid);
        }

        return pinned;
    }

    /// <summary>
    /// Inspects one orphan adapter, applies the configured Disable/Delete/Leave action, and (for Disable/Delete)
    /// reconciles its output measurements.
    /// </summary>
    private static Pass3RowReport ProcessOrphan(
        ProcessParameters processParameters,
        OrphanHandlingMode mode,
        string adapterName,
        string tableLabel,
        string connectionString,
        HashSet<Guid> survivingReferences,
        Func<TableOperations.TableAction> applyTableAction)
    {
        // Outputs are read before the adapter row is disabled or deleted, so the list stays usable
        // for the measurement step either way.
        HashSet<Guid> outputGuids = ExtractOutputSignalIDs(connectionString);
        TableOperations.TableAction tableAction;
        int measurementsAffected = 0;
        List<string> warnings = [];

        try
        {
            tableAction = applyTableAction();
        }
        catch (Exception ex)
        {
            warnings.Add($"Adapter action threw: {ex.Message}");
            tableAction = TableOperations.TableAction.Failed;
        }

        // Reconcile output measurements only if the adapter action did not fail.
        bool run = tableAction is TableOperations.TableAction.Disabled or TableOperations.TableAction.Deleted or TableOperations.TableAction.None;

        // "None" still leaves the row in place (Mode=Leave), in which case measurements must not be touched.
        if (mode != OrphanHandlingMode.Leave && run)
        {
            foreach (Guid signalID in outputGuids)
            {
                // A measurement also named by a surviving adapter is skipped, so disabling or
                // deleting one orphan never breaks a live calc sharing that output.
                if (survivingReferences.Contains(signalID))
                    continue;

                Measurement? measurement = MeasurementOperations.QueryBySignalID(processParameters.MeasurementTable, signalID);

                // A SignalID with no measurement row is skipped without a warning, such as one
                // already deleted by an earlier orphan sharing the output.
                if (measurement is null)
                    continue;

                TableOperations.TableAction measurementAction =
                    mode == OrphanHandlingMode.Disable
                        ? MeasurementOperations.Disable(processParameters.MeasurementTable, measurement)
                        : MeasurementOperations.Delete(processParameters.MeasurementTable, measurement);

                // Only a Disabled or Deleted result is counted; any other non-failure result is
                // neither counted nor warned about.
                if (measurementAction is TableOperations.TableAction.Disabled or TableOperations.TableAction.Deleted)
                    measurementsAffected++;
                else if (measurementAction == TableOperations.TableAction.Failed)
                    warnings.Add($"Failed to {(mode == OrphanHandlingMode.Disable ? "disable" : "delete")} measurement SignalID={signalID}");
            }
        }

        Pass3RowReport report = new()
        {
            AdapterName = adapterName,
            Table = tableLabel,
            Mode = mode,
            TableAction = tableAction,
            MeasurementsAffected = measurementsAffected
        };

        report.Warnings.AddRange(warnings);
        return report;
    }

    /// <summary>
    /// <c>true</c> if <paramref name="adapterName"/> contains at least two <c>!</c> characters, i.e. follows the per-row form.
    /// </summary>
    private static bool IsPerRowAdapterName(string adapterName)
    {
        // A name like "CALC!a!b" has two '!' and counts as per-row; "CALC!a" has one and does not.
        int bangCount = 0;

        foreach (char c in adapterName)
            if (c == '!')
                bangCount++;

        return bangCount >= 2;
    }

    // Harvest every GUID-shaped substring from the connection string.
    // Both CustomActionAdapter and CustomFilterAdapter encode their output measurement references inside ConnectionString, so a regex sweep is robust across both table types.
    private static void CollectGuids(string? connectionString, HashSet<Guid> target)
    {
        if (string.IsNullOrEmpty(connectionString))
            return;

        // TryParse guards against a hex run that matches the pattern but does not parse; matched
        // GUIDs are not required to stand alone, so one embedded in a longer hex run is still
        // taken.
        foreach (Match match in GuidRegex().Matches(connectionString))
            if (Guid.TryParse(match.Value, out Guid signalID))
                target.Add(signalID);
    }

    // Pull just the GUIDs that appear inside "OutputMeasurements={...}" so we don't conflate them with other GUIDs in the connection string.
    private static HashSet<Guid> ExtractOutputSignalIDs(string? connectionString)
    {
        HashSet<Guid> results = [];
        if (string.IsNullOrEmpty(connectionString))
            return results;

        // Only the first OutputMeasurements block is read, and the capture stops at the first '}',
        // so the block cannot hold nested braces.
        Match match = OutputMeasurementsRegex().Match(connectionString);
        if (!match.Success)
            return results;

        foreach (Match guidMatch in GuidRegex().Matches(match.Groups[1].Value))
            if (Guid.TryParse(guidMatch.Value, out Guid signalID))
                results.Add(signalID);

        return results;
    }

    private static void TallyTableAction(TableOperations.TableAction action, ref int disabled, ref int deleted, ref int failed)
    {
        // None is deliberately not counted, so Leave adds nothing to the disabled, deleted or
        // failed totals.
        switch (action)
        {
            case TableOperations.TableAction.Disabled:
                disabled++;
                break;
            case TableOperations.TableAction.Deleted:
                deleted++;
                break;
            case TableOperations.TableAction.Failed:
                failed++;
                break;
        }
    }
}
