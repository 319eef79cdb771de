using System.Diagnostics;
using System.Globalization;
using CalcLoader.TableOperations;
using Gemstone.Numeric.EE;
using Gemstone.Timeseries;
using Gemstone.Units;

namespace CalcLoader;

public class Pass4RowReport
{
    public required int LineNumber { get; init; }
    public required string PointTag { get; init; }
    public required string CompositeID { get; init; }
    public required string Mrid { get; init; }
    public ManualEntryStatus Status { get; set; }
    public TableOperations.TableAction Action { get; set; }
    public double? OldValue { get; set; }
    public double? NewValue { get; set; }

    // For the SkippedPointExists breakdown of Pass4: the PointTag of the first collision found and the classified source that point belongs to.
    public string ConflictingPointTag { get; set; } = string.Empty;
    public string ConflictingSource { get; set; } = string.Empty;
    public List<string> Warnings { get; } = [];
}

public static class Pass4
{
    // The PointTag of the first collision found for a manual entry and the source classification of the point it collides with,
    // used to break the SkippedPointExists count down by source for the Pass4-*.csv report.
    private sealed record Collision(string Reason, string ConflictingPointTag, string Source);

    /// <summary>
    /// Applies manual-entry data from the configured CSV file to the measurement table.
    /// 
    /// Manual entries carry values for points with no telemetry (usually because ICCP/DNP3 data cannot be sent this direction).
    /// We must run after ICCP/DNP3 so any manual entry overrides the parsed value,
    /// and after the calc passes so a calc consuming a manual entry as an input resolves it on the next run rather than being silently skipped this run.
    /// Entries that would collide with an existing point (PointTag already owned by some other mrid, or an ICCP or DNP3 measurement
    /// that already carries the signal) are skipped, as is any line whose value does not parse as a number.
    /// </summary>
    public static List<Pass4RowReport> Run(ProcessParameters processParameters, List<MeasurementOrphanReport> orphanReports, List<string> globalWarnings)
    {
        Settings settings = processParameters.Settings;
        List<Pass4RowReport> reports = [];

        // A missing or empty path setting means the pass is off, so it returns without printing a
        // header or warning.
        if (string.IsNullOrEmpty(settings.ManualEntriesFilePath))
            return reports;

        Console.WriteLine();
        Console.WriteLine("Pass 4 — manual entries...");

        if (!File.Exists(settings.ManualEntriesFilePath))
        {
            string warning = $"Manual entries file not found: \"{settings.ManualEntriesFilePath}\" — manual entry processing skipped.";
            Console.WriteLine($"    WARNING: {warning}");
            globalWarnings.Add($"Pass 4: {warning}");
            return reports;
        }

        List<string> fileWarnings = [];
        List<ManualEntry> entries;

        try
        {
            entries = ManualEntryCSVReader.ReadAll(settings.ManualEntriesFilePath, fileWarnings);
        }
        catch (Exception ex)
        {
            string warning = $"Failed to read manual entries file \"{settings.ManualEntriesFilePath}\": {ex.Message}";
            Console.WriteLine($"    ERROR: {warning}");
            globalWarnings.Add($"Pass 4: {warning}");
            return reports;
        }

        foreach (string warning in fileWarnings)
            globalWarnings.Add($"Pass 4: {warning}");

        Console.WriteLine($"    Manual entries read: {entries.Count:N0}");

        Device? device = Pass1.ResolveDevice(processParameters, settings.ManualEntryDeviceAcronym);

        if (device is null)
        {
            string warning = $"Failed to resolve manual entry virtual device \"{settings.ManualEntryDeviceAcronym}\" — manual entry processing skipped.";
            Console.WriteLine($"    ERROR: {warning}");
            globalWarnings.Add($"Pass 4: {warning}");
            return reports;
        }

        // This throws if the signal type table has no DIGI entry, since the indexer is used rather
        // than TryGetValue.
        int digiTypeID = processParameters.SignalTypeIDs["DIGI"];
        Stopwatch stopwatch = Stopwatch.StartNew();
        int created = 0, updated = 0, unchanged = 0, failed = 0, changed = 0, skippedCollision = 0, skippedInvalidValue = 0;
        Dictionary<string, int> skippedBySource = new(StringComparer.OrdinalIgnoreCase);

        foreach (ManualEntry entry in entries)
        {
            Pass4RowReport report = new()
            {
                LineNumber = entry.LineNumber,
                PointTag = entry.PointTag,
                CompositeID = entry.CompositeID,
                Mrid = entry.Mrid
            };

            reports.Add(report);

            // Parsing uses the invariant culture, as the CSV is written, so the decimal separator is
            // a dot whatever the machine running the load.
            if (!double.TryParse(entry.Value, CultureInfo.InvariantCulture, out double value))
            {
                report.Warnings.Add($"Value \"{entry.Value}\" is not a number — entry skipped.");
                report.Status = ManualEntryStatus.SkippedInvalidValue;
                report.Action = TableOperations.TableAction.None;
                skippedInvalidValue++;
                continue;
            }

            // When the mrid already has a measurement this run (deterministic-GUID convention for stable points) a PointTag or
            // signal match against that same measurement is not a collision, it is the entry's own record being updated by its next
            // generation CSV, so skip the FindCollision() pass entirely in that case.
            processParameters.MeasurementByMrid.TryGetValue(entry.Mrid, out Measurement? existingByMrid);

            // Collision checks run only for an mrid with no measurement yet; a known mrid always
            // goes on to the upsert, even if its PointTag now matches another point.
            if (existingByMrid is null)
            {
                Collision? collision = FindCollision(processParameters, entry);

                if (collision is not null)
                {
                    report.Warnings.Add(collision.Reason);
                    report.Status = ManualEntryStatus.SkippedPointExists;
                    report.Action = TableOperations.TableAction.None;
                    report.ConflictingPointTag = collision.ConflictingPointTag;
                    report.ConflictingSource = collision.Source;
                    skippedBySource.TryGetValue(collision.Source, out int sourceCount);
                    skippedBySource[collision.Source] = sourceCount + 1;
                    skippedCollision++;
                    continue;
                }
            }

            // Adder holds the value, so a difference here is a value change. This is reported only
            // for an existing measurement; a new one has no old value.
            if (existingByMrid is not null && existingByMrid.Adder != value)
            {
                report.OldValue = existingByMrid.Adder;
                report.Warnings.Add($"Value changed — was {existingByMrid.Adder}, now {value}.");
                changed++;
            }

            // Reuse the existing measurement's SignalReference when it already uses the virtual device's acronym, so two manual entries that target the same point (same mrid) see the same reference.
            string signalReference = existingByMrid?.SignalReference is { } existingReference
                                        && existingReference.StartsWith(device.Acronym + "-", StringComparison.OrdinalIgnoreCase)
                ? existingReference
                : Pass1.AllocateSignalReference(processParameters, device, SignalType.DIGI);

            // Manual entries are DIGI measurements using Adder as the actual value — same convention as calc measurements.
            (Measurement? measurement, TableOperations.TableAction action) = MeasurementOperations.GetOrCreate(
                processParameters.MeasurementTable,
                device.ID,
                device.HistorianID,
                digiTypeID,
                entry.PointTag,
                entry.Mrid,
                string.Empty,
                signalReference,
                BuildDescription(entry),
                value,
                1.0D,
                processParameters.PendingMeasurementInserts,
                true,
                existingByMrid);

            // The action is recorded before the null check so a failed upsert still shows what was
            // attempted.
            report.Action = action;

            if (measurement is null)
            {
                report.Warnings.Add($"Failed to upsert manual entry measurement for point tag \"{entry.PointTag}\".");
                report.Status = ManualEntryStatus.Failed;
                failed++;
                continue;
            }

            report.NewValue = value;

            // Register the measurement in the same lookups Pass 1 keeps, so later lookups by mrid, point tag or signal suffix find it.
            processParameters.MeasurementByMrid[entry.Mrid] = measurement;
            processParameters.KnownPointTags.Add(measurement.PointTag);
            processParameters.PointTagOwnerByTag[measurement.PointTag] = entry.Mrid;
            int parsedDotIndex = measurement.PointTag.IndexOf('.');

            // A tag with no dot or ending with a dot has no suffix to register, matching the
            // suffix rule in FindCollision.
            if (parsedDotIndex >= 0 && parsedDotIndex < measurement.PointTag.Length - 1)
            {
                string suffix = measurement.PointTag[(parsedDotIndex + 1)..];
                // TryAdd keeps the first measurement registered for a suffix, so an earlier point
                // keeps the suffix and this entry does not take it over.
                processParameters.MeasurementByPointTagSuffix.TryAdd(suffix, measurement);
            }

            switch (action)
            {
                case TableOperations.TableAction.Created:
                    report.Status = ManualEntryStatus.Created;
                    created++;
                    break;
                case TableOperations.TableAction.Updated:
                    report.Status = ManualEntryStatus.Updated;
                    updated++;
                    break;
                case TableOperations.TableAction.None:
                    report.Status = ManualEntryStatus.Unchanged;
                    unchanged++;
                    break;
                default:
                    // Any other action is not tallied, so such a row keeps its default status and
                    // is absent from all totals.
                    continue;
            }
        }

        // New rows are buffered during the loop and written together here, so created measurements
        // reach the table only after every entry is processed.
        int flushed = MeasurementOperations.FlushPendingInserts(processParameters.Connection, processParameters.PendingMeasurementInserts);
        stopwatch.Stop();

        foreach (Pass4RowReport report in reports)
            foreach (string warning in report.Warnings)
                globalWarnings.Add($"Pass 4 (line {report.LineNumber:N0}, \"{report.PointTag}\"): {warning}");

        Console.WriteLine();
        Console.WriteLine($"Pass 4 complete in {Time.ToElapsedTimeString(stopwatch.Elapsed.TotalSeconds, 2)}:");
        Console.WriteLine($"    Entries processed:          {entries.Count:N0}");
        Console.WriteLine($"    Measurements created:       {created:N0}");
        Console.WriteLine($"    Measurements updated:       {updated:N0}");
        Console.WriteLine($"    Measurements unchanged:     {unchanged:N0}");
        Console.WriteLine($"    Measurement failures:       {failed:N0}");
        Console.WriteLine($"    Values changed:             {changed:N0}");
        Console.WriteLine($"    Skipped, point exists:      {skippedCollision:N0}");
        Console.WriteLine($"    Skipped, unparseable value: {skippedInvalidValue:N0}");
        Console.WriteLine($"    Bulk-flushed new rows:      {flushed:N0}");

        if (skippedCollision > 0)
        {
            string sourceBreakdown = string.Join(", ", skippedBySource
                .OrderByDescending(source => source.Value)
                .Select(source => $"{source.Key} {source.Value:N0}"));

            Console.WriteLine($"        by source:              {sourceBreakdown}");
            // skippedCollision is above zero, so entries.Count is too and the division cannot be
            // by zero; e.g. 25 of 200 prints 12.5 %.
            Console.WriteLine($"    NOTICE: {skippedCollision:N0} of {entries.Count:N0} entries ({(double)skippedCollision / entries.Count:P1}) name a signal an existing point already provides, and were left alone.");
            Console.WriteLine("            A manual entry is meant for a point with no telemetry, so a large share here suggests the manual-entries file is out of date with the live ICCP/DNP3 configuration.");
            Console.WriteLine("            Filter the Pass 4 report on Status=SkippedPointExists for the full list with the conflicting tag and its source.");
        }

        if (created > 0)
            Console.WriteLine("    NOTICE: Manual entries load after the calc passes, so any calc consuming one as an input resolves it on the next run.");

        // Every mrid in the file is pinned, including lines skipped for a bad value or a
        // collision, so those are never treated as orphans.
        int manualOrphans = MeasurementOrphans.Reconcile(processParameters, Common.ManualEntryToken, "manual entry", entries.Select(entry => entry.Mrid).ToHashSet(), orphanReports, globalWarnings);
        MeasurementOrphans.WriteSummary("manual entry", manualOrphans, processParameters.Settings.OrphanHandling, orphanReports);

        return reports;
    }

