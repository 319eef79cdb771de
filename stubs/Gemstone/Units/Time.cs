// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
using System.Globalization;

namespace Gemstone.Units;

/// <summary>
/// Time span formatting.
/// </summary>
public static class Time
{
    /// <summary>
    /// Formats seconds as text such as "1 hour 2 minutes 3.25 seconds", with seconds to the given precision.
    /// </summary>
    public static string ToElapsedTimeString(double seconds, int secondPrecision = 2)
    {
        List<string> parts = [];
        double remaining = Math.Abs(seconds);

        foreach ((string unit, double size) in new[] { ("day", 86400D), ("hour", 3600D), ("minute", 60D) })
        {
            long count = (long)(remaining / size);

            if (count == 0)
                continue;

            parts.Add($"{count} {unit}{(count == 1 ? "" : "s")}");
            remaining -= count * size;
        }

        remaining = Math.Round(remaining, secondPrecision);

        if (remaining > 0 || parts.Count == 0)
            parts.Add($"{remaining.ToString("0." + new string('#', Math.Max(secondPrecision, 0)), CultureInfo.InvariantCulture)} second{(remaining == 1 ? "" : "s")}");

        return (seconds < 0 ? "-" : "") + string.Join(" ", parts);
    }
}
