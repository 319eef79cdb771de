using System;
using System.IO;
using Gemstone;
using Gemstone.IO;

namespace DNP3ConfigLoader;

/// <summary>
/// Resolves the per-user folder holding the application's INI files.
/// </summary>
public static class UserSettingsPath
{

    private const string VendorFolderName = "openPDC";

    /// <summary>
    /// Returns <c>%LOCALAPPDATA%\openPDC\{ApplicationName}</c>, creating it if needed. Any
    /// <c>defaults.ini</c>/<c>settings.ini</c> in the install folder that is not yet present there
    /// is copied in.
    /// </summary>
    public static string GetINIPath()
    {
        string iniPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), VendorFolderName, Gemstone.Common.ApplicationName);

        // Creating an existing folder is a no-op, so this runs on every call and also builds any
        // missing parent folders.
        Directory.CreateDirectory(iniPath);
        // Seeding runs after the folder exists so File.Copy has a destination directory.
        SeedFromInstallFolder(iniPath);

        return iniPath;
    }

    // Copies install-folder INI files that are not yet present. Never overwrites, and does
    // nothing when both folders are the same.
    private static void SeedFromInstallFolder(string iniPath)
    {
        string install = FilePath.GetAbsolutePath("");

        // Running from the per-user folder itself would copy each file onto itself, so the
        // comparison ignores case to match Windows path rules.
        if (string.Equals(install, iniPath, StringComparison.OrdinalIgnoreCase))
            return;

        foreach (string name in new[] { "defaults.ini", "settings.ini" })
        {
            string source = Path.Combine(install, name);
            string destination = Path.Combine(iniPath, name);

            // An existing user copy is never replaced, so user edits survive reinstalls; a missing
            // source is simply skipped.
            if (File.Exists(destination) || !File.Exists(source))
                continue;

            try
            {
                File.Copy(source, destination);
            }
            catch (IOException)
            {
                // Best-effort seeding.
            }
            catch (UnauthorizedAccessException)
            {
                // Best-effort seeding.
            }
        }
    }
}
