// Stand-in for the host service (not the real host): it loads the ICCP input adapter as the host would, from a
// host configuration file (a DataSet of the adapter's InputAdapters row and its ActiveMeasurements rows), starts
// it, prints what it publishes, runs one adapter command, and stops it.
// Usage: ICCPHost.exe CONFIGURATION.xml [SECONDS [COMMAND [ARGUMENT...]]]
using System.Data;
using System.Reflection;
using GSF.TimeSeries;
using GSF.TimeSeries.Adapters;

DataSet dataSource = new();
dataSource.ReadXml(args[0]);
int seconds = args.Length > 1 ? int.Parse(args[1]) : 2;

DataRow adapterRow = dataSource.Tables["InputAdapters"].Rows[0];
Assembly assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, (string)adapterRow["AssemblyName"]));
using InputAdapterBase adapter = (InputAdapterBase)assembly.CreateInstance((string)adapterRow["TypeName"]);

adapter.Name = (string)adapterRow["AdapterName"];
adapter.ConnectionString = (string)adapterRow["ConnectionString"];
adapter.DataSource = dataSource;
adapter.StatusMessage += (_, e) => Console.WriteLine($"[status] {e.Argument.TrimEnd()}");
adapter.ProcessException += (_, e) => Console.WriteLine($"[error] {e.Argument.Message}");
adapter.NewMeasurements += (_, e) =>
{
    foreach (IMeasurement measurement in e.Argument)
        Console.WriteLine($"[measurement] {measurement.Metadata.TagName} ({measurement.Metadata.Key}) = {measurement.Value} " +
            $"flags {measurement.StateFlags} at {new DateTime(measurement.Timestamp):yyyy-MM-dd HH:mm:ss.fff}");
};

adapter.Initialize();
adapter.Start();
Thread.Sleep(seconds * 500);

if (args.Length > 2)
{
    MethodInfo command = adapter.GetType().GetMethod(args[2]);

    if (command?.GetCustomAttribute<AdapterCommandAttribute>() is null)
        throw new ArgumentException($"{args[2]} is not a command of {adapter.Name}");

    Console.WriteLine($"[command] {args[2]} {string.Join(" ", args.Skip(3))}: {command.Invoke(adapter, args.Skip(3).ToArray<object>())}");
}

Thread.Sleep(seconds * 500);
adapter.Stop();
Console.WriteLine($"[status] {adapter.Status}");
