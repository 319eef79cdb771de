/*
 * Runs a single console job that loads DNP3 device, measurement and adapter configuration into a
 * host service's database. Main allows only one run per installation folder through a named mutex.
 * Run then loads settings from an INI file and opens a connection, either from explicit settings
 * or from the host service's config file located through the registry. It looks up the node,
 * historian, protocol and signal-type IDs and builds the shared ProcessParameters. After that it
 * creates SQL Server indexes and bulk-loads existing records into the caches before any
 * processing, since the processors consult those caches. The remaining steps run in order: the
 * optional CIM export, the required device CSV, a flush of pending inserts, reconciliation, the
 * report, and an optional adapter initialization.
 */
using Gemstone;
using Gemstone.Configuration;
using Gemstone.Configuration.INIConfigurationExtensions;
using Gemstone.Data;
using Gemstone.Data.DataExtensions;
using Gemstone.Expressions.Model;
using Gemstone.StringExtensions;
using Gemstone.Threading;
using Gemstone.Units;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using System.Data.Common;
using System.Diagnostics;
using System.Xml.Linq;
using DNP3ConfigLoader.TableOperations;

namespace DNP3ConfigLoader;

internal class Program
{
    /// <summary>
    /// The placeholder takes the host service name; for example, "MyService" gives
    /// "MyService.exe.config".
    /// </summary>
    public const string ConfigFileNameTemplate = "{0}.exe.config";

    /// <summary>
    /// Reads the InstallPath value from the HKLM subkey named for the host service. If the key or
    /// the value is missing, or the value is not a string, DefaultInstallPath is used instead. The
    /// config file name is then appended to whichever folder was chosen.
    /// </summary>
    private static string GetConfigFilePath(Settings settings)
    {
        RegistryKey? gpaRegistryKey = null;

        try
        {
            gpaRegistryKey = Registry.LocalMachine.OpenSubKey($"SOFTWARE\\Grid Protection Alliance\\{settings.HostService}");
            string? installPath = gpaRegistryKey?.GetValue("InstallPath") as string ?? settings.DefaultInstallPath;

            return Path.Combine(installPath, string.Format(ConfigFileNameTemplate, settings.HostService));
        }
        finally
        {
            // Disposing in finally closes the registry handle even when Path.Combine or
            // string.Format throws.
            gpaRegistryKey?.Dispose();
        }
    }

    /// <summary>
    /// Maps the older provider strings to the Microsoft.Data.Sqlite or Microsoft.Data.SqlClient
    /// connection types that AdoDataConnection loads; any other string passes through unchanged.
    /// The match is an ordinal, case-sensitive Contains, so a string containing
    /// "System.Data.SqlClient" maps to the Microsoft.Data.SqlClient one.
    /// </summary>
    private static string GetCoreDataProviderString(string dataProviderString)
    {
        if (dataProviderString.Contains("System.Data.SQLite"))
            return "AssemblyName=Microsoft.Data.Sqlite; ConnectionType=Microsoft.Data.Sqlite.SqliteConnection";

        return dataProviderString.Contains("System.Data.SqlClient")
            ? "AssemblyName=Microsoft.Data.SqlClient; ConnectionType=Microsoft.Data.SqlClient.SqlConnection"
            : dataProviderString;
    }

