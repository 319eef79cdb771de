// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
using System.Reflection;

namespace Gemstone.Expressions.Model;

/// <summary>
/// Sets a model property from an expression when a new record is made.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class DefaultValueExpressionAttribute(string expression) : Attribute
{
    public string Expression { get; } = expression;

    /// <summary>
    /// Lower orders are evaluated first, so an expression may read a property set by an earlier one.
    /// </summary>
    public int EvaluationOrder { get; set; }
}

/// <summary>
/// Sets a model property from an expression each time the record is updated.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class UpdateValueExpressionAttribute(string expression) : Attribute
{
    public string Expression { get; } = expression;
}

/// <summary>
/// Symbols and types that value expressions can name.
/// </summary>
public sealed class TypeRegistry
{
    internal readonly Dictionary<string, object?> Symbols = new(StringComparer.Ordinal);

    internal readonly Dictionary<string, Type> Types = new(StringComparer.Ordinal)
    {
        ["DateTime"] = typeof(DateTime),
        ["Guid"] = typeof(Guid),
        ["UserInfo"] = typeof(UserInfo)
    };

    public void RegisterSymbol(string name, object? value) => Symbols[name] = value;

    public void RegisterSymbol<T>(string name, T value) => Symbols[name] = value;

    private static class UserInfo
    {
        public static string CurrentUserID => Environment.UserName;
    }
}

/// <summary>
/// Evaluates value expressions: member-access chains such as "DateTime.UtcNow" or "this.CreatedOn", rooted at
/// "this" (the record), a registered symbol or a registered type.
/// </summary>
public static class ValueExpressionParser
{
    public static TypeRegistry DefaultTypeRegistry { get; } = new();

    public static object? Evaluate(string expression, object? instance)
    {
        string[] parts = expression.Split('.').Select(part => part.Trim()).ToArray();
        object? value = null;
        Type type;

        if (parts[0] == "this")
        {
            value = instance;
            type = instance?.GetType() ?? typeof(object);
        }
        else if (DefaultTypeRegistry.Symbols.TryGetValue(parts[0], out value))
        {
            type = value?.GetType() ?? typeof(object);
        }
        else if (!DefaultTypeRegistry.Types.TryGetValue(parts[0], out type!))
        {
            throw new InvalidOperationException($"Unknown symbol \"{parts[0]}\" in value expression \"{expression}\".");
        }

        const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        foreach (string member in parts.Skip(1))
        {
            if (type.GetProperty(member, Members) is { } property)
                (value, type) = (property.GetValue(value), property.PropertyType);
            else if (type.GetField(member, Members) is { } field)
                (value, type) = (field.GetValue(value), field.FieldType);
            else
                throw new InvalidOperationException($"Unknown member \"{member}\" in value expression \"{expression}\".");
        }

        return value;
    }
}
