using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Gemstone.Configuration.INIConfigurationExtensions;

namespace ConfigEditor;

/// <summary>
/// The editor's configuration, read from ConfigEditor.json: the tool whose settings are edited and how it is started,
/// how its settings and output are shown, and the last window layout. Relative paths are taken from the folder that
/// holds the configuration file.
/// </summary>
public sealed class EditorConfig
{
    // The folder under the local application data folder where the tools keep their INI files (see their UserSettingsPath)
    private const string VendorFolderName = "openPDC";

    private static readonly JsonSerializerOptions s_jsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    // The file this configuration was loaded from, where the window layout is saved back
    private string? m_path;

    /// <summary>Title shown above the settings.</summary>
    public string Title { get; set; } = "";

    /// <summary>The tool to start, whose assembly also supplies the types of its settings.</summary>
    public string? ConsoleApplication { get; set; }

    /// <summary>Command line arguments for the tool.</summary>
    public string Arguments { get; set; } = "";

    /// <summary>Working directory for the tool; the tool's folder when empty.</summary>
    public string? WorkingDirectory { get; set; }

    /// <summary>Folder of the tool's defaults.ini and settings.ini; the tool's own per-user folder when empty.</summary>
    public string? IniPath { get; set; }

    /// <summary>Folder whose INI files seed a missing defaults.ini or settings.ini; the tool's folder when empty.</summary>
    public string? SeedIniPath { get; set; }

    /// <summary>Folder that caches the generated settings model assemblies; a folder in the INI folder when empty.</summary>
    public string? AssemblyPath { get; set; }

    /// <summary>How settings.ini is written, as <see cref="INIGenerationOption"/> names separated by commas.</summary>
    public string? IniGenerationOption { get; set; }

    /// <summary>"Section:Key" names of the settings that are also shown in the critical settings category.</summary>
    public string[] CriticalSettings { get; set; } = [];

    /// <summary>"Section:Key" names of the settings that are file paths.</summary>
    public string[] PathSettings { get; set; } = [];

    /// <summary>"Section:Key" names of the settings that are folder paths.</summary>
    public string[] FolderSettings { get; set; } = [];

    /// <summary>Name of the critical settings category.</summary>
    public string? CriticalCategoryName { get; set; }

    /// <summary>True to show a critical setting in its own section too.</summary>
    public bool DuplicateCriticalInSections { get; set; }

    /// <summary>How the tool's output is shown.</summary>
    public ConsoleSettings Console { get; set; } = new();

    /// <summary>The window layout when the editor was last closed.</summary>
    public WindowSettings? Window { get; set; }

    /// <summary>Folder that relative paths are taken from.</summary>
    [JsonIgnore]
    public string BaseDirectory { get; set; } = AppContext.BaseDirectory;

    /// <summary>
    /// Reads the configuration file, or gives null when there is none; invalid JSON throws a <see cref="JsonException"/>.
    /// </summary>
    public static EditorConfig? Load(string path)
    {
        if (!File.Exists(path))
            return null;

        EditorConfig? config = JsonSerializer.Deserialize<EditorConfig>(File.ReadAllText(path), s_jsonOptions);

        if (config is not null)
        {
            config.m_path = Path.GetFullPath(path);
            config.BaseDirectory = Path.GetDirectoryName(config.m_path)!;
        }

        return config;
    }

    /// <summary>
    /// Writes a sample configuration, for ICCPConfigLoader beside the editor, to <paramref name="path"/>.
    /// </summary>
    public static void WriteSample(string path)
    {
        EditorConfig sample = new()
        {
            Title = "ICCP Config Loader",
            ConsoleApplication = "ICCPConfigLoader.exe",
            IniGenerationOption = "OrderSectionsByNameNGrouping, OrderKeysByName",
            CriticalSettings = ["System:ConnectionString", "System:DataProviderString", "System:TagMapFileName"],
            PathSettings = ["System:ConsolePath", "System:TagMapFileName", "System:JalbeTecConfigPath"],
            FolderSettings = ["System:DefaultInstallPath"],
            CriticalCategoryName = "Critical Settings",
            DuplicateCriticalInSections = true
        };

        File.WriteAllText(path, JsonSerializer.Serialize(sample, s_jsonOptions));
    }

    /// <summary>
    /// Keeps <paramref name="window"/> as <see cref="Window"/> and writes it into the configuration file, leaving the
    /// file's other entries as they are. A file that cannot be written keeps its old layout.
    /// </summary>
    public void SaveWindow(WindowSettings window)
    {
        Window = window;

        if (m_path is null)
            return;

        try
        {
            JsonObject root = JsonNode.Parse(File.ReadAllText(m_path))!.AsObject();
            root["window"] = JsonSerializer.SerializeToNode(window, s_jsonOptions);
            File.WriteAllText(m_path, root.ToJsonString(s_jsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // The layout is not worth failing the close over
        }
    }

    /// <summary>Full path of the tool, or null when none is configured.</summary>
    public string? ResolveConsoleApplication() =>
        string.IsNullOrWhiteSpace(ConsoleApplication) ? null : ResolvePath(ConsoleApplication);

    /// <summary>Working directory for the tool: the configured one, else the tool's folder.</summary>
    public string ResolveWorkingDirectory() =>
        !string.IsNullOrWhiteSpace(WorkingDirectory) ? ResolvePath(WorkingDirectory) : Path.GetDirectoryName(ResolveConsoleApplication()) ?? BaseDirectory;

    /// <summary>
    /// Folder of the tool's INI files: the configured one, else the folder the tool itself uses, named after it under
    /// the local application data folder, else the configuration's folder when no tool is configured.
    /// </summary>
    public string ResolveIniPath()
    {
        if (!string.IsNullOrWhiteSpace(IniPath))
            return ResolvePath(IniPath);

        string? application = ResolveConsoleApplication();

        return application is null
            ? BaseDirectory
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), VendorFolderName, Path.GetFileNameWithoutExtension(application));
    }

    /// <summary>Folder that seeds the INI files: the configured one, else the tool's folder, which the tool seeds from too.</summary>
    public string ResolveSeedIniPath() =>
        !string.IsNullOrWhiteSpace(SeedIniPath) ? ResolvePath(SeedIniPath) : Path.GetDirectoryName(ResolveConsoleApplication()) ?? "";

    /// <summary>Folder that caches the generated settings model assemblies.</summary>
    public string ResolveAssemblyPath() =>
        !string.IsNullOrWhiteSpace(AssemblyPath) ? ResolvePath(AssemblyPath) : Path.Combine(ResolveIniPath(), "ConfigEditor");

    /// <summary>The configured INI generation option; sections and keys in name order when none or an unknown one is given.</summary>
    public INIGenerationOption ResolveIniGenerationOption() =>
        Enum.TryParse(IniGenerationOption, true, out INIGenerationOption option)
            ? option
            : INIGenerationOption.OrderSectionsByNameNGrouping | INIGenerationOption.OrderKeysByName;

    private string ResolvePath(string path) => Path.GetFullPath(Path.Combine(BaseDirectory, path));
}