    private static AdoDataConnection OpenConnection(Settings settings)
    {
        string connectionString, connectionProvider;

        // Only when both settings are non-blank is the config file skipped entirely. If just one
        // is set, that one is kept and only the other is read from the file.
        if (!string.IsNullOrWhiteSpace(settings.ConnectionString) && !string.IsNullOrWhiteSpace(settings.DataProviderString))
        {
            connectionString = settings.ConnectionString;
            connectionProvider = settings.DataProviderString;
        }
        else
        {
            string configFilePath = GetConfigFilePath(settings);

            if (!File.Exists(configFilePath))
                throw new InvalidOperationException($"{settings.HostService} configuration database cannot be opened, config file \"{configFilePath}\" cannot be found.");

            XDocument systemConfig = XDocument.Load(configFilePath);

            // Takes the value attribute of the first add element, under any systemSettings
            // element, whose name attribute equals "ConnectionString" ignoring case. If no such
            // element exists, FirstOrDefault yields null and the throw runs.
            connectionString =
                    (string.IsNullOrWhiteSpace(settings.ConnectionString)
                        ? systemConfig
                              .Descendants("systemSettings")
                              .SelectMany(systemSettings =>
                                  systemSettings.Elements("add"))
                              .Where(element =>
                                  "ConnectionString".Equals((string?)element.Attribute("name"), StringComparison.OrdinalIgnoreCase))
                              .Select(element =>
                                  (string?)element.Attribute("value"))
                              .FirstOrDefault()
                        : settings.ConnectionString) ??
                throw new ArgumentNullException("connectionString", "Failed to load connection string from host service configuration.");

            // Same lookup as above, but for the "DataProviderString" entry.
            connectionProvider =
                    (string.IsNullOrWhiteSpace(settings.DataProviderString)
                        ? systemConfig
                              .Descendants("systemSettings")
                              .SelectMany(systemSettings =>
                                  systemSettings.Elements("add"))
                              .Where(element =>
                                  "DataProviderString".Equals((string?)element.Attribute("name"), StringComparison.OrdinalIgnoreCase))
                              .Select(element =>
                                  (string?)element.Attribute("value"))
                              .FirstOrDefault()
                        : settings.DataProviderString) ??
                throw new ArgumentNullException("dataProviderString", "Failed to load data provider string from host service configuration.");

            // Make sure a SQL Server connection string includes "Trusted_Connection=true" when it holds no login of its
            // own, and "TrustServerCertificate=true" unless it says otherwise. This happens only on the config-file
            // path, not on the explicit path; other providers reject these keys.
            if (GetCoreDataProviderString(connectionProvider).Contains("SqlClient"))
            {
                Dictionary<string, string> keyValuePairs = connectionString.ParseKeyValuePairs();

                if (!keyValuePairs.ContainsKey("User ID") && !keyValuePairs.ContainsKey("UID"))
                    keyValuePairs.TryAdd("Trusted_Connection", "true");

                // TryAdd leaves any value the connection string already gives unchanged; for
                // example, an existing "TrustServerCertificate=false" stays false.
                keyValuePairs.TryAdd("TrustServerCertificate", "true");
                connectionString = keyValuePairs.JoinKeyValuePairs();
            }
        }

        // Both paths pass the provider through GetCoreDataProviderString, so explicitly configured
        // older provider strings are mapped too.
        return new AdoDataConnection(connectionString, GetCoreDataProviderString(connectionProvider));
    }

    /// <summary>
    /// The mutex name is the base directory plus the assembly name, so copies installed in
    /// different folders do not block each other.
    /// </summary>
    private static void Main()
    {
        // Protect against parallel execution per installation path
        using Mutex instanceLock = InterprocessLock.GetNamedMutex($"{AppContext.BaseDirectory}{typeof(Program).Assembly.GetName().Name}", true);
        // WaitOne with a zero timeout tests the mutex without blocking, so a second instance
        // reports the conflict and exits at once instead of queuing. An AbandonedMutexException
        // means the previous owner ended without releasing it, and this thread then owns the
        // mutex.
        bool lockAcquired;

        // Attempt to wait for named mutex, treat abandoned as success
        try { lockAcquired = instanceLock.WaitOne(TimeSpan.Zero); }
        catch (AbandonedMutexException) { lockAcquired = true; }

        if (!lockAcquired)
        {
            Console.WriteLine("ERROR: Another instance of the DNP3 Configuration Loader is already running for this installation; only one instance may run at a time.");
            return;
        }

        // The try starts only after the lock is owned, because the failed-acquire branch returns
        // earlier. ReleaseMutex therefore never runs on an unowned mutex, and the finally releases
        // it whether Run returns or throws.
        try
        {
            Run();
        }
        finally
        {
            // Make sure lock gets released, only on success
            instanceLock.ReleaseMutex();
        }
    }

