/*
 * Runs the loader once per installation. Main takes a named interprocess mutex without waiting and
 * calls Run only if it got it. Run loads settings from a profile-local INI, discovers the calc
 * catalog and opens the database. It resolves the node, historian, VirtualInput protocol and three
 * signal-type IDs, throwing if any lookup comes back empty or zero. It then fills one shared
 * ProcessParameters with the CSV rows and the bulk-loaded Measurement and adapter indexes. The
 * prepass and four passes run in order against that shared state, all appending to one warnings
 * list. Finally, changed adapters are optionally initialized on the host service and the run
 * report is written.
 */
using System.Data.Common;
using System.Diagnostics;
using SeldeRex;
using Gemstone.Configuration;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Expressions.Model;
using Gemstone.Numeric.EE;
using Gemstone.StringExtensions;
using Gemstone.Threading;
using Gemstone.Units;
using Microsoft.Extensions.Configuration;
using ToolsCommon;

namespace CalcLoader;

/// <summary>
/// CalcLoader orchestrator. Reads the calc CSV, discovers the available
/// <see cref="ISCADACalcDiscovery.Discover"/> catalog, bulk-loads the
/// existing Measurement and adapter rows into in-memory indexes, runs the
/// processing passes, optionally initializes changed adapters on the host
/// service and writes the run report.
/// </summary>
internal class Program
{
    /// <summary>
    /// The mutex name joins the application's base directory with the assembly name. Two launches
    /// from the same directory therefore contend for one mutex, while copies installed in different
    /// directories do not.
    /// </summary>
    private static void Main()
    {
        using Mutex instanceLock = InterprocessLock.GetNamedMutex($"{AppContext.BaseDirectory}{typeof(Program).Assembly.GetName().Name}", true);

        bool acquired;

        // A previous instance that exited without releasing the lock leaves
        // the named mutex abandoned; an AbandonedMutexException still hands
        // ownership to this process, so treat it as a successful acquisition.
        //
        // Non-blocking try-acquire is deliberate: rather than queue behind a
        // running instance, exit early with a clear diagnostic.
        try
        {
            // A zero timeout makes WaitOne return immediately: true if this process now owns the
            // mutex, false if another process holds it.
            acquired = instanceLock.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            acquired = true;
        }

        if (!acquired)
        {
            Console.WriteLine("ERROR: Another instance of CalcLoader is already running for this installation; only one instance may run at a time.");
            // Returning here happens before the try block, so the finally below never releases a
            // mutex this process does not own.
            return;
        }

        try
        {
            Run();
        }
        finally
        {
            // The release also runs when Run throws; the exception still propagates after the
            // mutex is freed.
            instanceLock.ReleaseMutex();
        }
    }

