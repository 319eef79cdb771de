using Gemstone.Configuration;
using Gemstone.IO;

namespace DNP3ConfigLoader;

// This class defines the configuration settings for the application.
public class Settings : IDefineSettings
{
    private static dynamic? s_section;

    // Carries the values bound into the section that DefineSettings set up
    public Settings() => s_section?.Bind(this);

    // The name of the openPDC host service to use when connecting to configuration
    public string HostService { get; set; }

    // Default installation path for the host service
    public string DefaultInstallPath { get; set; }

    // Path to openPDCConsole.exe
    public string ConsolePath { get; set; }

    // Connection string override for the host service just incase connection can't be established by querying the PID
    public string ConnectionString { get; set; }

    // Data provider string override for the host service just incase connection can't be established by querying the PID
    public string DataProviderString { get; set; }

    // CIM export CSV file that the device CSV and tag maps are made from; blank skips CIM processing
    public string CIMExportFilePath { get; set; }

    // Device CSV file (Name, Substation, Connection, TagMapFileName) that drives device configuration
    public string DeviceCSVFilePath { get; set; }

    // Target historian for measurements
    public string TargetSource { get; set; }

    // Company acronym if missing from tag map (critical for samples)
    public string CompanyAcronym { get; set; }

    // Folder for the run reports and warnings log; a relative path resolves against the settings folder
    public string ReportDirectory { get; set; }

    // DNP3 adapter setting: pattern that pairs a point's tag with its quality flags measurement
    public string TagMatchPattern { get; set; }

    // Suffix of the point tag and alternate tag of a point's quality flags measurement
    public string QualityTagSuffix { get; set; }

    // DNP3 adapter setting: polling intervals per point class
    public string PollingIntervals { get; set; }

    // Folder the device config and mapping XML files are written to
    public string OutputDirectory { get; set; }

    // Folder holding the Device.xml, IndexMap.xml and Mapping.xml templates
    public string TemplateDirectory { get; set; }

    // Folder the tag map CSV files made from the CIM export are written to
    public string TagMapDirectory { get; set; }

    // DNP3 port used when a device connection names none
    public int DefaultDNP3Port { get; set; }

    // IEEE C37.118 version whose alternate tag lengths apply; before 2011 tags are 16 characters
    public int IEEEC37_118Version { get; set; }

    // Default access ID for devices
    public int DefaultAccessID { get; set; }

    // Default frames per second for devices
    public int DefaultFramesPerSecond { get; set; }

    // Default measurement reporting interval for devices
    public int DefaultMeasurementReportingInterval { get; set; }

    // Delay in milliseconds between commands sent to host console process
    public int CommandDelayMilliseconds { get; set; }

    // Timeout in milliseconds for host console process
    public int ProcessTimeoutMilliseconds { get; set; }

    // Calculation interval of the adapters that concatenate two binary points
    public int DigitalPollingInterval { get; set; }

    // Determines if the S-bit inversion marked in the tag maps is applied
    public bool ApplySBitInversion { get; set; }

    // Determines if the X-bit inversion marked in the tag maps is applied
    public bool ApplyXBitInversion { get; set; }

    // Determines if a deleted orphan device's config, mapping and tag map files are removed
    public bool CleanupStaleFiles { get; set; }

    // DNP3 adapter setting: map point quality to measurement state flags
    public bool MapQualityToStateFlags { get; set; }

    // DNP3 adapter setting: publish point quality flags as measurements of their own
    public bool PublishFlagsAsSeparateMeasurements { get; set; }

    // Determines if adapters should be initialized after configuration
    public bool InitializeAdapters { get; set; }

    // Default value for determining if new devices should be enabled
    public bool DefaultEnableDevices { get; set; }

    // Largest share of devices, in percent, that OrphanHandling may disable or delete in one run
    public double MaxOrphanDeviceRemovalPercent { get; set; }

    // Lag and lead time, in seconds, of the adapters that concatenate two binary points
    public double ValidTimeRange { get; set; }

    // Comment character for CSV file rows
    public char CommentChar { get; set; }

    // Action for devices no longer in the device CSV
    public OrphanHandlingMode OrphanHandling { get; set; }

