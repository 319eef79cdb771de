/*
 * Exercises the DNP3 configuration loader end to end. Each test writes a CIM export CSV into a
 * private temporary folder, runs the loader assembly with a settings dictionary that points into
 * that folder, and then checks the host database, the device CSV, the per-RTU tag maps, the XML
 * files under out and the reports. The constructor builds the settings and the default five-row
 * export. Tests then edit m_settings or rewrite the export before calling Run, and several call
 * Run twice so the second run works against what the first one stored. Dispose deletes the folder,
 * so each test instance starts with its own new database and files.
 */
using System.Xml.Linq;
using Tests.Shared;

namespace DNP3ConfigLoader.Tests;

public class DNP3ConfigLoaderTests : IDisposable
{
    /// <summary>
    /// Each row follows the header written by WriteCIM: RTU name, IP, substation, telemetry type,
    /// physical address (the DNP3 index), output name, composite ID (the alternate tag), scale,
    /// offset and the Negate, Concatenate, InvertSBit and InvertXBit flags. Empty cells take the
    /// loader's defaults, so NORTH_SW's tag map row shows scale 1.0 and offset 0.0.
    /// </summary>
    private const string NorthMW = "RTU_A,10.1.1.5,North Sub,Analog,0,NORTH_MW,NORTH.LD.TX1.MW,2.5,1.0,TRUE,FALSE,FALSE,FALSE";
    private const string NorthSW = "RTU_A,10.1.1.5,North Sub,Discrete,2,NORTH_SW,NORTH.SW,,,FALSE,FALSE,TRUE,FALSE";
    /// <summary>
    /// The accumulator type is never mapped; the tests expect this row to be skipped and reported
    /// with a warning.
    /// </summary>
    private const string NorthCount = "RTU_A,10.1.1.5,North Sub,Accumulator,7,NORTH_CNT,NORTH.CNT,,,,,,";
    /// <summary>
    /// The substation is empty, so the device name and the device CSV fall back to the RTU name.
    /// The composite ID is longer than 16 characters and is cut to 16 in the alternate tag.
    /// </summary>
    private const string SouthKV = "RTU_B,10.1.2.6,,Analog,1,SOUTH_KV,SOUTH.BUS1.KV.VERYLONGNAME,,,,,,";
    /// <summary>
    /// Concatenate is TRUE at index 3, so the breaker uses indexes 3 and 4 and gets a calculation
    /// adapter; InvertXBit is also TRUE.
    /// </summary>
    private const string SouthBreaker = "RTU_B,10.1.2.6,,Discrete,3,SOUTH_BRK,SOUTH.BRK,,,FALSE,TRUE,FALSE,TRUE";

    /// <summary>
    /// Location of the loader assembly, passed to Stands.RunLoader on every Run.
    /// </summary>
    private static readonly string s_loader = typeof(DNP3ConfigLoader.Settings).Assembly.Location;
    /// <summary>
    /// A new temporary folder per test instance holds the database, the inputs and every output;
    /// Dispose deletes it.
    /// </summary>
    private readonly string m_folder = Directory.CreateTempSubdirectory("dnp3loader").FullName;
    private readonly Dictionary<string, string> m_settings;

    public DNP3ConfigLoaderTests()
    {
        // Settings handed to the loader on each Run. Tests change entries between runs.
        // InitializeAdapters stays False except in the host-console test.
        m_settings = new()
        {
            ["ConnectionString"] = Stands.CreateHostDatabase(Path.Combine(m_folder, "host.db")),
            ["DataProviderString"] = Stands.SQLiteProvider,
            ["ConsolePath"] = Stands.HostConsolePath,
            ["CIMExportFilePath"] = Path.Combine(m_folder, "cim.csv"),
            ["DeviceCSVFilePath"] = Path.Combine(m_folder, "Devices.csv"),
            ["OutputDirectory"] = Path.Combine(m_folder, "out"),
            ["TagMapDirectory"] = Path.Combine(m_folder, "tagmaps"),
            ["ReportDirectory"] = Path.Combine(m_folder, "reports"),
            ["InitializeAdapters"] = "False"
        };

        WriteCIM(NorthMW, NorthSW, NorthCount, SouthKV, SouthBreaker);
    }

    /// <summary>
    /// Overwrites the export with a leading # line, the column header and the given rows.
    /// </summary>
    private void WriteCIM(params string[] rows) =>
        File.WriteAllLines(m_settings["CIMExportFilePath"], ["# CIM point export",
            "RTU Name,IP address,Substation,Telemetry Type,PhysicalAddress,Output name Slow,Telemetry SCADA CompositeID,Scale,Offset,Negate,Concatenate,InvertSBit,InvertXBit", .. rows]);

