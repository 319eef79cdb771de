/*
 * Each test runs the calc loader end to end. It writes a calculation CSV, and sometimes a
 * manual-entry CSV, into its own temporary folder. It runs the loader through Stands.RunLoader
 * with m_settings, then checks the console output, the rows left in the host database and the CSV
 * reports. The constructor seeds that database with one DNP3 device and nine measurements for the
 * calc rows to resolve against. A test may change m_settings before a Run, and every later Run in
 * that test sees the change. Most tests run the loader more than once to see what a rerun finds,
 * skips or orphans.
 */
using Tests.Shared;

namespace CalcLoader.Tests;

public class CalcLoaderTests : IDisposable
{
    // DNP3 points (SignalIDs ...01 to ...08, on RTU_N-DNP3) and one external point (...09): tag, composite ID, signal type
    private static readonly (string Tag, string CompositeID, string Type)[] s_points =
    [
        ("NORTH_MW", "NORTH.TX1.MW", "ALOG"), ("NORTH_MVAR", "NORTH.TX1.MVAR", "ALOG"), ("NORTH_AMPS_A", "NORTH.LINE7.AMPS_A", "ALOG"),
        ("NORTH_AMPS_B", "NORTH.LINE7.AMPS_B", "ALOG"), ("NORTH_AMPS_C", "NORTH.LINE7.AMPS_C", "ALOG"), ("NORTH_KV", "NORTH.BUS1.KV", "ALOG"),
        ("NORTH_UNIT", "NORTH.GEN1.UNIT", "DIGI"), ("NORTH_AVR", "NORTH.GEN1.AVR", "DIGI"), ("ICCP.SOUTH_LINE9_MW", "ICCP{SOUTH.LINE9.MW}", "ALOG")
    ];

    // Calc blocks; each argument is "mrid,pathname,composite ID,constant value"
    private static readonly string[] MVA = Block(1, "MVA", "m-mw,NORTH TX1 MW A001,NORTH.TX1.MW,", "m-mvar,NORTH TX1 MVAR A002,NORTH.TX1.MVAR,", "m-mva,NORTH TX1 MVA A003,NORTH.TX1.MVA,");
    /// <summary>
    /// Four inputs (three phase currents and a bus voltage) and one output. Pass two expects the
    /// inputs in the adapter's InputMeasurementKeys in this slot order: SignalIDs 3, 4, 5, 6.
    /// </summary>
    private static readonly string[] MVA3 = Block(2, "MVA3", "m-a,NORTH LINE7 AMPS_A A001,NORTH.LINE7.AMPS_A,", "m-b,NORTH LINE7 AMPS_B A002,NORTH.LINE7.AMPS_B,",
        "m-c,NORTH LINE7 AMPS_C A003,NORTH.LINE7.AMPS_C,", "m-kv,NORTH BUS1 KV A004,NORTH.BUS1.KV,", "m-mva3,NORTH LINE7 MVA A005,NORTH.LINE7.MVA,");
    private static readonly string[] MaskingAVR = Block(3, "CMAVPS", "m-unit,NORTH GEN1 UNIT A001,NORTH.GEN1.UNIT,", "m-avr,NORTH GEN1 AVR A002,NORTH.GEN1.AVR,", "m-mavr,NORTH GEN1 MASKED_AVR A003,NORTH.GEN1.MASKED_AVR,");
    /// <summary>
    /// The second argument has no composite ID, only the value 138. Pass one makes a constant
    /// measurement for it, tagged CALC_MVA2_C0000004_CONST002 with 138 in Adder. Pass two then
    /// wires that measurement in as the second input.
    /// </summary>
    private static readonly string[] ConstantKV = Block(4, "MVA2", "m-a,NORTH LINE7 AMPS_A A001,NORTH.LINE7.AMPS_A,", "m-kv138,NORTH LINE7 KV A002,,138", "m-mva2,NORTH LINE7 MVA2 A003,NORTH.LINE7.MVA2,");
    /// <summary>
    /// The first argument's composite ID matches only the seeded external point, whose AlternateTag
    /// wraps it as ICCP{SOUTH.LINE9.MW}. The third argument has neither a composite ID nor a value
    /// and a pathname starting "Accumulator |". The loader turns it into ACCUMULATOR_LINE9_MVA.
    /// </summary>
    private static readonly string[] ExternalToAccumulator = Block(5, "MVA", "m-iccp,SOUTH LINE9 MW A001,SOUTH.LINE9.MW,", "m-mvar,NORTH TX1 MVAR A002,NORTH.TX1.MVAR,", "m-acc,Accumulator | LINE9 MVA A003,,");

