using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace TalleTec;

internal static class Program
{
    private const string MutexName = "Local\\Netbench.SingleInstance";
    private const string ShowEventName = "Local\\Netbench.ShowWindow";

    [STAThread]
    private static void Main()
    {
        // Only the process that created the mutex gets first = true. The mutex stays referenced
        // until the finally block, so it lives as long as the app.
        var mutex = new Mutex(initiallyOwned: true, MutexName, out var first);

        try
        {
            // The event is opened before the check so a second launch signals the same named
            // object. AutoReset means one Set wakes one wait, then clears.
            using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            if (!first)
            {
                // A launch while the app is already running is the "show me"
                // gesture: hand it off and let the running instance pop up.
                showEvent.Set();
                return;
            }

            ApplicationConfiguration.Initialize();
            // Routes UI-thread exceptions to ThreadException instead of the default exception
            // dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => ShowCrash(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception ex)
                    ShowCrash(ex);
            };

            Application.Run(new TrayApplicationContext(showEvent));
        }
        finally
        {
            // Releases the single-instance name only after the message loop ends.
            mutex.Dispose();
        }
    }

    private static void ShowCrash(Exception ex)
    {
        try
        {
            MessageBox.Show(ex.Message, ProductInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch
        {
            // Do not loop if even the error dialog cannot be shown.
        }
    }
}