    /// <summary>
    /// Fails the test and shows the whole output unless the run exits with 0 and prints the
    /// completion line.
    /// </summary>
    private string Run()
    {
        (int exitCode, string output) = Stands.RunLoader(s_loader, m_folder, m_settings);
        Assert.True(exitCode == 0 && output.Contains("DNP3 Configuration Loader complete!"), output);
        return output;
    }

    private string PathOf(string folder, string name) => Path.Combine(m_folder, folder, name);

    // Lines of the newest report of the given kind
    private string[] Report(string kind) =>
        File.ReadAllLines(Directory.GetFiles(Path.Combine(m_folder, "reports"), $"DNP3ConfigLoader_{kind}_*").Max()!);

    /// <summary>
    /// Each result row comes back as one string with its columns joined by '|', as the expected
    /// values show.
    /// </summary>
    private List<string> Query(string sql) => Stands.Query(m_settings["ConnectionString"], sql);

    [Fact]
    public void CIMExportBecomesDeviceCSVAndTagMaps()
    {
        // A substation holding a comma is quoted, so the device keeps its host and its measurements
        WriteCIM([.. new[] { NorthMW, NorthSW, NorthCount, SouthKV, SouthBreaker }.Select(row => row.Replace("North Sub", "\"Quebec, North\""))]);
        string output = Run();

        // The count is 2, not 3, because the accumulator row is dropped.
        Assert.Equal(["RTU_A-DNP3|Quebec, North|2"], Query("SELECT D.Acronym, D.Name, count(*) FROM Device D JOIN Measurement M ON M.DeviceID = D.ID WHERE D.Acronym = 'RTU_A-DNP3'"));
        // The first element under the config root holds the device's IP address.
        Assert.Equal("10.1.1.5", XDocument.Load(PathOf("out", "RTU_A-DNP3-config.xml")).Root!.Elements().First().Value);
        Assert.Contains("1 CIM row(s) skipped -- unsupported Telemetry Type(s): accumulator", output);
        // The comma-bearing substation is quoted, RTU_B falls back to its RTU name, and port 20000
        // is appended to each IP.
        Assert.Equal(["Name,Substation,Connection,TagMapFileName",
            $"RTU_A,\"Quebec, North\",10.1.1.5:20000,{PathOf("tagmaps", "RTU_A-tagmap.csv")}",
            $"RTU_B,RTU_B,10.1.2.6:20000,{PathOf("tagmaps", "RTU_B-tagmap.csv")}"], File.ReadAllLines(m_settings["DeviceCSVFilePath"]));
        // Analog becomes analog and Discrete becomes binary. Missing scale and offset are written
        // as 1.0 and 0.0, and the accumulator gets no row.
        Assert.Equal(["MapType,DNPIndex,TagName,AlternateTag,Scale,Offset,Negate,Concatenate,InvertSBit,InvertXBit",
            "analog,0,NORTH_MW,NORTH.LD.TX1.MW,2.5,1.0,TRUE,FALSE,FALSE,FALSE",
            "binary,2,NORTH_SW,NORTH.SW,1.0,0.0,FALSE,FALSE,TRUE,FALSE"], File.ReadAllLines(PathOf("tagmaps", "RTU_A-tagmap.csv")));
    }

