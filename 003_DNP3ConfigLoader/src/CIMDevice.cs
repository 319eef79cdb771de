/*
 * Plain data holder for one device: name, substation, connection, tag map file name, and rows as
 * column-to-value dictionaries.
 */
namespace DNP3ConfigLoader;

public class CIMDevice {
    public string Name { get; set; } = string.Empty;
    public string Substation { get; set; } = string.Empty;
    public string Connection { get; set; } = string.Empty;
    public string TagMapFileName { get; set; } = string.Empty;
    public List<Dictionary<string, string>> Rows { get; set; } = [];
}
