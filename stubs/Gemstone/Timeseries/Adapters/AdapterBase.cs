// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
using System.Data;
using System.Text.RegularExpressions;
using Gemstone.Diagnostics;
using Gemstone.StringExtensions;

namespace Gemstone.Timeseries.Adapters;

/// <summary>
/// An adapter the host creates from a configuration row: it sets Name, DataSource and ConnectionString, then
/// calls Initialize and Start.
/// </summary>
public interface IAdapter : IDisposable
{
    string Name { get; set; }

    /// <summary>The host's metadata; its ActiveMeasurements table lists the measurements.</summary>
    DataSet DataSource { get; set; }

    string ConnectionString { get; set; }

    /// <summary>Raised with each status message.</summary>
    event EventHandler<(MessageLevel Level, string Message)>? StatusMessage;

    void Initialize();

    void Start();

    void Stop();
}

/// <summary>
/// Reads the settings an adapter's connection string gives: InputMeasurementKeys and OutputMeasurements (each a
/// list of signal IDs or "SOURCE:PointID" IDs, in order, or "FILTER table WHERE expression" over DataSource),
/// LagTime and LeadTime (seconds an input may lie behind or ahead of real time) and UseLocalClockAsRealTime.
/// </summary>
public abstract class AdapterBase : IAdapter
{
    private static readonly Regex s_filter = new(@"^FILTER\s+(\w+)\s+WHERE\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private long m_latestTimestamp;

    public event EventHandler<(MessageLevel Level, string Message)>? StatusMessage;

    public string Name { get; set; } = string.Empty;

    public DataSet DataSource { get; set; } = new();

    public string ConnectionString { get; set; } = string.Empty;

    /// <summary>Connection string settings, keys ignoring case.</summary>
    protected Dictionary<string, string> Settings { get; private set; } = new();

    public MeasurementKey[]? InputMeasurementKeys { get; set; }

    public IMeasurement[]? OutputMeasurements { get; set; }

    /// <summary>Seconds an input may lie behind real time; without limit by default.</summary>
    public double LagTime { get; set; } = double.PositiveInfinity;

    /// <summary>Seconds an input may lie ahead of real time; without limit by default.</summary>
    public double LeadTime { get; set; } = double.PositiveInfinity;

    /// <summary>When true real time is this machine's clock, else the newest input time.</summary>
    public bool UseLocalClockAsRealTime { get; set; }

    /// <summary>Current time in UTC ticks.</summary>
    public long RealTime => UseLocalClockAsRealTime ? DateTime.UtcNow.Ticks : m_latestTimestamp;

    public virtual void Initialize()
    {
        Settings = ConnectionString.ParseKeyValuePairs();

        if (Settings.TryGetValue(nameof(InputMeasurementKeys), out string? inputs))
            InputMeasurementKeys = ParseKeys(inputs);

        if (Settings.TryGetValue(nameof(OutputMeasurements), out string? outputs))
            OutputMeasurements = ParseKeys(outputs).Select(key => (IMeasurement)new Measurement { Key = key }).ToArray();

        if (Settings.TryGetValue(nameof(LagTime), out string? lagTime))
            LagTime = double.Parse(lagTime);

        if (Settings.TryGetValue(nameof(LeadTime), out string? leadTime))
            LeadTime = double.Parse(leadTime);

        if (Settings.TryGetValue(nameof(UseLocalClockAsRealTime), out string? useLocalClock))
            UseLocalClockAsRealTime = bool.Parse(useLocalClock);
    }

    public virtual void Start()
    {
    }

    public virtual void Stop()
    {
    }

    public void Dispose() => Stop();

    protected void OnStatusMessage(MessageLevel level, string message) => StatusMessage?.Invoke(this, (level, message));

    /// <summary>
    /// The inputs among <paramref name="measurements"/> that lie within LagTime and LeadTime of real time.
    /// </summary>
    protected IMeasurement[] SelectInputs(IEnumerable<IMeasurement> measurements)
    {
        IMeasurement[] inputs = measurements.Where(measurement => InputMeasurementKeys?.Contains(measurement.Key) ?? false).ToArray();

        foreach (IMeasurement input in inputs)
            m_latestTimestamp = Math.Max(m_latestTimestamp, input.Timestamp);

        long realTime = RealTime;

        return inputs.Where(input => (realTime - input.Timestamp) / (double)TimeSpan.TicksPerSecond <= LagTime &&
            (input.Timestamp - realTime) / (double)TimeSpan.TicksPerSecond <= LeadTime).ToArray();
    }

    // Keys in the order given; a FILTER expression selects the matching rows of a DataSource table, in row order
    private MeasurementKey[] ParseKeys(string value)
    {
        Match filter = s_filter.Match(value.Trim());

        if (filter.Success)
        {
            DataTable table = DataSource.Tables[filter.Groups[1].Value] ?? throw new InvalidOperationException($"DataSource has no table \"{filter.Groups[1].Value}\".");

            return table.Select(filter.Groups[2].Value).Select(row => MeasurementKey.LookUpOrCreate(Guid.Parse(row["SignalID"].ToString()!), row["ID"].ToString()!)).ToArray();
        }

        return value.Split([';', ','], StringSplitOptions.RemoveEmptyEntries).Where(token => token.Trim().Length > 0)
            .Select(token => MeasurementKey.TryParse(token, out MeasurementKey key) ? key : throw new InvalidOperationException($"\"{token.Trim()}\" is not an active measurement."))
            .ToArray();
    }
}
