// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
using System.Collections.Concurrent;

namespace Gemstone.Timeseries.Adapters;

/// <summary>
/// Filter adapter: sees the inputs it subscribes to in the host's stream before they are routed on. With
/// TrackLastProcessedInputs=true it keeps the last measurement it processed of each input.
/// </summary>
public abstract class FilterAdapterBase : AdapterBase
{
    private readonly ConcurrentDictionary<MeasurementKey, IMeasurement> m_lastProcessedInputs = new();

    public bool TrackLastProcessedInputs { get; set; }

    public IReadOnlyDictionary<MeasurementKey, IMeasurement> LastProcessedInputs => m_lastProcessedInputs;

    public override void Initialize()
    {
        base.Initialize();

        if (Settings.TryGetValue(nameof(TrackLastProcessedInputs), out string? track))
            TrackLastProcessedInputs = bool.Parse(track);
    }

    /// <summary>Hands the filter the host's measurements; it processes those it subscribes to.</summary>
    public void HandleNewMeasurements(ICollection<IMeasurement> measurements)
    {
        foreach (IMeasurement input in SelectInputs(measurements))
        {
            ProcessMeasurement(input);

            if (TrackLastProcessedInputs)
                m_lastProcessedInputs[input.Key] = input;
        }
    }

    protected abstract void ProcessMeasurement(IMeasurement measurement);
}
