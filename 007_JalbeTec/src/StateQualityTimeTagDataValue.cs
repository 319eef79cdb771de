namespace JalbeTec;

/*
  STATE Q TIMETAG (Type ID # 22)

   The STATE Q TIMETAG format is the combination of a value of a
   state point, its associated quality and a timestamp.

   Bits    Meaning
     80    TIME TAG
  23 - 16  QUALITY
   15 - 8  COS (Change of State Change Count)
   7 - 6   QS   (STATE)

                         11 = 3 (Indeterminate)
                         10 = 2 (OFF)
                         01 = 1 (ON)
                         00 = 0 (Between)

   Bits   Meaning
      6   Reserved
      5   Reserved
      4   CEB
      3   FM
      2   OV
      1   BL
      0   SB
*/
/// <summary>
/// Represents an origination quality state data value with timestamp.
/// </summary>
/// <param name="name">Name of value.</param>
public readonly struct StateQualityTimeTagDataValue(string name) : IDataValue<byte>
{
    /// <summary>
    /// Name is fixed by the primary constructor; a default-constructed instance leaves it null.
    /// </summary>
    private readonly string m_name = name;

    /// <summary>
    /// Gets data type of the value.
    /// </summary>
    public DataType DataType => DataType.StateQTimeTag;

    /// <summary>
    /// Gets name of the value.
    /// </summary>
    public string Name => m_name;
    
    /// <summary>
    /// Gets value state of the data point.
    /// </summary>
    public byte Value
    {
        // The state comes from bits 7 and 6 of Flags, giving 0 through 3. For example, 0xC0 gives
        // 3.
        get => (byte)((byte)Flags >> 6);
        // Value is derived from Flags, so an assignment here has no effect.
        init { }
    }

    /// <summary>
    /// Gets or sets information quality flags.
    /// </summary>
    public required DataQuality Flags { get; init; } = DataQuality.Between;

    /// <summary>
    /// Gets or sets timestamp of value.
    /// </summary>
    public DateTime Timestamp { get; init; }

    object IDataValue.Value
    {
        // Boxes the derived state byte.
        get => Value;
        init { }
    }

    ushort IDataValue.ChangeOfValue
    {
        // No change counter is stored; zero is always reported.
        get => 0;
        init { }
    }
}
