using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace JalviRen
{
    /// <summary>
    /// What the last check found.
    /// </summary>
    sealed class InstallResult
    {
        public InstallStatus Status;              // what the check concluded
        public int Release;                       // the release actually installed
        public ReleaseManifest Manifest;          // what the installation is now, if there is one
        public bool LauncherUpdated;
        public bool ComponentsInstalled;
        public string Message = "";               // human readable
        /// <summary>
        /// Stamped in UTC when the object is created, unless it is set again later.
        /// </summary>
        public DateTime CheckedUtc = DateTime.UtcNow;
        public string Note = "";
    }

    /// <summary>One report to the screen; the screen decides how to show Done and Total.</summary>
    sealed class InstallProgress
    {
        /// <summary>
        /// No unit or ratio is fixed here. Done and Total are read only as the screen chooses.
        /// </summary>
        public long Done;
        public long Total;
        public string Stage = "";
        public string Detail = "";
    }

    /// <summary>What a check concluded.</summary>
    enum InstallStatus
    {
        UpToDate,
        Updated,
        /// <summary>The release host could not be reached; the installed release stays playable.</summary>
        Offline,
        Failed,
    }

    /// <summary>One file of a release: a zip of client files, or a build of the launcher.</summary>
    sealed class ReleaseFile
    {
        public string Name = "";
        /// <summary>Relative to the release host's UpdateUrl.</summary>
        public string File = "";
        public string Sha256 = "";
        public long Size;
    }

    /// <summary>A release as the release host publishes it in manifest.json.</summary>
    sealed class ReleaseManifest
    {
        public int Release;
        /// <summary>Seals the release's content; the launch handshake hands it on to the game.</summary>
        public string Seal = "";
        public readonly List<ReleaseFile> Components = new List<ReleaseFile>();
        /// <summary>A newer build of the launcher itself, or null when the release names none.</summary>
        public ReleaseFile Launcher;

        /// <summary>Reads manifest.json. Without a whole release number there is no release to install.</summary>
        public static ReleaseManifest Parse(string json)
        {
            var root = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            if (root == null || !root.TryGetValue("release", out var release) || !(release is int))
                throw new FormatException("the release host's manifest names no release");
            var manifest = new ReleaseManifest { Release = (int)release, Seal = Feed.Str(root, "seal") };
            if (root.TryGetValue("components", out var rows) && rows is object[] list)
                foreach (var row in list)
                    if (row is Dictionary<string, object> component)
                        manifest.Components.Add(FileOf(component));
            if (root.TryGetValue("launcher", out var launcher) && launcher is Dictionary<string, object> build)
                manifest.Launcher = FileOf(build);
            return manifest;
        }

        static ReleaseFile FileOf(Dictionary<string, object> d)
        {
            // JavaScriptSerializer reads a number as int, or as long when it is too large for int.
            return new ReleaseFile
            {
                Name = Feed.Str(d, "name"),
                File = Feed.Str(d, "file"),
                Sha256 = Feed.Str(d, "sha256"),
                Size = d.TryGetValue("size", out var size) && (size is int || size is long) ? Convert.ToInt64(size) : 0,
            };
        }
    }

    /// <summary>
    /// Keeps the client installed and up to date from the release host. The manifest last installed is kept in the
    /// state directory; a component is downloaded again only when its sha256 changes.
    /// </summary>
    static class Installer
    {
        static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
        static readonly HttpClient Http = NewHttp(RequestTimeout);

        /// <summary>The running launcher's own file, which a newer build from the release host replaces.</summary>
        public static string LauncherFile = typeof(Installer).Assembly.Location;

        /// <summary>A client of its own for each caller, so that each keeps its own timeout.</summary>
        public static HttpClient NewHttp(TimeSpan timeout)
        {
            return new HttpClient { Timeout = timeout };
        }

        /// <summary>Runs one check. Only a cancelled check throws; every other failure is told in the result.</summary>
        public static async Task<InstallResult> CheckAsync(LauncherConfig cfg, IProgress<InstallProgress> progress, CancellationToken ct)
        {
            Directory.CreateDirectory(cfg.StateDir);
            string statePath = Path.Combine(cfg.StateDir, "manifest.json");
            // Written only after a manifest parsed and was installed.
            ReleaseManifest installed = File.Exists(statePath) ? ReleaseManifest.Parse(File.ReadAllText(statePath)) : null;
            var result = new InstallResult { Manifest = installed, Release = installed == null ? 0 : installed.Release };
            Log.Write("install check: release " + result.Release + " installed, asking " + cfg.UpdateUrl);
            try
            {
                progress.Report(new InstallProgress { Stage = "Checking for updates", Detail = "manifest.json" });
                string json;
                using (HttpResponseMessage resp = await Http.GetAsync(cfg.UpdateUrl + "manifest.json", ct).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                    json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                ReleaseManifest latest = ReleaseManifest.Parse(json);
                Log.Write("release host offers release " + latest.Release);

                foreach (ReleaseFile component in latest.Components)
                {
                    if (installed != null && installed.Components.Exists(c => c.Name == component.Name && c.Sha256 == component.Sha256))
                        continue;
                    string zip = await DownloadAsync(cfg, component, progress, ct).ConfigureAwait(false);
                    progress.Report(new InstallProgress { Stage = "Unpacking", Detail = component.File });
                    Unpack(zip, cfg.ClientDir);
                    File.Delete(zip);
                    result.ComponentsInstalled = true;
                    Log.Write("unpacked " + component.File + " into " + cfg.ClientDir);
                }

                if (latest.Launcher != null && !latest.Launcher.Sha256.Equals(Sha256Of(LauncherFile), StringComparison.OrdinalIgnoreCase))
                {
                    string build = await DownloadAsync(cfg, latest.Launcher, progress, ct).ConfigureAwait(false);
                    // Windows cannot overwrite a running exe, but it can rename it.
                    string aside = LauncherFile + ".old";
                    File.Delete(aside);
                    File.Move(LauncherFile, aside);
                    File.Move(build, LauncherFile);
                    result.LauncherUpdated = true;
                    result.Note = "A new build of the launcher is installed: restart the launcher to use it.";
                    Log.Write("launcher replaced; the old build is " + aside);
                }

                File.WriteAllText(statePath, json);
                result.Manifest = latest;
                result.Release = latest.Release;
                result.Status = result.ComponentsInstalled || result.LauncherUpdated ? InstallStatus.Updated : InstallStatus.UpToDate;
                result.Message = "Release " + latest.Release + (result.Status == InstallStatus.Updated ? " is installed." : " is up to date.");
            }
            // A time-out, or a request that never reached the host; an HTTP status carries no inner exception.
            catch (Exception e) when (!ct.IsCancellationRequested && installed != null
                && (e is TaskCanceledException || (e is HttpRequestException && e.InnerException != null)))
            {
                result.Status = InstallStatus.Offline;
                result.Message = "The release host cannot be reached (" + Network.Explain(e) + "); release " + installed.Release + " stays playable.";
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                result.Status = InstallStatus.Failed;
                result.Message = "The update failed: " + Network.Explain(e);
                CrashReport.UpdateFailed(cfg, result.Release, result.Message);
            }
            Log.Write(result.Message);
            return result;
        }

        /// <summary>Downloads one file of the release next to the state and checks its SHA-256; returns its path.</summary>
        static async Task<string> DownloadAsync(LauncherConfig cfg, ReleaseFile file, IProgress<InstallProgress> progress, CancellationToken ct)
        {
            string path = Path.Combine(cfg.StateDir, Path.GetFileName(file.File));
            Log.Write("downloading " + file.File);
            using (HttpResponseMessage resp = await Http.GetAsync(cfg.UpdateUrl + file.File, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                long total = resp.Content.Headers.ContentLength ?? file.Size;
                using (Stream from = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream to = File.Create(path))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int n;
                    while ((n = await from.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                    {
                        await to.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                        done += n;
                        progress.Report(new InstallProgress { Stage = "Downloading", Detail = file.File, Done = done, Total = total });
                    }
                }
            }
            // Nothing is unpacked or put in place before its hash is checked.
            if (!Sha256Of(path).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                throw new InvalidDataException(file.File + " does not match its sha256");
            }
            return path;
        }

        /// <summary>Unpacks a component over the client, overwriting the files it carries.</summary>
        static void Unpack(string zip, string clientDir)
        {
            string root = Path.GetFullPath(clientDir + Path.DirectorySeparatorChar);
            using (ZipArchive archive = ZipFile.OpenRead(zip))
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    // As ExtractToDirectory does, no entry may land outside the folder.
                    if (!target.StartsWith(root, StringComparison.Ordinal))
                        throw new InvalidDataException(entry.FullName + " lies outside the client folder");
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (entry.Name.Length > 0)
                        entry.ExtractToFile(target, true);
                }
        }

        static string Sha256Of(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream f = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }
    }
}
