// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace Gemstone.Data;

// Commands whose SQL holds "{0}"-style placeholders; each placeholder is sent as a parameter.
public partial class AdoDataConnection
{
    private static readonly Regex s_placeholder = new(@"\{(\d+)\}", RegexOptions.Compiled);

    /// <summary>
    /// Gets a GUID in the form this database stores it: text in SQLite, the GUID itself elsewhere.
    /// </summary>
    public object Guid(Guid value) =>
        DatabaseType == DatabaseType.SQLite ? value.ToString() : value;

    public int ExecuteNonQuery(string sqlFormat, params object?[] parameters)
    {
        using DbCommand command = CreateCommand(sqlFormat, parameters);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Gets the first column of the first row, or the default of <typeparamref name="T"/> when there is none.
    /// </summary>
    public T ExecuteScalar<T>(string sqlFormat, params object?[] parameters)
    {
        using DbCommand command = CreateCommand(sqlFormat, parameters);
        return (T)ConvertValue(command.ExecuteScalar(), typeof(T))!;
    }

    public (DbDataReader reader, DbCommand command) ExecuteReader(string sqlFormat, params object?[] parameters)
    {
        DbCommand command = CreateCommand(sqlFormat, parameters);
        return (command.ExecuteReader(), command);
    }

    public DataTable RetrieveData(string sqlFormat, params object?[] parameters)
    {
        using DbCommand command = CreateCommand(sqlFormat, parameters);
        using DbDataReader reader = command.ExecuteReader();
        DataTable table = new();

        for (int i = 0; i < reader.FieldCount; i++)
            table.Columns.Add(reader.GetName(i), typeof(object));

        while (reader.Read())
        {
            object[] values = new object[reader.FieldCount];
            reader.GetValues(values);
            table.Rows.Add(values);
        }

        return table;
    }

    public DataSet RetrieveDataSet(string sqlFormat, params object?[] parameters)
    {
        DataSet dataSet = new();
        DataTable source = RetrieveData(sqlFormat, parameters);
        DataTable table = new();

        // Columns take the type of their first non-null value, so filter expressions can compare them
        foreach (DataColumn column in source.Columns)
        {
            DataRow? row = source.Rows.Cast<DataRow>().FirstOrDefault(candidate => candidate[column] is not DBNull);
            table.Columns.Add(column.ColumnName, row?[column].GetType() ?? typeof(string));
        }

        foreach (DataRow row in source.Rows)
            table.Rows.Add(row.ItemArray);

        dataSet.Tables.Add(table);
        return dataSet;
    }

    internal DbCommand CreateCommand(string sqlFormat, object?[] parameters)
    {
        DbCommand command = Connection.CreateCommand();
        command.CommandText = s_placeholder.Replace(sqlFormat, match => "@p" + match.Groups[1].Value);

        for (int i = 0; i < parameters.Length; i++)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = "@p" + i;
            parameter.Value = ToDatabaseValue(parameters[i]);
            command.Parameters.Add(parameter);
        }

        return command;
    }

    internal object ToDatabaseValue(object? value) => value switch
    {
        null => DBNull.Value,
        Guid guid => Guid(guid),
        _ => value
    };

    /// <summary>
    /// Converts a value read from the database to the given type; null and DBNull give the type's default.
    /// </summary>
    internal static object? ConvertValue(object? value, Type type)
    {
        Type target = Nullable.GetUnderlyingType(type) ?? type;

        if (value is null or DBNull)
            return type.IsValueType && Nullable.GetUnderlyingType(type) is null ? Activator.CreateInstance(type) : null;

        if (target.IsInstanceOfType(value))
            return value;

        if (target == typeof(Guid))
            return value is byte[] bytes ? new Guid(bytes) : System.Guid.Parse(value.ToString()!);

        if (target.IsEnum)
            return value is string name ? Enum.Parse(target, name) : Enum.ToObject(target, value);

        if (target == typeof(DateTime) && value is string text)
            return DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture);

        return Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
    }
}