    /// <summary>
    /// The loader is run from the file of the assembly that defines CalcLoader.Settings.
    /// </summary>
    private static readonly string s_loader = typeof(CalcLoader.Settings).Assembly.Location;
    /// <summary>
    /// Each test class instance gets a new uniquely named folder, so tests never share a database,
    /// CSVs or reports.
    /// </summary>
    private readonly string m_folder = Directory.CreateTempSubdirectory("calcloader").FullName;
    private readonly Dictionary<string, string> m_settings;

    public CalcLoaderTests()
    {
        // These settings go to every Run. InitializeAdapters stays off except in the test that
        // checks the host console's init commands.
        m_settings = new()
        {
            ["ConnectionString"] = Stands.CreateHostDatabase(Path.Combine(m_folder, "host.db")),
            ["DataProviderString"] = Stands.SQLiteProvider,
            ["ConsolePath"] = Stands.HostConsolePath,
            ["InstallPathOverride"] = m_folder,
            ["CalcCSVFilePath"] = Path.Combine(m_folder, "calcs.csv"),
            ["ReportDirectory"] = Path.Combine(m_folder, "reports"),
            ["InitializeAdapters"] = "False"
        };

        // The seeded measurements below put the first eight points on device ID 1, so this device
        // is expected to get that ID.
        Query("INSERT INTO Device(NodeID, Acronym, Name, ProtocolID, HistorianID, Enabled) SELECT Node.ID, @p0, @p1, Protocol.ID, 1, 1 FROM Node, Protocol WHERE Protocol.Acronym = @p2",
            "RTU_N-DNP3", "RTU_N", "DNP3");

        for (int i = 0; i < s_points.Length; i++)
        {
            // Example: i = 0 inserts SignalID …000000000001, tag NORTH_MW, AlternateTag
            // NORTH.TX1.MW and reference RTU_N-DNP3-1 on device 1. i = 8 inserts the ICCP point
            // with no device. Later queries treat PointIDs above 9 as rows the loader made.
            Query("INSERT INTO Measurement(SignalID, HistorianID, DeviceID, PointTag, AlternateTag, SignalTypeID, SignalReference, Enabled, CreatedOn, UpdatedOn) " +
                "SELECT @p0, 1, @p1, @p2, @p3, ID, @p4, 1, datetime('now'), datetime('now') FROM SignalType WHERE Acronym = @p5",
                SignalID(i + 1), i < 8 ? 1 : null, s_points[i].Tag, s_points[i].CompositeID, $"RTU_N-DNP3-{i + 1}", s_points[i].Type);
        }
    }

