namespace JalbeTec;

/*
  REAL (Type ID # 1)

   The REAL format is a simple structure that transfers
   the value of a real data point with no additional status
   or quality information.

   Bits   Meaning
     32   VALUE
*/
/// <summary>
/// Represents an origination real data value.
/// </summary>
/// <param name="name">Name of value.</param>
public readonly struct RealDataValue(string name) : IDataValue<float>
{
    /// <summary>
    /// Name is fixed by the primary constructor; the struct never changes it after creation, and a
    /// default-constructed instance leaves it null.
    /// </summary>
    private readonly string m_name = name;

    /// <summary>
    /// Gets data type of the value.
    /// </summary>
    public DataType DataType => DataType.Real;

    /// <summary>
    /// Gets name of the value.
    /// </summary>
    public string Name => m_name;

    /// <summary>
    /// Gets or sets value of the data point.
    /// </summary>
    public required float Value { get; init; }

    /// <summary>
    /// The interface view boxes the float, so each read through IDataValue allocates a new object.
    /// </summary>
    object IDataValue.Value
    {
        get => Value;
        // The empty init lets object initializers assign through the interface without error,
        // while the value is always taken from the typed Value.
        init { }
    }

    DateTime IDataValue.Timestamp
    {
        // This format carries no time tag, so the interface always reports DateTime.MinValue.
        get => DateTime.MinValue;
        init { }
    }

    DataQuality IDataValue.Flags
    {
        // No quality travels with this format; the interface reports Between, the zero state.
        get => DataQuality.Between;
        init { }
    }

    ushort IDataValue.ChangeOfValue
    {
        get => 0;
        init { }
    }
}
