// Stand-in for the GSF library (not served by any registry): only the members this project calls.
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using GSF.Diagnostics;

namespace GSF
{
    /// <summary>
    /// Event arguments carrying one value.
    /// </summary>
    public class EventArgs<T>(T argument) : EventArgs
    {
        public T Argument { get; } = argument;
    }

    /// <summary>
    /// A time in 100-nanosecond ticks, as <see cref="DateTime.Ticks"/>.
    /// </summary>
    public readonly struct Ticks(long value)
    {
        private readonly long m_value = value;

        /// <summary>
        /// Spells this span of time out in seconds, rounded to <paramref name="secondPrecision"/> digits;
        /// a span below <paramref name="minimumSubSecondResolution"/> seconds is told as less than that.
        /// </summary>
        public string ToElapsedTimeString(int secondPrecision, double minimumSubSecondResolution)
        {
            double seconds = m_value / (double)TimeSpan.TicksPerSecond;

            return seconds < minimumSubSecondResolution
                ? $"less than {minimumSubSecondResolution.ToString(CultureInfo.InvariantCulture)} seconds"
                : $"{Math.Round(seconds, secondPrecision).ToString(CultureInfo.InvariantCulture)} seconds";
        }

        public static implicit operator Ticks(long value) => new(value);

        public static implicit operator long(Ticks ticks) => ticks.m_value;
    }

    /// <summary>
    /// Unix time: seconds since 1970-01-01 UTC.
    /// </summary>
    public static class UnixTimeTag
    {
        /// <summary>
        /// Ticks of the Unix epoch, 1970-01-01 00:00:00 UTC.
        /// </summary>
        public static readonly Ticks BaseTicks = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
    }

    public static class StringExtensions
    {
        /// <summary>
        /// Centers the text in a field of <paramref name="maxLength"/> characters, cutting it when longer.
        /// </summary>
        public static string CenterText(this string value, int maxLength)
        {
            if (value.Length >= maxLength)
                return value.Substring(0, maxLength);

            int left = (maxLength - value.Length) / 2;
            return value.PadLeft(left + value.Length).PadRight(maxLength);
        }
    }
}

namespace GSF.Diagnostics
{
    /// <summary>
    /// Severity of a message, lowest first.
    /// </summary>
    public enum MessageLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    public static class Logger
    {
        /// <summary>
        /// Records an exception that is handled by being ignored.
        /// </summary>
        public static void SwallowException(Exception ex, string message, string source) =>
            Trace.TraceWarning($"{source}: {message}: {ex.Message}");
    }

    /// <summary>
    /// Publishes log messages for one owner.
    /// </summary>
    public class LogPublisher(string owner)
    {
        public void Publish(MessageLevel level, string eventName, string message, string details) =>
            Trace.WriteLine($"[{level}] {owner}.{eventName}: {message} ({details})");
    }
}

namespace GSF.Reflection
{
    /// <summary>
    /// Information about an assembly.
    /// </summary>
    public class AssemblyInfo(Assembly assembly)
    {
        public Assembly Assembly { get; } = assembly;

        /// <summary>
        /// The assembly whose code asks for it.
        /// </summary>
        public static AssemblyInfo ExecutingAssembly
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => new(Assembly.GetCallingAssembly());
        }
    }
}

namespace GSF.Configuration
{
    /// <summary>
    /// Marks a property that is set from a connection string.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConnectionStringParameterAttribute : Attribute;

    /// <summary>
    /// Sets the properties of an object that carry <typeparamref name="TParameterAttribute"/> from a connection string.
    /// </summary>
    public class ConnectionStringParser<TParameterAttribute> where TParameterAttribute : Attribute
    {
        /// <summary>
        /// Each "Name=Value; ..." pair sets the property of that name (ignoring case), converted to its type;
        /// a property missing from the string takes its [DefaultValue], when it has one.
        /// </summary>
        public void ParseConnectionString(string connectionString, object settings)
        {
            Dictionary<string, string> pairs = new(StringComparer.OrdinalIgnoreCase);

            foreach (string pair in (connectionString ?? "").Split([';'], StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(['='], 2);

                if (parts.Length == 2)
                    pairs[parts[0].Trim()] = parts[1].Trim();
            }

            foreach (PropertyInfo property in settings.GetType().GetProperties())
            {
                if (property.GetCustomAttribute<TParameterAttribute>() is null)
                    continue;

                if (pairs.TryGetValue(property.Name, out string? text))
                    property.SetValue(settings, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(text));
                else if (property.GetCustomAttribute<DefaultValueAttribute>() is { } defaultValue)
                    property.SetValue(settings, Convert.ChangeType(defaultValue.Value, property.PropertyType, CultureInfo.InvariantCulture));
            }
        }
    }
}

// Namespaces that the project's files import
namespace GSF.Console { internal static class NamespaceMarker; }
namespace GSF.Data { internal static class NamespaceMarker; }
namespace GSF.IO { internal static class NamespaceMarker; }
namespace GSF.Threading { internal static class NamespaceMarker; }
