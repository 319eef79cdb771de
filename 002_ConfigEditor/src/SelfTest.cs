/*
 * Runs a UI-free check of the editor's pipeline and writes a text report. Run reads positional
 * arguments and hands them to RunCore. RunCore loads the target app's assembly and parses the INI
 * folder into a SettingsModel. It builds the generated settings type from an EditorConfig set up
 * in code, and lists the type's properties. It then edits one enum and one string setting in a
 * copy of the INI files under the temp folder, saves through SettingsWriter and checks that
 * defaults.ini is byte-for-byte unchanged.
 */
namespace ConfigEditor;

using Gemstone.Configuration;

using System.ComponentModel;
using System.Reflection;
using System.Text;

/// <summary>
/// UI-free self-test. Parses a .ini, generates the model type, then edits and
/// saves a temporary copy of the settings - useful for verifying the build on
/// another machine.
/// </summary>
/// <remarks>
/// Invoked as:
/// <code>ConfigEditor.exe --selftest &lt;iniDir&gt; &lt;appPath|none&gt; [reportPath] [criticalKeys] [pathKeys] [folderKeys]</code>
/// where the key lists are ';'-separated.
/// </remarks>
internal static class SelfTest
{
    /// <summary>Runs the self-test, writing its report to the requested path (or the temp folder).</summary>
    /// <param name="args">Command-line arguments, starting with <c>--selftest</c>.</param>
    public static void Run(string[] args)
    {
        // Arguments are positional after args[0], which is "--selftest"; an omitted INI folder
        // falls back to this tool's own folder.
        string iniDir = args.Length > 1 ? args[1] : AppContext.BaseDirectory;
        // "none" (any case) skips the app assembly while keeping the later positions usable, so a
        // report path can still be given without an app.
        string? appPath = args.Length > 2 && !string.Equals(args[2], "none", StringComparison.OrdinalIgnoreCase) ? args[2] : null;
        string reportPath = args.Length > 3 ? args[3] : Path.Combine(Path.GetTempPath(), "ConfigEditor.selftest.txt");

        // Each key list drops blanks and trims entries, so "a; ;b " becomes ["a", "b"]; an omitted
        // argument yields an empty list.
        string[] critical = args.Length > 4 ? args[4].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : [];
        string[] paths = args.Length > 5 ? args[5].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : [];
        string[] folders = args.Length > 6 ? args[6].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : [];

        StringBuilder report = new();

        try
        {
            // RunCore appends to this same builder, so when it throws, the lines already written
            // stay in the report and "FAILED:" plus the exception follow; "SELF-TEST OK" is then
            // never appended.
            RunCore(iniDir, appPath, critical, paths, folders, report);
        }
        catch (Exception ex)
        {
            report.AppendLine().AppendLine("FAILED:").AppendLine(ex.ToString());
        }

        // The report is written whether RunCore succeeded or failed.
        File.WriteAllText(reportPath, report.ToString());
    }

