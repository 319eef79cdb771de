/*
 * Summary record of one orphaned device: identity, prior enabled state, measurement count and the
 * applied action as text.
 */
namespace DNP3ConfigLoader;

public class OrphanDevice {
    public string Acronym { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool WasEnabled { get; set; }
    public int MeasurementCount { get; set; }
    public string Action { get; set; } = string.Empty;
}
