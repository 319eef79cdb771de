namespace ConfigEditor;

/// <summary>
/// A console box color scheme: background, text, standard output and standard error colors.
/// </summary>
public readonly record struct ConsoleColors(Color Backcolor, Color Forecolor, Color OutputForecolor, Color ErrorForecolor)
{
    public static ConsoleColors Dark => new(Color.FromArgb(30, 30, 30), Color.Gainsboro, Color.Gainsboro, Color.Tomato);
    public static ConsoleColors LightBlue => new(Color.AliceBlue, Color.Black, Color.Navy, Color.Red);
    public static ConsoleColors Red => new(Color.Maroon, Color.White, Color.White, Color.Yellow);
    public static ConsoleColors DarkBlue => new(Color.MidnightBlue, Color.White, Color.White, Color.Salmon);
    public static ConsoleColors Black => new(Color.Black, Color.LightGray, Color.LightGray, Color.Red);
    public static ConsoleColors GrayScale => new(Color.Black, Color.White, Color.Silver, Color.White);

    /// <summary>True when errors are shown in another color than standard output.</summary>
    public bool DifferentColors => OutputForecolor != ErrorForecolor;
}
