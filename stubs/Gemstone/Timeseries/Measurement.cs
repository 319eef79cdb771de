// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
namespace Gemstone.Timeseries;

/// <summary>
/// Quality of a measurement's value.
/// </summary>
[Flags]
public enum MeasurementStateFlags : uint
{
    Normal = 0,
    BadData = 1
}

/// <summary>
/// One time-stamped value of a measurement point.
/// </summary>
public interface IMeasurement
{
    MeasurementKey Key { get; }

    double Value { get; set; }

    /// <summary>UTC time in ticks.</summary>
    long Timestamp { get; set; }

    MeasurementStateFlags StateFlags { get; set; }
}

/// <summary>
/// A measurement value of a point.
/// </summary>
public class Measurement : IMeasurement
{
    public MeasurementKey Key { get; set; } = MeasurementKey.Undefined;

    public double Value { get; set; }

    public long Timestamp { get; set; }

    public MeasurementStateFlags StateFlags { get; set; }

    /// <summary>
    /// Copies the point and flags of <paramref name="source"/> with a new value and time.
    /// </summary>
    public static Measurement Clone(IMeasurement source, double value, long timestamp) =>
        new() { Key = source.Key, StateFlags = source.StateFlags, Value = value, Timestamp = timestamp };
}