    private static void Run()
    {
        Stopwatch totalTime = Stopwatch.StartNew();
        // Wall-clock start time, handed to RunReport.Write at the end; the Stopwatch separately
        // measures elapsed runtime.
        DateTime reportStart = DateTime.Now;

        Settings settings = LoadSettings();

        // Registers the loaded settings under the symbol "Settings" so that value expressions
        // parsed later can refer to it.
        ValueExpressionParser.DefaultTypeRegistry.RegisterSymbol("Settings", settings);

        Console.WriteLine("Starting DNP3 Configuration Loader...");
        Console.WriteLine("    Parameters:");
        Console.WriteLine($"        Host Service: {settings.HostService}");
        Console.WriteLine($"        Default Install Path: {settings.DefaultInstallPath}");
        Console.WriteLine($"        Host Console Path: {settings.ConsolePath}");
        Console.WriteLine($"        CIM Export File Path: {settings.CIMExportFilePath}");
        Console.WriteLine($"        Device CSV File Path: {settings.DeviceCSVFilePath}");
        Console.WriteLine($"        Default DNP3 Port: {settings.DefaultDNP3Port}");
        Console.WriteLine($"        Target Source: {settings.TargetSource}");
        Console.WriteLine($"        Company Acronym: {settings.CompanyAcronym}");
        Console.WriteLine($"        IEEE C37.118 Version: {settings.IEEEC37_118Version}");
        Console.WriteLine($"        Apply S-bit Inversion: {settings.ApplySBitInversion}");
        Console.WriteLine($"        Apply X-bit Inversion: {settings.ApplyXBitInversion}");
        Console.WriteLine($"        Orphan Handling: {settings.OrphanHandling}");
        // F1 shows one decimal; for example, 12.345 prints as "12.3".
        Console.WriteLine($"        Max Orphan Device Removal Percent: {settings.MaxOrphanDeviceRemovalPercent:F1}");
        Console.WriteLine($"        Report Directory: {settings.ReportDirectory}");
        Console.WriteLine($"        Cleanup Stale Files: {settings.CleanupStaleFiles}");
        Console.WriteLine($"        Map Quality to State Flags: {settings.MapQualityToStateFlags}");
        Console.WriteLine($"        Publish Flags as Separate Measurements: {settings.PublishFlagsAsSeparateMeasurements}");
        Console.WriteLine($"        Tag Match Pattern: {settings.TagMatchPattern}");
        Console.WriteLine($"        Quality Tag Suffix: {settings.QualityTagSuffix}");
        Console.WriteLine($"        Polling Intervals: {settings.PollingIntervals}");
        Console.WriteLine($"        Valid Time Range: {settings.ValidTimeRange:N2} seconds");
        Console.WriteLine($"        Output Directory: {settings.OutputDirectory}");
        Console.WriteLine($"        Template Directory: {settings.TemplateDirectory}");
        Console.WriteLine($"        Tag Map Directory: {settings.TagMapDirectory}");
        Console.WriteLine($"        Initialize Adapters: {settings.InitializeAdapters}");
        Console.WriteLine($"        Comment Char: {settings.CommentChar}");
        Console.WriteLine($"        Default Access ID: {settings.DefaultAccessID}");
        Console.WriteLine($"        Default Frames Per Second: {settings.DefaultFramesPerSecond}");
        Console.WriteLine($"        Default Measurement Reporting Interval: {settings.DefaultMeasurementReportingInterval}");
        Console.WriteLine($"        Default Enable Devices: {settings.DefaultEnableDevices}");
        Console.WriteLine($"        Command Delay Milliseconds: {settings.CommandDelayMilliseconds}");
        Console.WriteLine($"        Process Timeout Milliseconds: {settings.ProcessTimeoutMilliseconds}");

        Console.WriteLine();
        Console.WriteLine("Opening database connection...");
        using AdoDataConnection connection = OpenConnection(settings);
        // Parses the active connection string so that any Password or Pwd entry, matched ignoring
        // case, can be removed before it is printed.
        Dictionary<string, string> displayConnectionSettings = connection.Connection.ConnectionString.ParseKeyValuePairs();

        // ToList copies the matching keys first, because removing entries from a dictionary while
        // enumerating its Keys would throw.
        foreach (string key in displayConnectionSettings.Keys.Where(key => key.Equals("Password", StringComparison.OrdinalIgnoreCase) || key.Equals("Pwd", StringComparison.OrdinalIgnoreCase)).ToList())
            displayConnectionSettings.Remove(key);

        Console.WriteLine($"        Database Connection String: {displayConnectionSettings.JoinKeyValuePairs()}");

        // Prefers the node named 'Default', falls back to the first node row returned, and throws
        // only when the Node table yields no ID at all.
        Guid nodeID = connection.ExecuteScalar<Guid?>("SELECT ID FROM Node WHERE Name = 'Default'") ?? connection.ExecuteScalar<Guid?>("SELECT TOP 1 ID FROM Node") ?? throw new Exception("Failed to load default node ID");
        int historianID = connection.ExecuteScalar<int>("SELECT ID FROM Historian WHERE Acronym = {0}", settings.TargetSource);

        // A zero ID is treated as not found, since it means no historian has the configured
        // TargetSource acronym.
        if (historianID == 0)
            throw new Exception($"Failed to load historian record for target source: \"{settings.TargetSource}\"");

        int protocolID = connection.ExecuteScalar<int>("SELECT ID FROM Protocol WHERE Acronym = 'DNP3'");

        if (protocolID == 0)
            throw new Exception("Failed to load DNP3 protocol ID");

        // IDs for the three signal types, keyed by acronym for later processing stages to look up.
        Dictionary<string, int> signalTypeIDs = new()
        {
            ["ALOG"] = connection.ExecuteScalar<int>("SELECT ID FROM SignalType WHERE Acronym = 'ALOG'"),
            ["DIGI"] = connection.ExecuteScalar<int>("SELECT ID FROM SignalType WHERE Acronym = 'DIGI'"),
            ["CALC"] = connection.ExecuteScalar<int>("SELECT ID FROM SignalType WHERE Acronym = 'CALC'")
        };

        // The constructor creates directories and reads the XML templates here, so a missing
        // template ends the run before any index is created or any record is written.
        ProcessParameters processParameters = new(settings, connection, nodeID, historianID, protocolID, signalTypeIDs);

        // Runs before the bulk load and processing so that the large queries and inserts that
        // follow can use the indexes.
        CreateIndexes(connection);

        Console.WriteLine();
        Console.WriteLine("Bulk-loading existing DNP3 records into in-memory caches...");
        // The device loader is limited to the DNP3 protocol ID. The measurement loader fills all
        // five measurement lookups at once, and the adapter loaders fill the name caches. This
        // must finish before CIM or CSV processing, which depend on these caches.
        DeviceOperations.LoadAllForDNP3(processParameters.DeviceTable, processParameters.ProtocolID, processParameters.DeviceByAcronym, processParameters.Warnings);
        MeasurementOperations.LoadAllForDNP3(
            processParameters.MeasurementTable,
            processParameters.MeasurementBySignalReference,
            processParameters.MeasurementBySignalID,
            processParameters.MeasurementByDeviceAndPointTag,
            processParameters.MeasurementByDeviceID,
            processParameters.SignalReferenceIndexByDevice,
            processParameters.Warnings);
        CustomActionAdapterOperations.LoadAll(processParameters.CustomActionAdapterTable, processParameters.CustomActionAdapterByName);
        CustomFilterAdapterOperations.LoadAll(processParameters.CustomFilterAdapterTable, processParameters.CustomFilterAdapterByName);
        Console.WriteLine($"    Devices loaded: {processParameters.DeviceByAcronym.Count:N0}");
        // The count comes from the signal-ID map, which has one entry per unique measurement ID.
        Console.WriteLine($"    Measurements loaded: {processParameters.MeasurementBySignalID.Count:N0}");
        Console.WriteLine($"    Action adapters loaded: {processParameters.CustomActionAdapterByName.Count:N0}");
        Console.WriteLine($"    Filter adapters loaded: {processParameters.CustomFilterAdapterByName.Count:N0}");

        // Run CIM export processing (Points.xml + MapCache.dbf) if that file is specified and exists.
        if (!string.IsNullOrEmpty(settings.CIMExportFilePath))
        {
            if (File.Exists(settings.CIMExportFilePath))
            {
                Console.WriteLine("Processing CIM export file...");
                CIMExportProcessor.ProcessCIMExportFile(processParameters);
            }
            else
            {
                Console.WriteLine($"     CIM export file not found: {settings.CIMExportFilePath}");
                Console.WriteLine("     Skipping CIM export processing...");
            }
        }

        // Device CSV file is required; it is the authoritative source of truth for adapter configuration.
        if (!File.Exists(settings.DeviceCSVFilePath))
        {
            Console.WriteLine($"ERROR: Device CSV file not found: {settings.DeviceCSVFilePath}");
            Console.WriteLine("       Either provide a Devices.csv file or specify a valid CIM export file.");
            return;
        }

        Console.WriteLine("Processing device CSV file...");
        DeviceCSVProcessor.ProcessDeviceCSV(processParameters);

        Console.WriteLine();
        Console.WriteLine("Flushing any remaining pending device, action-adapter, and filter-adapter inserts...");
        // Writes whatever device and adapter rows are still queued after CSV processing; each
        // count is the number of rows written by that flush.
        int deviceFlushed = DeviceOperations.FlushPendingInserts(processParameters.Connection, processParameters.PendingDeviceInserts, processParameters.DeviceByAcronym);
        int actionAdapterFlushed = CustomActionAdapterOperations.FlushPendingInserts(processParameters.Connection, processParameters.PendingActionAdapterInserts);
        int filterAdapterFlushed = CustomFilterAdapterOperations.FlushPendingInserts(processParameters.Connection, processParameters.PendingFilterAdapterInserts);
        Console.WriteLine($"    Devices flushed: {deviceFlushed:N0}");
        Console.WriteLine($"    Action adapters flushed: {actionAdapterFlushed:N0}");
        Console.WriteLine($"    Filter adapters flushed: {filterAdapterFlushed:N0}");

        // Runs after the flush so that every queued device and adapter insert is written before
        // reconciliation begins.
        DeviceReconciliation.Reconcile(processParameters);

        RunReport.Write(processParameters, reportStart);

        Console.WriteLine();
        Console.WriteLine("Closing database connection...");

        // Optionally initialize/restart
        if (settings.InitializeAdapters)
            AdapterInitializer.InitializeAdapters(processParameters);

        // The adapter initialization step is inside the timed span, so the printed total runtime
        // includes it.
        totalTime.Stop();
        Console.WriteLine();
        Console.WriteLine("DNP3 Configuration Loader complete!");
        // Formats the elapsed seconds as a readable duration with two decimal places.
        Console.WriteLine($"    Total runtime: {Time.ToElapsedTimeString(totalTime.Elapsed.TotalSeconds, 2)}");
        Console.WriteLine();
    }

