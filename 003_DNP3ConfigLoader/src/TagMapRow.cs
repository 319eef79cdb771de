/*
 * One tag map entry that assigns a tag, with an optional alternate, to a DNP index within a map
 * type, plus scale, offset and bit flags.
 */
namespace DNP3ConfigLoader;

public class TagMapRow {
    public string MapType { get; set; } = string.Empty;
    public string TagName { get; set; } = string.Empty;
    public string AlternateTag { get; set; } = string.Empty;
    public int DNPIndex { get; set; }
    /// <summary>
    /// Defaults to 1.0, while Offset defaults to 0.
    /// </summary>
    public double Scale { get; set; } = 1.0D;
    public double Offset { get; set; }
    public bool Negate { get; set; }
    public bool Concatenate { get; set; }
    public bool InvertSBit { get; set; }
    public bool InvertXBit { get; set; }
}
