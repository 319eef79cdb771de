namespace JalbeTec;

/*
  STATE EXTENDED (Type ID # 32)

   The STATE EXTENDED format is used to transfer the value of a state
   point, its associated quality, timestamp, and change of value indicator.

   Bits     Meaning
      80    TIME TAG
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
   7  - 0  QUALITY
         7 - Invalid
         6 - Questionable
         5 - Test
         4 - CEB
         3 - FM
         2 - OV
         1 - BL
         0 - SB
    9 - 8  RESERVED
   15 - 10 COS
*/
/// <summary>
/// Represents an origination state extended data value with timestamp.
/// </summary>
/// <param name="name">Name of value.</param>
public readonly struct StateExtendedDataValue(string name) : IDataValue<byte>
{
    /// <summary>
    /// Name is fixed by the primary constructor; a default-constructed instance leaves it null.
    /// </summary>
    private readonly string m_name = name;

    /// <summary>
    /// Gets data type of the value.
    /// </summary>
    public DataType DataType => DataType.StateExtended;

    /// <summary>
    /// Gets name of the value.
    /// </summary>
    public string Name => m_name;

    /// <summary>
    /// Gets or sets state value of the data point; bits 7 and 6 of Flags are Invalid and Questionable
    /// in the extended quality layout, not the state.
    /// </summary>
    public byte Value { get; init; }

    /// <summary>
    /// Gets or sets information quality flags.
    /// </summary>
    public required DataQuality Flags { get; init; } = DataQuality.Between;

    /// <summary>
    /// Gets or sets timestamp of value.
    /// </summary>
    public DateTime Timestamp { get; init; }

    /// <summary>
    /// Gets or sets change-of-value counter.
    /// </summary>
    public ushort ChangeOfValue { get; init; }

    object IDataValue.Value
    {
        // Boxes the stored byte.
        get => Value;
        // An assignment through the interface is dropped.
        init { }
    }
}
