using System.Diagnostics;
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

    // Rows of a query with its values as @p0, @p1, ..., each as its column values joined by '|'
    public static List<string> Query(string connectionString, string sql, params object?[] values)
    {
        using SqliteConnection connection = new(connectionString);
        connection.Open();
        using SqliteCommand command = new(sql, connection);

        for (int i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue($"@p{i}", values[i] ?? DBNull.Value);

        using SqliteDataReader reader = command.ExecuteReader();
        List<string> rows = [];

        while (reader.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));

        return rows;
    }

    /// <summary>
    /// Runs a loader program the way it is started, with its [System] settings written to the settings.ini of
    /// its per-user folder under <paramref name="dataHome"/>, and returns its exit code and output.
    /// </summary>
    public static (int ExitCode, string Output) RunLoader(string assemblyPath, string dataHome, IDictionary<string, string> settings)
    {
        string name = Path.GetFileNameWithoutExtension(assemblyPath);
        string iniFolder = Path.Combine(dataHome, "openPDC", name);
        Directory.CreateDirectory(iniFolder);
        File.WriteAllLines(Path.Combine(iniFolder, "settings.ini"), ["[System]", .. settings.Select(setting => $"{setting.Key} = {setting.Value}")]);

        ProcessStartInfo startInfo = new("dotnet", $"\"{assemblyPath}\"") { RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.Environment["XDG_DATA_HOME"] = dataHome;

        using Process process = Process.Start(startInfo)!;
        Task<string> errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        return (process.ExitCode, output + errors.Result);
    }

    public const string SQLiteProvider = "AssemblyName=Microsoft.Data.Sqlite; ConnectionType=Microsoft.Data.Sqlite.SqliteConnection";
}
