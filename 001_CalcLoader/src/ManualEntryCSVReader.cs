using System.IO;

namespace CalcLoader;

/// <summary>
/// Reads the manual-entry overrides file (e.g. "ManualEntry_20260420.csv").
///
/// Minimal contract: a header row holding the required columns, then data rows. Any other
/// columns are ignored.
///
/// Rows are kept in file order, duplicates included: a Point Tag that appears more than once should
/// be fixed at the source, not silently collapsed here, so every occurrence is returned.
/// </summary>
public static class ManualEntryCSVReader
{
    private const string PointTagColumn = "openPDC Signal";
    private const string CompositeIDColumn = "SCADAMOMComposite ID";
    private const string MridColumn = "Discrete mrid";
    private const string ValueColumn = "Value";

    /// <summary>
    /// Reads every data row from the manual-entry file, in file order.
    /// </summary>
    public static List<ManualEntry> ReadAll(string path, List<string> warnings)
    {
        using StreamReader reader = new(path);

        // An empty file throws. A header with no data rows returns an empty list.
        string[] header = Common.ParseCSVLine(reader.ReadLine() ?? throw new InvalidDataException($"{path} is empty — no header row."));
        int pointTagIndex = FindColumn(header, PointTagColumn, path);
        int compositeIDIndex = FindColumn(header, CompositeIDColumn, path);
        int mridIndex = FindColumn(header, MridColumn, path);
        int valueIndex = FindColumn(header, ValueColumn, path);

        // This is one past the highest required index, so required columns at 0, 3, 5 and 2 give
        // 6. Shorter rows are skipped and extra trailing fields are ignored.
        int minimumColumns = Math.Max(Math.Max(pointTagIndex, compositeIDIndex), Math.Max(mridIndex, valueIndex)) + 1;

        List<ManualEntry> entries = [];

        // The header is line 1, and blank lines are still counted, so warnings give the row's
        // actual line in the file.
        int lineNumber = 1;
        string? line;

        while ((line = reader.ReadLine()) is not null)
        {
            lineNumber++;

            if (string.IsNullOrWhiteSpace(line))
                continue;

            string[] fields = Common.ParseCSVLine(line);

            if (fields.Length < minimumColumns)
            {
                warnings.Add($"Line {lineNumber:N0}: expected at least {minimumColumns:N0} columns, found {fields.Length:N0} — row skipped.");
                continue;
            }

            string pointTag = fields[pointTagIndex];
            string compositeID = fields[compositeIDIndex];
            string mrid = fields[mridIndex];
            string value = fields[valueIndex];

            // The composite ID is not checked and may be empty. A quoted field of only spaces
            // counts as present, because quoted fields are not trimmed.
            if (string.IsNullOrEmpty(pointTag))
            {
                warnings.Add($"Line {lineNumber:N0}: \"{PointTagColumn}\" is empty — row skipped.");
                continue;
            }

            if (string.IsNullOrEmpty(mrid))
            {
                warnings.Add($"Line {lineNumber:N0}: \"{MridColumn}\" is empty for point tag \"{pointTag}\" — row skipped.");
                continue;
            }

            if (string.IsNullOrEmpty(value))
            {
                warnings.Add($"Line {lineNumber:N0}: \"{ValueColumn}\" is empty for point tag \"{pointTag}\" — row skipped.");
                continue;
            }

            entries.Add(new ManualEntry(pointTag, compositeID, mrid, value, lineNumber));
        }

        return entries;
    }

    private static int FindColumn(string[] header, string name, string path)
    {
        for (int i = 0; i < header.Length; i++)
        {
            // Header names are trimmed and compared ignoring case. If a name appears twice, the
            // first column wins.
            if (string.Equals(header[i].Trim(), name, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        throw new InvalidDataException(
            $"{path} header is missing required column \"{name}\". " +
            $"Found: {string.Join(", ", header.Select(column => $"\"{column}\""))}.");
    }
}
