using System;

namespace JalbeTec;

/// <summary>
/// Defines bit-field definitions for data set conditions.
/// </summary>
/// <remarks>
/// <para>This object is a 1-byte (8-bit) bit field defined as follows:</para>
/// <list type="table">
///     <listheader>
///         <term>Interval Timeout</term>
///         <description>Set to YES when the Transfer Set transmission interval has expired and transmission has been triggered.</description>
///     </listheader>
///     <item>
///         <term>Integrity Timeout</term>
///         <description>Set to YES when the Transfer Set integrity check period has expired and transmission has been triggered.</description>
///     </item>
///     <item>
///         <term>Change Trigger</term>
///         <description>Set to YES when one or more members has changed value and transmission has been triggered.</description>
///     </item>
///     <item>
///         <term>Established link</term>
///         <description>Set to YES when an Operator message request has been made and transmission has been triggered.</description>
///     </item>
///     <item>
///         <term>Transfer Set deleted</term>
///         <description>Set to YES if the transmission is not active because links have been reset or stopped or the transfer set does not exist.</description>
///     </item>
///     <item>
///         <term>List of Events deleted</term>
///         <description>Not Used</description>
///     </item>
///     <item>
///         <term>Unused</term>
///         <description>Set to 0</description>
///     </item>
///     <item>
///         <term>Unused</term>
///         <description>Set to 0</description>
///     </item>
/// </list>
/// </remarks>
[Flags]
public enum DSConditions : byte
{
    //      bit position       7    6    5    4    3    2    1    0
    //          value         128   64   32   16    8    4    2    1

    Interval = 0b10000000,
    /// <summary>
    /// The flags start at the top bit and work down: Interval is 128, Integrity 64, Change 32,
    /// Operator 16 and External 8, and bits 0-2 have no name.
    /// </summary>
    Integrity = 0b01000000,
    /// <summary>
    /// Several conditions can be set together; a change that also hits the integrity period gives
    /// 0x60.
    /// </summary>
    Change = 0b00100000,
    Operator = 0b00010000,
    /// <summary>
    /// The remarks list six named conditions but this enum defines only five, so the sixth
    /// condition has no member.
    /// </summary>
    External = 0b00001000
}