    private static void Run()
    {
        // Timing starts before settings are loaded, so the total runtime printed at the end covers
        // the whole run, report writing included.
        Stopwatch runTimer = Stopwatch.StartNew();
        Settings settings = LoadSettings();

        // Registers the loaded Settings instance under the symbol name "Settings" in the default
        // type registry, so value expressions parsed later through that registry can reach it.
        ValueExpressionParser.DefaultTypeRegistry.RegisterSymbol(nameof(Settings), settings);

        Console.WriteLine("Starting openPDC CalcLoader...");
        Console.WriteLine("    Parameters:");
        Console.WriteLine($"        Host Service: {settings.HostService}");
        Console.WriteLine($"        Host Install Path: {HostService.GetInstallPath(settings)}");
        Console.WriteLine($"        Host Console Path: {HostService.GetConsolePath(settings)}");
        Console.WriteLine($"        Initialize Adapters: {settings.InitializeAdapters}");
        Console.WriteLine($"        Calc CSV File Path: {settings.CalcCSVFilePath}");
        Console.WriteLine($"        Manual Entries File Path: {(string.IsNullOrEmpty(settings.ManualEntriesFilePath) ? "(not configured)" : settings.ManualEntriesFilePath)}");
        Console.WriteLine($"        Manual Entry Device Acronym: {settings.ManualEntryDeviceAcronym}");
        Console.WriteLine($"        Target Historian: {settings.TargetSource}");
        Console.WriteLine($"        Ungrouped Device Acronym: {settings.UngroupedDeviceAcronym}");
        Console.WriteLine($"        Calc Assembly Name: {settings.CalcAssemblyName}");
        Console.WriteLine($"        Validate After Load: {settings.ValidateAfterLoad}");
        Console.WriteLine($"        Stop On Validation Error: {settings.StopOnValidationError}");
        Console.WriteLine($"        Disable On Validation Failure: {settings.DisableOnValidationFailure}");
        Console.WriteLine($"        Orphan Handling: {settings.OrphanHandling}");
        Console.WriteLine($"        Disable Calcs With Unresolvable Inputs: {settings.DisableCalcsWithUnresolvableInputs}");
        Console.WriteLine($"        Report Directory: {settings.ReportDirectory}");
        // A zero or negative AdapterScheduleInterval is shown as "(adapter default)"; only
        // positive values are printed in milliseconds.
        Console.WriteLine($"        Adapter Schedule Interval: {(settings.AdapterScheduleInterval > 0 ? $"{settings.AdapterScheduleInterval:N0} ms" : "(adapter default)")}");
        Console.WriteLine($"        Adapter Valid Time Tolerance: {settings.AdapterValidTimeTolerance:N1} s");
        Console.WriteLine($"        Adapter Track Latest Updates: {settings.AdapterTrackLatestUpdates}");
        Console.WriteLine();

        // This check happens before discovery and before any database connection is opened.
        // Returning rather than throwing lets Main release the mutex normally.
        if (!File.Exists(settings.CalcCSVFilePath))
        {
            Console.WriteLine($"ERROR: Calc CSV file not found: {settings.CalcCSVFilePath}");
            return;
        }

        Console.WriteLine("Discovering ISCADACalc implementations...");

        // One call yields two views of the catalog: the map keyed by EMS name that is returned,
        // and the full list of definitions through the out parameter. Both are passed on to
        // ProcessParameters.
        IReadOnlyDictionary<string, CalcDefinition> calcsByEMSName = ISCADACalcDiscovery.Discover(out IReadOnlyList<CalcDefinition> allCalcDefinitions);

        Console.WriteLine($"    Discovered {allCalcDefinitions.Count:N0} calc types exposing {calcsByEMSName.Count:N0} EMS names.");
        Console.WriteLine();
        Console.WriteLine("Opening database connection...");

        using AdoDataConnection connection = HostServiceConnection.Open(settings);

        // The connection string is copied into a builder and the Password and Pwd keys are removed
        // only from the copy, so the console shows no credentials while the live connection keeps
        // them.
        DbConnectionStringBuilder loggedConnectionString = new() { ConnectionString = connection.Connection.ConnectionString };
        loggedConnectionString.Remove("Password");
        loggedConnectionString.Remove("Pwd");

        Console.WriteLine($"        Database Connection String: {loggedConnectionString.ConnectionString}");

        // The node named 'Default' is preferred. Otherwise the unordered fallback query takes
        // whichever Node ID the database returns first. The exception is thrown only when both
        // queries return null.
        Guid? nodeID = connection.ExecuteScalar<Guid?>("SELECT ID FROM Node WHERE Name = 'Default'") ?? connection.ExecuteScalar<Guid?>("SELECT ID FROM Node");

        if (!nodeID.HasValue)
            throw new InvalidOperationException("Failed to load default node ID");

        // TargetSource is passed as a query parameter rather than spliced into the SQL. A scalar
        // result of 0 is treated as no matching historian.
        int historianID = connection.ExecuteScalar<int>("SELECT ID FROM Historian WHERE Acronym = {0}", settings.TargetSource);

        if (historianID == 0)
            throw new InvalidOperationException($"Failed to load historian record for target source: \"{settings.TargetSource}\"");

        int virtualProtocolID = connection.ExecuteScalar<int>("SELECT ID FROM Protocol WHERE Acronym = 'VirtualInput'");

        if (virtualProtocolID == 0)
            throw new InvalidOperationException("Failed to load VirtualInput protocol ID");

        // Only these three acronyms are resolved. The loop below rejects any that came back 0, so
        // later passes can index SignalTypeIDs by ALOG, DIGI or CALC without checking for a
        // missing or zero ID.
        Dictionary<string, int> signalTypeIDs = new()
        {
            ["ALOG"] = connection.ExecuteScalar<int>("SELECT ID FROM SignalType WHERE Acronym = 'ALOG'"),
            ["DIGI"] = connection.ExecuteScalar<int>("SELECT ID FROM SignalType WHERE Acronym = 'DIGI'"),
            ["CALC"] = connection.ExecuteScalar<int>("SELECT ID FROM SignalType WHERE Acronym = 'CALC'"),
        };

        foreach ((string acronym, int id) in signalTypeIDs)
        {
            if (id == 0)
                throw new InvalidOperationException($"Failed to load signal type ID for acronym \"{acronym}\"");
        }

        // Indexes are created before the bulk loads and passes that query these columns. On
        // databases other than SQL Server this call does nothing.
        CreateIndexes(connection);

        // Constructing ProcessParameters also creates the report directory if it is absent and
        // stores its path with a trailing separator.
        ProcessParameters processParameters = new(settings, connection, nodeID.Value, historianID, virtualProtocolID, signalTypeIDs, calcsByEMSName, allCalcDefinitions);

        Console.WriteLine();
        Console.WriteLine("Reading calc CSV...");

        // The CSV is materialized once, with all blocks expanded into rows, so every pass can
        // address rows by index.
        processParameters.CalcRows = CalcCSVReader.ReadAll(settings.CalcCSVFilePath);

        Console.WriteLine($"    Calc rows materialized: {processParameters.CalcRows.Count:N0}");
        Console.WriteLine();

        Console.WriteLine($"Preloading DNP3 CompositeIDs (Device.Acronym template \"{settings.DNP3DeviceAcronymTemplate}\") and PointTags from Measurement table...");

        // DNP3 CompositeIDs must be loaded before LoadAllMeasurements, which receives this set.
        // PointTags and their owners are seeded from the existing table, so PointTagBuilder
        // reservations collide with tags already in the database, not just those reserved in this
        // run.
        TableOperations.MeasurementOperations.LoadDNP3CompositeIDs(connection, settings.DNP3DeviceAcronymTemplate, processParameters.DNP3CompositeIDs);

        TableOperations.MeasurementOperations.LoadAllPointTags(connection, processParameters.KnownPointTags, processParameters.PointTagOwnerByTag);

        Console.WriteLine($"    DNP3 CompositeIDs loaded: {processParameters.DNP3CompositeIDs.Count:N0}");
        Console.WriteLine($"    Existing PointTags loaded: {processParameters.KnownPointTags.Count:N0}");
        Console.WriteLine();

        Console.WriteLine("Bulk-loading existing Measurement rows into in-memory caches...");

        // Besides the mrid and CompositeID maps, this seeds the next free SignalReference index
        // per device. New SignalReferences built by BuildSignalReference then continue after a
        // device's existing ones instead of restarting at 1.
        TableOperations.MeasurementOperations.LoadAllMeasurements(processParameters.MeasurementTable, settings.DNP3DeviceAcronymTemplate, processParameters.DNP3CompositeIDs, processParameters.MeasurementByMrid, processParameters.MeasurementByCompositeID, processParameters.SignalReferenceIndexByDeviceID);

        Console.WriteLine($"    Measurements indexed by mrid: {processParameters.MeasurementByMrid.Count:N0}");
        Console.WriteLine($"    Measurements indexed by CompositeID: {processParameters.MeasurementByCompositeID.Count:N0}");
        Console.WriteLine($"    Devices with seeded SignalReference index: {processParameters.SignalReferenceIndexByDeviceID.Count:N0}");
        Console.WriteLine();

        Console.WriteLine("Bulk-loading measurement lookup table with external PointTag-suffix, e.g., ICCP tags...");

        // The suffix map lets passes resolve bare external PointTags that are not
        // DeviceAcronym.PointTag composites.
        TableOperations.MeasurementOperations.LoadMeasurementsByPointTagSuffix(processParameters.MeasurementTable, processParameters.MeasurementByPointTagSuffix);

        Console.WriteLine($"    Measurements indexed by PointTag suffix: {processParameters.MeasurementByPointTagSuffix.Count:N0}");
        Console.WriteLine();

        Console.WriteLine("Bulk-loading existing 'CALC!%' adapter rows into in-memory caches...");

        // Both caches are keyed by AdapterName case-insensitively. Passes can then match an
        // existing CALC! adapter to a calc without querying the database per row.
        TableOperations.CustomActionAdapterOperations.LoadAll(processParameters.CustomActionAdapterTable, processParameters.CustomActionAdapterByName);
        TableOperations.CustomFilterAdapterOperations.LoadAll(processParameters.CustomFilterAdapterTable, processParameters.CustomFilterAdapterByName);

        Console.WriteLine($"    'CALC!%' action adapters loaded: {processParameters.CustomActionAdapterByName.Count:N0}");
        Console.WriteLine($"    'CALC!%' filter adapters loaded: {processParameters.CustomFilterAdapterByName.Count:N0}");

        // This single list is shared by the prepass, every pass and the report; its final count is
        // printed as global warnings.
        List<string> warnings = [];

        AccumulatorNamer namer = new();

        // The prepass is the only step here that receives the AccumulatorNamer. It runs before
        // Pass1 so the passes start from the state it leaves in ProcessParameters.
        Pass1.PrePass(processParameters, namer, warnings);

        List<Pass1RowReport> pass1Reports = Pass1.Run(processParameters, warnings);
        List<Pass2RowReport> pass2Reports = Pass2.Run(processParameters, warnings);

        // Pass3 and Pass4 append to this same orphan list, and the report receives it after both
        // have run.
        List<MeasurementOrphanReport> measurementOrphanReports = [];

        // Passes run strictly in sequence, each reading the shared ProcessParameters state left by
        // the earlier ones.
        List<Pass3RowReport> pass3Reports = Pass3.Run(processParameters, measurementOrphanReports, warnings);
        List<Pass4RowReport> pass4Reports = Pass4.Run(processParameters, measurementOrphanReports, warnings);

        if (processParameters.Settings.InitializeAdapters)
        {
            // Only adapter names the passes added to AdaptersRequiringInitialization are sent. The
            // delay and timeouts come from settings, and the set is copied into an array first.
            AdapterInitializer.InitializeAdapters(HostService.GetConsolePath(processParameters.Settings), processParameters.Settings.HostService,
                [.. processParameters.AdaptersRequiringInitialization], processParameters.Settings.CommandDelayMilliseconds,
                processParameters.Settings.ProcessTimeoutMilliseconds, ["calc!"], processParameters.Settings.CommandTimeoutMilliseconds);
        }
        else if (processParameters.AdaptersRequiringInitialization.Count > 0)
        {
            // This notice appears only when initialization is disabled and at least one adapter
            // changed; with nothing changed, no message is printed.
            Console.WriteLine();
            Console.WriteLine($"NOTICE: Adapter initialization is disabled -- {processParameters.AdaptersRequiringInitialization.Count:N0} changed adapter(s) will keep");
            Console.WriteLine($"        running their previous configuration until the host service is restarted.");
        }

        // The report is written whether or not adapters were initialized, using every pass's row
        // reports, the shared orphan list and all warnings.
        RunReport.Write(processParameters, pass1Reports, pass2Reports, pass3Reports, pass4Reports, measurementOrphanReports, warnings);

        runTimer.Stop();

        Console.WriteLine();
        Console.WriteLine("openPDC CalcLoader complete!");
        Console.WriteLine($"    Total runtime: {Time.ToElapsedTimeString(runTimer.Elapsed.TotalSeconds, 2)}");
        Console.WriteLine($"    Global warnings: {warnings.Count:N0}");
        Console.WriteLine();
    }

