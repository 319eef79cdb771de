/*
 * Report row describing one changed mapping slot for a device, with old and new point IDs and the
 * kind of change.
 */
namespace DNP3ConfigLoader;

public class MappingReassignment {
    public string DeviceAcronym { get; set; } = string.Empty;
    public string MapType { get; set; } = string.Empty;
    public int DNPIndex { get; set; }
    public int PreviousPointID { get; set; }
    public int CurrentPointID { get; set; }
    /// <summary>
    /// Stays -1 except for index moves, where it holds the old index.
    /// </summary>
    public int PreviousDNPIndex { get; set; } = -1;
    public string PointTag { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
}
