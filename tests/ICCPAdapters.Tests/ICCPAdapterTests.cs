/*
 * Drives ICCPInputAdapter and the static ICCPLibrary against a configuration file written into the
 * library's configured network path. WriteConfig lists the client data values the library reports.
 * CreateAdapter builds an adapter over an in-memory ActiveMeasurements table whose alternate tags
 * name those values, and it routes published measurements and status messages into two queues.
 * Tests poll those queues with WaitFor. Dispose disposes every adapter made in the test and
 * deletes the config file, which frees the library for the next adapter, as
 * SecondAdapterInstanceIsRefused shows.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Xml.Linq;
using GSF.Diagnostics;
using GSF.TimeSeries;
using JalbeTec;
using static GSF.TimeSeries.MeasurementStateFlags;

namespace ICCPAdapters.Tests;

// The ICCP library runs once per process, and its native stand-in reads the configuration in the library's network
// path; so all tests share one class and run one at a time. In pass n the stand-in reports the point at position i
// as (i + 1) * 100 + n (+ 0.5 for reals; state ON in odd passes, OFF in even ones), with quality bits by position.
public class ICCPAdapterTests : IDisposable
{
    /// <summary>
    /// Every test overwrites this file through WriteConfig, and Dispose deletes it.
    /// </summary>
    private static readonly string s_configFile = Path.Combine(ICCPLibrary.GetConfiguredNetworkPath(), "siscoiccpcfg.xml");
    /// <summary>
    /// Filled by adapter event handlers while the test thread polls through WaitFor, hence the
    /// concurrent queues.
    /// </summary>
    private readonly ConcurrentQueue<IMeasurement> m_measurements = new();
    private readonly ConcurrentQueue<string> m_messages = new();
    /// <summary>
    /// Every adapter made by CreateAdapter, kept so that Dispose can dispose each one.
    /// </summary>
    private readonly List<ICCPInputAdapter> m_adapters = [];

    public void Dispose()
    {
        m_adapters.ForEach(adapter => adapter.Dispose());
        File.Delete(s_configFile);
    }

    // Client data values as "Name:DataType", as the ICCP configuration loader writes them
    private static void WriteConfig(params string[] points)
    {
        // Creates the network path folder if it does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(s_configFile));
        // Each "Name:Type" is split on ':' into ObjName and DataType. A domain prefix such as Dom/
        // stays part of ObjName.
        new XElement("ICCPConfiguration", new XElement("ClientDataValues", points.Select(point => new XElement("Cdv",
            new XElement("ObjName", point.Split(':')[0]), new XElement("DataType", point.Split(':')[1]))))).Save(s_configFile);
    }

    // An adapter for device ICCP with one measurement per alternate tag, with point tags P1, P2, ...
    private ICCPInputAdapter CreateAdapter(string connectionString, params string[] alternateTags)
    {
        // All columns are untyped. IDs read PPA:1, PPA:2 and so on, and these become the
        // measurement keys checked later.
        DataTable table = new("ActiveMeasurements");
        table.Columns.AddRange(new[] { "ID", "SignalID", "PointTag", "AlternateTag", "Device" }.Select(name => new DataColumn(name)).ToArray());

        for (int i = 0; i < alternateTags.Length; i++)
            table.Rows.Add($"PPA:{i + 1}", Guid.NewGuid(), $"P{i + 1}", alternateTags[i], "ICCP");

        DataSet dataSource = new();
        dataSource.Tables.Add(table);
        // The Name ICCP matches the Device column of every row.
        ICCPInputAdapter adapter = new() { Name = "ICCP", ConnectionString = connectionString, DataSource = dataSource };
        adapter.NewMeasurements += (_, e) => e.Argument.ToList().ForEach(m_measurements.Enqueue);
        adapter.StatusMessage += (_, e) => m_messages.Enqueue(e.Argument);
        m_adapters.Add(adapter);
        return adapter;
    }

    /// <summary>
    /// Polls every 10 ms and fails the test once 10 seconds have passed.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();

        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "Timed out");
            Thread.Sleep(10);
        }
    }

    private int MessageCount(string text) => m_messages.Count(message => message.Contains(text));

    [Fact]
    public void AdapterPublishesReceivedValuesWithTagsFlagsAndTimes()
    {
        // SPARE is in the config but has no measurement, which gives the non-existent tag count of
        // 1.
        WriteConfig("PT01:RealQ", "BRK01:StateQTimeTag", "CNT01:DiscreteQ", "Dom/PT02:RealExtended", "SPARE:Real");
        ICCPInputAdapter adapter = CreateAdapter("ServiceInterval=20; DataLossInterval=0",
            "ICCP{PT01:RealQ}", "ICCP{BRK01:StateQTimeTag}", "ICCP{CNT01:DiscreteQ}", "ICCP{Dom/PT02:RealExtended}");
        // The timestamp check below allows one second before this moment.
        DateTime start = DateTime.UtcNow;

        adapter.Initialize();
        adapter.Start();
        // Eight measurements are two passes over the four mapped points.
        WaitFor(() => m_measurements.Count >= 8);

        IMeasurement[] measurements = m_measurements.Take(8).ToArray();
        Assert.Equal(["P1", "P2", "P3", "P4", "P1", "P2", "P3", "P4"], measurements.Select(measurement => measurement.Metadata.TagName));
        Assert.Equal("PPA:2", measurements[1].Metadata.Key.ToString());
        // Pass 1 gives PT01 at position 0 as 101.5, BRK01 as 1, CNT01 as 301 and PT02 as 401.5.
        // Pass 2 gives 102.5, 2, 302 and 402.5.
        Assert.Equal([101.5, 1, 301, 401.5, 102.5, 2, 302, 402.5], measurements.Select(measurement => measurement.Value));
        Assert.All(measurements, measurement => Assert.InRange(new DateTime(measurement.Timestamp), start.AddSeconds(-1), DateTime.UtcNow));
        Assert.Contains("Non-existent Tag Count: 1", adapter.Status);
    }

    [Fact]
    public void DataLossMonitorRestartsTheConnectCycle()
    {
        // The config holds only SPARE, so PT01 never receives data and the 0.2-second data-loss
        // interval runs out.
        WriteConfig("SPARE:Real");
        ICCPInputAdapter adapter = CreateAdapter("ServiceInterval=20; DataLossInterval=0.2", "ICCP{PT01:Real}");

        adapter.Initialize();
        adapter.Start();
        // A second initialization message shows that the connect cycle started over.
        WaitFor(() => MessageCount("Initializing JalbeTec library") == 2);

        Assert.Contains(m_messages, message => message.Contains("No data received in 0.2 seconds, restarting connect cycle"));
        Assert.True(ICCPLibrary.Initialized);
    }

    [Fact]
    public void CommandsToggleListAndClearTrackedMeasurements()
    {
        WriteConfig("PT01:RealQ");
        ICCPInputAdapter adapter = CreateAdapter("ServiceInterval=20; DataLossInterval=0", "ICCP{PT01:RealQ}");
        adapter.Initialize();
        adapter.Start();

        // Tracking goes by ICCP name. CNT01 is not in the config yet can still be tracked.
        adapter.ToggleTrackedMeasurement("PT01");
        adapter.ToggleTrackedMeasurement("CNT01");
        // CNT01 is listed before PT01 even though it was toggled second.
        Assert.Equal($"CNT01{Environment.NewLine}PT01", adapter.ListTrackedMeasurements());
        WaitFor(() => MessageCount("Tracked measurement received") > 0);
        // A tracked value's message shows both its ICCP name and the point tag of its measurement.
        Assert.Contains(m_messages, message => message.Contains("[Galdavo] Name:          PT01") && message.Contains("[Measurement] TagName:   P1"));

        // Toggling a tracked name again removes it.
        adapter.ToggleTrackedMeasurement("CNT01");
        Assert.Equal("PT01", adapter.ListTrackedMeasurements());

        adapter.ClearTrackedMeasurements();
        Assert.Equal("", adapter.ListTrackedMeasurements());
        Assert.Contains("Measurement Tracking: Not Enabled", adapter.Status);
    }

    [Fact]
    public void VerifyConfigurationRestoresTheDefaultConfigFile()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        // With restoring turned off, a missing folder throws DirectoryNotFoundException and a
        // missing file throws FileNotFoundException.
        Assert.Throws<DirectoryNotFoundException>(() => ICCPLibrary.VerifyConfiguration(folder, false));

        Directory.CreateDirectory(folder);
        Assert.Throws<FileNotFoundException>(() => ICCPLibrary.VerifyConfiguration(folder, false));

        // Restored under its own name, the file is found without restoring
        ICCPLibrary.VerifyConfiguration(folder);
        Assert.True(File.Exists(Path.Combine(folder, "siscoiccpcfg.xml")));
        ICCPLibrary.VerifyConfiguration(folder, false);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void LibraryDecodesEachKindOfValueAndLogs()
    {
        // One point per data type, fourteen in all. The wait below for 14 entries also counts the
        // "exception" key, and the assertions read thirteen names, all but VS.
        WriteConfig("R:Real", "S:State", "D:Discrete", "SS:StateSupp", "RT:RealQTimeTag", "SE:StateExtended", "SPE:SingleProtectionEvent",
            "PPE:PackedProtectionEvent", "MMS:MMSObjectName", "TS:Timestamp", "I16:Int16", "DSC:DSConditions", "VS:VisibleString", "SQE:StateQTimeTagExtended");
        // Keyed by name, so later passes overwrite earlier values.
        ConcurrentDictionary<string, object> received = new();
        ConcurrentQueue<(MessageLevel Level, string Message)> log = new();
        EventHandler<GSF.EventArgs<IDataValue>> onValue = (_, e) => received[e.Argument.Name] = e.Argument;
        EventHandler<GSF.EventArgs<(string, SingleProtectionEvent)>> onSingle = (_, e) => received[e.Argument.Item1] = e.Argument.Item2;
        EventHandler<GSF.EventArgs<(string, PackedProtectionEvent)>> onPacked = (_, e) => received[e.Argument.Item1] = e.Argument.Item2;
        EventHandler<GSF.EventArgs<(string, MMSObjectName)>> onName = (_, e) => received[e.Argument.Item1] = e.Argument.Item2;
        EventHandler<GSF.EventArgs<(Exception, string)>> onException = (_, e) => received["exception"] = e.Argument.Item1;
        EventHandler<GSF.EventArgs<(MessageLevel, string)>> onLog = (_, e) => log.Enqueue(e.Argument);
        // These are static events, so they are removed in the finally block even when the wait
        // times out.
        ICCPLibrary.ReceivedDataValue += onValue;
        ICCPLibrary.ReceivedSingleProtectionEvent += onSingle;
        ICCPLibrary.ReceivedPackedProtectionEvent += onPacked;
        ICCPLibrary.ReceivedMMSObjectName += onName;
        ICCPLibrary.ProcessException += onException;
        ICCPLibrary.LogMessage += onLog;

        try
        {
            Assert.True(ICCPLibrary.Initialize("Test", 200));
            WaitFor(() => received.Count == 14);
            // Shuts the library down, which the Initialized check below confirms.
            ICCPLibrary.Shutdown();
        }
        finally
        {
            ICCPLibrary.ReceivedDataValue -= onValue;
            ICCPLibrary.ReceivedSingleProtectionEvent -= onSingle;
            ICCPLibrary.ReceivedPackedProtectionEvent -= onPacked;
            ICCPLibrary.ReceivedMMSObjectName -= onName;
            ICCPLibrary.ProcessException -= onException;
            ICCPLibrary.LogMessage -= onLog;
        }

        Assert.False(ICCPLibrary.Initialized);
        Assert.Equal(101.5f, ((RealDataValue)received["R"]).Value);
        Assert.Equal(1, ((StateDataValue)received["S"]).Value);
        Assert.Equal(301, ((DiscreteDataValue)received["D"]).Value);
        // SS at position 3 gets 401 in pass 1, and the value keeps only its low byte: 401 % 256 =
        // 145.
        Assert.Equal(401 % 256, ((StateSupplementalDataValue)received["SS"]).Value);
        RealQualityTimeTagDataValue timeTagged = (RealQualityTimeTagDataValue)received["RT"];
        // RT at position 4 gives 501.5, and its position carries the time-stamp-invalid quality.
        Assert.Equal((501.5f, DataQuality.TimestampInvalid), (timeTagged.Value, timeTagged.Flags));
        Assert.InRange(timeTagged.Timestamp, DateTime.UtcNow.AddSeconds(-10), DateTime.UtcNow);
        StateExtendedDataValue extended = (StateExtendedDataValue)received["SE"];
        Assert.Equal((1, DataQuality.ValidityHeld, (ushort)1), (extended.Value, extended.Flags, extended.ChangeOfValue));
        StateQualityTimeTagExtendedDataValue extendedTimeTagged = (StateQualityTimeTagExtendedDataValue)received["SQE"];
        Assert.Equal((1, DataQuality.TimestampInvalid), (extendedTimeTagged.Value, extendedTimeTagged.Flags));
        // SPE at position 6 gives 701, PPE at position 7 gives 801, and I16 at position 10 gives
        // 1101.
        Assert.Equal(701, ((SingleProtectionEvent)received["SPE"]).OperatingTime);
        Assert.Equal(801, ((PackedProtectionEvent)received["PPE"]).OperatingTime);
        Assert.Equal("MMS", ((MMSObjectName)received["MMS"]).Name);
        Assert.Equal(timeTagged.Timestamp.Date, ((TimestampDataValue)received["TS"]).Value.Date);
        Assert.Equal(1101, ((Int16DataValue)received["I16"]).Value);
        Assert.Equal(DSConditions.Interval | DSConditions.Change | DSConditions.Operator | (DSConditions)1, ((DSConditionsDataValue)received["DSC"]).Value);
        Assert.Contains("not currently supported", ((Exception)received["exception"]).Message);
        Assert.NotEmpty(log);
    }

    [Fact]
    public void EachQualityBitMapsToItsStateFlag()
    {
        // Nine points Q0 to Q8, so each position's quality bit appears once.
        string[] points = Enumerable.Range(0, 9).Select(i => $"Q{i}:RealQ").ToArray();
        WriteConfig(points);
        // The tripled braces produce alternate tags such as ICCP{Q0:RealQ}.
        ICCPInputAdapter adapter = CreateAdapter("ServiceInterval=20; DataLossInterval=0", points.Select(point => $"ICCP{{{point}}}").ToArray());
        adapter.Initialize();
        adapter.Start();
        WaitFor(() => m_measurements.Count >= 9);

        // Quality by position: good, suspect, abnormal, calculated, time stamp invalid, held, not valid, entered, estimated
        MeasurementStateFlags[] flags = m_measurements.Take(9).Select(measurement => measurement.StateFlags).ToArray();
        Assert.Equal([Normal, SuspectData, BadData, CalculatedValue, BadTime, FlatlineAlarm, MeasurementError, UpSampled, DownSampled], flags);
    }

    [Fact]
    public void UnknownNamesAreWarnedOnceAndMalformedAlternateTagsSkipped()
    {
        WriteConfig("PT01:Real", "SPARE:Real");
        // PT02 lacks ICCP{}, ICCP{PT03} lacks a type, and a/b/PT04 has two slashes; these give the
        // three format warnings. Bogus is an unknown type, and Dom/ leaves the name empty.
        ICCPInputAdapter adapter = CreateAdapter("ServiceInterval=20; DataLossInterval=0",
            "ICCP{PT01:Real}", "PT02", "ICCP{PT03}", "ICCP{a/b/PT04:Real}", "ICCP{PT05:Bogus}", "ICCP{Dom/:Real}");

        adapter.Initialize();
        // All these warnings come from Initialize, before Start.
        Assert.Equal(3, MessageCount("is not in the expected ICCP format"));
        Assert.Equal(1, MessageCount(@"has unrecognized data type ""Bogus"""));
        Assert.Equal(1, MessageCount("has no tag name specified"));

        adapter.Start();
        WaitFor(() => m_measurements.Count >= 3);
        // Only PT01 (P1) is published.
        Assert.All(m_measurements, measurement => Assert.Equal("P1", measurement.Metadata.TagName));
        // Three PT01 measurements mean at least three passes, yet SPARE is warned about only once.
        Assert.Equal(1, MessageCount(@"No metadata found for ""SPARE"" in tag map."));
    }

    [Fact]
    public void SecondAdapterInstanceIsRefused()
    {
        WriteConfig("PT01:Real");
        ICCPInputAdapter first = CreateAdapter("ServiceInterval=20; DataLossInterval=0", "ICCP{PT01:Real}");
        first.Initialize();
        first.Start();

        // Disposing a refused instance leaves the first one's library running and the singleton claimed
        ICCPInputAdapter second = CreateAdapter("");
        // The second adapter is refused while the first holds the library.
        Assert.Throws<InvalidOperationException>(() => second.Initialize());
        second.Dispose();
        Assert.True(ICCPLibrary.Initialized);
        Assert.Throws<InvalidOperationException>(() => CreateAdapter("").Initialize());

        first.Dispose();
        // Once the first adapter is disposed, a new one initializes; Dispose cleans it up.
        CreateAdapter("").Initialize();
    }
}
