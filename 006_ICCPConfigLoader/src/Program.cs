/*
 * Console loader that syncs the ICCP configuration rows of a device into the host service's
 * configuration database. Main holds a named mutex so one run per install directory can go ahead,
 * then Run does the work in a fixed order. Run loads INI settings and opens the database from the
 * settings or from the host service's XML config. It then looks up the node, historian, ICCP
 * protocol and signal type IDs, adding the protocol row if it is absent, and gathers them with
 * shared caches into one ProcessParameters. The caches are filled by the LoadAllForICCP calls
 * before DeviceCSVProcessor.ProcessDevice runs, and the pending-insert list is handed to
 * FlushPendingInserts only after that.
 */
using Gemstone;
using Gemstone.Configuration;
using Gemstone.Data;
using Gemstone.Expressions.Model;
using Gemstone.StringExtensions;
using Gemstone.Threading;
using Gemstone.Units;
using ICCPConfigLoader.TableOperations;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace ICCPConfigLoader;

/// <summary>
/// Carries the IDs looked up once in Run, together with the mutable caches and lists the later
/// steps share, so each step takes one argument instead of many.
/// </summary>
public class ProcessParameters
{
    public ProcessParameters(Settings settings, AdoDataConnection connection, Guid nodeID, int historianID, int protocolID, Dictionary<string, int> signalTypeIDs)
    {
        Connection = connection;
        Settings = settings;
        NodeID = nodeID;
        HistorianID = historianID;
        ProtocolID = protocolID;
        SignalTypeIDs = signalTypeIDs;
        // The company acronym is passed through Common.GetCleanIdentifier once here, and every
        // later user reads this cleaned value instead of the raw setting.
        CompanyAcronym = Common.GetCleanIdentifier(settings.CompanyAcronym);
        DataTypeMap = settings.GetDataTypeMapDictionary();
        MeasurementTable = new Gemstone.Data.Model.TableOperations<Measurement>(connection);
        DeviceTable = new Gemstone.Data.Model.TableOperations<Device>(connection);
        // Starts empty; nothing in this class adds to it.
        ProcessedAcronyms = [];
        // Keys ignore case, so a signal reference spelled "abc" or "ABC" finds the same cached
        // measurement.
        MeasurementBySignalReference = new Dictionary<string, Measurement>(StringComparer.OrdinalIgnoreCase);
        // Device acronyms are matched without regard to case, the same way as signal references.
        DeviceByAcronym = new Dictionary<string, Device>(StringComparer.OrdinalIgnoreCase);
        // New measurements gathered during device processing; Run passes this list to
        // FlushPendingInserts after ProcessDevice.
        PendingMeasurementInserts = [];
        // A case-insensitive set, so the same signal reference in two spellings counts once.
        KeptSignalReferences = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public AdoDataConnection Connection { get; }
    public Settings Settings { get; }
    public Guid NodeID { get; }
    public int HistorianID { get; }
    public int ProtocolID { get; }
    public Dictionary<string,int> SignalTypeIDs { get; }
    public string CompanyAcronym { get; }
    public Dictionary<string,string> DataTypeMap { get; }
    public Gemstone.Data.Model.TableOperations<Measurement> MeasurementTable { get; }
    public Gemstone.Data.Model.TableOperations<Device> DeviceTable { get; }
    public List<string> ProcessedAcronyms { get; }
    public Dictionary<string, Measurement> MeasurementBySignalReference { get; }
    public Dictionary<string, Device> DeviceByAcronym { get; }
    public List<Measurement> PendingMeasurementInserts { get; }
    public HashSet<string> KeptSignalReferences { get; }
}

class Program
{
    /// <summary>
    /// Filled with the host service name, so a HostService of "Host" gives "Host.exe.config".
    /// </summary>
    public const string ConfigFileNameTemplate = "{0}.exe.config";

