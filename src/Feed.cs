using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace JalviRen
{
    /// <summary>
    /// One news entry, as the website publishes them.
    /// </summary>
    sealed class NewsPage
    {
        public string Title = "";
        public string Date = "";
        public string Text = "";
        /// <summary>Optional; empty when the news has no page of its own.</summary>
        public string Url = "";
    }

    /// <summary>
    /// Everything the start menu shows that does not come with the installation: server state and the news.
    /// </summary>
    sealed class FeedData
    {
        public bool ServerOnline;
        public int Players;
        public readonly List<NewsPage> Pages = new List<NewsPage>();
        /// <summary>A short notice from the website, or empty when there is nothing to say.</summary>
        public string Notice = "";
    }

    /// <summary>
    /// Reads the feed the website publishes. A feed is untrusted input: link targets are kept only when they point
    /// at the launcher's own site or Discord, and no value is ever evaluated.
    /// </summary>
    static class Feed
    {
        static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
        /// <summary>At most this many pages are kept; the rest is dropped.</summary>
        const int MaxPages = 15;
        static readonly HttpClient Http = Installer.NewHttp(RequestTimeout);

        public static async Task<FeedData> LoadAsync(LauncherConfig cfg, CancellationToken ct, int installedRelease = 0)
        {
            // The release this installation carries is sent along with the request.
            string url = cfg.FeedUrl + (cfg.FeedUrl.Contains("?") ? "&" : "?") + "release=" + installedRelease;

            string json;
            try
            {
                using (HttpResponseMessage resp = await Http.GetAsync(url, ct).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                    json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException("no answer from the website within " + (int)RequestTimeout.TotalSeconds + " s");
            }

            // JavaScriptSerializer yields Dictionary<string, object> for objects and object[] for
            // arrays. Any other root, or a missing "data", gives an empty FeedData.
            var root = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            var data = root != null && root.ContainsKey("data") ? root["data"] as Dictionary<string, object> : null;
            var result = new FeedData();
            if (data == null)
                return result;

            if (data.TryGetValue("server", out var srv))
            {
                var s = srv as Dictionary<string, object>;
                if (s != null)
                {
                    // Only a JSON true counts as online. The string "true" or the number 1 reads
                    // as offline.
                    result.ServerOnline = s.TryGetValue("online", out var on) && on is bool && (bool)on;
                    // Only a value deserialized as int is taken. A number too large for int reads
                    // as 0 players.
                    result.Players = s.TryGetValue("players", out var pl) && pl is int ? (int)pl : 0;
                }
            }
            if (data.TryGetValue("notice", out var notice))
            {
                var n = notice as string;
                if (n != null)
                    result.Notice = n.Length > 200 ? n.Substring(0, 200) : n;
            }

            // `pages` carries the published cards; `news` is the same cards reduced to the fields an older launcher
            // reads. Either shape parses here, but the text field depends on which one arrived.
            bool cards = data.TryGetValue("pages", out var raw) && raw is object[] o && o.Length > 0;
            // A missing, non-array or empty "pages" falls back to "news". If "news" is absent as
            // well, raw is null and no pages are added.
            if (!cards && !data.TryGetValue("news", out raw))
                return result;
            var rows = raw as object[];
            if (rows != null)
                foreach (var item in rows)
                {
                    var n = item as Dictionary<string, object>;
                    // Non-object rows are skipped and do not count toward MaxPages.
                    if (n == null || result.Pages.Count >= MaxPages)
                        continue;
                    result.Pages.Add(new NewsPage
                    {
                        Title = Str(n, "title"),
                        Date = Str(n, "date"),
                        Text = Str(n, cards ? "text" : "excerpt"),
                        Url = Absolute(cfg.WebsiteUrl, Str(n, "url")),
                    });
                }
            return result;
        }

        internal static string Str(Dictionary<string, object> d, string key)
        {
            // Non-string values become text through ToString. A missing or null value becomes
            // empty.
            return d.TryGetValue(key, out var v) && v != null ? v.ToString() : "";
        }

        /// <summary>Resolves a relative link against the site the launcher comes from. Absolute links are kept only
        /// when they point at that site over http(s) or at Discord over https; anything else becomes empty.</summary>
        static string Absolute(string site, string path)
        {
            if (path.Length == 0)
                return "";
            if (Uri.TryCreate(path, UriKind.Absolute, out Uri parsed))
            {
                // Discord is not the launcher's own site, but its links are allowed as well.
                bool trusted = (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp)
                    && (parsed.Host == new Uri(site).Host || (parsed.Scheme == Uri.UriSchemeHttps && parsed.Host == "discord.com"));
                return trusted ? parsed.ToString() : "";
            }
            return new Uri(new Uri(site), path.TrimStart('/')).ToString();
        }
    }
}
