// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
using System.Collections.Concurrent;

namespace Gemstone.Timeseries.Adapters;

/// <summary>
/// An adapter that the host hands the measurements it subscribes to and that publishes new ones.
/// </summary>
public interface IActionAdapter : IAdapter
{
    MeasurementKey[]? InputMeasurementKeys { get; }

    IMeasurement[]? OutputMeasurements { get; }

    /// <summary>Raised with each batch of measurements the adapter publishes.</summary>
    event EventHandler<ICollection<IMeasurement>>? NewMeasurements;

    /// <summary>Hands the adapter measurements; it keeps those it subscribes to.</summary>
    void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements);
}

/// <summary>
/// The latest measurement of each input.
/// </summary>
public sealed class LatestMeasurementCache
{
    private readonly ConcurrentDictionary<MeasurementKey, IMeasurement> m_measurements = new();

    /// <summary>The latest value of <paramref name="key"/>, NaN when there is none.</summary>
    public double this[MeasurementKey key] => m_measurements.TryGetValue(key, out IMeasurement? measurement) ? measurement.Value : double.NaN;

    public bool TryGetMeasurement(MeasurementKey key, out IMeasurement? measurement) => m_measurements.TryGetValue(key, out measurement);

    internal void Update(IMeasurement measurement) => m_measurements[measurement.Key] = measurement;
}

/// <summary>
/// Action adapter: keeps the latest value of each input it is handed and processes each new batch of inputs.
/// </summary>
public abstract class ActionAdapterBase : AdapterBase, IActionAdapter
{
    public event EventHandler<ICollection<IMeasurement>>? NewMeasurements;

    public LatestMeasurementCache LatestMeasurements { get; } = new();

    public void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
    {
        IMeasurement[] inputs = SelectInputs(measurements);

        foreach (IMeasurement input in inputs)
            LatestMeasurements.Update(input);

        if (inputs.Length > 0)
            ProcessMeasurements(inputs);
    }

    /// <summary>Processes a batch of new inputs, already in LatestMeasurements.</summary>
    protected abstract void ProcessMeasurements(IMeasurement[] measurements);

    protected void OnNewMeasurements(ICollection<IMeasurement> measurements) => NewMeasurements?.Invoke(this, measurements);
}