    [Fact]
    public void PassOneCreatesOrFindsEachArgumentsMeasurement()
    {
        WriteCalcs(MVA, MVA3, MaskingAVR, ConstantKV, ExternalToAccumulator);
        string output = Run();

        // Traced: the inputs are 2 (MVA) + 4 (MVA3) + 2 (MaskingAVR) + 1 (ConstantKV) + 1 (the
        // MVAR of ExternalToAccumulator) = 10 DNP3 points, plus 1 ICCP point.
        Assert.Contains("Calc rows materialized: 5", output);
        Assert.Contains("DNP3 measurements resolved: 10", output);
        Assert.Contains("ICCP measurements resolved: 1", output);
        // Inputs are found, not made; outputs go on a CALC_ device named from the pathnames, the constant's value in Adder
        Assert.Equal([
            "CALC_TX1|NORTH_SLOW.NORTH_TX1_MVA|m-mva|ALOG|0",
            "CALC_LINE7|NORTH_SLOW.NORTH_LINE7_MVA|m-mva3|ALOG|0",
            "CALC_GEN1|NORTH_SLOW.NORTH_GEN1_MASKED_AVR|m-mavr|DIGI|0",
            "CALC_LINE7|CALC_MVA2_C0000004_CONST002|m-kv138|ALOG|138",
            "CALC_LINE7|NORTH_SLOW.NORTH_LINE7_MVA2|m-mva2|ALOG|0",
            "CALC_LINE9|ACCUMULATOR_LINE9_MVA|m-acc|ALOG|0"],
            Query("SELECT D.Acronym, M.PointTag, M.AlternateTag, S.Acronym, M.Adder FROM Measurement M JOIN Device D ON M.DeviceID = D.ID JOIN SignalType S ON M.SignalTypeID = S.ID WHERE M.PointID > @p0 ORDER BY M.PointID", s_points.Length));
        // The accumulator output's description records its kind, its EMS name and its mrid.
        Assert.StartsWith("Measurement accumulator [MVA] mrid=m-acc", Query("SELECT Description FROM Measurement WHERE AlternateTag = @p0", "m-acc").Single());

        // A second run finds every measurement again
        Assert.Contains("Measurements skipped:       17", Run());
        // Seventeen skipped on the rerun is the 11 resolved inputs plus the 6 outputs made the
        // first time. The active view then holds the 9 seeded and 6 made measurements, with no
        // duplicates.
        Assert.Equal(s_points.Length + 6, Query("SELECT ID FROM ActiveMeasurement").Count);
    }

    [Fact]
    public void PassTwoWritesOneAdapterPerCalculationAndValidatesIt()
    {
        // Four calcs give four adapters, and the manual entry publisher is written as a fifth even
        // with no manual-entry file. Adapter names come from the mrid's first three groups
        // upper-cased without dashes: c0000001-0000-4000 gives C000000100004000.
        WriteCalcs(MVA, MVA3, MaskingAVR, ConstantKV);
        // This value shows up as ScheduleInterval=1000 in each adapter's connection string.
        m_settings["AdapterScheduleInterval"] = "1000";
        string output = Run();

        Assert.Equal([
            "CALC!MVA!C000000100004000|SeldeRex.ElectricMvaFromMwAndMvar|1",
            "CALC!MVA3!C000000200004000|SeldeRex.ElectricMvaFrom3AmpsAndKv|1",
            "CALC!CMAVPS!C000000300004000|SeldeRex.MaskingAVR|1",
            "CALC!MVA2!C000000400004000|SeldeRex.ElectricMvaFromAmpsAndKv|1",
            "CALC!MANUAL_ENTRY_PUBLISHER|SeldeRex.ManualEntryPublisher|1"], Query("SELECT AdapterName, TypeName, Enabled FROM CustomActionAdapter ORDER BY ID"));
        // Inputs in slot order, then the outputs and the settings' overrides
        Assert.Equal($"InputMeasurementKeys={{{SignalID(3)};{SignalID(4)};{SignalID(5)};{SignalID(6)}}}; OutputMeasurements={{{SignalIDOf("NORTH_SLOW.NORTH_LINE7_MVA")}}}; " +
            "LagTime=1200; LeadTime=1200; TrackLastPublishedOutputs=True; ScheduleInterval=1000; UseLocalClockAsRealTime=true",
            Query("SELECT ConnectionString FROM CustomActionAdapter WHERE AdapterName = @p0", "CALC!MVA3!C000000200004000").Single());
        // The constant made for ConstantKV's second slot is that adapter's second input key.
        Assert.StartsWith($"InputMeasurementKeys={{{SignalID(3)};{SignalIDOf("CALC_MVA2_C0000004_CONST002")}}}; ",
            Query("SELECT ConnectionString FROM CustomActionAdapter WHERE AdapterName = @p0", "CALC!MVA2!C000000400004000").Single());
        Assert.Contains("Validation: 5 passed, 0 failed", output);

        // An unchanged rerun rewrites none of the five adapters.
        Assert.Contains("Adapters skipped:               5 (no-op)", Run());
    }

