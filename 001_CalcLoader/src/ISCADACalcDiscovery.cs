using SeldeRex;
using System.Reflection;

namespace CalcLoader;

/// <summary>
/// Scans the SeldeRex assembly and builds the runtime registry of <see cref="CalcDefinition"/>
/// entries that the preprocessor uses to recognize calc EMS names in source CSVs.
///
/// Discovery is reflection-driven and fully generic: the preprocessor does not reference any
/// individual CalcAdapter class directly, so adding a new calc requires no edits here — only a
/// new class that implements <see cref="ISCADACalc"/> with a public parameterless constructor.
///
/// All-or-nothing: if any candidate fails to instantiate, has no EMS names, or claims an EMS
/// name already taken by another candidate, <see cref="Discover"/> throws an
/// <see cref="InvalidOperationException"/> listing every problem in a single pass rather than
/// stopping at the first one.
/// </summary>
public static class ISCADACalcDiscovery
{
    /// <summary>
    /// Enumerates every type in the assembly that implements <see cref="ISCADACalc"/>,
    /// instantiates it once to read its metadata, and registers every EMS name it declares.
    /// </summary>
    /// <param name="allDefinitions">The full list of discovered calc definitions, in the order
    /// the assembly's <see cref="Assembly.GetTypes"/> returns them.</param>
    /// <returns>A read-only map of EMS name to its owning <see cref="CalcDefinition"/>. EMS
    /// name matching is case-insensitive.</returns>
    /// <exception cref="InvalidOperationException">Thrown when discovery finds any problem
    /// (missing constructor, constructor failure, empty EMS-name list, or a duplicate EMS
    /// name across types), listing every such problem rather than stopping at the first.
    /// </exception>
    public static IReadOnlyDictionary<string, CalcDefinition> Discover(out IReadOnlyList<CalcDefinition> allDefinitions)
    {
        Assembly calcAssembly = typeof(ISCADACalc).Assembly;

        // Abstract types and interfaces are left out because they cannot be instantiated. Every
        // other assignable type must pass the checks below or the whole call fails.
        IReadOnlyList<Type> calcTypes = calcAssembly.GetTypes()
            .Where(type => !type.IsAbstract && !type.IsInterface && typeof(ISCADACalc).IsAssignableFrom(type))
            .ToList();

        List<CalcDefinition> definitions = [];
        Dictionary<string, CalcDefinition> byEMSName = new(StringComparer.OrdinalIgnoreCase);
        List<string> problems = [];

        foreach (Type type in calcTypes)
        {
            // Only public instance constructors count, so a type with only a non-public one is
            // reported here rather than skipped.
            if (type.GetConstructor(Type.EmptyTypes) is null)
            {
                problems.Add($"ISCADACalc type {type.FullName} is missing a public parameterless constructor.");
                continue;
            }

            ISCADACalc prototype;

            try
            {
                // The prototype is built once to read its metadata and is not kept in the
                // definition.
                prototype = (ISCADACalc)type.GetConstructor(Type.EmptyTypes)!.Invoke(null);
            }
            catch (Exception ex)
            {
                problems.Add($"ISCADACalc type {type.FullName} failed during construction: {ex.Message}");
                continue;
            }

            IReadOnlyList<string> emsNames = prototype.EMSNames;

            if (emsNames is null || emsNames.Count == 0)
            {
                problems.Add($"ISCADACalc type {type.FullName} does not expose any EMS names.");
                continue;
            }

            // The definition is built and listed even if one of its names turns out to be a
            // duplicate below. That case still fails the whole call.
            CalcDefinition definition = new()
            {
                ImplementationType = type,
                AssemblyQualifiedTypeName = type.FullName ?? type.Name,
                EMSNames = emsNames,
                MinimumArgumentCount = prototype.MinimumArgumentCount,
                MaximumArgumentCount = prototype.MaximumArgumentCount,
                CommutativeVariableInputs = prototype.CommutativeVariableInputs,
                AdditionalParameters = prototype.AdditionalParameters,
                CompanionAdapters = prototype.CompanionAdapters,
                IsSingleton = prototype.IsSingleton,
                SingletonConnectionStringTemplate = prototype.SingletonConnectionStringTemplate,
                // Filter adapters are marked by their base class rather than inferred by name.
                IsFilterAdapter = prototype is SCADAFilterBase
            };

            definitions.Add(definition);

            foreach (string emsName in emsNames)
            {
                // Matching ignores case, so "Sum" and "SUM" from different types collide. A name
                // repeated within one type's own list is also reported, naming that type twice.
                if (byEMSName.TryGetValue(emsName, out CalcDefinition? existing))
                {
                    problems.Add($"Duplicate EMS name \"{emsName}\": claimed by both {existing.ImplementationType.FullName} and {type.FullName}.");
                    continue;
                }

                byEMSName[emsName] = definition;
            }
        }

        // The out parameter is assigned only on success, so callers never see a partial registry.
        if (problems.Count > 0)
            throw new InvalidOperationException("ISCADACalc discovery failed:\n  - " + string.Join("\n  - ", problems));

        allDefinitions = definitions;

        return byEMSName;
    }
}
