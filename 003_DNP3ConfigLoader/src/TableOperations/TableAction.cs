namespace DNP3ConfigLoader.TableOperations;

/// <summary>
/// Outcome of a per-record operation.
/// </summary>
public enum TableAction
{
    /// <summary>
    /// No action taken.
    /// </summary>
    None,
    /// <summary>
    /// Record was created.
    /// </summary>
    Created,
    /// <summary>
    /// Record was updated.
    /// </summary>
    Updated,
    /// <summary>
    /// Operation failed.
    /// </summary>
    Failed,
    /// <summary>
    /// Operation skipped (false update, no change, etc.).
    /// </summary>
    Skipped,
    /// <summary>
    /// Existing record has no matching source row but <c>OrphanHandling</c> mode kept it.
    /// </summary>
    Orphaned,
    /// <summary>
    /// Existing orphan had its <c>Enabled</c> flag set to <c>false</c>.
    /// </summary>
    Disabled,
    /// <summary>
    /// Existing orphan was deleted from the database and caches.
    /// </summary>
    Deleted
}
