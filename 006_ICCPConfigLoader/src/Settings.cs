using Gemstone.Configuration;
using System.Collections.Generic;

namespace ICCPConfigLoader;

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

    // Name of the ICCP library adapter device
    public string DeviceName { get; set; }

    // Connection string for the ICCP library adapter device
    public string DeviceConnectionString { get; set; }

    // Tag map CSV file for ICCP (include path if not in same directory as executable)
    public string TagMapFileName { get; set; }

    // Target historian for measurements
    public string TargetSource { get; set; }

    // Company acronym if missing from tag map (critical for samples)
    public string CompanyAcronym { get; set; }

    // Determines whether the JALBETEC configuration should be updated - this option speeds auto-discovery during reconnect
    public bool UpdateICCPConfig { get; set; }
    
    // Path to the JALBETEC configuration XML file to update
    public string JalbeTecConfigPath { get; set; }
    
    // Column name for signal ID in tag map CSV file
    public string ColSignalID { get; set; }

    // Column name for tag name in tag map CSV file
    public string ColTagName { get; set; }

    // Column name for output name in tag map CSV file
    public string ColOutputName { get; set; }

    // Column name for data type in tag map CSV file
    public string ColDataType { get; set; }

    // Column name for scope in tag map CSV file
    public string ColScope { get; set; }

    // Semicolon-delimited data type mappings from CSV data type to ICCP data type
    public string DataTypeMap { get; set; }

    // Determines if adapters should be initialized after configuration
    public bool InitializeAdapters { get; set; }

    // Comment character for CSV file rows
    public char CommentChar { get; set; }

    // Default access ID for devices
    public int DefaultAccessID { get; set; }

    // Default frames per second for devices
    public int DefaultFramesPerSecond { get; set; }

    // Default measurement reporting interval for devices
    public int DefaultMeasurementReportingInterval { get; set; }

    // Default value for determining if new devices should be enabled
    public bool DefaultEnableDevices { get; set; }

    // Delay in milliseconds between commands sent to host console process
    public int CommandDelayMilliseconds { get; set; }

    // Timeout in milliseconds for host console process
    public int ProcessTimeoutMilliseconds { get; set; }

    // Defines the settings for the application within the given settings category
    public static void DefineSettings(Gemstone.Configuration.Settings settings, string settingsCategory)
    {
        // The section is kept in a static field so it stays available after this method returns;
        // the null-forgiving operator assumes the category always exists.
        s_section = settings[settingsCategory]!;
        dynamic section = s_section;
        // Each value is a (default, description) tuple, and the first item also fixes the type the
        // setting is read as. Keep the literal's type in line with the property, for example a
        // char for CommentChar and an int for the millisecond values.
        section.HostService = ("openPDC", "Name of the host service to load configuration from");
        section.DefaultInstallPath = ("C:\\Program Files\\openPDC\\", "Default installation path for the host service");
        section.ConsolePath = ("C:\\Program Files\\openPDC\\openPDCConsole.exe", "Path to host service console application");
        section.DeviceName = ("EGRID-ICCP", "Name of the ICCP library adapter device");
        section.DeviceConnectionString = ("AppName=JalbeTec; DataLossInterval=60", "Connection string for the ICCP library adapter device");
        section.TagMapFileName = ("ICCP_mapping_v3.csv", "Tag map CSV file for ICCP (include path if not in same directory as executable)");
        // An empty string here means no override, so the connection details come from the host
        // service configuration instead.
        section.ConnectionString = ("", "Host service database connection string override -- leave blank to use host service configuration");
        section.DataProviderString = ("", "Host service database data provider string override -- leave blank to use host service configuration");
        section.TargetSource = ("PPA", "Target historian for measurements");
        section.CompanyAcronym = ("XYZ", "Default company acronym");
        section.UpdateICCPConfig = (true, "Determines whether the JALBETEC configuration should be updated -- option speeds auto-discovery during reconnect");
        section.JalbeTecConfigPath = ("C:\\ProgramData\\GALDAVO\\Network\\Config\\siscoiccpcfg.xml", "Path to the JALBETEC configuration XML file to update");
        // An empty column name marks an optional column as not used; for ColScope this leads to
        // the "VMD" default in ExtractScope.
        section.ColSignalID = (string.Empty, "Column name for signal ID in tag map CSV file (optional)");
        section.ColTagName = ("id_di", "Column name for tag name in tag map CSV file");
        section.ColOutputName = ("output_name", "Column name for output name in tag map CSV file (optional)");
        section.ColDataType = ("ntyp_remote_di", "Column name for data type in tag map CSV file");
        section.ColScope = (string.Empty, "Column name for scope in tag map CSV file (optional, defaults to VMD)");
        // This default must follow the CSVType=ICCPType;... format that GetDataTypeMapDictionary
        // parses.
        section.DataTypeMap = ("REAL32=Real;REAL32-Q=RealQ;REAL32-Q-T=RealQTimeTag;STATUS=State;STATUS-Q=StateQ;STATUS-Q-T=StateQTimeTag;EMSCOUNT=Discrete;EMSCOUNT-Q=DiscreteQ;EMSCOUNT-Q-T=DiscreteQTimeTag", "Semicolon-delimited data type mappings from CSV data type to ICCP data type (format: CSVType=ICCPType;...)");
        section.InitializeAdapters = (true, "Determines if adapters should be initialized after configuration");
        section.CommentChar = ('#', "Comment character for CSV file rows");
        section.DefaultAccessID = (0, "Default access ID for devices");
        section.DefaultFramesPerSecond = (1, "Default frames per second for devices");
        // 50_000 is the same number as 50000; the underscore only groups the digits.
        section.DefaultMeasurementReportingInterval = (50_000, "Default measurement reporting interval for devices");
        section.DefaultEnableDevices = (true, "Default value for determining if new devices should be enabled");
        section.CommandDelayMilliseconds = (1000, "Delay in milliseconds between commands sent to host console process");
        section.ProcessTimeoutMilliseconds = (30_000, "Timeout in milliseconds for host console process");
    }

    /// <summary>
    /// Builds a case-insensitive lookup from DataTypeMap, so "real32" and "REAL32" resolve to the
    /// same ICCP type. For example, "REAL32=Real; STATUS=State" yields two entries: REAL32 -&gt;
    /// Real and STATUS -&gt; State.
    /// </summary>
    public Dictionary<string, string> GetDataTypeMapDictionary()
    {
        Dictionary<string, string> dataTypeDictionary = new(StringComparer.OrdinalIgnoreCase);

        // Empty segments from doubled or trailing semicolons are dropped, so "A=B;;" gives one
        // entry. An empty DataTypeMap gives an empty dictionary.
        foreach (string mapping in DataTypeMap.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Splitting on at most two parts keeps any further '=' inside the value, so "A=B=C"
            // maps A to "B=C".
            string[] parts = mapping.Split('=', 2);

            // Entries without an '=' are skipped rather than rejected, so a malformed item never
            // stops the rest of the map from loading. A repeated key keeps the last value given,
            // because assignment overwrites instead of throwing.
            if (parts.Length == 2)
                dataTypeDictionary[parts[0].Trim()] = parts[1].Trim();
        }

        return dataTypeDictionary;
    }

    /// <summary>
    /// Normalises a scope cell from the tag map, with blank or whitespace-only input giving "VMD".
    /// For example, "Bus scope" becomes "Bus", and " scope" on its own becomes "VMD" because
    /// nothing is left after the suffix is removed.
    /// </summary>
    public static string ExtractScope(string scope)
    {
        if (string.IsNullOrWhiteSpace(scope))
            return "VMD";

        // Remove common suffixes like in "VMD scope", "Bus scope", etc.
        scope = scope.Replace(" scope", "", StringComparison.OrdinalIgnoreCase).Trim();

        // If empty after removing suffix, default to VMD
        return string.IsNullOrEmpty(scope) ? "VMD" : scope;
    }
}
