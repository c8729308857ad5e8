/// <summary>
/// Sets process-wide WinForms defaults: visual styles, GDI text rendering, system-aware DPI scaling
/// and a 9.5-point Segoe UI font.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
        Application.SetDefaultFont(new Font(new FontFamily("Segoe UI"),
                                            9.5f, FontStyle.Regular, GraphicsUnit.Point));
    }
}