    // A manual entry must not replace or compete with an existing point. Two cases count as a collision:
    // 1. The PointTag is already known and not owned by this entry's mrid.
    // 2. The point tag's signal suffix already names some other measurement (calc, ICCP, DNP3 or other), unless that measurement is itself a manual entry.
    private static Collision? FindCollision(ProcessParameters processParameters, ManualEntry entry)
    {
        if (processParameters.KnownPointTags.Contains(entry.PointTag))
        {
            processParameters.PointTagOwnerByTag.TryGetValue(entry.PointTag, out string? ownerMrid);

            // A known tag with no recorded owner counts as a collision, and "(unknown)" is shown
            // for the owner.
            if (ownerMrid is null || ownerMrid != entry.Mrid)
            {
                // An owner not in the mrid lookup is bucketed as other; the empty-string fallback
                // only makes the lookup call valid.
                string ownerSource = processParameters.MeasurementByMrid.TryGetValue(ownerMrid ?? string.Empty, out Measurement? owner)
                    ? ClassifySource(processParameters, owner) : "other";

                return new Collision($"PointTag \"{entry.PointTag}\" already exists and is owned by \"{ownerMrid ?? "(unknown)"}\" rather than this entry's mrid — entry skipped.", entry.PointTag, ownerSource);
            }
        }

        int dotIndex = entry.PointTag.IndexOf('.');

        // Without a dot, or with nothing after it, there is no suffix to compare, so the entry
        // passes.
        if (dotIndex < 0 || dotIndex == entry.PointTag.Length - 1)
            return null;

        string signalSuffix = entry.PointTag[(dotIndex + 1)..];

        if (!processParameters.MeasurementByPointTagSuffix.TryGetValue(signalSuffix, out Measurement? existing))
            return null;

        // A prior run's manual entry (same generation convention as a prior run's calc) is the entry's own record being refreshed, not
        // a collision to protect — Pass4's per-entry mrid lookup handles it when it arrives.
        if (existing.Description?.Contains(Common.ManualEntryToken) == true)
            return null;

        string source = ClassifySource(processParameters, existing);
        return new Collision($"An existing {source} measurement \"{existing.PointTag}\" already provides signal \"{signalSuffix}\" — entry skipped.", existing.PointTag ?? string.Empty, source);
    }