    [Fact]
    public void DevicesMeasurementsAdaptersAndXmlFilesAreWritten()
    {
        // With this setting each mapped point also gets a -QF quality measurement, which makes the
        // ten rows checked below.
        m_settings["PublishFlagsAsSeparateMeasurements"] = "True";
        Run();

        Assert.Equal(["RTU_A-DNP3|North Sub|DNP3|1|50000", "RTU_B-DNP3|RTU_B|DNP3|1|50000"],
            Query("SELECT D.Acronym, D.Name, P.Acronym, D.Enabled, D.MeasurementReportingInterval FROM Device D JOIN Protocol P ON D.ProtocolID = P.ID ORDER BY D.ID"));
        // The device connection string names its XML config with backslashes, so '/' is replaced
        // in the expected path. The next assertion shows NORTH_MW with multiplier -2.5 (scale 2.5,
        // negated) and adder 1, and the breaker split into !LOW and !HIGH calculated points.
        // Signal references are numbered per device and per type.
        Assert.Contains($"CommsFilePath={PathOf("out", "RTU_A-DNP3-config.xml").Replace('/', '\\')}; ", Query("SELECT ConnectionString FROM Device")[0]);
        // Alternate tags of IEEE C37.118-2005: analog ones and quality ones (with their suffix) take 16 characters,
        // digital ones a 16-character label for each of 16 bits
        Assert.Equal([
            "RTU_A-DNP3|NORTH_MW|ALOG|-2.5|1|NORTH.LD.TX1.MW :16|RTU_A-DNP3-AV1",
            "RTU_A-DNP3|NORTH_MW-QF|ALOG|1|0|NORTH.LD.TX1.-QF:16|RTU_A-DNP3-AV2",
            "RTU_A-DNP3|NORTH_SW|DIGI|1|0|NORTH.SW        :256|RTU_A-DNP3-DV1",
            "RTU_A-DNP3|NORTH_SW-QF|ALOG|1|0|NORTH.SW     -QF:16|RTU_A-DNP3-AV3",
            "RTU_B-DNP3|SOUTH_KV|ALOG|1|0|SOUTH.BUS1.KV.VE:16|RTU_B-DNP3-AV1",
            "RTU_B-DNP3|SOUTH_KV-QF|ALOG|1|0|SOUTH.BUS1.KV-QF:16|RTU_B-DNP3-AV2",
            "RTU_B-DNP3|SOUTH_BRK!LOW|CALC|1|0|SOUTH.BRK       :260|RTU_B-DNP3.SOUTH_BRK-CV1",
            "RTU_B-DNP3|SOUTH_BRK!HIGH|CALC|1|0|SOUTH.BRK       :261|RTU_B-DNP3.SOUTH_BRK-CV2",
            "RTU_B-DNP3|SOUTH_BRK|DIGI|1|0|SOUTH.BRK       :256|RTU_B-DNP3-DV1",
            "RTU_B-DNP3|SOUTH_BRK!LOW-QF|ALOG|1|0|SOUTH.BRK    -QF:16|RTU_B-DNP3-AV3"],
            Query("SELECT Device, PointTag, SignalType, Multiplier, Adder, substr(AlternateTag, 1, 16) || ':' || length(AlternateTag), SignalReference FROM ActiveMeasurement ORDER BY CAST(substr(ID, 5) AS INTEGER)"));

        // Only the concatenated breaker gets an action adapter.
        Assert.Equal(["RTU_B-DNP3.SOUTH_BRK!CONCAT-CALC|DynamicCalculator.DynamicCalculator|1"], Query("SELECT AdapterName, TypeName, Enabled FROM CustomActionAdapter"));
        // The expression puts the low point in bit 0 and the high point in bit 1. For example, low
        // 1 and high 1 give 1 OR 2 = 3.
        Assert.Contains("ExpressionText={(CAST(first, int) AND 1) OR ((CAST(second, int) AND 1) << 1)}; CalculationInterval=1000; LagTime=5; LeadTime=5;", Query("SELECT ConnectionString FROM CustomActionAdapter")[0]);
        // Three filter adapters shared by all devices, listed in name order.
        Assert.Equal(["DNP3!S-BIT-INVERTER|SeldeRex.BitInverter|1", "DNP3!STATE-FLAGS-TRANSFERER|DataQualityMonitoring.StateFlagsTransferAdapter|1", "DNP3!X-BIT-INVERTER|SeldeRex.BitInverter|1"],
            Query("SELECT AdapterName, TypeName, Enabled FROM CustomFilterAdapter ORDER BY AdapterName"));
        // The S-bit inverter selects measurements by the '(S-bit inverted)' text that the loader
        // writes into descriptions.
        Assert.EndsWith("WHERE Description LIKE '%S-bit inverted%'; TargetBits=1", Query("SELECT ConnectionString FROM CustomFilterAdapter WHERE AdapterName = 'DNP3!S-BIT-INVERTER'")[0]);

        XElement config = XDocument.Load(PathOf("out", "RTU_B-DNP3-config.xml")).Root!;
        // The config holds the IP and then the port.
        Assert.Equal(["10.1.2.6", "20000"], config.Elements().Select(element => element.Value));
        // The concatenated breaker takes its index and the next, through its two intermediate points
        XElement mapping = XDocument.Load(PathOf("out", "RTU_B-DNP3-mapping.xml")).Root!;
        // The expected lines are built from the point IDs in the database, so the check does not
        // depend on which IDs were assigned. The binary entries come first, then the analog one.
        // Each map element's name without its last three characters must read analog or binary.
        Assert.Equal(Query("SELECT 'binary:3:PPA:' || PointID FROM Measurement WHERE PointTag = 'SOUTH_BRK!LOW' UNION ALL SELECT 'binary:4:PPA:' || PointID FROM Measurement WHERE PointTag = 'SOUTH_BRK!HIGH' UNION ALL SELECT 'analog:1:PPA:' || PointID FROM Measurement WHERE PointTag = 'SOUTH_KV'"),
            mapping.Elements().SelectMany(map => map.Elements("Mapping").Select(entry => $"{map.Name.LocalName[..^3]}:{entry.Element("dnpIndex")!.Value}:{entry.Element("tsfSource")!.Value}:{entry.Element("tsfId")!.Value}")));

        // A hand-made tag map may name its map types in any case
        m_settings["CIMExportFilePath"] = "";
        // With the CIM path empty, the second run reads this edited tag map, which has capitalized
        // map types. The mapping XML it writes must match the first run's.
        File.WriteAllText(PathOf("tagmaps", "RTU_B-tagmap.csv"), File.ReadAllText(PathOf("tagmaps", "RTU_B-tagmap.csv")).Replace("analog,", "Analog,").Replace("binary,", "Binary,"));
        Run();
        Assert.Equal(mapping.ToString(), XDocument.Load(PathOf("out", "RTU_B-DNP3-mapping.xml")).Root!.ToString());
    }

