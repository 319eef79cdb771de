using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using CalcLoader.TableOperations;
using SeldeRex;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Numeric.EE;
using Gemstone.StringExtensions;
using Gemstone.Timeseries.Model;
using Gemstone.Units;

namespace CalcLoader;

/// <summary>
/// Pass 1 — CSV import of calc definition rows.
/// Every populated slot in every calc definition row with a known EMS name
/// is classified and resolved to a measurement.
/// </summary>
/// <remarks>
/// Responsibilities:
/// <list type="bullet">
///   <item>Skip rows whose EMS name does not resolve to a known calc definition.</item>
///   <item>For each populated slot, classify and dispatch:
///     <list type="number">
///       <item>Constant — find-or-create measurement keyed on the constant
///             PointTag built from the calc mrid, EMS name and block index.</item>
///       <item>DNP3 reference — resolve to the existing DNP3 measurement
///             via composite pathname index.</item>
///       <item>ICCP/external reference — input slot resolved to an existing
///             measurement via PointTag suffix.</item>
///       <item>Accumulator — reuse the measurement cached under the mrid,
///             else create one under the name resolved by
///             <see cref="AccumulatorNamer"/>.</item>
///       <item>Calc-created (shared or new) — upsert by PointTag.</item>
///     </list>
///   </item>
///   <item>Resolve the owning device from the slot pathnames or fall back
///         to the configured ungrouped device acronym.</item>
/// </list>
/// </remarks>
public static class Pass1
{
    /// <summary>
    /// Descriptive-text token used when a slot has no pathname (defensive
    /// fallback — the CSV export doesn't always fill it in).
    /// </summary>
    private const string NoPathnamePlaceholder = "(no-pathname)";

    /// <summary>
    /// Pre-pass over every <see cref="CalcRow"/>: counts every non-constant,
    /// non-DNP3 CompositeID reference in
    /// <see cref="ProcessParameters.NonDNP3CompositeIDUsage"/> (used later to
    /// classify calc-shared slots), runs <see cref="SlotResolver"/> against
    /// each row and populates <see cref="ProcessParameters.ResolutionsByLineNumber"/>
    /// with the result — <see cref="Run"/> consumes the cached verdict rather
    /// than reclassifying.
    /// <para>
    /// Rows whose slot layout cannot be resolved, or whose input and output
    /// slots share a DNP3 CompositeID, are recorded as global warnings and
    /// kept out of the cache — the per-row pass records them as
    /// <see cref="Pass1RowReport.SlotsRejected"/> when it encounters the
    /// rejected row.
    /// </para>
    /// </summary>
    public static void PrePass(
        ProcessParameters processParameters,
        AccumulatorNamer namer,
        List<string>     globalWarnings)
    {
        Console.WriteLine();
        Console.WriteLine("Pass 1 pre-pass — classifying CompositeIDs and observing accumulator names...");

        int rowsScanned       = 0;
        int unknownEmsName    = 0;
        int rejectedRows      = 0;
        int selfLoopRows      = 0;

        foreach (CalcRow row in processParameters.CalcRows)
        {
            rowsScanned++;

            // Rows whose EMS name has no calc definition are counted and warned here; Run skips
            // them again without a cached resolution.
            if (!processParameters.CalcsByEMSName.TryGetValue(row.EMSName, out CalcDefinition definition))
            {
                unknownEmsName++;
                globalWarnings.Add($"Line {row.LineNumber:N0}: unknown EMS name \"{row.EMSName}\" — skipped.");
                continue;
            }

            // CompositeID usage is counted before the row's slot resolution runs, so rows later
            // rejected or self-looped still raise reference counts used by Classify for
            // CalcShared.
            foreach (CalcSlot slot in row.PopulatedSlots)
            {
                if (slot.IsConstant || string.IsNullOrEmpty(slot.CompositeID))
                    continue;

                // Counting is case-sensitive to the dictionary's comparer, while the self-loop
                // check compares DNP3 CIDs ignoring case; a count of 2 or more makes a slot
                // CalcShared.
                if (!processParameters.DNP3CompositeIDs.Contains(slot.CompositeID))
                {
                    // Non-DNP3 OR ICCP — both are counted for calc-shared reuse.
                    processParameters.NonDNP3CompositeIDUsage.TryGetValue(slot.CompositeID, out int count);
                    processParameters.NonDNP3CompositeIDUsage[slot.CompositeID] = count + 1;
                }
            }

            SlotResolutionResult resolution = SlotResolver.Resolve(row, definition);

            // A rejected row is not cached, so Run sees no resolution and reports every populated
            // slot as rejected.
            if (resolution.HasRejections)
            {
                rejectedRows++;
                globalWarnings.AddRange(resolution.Warnings);
                continue;
            }

            // The self-loop check runs only after the resolver accepts the row; a flagged row is
            // likewise kept out of the cache.
            string? selfLoopWarning = DetectIntraRowDNP3SelfLoop(processParameters, resolution);

            if (selfLoopWarning is not null)
            {
                selfLoopRows++;
                globalWarnings.Add($"Line {row.LineNumber:N0}: {selfLoopWarning}");
                continue;
            }

            // Only rows reaching this point are cached; every later stage keys on this line
            // number, so duplicate line numbers would overwrite an earlier verdict.
            processParameters.ResolutionsByLineNumber[row.LineNumber] = resolution;

            foreach (ResolvedSlot resolved in resolution.Slots)
            {
                // Only cached rows feed the namer, so accumulator mrids appearing solely in
                // rejected rows get no name and fail later in HandleAccumulatorSlot.
                if (resolved.CSVSlot.IsAccumulator && !string.IsNullOrEmpty(resolved.CSVSlot.Mrid))
                    namer.Observe(row, resolved, resolution);

                // Producer CompositeID tracking for unresolvable-input
                // detection. Only OUTPUT slots with a populated CompositeID
                // that are neither constants nor accumulators count as
                // candidate outputs.
                if (IsCalcProducedSlotCandidate(resolved) &&
                    resolved.Layout.Direction == SlotDirection.Output)
                {
                    // Producer CIDs are collected across all rows before any input is checked, so
                    // an input may reference an output of a later row in the file.
                    processParameters.NonDNP3OutputCompositeIDs.Add(resolved.CSVSlot.CompositeID!);
                }
            }
        }

        // Finalize must run after every row is observed so names can account for all uses of each
        // mrid; AccumulatorNameByMrid is read by Run.
        namer.Finalize(processParameters);

        // Runs after the pre-pass loop because it needs the complete producer set; rows flagged
        // here stay cached and are still processed by Run, only carrying warnings.
        int rowsWithUnresolvableInputs = DetectUnresolvableInputs(processParameters, globalWarnings);

        Console.WriteLine($"    Rows scanned: {rowsScanned:N0}");
        Console.WriteLine($"    Unknown EMS names: {unknownEmsName:N0}");
        Console.WriteLine($"    Rows rejected by slot resolver: {rejectedRows:N0}");
        Console.WriteLine($"    Rows rejected for input/output self-loop: {selfLoopRows:N0}");
        Console.WriteLine($"    Non-DNP3 CompositeID references tracked: {processParameters.NonDNP3CompositeIDUsage.Count:N0}");
        Console.WriteLine($"    Non-DNP3 producer CompositeIDs: {processParameters.NonDNP3OutputCompositeIDs.Count:N0}");
        Console.WriteLine($"    Rows with unresolvable input sources: {rowsWithUnresolvableInputs:N0}");
        Console.WriteLine($"    Distinct accumulator mrids named: {processParameters.AccumulatorNameByMrid.Count:N0}");
    }

