using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using GSF;
using GSF.Console;
using GSF.Diagnostics;
using GSF.Reflection;
using Microsoft.Win32;
using Timer = System.Timers.Timer;

namespace JalbeTec
{
    /// <summary>
    /// ICCP library functions.
    /// </summary>
    public static class ICCPLibrary
    {
        #region [ Members ]

        // Constants
        private const string GaldavoRegistryNetworkPath = @"SOFTWARE\GALDAVO\Network\CurrentVersion";

        /// <summary>
        /// Default service interval, in milliseconds.
        /// </summary>
        public const int DefaultServiceInterval = 100;

        // Fields
        private static readonly Timer s_serviceTimer;
        /// <summary>
        /// Guards initialization, shutdown and each service pass, so the native library is never
        /// serviced while it is starting or terminating.
        /// </summary>
        private static readonly object s_lock;

        // We track shutdown in progress so that we can block callbacks that may occur during shutdown. Since we 
        // attempt to service native library on the same thread as shutdown, we can synchronize these operations.
        private static volatile bool s_shuttingDown;

        // Delegates given to native code, held here so the GC does not collect them while native code calls them
        private static readonly LogMessageCallback s_logMessageCallback = LogMessageHandler;
        private static readonly ReceiveDataValueCallback s_receiveDataValueCallback = ReceiveDataHandler;
        private static readonly ReceiveMMSObjectNameCallback s_receiveMMSObjectNameCallback = ReceiveMMSObjectNameHandler;

        #endregion

        #region [ Constructors ]

        /// <summary>
        /// Initializes <see cref="ICCPLibrary"/>.
        /// </summary>
        static ICCPLibrary()
        {
            // Define native service timer
            s_serviceTimer = new Timer { AutoReset = true };
            // The handler runs on a thread pool thread, so overlapping elapses are possible and
            // must go through s_lock.
            s_serviceTimer.Elapsed += ServiceTimer_Elapsed;

            // Synchronize initialization and shutdown since they touch same resources
            s_lock = new object();
        }

        #endregion

        #region [ Properties ]

        /// <summary>
        /// Gets flag that determines if the library has been initialized.
        /// </summary>
        public static bool Initialized { get; private set; }

        #endregion

        #region [ Events ]

        /// <summary>
        /// Raised when native library outputs a log message.
        /// </summary>
        public static event EventHandler<EventArgs<(MessageLevel Level, string Message)>>? LogMessage;

        /// <summary>
        /// Raised when an exception occurs during process of ICCP messages.
        /// </summary>
        public static event EventHandler<EventArgs<(Exception Exception, string Source)>>? ProcessException;

        /// <summary>
        /// Occurs when data value is received.
        /// </summary>
        public static event EventHandler<EventArgs<IDataValue>>? ReceivedDataValue;

        /// <summary>
        /// Occurs when single point value event is received.
        /// </summary>
        public static event EventHandler<EventArgs<(string Name, SingleProtectionEvent DataEvent)>>? ReceivedSingleProtectionEvent;

        /// <summary>
        /// Occurs when packed point value event is received.
        /// </summary>
        public static event EventHandler<EventArgs<(string Name, PackedProtectionEvent PackedEvent)>>? ReceivedPackedProtectionEvent;

        /// <summary>
        /// Occurs when MMS object name is received.
        /// </summary>
        public static event EventHandler<EventArgs<(string Name, MMSObjectName ObjectName)>>? ReceivedMMSObjectName;

        #endregion

        #region [ Methods ]

        /// <summary>
        /// Verifies the ICCP configuration path.
        /// </summary>
        /// <param name="configPath">ICCP configuration path to validate.</param>
        /// <param name="initializeDefaults">Flag that determines if default configuration files should be created if path does not exist.</param>
        /// <exception cref="DirectoryNotFoundException">Specified <paramref name="configPath"/> does not exist and <paramref name="initializeDefaults"/> is false.</exception>
        public static void VerifyConfiguration(string configPath, bool initializeDefaults = true)
        {
            // Ensure configuration path exists
            if (!Directory.Exists(configPath))
            {
                // With defaults disabled, a missing folder is an error and nothing on disk is
                // created.
                if (initializeDefaults)
                    Directory.CreateDirectory(configPath);
                else
                    throw new DirectoryNotFoundException($"ICCP configuration path '{configPath}' does not exist.");
            }

            // Restore any missing embedded files
            RestoreEmbeddedFiles(configPath, initializeDefaults);
        }

