using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using GSF.Diagnostics;

namespace JalbeTec;

#region [ Extended Data Types ]

/// <summary>
/// An ICCP discrete quality time tag extended data value.
/// </summary>
/// <remarks>
/// Construct a new <see cref="DiscreteQualityTimeTagExtendedDataValue"/>.
/// </remarks>
/// <param name="name">Name of data element.</param>
public readonly struct DiscreteQualityTimeTagExtendedDataValue(string name) : IDataValue<int>
{
    /// <inheritdoc/>
    public DataType DataType => DataType.DiscreteQTimeTagExtended;

    /// <inheritdoc/>
    public string Name { get; } = name;

    /// <inheritdoc/>
    public required int Value { get; init; } = 0;

    /// <inheritdoc/>
    public DateTime Timestamp { get; init; } = new();

    /// <inheritdoc/>
    public DataQuality Flags { get; init; } = DataQuality.Between;

    // Hidden interface members
    object IDataValue.Value { get => Value; init { } }

    /// <summary>
    /// These types carry no change-of-value count, so the interface always reports zero and ignores
    /// any init value, unlike the plain extended types that get the received count.
    /// </summary>
    ushort IDataValue.ChangeOfValue { get => 0; init { } }
}

/// <summary>
/// An ICCP state supplemental quality time tag extended data value.
/// </summary>
/// <remarks>
/// Construct a new <see cref="StateSupplementalQualityTimeTagExtendedDataValue"/>.
/// </remarks>
/// <param name="name">Name of data element.</param>
public readonly struct StateSupplementalQualityTimeTagExtendedDataValue(string name) : IDataValue<byte>
{
    /// <inheritdoc/>
    public DataType DataType => DataType.StateSuppQTimeTagExtended;

    /// <inheritdoc/>
    public string Name { get; } = name;

    /// <inheritdoc/>
    public required byte Value { get; init; } = 0;

    /// <inheritdoc/>
    public DateTime Timestamp { get; init; } = new();

    /// <inheritdoc/>
    public DataQuality Flags { get; init; } = DataQuality.Between;

    // Hidden interface members
    object IDataValue.Value { get => Value; init { } }

    /// <summary>
    /// The received count is not kept for this time tagged extended type either; reads always
    /// return zero and an init through the interface is discarded.
    /// </summary>
    ushort IDataValue.ChangeOfValue { get => 0; init { } }
}

#endregion

#region [ Other Types ]

/// <summary>
/// An ICCP timestamp data value.
/// </summary>
/// <remarks>
/// Construct a new <see cref="TimestampDataValue"/>.
/// </remarks>
/// <param name="name">Name of data element.</param>
public readonly struct TimestampDataValue(string name) : IDataValue<DateTime>
{
    /// <inheritdoc/>
    public DataType DataType => DataType.Timestamp;

    /// <inheritdoc/>
    public string Name { get; } = name;

    /// <summary>
    /// Gets the ICCP timestamp data value.
    /// </summary>
    public required DateTime Value { get; init; } = new();

    // Hidden interface members
    object IDataValue.Value { get => Value; init { } }

    /// <summary>
    /// The value itself is the time, so the interface timestamp mirrors it and init through the
    /// interface is ignored; set Value instead.
    /// </summary>
    DateTime IDataValue.Timestamp { get => Value; init { } }

    /// <summary>
    /// With no quality field, callers reading the interface always see DataQuality.Between and
    /// cannot change it.
    /// </summary>
    DataQuality IDataValue.Flags { get => DataQuality.Between; init { } }

    /// <summary>
    /// No change-of-value count exists for a plain timestamp, so zero is reported.
    /// </summary>
    ushort IDataValue.ChangeOfValue { get => 0; init { } }
}

/// <summary>
/// An ICCP Int16 data value.
/// </summary>
/// <remarks>
/// Construct a new <see cref="Int16DataValue"/>.
/// </remarks>
/// <param name="name">Name of data element.</param>
public readonly struct Int16DataValue(string name) : IDataValue<short>
{
    /// <inheritdoc/>
    public DataType DataType => DataType.Int16;

    /// <inheritdoc/>
    public string Name { get; } = name;

    /// <summary>
    /// Gets the ICCP Int16 data value.
    /// </summary>
    public required short Value { get; init; } = 0;

    // Hidden interface members
    object IDataValue.Value { get => Value; init { } }

    /// <summary>
    /// DateTime.MinValue marks that an Int16 carries no time tag; consumers should not treat it as
    /// a real sample time.
    /// </summary>
    DateTime IDataValue.Timestamp { get => DateTime.MinValue; init { } }

    /// <summary>
    /// No quality is received for this type, so the interface reports DataQuality.Between for every
    /// value.
    /// </summary>
    DataQuality IDataValue.Flags { get => DataQuality.Between; init { } }

    /// <summary>
    /// No change-of-value count exists for this type, so zero is reported.
    /// </summary>
    ushort IDataValue.ChangeOfValue { get => 0; init { } }
}

