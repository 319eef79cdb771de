namespace JalbeTec;

/*
  STATE SUPP EXTENDED (Type ID # 41)

   The STATE SUPP EXTENDED format is an 8-bit value along with
   a timestamp, quality and a change-of-value flag.  It can be used to
   send extended device status.

   Bits     Meaning
      80    TIME TAG
    7 - 0   QUALITY
         7 - Invalid
         6 - Questionable
         5 - Test
         4 - CEB
         3 - FM
         2 - OV
         1 - BL
         0 - SB
    15 - 8  VALUE
   7 - 6    SCALE

   The Scale bits allow for transfer of multiscale points by providing
   information as to the scale of the point.  The following lists the
   binary values and the associated scales:

   00 = Scale A
   01 = Scale B
   10 = Scale C
   11 = Scale D
     9 - 8  RESERVED
    15 - 10 COS
*/
/// <summary>
/// Represents an origination state-supplemental extended data value with timestamp.
/// </summary>
/// <param name="name">Name of value.</param>
public readonly struct StateSupplementalExtendedDataValue(string name) : IDataValue<byte>
{
    /// <summary>
    /// Name is fixed by the primary constructor; a default-constructed instance leaves it null.
    /// Value is stored directly and is not derived from Flags, unlike the state types.
    /// </summary>
    private readonly string m_name = name;

    /// <summary>
    /// Gets data type of the value.
    /// </summary>
    public DataType DataType => DataType.StateSuppExtended;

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

    /// <summary>
    /// Gets or sets change-of-value counter.
    /// </summary>
    public ushort ChangeOfValue { get; init; }

    object IDataValue.Value
    {
        // Boxes the stored byte on every interface read.
        get => Value;
        // An assignment through the interface is dropped.
        init { }
    }
}
