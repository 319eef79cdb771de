using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using SeldeRexHost;
using Tests.Shared;

namespace SeldeRex.Tests;

// Runs the adapters as the host stand-in does, from the README's example rows (stubs/SeldeRexHost/Example.sql)
public class SeldeRexTests
{
    private const string FastSchedule = "UPDATE CustomActionAdapter SET ConnectionString = REPLACE(ConnectionString, 'ScheduleInterval=1000', 'ScheduleInterval=100');";

    // Starts the host on the example database plus extraSql, publishes "TAG=VALUE ..." values, lets the adapters
    // run for runMilliseconds and returns what the host printed
    private static string[] Run(string values, string extraSql = "", int runMilliseconds = 0)
    {
        string path = Path.Combine(Path.GetTempPath(), $"selderex-{Guid.NewGuid():N}.db");

        using (SqliteConnection connection = new(Stands.CreateHostDatabase(path)))
        {
            connection.Open();
            new SqliteCommand(File.ReadAllText(Path.Combine(Stands.RepoRoot, "stubs", "SeldeRexHost", "Example.sql")) + extraSql, connection).ExecuteNonQuery();
        }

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

    private static string AdapterRow(string name, string typeName, string connectionString) => $"""
        INSERT INTO CustomActionAdapter(NodeID, AdapterName, AssemblyName, TypeName, ConnectionString, Enabled)
        VALUES('c6f451cb-3935-4354-ad57-cf1d414297a3', '{name}', 'SeldeRex.dll', 'SeldeRex.{typeName}', '{connectionString}', 1);
        """;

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
        // The manual-entry point's Adder (1) is its value; no other point is published
        string[] published = Run("", FastSchedule, 550).Where(line => line.StartsWith("CALC!MANUAL_ENTRY_PUBLISHER published")).ToArray();

        Assert.InRange(published.Length, 2, 6);
        Assert.All(published, line => Assert.Equal("CALC!MANUAL_ENTRY_PUBLISHER published MANUAL_BREAKER = 1 Normal", line));
    }

    [Fact]
    public void ManualEntryPublisherRefusesAnOutputThatIsNotAManualEntry() =>
        Assert.Contains("CALC!MANUAL2 failed to start: Output measurement 'PPA:9' is not marked as a manual entry — metadata Description must contain ' manual-entry '.",
            Run("", AdapterRow("CALC!MANUAL2", "ManualEntryPublisher", "OutputMeasurements={00000000-0000-0000-0000-000000000009}")));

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
            Run("", AdapterRow("CALC!MVA!2", "ElectricMvaFromMwAndMvar", "InputMeasurementKeys={00000000-0000-0000-0000-000000000001;00000000-0000-0000-0000-000000000002;00000000-0000-0000-0000-000000000010}")));
    }
}
