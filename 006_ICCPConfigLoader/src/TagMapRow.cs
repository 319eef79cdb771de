namespace ICCPConfigLoader;

/// <summary>
/// Represents one non-comment, non-empty-tag row from the ICCP tag map CSV.
/// </summary>
public class TagMapRow
{
    /// <summary>Gets or sets the ICCP tag name (required).</summary>
    public string TagName { get; set; } = string.Empty;

    /// <summary>Gets or sets the optional ICCP point name override (empty when not provided).</summary>
    public string OutputName { get; set; } = string.Empty;

    /// <summary>Gets or sets the raw CDV datatype token from the CSV (e.g., "Real").</summary>
    public string CsvDataType { get; set; } = string.Empty;

    /// <summary>Gets or sets the optional Signal ID; empty when not provided.</summary>
    public string SignalID { get; set; } = string.Empty;

    /// <summary>Gets or sets the ICCP scope; defaults to "VMD".</summary>
    public string Scope { get; set; } = "VMD";
}
