namespace ConfigEditor;

using System.Reflection;
using System.Text.Json;

/// <summary>
/// Program entry point for ConfigEditor - launches a settings editor
/// configured from ConfigEditor.json.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread, and the self-test path
    /// runs on that same thread.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Self-test mode: parse the configured settings UI-free, generate the
        // model type, and exercise the save path against throwaway copies,
        // writing a report.
        if (args.Length != 0 && string.Equals(args[0], "--selftest", StringComparison.OrdinalIgnoreCase))
        {
            // The self-test runs before any visual style or DPI setup and shows no window, so it
            // can run unattended and leave only its report file.
            SelfTest.Run(args);
            return;
        }

        // Visual styles and text rendering must be set before the first window is created; Windows
        // Forms throws if these run after any control exists.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        try
        {
            // The DPI mode has to be chosen before the first window too; a failure here is
            // harmless because only scaling depends on it.
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
        }
        catch
        {
            // ignored - only affects high-DPI rendering, not function
        }

        try
        {
            // Any unhandled startup error ends in a message box rather than a silent exit, since
            // this is a windowed application with no console.
            Run(args);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "ConfigEditor - Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static void Run(string[] args)
    {
        EditorConfig? config = LoadConfig(GetConfigPath(args));

        if (config is null)
            return; // configuration problem - already reported to the operator

        // The mutex name below and the seed step both depend on this resolved path, so it is
        // computed once and shared.
        string iniPath = config.ResolveIniPath();

        // Seed a settings.ini from the configured seed file
        SettingsModel.Seed(iniPath, config.ResolveSeedIniPath());

        // Single-instance guard: two editors on the same settings.ini would
        // each hold their own memory image, so whichever saved last would
        // silently revert the other's work. The mutex is keyed on the INI path.
        string instanceKey = Path.Combine(iniPath, "settings.ini");

        using Mutex mutex = Gemstone.Threading.InterprocessLock.GetNamedMutex("ConfigEditor:" + instanceKey, true);

        // Only true once this process owns the mutex; ReleaseMutex below is called only on that
        // path.
        bool acquired;

        try
        {
            // A zero timeout makes this a non-blocking check: a second editor gives up at once
            // instead of waiting for the first to close.
            acquired = mutex.WaitOne(TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // The prior holder died without releasing; ownership passes to us
            acquired = true;
        }

        if (!acquired)
        {
            MessageBox.Show(
                "The settings editor for this tool is already open." + Environment.NewLine +
                Environment.NewLine +
                "Only one editor may run per set of settings.",
                "ConfigEditor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Returning here skips ReleaseMutex, which is correct because this process never owned
            // the mutex and releasing it would throw.
            return;
        }

        try
        {
            RunEditor(config, iniPath);
        }
        finally
        {
            // The mutex is released only after the message loop in RunEditor ends, so it stays
            // held for as long as the window is open.
            mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Reads the configuration, reporting the two operator-fixable startup
    /// problems (a JSON error, or a missing file that a sample is then written
    /// for) with a message box rather than a crash. Returns the configuration
    /// to edit with, or null when the run should stop - the problem is already
    /// reported, so the caller just returns.
    /// </summary>
    private static EditorConfig? LoadConfig(string configPath)
    {
        try
        {
            // A null result falls through to writing a sample, and is handled the same as a
            // missing file.
            EditorConfig? config = EditorConfig.Load(configPath);

            if (config is not null)
                return config;
        }
        catch (JsonException ex)
        {
            MessageBox.Show(
                $"There's a problem in the configuration file - please fix the JSON and restart.{Environment.NewLine}{Environment.NewLine}File: {configPath}{Environment.NewLine}{Environment.NewLine}{ex.Message}",
                "ConfigEditor - Configuration Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // Null tells Run to stop quietly because the operator has already been told what went
            // wrong.
            return null;
        }

        try
        {
            // Writing the sample happens only after a load that returned null, never after a JSON
            // error, so an existing broken file is not overwritten.
            EditorConfig.WriteSample(configPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(
                $"No configuration was found, and a sample could not be written to:{Environment.NewLine}{configPath}{Environment.NewLine}{Environment.NewLine}{ex.Message}",
                "ConfigEditor - Configuration Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // If even the sample cannot be written, there is nothing to edit, so the run stops.
            return null;
        }

        MessageBox.Show(
            "No configuration was found, so a sample was created at:\n" + configPath + "\n\nEdit it for your tool, then restart.",
            "ConfigEditor", MessageBoxButtons.OK, MessageBoxIcon.Information);

        // After the sample is written, the editor still opens, using the sample if it loads or
        // else a bare configuration rooted at the config file's folder.
        return EditorConfig.Load(configPath) ?? new EditorConfig { BaseDirectory = Path.GetDirectoryName(configPath) ?? AppContext.BaseDirectory };
    }

    private static void RunEditor(EditorConfig config, string iniPath)
    {
        string? appPath = config.ResolveConsoleApplication();

        // Resolve the target app's dependencies from its INI folder, the app's
        // own folder, then this tool's folder
        List<string> probeFolders = [];

        // The order here is the probing order: a dependency beside the INI file wins over one
        // beside the app, which wins over one in this tool's folder.
        AddFolder(probeFolders, iniPath);
        // A missing or unset application path adds nothing, and AddFolder ignores the null.
        AddFolder(probeFolders, appPath is null ? null : Path.GetDirectoryName(appPath));
        AddFolder(probeFolders, config.BaseDirectory);

        // The handler is attached before the app assembly loads, so that the load itself and later
        // type lookups can find its dependencies.
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) => ResolveAssembly(e, probeFolders);

        List<Assembly> assemblies = [];

        // Load the target app's assembly so its setting types can be used.
        // Best-effort: a failed load simply leaves the assembly absent.
        if (appPath is not null && File.Exists(appPath))
        {
            try
            {
                assemblies.Add(Assembly.LoadFrom(appPath));
            }
            catch
            {
                // ignored - best-effort
            }
        }

        // The assembly list may be empty; MainForm then works without the app's own setting types.
        Application.Run(new MainForm(config, assemblies));
    }

    private static string GetConfigPath(string[] args)
    {
        // The loop stops one short of the end so that args[i + 1] always exists; a trailing
        // --config with no value is ignored.
        for (int i = 0; i < args.Length - 1; i++)
        {
            string arg = args[i];

            if (arg is "--config" or "-c")
                return Path.GetFullPath(args[i + 1]);
        }

        // With no --config argument, the configuration is looked up beside the executable.
        return Path.Combine(AppContext.BaseDirectory, "ConfigEditor.json");
    }

    private static void AddFolder(List<string> folders, string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return;

        string full = Path.GetFullPath(folder);

        // Paths are compared case-insensitively, as on Windows, so the same folder is not probed
        // twice.
        if (Directory.Exists(full) && !folders.Contains(full, StringComparer.OrdinalIgnoreCase))
            folders.Add(full);
    }

    private static Assembly? ResolveAssembly(ResolveEventArgs e, List<string> probeFolders)
    {
        // Only the simple name is matched, so any version or public key in the request is ignored
        // when looking for a candidate.
        string name = (new AssemblyName(e.Name)).Name ?? e.Name;

        // Already loaded?
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // This reuses an assembly already loaded under another context so it is not loaded a
            // second time; dynamic assemblies are skipped because they have no file to compare.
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
                        // ignored - keep probing
                    }
                }
            }
        }

        // Null lets the runtime report its normal load failure.
        return null;
    }
}
