/*
 * Normalizes identifiers and escapes and splits CSV fields; GetCleanIdentifier uses the shared
 * compiled regex, while the two CSV helpers are standalone string routines.
 */
using System.Text.RegularExpressions;

namespace DNP3ConfigLoader;

/// <summary>
/// Common helper methods.
/// </summary>
public static partial class Common
{
    /// <summary>
    /// Matches runs of any characters other than uppercase A-Z, digits and - ! _ . @ # $, so
    /// lowercase letters are removed unless uppercased first.
    /// </summary>
    [GeneratedRegex("[^A-Z0-9\\-!_\\.@#\\$]+")]
    private static partial Regex GenCleanIdentifierRegex();
    public static readonly Regex CleanIdentifierRegex = GenCleanIdentifierRegex();
    
    /// <summary>
    /// Uppercases <paramref name="value"/>, replaces spaces with underscores and strips any characters outside the
    /// allowed identifier set.
    /// </summary>
    public static string GetCleanIdentifier(string value)
    {
        // Uppercasing before the regex replace keeps letters; for example "Sub 1-a" becomes
        // "SUB_1-A", while "a/b" becomes "AB".
        string cleanIdentifier = value.Replace(" ", "_").ToUpperInvariant();

        return CleanIdentifierRegex.Replace(cleanIdentifier, "");
    }
    
    /// <summary>
    /// Per RFC 4180: only wraps the field when needed, with internal quotes escaped by doubling.
    /// </summary>
    public static string EscapeCSVField(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\n') && !value.Contains('\r'))
            return value;

        // For example, a"b becomes "a""b" and a,b becomes "a,b".
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
    
    /// <summary>
    /// Parses a CSV line respecting quoted fields and escaped quotes ("").
    /// </summary>
    public static string[] ParseCSVLine(string line)
    {
        List<string> values = [];
        // wasQuoted keeps the whitespace of fields that had any quoted part; unquoted fields are
        // trimmed when added.
        bool inQuotes = false, wasQuoted = false;
        System.Text.StringBuilder currentValue = new();

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (inQuotes)
            {
                if (c == '"')
                {
                    // Inside quotes, a doubled quote appends one literal quote and skips its
                    // second character.
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        currentValue.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    currentValue.Append(c);
                }
            }
            else
            {
                if (c == '"')
                {
                    inQuotes = true;
                    wasQuoted = true;
                }
                else if (c == ',')
                {
                    // Commas inside quotes were appended above, so only unquoted commas end a
                    // field.
                    values.Add(wasQuoted ? currentValue.ToString() : currentValue.ToString().Trim());
                    currentValue.Clear();
                    wasQuoted = false;
                }
                else
                {
                    currentValue.Append(c);
                }
            }
        }

        // The final field is added after the loop, so an empty line yields one empty field and a
        // trailing comma yields a trailing empty value.
        values.Add(wasQuoted ? currentValue.ToString() : currentValue.ToString().Trim());

        return values.ToArray();
    }
}