    [Fact]
    public void RowsThatCannotBeWiredAreRejectedOrDisabled()
    {
        // The output composite ID equals the first input's, so the row is refused as a self-loop.
        string[] selfLoop = Block(6, "MVA", "m-mw,NORTH TX1 MW A001,NORTH.TX1.MW,", "m-mvar,NORTH TX1 MVAR A002,NORTH.TX1.MVAR,", "m-loop,NORTH TX1 MW A003,NORTH.TX1.MW,");
        // Both inputs carry the suffix A001 where the block has one seat for it, so the slot
        // resolver refuses the row.
        string[] repeatedSuffix = Block(7, "MVA", "m-mw,NORTH TX1 MW A001,NORTH.TX1.MW,", "m-mvar,NORTH TX1 MVAR A001,NORTH.TX1.MVAR,", "m-mva7,NORTH TX1 MVA A003,NORTH.TX7.MVA,");
        // NORTH.TX9.MW is not seeded. With DisableCalcsWithUnresolvableInputs the adapter is still
        // written, but with Enabled 0.
        string[] unresolvable = Block(8, "MVA", "m-lost,NORTH TX9 MW A001,NORTH.TX9.MW,", "m-mvar,NORTH TX1 MVAR A002,NORTH.TX1.MVAR,", "m-mva8,NORTH TX9 MVA A003,NORTH.TX9.MVA,");
        WriteCalcs(selfLoop, repeatedSuffix, unresolvable, MaskingAVR);
        m_settings["DisableCalcsWithUnresolvableInputs"] = "True";
        // An input that is not active fails the adapter's dry run
        Query("UPDATE Measurement SET Enabled = 0 WHERE PointTag = @p0", "NORTH_AVR");
        string output = Run();

        // Only the two refused rows lack adapters. The unresolvable calc and MaskingAVR are
        // written disabled, and the publisher stays enabled.
        Assert.Contains("Rows rejected by slot resolver: 1", output);
        Assert.Contains("Rows rejected for input/output self-loop: 1", output);
        Assert.Equal(["CALC!MVA!C000000800004000|0", "CALC!CMAVPS!C000000300004000|0", "CALC!MANUAL_ENTRY_PUBLISHER|1"],
            Query("SELECT AdapterName, Enabled FROM CustomActionAdapter ORDER BY ID"));

        string[] warnings = Report("Warnings");
        Assert.Contains(warnings, line => line.Contains("input and output slots both reference DNP3 CompositeID \"NORTH.TX1.MW\""));
        Assert.Contains(warnings, line => line.Contains("2 CSV peers with suffix 001 but only 0 unassigned Repeatable seats"));
        Assert.Contains(warnings, line => line.Contains("references CompositeID \"NORTH.TX9.MW\" with no resolvable source"));
        Assert.Contains(Report("Pass2"), line => line.StartsWith("11,c0000003-0000-4000-8000-000000000003,CMAVPS,CALC!CMAVPS!C000000300004000,Created,\"Validation Initialize() failed: "));
        Assert.Contains(Report("Pass2"), line => line.StartsWith("8,") && line.EndsWith("Adapter disabled due to unresolvable input source(s)."));
    }

