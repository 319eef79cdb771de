/*
 * Runs the ICCP configuration loader against a tag map CSV and a host database in a per-test
 * temporary folder. It then checks the device and its measurements, reruns against an edited map,
 * the rewritten JalbeTec configuration, the host-console command and the single-instance lock.
 * Dispose deletes the folder.
 */
using System.Xml.Linq;
using Gemstone.Threading;
using Tests.Shared;

namespace ICCPConfigLoader.Tests;

public class ICCPConfigLoaderTests : IDisposable
{
    private static readonly string s_loader = typeof(ICCPConfigLoader.Settings).Assembly.Location;
    private readonly string m_folder = Directory.CreateTempSubdirectory("iccploader").FullName;
    private readonly Dictionary<string, string> m_settings;

    public ICCPConfigLoaderTests()
    {
        // ColScope names the tag map column read as scope. Updating the ICCP config and
        // initializing adapters are off unless a test turns them on.
        m_settings = new()
        {
            ["ConnectionString"] = Stands.CreateHostDatabase(Path.Combine(m_folder, "host.db")),
            ["DataProviderString"] = Stands.SQLiteProvider,
            ["TagMapFileName"] = Path.Combine(m_folder, "tagmap.csv"),
            ["JalbeTecConfigPath"] = Path.Combine(m_folder, "siscoiccpcfg.xml"),
            ["ConsolePath"] = Stands.HostConsolePath,
            ["ColScope"] = "scope",
            ["UpdateICCPConfig"] = "False",
            ["InitializeAdapters"] = "False"
        };

        // REAL32 maps to Real, STATUS-Q to StateQ and REAL32-Q-T to RealQTimeTag. WEIRD is
        // undefined and gets no measurement. A scope of "Bus1 scope" puts a Bus1/ prefix on the
        // name.
        WriteTagMap("BUS1_MW,REAL32,,VMD scope", "BUS1_BRK,STATUS-Q,,Bus1 scope", "BUS1_ODD,WEIRD,,", "BUS1_KV,REAL32-Q-T,XYZ_BUS1_KV,");
    }

    /// <summary>
    /// The header and a # row come before the data rows.
    /// </summary>
    private void WriteTagMap(params string[] rows) =>
        File.WriteAllLines(m_settings["TagMapFileName"], ["id_di,ntyp_remote_di,output_name,scope", "# a comment row", .. rows]);

    private string Run()
    {
        (int exitCode, string output) = Stands.RunLoader(s_loader, m_folder, m_settings);
        // Only the exit code is checked, since SecondCopyStopsWithError expects its error text
        // from a run that exits with 0.
        Assert.True(exitCode == 0, output);
        return output;
    }

    private List<string> Query(string sql) => Stands.Query(m_settings["ConnectionString"], sql);

    [Fact]
    public void TagMapBecomesDeviceAndMeasurements()
    {
        string output = Run();

        Assert.Contains("undefined CSV data type \"WEIRD\"", output);
        Assert.Equal(["EGRID-ICCP|AppName=JalbeTec; DataLossInterval=60|ICCP|1|0|1|50000"],
            Query("SELECT D.Acronym, D.ConnectionString, P.Acronym, D.Enabled, D.AccessID, D.FramesPerSecond, D.MeasurementReportingInterval FROM Device D JOIN Protocol P ON D.ProtocolID = P.ID"));
        // Without an output name, the point tag reads XYZ_ plus device, name, type and its number.
        // BUS1_KV's output name XYZ_BUS1_KV is used as it stands.
        Assert.Equal([
            "XYZ_EGRID-ICCP-BUS1_MW:ALOG1|EGRID-ICCP-AV1|ICCP{BUS1_MW:Real}|EGRID-ICCP Real BUS1_MW in VMD scope -- ALOG 1|ALOG",
            "XYZ_EGRID-ICCP-BUS1_BRK:DIGI1|EGRID-ICCP-DV1|ICCP{Bus1/BUS1_BRK:StateQ}|EGRID-ICCP StateQ BUS1_BRK in Bus1 scope -- DIGI 1|DIGI",
            "XYZ_BUS1_KV|EGRID-ICCP-AV2|ICCP{BUS1_KV:RealQTimeTag}|EGRID-ICCP RealQTimeTag BUS1_KV in VMD scope -- ALOG 2|ALOG"],
            Query("SELECT PointTag, SignalReference, AlternateTag, Description, SignalType FROM ActiveMeasurement ORDER BY ID"));
    }

