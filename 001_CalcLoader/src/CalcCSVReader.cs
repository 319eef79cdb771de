namespace CalcLoader;

/// <summary>
/// Reads the calc CSV (e.g. "Calc_config_from_CIM.csv"): a header row, then one line per calc argument. Columns,
/// found by header name (case and surrounding spaces ignored, any others ignored):
/// <list type="bullet">
///   <item><c>Calculation mrid</c>, <c>EMS Name</c> — the calculation the line belongs to; consecutive lines
///         with the same pair form its block.</item>
///   <item><c>mridArgument</c> — the argument's mrid.</item>
///   <item><c>PathnameArgument</c> — its CIM pathname, ending in the "A###" slot suffix, or an
///         "Accumulator | circuit" pathname.</item>
///   <item><c>SCADAMOMCompositeIdArgument</c> — the SCADA composite ID of the point it reads or writes.</item>
///   <item><c>ValueArgument</c> — a constant's value; a line with one is a constant.</item>
///   <item><c>Nominal kVArgument</c> — the input's nominal kV.</item>
/// </list>
/// A line whose argument columns are all blank is an unpopulated slot: it keeps its place in the block but is
/// not among the row's populated slots.
/// </summary>
public static class CalcCSVReader
{
    public static List<CalcRow> ReadAll(string path)
    {
        string[] lines = File.ReadAllLines(path);

        if (lines.Length == 0)
            throw new InvalidDataException($"{path} is empty — no header row.");

        string[] header = Common.ParseCSVLine(lines[0]);

        int Column(string name)
        {
            int index = Array.FindIndex(header, column => string.Equals(column.Trim(), name, StringComparison.OrdinalIgnoreCase));
            return index >= 0 ? index : throw new InvalidDataException($"{path} header is missing required column \"{name}\".");
        }

        int[] columns = [Column("Calculation mrid"), Column("EMS Name"), Column("mridArgument"), Column("PathnameArgument"), Column("SCADAMOMCompositeIdArgument"), Column("ValueArgument"), Column("Nominal kVArgument")];
        List<CalcRow> rows = [];
        CalcRow? row = null;
        int blockIndex = 0;

        for (int i = 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i]))
                continue;

            string[] fields = Common.ParseCSVLine(lines[i]);
            string[] values = columns.Select(column => column < fields.Length ? fields[column] : string.Empty).ToArray();

            // A new block starts where the calculation mrid or EMS name changes
            if (row is null || row.CalculationMrid != values[0] || row.EMSName != values[1])
            {
                row = new CalcRow { LineNumber = i + 1, CalculationMrid = values[0], EMSName = values[1] };
                rows.Add(row);
                blockIndex = 0;
            }

            blockIndex++;

            if (values.Skip(2).Take(4).All(string.IsNullOrEmpty))
                continue;

            row.PopulatedSlots.Add(new CalcSlot
            {
                CSVBlockIndex = blockIndex,
                Mrid = values[2],
                Pathname = values[3],
                CompositeID = string.IsNullOrEmpty(values[4]) ? null : values[4],
                ConstantValue = values[5],
                NominalKV = values[6]
            });
        }

        return rows;
    }
}
