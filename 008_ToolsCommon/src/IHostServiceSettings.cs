namespace ToolsCommon;

/// <summary>
/// Settings needed to locate a co-located IxriLio host service install.
/// </summary>
public interface IHostServiceSettings
{
    // Host service name, e.g. "openPDC" or "OBVOBEX"
    string HostService { get; }

    // Fallback install location when registry lookup and InstallPathOverride both fail
    string DefaultInstallPath { get; }

    // Optional explicit install location that takes precedence over registry lookup
    string? InstallPathOverride { get; }
}
