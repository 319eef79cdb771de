#region [ Namespaces ]

using GSF.Configuration;
using JalbeTec;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using GSF;
using GSF.Data;
using GSF.Diagnostics;
using GSF.IO;
using GSF.Threading;
using GSF.TimeSeries;
using GSF.TimeSeries.Adapters;
using GSF.TimeSeries.Data;
using Timer = System.Timers.Timer;

#endregion

namespace ICCPAdapters
{
    /// <summary>
    /// Represents an ICCP input adapter.
    /// </summary>
    [Description("ICCP: Reads measurements from a remote ICCP/TASE.2 endpoint")]
    public class ICCPInputAdapter : InputAdapterBase
    {
        #region [ Members ]

        // Nested Types
        private enum DebugOperations
        {
            IgnoringSpecialProperty,
            IgnoringEmptyTag,
            ShowSampleTagMap,
            FoundTagMetadata
        }

        private enum Normality : byte
        {
            Normal = 0,
            Abnormal = 2
        }

        private enum Source : byte
        {
            Telemetered = 0,
            Calculated = 4,
            Entered = 8,
            Estimated = 12
        }

        private enum TimeValidity : byte
        {
            TimestampValid = 0,
            TimestampInvalid = 1
        }

        private enum Validity : byte
        {
            Valid = 0,
            Held = 16,
            Suspect = 32,
            NotValid = 48
        }

        // Constants

