using SeldeRex;

namespace CalcLoader;

/// <summary>
/// The metadata of one <see cref="ISCADACalc"/> type, read once by <see cref="ISCADACalcDiscovery"/>.
/// </summary>
public sealed class CalcDefinition
{
    public required Type ImplementationType { get; init; }
    public required string AssemblyQualifiedTypeName { get; init; }
    public required IReadOnlyList<string> EMSNames { get; init; }
    public int MinimumArgumentCount { get; init; }
    public int MaximumArgumentCount { get; init; }
    public bool CommutativeVariableInputs { get; init; }
    public IReadOnlyList<AdditionalParameter>? AdditionalParameters { get; init; }
    public IReadOnlyList<Type> CompanionAdapters { get; init; } = [];
    public bool IsSingleton { get; init; }
    public string SingletonConnectionStringTemplate { get; init; } = string.Empty;
    public bool IsFilterAdapter { get; init; }

    /// <summary>
    /// A new instance of the calc type; the caller disposes it.
    /// </summary>
    public ISCADACalc CreateInstance() => (ISCADACalc)Activator.CreateInstance(ImplementationType)!;

    /// <summary>
    /// The calc's argument slots for a row populating <paramref name="populatedSlotCount"/> of them, from a
    /// fresh instance.
    /// </summary>
    public IReadOnlyList<ArgumentSlot> GetArgumentLayout(int populatedSlotCount)
    {
        using ISCADACalc calc = CreateInstance();
        return calc.GetArgumentLayout(populatedSlotCount);
    }
}