    /// <summary>
    /// A slot that is neither a constant nor an accumulator and carries a
    /// CompositeID. Used by the PrePass to record the universe of "things a
    /// row might emit" so later input references can be validated.
    /// </summary>
    private static bool IsCalcProducedSlotCandidate(ResolvedSlot resolved)
    {
        CalcSlot slot = resolved.CSVSlot;

        // Constants have no CompositeID and accumulators are named by mrid, so neither can act as
        // a producer or a dangling reference.
        if (slot.IsConstant || slot.IsAccumulator)
            return false;

        if (string.IsNullOrEmpty(slot.CompositeID))
            return false;

        return true;
    }

    /// <summary>
    /// For every input slot, require that its CompositeID resolves to
    /// SOMETHING. A slot qualifies as resolvable if ANY of:
    /// <list type="bullet">
    ///   <item>Its CID is in the DNP3 table.</item>
    ///   <item>It's an ICCP/external PointTag-suffix match.</item>
    ///   <item>Some calc row outputs the same CID.</item>
    /// </list>
    /// Anything else is a dangling reference. The warnings are aggregated per
    /// row into <see cref="ProcessParameters.UnresolvableInputWarningsByLine"/>
    /// and the row's line number is recorded in
    /// <see cref="ProcessParameters.LineNumbersWithUnresolvableInputs"/>.
    /// </summary>
    /// <returns>Number of rows with at least one unresolvable input.</returns>
    private static int DetectUnresolvableInputs(
        ProcessParameters processParameters,
        List<string>      globalWarnings)
    {
        int rowsWithUnresolvable = 0;

        foreach (CalcRow row in processParameters.CalcRows)
        {
            // Rows rejected or self-looped have no cached resolution and are not checked again.
            if (!processParameters.ResolutionsByLineNumber.TryGetValue(row.LineNumber, out SlotResolutionResult? resolution))
                continue;

            List<string>? rowWarnings = null;

            foreach (ResolvedSlot resolved in resolution.Slots)
            {
                if (resolved.Layout.Direction != SlotDirection.Input)
                    continue;

                // Constants, accumulators and slots without a CompositeID are never reported as
                // dangling.
                if (!IsCalcProducedSlotCandidate(resolved))
                    continue;

                string compositeID = resolved.CSVSlot.CompositeID!;

                // Checks run cheapest first: two set lookups before the string translation of the
                // external lookup.
                if (processParameters.DNP3CompositeIDs.Contains(compositeID))
                    continue;

                if (processParameters.NonDNP3OutputCompositeIDs.Contains(compositeID))
                    continue;

                if (TryResolveExternalMeasurement(processParameters, compositeID, out _))
                    continue;

                string warning =
                    $"input slot {resolved.Layout.CIMSlot:N0} ({resolved.Layout.RoleName}) " +
                    $"references CompositeID \"{compositeID}\" with no resolvable source (no DNP3 match, " +
                    "no ICCP/external PointTag-suffix match, and no calc row produces it as output)";

                (rowWarnings ??= []).Add(warning);
                globalWarnings.Add($"Line {row.LineNumber:N0}: {warning}.");
            }

            if (rowWarnings is null)
                continue;

            processParameters.LineNumbersWithUnresolvableInputs.Add(row.LineNumber);
            processParameters.UnresolvableInputWarningsByLine[row.LineNumber] = rowWarnings;
            rowsWithUnresolvable++;
        }

        return rowsWithUnresolvable;
    }

