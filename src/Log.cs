/*
 * Writes timestamped lines to the console and, once Open has set the file path, also appends them
 * to launcher.log; before Open, lines go only to the console.
 */
using System;
using System.IO;

namespace JalviRen
{
    /// <summary>Console plus a capped file log in the state folder.</summary>
    internal static class Log
    {
        private static readonly object Gate = new object();
        private static string _file;

        public static void Open(string stateDir)
        {
            Directory.CreateDirectory(stateDir);
            _file = Path.Combine(stateDir, "launcher.log");
            try
            {
                // A log over 1 MiB is deleted only here at open, so the file starts again instead
                // of growing, and a failed delete is ignored.
                if (File.Exists(_file) && new FileInfo(_file).Length > 1048576) File.Delete(_file);
            }
            catch (IOException) { }
        }

        public static void Write(string message)
        {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message;
            lock (Gate)
            {
                Console.WriteLine(line);
                if (_file == null) return;
                try { File.AppendAllText(_file, line + Environment.NewLine); }
                catch (IOException) { }
            }
        }
    }
}
