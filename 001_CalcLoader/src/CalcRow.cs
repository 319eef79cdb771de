namespace CalcLoader;

/// <summary>
/// One calculation of the calc CSV: the block of consecutive lines sharing its calculation mrid and EMS name,
/// expanded into one row whose populated slots are its argument lines in block order.
/// </summary>
public sealed class CalcRow
{
    /// <summary>
    /// The 1-based file line of the block's first line; the header is line 1.
    /// </summary>
    public required int LineNumber { get; init; }
    public required string CalculationMrid { get; init; }
    public required string EMSName { get; init; }
    public List<CalcSlot> PopulatedSlots { get; } = [];
}

/// <summary>
/// One argument line of a calc block.
/// </summary>
public sealed class CalcSlot
{
    /// <summary>
    /// 1-based position of the line within its block.
    /// </summary>
    public required int CSVBlockIndex { get; init; }
    public string Mrid { get; init; } = string.Empty;
    public string Pathname { get; init; } = string.Empty;
    public string? CompositeID { get; init; }
    public string ConstantValue { get; init; } = string.Empty;
    public string NominalKV { get; init; } = string.Empty;

    /// <summary>
    /// The slot number of the pathname's trailing "A###" suffix; 0 when it has none.
    /// </summary>
    public int ResolvedCIMSlot => Common.TryParseCIMSlot(Pathname, out int slot) ? slot : 0;

    public bool IsConstant => !string.IsNullOrEmpty(ConstantValue);

    public bool IsAccumulator => Common.IsAccumulatorPathname(Pathname);
}