    // Defines the settings for the application within the given settings category
    public static void DefineSettings(Gemstone.Configuration.Settings settings, string settingsCategory)
    {
        // The section is kept in a static field so it stays available after this method returns;
        // the null-forgiving operator assumes the category always exists.
        s_section = settings[settingsCategory]!;
        dynamic section = s_section;
        // Each value is a (default, description) tuple, and the first item also fixes the type the
        // setting is read as. Keep the literal's type in line with the property, for example a
        // char for CommentChar and a double for MaxOrphanDeviceRemovalPercent.
        section.HostService = ("openPDC", "Name of the host service to load configuration from");
        section.DefaultInstallPath = ("C:\\Program Files\\openPDC\\", "Default installation path for the host service");
        section.ConsolePath = ("C:\\Program Files\\openPDC\\openPDCConsole.exe", "Path to host service console application");
        // An empty string here means no override, so the connection details come from the host
        // service configuration instead.
        section.ConnectionString = ("", "Host service database connection string override -- leave blank to use host service configuration");
        section.DataProviderString = ("", "Host service database data provider string override -- leave blank to use host service configuration");
        section.CIMExportFilePath = ("", "CIM export CSV file (include path if not in same directory as executable) that the device CSV and tag map files are made from -- leave blank to use the device CSV file as it is");
        section.DeviceCSVFilePath = ("Devices.csv", "Device CSV file (include path if not in same directory as executable) with columns Name, Substation, Connection and TagMapFileName");
        section.TargetSource = ("PPA", "Target historian for measurements");
        section.CompanyAcronym = ("XYZ", "Default company acronym");
        section.ReportDirectory = ("reports/", "Output directory for run reports (device, measurement, reassignment and orphan CSVs and the warnings log) -- a relative path is under the settings folder");
        section.TagMatchPattern = ("*", "Pattern the DNP3 adapter uses to pair a point's tag with its quality flags measurement");
        section.QualityTagSuffix = ("-QF", "Suffix of the point tag and alternate tag of a point's quality flags measurement");
        section.PollingIntervals = ("Class0=60000; Class1=1000; Class2=1000; Class3=1000", "Polling intervals, in milliseconds, per DNP3 point class, passed to the DNP3 adapter");
        section.OutputDirectory = ("C:\\Program Files\\openPDC\\DNP3\\", "Output directory for the device config and mapping XML files the DNP3 adapter reads");
        // The templates ship beside the program, so the default does not depend on the working
        // directory.
        section.TemplateDirectory = (FilePath.GetAbsolutePath("Templates"), "Directory holding the Device.xml, IndexMap.xml and Mapping.xml templates");
        section.TagMapDirectory = ("TagMaps", "Directory the tag map CSV files made from the CIM export are written to");
        section.DefaultDNP3Port = (20000, "DNP3 port used for devices whose connection names none");
        section.IEEEC37_118Version = (2005, "IEEE C37.118 version of the alternate tags -- before 2011 they are limited to 16 characters");
        section.DefaultAccessID = (0, "Default access ID for devices");
        section.DefaultFramesPerSecond = (1, "Default frames per second for devices");
        // 50_000 is the same number as 50000; the underscore only groups the digits.
        section.DefaultMeasurementReportingInterval = (50_000, "Default measurement reporting interval for devices");
        section.CommandDelayMilliseconds = (1000, "Delay in milliseconds between commands sent to host console process");
        section.ProcessTimeoutMilliseconds = (30_000, "Timeout in milliseconds for host console process");
        section.DigitalPollingInterval = (1000, "Calculation interval, in milliseconds, of the adapters that concatenate two binary points");
        section.ApplySBitInversion = (true, "Determines if the S-bit inversion marked in the tag maps is applied");
        section.ApplyXBitInversion = (true, "Determines if the X-bit inversion marked in the tag maps is applied");
        section.CleanupStaleFiles = (true, "Determines if the config, mapping and tag map files of a deleted orphan device are removed");
        section.MapQualityToStateFlags = (true, "Determines if the DNP3 adapter maps point quality to measurement state flags");
        section.PublishFlagsAsSeparateMeasurements = (false, "Determines if point quality flags are published as measurements of their own");
        section.InitializeAdapters = (true, "Determines if adapters should be initialized after configuration");
        section.DefaultEnableDevices = (true, "Default value for determining if new devices should be enabled");
        section.MaxOrphanDeviceRemovalPercent = (10.0, "Largest share of devices, in percent, that OrphanHandling may disable or delete in one run -- above it orphans are left in place");
        section.ValidTimeRange = (5.0, "Lag and lead time, in seconds, of the adapters that concatenate two binary points");
        section.CommentChar = ('#', "Comment character for CSV file rows");
        // Stored as an enum, so a configured value must match a member name such as Leave, Disable
        // or Delete.
        section.OrphanHandling = (OrphanHandlingMode.Leave, "Action for devices no longer in the device CSV: 'Leave' (report only), 'Disable' (set Enabled=false on the device, its measurements and adapters) or 'Delete' (remove them)");
    }
}
