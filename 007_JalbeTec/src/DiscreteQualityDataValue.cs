namespace JalbeTec;

/*
  DISCRETE Q (Type ID # 19)

   The DISCRETE Q format transfers the value of a discrete data point
   and its associated quality.  A time tag is not transferred with
   this format.

   Bits    Meaning
     32    VALUE
  31 - 0   QUALITY
   15 - 8  COS (Change of State Change Count)
   7 - 0   Reserved
*/
/// <summary>
/// Represents an origination quality discrete data value.
/// </summary>
/// <param name="name">Name of value.</param>
public readonly struct DiscreteQualityDataValue(string name) : IDataValue<int>
{
    /// <summary>
    /// Name is fixed by the primary constructor; a default-constructed instance leaves it null.
    /// </summary>
    private readonly string m_name = name;

    /// <summary>
    /// Gets data type of the value.
    /// </summary>
    public DataType DataType => DataType.DiscreteQ;

    /// <summary>
    /// Gets name of the value.
    /// </summary>
    public string Name => m_name;

    /// <summary>
    /// Gets or sets value of the data point.
    /// </summary>
    public required int Value { get; init; }

    /// <summary>
    /// Gets or sets information quality flags.
    /// </summary>
    public DataQuality Flags { get; init; } = DataQuality.Between;

    object IDataValue.Value
    {
        // Boxes the int on each interface read.
        get => Value;
        // An assignment through the interface is dropped.
        init { }
    }

    DateTime IDataValue.Timestamp
    {
        // This format has no time tag; MinValue is always reported.
        get => DateTime.MinValue;
        init { }
    }

    ushort IDataValue.ChangeOfValue
    {
        // No change counter is held, so zero is always returned.
        get => 0;
        init { }
    }
}
