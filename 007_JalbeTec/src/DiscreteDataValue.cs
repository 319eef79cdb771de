namespace JalbeTec;
/*
  DISCRETE (Type ID # 10)

   The DISCRETE format is a simple structure that transfers
   the value of a discrete data point with no additional status
   or quality information.

   Bits   Meaning
     32   VALUE (as a signed 32-bit number)
*/
/// <summary>
/// Represents an origination discrete data value.
/// </summary>
/// <param name="name">Name of value.</param>
public readonly struct DiscreteDataValue(string name) : IDataValue<int>
{
    /// <summary>
    /// Name is fixed by the primary constructor; a default-constructed instance leaves it null.
    /// </summary>
    private readonly string m_name = name;

    /// <summary>
    /// Gets data type of the value.
    /// </summary>
    public DataType DataType => DataType.Discrete;

    /// <summary>
    /// Gets name of the value.
    /// </summary>
    public string Name => m_name;

    /// <summary>
    /// Gets or sets value of the data point.
    /// </summary>
    public required int Value { get; init; }

    object IDataValue.Value
    {
        // The int is boxed on each read through the interface.
        get => Value;
        // An assignment through the interface is dropped; only the typed Value holds data.
        init { }
    }

    DateTime IDataValue.Timestamp
    {
        // This format has no time tag; MinValue is always reported.
        get => DateTime.MinValue;
        init { }
    }

    DataQuality IDataValue.Flags
    {
        // No quality is carried, so the interface reports Between, the zero state.
        get => DataQuality.Between;
        init { }
    }

    ushort IDataValue.ChangeOfValue
    {
        get => 0;
        init { }
    }
}