/// <summary>
/// An ICCP DSConditions data value.
/// </summary>
/// <remarks>
/// Construct a new <see cref="DSConditionsDataValue"/>.
/// </remarks>
/// <param name="name">Name of data element.</param>
public readonly struct DSConditionsDataValue(string name) : IDataValue<DSConditions>
{
    /// <inheritdoc/>
    public DataType DataType => DataType.DSConditions;

    /// <inheritdoc/>
    public string Name { get; } = name;

    /// <summary>
    /// Gets the ICCP DSConditions data value.
    /// </summary>
    public required DSConditions Value { get; init; } = 0;

    // Hidden interface members
    object IDataValue.Value { get => Value; init { } }

    /// <summary>
    /// DSConditions has no time tag, so the interface gives DateTime.MinValue rather than the
    /// default, which matches Int16DataValue.
    /// </summary>
    DateTime IDataValue.Timestamp { get => DateTime.MinValue; init { } }

    /// <summary>
    /// No quality is received with conditions, so Between is reported and any interface init is
    /// ignored.
    /// </summary>
    DataQuality IDataValue.Flags { get => DataQuality.Between; init { } }

    /// <summary>
    /// No change-of-value count exists for this type, so zero is reported.
    /// </summary>
    ushort IDataValue.ChangeOfValue { get => 0; init { } }
}

/// <summary>
/// Represents a single protection event (CBParameterTS not supported).
/// </summary>
public readonly struct SingleProtectionEvent(byte singleEventFlags, short operatingTime, Timestamp eventTime)
{
    /// <summary>
    /// Gets the value of singleEventFlags.
    /// </summary>
    public byte SingleEventFlags => singleEventFlags;

    /// <summary>
    /// Gets the value of operatingTime.
    /// </summary>
    public short OperatingTime => operatingTime;

    /// <summary>
    /// Gets the value of eventTime.
    /// </summary>
    public DateTime EventTime => eventTime.AsDateTime();
}

/// <summary>
/// Represents a packed protection event (CBParameterTS not supported).
/// </summary>
public readonly struct PackedProtectionEvent(byte packedEvent, byte packedEventFlags, short operatingTime, Timestamp eventTime)
{
    /// <summary>
    /// Gets the value of packedEvent.
    /// </summary>
    public byte PackedEvent => packedEvent;

    /// <summary>
    /// Gets the value of packedEventFlags.
    /// </summary>
    public byte PackedEventFlags => packedEventFlags;

    /// <summary>
    /// Gets the value of operatingTime.
    /// </summary>
    public short OperatingTime => operatingTime;

    /// <summary>
    /// Gets the value of eventTime.
    /// </summary>
    public DateTime EventTime => eventTime.AsDateTime();
}

/// <summary>
/// Represents an MMS file object name.
/// </summary>
public readonly struct MMSObjectName(byte scope, string domainName, string name)
{
    /// <summary>
    /// Gets the value of the MMS object scope.
    /// </summary>
    public byte Scope => scope;

    /// <summary>
    /// Gets the value of the MMS object domain name.
    /// </summary>
    public string DomainName => domainName;

    /// <summary>
    /// Gets the value of the MMS object name.
    /// </summary>
    public string Name => name;
}

#endregion

#region [ Data Type Helpers ]

/// <summary>
/// Extension functions for <see cref="DataType"/>.
/// </summary>
public static class DataTypeExtensions
{
    /// <summary>
    /// Determines if the specified <see cref="DataType"/> is for a real value type.
    /// </summary>
    /// <param name="dataType"><see cref="DataType"/> to test.</param>
    /// <returns><c>true</c> if specified <see cref="DataType"/> is for a real value type.</returns>
    public static bool IsRealType(this DataType dataType) =>
        dataType switch
        {
            DataType.Real => true,
            DataType.RealQ => true,
            DataType.RealQTimeTag => true,
            DataType.RealExtended => true,
            DataType.RealQTimeTagExtended => true,
            _ => false
        };

