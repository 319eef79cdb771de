using Microsoft.Win32;
using System.Xml.Linq;

namespace ToolsCommon;

/// <summary>
/// Location logic for a co-located IxriLio host service.
/// </summary>
public static class HostService
{
    public const string ConfigFileNameTemplate = "{0}.exe.config";
    public const string InstallPathKeyTemplate = @"SOFTWARE\IxriLio\{0}";
    public const string InstallPathValueName = "InstallPath";

    // Resolves the host service install path: explicit override, then the installer registry value, then the default
    public static string GetInstallPath(this IHostServiceSettings settings)
    {
        // A non-blank override wins even when that folder does not exist.
        if (!string.IsNullOrWhiteSpace(settings.InstallPathOverride))
            return settings.InstallPathOverride;

        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(string.Format(InstallPathKeyTemplate, settings.HostService));
        // Reads the 64-bit or 32-bit registry view matching this process; a missing key or a
        // non-string value falls back to the default path.
        return key?.GetValue(InstallPathValueName) as string ?? settings.DefaultInstallPath;
    }

    // Resolves the console application configured in settings, falling back to "{HostService}Console.exe" in the install folder
    public static string GetConsolePath(this IHostConsoleSettings settings)
    {
        // Discovery always runs because it is also the fallback when the configured path is
        // missing.
        string discoveredConsolePath = Path.Combine(settings.GetInstallPath(), $"{settings.HostService}Console.exe");

        if (string.IsNullOrWhiteSpace(settings.ConsolePath))
            return discoveredConsolePath;

        // Prefer the configured path when it exists; otherwise fall back to discovery if that found a file,
        // otherwise keep the configured (missing) path so the caller reports a meaningful not-found error
        return !File.Exists(settings.ConsolePath) && File.Exists(discoveredConsolePath) ? discoveredConsolePath : settings.ConsolePath;
    }

    // Resolves the host service configuration file ("{HostService}.exe.config" by default) in the install folder
    public static string GetConfigFilePath(this IHostServiceSettings settings, string? appName = null) =>
        Path.Combine(settings.GetInstallPath(), string.Format(ConfigFileNameTemplate, appName ?? settings.HostService));

    // Reads a named system setting from a host service configuration document
    public static string? ReadSystemSetting(XDocument serviceConfig, string settingName) =>
        serviceConfig.Element("configuration")?
            .Element("categorizedSettings")?
            .Element("systemSettings")?
            .Elements("add")
            .FirstOrDefault(element => settingName.Equals((string?)element.Attribute("name"), StringComparison.OrdinalIgnoreCase))?
            .Attribute("value")?.Value is { } value && !string.IsNullOrWhiteSpace(value)
                ? value
                : null;
}