        /// <summary>
        /// Defines a regular expression where used to extract alternate tag in expected format of "ICCP{Domain/TagName:DataType}"
        /// </summary>
        private static readonly Regex s_alternateTagRegex = new Regex("ICCP\\{(?<config>[^}]+)\\}", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // Fields

        // Lookup table for alternate tags as { [Domain/]TagName, { Metadata, DataType } },
        // e.g. Tag "ICCP{MyDomain/MyTag:FLOAT}" creates an entry of { MyDomain/MyTag, { Metadata, Float } }
        private readonly Dictionary<string, (MeasurementMetadata Metadata, DataType DataType)> m_tagMap;

        private readonly Timer m_dataStreamMonitor;                 // Real-time data stream monitor
        private long m_dataValuesReceived;                          // Total number of data value events received
        private readonly HashSet<string> m_nonExistentTags;         // Tags that do not exist in metadata tag map
        private readonly HashSet<string> m_handledDebugOperations;  // Tags that were previously shown in debug mode
        private readonly HashSet<string> m_trackedMeasurements;     // Measurement keys that will receive special processing for inspection
        private bool m_measurementTrackingEnabled;                  // Flag that determines if inspection processing is enabled
        private long m_initializationStartTime;                     // Library initialization start time
        private bool m_disposed;

        // Singleton protection
        private static int s_singletonInitialized;
        private bool m_singletonOwner;                              // Set when this instance claimed the singleton flag

        #endregion

        #region [ Constructors ]

        /// <summary>
        /// Creates a new <see cref="ICCPInputAdapter"/> instance.
        /// </summary>
        public ICCPInputAdapter()
        {
            m_tagMap = new Dictionary<string, (MeasurementMetadata, DataType)>(StringComparer.OrdinalIgnoreCase);
            m_nonExistentTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            m_handledDebugOperations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            m_trackedMeasurements = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            m_dataStreamMonitor = new Timer();
            m_dataStreamMonitor.Elapsed += m_dataStreamMonitor_Elapsed;
            m_dataStreamMonitor.AutoReset = true;
            m_dataStreamMonitor.Enabled = false;
        }

        #endregion

        #region [ Properties ]

        /// <summary>
        /// Gets or sets configured application name referenced in Galdavo configuration files.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Defines configured application name referenced in Galdavo configuration files.")]
        [DefaultValue("JalbeTec")]
        public string AppName { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets interval, in milliseconds, for the API servicing timer.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Defines interval, in milliseconds, for the API servicing timer; defaults to 100ms.")]
        [DefaultValue(100)]
        public int ServiceInterval { get; set; }

        /// <summary>
        /// Gets or sets default logging level.
        /// </summary>
        [Description("Determines the default logging level.")]
        [ConnectionStringParameter]
        [DefaultValue(MessageLevel.Warning)]
        public MessageLevel LoggingLevel { get; set; }

        /// <summary>
        /// Gets or sets data loss monitoring interval, in seconds.
        /// </summary>
        /// <remarks>
        /// Set to zero to disable monitoring.
        /// </remarks>
        [ConnectionStringParameter]
        [Description("Defines data loss monitoring interval, in seconds. Set to zero to disable monitoring.")]
        [DefaultValue(60.0D)]
        public double DataLossInterval { get; set; }

        /// <summary>
        /// Returns <c>false</c> since temporal processing capabilities are not supported.
        /// </summary>
        public override bool SupportsTemporalProcessing => false;

        /// <summary>
        /// Gets a short one-line status of this <see cref="ICCPInputAdapter"/>.
        /// </summary>
        /// <returns>Text of an abbreviated status message.</returns>
        public override string Status
        {
            get
            {
                StringBuilder status = new StringBuilder();
                status.AppendLine($"     Galdavo Config App Name: {AppName}");
                status.AppendLine($"      API Service Interval: {ServiceInterval:N0}ms");
                status.AppendLine($"             Logging Level: {LoggingLevel}");

                try
                {
                    // The path lookup may throw. Swallowing the exception here means the rest of
                    // the status is still returned.
                    status.AppendLine($"   Configured Network Path: {ICCPLibrary.GetConfiguredNetworkPath("ConfigPath", false)}");
                }
                catch (Exception ex)
                {
                    Logger.SwallowException(ex, "Failed to get configured network path", "ICCPInputAdapter.Status");
                }

                status.AppendLine($"    Non-existent Tag Count: {m_nonExistentTags.Count:N0}");

                // The lock keeps the flag and the count consistent with concurrent toggle and
                // clear commands.
                lock (m_trackedMeasurements)
                {
                    status.AppendLine($"      Measurement Tracking: {(m_measurementTrackingEnabled ? $"Enabled - tracking {m_trackedMeasurements.Count:N0} measurement(s)" : "Not Enabled")}");
                }

                status.AppendLine($"No data reconnect interval: {DataLossInterval:0.000} seconds");
                status.Append(base.Status);
                return status.ToString();
            }
        }

        /// <summary>
        /// Gets flag that determines if connection attempts are made asynchronously.
        /// </summary>
        protected override bool UseAsyncConnect => false;

        #endregion

        #region [ Methods ]

        /// <summary>
        /// Initializes <see cref="ICCPInputAdapter"/>.
        /// </summary>
        public override void Initialize()
        {
            // The Galdavo library allows only one instance per process, so the first adapter to
            // initialize claims this static flag. Any later instance throws here before it
            // subscribes to library events. The flag is released in the finally block of the owner's Dispose.
            if (Interlocked.CompareExchange(ref s_singletonInitialized, 1, 0) != 0)
                throw new InvalidOperationException("JalbeTec library has already been initialized by another adapter instance: only one instance of the library can run per process.");

            m_singletonOwner = true;

            ICCPLibrary.VerifyConfiguration(ICCPLibrary.GetConfiguredNetworkPath("ConfigPath", false), true);
            ICCPLibrary.LogMessage += ICCPLibrary_LogMessage;
            ICCPLibrary.ProcessException += ICCPLibrary_ProcessException;
            ICCPLibrary.ReceivedDataValue += ICCPLibrary_ReceivedDataValue;
            ICCPLibrary.ReceivedMMSObjectName += ICCPLibrary_ReceivedMMSObjectName;
            ICCPLibrary.ReceivedSingleProtectionEvent += ICCPLibrary_ReceivedSingleProtectionEvent;
            ICCPLibrary.ReceivedPackedProtectionEvent += ICCPLibrary_ReceivedPackedProtectionEvent;

            // Validate settings.
            new ConnectionStringParser<ConnectionStringParameterAttribute>().ParseConnectionString(ConnectionString, this);

            // Call base class implementation which validates settings, loads devices and measurements, etc.
            base.Initialize();

            // Make sure points are being requested
            if (OutputMeasurements == null || OutputMeasurements.Length == 0)
                OutputMeasurements = ParseOutputMeasurements(DataSource, false, $"FILTER ActiveMeasurements WHERE Device = '{Name}'");

            // Populate tag map, i.e., ICCP tag name -> measurement metadata mapping
            foreach (MeasurementMetadata metadata in OutputMeasurements?.Select(measurement => measurement.Metadata) ?? Array.Empty<MeasurementMetadata>())
            {
                // A missing ActiveMeasurements row yields null, and an empty AlternateTag is also
                // skipped, so such measurements are never mapped.
                string alternateTag = MeasurementTag(metadata.Key);

                if (string.IsNullOrEmpty(alternateTag))
                    continue;

                Match alternateTagMatch = s_alternateTagRegex.Match(alternateTag);

                if (!alternateTagMatch.Success)
                {
                    LogMessage(MessageLevel.Warning, $@"Alternate tag ""{alternateTag}"" is not in the expected ICCP format of ""ICCP{{TagName:DataType}}"" or ""ICCP{{Domain/TagName:DataType}}"".");
                    continue;
                }

                // Splitting on ':' must give exactly two parts, so a tag name or domain that
                // contains a colon is rejected.
                string[] configParts = alternateTagMatch.Groups["config"].Value.Split(':');

                if (configParts.Length != 2)
                {
                    LogMessage(MessageLevel.Warning, $@"Alternate tag ""{alternateTag}"" is not in the expected ICCP format of ""ICCP{{TagName:DataType}}"" or ""ICCP{{Domain/TagName:DataType}}"".");
                    continue;
                }

                string dataType = configParts[1].Trim();

                // The data type name is matched without regard to case, so "FLOAT" and "float"
                // parse to the same DataType.
                if (!Enum.TryParse(dataType, true, out DataType type))
                {
                    LogMessage(MessageLevel.Warning, $@"Alternate tag ""{alternateTag}"" has unrecognized data type ""{dataType}"".");
                    continue;
                }

                string[] configPath = configParts[0].Trim().Split('/');

                // Only "TagName" or "Domain/TagName" are accepted; a path with more than one '/'
                // is rejected.
                if (configPath.Length is < 1 or > 2)
                {
                    LogMessage(MessageLevel.Warning, $@"Alternate tag ""{alternateTag}"" is not in the expected ICCP format of ""ICCP{{TagName:DataType}}"" or ""ICCP{{Domain/TagName:DataType}}"".");
                    continue;
                }

                // A path without a domain is padded with an empty domain so that index 1 always
                // holds the tag name.
                if (configPath.Length == 1)
                    configPath = new[] { string.Empty, configPath[0] };

                string? domain = configPath[0].Trim();
                string? tagName = configPath[1].Trim();

                if (string.IsNullOrEmpty(tagName))
                {
                    LogMessage(MessageLevel.Warning, $@"Alternate tag ""{alternateTag}"" has no tag name specified.");
                    continue;
                }

                if (string.IsNullOrEmpty(domain))
                {
                    // Cannot expect a domain, don't allow any duplicate tag names in the mapping
                    m_tagMap[tagName] = (metadata, type);
                    // Setting by indexer means a later measurement with the same tag silently
                    // replaces the earlier one; the last one wins.
                    continue;
                }

                // Add domain prefix to tag name, accommodates being able to have the domain name as part of tag name lookup
                // and in GetTagValue call
                string tagNameKey = $"{domain}/{tagName}";
                // For example, "ICCP{MyDomain/MyTag:FLOAT}" stores the key "MyDomain/MyTag", which
                // is matched against incoming names without regard to case.
                m_tagMap[tagNameKey] = (metadata, type);
            }
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="ICCPInputAdapter"/> object and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (m_disposed)
                return;

            try
            {
                // When called from a finalizer, the library and events are left alone. The finally
                // block still runs.
                if (!disposing)
                    return;

                // The library is shut down before the handlers are removed, and only by the instance
                // that owns it and only if it is still initialized.
                if (m_singletonOwner && ICCPLibrary.Initialized)
                    ICCPLibrary.Shutdown();

                ICCPLibrary.ReceivedPackedProtectionEvent -= ICCPLibrary_ReceivedPackedProtectionEvent;
                ICCPLibrary.ReceivedSingleProtectionEvent -= ICCPLibrary_ReceivedSingleProtectionEvent;
                ICCPLibrary.ReceivedMMSObjectName -= ICCPLibrary_ReceivedMMSObjectName;
                ICCPLibrary.ReceivedDataValue -= ICCPLibrary_ReceivedDataValue;
                ICCPLibrary.ProcessException -= ICCPLibrary_ProcessException;
                ICCPLibrary.LogMessage -= ICCPLibrary_LogMessage;
                m_dataStreamMonitor.Elapsed -= m_dataStreamMonitor_Elapsed;
                m_dataStreamMonitor.Dispose();
            }
            finally
            {
                // This runs in the finally block, so it also runs when disposing is false and the
                // early return is taken. The owner always releases the flag so another adapter can
                // initialize the library later; an instance that was refused leaves it alone.
                if (m_singletonOwner)
                    Interlocked.Exchange(ref s_singletonInitialized, 0);
                m_disposed = true;          // Prevent duplicate dispose.
                base.Dispose(disposing);    // Call base class Dispose().

            }
        }

        /// <summary>
        /// Custom connection implementation.
        /// </summary>
        protected override void AttemptConnection()
        {
            m_dataValuesReceived = 0L;

            if (DataLossInterval > 0.0D)
            {
                // DataLossInterval is in seconds and Timer.Interval is in milliseconds, so the
                // default of 60 becomes 60000 ms. With zero or a negative value the monitor stays
                // off and no automatic restart occurs.
                m_dataStreamMonitor.Interval = DataLossInterval * 1000.0D;
                m_dataStreamMonitor.Enabled = true;
            }
            else
            {
                m_dataStreamMonitor.Enabled = false;
            }

            // Only clear debug operation tracker on initial connection
            if (!ICCPLibrary.Initialized)
            {
                m_nonExistentTags.Clear();
                m_handledDebugOperations.Clear();
            }

            OnStatusMessage(MessageLevel.Info, "Initializing JalbeTec library...");
            // This value is non-zero only until the first data callback. That callback reports the
            // elapsed time from here and then resets the value to zero, so the first-value report
            // appears once per initialization.
            m_initializationStartTime = DateTime.UtcNow.Ticks;

            // A false return is turned into an exception so the base class treats the connection
            // attempt as failed.
            if (!ICCPLibrary.Initialize(AppName, ServiceInterval))
                throw new InvalidOperationException("Failed to initialize JalbeTec library: see log messages for more details.");
        }

        /// <summary>
        /// Custom disconnection implementation.
        /// </summary>
        protected override void AttemptDisconnection()
        {
            m_dataStreamMonitor.Enabled = false;
            ICCPLibrary.Shutdown();
        }

        /// <summary>
        /// Gets a short one-line status of this <see cref="ICCPInputAdapter"/>.
        /// </summary>
        /// <param name="maxLength">Maximum number of available characters for display.</param>
        /// <returns>A short one-line summary of the current status of this <see cref="ICCPInputAdapter"/>.</returns>
        public override string GetShortStatus(int maxLength)
        {
            return $"Received {ProcessedMeasurements:N0} measurements so far...".CenterText(maxLength);
        }

        /// <summary>
        /// Tracks or untracks measurement data for display.
        /// </summary>
        /// <param name="tag">Point tag to track.</param>
        [AdapterCommand("Tracks or untracks measurement data received for a given tag", "Administrator", "Editor", "Viewer")]
        public void ToggleTrackedMeasurement(string tag)
        {
            lock (m_trackedMeasurements)
            {
                // Add returns false when the tag is already tracked, so the same call either adds
                // or removes it.
                if (!m_trackedMeasurements.Add(tag))
                    m_trackedMeasurements.Remove(tag);

                // Tracking stays enabled only while at least one tag is tracked.
                m_measurementTrackingEnabled = m_trackedMeasurements.Count > 0;
            }
        }

        /// <summary>
        /// Displays a list of all currently tracked measurements.
        /// </summary>
        [AdapterCommand("Displays a list of all currently tracked measurements", "Administrator", "Editor", "Viewer")]
        public string ListTrackedMeasurements()
        {
            List<string> list;

            lock (m_trackedMeasurements)
            {
                // The list is copied under the lock and sorted outside it, so the lock is held
                // only briefly.
                list = m_trackedMeasurements.ToList();
            }

            list.Sort();

            return string.Join(Environment.NewLine, list);
        }

        /// <summary>
        /// Clears list of tracked measurements.
        /// </summary>
        [AdapterCommand("Clears all tracked measurements", "Administrator", "Editor", "Viewer")]
        public void ClearTrackedMeasurements()
        {
            lock (m_trackedMeasurements)
            {
                m_trackedMeasurements.Clear();
                m_measurementTrackingEnabled = false;
            }
        }

        private void CheckTrackedMeasurements(IDataValue dataValue, MeasurementMetadata metadata, DateTime timestamp, MeasurementStateFlags flags)
        {
            // Only the membership test is done under the lock, and the status message is built
            // outside it.
            lock (m_trackedMeasurements)
            {
                if (!m_trackedMeasurements.Contains(dataValue.Name))
                    return;
            }

            // Debug information is recorded as a status message as these messages are easily displayed in
            // the service client user interface, e.g., connected clients will see it.
            OnStatusMessage(MessageLevel.Info, new StringBuilder()
                .AppendLine("Tracked measurement received:")
                .AppendLine($"  [Galdavo] DataType:      {dataValue.DataType}")
                .AppendLine($"  [Galdavo] Name:          {dataValue.Name}")
                .AppendLine($"  [Galdavo] Timestamp:     {dataValue.Timestamp:yyyy-MM-dd HH:mm:ss.fffffff}")
                .AppendLine($"  [Galdavo] Value:         {(dataValue.Value is byte b ? $"0x{b:X2}" : $"{dataValue.Value}")}")
                .AppendLine($"  [Galdavo] Type of Value: {dataValue.Value.GetType().FullName}")
                .AppendLine($"  [Galdavo] Flags:         {ToString(dataValue.Flags)}")
                .AppendLine($"  [Measurement] SignalID:  {metadata.Key.SignalID}")
                .AppendLine($"  [Measurement] Key:       {metadata.Key}")
                .AppendLine($"  [Measurement] TagName:   {metadata.TagName}")
                .AppendLine($"  [Measurement] Timestamp: {timestamp:yyyy-MM-dd HH:mm:ss.fffffff}")
                .AppendLine($"  [Measurement] Value:     {(double)Convert.ChangeType(dataValue.Value, TypeCode.Double)}")
                .AppendLine($"  [Measurement] Flags:     {flags}")
                .ToString(), "ICCP ReceivedTrackedMeasurement");
        }

        // Log messages from Galdavo API, distributing based on redirected logger status
        private void LogMessage(MessageLevel level, string message)
        {
            // If logging is redirected, i.e., OnStatusMessage will relay messages to user through log, we only
            // display messages that are at warning level or above based on parameter setting
            if (level < LoggingLevel)
            {
                // Messages below the configured level are hidden from status. Warnings and above
                // are still published to the log with a note saying they were filtered.
                if (level >= MessageLevel.Warning)
                    Log.Publish(level, nameof(LogMessage), message, "Suppressed by logging level filter");

                return;
            }

            // Messages at or above LoggingLevel are relayed to connected clients.
            OnStatusMessage(level, message);
        }

        private void ICCPLibrary_LogMessage(object sender, EventArgs<(MessageLevel level, string message)> e)
        {
            (MessageLevel level, string message) = e.Argument;
            LogMessage(level, message);
        }

        private void ICCPLibrary_ProcessException(object sender, EventArgs<(Exception Exception, string Operation)> e)
        {
            (Exception exception, string operation) = e.Argument;
            OnProcessException(MessageLevel.Error, exception, operation);
        }

        private void ICCPLibrary_ReceivedDataValue(object sender, EventArgs<IDataValue> e)
        {
            IDataValue dataValue = e.Argument;

            if (dataValue is null)
                return;

            // The start time is cleared immediately, so the first-value report below is produced
            // once per AttemptConnection.
            if (m_initializationStartTime > 0)
            {
                Ticks elapsedTime = DateTime.UtcNow.Ticks - m_initializationStartTime;
                m_initializationStartTime = 0L;

                // This is the first data callback after initialization, provide debug message that library is now initialized
                OnStatusMessage(MessageLevel.Info, $"JalbeTec library initialization completed in {elapsedTime.ToElapsedTimeString(2, 1D / 1000)}");

                // Debug information is recorded as a status message as these messages are easily displayed in
                // the service client user interface, e.g., connected clients will see it.
                string firstDataValue = new StringBuilder()
                    .AppendLine("First ICCP data value received:")
                    .AppendLine($"  DataType:      {dataValue.DataType}")
                    .AppendLine($"  Name:          {dataValue.Name}")
                    .AppendLine($"  Timestamp:     {dataValue.Timestamp:yyyy-MM-dd HH:mm:ss.fffffff}")
                    .AppendLine($"  Value:         {(dataValue.Value is byte b ? $"0x{b:X2}" : $"{dataValue.Value}")}")
                    .AppendLine($"  Type of Value: {dataValue.Value.GetType().FullName}")
                    .AppendLine($"  Flags:         {ToString(dataValue.Flags)}")
                    .ToString();

                OnStatusMessage(MessageLevel.Info, firstDataValue, "ICCP FirstDataValue");
            }

            // Special variable names are dropped before the tag lookup. They are therefore never
            // added to the non-existent tag set and never raise its warning.
            if (Constants.IsSpecialVarName(dataValue.Name))
            {
                // In debug mode, each special name is reported only once, because the set key
                // includes the name.
                if (LoggingLevel == MessageLevel.Debug && m_handledDebugOperations.Add($"{DebugOperations.IgnoringSpecialProperty}:{dataValue.Name}"))
                    OnStatusMessage(MessageLevel.Debug, $"Ignoring special property: {dataValue.Name}");

                return;
            }

            if (string.IsNullOrWhiteSpace(dataValue.Name))
            {
                // In debug mode, an empty name is reported only once in total, because the key
                // carries no name.
                if (LoggingLevel == MessageLevel.Debug && m_handledDebugOperations.Add($"{DebugOperations.IgnoringEmptyTag}"))
                    OnStatusMessage(MessageLevel.Debug, "Ignoring empty tag name in ReceivedDataValue event");

                return;
            }

            // The lookup ignores case, and the key must match exactly as built in Initialize:
            // "Domain/TagName" when a domain was configured, or the bare tag name otherwise.
            if (!m_tagMap.TryGetValue(dataValue.Name, out (MeasurementMetadata Metadata, DataType Type) tagValue))
            {
                // Only report a given tag one time to avoid being hammered by non-existent tags
                if (!m_nonExistentTags.Add(dataValue.Name))
                    return;

                LogMessage(MessageLevel.Warning, $@"No metadata found for ""{dataValue.Name}"" in tag map.");

                // The sample tag map is shown at most once, and it is limited to the first 20
                // keys.
                if (LoggingLevel == MessageLevel.Debug && m_handledDebugOperations.Add($"{DebugOperations.ShowSampleTagMap}"))
                    OnStatusMessage(MessageLevel.Debug, "Sample tag map: " + string.Join(", ", m_tagMap.Keys.Take(20)));

                return;
            }

            // The discovery of each mapped tag is reported once in debug mode.
            if (LoggingLevel == MessageLevel.Debug && m_handledDebugOperations.Add($"{DebugOperations.FoundTagMetadata}:{dataValue.Name}"))
                OnStatusMessage(MessageLevel.Debug, $@"Found metadata for tag ""{dataValue.Name}"": {tagValue.Metadata.Key} with data type {tagValue.Type}.");

            // Only values that map to a tag count toward the data-loss monitor. A stream made up
            // entirely of unmapped or special names still triggers a restart.
            m_dataValuesReceived++;

            MeasurementMetadata metadata = tagValue.Metadata;
            DataQuality quality = dataValue.Flags;
            MeasurementStateFlags flags = MeasurementStateFlags.Normal;

            // Each quality field maps independently, so one value can carry several state flags at
            // once; the two-bit validity and current source fields are masked and then compared.
            if (quality.HasFlag(DataQuality.TimestampInvalid))
                flags |= MeasurementStateFlags.BadTime;

            if (quality.HasFlag(DataQuality.NormalValAbnormal))
                flags |= MeasurementStateFlags.BadData;

            if ((quality & DataQuality.ValidityMask) == DataQuality.ValiditySuspect)
                flags |= MeasurementStateFlags.SuspectData;

            if ((quality & DataQuality.ValidityMask) == DataQuality.ValidityHeld)
                flags |= MeasurementStateFlags.FlatlineAlarm;

            if ((quality & DataQuality.ValidityMask) == DataQuality.ValidityNotValid)
                flags |= MeasurementStateFlags.MeasurementError;

            if ((quality & DataQuality.CurrSourceMask) == DataQuality.CurrSourceCalculated)
                flags |= MeasurementStateFlags.CalculatedValue;

            if ((quality & DataQuality.CurrSourceMask) == DataQuality.CurrSourceEntered)
                flags |= MeasurementStateFlags.UpSampled;

            if ((quality & DataQuality.CurrSourceMask) == DataQuality.CurrSourceEstimated)
                flags |= MeasurementStateFlags.DownSampled;

            DateTime timestamp = dataValue.Timestamp;

            // A value with no timestamp (MinValue) is stamped with the current UTC time rather
            // than being published at year one.
            if (timestamp == DateTime.MinValue)
                timestamp = DateTime.UtcNow;

            // Notify host system of new measurements
            OnNewMeasurements(new List<IMeasurement>(1)
            {
                new Measurement
                {
                    Metadata = metadata,
                    // Any temperatures, humidities, voltages, clock offsets, timer/counters will be converted to double
                    Value = (double)Convert.ChangeType(dataValue.Value, TypeCode.Double),
                    Timestamp = timestamp.Ticks,
                    StateFlags = flags
                }
            });

            // See if tracking is enabled for measurement
            if (m_measurementTrackingEnabled)
                CheckTrackedMeasurements(dataValue, metadata, timestamp, flags);
        }

        private void ICCPLibrary_ReceivedMMSObjectName(object sender, EventArgs<(string Name, MMSObjectName mmsObjectName)> e)
        {
            (string name, MMSObjectName mmsObjectName) = e.Argument;
            LogMessage(MessageLevel.Info, $@"[DATA] Received MMS Object Name => 
          DV Name: {name}, 
          Scope:   {mmsObjectName.Scope}, 
          Domain:  {mmsObjectName.DomainName}, 
          Name:    {mmsObjectName.Name}");
        }

        private void ICCPLibrary_ReceivedSingleProtectionEvent(object sender, EventArgs<(string Name, SingleProtectionEvent ProtectionEvent)> e)
        {
            (string name, SingleProtectionEvent protectionEvent) = e.Argument;
            LogMessage(MessageLevel.Info, $@"[DATA] Received Single Protection Event => 
          DV Name:        {name}, 
          Event Flags:    0x{protectionEvent.SingleEventFlags:X}, 
          Operating Time: {protectionEvent.OperatingTime} seconds, 
          Event Time:     {protectionEvent.EventTime:yyyy-MM-dd HH:mm:ss.fff}");
        }

        private void ICCPLibrary_ReceivedPackedProtectionEvent(object sender, EventArgs<(string Name, PackedProtectionEvent ProtectionEvent)> e)
        {
            (string name, PackedProtectionEvent protectionEvent) = e.Argument;
            LogMessage(MessageLevel.Info, $@"[DATA] Received Packed Protection Event => 
          DV Name:        {name}, 
          Packed Event:   0x{protectionEvent.PackedEvent:X}, 
          Event Flags:    0x{protectionEvent.PackedEventFlags:X}, 
          Operating Time: {protectionEvent.OperatingTime} seconds, 
          Event Time:     {protectionEvent.EventTime:yyyy-MM-dd HH:mm:ss.fff}");
        }

        private void m_dataStreamMonitor_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The counter is cleared on every tick, so each tick covers only the preceding
            // DataLossInterval window. If no mapped value arrived in that window, the monitor
            // stops itself before Start begins a new connect cycle, which keeps a second tick from
            // restarting the cycle again while it is still running.
            if (m_dataValuesReceived == 0L)
            {
                m_dataStreamMonitor.Enabled = false;

                // Attempt a restart
                OnStatusMessage(MessageLevel.Warning, $@"{Environment.NewLine}No data received in {DataLossInterval:0.0} seconds, restarting connect cycle...{Environment.NewLine}", "Connection Issues");
                Start();
            }

            // This clears the count for the next window. It also runs after a restart.
            m_dataValuesReceived = 0L;
        }

        private static string ToString(DataQuality dataQuality)
        {
            // Each quality field is isolated by masking with its largest enum member, which covers
            // all of that field's bits: Validity uses 48 (bits 4 and 5), Source uses 12 (bits 2
            // and 3), Normality uses 2 and TimeValidity uses 1. For example, 0x24 gives Suspect,
            // Calculated, Normal, TimestampValid and prints as "0x24 (Suspect, Calculated, Normal,
            // TimestampValid)".
            Validity validity = (Validity)((byte)dataQuality & (byte)Validity.NotValid);
            Source source = (Source)((byte)dataQuality & (byte)Source.Estimated);
            Normality normality = (Normality)((byte)dataQuality & (byte)Normality.Abnormal);
            TimeValidity timeValidity = (TimeValidity)((byte)dataQuality & (byte)TimeValidity.TimestampInvalid);

            return $"0x{(byte)dataQuality:X2} ({validity}, {source}, {normality}, {timeValidity})";
        }

        #endregion

        #region [ Static ]

        // Parses the alternate tag entered thereby obtaining the ICCP point tag for the given MeasurementKey
        private string MeasurementTag(MeasurementKey key)
        {
            Guid signalId = key.SignalID;

            // Lookup associated point tag in the ActiveMeasurements table
            DataRow measurement = DataSourceLookups.LookupMetadata(DataSource, signalId);
            string? alternateTag = null;

            // Get the alternative tag from this record
            if (measurement is not null)
                alternateTag = measurement["AlternateTag"].ToString();

            return alternateTag;
        }

        #endregion
    }
}
