namespace ConfigEditor;

/// <summary>
/// A read only text box that displays program output. Output can be colored per stream
/// (standard output versus standard error) and is wired to the launched process through
/// <see cref="ProcessRunner"/>.
/// </summary>
public sealed class ConsoleOutputBox : RichTextBox
{
    #region [ Members ]

    // Sets the console color scheme.
    private ConsoleColors m_colors;

    // Indicates if the attached process writes to standard output.
    private bool m_storeStandardOutput;

    // Indicates if the attached process writes to standard error.
    private bool m_storeStandardError;

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Applies the console settings: output scope, colors, font, word wrap and the
    /// initial content.
    /// </summary>
    /// <param name="settings">The output window settings.</param>
    public void Configure(ConsoleSettings settings)
    {
        // A null setting and any unrecognized value both fall to the default branch, so both
        // streams are stored unless exactly one is named; an earlier call's scope is dropped.
        m_storeStandardOutput = m_storeStandardError = false;

        switch ((settings.CaptureOutput ?? "both").Trim().ToLowerInvariant())
        {
            case "standard":
            case "standardoutput":
                m_storeStandardOutput = true;
                break;
            case "error":
            case "standarderror":
                m_storeStandardError = true;
                break;
            default:
                m_storeStandardOutput = true;
                m_storeStandardError = true;
                break;
        }

        // Colors are applied after the stream flags, but they don't depend on them; this only sets
        // the scheme used by later appends.
        ApplyColors(settings);

        WordWrap = settings.WordWrap;

        try
        {
            // The Font constructor throws for an unusable family or a non-positive size, which
            // leaves the existing font in place.
            Font = new Font(settings.FontFamily, settings.FontSize);
        }
        catch
        {
            // Keep the default console font if the configured one is unavailable.
        }

        // An empty or null initial text keeps whatever the box already contains instead of
        // clearing it.
        if (!string.IsNullOrEmpty(settings.InitialText))
        {
            Clear();
            AppendText(settings.InitialText);
        }
    }

    /// <summary>
    /// Appends a line of program output, coloring it for the given output stream.
    /// </summary>
    /// <param name="text">The line of text to append.</param>
    /// <param name="stream">The stream the text originated from.</param>
    public void AppendLine(string? text, OutputStream stream)
    {
        // A line from a stream that was not selected for capture is dropped before any selection
        // or color change.
        if (!m_storeStandardOutput && stream == OutputStream.StandardOutput)
            return;

        if (!m_storeStandardError && stream == OutputStream.StandardError)
            return;

        string line = text ?? string.Empty;
        bool changeColor = m_colors.DifferentColors;

        // Moving the selection to the end first makes the new color apply only to the text
        // appended next, not to existing text.
        if (changeColor)
        {
            Select(TextLength, TextLength);
            SelectionColor = stream == OutputStream.StandardError ? m_colors.ErrorForecolor : m_colors.OutputForecolor;
        }

        AppendText(line + Environment.NewLine);

        // The color is reset to the output color so that typed or later uncolored text does not
        // inherit the error color.
        if (changeColor)
            SelectionColor = m_colors.OutputForecolor;

        ScrollToCaret();
    }

    private void ApplyColors(ConsoleSettings settings)
    {
        if (settings.UseTheme)
        {
            // A null theme name counts as "dark", which maps to the dark blue scheme, not the Dark
            // default of an unknown name.
            switch (settings.ThemeColor?.Trim().ToLowerInvariant() ?? "dark")
            {
                case "lightbluetheme":
                    m_colors = ConsoleColors.LightBlue;
                    break;
                case "redtheme":
                    m_colors = ConsoleColors.Red;
                    break;
                case "darkbluetheme":
                    m_colors = ConsoleColors.DarkBlue;
                    break;
                case "blacktheme":
                    m_colors = ConsoleColors.Black;
                    break;
                case "grayscaletheme":
                    m_colors = ConsoleColors.GrayScale;
                    break;
                // The short names are aliases: "lights", "twilight", "dark" and "coalmine" pick
                // the same schemes as the four theme names above.
                case "lights":
                    m_colors = ConsoleColors.LightBlue;
                    break;
                case "twilight":
                    m_colors = ConsoleColors.Red;
                    break;
                case "dark":
                    m_colors = ConsoleColors.DarkBlue;
                    break;
                case "coalmine":
                    m_colors = ConsoleColors.Black;
                    break;
                default:
                    m_colors = ConsoleColors.Dark;
                    break;
            }
        }
        else
        {
            // With themes off, each color falls back on its own, so a missing error color gives
            // white, the same as normal output.
            m_colors = new ConsoleColors(
                ToColor(settings.BackColor, Color.Black),
                ToColor(settings.ForeColor, Color.White),
                ToColor(settings.OutputForeColor, Color.White),
                ToColor(settings.ErrorForeColor, Color.White));
        }

        BackColor = m_colors.Backcolor;
        ForeColor = m_colors.OutputForecolor;
    }

    private static Color ToColor(string? value, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;

        try
        {
            string name = value.Trim();

            if (name.StartsWith('#'))
                return ColorTranslator.FromHtml(name);

            Color color = Color.FromName(name);

            // Color.FromName returns an empty color with alpha 0 for an unknown name, so alpha 0
            // means "not found" unless transparent was asked for.
            return color.A == 0 && !string.Equals(name, "transparent", StringComparison.OrdinalIgnoreCase) ? fallback : color;
        }
        catch
        {
            // A malformed "#" value makes FromHtml throw; the fallback is used then too.
            return fallback;
        }
    }

    #endregion
}
