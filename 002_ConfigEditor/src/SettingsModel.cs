using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using static Gemstone.Configuration.SettingsSection;

namespace ConfigEditor;

/// <summary>
/// Loads setting values from the instance directory's settings/defaults INI files.
/// </summary>
public sealed partial class SettingsModel
{
    public const string DefaultsFileName = "defaults.ini";
    public const string SettingsFileName = "settings.ini";

    private SettingsModel(string iniDirectory) =>
        IniDirectory = iniDirectory;

    public string IniDirectory { get; }
    public string DefaultsPath => Path.Combine(IniDirectory, DefaultsFileName);
    public string SettingsPath => Path.Combine(IniDirectory, SettingsFileName);
    public List<SettingItem> Items { get; } = [];

    // Copies settings.ini and defaults.ini from the seed directory into the INI directory, each
    // only when the INI directory doesn't already have that file. Never overwrites.
    public static void Seed(string iniDirectory, string seedDirectory)
    {
        if (string.IsNullOrEmpty(seedDirectory) || !Directory.Exists(seedDirectory))
            return;

        CopyIfMissing(SettingsFileName);
        CopyIfMissing(DefaultsFileName);

        void CopyIfMissing(string fileName)
        {
            string instancePath = Path.Combine(iniDirectory, fileName);
            string seedPath = Path.Combine(seedDirectory, fileName);

            try
            {
                if (File.Exists(instancePath) || !File.Exists(seedPath))
                    return;

                Directory.CreateDirectory(iniDirectory);
                File.Copy(seedPath, instancePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Best-effort seed only
            }
        }
    }

    public static SettingsModel Load(string iniDirectory)
    {
        SettingsModel model = new(iniDirectory);
        model.Build();
        return model;
    }

    private void Build()
    {
        // Build can run on a fresh model only, but clearing keeps a repeated call from doubling
        // every entry.
        Items.Clear();

        // defaults.ini carries the default tokens and descriptions; settings.ini carries the
        // stored overrides.
        List<IniLine> defaultLines = ParseIniFile(DefaultsPath);
        Dictionary<string, string> overrides = ReadOverrides();
        HashSet<string> schemaKeys = new(StringComparer.OrdinalIgnoreCase);

        foreach ((string section, string key, string token, string description, bool commented) in defaultLines)
        {
            // A commented-out key in defaults.ini documents a setting without offering it in the
            // editor.
            if (commented)
                continue;

            string sectionkey = section + ":" + key;

            // The first occurrence of a Section:Key wins; later duplicates, compared
            // case-insensitively, are ignored so each setting appears once.
            if (!schemaKeys.Add(sectionkey))
                continue;

            SettingItem edit = new()
            {
                Section = section,
                Key = key,
                Description = description,
                DefaultToken = token
            };

            ApplyType(edit, token);

            // An override that no longer parses as the default's type falls back to the default
            // value inside ParseValue.
            edit.CurrentValue = overrides.TryGetValue(sectionkey, out string? overrideToken)
                ? ParseValue(edit, overrideToken)
                : edit.DefaultValue;

            Items.Add(edit);
        }

        // Any setting stored in settings.ini that's absent from defaults.ini is treated as
        // user-defined. Left out of Items, such settings would vanish from the editor's grid
        // and get dropped on the next save.
        foreach ((string overrideKey, string overrideToken) in overrides)
        {
            if (schemaKeys.Contains(overrideKey))
                continue;

            // A key without a section, such as ":Key", has its separator at index 0 and is skipped
            // because it can't be split into two parts.
            int separator = overrideKey.IndexOf(':');

            if (separator <= 0)
                continue;

            schemaKeys.Add(overrideKey);

            SettingItem edit = new()
            {
                Section = overrideKey[..separator],
                Key = overrideKey[(separator + 1)..],
                Description = UserSettingDescription,
                DefaultToken = ""
            };

            // The stored token acts as the default here so its type is inferred; the next two
            // lines then move it into CurrentValue and put a type default in its place.
            ApplyType(edit, overrideToken);
            edit.CurrentValue = edit.DefaultValue;
            // An unresolved user setting gets an empty default, so any stored text differs from it
            // and is written back on save.
            edit.DefaultValue = edit.Resolved ? GetDefaultFor(edit.Type) : "";

            Items.Add(edit);
        }
    }

    // Re-reads settings.ini so <see cref="SettingItem.CurrentValue"/>s reflect whatever's actually
    // on disk now.
    public void ReloadCurrentValues()
    {
        Dictionary<string, string> overrides = ReadOverrides();

        foreach (SettingItem item in Items)
            item.CurrentValue = overrides.TryGetValue(item.SectionKey, out string? token)
                ? ParseValue(item, token)
                : item.DefaultValue;
    }

    private Dictionary<string, string> ReadOverrides()
    {
        Dictionary<string, string> overrides = new(StringComparer.OrdinalIgnoreCase);

        foreach ((string section, string key, string token, _, bool commented) in ParseIniFile(SettingsPath))
        {
            if (commented)
                continue;

            // A later line for the same key overwrites an earlier one, so the last assignment in
            // the file wins.
            overrides[section + ":" + key] = token;
        }

        return overrides;
    }

    /// <summary>
    /// The optional leading ';' lets a commented-out "; key = value" line still parse as a key,
    /// with Commented set.
    /// </summary>
    [GeneratedRegex(@"^(?<comment>;?)\s*(?<key>\w+)\s*=(?<value>.*)$", RegexOptions.Compiled)]
    private static partial Regex GenerateKeyValueLineRegex();

    private static readonly Regex s_keyValueLine = GenerateKeyValueLineRegex();

    // Interprets a stored token via Gemstone's type prefix parsing, which both detects the type and
    // yields its value. Tokens that can't be parsed or whose type the grid can't edit are treated as strings.
    private static void ApplyType(SettingItem item, string token)
    {
        try
        {
            (Type type, object? parsedValue) = ParseTypedPrefixedValue(token);

            if (IsGridSupported(type))
            {
                item.Type = type;
                // A null parse result becomes the type's zero value, so a value-type property
                // never receives null.
                item.DefaultValue = parsedValue ?? GetDefaultFor(type);
                item.TypePrefix = "";
                item.Resolved = true;

                return;
            }
        }
        catch
        {
            // Fall through to string handling
        }

        // Unsupported type or an untyped legacy token - fall back to a plain string-backed setting
        // whose default is everything after an optional prefix, with the original prefix preserved as-is.
        (string typePrefix, string value) = SplitTypePrefix(token);

        item.Type = typeof(string);
        item.DefaultValue = value;
        item.TypePrefix = typePrefix;
        item.Resolved = false;
    }

    private static object? ParseValue(SettingItem item, string token)
    {
        // An unresolved setting keeps only the text after any prefix; the prefix is stored
        // separately and restored on save.
        if (!item.Resolved)
            return SplitTypePrefix(token).Value;

        try
        {
            // A token that fails to parse yields the default value rather than an exception, so
            // one bad override can't block loading; a plain token is read as the setting's type.
            object value = ParseTypedPrefixedValue(token).Value ?? GetDefaultFor(item.Type);
            return item.Type.IsInstanceOfType(value) ? value : TypeDescriptor.GetConverter(item.Type).ConvertFromInvariantString(Convert.ToString(value, CultureInfo.InvariantCulture));
        }
        catch
        {
            return item.DefaultValue;
        }
    }

    private static object? GetDefaultFor(Type type)
    {
        if (type == typeof(string))
            return "";

        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }

    private static (string TypePrefix, string Value) SplitTypePrefix(string token)
    {
        if (token.StartsWith('['))
        {
            int close = token.IndexOf("]:", StringComparison.Ordinal);

            // For "[Foo]:bar", close is 4, giving the prefix "[Foo]:" and the value "bar"; a '['
            // without "]:" is kept whole as the value.
            if (close > 0)
                return (token[..(close + 2)], token[(close + 2)..]);
        }

        return ("", token);
    }

    private static bool IsGridSupported(Type type) =>
        type.IsEnum || type == typeof(string) || type == typeof(bool) || type == typeof(char) ||
        type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort) ||
        type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong) ||
        type == typeof(float) || type == typeof(double) || type == typeof(decimal) ||
        type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid);

    // Parses an INI file into section/key/value/description records, collecting the ';' comment
    // lines that precede a key as its description.
    private static List<IniLine> ParseIniFile(string path)
    {
        List<IniLine> lines = [];

        if (!File.Exists(path))
            return lines;

        string section = "";
        StringBuilder description = new();

        foreach (string rawLine in File.ReadAllLines(path))
        {
            string line = rawLine.Trim();

            // Valid to skip empty lines
            if (line.Length == 0)
                continue;

            // Section headers reset the pending description so comments above a header don't
            // attach to the next key.
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                description.Clear();

                continue;
            }

            Match match = s_keyValueLine.Match(line);

            if (match.Success)
            {
                lines.Add(new IniLine(
                    section,
                    match.Groups["key"].Value,
                    match.Groups["value"].Value.Trim(),
                    description.ToString().Trim(),
                    match.Groups["comment"].Value.Length > 0));

                description.Clear();
            }
            else if (line.StartsWith(';'))
            {
                // Consecutive comment lines join with single spaces into one description.
                if (description.Length > 0)
                    description.Append(' ');

                description.Append(line[1..].Trim());
            }
        }

        return lines;
    }

    private const string UserSettingDescription = "(user-defined setting)";

    // <summary>Raw key/value/comment pairs as persisted in an INI file.</summary>
    private readonly record struct IniLine(
        string Section,
        string Key,
        string Value,
        string Description,
        bool Commented
    );
}
