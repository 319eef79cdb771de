using System;
using System.IO;
using System.Linq;

namespace DNP3ConfigLoader;

/// <summary>
/// Emits the post-run operational artifacts to the report directory: the device/measurement action
/// CSVs, the reassignment and orphan CSVs, and a warnings text log.
/// </summary>
public static class RunReport
{
    /// <summary>
    /// Writes the run's report artifacts to <see cref="ProcessParameters.ReportDirectory"/>, with file
    /// names stamped by <paramref name="runTime"/>. Names are second-precise: re-running the import within
    /// the same second overwrites the previous report set rather than accumulating stale copies next
    /// to it.
    /// </summary>
    public static void Write(ProcessParameters processParams, DateTime runTime)
    {
        // The suffix is second-precise, and every artifact of one run shares it. Example: a run at
        // 14:03:07 on the 9th of a month writes files ending in _yyyyMM09_140307.
        string suffix = runTime.ToString("yyyyMMdd_HHmmss");
        string devicesPath = Path.Combine(processParams.ReportDirectory, $"DNP3ConfigLoader_Devices_{suffix}.csv");
        string measurementsPath = Path.Combine(processParams.ReportDirectory, $"DNP3ConfigLoader_Measurements_{suffix}.csv");
        string reassignmentsPath = Path.Combine(processParams.ReportDirectory, $"DNP3ConfigLoader_Reassignments_{suffix}.csv");
        string orphansPath = Path.Combine(processParams.ReportDirectory, $"DNP3ConfigLoader_Orphans_{suffix}.csv");
        string warningsPath = Path.Combine(processParams.ReportDirectory, $"DNP3ConfigLoader_Warnings_{suffix}.log");

        Console.WriteLine();
        Console.WriteLine("Writing run report artifacts...");

        // Each report is written, and its path and row count printed, before the next one starts.
        // If a write throws, the reports already printed exist and the later ones do not.
        WriteDevicesCSV(devicesPath, processParams);
        Console.WriteLine($"    Devices report:       {devicesPath} ({processParams.DeviceActions.Count:N0} rows)");

        WriteMeasurementsCSV(measurementsPath, processParams);
        // This count must use the same filter as WriteMeasurementsCSV. Rows with action None are
        // left out of the file, so the total of all measurement actions would overstate the row
        // count.
        Console.WriteLine($"    Measurements report:  {measurementsPath} ({processParams.MeasurementActions.Count(entry => entry.Action != TableOperations.TableAction.None):N0} rows)");

        WriteReassignmentsCSV(reassignmentsPath, processParams);
        Console.WriteLine($"    Reassignments report: {reassignmentsPath} ({processParams.Reassignments.Count:N0} rows)");

        WriteOrphansCSV(orphansPath, processParams);
        Console.WriteLine($"    Orphans report:       {orphansPath} ({processParams.Orphans.Count:N0} rows)");

        WriteWarnings(warningsPath, processParams, runTime);
        Console.WriteLine($"    Warning log:          {warningsPath} ({processParams.Warnings.Count:N0} warnings)");

        // The summary prints last, after every artifact has been written.
        WriteSummary(processParams);
    }

    /// <summary>
    /// Every device row, with what the run did to it — blank means no change.
    /// </summary>
    private static void WriteDevicesCSV(string path, ProcessParameters processParams)
    {
        using StreamWriter writer = new(path);
        writer.WriteLine("DeviceAcronym,Action");

        // Every device row is written, including those with no action, so this row count equals
        // the DeviceActions count printed by Write.
        foreach ((string acronym, TableOperations.TableAction action) in processParams.DeviceActions)
        {
            // Orphaned/Disabled/Deleted all mean "gone from the target's perspective", so surface that
            // status rather than leaving it to be inferred from the measurement Action column.
            writer.Write(Common.EscapeCSVField(acronym));
            writer.Write(',');
            // An action value written here may be a TableAction with no named member.
            writer.WriteLine(action);
        }
    }