    /// <summary>
    /// Intra-row self-loop guard — triggered when a non-accumulator input slot
    /// and a non-accumulator output slot of the <i>same</i> row both reference
    /// the same DNP3 CompositeID.
    /// </summary>
    /// <returns>
    /// <c>null</c> when no intra-row self-loop is present; otherwise a
    /// warning string.
    /// </returns>
    private static string? DetectIntraRowDNP3SelfLoop(
        ProcessParameters    processParameters,
        SlotResolutionResult resolution)
    {
        // Only DNP3 inputs matter; non-DNP3 inputs and outputs with the same CID resolve through
        // the calc caches, not to one shared DNP3 SignalID.
        HashSet<string>? inputCIDs = null;

        foreach (ResolvedSlot resolved in resolution.Slots)
        {
            if (resolved.Layout.Direction != SlotDirection.Input)
                continue;

            if (resolved.CSVSlot.IsAccumulator)
                continue;

            string cid = resolved.CSVSlot.CompositeID!;

            if (string.IsNullOrEmpty(cid))
                continue;

            if (!processParameters.DNP3CompositeIDs.Contains(cid))
                continue;

            // Case-insensitive, so "abc.X" as input and "ABC.x" as output still count as a loop.
            inputCIDs ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            inputCIDs.Add(cid);
        }

        // No DNP3 input means no loop is possible, so the output scan is skipped.
        if (inputCIDs is null)
            return null;

        foreach (ResolvedSlot resolved in resolution.Slots)
        {
            if (resolved.Layout.Direction != SlotDirection.Output)
                continue;

            if (resolved.CSVSlot.IsAccumulator)
                continue;

            string cid = resolved.CSVSlot.CompositeID!;

            if (string.IsNullOrEmpty(cid))
                continue;

            // Only the first matching output is reported; the whole row is then dropped by
            // PrePass.
            if (inputCIDs.Contains(cid))
                return $"input and output slots both reference DNP3 CompositeID \"{cid}\" — would resolve to the same SignalID and produce a self-routing adapter; CIM export needs to allocate a distinct SCADAMOMCompositeId for the output";
        }

        return null;
    }

    // ---------- Per-row driver ----------

