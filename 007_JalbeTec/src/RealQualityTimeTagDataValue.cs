namespace JalbeTec;

/*
  REAL Q TIMETAG (Type ID # 21)

   The REAL Q TIMETAG format is the combination of the REAL format values
   and a time tag.

   Bits    Meaning
     80    TIME TAG
     80    VALUE
  31 - 0   QUALITY
   15 - 8  COS (Change of State Change Count)
   7 - 0   Reserved
*/
/// <summary>
/// Represents an origination quality real data value with timestamp.
/// </summary>
/// <param name="name">Name of value.</param>
public readonly struct RealQualityTimeTagDataValue(string name) : IDataValue<float>
{
    /// <summary>
    /// Name is fixed by the primary constructor; a default-constructed instance leaves it null.
    /// </summary>
    private readonly string m_name = name;

    /// <summary>
    /// Gets data type of the value.
    /// </summary>
    public DataType DataType => DataType.RealQTimeTag;

    /// <summary>
    /// Gets name of the value.
    /// </summary>
    public string Name => m_name;

    /// <summary>
    /// Gets or sets value of the data point.
    /// </summary>
    public required float Value { get; init; }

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
        // Boxes the float. The public Timestamp and Flags implement the interface implicitly.
        get => Value;
        // An assignment through the interface is dropped.
        init { }
    }

    ushort IDataValue.ChangeOfValue
    {
        // No change counter is stored in this type; the interface always returns zero.
        get => 0;
        init { }
    }
}
