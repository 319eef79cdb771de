namespace JalbeTec;

/*
  STATE SUPP (Type ID # 14)

   The STATE SUPP format is used to transfer a 8-bit quality.
   It can be used to send extended device status.

   Bits   Meaning
      5   ER
      4   TL
      3   TM
      2   TB
   1 - 0  SCALE

   The Scale bits allow for transfer of multiscale points by providing
   information as to the scale of the point.  The following lists the
   binary values and the associated scales:

   00 = Scale A
   01 = Scale B
   10 = Scale C
   11 = Scale D
*/
/// <summary>
/// Represents an origination state-supplemental data value.
/// </summary>
/// <param name="name">Name of value.</param>
public readonly struct StateSupplementalDataValue(string name) : IDataValue<byte>
{
    /// <summary>
    /// Name is fixed by the primary constructor; a default-constructed instance leaves it null.
    /// </summary>
    private readonly string m_name = name;

    /// <summary>
    /// Gets data type of the value.
    /// </summary>
    public DataType DataType => DataType.StateSupp;

    /// <summary>
    /// Gets name of the value.
    /// </summary>
    public string Name => m_name;

    /// <summary>
    /// Gets or sets state value of the data point.
    /// </summary>
    public required byte Value { get; init; }

    object IDataValue.Value
    {
        // Boxes the stored byte. Unlike the state forms, Value here is stored directly and is not
        // derived from Flags.
        get => Value;
        // An assignment through the interface is dropped.
        init { }
    }

    DateTime IDataValue.Timestamp
    {
        // No time tag is carried, so MinValue is always returned.
        get => DateTime.MinValue;
        init { }
    }

    DataQuality IDataValue.Flags
    {
        // This type has no Flags of its own; the interface always reports Between, and any scale
        // bits stay inside Value.
        get => DataQuality.Between;
        init { }
    }

    ushort IDataValue.ChangeOfValue
    {
        get => 0;
        init { }
    }
}
