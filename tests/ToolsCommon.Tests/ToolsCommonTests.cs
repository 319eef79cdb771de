/*
 * Tests for the shared tool helpers: resolving the host's install, console and config paths from
 * settings, reading system settings from a host config XML, opening a host database connection
 * from settings or from the config file, and sending init commands to the host console. Each test
 * works inside its own temporary folder, which acts as the install folder and is deleted with its
 * contents on disposal.
 */
using System.Xml.Linq;
using Gemstone.Data;
using Tests.Shared;
using ToolsCommon;

namespace ToolsCommon.Tests;

public class ToolsCommonTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh, empty folder.
    /// </summary>
    private readonly string m_folder = Directory.CreateTempSubdirectory("toolscommon").FullName;

    /// <summary>
    /// The default install path points nowhere, so the tests control the install folder through
    /// InstallPathOverride.
    /// </summary>
    private sealed class HostSettings : IHostConsoleSettings, IHostDatabaseSettings
    {
        public string HostService { get; init; } = "openPDC";
        public string DefaultInstallPath { get; init; } = "/nonexistent/default";
        public string? InstallPathOverride { get; init; }
        public string ConsolePath { get; init; } = "";
        public string ConnectionString { get; init; } = "";
        public string DataProviderString { get; init; } = "";
    }

    [Fact]
    public void HostServiceResolvesInstallConsoleAndConfigPaths()
    {
        // An empty file is enough here, as only its existence in the install folder is checked.
        File.WriteAllText(Path.Combine(m_folder, "openPDCConsole.exe"), "");
        HostSettings settings = new() { InstallPathOverride = m_folder, ConsolePath = "/missing/console.exe" };

        Assert.Equal(m_folder, settings.GetInstallPath());
        // A configured console that does not exist gives way to the one discovered in the install folder
        Assert.Equal(Path.Combine(m_folder, "openPDCConsole.exe"), settings.GetConsolePath());
        Assert.Equal(Path.Combine(m_folder, "openPDC.exe.config"), settings.GetConfigFilePath());

        XDocument config = XDocument.Parse("<configuration><categorizedSettings><systemSettings>" +
            "<add name=\"ConnectionString\" value=\"Data Source=x.db\" /><add name=\"Blank\" value=\" \" />" +
            "</systemSettings></categorizedSettings></configuration>");

        // The lookup name differs in case from the stored "ConnectionString" and still matches,
        // while a whitespace-only value reads as null.
        Assert.Equal("Data Source=x.db", HostService.ReadSystemSetting(config, "connectionstring"));
        Assert.Null(HostService.ReadSystemSetting(config, "Blank"));
    }

    [Fact]
    public void HostServiceConnectionOpensOverridesAndRequiresConfigFile()
    {
        HostSettings settings = new()
        {
            InstallPathOverride = m_folder,
            ConnectionString = Stands.CreateHostDatabase(Path.Combine(m_folder, "host.db")),
            DataProviderString = "AssemblyName=System.Data.SQLite; ConnectionType=System.Data.SQLite.SQLiteConnection"
        };

        using (AdoDataConnection connection = HostServiceConnection.Open(settings))
            Assert.Equal(DatabaseType.SQLite, connection.DatabaseType);

        // This must run before the config file is written below: with no connection string in the
        // settings and no config file, opening throws.
        Assert.Throws<InvalidOperationException>(() => HostServiceConnection.Open(new HostSettings { InstallPathOverride = m_folder }));

        // The host configuration's SQLite connection string is taken as it is
        File.WriteAllText(Path.Combine(m_folder, "openPDC.exe.config"), "<configuration><categorizedSettings><systemSettings>" +
            $"<add name=\"ConnectionString\" value=\"{settings.ConnectionString}\" /><add name=\"DataProviderString\" value=\"{settings.DataProviderString}\" />" +
            "</systemSettings></categorizedSettings></configuration>");

        // Only the install folder is given here, so the connection string comes from the
        // openPDC.exe.config just written.
        using (AdoDataConnection connection = HostServiceConnection.Open(new HostSettings { InstallPathOverride = m_folder }))
            Assert.Equal(settings.ConnectionString, connection.Connection.ConnectionString);
    }

    [Fact]
    public void AdapterInitializerSendsInitCommandsToHostConsole()
    {
        string log = Path.Combine(m_folder, "console.log");
        // The variable is process-wide and names the file that the host console appends its
        // received commands to.
        Environment.SetEnvironmentVariable("HOST_CONSOLE_LOG", log);
        string[] adapters = [.. Enumerable.Range(1, 25).Select(index => $"CALC!A{index}")];

        Assert.True(AdapterInitializer.InitializeAdapters(Stands.HostConsolePath, "openPDC", adapters, 10));
        // Expects one "init NAME" line per adapter, in the given order, across all 25 names.
        Assert.Equal(adapters.Select(name => $"init {name}"), File.ReadAllLines(log));

        // A console path that does not exist gives false, while an empty adapter list gives true.
        Assert.False(AdapterInitializer.InitializeAdapters(Path.Combine(m_folder, "missing.exe"), "openPDC", adapters, 10));
        Assert.True(AdapterInitializer.InitializeAdapters(Stands.HostConsolePath, "openPDC", [], 10));
    }

    public void Dispose() => Directory.Delete(m_folder, true);
}