    [Fact]
    public void ChangedIndexesShowInReassignmentReport()
    {
        // The first run stores NORTH_MW at analog 0 and NORTH_SW at binary 2.
        Run();
        // Moves NORTH_MW to analog 5 and NORTH_SW to binary 0, and drops the accumulator row.
        WriteCIM(NorthMW.Replace("Analog,0,", "Analog,5,"), NorthSW.Replace(",2,NORTH_SW,", ",0,NORTH_SW,"), SouthKV, SouthBreaker);
        string output = Run();

        // Ordering by PointTag puts NORTH_MW first and NORTH_SW second.
        string[] ids = [.. Query("SELECT PointID FROM Measurement WHERE PointTag IN ('NORTH_MW', 'NORTH_SW') ORDER BY PointTag")];
        // Each moved point keeps its point ID and produces two rows: IndexMoved at the new index
        // with its previous index, and Removed at the old index with current ID 0.
        Assert.Equal(["DeviceAcronym,MapType,DNPIndex,PreviousDNPIndex,PreviousPointID,CurrentPointID,PointTag,Kind",
            $"RTU_A-DNP3,analog,0,,{ids[0]},0,,Removed",
            $"RTU_A-DNP3,analog,5,0,{ids[0]},{ids[0]},NORTH_MW,IndexMoved",
            $"RTU_A-DNP3,binary,0,2,{ids[1]},{ids[1]},NORTH_SW,IndexMoved",
            $"RTU_A-DNP3,binary,2,,{ids[1]},0,,Removed"], Report("Reassignments"));
        Assert.Contains("DNP3 indexes re-homed:  2", output);
    }

    /// <summary>
    /// RTU_B leaves the export. Disable keeps RTU_B, its 4 measurements (SOUTH_KV, SOUTH_BRK and
    /// its !LOW and !HIGH points) and its calculation adapter, all disabled, along with its files.
    /// Delete removes all of them, including the mapping XML and the tag map.
    /// </summary>
    [Theory]
    [InlineData("Disable", "RTU_A-DNP3|1 RTU_B-DNP3|0 1|1|2 2|0|4 RTU_B-DNP3.SOUTH_BRK!CONCAT-CALC|0", true)]
    [InlineData("Delete", "RTU_A-DNP3|1 1|1|2", false)]
    public void OrphanDeviceIsDisabledOrDeleted(string mode, string rows, bool filesKept)
    {
        Run();
        WriteCIM(NorthMW, NorthSW);
        m_settings["OrphanHandling"] = mode;
        // At 50, removing one of two devices stays within the limit. Without this setting,
        // OrphanGuardDowngradesDeleteToLeave shows the guard tripping at the same 50.0%.
        m_settings["MaxOrphanDeviceRemovalPercent"] = "50";
        Run();

        Assert.Equal(rows, string.Join(" ", [.. Query("SELECT Acronym, Enabled FROM Device ORDER BY ID"),
            .. Query("SELECT DeviceID, Enabled, count(*) FROM Measurement GROUP BY DeviceID, Enabled"), .. Query("SELECT AdapterName, Enabled FROM CustomActionAdapter")]));
        // Row 1 of the orphan report ends with the measurement count 4 and the mode plus d, so
        // Disabled or Deleted.
        Assert.Equal($"RTU_B-DNP3,RTU_B,True,4,{mode}d", Report("Orphans")[1]);
        Assert.Equal(filesKept, File.Exists(PathOf("out", "RTU_B-DNP3-mapping.xml")));
        Assert.Equal(filesKept, File.Exists(PathOf("tagmaps", "RTU_B-tagmap.csv")));
    }

