// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
namespace Gemstone.Diagnostics;

/// <summary>
/// Importance of a status message.
/// </summary>
public enum MessageLevel
{
    Info
}
