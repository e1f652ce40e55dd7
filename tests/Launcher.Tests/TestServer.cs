/*
 * Serves in-memory files over HTTP on a free loopback port for the updater tests. A background
 * thread answers each request. GET returns the bytes stored in Files under the path without its
 * leading slash, or 404; POST records its body and headers in Posts and answers 200. Every request
 * is counted in Hits, so tests can check how often the updater asked again.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Launcher.Tests
{
    /// <summary>A small HTTP server on 127.0.0.1 serving what the test puts in Files; 404 for the rest.</summary>
    sealed class TestServer : IDisposable
    {
        /// <summary>
        /// Keys are paths without the leading slash, for example "files/Data/new.txt"; the request
        /// path is URL-decoded before lookup.
        /// </summary>
        public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
        /// <summary>
        /// Counted under the raw path before decoding, so a path with escapes is counted under its
        /// escaped form.
        /// </summary>
        public readonly ConcurrentDictionary<string, int> Hits = new ConcurrentDictionary<string, int>();
        public readonly ConcurrentQueue<Tuple<string, string, WebHeaderCollection>> Posts = new ConcurrentQueue<Tuple<string, string, WebHeaderCollection>>();
        public readonly string Base;
        private readonly HttpListener _l = new HttpListener();

        public TestServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // The probe only finds a free port; HttpListener binds it afterwards under the prefix.
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Base = "http://127.0.0.1:" + port + "/";
            _l.Prefixes.Add(Base);
            _l.Start();
            // A background thread, so it never keeps the test process alive.
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Put(string path, string text) { Files[path] = Encoding.UTF8.GetBytes(text); }

        private void Loop()
        {
            while (_l.IsListening)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose stops the listener, which ends the thread.
                try { c = _l.GetContext(); } catch { return; }
                try
                {
                    string path = c.Request.Url.AbsolutePath.TrimStart('/');
                    Hits.AddOrUpdate(path, 1, (k, v) => v + 1);
                    // POSTs are never looked up in Files; any path is accepted.
                    if (c.Request.HttpMethod == "POST")
                    {
                        using (var r = new System.IO.StreamReader(c.Request.InputStream, Encoding.UTF8))
                            Posts.Enqueue(Tuple.Create(path, r.ReadToEnd(), (WebHeaderCollection)c.Request.Headers));
                        c.Response.StatusCode = 200;
                    }
                    else if (Files.TryGetValue(Uri.UnescapeDataString(path), out byte[] body))
                    {
                        // An RFC 1123 Date header is sent with every file.
                        c.Response.Headers["Date"] = DateTime.UtcNow.ToString("r");
                        c.Response.ContentLength64 = body.Length;
                        c.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
                catch { try { c.Response.Abort(); } catch { } }
            }
        }

        public void Dispose() { try { _l.Stop(); _l.Close(); } catch { } }
    }
}
