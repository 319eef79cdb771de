namespace DNP3ConfigLoader;

/// <summary>
/// Defines how existing measurements without a matching source row are handled.
/// </summary>
public enum OrphanHandlingMode
{
    /// <summary>
    /// Unreferenced measurements are left in place.
    /// </summary>
    Leave,
    /// <summary>
    /// Unreferenced measurements are disabled.
    /// </summary>
    Disable,
    /// <summary>
    /// Unreferenced measurements are deleted.
    /// </summary>
    Delete
}