    /// <summary>
    /// Every measurement row, with what the run did to it.
    /// </summary>
    private static void WriteMeasurementsCSV(string path, ProcessParameters processParams)
    {
        using StreamWriter writer = new(path);
        writer.WriteLine("PointTag,PointID,SignalID,SignalReference,SignalTypeID,DeviceID,Action,Description");

        // Rows whose action is None are skipped, so the file lists only measurements the run
        // actually acted on. Their number appears as "unchanged" in the console summary.
        foreach ((Measurement measurement, TableOperations.TableAction action) in processParams.MeasurementActions
            .Where(entry => entry.Action != TableOperations.TableAction.None))
        {
            writer.Write(Common.EscapeCSVField(measurement.PointTag));
            writer.Write(',');
            writer.Write(measurement.PointID);
            writer.Write(',');
            writer.Write(measurement.SignalID);
            writer.Write(',');
            writer.Write(Common.EscapeCSVField(measurement.SignalReference));
            writer.Write(',');
            writer.Write(measurement.SignalTypeID);
            writer.Write(',');
            // A null DeviceID becomes an empty field, so the column count stays fixed at eight.
            writer.Write(measurement.DeviceID?.ToString() ?? string.Empty);
            writer.Write(',');
            writer.Write(action);
            writer.Write(',');
            // A null Description is written as an empty field.
            writer.WriteLine(Common.EscapeCSVField(measurement.Description ?? string.Empty));
        }
    }

    /// <summary>
    /// Every point whose DNP3 index this run moved, grouped by device and map type so an operator can
    /// read one device's block of the report as a unit. <see cref="MappingReassignment.Kind"/>
    /// distinguishes the two situations and the summary total counts both.
    /// </summary>
    private static void WriteReassignmentsCSV(string path, ProcessParameters processParams)
    {
        using StreamWriter writer = new(path);
        // Column order matches the fields written below. PreviousDNPIndex is left blank when the
        // source value is negative.
        writer.WriteLine("DeviceAcronym,MapType,DNPIndex,PreviousDNPIndex,PreviousPointID,CurrentPointID,PointTag,Kind");

        // IndexReowned rows are sorted ahead of IndexMoved rows, so the points whose history now
        // spans two signals come first. Within each kind, rows are ordered by device, then map
        // type (both case-insensitive), then by ascending DNP3 index.
        foreach (MappingReassignment reassignment in processParams.Reassignments
            .OrderBy(reassignment => reassignment.Kind == ReassignmentKind.IndexReowned ? 0 : 1)
            .ThenBy(reassignment => reassignment.DeviceAcronym, StringComparer.OrdinalIgnoreCase)
            .ThenBy(reassignment => reassignment.MapType, StringComparer.OrdinalIgnoreCase)
            .ThenBy(reassignment => reassignment.DNPIndex))
        {
            writer.Write(Common.EscapeCSVField(reassignment.DeviceAcronym));
            writer.Write(',');
            writer.Write(Common.EscapeCSVField(reassignment.MapType));
            writer.Write(',');
            writer.Write(reassignment.DNPIndex);
            writer.Write(',');
            // A negative PreviousDNPIndex is written as an empty field instead of the number.
            writer.Write(reassignment.PreviousDNPIndex < 0 ? string.Empty : reassignment.PreviousDNPIndex.ToString());
            writer.Write(',');
            writer.Write(reassignment.PreviousPointID);
            writer.Write(',');
            writer.Write(reassignment.CurrentPointID);
            writer.Write(',');
            writer.Write(Common.EscapeCSVField(reassignment.PointTag));
            writer.Write(',');
            writer.WriteLine(reassignment.Kind);
        }
    }

    /// <summary>
    /// Every device that's no longer in the CSV export this run, with the configured action applied.
    /// </summary>
    private static void WriteOrphansCSV(string path, ProcessParameters processParams)
    {
        using StreamWriter writer = new(path);
        writer.WriteLine("DeviceAcronym,Name,WasEnabled,MeasurementCount,Action");

        foreach (OrphanDevice orphan in processParams.Orphans)
        {
            writer.Write(Common.EscapeCSVField(orphan.Acronym));
            writer.Write(',');
            writer.Write(Common.EscapeCSVField(orphan.Name));
            writer.Write(',');
            writer.Write(orphan.WasEnabled);
            writer.Write(',');
            writer.Write(orphan.MeasurementCount);
            writer.Write(',');
            writer.WriteLine(orphan.Action);
        }
    }

