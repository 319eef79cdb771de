/*
 * Defines the loader's configuration. DefineSettings registers each setting, with a default value
 * and a description, in one named category of a Gemstone settings object. It keeps that category
 * in a static field, and every Settings instance built afterwards copies the section's values into
 * its own properties. The order of calls matters: if an instance is constructed before
 * DefineSettings runs, the null-conditional bind does nothing. Every property then keeps its type
 * default of null, false or zero rather than the defaults registered below.
 */
using Gemstone.Configuration;
using ToolsCommon;

namespace CalcLoader;

/// <summary>
/// Instances are plain mutable property bags, and nothing here checks ranges or required values
/// after binding.
/// </summary>
public class Settings : IDefineSettings, IHostDatabaseSettings, IHostServiceSettings, IHostConsoleSettings
{
    /// <summary>
    /// The field is static and dynamic, so all instances share the section chosen by the most
    /// recent DefineSettings call, and member access on it is resolved only at run time.
    /// </summary>
    private static dynamic s_section;

    // Carries the values bound into the section that DefineSettings set up
    public Settings() => s_section?.Bind(this);

    /// <summary>
    /// The property names match the setting names assigned in DefineSettings one for one, which
    /// lets the bind pair each setting with its property.
    /// </summary>
    public string HostService { get; set; }
    public string DefaultInstallPath { get; set; }
    public string InstallPathOverride { get; set; }
    public string ConsolePath { get; set; }
    public bool InitializeAdapters { get; set; }
    /// <summary>
    /// These three values are in milliseconds, and their defaults are taken from constants on
    /// AdapterInitializer rather than written here.
    /// </summary>
    public int CommandDelayMilliseconds { get; set; }
    public int ProcessTimeoutMilliseconds { get; set; }
    public int CommandTimeoutMilliseconds { get; set; }
    public string ConnectionString { get; set; }
    public string DataProviderString { get; set; }
    public string CalcCSVFilePath { get; set; }
    public string ManualEntriesFilePath { get; set; }
    public string ManualEntryDeviceAcronym { get; set; }
    public string TargetSource { get; set; }
    public string UngroupedDeviceAcronym { get; set; }
    public string DNP3DeviceAcronymTemplate { get; set; }
    public string PointTagTemplate { get; set; }
    public string CalcAssemblyName { get; set; }
    public string ReportDirectory { get; set; }
    /// <summary>
    /// These three flags work together: with the defaults true, false and true, each written
    /// adapter is dry-run validated, a failure does not stop the run, and the failing row is
    /// disabled.
    /// </summary>
    public bool ValidateAfterLoad { get; set; }
    public bool StopOnValidationError { get; set; }
    public bool DisableOnValidationFailure { get; set; }
    /// <summary>
    /// This property binds to the enum and defaults to Leave, so orphan rows are only reported
    /// unless the setting is changed.
    /// </summary>
    public OrphanHandlingMode OrphanHandling { get; set; }
    public bool DisableCalcsWithUnresolvableInputs { get; set; }
    public int AdapterScheduleInterval { get; set; }
    public double AdapterValidTimeTolerance { get; set; }
    public bool AdapterTrackLatestUpdates { get; set; }

