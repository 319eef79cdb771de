/*
 * Checks the settings editor against INI files in a temporary folder. SettingsModel.Load builds
 * items from defaults.ini, with values overridden by settings.ini. SettingsTypeGenerator builds a
 * type and instance from those items for property-grid editing. PullValuesFromInstance carries the
 * edits back into the items, and SettingsWriter.Save writes them to settings.ini. Other tests
 * cover SelfTest's report, ProcessRunner's events and Kill, and EditorConfig's loading, saving and
 * path resolution. The constructor writes both INI files for every test, and a test may rewrite
 * settings.ini through WriteSettings.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Gemstone.Configuration.INIConfigurationExtensions;

namespace ConfigEditor.Tests;

public sealed class ConfigEditorTests : IDisposable
{
    /// <summary>
    /// The same option goes to each Save and is expected back from the sample config.
    /// </summary>
    private const INIGenerationOption Option = INIGenerationOption.OrderSectionsByNameNGrouping | INIGenerationOption.OrderKeysByName;

    private readonly string m_folder = Path.Combine(Path.GetTempPath(), "ConfigEditor.Tests." + Guid.NewGuid().ToString("N"));

    // The INI files as a tool's Settings.Save writes them: defaults.ini with every setting, settings.ini with a setting
    // still at its default commented out
    public ConfigEditorTests()
    {
        Directory.CreateDirectory(m_folder);
        // Typed settings carry their type as a [Type]: prefix on the value; TagMapFileName has
        // none and is a string.
        File.WriteAllLines(DefaultsPath,
        [
            "[System]",
            "; Tag map CSV file",
            "TagMapFileName = ICCP_mapping_v3.csv",
            "",
            "; Delay in milliseconds",
            "CommandDelayMilliseconds = [System.Int32]:1000",
            "",
            "; First day of the week",
            "FirstDay = [System.DayOfWeek]:Monday"
        ]);
        // TagMapFileName is commented out, so it stays at its default; CommandDelayMilliseconds is
        // overridden to 250.
        WriteSettings("; TagMapFileName = ICCP_mapping_v3.csv", "CommandDelayMilliseconds = [System.Int32]:250");
    }

    public void Dispose() => Directory.Delete(m_folder, true);

    private string DefaultsPath => Path.Combine(m_folder, "defaults.ini");

    private string SettingsPath => Path.Combine(m_folder, "settings.ini");

    private string ConfigPath => Path.Combine(m_folder, "ConfigEditor.json");

    /// <summary>
    /// Replaces the whole file, always under a [System] section.
    /// </summary>
    private void WriteSettings(params string[] lines) => File.WriteAllLines(SettingsPath, ["[System]", .. lines]);

    /// <summary>
    /// Single throws when the key is missing or repeated.
    /// </summary>
    private static SettingItem Item(SettingsModel model, string key) => model.Items.Single(item => item.Key == key);

    [Fact]
    public void SettingsLoadFromDefaultsWithTheOverridesOfSettingsAndReload()
    {
        SettingsModel model = SettingsModel.Load(m_folder);

        // Items keep the order of defaults.ini.
        Assert.Equal(["TagMapFileName", "CommandDelayMilliseconds", "FirstDay"], model.Items.Select(item => item.Key));
        Assert.Equal("Tag map CSV file", Item(model, "TagMapFileName").Description);
        Assert.Equal<object>("ICCP_mapping_v3.csv", Item(model, "TagMapFileName").CurrentValue);
        Assert.Equal(typeof(int), Item(model, "CommandDelayMilliseconds").Type);
        Assert.Equal<object>(1000, Item(model, "CommandDelayMilliseconds").DefaultValue);
        Assert.Equal<object>(250, Item(model, "CommandDelayMilliseconds").CurrentValue);
        Assert.Equal<object>(DayOfWeek.Monday, Item(model, "FirstDay").CurrentValue);

        WriteSettings("FirstDay = [System.DayOfWeek]:Friday");
        // settings.ini no longer overrides CommandDelayMilliseconds, so the reload brings back the
        // default 1000.
        model.ReloadCurrentValues();

        Assert.Equal<object>(1000, Item(model, "CommandDelayMilliseconds").CurrentValue);
        Assert.Equal<object>(DayOfWeek.Friday, Item(model, "FirstDay").CurrentValue);
    }

    [Fact]
    public void SaveWritesTheEditedModelToSettingsAndLeavesDefaultsAlone()
    {
        // The bytes are kept so the file can be compared after saving.
        byte[] defaults = File.ReadAllBytes(DefaultsPath);
        SettingsModel model = SettingsModel.Load(m_folder);
        // The generated model assembly stays loaded, so it is cached outside the test's folder
        EditorConfig config = new() { AssemblyPath = Path.Combine(Path.GetTempPath(), "ConfigEditor.Tests"), CriticalSettings = ["System:FirstDay"], DuplicateCriticalInSections = true };
        GeneratedSettings generated = SettingsTypeGenerator.Generate(model.Items, config, []);

        // As the property grid edits them
        generated.Type.GetProperty(Item(model, "FirstDay").NativePropertyName!)!.SetValue(generated.Instance, DayOfWeek.Friday);
        generated.Type.GetProperty(Item(model, "TagMapFileName").NativePropertyName!)!.SetValue(generated.Instance, "/data/tags.csv");
        generated.Type.GetProperty(Item(model, "CommandDelayMilliseconds").NativePropertyName!)!.SetValue(generated.Instance, 1000);
        // Copies the values set on the generated instance back into the model items that Save
        // writes.
        generated.PullValuesFromInstance();
        SettingsWriter.Save(model, model.Items, Option);

        string[] settings = File.ReadAllLines(SettingsPath);
        Assert.Contains("FirstDay = [System.DayOfWeek]:Friday", settings);
        Assert.Contains("TagMapFileName = /data/tags.csv", settings);
        Assert.Contains("; Tag map CSV file", settings);
        // Back at its default, so it follows the default again
        Assert.Contains("; CommandDelayMilliseconds = [System.Int32]:1000", settings);
        // Compared byte for byte: Save touched only settings.ini.
        Assert.Equal(defaults, File.ReadAllBytes(DefaultsPath));
    }

    [Fact]
    public void SelfTestReportEndsOk()
    {
        string report = Path.Combine(m_folder, "report.txt");

        // The critical-settings arguments include a repeated key and a missing one.
        SelfTest.Run(["--selftest", m_folder, "none", report, "System:TagMapFileName", "System:TagMapFileName", "System:Missing"]);

        string text = File.ReadAllText(report);
        Assert.EndsWith("SELF-TEST OK" + Environment.NewLine, text);
        Assert.Contains("[ Critical Settings] | TagMapFileName | String  EDITOR=System.Windows.Forms.Design.FileNameEditor", text);
        Assert.Contains("[System] | FirstDay | DayOfWeek", text);
        Assert.Contains("Edited enum  System:FirstDay -> Sunday", text);
        Assert.Contains("defaults.ini untouched by save: YES", text);
    }

    [Fact]
    public void RunnerRaisesEachLineThenTheExitCode()
    {
        ConcurrentQueue<string> lines = new();
        using ManualResetEventSlim exited = new();
        // Written in Exited before the event is set, so it is read only after Wait returns true.
        int exitCode = -1;
        using ProcessRunner runner = new();
        runner.OutputReceived += line => lines.Enqueue("out " + line);
        runner.ErrorReceived += line => lines.Enqueue("err " + line);
        runner.Exited += code => { exitCode = code; exited.Set(); };

        // Without a synchronization context the lines are raised in order before the exit
        SynchronizationContext.SetSynchronizationContext(null);
        // pwd shows that the working directory is m_folder; stderr gets one line, then exit code
        // 3.
        runner.Start("/bin/sh", "-c \"pwd; echo failed >&2; exit 3\"", m_folder);

        Assert.True(exited.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(3, exitCode);
        // Sorted, because the two streams' lines can arrive in either order.
        Assert.Equal(["err failed", "out " + m_folder], lines.OrderBy(line => line, StringComparer.Ordinal));
    }

    [Fact]
    public void KillEndsTheRunningApplication()
    {
        using ManualResetEventSlim exited = new();
        using ProcessRunner runner = new();
        runner.Exited += _ => exited.Set();
        // The shell waits on a child that keeps its output open
        runner.Start("/bin/sh", "-c \"sleep 10; echo late\"", m_folder);

        // Killed right after Start: the 8-second wait is shorter than the 10-second sleep, so only
        // Kill lets Exited come in time.
        runner.Kill();

        Assert.True(exited.Wait(TimeSpan.FromSeconds(8)));
        // The form disposes the runner when closing and again when disposed
        runner.Dispose();
    }

    [Fact]
    public void SampleConfigLoadsWithPathsFromItsFolderAndTheToolsIniFolder()
    {
        EditorConfig.WriteSample(ConfigPath);
        EditorConfig config = EditorConfig.Load(ConfigPath)!;

        // Relative paths in the sample resolve against the config file's own folder.
        Assert.Equal(Path.Combine(m_folder, "ICCPConfigLoader.exe"), config.ResolveConsoleApplication());
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "openPDC", "ICCPConfigLoader"), config.ResolveIniPath());
        Assert.Equal(m_folder, config.ResolveSeedIniPath());
        Assert.Equal(Option, config.ResolveIniGenerationOption());
        Assert.Contains("System:TagMapFileName", config.CriticalSettings);
    }

    [Fact]
    public void MissingConfigLoadsAsNoneAndBrokenJsonThrows()
    {
        // A missing file loads as null, not as an exception.
        Assert.Null(EditorConfig.Load(ConfigPath));

        File.WriteAllText(ConfigPath, "{ \"title\": ");

        // ThrowsAny also accepts exceptions derived from JsonException.
        Assert.ThrowsAny<JsonException>(() => EditorConfig.Load(ConfigPath));
    }

    [Fact]
    public void WindowLayoutIsSavedIntoTheConfig()
    {
        File.WriteAllText(ConfigPath, "{ \"title\": \"Tool\", \"iniPath\": \"ini\" }");

        // SaveWindow writes into the same file; reloading shows the title and iniPath kept
        // alongside the window.
        EditorConfig.Load(ConfigPath)!.SaveWindow(new WindowSettings { X = 10, Y = 20, Width = 800, Height = 600, SplitterPercent = 0.5 });

        EditorConfig config = EditorConfig.Load(ConfigPath)!;
        Assert.Equal("Tool", config.Title);
        // The relative "ini" resolves against the config's folder.
        Assert.Equal(Path.Combine(m_folder, "ini"), config.ResolveIniPath());
        Assert.Equal(800, config.Window!.Width);
        Assert.Equal(0.5, config.Window.SplitterPercent);
    }

    [Fact]
    public void SettingOnlyInSettingsIsKeptAsUserDefined()
    {
        // A key found only in settings.ini still becomes an item.
        WriteSettings("Extra = [System.Int32]:7");
        SettingsModel model = SettingsModel.Load(m_folder);

        Assert.Equal("(user-defined setting)", Item(model, "Extra").Description);
        Assert.Equal<object>(7, Item(model, "Extra").CurrentValue);

        // Save writes the user-defined setting back rather than dropping it.
        SettingsWriter.Save(model, model.Items, Option);

        Assert.Contains("Extra = [System.Int32]:7", File.ReadAllLines(SettingsPath));
    }

    [Fact]
    public void UnparsableOverrideFallsBackToTheDefault()
    {
        // A typed value that does not parse, and a plain one that does not parse as the setting's
        // type, both leave the default in place.
        WriteSettings("CommandDelayMilliseconds = [System.Int32]:soon", "FirstDay = later");
        Assert.Equal(["ICCP_mapping_v3.csv", 1000, DayOfWeek.Monday], SettingsModel.Load(m_folder).Items.Select(item => item.CurrentValue));

        // A plain value is read as the setting's type
        WriteSettings("CommandDelayMilliseconds = 250", "FirstDay = Friday");
        Assert.Equal(["ICCP_mapping_v3.csv", 250, DayOfWeek.Friday], SettingsModel.Load(m_folder).Items.Select(item => item.CurrentValue));
    }
}
