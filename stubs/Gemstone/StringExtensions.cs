// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
using System.Text;

namespace Gemstone.StringExtensions;

/// <summary>
/// Key/value pair string helpers, for strings like "Key1=Value1; Key2={Nested=1; Other=2}".
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Parses "key=value" pairs delimited by ';' into a case-insensitive dictionary; a value wrapped in
    /// braces may itself hold ';' and '=' and is returned without its outer braces. A later duplicate key wins.
    /// </summary>
    public static Dictionary<string, string> ParseKeyValuePairs(this string value, char parameterDelimiter = ';', char keyValueDelimiter = '=')
    {
        Dictionary<string, string> pairs = new(StringComparer.OrdinalIgnoreCase);
        List<string> segments = [];
        StringBuilder segment = new();
        int depth = 0;

        foreach (char c in value ?? "")
        {
            if (c == '{')
                depth++;
            else if (c == '}' && depth > 0)
                depth--;

            if (c == parameterDelimiter && depth == 0)
            {
                segments.Add(segment.ToString());
                segment.Clear();
            }
            else
            {
                segment.Append(c);
            }
        }

        segments.Add(segment.ToString());

        foreach (string item in segments)
        {
            int separator = item.IndexOf(keyValueDelimiter);

            if (separator < 0)
                continue;

            string key = item.Substring(0, separator).Trim();
            string entry = item.Substring(separator + 1).Trim();

            if (key.Length == 0)
                continue;

            if (entry.Length > 1 && entry[0] == '{' && entry[entry.Length - 1] == '}')
                entry = entry.Substring(1, entry.Length - 2).Trim();

            pairs[key] = entry;
        }

        return pairs;
    }

    /// <summary>
    /// Joins pairs back into "key=value; key=value" form, wrapping values that hold delimiters in braces.
    /// </summary>
    public static string JoinKeyValuePairs(this IDictionary<string, string> pairs, char parameterDelimiter = ';', char keyValueDelimiter = '=') =>
        string.Join($"{parameterDelimiter} ", pairs.Select(pair =>
        {
            string entry = pair.Value ?? "";

            if (entry.IndexOf(parameterDelimiter) >= 0 || entry.IndexOf(keyValueDelimiter) >= 0)
                entry = $"{{{entry}}}";

            return $"{pair.Key}{keyValueDelimiter}{entry}";
        }));
}
