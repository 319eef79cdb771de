namespace CalcLoader;

/// <summary>
/// Policy controlling disposition of measurement rows whose
/// AlternateTag doesn't appear in any configured slot.
/// </summary>
public enum OrphanHandlingMode
{
    Leave,
    Disable,
    Delete,
}

public enum SlotClassification
{
    DNP3,
    ICCP,
    CalcShared,
    CalcNew,
    Constant,
    Accumulator,
}

public enum SlotResolutionOutcome
{
    Direct,
    RepeatableByOrder,
    RepeatFanout,
    RepeatFanoutCommutative,
    FallbackSingleUnknown,
    FallbackByDirection,
    FallbackByCSVOrder,
    FallbackByPosition,
    Rejected,
}
