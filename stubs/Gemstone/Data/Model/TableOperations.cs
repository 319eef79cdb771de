// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
using System.Data.Common;
using System.Reflection;
using Gemstone.Expressions.Model;

namespace Gemstone.Data.Model;

/// <summary>
/// Marks a model property as (part of) the table's primary key; an identity key is assigned by the database.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PrimaryKeyAttribute(bool isIdentity = false) : Attribute
{
    public bool IsIdentity { get; } = isIdentity;
}

/// <summary>
/// Reads and writes records of model <typeparamref name="T"/>: the table is named after the class and its columns
/// after the public read/write properties.
/// </summary>
public class TableOperations<T>(AdoDataConnection connection) where T : class, new()
{
    private static readonly PropertyInfo[] s_columns = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(property => property.CanRead && property.CanWrite).ToArray();

    private static readonly PropertyInfo[] s_keys = s_columns.Where(property => property.GetCustomAttribute<PrimaryKeyAttribute>() is not null).ToArray();

    private static string TableName => typeof(T).Name;

    // Creates a record with its default value expressions applied and a new GUID in each GUID key
    public T? NewRecord()
    {
        T record = new();

        foreach (PropertyInfo key in s_keys.Where(key => key.PropertyType == typeof(Guid)))
            key.SetValue(record, Guid.NewGuid());

        foreach ((PropertyInfo property, DefaultValueExpressionAttribute attribute) in s_columns
            .Select(property => (property, attribute: property.GetCustomAttribute<DefaultValueExpressionAttribute>()!))
            .Where(pair => pair.attribute is not null)
            .OrderBy(pair => pair.attribute.EvaluationOrder))
        {
            property.SetValue(record, AdoDataConnection.ConvertValue(ValueExpressionParser.Evaluate(attribute.Expression, record), property.PropertyType));
        }

        return record;
    }

    public int AddNewRecord(T record)
    {
        PropertyInfo[] columns = s_columns.Where(property => property.GetCustomAttribute<PrimaryKeyAttribute>() is not { IsIdentity: true }).ToArray();
        string placeholders = string.Join(", ", columns.Select((_, index) => $"{{{index}}}"));

        return connection.ExecuteNonQuery($"INSERT INTO {TableName}({string.Join(", ", columns.Select(column => column.Name))}) VALUES({placeholders})",
            columns.Select(column => column.GetValue(record)).ToArray());
    }

    // Applies the update value expressions, then writes every non-key column of the record found by its keys
    public int UpdateRecord(T record)
    {
        foreach (PropertyInfo property in s_columns)
        {
            if (property.GetCustomAttribute<UpdateValueExpressionAttribute>() is { } attribute)
                property.SetValue(record, AdoDataConnection.ConvertValue(ValueExpressionParser.Evaluate(attribute.Expression, record), property.PropertyType));
        }

        PropertyInfo[] columns = s_columns.Except(s_keys).ToArray();
        string assignments = string.Join(", ", columns.Select((column, index) => $"{column.Name} = {{{index}}}"));

        return connection.ExecuteNonQuery($"UPDATE {TableName} SET {assignments} WHERE {KeyRestriction(columns.Length)}",
            columns.Concat(s_keys).Select(column => column.GetValue(record)).ToArray());
    }

    public int DeleteRecord(T record) =>
        connection.ExecuteNonQuery($"DELETE FROM {TableName} WHERE {KeyRestriction(0)}", s_keys.Select(key => key.GetValue(record)).ToArray());

    public IEnumerable<T?> QueryRecordsWhere(string filterExpression, params object?[] parameters)
    {
        List<T?> records = [];
        using DbCommand command = connection.CreateCommand($"SELECT * FROM {TableName} WHERE {filterExpression}", parameters);
        using DbDataReader reader = command.ExecuteReader();

        while (reader.Read())
        {
            T record = new();

            foreach (PropertyInfo property in s_columns)
            {
                int ordinal = reader.GetOrdinal(property.Name);
                property.SetValue(record, AdoDataConnection.ConvertValue(reader.GetValue(ordinal), property.PropertyType));
            }

            records.Add(record);
        }

        return records;
    }

    public T? QueryRecordWhere(string filterExpression, params object?[] parameters) =>
        QueryRecordsWhere(filterExpression, parameters).FirstOrDefault();

    private static string KeyRestriction(int firstIndex) =>
        string.Join(" AND ", s_keys.Select((key, index) => $"{key.Name} = {{{firstIndex + index}}}"));
}
