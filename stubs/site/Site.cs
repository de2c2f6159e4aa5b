// Stand-in for the game's website and release host, so that the launcher can be tried on a machine without them.
// It is not the real site: one HttpListener on 127.0.0.1 that publishes one release and the feed, and keeps the
// crash reports it is sent.
//
//     mono Site.exe PORT RELEASE FOLDER FEED
//
// FOLDER is packed into the release's one component, client-RELEASE.zip, served with manifest.json under
// /launcher/. FEED is the feed's JSON file, read again on every request so that a person can edit it. POSTs to
// api/crash.php are printed and appended to crash-reports.txt in the current folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace JalviRen
{
    static class Site
    {
        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            int release = int.Parse(args[1]);
            string feed = Path.GetFullPath(args[3]);

            string file = "client-" + release + ".zip";
            string zipPath = Path.Combine(Path.GetTempPath(), "site-" + port + "-" + file);
            File.Delete(zipPath);
            ZipFile.CreateFromDirectory(args[2], zipPath);
            byte[] zip = File.ReadAllBytes(zipPath);
            string sha;
            using (SHA256 hash = SHA256.Create())
                sha = BitConverter.ToString(hash.ComputeHash(zip)).Replace("-", "").ToLowerInvariant();
            byte[] manifest = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "release", release },
                // The seal follows the content, as a real release's would.
                { "seal", sha.Substring(0, 16) },
                { "components", new[] { new Dictionary<string, object> { { "name", "client" }, { "file", file }, { "sha256", sha }, { "size", zip.Length } } } },
            }));

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("website and release host on http://127.0.0.1:" + port + "/, release " + release + " (" + file + ")");
            while (true)
            {
                HttpListenerContext c = listener.GetContext();
                string path = c.Request.Url.AbsolutePath;
                byte[] body = null;
                if (c.Request.HttpMethod == "POST" && path == "/api/crash.php")
                {
                    string report;
                    using (var reader = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                        report = DateTime.Now + " " + c.Request.Url.Query + Environment.NewLine + reader.ReadToEnd() + Environment.NewLine;
                    Console.WriteLine("crash report: " + report);
                    File.AppendAllText("crash-reports.txt", report);
                    body = new byte[0];
                }
                else if (path == "/launcher/manifest.json")
                    body = manifest;
                else if (path == "/launcher/" + file)
                    body = zip;
                else if (path == "/api/feed.php")
                    body = File.ReadAllBytes(feed);
                Console.WriteLine(c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery + (body == null ? " 404" : ""));
                if (body == null)
                    c.Response.StatusCode = 404;
                else
                    c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }
    }
}
