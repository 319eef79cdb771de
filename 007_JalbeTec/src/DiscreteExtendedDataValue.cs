namespace JalbeTec;

/*
  DISCRETE EXTENDED (Type ID # 40)

   The DISCRETE EXTENDED format is the combination of the DISCRETE format
   and a timestamp, the associated point quality and a change-of-value flag.

   Bits    Meaning
      32    VALUE
      48    TIME TAG
    7 - 0   QUALITY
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
/// Represents an origination discrete extended data value with timestamp.
/// </summary>
/// <param name="name">Name of value.</param>
public readonly struct DiscreteExtendedDataValue(string name) : IDataValue<int>
{
    /// <summary>
    /// Name is fixed by the primary constructor; a default-constructed instance leaves it null.
    /// Timestamp, Flags and ChangeOfValue implement the interface implicitly.
    /// </summary>
    private readonly string m_name = name;

    /// <summary>
    /// Gets data type of the value.
    /// </summary>
    public DataType DataType => DataType.DiscreteExtended;

    /// <summary>
    /// Gets name of the value.
    /// </summary>
    public string Name => m_name;

    /// <summary>
    /// Gets or sets value of the data point.
    /// </summary>
    public required int Value { get; init; }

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
        // Boxes the int on each interface read.
        get => Value;
        // An assignment through the interface is dropped; set Value directly.
        init { }
    }
}