    /// <summary>
    /// Configures Gemstone settings to read and write the INI file at the user settings path with
    /// SQLite disabled. A full template is written if the file is missing, so a first run produces
    /// an INI listing all defaults. The program's settings are defined under the "System" section,
    /// bound through a configuration builder with Gemstone defaults, and saved. The project
    /// Settings instance is created only after those steps.
    /// </summary>
    private static Settings LoadSettings()
    {
        string iniPath = UserSettingsPath.GetINIPath();
        Console.WriteLine($"Loading settings from \"{iniPath}\"...");
        Console.WriteLine();

        Gemstone.Configuration.Settings settings = new()
        {
            SQLite = ConfigurationOperation.Disabled,
            INIFile = ConfigurationOperation.ReadWrite,
            ConfiguredINIPath = iniPath,
            INIGenerationOption = INIGenerationOption.CreateFullTemplateIfMissing
        };

        Settings.DefineSettings(settings, "System");

        ConfigurationBuilder configurationBuilder = new();
        settings.Bind(configurationBuilder.ConfigureGemstoneDefaults(settings));
        settings.Save(true, false);

        return new Settings();
    }

    /// <summary>
    /// Each block checks sys.indexes by name before creating, so repeated runs add nothing once the
    /// indexes exist. Other database types return at once without creating any index.
    /// </summary>
    private static void CreateIndexes(AdoDataConnection connection)
    {
        // Index creation is SQL Server-specific (INCLUDE columns, page compression). Fast creation of
        // large tables will require indexes to be in place.
        if (connection.DatabaseType != DatabaseType.SQLServer)
            return;

        // Index on Measurement.PointTag
        Console.WriteLine("Creating database index on Measurement.PointTag...");
        connection.ExecuteNonQuery(
            """
               IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_PointTag' AND object_id = OBJECT_ID('Measurement'))
               BEGIN
                   CREATE INDEX IX_Measurement_PointTag ON Measurement (PointTag)
               END
               """);

        // Index on Measurement.AlternateTag
        Console.WriteLine("Creating database index on Measurement.AlternateTag...");
        // SQL Server limits an index key to 900 bytes, so a persisted computed column holding the
        // first 900 characters of AlternateTag as varchar(900) is added and indexed in place of
        // the full column. The column is added in the same guarded block, only when the index is
        // missing.
        connection.ExecuteNonQuery(
            """
               IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_AlternateTag' AND object_id = OBJECT_ID('Measurement'))
               BEGIN
                   ALTER TABLE Measurement
                   ADD AlternateTagIndexed AS CAST(LEFT(AlternateTag, 900) AS varchar(900)) PERSISTED;
                   
                   CREATE INDEX IX_Measurement_AlternateTag ON Measurement (AlternateTagIndexed);
               END
               """);

        // Index on Measurement.SignalReference
        Console.WriteLine("Creating database index on Measurement.SignalReference...");
        connection.ExecuteNonQuery(
            """
               IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_SignalReference' AND object_id = OBJECT_ID('Measurement'))
               BEGIN
                   CREATE INDEX IX_Measurement_SignalReference ON Measurement (SignalReference)
               END
               """);

        // Index on Measurement.DeviceID, Measurement.SignalTypeID
        Console.WriteLine(
            "Creating database index on Measurement.DeviceID, Measurement.SignalTypeID...");
        // The composite index serves lookups by device plus signal type, while the single-column
        // index that follows serves lookups by device alone.
        connection.ExecuteNonQuery(
            """
               IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_DeviceID_SignalTypeID' AND object_id = OBJECT_ID('Measurement'))
               BEGIN
                   CREATE INDEX IX_Measurement_DeviceID_SignalTypeID ON Measurement (DeviceID, SignalTypeID)
               END
               """);

        // Index on Measurement.DeviceID
        Console.WriteLine("Creating database index on Measurement.DeviceID...");
        connection.ExecuteNonQuery(
            """
               IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_DeviceID' AND object_id = OBJECT_ID('Measurement'))
               BEGIN
                   CREATE INDEX IX_Measurement_DeviceID ON Measurement (DeviceID)
               END
               """);

        // Index on Device.Acronym
        Console.WriteLine("Creating database index on Device.Acronym...");
        connection.ExecuteNonQuery(
            """
               IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Device_Acronym' AND object_id = OBJECT_ID('Device'))
               BEGIN
                   CREATE INDEX IX_Device_Acronym ON Device (Acronym)
               END
               """);

        // Index on CustomActionAdapter.AdapterName
        Console.WriteLine("Creating database index on CustomActionAdapter.AdapterName...");
        connection.ExecuteNonQuery(
            """
               IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_CustomActionAdapter_AdapterName' AND object_id = OBJECT_ID('CustomActionAdapter'))
               BEGIN
                   CREATE INDEX IX_CustomActionAdapter_AdapterName ON CustomActionAdapter (AdapterName)
               END
               """);

        // Index on CustomFilterAdapter.AdapterName
        Console.WriteLine("Creating database index on CustomFilterAdapter.AdapterName...");
        connection.ExecuteNonQuery(
            """
               IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_CustomFilterAdapter_AdapterName' AND object_id = OBJECT_ID('CustomFilterAdapter'))
               BEGIN
                   CREATE INDEX IX_CustomFilterAdapter_AdapterName ON CustomFilterAdapter (AdapterName)
               END
               """);
    }
}
