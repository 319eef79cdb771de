// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
namespace Gemstone.Numeric.EE;

/// <summary>
/// Kinds of signal a measurement carries, named as the host's SignalType table acronyms.
/// </summary>
public enum SignalType
{
    /// <summary>Analog value.</summary>
    ALOG,
    /// <summary>Digital value.</summary>
    DIGI,
    /// <summary>Calculated value.</summary>
    CALC
}
