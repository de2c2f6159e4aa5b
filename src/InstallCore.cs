using System;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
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

    /// <summary>A release as the release host publishes it in manifest.json.</summary>
    sealed class ReleaseManifest
    {
        public int Release;
        /// <summary>Seals the release's content; the launch handshake hands it on to the game.</summary>
        public string Seal = "";
    }

    /// <summary>Keeps the client installed and up to date from the release host.</summary>
    static class Installer
    {
        /// <summary>A client of its own for each caller, so that each keeps its own timeout.</summary>
        public static HttpClient NewHttp(TimeSpan timeout)
        {
            return new HttpClient { Timeout = timeout };
        }
    }
}
