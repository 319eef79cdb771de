/*
 * Lists the ICCP value kinds, numbered implicitly from zero, that the native receive callback
 * passes as a four-byte integer.
 */
namespace JalbeTec;

/// <summary>
/// Defines data types for ICCP values.
/// </summary>
public enum DataType
{
    /// <summary>
    /// Numbers follow declaration order, so inserting or reordering members changes what each
    /// native number maps to.
    /// </summary>
    Real,
    State,
    Discrete,
    StateSupp,
    RealQ,
    StateQ,
    DiscreteQ,
    StateSuppQ,
    RealQTimeTag,
    StateQTimeTag,
    DiscreteQTimeTag,
    StateSuppQTimeTag,
    RealExtended,
    StateExtended,
    DiscreteExtended,
    StateSuppExtended,
    RealQTimeTagExtended,
    StateQTimeTagExtended,
    DiscreteQTimeTagExtended,
    StateSuppQTimeTagExtended,
    SingleProtectionEvent,
    PackedProtectionEvent,
    Special,
    SupportedFeatures,
    VisibleString,
    Tase2Version,
    MMSObjectName,
    DsTs1996,
    DsTs2000,
    Timestamp,
    Int16,
    DSConditions
}
