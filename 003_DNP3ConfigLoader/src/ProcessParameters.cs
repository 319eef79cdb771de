/*
 * Holds the state shared by one loader run. This includes the IDs looked up from the database, the
 * connection and the table helpers built on it, the normalized directory paths and the XML
 * templates read from disk. It also holds the in-memory caches, pending insert queues and
 * bookkeeping lists that later stages fill and read. The constructor creates the output, tag map
 * and report directories when they are missing and reads Device.xml, IndexMap.xml and Mapping.xml,
 * so a missing template stops construction with an exception. All three directory properties end
 * in a separator so callers can append file names directly, and all string-keyed caches except
 * ProcessedAcronyms ignore case.
 */
using Gemstone.Data;
using Gemstone.Data.Model;
using System.Linq.Expressions;

namespace DNP3ConfigLoader;

public class ProcessParameters
{
    /// <summary>
    /// Composite format string with a single placeholder; for example, formatting it with "SUB1"
    /// yields "SUB1-DNP3".
    /// </summary>
    public const string DeviceAcronymTemplate = "{0}-DNP3";

    public ProcessParameters(Settings settings, AdoDataConnection connection, Guid nodeID, int historianID, int protocolID, Dictionary<string,int> signalTypeIDs)
    {
        Connection = connection;
        Settings = settings;
        NodeID = nodeID;
        HistorianID = historianID;
        ProtocolID = protocolID;
        SignalTypeIDs = signalTypeIDs;
        CompanyAcronym = Common.GetCleanIdentifier(settings.CompanyAcronym);
        // All four table helpers wrap the same connection, so their reads and writes go through
        // the one database session opened by the caller.
        MeasurementTable = new TableOperations<Measurement>(connection);
        DeviceTable = new TableOperations<Device>(connection);
        CustomFilterAdapterTable = new TableOperations<CustomFilterAdapter>(connection);
        CustomActionAdapterTable = new TableOperations<CustomActionAdapter>(connection);

        // Directory.CreateDirectory also creates any missing parent folders, so a nested path that
        // does not exist yet is fine.
        if (!Directory.Exists(settings.OutputDirectory))
            Directory.CreateDirectory(settings.OutputDirectory);

        // The setting must be non-empty because [^1] reads its last character; on Windows "C:\Out"
        // becomes "C:\Out\", while "C:\Out/" is kept as given.
        OutputDirectory = settings.OutputDirectory[^1] is '/' or '\\' ? settings.OutputDirectory : $"{settings.OutputDirectory}{Path.DirectorySeparatorChar}";

        if (!Directory.Exists(settings.TagMapDirectory))
            Directory.CreateDirectory(settings.TagMapDirectory);

        TagMapDirectory = settings.TagMapDirectory[^1] is '/' or '\\' ? settings.TagMapDirectory : $"{settings.TagMapDirectory}{Path.DirectorySeparatorChar}";

        // A relative report directory is combined with the value from UserSettingsPath.GetINIPath,
        // while a rooted one is used unchanged.
        string reportDirPath = Path.IsPathRooted(settings.ReportDirectory) ? settings.ReportDirectory : Path.Combine(UserSettingsPath.GetINIPath(), settings.ReportDirectory);

        if (!Directory.Exists(reportDirPath))
            Directory.CreateDirectory(reportDirPath);

        ReportDirectory = reportDirPath[^1] is '/' or '\\' ? reportDirPath : $"{reportDirPath}{Path.DirectorySeparatorChar}";

        // The template directory is only normalized here and is neither created nor checked, so
        // the three reads below are what fail if it is wrong.
        string templateDirectory = settings.TemplateDirectory.EndsWith('/') || settings.TemplateDirectory.EndsWith('\\') ? settings.TemplateDirectory : $"{settings.TemplateDirectory}{Path.DirectorySeparatorChar}";

        DeviceTemplate = File.ReadAllText(templateDirectory + "Device.xml");
        IndexMapTemplate = File.ReadAllText(templateDirectory + "IndexMap.xml");
        MappingTemplate = File.ReadAllText(templateDirectory + "Mapping.xml");
    }

