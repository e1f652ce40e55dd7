/*
 * Fetches files from the patch hosts when the local DNS resolver will not give their address.
 * Resolve asks public DNS-over-HTTPS resolvers for A records and caches the first usable answer
 * per host. Get then walks those addresses, calling Once for each until one answers, and follows
 * redirects by resolving the new host again. Once opens a raw TCP connection to the address, runs
 * TLS against the host name, writes an HTTP/1.1 request by hand and streams the body into the
 * caller's sink. Callers use LooksBlocked to judge a failure and Activate to switch the route on;
 * it stays on for the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace MuLauncher.Core
{
    // Reaching the patch host when this network's DNS resolver does not answer for it.
    //
    // The host's address is asked of public DNS-over-HTTPS resolvers as JSON, then the request is
    // written and the response read by hand over a TLS connection opened to that address. The
    // certificate is still checked and must name the host.
    public static class DohFallback
    {
        // Resolvers queried in order. Each needs Accept: application/dns-json.
        private static readonly string[] Resolvers = new[]
        {
            "https://1.1.1.1/dns-query?name={0}&type=A",
            "https://8.8.8.8/resolve?name={0}&type=A",
            "https://1.0.0.1/dns-query?name={0}&type=A",
            "https://dns.google/resolve?name={0}&type=A"
        };

        /// <summary>
        /// Holds only successful lookups, keyed case-insensitively by host; a host that no resolver
        /// answers is not stored, so it is asked again on the next call.
        /// </summary>
        private static readonly Dictionary<string, IPAddress[]> cache =
            new Dictionary<string, IPAddress[]>(StringComparer.OrdinalIgnoreCase);

        // The address of an A record in the JSON answer.
        private static readonly Regex ARecord = new Regex(
            "\"type\"\\s*:\\s*1\\s*,[^}]*?\"data\"\\s*:\\s*\"(\\d{1,3}(?:\\.\\d{1,3}){3})\"",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// 0 or 1, written with Interlocked and read with Volatile so threads see a consistent flag
        /// without a lock.
        /// </summary>
        private static int active;

        public static bool Covers(string host)
        {
            // An exact match against the lowercased host, so a subdomain of a listed host is not
            // covered unless it is listed itself.
            return host != null
                && Array.IndexOf(Downloader.SignedContentHostList, host.ToLowerInvariant()) >= 0;
        }

        public static bool Active { get { return Volatile.Read(ref active) != 0; } }

        public static void Activate(string why)
        {
            // Exchange returns the old value, so only the call that moves the flag from 0 to 1
            // logs; later calls change nothing.
            if (Interlocked.Exchange(ref active, 1) == 0)
                Log.Warn("the patch host looks blocked by this network's DNS (" + why
                    + "); asking DNS-over-HTTPS for its address and connecting directly");
        }

        // What reads as the address being refused or never returned, as opposed to the server
        // answering and saying no. A timeout is ambiguous and is not counted.
        public static bool LooksBlocked(Exception ex)
        {
            // Anything other than a WebException, such as an IOException or a cancellation, is
            // never read as blocking.
            var web = ex as WebException;
            if (web == null) return false;
            var s = web.Status;
            return s == WebExceptionStatus.NameResolutionFailure
                || s == WebExceptionStatus.ConnectFailure
                || s == WebExceptionStatus.TrustFailure
                || s == WebExceptionStatus.SecureChannelFailure;
        }

        public static IPAddress[] Resolve(string host, int timeoutMs)
        {
            lock (cache)
            {
                IPAddress[] hit;
                // A cached answer is returned with no network call and without checking its age.
                if (cache.TryGetValue(host, out hit)) return hit;
            }
            foreach (string resolver in Resolvers)
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(
                        string.Format(CultureInfo.InvariantCulture, resolver, Uri.EscapeDataString(host)));
                    request.Accept = "application/dns-json";
                    // Both timeouts are capped at 8 seconds per resolver, so a large caller
                    // timeout cannot stall one resolver for long.
                    request.Timeout = Math.Min(timeoutMs, 8000);
                    request.ReadWriteTimeout = Math.Min(timeoutMs, 8000);
                    string json;
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        json = reader.ReadToEnd();
                    var found = new List<IPAddress>();
                    // Each match is an object whose type is 1 (an A record) with its data inside
                    // the same braces; CNAME entries in the chain carry another type and are
                    // skipped.
                    foreach (Match m in ARecord.Matches(json))
                    {
                        IPAddress ip;
                        if (IPAddress.TryParse(m.Groups[1].Value, out ip) && !IsPrivate(ip)) found.Add(ip);
                    }
                    if (found.Count == 0)
                    {
                        Log.Warn("DNS-over-HTTPS " + resolver.Substring(0, resolver.IndexOf('/', 8))
                            + ": no address for " + host);
                        // An answer with no public A record counts as a miss and the next resolver
                        // is tried.
                        continue;
                    }
                    IPAddress[] result = found.ToArray();
                    lock (cache) cache[host] = result;
                    Log.Info("DNS-over-HTTPS: " + host + " = "
                        + string.Join(", ", Array.ConvertAll(result, a => a.ToString())));
                    return result;
                }
                catch (Exception ex)
                {
                    Log.Warn("DNS-over-HTTPS " + resolver.Substring(0, resolver.IndexOf('/', 8))
                        + ": " + ex.Message);
                }
            }
            // An empty array, not null, is what Get treats as a failed lookup.
            return new IPAddress[0];
        }

        // An A record that points into a private, loopback, link-local or multicast range is no
        // answer at all.
        private static bool IsPrivate(IPAddress ip)
        {
            byte[] b = ip.GetAddressBytes();
            return b[0] == 0 || b[0] == 10 || b[0] == 127
                || (b[0] == 169 && b[1] == 254)
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || b[0] >= 224;
        }

        // ---------- the transfer ----------

        public sealed class Result
        {
            public HttpStatusCode Status;
            /// <summary>
            /// True only for 206, which tells the caller the server honoured the Range; a 200 means
            /// the whole body was written from the start.
            /// </summary>
            public bool Partial { get { return Status == HttpStatusCode.PartialContent; } }
        }

        // One GET with an optional Range, onto a socket opened against a resolved address.
        // Redirects are followed here, up to four hops, each resolved again.
        public static Result Get(string url, long rangeFrom, Stream sink, Action<long> onChunk,
            CancellationToken ct, int timeoutMs, string userAgent)
        {
            Uri uri = new Uri(url);
            // The sink position on entry marks where this transfer's bytes begin, used to roll
            // back a failed attempt.
            long start = sink.Position;
            // Four hops means at most four requests in a chain: the first plus three redirects.
            for (int hop = 0; hop < 4; hop++)
            {
                // Each hop is checked again, so a redirect to a host outside the list is refused
                // rather than fetched this way.
                if (!Covers(uri.Host))
                    throw new InvalidOperationException("DNS-over-HTTPS route is for the patch hosts only: " + uri.Host);
                IPAddress[] all = Resolve(uri.Host, timeoutMs);
                if (all.Length == 0)
                    throw new WebException("DNS-over-HTTPS gave no address for " + uri.Host, WebExceptionStatus.NameResolutionFailure);
                Exception last = null;
                bool redirected = false;
                foreach (IPAddress ip in all)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        string location;
                        Result r = Once(uri, ip, rangeFrom, sink, onChunk, ct, timeoutMs, userAgent, out location);
                        // A null location means a final answer, which may be any status including
                        // an error; only a 3xx with Location comes back non-null.
                        if (location == null) return r;
                        uri = new Uri(uri, location);
                        redirected = true;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        last = ex;
                        Log.Warn("direct GET " + uri.AbsolutePath + " via " + ip + ": " + ex.Message);
                        // What this address wrote before it failed is dropped and taken back from the
                        // progress, so the next address writes the body from the start again.
                        long written = sink.Position - start;
                        // Example: start 1000, failure at position 5000, so 4000 bytes are cut off
                        // and onChunk gets -4000 to undo the progress already reported.
                        if (written > 0) { sink.SetLength(start); sink.Position = start; if (onChunk != null) onChunk(-written); }
                        continue;
                    }
                    // Reached after a redirect: the remaining addresses are skipped and the next
                    // hop resolves the new URI.
                    break;
                }
                if (!redirected)
                    throw new WebException("direct GET failed on every address of " + uri.Host, last,
                        WebExceptionStatus.ConnectFailure, null);
            }
            throw new WebException("too many redirects: " + url, WebExceptionStatus.ProtocolError);
        }

        private static Result Once(Uri uri, IPAddress ip, long rangeFrom, Stream sink,
            Action<long> onChunk, CancellationToken ct, int timeoutMs, string userAgent, out string location)
        {
            location = null;
            // IPv4 only, matching the A records that Resolve returns.
            using (var tcp = new TcpClient(AddressFamily.InterNetwork))
            {
                tcp.ReceiveTimeout = timeoutMs;
                tcp.SendTimeout = timeoutMs;
                IAsyncResult pending = tcp.BeginConnect(ip, uri.Port > 0 ? uri.Port : 443, null, null);
                // The connect wait is bounded separately, as the socket timeouts apply only to
                // reads and writes.
                if (!pending.AsyncWaitHandle.WaitOne(timeoutMs))
                    throw new WebException("connect timed out", WebExceptionStatus.Timeout);
                tcp.EndConnect(pending);

                string host = uri.Host;
                using (var tls = new SslStream(tcp.GetStream(), false,
                    delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
                    {
                        // The certificate is validated against the host name, not the address.
                        return CertificateNamesHost(errors);
                    }))
                {
                    tls.ReadTimeout = timeoutMs;
                    tls.WriteTimeout = timeoutMs;
                    // The host name, not the IP, goes to TLS, so SNI and the certificate name
                    // check use the host; revocation is not checked.
                    tls.AuthenticateAsClient(host, null, SslProtocols.Tls12 | SslProtocols.Tls13, false);

                    var request = new StringBuilder();
                    request.Append("GET ").Append(uri.PathAndQuery).Append(" HTTP/1.1\r\n");
                    request.Append("Host: ").Append(host).Append("\r\n");
                    request.Append("User-Agent: ").Append(userAgent).Append("\r\n");
                    // Identity encoding keeps the body bytes as they are written to the sink, with
                    // no decompression step.
                    request.Append("Accept-Encoding: identity\r\n");
                    request.Append("Cache-Control: no-cache\r\n");
                    if (rangeFrom > 0)
                        request.Append("Range: bytes=").Append(rangeFrom.ToString(CultureInfo.InvariantCulture)).Append("-\r\n");
                    // Close makes a body with no length and no chunking end when the server closes
                    // the connection.
                    request.Append("Connection: close\r\n\r\n");
                    byte[] head = Encoding.ASCII.GetBytes(request.ToString());
                    tls.Write(head, 0, head.Length);
                    tls.Flush();

                    // The buffer saves a TLS read per byte while ReadLine consumes headers one
                    // byte at a time.
                    var input = new BufferedStream(tls, 1 << 16);
                    string statusLine = ReadLine(input);
                    if (statusLine == null || !statusLine.StartsWith("HTTP/1.", StringComparison.Ordinal) || statusLine.Length < 12)
                        throw new WebException("bad status line: " + (statusLine ?? "(none)"), WebExceptionStatus.ServerProtocolViolation);
                    // Example: HTTP/1.1 206 Partial Content gives characters 9 to 11, 206; the
                    // length check above makes this substring safe.
                    int code = int.Parse(statusLine.Substring(9, 3), CultureInfo.InvariantCulture);

                    // -1 stands for no Content-Length header, which CopyBody takes as a body
                    // running until the connection closes.
                    long length = -1;
                    bool chunked = false;
                    string line;
                    while (!string.IsNullOrEmpty(line = ReadLine(input)))
                    {
                        int colon = line.IndexOf(':');
                        if (colon <= 0) continue;
                        string field = line.Substring(0, colon).Trim();
                        string value = line.Substring(colon + 1).Trim();
                        if (field.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                            long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out length);
                        else if (field.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                            chunked = value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
                        else if (field.Equals("Location", StringComparison.OrdinalIgnoreCase))
                            location = value;
                    }
                    // A null line means the stream ended before the blank line that closes the
                    // headers.
                    if (line == null)
                        throw new WebException("connection closed in the headers", WebExceptionStatus.ConnectionClosed);

                    var result = new Result { Status = (HttpStatusCode)code };
                    // The body of a redirect is not read, so nothing is written to the sink before
                    // the next hop.
                    if (code >= 300 && code < 400 && location != null) return result;
                    location = null;
                    // Non-2xx statuses are returned to the caller rather than thrown, and their
                    // bodies are not copied.
                    if (code < 200 || code >= 300) return result;

                    if (chunked) CopyChunked(input, sink, onChunk, ct);
                    else CopyBody(input, sink, length, onChunk, ct);
                    return result;
                }
            }
        }

        private static bool CertificateNamesHost(SslPolicyErrors errors)
        {
            // Accepts only when the chain is valid and the certificate names the host given to
            // AuthenticateAsClient.
            return errors == SslPolicyErrors.None;
        }

        // Header lines are read a byte at a time, so that no body data is taken with them.
        private static string ReadLine(Stream s)
        {
            var line = new StringBuilder();
            while (true)
            {
                int v = s.ReadByte();
                // End of stream with nothing read returns null, which callers take as the
                // connection having closed.
                if (v < 0) return line.Length > 0 ? line.ToString() : null;
                if (v == '\n') break;
                // Bytes are cast straight to chars and CR is dropped, so both CRLF and bare LF end
                // a line.
                if (v != '\r') line.Append((char)v);
                if (line.Length > 16 * 1024) throw new WebException("header line too long", WebExceptionStatus.ServerProtocolViolation);
            }
            return line.ToString();
        }

        /// <summary>
        /// With a known length exactly that many bytes are copied and an early close throws; with
        /// -1 it copies until the stream ends.
        /// </summary>
        private static void CopyBody(Stream input, Stream sink, long length, Action<long> onChunk, CancellationToken ct)
        {
            byte[] buf = new byte[1 << 16];
            long left = length;
            while (length < 0 || left > 0)
            {
                ct.ThrowIfCancellationRequested();
                // The cast is safe because the value is at most the 64 KB buffer size.
                int want = length < 0 ? buf.Length : (int)Math.Min(buf.Length, left);
                int got = input.Read(buf, 0, want);
                if (got <= 0)
                {
                    if (length < 0) return;                                 // close-delimited body
                    throw new IOException("the connection closed " + left + " bytes before the end");
                }
                sink.Write(buf, 0, got);
                // Progress is reported per read, in bytes, so the caller's running total matches
                // what reached the sink.
                if (onChunk != null) onChunk(got);
                left -= got;
            }
        }

        private static void CopyChunked(Stream input, Stream sink, Action<long> onChunk, CancellationToken ct)
        {
            while (true)
            {
                string size = ReadLine(input);
                if (size == null) throw new IOException("the connection closed inside a chunked body");
                int semi = size.IndexOf(';');
                if (semi >= 0) size = size.Substring(0, semi);
                // Chunk sizes are hex and any extension after a semicolon is dropped: 1a;x=y gives
                // 26 bytes.
                long n = long.Parse(size.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                if (n == 0)
                {
                    // A zero-size chunk ends the body; trailer lines are read and discarded up to
                    // the blank line.
                    while (!string.IsNullOrEmpty(ReadLine(input))) { }      // trailer section
                    return;
                }
                // Each chunk reuses CopyBody with its exact size, so a chunk cut short throws.
                CopyBody(input, sink, n, onChunk, ct);
                ReadLine(input);                                            // the CRLF closing the chunk
            }
        }
    }
}