    /// <summary>
    /// Walks every CalcRow, resolves its populated slots, and dispatches each
    /// slot through the classifier in <see cref="HandleSlot"/>.
    /// </summary>
    public static List<Pass1RowReport> Run(
        ProcessParameters    processParameters,
        List<string>         globalWarnings)
    {
        Console.WriteLine();
        Console.WriteLine("Pass 1 — creating/resolving measurements for every populated CSV slot...");

        List<Pass1RowReport> reports = [];

        int rowsProcessed    = 0;
        int slotsProcessed   = 0;
        int dnpResolved      = 0;
        int dnpMissing       = 0;
        int iccpResolved     = 0;
        int created          = 0;
        int updated          = 0;
        int skipped          = 0;
        int failed           = 0;

        Stopwatch sw = Stopwatch.StartNew();
        DateTime lastProgress = DateTime.UtcNow;

        foreach (CalcRow row in processParameters.CalcRows)
        {
            rowsProcessed++;

            Pass1RowReport report = new()
            {
                LineNumber     = row.LineNumber,
                CalculationMrid = row.CalculationMrid,
                EMSName        = row.EMSName
            };
            reports.Add(report);

            // Repeats the PrePass check so unknown rows still get a report entry, keeping reports
            // aligned one-to-one with CalcRows.
            if (!processParameters.CalcsByEMSName.TryGetValue(row.EMSName, out CalcDefinition definition))
            {
                report.Warnings.Add($"Unknown EMS name \"{row.EMSName}\" — row skipped.");
                continue;
            }

            if (!processParameters.ResolutionsByLineNumber.TryGetValue(row.LineNumber, out SlotResolutionResult? resolution))
            {
                // A missing cache entry here means the row was rejected in PrePass (resolver or
                // self-loop); its warnings were already added to globalWarnings there.
                report.SlotsRejected = row.PopulatedSlots.Count;
                continue;
            }

            if (resolution.Warnings.Count > 0)
            {
                report.Warnings.AddRange(resolution.Warnings);
                // Added to globalWarnings again; resolver warnings for accepted rows were not
                // added in PrePass, only for rejected rows.
                globalWarnings.AddRange(resolution.Warnings);
            }

            if (processParameters.UnresolvableInputWarningsByLine.TryGetValue(row.LineNumber, out List<string>? inputWarnings))
                report.Warnings.AddRange(inputWarnings);

            // The device is chosen once per row, so all slots of a row land on the same device
            // whatever their own pathnames say.
            string deviceAcronym = DeriveDeviceAcronym(row, processParameters.Settings.UngroupedDeviceAcronym);
            Device? owningDevice = ResolveDevice(processParameters, deviceAcronym);

            // Without a device no slot of the row is handled and none is counted in the slot
            // totals.
            if (owningDevice is null)
            {
                report.Warnings.Add($"Failed to resolve owning device \"{deviceAcronym}\".");
                continue;
            }

            foreach (ResolvedSlot resolved in resolution.Slots)
            {
                slotsProcessed++;

                SlotHandleResult outcome = HandleSlot(
                    processParameters, row, resolved, owningDevice);

                if (outcome.DNP3Resolved)
                    dnpResolved++;

                if (outcome.DNP3Missing)
                    dnpMissing++;

                if (outcome.ICCPResolved)
                    iccpResolved++;

                switch (outcome.Action)
                {
                    case TableAction.Created: report.MeasurementsCreated++; created++; break;
                    case TableAction.Updated: report.MeasurementsUpdated++; updated++; break;
                    case TableAction.None:    report.MeasurementsSkipped++; skipped++; break;
                    case TableAction.Failed:  report.MeasurementsFailed++;  failed++;  break;
                }

                if (!string.IsNullOrEmpty(outcome.Warning))
                {
                    report.Warnings.Add(outcome.Warning);
                    globalWarnings.Add($"Line {row.LineNumber:N0}: {outcome.Warning}");
                }
            }

            // Heartbeat — the slot count is the most useful progress metric
            // (rows vary widely in slot count, so the row count alone gives
            // misleading rate / ETA signal).
            if ((DateTime.UtcNow - lastProgress).TotalSeconds < 2.0D)
                continue;

            // The floor of 0.001 s avoids division by zero on the first heartbeat.
            double rowsPerSecond = rowsProcessed / Math.Max(sw.Elapsed.TotalSeconds, 0.001D);
            Console.WriteLine(
                $"    Pass 1: {rowsProcessed:N0} rows / {slotsProcessed:N0} slots — " +
                $"created {created:N0}, updated {updated:N0}, skipped {skipped:N0}, failed {failed:N0} " +
                $"({rowsPerSecond:F1} rows/s)");
            lastProgress = DateTime.UtcNow;
        }

        // New measurements are queued by GetOrCreate during the loop and written here in one
        // batch; the row counts above include creates not yet in the database.
        int flushed = MeasurementOperations.FlushPendingInserts(
            processParameters.Connection,
            processParameters.PendingMeasurementInserts);

        sw.Stop();
        Console.WriteLine();
        Console.WriteLine($"Pass 1 complete in {Time.ToElapsedTimeString(sw.Elapsed.TotalSeconds, 2)}:");
        Console.WriteLine($"    Rows processed:             {rowsProcessed:N0}");
        Console.WriteLine($"    Slots processed:            {slotsProcessed:N0}");
        Console.WriteLine($"    DNP3 measurements resolved: {dnpResolved:N0}");
        Console.WriteLine($"    DNP3 measurements missing:  {dnpMissing:N0}");
        Console.WriteLine($"    ICCP measurements resolved: {iccpResolved:N0}");
        Console.WriteLine($"    Measurements created:       {created:N0}");
        Console.WriteLine($"    Measurements updated:       {updated:N0}");
        Console.WriteLine($"    Measurements skipped:       {skipped:N0}");
        Console.WriteLine($"    Measurement failures:       {failed:N0}");
        Console.WriteLine($"    Bulk-flushed new rows:      {flushed:N0}");

        return reports;
    }

    // ---------- Slot dispatch ----------

    /// <summary>
    /// Outcome of resolving a single slot. <see cref="DNP3Resolved"/> and
    /// <see cref="DNP3Missing"/> are mutually exclusive per-slot signals
    /// (set on the outcome whose resolution path took the DNP3 branch) so
    /// the caller can re-aggregate them for reporting.
    /// <see cref="ICCPResolved"/> is the analogous signal for the ICCP
    /// reference branch.
    /// </summary>
    private readonly record struct SlotHandleResult(
        TableAction Action,
        string?     Warning,
        bool        DNP3Resolved,
        bool        DNP3Missing,
        bool        ICCPResolved);

    private static SlotHandleResult HandleSlot(
        ProcessParameters processParameters,
        CalcRow           row,
        ResolvedSlot      resolved,
        Device            owningDevice)
    {
        CalcSlot slot = resolved.CSVSlot;
        ArgumentSlot layout = resolved.Layout;

        // Constants are handled before Classify so their empty CompositeID never falls through to
        // CalcNew.
        if (slot.IsConstant)
            return HandleConstantSlot(processParameters, row, slot, layout, owningDevice);

        SlotClassification classification = Classify(processParameters, slot, layout.Direction);

        return classification switch
        {
            SlotClassification.DNP3 => HandleDNP3Slot(
                processParameters, slot),

            SlotClassification.ICCP => HandleICCPSlot(
                processParameters, slot),

            SlotClassification.Accumulator => HandleAccumulatorSlot(
                processParameters, row, slot, layout, owningDevice),

            SlotClassification.CalcShared or SlotClassification.CalcNew => HandleCalcCreatedSlot(
                processParameters, row, slot, layout, owningDevice, classification),

            _ => new SlotHandleResult(
                TableAction.Failed,
                $"Unhandled classification for slot CSV#{slot.CSVBlockIndex:N0}.", false, false, false)
        };
    }

