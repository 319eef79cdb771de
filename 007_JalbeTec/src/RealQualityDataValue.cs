namespace JalbeTec;

/*
  REAL Q (Type ID # 15)

   The REAL Q format transfers the value of a real data point and
   its associated quality.  A time tag is not transferred with this
   format.

   Bits    Meaning
     32    VALUE
  31 - 0   QUALITY

   Bits   Meaning
     11   Reserved
     10   Reserved
      9   Reserved
      8   OVERFLW
      7   RESERVED
      6   RESERVED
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
/// Represents an origination quality real data value.
/// </summary>
/// <param name="name">Name of value.</param>
public readonly struct RealQualityDataValue(string name) : IDataValue<float>
{
    /// <summary>
    /// Name is fixed by the primary constructor; a default-constructed instance leaves it null.
    /// </summary>
    private readonly string m_name = name;

    /// <summary>
    /// Gets data type of the value.
    /// </summary>
    public DataType DataType => DataType.RealQ;

    /// <summary>
    /// Gets name of the value.
    /// </summary>
    public string Name => m_name;

    /// <summary>
    /// Gets or sets value of the data point.
    /// </summary>
    public required float Value { get; init; }

    /// <summary>
    /// Gets or sets information quality flags.
    /// </summary>
    public DataQuality Flags { get; init; } = DataQuality.Between;

    object IDataValue.Value
    {
        // Boxes the float on each interface read.
        get => Value;
        // An assignment through the interface is dropped; set the typed Value instead.
        init { }
    }

    DateTime IDataValue.Timestamp
    {
        // This format has no time tag, so MinValue is always reported even though quality is
        // present.
        get => DateTime.MinValue;
        init { }
    }

    ushort IDataValue.ChangeOfValue
    {
        // No change counter is held, so zero is always reported, whatever the quality word
        // carries.
        get => 0;
        init { }
    }
}
