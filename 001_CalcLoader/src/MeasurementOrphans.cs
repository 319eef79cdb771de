using CalcLoader.TableOperations;
using SeldeRex;

namespace CalcLoader;

/// <summary>
/// A calc or accumulator measurement that the most recent source no longer references.
/// </summary>
public class MeasurementOrphanReport
{
    /// <summary>"Calc" or "Accumulator" — which family this orphan belongs to.</summary>
    public required string Kind { get; init; }
    public required string PointTag { get; init; }
    public required string Mrid { get; init; }
    public required OrphanHandlingMode Mode { get; init; }
    public TableAction TableAction { get; set; }
    public List<string> Warnings { get; } = [];
}

/// <summary>
/// Reconciles calc and accumulator measurement rows, distinguished by the marker token in their
/// description, against the source file being processed: any such row whose mrid is absent from
/// the source is an orphan, and is left in place, disabled, or deleted per the configured
/// orphan-handling mode.
/// </summary>
public static class MeasurementOrphans
{
    /// <summary>
    /// Compares every persisted calc or accumulator measurement (by description token) against
    /// the source's referenced mrids, and applies the configured orphan-handling mode to any not
    /// present in the source.
    ///
    /// When the source references no rows of this family at all (e.g. an empty source) while the
    /// store still holds existing ones, nothing is treated as orphaned and a warning is recorded.
    /// No warning is recorded when there are also no existing rows (e.g. a fresh database).
    /// </summary>
    public static int Reconcile(ProcessParameters processParameters, string token, string kind, HashSet<string> referencedMrids, List<MeasurementOrphanReport> reports, List<string> globalWarnings)
    {
        OrphanHandlingMode mode = processParameters.Settings.OrphanHandling;

        // Without this guard every existing row of the family would count as orphaned, so an empty
        // or truncated source under Delete mode would remove them all.
        if (referencedMrids.Count == 0)
        {
            List<Measurement> existingCandidates = Candidates(processParameters, token).ToList();

            if (existingCandidates.Count > 0)
            {
                string warning = $"Source references no {kind} rows at all, but {existingCandidates.Count:N0} exist in the database — refusing to treat them as orphans. Verify the source file is complete.";

                Console.WriteLine("    WARNING: " + warning);
                globalWarnings.Add("Orphans (" + kind + "): " + warning);
            }

            return 0;
        }

        List<Measurement> orphans = Candidates(processParameters, token)
            .Where(measurement => !referencedMrids.Contains(measurement.AlternateTag ?? string.Empty))
            .ToList();

        foreach (Measurement orphan in orphans)
        {
            MeasurementOrphanReport report = new()
            {
                Kind = kind,
                PointTag = orphan.PointTag ?? string.Empty,
                Mrid = orphan.AlternateTag ?? string.Empty,
                Mode = mode
            };

            reports.Add(report);

            // An unrecognized mode takes no table action, as Leave does, but its warning uses the
            // second wording.
            report.TableAction = mode switch
            {
                OrphanHandlingMode.Leave => TableAction.None,
                OrphanHandlingMode.Disable => MeasurementOperations.Disable(processParameters.MeasurementTable, orphan),
                OrphanHandlingMode.Delete => MeasurementOperations.Delete(processParameters.MeasurementTable, orphan),
                _ => TableAction.None
            };

            report.Warnings.Add(mode == OrphanHandlingMode.Leave
                ? $"Orphaned {kind} \"{orphan.PointTag}\" (mrid \"{report.Mrid}\") is no longer referenced by the source — left in place (mode = {mode})."
                : $"Orphaned {kind} \"{orphan.PointTag}\" (mrid \"{report.Mrid}\") is no longer referenced by the source — {mode} returned {report.TableAction}.");

            if (report.TableAction == TableAction.Failed)
                report.Warnings.Add($"Failed to apply {mode} to orphaned {kind} \"{orphan.PointTag}\".");
        }

        // The report list may already hold entries for other families, so only this kind's
        // warnings are forwarded here.
        foreach (MeasurementOrphanReport report in reports.Where(report => report.Kind == kind))
        {
            foreach (string warning in report.Warnings)
                globalWarnings.Add("Orphans (" + kind + "): " + warning);
        }

        return orphans.Count;
    }

    /// <summary>
    /// Token matching is case-sensitive, and rows with no description are never candidates. Only
    /// measurements present in MeasurementByMrid are considered.
    /// </summary>
    private static IEnumerable<Measurement> Candidates(ProcessParameters processParameters, string token) =>
        processParameters.MeasurementByMrid.Values.Where(measurement => measurement.Description?.Contains(token) ?? false);

    /// <summary>
    /// Prints the run-report orphan count line for one family. A zero count still prints a line,
    /// so "no orphans found" is always visible rather than omitted entirely.
    /// </summary>
    public static void WriteSummary(string kind, int orphanCount, OrphanHandlingMode mode, List<MeasurementOrphanReport> reports)
    {
        if (orphanCount == 0)
        {
            Console.WriteLine("    Orphaned " + kind + " rows:   0");
            return;
        }

        // Actions other than these three are not counted, so the three totals can sum to less than
        // orphanCount.
        int disabled = reports.Count(report => report.Kind == kind && report.TableAction == TableAction.Disabled);
        int deleted = reports.Count(report => report.Kind == kind && report.TableAction == TableAction.Deleted);
        int failed = reports.Count(report => report.Kind == kind && report.TableAction == TableAction.Failed);

        Console.WriteLine($"    Orphaned {kind} rows:   {orphanCount:N0} (mode = {mode})");

        if (mode == OrphanHandlingMode.Leave)
        {
            Console.WriteLine($"    NOTICE: {orphanCount:N0} orphaned {kind} rows detected and left in place — review the report, then set OrphanHandling to Disable or Delete to act on them.");
            return;
        }

        Console.WriteLine($"        disabled {disabled:N0}, deleted {deleted:N0}, failed {failed:N0}");
    }
}
