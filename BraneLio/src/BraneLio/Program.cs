/*
 * Starts the WinForms app: applies global settings, allows one instance per session through a
 * named mutex, initializes the theme, routes unhandled exceptions to a message box and runs
 * MainForm until it closes.
 */
using BraneLio.Forms;
using BraneLio.UI;

namespace BraneLio;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();

        // isFirst is false when another process already owns this name in the per-session Local
        // namespace, so a second launch only shows a notice and exits.
        using var singleInstance = new Mutex(true, @"Local\BraneLio.v4.SingleInstance", out var isFirst);
        if (!isFirst)
        {
            MessageBox.Show("Mirrored.to Uploader is already running.\n\n" +
                            "Look for its icon in the system tray (bottom-right of the taskbar).",
                "Mirrored.to Uploader", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        Theme.Init();

        // Catch UI-thread and background-thread exceptions centrally.
        Application.ThreadException += (_, e) => ShowFatal(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => ShowFatal(e.ExceptionObject as Exception);

        Application.Run(new MainForm());
        // Keeps the mutex referenced until Run returns, so this instance owns it for the whole UI
        // lifetime.
        GC.KeepAlive(singleInstance);
    }

    private static void ShowFatal(Exception? ex)
    {
        try
        {
            MessageBox.Show("Something went wrong:\n\n" + (ex?.Message ?? "Unknown error"),
                "Mirrored.to Uploader", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch
        {
            // ignore
        }
    }
}
