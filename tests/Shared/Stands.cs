using Microsoft.Data.Sqlite;

namespace Tests.Shared;

/// <summary>
/// Locates the stand-ins in stubs/ and makes temporary host configuration databases from stubs/host.
/// </summary>
public static class Stands
{
    public static string RepoRoot
    {
        get
        {
            DirectoryInfo? folder = new(AppContext.BaseDirectory);

            while (folder is not null && !Directory.Exists(Path.Combine(folder.FullName, "stubs", "host")))
                folder = folder.Parent;

            return folder!.FullName;
        }
    }

    public static string HostConsolePath => Path.Combine(RepoRoot, "stubs", "host", "openPDCConsole.exe");

    // Creates a SQLite database from the host schema and returns its connection string
    public static string CreateHostDatabase(string path)
    {
        string connectionString = $"Data Source={path}";

        using SqliteConnection connection = new(connectionString);
        connection.Open();

        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = File.ReadAllText(Path.Combine(RepoRoot, "stubs", "host", "ConfigurationDb.sql"));
        command.ExecuteNonQuery();

        return connectionString;
    }

    public const string SQLiteProvider = "AssemblyName=Microsoft.Data.Sqlite; ConnectionType=Microsoft.Data.Sqlite.SqliteConnection";
}
