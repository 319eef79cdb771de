// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
using Gemstone.Configuration.INIConfigurationExtensions;
using Gemstone.IO;
using Microsoft.Extensions.Configuration;

namespace Gemstone.Configuration;

/// <summary>
/// Where a configuration source is read from and written to.
/// </summary>
public enum ConfigurationOperation
{
    Disabled,
    ReadOnly,
    ReadWrite
}

/// <summary>
/// Marks a class that defines its settings in a static DefineSettings(Settings, string) method.
/// </summary>
public interface IDefineSettings;

/// <summary>
/// Application settings in named sections, each setting defined with a default and a description, bound from the
/// INI file settings.ini in <see cref="ConfiguredINIPath"/> and saved back there beside a defaults.ini.
/// </summary>
public class Settings
{
    public const string DefaultsFileName = "defaults.ini";
    public const string SettingsFileName = "settings.ini";

    private readonly Dictionary<string, SettingsSection> m_sections = new(StringComparer.OrdinalIgnoreCase);

    public ConfigurationOperation SQLite { get; set; }

    public ConfigurationOperation INIFile { get; set; } = ConfigurationOperation.ReadWrite;

    /// <summary>
    /// Folder that holds the INI files.
    /// </summary>
    public string ConfiguredINIPath { get; set; } = FilePath.GetAbsolutePath("");

    public INIGenerationOption INIGenerationOption { get; set; }

    internal IEnumerable<SettingsSection> Sections => m_sections.Values;

    /// <summary>
    /// Gets the named section, created on first use; assigning a (default, description) tuple to one of its
    /// members defines a setting.
    /// </summary>
    public dynamic this[string sectionName]
    {
        get
        {
            if (!m_sections.TryGetValue(sectionName, out SettingsSection? section))
                m_sections[sectionName] = section = new SettingsSection(sectionName);

            return section;
        }
    }

    // Reads each defined setting from the built configuration
    public void Bind(IConfigurationBuilder builder)
    {
        IConfiguration configuration = builder.Build();

        foreach (SettingsSection section in m_sections.Values)
            section.Load(configuration.GetSection(section.Name));
    }

    /// <summary>
    /// Writes defaults.ini and, as <see cref="INIGenerationOption"/> allows, settings.ini; a save that is not
    /// forced happens only when a value changed since it was bound. Saving is synchronous, so it is always
    /// complete when this returns.
    /// </summary>
    public void Save(bool forceSave = false, bool waitForSave = true)
    {
        if (INIFile != ConfigurationOperation.ReadWrite || !forceSave && !m_sections.Values.Any(section => section.Changed))
            return;

        Directory.CreateDirectory(ConfiguredINIPath);
        string settingsPath = Path.Combine(ConfiguredINIPath, SettingsFileName);

        File.WriteAllText(Path.Combine(ConfiguredINIPath, DefaultsFileName), BuildINI(useDefaults: true).GenerateINIFileContents(INIGenerationOption | INIGenerationOption.Full));

        if (!File.Exists(settingsPath) || (INIGenerationOption & (INIGenerationOption.TryOverwrite | INIGenerationOption.Full)) != 0)
            File.WriteAllText(settingsPath, BuildINI(useDefaults: false).GenerateINIFileContents(INIGenerationOption));
    }

    // Flattens the settings into the "Section:Key" shape GenerateINIFileContents reads
    private IConfiguration BuildINI(bool useDefaults)
    {
        Dictionary<string, string?> tokens = new(StringComparer.OrdinalIgnoreCase);

        foreach (SettingsSection section in m_sections.Values)
        {
            foreach ((string key, object? defaultValue, string description, object? value) in section.Entries)
            {
                string name = $"{section.Name}:{key}";
                tokens[name] = SettingsSection.GenerateTypedPrefixedValue(useDefaults ? defaultValue : value);
                tokens[$"{name}:__AppSettings:InitialValue"] = SettingsSection.GenerateTypedPrefixedValue(defaultValue);
                tokens[$"{name}:__AppSettings:Description"] = description;
            }
        }

        return new ConfigurationBuilder().AddInMemoryCollection(tokens).Build();
    }
}

public static class ConfigurationBuilderExtensions
{
    /// <summary>
    /// Adds the defined defaults, then the settings.ini file when INI files are enabled.
    /// </summary>
    public static IConfigurationBuilder ConfigureGemstoneDefaults(this IConfigurationBuilder builder, Settings settings)
    {
        builder.AddInMemoryCollection(settings.Sections.SelectMany(section => section.Entries.Select(entry =>
            new KeyValuePair<string, string?>($"{section.Name}:{entry.Key}", SettingsSection.GenerateTypedPrefixedValue(entry.DefaultValue)))));

        if (settings.INIFile != ConfigurationOperation.Disabled)
            builder.AddIniFile(Path.Combine(settings.ConfiguredINIPath, Settings.SettingsFileName), optional: true, reloadOnChange: false);

        return builder;
    }
}
