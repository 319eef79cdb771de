/*
 * Pairs a measurement with its DNP index and source; ID reads the measurement's PointID.
 */
namespace DNP3ConfigLoader;

public class IndexMapping {
    public string Source { get; set; } = string.Empty;

    public int ID {
        get => Measurement.PointID;
    }

    public Measurement Measurement { get; set; }

    public int Index { get; set; }
}
