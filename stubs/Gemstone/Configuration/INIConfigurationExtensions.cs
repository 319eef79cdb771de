// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
using System.Text;
using Microsoft.Extensions.Configuration;

namespace Gemstone.Configuration.INIConfigurationExtensions;

/// <summary>
/// How INI file contents are generated.
/// </summary>
[Flags]
public enum INIGenerationOption
{
    None = 0,
    /// <summary>Rewrite an existing settings file.</summary>
    TryOverwrite = 1,
    /// <summary>Write a settings file with every key, only when none exists yet.</summary>
    CreateFullTemplateIfMissing = 2,
    /// <summary>Write every key active, also those still at their initial value.</summary>
    Full = 4,
    /// <summary>Sections in name order.</summary>
    OrderSectionsByNameNGrouping = 8,
    /// <summary>Keys in name order.</summary>
    OrderKeysByName = 16
}

public static class INIExtensions
{
    private const int DescriptionLineLength = 100;

    /// <summary>
    /// Generates INI text from "Section:Key" values, each key's "__AppSettings:Description" written as ';' comment
    /// lines above it. A key still at its "__AppSettings:InitialValue" is written commented out unless
    /// <see cref="INIGenerationOption.Full"/> is given, so it keeps following its default.
    /// </summary>
    public static string GenerateINIFileContents(this IConfiguration configuration, INIGenerationOption option, bool splitDescriptionLines = false)
    {
        StringBuilder ini = new();

        // Configuration children already come in key name order
        foreach (IConfigurationSection section in configuration.GetChildren())
        {
            ini.AppendLine($"[{section.Key}]");

            foreach (IConfigurationSection setting in section.GetChildren().Where(setting => setting.Value is not null))
            {
                string description = setting["__AppSettings:Description"] ?? "";
                string? initialValue = setting["__AppSettings:InitialValue"];

                foreach (string line in SplitDescription(description, splitDescriptionLines))
                    ini.AppendLine($"; {line}");

                bool commented = (option & INIGenerationOption.Full) == 0 && initialValue is not null && setting.Value == initialValue;
                ini.AppendLine($"{(commented ? "; " : "")}{setting.Key} = {setting.Value}");
                ini.AppendLine();
            }
        }

        return ini.ToString();
    }

    private static IEnumerable<string> SplitDescription(string description, bool splitLines)
    {
        foreach (string paragraph in description.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries))
        {
            if (!splitLines)
            {
                yield return paragraph.Trim();
                continue;
            }

            StringBuilder line = new();

            foreach (string word in paragraph.Split([' '], StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Length > 0 && line.Length + word.Length + 1 > DescriptionLineLength)
                {
                    yield return line.ToString();
                    line.Clear();
                }

                line.Append(line.Length > 0 ? " " : "").Append(word);
            }

            if (line.Length > 0)
                yield return line.ToString();
        }
    }
}
