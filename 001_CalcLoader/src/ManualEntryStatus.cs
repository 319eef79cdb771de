namespace CalcLoader;

/// <summary>
/// Per-row outcome of a manual-entry point CSV upsert.
/// </summary>
public enum ManualEntryStatus
{
    Created,
    Updated,
    Unchanged,
    SkippedPointExists,
    SkippedInvalidValue,
    Failed
}
