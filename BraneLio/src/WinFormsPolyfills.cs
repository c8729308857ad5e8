using System.Runtime.InteropServices;

// Beside ApplicationConfiguration, in the global namespace, so its calls find these members.

/// <summary>The DPI modes of newer Windows Forms; .NET Framework 4.8 has no such type.</summary>
internal enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
}

/// <summary>
/// .NET Framework 4.8 lacks Application.SetHighDpiMode and Application.SetDefaultFont; these static
/// extension members fill them so ApplicationConfiguration keeps the modern calls.
/// </summary>
internal static class WinFormsPolyfills
{
    /// <summary>The font given to SetDefaultFont; Theme.Init builds its fonts from it.</summary>
    public static Font? DefaultFont { get; private set; }

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    extension(Application)
    {
        public static void SetHighDpiMode(HighDpiMode mode)
        {
            // Per-process DPI awareness exists on Windows only.
            if (mode == HighDpiMode.SystemAware && Environment.OSVersion.Platform == PlatformID.Win32NT)
                SetProcessDPIAware();
        }

        public static void SetDefaultFont(Font font) => DefaultFont = font;
    }
}
