using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace MuLauncher.Core
{
    public class Downloader
    {
        public int TimeoutMs = 20000;
        public int Retries = 3;
        public string UserAgent = "MuLauncher/1.0";
        public HttpStatusCode? LastStatus;

        static Downloader()
        {
            // Де TLS 1.3 не підтримується, лишається TLS 1.2.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            // This is raised above the client default of 2 so several downloads to one host can
            // run in parallel.
            ServicePointManager.DefaultConnectionLimit = 32;
            ServicePointManager.Expect100Continue = false;
            // This is process-wide: the callback applies to every HttpWebRequest in the launcher,
            // not only to this class.
            ServicePointManager.ServerCertificateValidationCallback = AcceptCertificate;
        }

        // Любая ошибка — цепочка не доверена, чужой ключ, просрочен, имя не
        // совпало — обрывает соединение, как и проверка платформы по умолчанию.
        static bool AcceptCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            // Only a certificate the platform already accepted passes; any policy error is logged
            // and refused.
            if (errors == SslPolicyErrors.None)
                return true;

            HttpWebRequest req = sender as HttpWebRequest;
            // The sender is not always an HttpWebRequest, so the host may be unknown.
            string host = (req != null) ? req.Address.Host : "?";
            string why = "";
            if (chain != null)
                foreach (X509ChainStatus st in chain.ChainStatus)
                    why += (why.Length > 0 ? ", " : "") + st.Status;
            Log.Warn("the certificate of " + host + " was rejected (" + errors
                + (why.Length > 0 ? ", " + why : "")
                + ", issuer " + (cert != null ? cert.Issuer : "?") + ")");
            return false;
        }

        HttpWebRequest Make(string url) { return Make(url, false); }

        HttpWebRequest Make(string url, bool compress)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = UserAgent;
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            req.KeepAlive = true;
            req.AllowAutoRedirect = true;
            req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            if (compress)
                req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            else
                req.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
            req.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return req;
        }

        public string GetString(string url)
        {
            byte[] data = GetBytes(url, true);
            // Encoding.UTF8.GetString keeps a leading BOM as U+FEFF, so the BOM is removed first.
            return data == null ? null : Encoding.UTF8.GetString(StripBom(data));
        }

        static byte[] StripBom(byte[] b)
        {
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            {
                byte[] r = new byte[b.Length - 3];
                Array.Copy(b, 3, r, 0, r.Length);
                return r;
            }
            return b;
        }

        public byte[] GetBytes(string url) { return GetBytes(url, false); }

        public byte[] GetBytes(string url, bool compress)
        {
            Exception last = null;
            LastStatus = null;
            // This makes Retries + 1 attempts: with 3 that is four requests, sleeping 400, 800,
            // 1200 and 1600 ms after failures. A 404 stops at once.
            for (int attempt = 0; attempt <= Retries; attempt++)
            {
                try
                {
                    // A fresh query parameter per attempt keeps proxies and caches from answering
                    // with an old copy.
                    HttpWebRequest req = Make(AddCacheBuster(url), compress);
                    Stopwatch sw = Stopwatch.StartNew();
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        sw.Stop();
                        ServerClock.FromHttpDate(resp.Headers["Date"], sw.Elapsed);
                        using (Stream s = resp.GetResponseStream())
                        using (MemoryStream ms = new MemoryStream())
                        {
                            byte[] buf = new byte[8192];
                            int n;
                            while ((n = s.Read(buf, 0, buf.Length)) > 0)
                                ms.Write(buf, 0, n);
                            return ms.ToArray();
                        }
                    }
                }
                catch (Exception e)
                {
                    last = e;
                    WebException we = e as WebException;
                    HttpWebResponse wr = (we != null) ? we.Response as HttpWebResponse : null;
                    if (wr != null)
                        LastStatus = wr.StatusCode;
                    Log.Warn("GET " + url + " attempt " + (attempt + 1) + ": " + e.Message);
                    if (wr != null && wr.StatusCode == System.Net.HttpStatusCode.NotFound)
                        break;
                    System.Threading.Thread.Sleep(400 * (attempt + 1));
                }
            }
            Log.Error("GET failed: " + url, last);
            return null;
        }

        static string AddCacheBuster(string url)
        {
            string sep = url.IndexOf('?') >= 0 ? "&" : "?";
            return url + sep + "_=" + DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// dest receives the file only once .part holds all of it. A partial .part is resumed from
        /// its length on the next try, including by a later call. onChunk receives the bytes of
        /// each chunk, not a running total.
        /// </summary>
        public void DownloadFile(IList<string> urls, string dest, long expectedSize, Action<long> onChunk, CancellationToken ct)
        {
            dest = PathEx.L(dest);
            string part = dest + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            Exception last = null;
            bool allMissed = false;

            for (int attempt = 0; attempt <= Retries; attempt++)
            {
                foreach (string url in urls)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                        // A leftover longer than expected cannot be resumed, so it is thrown away.
                        if (expectedSize > 0 && have > expectedSize)
                        {
                            File.Delete(part);
                            have = 0;
                        }
                        // A complete leftover from an earlier run is moved into place without a
                        // request.
                        if (expectedSize > 0 && have == expectedSize)
                        {
                            ReplaceFile(part, dest);
                            return;
                        }

                        HttpWebRequest req = Make(url);
                        bool resuming = have > 0;
                        if (resuming)
                            req.AddRange(have);

                        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        {
                            bool ranged = (resp.StatusCode == HttpStatusCode.PartialContent);
                            // The server ignored the Range and sent the whole file, so the file is
                            // rewritten from the start, because FileMode.Create truncates.
                            if (resuming && !ranged) have = 0;
                            using (Stream s = resp.GetResponseStream())
                            using (FileStream fs = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                            {
                                byte[] buf = new byte[65536];
                                int n;
                                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                                {
                                    ct.ThrowIfCancellationRequested();
                                    fs.Write(buf, 0, n);
                                    if (onChunk != null) onChunk(n);
                                }
                            }
                        }

                        long size = new FileInfo(part).Length;
                        // The size is checked only when one is given; with expectedSize 0 any
                        // length is accepted.
                        if (expectedSize > 0 && size != expectedSize)
                            throw new IOException("размер не совпал: ожидалось " + expectedSize + ", получено " + size);

                        ReplaceFile(part, dest);
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown ahead of the general catch, so it is never
                        // retried.
                        throw;
                    }
                    catch (Exception e)
                    {
                        last = e;
                        Log.Warn("download " + url + " попытка " + (attempt + 1) + ": " + e.Message);
                        WebException we = e as WebException;
                        HttpWebResponse wr = (we != null) ? we.Response as HttpWebResponse : null;
                        // A 404 or 403 also deletes .part, so the next mirror starts from zero.
                        if (wr != null && (wr.StatusCode == HttpStatusCode.NotFound || wr.StatusCode == HttpStatusCode.Forbidden))
                        {
                            // This reflects only the most recent failure: a 404 after a timeout on
                            // another mirror still reports the file as missing.
                            allMissed = true;
                            try { if (File.Exists(part)) File.Delete(part); } catch { }
                        }
                        else
                        {
                            allMissed = false;
                        }
                    }
                }
                if (!ct.IsCancellationRequested)
                    System.Threading.Thread.Sleep(600 * (attempt + 1));
            }

            if (allMissed)
                throw new FileNotFoundException("файла нет на сервере обновлений (его забыли залить)", last);
            throw new IOException("не удалось скачать " + (urls.Count > 0 ? urls[0] : "?"), last);
        }

        /// <summary>
        /// This makes up to eight tries 250 ms apart, about 1.75 s, for a file held by another
        /// process; on the last try the original exception escapes.
        /// </summary>
        public static void ReplaceFile(string src, string dest)
        {
            src = PathEx.L(src);
            dest = PathEx.L(dest);
            for (int i = 0; i < 8; i++)
            {
                try
                {
                    if (File.Exists(dest))
                    {
                        // A read-only target would make Delete fail.
                        try { File.SetAttributes(dest, FileAttributes.Normal); } catch { }
                        File.Delete(dest);
                    }
                    File.Move(src, dest);
                    return;
                }
                catch (IOException) when (i < 7)
                {
                    System.Threading.Thread.Sleep(250);
                }
                catch (UnauthorizedAccessException) when (i < 7)
                {
                    System.Threading.Thread.Sleep(250);
                }
            }
            throw new IOException("файл занят другим процессом: " + dest);
        }
    }
}
