/*
 * Holds launcher settings that start at built-in defaults and may be overridden by a launcher.cfg
 * file beside the executable. Load builds the defaults and passes them through LoadOverrides,
 * which replaces a field only when its value passes validation. The path properties are recomputed
 * from InstallName on every read, so overriding that name moves every derived directory.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JalviRen
{
    /// <summary>Launcher settings with their built-in defaults.</summary>
    internal sealed class LauncherConfig
    {
        /// <summary>Base URL of the release host.</summary>
        public string UpdateUrl = "https://game-portal.example/launcher/";

        /// <summary>Per-install directory name inside %LOCALAPPDATA% and %APPDATA%\OTClientV8. Any other
        /// value gives a distribution its own tree.</summary>
        public string InstallName = "Rallerex";

        public string WebsiteUrl = "https://game-portal.example/";
        public string WikiUrl = "https://game-portal.example/sub.php?page=gamewiki";
        public string RegisterUrl = "https://game-portal.example/register.php";
        public string DiscordUrl = "https://discord.gg/example-invite";

        public string FeedUrl = "https://game-portal.example/api/modules/launcher/feed.php";

        public string GameExeGl = "Rallerex_GL.exe";
        public string GameExeDx = "Rallerex_DX.exe";

        /// <summary>
        /// Overridable through max_games, where any non-negative integer is accepted, zero
        /// included.
        /// </summary>
        public int MaxGames = 3;

        /// <summary>
        /// Root, ClientDir and StateDir sit under the local app data folder, while ProfileDir sits
        /// under the roaming one.
        /// </summary>
        public string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), InstallName); } }
        public string ClientDir { get { return Path.Combine(Root, "client"); } }
        public string StateDir { get { return Path.Combine(Root, "state"); } }
        public string ProfileDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OTClientV8", InstallName); } }

        public static LauncherConfig Load()
        {
            return LoadOverrides(new LauncherConfig());
        }

        private static LauncherConfig LoadOverrides(LauncherConfig c)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.cfg");
            if (!File.Exists(path)) return c;

            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadAllLines(path))
            {
                var t = line.Trim();
                // Blank lines and lines starting with # are skipped, and a line needs a non-empty
                // key before its first '=', so 'a=b=c' yields key 'a' and value 'b=c'.
                if (t.Length == 0 || t.StartsWith("#")) continue;
                var i = t.IndexOf('=');
                if (i <= 0) continue;
                // Keys match case-insensitively, and a later duplicate replaces an earlier one.
                map[t.Substring(0, i).Trim()] = t.Substring(i + 1).Trim();
            }
            string v;
            // A malformed value is ignored and the default stays, and a missing trailing slash is
            // appended.
            if (map.TryGetValue("update_url", out v) && Uri.IsWellFormedUriString(v, UriKind.Absolute))
                c.UpdateUrl = v.EndsWith("/") ? v : v + "/";
            if (map.TryGetValue("install_name", out v) && IsPlainName(v)) c.InstallName = v;
            if (map.TryGetValue("website_url", out v) && Uri.IsWellFormedUriString(v, UriKind.Absolute))
                c.WebsiteUrl = v.EndsWith("/") ? v : v + "/";
            // The feed URL is kept exactly as given, with no slash appended.
            if (map.TryGetValue("feed_url", out v) && Uri.IsWellFormedUriString(v, UriKind.Absolute)) c.FeedUrl = v;
            int max;
            if (map.TryGetValue("max_games", out v) && int.TryParse(v, out max) && max >= 0) c.MaxGames = max;
            return c;
        }

        private static bool IsPlainName(string s)
        {
            // Accepts 1 to 40 letters, digits, hyphens or underscores, so the name cannot put
            // separators or dots into the directories built from it.
            if (s.Length == 0 || s.Length > 40) return false;
            foreach (var c in s)
                if (!(char.IsLetterOrDigit(c) || c == '-' || c == '_')) return false;
            return true;
        }
    }
}