    [Theory]
    [InlineData("Leave")]
    [InlineData("Disable")]
    [InlineData("Delete")]
    public void OrphansAreLeftDisabledOrDeleted(string mode)
    {
        // The first run carries two calcs and one manual entry that the second run drops. The
        // second run then applies the OrphanHandling mode under test to what they left.
        string[] constantKV230 = Block(6, "MVA2", "m-b,NORTH LINE7 AMPS_B A001,NORTH.LINE7.AMPS_B,", "m-kv230,NORTH LINE7 KV A002,,230", "m-mva2b,NORTH LINE7 MVA2B A003,NORTH.LINE7.MVA2B,");
        WriteCalcs(MVA, MaskingAVR, ConstantKV, constantKV230);
        WriteManualEntries("MANUAL.NORTH_BRK1,NORTH.BRK1,me-1,1", "MANUAL.NORTH_BRK2,NORTH.BRK2,me-2,0");
        Run();

        WriteCalcs(MVA, ConstantKV);
        WriteManualEntries("MANUAL.NORTH_BRK1,NORTH.BRK1,me-1,1");
        m_settings["OrphanHandling"] = mode;
        Run();

        // The rows of the dropped calcs (their adapters, the outputs only they wrote, the constant no row uses) and of the dropped manual entry
        string enabled = mode == "Leave" ? "1" : "0";
        // These are the dropped adapters C3 and C6, the outputs only they wrote, the constant
        // m-kv230 that no row uses any more and the dropped manual entry me-2. Leave keeps them
        // enabled, Disable sets 0, Delete removes them.
        List<string> orphans = Query("SELECT AdapterName || '|' || Enabled FROM CustomActionAdapter WHERE AdapterName IN (@p0, @p1) UNION ALL SELECT PointTag || '|' || Enabled FROM Measurement WHERE AlternateTag IN (@p2, @p3, @p4, @p5)",
            "CALC!CMAVPS!C000000300004000", "CALC!MVA2!C000000600004000", "m-mavr", "m-mva2b", "m-kv230", "me-2");
        Assert.Equal(mode == "Delete" ? [] : [$"CALC!CMAVPS!C000000300004000|{enabled}", $"CALC!MVA2!C000000600004000|{enabled}",
            $"CALC_MVA2_C0000006_CONST002|{enabled}", $"MANUAL.NORTH_BRK2|{enabled}", $"NORTH_SLOW.NORTH_GEN1_MASKED_AVR|{enabled}", $"NORTH_SLOW.NORTH_LINE7_MVA2B|{enabled}"], orphans.Order(StringComparer.Ordinal));
        Assert.Equal(["CALC!MVA!C000000100004000|1", "CALC!MVA2!C000000400004000|1", "CALC!MANUAL_ENTRY_PUBLISHER|1"], Query("SELECT AdapterName, Enabled FROM CustomActionAdapter WHERE AdapterName NOT IN (@p0, @p1) ORDER BY ID",
            "CALC!CMAVPS!C000000300004000", "CALC!MVA2!C000000600004000"));
        // The four rows still referenced (m-mva, m-kv138, m-mva2 and me-1) stay enabled whatever
        // the mode.
        Assert.Equal(["1|4"], Query("SELECT Enabled, count(*) FROM Measurement WHERE AlternateTag IN (@p0, @p1, @p2, @p3) GROUP BY Enabled", "m-mva", "m-kv138", "m-mva2", "me-1"));

        string action = mode switch { "Leave" => "None", "Disable" => "Disabled", _ => "Deleted" };
        // The Orphans report lists only the constant and the manual entry, with the mode's action
        // name.
        Assert.Equal(["constant|m-kv230|" + action, "manual entry|me-2|" + action], Orphans());

        // With every calc back, one constant slot becomes a DNP3 point: its constant is the only orphan
        WriteCalcs(MVA, MaskingAVR, [.. ConstantKV.Select(line => line.Replace("m-kv138,NORTH LINE7 KV A002,,138", "m-kv,NORTH BUS1 KV A002,NORTH.BUS1.KV,"))], constantKV230);
        // ConstantKV's constant slot now points at NORTH.BUS1.KV, so m-kv138 loses its only user.
        // It becomes an orphan even though its calc is back.
        Run();

        Assert.Equal(mode == "Delete" ? [] : [enabled], Query("SELECT Enabled FROM Measurement WHERE AlternateTag = @p0", "m-kv138"));
        Assert.Contains("constant|m-kv138|" + action, Orphans());
    }

    /// <summary>
    /// Drops the header and keeps columns 0, 2 and 4 (Kind, Mrid, TableAction) of each row, joined
    /// with "|".
    /// </summary>
    private IEnumerable<string> Orphans() => Report("Orphans").Skip(1).Select(line => string.Join("|", line.Split(',').Where((_, index) => index is 0 or 2 or 4)));

