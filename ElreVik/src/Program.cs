/*
 * Starts a single-instance Windows Forms app. It sets an explicit taskbar app ID, reads an
 * optional startup confirmation value from the command line, and uses a named mutex to see whether
 * another instance is running. A second launch signals the first through a named auto-reset event
 * and exits. The first launch creates that event, passes it to the main window along with a splash
 * window, and runs the message loop until the main window closes.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;

namespace ElreVik
{
    static class Program
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SetCurrentProcessExplicitAppUserModelID(string appID);

        [STAThread]
        static void Main(string[] args)
        {
            // Any exception here is swallowed so startup continues.
            try { SetCurrentProcessExplicitAppUserModelID("DalteVio.Nest.Rectangles.1"); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // CLI --update-confirm flag support
            string startupConfirmation = "";
            // Stopping at Length - 1 guarantees args[i + 1] exists. For example,
            // ["--update-confirm", "ok"] yields "ok", and a trailing flag with no value is
            // ignored. If the flag repeats, the last value wins.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--update-confirm")
                {
                    startupConfirmation = args[i + 1];
                }
            }

            bool createdNew;
            using (var singleInstanceLock = new Mutex(true, @"Local\DalteVioNest.SingleInstance.1", out createdNew))
            {
                if (!createdNew)
                {
                    // Another instance is already running. Retry briefly until
                    // its named event can be opened, then signal it.
                    for (int attempt = 0; attempt < 10; attempt++)
                    {
                        try
                        {
                            using (var showExisting = EventWaitHandle.OpenExisting(@"Local\DalteVioNest.ShowExisting.1"))
                            {
                                showExisting.Set();
                                return;
                            }
                        }
                        catch (WaitHandleCannotBeOpenedException)
                        {
                            Thread.Sleep(50);
                        }
                    }
                    return;
                }

                // Auto-reset means each Set from a later launch releases one waiter, then the
                // event resets.
                using (var showExisting = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\DalteVioNest.ShowExisting.1"))
                {
                    var splash = new SplashWindow();
                    var mainWin = new MainWindow(startupConfirmation, splash, showExisting);
                    splash.Show();
                    Application.Run(mainWin);
                }
                try
                {
                    // Any failure to release is ignored; the using block still disposes the mutex.
                    singleInstanceLock.ReleaseMutex();
                }
                catch
                {
                }
            }
        }
    }
}
