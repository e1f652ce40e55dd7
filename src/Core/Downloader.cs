/*
 * Fetches small payloads and large files over HTTP with retries, and switches to the DohFallback
 * path when a covered host looks blocked or its certificate chain fails. GetString and GetBytes
 * hold the whole response in memory and record the last HTTP status in LastStatus, so callers can
 * tell a 404 from an unreachable server. DownloadFile streams into a ".part" file beside the
 * destination, resumes it with a Range request, checks its size and moves it into place through
 * ReplaceFile. DohFallback.Active is shared state: the certificate callback or any failed request
 * can switch it on, and later attempts for covered hosts then go through DohFallback.Get.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Diagnostics;

namespace MuLauncher.Core
{
    /// <summary>
    /// Скачивание manifest.json / rec.zip с зеркал. Докачка через Range, повторы,
    /// проверка размера.
    /// </summary>
    public class Downloader
    {
        /// <summary>
        /// Used for both the response timeout and the stream read/write timeout, and passed on to
        /// the fallback path.
        /// </summary>
        public int TimeoutMs = 20000;
        /// <summary>
        /// Counts extra attempts: with 3, GetBytes tries up to 4 times and DownloadFile runs
        /// through the whole mirror list up to 4 times.
        /// </summary>
        public int Retries = 3;
        public string UserAgent = "MuLauncher/1.0";

        /// <summary>Код последнего HTTP-ответа (null — его не было). По нему видно, что файла на сервере правда нет.</summary>
        public HttpStatusCode? LastStatus;

        /// <summary>
        /// Runs once before the first use of the class and sets process-wide ServicePointManager
        /// options, so they also affect other HTTP code in the process.
        /// </summary>
        static Downloader()
        {
            // On runtimes that reject the Tls13 value the assignment throws, and the catch falls
            // back to TLS 1.2 alone.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            // Raises the per-host connection limit so parallel requests to one mirror are not
            // queued behind each other.
            ServicePointManager.DefaultConnectionLimit = 32;
            ServicePointManager.Expect100Continue = false;
            // The callback is process-wide, so it decides every HTTPS handshake made through
            // HttpWebRequest, not only this class's.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptCertificate);
        }

        /// <summary>Хосты пакета обновлений, чей сертификат с ошибкой цепочки всё же принимается.</summary>
        internal static string[] SignedContentHostList { get { return SignedContentHosts; } }
        /// <summary>
        /// Matched exactly against the lowercased request host, so any other subdomain of these
        /// names does not match.
        /// </summary>
        private static readonly string[] SignedContentHosts = { "www.updates.example", "updates.example" };

        /// <summary>
        /// An unparsable url yields null, which is what DohFallback.Covers then receives.
        /// </summary>
        private static string HostOf(string url)
        {
            try { return new Uri(url).Host; } catch { return null; }
        }

        /// <summary>
        /// Принимает сертификат без ошибок; с ошибкой цепочки — только для хостов пакета
        /// обновлений (один раз пишет в журнал и включает запасной путь). Всё прочее отклоняет.
        /// </summary>
        private static bool AcceptCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None) return true;
            // The flags must equal chain errors alone; a name mismatch, a missing certificate, or
            // chain errors combined with either is rejected.
            if (errors != SslPolicyErrors.RemoteCertificateChainErrors) return false;
            // Only an HttpWebRequest sender gives a host; any other sender leaves host null and
            // the certificate is rejected.
            HttpWebRequest req = sender as HttpWebRequest;
            string host = req != null ? req.Address.Host : null;
            if (host == null || Array.IndexOf(SignedContentHosts, host.ToLowerInvariant()) < 0) return false;
            // Interlocked.Exchange lets exactly one caller log, even if several threads validate
            // at once; the flag is never reset, so the warning appears once per process.
            if (Interlocked.Exchange(ref untrustedLogged, 1) == 0)
            {
                // Chain statuses are joined with commas, e.g. "UntrustedRoot,
                // RevocationStatusUnknown".
                string why = "";
                if (chain != null)
                    foreach (X509ChainStatus s in chain.ChainStatus)
                        why += (why.Length > 0 ? ", " : "") + s.Status;
                Log.Warn("the certificate of " + host + " is not trusted by this computer (" + why + ", issuer " +
                    (cert != null ? cert.Issuer : "?") + "); the patch is taken on its signature and hashes");
            }
            // Unlike the warning, this runs on every accepted chain-error certificate.
            DohFallback.Activate("its certificate is from " + (cert != null ? cert.Issuer : "?"));
            return true;
        }
        private static int untrustedLogged = 0;

        /// <summary>
        /// Appends "_=" plus the current UTC ticks, using "&amp;" when a query already exists:
        /// "m.json?v=2" becomes "m.json?v=2&amp;_=&lt;ticks&gt;". Each attempt therefore gets a
        /// distinct URL that no intermediate cache has stored.
        /// </summary>
        private static string AddCacheBuster(string url)
        {
            string sep = url.IndexOf('?') >= 0 ? "&" : "?";
            return url + sep + "_=" + DateTime.UtcNow.Ticks;
        }

        private HttpWebRequest Make(string url)
        {
            return Make(url, false);
        }
        /// <summary>
        /// compress=true asks for gzip/deflate and decompresses transparently; false forces
        /// identity encoding, so byte counts and Range offsets refer to the raw file bytes.
        /// </summary>
        private HttpWebRequest Make(string url, bool compress)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = UserAgent;
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            req.KeepAlive = true;
            req.AllowAutoRedirect = true;
            // Bypasses the local request cache; the no-cache header below asks proxies to
            // revalidate as well.
            req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            if (compress)
                req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            else
                req.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
            req.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return req;
        }

        /// <summary>Скачивание ТЕКСТА (JSON) с повторами. Текст декодируется как UTF-8, BOM отбрасывается.</summary>
        public string GetString(string url)
        {
            byte[] b = GetBytes(url, true);   // gzip: патч-ноуты и новости — текст, сжимаются в несколько раз
            // A null from GetBytes (all attempts failed, or 404) becomes a null string rather than
            // an empty one.
            return b == null ? null : System.Text.Encoding.UTF8.GetString(StripBom(b));
        }

        private static byte[] StripBom(byte[] b)
        {
            // Only the three-byte UTF-8 BOM is removed; shorter or empty arrays are returned as
            // they are.
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            {
                byte[] r = new byte[b.Length - 3];
                Array.Copy(b, 3, r, 0, r.Length);
                return r;
            }
            return b;
        }

        /// <summary>Скачивание во временный буфер. Для маленьких JSON.</summary>
        public byte[] GetBytes(string url)
        {
            return GetBytes(url, false);
        }
        public byte[] GetBytes(string url, bool compress)
        {
            Exception last = null;
            // Reset so a status from an earlier call does not leak into this one; it stays null
            // when no HTTP response arrived at all.
            LastStatus = null;
            // Computed once per call, while DohFallback.Active is re-read on every attempt because
            // another thread or the certificate callback can switch it on meanwhile.
            bool covered = DohFallback.Covers(HostOf(url));   // запасной путь действует только для своих хостов
            for (int attempt = 0; attempt <= Retries; attempt++)
            {
                try
                {
                    if (covered && DohFallback.Active)
                    {
                        // включён запасной путь — обычный запрос пойдёт по нему
                        byte[] via = GetDirect(url);
                        if (via != null) return via;
                        // 404 — файла правда нет
                        if (LastStatus == HttpStatusCode.NotFound) break;
                        // A non-404 failure on the fallback path is thrown so the catch below logs
                        // it, waits and retries.
                        throw new WebException("the server answered " + (int?)LastStatus, WebExceptionStatus.ProtocolError);
                    }
                    // A fresh cache buster per attempt.
                    HttpWebRequest req = Make(AddCacheBuster(url), compress);
                    var sw = Stopwatch.StartNew();   // время ответа, чтобы поправить «Дата» сервера на лаг
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        sw.Stop();
                        // The elapsed time covers sending the request and receiving the headers,
                        // so the Date header can be corrected for that delay.
                        ServerClock.FromHttpDate(resp.Headers["Date"], sw.Elapsed);
                        using (Stream s = resp.GetResponseStream())
                        using (MemoryStream ms = new MemoryStream())
                        {
                            byte[] buffer = new byte[8192];
                            int n;
                            while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                                ms.Write(buffer, 0, n);
                            // Example: the certificate callback accepts a chain-error certificate
                            // during this very request and activates the fallback; the body
                            // already read is dropped and the next attempt goes through GetDirect.
                            if (covered && DohFallback.Active) continue;   // сброс ПОСЛЕ ответа: ответ не годится
                            return ms.ToArray();
                        }
                    }
                }
                catch (Exception e)
                {
                    last = e;
                    // код ответа нужен извне: «файла нет на сервере» (404)
                    // это совсем не то, что «сервер не ответил» (повтор в другой раз помогает)
                    WebException wex = e as WebException;
                    HttpWebResponse httpResp = (wex != null) ? wex.Response as HttpWebResponse : null;
                    // Set only when an HTTP response came back; timeouts and DNS errors leave the
                    // previous value.
                    if (httpResp != null) LastStatus = httpResp.StatusCode;
                    Log.Warn("GET " + url + " attempt " + (attempt + 1) + ": " + e.Message);
                    // The first error that looks like blocking switches covered hosts to the
                    // fallback and retries at once without sleeping, though it still uses up one
                    // attempt.
                    if (covered && !DohFallback.Active && DohFallback.LooksBlocked(e))
                    {
                        DohFallback.Activate(e.Message);
                        continue;            // следующая попытка идёт по другому пути
                    }
                    // 404 повтором не поправить: файла правда нет
                    if (httpResp != null && httpResp.StatusCode == HttpStatusCode.NotFound) break;
                    // Linear back-off: 400 ms after the first failure, 800 ms after the second,
                    // and so on.
                    Thread.Sleep(400 * (attempt + 1));
                }
            }
            // last can be null when the fallback path broke out on a 404 before any exception was
            // caught.
            Log.Error("GET failed: " + url, last);
            return null;
        }

        /// <summary>Скачивание одного адреса запасным путём (DohFallback).</summary>
        private byte[] GetDirect(string url)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Offset 0, no progress callback and no cancellation: the whole body goes into
                // memory.
                DohFallback.Result r = DohFallback.Get(AddCacheBuster(url), 0, ms, null, CancellationToken.None, TimeoutMs, UserAgent);
                LastStatus = r.Status;
                // Only 2xx counts as success; otherwise the body is dropped and the caller reads
                // the code from LastStatus.
                return ((int)r.Status >= 200 && (int)r.Status < 300) ? ms.ToArray() : null;
            }
        }

        /// <summary>Скачивание файла в dest с докачкой (.part). Используется для rec.zip.</summary>
        public void DownloadFile(System.Collections.Generic.IList<string> urls, string dest,
                                 long expectedSize, Action<long> onChunk,
                                 CancellationToken ct)
        {
            dest = PathEx.LongPath(dest);
            // Partial data stays beside the destination, so a later call resumes from its length
            // instead of starting over.
            string part = dest + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            Exception last = null;
            // Reflects only the latest failure: a 404 on one mirror followed by a network error on
            // the next resets it to false.
            bool declined = false;
            // The outer loop counts rounds; the inner loop tries each mirror once per round, in
            // list order.
            for (int attempt = 0; attempt <= Retries; attempt++)
            {
                foreach (string url in urls)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        long resume = File.Exists(part) ? new FileInfo(part).Length : 0;
                        // An expectedSize of zero or less means the size is unknown: no trimming,
                        // no early completion and no final size check.
                        if (expectedSize > 0 && resume > expectedSize) { File.Delete(part); resume = 0; }
                        // .part уже докачан целиком — запрос не нужен
                        if (expectedSize > 0 && resume == expectedSize)
                        {
                            ReplaceFile(part, dest);
                            return;
                        }
                        // Because the fallback restarts from zero, any existing partial data is
                        // thrown away here.
                        if (DohFallback.Covers(HostOf(url)) && DohFallback.Active)
                        {
                            // запасной путь качает файл заново, без докачки
                            if (File.Exists(part)) File.Delete(part);
                            DohFallback.Result r;
                            using (FileStream fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                            {
                                r = DohFallback.Get(url, 0, fs, onChunk, ct, TimeoutMs, UserAgent);
                            }
                            // 404 and 403 mean this mirror lacks the file, so the next mirror is
                            // tried at once without sleeping.
                            if (r.Status == HttpStatusCode.NotFound || r.Status == HttpStatusCode.Forbidden)
                            {
                                declined = true;
                                try { File.Delete(part); } catch { }
                                last = new WebException("the server answered " + (int)r.Status, WebExceptionStatus.ProtocolError);
                                Log.Warn("download " + url + " (direct): " + (int)r.Status);
                                continue;                         // следующее зеркало — если оно есть
                            }
                            // Any other non-2xx status becomes an IOException handled by the catch
                            // below.
                            if ((int)r.Status < 200 || (int)r.Status >= 300)
                                throw new IOException("the server answered " + (int)r.Status);
                        }
                        else
                        {
                            HttpWebRequest req = Make(url);
                            bool wantRange = resume > 0;
                            // Sends "Range: bytes=N-", e.g. with 1,000,000 bytes on disk it asks
                            // for byte 1,000,000 onward.
                            if (wantRange) req.AddRange(resume);

                            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                            {
                                bool partial = resp.StatusCode == HttpStatusCode.PartialContent;
                                if (wantRange && !partial) resume = 0; // сервер не понял Range - начни сначала

                                // Append only when the server answered 206; otherwise Create
                                // truncates the old part and writes the full body.
                                using (Stream s = resp.GetResponseStream())
                                using (var fs = new FileStream(part,
                                    resume > 0 ? FileMode.Append : FileMode.Create,
                                    FileAccess.Write, FileShare.None, 65536))
                                {
                                    byte[] buf = new byte[65536];
                                    int n;
                                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                                    {
                                        // Cancellation is checked between chunks; the
                                        // OperationCanceledException is rethrown below and the
                                        // part file is kept for a later resume.
                                        ct.ThrowIfCancellationRequested();
                                        fs.Write(buf, 0, n);
                                        // onChunk gets the size of each chunk, not a running
                                        // total; bytes already on disk from an earlier run are not
                                        // reported.
                                        if (onChunk != null) onChunk(n);
                                    }
                                }
                            }
                        }

                        // On a mismatch the part file is kept; the next attempt resumes from its
                        // length, or deletes it if it is larger than expected.
                        long actual = new FileInfo(part).Length;
                        if (expectedSize > 0 && actual != expectedSize)
                            throw new IOException(
                                "размер не совпал: ожидалось " + expectedSize + ", получено " + actual);

                        ReplaceFile(part, dest);
                        return;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception e)
                    {
                        last = e;
                        Log.Warn("download " + url + " попытка " + (attempt + 1) + ": " + e.Message);
                        // поймать блокировку: следом обычный запрос опять нарвался бы на неё
                        if (!DohFallback.Active && DohFallback.Covers(HostOf(url)) && DohFallback.LooksBlocked(e))
                            DohFallback.Activate(e.Message);
                        // 404/403 — данных на этом зеркале нет (не сбой сети)
                        WebException wex = e as WebException;
                        HttpWebResponse hr = (wex != null) ? wex.Response as HttpWebResponse : null;
                        // On 404/403 the partial file is removed so it is not resumed from another
                        // mirror.
                        if (hr != null && (hr.StatusCode == HttpStatusCode.NotFound || hr.StatusCode == HttpStatusCode.Forbidden))
                        {
                            declined = true;
                            try { if (File.Exists(part)) File.Delete(part); } catch { }
                        }
                        else
                            declined = false;
                    }
                }
                // Waits 600 ms after the first full round, 1200 ms after the second, and so on;
                // the wait is skipped once cancellation is requested.
                if (!ct.IsCancellationRequested)
                    Thread.Sleep(600 * (attempt + 1));
            }
            // A FileNotFoundException lets callers tell a file missing from the server apart from
            // a network failure.
            if (declined)
                throw new FileNotFoundException("файла нет на сервере обновлений (его забыли залить)", last);
            // With an empty url list no request is made; the retries only sleep, and this throws
            // with "?" and a null inner exception.
            throw new IOException("не удалось скачать " + (urls.Count > 0 ? urls[0] : "?"), last);
        }


        /// <summary>Переносит файл на место dest с повторами: если файл держит другой процесс
        /// (антивирус, индексатор), ждёт 250 мс и пробует снова, всего до 8 раз.</summary>
        public static void ReplaceFile(string src, string dest)
        {
            src = PathEx.LongPath(src);
            dest = PathEx.LongPath(dest);
            // Up to eight tries, 250 ms apart. On the eighth failure the filters no longer match,
            // so the original exception propagates.
            for (int i = 0; i < 8; i++)
            {
                try
                {
                    if (File.Exists(dest))
                    {
                        // Clears read-only and similar attributes so the Delete that follows is
                        // not refused.
                        try { File.SetAttributes(dest, FileAttributes.Normal); } catch { }
                        File.Delete(dest);
                    }
                    // File.Move fails if dest already exists, which is why the old file is deleted
                    // first.
                    File.Move(src, dest);
                    return;
                }
                catch (IOException) when (i < 7) { Thread.Sleep(250); }
                catch (UnauthorizedAccessException) when (i < 7) { Thread.Sleep(250); }
            }
            throw new IOException("файл занят другим процессом: " + dest);
        }
    }
}