    /// <summary>
    /// Each numbered or commented stage appends its own block to the report, separated by 90-dash
    /// rules.
    /// </summary>
    private static void RunCore(string iniDir, string? appPath, string[] critical, string[] paths, string[] folders, StringBuilder report)
    {
        // Resolve the target app's dependencies from the INI folder, then the app's own folder (if any)
        List<string> probeFolders = [iniDir];

        // Probing order is the INI folder, then the app's folder; a path with no directory part
        // falls back to the INI folder again.
        if (appPath is not null)
            probeFolders.Add(Path.GetDirectoryName(Path.GetFullPath(appPath)) ?? iniDir);

        // The resolver first reuses any loaded, non-dynamic assembly with the same simple name,
        // ignoring version. Otherwise it tries name.dll then name.exe in each probe folder. A load
        // error moves on to the next candidate, and returning null leaves the failure to the
        // runtime.
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            string name = (new AssemblyName(e.Name)).Name ?? e.Name;

            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!assembly.IsDynamic && string.Equals(assembly.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                    return assembly;
            }

            foreach (string folder in probeFolders)
            {
                foreach (string ext in new[] { ".dll", ".exe" })
                {
                    string candidate = Path.Combine(folder, name + ext);

                    if (File.Exists(candidate))
                    {
                        try
                        {
                            return Assembly.LoadFrom(candidate);
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                }
            }

            return null;
        };

        List<Assembly> assemblies = [];

        // A load failure here is not caught, so it ends the run and shows up under "FAILED:" in
        // the report.
        if (appPath is not null && File.Exists(appPath))
            assemblies.Add(Assembly.LoadFrom(appPath));

        report.AppendLine("ConfigEditor self-test");
        report.AppendLine($"INI dir : {iniDir}");
        report.AppendLine($"App     : {appPath ?? "(none)"}");
        report.AppendLine($"Critical: {(critical.Length == 0 ? "(none)" : string.Join(", ", critical))}");
        report.AppendLine(new string('-', 90));

        // 1. Parse
        SettingsModel model = SettingsModel.Load(iniDir);

        report.AppendLine($"Parsed {model.Items.Count} setting(s):");
        report.AppendLine();
        // Columns are left-aligned to 40, 22 and 4 characters so each item row below lines up
        // under this header.
        report.AppendLine($"  {"Section:Key",-40} {"Type",-22} {"Res",-4} Default -> Current");

        foreach (SettingItem item in model.Items)
        {
            // Unresolved settings print "NO" in capitals so they stand out against "yes".
            report.AppendLine($"  {item.SectionKey,-40} {item.Type.Name,-22} {(item.Resolved ? "yes" : "NO"),-4} {Display(item.DefaultValue)} -> {Display(item.CurrentValue)}");
        }

        // 2. Generate the model type
        EditorConfig config = new()
        {
            CriticalSettings = critical,
            PathSettings = paths,
            FolderSettings = folders,
            CriticalCategoryName = "Critical Settings",
            DuplicateCriticalInSections = true,
            IniPath = Path.Combine(Path.GetTempPath(), "ConfigEditor.selftest"),
            BaseDirectory = iniDir
        };

        // The hand-built config turns on critical duplication, so critical keys passed on the
        // command line are included in the property list below.
        GeneratedSettings generated = SettingsTypeGenerator.Generate(model.Items, config, assemblies);

        report.AppendLine();
        report.AppendLine(new string('-', 90));
        report.AppendLine($"Generated model type: {generated.Type.FullName}");
        report.AppendLine("Properties (category | display | clr-type):");

        foreach (PropertyInfo property in generated.Type.GetProperties())
        {
            string category = property.GetCustomAttribute<CategoryAttribute>()?.Category ?? "";
            string display = property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? property.Name;
            EditorAttribute? editor = property.GetCustomAttribute<EditorAttribute>();
            // EditorTypeName is an assembly-qualified name; keeping the text before the first
            // comma shows just the type name.
            string suffix = editor is null ? "" : "  EDITOR=" + editor.EditorTypeName.Split(',')[0];

            report.AppendLine($"  [{category}] | {display} | {property.PropertyType.Name}{suffix}");
        }

        // Persistence: edit the model, save it to a *copy* of the test folder
        // (never touching the originals), then report the saved settings.ini
        // and whether defaults.ini stayed intact
        report.AppendLine();
        report.AppendLine(new string('-', 90));

        // A GUID in "N" format (32 hex digits, no hyphens) gives each run its own folder, so
        // concurrent or repeated runs cannot collide.
        string tempFolder = Path.Combine(Path.GetTempPath(), $"ConfigEditor_selftest_{Guid.NewGuid():N}");

        Directory.CreateDirectory(tempFolder);
        // Missing source files are simply not copied, so the copy may hold only one of the two INI
        // files.
        CopyIfExists(Path.Combine(iniDir, "defaults.ini"), Path.Combine(tempFolder, "defaults.ini"));
        CopyIfExists(Path.Combine(iniDir, "settings.ini"), Path.Combine(tempFolder, "settings.ini"));

        // Snapshot taken before the save, to compare against the bytes afterwards.
        byte[]? defaultsBefore = ReadIfExists(Path.Combine(tempFolder, "defaults.ini"));

        SettingsModel edited = SettingsModel.Load(tempFolder);
        // Only the first resolved enum setting and the first resolved string setting with a
        // non-empty key are edited.
        SettingItem? enumItem = edited.Items.FirstOrDefault(i => i is { Resolved: true, Type.IsEnum: true });
        SettingItem? stringItem = edited.Items.FirstOrDefault(i => i.Resolved && i.Type == typeof(string) && !string.IsNullOrEmpty(i.Key));

        if (enumItem is not null)
        {
            // Pick a value different from the current one
            Array values = Enum.GetValues(enumItem.Type);
            // A null current value is treated as the enum's first value. The loop then takes the
            // first different value, so an enum with a single value is left as it was.
            object current = enumItem.CurrentValue ?? values.GetValue(0)!;

            foreach (object candidate in values)
            {
                if (!candidate.Equals(current))
                {
                    enumItem.CurrentValue = candidate;
                    break;
                }
            }

            report.AppendLine($"Edited enum  {enumItem.SectionKey} -> {enumItem.CurrentValue}");
        }

        if (stringItem is not null)
        {
            // A fixed, recognisable value makes the edit easy to find in the saved settings.ini
            // printed below.
            stringItem.CurrentValue = @"C:\selftest\edited-value.csv";
            report.AppendLine($"Edited string {stringItem.SectionKey} -> {stringItem.CurrentValue}");
        }

        // Save through the settings writer, each description kept on one line
        SettingsWriter.Save(edited, edited.Items,
            INIConfigurationExtensions.INIGenerationOption.OrderSectionsByNameNGrouping | INIConfigurationExtensions.INIGenerationOption.OrderKeysByName, false);

        byte[]? defaultsAfter = ReadIfExists(Path.Combine(tempFolder, "defaults.ini"));
        // Reports YES only when the file exists both before and after and its bytes match exactly;
        // a missing file counts as not untouched.
        bool defaultsUntouched = defaultsBefore is not null && defaultsAfter is not null && defaultsBefore.AsSpan().SequenceEqual(defaultsAfter);

        report.AppendLine($"defaults.ini untouched by save: {(defaultsUntouched ? "YES" : "NO / missing")}");
        report.AppendLine();
        report.AppendLine("---- generated settings.ini ----");
        // If no settings.ini exists in the copy at this point, this read throws and the report
        // ends with "FAILED:".
        report.AppendLine(File.ReadAllText(Path.Combine(tempFolder, "settings.ini")));
        report.AppendLine("---- end settings.ini ----");

        try
        {
            // Recursive delete of the copy; if it fails, the folder is left in the temp directory.
            Directory.Delete(tempFolder, true);
        }
        catch
        {
            // ignored - temp cleanup is best-effort
        }

        report.AppendLine();
        // Reached only when every earlier stage completed without an exception.
        report.AppendLine("SELF-TEST OK");
    }

    /// <summary>
    /// Separates null from an empty string in the item listing: null prints "(null)", "" prints
    /// "(empty)", and 5 prints "5".
    /// </summary>
    private static string Display(object? value) => value switch
    {
        null => "(null)",
        string text => text.Length == 0 ? "(empty)" : text,
        _ => value.ToString() ?? "(null)"
    };

    /// <summary>
    /// Overwrites an existing destination; a missing source is skipped without error.
    /// </summary>
    private static void CopyIfExists(string source, string destination)
    {
        if (File.Exists(source))
            File.Copy(source, destination, true);
    }

    /// <summary>
    /// Returns null for a missing file, which the defaults comparison treats as a failed check.
    /// </summary>
    private static byte[]? ReadIfExists(string path) => File.Exists(path) ? File.ReadAllBytes(path) : null;
}
