using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace JalviRen
{
    /// <summary>Starts the game client with the launch handshake, at most MaxGames at once.</summary>
    static class Game
    {
        /// <summary>The games this launcher started; those that have exited are dropped at the next start.</summary>
        public static readonly List<Process> Running = new List<Process>();

        /// <summary>Starts the chosen renderer's exe in the client folder. False, with the reason in message, when the
        /// start is refused or fails.</summary>
        public static bool Start(LauncherConfig cfg, InstallResult installed, bool directX, out string message)
        {
            Running.RemoveAll(p => p.HasExited);
            if (Running.Count >= cfg.MaxGames)
            {
                message = "At most " + cfg.MaxGames + " games may run at once: close one to start another.";
                Log.Write("start refused: " + Running.Count + " games running");
                return false;
            }
            string exe = Path.Combine(cfg.ClientDir, directX ? cfg.GameExeDx : cfg.GameExeGl);
            try
            {
                Running.Add(Process.Start(new ProcessStartInfo(exe, LaunchToken.For(installed.Release) + " " + LaunchToken.ContentSeed(installed.Manifest))
                {
                    WorkingDirectory = cfg.ClientDir,
                    UseShellExecute = false,
                }));
            }
            catch (Exception e)
            {
                message = "The game could not be started: " + e.Message;
                Log.Write(message + " (" + exe + ")");
                return false;
            }
            message = "Release " + installed.Release + " started.";
            Log.Write("started " + exe);
            return true;
        }
    }
}