        /// <summary>
        /// Initializes native ICCP library.
        /// </summary>
        /// <param name="appName">Application name to use for the ICCP library.</param>
        /// <param name="serviceInterval">Service interval to use for the native library.</param>
        /// <returns><c>true</c> if library initialized successfully; otherwise <c>false</c>.</returns>
        public static bool Initialize(string appName, int serviceInterval = DefaultServiceInterval)
        {
            // Concurrent callers serialize here, and a second call after success returns true
            // without initializing again.
            lock (s_lock)
            {
                if (Initialized)
                    return true;

                // Callbacks are registered before initialize_iccp so messages logged during
                // startup are not lost.
                try
                {
                    // Setup main library event handlers
                    SetupGlobalCallbacks();

                    // Attempt to initialize native library
                    int result = NativeMethods.initialize_iccp(appName);

                    // A nonzero native result leaves Initialized false and the timer stopped, so a
                    // later call may retry.
                    if (result != Constants.SdSuccess)
                        return false;

                    // Interval is set before Start; the service handler also uses it as its lock
                    // wait in milliseconds, e.g. 100 ms waits up to 100 ms.
                    s_serviceTimer.Interval = serviceInterval;
                    s_serviceTimer.Start();

                    // Only set after the timer is running, so ServiceTimer_Elapsed ignores ticks
                    // until setup fully succeeds.
                    Initialized = true;
                    return true;
                }
                catch (Exception ex)
                {
                    LogProcessException(ex, "Failed to initialize ICCP library", $"{nameof(ICCPLibrary)}.{nameof(Initialize)}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Shuts down native ICCP library.
        /// </summary>
        public static void Shutdown()
        {
            // Holding the lock makes shutdown wait for any service pass already inside the native
            // library.
            lock (s_lock)
            {
                // Calling Shutdown when not initialized, or twice, is a no-op.
                if (!Initialized)
                    return;

                // Indicate that shutdown is in progress.
                s_shuttingDown = true;

                // If termination throws, Initialized stays true; the flag is cleared in finally
                // either way so servicing is not blocked forever.
                try
                {
                    // Stop the service timer
                    s_serviceTimer.Stop();

                    // Shutdown native library
                    NativeMethods.terminate_iccp();

                    // Indicate that library has been shut down
                    Initialized = false;
                }
                catch (Exception ex)
                {
                    LogProcessException(ex, "Failed to shutdown ICCP library", $"{nameof(ICCPLibrary)}.{nameof(Shutdown)}");
                }
                finally
                {
                    // Reset in all paths so a later Initialize and service cycle can proceed.
                    s_shuttingDown = false;
                }
            }
        }

        /// <summary>
        /// Runs one native service pass per tick; skipped ticks are not made up later.
        /// </summary>
        private static void ServiceTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Cheap early exit before taking the lock; the volatile flag lets ticks that arrive
            // during shutdown return without waiting.
            if (!Initialized || s_shuttingDown)
                return;

            // Attempt to wait a little while, waiting too long can cause timing issues
            if (!LockExtensions.TryEnter(s_lock, (int)s_serviceTimer.Interval))
                return;

            // Exceptions are reported and swallowed so the timer keeps firing on later ticks.
            try
            {
                // Allow native library to service operations
                NativeMethods.service_iccp_operations();
            }
            catch (Exception ex)
            {
                LogProcessException(ex, "Failed to service ICCP library", $"{nameof(ICCPLibrary)}.{nameof(ServiceTimer_Elapsed)}");
            }
            finally
            {
                // Released in finally so a failing service pass cannot leave initialization or
                // shutdown blocked.
                LockExtensions.Exit(s_lock);
            }
        }

        /// <summary>
        /// Delegates given to native code must stay alive, so the ones held in static fields are passed.
        /// </summary>
        private static void SetupGlobalCallbacks()
        {
            // Log severities arrive as numeric codes mapped in LogMessageHandler.
            NativeMethods.set_log_message_callback(s_logMessageCallback);
            NativeMethods.set_receive_data_value_callback(s_receiveDataValueCallback);
            NativeMethods.set_receive_mms_object_name_callback(s_receiveMMSObjectNameCallback);
        }

        /// <summary>
        /// Called from native code, so exceptions must not escape; they are routed to
        /// ProcessException.
        /// </summary>
        private static void LogMessageHandler(int logType, string message)
        {
            try
            {
                // Codes 1, 2, 4 and 8 map to Error, Warning, Info and Debug; any other code,
                // including combinations such as 3, falls back to Info.
                LogMessage?.Invoke(typeof(ICCPLibrary), new EventArgs<(MessageLevel, string)>((logType switch
                {
                    1 => MessageLevel.Error,
                    2 => MessageLevel.Warning,
                    4 => MessageLevel.Info,
                    8 => MessageLevel.Debug,
                    _ => MessageLevel.Info
                }, message)));
            }
            catch (Exception ex)
            {
                LogProcessException(ex, "Failed to process ICCP log message", $"{nameof(ICCPLibrary)}.{nameof(LogMessageHandler)}");
            }
        }

        /// <summary>
        /// The same parameters carry every type; value holds raw bits whose meaning depends on
        /// dataType.
        /// </summary>
        private static void ReceiveDataHandler(DataType dataType, string name, int value, Timestamp timestamp, DataQuality flags, ushort cov)
        {
            try
            {
                // Handle unique ICCP objects
                if (dataType == DataType.SingleProtectionEvent)
                {
                    // For single protection events the flags byte and operating time ride in the
                    // quality and value slots; value is truncated to its low 16 bits.
                    ReceivedSingleProtectionEvent?.Invoke(typeof(ICCPLibrary), new EventArgs<(string, SingleProtectionEvent)>((name, new SingleProtectionEvent((byte)flags, (short)value, timestamp))));
                    return;
                }

                // Packed events are checked before the general switch, which would otherwise throw
                // for this type.
                if (dataType == DataType.PackedProtectionEvent)
                {
                    // Bits 16 to 23 hold the packed event and the low 16 bits the operating time;
                    // e.g. 0x00050064 gives event 5 and time 100.
                    ReceivedPackedProtectionEvent?.Invoke(typeof(ICCPLibrary), new EventArgs<(string, PackedProtectionEvent)>((name, new PackedProtectionEvent((byte)((value >> 16) & 0xFF), (byte)flags, (short)(value & 0xFFFF), timestamp))));
                    return;
                }

                // Unsupported types throw inside this try and are reported, not propagated into
                // native code.
                ReceivedDataValue?.Invoke(typeof(ICCPLibrary), new EventArgs<IDataValue>(dataType switch
                {
                    // Handle base data types
                    DataType.Real => new RealDataValue(name) { Value = value.AsSingle() },
                    DataType.State => new StateDataValue(name) { Flags = flags },
                    DataType.Discrete => new DiscreteDataValue(name) { Value = value },
                    DataType.StateSupp => new StateSupplementalDataValue(name) { Value = (byte)value },
                    // Handle standard quality data types
                    DataType.RealQ => new RealQualityDataValue(name) { Value = value.AsSingle(), Flags = flags },
                    DataType.StateQ => new StateQualityDataValue(name) { Flags = flags },
                    DataType.DiscreteQ => new DiscreteQualityDataValue(name) { Value = value, Flags = flags },
                    DataType.StateSuppQ => new StateSupplementalQualityDataValue(name) { Value = (byte)value, Flags = flags },
                    // Handle time tagged quality data types
                    DataType.RealQTimeTag => new RealQualityTimeTagDataValue(name) { Value = value.AsSingle(), Flags = flags, Timestamp = timestamp.AsDateTime() },
                    DataType.StateQTimeTag => new StateQualityTimeTagDataValue(name) { Flags = flags, Timestamp = timestamp.AsDateTime() },
                    DataType.DiscreteQTimeTag => new DiscreteQualityTimeTagDataValue(name) { Value = value, Flags = flags, Timestamp = timestamp.AsDateTime() },
                    DataType.StateSuppQTimeTag => new StateSupplementalQualityTimeTagDataValue(name) { Value = (byte)value, Flags = flags, Timestamp = timestamp.AsDateTime() },
                    // Handle extended data types
                    DataType.RealExtended => new RealExtendedDataValue(name) { Value = value.AsSingle(), Flags = flags, Timestamp = timestamp.AsDateTime(), ChangeOfValue = cov },
                    DataType.StateExtended => new StateExtendedDataValue(name) { Value = (byte)((byte)value >> 6), Flags = flags, Timestamp = timestamp.AsDateTime(), ChangeOfValue = cov },
                    DataType.DiscreteExtended => new DiscreteExtendedDataValue(name) { Value = value, Flags = flags, Timestamp = timestamp.AsDateTime(), ChangeOfValue = cov },
                    DataType.StateSuppExtended => new StateSupplementalExtendedDataValue(name) { Value = (byte)value, Flags = flags, Timestamp = timestamp.AsDateTime(), ChangeOfValue = cov },
                    // Handle extended time tagged quality data types
                    DataType.RealQTimeTagExtended => new RealQualityTimeTagExtendedDataValue(name) { Value = value.AsSingle(), Flags = flags, Timestamp = timestamp.AsDateTime() },
                    DataType.StateQTimeTagExtended => new StateQualityTimeTagExtendedDataValue(name) { Value = (byte)((byte)value >> 6), Flags = flags, Timestamp = timestamp.AsDateTime() },
                    DataType.DiscreteQTimeTagExtended => new DiscreteQualityTimeTagExtendedDataValue(name) { Value = value, Flags = flags, Timestamp = timestamp.AsDateTime() },
                    DataType.StateSuppQTimeTagExtended => new StateSupplementalQualityTimeTagExtendedDataValue(name) { Value = (byte)value, Flags = flags, Timestamp = timestamp.AsDateTime() },
                    // Handle other data types
                    DataType.Timestamp => new TimestampDataValue(name) { Value = timestamp.AsDateTime() },
                    DataType.Int16 => new Int16DataValue(name) { Value = (short)value },
                    DataType.DSConditions => new DSConditionsDataValue(name) { Value = (DSConditions)(byte)value },
                    _ => throw new ArgumentOutOfRangeException($"Data type '{dataType}' is not currently supported")
                }));
            }
            catch (Exception ex)
            {
                // Any subscriber exception also lands here, so one faulty handler cannot break the
                // native callback.
                LogProcessException(ex, "Failed to process received ICCP data value", $"{nameof(ICCPLibrary)}.{nameof(ReceiveDataHandler)}");
            }
        }

        /// <summary>
        /// dvName is the data value the object name belongs to; name is the MMS object's own name.
        /// </summary>
        private static void ReceiveMMSObjectNameHandler(string dvName, byte scope, string domainName, string name)
        {
            try
            {
                // Scope is passed through as the raw byte from native code.
                ReceivedMMSObjectName?.Invoke(typeof(ICCPLibrary), new EventArgs<(string, MMSObjectName)>((dvName, new MMSObjectName(scope, domainName, name))));
            }
            catch (Exception ex)
            {
                // Swallowed so nothing propagates back across the native callback boundary.
                LogProcessException(ex, "Failed to process received ICCP MMS object name", $"{nameof(ICCPLibrary)}.{nameof(ReceiveMMSObjectNameHandler)}");
            }
        }

        /// <summary>
        /// Wraps the error in InvalidOperationException with the context message and keeps the
        /// original as inner exception.
        /// </summary>
        private static void LogProcessException(Exception processEx, string message, string source)
        {
            // Reporting falls back through the GSF logger and then stderr, so a failing subscriber
            // can never throw from here.
            try
            {
                ProcessException?.Invoke(typeof(ICCPLibrary), new EventArgs<(Exception, string)>((new InvalidOperationException($"{message}: {processEx.Message}", processEx), source)));
            }
            catch (Exception ex)
            {
                try
                {
                    // Used when a ProcessException subscriber itself throws.
                    Logger.SwallowException(ex, "Failed to process ICCP exception", $"{nameof(ICCPLibrary)}.{nameof(LogProcessException)}");
                }
                catch (Exception logEx)
                {
                    // Last resort if logging also fails; this path still never throws.
                    Console.Error.WriteLine($"Failed to log ICCP process exception: {ex.Message} -- log exception: {logEx.Message}");
                }
            }
        }

        /// <summary>
        /// Gets the configured network path from the Windows registry.
        /// </summary>
        /// <param name="pathKeyName">Path key name, defaults to "ConfigPath". Valid short strings: "Path", "ConfigPath" - Specifies where the configuration files will be stored, and "DataPath" - Specifies the location where the persistent database will be created on startup if it does not exist already.</param>
        /// <param name="createIfMissing">Flag that determines if the GALDAVO registry key and values should be created if they do not exist.</param>
        /// <returns>The configured path from the registry.</returns>
        /// <exception cref="InvalidOperationException">Thrown when registry key or value cannot be found or created.</exception>
        /// <exception cref="ArgumentException">Thrown when an invalid path key name is provided.</exception>
        public static string GetConfiguredNetworkPath(string pathKeyName = "ConfigPath", bool createIfMissing = false)
        {
            // Whitespace-only names are rejected as well as null and empty ones.
            if (string.IsNullOrWhiteSpace(pathKeyName))
                throw new ArgumentException("Path key name cannot be null or empty.", nameof(pathKeyName));

            // Validate path key name
            string[] validKeys = ["ConfigPath", "DataPath", "Path"];
            // Matching is case-sensitive, so "configpath" is rejected.
            int pathKeyIndex = Array.IndexOf(validKeys, pathKeyName);

            // Names are validated before the platform check, so bad names throw on Linux too.
            if (pathKeyIndex == -1)
                throw new ArgumentException($"Invalid path key name. Must be one of: {string.Join(", ", validKeys)}", nameof(pathKeyName));

            // On Linux, return fixed path
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return "/usr/galdavo/network/";

            // On Windows, check registry for configured path
            if (createIfMissing)
                EnsureRegistryKeysExist();

            // Opened read-only; createIfMissing has already ensured values above when requested.
            RegistryKey? key = null;

            // A key or value absent without createIfMissing raises InvalidOperationException
            // rather than returning null.
            try
            {
                // Open registry key for GALDAVO Network settings
                key = Registry.LocalMachine.OpenSubKey(GaldavoRegistryNetworkPath, writable: false)
                    ?? throw new InvalidOperationException($@"Failed to open registry key: {GaldavoRegistryNetworkPath}");

                // Return requested registry value
                return key.GetValue(pathKeyName)?.ToString()
                    ?? throw new InvalidOperationException($@"Registry value '{pathKeyName}' not found in {GaldavoRegistryNetworkPath}");
            }
            finally
            {
                // Disposed even when the lookup throws.
                key?.Dispose();
            }
        }

        /// <summary>
        /// Writes under HKLM, which usually needs administrative rights; values that already exist
        /// are left untouched.
        /// </summary>
        private static void EnsureRegistryKeysExist()
        {
            RegistryKey? key = null;

            try
            {
                // Create or open main GALDAVO Network key
                key = Registry.LocalMachine.CreateSubKey(GaldavoRegistryNetworkPath, writable: true)
                    ?? throw new InvalidOperationException($"Failed to create or open registry key: {GaldavoRegistryNetworkPath}");

                // Set default values if they don't exist
                SetDefaultValue(key, "ConfigPath", @"C:\ProgramData\GALDAVO\Network\Config", RegistryValueKind.String);
                // DataPath is the parent folder of the default ConfigPath.
                SetDefaultValue(key, "DataPath", @"C:\ProgramData\GALDAVO\Network", RegistryValueKind.String);
                // The install path default points at the 64-bit Program Files folder.
                SetDefaultValue(key, "Path", @"C:\Program Files\GALDAVO\Network", RegistryValueKind.String);
                // Stored as text, not a number.
                SetDefaultValue(key, "Version", "3.8500", RegistryValueKind.String);
                // Build is a DWORD, so the value must be an int.
                SetDefaultValue(key, "Build", 8, RegistryValueKind.DWord);

                // Create Parameters subkey with default values
                using RegistryKey paramKey = key.CreateSubKey("Parameters", true) ?? throw new InvalidOperationException("Failed to create or open Parameters subkey");

                // Set Parameters default values
                SetDefaultValue(paramKey, "SharedMemMode", 42, RegistryValueKind.DWord);
                // Both Parameters values are DWORDs written only when absent.
                SetDefaultValue(paramKey, "UseCfgFile", 1, RegistryValueKind.DWord);
            }
            finally
            {
                // Parameters is disposed by its using declaration before this outer key.
                key?.Dispose();
            }
        }

        /// <summary>
        /// Every manifest resource in the assembly is treated as a configuration file; existing
        /// files are never overwritten.
        /// </summary>
        private static void RestoreEmbeddedFiles(string targetPath, bool initializeDefaults)
        {
            // Get embedded resource files
            Assembly assembly = AssemblyInfo.ExecutingAssembly.Assembly;
            // Resource names are flat, so any folder part appears as dots within the file name.
            string[] resources = assembly.GetManifestResourceNames();

            foreach (string resource in resources)
            {
                // Open embedded resource stream
                using Stream? resourceStream = assembly.GetManifestResourceStream(resource);

                // Null streams are skipped rather than failing the whole restore.
                if (resourceStream is null)
                    continue;

                // The namespace prefix is stripped to get the file name.
                string fileName = resource;

                // The prefix "JalbeTec." is 9 characters long, so the slice drops exactly that
                // prefix.
                if (fileName.StartsWith("JalbeTec."))
                    fileName = fileName[9..];

                // If file doesn't exist in target directory, copy it
                string targetFile = Path.Combine(targetPath, fileName);

                // Check for existing file
                if (File.Exists(targetFile))
                    continue;

                // If not set to initialize defaults, throw file not found
                if (!initializeDefaults)
                    throw new FileNotFoundException($"ICCP configuration file '{fileName}' does not exist.");

                // Write missing file
                byte[] fileBytes = new byte[resourceStream.Length];
                // One Read call assumes the stream delivers its whole length at once, and length
                // must fit in an int.
                _ = resourceStream.Read(fileBytes, 0, (int)resourceStream.Length);

                using StreamWriter writer = File.CreateText(targetFile);
                // Bytes are decoded as UTF-8 text and rewritten as text, so content is treated as
                // text, not copied byte for byte.
                writer.Write(Encoding.UTF8.GetString(fileBytes, 0, fileBytes.Length));
            }
        }

        /// <summary>
        /// Sets a default value for a registry key if the value doesn't already exist.
        /// </summary>
        /// <param name="key">The parent registry key.</param>
        /// <param name="valueName">The name of the registry value.</param>
        /// <param name="defaultValue">The default value to set.</param>
        /// <param name="valueKind">The registry value kind.</param>
        internal static void SetDefaultValue(RegistryKey key, string valueName, object defaultValue, RegistryValueKind valueKind = RegistryValueKind.String)
        {
            // Only set value if it doesn't already exist
            if (key.GetValue(valueName) is null)
                key.SetValue(valueName, defaultValue, valueKind);
        }

        #endregion
    }
}
