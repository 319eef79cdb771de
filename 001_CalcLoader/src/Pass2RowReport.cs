using CalcLoader.TableOperations;

namespace CalcLoader;

public sealed class Pass2RowReport
{
    /// <summary>
    /// Line number 0 marks a singleton's report.
    /// </summary>
    public required int LineNumber { get; init; }
    public required string CalculationMrid { get; init; }
    public required string EMSName { get; init; }
    public string? AdapterName { get; set; }
    public TableAction Action { get; set; }
    public List<string> Warnings { get; } = [];
}
