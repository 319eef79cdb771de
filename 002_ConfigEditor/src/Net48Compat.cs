// The net48 APIs the editor's files use that the polyfill packages do not cover: the TrimEntries split option, the
// regular expression source generator and the high DPI mode setting.
using System.Reflection;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    /// <summary>
    /// Names the pattern of the regular expression that a partial method returns.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options) : Attribute
    {
        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;
    }
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode
    {
        SystemAware
    }
}

namespace ConfigEditor
{
    internal static class Net48Compat
    {
        private const StringSplitOptions TrimEntriesOption = (StringSplitOptions)2;

        extension(StringSplitOptions)
        {
            /// <summary>Trims each entry; net48's own Split rejects it, the Split below handles it.</summary>
            public static StringSplitOptions TrimEntries => TrimEntriesOption;
        }

        extension(Application)
        {
            /// <summary>A net48 application takes its DPI awareness from its manifest, so no mode is set here.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        /// <summary>
        /// Splits on <paramref name="separator"/>, trimming the entries for TrimEntries before any empty ones are removed.
        /// </summary>
        public static string[] Split(this string text, char separator, StringSplitOptions options)
        {
            IEnumerable<string> entries = text.Split(separator);

            if ((options & TrimEntriesOption) != 0)
                entries = entries.Select(entry => entry.Trim());

            return (options & StringSplitOptions.RemoveEmptyEntries) != 0 ? entries.Where(entry => entry.Length > 0).ToArray() : entries.ToArray();
        }
    }

    public sealed partial class SettingsModel
    {
        // Without the source generator the expression is built from the pattern on the method
        private static partial Regex GenerateKeyValueLineRegex()
        {
            GeneratedRegexAttribute attribute = typeof(SettingsModel).GetMethod(nameof(GenerateKeyValueLineRegex), BindingFlags.NonPublic | BindingFlags.Static)!.GetCustomAttribute<GeneratedRegexAttribute>()!;
            return new Regex(attribute.Pattern, attribute.Options);
        }
    }
}
