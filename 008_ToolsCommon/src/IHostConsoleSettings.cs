namespace ToolsCommon;

/// <summary>
/// Settings needed to initialize adapters through a host service console application.
/// </summary>
public interface IHostConsoleSettings : IHostServiceSettings
{
    /// <summary>
    /// May be blank, in which case the console is found in the install folder.
    /// </summary>
    string ConsolePath { get; }
}