    /// <summary>
    /// Reads InstallPath from the host service's key under HKLM. It falls back to
    /// DefaultInstallPath when the key is missing or the value is absent or not a string. The
    /// result is the install path joined with the config file name.
    /// </summary>
    static string GetConfigFilePath(Settings settings)
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Grid Protection Alliance\{settings.HostService}");
        string installPath = key?.GetValue("InstallPath") as string ?? settings.DefaultInstallPath;

        return Path.Combine(installPath, string.Format(ConfigFileNameTemplate, settings.HostService));
    }

    /// <summary>
    /// Tests by substring, and the SQLite test runs first. A provider string naming
    /// System.Data.SQLite is swapped for Microsoft.Data.Sqlite, one naming System.Data.SqlClient
    /// for Microsoft.Data.SqlClient, and any other string passes through unchanged.
    /// </summary>
    static string GetCoreDataProviderString(string dataProviderString) =>
        dataProviderString.Contains("System.Data.SQLite")
            ? "AssemblyName=Microsoft.Data.Sqlite; ConnectionType=Microsoft.Data.Sqlite.SqliteConnection"
            : dataProviderString.Contains("System.Data.SqlClient")
                ? "AssemblyName=Microsoft.Data.SqlClient; ConnectionType=Microsoft.Data.SqlClient.SqlConnection"
                : dataProviderString; // Assuming string is already correct

    /// <summary>
    /// When both connection settings are filled in they are used exactly as given, with no SQL
    /// Server keys added. Otherwise the host config file must exist, and each value left blank in
    /// settings is taken from it.
    /// </summary>
    static AdoDataConnection OpenConnection(Settings settings)
    {
        string connectionString, dataProviderString;
        
        // Whitespace-only values count as missing here, so they send control to the config file
        // path.
        if (!string.IsNullOrWhiteSpace(settings.ConnectionString) && !string.IsNullOrWhiteSpace(settings.DataProviderString))
        {
            connectionString = settings.ConnectionString;
            dataProviderString = settings.DataProviderString;
        }
        else
        {
            // Attempt to load configuration from host service
            string configFilePath = GetConfigFilePath(settings);

            // The file is needed only when at least one of the two values is blank in settings.
            if (!File.Exists(configFilePath))
                throw new InvalidOperationException($"{settings.HostService} configuration database cannot be opened, config file \"{configFilePath}\" cannot be found.");

            // In each lookup below, the first "add" element under any systemSettings element whose
            // name attribute matches (ignoring case) supplies the value. No match, or a match
            // without a value attribute, throws ArgumentNullException.
            XDocument config = XDocument.Load(configFilePath);

            // Load connection string from settings or host service configuration
            connectionString = 
                (!string.IsNullOrWhiteSpace(settings.ConnectionString) ? settings.ConnectionString :
                config.Descendants("systemSettings")
                    .SelectMany(systemSettings => systemSettings.Elements("add"))
                    .Where(element => "ConnectionString".Equals((string?)element.Attribute("name"), StringComparison.OrdinalIgnoreCase))
                    .Select(element => (string?)element.Attribute("value"))
                    .FirstOrDefault()) ?? throw new ArgumentNullException(nameof(connectionString), "Failed to load connection string from host service configuration.");

            // Load data provider string from settings or host service configuration
            dataProviderString =
                (!string.IsNullOrWhiteSpace(settings.DataProviderString) ? settings.DataProviderString :
                config.Descendants("systemSettings")
                    .SelectMany(systemSettings => systemSettings.Elements("add"))
                    .Where(element => "DataProviderString".Equals((string?)element.Attribute("name"), StringComparison.OrdinalIgnoreCase))
                    .Select(element => (string?)element.Attribute("value"))
                    .FirstOrDefault()) ?? throw new ArgumentNullException(nameof(dataProviderString), "Failed to load data provider string from host service configuration.");

            // A SQL Server connection string is rebuilt as key/value pairs so that, where the host configuration
            // does not set them, a connection without a login of its own is trusted and the server certificate
            // allowed; other providers reject these keys and take the connection string as it is.
            if (GetCoreDataProviderString(dataProviderString).Contains("SqlClient"))
            {
                // The connection string is split into a key/value dictionary so keys can be tested
                // and added before it is joined back together.
                Dictionary<string, string> parsedConnectionString = connectionString.ParseKeyValuePairs();

                // A connection string that already has "User ID" or "UID" keeps SQL login; only
                // one without either key gets Trusted_Connection.
                if (!parsedConnectionString.ContainsKey("User ID") && !parsedConnectionString.ContainsKey("UID"))
                    parsedConnectionString.TryAdd("Trusted_Connection", "true");

                // TryAdd leaves any value already in the string alone; for example, an existing
                // TrustServerCertificate=false stays false.
                parsedConnectionString.TryAdd("TrustServerCertificate", "true");
                // The string is rebuilt from the edited dictionary.
                connectionString = parsedConnectionString.JoinKeyValuePairs();
            }
        }

        // dataProviderString still holds the form read from settings or config, so it is mapped to
        // the Microsoft.Data provider again here.
        return new AdoDataConnection(connectionString, GetCoreDataProviderString(dataProviderString));
    }

