namespace ConfigEditor;

/// <summary>Identifies which of a child process's standard streams to display.</summary>
public enum OutputStream
{
    /// <summary>
    /// Standard output is the first member, so it is the default value of this enum.
    /// </summary>
    StandardOutput,
    StandardError
}
