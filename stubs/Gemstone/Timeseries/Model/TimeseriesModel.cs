// Stand-in for the Gemstone library (not served by any registry): the namespace CalcLoader's Pass1 imports.
namespace Gemstone.Timeseries.Model;

/// <summary>
/// Time-series model types; none are called, the class only gives the namespace a member.
/// </summary>
public static class TimeseriesModel;
