namespace JalbeTec;

/*
  REAL Q TIMETAG EXTENDED (Type ID # 51)

   The REAL Q TIMETAG EXTENDED format is the combination of the
   REAL format values and a time tag.

   Bits    Meaning
     80    TIME TAG
     32    VALUE 
      7 -0 QUALITY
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
/// Represents an origination quality real data value with timestamp.
/// </summary>
/// <param name="name">Name of value.</param>
public readonly struct RealQualityTimeTagExtendedDataValue(string name) : IDataValue<float>
{
    /// <summary>
    /// Name is fixed by the primary constructor; a default-constructed instance leaves it null.
    /// </summary>
    private readonly string m_name = name;

    /// <summary>
    /// Gets data type of the value.
    /// </summary>
    public DataType DataType => DataType.RealQTimeTagExtended;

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
        // Boxes the float on every interface read.
        get => Value;
        // An assignment through the interface is dropped.
        init { }
    }

    ushort IDataValue.ChangeOfValue
    {
        // Although this is an extended form, it holds no change counter, so the interface always
        // reports zero.
        get => 0;
        init { }
    }
}
