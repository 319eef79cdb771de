namespace JalbeTec;

/// <summary>
/// Defines extension methods for originated data values.
/// </summary>
public static class DataValueExtensions
{
    /// <summary>
    /// Reinterprets a signed 32-bit integer as an IEEE 754 single-precision floating-point value.
    /// </summary>
    /// <param name="value">Signed 32-bit integer to reinterpret</param>
    /// <returns>Single-precision floating-point</returns>
    internal static unsafe float AsSingle(this int value) =>
        *(float*)&value;

    /// <summary>
    /// Converts a timestamp to a .NET DateTime.
    /// </summary>
    /// <param name="timestamp">Timestamp to convert.</param>
    /// <returns>Converted .NET DateTime in UTC.</returns>
    public static DateTime AsDateTime(this Timestamp timestamp) =>
        new((long)(GSF.UnixTimeTag.BaseTicks + (GSF.Ticks)(timestamp.Seconds * TimeSpan.TicksPerSecond) + (GSF.Ticks)(timestamp.Milliseconds * TimeSpan.TicksPerMillisecond)), DateTimeKind.Utc);
}
