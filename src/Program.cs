using System;

namespace JalviRen
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            LauncherConfig cfg = LauncherConfig.Load();
            Log.Open(cfg.StateDir);
        }
    }
}
