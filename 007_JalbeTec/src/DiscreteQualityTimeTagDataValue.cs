namespace JalbeTec;

/*
  DISCRETE Q TIMETAG (Type ID # 25)

   The DISCRETE Q TIMETAG format is the combination of a value of a
   discrete point, its associated quality, and a timestamp.

   Bits    Meaning
     80    TIME TAG
     32    VALUE
  31 - 0   QUALITY
   15 - 8  COS (Change of State Change Count)
   7 - 0   Reserved
*/
/// <summary>
/// Represents an origination quality discrete data value with timestamp.
/// </summary>
/// <param name="name">Name of value.</param>
public readonly struct DiscreteQualityTimeTagDataValue(string name) : IDataValue<int>
{
    /// <summary>
    /// Name is fixed by the primary constructor; a default-constructed instance leaves it null.
    /// </summary>
    private readonly string m_name = name;

    /// <summary>
    /// Gets data type of the value.
    /// </summary>
    public DataType DataType => DataType.DiscreteQTimeTag;

    /// <summary>
    /// Gets name of the value.
    /// </summary>
    public string Name => m_name;

    /// <summary>
    /// Gets or sets value of the data point.
    /// </summary>
    public required int Value { get; init; }

    /// <summary>
    /// Gets or sets timestamp of value.
    /// </summary>
    public DateTime Timestamp { get; init; }

    /// <summary>
    /// Gets or sets information quality flags.
    /// </summary>
    public DataQuality Flags { get; init; } = DataQuality.Between;

    object IDataValue.Value
    {
        // Boxes the int. Timestamp and Flags are implemented implicitly by the public properties.
        get => Value;
        // An assignment through the interface is dropped.
        init { }
    }

    ushort IDataValue.ChangeOfValue
    {
        // No change counter is held; the interface always returns zero.
        get => 0;
        init { }
    }
}
