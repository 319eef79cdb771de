using System;

namespace JalbeTec;

/// <summary>
/// Defines a common interface for an ICCP data value.
/// </summary>
public interface IDataValue
{
    /// <summary>
    /// Gets the data type of this <see cref="IDataValue"/> instance.
    /// </summary>
    DataType DataType { get; }

    /// <summary>
    /// Gets the name of this <see cref="IDataValue"/> instance.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets or sets the value of this <see cref="IDataValue"/> instance.
    /// </summary>
    object Value { get; init; }

    /// <summary>
    /// Gets or sets the timestamp of this <see cref="IDataValue"/> instance.
    /// </summary>
    DateTime Timestamp { get; init; }

    /// <summary>
    /// Gets or sets the flags of this <see cref="IDataValue"/> instance.
    /// </summary>
    DataQuality Flags { get; init; }

    /// <summary>
    /// Gets or sets the change of value (COV) of this <see cref="IDataValue"/> instance.
    /// </summary>
    ushort ChangeOfValue { get; init; }
}

/// <summary>
/// Defines a generic parameterized interface for an ICCP data value.
/// </summary>
/// <typeparam name="T">Value type.</typeparam>
public interface IDataValue<T> : IDataValue
    where T : unmanaged
{
    /// <summary>
    /// Gets the value of this <see cref="IDataValue"/> instance.
    /// </summary>
    new T Value { get; init; }
}
