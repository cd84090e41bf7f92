using System;
using System.IO;
using System.Windows;

namespace LannoNo.Uninstall;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // ShutdownMode is managed manually: the window flow keeps the app
        // alive while the uninstall UI runs, and --silent stays invisible.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        bool cleanupMode = false, purge = false, silent = false;
        string dir = "";

        for (int i = 0; i < e.Args.Length; i++)
        {
            string a = e.Args[i];
            // A "--cleanup" without a following argument is ignored, and the app is not then in
            // cleanup mode.
            if (a.Equals("--cleanup", StringComparison.OrdinalIgnoreCase) && i + 1 < e.Args.Length)
            {
                cleanupMode = true;
                dir = e.Args[++i];
            }
            else if (a.Equals("--purge", StringComparison.OrdinalIgnoreCase))
                purge = true;
            else if (a.Equals("--silent", StringComparison.OrdinalIgnoreCase))
                silent = true;
        }

        // Desktop/Start-menu launch: the exe lives inside the game directory.
        if (!cleanupMode)
            dir = Path.GetDirectoryName(Environment.ProcessPath) ?? "";

        // Silent launch: from inside the game directory, hand off to a temp copy;
        // as that temp copy (cleanup mode), remove everything without any UI.
        if (silent)
        {
            if (!cleanupMode)
            {
                Shutdown(Uninstaller.RelaunchFromTemp(dir, purge, true) ? 0 : 1);
                return;
            }
            bool ok = Uninstaller.Run(dir, purge, null);
            Shutdown(ok ? 0 : 1);
            return;
        }

        ShutdownMode = ShutdownMode.OnMainWindowClose;
        var win = new MainWindow(cleanupMode, dir, purge);
        MainWindow = win;
        win.Show();
    }
}
