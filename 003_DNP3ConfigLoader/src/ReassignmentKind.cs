namespace DNP3ConfigLoader;

/// <summary>
/// Names of the kinds of point reassignment.
/// </summary>
public static class ReassignmentKind
{
    /// <summary>
    /// Each constant's value equals its name.
    /// </summary>
    public const string IndexReowned = "IndexReowned";
    public const string IndexMoved = "IndexMoved";
    public const string Added = "Added";
    public const string Removed = "Removed";
}
