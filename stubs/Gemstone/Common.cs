// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
using System.Reflection;

namespace Gemstone;

/// <summary>
/// Process-wide facts about the running application.
/// </summary>
public static class Common
{
    /// <summary>
    /// Name of the running application: the entry assembly's name, else the process name.
    /// </summary>
    public static string ApplicationName =>
        Assembly.GetEntryAssembly()?.GetName().Name ?? System.Diagnostics.Process.GetCurrentProcess().ProcessName;
}
