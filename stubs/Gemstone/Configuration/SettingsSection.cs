// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
using System.ComponentModel;
using System.Dynamic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;

namespace Gemstone.Configuration;

/// <summary>
/// One settings section, used through dynamic members: assigning a (default, description) tuple defines a
/// setting, whose default fixes the type it is read as; reading a member gets its bound value.
/// </summary>
public sealed class SettingsSection : DynamicObject
{
    private readonly List<string> m_keys = [];
    private readonly Dictionary<string, (object? DefaultValue, string Description)> m_definitions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, object?> m_values = new(StringComparer.OrdinalIgnoreCase);

    internal SettingsSection(string name) => Name = name;

    internal string Name { get; }

    internal bool Changed { get; private set; }

    internal IEnumerable<(string Key, object? DefaultValue, string Description, object? Value)> Entries =>
        m_keys.Select(key => (key, m_definitions[key].DefaultValue, m_definitions[key].Description, m_values[key]));

    public override bool TrySetMember(SetMemberBinder binder, object? value)
    {
        if (value is ITuple { Length: 2 } definition && definition[1] is string description)
        {
            if (!m_definitions.ContainsKey(binder.Name))
                m_keys.Add(binder.Name);

            m_definitions[binder.Name] = (definition[0], description);
            m_values[binder.Name] = definition[0];
        }
        else
        {
            Changed |= !Equals(m_values.TryGetValue(binder.Name, out object? current) ? current : null, value);
            m_values[binder.Name] = value;
        }

        return true;
    }

    public override bool TryGetMember(GetMemberBinder binder, out object? result) =>
        m_values.TryGetValue(binder.Name, out result);

    /// <summary>
    /// Copies each setting onto the target's writable property of the same name.
    /// </summary>
    public void Bind(object target)
    {
        foreach (PropertyInfo property in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.CanWrite && m_values.TryGetValue(property.Name, out object? value))
                property.SetValue(target, value is null || property.PropertyType.IsInstanceOfType(value) ? value : ConvertTo(value.ToString()!, property.PropertyType));
        }
    }

    // Reads each defined setting from the configuration section; a token that does not parse as the default's
    // type leaves the default in place
    internal void Load(IConfiguration section)
    {
        foreach (string key in m_keys)
        {
            object? defaultValue = m_definitions[key].DefaultValue;

            if (section[key] is not { } token)
                continue;

            try
            {
                (Type type, object? value) = ParseTypedPrefixedValue(token);
                Type target = defaultValue?.GetType() ?? type;
                m_values[key] = target.IsInstanceOfType(value) ? value : ConvertTo(value?.ToString() ?? "", target);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or NotSupportedException or InvalidOperationException)
            {
                m_values[key] = defaultValue;
            }
        }

        Changed = false;
    }

    /// <summary>
    /// Parses a stored token: "[TypeName]:value" gives that type, found among the loaded assemblies, and the value
    /// converted to it; any other token is a string.
    /// </summary>
    public static (Type Type, object? Value) ParseTypedPrefixedValue(string token)
    {
        int close = token.StartsWith("[") ? token.IndexOf("]:", StringComparison.Ordinal) : -1;

        if (close < 0)
            return (typeof(string), token);

        string typeName = token.Substring(1, close - 1);
        Type type = Type.GetType(typeName)
            ?? AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(typeName)).FirstOrDefault(found => found is not null)
            ?? throw new InvalidOperationException($"Type \"{typeName}\" of setting token \"{token}\" is not loaded.");

        return (type, ConvertTo(token.Substring(close + 2), type));
    }

    /// <summary>
    /// Gives a string as it is and any other value as "[TypeName]:value", in the invariant culture.
    /// </summary>
    public static string GenerateTypedPrefixedValue(object? value) => value switch
    {
        null => "",
        string text => text,
        _ => $"[{value.GetType().FullName}]:{TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value)}"
    };

    private static object? ConvertTo(string text, Type type) =>
        type == typeof(string) ? text : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
}
