using System.Text.Json.Serialization;

namespace ConfigEditor;

/// <summary>
/// The editor window's layout as saved in ConfigEditor.json.
/// </summary>
public sealed class WindowSettings
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool Maximized { get; set; }

    /// <summary>Splitter position as a fraction of the settings and console area's height.</summary>
    public double? SplitterPercent { get; set; }

    /// <summary>Width of the property grid's name column as a fraction of the grid's width.</summary>
    public double? LabelWidthPercent { get; set; }

    /// <summary>True when a window size was saved.</summary>
    [JsonIgnore]
    public bool HasSize => Width > 0 && Height > 0;
}