    /// <summary>
    /// A flat log of every non-fatal problem the run encountered, in the order they were reported.
    /// </summary>
    private static void WriteWarnings(string path, ProcessParameters processParams, DateTime runTime)
    {
        using StreamWriter writer = new(path);
        writer.WriteLine($"DNP3ConfigLoader warnings — generated {runTime:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine(new string('=', 80));
        writer.WriteLine();
        // The header records the settings that govern orphan handling and the export path used, so
        // the log can be read on its own without the settings file.
        writer.WriteLine($"OrphanHandling: {processParams.Settings.OrphanHandling}");
        writer.WriteLine($"MaxOrphanDeviceRemovalPercent: {processParams.Settings.MaxOrphanDeviceRemovalPercent:F1}");
        writer.WriteLine($"CIMExportFilePath: {processParams.Settings.CIMExportFilePath}");
        writer.WriteLine();
        writer.WriteLine($"Warnings ({processParams.Warnings.Count:N0}):");

        foreach (string warning in processParams.Warnings)
        {
            writer.WriteLine($"  - {warning}");
        }
    }

    /// <summary>
    /// The end-of-run summary printed after the reports are written.
    /// </summary>
    private static void WriteSummary(ProcessParameters processParams)
    {
        int measurementsCreated = processParams.MeasurementActions.Count(entry => entry.Action == TableOperations.TableAction.Created);
        int measurementsUpdated = processParams.MeasurementActions.Count(entry => entry.Action == TableOperations.TableAction.Updated);
        int measurementsUnchanged = processParams.MeasurementActions.Count(entry => entry.Action == TableOperations.TableAction.None);
        int measurementsDisabled = processParams.MeasurementActions.Count(entry => entry.Action == TableOperations.TableAction.Disabled);
        int measurementsDeleted = processParams.MeasurementActions.Count(entry => entry.Action == TableOperations.TableAction.Deleted);
        int measurementsOrphaned = processParams.MeasurementActions.Count(entry => entry.Action == TableOperations.TableAction.Orphaned);
        // These kind strings must match the values compared in the sort in WriteReassignmentsCSV.
        int indexesReowned = processParams.Reassignments.Count(reassignment => reassignment.Kind == ReassignmentKind.IndexReowned);
        int indexesMoved = processParams.Reassignments.Count(reassignment => reassignment.Kind == ReassignmentKind.IndexMoved);

        Console.WriteLine();
        Console.WriteLine("Run summary:");
        Console.WriteLine($"    Measurements created:   {measurementsCreated:N0}");
        Console.WriteLine($"    Measurements updated:   {measurementsUpdated:N0}");
        Console.WriteLine($"    Measurements unchanged: {measurementsUnchanged:N0}");

        // Disabled and deleted counts print only when nonzero.
        if (measurementsDisabled > 0)
            Console.WriteLine($"    Measurements disabled:  {measurementsDisabled:N0}");
        if (measurementsDeleted > 0)
            Console.WriteLine($"    Measurements deleted:   {measurementsDeleted:N0}");

        Console.WriteLine($"    Orphaned devices:       {processParams.Orphans.Count:N0}");
        // Only IndexMoved rows are counted here. IndexReowned rows get their own warning below.
        Console.WriteLine($"    DNP3 indexes re-homed:  {indexesMoved:N0}");

        // The notice names OrphanHandling=Leave as the reason these measurements stayed in place.
        if (measurementsOrphaned > 0)
        {
            Console.WriteLine();
            Console.WriteLine($"    NOTICE: {measurementsOrphaned:N0} measurement(s) are no longer referenced by the source data and were");
            Console.WriteLine("            left in place (OrphanHandling=Leave). They are listed as \"Orphaned\" in the");
            Console.WriteLine("            measurements report; set OrphanHandling to Disable or Delete to act on them.");
        }

        if (indexesReowned > 0)
        {
            Console.WriteLine();
            Console.WriteLine($"    WARNING: {indexesReowned:N0} DNP3 index(es) now resolve to a different point than the mapping files");
            Console.WriteLine("             currently deployed. Review the reassignments report before deploying:");
            Console.WriteLine("             history recorded against those points spans two different signals.");
        }

        // The message prints only when there are no reassignments of either kind.
        if (processParams.Reassignments.Count == 0)
        {
            Console.WriteLine("    No mapping changes -- deployed XML files are already current");
        }
    }
}
