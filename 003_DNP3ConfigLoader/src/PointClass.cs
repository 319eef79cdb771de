namespace DNP3ConfigLoader;

/// <summary>
/// DNP3 point event class.
/// </summary>
public enum PointClass
{
    /// <summary>
    /// Class 0 (static data).
    /// </summary>
    Class0,
    /// <summary>
    /// Class 1 events.
    /// </summary>
    Class1,
    /// <summary>
    /// Class 2 events.
    /// </summary>
    Class2,
    /// <summary>
    /// Class 3 events.
    /// </summary>
    Class3
}
