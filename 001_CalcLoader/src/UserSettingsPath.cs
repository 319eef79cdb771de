namespace CalcLoader;

/// <summary>
/// Provides a single source of truth for where the loader keeps its state (<c>settings.ini</c> / <c>defaults.ini</c>).
/// State lives in a per-user vendor folder under local application data rather than next to the executable.
/// </summary>
public static class UserSettingsPath
{
    // One consolidated vendor folder in %LocalAppData%, with a per-application subfolder beneath it.
    private const string VendorFolderName = "openPDC";

    /// <summary>
    /// Gets the full path of the loader's state folder, creating it on demand and seeding it with any
    /// <c>.ini</c> files already sitting next to the executable (carries forward configuration from older builds).
    /// </summary>
    public static string GetINIPath()
    {
        string iniPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            VendorFolderName,
            Gemstone.Common.ApplicationName);

        // CreateDirectory does nothing if the folder already exists, so every call can create it
        // and then seed it.
        Directory.CreateDirectory(iniPath);
        SeedFromInstallFolder(iniPath);

        return iniPath;
    }

    private static void SeedFromInstallFolder(string iniPath)
    {
        string installPath = Gemstone.IO.FilePath.GetAbsolutePath("");

        // When the install folder is the state folder, source and destination would be the same
        // file, so seeding is skipped.
        if (string.Equals(installPath, iniPath, StringComparison.OrdinalIgnoreCase))
            return;

        foreach (string iniFile in new[] { "defaults.ini", "settings.ini" })
        {
            string destination = Path.Combine(iniPath, iniFile);
            string source = Path.Combine(installPath, iniFile);

            // Seed a file only when the user copy is absent, so an existing per-user file is never
            // overwritten and later edits survive repeated calls.
            if (File.Exists(destination) || !File.Exists(source))
                continue;

            try
            {
                // Copy without overwrite throws IOException if another process created the file
                // after the existence check; the filter below ignores that.
                File.Copy(source, destination);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed seed copy is ignored.
            }
        }
    }
}
