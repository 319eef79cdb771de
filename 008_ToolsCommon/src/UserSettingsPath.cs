using Gemstone;
using Gemstone.IO;

namespace ToolsCommon;

/// <summary>
/// Location logic for a standalone tool's user settings directory.
/// </summary>
public static class UserSettingsPath
{
    // Standalone tool settings are nested under "{VendorFolderName}/{Common.ApplicationName}"
    private const string VendorFolderName = "openPDC";

    // Resolves the per-user settings directory, creating it on first use and seeding it
    // from legacy settings files found in the install folder
    public static string GetINIPath()
    {
        // The folder depends on Common.ApplicationName, so each tool gets its own settings
        // directory.
        string iniPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), VendorFolderName, Common.ApplicationName);
        Directory.CreateDirectory(iniPath);
        SeedFromInstallFolder(iniPath);
        return iniPath;
    }

    // Copies legacy editable settings from the install folder to the settings directory,
    // never overwriting existing settings
    private static void SeedFromInstallFolder(string iniPath)
    {
        string installFolder = FilePath.GetAbsolutePath("");

        // Skips seeding when the tool is run from inside its own settings directory, where copying
        // a file onto itself would fail.
        if (string.Equals(installFolder, iniPath, StringComparison.OrdinalIgnoreCase))
            return;

        foreach (string fileName in new[] { "defaults.ini", "settings.ini" })
        {
            string localFile = Path.Combine(iniPath, fileName);
            string legacyFile = Path.Combine(installFolder, fileName);

            if (File.Exists(localFile) || !File.Exists(legacyFile))
                continue;

            try
            {
                // Copy without overwrite, so a file created meanwhile throws IOException, which is
                // ignored.
                File.Copy(legacyFile, localFile);
            }
            catch (IOException)
            {
                // Best-effort migration
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
