namespace ToolsCommon;

/// <summary>
/// Settings needed to connect to a host service configuration database.
/// </summary>
public interface IHostDatabaseSettings : IHostServiceSettings
{
    // Both strings may be supplied; when either is missing, the missing ones are loaded from the host service config file
    string ConnectionString { get; }
    /// <summary>
    /// Host-specific provider names are mapped to core providers when the connection opens.
    /// </summary>
    string DataProviderString { get; }
}