    public AdoDataConnection Connection { get; }
    public Settings Settings { get; }
    public Guid NodeID { get; }
    public int HistorianID { get; }
    public int ProtocolID { get; }
    public Dictionary<string, int> SignalTypeIDs { get; }
    public string CompanyAcronym { get; }
    public string OutputDirectory { get; }
    public string TagMapDirectory { get; }
    public string ReportDirectory { get; }
    public string DeviceTemplate { get; }
    public string IndexMapTemplate { get; }
    public string MappingTemplate { get; }
    public TableOperations<Measurement> MeasurementTable { get; }
    public TableOperations<Device> DeviceTable { get; }
    public TableOperations<CustomFilterAdapter> CustomFilterAdapterTable { get; }
    public TableOperations<CustomActionAdapter> CustomActionAdapterTable { get; }

    // Caches
    public HashSet<string> VerifiedAdapterNames { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unlike the other string sets and maps here, this one uses the default comparer, so "abc" and
    /// "ABC" are two separate entries.
    /// </summary>
    public HashSet<string> ProcessedAcronyms { get; } = [];
    public Dictionary<string, Measurement> MeasurementBySignalReference { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<Guid, Measurement> MeasurementBySignalID { get; } = new();

    public Dictionary<string, Device> DeviceByAcronym { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, CustomActionAdapter> CustomActionAdapterByName { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, CustomFilterAdapter> CustomFilterAdapterByName { get; } = new(StringComparer.OrdinalIgnoreCase);

    // Pending insert queues for device and adapter creation, flushed per-batch alongside Measurement inserts.
    public List<Measurement> PendingMeasurementInserts { get; } = [];
    /// <summary>
    /// Device, action-adapter and filter-adapter queues are drained again by Program.Run after CSV
    /// processing, to catch anything left over from the per-batch flushes.
    /// </summary>
    public List<Device> PendingDeviceInserts { get; } = [];
    public List<CustomActionAdapter> PendingActionAdapterInserts { get; } = [];
    public List<CustomFilterAdapter> PendingFilterAdapterInserts { get; } = [];

    // Tracks all measurement point tags created by the current CSV parsing run. Used to identify measurements
    // that were scanned for device-level deletion but not re-added, meaning they should be regenerated.
    public HashSet<string> KeptPointTags { get; } = new(StringComparer.OrdinalIgnoreCase);

    // Memory-only lookup of existing measurements keyed by "deviceID \0 pointTag" for fast per-point upsert checks
    // within a device without round-tripping the DB.
    public Dictionary<string, Measurement> MeasurementByDeviceAndPointTag { get; } = new(StringComparer.OrdinalIgnoreCase);

    // Memory-only lookup of all measurements for a device (keyed by DeviceID), used for deletion scans.
    public Dictionary<int, List<Measurement>> MeasurementByDeviceID { get; } = new();

    // Memory-only index of existing signal-reference indices per device, keyed by "deviceID \0 signalReferenceSuffix".
    // Value is the max index found for those signal references on the device.
    public Dictionary<string, int> SignalReferenceIndexByDevice { get; } = new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> ProcessedDeviceAcronyms { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> SkippedDeviceAcronyms { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each entry pairs a measurement or device acronym with the table action taken on it, giving a
    /// per-record log of what the run did.
    /// </summary>
    public List<(Measurement Measurement, TableOperations.TableAction Action)> MeasurementActions { get; } = [];
    public List<(string Acronym, TableOperations.TableAction Action)> DeviceActions { get; } = [];

    // Reconciliation handling bookkeeping
    public List<MappingReassignment> Reassignments { get; } = [];
    public List<OrphanDevice> Orphans { get; } = [];
    /// <summary>
    /// Program.Run passes this list to the device and measurement bulk loaders, which can append
    /// messages to it.
    /// </summary>
    public List<string> Warnings { get; } = [];

    /// <summary>
    /// The NUL separator keeps composite keys from colliding: device 1 with tag "23" gives "1\023",
    /// whereas plain concatenation would make it equal to device 12 with tag "3". For example,
    /// device 42 and tag "ABC" give "42\0ABC".
    /// </summary>
    public static string MeasurementKey(int deviceID, string pointTag) => $"{deviceID}\0{pointTag}";
    public static string SignalReferenceIndexKey(int deviceID, string signalTypeSuffix) => $"{deviceID}\0{signalTypeSuffix}";
}
