namespace JalbeTec;

/*
  STATE (Type ID # 2)

   The STATE format transfers a value of a state data point.
   It is similar to the CDT double-bit binary format containing
   the current state of a device with possible intermediate
   (between) or abnormal (indeterminate) values.  A time tag
   is not transferred with this format.

   Bits 7 - 6   QS   (STATE)

                     11 = 3 (Indeterminate)
                     10 = 2 (OFF)
                     01 = 1 (ON)
                     00 = 0 (Between)

   Bits   Meaning
      6   Reserved
      5   Reserved
      4   CV
      3   FM
      2   OV
      1   BL
      0   SB
*/
/// <summary>
/// Represents an origination state data value.
/// </summary>
/// <param name="name">Name of value.</param>
public readonly struct StateDataValue(string name) : IDataValue<byte>
{
    /// <summary>
    /// Name is fixed by the primary constructor; a default-constructed instance leaves it null.
    /// </summary>
    private readonly string m_name = name;

    /// <summary>
    /// Gets data type of the value.
    /// </summary>
    public DataType DataType => DataType.State;

    /// <summary>
    /// Gets name of the value.
    /// </summary>
    public string Name => m_name;

    /// <summary>
    /// Gets state value of the data point.
    /// </summary>
    public byte Value
    {
        // The state lives in the top two bits of Flags, so the shift yields 0 through 3. For
        // example, flags 0x80 give 2 (OFF) and 0xC0 give 3 (Indeterminate).
        get => (byte)((byte)Flags >> 6);
        // Value is derived from Flags, so an assignment here is dropped; set Flags to change the
        // state.
        init { }
    }

    object IDataValue.Value
    {
        // The byte is boxed on every read through the interface.
        get => Value;
        init { }
    }

    /// <summary>
    /// Gets or sets information quality flags for the value.
    /// </summary>
    public required DataQuality Flags { get; init; } = DataQuality.Between;

    DateTime IDataValue.Timestamp
    {
        // No time tag exists in this format, so MinValue is always returned.
        get => DateTime.MinValue;
        init { }
    }

    ushort IDataValue.ChangeOfValue
    {
        get => 0;
        init { }
    }
}