    private static SlotClassification Classify(
        ProcessParameters processParameters,
        CalcSlot slot,
        SlotDirection direction)
    {
        // Order matters: accumulator beats DNP3, DNP3 beats ICCP, ICCP beats the shared-count
        // rule. An accumulator with a DNP3 CID is still an accumulator.
        if (slot.IsAccumulator)
            return SlotClassification.Accumulator;

        if (!string.IsNullOrEmpty(slot.CompositeID) &&
            processParameters.DNP3CompositeIDs.Contains(slot.CompositeID))
        {
            return SlotClassification.DNP3;
        }

        // ICCP references — input slot whose CompositeID matches an
        // external PointTag in the Measurement table.
        // Only input slots reach here: outputs always want a fresh
        // calc-created measurement.
        if (direction == SlotDirection.Input &&
            !string.IsNullOrEmpty(slot.CompositeID) &&
            TryResolveExternalMeasurement(processParameters, slot.CompositeID, out _))
        {
            return SlotClassification.ICCP;
        }

        // CalcShared: this CID is referenced by more than one populated
        // non-DNP3 slot in the file.
        if (!string.IsNullOrEmpty(slot.CompositeID) &&
            processParameters.NonDNP3CompositeIDUsage.TryGetValue(slot.CompositeID, out int refCount) &&
            refCount > 1)
        {
            return SlotClassification.CalcShared;
        }

        return SlotClassification.CalcNew;
    }

    /// <summary>
    /// ICCP composite-ID match — every '.' in the CSV's
    /// <see cref="CalcSlot.CompositeID"/> is translated to '_'. If the
    /// translated form matches an existing
    /// <see cref="ProcessParameters.MeasurementByPointTagSuffix"/> key, the
    /// slot resolves to that existing measurement.
    /// </summary>
    internal static bool TryResolveExternalMeasurement(
        ProcessParameters processParameters,
        string?           compositeID,
        out Measurement?  measurement)
    {
        measurement = null;

        if (string.IsNullOrEmpty(compositeID))
            return false;

        // Example: CompositeID "SUB.LINE.MW" looks up suffix "SUB_LINE_MW". Underscores already in
        // the CID stay, so "A_B" and "A.B" hit the same key.
        string translated = compositeID.Replace('.', '_');

        return processParameters.MeasurementByPointTagSuffix.TryGetValue(translated, out measurement);
    }

    /// <summary>
    /// Looks up the existing DNP3 measurement by composite pathname and
    /// caches it under the slot's mrid.
    /// Returns Failed if the DNP3 index lookup misses.
    /// </summary>
    private static SlotHandleResult HandleDNP3Slot(
        ProcessParameters processParameters,
        CalcSlot          csvSlot)
    {
        // DNP3CompositeIDs and MeasurementByCompositeID are separate indexes; a CID in the first
        // but not the second is reported as missing.
        if (!processParameters.MeasurementByCompositeID.TryGetValue(csvSlot.CompositeID!, out Measurement? dnp3Measurement))
        {
            return new SlotHandleResult(
                TableAction.Failed,
                $"DNP3 CompositeID \"{csvSlot.CompositeID}\" not found in Measurement table.",
                DNP3Resolved: false, DNP3Missing: true, ICCPResolved: false);
        }

        if (!string.IsNullOrEmpty(csvSlot.Mrid))
            processParameters.MeasurementByMrid[csvSlot.Mrid!] = dnp3Measurement;

        return new SlotHandleResult(TableAction.None, null, DNP3Resolved: true, DNP3Missing: false, ICCPResolved: false);
    }

    /// <summary>
    /// ICCP lookup branch — looks up an existing Measurement whose PointTag
    /// matches the translated CompositeID, caches it under the CSV mrid and
    /// the CompositeID, and returns <see cref="TableAction.None"/>. The
    /// measurement is NOT moved to the calc device and NOT given a PointTag
    /// rewrite.
    /// </summary>
    private static SlotHandleResult HandleICCPSlot(
        ProcessParameters processParameters,
        CalcSlot          csvSlot)
    {
        if (!TryResolveExternalMeasurement(processParameters, csvSlot.CompositeID, out Measurement? external) ||
            external is null)
        {
            return new SlotHandleResult(
                TableAction.Failed,
                $"ICCP lookup failed for CompositeID \"{csvSlot.CompositeID}\".",
                DNP3Resolved: false, DNP3Missing: false, ICCPResolved: false);
        }

        if (!string.IsNullOrEmpty(csvSlot.Mrid))
            processParameters.MeasurementByMrid[csvSlot.Mrid!] = external;

        // Caching under the CompositeID lets later calc-created slots with the same CID reuse this
        // external measurement instead of creating a duplicate.
        processParameters.MeasurementByCompositeID[csvSlot.CompositeID!] = external;

        return new SlotHandleResult(
            TableAction.None, null,
            DNP3Resolved: false, DNP3Missing: false, ICCPResolved: true);
    }

