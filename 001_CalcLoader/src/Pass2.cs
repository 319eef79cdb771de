using CalcLoader.TableOperations;
using SeldeRex;
using Gemstone;
using Gemstone.Numeric.EE;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Units;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CalcLoader;

/// <summary>
/// Writes one adapter row per calc row and one per singleton definition, flushes the bulk inserts,
/// then optionally disables or validates adapters. The returned list has one report per CSV row
/// plus one per singleton; singleton reports have line number 0.
/// </summary>
public static class Pass2
{
    public static List<Pass2RowReport> Run(ProcessParameters processParameters, List<string> globalWarnings)
    {
        Console.WriteLine();
        Console.WriteLine("Pass 2 — writing CustomActionAdapter rows...");

        List<Pass2RowReport> rowReports = [];
        Stopwatch stopwatch = Stopwatch.StartNew();
        DateTime lastReport = DateTime.UtcNow;

        int createdCount = 0;
        int updatedCount = 0;
        int skippedCount = 0;
        int failedCount = 0;
        int processedCount = 0;

        // Deferred queue for adapters whose calc declares Input-direction AdditionalParameters.
        // These must be wired AFTER all of their producing calcs (Output-direction additional
        // parameters) have allocated their output keys.
        List<(CalcRow Row, CalcDefinition Definition, SlotResolutionResult Resolution, Pass2RowReport Report)> deferredInputAdaptersQueue = [];

        foreach (CalcRow row in processParameters.CalcRows)
        {
            processedCount++;

            Pass2RowReport rowReport = new()
            {
                LineNumber = row.LineNumber,
                CalculationMrid = row.CalculationMrid,
                EMSName = row.EMSName
            };

            rowReports.Add(rowReport);

            if (!processParameters.CalcsByEMSName.TryGetValue(row.EMSName, out CalcDefinition? definition))
            {
                rowReport.Warnings.Add($"Unknown EMS name \"{row.EMSName}\" — no adapter written.");
                continue;
            }

            // Singletons have no per-row adapter. WriteSingletons writes them once after both
            // sub-passes.
            if (definition.IsSingleton)
                continue;

            // A row with no Pass 1 resolution is skipped without a warning and counts toward
            // neither created nor failed.
            if (!processParameters.ResolutionsByLineNumber.TryGetValue(row.LineNumber, out SlotResolutionResult? resolution))
                continue;

            // Any Input-direction additional parameters?
            bool hasInputDirectionAdditionalParameters = definition.AdditionalParameters?.Any(parameter => parameter.Direction == SlotDirection.Input) ?? false;

            // Producers must be written first. Sub-pass A records every Output-direction pairing
            // in PairedAdditionalOutputs, and sub-pass B can only look up keys that already exist
            // there. Writing a consumer inline would make the result depend on the order of rows
            // in the CSV.
            if (hasInputDirectionAdditionalParameters)
            {
                // Defer to sub-pass B after every producing Output-direction additional
                // parameter has been allocated (across all rows).
                deferredInputAdaptersQueue.Add((row, definition, resolution, rowReport));
                continue;
            }

            TableAction action = WriteAdapter(processParameters, row, definition, resolution, rowReport, null);
            Tally(action, ref createdCount, ref updatedCount, ref skippedCount, ref failedCount);

            // Progress is reported only during sub-pass A, and ReportProgress throttles it.
            ReportProgress(stopwatch, processedCount, createdCount, updatedCount, skippedCount, failedCount, ref lastReport);
        }

        // Sub-pass B — write deferred Input-direction adapters now that producers are in.
        Console.WriteLine();
        Console.WriteLine($"Pass 2 sub-pass B — wiring {deferredInputAdaptersQueue.Count:N0} deferred adapters with Input-direction AdditionalParameters...");

        foreach ((CalcRow row, CalcDefinition definition, SlotResolutionResult resolution, Pass2RowReport rowReport) in deferredInputAdaptersQueue)
        {
            // ResolveAdditionalInputs returns null only when the definition has no additional
            // parameters. The empty fallback keeps the unresolved-parameter check below from
            // receiving null.
            Dictionary<string, string>? resolvedAdditionalInputKeys = ResolveAdditionalInputs(processParameters, row, definition, resolution, rowReport) ?? [];

            // Guard: partial wiring must never be persisted. If any Input-direction additional
            // parameter could not be resolved, skip the adapter write and delete any existing
            // adapter row from a prior run so a broken adapter cannot be scheduled.
            List<string> missingAdditionalInputNames = CollectUnresolvedInputAdditionalParameters(definition, resolvedAdditionalInputKeys);

            // Even one missing parameter blocks the whole adapter. A partly wired adapter would
            // run with fewer inputs than its calculation expects.
            if (missingAdditionalInputNames.Count > 0)
            {
                TableAction skipAction = SkipAndDeleteStaleAdapter(processParameters, row, definition, rowReport, missingAdditionalInputNames);
                // SkipAndDeleteStaleAdapter always returns Failed, so every blocked adapter adds
                // to the failure count.
                Tally(skipAction, ref createdCount, ref updatedCount, ref skippedCount, ref failedCount);
                continue;
            }

            TableAction action = WriteAdapter(processParameters, row, definition, resolution, rowReport, resolvedAdditionalInputKeys);
            Tally(action, ref createdCount, ref updatedCount, ref skippedCount, ref failedCount);
        }

        // Singleton calcs (no CSV rows) — write a single row per definition.
        WriteSingletons(processParameters, rowReports, ref createdCount, ref updatedCount, ref skippedCount, ref failedCount);

        // The flushes must come before the disable and validation steps. Those steps update
        // adapter rows, and validation reads ActiveMeasurement from the database, so pending
        // inserts must already be written.
        int flushedMeasurements = MeasurementOperations.FlushPendingInserts(processParameters.Connection, processParameters.PendingMeasurementInserts);
        int flushedActionAdapters = CustomActionAdapterOperations.FlushPendingInserts(processParameters.Connection, processParameters.PendingActionAdapterInserts);
        int flushedFilterAdapters = CustomFilterAdapterOperations.FlushPendingInserts(processParameters.Connection, processParameters.PendingFilterAdapterInserts);

        // Inserted rows hold no database ID, so the caches are reloaded for the disable steps to update the stored rows
        CustomActionAdapterOperations.LoadAll(processParameters.CustomActionAdapterTable, processParameters.CustomActionAdapterByName);
        CustomFilterAdapterOperations.LoadAll(processParameters.CustomFilterAdapterTable, processParameters.CustomFilterAdapterByName);

        // Zero is reported when the setting is off, so the summary line below is printed only when
        // the count is meaningful.
        int disabledForUnresolvableCount = processParameters.Settings.DisableCalcsWithUnresolvableInputs
            ? DisableRowsWithUnresolvableInputs(processParameters, rowReports)
            : 0;

        int validationFailureCount = processParameters.Settings.ValidateAfterLoad
            ? RunValidation(processParameters, rowReports)
            : 0;

        stopwatch.Stop();
        Console.WriteLine();
        Console.WriteLine($"Pass 2 complete in {Time.ToElapsedTimeString(stopwatch.Elapsed.TotalSeconds)}:");
        Console.WriteLine($"    Rows processed:                 {processedCount:N0}");
        Console.WriteLine($"    Adapters created:               {createdCount:N0}");
        Console.WriteLine($"    Adapters updated:               {updatedCount:N0}");
        Console.WriteLine($"    Adapters skipped:               {skippedCount:N0} (no-op)");
        Console.WriteLine($"    Adapter failures:               {failedCount:N0}");
        Console.WriteLine($"    Bulk-flushed measurements:      {flushedMeasurements:N0}");
        Console.WriteLine($"    Bulk-flushed action adapters:   {flushedActionAdapters:N0}");
        Console.WriteLine($"    Bulk-flushed filter adapters:   {flushedFilterAdapters:N0}");

        if (processParameters.Settings.DisableCalcsWithUnresolvableInputs)
            Console.WriteLine($"    Disabled for unresolvable inputs: {disabledForUnresolvableCount:N0}");

        if (processParameters.Settings.ValidateAfterLoad)
            Console.WriteLine($"    Validation failures:            {validationFailureCount:N0}");

        return rowReports;
    }

