// Stand-in for the GSF library (not served by any registry): only the members this project calls.
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using GSF.Diagnostics;

namespace GSF.TimeSeries
{
    /// <summary>
    /// Quality and state of a measurement's value.
    /// </summary>
    [Flags]
    public enum MeasurementStateFlags : uint
    {
        Normal = 0,
        BadData = 1 << 0,
        SuspectData = 1 << 1,
        FlatlineAlarm = 1 << 2,
        BadTime = 1 << 3,
        MeasurementError = 1 << 4,
        CalculatedValue = 1 << 5,
        UpSampled = 1 << 6,
        DownSampled = 1 << 7
    }

    /// <summary>
    /// Identifies a measurement: its signal ID, and its numeric ID within its source, e.g. "PPA:12".
    /// </summary>
    public class MeasurementKey(Guid signalID, ulong id, string source)
    {
        public Guid SignalID { get; } = signalID;

        public ulong ID { get; } = id;

        public string Source { get; } = source;

        public override string ToString() => $"{Source}:{ID}";
    }

    /// <summary>
    /// What the configuration says of a measurement.
    /// </summary>
    public class MeasurementMetadata(MeasurementKey key, string tagName)
    {
        public MeasurementKey Key { get; } = key;

        public string TagName { get; } = tagName;
    }

    /// <summary>
    /// A time-stamped value of a measurement.
    /// </summary>
    public interface IMeasurement
    {
        MeasurementMetadata Metadata { get; }

        double Value { get; }

        Ticks Timestamp { get; }

        MeasurementStateFlags StateFlags { get; }
    }

    public class Measurement : IMeasurement
    {
        public MeasurementMetadata Metadata { get; set; }

        public double Value { get; set; }

        public Ticks Timestamp { get; set; }

        public MeasurementStateFlags StateFlags { get; set; }
    }
}

namespace GSF.TimeSeries.Data
{
    public static class DataSourceLookups
    {
        /// <summary>
        /// Finds the ActiveMeasurements row of a signal ID, or null.
        /// </summary>
        public static DataRow? LookupMetadata(DataSet dataSource, Guid signalID) =>
            dataSource.Tables["ActiveMeasurements"]?.Select($"SignalID = '{signalID}'").FirstOrDefault();
    }
}

namespace GSF.TimeSeries.Adapters
{
    /// <summary>
    /// Marks a method that a host may run as a command of the adapter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class AdapterCommandAttribute(string description, params string[] allowedRoles) : Attribute
    {
        public string Description { get; } = description;

        public string[] AllowedRoles { get; } = allowedRoles;
    }

    /// <summary>
    /// Base of an adapter that brings measurements into the host: the host sets its name, connection string
    /// and data source, then calls Initialize and Start, and receives what it publishes through its events.
    /// </summary>
    public abstract class InputAdapterBase : IDisposable
    {
        private static readonly Regex s_filterRegex = new(@"^FILTER\s+(?<table>\w+)\s+WHERE\s+(?<where>.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        protected InputAdapterBase() => Log = new LogPublisher(GetType().Name);

        public event EventHandler<EventArgs<ICollection<IMeasurement>>>? NewMeasurements;

        public event EventHandler<EventArgs<string>>? StatusMessage;

        public event EventHandler<EventArgs<Exception>>? ProcessException;

        public string Name { get; set; } = "";

        public string ConnectionString { get; set; } = "";

        public DataSet DataSource { get; set; } = new();

        public IMeasurement[]? OutputMeasurements { get; set; }

        /// <summary>
        /// True between Start and Stop.
        /// </summary>
        public bool Enabled { get; private set; }

        public long ProcessedMeasurements { get; private set; }

        public abstract bool SupportsTemporalProcessing { get; }

        public virtual string Status => new StringBuilder()
            .AppendLine($"                   Enabled: {Enabled}")
            .AppendLine($"    Processed measurements: {ProcessedMeasurements:N0}")
            .AppendLine($"       Output measurements: {OutputMeasurements?.Length ?? 0:N0}")
            .ToString();

        protected LogPublisher Log { get; }

        /// <summary>
        /// Whether Start connects on another thread.
        /// </summary>
        protected virtual bool UseAsyncConnect => true;

        public virtual void Initialize()
        {
        }

        /// <summary>
        /// Starts the adapter, first stopping it when it runs, and connects.
        /// </summary>
        public virtual void Start()
        {
            Stop();
            Enabled = true;

            if (UseAsyncConnect)
                ThreadPool.QueueUserWorkItem(_ => Connect());
            else
                Connect();
        }

        public virtual void Stop()
        {
            if (!Enabled)
                return;

            Enabled = false;
            AttemptDisconnection();
        }

        public abstract string GetShortStatus(int maxLength);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        protected abstract void AttemptConnection();

        protected abstract void AttemptDisconnection();

        protected void OnNewMeasurements(ICollection<IMeasurement> measurements)
        {
            ProcessedMeasurements += measurements.Count;
            NewMeasurements?.Invoke(this, new EventArgs<ICollection<IMeasurement>>(measurements));
        }

        protected void OnStatusMessage(MessageLevel level, string status, string? eventName = null) =>
            StatusMessage?.Invoke(this, new EventArgs<string>(status));

        protected void OnProcessException(MessageLevel level, Exception exception, string? eventName = null) =>
            ProcessException?.Invoke(this, new EventArgs<Exception>(exception));

        /// <summary>
        /// Selects measurements from the data source by an expression "FILTER Table WHERE condition", where the
        /// table has the columns of ActiveMeasurements: ID ("Source:Number"), SignalID and PointTag.
        /// </summary>
        /// <param name="dataSource">Data source holding the table.</param>
        /// <param name="flag">A caller's option that this stand-in has no use for.</param>
        /// <param name="value">Filter expression.</param>
        protected IMeasurement[] ParseOutputMeasurements(DataSet dataSource, bool flag, string value)
        {
            Match filter = s_filterRegex.Match(value.Trim());

            if (!filter.Success)
                throw new ArgumentException($"Measurement filter \"{value}\" is not of the form FILTER Table WHERE condition.", nameof(value));

            return dataSource.Tables[filter.Groups["table"].Value].Select(filter.Groups["where"].Value).Select(row =>
            {
                string[] id = row["ID"].ToString().Split(':');
                MeasurementKey key = new(Guid.Parse(row["SignalID"].ToString()), ulong.Parse(id[1]), id[0]);
                return (IMeasurement)new Measurement { Metadata = new MeasurementMetadata(key, row["PointTag"].ToString()) };
            }).ToArray();
        }

        private void Connect()
        {
            try
            {
                AttemptConnection();
            }
            catch (Exception ex)
            {
                OnProcessException(MessageLevel.Error, ex, "ConnectionAttempt");
            }
        }
    }
}