    static void Main()
    {
        // Ensure only one instance of the application is running at a time
        using Mutex processMutex = InterprocessLock.GetNamedMutex(AppContext.BaseDirectory + typeof(Program).Assembly.GetName().Name, true);
        bool lockAcquired;

        try
        {
            // A zero timeout makes WaitOne return at once instead of waiting for another running
            // instance.
            lockAcquired = processMutex.WaitOne(TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex means the last owner exited without releasing it; the exception
            // still gives this thread ownership, so the run continues.
            lockAcquired = true;
        }

        if (!lockAcquired)
        {
            Console.WriteLine("ERROR: Another instance of the ICCP Configuration Loader is already running for this installation; only one instance may run at a time.");
            return;
        }

        try
        {
            Run();
        }
        finally
        {
            // Only reached after the lock was acquired, since the failed case returns before this
            // try.
            processMutex.ReleaseMutex();
        }
    }

    static void Run()
    {
        // Timed from before settings load, so the reported runtime covers the whole run.
        Stopwatch stopwatch = Stopwatch.StartNew();

        Settings settings = LoadSettings();

        // Expose loaded settings to expression evaluations
        ValueExpressionParser.DefaultTypeRegistry.RegisterSymbol<Settings>("Settings", settings);

        Console.WriteLine("Starting ICCP Configuration Loader...");
        Console.WriteLine("    Parameters:");
        Console.WriteLine($"        Host Service: {settings.HostService}");
        Console.WriteLine($"        Default Install Path: {settings.DefaultInstallPath}");
        Console.WriteLine($"        Host Console Path: {settings.ConsolePath}");
        Console.WriteLine($"        Device Name: {settings.DeviceName}");
        Console.WriteLine($"        Device Connection String: {settings.DeviceConnectionString}");
        Console.WriteLine($"        Tag Map File Name: {settings.TagMapFileName}");
        Console.WriteLine($"        Target Source: {settings.TargetSource}");
        Console.WriteLine($"        Company Acronym: {settings.CompanyAcronym}");
        Console.WriteLine($"        JALBETEC Config Path: {settings.JalbeTecConfigPath}");
        Console.WriteLine($"        Tag Map Column - Signal ID: {settings.ColSignalID}");
        Console.WriteLine($"        Tag Map Column - Tag Name: {settings.ColTagName}");
        Console.WriteLine($"        Tag Map Column - Output Name: {settings.ColOutputName}");
        Console.WriteLine($"        Tag Map Column - Data Type: {settings.ColDataType}");
        Console.WriteLine($"        Tag Map Column - Scope: {settings.ColScope}");
        Console.WriteLine($"        Data Type Map: {settings.DataTypeMap}");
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

        Console.WriteLine($"        Database Connection String: {connection.Connection.ConnectionString}");

        // Lookup default node ID
        Guid? nodeID = connection.ExecuteScalar<Guid?>("SELECT ID FROM Node WHERE Name = 'Default'") ??
                       connection.ExecuteScalar<Guid?>("SELECT TOP 1 ID FROM Node");

        if (nodeID is null)
            throw new Exception("Failed to load default node ID");

        // Lookup historian ID
        int historianID = connection.ExecuteScalar<int>("SELECT ID FROM Historian WHERE Acronym = {0}", settings.TargetSource);

        // A result of 0 is taken to mean no Historian row has this acronym.
        if (historianID == 0)
            throw new Exception($"Failed to load historian record for target source: \"{settings.TargetSource}\"");

        // Lookup ICCP protocol ID
        int protocolID = connection.ExecuteScalar<int>("SELECT ID FROM Protocol WHERE Acronym = 'ICCP'");

        if (protocolID == 0)
        {
            Console.WriteLine("ICCP protocol not found, creating...");

            // The row is inserted and then read back, because the new ID is assigned by the
            // database.
            connection.ExecuteNonQuery("INSERT INTO Protocol (Acronym, Name, Type, Category, AssemblyName, TypeName, LoadOrder) " +
                "VALUES ('ICCP', 'ICCP/TASE.2', 'Measurement', 'Device', 'ICCPAdapters.dll', 'ICCPAdapters.ICCPInputAdapter', 14)");

            // The read-back must find the new row, or the run stops here.
            protocolID = connection.ExecuteScalar<int>("SELECT ID FROM Protocol WHERE Acronym = 'ICCP'");

            if (protocolID == 0)
                throw new Exception("Failed to load ICCP protocol ID");
        }

        // Load signal type IDs
        Dictionary<string, int> signalTypeIDs = new()
        {
            ["ALOG"] = connection.ExecuteScalar<int>("SELECT ID FROM SignalType WHERE Acronym = 'ALOG'"),
            ["DIGI"] = connection.ExecuteScalar<int>("SELECT ID FROM SignalType WHERE Acronym = 'DIGI'")
        };

        ProcessParameters processParameters = new(settings, connection, nodeID.Value, historianID, protocolID, signalTypeIDs);

        // Ensure required database indexes exist
        CreateIndexes(connection);

        // Bulk-load all existing ICCP devices and measurements into in-memory caches
        // so each device can be processed without per-row database lookups.
        Console.WriteLine();
        Console.WriteLine("Bulk-loading existing ICCP records into in-memory caches...");

        // The caches must be filled before ProcessDevice runs, because they are the lookups that
        // processing reads instead of the database.
        DeviceOperations.LoadAllForICCP(
            processParameters.DeviceTable,
            processParameters.ProtocolID,
            processParameters.DeviceByAcronym);

        MeasurementOperations.LoadAllForICCP(
            processParameters.MeasurementTable,
            processParameters.MeasurementBySignalReference);

        Console.WriteLine($"    Devices loaded: {processParameters.DeviceByAcronym.Count:N0}");
        Console.WriteLine($"    Measurements loaded: {processParameters.MeasurementBySignalReference.Count:N0}");
        Console.WriteLine();
        Console.WriteLine("Processing device...");

        // Work from this call is left in the shared caches and in PendingMeasurementInserts.
        DeviceCSVProcessor.ProcessDevice(processParameters);

        // Flush any new measurements collected during processing in bulk batches
        int measurementsFlushed = MeasurementOperations.FlushPendingInserts(connection, processParameters.PendingMeasurementInserts);

        if (measurementsFlushed > 0)
            Console.WriteLine($"Bulk-flushed {measurementsFlushed:N0} new measurements.");

        Console.WriteLine();
        Console.WriteLine("Closing database connection...");

        // Optionally initialize adapters
        if (settings.InitializeAdapters)
            AdapterInitializer.InitializeAdapters(processParameters);

        stopwatch.Stop();

        Console.WriteLine();
        Console.WriteLine("ICCP Configuration Loader complete!");
        Console.WriteLine($"    Total runtime: {Time.ToElapsedTimeString(stopwatch.Elapsed.TotalSeconds, 2)}");
        Console.WriteLine();
    }

    /// <summary>
    /// Gemstone settings are set up to read and write the INI file only, with SQLite storage off.
    /// They are defined under "System", bound and saved before the application Settings object is
    /// created and returned.
    /// </summary>
    static Settings LoadSettings()
    {
        string iniPath = UserSettingsPath.GetINIPath();

        Console.WriteLine($"Loading settings from \"{iniPath}\"...");
        Console.WriteLine();

        Gemstone.Configuration.Settings settings = new()
        {
            SQLite = ConfigurationOperation.Disabled,
            INIFile = ConfigurationOperation.ReadWrite,
            ConfiguredINIPath = iniPath,
            INIGenerationOption = INIConfigurationExtensions.INIGenerationOption.TryOverwrite
        };

        Settings.DefineSettings(settings, "System");
        settings.Bind(new ConfigurationBuilder().ConfigureGemstoneDefaults(settings));
        settings.Save(true, false);

        return new Settings();
    }

    /// <summary>
    /// Each statement first checks sys.indexes by name, so running the loader again skips indexes
    /// that already exist.
    /// </summary>
    static void CreateIndexes(AdoDataConnection connection)
    {
        // Only SQL Server currently supports in-place index creation through this loader
        if (connection.DatabaseType != DatabaseType.SQLServer)
            return;

        Console.WriteLine("Creating database index on Measurement.PointTag...");

        // Indexes PointTag for lookups by point tag.
        const string pointTagIndex =
            @"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_PointTag' AND object_id = OBJECT_ID('Measurement'))
            BEGIN
                CREATE INDEX IX_Measurement_PointTag ON Measurement (PointTag)
            END";

        connection.ExecuteNonQuery(pointTagIndex);

        Console.WriteLine("Creating database index on Measurement.AlternateTag...");

        // An index key in SQL Server is limited to 900 bytes. The statement therefore indexes a
        // persisted computed column that holds the first 900 characters of AlternateTag cast to
        // varchar(900).
        const string alternateTagIndex =
            @"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_AlternateTag' AND object_id = OBJECT_ID('Measurement'))
            BEGIN
                ALTER TABLE Measurement
                ADD AlternateTagIndexed AS CAST(LEFT(AlternateTag, 900) AS varchar(900)) PERSISTED;
                
                CREATE INDEX IX_Measurement_AlternateTag ON Measurement (AlternateTagIndexed);
            END";

        connection.ExecuteNonQuery(alternateTagIndex);

        Console.WriteLine("Creating database index on Measurement.SignalReference...");

        // Indexes SignalReference, the key the measurement cache is keyed by.
        const string signalReferenceIndex =
            @"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_SignalReference' AND object_id = OBJECT_ID('Measurement'))
            BEGIN
                CREATE INDEX IX_Measurement_SignalReference ON Measurement (SignalReference)
            END";

        connection.ExecuteNonQuery(signalReferenceIndex);
            
        Console.WriteLine("Creating database index on Measurement.DeviceID, Measurement.SignalTypeID...");

        // DeviceID leads, so this index also serves queries that filter on DeviceID alone.
        const string deviceSignalTypeIndex =
            @"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_DeviceID_SignalTypeID' AND object_id = OBJECT_ID('Measurement'))
            BEGIN
                CREATE INDEX IX_Measurement_DeviceID_SignalTypeID ON Measurement (DeviceID, SignalTypeID)
            END";

        connection.ExecuteNonQuery(deviceSignalTypeIndex);

        Console.WriteLine("Creating database index on Device.Acronym...");

        // Indexes Device.Acronym, the key the device cache is keyed by.
        const string deviceAcronymIndex =
            @"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Device_Acronym' AND object_id = OBJECT_ID('Device'))
            BEGIN
                CREATE INDEX IX_Device_Acronym ON Device (Acronym)
            END";

        connection.ExecuteNonQuery(deviceAcronymIndex);
    }
}
