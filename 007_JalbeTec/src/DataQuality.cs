using System;

namespace JalbeTec;

/// <summary>
/// Defines bit-field definitions for ICCP data quality.
/// </summary>
/// <remarks>
/// <para>This value is a 1-byte (8-bit) bit field defined as follows:</para>
/// <para>b7-b6: Varies based on the state of b3──b2:</para>
/// <list type="table">
///     <listheader>
///         <term>b6</term>
///         <description>Valid data of type real or time stamp</description>
///         <term>b7</term>
///         <description>Valid state data types</description>
///         <term>b6</term>
///         <description>Open position/Tripped/Off</description>
///         <term>b7</term>
///         <description>Closed position/On</description>
///     </listheader>
///     <item>
///         <description>b5--b4: Data Validity</description>
///         <description>Values met are within limits. Reliability of measured input is good. Input value not substituted.</description>
///         <description>Values may be within limits. Reliability of measured input is suspect. Input value not substituted.</description>
///         <description>Values met are outside limits. Reliability of measured input is good. Input value not substituted.</description>
///         <description>Values may be within limits. Reliability of measured input is suspect. Input value substituted by operator.</description>
///         <description>Currently not valid. Input value substituted by remote. Source of input is OOS or has failed.</description>
///     </item>
///     <item>
///         <description>b3--b2: Current Source</description>
///         <description>Input value is telemetered</description>
///         <description>Input value is calculated by remote</description>
///         <description>Input value is entered at remote</description>
///         <description>Input value is estimated</description>
///     </item>
///     <item>
///         <description>b1: Normal Value</description>
///         <description>Normal for this point</description>
///         <description>Abnormal for this point</description>
///     </item>
///     <item>
///         <description>b0: Time Stamp Original</description>
///         <description>Time stamp accepted by transmittal validator</description>
///         <description>Time stamp is invalid or is not available</description>
///     </item>
/// </list>
/// </remarks>
[Flags]
public enum DataQuality : byte
{
    //      bit position       7    6    5    4    3    2    1    0
    //          value         128   64   32   16    8    4    2    1

    DataStateMask = 0b11000000,        // Mask for valid state data types
    Between = 0b0000,
    /// <summary>
    /// The state values come in pairs that reuse the same two bits: every first name of a pair is
    /// 64 and every second is 128, so Tripped, Off, Auto and Normal are equal values.
    /// </summary>
    Tripped = 0b1000000,    // Double overlaps with lower (ie. Normal)
    Closed = 0b10000000,   // Double overlaps with upper (ie. Alarm)
    Off = 0b1000000,
    On = 0b10000000,
    Auto = 0b1000000,
    Manual = 0b10000000,
    Normal = 0b1000000,
    Alarm = 0b10000000,
    Local = 0b1000000,
    Remote = 0b10000000,
    Raise = 0b1000000,
    Lower = 0b10000000,
    Ready = 0b1000000,
    NotReady = 0b10000000,
    Offline = 0b1000000,
    Available = 0b10000000,

    /// <summary>
    /// This mask equals DataStateMask, so the state bits of a value can be tested with either name.
    /// </summary>
    StateSupplementalState = 0b11000000,        // Mask for determining state 
    /// <summary>
    /// This overlaps the two validity bits (16 and 32), so the same byte reads as a tag state for
    /// supplemental state data and as validity for other types.
    /// </summary>
    StateSupplementalTag = 0b00110000,        // Mask for determining current tag state
    /// <summary>
    /// This is the same bit pair as CurrSourceMask, so its meaning depends on the data type.
    /// </summary>
    StateSupplementalExpectedState = 0b00001100,        // Mask for determining expected tag state

    /// <summary>
    /// Mask bits 4-5 first and then compare: (flags &amp; ValidityMask) == ValiditySuspect holds
    /// for 0x20, and for 0x30 the result is NotValid.
    /// </summary>
    ValidityMask = 0b0110000,
    /// <summary>
    /// ValidityValid, CurrSourceTelemetered, NormalValNormal and TimestampValid are all zero, so
    /// HasFlag always returns true for them; compare the masked value instead.
    /// </summary>
    ValidityValid = 0b0000000,
    ValidityHeld = 0b0010000,
    ValiditySuspect = 0b0100000,
    ValidityNotValid = 0b0110000,

    CurrSourceMask = 0b00001100,
    CurrSourceTelemetered = 0b0000,
    CurrSourceCalculated = 0b0100,
    CurrSourceEntered = 0b1000,
    CurrSourceEstimated = 0b1100,

    NormalValMask = 0b00000010,
    NormalValNormal = 0b0000,
    NormalValAbnormal = 0b0010,

    /// <summary>
    /// A set bit 0 means the timestamp is invalid or not available, so a flags byte of 0 reports a
    /// valid timestamp.
    /// </summary>
    TimestampMask = 0b00000001,
    TimestampValid = 0b0000,
    TimestampInvalid = 0b0001,
}
