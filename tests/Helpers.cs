using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// Settings, Localization and Patcher.FeedVersions are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ForeverLauncher.Tests
{
    static class Sandbox
    {
        /// <summary>The launcher's settings go to a fresh folder: under Mono the application data
        /// folder follows XDG_CONFIG_HOME.</summary>
        public static readonly string Config = Use();

        static string Use()
        {
            string dir = NewDir();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            return dir;
        }

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>An HttpListener on 127.0.0.1 answering Pages by path (404 otherwise); requests the
    /// code makes to the given https prefixes are sent to it.</summary>
    sealed class LocalHttp : IDisposable, IWebRequestCreate
    {
        static int port;
        readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Pages = new Dictionary<string, byte[]>();

        public LocalHttp(params string[] prefixes)
        {
            port = Sandbox.FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            foreach (string p in prefixes) WebRequest.RegisterPrefix(p, this);
            Task.Run(() =>
            {
                try
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext c = listener.GetContext();
                        byte[] body;
                        if (Pages.TryGetValue(c.Request.Url.AbsolutePath, out body))
                            c.Response.OutputStream.Write(body, 0, body.Length);
                        else c.Response.StatusCode = 404;
                        c.Response.Close();
                    }
                }
                catch { /* stopped */ }
            });
        }

        public void Page(string path, string body) { Pages[path] = Encoding.UTF8.GetBytes(body); }

        public WebRequest Create(Uri uri)
        {
            WebRequest request = WebRequest.CreateDefault(new Uri("http://127.0.0.1:" + port + uri.PathAndQuery));
            request.Proxy = null;
            return request;
        }

        public void Dispose() { listener.Close(); }
    }
}