    [Fact]
    public void RerunUpdatesChangedAndDeletesRemovedMeasurements()
    {
        Run();
        // AV2 is BUS1_KV.
        List<string> before = Query("SELECT PointID, SignalID FROM Measurement WHERE SignalReference = 'EGRID-ICCP-AV2'");

        // Drops BUS1_BRK and gives BUS1_KV a new output name.
        WriteTagMap("BUS1_MW,REAL32,,VMD scope", "BUS1_KV,REAL32-Q-T,XYZ_BUS1_KV_NEW,");
        Assert.Contains("Removed 1 unreferenced DIGI measurements", Run());

        Assert.Equal(["XYZ_EGRID-ICCP-BUS1_MW:ALOG1", "XYZ_BUS1_KV_NEW"], Query("SELECT PointTag FROM Measurement ORDER BY PointID"));
        // The renamed measurement keeps its PointID and SignalID.
        Assert.Equal(before, Query("SELECT PointID, SignalID FROM Measurement WHERE PointTag = 'XYZ_BUS1_KV_NEW'"));
    }

    [Fact]
    public void ICCPConfigGetsOneCdvPerPoint()
    {
        // A minimal config with one of each client object, to be replaced.
        File.WriteAllText(m_settings["JalbeTecConfigPath"], "<Config><RemoteControlCenters><RemoteControlCenter><ClientObjects>" +
            "<NumVccDv>1</NumVccDv><NumIccDv>1</NumIccDv><NumIccDs>1</NumIccDs><NumDsTs>1</NumDsTs><ClientDataValues Count=\"1\"><Cdv /></ClientDataValues>" +
            "<ClientDataSets Count=\"1\"><Cds /></ClientDataSets><ClientDataSetTransferSets Count=\"1\" /></ClientObjects></RemoteControlCenter></RemoteControlCenters></Config>");
        m_settings["UpdateICCPConfig"] = "True";
        Run();

        // The loader writes one Cdv per point, sets NumVccDv to 3, empties the data sets and keeps
        // a .bak copy.
        XElement clientObjects = XDocument.Load(m_settings["JalbeTecConfigPath"]).Descendants("ClientObjects").Single();
        Assert.Equal("3", clientObjects.Element("NumVccDv")!.Value);
        Assert.Equal(["BUS1_MW:Real", "BUS1_BRK:StateQ", "BUS1_KV:RealQTimeTag"],
            clientObjects.Element("ClientDataValues")!.Elements("Cdv").Select(cdv => $"{cdv.Element("ObjName")!.Value}:{cdv.Element("DataType")!.Value}"));
        Assert.Empty(clientObjects.Element("ClientDataSets")!.Elements());
        Assert.True(File.Exists(m_settings["JalbeTecConfigPath"] + ".bak"));
    }

    [Fact]
    public void DeviceAdapterIsInitializedThroughHostConsole()
    {
        string log = Path.Combine(m_folder, "console.log");
        Environment.SetEnvironmentVariable("HOST_CONSOLE_LOG", log);
        m_settings["InitializeAdapters"] = "True";
        m_settings["CommandDelayMilliseconds"] = "10";
        Run();

        Assert.Equal(["init EGRID-ICCP"], File.ReadAllLines(log));
    }

    [Fact]
    public void SecondCopyStopsWithError()
    {
        using Mutex running = InterprocessLock.GetNamedMutex(AppContext.BaseDirectory + "ICCPConfigLoader", true);
        // Holds the loader's named mutex, so the loader run finds it already taken.
        Assert.True(running.WaitOne(0));

        try
        {
            Assert.Contains("Another instance of the ICCP Configuration Loader is already running", Run());
            // The refused run adds no device.
            Assert.Empty(Query("SELECT ID FROM Device"));
        }
        finally
        {
            running.ReleaseMutex();
        }
    }

    public void Dispose() => Directory.Delete(m_folder, true);
}