    /// <summary>
    /// The INI path comes from the user profile. The configuration object uses it for both reading
    /// and writing, with SQLite storage switched off.
    /// </summary>
    private static Settings LoadSettings()
    {
        string configPath = UserSettingsPath.GetINIPath();
        Console.WriteLine($"Loading settings from \"{configPath}\"...");
        Console.WriteLine();

        // Use a Settings instance with SQLite disabled so the loader
        // never reads or writes a settings.db in the process working
        // directory; settings are read and persisted via a profile-local
        // INI only.
        Gemstone.Configuration.Settings configPathSettings = new Gemstone.Configuration.Settings
        {
            SQLite = ConfigurationOperation.Disabled,
            INIFile = ConfigurationOperation.ReadWrite,
            ConfiguredINIPath = configPath,
            INIGenerationOption = INIConfigurationExtensions.INIGenerationOption.Full
        };

        // Setting definitions are registered under the "System" section before the configuration
        // is bound and saved, and only then is the returned Settings instance constructed.
        Settings.DefineSettings(configPathSettings, "System");

        IConfigurationBuilder builder = new ConfigurationBuilder().ConfigureGemstoneDefaults(configPathSettings);
        configPathSettings.Bind(builder);

        // Saving writes the INI back with Full generation, so the file on disk reflects the
        // settings definitions after every run.
        configPathSettings.Save(true);

        return new Settings();
    }

