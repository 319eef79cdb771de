// Stand-in for the host service that loads the SeldeRex adapters (the real service is not rebuilt): it does the
// host's part and no more. It reads the enabled CustomFilterAdapter and CustomActionAdapter rows and the
// ActiveMeasurement view from a configuration database made from stubs/host/ConfigurationDb.sql, creates each
// adapter from its AssemblyName and TypeName, sets Name, DataSource and ConnectionString, initializes and starts
// it, routes the values it is given by point tag to the action adapters, and prints what they publish with each
// measurement's Adder and Multiplier applied.
using System.Data;
using System.Globalization;
using System.Reflection;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Microsoft.Data.Sqlite;

namespace SeldeRexHost;

public sealed class Host : IDisposable
{
    private readonly Action<string> m_print;
    private readonly List<IAdapter> m_adapters = [];
    private readonly Dictionary<Guid, DataRow> m_bySignalID = [];
    private readonly Dictionary<string, DataRow> m_byPointTag = new(StringComparer.OrdinalIgnoreCase);

    public Host(string databasePath, Action<string> print)
    {
        m_print = print;

        using SqliteConnection connection = new($"Data Source={databasePath}");
        connection.Open();
        MeasurementKey.EstablishDefaultCache(connection, "ActiveMeasurement");

        DataSet dataSource = new();
        DataTable measurements = dataSource.Tables.Add("ActiveMeasurements");
        measurements.Load(Query(connection, "SELECT * FROM ActiveMeasurement"));

        foreach (DataRow row in measurements.Rows)
        {
            m_bySignalID[Guid.Parse(row["SignalID"].ToString()!)] = row;
            m_byPointTag[row["PointTag"].ToString()!] = row;
        }

        foreach (string table in new[] { "CustomFilterAdapter", "CustomActionAdapter" })
        {
            using SqliteDataReader rows = Query(connection, $"SELECT AdapterName, AssemblyName, TypeName, ConnectionString FROM {table} WHERE Enabled <> 0 ORDER BY LoadOrder");

            while (rows.Read())
            {
                string name = rows.GetString(0);

                try
                {
                    Type type = Assembly.Load(Path.GetFileNameWithoutExtension(rows.GetString(1))).GetType(rows.GetString(2), true)!;
                    IAdapter adapter = (IAdapter)Activator.CreateInstance(type)!;
                    adapter.Name = name;
                    adapter.DataSource = dataSource;
                    adapter.ConnectionString = rows.IsDBNull(3) ? string.Empty : rows.GetString(3);
                    adapter.StatusMessage += (_, status) => print($"{name} [{status.Level}] {status.Message}");

                    if (adapter is IActionAdapter actionAdapter)
                        actionAdapter.NewMeasurements += (_, published) => Print(name, published);

                    adapter.Initialize();
                    adapter.Start();
                    m_adapters.Add(adapter);
                    print($"{name} started");
                }
                catch (Exception ex)
                {
                    print($"{name} failed to start: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Routes the values, by point tag and stamped now, to the action adapters.
    /// </summary>
    public void Publish(IEnumerable<(string PointTag, double Value)> values)
    {
        List<IMeasurement> measurements = values.Select(value =>
        {
            DataRow row = m_byPointTag.TryGetValue(value.PointTag, out DataRow? found) ? found : throw new ArgumentException($"No active measurement has point tag \"{value.PointTag}\".");
            return (IMeasurement)new Measurement { Key = MeasurementKey.LookUpOrCreate(Guid.Parse(row["SignalID"].ToString()!), row["ID"].ToString()!), Value = value.Value, Timestamp = DateTime.UtcNow.Ticks };
        }).ToList();

        foreach (IActionAdapter actionAdapter in m_adapters.OfType<IActionAdapter>())
            actionAdapter.QueueMeasurementsForProcessing(measurements);
    }

    public void Dispose()
    {
        foreach (IAdapter adapter in m_adapters)
            adapter.Dispose();
    }

    private void Print(string adapterName, ICollection<IMeasurement> published)
    {
        foreach (IMeasurement measurement in published)
        {
            DataRow row = m_bySignalID[measurement.Key.SignalID];
            double value = measurement.Value * Convert.ToDouble(row["Multiplier"]) + Convert.ToDouble(row["Adder"]);
            m_print($"{adapterName} published {row["PointTag"]} = {value.ToString("0.###", CultureInfo.InvariantCulture)} {measurement.StateFlags}");
        }
    }

    private static SqliteDataReader Query(SqliteConnection connection, string sql) => new SqliteCommand(sql, connection).ExecuteReader();
}