    /// <summary>
    /// Accumulator-slot resolution:
    /// <list type="bullet">
    ///   <item>Prefer a measurement already cached under the mrid; else use
    ///         the name resolved by the accumulator namer.</item>
    ///   <item>Create via <see cref="MeasurementOperations.GetOrCreate"/>
    ///         keyed on the accumulator PointTag.</item>
    /// </list>
    /// </summary>
    private static SlotHandleResult HandleAccumulatorSlot(
        ProcessParameters processParameters,
        CalcRow           row,
        CalcSlot          csvSlot,
        ArgumentSlot      layout,
        Device            owningDevice)
    {
        if (string.IsNullOrEmpty(csvSlot.Mrid))
        {
            return new SlotHandleResult(
                TableAction.Failed,
                $"Accumulator slot has no mrid (line {row.LineNumber:N0}).", false, false, false);
        }

        // Path 1: existing mrid in cache
        if (processParameters.MeasurementByMrid.TryGetValue(csvSlot.Mrid!, out Measurement? existing))
            return new SlotHandleResult(TableAction.None, null, false, false, false);

        // Path 2: namer has a name (either computed or fetched at Finalize)
        if (!processParameters.AccumulatorNameByMrid.TryGetValue(csvSlot.Mrid!, out string? pointTag))
        {
            return new SlotHandleResult(
                TableAction.Failed,
                $"No accumulator name resolved for mrid {csvSlot.Mrid}.", false, false, false);
        }

        string description = BuildAccumulatorDescription(csvSlot, layout, row);
        // A signal reference index is consumed before GetOrCreate, so an existing measurement or a
        // failure still advances the device counter and leaves a gap.
        string signalReference = AllocateSignalReference(processParameters, owningDevice, layout.SignalType);
        // Throws if the signal type acronym has no ID loaded; NONE must be present for unknown
        // signal types.
        int signalTypeID = processParameters.SignalTypeIDs[SignalTypeAcronym(layout.SignalType)];

        (Measurement? acc, TableAction action) = MeasurementOperations.GetOrCreate(
            measurementOps:  processParameters.MeasurementTable,
            deviceID:        owningDevice.ID,
            historianID:     owningDevice.HistorianID,
            signalTypeID:    signalTypeID,
            pointTag:        pointTag!,
            mrid:            csvSlot.Mrid,
            compositeID:     csvSlot.CompositeID,
            signalReference: signalReference,
            description:     description,
            adder:           0.0D,
            multiplier:      1.0D,
            pendingInserts:  processParameters.PendingMeasurementInserts);

        // On failure the GetOrCreate action is passed through, so the caller's counters follow
        // what the table layer reported.
        if (acc is null)
        {
            return new SlotHandleResult(
                action,
                $"Failed to upsert accumulator measurement for mrid {csvSlot.Mrid}.", false, false, false);
        }

        processParameters.MeasurementByMrid[csvSlot.Mrid!] = acc;

        // Caching under the CompositeID makes later calc-created slots sharing this CID reuse the
        // accumulator.
        if (!string.IsNullOrEmpty(csvSlot.CompositeID))
            processParameters.MeasurementByCompositeID[csvSlot.CompositeID!] = acc;

        return new SlotHandleResult(action, null, false, false, false);
    }

