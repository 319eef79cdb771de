namespace JalbeTec;

/*
  STATE SUPP Q (Type ID # 20)

   The STATE SUPP Q format is used to transfer a 8-bit quality.
   It can be used to send extended device status.

   Bits    Meaning
   31- 8   QUALITY
   15 - 8  COS (Change of State Change Count)
   7 - 0   Reserved
*/
/// <summary>
/// Represents an origination quality state-supplemental data value.
/// </summary>
/// <param name="name">Name of value.</param>
public readonly struct StateSupplementalQualityDataValue(string name) : IDataValue<byte>
{
    /// <summary>
    /// Name is fixed by the primary constructor; a default-constructed instance leaves it null.
    /// </summary>
    private readonly string m_name = name;

    /// <summary>
    /// Gets data type of the value.
    /// </summary>
    public DataType DataType => DataType.StateSuppQ;

    /// <summary>
    /// Gets name of the value.
    /// </summary>
    public string Name => m_name;

    /// <summary>
    /// Gets or sets state value of the data point.
    /// </summary>
    public required byte Value { get; init; }

    /// <summary>
    /// Gets or sets information quality flags.
    /// </summary>
    public DataQuality Flags { get; init; } = DataQuality.Between;

    object IDataValue.Value
    {
        // Boxes the stored byte, which is held independently of Flags.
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

    ushort IDataValue.ChangeOfValue
    {
        // No change counter is stored here; zero is always reported.
        get => 0;
        init { }
    }
}