    // Disables adapter rows for calcs whose inputs could not be resolved (flagged during Pass 1).
    // Sets the Enabled column to 0 on each matching CustomActionAdapter / CustomFilterAdapter row.
    // The row itself is left in place so operators can see what was disabled and why.
    private static int DisableRowsWithUnresolvableInputs(ProcessParameters processParameters, List<Pass2RowReport> reports)
    {
        // Returns early without printing a header when Pass 1 flagged no rows.
        if (processParameters.LineNumbersWithUnresolvableInputs.Count == 0)
            return 0;

        Console.WriteLine();
        Console.WriteLine($"Pass 2 — disabling {processParameters.LineNumbersWithUnresolvableInputs.Count:N0} adapter row(s) whose inputs cannot be resolved...");

        // Line number 0 is excluded, which leaves out the synthetic singleton reports. When
        // reports share a line number, the first one gets the warning.
        Dictionary<int, Pass2RowReport> reportsByLineNumber = reports
            .Where(report => report.LineNumber > 0)
            .GroupBy(report => report.LineNumber)
            .ToDictionary(grouping => grouping.Key, grouping => grouping.First());

        // ToDictionary throws on a duplicate key, so line numbers in CalcRows must be unique.
        Dictionary<int, CalcRow> rowsByLineNumber = processParameters.CalcRows.ToDictionary(row => row.LineNumber);

        int disabledCount = 0;
        int failedCount = 0;

        foreach (int lineNumber in processParameters.LineNumbersWithUnresolvableInputs)
        {
            // A flagged line number with no matching CalcRow is skipped.
            if (!rowsByLineNumber.TryGetValue(lineNumber, out CalcRow? row))
                continue;

            string adapterName = BuildAdapterName(row);
            TableAction action;
            bool isFilter;

            // The filter table is checked first. When a name exists in both dictionaries, only the
            // filter row is disabled.
            if (processParameters.CustomFilterAdapterByName.TryGetValue(adapterName, out CustomFilterAdapter? filter))
            {
                action = CustomFilterAdapterOperations.Disable(processParameters.CustomFilterAdapterTable, filter);
                isFilter = true;
            }
            else if (processParameters.CustomActionAdapterByName.TryGetValue(adapterName, out CustomActionAdapter? actionAdapter))
            {
                action = CustomActionAdapterOperations.Disable(processParameters.CustomActionAdapterTable, actionAdapter);
                isFilter = false;
            }
            else
            {
                // Adapter row wasn't created/resolved — nothing to disable.
                continue;
            }

            string outcome = action switch
            {
                TableAction.None => "already disabled",
                TableAction.Disabled => "disabled",
                _ => $"disable returned {action}"
            };

            // "Already disabled" counts as success, so running the loader again with the same
            // input does not report failures.
            if (action is TableAction.None or TableAction.Disabled)
                disabledCount++;
            else
                failedCount++;

            string warning = $"Adapter {outcome} due to unresolvable input source(s).";

            if (reportsByLineNumber.TryGetValue(lineNumber, out Pass2RowReport? rowReport))
                rowReport.Warnings.Add(warning);

            Console.WriteLine($"    [DISABLED] {adapterName} ({(isFilter ? "filter" : "action")}: {outcome})");
        }

        Console.WriteLine($"    Disabled for unresolvable inputs: {disabledCount:N0} adapter(s){(failedCount > 0 ? $", {failedCount:N0} disable attempt(s) failed" : "")}");

        // Only successful disables are returned. Failed attempts appear only in the console
        // summary.
        return disabledCount;
    }

