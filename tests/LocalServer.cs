using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalviRen.Tests
{
    /// <summary>A request the server was sent.</summary>
    sealed class Received
    {
        public string Method;
        public string PathAndQuery;
        public string Body;
    }

    /// <summary>
    /// The website and the release host as the tests need them: an HttpListener on 127.0.0.1 that answers each
    /// path from Files (404 otherwise) and keeps every request it was sent.
    /// </summary>
    sealed class LocalServer : IDisposable
    {
        public readonly string Url;
        public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
        public readonly BlockingCollection<Received> Requests = new BlockingCollection<Received>();
        readonly HttpListener _listener = new HttpListener();
        readonly List<LauncherConfig> _configs = new List<LauncherConfig>();

        public LocalServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext c;
                try { c = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                using (var reader = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                    Requests.Add(new Received { Method = c.Request.HttpMethod, PathAndQuery = c.Request.Url.PathAndQuery, Body = reader.ReadToEnd() });
                if (Files.TryGetValue(c.Request.Url.AbsolutePath, out byte[] body))
                    c.Response.OutputStream.Write(body, 0, body.Length);
                else
                    c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }

        /// <summary>The next request, or a failed test when none comes within a few seconds.</summary>
        public Received Next()
        {
            Assert.True(Requests.TryTake(out Received r, TimeSpan.FromSeconds(10)), "no request reached the server");
            return r;
        }

        /// <summary>A configuration of its own, pointed at this server, with its files in a fresh folder that goes
        /// with the server.</summary>
        public LauncherConfig Config()
        {
            var cfg = new LauncherConfig
            {
                InstallName = "launcher-test-" + Guid.NewGuid().ToString("N"),
                UpdateUrl = Url + "launcher/",
                WebsiteUrl = Url,
                FeedUrl = Url + "api/feed.php",
            };
            _configs.Add(cfg);
            return cfg;
        }

        public void Dispose()
        {
            _listener.Close();
            foreach (var cfg in _configs)
                if (Directory.Exists(cfg.Root))
                    Directory.Delete(cfg.Root, true);
        }
    }
}