    [Fact]
    public void OrphanDisabledMeasurementIsEnabledWhenItReappears()
    {
        m_settings["OrphanHandling"] = "Disable";
        Run();
        // Only NORTH_SW and the accumulator leave the export, and RTU_A stays, so just that one
        // measurement is disabled.
        WriteCIM(NorthMW, SouthKV, SouthBreaker);
        Run();
        Assert.Equal(["NORTH_SW|0"], Query("SELECT PointTag, Enabled FROM Measurement WHERE Enabled = 0"));

        // NORTH_SW is back, and its measurement must be enabled again.
        WriteCIM(NorthMW, NorthSW, SouthKV, SouthBreaker);
        Run();
        Assert.Empty(Query("SELECT PointTag FROM Measurement WHERE Enabled = 0"));
    }

    [Fact]
    public void OrphanGuardDowngradesDeleteToLeave()
    {
        Run();
        WriteCIM(NorthMW, NorthSW);
        // Delete is requested without raising MaxOrphanDeviceRemovalPercent.
        m_settings["OrphanHandling"] = "Delete";
        string output = Run();

        Assert.Contains("Orphan guard tripped: 1 of 2 devices (50.0%)", output);
        // The guard leaves RTU_B enabled with all 4 measurements enabled, and the report records
        // the action as None.
        Assert.Equal(["1|4"], Query("SELECT D.Enabled, count(*) FROM Device D JOIN Measurement M ON M.DeviceID = D.ID AND M.Enabled = 1 WHERE D.Acronym = 'RTU_B-DNP3'"));
        Assert.Equal("RTU_B-DNP3,RTU_B,True,4,None", Report("Orphans")[1]);
        Assert.Contains(Report("Warnings"), line => line.Contains("OrphanHandling=Delete was NOT applied"));
    }

    [Fact]
    public void RunReportListsActionsAndWarnings()
    {
        string output = Run();

        // The six are NORTH_MW, NORTH_SW, SOUTH_KV, SOUTH_BRK and its !LOW and !HIGH points. The
        // accumulator is skipped, and no -QF points are made because flags are not published
        // separately. The Measurements report adds its header, which makes 7 lines.
        Assert.Contains("Measurements created:   6", output);
        Assert.Equal(["DeviceAcronym,Action", "RTU_A-DNP3,Created", "RTU_B-DNP3,Created"], Report("Devices"));
        Assert.Equal(7, Report("Measurements").Length);
        Assert.Contains(Report("Measurements"), line => line.StartsWith("NORTH_SW,") && line.EndsWith(",Created,\"North Sub binary NORTH_SW, DNP3 index: 2 [DIGI0001] (S-bit inverted)\""));
        Assert.Contains(Report("Warnings"), line => line.Contains("unsupported Telemetry Type \"accumulator\" are not mapped -- first seen on device \"RTU_A\", tag \"NORTH_CNT\""));

        // A second run with the same export leaves every measurement and device unchanged.
        Assert.Contains("Measurements unchanged: 6", Run());
        Assert.Equal(["DeviceAcronym,Action", "RTU_A-DNP3,None", "RTU_B-DNP3,None"], Report("Devices"));
    }

    [Fact]
    public void AdaptersAreInitializedThroughHostConsole()
    {
        string log = Path.Combine(m_folder, "console.log");
        // The test reads back the commands logged to the file named by HOST_CONSOLE_LOG.
        Environment.SetEnvironmentVariable("HOST_CONSOLE_LOG", log);
        m_settings["InitializeAdapters"] = "True";
        m_settings["CommandDelayMilliseconds"] = "10";
        Run();

        // Sorted ordinally, so only the set of init commands is checked: one per filter adapter,
        // one per device and one for the calculation adapter.
        Assert.Equal(["init DNP3!S-BIT-INVERTER", "init DNP3!STATE-FLAGS-TRANSFERER", "init DNP3!X-BIT-INVERTER", "init RTU_A-DNP3", "init RTU_B-DNP3", "init RTU_B-DNP3.SOUTH_BRK!CONCAT-CALC"],
            File.ReadAllLines(log).Order(StringComparer.Ordinal));
    }

    public void Dispose() => Directory.Delete(m_folder, true);
}
