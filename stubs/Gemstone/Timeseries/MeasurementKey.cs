// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
using System.Collections.Concurrent;
using System.Data.Common;

namespace Gemstone.Timeseries;

/// <summary>
/// Identity of a measurement point: its signal ID and its "SOURCE:PointID" ID. Keys are cached process-wide,
/// so there is one instance per signal ID and keys compare by reference.
/// </summary>
public sealed class MeasurementKey
{
    private static readonly ConcurrentDictionary<Guid, MeasurementKey> s_bySignalID = new();
    private static readonly ConcurrentDictionary<string, MeasurementKey> s_byID = new(StringComparer.OrdinalIgnoreCase);
    private readonly string m_id;

    private MeasurementKey(Guid signalID, string id)
    {
        SignalID = signalID;
        m_id = id;
    }

    /// <summary>The key of no measurement.</summary>
    public static MeasurementKey Undefined { get; } = new(Guid.Empty, "__:0");

    public Guid SignalID { get; }

    public override string ToString() => m_id;

    /// <summary>
    /// Returns the cached key of <paramref name="signalID"/>, caching a new one with <paramref name="id"/> when there is none.
    /// </summary>
    public static MeasurementKey LookUpOrCreate(Guid signalID, string id)
    {
        MeasurementKey key = s_bySignalID.GetOrAdd(signalID, _ => new MeasurementKey(signalID, id));
        s_byID.TryAdd(key.m_id, key);
        return key;
    }

    /// <summary>
    /// Finds the cached key of a signal ID or of a "SOURCE:PointID" ID.
    /// </summary>
    public static bool TryParse(string value, out MeasurementKey key)
    {
        value = value.Trim();
        key = Guid.TryParse(value, out Guid signalID) ? s_bySignalID.TryGetValue(signalID, out MeasurementKey? bySignalID) ? bySignalID : Undefined
            : s_byID.TryGetValue(value, out MeasurementKey? byID) ? byID : Undefined;

        return !ReferenceEquals(key, Undefined);
    }

    /// <summary>
    /// Caches a key for every row of <paramref name="measurementTable"/>, a table or view with ID and SignalID columns.
    /// </summary>
    public static void EstablishDefaultCache(DbConnection connection, string measurementTable)
    {
        using DbCommand command = connection.CreateCommand();
        command.CommandText = $"SELECT ID, SignalID FROM {measurementTable}";
        using DbDataReader reader = command.ExecuteReader();

        while (reader.Read())
            LookUpOrCreate(Guid.Parse(reader["SignalID"].ToString()!), reader["ID"].ToString()!);
    }
}
