/*
 * Sends crash and update-failure reports to a local server and checks the request each one
 * produces.
 */
using System;
using Xunit;

namespace JalviRen.Tests
{
    public class CrashReportTests
    {
        [Fact]
        public void UpdateFailuresAreReportedOncePerMessage()
        {
            using (var server = new LocalServer())
            {
                var cfg = server.Config();
                Log.Open(cfg.StateDir);
                Log.Write("a line before the failure");
                string message = Guid.NewGuid().ToString();

                // The same message twice must yield one report. The final TryTake waits 500 ms and
                // expects nothing more.
                CrashReport.UpdateFailed(cfg, 5, message);
                CrashReport.UpdateFailed(cfg, 5, message);
                Received first = server.Next();
                CrashReport.UpdateFailed(cfg, 6, message + " again");
                Received second = server.Next();

                Assert.Equal("POST", first.Method);
                Assert.StartsWith("/api/crash.php?kind=launcher&release=5&build=launcher%201.0.8&os=", first.PathAndQuery);
                // "&uid=" is 5 characters, so a length of 37 means a 32-character id. The second
                // report ending with the same text shows the id stays the same across reports.
                string uid = first.PathAndQuery.Substring(first.PathAndQuery.IndexOf("&uid=", StringComparison.Ordinal));
                Assert.Equal(37, uid.Length);
                Assert.Contains("update failed: " + message, first.Body);
                // The body carries earlier log lines, which is why the log is opened and written
                // to first.
                Assert.Contains("a line before the failure", first.Body);
                Assert.Contains("release=6&", second.PathAndQuery);
                Assert.EndsWith(uid, second.PathAndQuery);
                Assert.Contains(message + " again", second.Body);
                Assert.False(server.Requests.TryTake(out _, 500));
            }
        }

        [Fact]
        public void CrashCarriesTheException()
        {
            using (var server = new LocalServer())
            {
                var cfg = server.Config();
                Log.Open(cfg.StateDir);

                CrashReport.Crashed(cfg, new InvalidOperationException("the lobby fell over"));

                // The body holds the exception's full ToString after the crash prefix.
                Assert.Contains("crash: System.InvalidOperationException: the lobby fell over", server.Next().Body);
            }
        }
    }
}
