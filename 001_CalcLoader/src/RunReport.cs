namespace CalcLoader;

/// <summary>
/// Writes the run's report files to <see cref="ProcessParameters.ReportDirectory"/>: one CSV per pass
/// (Pass1-*.csv … Pass4-*.csv), the measurement orphans CSV (Orphans-*.csv) and a warnings log (Warnings-*.log),
/// all stamped with the run's time to the second.
/// </summary>
public static class RunReport
{
    public static void Write(ProcessParameters processParameters, List<Pass1RowReport> pass1Reports, List<Pass2RowReport> pass2Reports, List<Pass3RowReport> pass3Reports, List<Pass4RowReport> pass4Reports, List<MeasurementOrphanReport> measurementOrphanReports, List<string> warnings)
    {
        DateTime runTime = DateTime.Now;
        string suffix = runTime.ToString("yyyyMMdd_HHmmss");

        Console.WriteLine();
        Console.WriteLine("Writing run report...");

        WriteCSV(processParameters, $"Pass1-{suffix}.csv", "LineNumber,CalculationMrid,EMSName,MeasurementsCreated,MeasurementsUpdated,MeasurementsSkipped,MeasurementsFailed,SlotsRejected,Warnings",
            pass1Reports.Select(report => new object?[] { report.LineNumber, report.CalculationMrid, report.EMSName, report.MeasurementsCreated, report.MeasurementsUpdated, report.MeasurementsSkipped, report.MeasurementsFailed, report.SlotsRejected, string.Join(" | ", report.Warnings) }));

        WriteCSV(processParameters, $"Pass2-{suffix}.csv", "LineNumber,CalculationMrid,EMSName,AdapterName,Action,Warnings",
            pass2Reports.Select(report => new object?[] { report.LineNumber, report.CalculationMrid, report.EMSName, report.AdapterName, report.Action, string.Join(" | ", report.Warnings) }));

        WriteCSV(processParameters, $"Pass3-{suffix}.csv", "AdapterName,Table,Mode,TableAction,MeasurementsAffected,Warnings",
            pass3Reports.Select(report => new object?[] { report.AdapterName, report.Table, report.Mode, report.TableAction, report.MeasurementsAffected, string.Join(" | ", report.Warnings) }));

        WriteCSV(processParameters, $"Pass4-{suffix}.csv", "LineNumber,PointTag,CompositeID,Mrid,Status,Action,OldValue,NewValue,ConflictingPointTag,ConflictingSource,Warnings",
            pass4Reports.Select(report => new object?[] { report.LineNumber, report.PointTag, report.CompositeID, report.Mrid, report.Status, report.Action, report.OldValue, report.NewValue, report.ConflictingPointTag, report.ConflictingSource, string.Join(" | ", report.Warnings) }));

        WriteCSV(processParameters, $"Orphans-{suffix}.csv", "Kind,PointTag,Mrid,Mode,TableAction,Warnings",
            measurementOrphanReports.Select(report => new object?[] { report.Kind, report.PointTag, report.Mrid, report.Mode, report.TableAction, string.Join(" | ", report.Warnings) }));

        string warningsPath = processParameters.ReportDirectory + $"Warnings-{suffix}.log";
        File.WriteAllLines(warningsPath, [$"CalcLoader warnings — generated {runTime:yyyy-MM-dd HH:mm:ss}", $"CalcCSVFilePath: {processParameters.Settings.CalcCSVFilePath}",
            $"OrphanHandling: {processParameters.Settings.OrphanHandling}", $"Warnings ({warnings.Count:N0}):", .. warnings.Select(warning => $"  - {warning}")]);
        Console.WriteLine($"    {warningsPath} ({warnings.Count:N0} warnings)");
    }

    private static void WriteCSV(ProcessParameters processParameters, string fileName, string header, IEnumerable<object?[]> rows)
    {
        string path = processParameters.ReportDirectory + fileName;
        List<string> lines = [header, .. rows.Select(row => string.Join(",", row.Select(value => Escape(value?.ToString() ?? string.Empty))))];

        File.WriteAllLines(path, lines);
        Console.WriteLine($"    {path} ({lines.Count - 1:N0} rows)");
    }

    // Quotes a field holding a comma, quote or line break, doubling its quotes
    private static string Escape(string value) =>
        value.IndexOfAny([',', '"', '\r', '\n']) < 0 ? value : $"\"{value.Replace("\"", "\"\"")}\"";
}
