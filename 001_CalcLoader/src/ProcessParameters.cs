using SeldeRex;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Numeric.EE;

namespace CalcLoader;

/// <summary>
/// Mutable runtime state shared by every pass. Indexes the bulk-loaded
/// reference tables (DNP3 CompositeIDs, existing Device and Measurement
/// rows, signal-type and protocol IDs) so per-row code can do O(1) lookups
/// instead of issuing one-shot SQL queries.
/// </summary>
public sealed class ProcessParameters
{
    /// <summary>
    /// Every PointTag already in use in the Measurement table or
    /// reserved during this run.
    /// </summary>
    public HashSet<string> KnownPointTags { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// CompositeIDs (DeviceAcronym.PointTag) of Measurements under devices
    /// matching the DNP3 device acronym template.
    /// </summary>
    public HashSet<string> DNP3CompositeIDs { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Usage counter for CompositeIDs outside <see cref="DNP3CompositeIDs"/>.
    /// </summary>
    public Dictionary<string, int> NonDNP3CompositeIDUsage { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set of CompositeIDs assigned as calc output during this run.
    /// Distinct from <see cref="DNP3CompositeIDs"/>, which is the universe
    /// of CompositeIDs eligible to be claimed as inputs.
    /// </summary>
    public HashSet<string> NonDNP3OutputCompositeIDs { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 1-based CSV line numbers of rows whose inputs could not be resolved.
    /// </summary>
    public HashSet<int> LineNumbersWithUnresolvableInputs { get; } = new();

    /// <summary>
    /// Diagnostic messages for rows whose inputs could not be fully
    /// resolved, keyed by the 1-based CSV <see cref="CalcRow.LineNumber"/>.
    /// </summary>
    public Dictionary<int, List<string>> UnresolvableInputWarningsByLine { get; } = new();

    /// <summary>
    /// MRID &rarr; Measurement lookup built from the initial load.
    /// </summary>
    public Dictionary<string, Measurement> MeasurementByMrid { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Composite (DeviceAcronym.PointTag) &rarr; Measurement lookup, used
    /// to resolve each calculation's input slots.
    /// </summary>
    public Dictionary<string, Measurement> MeasurementByCompositeID { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Bare PointTag-suffix &rarr; Measurement lookup, used to resolve
    /// external PointTag references (e.g., ICCP tags). Built from
    /// <see cref="CalcLoader.TableOperations.MeasurementOperations.LoadMeasurementsByPointTagSuffix"/>
    /// at startup and keyed case-insensitively.
    /// </summary>
    public Dictionary<string, Measurement> MeasurementByPointTagSuffix { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Accumulator name per calc MRID.
    /// </summary>
    public Dictionary<string, string> AccumulatorNameByMrid { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Device Acronym &rarr; Device lookup.
    /// </summary>
    public Dictionary<string, Device> DeviceByAcronym { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Materialized CSV (all blocks expanded into individual rows).
    /// Built once at startup so passes can address rows by index.
    /// </summary>
    public IReadOnlyList<CalcRow> CalcRows { get; set; } = [];

    /// <summary>
    /// Slot resolution outcome per CSV row, indexed by 1-based CSV
    /// <see cref="CalcRow.LineNumber"/>.
    /// </summary>
    public Dictionary<int, SlotResolutionResult> ResolutionsByLineNumber { get; } = new();

    /// <summary>
    /// Next free 1-based SignalReference index per device.
    /// </summary>
    public Dictionary<int, int> SignalReferenceIndexByDeviceID { get; } = new();

    /// <summary>
    /// Measurements added during processing that await insert.
    /// </summary>
    public List<Measurement> PendingMeasurementInserts { get; } = [];

    /// <summary>
    /// <c>PointTag</c> &rarr; owning calc <c>MRID</c> index over every
    /// <c>Measurement</c> the loader has touched.
    /// </summary>
    public Dictionary<string, string> PointTagOwnerByTag { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Cache backing <see cref="GetAdapterDataSource"/>.
    /// </summary>
    private System.Data.DataSet m_adapterDataSource;

    /// <summary>
    /// Only the report directory is touched here; all other state is filled by the loading steps
    /// that run after construction.
    /// </summary>
    public ProcessParameters(Settings settings, AdoDataConnection connection, Guid nodeID, int historianID, int virtualProtocolID, Dictionary<string, int> signalTypeIDs, IReadOnlyDictionary<string, CalcDefinition> calcsByEMSName, IReadOnlyList<CalcDefinition> allCalcDefinitions)
    {
        Settings = settings;
        Connection = connection;
        NodeID = nodeID;
        HistorianID = historianID;
        VirtualProtocolID = virtualProtocolID;
        SignalTypeIDs = signalTypeIDs;
        CalcsByEMSName = calcsByEMSName;
        AllCalcDefinitions = allCalcDefinitions;
        MeasurementTable = new TableOperations<Measurement>(connection);
        DeviceTable = new TableOperations<Device>(connection);
        CustomActionAdapterTable = new TableOperations<CustomActionAdapter>(connection);
        CustomFilterAdapterTable = new TableOperations<CustomFilterAdapter>(connection);

        // Creating the directory up front means report writing later in the run does not have to
        // check for it.
        if (!Directory.Exists(settings.ReportDirectory))
            Directory.CreateDirectory(settings.ReportDirectory);

        // A trailing separator is ensured so report file names can be joined by simple
        // concatenation; either slash style already present is accepted as-is.
        ReportDirectory = (settings.ReportDirectory.EndsWith('/') || settings.ReportDirectory.EndsWith('\\')) ? settings.ReportDirectory : settings.ReportDirectory + Path.DirectorySeparatorChar;
    }

    public Settings Settings { get; }

    /// <summary>
    /// Adapters that need the host service's <c>initialize</c> command
    /// once the database changes are in place.
    /// </summary>
    public HashSet<string> AdaptersRequiringInitialization { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public AdoDataConnection Connection
    {
        get;
    }

    public Guid NodeID { get; }

    public int HistorianID { get; }

    public int VirtualProtocolID { get; }

    public Dictionary<string, int> SignalTypeIDs { get; }

    public IReadOnlyDictionary<string, CalcDefinition> CalcsByEMSName { get; }

    public IReadOnlyList<CalcDefinition> AllCalcDefinitions { get; }

    public TableOperations<Measurement> MeasurementTable { get; }

    public TableOperations<Device> DeviceTable { get; }

    public TableOperations<CustomActionAdapter> CustomActionAdapterTable { get; }

    public TableOperations<CustomFilterAdapter> CustomFilterAdapterTable { get; }

    public string ReportDirectory { get; }

    /// <summary>
    /// Gets the cached <c>ActiveMeasurement</c> data set, exposed to
    /// adapters under the table name <c>ActiveMeasurements</c>.
    /// </summary>
    public System.Data.DataSet GetAdapterDataSource()
    {
        // The data set is loaded on first use and kept for the rest of the run, so rows added to
        // ActiveMeasurement after that first call are not reflected.
        if (m_adapterDataSource is not null)
            return m_adapterDataSource;

        System.Data.DataSet dataSource = Connection.RetrieveDataSet("SELECT * FROM ActiveMeasurement");
        // Renamed because adapters look the table up as "ActiveMeasurements", while the database
        // view is named ActiveMeasurement.
        dataSource.Tables[0].TableName = "ActiveMeasurements";
        m_adapterDataSource = dataSource;

        return dataSource;
    }

    /// <summary>
    /// Composite key (pairing name, MRID) → AdditionalOutput CompositeID.
    /// </summary>
    public Dictionary<(string PairingName, string Mrid), string> PairedAdditionalOutputs { get; } = new(PairingKeyComparer.Instance);

    /// <summary>
    /// Equality comparer backing <see cref="PairedAdditionalOutputs"/>.
    /// Both halves of the key are compared case-insensitively.
    /// </summary>
    private sealed class PairingKeyComparer : IEqualityComparer<(string a, string b)>
    {
        /// <summary>
        /// A single shared instance is enough because the comparer holds no state.
        /// </summary>
        public static readonly PairingKeyComparer Instance = new();

        public bool Equals((string a, string b) x, (string a, string b) y) =>
            StringComparer.OrdinalIgnoreCase.Equals(x.a, y.a) &&
            StringComparer.OrdinalIgnoreCase.Equals(x.b, y.b);

        /// <summary>
        /// Null halves hash as empty strings so that keys with null parts can still be hashed; the
        /// hash ignores case to match Equals.
        /// </summary>
        public int GetHashCode((string a, string b) obj) =>
            HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.a ?? string.Empty),
                             StringComparer.OrdinalIgnoreCase.GetHashCode(obj.b ?? string.Empty));
    }

    /// <summary>
    /// AdapterName → <see cref="CustomActionAdapter"/> for every
    /// <c>CALC!%</c>-named action adapter the loader has loaded or inserted.
    /// </summary>
    public Dictionary<string, CustomActionAdapter> CustomActionAdapterByName { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// AdapterName → <see cref="CustomFilterAdapter"/> for every
    /// <c>CALC!%</c>-named filter adapter the loader has loaded or inserted.
    /// Same comparer rules as <see cref="CustomActionAdapterByName"/>.
    /// </summary>
    public Dictionary<string, CustomFilterAdapter> CustomFilterAdapterByName { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Action adapters that await batched insert (matching how
    /// <see cref="PendingMeasurementInserts"/> works for measurements).
    /// </summary>
    public List<CustomActionAdapter> PendingActionAdapterInserts { get; } = [];

    /// <summary>
    /// Filter adapters that await batched insert.
    /// Same lifecycle as <see cref="PendingActionAdapterInserts"/>.
    /// </summary>
    public List<CustomFilterAdapter> PendingFilterAdapterInserts { get; } = [];

    /// <summary>
    /// Case-insensitive set of <c>AdapterName</c>s the loader has
    /// actually rewritten during this run.
    /// </summary>
    public HashSet<string> WrittenAdapterNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
