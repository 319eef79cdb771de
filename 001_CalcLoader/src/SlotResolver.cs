/*
 * Pairs each populated CSV slot of a calculation row with a seat in the argument layout that its
 * definition returns for the row's arity, and reports warnings and whether the row should be
 * rejected. Slots whose CIM suffix is used once map straight to the seat with that CIM number.
 * Suffixes used by several slots fan out over unclaimed Repeatable seats. Slots with no suffix
 * fall back on constant, accumulator, direction and position rules. A shared set of claimed CIM
 * numbers carries across the stages, so each later stage sees only the seats that earlier stages
 * left free.
 */
using SeldeRex;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalcLoader
{
    /// <summary>One CSV slot paired with the CIM EMS layout seat it occupies.</summary>
    public sealed class ResolvedSlot
    {
        /// <summary>Original CSV line with the resolved expression.</summary>
        public required CalcSlot CSVSlot { get; init; }
        /// <summary>Argument layout seat selected for this slot.</summary>
        public required ArgumentSlot Layout { get; init; }
        /// <summary>How the slot mapped onto the layout.</summary>
        public required SlotResolutionOutcome Outcome { get; init; }
    }

    /// <summary>Paired slots and warnings produced by one row's resolution pass.</summary>
    public sealed class SlotResolutionResult
    {
        /// <summary>Resolved slots in the order they were paired.</summary>
        public required IReadOnlyList<ResolvedSlot> Slots { get; init; }
        /// <summary>Pairing warnings emitted during the pass.</summary>
        public required IReadOnlyList<string> Warnings { get; init; }
        /// <summary>True when structural problems should cause the row to be rejected.</summary>
        public required bool HasRejections { get; init; }
    }

    /// <summary>EMS arity-aware inverse resolution (docs/csv.txt section 7.8.3).</summary>
    public static class SlotResolver
    {
        /// <summary>Resolve one CSV row against its EMS <see cref="CalcDefinition"/>.</summary>
        public static SlotResolutionResult Resolve(CalcRow row, CalcDefinition definition)
        {
            List<ResolvedSlot> slots = new();
            List<string> warnings = new();
            bool hasRejections = false;

            // Arity is the count of populated slots; for example, with a minimum of 2 and a
            // maximum of 4, a row with 5 populated slots is rejected here with no slots paired.
            int arity = row.PopulatedSlots.Count;

            if (arity < definition.MinimumArgumentCount || arity > definition.MaximumArgumentCount)
            {
                warnings.Add($"Row arity {arity:N0} is outside [{definition.MinimumArgumentCount:N0}, {definition.MaximumArgumentCount:N0}] for EMS \"{row.EMSName}\".");
                return new SlotResolutionResult { Slots = slots, Warnings = warnings, HasRejections = true };
            }

            IReadOnlyList<ArgumentSlot> layout;

            try
            {
                // Any exception from the definition becomes a rejection with its message, rather
                // than aborting the whole load.
                layout = definition.GetArgumentLayout(arity);
            }
            catch (Exception ex)
            {
                warnings.Add($"GetArgumentLayout({arity:N0}) failed for EMS \"{row.EMSName}\": {ex.Message}");
                return new SlotResolutionResult { Slots = slots, Warnings = warnings, HasRejections = true };
            }

            // Every later stage assumes one seat per populated slot; a layout of a different size
            // is rejected outright.
            if (layout.Count != arity)
            {
                warnings.Add($"Layout returned {layout.Count:N0} slots for arity {arity:N0} on EMS \"{row.EMSName}\".");
                return new SlotResolutionResult { Slots = slots, Warnings = warnings, HasRejections = true };
            }

            // Lookup for the direct stage; TryAdd keeps the first seat when two layout seats share
            // a CIM number.
            Dictionary<int, ArgumentSlot> byCIMSlot = new();

            foreach (ArgumentSlot slot in layout)
                byCIMSlot.TryAdd(slot.CIMSlot, slot);

            int populatedSlotCount = row.PopulatedSlots.Count;
            // PopulatedIndex records each slot's position in the row and travels with it into the
            // unsuffixed list.
            List<(CalcSlot Slot, int ResolvedCIMSlot, int PopulatedIndex)> resolved = new(populatedSlotCount);

            for (int i = 0; i < populatedSlotCount; i++)
            {
                CalcSlot csvSlot = row.PopulatedSlots[i];
                resolved.Add((csvSlot, csvSlot.ResolvedCIMSlot, i));
            }

            // Count CSV lines per A-suffix; suffixes used by a single line map directly.
            HashSet<int> assignedCIM = new();
            Dictionary<int, int> cimCounts = new();

            for (int i = 0; i < resolved.Count; i++)
            {
                int c = resolved[i].ResolvedCIMSlot;

                // Only positive CIM numbers are counted, so the cimCounts lookups below are
                // reached only for keys present here; zero or negative means no parseable suffix.
                // Suffixes [1, 2, 2, 0] give counts {1:1, 2:2}.
                if (c > 0)
                {
                    cimCounts.TryGetValue(c, out int n);
                    cimCounts[c] = n + 1;
                }
            }

            foreach ((CalcSlot csvSlot, int cim, int _) in resolved)
            {
                // Only suffixes used by exactly one slot are handled here; in the example above
                // only suffix 1 maps directly.
                if (cim <= 0 || cimCounts[cim] > 1)
                    continue;

                // A suffix absent from the layout flags a rejection but continues, so every bad
                // suffix in the row is reported in one pass.
                if (!byCIMSlot.TryGetValue(cim, out ArgumentSlot? directSlot))
                {
                    warnings.Add($"Row references CIM slot {cim:N0} that is not in the layout returned for arity {arity:N0} (EMS \"{row.EMSName}\", line {row.LineNumber:N0}).");
                    hasRejections = true;
                    continue;
                }

                slots.Add(new ResolvedSlot { CSVSlot = csvSlot, Layout = directSlot, Outcome = SlotResolutionOutcome.Direct });
                // Claimed CIM numbers are excluded by every later seat search.
                assignedCIM.Add(cim);
            }

            // Extra CSV lines with the same A-suffix map to additional Repeatable seats.
            Dictionary<int, List<(CalcSlot Slot, int ResolvedCIMSlot, int PopulatedIndex)>>? repeatBuckets = null;

            for (int i = 0; i < resolved.Count; i++)
            {
                int cim = resolved[i].ResolvedCIMSlot;

                // Shared suffixes (count above 1) are grouped into buckets, each holding its peers
                // in CSV order; the dictionary is created only when the first shared suffix
                // appears.
                if (cim <= 0 || cimCounts[cim] <= 1)
                    continue;

                (repeatBuckets ??= new Dictionary<int, List<(CalcSlot Slot, int ResolvedCIMSlot, int PopulatedIndex)>>()).TryGetValue(cim, out List<(CalcSlot Slot, int ResolvedCIMSlot, int PopulatedIndex)>? bucket);

                if (bucket is null)
                {
                    bucket = new List<(CalcSlot, int, int)>();
                    repeatBuckets[cim] = bucket;
                }

                bucket.Add(resolved[i]);
            }

            if (repeatBuckets is not null)
            {
                foreach ((int cim, List<(CalcSlot Slot, int ResolvedCIMSlot, int PopulatedIndex)> peers) in repeatBuckets)
                {
                    // Unclaimed Repeatable seats for this CIM number, in layout order.
                    List<ArgumentSlot> repeatSeats = new List<ArgumentSlot>();

                    foreach (ArgumentSlot slot in layout)
                    {
                        // First choice: Repeatable seats carrying the same CIM number as the
                        // bucket, in layout order.
                        if (slot.Arity == SlotArityRole.Repeatable && slot.CIMSlot == cim && !assignedCIM.Contains(slot.CIMSlot))
                            repeatSeats.Add(slot);
                    }

                    // Seats matching the CIM number are preferred; otherwise any unclaimed Repeatable seat, sorted by CIM slot.
                    List<ArgumentSlot> seats;

                    // When there are too few same-number seats, every unclaimed Repeatable seat of
                    // any number is used instead, sorted by CIM number; for example, free seats 6,
                    // 4 and 5 become 4, 5, 6, and two peers take 4 and 5.
                    if (repeatSeats.Count >= peers.Count)
                    {
                        seats = repeatSeats;
                    }
                    else
                    {
                        seats = new List<ArgumentSlot>();

                        foreach (ArgumentSlot slot in layout)
                        {
                            if (slot.Arity == SlotArityRole.Repeatable && !assignedCIM.Contains(slot.CIMSlot))
                                seats.Add(slot);
                        }

                        seats.Sort((a, b) => a.CIMSlot.CompareTo(b.CIMSlot));
                    }

                    // Even the wider pool can be too small; that bucket is rejected and the next
                    // bucket is still tried.
                    if (seats.Count < peers.Count)
                    {
                        warnings.Add($"EMS \"{row.EMSName}\" line {row.LineNumber:N0}: {peers.Count:N0} CSV peers with suffix {cim:D3} but only {seats.Count:N0} unassigned Repeatable seats.");
                        hasRejections = true;
                        continue;
                    }

                    // The outcome records whether the definition treats its variable inputs as
                    // commutative.
                    SlotResolutionOutcome outcome = definition.CommutativeVariableInputs
                        ? SlotResolutionOutcome.RepeatFanoutCommutative
                        : SlotResolutionOutcome.RepeatFanout;

                    // Peers take seats pairwise by index, the first peer in CSV order getting the
                    // first seat in the list.
                    for (int p = 0; p < peers.Count; p++)
                    {
                        CalcSlot csvSlot = peers[p].Slot;
                        ArgumentSlot seat = seats[p];

                        slots.Add(new ResolvedSlot { CSVSlot = csvSlot, Layout = seat, Outcome = outcome });
                        assignedCIM.Add(seat.CIMSlot);
                    }
                }
            }

            // Rows without a parseable A-suffix.
            List<(CalcSlot Slot, int PopulatedIndex)> unsuffixed = new();

            for (int i = 0; i < resolved.Count; i++)
            {
                (CalcSlot csvSlot, int cim, int populatedIndex) = resolved[i];

                if (cim <= 0)
                    unsuffixed.Add((csvSlot, populatedIndex));
            }

            if (unsuffixed.Count > 0)
            {
                // This warning is added whenever any slot lacks a suffix, even if the fallbacks
                // below pair it successfully.
                warnings.Add($"EMS \"{row.EMSName}\" line {row.LineNumber:N0}: {unsuffixed.Count:N0} slot(s) had no parseable A-suffix — falling back.");

                int constantCount = 0;

                for (int i = 0; i < unsuffixed.Count; i++)
                {
                    if (unsuffixed[i].Slot.IsConstant)
                        constantCount++;
                }

                if (constantCount > 0)
                {
                    // Constants are considered only against unclaimed Input seats, sorted by CIM
                    // number.
                    List<ArgumentSlot> constSeats = CollectAndSortByCIMSlot(layout, assignedCIM, SlotDirection.Input, true);

                    // Constants are paired only when their count matches the Input seats exactly;
                    // for example, two constants and Input seats 4 and 2 give 2 then 4 in CSV
                    // order. On any mismatch, nothing is paired and the constants stay for the
                    // later stages.
                    if (constantCount == constSeats.Count)
                    {
                        int si = 0;

                        for (int i = 0; i < unsuffixed.Count; i++)
                        {
                            if (!unsuffixed[i].Slot.IsConstant)
                                continue;

                            ArgumentSlot seat = constSeats[si++];

                            slots.Add(new ResolvedSlot { CSVSlot = unsuffixed[i].Slot, Layout = seat, Outcome = SlotResolutionOutcome.FallbackByDirection });
                            assignedCIM.Add(seat.CIMSlot);
                        }

                        // The filter returns a new list, so the reassignment is what removes the
                        // paired constants.
                        unsuffixed = FilterOutConstants(unsuffixed);
                    }
                }

                // Accumulator either peels off the unique Output seat or pairs in CSV order.
                List<ArgumentSlot> remaining = CollectAndSortByCIMSlot(layout, assignedCIM, SlotDirection.Input, false);
                int accumulatorCount = 0;

                for (int i = 0; i < unsuffixed.Count; i++)
                {
                    if (unsuffixed[i].Slot.IsAccumulator)
                        accumulatorCount++;
                }

                // A lone accumulator is paired only when exactly one unclaimed Output seat exists;
                // otherwise it stays in the unsuffixed list for the stages below.
                if (accumulatorCount == 1)
                {
                    int unassignedOutputCount = 0;
                    ArgumentSlot? singleOutput = null;

                    foreach (ArgumentSlot seat in remaining)
                    {
                        if (seat.Direction != SlotDirection.Output)
                            continue;

                        unassignedOutputCount++;
                        singleOutput ??= seat;
                    }

                    if (unassignedOutputCount == 1 && singleOutput is not null)
                    {
                        CalcSlot? accumulator = null;

                        for (int i = 0; i < unsuffixed.Count; i++)
                        {
                            if (!unsuffixed[i].Slot.IsAccumulator)
                                continue;

                            accumulator = unsuffixed[i].Slot;
                            break;
                        }

                        if (accumulator is not null)
                        {
                            slots.Add(new ResolvedSlot { CSVSlot = accumulator, Layout = singleOutput, Outcome = SlotResolutionOutcome.FallbackByDirection });
                            assignedCIM.Add(singleOutput.CIMSlot);

                            unsuffixed = FilterOutAccumulators(unsuffixed);
                            // The remaining seats are recomputed so the claimed Output seat drops
                            // out before the final stage.
                            remaining = CollectAndSortByCIMSlot(layout, assignedCIM, SlotDirection.Input, false);
                        }
                    }
                }

                // Several peerless accumulators align with leftover seats in CSV order.
                else if (accumulatorCount > 1 && accumulatorCount == unsuffixed.Count && accumulatorCount == remaining.Count)
                {
                    // This case runs only when every leftover slot is an accumulator and their
                    // count equals the free seats; the i-th accumulator in CSV order takes the
                    // i-th free seat in CIM-number order.
                    for (int i = 0; i < unsuffixed.Count; i++)
                    {
                        slots.Add(new ResolvedSlot { CSVSlot = unsuffixed[i].Slot, Layout = remaining[i], Outcome = SlotResolutionOutcome.FallbackByPosition });
                        assignedCIM.Add(remaining[i].CIMSlot);
                    }

                    warnings.Add($"EMS \"{row.EMSName}\" line {row.LineNumber:N0}: positionally assigned {accumulatorCount:N0} unsuffixed accumulator slot(s) to remaining seat(s) in CSV-block order — assignment is heuristic, verify mapping.");

                    unsuffixed = FilterOutAccumulators(unsuffixed);
                    // After this pass the unsuffixed list is empty, so the final stage below is
                    // skipped.
                    remaining = CollectAndSortByCIMSlot(layout, assignedCIM, SlotDirection.Input, false);
                }

                if (unsuffixed.Count > 0)
                {
                    // One-to-one pairing before direction-shape fallbacks.
                    if (unsuffixed.Count == 1 && remaining.Count == 1)
                    {
                        // One slot against one seat needs no further evidence and pairs directly.
                        slots.Add(new ResolvedSlot { CSVSlot = unsuffixed[0].Slot, Layout = remaining[0], Outcome = SlotResolutionOutcome.FallbackSingleUnknown });
                        assignedCIM.Add(remaining[0].CIMSlot);
                    }
                    else
                    {
                        // Both flags start true, so an empty remaining list counts as both
                        // all-Input and all-Output.
                        bool allVariableInput = true;
                        bool allOutput = true;

                        foreach (ArgumentSlot seat in remaining)
                        {
                            SlotDirection direction = seat.Direction;

                            if (direction != SlotDirection.Input)
                                allVariableInput = false;

                            if (direction != SlotDirection.Output)
                                allOutput = false;
                        }

                        // When inputs are commutative and every free seat is Input, slots pair in
                        // CSV order up to the shorter of the two lists.
                        if (definition.CommutativeVariableInputs && allVariableInput)
                        {
                            for (int i = 0; i < unsuffixed.Count && i < remaining.Count; i++)
                            {
                                slots.Add(new ResolvedSlot { CSVSlot = unsuffixed[i].Slot, Layout = remaining[i], Outcome = SlotResolutionOutcome.FallbackByCSVOrder });
                                assignedCIM.Add(remaining[i].CIMSlot);
                            }
                        }
                        else if (allOutput && unsuffixed.Count == remaining.Count)
                        {
                            for (int i = 0; i < unsuffixed.Count; i++)
                            {
                                slots.Add(new ResolvedSlot { CSVSlot = unsuffixed[i].Slot, Layout = remaining[i], Outcome = SlotResolutionOutcome.FallbackByDirection });
                                assignedCIM.Add(remaining[i].CIMSlot);
                            }
                        }
                        else
                        {
                            // Any other shape cannot be decided, so the row is flagged for
                            // rejection; pairings made earlier remain in the slots list.
                            warnings.Add($"EMS \"{row.EMSName}\" line {row.LineNumber:N0}: cannot disambiguate unsuffixed slot(s); skipping row.");
                            hasRejections = true;
                        }
                    }
                }
            }

            // HasRejections can be true alongside a partly filled slots list; callers must check
            // it and not rely on slots being empty.
            return new SlotResolutionResult { Slots = slots, Warnings = warnings, HasRejections = hasRejections };
        }

        // Collect unassigned layout seats, optionally filtered by direction, sorted ascending by CIM slot.
        private static List<ArgumentSlot> CollectAndSortByCIMSlot(IReadOnlyList<ArgumentSlot> layout, HashSet<int> assignedCIM, SlotDirection direction, bool directionFilter)
        {
            List<ArgumentSlot> result = new();

            for (int i = 0; i < layout.Count; i++)
            {
                ArgumentSlot candidate = layout[i];

                // Seats whose CIM number is already claimed are skipped, which keeps each CIM
                // number to at most one pairing in these fallbacks.
                if (assignedCIM.Contains(candidate.CIMSlot))
                    continue;

                if (directionFilter && candidate.Direction != direction)
                    continue;

                result.Add(candidate);
            }

            // Sorting makes the fallback order follow CIM number rather than layout order.
            result.Sort((a, b) => a.CIMSlot.CompareTo(b.CIMSlot));

            return result;
        }

        // Drop constant CSV slots from the peerless list.
        private static List<(CalcSlot, int)> FilterOutConstants(List<(CalcSlot Slot, int PopulatedIndex)> unsuffixed)
        {
            // A new list is built, leaving the caller's list unchanged; only the reassignment at
            // the call site drops the constants.
            List<(CalcSlot, int)> remaining = new List<(CalcSlot, int)>();

            for (int i = 0; i < unsuffixed.Count; i++)
            {
                if (!unsuffixed[i].Slot.IsConstant)
                    remaining.Add(unsuffixed[i]);
            }

            return remaining;
        }

        // Drop accumulator CSV slots from the peerless list.
        private static List<(CalcSlot, int)> FilterOutAccumulators(List<(CalcSlot Slot, int PopulatedIndex)> unsuffixed)
        {
            // As with constants, the result is a new list, and the call site must reassign it to
            // drop the accumulators.
            List<(CalcSlot, int)> remaining = new List<(CalcSlot, int)>();

            for (int i = 0; i < unsuffixed.Count; i++)
            {
                if (!unsuffixed[i].Slot.IsAccumulator)
                    remaining.Add(unsuffixed[i]);
            }

            return remaining;
        }
    }
}
