namespace SeldeRex;

/// <summary>
/// A SCADA calc as CalcLoader discovers it: the EMS names it answers to, how many CSV argument slots a row
/// may populate, and the layout of those slots.
/// </summary>
public interface ISCADACalc : IDisposable
{
    IReadOnlyList<string> EMSNames { get; }

    int MinimumArgumentCount { get; }

    int MaximumArgumentCount { get; }

    /// <summary>True when the calc's Repeatable inputs may be paired in any order.</summary>
    bool CommutativeVariableInputs => false;

    /// <summary>Measurements the calc uses or makes beyond its argument slots; null when there are none.</summary>
    IReadOnlyList<AdditionalParameter>? AdditionalParameters => null;

    /// <summary>Adapter types that run beside this calc.</summary>
    IReadOnlyList<Type> CompanionAdapters => [];

    /// <summary>True when one adapter of this calc runs for the whole system rather than one per CSV row.</summary>
    bool IsSingleton { get; }

    /// <summary>The connection string of the singleton's one adapter.</summary>
    string SingletonConnectionStringTemplate { get; }

    /// <summary>
    /// The argument slots of a row that populates <paramref name="populatedSlotCount"/> of them; throws when the
    /// calc takes no such row.
    /// </summary>
    IReadOnlyList<ArgumentSlot> GetArgumentLayout(int populatedSlotCount);
}
