/*
 * Runs Installer.CheckAsync against releases published on a local server: a manifest listing one
 * hashed client zip, and optionally a launcher build. Publish rewrites both the manifest and the
 * zip, so each test publishes, checks, changes the server and checks again. Each check reads the
 * client folder, the result and the progress reports. Tests cover a first install, staying
 * current, updating, a hash mismatch, an unreachable host and replacing the launcher file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace JalviRen.Tests
{
    public class InstallerTests
    {
        /// <summary>Keeps every report, in order, as it is made.</summary>
        sealed class Reports : IProgress<InstallProgress>
        {
            /// <summary>
            /// Report adds on the caller's thread instead of posting like Progress&lt;T&gt;, so the
            /// list holds every report once the check has returned.
            /// </summary>
            public readonly List<InstallProgress> All = new List<InstallProgress>();
            public void Report(InstallProgress value) { All.Add(value); }
        }

        static string Sha256(byte[] data)
        {
            // Lowercase hex without dashes, the form the manifest's sha256 field is written in.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>A component zip of file names and their text.</summary>
        static byte[] Zip(params string[] nameThenText)
        {
            var bytes = new MemoryStream();
            // The archive is disposed before ToArray, which writes its central directory; reading
            // the bytes earlier would give an incomplete zip.
            using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
                for (int i = 0; i < nameThenText.Length; i += 2)
                    using (var w = new StreamWriter(zip.CreateEntry(nameThenText[i]).Open()))
                        w.Write(nameThenText[i + 1]);
            return bytes.ToArray();
        }

        /// <summary>Puts a release on the server: one client component, and whatever else the manifest is given.</summary>
        static byte[] Publish(LocalServer server, int release, string more, params string[] nameThenText)
        {
            byte[] zip = Zip(nameThenText);
            string file = "client-" + release + ".zip";
            server.Files["/launcher/" + file] = zip;
            // more is spliced in after the components array, inside the manifest object, so it
            // must start with a comma. The seal is "s" plus the release, e.g. s1.
            server.Files["/launcher/manifest.json"] = Encoding.UTF8.GetBytes("{\"release\":" + release + ",\"seal\":\"s" + release
                + "\",\"components\":[{\"name\":\"client\",\"file\":\"" + file + "\",\"sha256\":\"" + Sha256(zip) + "\",\"size\":" + zip.Length + "}]" + more + "}");
            return zip;
        }

        static Task<InstallResult> Check(LauncherConfig cfg, IProgress<InstallProgress> progress = null)
        {
            // Each check gets a fresh Reports unless one is passed, so the installer never
            // receives a null progress.
            return Installer.CheckAsync(cfg, progress ?? new Reports(), CancellationToken.None);
        }

        [Fact]
        public async Task InstallsThenStaysUpToDateThenUpdates()
        {
            using (var server = new LocalServer())
            {
                var cfg = server.Config();
                byte[] zip = Publish(server, 1, "", "game.txt", "one", "data/map.txt", "map");
                var reports = new Reports();

                InstallResult first = await Check(cfg, reports);

                Assert.Equal(InstallStatus.Updated, first.Status);
                Assert.True(first.ComponentsInstalled);
                Assert.Equal(1, first.Release);
                Assert.Equal("s1", first.Manifest.Seal);
                Assert.Equal("one", File.ReadAllText(Path.Combine(cfg.ClientDir, "game.txt")));
                Assert.Equal("map", File.ReadAllText(Path.Combine(cfg.ClientDir, "data", "map.txt")));
                // The last download report must cover the whole zip, with Done and Total both
                // equal to its length.
                InstallProgress last = reports.All.FindLast(p => p.Stage == "Downloading");
                Assert.Equal("client-1.zip", last.Detail);
                Assert.Equal(zip.Length, last.Done);
                Assert.Equal(zip.Length, last.Total);

                // A second check against the same manifest installs nothing and keeps release 1.
                InstallResult again = await Check(cfg);
                Assert.Equal(InstallStatus.UpToDate, again.Status);
                Assert.False(again.ComponentsInstalled);
                Assert.Equal(1, again.Release);

                // Publishing release 2 replaces manifest.json, so the next check sees the newer
                // release.
                Publish(server, 2, "", "game.txt", "two");
                InstallResult newer = await Check(cfg);
                Assert.Equal(InstallStatus.Updated, newer.Status);
                Assert.Equal(2, newer.Release);
                Assert.Equal("two", File.ReadAllText(Path.Combine(cfg.ClientDir, "game.txt")));
            }
        }

        [Fact]
        public async Task WrongHashLeavesTheClientAndIsReported()
        {
            using (var server = new LocalServer())
            {
                var cfg = server.Config();
                Publish(server, 1, "", "game.txt", "one");
                await Check(cfg);
                Publish(server, 2, "", "game.txt", "two");
                // The zip is swapped after the manifest recorded the hash of the real one, so the
                // download no longer matches.
                server.Files["/launcher/client-2.zip"] = Zip("game.txt", "tampered");

                InstallResult result = await Check(cfg);

                Assert.Equal(InstallStatus.Failed, result.Status);
                // The failed update leaves release 1 installed and its files untouched.
                Assert.Equal(1, result.Release);
                Assert.Contains("client-2.zip does not match its sha256", result.Message);
                Assert.Equal("one", File.ReadAllText(Path.Combine(cfg.ClientDir, "game.txt")));
                Received report;
                // Requests are skipped until the first POST, passing the manifest and zip GETs, to
                // reach the crash report. It names the release still installed, 1.
                do report = server.Next(); while (report.Method != "POST");
                Assert.StartsWith("/api/crash.php?kind=launcher&release=1&", report.PathAndQuery);
                Assert.Contains("update failed: " + result.Message, report.Body);
            }
        }

        [Fact]
        public async Task HostDownKeepsTheInstalledReleasePlayable()
        {
            using (var server = new LocalServer())
            {
                var cfg = server.Config();
                Publish(server, 3, "", "game.txt", "three");
                await Check(cfg);
                // The update url now points at a local port with no listener, so the check cannot
                // connect.
                cfg.UpdateUrl = "http://127.0.0.1:1/launcher/";

                InstallResult result = await Check(cfg);

                // Offline still returns the installed release and its manifest, which is what
                // keeps Play enabled in the lobby.
                Assert.Equal(InstallStatus.Offline, result.Status);
                Assert.Equal(3, result.Release);
                Assert.Equal("s3", result.Manifest.Seal);
                Assert.Contains("no connection", result.Message);
            }
        }

        [Fact]
        public async Task NewerLauncherBuildTakesThePlaceOfTheRunningFile()
        {
            // LauncherFile is a static shared by the whole process, so it is saved here and
            // restored in finally.
            string running = Installer.LauncherFile;
            using (var server = new LocalServer())
            {
                var cfg = server.Config();
                Directory.CreateDirectory(cfg.Root);
                Installer.LauncherFile = Path.Combine(cfg.Root, "Launcher.exe");
                File.WriteAllText(Installer.LauncherFile, "old build");
                byte[] build = Encoding.UTF8.GetBytes("new build");
                server.Files["/launcher/Launcher.exe"] = build;
                // The manifest gains a launcher entry naming the new build and its hash.
                Publish(server, 1, ",\"launcher\":{\"file\":\"Launcher.exe\",\"sha256\":\"" + Sha256(build) + "\"}", "game.txt", "one");
                try
                {
                    InstallResult result = await Check(cfg);

                    Assert.True(result.LauncherUpdated);
                    Assert.NotEqual("", result.Note);
                    Assert.Equal("new build", File.ReadAllText(Installer.LauncherFile));
                    // The replaced build is kept beside the new one with .old appended.
                    Assert.Equal("old build", File.ReadAllText(Installer.LauncherFile + ".old"));
                    // A second check finds the file already matching and must not report another
                    // launcher update.
                    Assert.False((await Check(cfg)).LauncherUpdated);
                }
                finally
                {
                    Installer.LauncherFile = running;
                }
            }
        }
    }
}
