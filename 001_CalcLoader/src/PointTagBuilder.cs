using SeldeRex;
using Gemstone.Numeric.EE;

namespace CalcLoader;

/// <summary>
/// Builds compact, unique PointTags and SignalReferences for the
/// Measurements the loader creates.
/// </summary>
public static class PointTagBuilder
{
    /// <summary>
    /// Builds the PointTag for an output analog: prefers the device
    /// <c>PointTagTemplate</c>-based tag when one can be built and
    /// reserved; falls back to the function-name + slot short-token form
    /// otherwise.
    /// </summary>
    public static string BuildForAnalog(string pathname, string compositeID, ArgumentSlot slot, string mrid, string pointTagTemplate, HashSet<string> knownPointTags, Dictionary<string, string> ownerByPointTag)
    {
        // A null result means the template does not apply; the function-name form below is then
        // used instead.
        string formattedTag = TryBuildFormattedTag(compositeID, pointTagTemplate);

        // The templated tag is only used when it is free or already owned by this mrid; otherwise
        // the fallback form is built instead of adding a suffix to the templated tag.
        if (!string.IsNullOrEmpty(formattedTag) && TryReserveExact(formattedTag, mrid, knownPointTags, ownerByPointTag))
            return formattedTag;

        // Falls back to the cleaned CompositeID when the pathname yields no usable function name,
        // so the candidate never starts out empty unless both inputs clean to empty.
        string functionName = Common.GetCleanIdentifier(Common.StripFunctionTail(pathname));

        if (string.IsNullOrEmpty(functionName))
            functionName = Common.GetCleanIdentifier(compositeID);

        string shortSlotToken = Common.GetCleanIdentifier(slot.ShortToken);

        // An empty slot token drops the separator, so a slot without a short token gets the bare
        // function name rather than a trailing underscore.
        string candidate = string.IsNullOrEmpty(shortSlotToken) ? functionName : $"{functionName}_{shortSlotToken}";

        return EnsureUnique(candidate, mrid, knownPointTags, ownerByPointTag);
    }

    /// <summary>
    /// Substitutes the cleaned device acronym embedded in <paramref name="compositeID"/>
    /// into <paramref name="pointTagTemplate"/>'s <c>{0}</c> placeholder and
    /// appends the cleaned CompositeID with its dots replaced by underscores.
    /// Returns <c>null</c> when the template doesn't apply (empty inputs, missing
    /// <c>'.'</c> separator, or any component cleans to empty).
    /// </summary>
    private static string TryBuildFormattedTag(string compositeID, string pointTagTemplate)
    {
        if (string.IsNullOrEmpty(compositeID) || pointTagTemplate is null)
            return null;

        int dotIndex = compositeID.IndexOf('.');

        // An index of zero means the CompositeID starts with a dot and has no device prefix, so it
        // is treated the same as having no dot at all.
        if (dotIndex <= 0)
            return null;

        string cleanPrefix = Common.GetCleanIdentifier(compositeID[..dotIndex]);

        if (string.IsNullOrEmpty(cleanPrefix))
            return null;

        // The template is expected to hold a {0} placeholder; the formatted result is cleaned
        // again because the template text may add characters the identifier rules reject.
        string formattedPrefix = Common.GetCleanIdentifier(string.Format(pointTagTemplate, cleanPrefix));
        // The tail keeps the whole CompositeID, prefix included, so "DEV1.P5" becomes "DEV1_P5"
        // after the formatted prefix.
        string normalizedTail = Common.GetCleanIdentifier(compositeID.Replace('.', '_'));

        if (string.IsNullOrEmpty(formattedPrefix) || string.IsNullOrEmpty(normalizedTail))
            return null;

        return $"{formattedPrefix}.{normalizedTail}";
    }

