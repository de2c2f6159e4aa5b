/*
 * Checks that LauncherConfig.Load reads launcher.cfg beside the exe, applying valid values and
 * keeping defaults for invalid ones.
 */
using System;
using System.IO;
using Xunit;

namespace JalviRen.Tests
{
    public class ConfigTests
    {
        static LauncherConfig LoadWith(string text)
        {
            // The file is deleted in finally, even if Load throws, so it never reaches later
            // tests.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.cfg");
            File.WriteAllText(path, text);
            try { return LauncherConfig.Load(); }
            finally { File.Delete(path); }
        }

        [Fact]
        public void GoodValuesBesideTheExeAreApplied()
        {
            // Comment lines are skipped, and keys are matched case-insensitively and trimmed along
            // with their values. Base urls gain a trailing slash, while the feed url, which names
            // a file, is kept as given.
            var cfg = LoadWith("# stand-ins\n update_url = http://127.0.0.1:8080/launcher \nINSTALL_NAME=Other_1\n"
                + "website_url=http://127.0.0.1:8080\nfeed_url=http://127.0.0.1:8080/feed.php\nmax_games=1\n");
            Assert.Equal("http://127.0.0.1:8080/launcher/", cfg.UpdateUrl);
            Assert.Equal("Other_1", cfg.InstallName);
            Assert.Equal("http://127.0.0.1:8080/", cfg.WebsiteUrl);
            Assert.Equal("http://127.0.0.1:8080/feed.php", cfg.FeedUrl);
            Assert.Equal(1, cfg.MaxGames);
        }

        [Fact]
        public void BadValuesAreIgnored()
        {
            // Each of these leaves the default: a relative url, a name that climbs out of its
            // folder, an empty value, a negative count, and a key with no value.
            var cfg = LoadWith("update_url=launcher\ninstall_name=../up\nwebsite_url=\nfeed_url=feed.php\nmax_games=-1\nmax_games\n");
            var defaults = new LauncherConfig();
            Assert.Equal(defaults.UpdateUrl, cfg.UpdateUrl);
            Assert.Equal(defaults.InstallName, cfg.InstallName);
            Assert.Equal(defaults.WebsiteUrl, cfg.WebsiteUrl);
            Assert.Equal(defaults.FeedUrl, cfg.FeedUrl);
            Assert.Equal(defaults.MaxGames, cfg.MaxGames);
        }
    }
}
