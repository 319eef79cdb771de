namespace JalbeTec;

/*
  STATE Q (Type ID # 16)

   The STATE Q format transfers a value of a state point along with
   its associated quality.

   Bits    Meaning
  23 - 16  QUALITY
   15 - 8  COS (Change of State)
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
/// Represents an origination quality state data value.
/// </summary>
/// <param name="name">Name of value.</param>
public readonly struct StateQualityDataValue(string name) : IDataValue<byte>
{
    /// <summary>
    /// Name is fixed by the primary constructor; a default-constructed instance leaves it null.
    /// </summary>
    private readonly string m_name = name;

    /// <summary>
    /// Gets data type of the value.
    /// </summary>
    public DataType DataType => DataType.StateQ;

    /// <summary>
    /// Gets name of the value.
    /// </summary>
    public string Name => m_name;

    /// <summary>
    /// Gets state value of the data point.
    /// </summary>
    public byte Value
    {
        // The top two bits of Flags hold the state. For example, 0x40 gives 1 (ON), and Between
        // maps to 0 only if its bits 7 and 6 are clear.
        get => (byte)((byte)Flags >> 6);
        // Value is computed from Flags, so an assignment is ignored.
        init { }
    }

    object IDataValue.Value
    {
        // Boxes the derived byte.
        get => Value;
        init { }
    }

    /// <summary>
    /// Gets or sets information quality flags.
    /// </summary>
    public required DataQuality Flags { get; init; } = DataQuality.Between;

    DateTime IDataValue.Timestamp
    {
        // No time tag is carried; MinValue is always returned.
        get => DateTime.MinValue;
        init { }
    }

    ushort IDataValue.ChangeOfValue
    {
        // No change counter is stored; zero is always reported.
        get => 0;
        init { }
    }
}
