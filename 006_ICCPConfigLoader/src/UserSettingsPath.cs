using Gemstone;
using Gemstone.IO;
using System;
using System.IO;

namespace ICCPConfigLoader;

/// <summary>
/// Resolves the user INI directory. The path is a child folder of the current user's LocalApplicationData folder,
/// made of the vendor folder name followed by the application name.
/// </summary>
public static class UserSettingsPath
{
    const string VendorFolderName = "openPDC";

    /// <summary>
    /// Creates the directory when it is absent and seeds it before returning, so callers can rely
    /// on the folder existing even when no INI file was copied.
    /// </summary>
    public static string GetINIPath()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), VendorFolderName, Gemstone.Common.ApplicationName);

        // INI files found in the working directory are copied to seed the application data directory when they do not exist there yet:
        Directory.CreateDirectory(path);
        SeedFromInstallFolder(path);

        return path;
    }

    static void SeedFromInstallFolder(string iniPath)
    {
        string setUpFolder = FilePath.GetAbsolutePath("");

        // When the working directory already is the settings folder, source and destination would
        // be the same file, so nothing is copied.
        if (string.Equals(setUpFolder, iniPath, StringComparison.OrdinalIgnoreCase))
            return;
        
        foreach (string fileName in new[] { "defaults.ini", "settings.ini" })
        {
            string destination = Path.Combine(iniPath, fileName);

            // An existing file is never overwritten, so settings edited in the application data
            // folder survive later runs.
            if (File.Exists(destination))
                continue;

            string source = Path.Combine(setUpFolder, fileName);

            if (!File.Exists(source))
                continue;

            // IO and access errors are swallowed so one unreadable or locked file does not stop
            // startup or the other copy; any other exception still propagates.
            try
            {
                File.Copy(source, destination);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Copy is best effort - failures are ignored.
            }
        }
    }
}
