/*
 * Serves feed JSON from a local server and checks how Feed.LoadAsync trims, filters and maps it.
 */
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace JalviRen.Tests
{
    public class FeedTests
    {
        [Fact]
        public async Task PagesStateNoticeAndLinks()
        {
            using (var server = new LocalServer())
            {
                var cfg = server.Config();
                // Twenty numbered pages follow five url cases, 25 pages in all. The test expects
                // only the first 15 kept, in order, so Pages[5] is t0.
                string pages = string.Join(",", Enumerable.Range(0, 20).Select(i => "{\"title\":\"t" + i + "\",\"date\":\"d\",\"text\":\"x" + i + "\"}"));
                // The 250-character notice is expected to be cut to 200.
                server.Files["/api/feed.php"] = Encoding.UTF8.GetBytes("{\"data\":{\"server\":{\"online\":true,\"players\":42},"
                    + "\"notice\":\"" + new string('n', 250) + "\",\"pages\":["
                    + "{\"title\":\"own\",\"url\":\"" + server.Url + "news/1\"},"
                    + "{\"title\":\"discord\",\"url\":\"https://discord.com/x\"},"
                    + "{\"title\":\"plain discord\",\"url\":\"http://discord.com/x\"},"
                    + "{\"title\":\"other\",\"url\":\"https://elsewhere.example/x\"},"
                    + "{\"title\":\"relative\",\"url\":\"news/2\"}," + pages + "]}}");

                FeedData feed = await Feed.LoadAsync(cfg, CancellationToken.None, 7);

                Assert.Equal("/api/feed.php?release=7", server.Next().PathAndQuery);
                Assert.True(feed.ServerOnline);
                Assert.Equal(42, feed.Players);
                Assert.Equal(200, feed.Notice.Length);
                Assert.Equal(15, feed.Pages.Count);
                // Kept: urls on the feed's own host and an https page on a known outside host. A
                // relative url is resolved against the server. The plain-http and unknown-host
                // pages are blanked.
                Assert.Equal(new[] { server.Url + "news/1", "https://discord.com/x", "", "", server.Url + "news/2" },
                    feed.Pages.Take(5).Select(p => p.Url));
                Assert.Equal("t0", feed.Pages[5].Title);
                Assert.Equal("x0", feed.Pages[5].Text);
            }
        }

        [Fact]
        public async Task OlderNewsShapeIsReadWithItsExcerpt()
        {
            using (var server = new LocalServer())
            {
                // The older shape: online given as the string "true" counts as offline. With pages
                // empty, the news list is read, and its excerpt is preferred over its text.
                server.Files["/api/feed.php"] = Encoding.UTF8.GetBytes(
                    "{\"data\":{\"server\":{\"online\":\"true\"},\"pages\":[],\"news\":[{\"title\":\"t\",\"date\":\"d\",\"excerpt\":\"e\",\"text\":\"x\"}]}}");

                FeedData feed = await Feed.LoadAsync(server.Config(), CancellationToken.None);

                Assert.False(feed.ServerOnline);
                Assert.Equal("e", feed.Pages.Single().Text);
                Assert.Equal("d", feed.Pages[0].Date);
            }
        }
    }
}