    [Fact]
    public void ManualEntriesBecomeDigitalMeasurementsUnlessThePointExists()
    {
        WriteCalcs(MVA);
        WriteManualEntries("MANUAL.NORTH_BRK,NORTH.BRK,me-brk,1", "MANUAL.SOUTH_LINE9_MW,SOUTH.LINE9.MW,me-mw,5");
        Run();

        // The value 1 lands in Adder of a DIGI measurement on the MANUAL_ENTRY device. me-mw makes
        // nothing, because its composite ID is already the ICCP point's.
        Assert.Equal(["MANUAL_ENTRY|MANUAL.NORTH_BRK|DIGI|1|Measurement manual-entry value=1 cid=NORTH.BRK"],
            Query("SELECT D.Acronym, M.PointTag, S.Acronym, M.Adder, M.Description FROM Measurement M JOIN Device D ON M.DeviceID = D.ID JOIN SignalType S ON M.SignalTypeID = S.ID WHERE M.AlternateTag LIKE @p0", "me-%"));
        Assert.StartsWith("3,MANUAL.SOUTH_LINE9_MW,SOUTH.LINE9.MW,me-mw,SkippedPointExists,None,,,ICCP.SOUTH_LINE9_MW,ICCP,", Report("Pass4")[2]);
    }

    [Fact]
    public void DecimalValuesAreReadWithADotUnderAnyCulture()
    {
        // Under a culture whose decimal separator is a comma, a constant's and a manual entry's dot is still the decimal point
        string? culture = Environment.GetEnvironmentVariable("LC_ALL");
        // The old LC_ALL is kept so it can be put back. Setting null on restore removes a variable
        // that was not set before.
        Environment.SetEnvironmentVariable("LC_ALL", "de_DE.UTF-8");

        try
        {
            WriteCalcs([.. ConstantKV.Select(line => line.Replace(",,138", ",,137.5"))]);
            WriteManualEntries("MANUAL.NORTH_BRK,NORTH.BRK,me-brk,1.5");
            Run();
        }
        finally
        {
            // The restore runs in finally, so a failing Run still leaves later tests with the old
            // culture.
            Environment.SetEnvironmentVariable("LC_ALL", culture);
        }

        Assert.Equal(["m-kv138|137.5", "me-brk|1.5"], Query("SELECT AlternateTag, Adder FROM Measurement WHERE AlternateTag IN (@p0, @p1) ORDER BY AlternateTag", "m-kv138", "me-brk"));
    }

    [Fact]
    public void ChangedAdaptersAreInitializedThroughHostConsole()
    {
        string log = Path.Combine(m_folder, "console.log");
        // The log path is set on this process's environment and is not reset afterwards.
        Environment.SetEnvironmentVariable("HOST_CONSOLE_LOG", log);
        m_settings["InitializeAdapters"] = "True";
        m_settings["CommandDelayMilliseconds"] = "10";
        WriteCalcs(MVA, MaskingAVR);
        Run();

        // Changed calc adapters are initialized in table order, then the publisher.
        Assert.Equal(["init CALC!MVA!C000000100004000", "init CALC!CMAVPS!C000000300004000", "init CALC!MANUAL_ENTRY_PUBLISHER"], File.ReadAllLines(log));

        // Unchanged adapters are not initialized again; the singleton always is
        File.Delete(log);
        Run();
        // The rerun changes no calc adapter, so only the publisher is initialized again.
        Assert.Equal(["init CALC!MANUAL_ENTRY_PUBLISHER"], File.ReadAllLines(log));
    }

