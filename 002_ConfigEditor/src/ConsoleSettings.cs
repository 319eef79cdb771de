namespace ConfigEditor;

/// <summary>
/// How the console box shows the tool's output, as set in ConfigEditor.json.
/// </summary>
public sealed class ConsoleSettings
{
    /// <summary>Which streams are shown: "standard", "error" or "both".</summary>
    public string? CaptureOutput { get; set; } = "both";

    /// <summary>True to take the colors from <see cref="ThemeColor"/> rather than the color names below.</summary>
    public bool UseTheme { get; set; }

    /// <summary>Name of a color theme, such as "dark" or "lights".</summary>
    public string? ThemeColor { get; set; }

    /// <summary>Colors by name or as "#RRGGBB".</summary>
    public string? BackColor { get; set; } = "Black";
    public string? ForeColor { get; set; } = "White";
    public string? OutputForeColor { get; set; } = "White";
    public string? ErrorForeColor { get; set; }

    public bool WordWrap { get; set; }
    public string FontFamily { get; set; } = "Courier New";
    public float FontSize { get; set; } = 9F;

    /// <summary>Text the box shows before any output.</summary>
    public string? InitialText { get; set; }

    /// <summary>True to clear the box each time the tool is started.</summary>
    public bool ClearOnStart { get; set; } = true;
}
