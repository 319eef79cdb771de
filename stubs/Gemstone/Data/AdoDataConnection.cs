// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
using System.Data.Common;
using System.Reflection;
using Gemstone.StringExtensions;

namespace Gemstone.Data;

/// <summary>
/// Kinds of database this connection can talk to.
/// </summary>
public enum DatabaseType
{
    Access,
    SQLServer,
    MySQL,
    Oracle,
    SQLite,
    PostgreSQL,
    Other
}

/// <summary>
/// An open ADO.NET connection created from a connection string and a data provider string of the form
/// "AssemblyName=...; ConnectionType=...".
/// </summary>
public partial class AdoDataConnection : IDisposable
{
    public AdoDataConnection(string connectionString, string dataProviderString)
    {
        Dictionary<string, string> provider = dataProviderString.ParseKeyValuePairs();

        if (!provider.TryGetValue("AssemblyName", out string? assemblyName) || !provider.TryGetValue("ConnectionType", out string? connectionTypeName))
            throw new ArgumentException($"Data provider string \"{dataProviderString}\" must name an AssemblyName and a ConnectionType.", nameof(dataProviderString));

        Type connectionType = Assembly.Load(new AssemblyName(assemblyName)).GetType(connectionTypeName, true)!;
        Connection = (DbConnection)Activator.CreateInstance(connectionType)!;
        Connection.ConnectionString = connectionString;

        DatabaseType = connectionType.Name switch
        {
            "SqliteConnection" or "SQLiteConnection" => DatabaseType.SQLite,
            "SqlConnection" => DatabaseType.SQLServer,
            "NpgsqlConnection" => DatabaseType.PostgreSQL,
            "MySqlConnection" => DatabaseType.MySQL,
            "OracleConnection" => DatabaseType.Oracle,
            "OleDbConnection" => DatabaseType.Access,
            _ => DatabaseType.Other
        };

        Connection.Open();
    }

    public DbConnection Connection { get; }

    public DatabaseType DatabaseType { get; }

    public void Dispose() => Connection.Dispose();
}