    [Fact]
    public void RunReportHasOneFilePerPassAndTheWarnings()
    {
        WriteCalcs(MVA, Block(9, "NOPE", "m-x,NORTH TX1 X A001,NORTH.TX1.X,"));
        WriteManualEntries("MANUAL.NORTH_BRK,NORTH.BRK,me-brk,1");
        Run();

        // For MVA, pass one made 1 measurement (the output) and skipped 2 (the inputs it found).
        Assert.Equal(["LineNumber,CalculationMrid,EMSName,MeasurementsCreated,MeasurementsUpdated,MeasurementsSkipped,MeasurementsFailed,SlotsRejected,Warnings",
            "2,c0000001-0000-4000-8000-000000000001,MVA,1,0,2,0,0,", "5,c0000009-0000-4000-8000-000000000009,NOPE,0,0,0,0,0,\"Unknown EMS name \"\"NOPE\"\" — row skipped.\""], Report("Pass1"));
        Assert.Equal(["LineNumber,CalculationMrid,EMSName,AdapterName,Action,Warnings", "2,c0000001-0000-4000-8000-000000000001,MVA,CALC!MVA!C000000100004000,Created,",
            "5,c0000009-0000-4000-8000-000000000009,NOPE,,None,\"Unknown EMS name \"\"NOPE\"\" — no adapter written.\"", "0,MANUAL_ENTRY_PUBLISHER,MANUAL_ENTRY_PUBLISHER,CALC!MANUAL_ENTRY_PUBLISHER,Created,"], Report("Pass2"));
        // Pass three and the Orphans report hold only a header on a first run. Pass four holds a
        // header plus the one manual entry.
        Assert.Equal(["AdapterName,Table,Mode,TableAction,MeasurementsAffected,Warnings"], Report("Pass3"));
        Assert.Equal(2, Report("Pass4").Length);
        Assert.Equal(["Kind,PointTag,Mrid,Mode,TableAction,Warnings"], Report("Orphans"));
        Assert.Contains("  - Line 5: unknown EMS name \"NOPE\" — skipped.", Report("Warnings"));
    }

    /// <summary>
    /// SignalID(3) gives 00000000-0000-0000-0000-000000000003, the form the constructor seeds.
    /// </summary>
    private static string SignalID(int index) => $"00000000-0000-0000-0000-{index:D12}";

    /// <summary>
    /// calc must be a single digit to keep the GUID's length: 1 gives
    /// c0000001-0000-4000-8000-000000000001. Each argument brings four fields, and the trailing
    /// comma leaves Nominal kV empty, which matches the seven header columns.
    /// </summary>
    private static string[] Block(int calc, string emsName, params string[] arguments) =>
        [.. arguments.Select(argument => $"c000000{calc}-0000-4000-8000-00000000000{calc},{emsName},{argument},")];

    /// <summary>
    /// Overwrites the whole CSV each call, so a later call replaces every calc written before.
    /// </summary>
    private void WriteCalcs(params string[][] blocks) =>
        File.WriteAllLines(m_settings["CalcCSVFilePath"], ["Calculation mrid,EMS Name,mridArgument,PathnameArgument,SCADAMOMCompositeIdArgument,ValueArgument,Nominal kVArgument", .. blocks.SelectMany(block => block)]);

    private void WriteManualEntries(params string[] entries)
    {
        // ManualEntriesFilePath is set only here, so tests that never call this run without a
        // manual-entry file.
        m_settings["ManualEntriesFilePath"] = Path.Combine(m_folder, "manual.csv");
        File.WriteAllLines(m_settings["ManualEntriesFilePath"], ["openPDC Signal,SCADAMOMComposite ID,Discrete mrid,Value", .. entries]);
    }

    private string Run()
    {
        (int exitCode, string output) = Stands.RunLoader(s_loader, m_folder, m_settings);
        // A nonzero exit code or a missing completion line fails the test with the loader's full
        // output as the message.
        Assert.True(exitCode == 0 && output.Contains("openPDC CalcLoader complete!"), output);
        return output;
    }

    // Lines of the newest report of the given kind
    private string[] Report(string kind) =>
        File.ReadAllLines(Directory.GetFiles(Path.Combine(m_folder, "reports"), $"{kind}-*").Max()!);

    private List<string> Query(string sql, params object?[] values) => Stands.Query(m_settings["ConnectionString"], sql, values);

    /// <summary>
    /// Single throws unless exactly one measurement has the tag.
    /// </summary>
    private string SignalIDOf(string pointTag) => Query("SELECT SignalID FROM Measurement WHERE PointTag = @p0", pointTag).Single();

    /// <summary>
    /// Deletes the folder recursively, with the database, CSVs and reports that live in it.
    /// </summary>
    public void Dispose() => Directory.Delete(m_folder, true);
}
