/*
 * Entry point: loads the config, opens the log in its state folder, then hooks both crash paths
 * (UI-thread exceptions and unhandled ones) to log and send a crash report, before running the
 * lobby.
 */
using System;
using System.Windows.Forms;

namespace JalviRen
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            LauncherConfig cfg = LauncherConfig.Load();
            Log.Open(cfg.StateDir);
            Application.ThreadException += (s, e) => Crashed(cfg, e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crashed(cfg, e.ExceptionObject as Exception);
            Application.EnableVisualStyles();
            Application.Run(new LobbyForm(cfg));
        }

        static void Crashed(LauncherConfig cfg, Exception e)
        {
            Log.Write("crash: " + e);
            CrashReport.Crashed(cfg, e);
        }
    }
}
