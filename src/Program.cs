/*
 * Keeps one WPF window per user and session: a mutex named with the user's SID picks the first
 * process as owner, and later launches signal a shared event and exit. The owner waits on that
 * event from the thread pool and restores its window on the UI thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;

internal static class Program
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [STAThread]
    private static void Main()
    {
        string userSid;
        using (WindowsIdentity user = WindowsIdentity.GetCurrent())
            userSid = user.User.Value;

        // Local\ scopes both kernel objects to the session, and the SID keeps users apart.
        string objectName = @"Local\SolnoVex.Desktop." + userSid;
        bool created;
        using (EventWaitHandle showRequest = new EventWaitHandle(false, EventResetMode.AutoReset, objectName + ".Show"))
        using (Mutex mutex = new Mutex(true, objectName, out created))
        {
            // created is false when another process already holds the name.
            if (!created)
            {
                showRequest.Set();
                return;
            }

            try
            {
                SetCurrentProcessExplicitAppUserModelID("SolnoVex.Desktop");

                Application app = new Application();
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                SolnoVexWindow window = new SolnoVexWindow();
                RegisteredWaitHandle showWaiter = ThreadPool.RegisterWaitForSingleObject(showRequest, delegate
                {
                    // The callback runs on a pool thread and may fire during shutdown.
                    if (!app.Dispatcher.HasShutdownStarted)
                        app.Dispatcher.BeginInvoke((Action)window.RestoreFromTray);
                }, null, -1, false);
                app.SessionEnding += delegate { window.Quit(); };
                try { app.Run(window); }
                finally { showWaiter.Unregister(null); }
            }
            finally
            {
                // Released on the same thread that acquired it at construction, as Mutex requires.
                mutex.ReleaseMutex();
            }
        }
    }
}
