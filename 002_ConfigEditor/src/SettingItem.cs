namespace ConfigEditor;

/// <summary>
/// A single configurable setting parsed from a .ini file.
/// </summary>
public sealed class SettingItem
{
    /// <summary>INI <c>[Section]</c> name this setting belongs to.</summary>
    public required string Section { get; init; }

    /// <summary>Setting name/key within the section.</summary>
    public required string Key { get; init; }

    /// <summary>CLR type the value should be converted to (defaults to <see cref="string"/>).</summary>
    public Type Type { get; set; } = typeof(string);

    /// <summary>Description taken from a comment in the .ini file.</summary>
    public string Description { get; set; } = "";

    /// <summary>Default value as declared in the .ini file.</summary>
    public object? DefaultValue { get; set; }

    /// <summary>Value on the form, after potential user changes.</summary>
    public object? CurrentValue { get; set; }

    /// <summary>True if the raw value was located and converted successfully.</summary>
    public bool Resolved { get; set; }

    /// <summary>True if the setting is listed as critical in the configuration.</summary>
    public bool IsCritical { get; set; }

    /// <summary>True if the setting is a file path.</summary>
    public bool IsPath { get; set; }

    /// <summary>True if the setting is a folder path.</summary>
    public bool IsFolder { get; set; }

    /// <summary>The unmodified default token as written in the .ini file.</summary>
    public string DefaultToken { get; set; } = "";

    /// <summary>Type prefix used in the .ini file, if any.</summary>
    public string TypePrefix { get; set; } = "";

    /// <summary>Name of the matching property in the native settings model, if any.</summary>
    public string? NativePropertyName { get; set; }

    /// <summary>Combined <c>Section:Key</c> identifier.</summary>
    public string SectionKey => Section + ":" + Key;
}