    /// <summary>
    /// Calc-created slot. Used for both <see cref="SlotClassification.CalcShared"/>
    /// and <see cref="SlotClassification.CalcNew"/>. Reuses a measurement
    /// already cached under the mrid or CompositeID; otherwise builds an
    /// analog PointTag, tags the description with the classification and
    /// upserts the measurement.
    /// </summary>
    private static SlotHandleResult HandleCalcCreatedSlot(
        ProcessParameters processParameters,
        CalcRow           row,
        CalcSlot          csvSlot,
        ArgumentSlot      layout,
        Device            owningDevice,
        SlotClassification classification)
    {
        // Mrid-aliased reuse: a later row in the file may name the same
        // mrid for a role that's already been resolved.
        if (!string.IsNullOrEmpty(csvSlot.Mrid) &&
            processParameters.MeasurementByMrid.TryGetValue(csvSlot.Mrid!, out Measurement? existing))
        {
            return new SlotHandleResult(TableAction.None, null, false, false, false);
        }

        // CID-cache reuse: any prior measurement with the same CompositeID
        // already represents the same logical entity. First-write-wins.
        if (!string.IsNullOrEmpty(csvSlot.CompositeID) &&
            processParameters.MeasurementByCompositeID.TryGetValue(csvSlot.CompositeID!, out existing))
        {
            if (!string.IsNullOrEmpty(csvSlot.Mrid))
                processParameters.MeasurementByMrid[csvSlot.Mrid!] = existing;

            return new SlotHandleResult(TableAction.None, null, false, false, false);
        }

        // Reached only when neither cache hits; a cached match is allowed to have no pathname.
        if (string.IsNullOrEmpty(csvSlot.Pathname))
        {
            // Defensive: missing pathname and no cached match available.
            // We can't build a defensible PointTag so the slot fails with a warning.
            return new SlotHandleResult(
                TableAction.Failed,
                $"Calc-created slot with no pathname and no cached measurement (line {row.LineNumber:N0}).", false, false, false);
        }

        // KnownPointTags and PointTagOwnerByTag are passed so the builder can keep tags unique
        // across slots.
        string pointTag = PointTagBuilder.BuildForAnalog(
            csvSlot.Pathname, csvSlot.CompositeID, layout, csvSlot.Mrid,
            processParameters.Settings.PointTagTemplate, processParameters.KnownPointTags,
            processParameters.PointTagOwnerByTag);

        // The spaces around the token separate it from the pathname and the role bracket in
        // BuildDescription.
        string classifyToken = classification switch
        {
            SlotClassification.CalcShared => Common.CalcSharedToken,
            _                             => Common.CalcNewToken
        };

        string description = BuildDescription(csvSlot, layout, row, classifyToken);
        string signalReference = AllocateSignalReference(processParameters, owningDevice, layout.SignalType);
        int signalTypeID = processParameters.SignalTypeIDs[SignalTypeAcronym(layout.SignalType)];

        (Measurement? targetMeasurement, TableAction action) = MeasurementOperations.GetOrCreate(
            measurementOps:  processParameters.MeasurementTable,
            deviceID:        owningDevice.ID,
            historianID:     owningDevice.HistorianID,
            signalTypeID:    signalTypeID,
            pointTag:        pointTag,
            mrid:            csvSlot.Mrid,
            compositeID:     csvSlot.CompositeID,
            signalReference: signalReference,
            description:     description,
            adder:           0.0D,
            multiplier:      1.0D,
            pendingInserts:  processParameters.PendingMeasurementInserts);

        if (targetMeasurement is null)
        {
            return new SlotHandleResult(
                action,
                $"Failed to upsert calc-created measurement for mrid {csvSlot.Mrid} / CID {csvSlot.CompositeID}.", false, false, false);
        }

        if (!string.IsNullOrEmpty(csvSlot.Mrid))
            processParameters.MeasurementByMrid[csvSlot.Mrid!] = targetMeasurement;

        if (!string.IsNullOrEmpty(csvSlot.CompositeID))
            processParameters.MeasurementByCompositeID[csvSlot.CompositeID!] = targetMeasurement;

        return new SlotHandleResult(action, null, false, false, false);
    }

    /// <summary>
    /// Constant-slot resolution: PointTag built by
    /// <see cref="PointTagBuilder.BuildForConstant"/> from the calc mrid,
    /// EMS name and block index. Find-or-create the Measurement keyed on
    /// that tag with the constant value as its adder.
    /// Description tagged "Measurement constant value=...".
    /// </summary>
    private static SlotHandleResult HandleConstantSlot(
        ProcessParameters processParameters,
        CalcRow           row,
        CalcSlot          csvSlot,
        ArgumentSlot      layout,
        Device            owningDevice)
    {
        if (string.IsNullOrEmpty(csvSlot.Mrid))
        {
            return new SlotHandleResult(
                TableAction.Failed,
                $"Constant slot at line {row.LineNumber:N0} CSV#{csvSlot.CSVBlockIndex:N0} has no mrid.", false, false, false);
        }

        // Mrid reuse first — lets successor rows point at the constant by mrid
        if (processParameters.MeasurementByMrid.TryGetValue(csvSlot.Mrid!, out Measurement? existing))
            return new SlotHandleResult(TableAction.None, null, false, false, false);

        string pointTag = PointTagBuilder.BuildForConstant(row.CalculationMrid, row.EMSName, csvSlot.CSVBlockIndex, processParameters.KnownPointTags, processParameters.PointTagOwnerByTag);
        string description = BuildConstantDescription(csvSlot, row);
        string signalReference = AllocateSignalReference(processParameters, owningDevice, layout.SignalType);
        int signalTypeID = processParameters.SignalTypeIDs[SignalTypeAcronym(layout.SignalType)];

        // A value that does not parse as a double silently becomes an adder of 0; parsing uses the
        // invariant culture, as the CSV is written.
        double adder = double.TryParse(csvSlot.ConstantValue, CultureInfo.InvariantCulture, out double constant) ? constant : 0.0D;

        (Measurement? constantMeasurement, TableAction action) = MeasurementOperations.GetOrCreate(
            measurementOps:  processParameters.MeasurementTable,
            deviceID:        owningDevice.ID,
            historianID:     owningDevice.HistorianID,
            signalTypeID:    signalTypeID,
            pointTag:        pointTag,
            mrid:            csvSlot.Mrid,
            compositeID:     string.Empty,    // constants have no CompositeID
            signalReference: signalReference,
            description:     description,
            adder:           adder,
            multiplier:      1.0D,
            pendingInserts:  processParameters.PendingMeasurementInserts);

        if (constantMeasurement is null)
        {
            return new SlotHandleResult(
                action,
                $"Failed to upsert constant measurement for line {row.LineNumber:N0} slot {csvSlot.CSVBlockIndex:N0}.", false, false, false);
        }

        processParameters.MeasurementByMrid[csvSlot.Mrid!] = constantMeasurement;

        return new SlotHandleResult(action, null, false, false, false);
    }

    // ---------- Helpers ----------

    private static string SignalTypeAcronym(SignalType signalType) =>
        signalType switch
        {
            SignalType.ALOG => "ALOG",
            SignalType.DIGI => "DIGI",
            _               => "NONE"
        };