    // Post-load validation: instantiate each written adapter, populate the same properties
    // the adapter loader would, and call Initialize() — which runs the full adapter constructor
    // (DataSource lookup, CompiledCalculationExpression / CompiledBranchExpressions) without
    // spinning up Start() or any background work. Accumulates per-adapter warnings so operators
    // can see exactly which adapters would fail to initialize at runtime.
    //
    // Runs in parallel. Each worker instantiates its own adapter against its own connection
    // string, shares a read-only DataSource, and contributes warnings via a thread-safe
    // per-adapter-name collection.
    private static int RunValidation(ProcessParameters processParameters, List<Pass2RowReport> reports)
    {
        Stopwatch validationTimer = Stopwatch.StartNew();

        Console.WriteLine();
        Console.WriteLine($"Pass 2 — validating {processParameters.WrittenAdapterNames.Count:N0} written adapter(s) via dry-run Initialize()...");

        // MeasurementKey.TryParse uses a process-wide static default cache to turn "SIGNALID:SOURCE"
        // strings into MeasurementKey instances during Initialize().
        MeasurementKey.EstablishDefaultCache(processParameters.Connection.Connection, "ActiveMeasurement");

        // Shared DataSource handed to every validated adapter.
        DataSet adapterDataSource = processParameters.GetAdapterDataSource();

        // O(1) lookup from adapter name to the calc row / definition that produced it.
        Dictionary<string, Pass2RowReport> reportByAdapterName = reports
            .Where(report => !string.IsNullOrEmpty(report.AdapterName))
            .GroupBy(report => report.AdapterName!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(grouping => grouping.Key, grouping => grouping.First(), StringComparer.OrdinalIgnoreCase);

        // ToDictionary throws on duplicate type names, so each AssemblyQualifiedTypeName must map
        // to exactly one definition. Adapters whose type has no definition are not validated.
        Dictionary<string, CalcDefinition> definitionByTypeName = processParameters.AllCalcDefinitions
            .ToDictionary(definition => definition.AssemblyQualifiedTypeName, definition => definition, StringComparer.OrdinalIgnoreCase);

        int validatedCount = 0;
        int failedCount = 0;

        // Captured from a fail-fast cancellation. Set under the lock so the first fatal failure
        // wins — subsequent parallel workers observe the cancellation via their ParallelOptions
        // token and exit before being themselves scheduled.
        object firstFailureLock = new();
        // These are written only under firstFailureLock and read only after Parallel.ForEach has
        // ended, so that later read needs no lock.
        Exception? firstFailureException = null;
        string? firstFailureAdapter = null;

        using CancellationTokenSource failFastCancelSource = new();

        // ConcurrentBag because workers add to it in parallel. It is read only after the loop
        // ends, in DisableFailedAdapters.
        ConcurrentBag<(string Name, bool IsFilter)> failedAdapters = [];

        try
        {
            Parallel.ForEach
            (
                processParameters.WrittenAdapterNames,
                new ParallelOptions { CancellationToken = failFastCancelSource.Token },
                adapterName =>
                {
                    // Look up the adapter row in Pass 2's in-memory dictionaries to get its type + connection string.
                    string typeName;
                    string connectionString;
                    bool isFilterAdapter;

                    // The action table is checked first here, which is the opposite order to the
                    // disable pass.
                    if (processParameters.CustomActionAdapterByName.TryGetValue(adapterName, out CustomActionAdapter? actionAdapter))
                    {
                        typeName = actionAdapter.TypeName;
                        connectionString = actionAdapter.ConnectionString;
                        isFilterAdapter = false;
                    }
                    else if (processParameters.CustomFilterAdapterByName.TryGetValue(adapterName, out CustomFilterAdapter? filterAdapter))
                    {
                        typeName = filterAdapter.TypeName;
                        connectionString = filterAdapter.ConnectionString;
                        isFilterAdapter = true;
                    }
                    else
                    {
                        // A written name missing from both dictionaries is skipped and counts as
                        // neither passed nor failed.
                        return;
                    }

                    // An adapter with no type or connection string is skipped and does not count
                    // as a failure.
                    if (string.IsNullOrEmpty(typeName) || string.IsNullOrEmpty(connectionString))
                        return;

                    if (!definitionByTypeName.TryGetValue(typeName, out CalcDefinition? definition))
                        return;

                    try
                    {
                        ValidateAdapter(adapterName, definition, connectionString, adapterDataSource);
                        // Interlocked because workers increment this counter in parallel.
                        Interlocked.Increment(ref validatedCount);
                    }
                    catch (Exception exception)
                    {
                        Interlocked.Increment(ref failedCount);
                        failedAdapters.Add((adapterName, isFilterAdapter));

                        string warning = $"Validation Initialize() failed: {exception.Message}";

                        if (reportByAdapterName.TryGetValue(adapterName, out Pass2RowReport? report))
                        {
                            // Warnings is added to from several workers, so this relies on each
                            // adapter name mapping to its own report.
                            report.Warnings.Add(warning);
                            report.Warnings.Add($"  ConnectionString: {connectionString}");
                        }

                        Console.WriteLine($"    [FAIL] {adapterName}: {exception.Message}{Environment.NewLine}           ConnectionString: {connectionString}");

                        // Fail-fast: capture the first fatal failure and cancel the remaining workers.
                        // The original exception is re-thrown below as an InvalidOperationException
                        // naming the offending adapter so the operator sees exactly what broke.
                        if (processParameters.Settings.StopOnValidationError)
                        {
                            lock (firstFailureLock)
                            {
                                // ??= under the lock keeps only the first failure. Later failures
                                // still count and are logged, but the exception message names the
                                // first one.
                                firstFailureException ??= exception;
                                firstFailureAdapter ??= adapterName;
                            }

                            // Cancelling stops new items from starting; workers already running
                            // finish. Parallel.ForEach then throws OperationCanceledException,
                            // which is caught below.
                            failFastCancelSource.Cancel();
                        }
                    }
                }
            );
        }
        catch (OperationCanceledException) when (firstFailureException is not null)
        {
            // Disable the adapters that failed so far, then re-throw with the original inner exception.
            DisableFailedAdapters(processParameters, failedAdapters, reportByAdapterName);

            throw new InvalidOperationException($"Validation failed for adapter \"{firstFailureAdapter}\": {firstFailureException.Message}", firstFailureException);
        }

        // Non-fail-fast path (or fail-fast with no failure): propagate any disable-on-failure outcomes now.
        DisableFailedAdapters(processParameters, failedAdapters, reportByAdapterName);

        validationTimer.Stop();

        // The passed and failed counts can add up to less than the number of written adapters,
        // because adapters skipped above are counted in neither.
        Console.WriteLine($"    Validation: {validatedCount:N0} passed, {failedCount:N0} failed in {Time.ToElapsedTimeString(validationTimer.Elapsed.TotalSeconds)}");

        return failedCount;
    }

    // Instantiates an adapter of the given type, populates the same properties the adapter loader
    // would, and calls Initialize() to run the full constructor (DataSource lookup,
    // CompiledCalculationExpression / CompiledBranchExpressions) without spinning up Start().
    // Throws if the type can't be loaded or the adapter's initialization fails.
    private static void ValidateAdapter(string adapterName, CalcDefinition definition, string connectionString, DataSet adapterDataSource)
    {
        using ISCADACalc adapter = definition.CreateInstance();

        // The type is checked at runtime. Every ISCADACalc cast to IAdapter is used for the
        // configuration properties.
        if (adapter is not IAdapter adapterBase)
            throw new InvalidOperationException($"Type {definition.AssemblyQualifiedTypeName} is not an {nameof(IAdapter)}.");

        adapterBase.Name = adapterName;
        adapterBase.DataSource = adapterDataSource;
        adapterBase.ConnectionString = connectionString;

        // Initialize() reads Name, DataSource and ConnectionString, so all three must be set
        // before this call.
        adapterBase.Initialize();

        // Post-init invariant: adapters must not both consume and produce the same MeasurementKey.
        // Catches mis-authored AdapterSpecifications before runtime (see ValidateNoInputOutputOverlap).
        if (adapter is IActionAdapter actionAdapter)
            ValidateNoInputOutputOverlap(actionAdapter);
    }

    // Throws if the same MeasurementKey appears on both the input list and the output side of an adapter.
    private static void ValidateNoInputOutputOverlap(IActionAdapter adapter)
    {
        MeasurementKey[]? inputs = adapter.InputMeasurementKeys;
        IMeasurement[]? outputs = adapter.OutputMeasurements;

        // Having no inputs or no outputs cannot form a self-loop, so the method returns without
        // checking further.
        if (inputs is null || inputs.Length == 0)
            return;

        if (outputs is null || outputs.Length == 0)
            return;

        // Build a set of resolved output keys. `MeasurementKey.Undefined` indicates an output whose
        // key hasn't been resolved yet, which is not a self-loop condition on its own — skip those.
        HashSet<MeasurementKey> outputKeys = [];

        foreach (IMeasurement measurement in outputs)
        {
            MeasurementKey key = measurement.Key;

            // This compares identity with MeasurementKey.Undefined, not value equality.
            if (!ReferenceEquals(key, MeasurementKey.Undefined))
                outputKeys.Add(key);
        }

        // If every output is Undefined there is nothing to match inputs against.
        if (outputKeys.Count == 0)
            return;

        // Walk the input list once, collecting any key that is also in the output set.
        HashSet<MeasurementKey>? seenKeys = null;
        List<MeasurementKey>? overlappingKeys = null;

        foreach (MeasurementKey key in inputs)
        {
            if (!outputKeys.Contains(key))
                continue;

            // Both collections are created only when a first overlap is found, so the common case
            // with no overlap allocates nothing.
            seenKeys ??= [];

            // An input key listed twice is reported only once.
            if (!seenKeys.Add(key))
                continue;

            overlappingKeys ??= [];
            overlappingKeys.Add(key);
        }

        if (overlappingKeys is null || overlappingKeys.Count == 0)
            return;

        // Sort for a readable, deterministic description in the thrown message.
        overlappingKeys.Sort((a, b) => a.SignalID.CompareTo(b.SignalID));

        string preview = string.Join(", ", overlappingKeys);

        // The message uses the count after duplicates are removed.
        throw new InvalidOperationException($"Self-loop: {overlappingKeys.Count:N0} key(s) appear in both InputMeasurementKeys and OutputMeasurements ({preview}); adapter would re-trigger OnProcessMeasurements on every publish.");
    }

    // Applies DisableOnValidationFailure to each adapter whose Initialize() threw during
    // RunValidation. Handles both the fail-fast and the non-fail-fast paths. No-op unless the
    // setting is true and there's something in the bag.
    //
    // Disabling sets the Enabled column on the CustomFilterAdapter / CustomActionAdapter row to 0
    // so the adapter loader skips it on its next run; rows are preserved for operator diagnostics.
    private static void DisableFailedAdapters(ProcessParameters processParameters, ConcurrentBag<(string Name, bool IsFilter)> failedAdapters, Dictionary<string, Pass2RowReport> reportByAdapterName)
    {
        // Returns early when the setting is off, even though failures were already counted and
        // logged.
        if (!processParameters.Settings.DisableOnValidationFailure || failedAdapters.IsEmpty)
            return;

        int disabledCount = 0;
        int disableFailedCount = 0;

        // The bag's order is not defined, so console lines can come out in a different order each
        // run.
        foreach ((string adapterName, bool isFilter) in failedAdapters)
        {
            TableAction disableAction;

            if (isFilter)
            {
                // The adapter's kind comes from the bag entry, so only the matching dictionary is
                // checked.
                if (!processParameters.CustomFilterAdapterByName.TryGetValue(adapterName, out CustomFilterAdapter? filter))
                    continue;

                disableAction = CustomFilterAdapterOperations.Disable(processParameters.CustomFilterAdapterTable, filter);
            }
            else
            {
                if (!processParameters.CustomActionAdapterByName.TryGetValue(adapterName, out CustomActionAdapter? actionAdapter))
                    continue;

                disableAction = CustomActionAdapterOperations.Disable(processParameters.CustomActionAdapterTable, actionAdapter);
            }

            string outcome;

            switch (disableAction)
            {
                case TableAction.Disabled:
                    disabledCount++;
                    outcome = "disabled";
                    break;
                case TableAction.None:
                    // Already disabled counts as success, the same as in
                    // DisableRowsWithUnresolvableInputs.
                    disabledCount++;
                    outcome = "already disabled";
                    break;
                default:
                    disableFailedCount++;
                    outcome = $"disable returned {disableAction}";
                    break;
            }

            string warning = $"Adapter {outcome} due to validation failure.";

            if (reportByAdapterName.TryGetValue(adapterName, out Pass2RowReport? report))
                report.Warnings.Add(warning);

            Console.WriteLine($"    [DISABLED] {adapterName} ({outcome})");
        }

        Console.WriteLine($"    Disabled on validation failure: {disabledCount:N0} adapter(s){(disableFailedCount > 0 ? $", {disableFailedCount:N0} disable attempt(s) failed" : "")}");
    }

    // Writes one calc's adapter row(s). Returns the combined action taken.
    //
    // resolvedAdditionalInputKeys — pre-resolved paired Output-direction key per Input-direction
    // additional parameter on this row's definition. Null on sub-pass A handling (rows without
    // Input-direction AdditionalParameters); populated on sub-pass B. Keyed by parameter name.
    private static TableAction WriteAdapter(ProcessParameters processParameters, CalcRow row, CalcDefinition definition, SlotResolutionResult resolution, Pass2RowReport report, Dictionary<string, string>? resolvedAdditionalInputKeys)
    {
        // Split CIM slots by direction. Output-direction CIM slots go to OutputMeasurements;
        // Input-direction CIM slots and Input-direction AdditionalParameters both go to
        // InputMeasurementKeys — the runtime compiled expression table aliases its
        // measurements independently, and the InputMeasurements array is position-agnostic.
        List<ResolvedSlot> inputCimSlots = resolution.Slots.Where(s => s.Layout.Direction == SlotDirection.Input).ToList();
        // The runtime sees no slot positions. Input keys are listed in CIM-slot order and outputs
        // follow.
        List<ResolvedSlot> outputCimSlots = resolution.Slots.Where(s => s.Layout.Direction == SlotDirection.Output).ToList();

        List<string> inputKeys = [];
        List<string> outputKeys = [];
        List<string> missingInputKeys = [];
        List<string> missingOutputKeys = [];

        // Per-slot nominal kV flows from the input-slot CSV's "Nominal kVArgument" column
        // (RefIEDs.kVNominal via Pass1). Lazily allocated — calcs whose slots don't carry per-slot
        // thresholds never pay the per-input-slot lookup cost. A blank value falls back to 0
        // per-slot, which calculations treat as "no nominal check".
        List<string>? nominalKVArguments = row.EMSName.Equals("CGKV", StringComparison.OrdinalIgnoreCase) ? [] : null;
        int nominalKVFallbackCount = 0;

        // Resolve inputs in CIM-slot order
        foreach (ResolvedSlot slot in inputCimSlots.OrderBy(s => s.Layout.CIMSlot))
        {
            // Looks up by Mrid first, then by CompositeID. A slot found by neither is listed in
            // the missing-input warning, and the adapter is still written without it.
            string? key = ResolveMeasurementKey(processParameters, slot);
            if (key is null)
            {
                missingInputKeys.Add($"slot {slot.Layout.CIMSlot:N0} ({slot.Layout.RoleName})");
                continue;
            }

            inputKeys.Add(key);

            // CSVSlot.NominalKV is populated at block-load time by Pass1 from the Station Data
            // column (RefIEDs.kVNominal) for IED-sourced stations. Feed it straight through.
            if (nominalKVArguments is not null)
            {
                // There is one entry per resolved input key, in the same order. An input slot that
                // failed to resolve adds no kV value, so the two lists stay aligned.
                string trimmed = slot.CSVSlot.NominalKV.Trim();

                if (string.IsNullOrEmpty(trimmed))
                {
                    // A blank value becomes "0". For example, values "230", blank and "115"
                    // produce "NominalKVs=230,0,115" with a fallback count of 1.
                    nominalKVArguments.Add("0");
                    nominalKVFallbackCount++;
                }
                else
                {
                    nominalKVArguments.Add(trimmed);
                }
            }
        }

        // Resolve outputs
        foreach (ResolvedSlot slot in outputCimSlots.OrderBy(s => s.Layout.CIMSlot))
        {
            string? key = ResolveMeasurementKey(processParameters, slot);
            if (key is null)
            {
                missingOutputKeys.Add($"slot {slot.Layout.CIMSlot:N0} ({slot.Layout.RoleName})");
                continue;
            }

            outputKeys.Add(key);
        }

        // Compile the AdapterSpecification's AdditionalParameters into key=value pairs that are
        // merged into the adapter row's ConnectionString.
        // Output-direction additional parameters allocate fresh ALOG/DIGI measurements and append
        // their resolved keys to the adapter's OutputMeasurements. Input-direction
        // additional parameters read from the shared pair-key-to-allocated-measurement-key
        // dictionary that the co-calc's Output-direction allocation populated.
        Dictionary<string, string> additionalOutputKeysByName = AllocateAdditionalOutputs(processParameters, row, definition);
        List<string> additionalParamPairs = [];

        if (definition.AdditionalParameters is not null)
        {
            foreach (AdditionalParameter parameter in definition.AdditionalParameters)
            {
                string? resolvedKey;

                if (parameter.Direction == SlotDirection.Output)
                {
                    if (!additionalOutputKeysByName.TryGetValue(parameter.Name, out resolvedKey))
                    {
                        report.Warnings.Add($"Failed to allocate output key for additional parameter \"{parameter.Name}\".");
                        continue;
                    }

                    // Output-direction additional parameters are published alongside main-calc outputs.
                    outputKeys.Add(resolvedKey);
                }
                else
                {
                    // On sub-pass A resolvedAdditionalInputKeys is null. Such rows have no
                    // Input-direction parameters, so this branch is not reached for them.
                    if (resolvedAdditionalInputKeys is null || !resolvedAdditionalInputKeys.TryGetValue(parameter.Name, out resolvedKey))
                    {
                        report.Warnings.Add($"Unresolved Input-direction additional parameter \"{parameter.Name}\" — adapter written without it.");
                        continue;
                    }

                    // Append the resolved paired-calc output key to this adapter's InputMeasurementKeys.
                    inputKeys.Add(resolvedKey);
                }

                // Parameters that failed to allocate or resolve were skipped by the continue
                // statements above, so they get no pair in the connection string.
                additionalParamPairs.Add($"{parameter.Name}={resolvedKey}");
            }
        }

        // Record Output-direction additional-parameter outputs in PairedAdditionalOutputs so
        // later Input-direction lookups can find them.
        RecordPairedOutputs(processParameters, resolution, definition, additionalOutputKeysByName);

        // Emit the per-slot nominal kV values collected above for CGKV calcs.
        if (nominalKVArguments is not null && nominalKVArguments.Count > 0)
        {
            additionalParamPairs.Add($"NominalKVs={string.Join(',', nominalKVArguments)}");

            if (nominalKVFallbackCount > 0)
                report.Warnings.Add($"CGKV: {nominalKVFallbackCount:N0} input slot(s) had no \"Nominal kVArgument\" value in CSV — emitting 0 (skips the 50%-of-nominal threshold check on those inputs).");
        }

        if (missingInputKeys.Count > 0)
            report.Warnings.Add($"Missing input measurement keys for: {string.Join(", ", missingInputKeys)}");

        if (missingOutputKeys.Count > 0)
            report.Warnings.Add($"Missing output measurement keys for: {string.Join(", ", missingOutputKeys)}");

        string adapterName = BuildAdapterName(row);

        // Final guard: GEP's OnProcessMeasurements filter uses InputMeasurementKeys to select
        // which published measurements dispatch into CalculateOutputs. If any of those keys also
        // appears in OutputMeasurements, every adapter output event re-triggers CalculateOutputs,
        // producing formalized self-loop behavior on the calc. Refuse to persist in that case.
        if (HasInputOutputKeyOverlap(inputKeys, outputKeys, out string? overlapSummary))
        {
            report.AdapterName = adapterName;
            report.Action = TableAction.Failed;
            report.Warnings.Add($"Self-loop detected — adapter not written: {overlapSummary}.");
            return TableAction.Failed;
        }

        string connectionString = BuildConnectionString(processParameters.Settings, definition.IsFilterAdapter, inputKeys, outputKeys, additionalParamPairs);
        string assemblyQualifiedTypeName = definition.AssemblyQualifiedTypeName;

        bool anySuccessfulUpsert;
        TableAction action;

        if (definition.IsFilterAdapter)
        {
            // If the calc previously had a row at the same AdapterName on the action table, drop it
            // so exactly one of the two (filter/action) rows survives for this AdapterName.
            CustomFilterAdapterOperations.DeleteFromActionTable(processParameters.CustomActionAdapterTable, processParameters.CustomActionAdapterByName, adapterName);

            processParameters.CustomFilterAdapterByName.TryGetValue(adapterName, out CustomFilterAdapter? existing);

            (CustomFilterAdapter? upsertResult, TableAction result) = CustomFilterAdapterOperations.GetOrCreate
            (
                processParameters.CustomFilterAdapterTable,
                processParameters.NodeID,
                adapterName,
                processParameters.Settings.CalcAssemblyName,
                assemblyQualifiedTypeName,
                connectionString,
                existing,
                processParameters.PendingFilterAdapterInserts
            );

            // A null upsertResult with a non-Failed action still counts toward the tallies. The
            // warning below records it.
            action = result;
            anySuccessfulUpsert = upsertResult is not null;

            if (upsertResult is not null)
                processParameters.CustomFilterAdapterByName[adapterName] = upsertResult;
        }
        else
        {
            processParameters.CustomActionAdapterByName.TryGetValue(adapterName, out CustomActionAdapter? existing);

            (CustomActionAdapter? upsertResult, TableAction result) = CustomActionAdapterOperations.GetOrCreate
            (
                processParameters.CustomActionAdapterTable,
                processParameters.NodeID,
                adapterName,
                processParameters.Settings.CalcAssemblyName,
                assemblyQualifiedTypeName,
                connectionString,
                existing,
                processParameters.PendingActionAdapterInserts
            );

            action = result;
            anySuccessfulUpsert = upsertResult is not null;

            if (upsertResult is not null)
                processParameters.CustomActionAdapterByName[adapterName] = upsertResult;
        }

        report.AdapterName = adapterName;
        report.Action = action;

        if (!anySuccessfulUpsert)
            report.Warnings.Add("Adapter upsert returned null.");
        else
        {
            // Only adapters that were actually upserted are validated later.
            processParameters.WrittenAdapterNames.Add(adapterName);

            // An unchanged row (None) is not marked for initialization.
            if (action is TableAction.Created or TableAction.Updated)
                processParameters.AdaptersRequiringInitialization.Add(adapterName);
        }

        return action;
    }

    // Looks up the MeasurementKey for a resolved slot using Mrid → CompositeID fallback.
    private static string? ResolveMeasurementKey(ProcessParameters processParameters, ResolvedSlot slot)
    {
        CalcSlot csvSlot = slot.CSVSlot;

        // Mrid takes priority. CompositeID is used only when the Mrid is empty or unknown.
        if (!string.IsNullOrEmpty(csvSlot.Mrid) && processParameters.MeasurementByMrid.TryGetValue(csvSlot.Mrid, out Measurement? measurementByMrid))
            return FormatKey(measurementByMrid);

        if (!string.IsNullOrEmpty(csvSlot.CompositeID) && processParameters.MeasurementByCompositeID.TryGetValue(csvSlot.CompositeID, out Measurement? measurementByCompositeID))
            return FormatKey(measurementByCompositeID);

        return null;
    }

    private static string FormatKey(Measurement m)
    {
        // The key is the bare SignalID GUID, which HasInputOutputKeyOverlap compares ignoring
        // case.
        return m.SignalID.ToString();
    }

    // True when any key that appears in inputKeys also appears in outputKeys.
    // Comparison is case-insensitive ordinal, so mixed-case variations of the same GUID still match.
    private static bool HasInputOutputKeyOverlap(List<string> inputKeys, List<string> outputKeys, out string? description)
    {
        if (inputKeys.Count == 0 || outputKeys.Count == 0)
        {
            description = null;
            return false;
        }

        // Case-insensitive, so "ab12..." and "AB12..." count as the same key.
        HashSet<string> outputSet = new(outputKeys, StringComparer.OrdinalIgnoreCase);
        List<string>? overlapping = null;

        foreach (string key in inputKeys)
        {
            if (!outputSet.Contains(key))
                continue;

            overlapping ??= [];

            // A repeated input key is reported only once in the description.
            if (!overlapping.Contains(key, StringComparer.OrdinalIgnoreCase))
                overlapping.Add(key);
        }

        if (overlapping is null)
        {
            description = null;
            return false;
        }

        description = $"{overlapping.Count:N0} key(s) appear in both InputMeasurementKeys and OutputMeasurements ({string.Join(", ", overlapping)})";
        return true;
    }

    // Allocates an output measurement for every Output-direction AdditionalParameter declared on
    // the calc definition. Returns a parameter-name → formatted-key dictionary. Failures on
    // individual parameters are logged by the caller (who has the rowReport in scope) — this
    // method just returns as many allocated keys as it can.
    //
    // Deterministic Mrid scheme "ADDL::<CalcMrid>::<ParamName>".
    private static Dictionary<string, string> AllocateAdditionalOutputs(ProcessParameters processParameters, CalcRow row, CalcDefinition definition)
    {
        // The result dictionary ignores case, so a parameter name that differs only in case still
        // matches the same entry.
        Dictionary<string, string> allocatedKeysByName = new(StringComparer.OrdinalIgnoreCase);

        if (definition.AdditionalParameters is null)
            return allocatedKeysByName;

        string deviceAcronym = Pass1.DeriveDeviceAcronym(row, processParameters.Settings.UngroupedDeviceAcronym);
        // Output measurements are created under the device Pass 1 derives for the row.
        Device? device = Pass1.ResolveDevice(processParameters, deviceAcronym);

        // No device to anchor the measurement → caller warns that the adapter row lacks the
        // additional parameter. Leaving this method silent avoids noise.
        if (device is null)
            return allocatedKeysByName;

        foreach (AdditionalParameter param in definition.AdditionalParameters)
        {
            if (param.Direction != SlotDirection.Output)
                continue;

            string mridKey = $"ADDL::{row.CalculationMrid}::{param.Name}";

            // Reusing the measurement by its deterministic Mrid keeps its SignalID stable from run
            // to run.
            if (processParameters.MeasurementByMrid.TryGetValue(mridKey, out Measurement? existing))
            {
                allocatedKeysByName[param.Name] = FormatKey(existing);
                continue;
            }

            // Only the first 8 characters of the Mrid are used, so two calcs can build the same
            // tag. The loop below keeps the tags unique.
            string pointTag = Common.GetCleanIdentifier($"CALC_{row.EMSName}_{row.CalculationMrid[..Math.Min(8, row.CalculationMrid.Length)]}_{param.Name}");

            // "_X" is appended until the tag is unused. The loop stops early when the tag already
            // belongs to this same Mrid, so a repeat run keeps the original tag.
            while (!processParameters.KnownPointTags.Add(pointTag))
            {
                if (processParameters.PointTagOwnerByTag.TryGetValue(pointTag, out string? ownerMrid) && string.Equals(ownerMrid, mridKey, StringComparison.OrdinalIgnoreCase))
                    break;

                pointTag += "_X";
            }

            processParameters.PointTagOwnerByTag[pointTag] = mridKey;

            string signalReference = Pass1.AllocateSignalReference(processParameters, device, param.SignalType);
            string description = $"Measurement calculation{Common.AdditionalOutputToken}{param.Name} calc={row.EMSName}:{row.CalculationMrid}";

            // A CALC signal type is stored as DIGI; every other signal type is stored as ALOG.
            int signalTypeID = processParameters.SignalTypeIDs[param.SignalType == SignalType.CALC ? "DIGI" : "ALOG"];

            (Measurement? additionalMeasurement, _) = MeasurementOperations.GetOrCreate(processParameters.MeasurementTable, device.ID, device.HistorianID, signalTypeID, pointTag, mridKey, string.Empty, signalReference, description, 0.0D, 1.0D, processParameters.PendingMeasurementInserts);

            if (additionalMeasurement is not null)
            {
                // The measurement is cached by Mrid, so a later row with the same calc Mrid reuses
                // it.
                processParameters.MeasurementByMrid[mridKey] = additionalMeasurement;
                allocatedKeysByName[param.Name] = FormatKey(additionalMeasurement);
            }
        }

        return allocatedKeysByName;
    }

    // Resolves Input-direction additional parameters by looking up a paired Output-direction
    // additional parameter on a different calc in PairedAdditionalOutputs. Returns a dictionary
    // keyed by parameter name; unresolved Input parameters are omitted (with a warning). Returns
    // null when the definition has no additional parameters.
    private static Dictionary<string, string>? ResolveAdditionalInputs(ProcessParameters processParameters, CalcRow row, CalcDefinition definition, SlotResolutionResult resolution, Pass2RowReport report)
    {
        if (definition.AdditionalParameters is null)
            return null;

        Dictionary<string, string> resolved = new(StringComparer.OrdinalIgnoreCase);

        foreach (AdditionalParameter param in definition.AdditionalParameters)
        {
            if (param.Direction != SlotDirection.Input)
                continue;

            // The adapter spec must name the CIM slot whose composite ID is the pairing key;
            // without it the parameter is skipped with a warning.
            int pairingSlot = param.PairingCIMSlot;

            // A value of zero or less means no pairing slot was declared.
            if (pairingSlot <= 0)
            {
                report.Warnings.Add($"Input-direction additional parameter \"{param.Name}\" declares no PairingCIMSlot — adapter spec must identify the cross-adapter pairing slot.");
                continue;
            }

            // Resolve the composite ID at the declared CIM slot from this calc's own resolution bundle.
            string? pairingCompositeID = FindCompositeIDAtCIMSlot(resolution, pairingSlot);

            if (string.IsNullOrEmpty(pairingCompositeID))
            {
                report.Warnings.Add($"Could not resolve pairing CompositeID at CIM slot {pairingSlot:N0} for additional input \"{param.Name}\" on calc {row.CalculationMrid}.");
                continue;
            }

            // Look up the paired Output-direction additional parameter's allocated key by (paramName, compositeID).
            if (processParameters.PairedAdditionalOutputs.TryGetValue((param.Name, pairingCompositeID), out string? pairedKey))
                resolved[param.Name] = pairedKey;
            else
                report.Warnings.Add($"No matching producer found for additional input \"{param.Name}\" with pairing CompositeID \"{pairingCompositeID}\".");
        }

        return resolved;
    }

    // Returns the names of Input-direction additional parameters on the definition that did NOT
    // resolve to a paired Output-direction producer. Empty list means every Input parameter was
    // wired — caller can safely persist. Non-empty list means partial wiring must be avoided.
    private static List<string> CollectUnresolvedInputAdditionalParameters(CalcDefinition definition, Dictionary<string, string> resolvedAdditionalInputKeys)
    {
        List<string> unresolved = [];

        if (definition.AdditionalParameters is null)
            return unresolved;

        foreach (AdditionalParameter param in definition.AdditionalParameters)
        {
            if (param.Direction != SlotDirection.Input)
                continue;

            // Name comparison uses the resolved dictionary's comparer, which ignores case.
            if (!resolvedAdditionalInputKeys.ContainsKey(param.Name))
                unresolved.Add(param.Name);
        }

        return unresolved;
    }

    // Handles the "Input-direction additional parameter could not be paired" case: logs a warning
    // and, if a CustomFilterAdapter / CustomActionAdapter row already exists for the adapter name
    // (from a previous run), deletes it so the stale mis-wired adapter cannot continue running.
    // Returns TableAction.Failed so the caller can report it in summary stats.
    private static TableAction SkipAndDeleteStaleAdapter(ProcessParameters processParameters, CalcRow row, CalcDefinition definition, Pass2RowReport report, List<string> missingInputs)
    {
        string adapterName = BuildAdapterName(row);
        report.AdapterName = adapterName;
        report.Action = TableAction.Failed;

        string missingList = string.Join(", ", missingInputs.Select(name => $"\"{name}\""));
        string warning = $"Required Input-direction additional parameter(s) {missingList} did not pair — adapter not written.";

        if (definition.IsFilterAdapter)
        {
            if (processParameters.CustomFilterAdapterByName.TryGetValue(adapterName, out CustomFilterAdapter? existingFilter))
            {
                CustomFilterAdapterOperations.Delete(processParameters.CustomFilterAdapterTable, existingFilter);
                // The entry is removed from the in-memory map too, so the later disable and
                // validation passes do not act on the deleted row.
                processParameters.CustomFilterAdapterByName.Remove(adapterName);
                report.Warnings.Add($"{warning} Existing CustomFilterAdapter row deleted to prevent the broken adapter from running.");
            }
            else
            {
                report.Warnings.Add(warning);
            }
        }
        else
        {
            if (processParameters.CustomActionAdapterByName.TryGetValue(adapterName, out CustomActionAdapter? existingAction))
            {
                CustomActionAdapterOperations.Delete(processParameters.CustomActionAdapterTable, existingAction);
                processParameters.CustomActionAdapterByName.Remove(adapterName);
                report.Warnings.Add($"{warning} Existing CustomActionAdapter row deleted to prevent the broken adapter from running.");
            }
            else
            {
                report.Warnings.Add(warning);
            }
        }

        return TableAction.Failed;
    }

    // Finds the composite ID resolved at a given CIM slot in a SlotResolutionResult.
    private static string? FindCompositeIDAtCIMSlot(SlotResolutionResult resolution, int cimSlot)
    {
        // When several slots share the CIM slot number, the first one wins. Returns null when none
        // matches.
        return resolution.Slots.FirstOrDefault(slot => slot.Layout.CIMSlot == cimSlot)?.CSVSlot.CompositeID;
    }

    // For each Output-direction additional parameter whose calc declares a PairingCIMSlot, look
    // up the composite ID at that slot in the calc's own resolution and record
    // (parameterName, compositeID) → allocatedKey in processParameters.PairedAdditionalOutputs.
    // Later Input-direction parameters look up this dictionary to find their pair — explicit
    // PairingCIMSlot is required; no name-based or first-slot fallback.
    private static void RecordPairedOutputs(ProcessParameters processParameters, SlotResolutionResult resolution, CalcDefinition definition, Dictionary<string, string> additionalOutputKeysByName)
    {
        if (definition.AdditionalParameters is null)
            return;

        foreach (AdditionalParameter param in definition.AdditionalParameters)
        {
            if (param.Direction != SlotDirection.Output)
                continue;

            // Without a pairing slot the output is still allocated and published, but no consumer
            // can find it.
            if (param.PairingCIMSlot <= 0)
                continue;

            string? pairingCompositeID = FindCompositeIDAtCIMSlot(resolution, param.PairingCIMSlot);

            if (string.IsNullOrEmpty(pairingCompositeID))
                continue;

            if (!additionalOutputKeysByName.TryGetValue(param.Name, out string? allocatedKey))
                continue;

            // When two producers share the same name and CompositeID, the one written later
            // overwrites the earlier entry.
            processParameters.PairedAdditionalOutputs[(param.Name, pairingCompositeID)] = allocatedKey;
        }
    }

    // "CALC!{EMSName}!{Mrid}" — adapter name built from the cleaned EMS name and the first
    // 16 characters of the dash-free, upper-cased calculation Mrid.
    internal static string BuildAdapterName(CalcRow row)
    {
        string emsToken = Common.GetCleanIdentifier(row.EMSName);
        string mridToken = row.CalculationMrid.Replace("-", "").ToUpperInvariant();

        // The Mrid token is cut to 16 characters. For example,
        // "1a2b3c4d-5e6f-7081-92a3-b4c5d6e7f809" becomes "1A2B3C4D5E6F7081". Names can collide if
        // two Mrids share those first 16 characters and the same EMS name.
        if (mridToken.Length > 16)
            mridToken = mridToken[..16];

        return "CALC!" + emsToken + "!" + mridToken;
    }

    private static string BuildConnectionString(Settings settings, bool isFilterAdapter, List<string> inputKeys, List<string> outputKeys, List<string> additionalParamPairs)
    {
        const string assignmentOperator = "=";
        const string delimiter = ";";
        const string space = " ";

        System.Text.StringBuilder builder = new();

        if (inputKeys.Count > 0)
            builder.Append("InputMeasurementKeys").Append(assignmentOperator).Append('{').Append(string.Join(';', inputKeys)).Append('}').Append(delimiter).Append(space);

        if (outputKeys.Count > 0)
            builder.Append("OutputMeasurements").Append(assignmentOperator).Append('{').Append(string.Join(';', outputKeys)).Append('}').Append(delimiter).Append(space);

        // Adapter-specific additional parameters resolved from the calc's AdapterSpecification
        // bridge through this same builder.
        foreach (string pair in additionalParamPairs)
            builder.Append(pair).Append(delimiter).Append(space);

        // The overrides come after the additional parameters, so the settings values are written
        // last.
        AppendAdapterOverridesCore(builder, settings, isFilterAdapter);

        // UseLocalClockAsRealTime always comes last and has no trailing delimiter.
        builder.Append("UseLocalClockAsRealTime").Append(assignmentOperator).Append(bool.TrueString.ToLower());

        return builder.ToString();
    }

    // Append path for callers holding a pre-existing connection string (singleton flow).
    // Guarantees no double delimiter by trimming any trailing ';' / ' ' before appending our own
    // delimiter, then calling the shared core to emit settings.
    private static string AppendAdapterOverrides(Settings settings, bool isFilterAdapter, string connectionString)
    {
        const string delimiter = ";";
        const string space = " ";

        // An input of "A=1; " becomes "A=1", and exactly one "; " is then added before the
        // overrides.
        System.Text.StringBuilder builder = new(connectionString.TrimEnd(';', ' '));
        builder.Append(delimiter).Append(space);

        AppendAdapterOverridesCore(builder, settings, isFilterAdapter);

        // Strip any trailing "; " the core left behind so callers see a clean connection string.
        const int trailingDelimiterLength = 2; // delimiter + space

        // The core always ends with "; ", so this strips that trailing delimiter.
        if (builder.Length >= trailingDelimiterLength && builder[^trailingDelimiterLength] == ';' && builder[^1] == ' ')
            builder.Length -= trailingDelimiterLength;

        return builder.ToString();
    }

    // Emits the settings-sourced adapter overrides into an in-progress connection string
    // builder. Does NOT append the trailing "UseLocalClockAsRealTime" (always the caller's last
    // entry) and does NOT trim — the two callers differ in both respects, so each owns the
    // surrounding shape while the overrides themselves live here once.
    private static void AppendAdapterOverridesCore(System.Text.StringBuilder builder, Settings settings, bool isFilterAdapter)
    {
        const string assignmentOperator = "=";
        const string delimiter = ";";
        const string space = " ";

        builder.Append("LagTime").Append(assignmentOperator).Append(settings.AdapterValidTimeTolerance).Append(delimiter).Append(space);
        builder.Append("LeadTime").Append(assignmentOperator).Append(settings.AdapterValidTimeTolerance).Append(delimiter).Append(space);

        // The connection-string key for tracking latest updates differs between filter and action adapters.
        if (isFilterAdapter)
            builder.Append("TrackLastProcessedInputs").Append(assignmentOperator).Append(settings.AdapterTrackLatestUpdates).Append(delimiter).Append(space);
        else
            builder.Append("TrackLastPublishedOutputs").Append(assignmentOperator).Append(settings.AdapterTrackLatestUpdates).Append(delimiter).Append(space);

        // ScheduleInterval applies to action adapters only and is emitted only when configured (> 0).
        if (!isFilterAdapter && settings.AdapterScheduleInterval > 0)
            builder.Append("ScheduleInterval").Append(assignmentOperator).Append(settings.AdapterScheduleInterval.ToString()).Append(delimiter).Append(space);
    }

    /// <summary>
    /// Singletons share the counters used by row adapters, so the summary counts include them.
    /// </summary>
    private static void WriteSingletons(ProcessParameters processParameters, List<Pass2RowReport> reports, ref int createdCount, ref int updatedCount, ref int skippedCount, ref int failedCount)
    {
        // Singletons have no CSV entries but still need an adapter row with a fixed connection string.
        foreach (CalcDefinition definition in processParameters.AllCalcDefinitions.Where(calcDefinition => calcDefinition.IsSingleton))
        {
            // Create a synthetic report so the CSV has one row per calc type.
            string singletonName = definition.EMSNames.Count > 0 ? definition.EMSNames[0] : definition.AssemblyQualifiedTypeName;

            Pass2RowReport rowReport = new()
            {
                LineNumber = 0,
                CalculationMrid = singletonName,
                EMSName = singletonName
            };

            reports.Add(rowReport);

            string connectionString = definition.SingletonConnectionStringTemplate;

            if (string.IsNullOrEmpty(connectionString))
            {
                rowReport.Warnings.Add($"Singleton calc \"{singletonName}\" exposes no SingletonConnectionStringTemplate — row not written.");
                continue;
            }

            // Apply the adapter override settings (LagTime/LeadTime, TrackLatestUpdates, ScheduleInterval)
            // so singletons get the same configuration as regular calcs.
            connectionString = AppendAdapterOverrides(processParameters.Settings, definition.IsFilterAdapter, connectionString);

            // Singleton adapters are named "CALC!" plus the cleaned name, with no Mrid token. Each
            // singleton definition therefore needs a unique name.
            string adapterName = "CALC!" + Common.GetCleanIdentifier(singletonName);

            TableAction action;
            bool anySuccessfulUpsert;

            if (definition.IsFilterAdapter)
            {
                CustomFilterAdapterOperations.DeleteFromActionTable(processParameters.CustomActionAdapterTable, processParameters.CustomActionAdapterByName, adapterName);

                processParameters.CustomFilterAdapterByName.TryGetValue(adapterName, out CustomFilterAdapter? existing);

                (CustomFilterAdapter? upsertResult, TableAction upsertAction) = CustomFilterAdapterOperations.GetOrCreate
                (
                    processParameters.CustomFilterAdapterTable,
                    processParameters.NodeID,
                    adapterName,
                    processParameters.Settings.CalcAssemblyName,
                    definition.AssemblyQualifiedTypeName,
                    connectionString,
                    existing,
                    processParameters.PendingFilterAdapterInserts
                );

                action = upsertAction;
                anySuccessfulUpsert = upsertResult is not null;

                if (upsertResult is not null)
                    processParameters.CustomFilterAdapterByName[adapterName] = upsertResult;
            }
            else
            {
                processParameters.CustomActionAdapterByName.TryGetValue(adapterName, out CustomActionAdapter? existing);

                (CustomActionAdapter? upsertResult, TableAction upsertAction) = CustomActionAdapterOperations.GetOrCreate
                (
                    processParameters.CustomActionAdapterTable,
                    processParameters.NodeID,
                    adapterName,
                    processParameters.Settings.CalcAssemblyName,
                    definition.AssemblyQualifiedTypeName,
                    connectionString,
                    existing,
                    processParameters.PendingActionAdapterInserts
                );

                action = upsertAction;
                anySuccessfulUpsert = upsertResult is not null;

                if (upsertResult is not null)
                    processParameters.CustomActionAdapterByName[adapterName] = upsertResult;
            }

            rowReport.AdapterName = adapterName;
            rowReport.Action = action;

            if (!anySuccessfulUpsert)
            {
                rowReport.Warnings.Add($"Singleton \"{singletonName}\" upsert returned null.");
            }
            else
            {
                processParameters.WrittenAdapterNames.Add(adapterName);
                // Singletons are marked for initialization even when the upsert made no change,
                // unlike row adapters.
                processParameters.AdaptersRequiringInitialization.Add(adapterName);
            }

            Tally(action, ref createdCount, ref updatedCount, ref skippedCount, ref failedCount);
        }
    }

    private static void Tally(TableAction action, ref int created, ref int updated, ref int skipped, ref int failed)
    {
        // Any action other than these four is not counted.
        switch (action)
        {
            case TableAction.Created:
                created++;
                break;
            case TableAction.Updated:
                updated++;
                break;
            case TableAction.None:
                skipped++;
                break;
            case TableAction.Failed:
                failed++;
                break;
        }
    }

    private static void ReportProgress(Stopwatch timer, int totalRows, int created, int updated, int skipped, int failed, ref DateTime lastReportTime)
    {
        // Prints at most once every two seconds.
        if ((DateTime.UtcNow - lastReportTime).TotalSeconds < 2.0)
            return;

        // The elapsed time is floored at 0.001 s so the rate never divides by zero right after the
        // start.
        double rowsPerSecond = totalRows / Math.Max(timer.Elapsed.TotalSeconds, 0.001);

        Console.WriteLine($"    Pass 2: {totalRows:N0} rows — created {created:N0}, updated {updated:N0}, skipped {skipped:N0}, failed {failed:N0} ({rowsPerSecond:F1} rows/s)");

        lastReportTime = DateTime.UtcNow;
    }
}
