/*
 * Holds the outcome for one input row: required identifying fields set once at creation, counters
 * of measurement outcomes and rejected slots starting at zero, and a warnings list.
 */
using System.Collections.Generic;

namespace CalcLoader;

public sealed class Pass1RowReport
{
    public required int LineNumber { get; init; }
    public required string CalculationMrid { get; init; }
    public required string EMSName { get; init; }
    public int MeasurementsCreated { get; set; }
    public int MeasurementsUpdated { get; set; }
    public int MeasurementsSkipped { get; set; }
    public int MeasurementsFailed { get; set; }
    public int SlotsRejected { get; set; }
    /// <summary>
    /// Get-only, so the list cannot be replaced, but callers add warnings to it; it starts empty.
    /// </summary>
    public List<string> Warnings { get; } = [];
}