    public static void DefineSettings(Gemstone.Configuration.Settings settings, string settingsCategory)
    {
        // The indexer returns the section for the given category, and each assignment below pairs
        // a default value with its description text.
        s_section = settings[settingsCategory];
        s_section.HostService = ("openPDC", "Name of the host service to load configuration from");
        s_section.DefaultInstallPath = (@"C:\Program Files\openPDC\", "Default installation path for the host service, used when registry lookup fails");
        s_section.InstallPathOverride = ("", "Override for the host service installation path -- leave blank to use Windows registry lookup");
        s_section.ConsolePath = ("", "Override for the path to the host service console application -- leave blank to resolve \"{HostService}Console.exe\" from the installation path");
        s_section.InitializeAdapters = (true, "Determines if adapters created or updated by this run are re-initialized in the running host service after the load -- without this a changed adapter keeps running its previous configuration, and the constant and manual-entry publishers keep publishing their previous values, until the service is restarted");
        // Because these defaults come from AdapterInitializer constants, changing those constants
        // also changes what a fresh configuration gets here.
        s_section.CommandDelayMilliseconds = (AdapterInitializer.DefaultCommandDelayMilliseconds, "Delay, in milliseconds, applied after each batch of host console commands is flushed");
        s_section.ProcessTimeoutMilliseconds = (AdapterInitializer.DefaultProcessTimeoutMilliseconds, "Time, in milliseconds, to wait for the host console application to exit once commands are sent");
        s_section.CommandTimeoutMilliseconds = (AdapterInitializer.DefaultCommandTimeoutMilliseconds, "Time, in milliseconds, any single command sent to the host console application may take before the console is treated as no longer accepting input -- guards against a stalled console blocking the loader indefinitely at the end of a run");
        s_section.ConnectionString = ("", "Host service database connection string override -- leave blank to use host service configuration");
        s_section.DataProviderString = ("", "Host service database data provider string override -- leave blank to use host service configuration");
        // This default is a bare file name with no directory, so it is a relative path rather than
        // a location under the install path.
        s_section.CalcCSVFilePath = ("Calc_config_from_CIM.csv", "Path to the CIM calc configuration CSV file");
        s_section.ManualEntriesFilePath = ("", "Path to the manual entries CSV file -- SCADA points with no physical device at the location, whose value is entered by hand and carried in the measurement's Adder field. Loaded after all calc configuration is complete. Leave blank to skip manual entry processing");
        s_section.ManualEntryDeviceAcronym = ("MANUAL_ENTRY", "Acronym of the virtual device that owns manual-entry measurements");
        s_section.TargetSource = ("PPA", "Target historian acronym for new measurements");
        s_section.UngroupedDeviceAcronym = ("CALC_UNGROUPED", "Acronym of the catch-all virtual device used for calc outputs whose hierarchy cannot be inferred");
        s_section.DNP3DeviceAcronymTemplate = ("%-DNP3", "Template for finding DNP3-sourced devices");
        s_section.PointTagTemplate = ("{0}_SLOW", "Format string used to build the PointTag prefix from the substation token (first dotted segment of the SCADA composite ID); '{0}' is replaced with the substation. The formatted prefix is joined to the composite ID (dots replaced with underscores) by a literal '.' to form the PointTag, e.g. 'ACCA.LD.TX3.MW' -> 'ACCA_SLOW.ACCA_LD_TX3_MW'.");
        s_section.CalcAssemblyName = ("SeldeRex.dll", "Fully-qualified assembly name of the SeldeRex library (as written to CustomActionAdapter.AssemblyName)");
        s_section.ReportDirectory = ("reports/", "Output directory for run reports (summary CSV, etc.)");
        s_section.ValidateAfterLoad = (true, "When true, dry-run ISCADACalc validation for each written adapter row");
        s_section.StopOnValidationError = (false, "When true, stop on the first calc row that fails validation");
        s_section.DisableOnValidationFailure = (true, "When true, any adapter whose dry-run Initialize() throws is set to Enabled=false in the database so the openPDC service does not attempt to start a known-broken adapter. Operators re-enable rows manually after fixing the underlying CIM issue.");
        s_section.OrphanHandling = (OrphanHandlingMode.Leave, "Action for 'CALC!' adapter rows (and solely-owned measurements) no longer present in the source CIM CSV: 'Leave' (detect and report only), 'Disable' (set Enabled=false), or 'Delete' (remove rows) -- singletons are never touched");
        s_section.DisableCalcsWithUnresolvableInputs = (false, "When true, any adapter whose row references an input whose source measurement cannot be resolved (no DNP3 match, no ICCP/external PointTag-suffix match, and no calc row produces it as output) is set to Enabled=false so the openPDC service does not attempt to start a calc whose source measurements will not all be available. The warning that identifies the unresolvable input is always logged to the report regardless of this setting -- only the disable action is gated. Defaults to false so existing deployments see no behavior change.");
        // Zero is the value that means unset here, so a configured value of 0 cannot be told apart
        // from leaving the setting out.
        s_section.AdapterScheduleInterval = (0, "Gross-control timer cadence (milliseconds) for adapters whose EvaluationMode is Scheduled. When greater than zero, this value overrides each adapter's in-code ScheduleInterval default. When zero (the default), the loader leaves the property out of the connection string so each adapter's own default wins");
        // This tolerance is in seconds, not milliseconds like the timing settings above, so the
        // default of 1200.0 is twenty minutes.
        s_section.AdapterValidTimeTolerance = (1200.0, "Gross-control LagTime/LeadTime override, in seconds, applied to every adapter connection string");
        // This is the last registration; the other adapter-level gross-control settings just above
        // are also applied from this section.
        s_section.AdapterTrackLatestUpdates = (true, "Gross-control diagnostic last-update tracking flag.");
    }
}
