using System.Text.RegularExpressions;

namespace CalcLoader;

public static partial class Common
{
    public const string AccumulatorMarker = "Accumulator";

    /// <summary>
    /// When searched for with Contains, each token is padded with a space on both sides, so it only
    /// matches a word standing between spaces. A token at the very start or end of a text, with no
    /// space beside it, does not match.
    /// </summary>
    public const string ConstantToken = " constant ";
    public const string ManualEntryToken = " manual-entry ";
    public const string AccumulatorToken = " accumulator ";
    public const string CalcSharedToken = " calc-shared ";
    public const string CalcNewToken = " calc-new ";
    public const string AdditionalOutputToken = " additional-output ";

    // Explicit regex patterns.
    public static readonly Regex ASuffixRegex = GenASuffixRegex();
    public static readonly Regex CleanIdentifierRegex = GenCleanIdentifierRegex();

    [GeneratedRegex("A(\\d{3})$", RegexOptions.Compiled)]
    private static partial Regex GenASuffixRegex();

    /// <summary>
    /// This runs after upper-casing, so lowercase letters survive as capitals. Any other run of
    /// characters, including non-ASCII letters, is removed.
    /// </summary>
    [GeneratedRegex("[^A-Z0-9\\-!_\\.@#\\$]+")]
    private static partial Regex GenCleanIdentifierRegex();

    public static string GetCleanIdentifier(string value)
    {
        // Replace spaces with "_", convert to upper case, and remove forbidden characters, e.g.:
        // `!`, `_`, `-`, `.`, `@`, `#`, `$` are allowed characters
        string result = value.Replace(" ", "_").ToUpperInvariant();
        // Spaces become "_" before this runs, otherwise the regex would drop them. Example: "Bus 1
        // kv/a" becomes "BUS_1_KV/A", then "BUS_1_KVA".
        result = CleanIdentifierRegex.Replace(result, "");

        return result;
    }

    // Parses a single CSV line with detection for quoted values containing commas.
    // Quoted values can contain commas and escaped quotes (as ""). Leading and trailing
    // whitespace is trimmed only from unquoted fields; quoted fields preserve their exact
    // contents (so a quoted name with intentional padding spaces round-trips unchanged).
    public static string[] ParseCSVLine(string line)
    {
        List<string> result = [];
        bool inQuotes = false;
        bool fieldWasQuoted = false;
        System.Text.StringBuilder current = new();

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (inQuotes)
            {
                if (c == '"')
                {
                    // Check for escaped quote ("")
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
                    fieldWasQuoted = true;
                }
                else if (c == ',')
                {
                    result.Add(fieldWasQuoted ? current.ToString() : current.ToString().Trim());
                    current.Clear();
                    fieldWasQuoted = false;
                }
                else
                {
                    current.Append(c);
                }
            }
        }

        // Add the last field
        result.Add(fieldWasQuoted ? current.ToString() : current.ToString().Trim());

        // An empty line yields one empty field, and a trailing comma yields a trailing empty
        // field, so "a," gives ["a", ""]. An unclosed quote runs to the end of the line.
        return [.. result];
    }

    // Parses the trailing "A###" suffix of a CIM-style pathname (e.g. "... B2 A001") and returns
    // the 1-indexed slot number. A slot of zero is rejected.
    // Anchored on the end of the path so a stray "A###" earlier in the name cannot false-match.
    public static bool TryParseCIMSlot(string pathname, out int slot)
    {
        slot = 0;

        if (string.IsNullOrEmpty(pathname))
            return false;

        Match match = ASuffixRegex.Match(pathname);

        if (!match.Success)
            return false;

        // The suffix is exactly three digits, so the value is at most 999 and cannot overflow.
        // "A000" returns false with slot left at 0.
        slot = int.Parse(match.Groups[1].Value);

        return slot >= 1;
    }

    // Returns true if the pathname is a bare "Accumulator" marker or begins with "Accumulator | ".
    // Match is case-sensitive; whitespace flexibility around the pipe is handled by
    // TryStripAccumulatorPrefix.
    public static bool IsAccumulatorPathname(string pathname)
    {
        if (string.IsNullOrEmpty(pathname))
            return false;

        // A bare "Accumulator" with no "|" is still an unfilled marker slot.
        if (string.Equals(pathname, AccumulatorMarker, StringComparison.Ordinal))
            return true;

        return TryStripAccumulatorPrefix(pathname, out _);
    }

    // Returns the circuit/reserve portion of an accumulator pathname, with any whitespace
    // between the "|" and the circuit name removed. The circuit portion may itself contain
    // additional pipes — only the first one is treated as the separator.
    // Returns the unchanged pathname when the marker is not present (e.g. a bare "Accumulator"
    // slot the operator did not fill in).
    public static string StripAccumulatorPrefix(string pathname)
    {
        return TryStripAccumulatorPrefix(pathname, out string remainder) ? remainder : pathname;
    }

    public static bool TryStripAccumulatorPrefix(string pathname, out string remainder)
    {
        remainder = pathname;

        if (string.IsNullOrEmpty(pathname))
            return false;

        if (!pathname.StartsWith(AccumulatorMarker, StringComparison.Ordinal))
            return false;

        int i = AccumulatorMarker.Length;

        // Whitespace is allowed on both sides of the pipe, so "Accumulator  |  B2" gives "B2".
        // "Accumulator |" still succeeds, with an empty remainder.
        while (i < pathname.Length && char.IsWhiteSpace(pathname[i]))
            i++;

        if (i >= pathname.Length || pathname[i] != '|')
            return false;

        i++;

        while (i < pathname.Length && char.IsWhiteSpace(pathname[i]))
            i++;

        remainder = pathname[i..];

        return true;
    }

    // Removes the " Function:..." tail from a pathname, recovering the circuit path before it.
    public static string StripFunctionTail(string pathname)
    {
        // LastIndexOf cuts only at the final match, so "X Function:a Function:b" gives "X
        // Function:a". The leading space is part of the match.
        int index = pathname.LastIndexOf(" Function:", StringComparison.Ordinal);

        return index < 0 ? pathname : pathname[..index];
    }
}
