namespace JalbeTec;

/*
  STATE SUPP Q TIMETAG (Type ID # 26)

   The STATE SUPP Q TIMETAG format is used to transfer an 8-bit quality.
   It can be used to send extended device status, its quality, and a timestamp.

   Bits    Meaning
     88    TIME TAG
   31- 8   QUALITY
   15 - 8  COS (Change of State Change Count)
   7 - 0   Reserved
*/
/// <summary>
/// Represents an origination quality state-supplemental data value with timestamp.
/// </summary>
/// <param name="name">Name of value.</param>
public readonly struct StateSupplementalQualityTimeTagDataValue(string name) : IDataValue<byte>
{
    /// <summary>
    /// Name is fixed by the primary constructor; a default-constructed instance leaves it null.
    /// </summary>
    private readonly string m_name = name;

    /// <summary>
    /// Gets data type of the value.
    /// </summary>
    public DataType DataType => DataType.StateSuppQTimeTag;

    /// <summary>
    /// Gets name of the value.
    /// </summary>
    public string Name => m_name;

    /// <summary>
    /// Gets or sets state value of the data point.
    /// </summary>
    public required byte Value { get; init; }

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
        // Boxes the stored byte, which is independent of Flags.
        get => Value;
        // An assignment through the interface is dropped.
        init { }
    }

    ushort IDataValue.ChangeOfValue
    {
        // No change counter is stored; zero is always returned.
        get => 0;
        init { }
    }
}
