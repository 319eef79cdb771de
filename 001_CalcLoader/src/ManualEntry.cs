/*
 * Declares an immutable record of four strings and a line number.
 */
namespace CalcLoader;


/// <summary>
/// Equality compares all five members, including LineNumber.
/// </summary>
public sealed record ManualEntry(string PointTag, string CompositeID, string Mrid, string Value, int LineNumber);