    /// <summary>
    /// Determines if the specified <see cref="DataType"/> is for a state value type.
    /// </summary>
    /// <param name="dataType"><see cref="DataType"/> to test.</param>
    /// <returns><c>true</c> if specified <see cref="DataType"/> is for a state value type.</returns>
    public static bool IsStateType(this DataType dataType) =>
        dataType switch
        {
            DataType.State => true,
            DataType.StateQ => true,
            DataType.StateQTimeTag => true,
            DataType.StateExtended => true,
            DataType.StateQTimeTagExtended => true,
            _ => false
        };

    /// <summary>
    /// Determines if the specified <see cref="DataType"/> is for a discrete value type.
    /// </summary>
    /// <param name="dataType"><see cref="DataType"/> to test.</param>
    /// <returns><c>true</c> if specified <see cref="DataType"/> is for a discrete value type.</returns>
    public static bool IsDiscreteType(this DataType dataType) =>
        dataType switch
        {
            DataType.Discrete => true,
            DataType.DiscreteQ => true,
            DataType.DiscreteQTimeTag => true,
            DataType.DiscreteExtended => true,
            DataType.DiscreteQTimeTagExtended => true,
            _ => false
        };

    /// <summary>
    /// Determines if the specified <see cref="DataType"/> is for a state supplemental value type.
    /// </summary>
    /// <param name="dataType"><see cref="DataType"/> to test.</param>
    /// <returns><c>true</c> if specified <see cref="DataType"/> is for a state supplemental value type.</returns>
    public static bool IsStateSupplementalType(this DataType dataType) =>
        dataType switch
        {
            DataType.StateSupp => true,
            DataType.StateSuppQ => true,
            DataType.StateSuppQTimeTag => true,
            DataType.StateSuppExtended => true,
            DataType.StateSuppQTimeTagExtended => true,
            _ => false
        };

    /// <summary>
    /// Determines if the specified <see cref="DataType"/> is for an extended value type.
    /// </summary>
    /// <param name="dataType"><see cref="DataType"/> to test.</param>
    /// <returns><c>true</c> if specified <see cref="DataType"/> is for an extended value type.</returns>
    public static bool IsExtendedType(this DataType dataType) =>
        dataType switch
        {
            DataType.RealExtended => true,
            DataType.StateExtended => true,
            DataType.DiscreteExtended => true,
            DataType.StateSuppExtended => true,
            DataType.RealQTimeTagExtended => true,
            DataType.StateQTimeTagExtended => true,
            DataType.DiscreteQTimeTagExtended => true,
            DataType.StateSuppQTimeTagExtended => true,
            _ => false
        };

    /// <summary>
    /// Determines if the specified <see cref="DataType"/> has a quality flag.
    /// </summary>
    /// <param name="dataType"><see cref="DataType"/> to test.</param>
    /// <returns><c>true</c> if specified <see cref="DataType"/> has a quality flag.</returns>
    public static bool IsQualityType(this DataType dataType) =>
        dataType switch
        {
            DataType.RealQ => true,
            DataType.StateQ => true,
            DataType.DiscreteQ => true,
            DataType.StateSuppQ => true,
            DataType.RealQTimeTag => true,
            DataType.StateQTimeTag => true,
            DataType.DiscreteQTimeTag => true,
            DataType.StateSuppQTimeTag => true,
            DataType.RealQTimeTagExtended => true,
            DataType.StateQTimeTagExtended => true,
            DataType.DiscreteQTimeTagExtended => true,
            DataType.StateSuppQTimeTagExtended => true,
            _ => false
        };

    /// <summary>
    /// Determines if the specified <see cref="DataType"/> has a timestamp.
    /// </summary>
    /// <param name="dataType"><see cref="DataType"/> to test.</param>
    /// <returns><c>true</c> if specified <see cref="DataType"/> has a timestamp.</returns>
    public static bool IsTimeTagType(this DataType dataType) =>
        dataType switch
        {
            DataType.RealQTimeTag => true,
            DataType.StateQTimeTag => true,
            DataType.DiscreteQTimeTag => true,
            DataType.StateSuppQTimeTag => true,
            DataType.RealQTimeTagExtended => true,
            DataType.StateQTimeTagExtended => true,
            DataType.DiscreteQTimeTagExtended => true,
            DataType.StateSuppQTimeTagExtended => true,
            _ => false
        };
}

#endregion
