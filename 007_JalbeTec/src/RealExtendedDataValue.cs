namespace JalbeTec;

/*
  REAL EXTENDED (Type ID # 31)

   The REAL EXTENDED format is the combination of the REAL format and
   a timestamp, the associated point quality, and a change-of-value flag.

   Bits    Meaning
     32    VALUE
     48    TIME_TAG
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
/// Represents an origination real extended data value with timestamp.
/// </summary>
/// <param name="name">Name of value.</param>
public readonly struct RealExtendedDataValue(string name) : IDataValue<float>
{
    /// <summary>
    /// Name is fixed by the primary constructor; a default-constructed instance leaves it null.
    /// Timestamp, Flags and ChangeOfValue all implement the interface implicitly.
    /// </summary>
    private readonly string m_name = name;

    /// <summary>
    /// Gets data type of the value.
    /// </summary>
    public DataType DataType => DataType.RealExtended;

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

    /// <summary>
    /// Gets or sets change-of-value counter.
    /// </summary>
    public ushort ChangeOfValue { get; init; }

    object IDataValue.Value
    {
        // Boxes the float on every interface read.
        get => Value;
        // An assignment through the interface is dropped; set Value directly.
        init { }
    }
}