    private static string BuildDescription(
        CalcSlot     csvSlot,
        ArgumentSlot layout,
        CalcRow      row,
        string       classificationToken)
    {
        // Human provenance — slot role plus the original pathname. NOT a
        // PointTag. Some exported CSVs omit the pathname column entirely; we
        // substitute a placeholder rather than emit a leading space.
        System.Text.StringBuilder sb = new();

        // Whitespace-only pathnames also get the placeholder, unlike the empty check in
        // HandleCalcCreatedSlot.
        string pathnameToken = string.IsNullOrWhiteSpace(csvSlot.Pathname)
            ? NoPathnamePlaceholder
            : csvSlot.Pathname.Trim();

        sb.Append(pathnameToken).Append(classificationToken);
        sb.Append('[').Append(layout.RoleName).Append(']');
        sb.Append(" mrid=").Append(csvSlot.Mrid);

        if (!string.IsNullOrEmpty(csvSlot.CompositeID))
            sb.Append(" cid=").Append(csvSlot.CompositeID);

        sb.Append(" calc=").Append(row.EMSName).Append(':').Append(row.CalculationMrid);

        return sb.ToString();
    }

    private static string BuildConstantDescription(CalcSlot csvSlot, CalcRow row) =>
        $"Measurement constant value={csvSlot.ConstantValue} calc={row.EMSName}:{row.CalculationMrid} slot={csvSlot.CSVBlockIndex:N0}";

    private static string BuildAccumulatorDescription(
        CalcSlot     csvSlot,
        ArgumentSlot layout,
        CalcRow      row)
    {
        System.Text.StringBuilder sb = new();
        sb.Append("Measurement").Append(Common.AccumulatorToken);
        sb.Append('[').Append(layout.RoleName).Append(']');
        sb.Append(" mrid=").Append(csvSlot.Mrid);

        if (!string.IsNullOrEmpty(csvSlot.CompositeID))
            sb.Append(" cid=").Append(csvSlot.CompositeID);

        sb.Append(" calc=").Append(row.EMSName).Append(':').Append(row.CalculationMrid);

        return sb.ToString();
    }

    /// <summary>
    /// Derives the owning device acronym for a CalcRow from the first
    /// cleaned pathname token after the first one that has at least three
    /// characters and contains a letter, prefixed with "CALC_". Falls back to
    /// <paramref name="ungroupedAcronym"/> when no slot yields such a token.
    /// </summary>
    internal static string DeriveDeviceAcronym(CalcRow row, string ungroupedAcronym)
    {
        foreach (CalcSlot slot in row.PopulatedSlots)
        {
            if (string.IsNullOrEmpty(slot.Pathname))
                continue;

            // The accumulator prefix is stripped before the function tail; the leading token is
            // skipped below.
            string stripped = Common.StripFunctionTail(Common.StripAccumulatorPrefix(slot.Pathname)).Trim();

            if (string.IsNullOrEmpty(stripped))
                continue;

            string[] tokens = stripped.Split(
                ' ',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            if (tokens.Length < 2)
                continue;

            // Starts at index 1 so the first token is never used. Example: "A1 BUS12 KV" skips
            // "A1" and yields "CALC_BUS12" if cleaning keeps it; "A1 X9" falls through to the next
            // slot.
            for (int i = 1; i < tokens.Length; i++)
            {
                string cleaned = Common.GetCleanIdentifier(tokens[i]);

                // Tokens shorter than 3 characters or all digits after cleaning are passed over.
                if (cleaned.Length >= 3 && cleaned.Any(char.IsLetter))
                    return $"CALC_{cleaned}";
            }
        }

        // Reached when no slot has a usable token, including rows with no populated slots.
        return ungroupedAcronym;
    }

    /// <summary>
    /// Resolves (or creates) the <see cref="Device"/> for <paramref name="acronym"/>.
    /// Cache-first: checks <see cref="ProcessParameters.DeviceByAcronym"/>
    /// before falling back to
    /// <see cref="DeviceOperations.GetOrCreateVirtualDevice"/>; a resolved
    /// device is cached.
    /// </summary>
    internal static Device? ResolveDevice(ProcessParameters processParameters, string acronym)
    {
        if (processParameters.DeviceByAcronym.TryGetValue(acronym, out Device? cached))
            return cached;

        Device? resolved = DeviceOperations.GetOrCreateVirtualDevice(
            processParameters.DeviceTable,
            processParameters.NodeID,
            processParameters.HistorianID,
            processParameters.VirtualProtocolID,
            acronym);

        // Failures are not cached, so a later row with the same acronym retries the creation.
        if (resolved is not null)
            processParameters.DeviceByAcronym[acronym] = resolved;

        return resolved;
    }

    internal static string AllocateSignalReference(
        ProcessParameters processParameters,
        Device            device,
        SignalType        signalType)
    {
        Dictionary<int, int> counters = processParameters.SignalReferenceIndexByDeviceID;

        // The first reference per device is 1; counters live per device ID for the whole run, so
        // numbering continues across rows sharing a device.
        counters.TryGetValue(device.ID, out int current);
        current++;
        counters[device.ID] = current;

        return PointTagBuilder.BuildSignalReference(device.Acronym, signalType, current);
    }
}
