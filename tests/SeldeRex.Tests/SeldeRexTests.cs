using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using SeldeRexHost;
using Tests.Shared;

namespace SeldeRex.Tests;

// Runs the adapters as the host stand-in does, from the README's example rows (stubs/SeldeRexHost/Example.sql)
public class SeldeRexTests
{
    // Adds an adapter row: name, assembly, type and connection string as @p0 to @p3
    private const string AdapterRow = "INSERT INTO CustomActionAdapter(NodeID, AdapterName, AssemblyName, TypeName, ConnectionString, Enabled) SELECT ID, @p0, @p1, @p2, @p3, 1 FROM Node;";

    // Starts the host on the example database plus extraSql with its values as @p0, @p1, ..., publishes
    // "TAG=VALUE ..." values, lets the adapters run for runMilliseconds and returns what the host printed
    private static string[] Run(string values, int runMilliseconds = 0, string extraSql = "", params string[] sqlValues)
    {
        string path = Path.Combine(Path.GetTempPath(), $"selderex-{Guid.NewGuid():N}.db");

        Stands.Query(Stands.CreateHostDatabase(path), File.ReadAllText(Path.Combine(Stands.RepoRoot, "stubs", "SeldeRexHost", "Example.sql")) + extraSql, sqlValues);

        ConcurrentQueue<string> lines = new();

        using (Host host = new(path, lines.Enqueue))
        {
            host.Publish(values.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(pair => (pair.Split('=')[0], double.Parse(pair.Split('=')[1]))));
            Thread.Sleep(runMilliseconds);
        }

        SqliteConnection.ClearAllPools();
        File.Delete(path);

        return [.. lines];
    }

    [Theory]
    [InlineData("CALC!MVA!1 published CALC_MVA = 5 Normal", "MW=3 MVAR=4")]
    [InlineData("CALC!MVAR!1 published CALC_MVAR = 4 Normal", "MVA=5 MW=3")]
    [InlineData("CALC!MVA2!1 published CALC_MVA2 = 239.023 Normal", "AMPS_A=1000 KV=138")]
    [InlineData("CALC!MVA3!1 published CALC_MVA3 = 239.023 Normal", "AMPS_A=900 AMPS_B=1000 AMPS_C=1100 KV=138")]
    public void ElectricalCalcsPublishFromTheirInputs(string expected, string values) => Assert.Contains(expected, Run(values));

    [Fact]
    public void MvarOfMwAboveMvaIsZeroAndBadData() => Assert.Contains("CALC!MVAR!1 published CALC_MVAR = 0 BadData", Run("MVA=3 MW=5"));

    [Theory]
    [InlineData("CALC!MVA2!1 published CALC_MVA2 = 0 Normal", "AMPS_A=1000")]
    [InlineData("CALC!MVA3!1 published CALC_MVA3 = 159.349 Normal", "AMPS_A=1000 AMPS_B=1000 KV=138")] // a missing phase counts as zero
    [InlineData("CALC!MVA3!1 published CALC_MVA3 = 0 Normal", "AMPS_A=1000 AMPS_B=1000 AMPS_C=1000")]
    public void AmpsAndKvWithAMissingInput(string expected, string values) => Assert.Contains(expected, Run(values));

    [Theory]
    [InlineData("CALC!CMAVPS!1 published CALC_AVR = 0 Normal", "UNIT=1 AVR=0")] // unit online: the AVR telemetry
    [InlineData("CALC!CMAVPS!1 published CALC_AVR = 1 Normal", "UNIT=0 AVR=0")] // unit offline: masked on
    [InlineData("CALC!CMAVPS!1 published CALC_AVR = 1 BadData", "AVR=0")] // unit missing
    public void MaskingAvrMasksTheAvrWhenTheUnitIsOffline(string expected, string values) => Assert.Contains(expected, Run(values));

    [Fact]
    public void ManualEntryPublisherPublishesItsManualEntriesOnSchedule()
    {
        // Its own schedule wins over the connection string's; the first tick is brought forward to its start
        string[] published = Run("", 550, "UPDATE CustomActionAdapter SET AssemblyName = @p0, TypeName = @p1, ConnectionString = ConnectionString || @p2 WHERE AdapterName = @p3",
            "SeldeRex.Tests.dll", typeof(ManualEntryPublisherTickingAtStart).FullName!, "; EvaluationMode=OnInput; ScheduleInterval=100", "CALC!MANUAL_ENTRY_PUBLISHER")
            .Where(line => line.StartsWith("CALC!MANUAL_ENTRY_PUBLISHER published")).ToArray();

        // The manual-entry point's Adder (1) is its value; no other point is published
        Assert.Equal(["CALC!MANUAL_ENTRY_PUBLISHER published MANUAL_BREAKER = 1 Normal"], published);
    }

    [Fact]
    public void ManualEntryPublisherRefusesAnOutputThatIsNotAManualEntry() =>
        Assert.Contains("CALC!MANUAL2 failed to start: Output measurement 'PPA:9' is not marked as a manual entry — metadata Description must contain ' manual-entry '.",
            Run("", 0, AdapterRow, "CALC!MANUAL2", "SeldeRex.dll", "SeldeRex.ManualEntryPublisher", "OutputMeasurements={00000000-0000-0000-0000-000000000009}"));

    [Fact]
    public void EachCalcExposesItsLayoutToDiscoveryAndValidation()
    {
        ISCADACalc[] calcs = typeof(ISCADACalc).Assembly.GetTypes().Where(type => !type.IsAbstract && typeof(ISCADACalc).IsAssignableFrom(type))
            .Select(type => (ISCADACalc)Activator.CreateInstance(type)!).ToArray();

        Assert.Equal(6, calcs.Length);
        Assert.Equal(calcs.Sum(calc => calc.EMSNames.Count), calcs.SelectMany(calc => calc.EMSNames).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.All(calcs, calc => Assert.Equal(calc.MinimumArgumentCount, calc.GetArgumentLayout(calc.MaximumArgumentCount).Count));
        Assert.All(calcs, calc => Assert.Throws<ArgumentOutOfRangeException>(() => calc.GetArgumentLayout(calc.MaximumArgumentCount + 1)));

        // Dry-run Initialize refuses a row whose inputs do not fill the layout
        Assert.Contains("CALC!MVA!2 failed to start: 3 input(s) and 0 output(s) do not fit the layout of 2 input and 1 output slot(s).",
            Run("", 0, AdapterRow, "CALC!MVA!2", "SeldeRex.dll", "SeldeRex.ElectricMvaFromMwAndMvar", "InputMeasurementKeys={00000000-0000-0000-0000-000000000001;00000000-0000-0000-0000-000000000002;00000000-0000-0000-0000-000000000010}"));
    }
}

// The manual-entry publisher as the host loads it, with the first tick of its schedule run at its start when it runs
// scheduled, as its one-minute schedule is not waited for in a test
public class ManualEntryPublisherTickingAtStart : ManualEntryPublisher
{
    public override void Start()
    {
        base.Start();

        if (EvaluationMode == EvaluationMode.Scheduled)
            OnProcessScheduledEvent();
    }
}
