using Gemstone.Timeseries.Adapters;

namespace SeldeRex;

/// <summary>
/// Base of the SCADA calcs that run as filter adapters; CalcLoader writes their rows to CustomFilterAdapter.
/// </summary>
public abstract class SCADAFilterBase : FilterAdapterBase, ISCADACalc
{
    public abstract IReadOnlyList<string> EMSNames { get; }

    public abstract int MinimumArgumentCount { get; }

    public virtual int MaximumArgumentCount => MinimumArgumentCount;

    public virtual bool IsSingleton => false;

    public virtual string SingletonConnectionStringTemplate => string.Empty;

    public abstract IReadOnlyList<ArgumentSlot> GetArgumentLayout(int populatedSlotCount);
}
