using System.Xml.Linq;
using Gemstone.Data;
using Gemstone.StringExtensions;

namespace ToolsCommon;

/// <summary>
/// Machinery for connecting to a host service configuration database.
/// </summary>
public static class HostServiceConnection
{
    // Opens the host service configuration database using the connection and data provider strings from settings,
    // or from the host service config file when either value is missing
    public static AdoDataConnection Open(IHostDatabaseSettings settings)
    {
        string connectionString;
        string dataProviderString;

        // Read the settings from the specified settings, if available
        if (!string.IsNullOrWhiteSpace(settings.ConnectionString) && !string.IsNullOrWhiteSpace(settings.DataProviderString))
        {
            connectionString = settings.ConnectionString;
            dataProviderString = settings.DataProviderString;
        }
        else
        {
            // Acquire the host service configuration file
            string configPath = HostService.GetConfigFilePath(settings);

            // The config file is read only when at least one string is missing from settings.
            if (!File.Exists(configPath))
                throw new InvalidOperationException($"{settings.HostService} configuration database cannot be opened, config file \"{configPath}\" cannot be found.");

            XDocument serviceConfig = XDocument.Load(configPath);

            // Load connection string
            string? hostServiceConnectionString = string.IsNullOrWhiteSpace(settings.ConnectionString)
                ? ReadSystemSetting(serviceConfig, "ConnectionString")
                : settings.ConnectionString;

            // The message names connectionString, the local that receives this value.
            if (hostServiceConnectionString is null)
                throw new ArgumentNullException(nameof(connectionString), "Failed to load connection string from host service configuration.");

            connectionString = hostServiceConnectionString;

            // Load data provider string
            string? hostDataProviderString = string.IsNullOrWhiteSpace(settings.DataProviderString)
                ? ReadSystemSetting(serviceConfig, "DataProviderString")
                : settings.DataProviderString;

            if (hostDataProviderString is null)
                throw new ArgumentNullException(nameof(dataProviderString), "Failed to load data provider string from host service configuration.");

            dataProviderString = hostDataProviderString;

            // Embedded SQL Server databases usually do not have password, so a connection without a login of its own gets
            // a trusted connection, and one that does not say otherwise a server certificate allowance; other providers
            // reject these keywords and take the connection string as it is
            if (GetCoreDataProviderString(dataProviderString).Contains("SqlClient"))
            {
                Dictionary<string, string> connectionStringParameters = connectionString.ParseKeyValuePairs();

                if (!connectionStringParameters.ContainsKey("User ID") && !connectionStringParameters.ContainsKey("UID"))
                    connectionStringParameters.TryAdd("Trusted_Connection", "true");

                connectionStringParameters.TryAdd("TrustServerCertificate", "true");
                connectionString = connectionStringParameters.JoinKeyValuePairs();
            }
        }

        // Normalize known host-specific data providers to their core equivalents
        // (e.g., System.Data.SQLite -> Microsoft.Data.Sqlite)
        return new AdoDataConnection(connectionString, GetCoreDataProviderString(dataProviderString));
    }

    // Maps known host-specific provider strings to their core equivalents
    public static string GetCoreDataProviderString(string dataProviderString)
    {
        // Matching is a case-sensitive substring test, so any string mentioning the provider is
        // replaced entirely.
        if (dataProviderString.Contains("System.Data.SQLite"))
            return "AssemblyName=Microsoft.Data.Sqlite; ConnectionType=Microsoft.Data.Sqlite.SqliteConnection";

        if (dataProviderString.Contains("System.Data.SqlClient"))
            return "AssemblyName=Microsoft.Data.SqlClient; ConnectionType=Microsoft.Data.SqlClient.SqlConnection";

        return dataProviderString;
    }

    /// <summary>
    /// Unlike HostService.ReadSystemSetting this searches systemSettings at any depth and can
    /// return a blank value, which then passes the null checks.
    /// </summary>
    private static string? ReadSystemSetting(XDocument serviceConfig, string settingName) => serviceConfig.Descendants("systemSettings")
        .SelectMany(systemSettings => systemSettings.Elements("add"))
        .Where(element => settingName.Equals((string?)element.Attribute("name"), StringComparison.OrdinalIgnoreCase))
        .Select(element => (string?)element.Attribute("value"))
        .FirstOrDefault();
}
