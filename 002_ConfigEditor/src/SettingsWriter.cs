using Gemstone.Configuration;
using Gemstone.Configuration.INIConfigurationExtensions;
using Microsoft.Extensions.Configuration;

namespace ConfigEditor;

/// <summary>
/// Saves edited values back to settings.ini in the instance directory, writing back the author's
/// default tokens (and descriptions) for anything left unchanged so their default values stay tracked.
/// </summary>
public static class SettingsWriter
{
    public static void Save(SettingsModel model, IReadOnlyList<SettingItem> items,
        INIGenerationOption option, bool splitDescriptionLines = false)
    {
        // Flatten items back into the "Section:Key" -> token shape accepted by Gemstone's
        // INI generator, alongside each setting's default token and description.
        Dictionary<string, string> tokens = new(StringComparer.OrdinalIgnoreCase);

        foreach (SettingItem item in items)
        {
            string key = item.Section + ":" + item.Key;
            // The current value is written together with the default token and description, so the
            // generator keeps tracking the default.
            tokens[key] = CurrentToken(item);
            tokens[key + ":__AppSettings:InitialValue"] = item.DefaultToken;
            tokens[key + ":__AppSettings:Description"] = item.Description ?? "";
        }

        IConfiguration configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(tokens)
            .Build();

        // The file is overwritten completely, so any setting left out of items is dropped from
        // settings.ini.
        string content = configuration.GenerateINIFileContents(option, splitDescriptionLines);
        File.WriteAllText(model.SettingsPath, content);
    }

    private static string CurrentToken(SettingItem item)
    {
        // Settings still at their default value are written back with their default token as-is.
        if (ValuesEqual(item.CurrentValue, item.DefaultValue))
            return item.DefaultToken;

        if (item.Resolved)
            return SettingsSection.GenerateTypedPrefixedValue(item.CurrentValue);

        // Custom or untyped types just persist their raw string value under their original prefix.
        return item.TypePrefix + item.CurrentValue;
    }

    private static bool ValuesEqual(object? left, object? right)
    {
        if (left is null && right is null)
            return true;

        // Equals is type-sensitive, so a boxed int 5 and a long 5 count as different and the value
        // is written as changed.
        return left is not null && right is not null && left.Equals(right);
    }
}
