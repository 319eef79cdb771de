// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
namespace Gemstone.IO;

/// <summary>
/// File path helpers.
/// </summary>
public static class FilePath
{
    /// <summary>
    /// Resolves a path relative to the application's base directory; a rooted path is returned as is.
    /// </summary>
    public static string GetAbsolutePath(string filePath) =>
        Path.IsPathRooted(filePath) ? filePath : Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filePath));
}