    /// <summary>
    /// Runs only on SQL Server. Each statement is guarded by an IF NOT EXISTS check on sys.indexes
    /// by index name and table, so repeated runs skip indexes that already exist.
    /// </summary>
    private static void CreateIndexes(AdoDataConnection connection)
    {
        if (connection.DatabaseType != DatabaseType.SQLServer)
            return;

        Console.WriteLine("Creating database index on Measurement.PointTag...");

        connection.ExecuteNonQuery("""
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_PointTag' AND object_id = OBJECT_ID('Measurement'))
            BEGIN
                CREATE INDEX IX_Measurement_PointTag ON Measurement (PointTag)
            END
            """);

        Console.WriteLine("Creating database index on Measurement.AlternateTag...");

        // AlternateTag is not indexed directly. A persisted computed column holding its first 900
        // characters as varchar(900) is added, and the index is built on that column, both inside
        // the same guard.
        connection.ExecuteNonQuery("""
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_AlternateTag' AND object_id = OBJECT_ID('Measurement'))
            BEGIN
                ALTER TABLE Measurement
                ADD AlternateTagIndexed AS CAST(LEFT(AlternateTag, 900) AS varchar(900)) PERSISTED;

                CREATE INDEX IX_Measurement_AlternateTag ON Measurement (AlternateTagIndexed);
            END
            """);

        Console.WriteLine("Creating database index on Measurement.SignalReference...");

        connection.ExecuteNonQuery("""
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_SignalReference' AND object_id = OBJECT_ID('Measurement'))
            BEGIN
                CREATE INDEX IX_Measurement_SignalReference ON Measurement (SignalReference)
            END
            """);

        Console.WriteLine("Creating database index on Measurement.DeviceID...");

        connection.ExecuteNonQuery("""
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_DeviceID' AND object_id = OBJECT_ID('Measurement'))
            BEGIN
                CREATE INDEX IX_Measurement_DeviceID ON Measurement (DeviceID)
            END
            """);

        Console.WriteLine("Creating database index on Device.Acronym...");

        connection.ExecuteNonQuery("""
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Device_Acronym' AND object_id = OBJECT_ID('Device'))
            BEGIN
                CREATE INDEX IX_Device_Acronym ON Device (Acronym)
            END
            """);

        Console.WriteLine("Creating database index on CustomActionAdapter.AdapterName...");

        connection.ExecuteNonQuery("""
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_CustomActionAdapter_AdapterName' AND object_id = OBJECT_ID('CustomActionAdapter'))
            BEGIN
                CREATE INDEX IX_CustomActionAdapter_AdapterName ON CustomActionAdapter (AdapterName)
            END
            """);

        Console.WriteLine("Creating database index on CustomFilterAdapter.AdapterName...");

        connection.ExecuteNonQuery("""
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_CustomFilterAdapter_AdapterName' AND object_id = OBJECT_ID('CustomFilterAdapter'))
            BEGIN
                CREATE INDEX IX_CustomFilterAdapter_AdapterName ON CustomFilterAdapter (AdapterName)
            END
            """);
    }
}
