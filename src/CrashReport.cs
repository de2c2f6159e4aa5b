using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace JalviRen
{
    /// <summary>
    /// Sends crash and update failure reports to the launcher's website.
    ///
    /// Every send carries the installation's anonymous id, generated right here, so reports from one installation
    /// can be grouped.
    ///
    /// A report holds the launcher build, the release, the operating system and the tail of the launcher's own log.
    /// </summary>
    static class CrashReport
    {
        /// <summary>
        /// Shared client with an 8 s timeout. Crashed waits only 6 s, so a crash report can be
        /// abandoned before the request itself times out.
        /// </summary>
        static readonly HttpClient Http = Installer.NewHttp(TimeSpan.FromSeconds(8));

        /// <summary>The launcher's own log tail. Enough to read a download or installer failure without sending the
        /// whole file.</summary>
        const int TailBytes = 64 * 1024;

        /// <summary>
        /// Only the latest message is remembered. A, B, A sends three reports. An empty message
        /// matches the start value and is never sent.
        /// </summary>
        static string _lastReported = "";

        /// <summary>Reports an update failure once per distinct message; the send is not waited for.</summary>
        public static void UpdateFailed(LauncherConfig cfg, int release, string message)
        {
            if (message == _lastReported)
                return;                                  // the same failure again does not need a new report
            _lastReported = message;
            SendAsync(cfg, release, "update failed: " + message);
        }

        public static void Crashed(LauncherConfig cfg, Exception e)
        {
            try
            {
                // The bounded wait stops a crash report from holding the process open. The
                // exception's full text, including the stack trace, goes into the report.
                SendAsync(cfg, 0, "crash: " + e).Wait(TimeSpan.FromSeconds(6));
            }
            catch (Exception)
            {
                // A report that cannot be sent is dropped.
            }
        }

        static async Task SendAsync(LauncherConfig cfg, int release, string reason)
        {
            try
            {
                string tail = "";
                string logPath = Path.Combine(cfg.StateDir, "launcher.log");
                if (File.Exists(logPath))
                    using (var f = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        // For a 100 KiB log (102400 bytes), reading starts at 36864 and takes the
                        // last 65536 bytes. A smaller log is read from 0. The cut can fall inside
                        // a UTF-8 sequence, which then decodes as a replacement character.
                        long from = Math.Max(0, f.Length - TailBytes);
                        f.Seek(from, SeekOrigin.Begin);
                        var buf = new byte[f.Length - from];
                        int n = f.Read(buf, 0, buf.Length);
                        tail = Encoding.UTF8.GetString(buf, 0, n);
                    }

                string body = "launcher 1.0.8 - " + reason + "\n\n--- launcher.log (tail) ---\n" + tail;

                string url = new Uri(new Uri(cfg.WebsiteUrl), "api/crash.php").ToString()
                    + "?kind=launcher&release=" + release
                    + "&build=" + Uri.EscapeDataString("launcher 1.0.8")
                    + "&os=" + Uri.EscapeDataString(Environment.OSVersion.VersionString)
                    + "&uid=" + Uri.EscapeDataString(InstallId(cfg));

                using (var content = new ByteArrayContent(Encoding.UTF8.GetBytes(body)))
                using (var resp = await Http.PostAsync(url, content).ConfigureAwait(false))
                    Log.Write("crash report " + (resp.IsSuccessStatusCode ? "sent" : "refused: " + (int)resp.StatusCode));
            }
            catch (Exception e)
            {
                // SendAsync never throws from a failed send. This is why UpdateFailed can leave
                // its task unobserved.
                Log.Write("crash report not sent: " + Network.Explain(e));
            }
        }

        /// <summary>Created once and kept in the state directory. It is a random value, so it stands for the
        /// installation and nothing more.</summary>
        static string InstallId(LauncherConfig cfg)
        {
            string path = Path.Combine(cfg.StateDir, "install-id.txt");
            try
            {
                if (File.Exists(path))
                    return File.ReadAllText(path).Trim();
                // "N" gives 32 hex digits with no hyphens. Trim on read tolerates a trailing
                // newline added by hand.
                string id = Guid.NewGuid().ToString("N");
                File.WriteAllText(path, id);
                return id;
            }
            catch (IOException)
            {
                // An empty id is a valid report, just without one.
                return "";
            }
        }
    }
}