    /// <summary>
    /// Builds the PointTag for a synthetic constant-input analog row,
    /// surfacing it under the calc's own family with an explicit
    /// <c>_CONSTnnn</c> marker.
    /// </summary>
    public static string BuildForConstant(string calcMrid, string emsName, int csvBlockIndex, HashSet<string> knownPointTags, Dictionary<string, string> ownerByPointTag)
    {
        string cleanEms = Common.GetCleanIdentifier(emsName);
        // Only the first eight characters of the mrid are used, upper-cased; for example
        // "ab12cd34ef" gives "AB12CD34", and a null or empty mrid gives "UNKNOWN".
        string mridPrefix = string.IsNullOrEmpty(calcMrid) ? "UNKNOWN" : calcMrid[..Math.Min(8, calcMrid.Length)].ToUpperInvariant();
        // The block index is padded to three digits, so block 7 gives "_CONST007"; indexes of 1000
        // or more simply print wider.
        string candidate = $"CALC_{cleanEms}_{mridPrefix}_CONST{csvBlockIndex:D3}";

        // The owner key combines mrid and block index, so each constant of the same calc owns its
        // own tag and re-runs get the same tag back.
        return EnsureUnique(candidate, $"{calcMrid}_{csvBlockIndex}", knownPointTags, ownerByPointTag);
    }

    private static string EnsureUnique(string candidate, string mrid, HashSet<string> knownPointTags, Dictionary<string, string> ownerByPointTag)
    {
        if (TryReserveExact(candidate, mrid, knownPointTags, ownerByPointTag))
            return candidate;

        // Without an mrid a random eight-character suffix is used, so the tag is not repeatable
        // between runs; with one, the first eight characters of the mrid are used.
        string mridSuffix = string.IsNullOrEmpty(mrid) ? Guid.NewGuid().ToString("N")[..8].ToUpperInvariant() : Common.GetCleanIdentifier(mrid[..Math.Min(8, mrid.Length)]);

        string withMrid = $"{candidate}_{mridSuffix}";

        if (TryReserveExact(withMrid, mrid, knownPointTags, ownerByPointTag))
            return withMrid;

        // Numbering starts at 2 because the suffix-free mrid form counts as the first attempt,
        // giving for example "X_AB12CD34_2", then "_3".
        for (int n = 2; n < int.MaxValue; n++)
        {
            string attempt = $"{withMrid}_{n}";

            if (TryReserveExact(attempt, mrid, knownPointTags, ownerByPointTag))
                return attempt;
        }

        throw new InvalidOperationException($"Unable to allocate unique PointTag starting from \"{candidate}\".");
    }

    /// <summary>
    /// Claims the PointTag if it is free; otherwise returns <c>true</c> only
    /// when its current owner is the requesting mrid. Doing the test and the
    /// claim in one place keeps two calcs from ending up with the same tag.
    /// </summary>
    private static bool TryReserveExact(string candidate, string mrid, HashSet<string> knownPointTags, Dictionary<string, string> ownerByPointTag)
    {
        // Add both tests and claims the tag, so a free tag is recorded as taken in the same step.
        if (knownPointTags.Add(candidate))
        {
            // Without an mrid the tag is claimed but gets no owner, so no later caller can
            // re-acquire it as its own.
            if (!string.IsNullOrEmpty(mrid))
                ownerByPointTag[candidate] = mrid;

            return true;
        }

        // Already in the set. Accept the reservation only when the same
        // calc is re-asking for its own tag.
        return !string.IsNullOrEmpty(mrid)
            && ownerByPointTag.TryGetValue(candidate, out string existingOwner)
            && string.Equals(existingOwner, mrid, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "DV[1-based-index-in-this-device]" for <see cref="SignalType.CALC"/> outputs,
    /// "AV[1-based-index-in-this-device]" for every other signal type.
    /// </summary>
    public static string BuildSignalReference(string deviceAcronym, SignalType signalType, int oneBasedIndex)
    {
        string prefix = signalType switch
        {
            // CALC is the discrete-control virtual output we emit.
            SignalType.CALC => "DV",
            _ => "AV",
        };

        // The index is not checked here; callers supply the next free 1-based value per device,
        // for example "DEV1" with CALC and 3 gives "DEV1-DV3".
        return $"{deviceAcronym}-{prefix}{oneBasedIndex}";
    }
}
