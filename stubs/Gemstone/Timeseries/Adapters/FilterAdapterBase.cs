// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
namespace Gemstone.Timeseries.Adapters;

/// <summary>
/// Filter adapter: sees the inputs it subscribes to in the host's stream before they are routed on.
/// </summary>
public abstract class FilterAdapterBase : AdapterBase
{
}
