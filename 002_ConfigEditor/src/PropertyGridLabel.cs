namespace ConfigEditor;

using System.Reflection;

/// <summary>
/// Reads and sets the property grid's name/value column split.
/// </summary>
/// <remarks>
/// The split is reached through the grid's internal members by reflection;
/// the label width may be exposed as a property or only as a private field,
/// so whichever is present is used.
/// </remarks>
internal static class PropertyGridLabel
{
    /// <summary>
    /// The members used below are all non-public instance members of Windows Forms internals, so
    /// their names may differ between framework builds, which is why two spellings are tried for
    /// each.
    /// </summary>
    private const BindingFlags NonPublicInstance = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>Finds the grid's internal grid view (<c>_gridView</c>).</summary>
    private static Control? GetGridView(PropertyGrid grid)
        => (typeof(PropertyGrid).GetField("_gridView", NonPublicInstance)
            ?? typeof(PropertyGrid).GetField("gridView", NonPublicInstance))
            ?.GetValue(grid) as Control;

    /// <summary>
    /// Sets the name-column splitter from a <paramref name="ratio"/> of the grid
    /// width.
    /// </summary>
    /// <param name="grid"><see cref="PropertyGrid"/> whose splitter is set.</param>
    /// <param name="ratio">Fraction of the grid width used by the name column.</param>
    public static void SetRatio(PropertyGrid grid, double ratio)
    {
        try
        {
            // A zero or negative width would make the ratio meaningless, so the split is left
            // alone until the grid has been laid out.
            if (GetGridView(grid) is not { } view || view.Width <= 0)
                return;

            // For example, a 400-pixel view at a ratio of 0.35 puts the splitter at 140 pixels.
            int width = (int)Math.Round(view.Width * ratio);

            // MoveSplitterTo, which is what dragging the splitter calls
            view.GetType().GetMethod("MoveSplitterTo", NonPublicInstance)
                ?.Invoke(view, [width]);
        }
        catch
        {
            // ignored - cosmetic only
        }
    }

    /// <summary>
    /// The name-column width as a fraction of the grid width, or null if it
    /// cannot be resolved.
    /// </summary>
    /// <param name="grid"><see cref="PropertyGrid"/> whose splitter is read.</param>
    public static double? GetRatio(PropertyGrid grid)
    {
        try
        {
            if (GetGridView(grid) is not { } view || view.Width <= 0)
                return null;

            int? width = GetLabelWidth(view);

            // For example, a 140-pixel label in a 400-pixel view gives 0.35; a width of zero or
            // less, or one that cannot be found, gives null so the caller keeps its own default.
            return width is > 0 ? width.Value / (double)view.Width : null;
        }
        catch
        {
            return null;
        }
    }

    private static int? GetLabelWidth(Control view)
    {
        Type type = view.GetType();

        object? value = (type.GetProperty("LabelWidth", NonPublicInstance)
            ?? type.GetProperty("InternalLabelWidth", NonPublicInstance))
            ?.GetValue(view);

        switch (value)
        {
            // Exposed through a property
            case int labelWidth:
                return labelWidth;

            // Otherwise read the private field behind it
            default:
                {
                    object? field = (type.GetField("_labelWidth", NonPublicInstance)
                            ?? type.GetField("labelWidth", NonPublicInstance))
                            ?.GetValue(view);

                    // Null is returned when neither the property nor the field yields an int.
                    return field is int px ? px : null;
                }
        }
    }
}