    // Buckets an existing measurement as ICCP, DNP3, calc or other, so the manual-entry report can say what an entry collided against rather than just that it did.
    // ICCP is detectable from the AlternateTag prefix ("ICCP{...}").
    // DNP3 has no such marker, so membership of the AlternateTag in the known DNP3 composite IDs is the test, and it runs before the description checks.
    // A calc description marker makes it calc; no marker at all falls through to other.
    private static string ClassifySource(ProcessParameters processParameters, Measurement measurement)
    {
        string alternateTag = measurement.AlternateTag ?? string.Empty;

        // ICCP is checked before DNP3, so an AlternateTag in both forms is reported as ICCP.
        if (alternateTag.StartsWith("ICCP{", StringComparison.OrdinalIgnoreCase))
            return "ICCP";

        if (processParameters.DNP3CompositeIDs.Contains(alternateTag))
            return "DNP3";

        string description = measurement.Description ?? string.Empty;

        // Each marker has spaces on both sides so it matches only as a whole word in the
        // description.
        if (description.Contains(Common.CalcNewToken)
            || description.Contains(Common.CalcSharedToken)
            || description.Contains(Common.AccumulatorToken)
            || description.Contains(Common.ConstantToken)
            || description.Contains(Common.AdditionalOutputToken))
        {
            return "calc";
        }

        return "other";
    }

    // The 'manual-entry' marker lets a future run tell a manual entry apart from any other measurement and detect that the point no longer has an entry in the file,
    // making it a candidate to be disabled or deleted per the orphan setting.
    // Keeps the raw value token verbatim along with the composite ID.
    private static string BuildDescription(ManualEntry entry)
    {
        // The text " manual-entry " with spaces must stay in this exact form, since FindCollision
        // and orphan reconciliation look for it.
        return "Measurement manual-entry "
             + $"value={entry.Value} "
             + $"cid={entry.CompositeID}";
    }
}
