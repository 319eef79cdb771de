namespace CalcLoader;

/// <summary>
/// Names the accumulator measurements: one PointTag per accumulator mrid, "ACCUMULATOR_" followed by the circuit
/// its "Accumulator | circuit" pathname names. An mrid that already has a measurement keeps that measurement's
/// PointTag; a name another mrid already owns gets a numbered suffix.
/// </summary>
public sealed class AccumulatorNamer
{
    // The circuit of the first use of each mrid, in the order the mrids were observed
    private readonly Dictionary<string, string> m_circuitByMrid = new(StringComparer.OrdinalIgnoreCase);

    public void Observe(CalcRow row, ResolvedSlot resolved, SlotResolutionResult resolution)
    {
        string circuit = Common.StripFunctionTail(Common.StripAccumulatorPrefix(resolved.CSVSlot.Pathname));
        circuit = Common.GetCleanIdentifier(Common.ASuffixRegex.Replace(circuit.Trim(), "").Trim());

        // A bare "Accumulator" marker names no circuit, so the calc and the slot's role name it instead
        if (string.IsNullOrEmpty(circuit) || circuit == Common.AccumulatorMarker.ToUpperInvariant())
            circuit = Common.GetCleanIdentifier($"{row.EMSName}_{row.CalculationMrid[..Math.Min(8, row.CalculationMrid.Length)]}_{resolved.Layout.ShortToken}");

        m_circuitByMrid.TryAdd(resolved.CSVSlot.Mrid, circuit);
    }

    public void Finalize(ProcessParameters processParameters)
    {
        foreach ((string mrid, string circuit) in m_circuitByMrid)
        {
            if (processParameters.MeasurementByMrid.TryGetValue(mrid, out Measurement? existing))
            {
                processParameters.AccumulatorNameByMrid[mrid] = existing.PointTag;
                continue;
            }

            string candidate = $"ACCUMULATOR_{circuit}";
            string pointTag = candidate;

            for (int n = 2; !processParameters.KnownPointTags.Add(pointTag) && !(processParameters.PointTagOwnerByTag.TryGetValue(pointTag, out string? owner) && string.Equals(owner, mrid, StringComparison.OrdinalIgnoreCase)); n++)
                pointTag = $"{candidate}_{n}";

            processParameters.PointTagOwnerByTag[pointTag] = mrid;
            processParameters.AccumulatorNameByMrid[mrid] = pointTag;
        }
    }
}
