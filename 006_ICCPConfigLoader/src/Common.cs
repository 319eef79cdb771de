using System.Text;
using System.Text.RegularExpressions;

namespace ICCPConfigLoader;

/// <summary>
/// Common functions.
/// </summary>
public static class Common
{
    /// <summary>
    /// Cleans an identifier by uppercasing it, replacing spaces with underscores, and removing unsupported chars.
    /// </summary>
    /// <param name="value">Input value to clean.</param>
    /// <returns>Cleaned identifier string.</returns>
    public static string GetCleanIdentifier(string value)
    {
        // Spaces become underscores first, so they survive the filter. Uppercasing runs before the
        // filter, so lowercase letters are kept. Anything outside A-Z, 0-9 and - ! _ . @ # $ is
        // removed. For example, "Sub 1/a" becomes "SUB_1A".
        return Regex.Replace(value.Replace(" ", "_").ToUpperInvariant(), @"[^A-Z0-9\-!_\.@#\$]+", "");
    }

    /// <summary>
    /// Parses a CSV line honoring double-quote escapes ("" inside quotes becomes a literal quote).
    /// </summary>
    /// <param name="line">Raw CSV line to parse.</param>
    /// <returns>Array of field values; unquoted fields have surrounding whitespace trimmed.</returns>
    public static string[] ParseCSVLine(string line)
    {
        // An empty line yields one empty field, and a trailing comma yields a trailing empty
        // field.
        List<string> fields = [];
        bool inQuotes = false;
        // Marks the field as quoted once any quote appears in it, so all of its whitespace is
        // kept. For example, `a , "b,c"` gives "a" and " b,c".
        bool fieldIsQuoted = false;
        StringBuilder current = new();

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (inQuotes)
            {
                // Inside quotes, a quote either starts a "" pair or closes the quotes. Text after
                // a closing quote is still appended to the same field.
                if (c == '"')
                {
                    // Check for escaped quote
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++; // Skip the next quote
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(c);
                }
            }
            else
            {
                if (c == '"')
                {
                    inQuotes = true;
                    fieldIsQuoted = true;
                }
                else if (c == ',')
                {
                    // Preserve intentional whitespace inside quoted fields per RFC 4180
                    fields.Add(fieldIsQuoted ? current.ToString() : current.ToString().Trim());
                    current.Clear();
                    fieldIsQuoted = false;
                }
                else
                {
                    current.Append(c);
                }
            }
        }

        // Add final field
        fields.Add(fieldIsQuoted ? current.ToString() : current.ToString().Trim());

        return fields.ToArray();
    }
}
