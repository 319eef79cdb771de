// Stand-in host: SeldeRexHost DATABASE [POINTTAG=VALUE ...] [--seconds=N]
// Starts the adapters configured in DATABASE, publishes the values to them, lets them run N seconds (default 0)
// for scheduled adapters, then stops them.
using System.Globalization;
using SeldeRexHost;

using Host host = new(args[0], Console.WriteLine);
string? seconds = args.FirstOrDefault(arg => arg.StartsWith("--seconds="))?["--seconds=".Length..];

host.Publish(args.Skip(1).Where(arg => !arg.StartsWith("--")).Select(arg =>
{
    string[] pair = arg.Split('=', 2);
    return (pair[0], double.Parse(pair[1], CultureInfo.InvariantCulture));
}).ToList());

Thread.Sleep(TimeSpan.FromSeconds(double.Parse(seconds ?? "0", CultureInfo.InvariantCulture)));
