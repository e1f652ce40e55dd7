/*
 * Reports how many game clients are running, with at most one report in flight at a time. Beat
 * reads the hardware id, launcher version, key and targets on the calling thread, then works on a
 * thread-pool worker. The worker first tries the ConnectServer: it requests an 8-byte challenge,
 * signs hwid, version and client count together with that challenge using HMAC-SHA256, and sends
 * them as an F4 0B packet. If that route is unavailable or refused, ToSite posts the same facts as
 * signed JSON to the address from Url. Route changes and repeated failures are each logged once,
 * through static strings that only the single active worker updates.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace MuLauncher.Core
{
    /// <summary>
    /// Сердцебиение лаунчера: сколько клиентов игры сейчас запущено.
    ///
    /// Сначала — в ConnectServer пакетом F4 0B, подписанным HMAC-SHA256 по выданному сервером
    /// challenge. Не вышло — POST на сайт (AliveUrl, либо ReportUrl с /alive вместо /report).
    /// </summary>
    public static class LauncherAlive
    {
        /// <summary>
        /// Beat period in milliseconds; nothing in this class schedules with it, so whoever calls
        /// Beat does the timing.
        /// </summary>
        public const int IntervalMs = 30000;

        public static string Url(Config cfg)
        {
            // An explicit AliveUrl wins over anything derived from ReportUrl.
            if (!string.IsNullOrWhiteSpace(cfg.AliveUrl))
            {
                return cfg.AliveUrl.Trim();
            }
            string r = (cfg.ReportUrl ?? "").Trim();
            // Only a ReportUrl ending in /report, in any letter case, is rewritten, e.g.
            // ".../api/report" becomes ".../api/alive". Any other value gives "", which turns the
            // site route off.
            if (r.EndsWith("/report", StringComparison.OrdinalIgnoreCase))
            {
                return r.Substring(0, r.Length - "/report".Length) + "/alive";
            }
            return "";
        }

        // Не больше одного зонда за раз: иначе потоки, висящие на таймауте,
        // копились бы каждые полминуты.
        private static int _busy;

        public static void Beat(Config cfg, int games)
        {
            if (games <= 0)
            {
                return;                     // никого нет — сообщать не о чём
            }
            // Atomically moves _busy from 0 to 1. If a worker still holds it, this beat is
            // dropped, not queued. The flag is cleared only in the worker's finally, so a probe
            // stuck in several five-second timeouts skips the beats that fall inside it.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                return;
            }

            // These values are read on the calling thread and captured by the worker delegate; a
            // null key disables the ConnectServer route.
            string hwid = Hwid.Get();
            string launcher = Config.Version ?? "";
            byte[] key = LauncherKeyStore.Get(cfg);
            string url = Url(cfg);
            string host = null; int port = 0;
            // A failure reading the current server leaves host null, so the worker goes straight
            // to the site route instead of the beat failing.
            try
            {
                ServerEntry entry = cfg.CurrentServer;
                if (entry != null) { host = (entry.Host ?? "").Trim(); port = entry.Port; }
            }
            catch { }

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // 1) Основной путь — ConnectServer.
                    if (key != null && host != null && host.Length > 0 && port > 0 &&
                        ToConnectServer(host, port, hwid, launcher, games, key))
                    {
                        Route("ConnectServer " + host + ":" + port);   // куда — видно и в launcher.log
                        return;
                    }
                    // 2) Запасной — сайт.
                    if (url.Length > 0 && ToSite(url, cfg, hwid, launcher, games))
                    {
                        Route("site " + url);
                        return;
                    }
                    // Both routes returned false; Route logs this only when the previous beat
                    // ended differently.
                    Route("nowhere");
                }
                catch (Exception ex)
                {
                    Log.Warn("heartbeat not sent: " + ex.Message);
                }
                finally
                {
                    // Clearing the flag in finally releases it after success, failure or an
                    // exception, so the next Beat can start a new worker.
                    Interlocked.Exchange(ref _busy, 0);
                }
            });
        }

        /// <summary>
        /// Last route logged, compared by Route so an unchanged route is written only once.
        /// </summary>
        private static string _route;

        // В журнал — только когда маршрут сменился.
        private static void Route(string what)
        {
            if (_route == what)
            {
                return;
            }
            _route = what;
            // The key source shown is read from LauncherKeyStore at the moment of logging.
            Log.Info(what == "nowhere"
                ? "heartbeat: no route - neither the ConnectServer nor the site took it"
                : "heartbeat going to " + what + " (key " + (LauncherKeyStore.Source ?? "?") + ")");
        }

        // ----------------------------------------------------------------- ConnectServer

        // Одно и то же предупреждение пишем один раз, потом — только когда случилось что-то новое.
        private static string _csWarn;

        private static void WarnOnce(string what)
        {
            if (_csWarn == what)
            {
                return;
            }
            _csWarn = what;
            Log.Warn(what);
        }

        // Сколько ждать соединения и ответа.
        private const int TimeoutMs = 5000;

        private const int NonceSize = 8;   // размер поля challenge в пакете F4 0A
        /// <summary>
        /// Fixed field sizes in F4 0B. Ascii keeps each field's last byte zero, so at most 39 hwid
        /// characters and 15 version characters are sent.
        /// </summary>
        private const int HwidSize = 40;
        private const int LauncherSize = 16;

        /// <summary>
        /// Returns true only when the server answers F4 0B with a nonzero first body byte. Every
        /// other outcome, exceptions included, returns false after a deduplicated warning, and Beat
        /// then falls back to the site.
        /// </summary>
        private static bool ToConnectServer(string host, int port, string hwid, string launcher, int games, byte[] key)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    // Waiting on the handle caps the connect time at TimeoutMs. On timeout, the
                    // using block disposes the client with the connect still pending.
                    IAsyncResult conn = c.BeginConnect(host, port, null, null);
                    if (!conn.AsyncWaitHandle.WaitOne(TimeoutMs))
                    {
                        WarnOnce("heartbeat: the ConnectServer did not accept a connection in time"
                            + " - using the site");
                        return false;
                    }
                    // EndConnect throws if the connection failed, and the catch below reports it.
                    c.EndConnect(conn);
                    // These timeouts make a stalled Read or Write throw instead of blocking the
                    // worker, and with it _busy, indefinitely.
                    c.SendTimeout = TimeoutMs;
                    c.ReceiveTimeout = TimeoutMs;

                    using (NetworkStream s = c.GetStream())
                    {
                        // Пакет без тела (C1 04 F4 0A) — он и запрашивает challenge.
                        s.Write(new byte[] { 0xC1, 0x04, 0xF4, 0x0A }, 0, 4);
                        // The challenge reply must be exactly 12 bytes: the 4-byte header plus the
                        // 8-byte nonce copied out next.
                        byte[] issue = Await(s, 0xF4, 0x0A);
                        if (issue == null || issue.Length != 12)
                        {
                            WarnOnce("heartbeat: this ConnectServer does not answer the launcher"
                                + " check (an older build) - using the site instead");
                            return false;
                        }
                        byte[] nonce = new byte[NonceSize];
                        Buffer.BlockCopy(issue, 4, nonce, 0, nonce.Length);

                        // F4 0B: [hwid:40][launcher:16][players:2][HMAC:32]
                        byte[] plain = new byte[HwidSize + LauncherSize + 2];
                        Ascii(hwid, plain, 0, HwidSize);
                        Ascii(launcher, plain, HwidSize, LauncherSize);
                        // The count is clamped to 65535 and stored little-endian; for example, 300
                        // = 0x012C is written as 0x2C then 0x01.
                        int n = games > 0xFFFF ? 0xFFFF : games;
                        plain[HwidSize + LauncherSize] = (byte)(n & 0xFF);
                        plain[HwidSize + LauncherSize + 1] = (byte)((n >> 8) & 0xFF);

                        // The signed material is the nonce followed by the 58-byte payload, 66
                        // bytes in all. The nonce is not sent back, so the signature can only be
                        // checked against the challenge issued on this connection.
                        byte[] material = new byte[NonceSize + plain.Length];
                        Buffer.BlockCopy(nonce, 0, material, 0, nonce.Length);
                        Buffer.BlockCopy(plain, 0, material, NonceSize, plain.Length);
                        byte[] sig;
                        using (HMACSHA256 h = new HMACSHA256(key)) { sig = h.ComputeHash(material); }

                        // The packet is 4 + 58 + 32 = 94 bytes. The C1 header stores the total
                        // length in one byte, so the packet must stay at 255 bytes or less if the
                        // fields grow.
                        byte[] body = new byte[4 + plain.Length + 32];
                        body[0] = 0xC1; body[1] = (byte)body.Length; body[2] = 0xF4; body[3] = 0x0B;
                        Buffer.BlockCopy(plain, 0, body, 4, plain.Length);
                        Buffer.BlockCopy(sig, 0, body, 4 + plain.Length, 32);

                        s.Write(body, 0, body.Length);

                        byte[] reply = Await(s, 0xF4, 0x0B);
                        // At least 5 bytes are needed to read the result byte at offset 4.
                        if (reply == null || reply.Length < 5)
                        {
                            WarnOnce("heartbeat: the ConnectServer took the beat but said nothing"
                                + " - using the site");
                            return false;
                        }
                        // Первый байт тела ответа: 0 — отказ.
                        if (reply[4] == 0)
                        {
                            WarnOnce("heartbeat refused by the ConnectServer (key "
                                + (LauncherKeyStore.Source ?? "?") + ", hwid " + hwid + ")");
                            return false;
                        }
                        _csWarn = null;           // дошло — забыть, чтобы следующую беду записали
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                WarnOnce("heartbeat: the ConnectServer route failed (" + ex.Message + ")");
                return false;
            }
        }

        /// <summary>ASCII-строка в поле фиксированной длины; последний байт поля всегда остаётся нулём.</summary>
        private static void Ascii(string s, byte[] into, int at, int size)
        {
            if (s == null)
            {
                s = "";
            }
            // One byte is held back so the field ends with a zero. This relies on the destination
            // being zeroed already, as the freshly allocated plain array is.
            int max = size - 1;
            if (s.Length > max)
            {
                s = s.Substring(0, max);
            }
            // Each character becomes one byte, with characters outside ASCII replaced by '?', so
            // the byte count equals the truncated length.
            byte[] bytes = Encoding.ASCII.GetBytes(s);
            Buffer.BlockCopy(bytes, 0, into, at, bytes.Length);
        }

        private static bool ReadFully(Stream s, byte[] into, int at, int size)
        {
            int got = 0;
            while (got < size)
            {
                // Read can return fewer bytes than asked, so the loop repeats. A return of 0 means
                // the peer closed the stream, while a receive timeout throws instead of returning.
                int n = s.Read(into, at + got, size - got);
                if (n <= 0)
                {
                    return false;
                }
                got += n;
            }
            return true;
        }

        /// <summary>Читает один пакет C1; null, если поток кончился или заголовок не тот.</summary>
        private static byte[] ReadPacket(Stream s)
        {
            byte[] head = new byte[4];
            if (!ReadFully(s, head, 0, 4))
            {
                return null;
            }
            if (head[0] != 0xC1)
            {
                return null;
            }
            // Only C1 framing is read: byte 1 is the whole packet length including the 4 header
            // bytes, so 12 means 8 more bytes follow. Any other first byte, or a length below 4,
            // returns null because the rest of the stream cannot be framed.
            int size = head[1];
            if (size < 4)
            {
                return null;
            }
            byte[] packet = new byte[size];
            Buffer.BlockCopy(head, 0, packet, 0, 4);
            if (size > 4 && !ReadFully(s, packet, 4, size - 4))
            {
                return null;
            }
            return packet;
        }

        /// <summary>Ждёт пакет с нужными head/sub, пропуская не больше четырёх посторонних.</summary>
        private static byte[] Await(Stream s, byte head, byte sub)
        {
            // At most four packets are read, so up to three unrelated ones may come before the
            // wanted one. A read failure or a fourth mismatch gives null.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                byte[] p = ReadPacket(s);
                if (p == null)
                {
                    return null;
                }
                if (p[2] == head && p[3] == sub)
                {
                    return p;
                }
            }
            return null;
        }

        // ----------------------------------------------------------------- сайт

        private static string _siteWarn;

        private static bool ToSite(string url, Config cfg, string hwid, string launcher, int games)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // The body is built by hand: hwid and launcher go through Json.Escape inside
                // quotes, and games is written as a bare invariant-culture integer.
                sb.Append("{\"hwid\":\"").Append(Json.Escape(hwid)).Append("\"");
                sb.Append(",\"launcher\":\"").Append(Json.Escape(launcher)).Append("\"");
                sb.Append(",\"games\":").Append(games.ToString(CultureInfo.InvariantCulture));
                // The round-trip "o" format on UTC time gives ISO 8601 text ending in Z.
                sb.Append(",\"time\":\"").Append(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)).Append("\"}");
                byte[] body = Encoding.UTF8.GetBytes(sb.ToString());
                // The X-Signature header is added only when Sign returns a value; the same bytes
                // are sent either way.
                string signature = CheatReport.Sign(cfg, body);

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.UserAgent = "MuLauncher/" + Config.Version;
                // Timeout bounds getting the request stream and the response, and ReadWriteTimeout
                // bounds the body write, both at the same five seconds as the TCP route.
                req.Timeout = TimeoutMs;
                req.ReadWriteTimeout = TimeoutMs;
                req.ContentLength = body.Length;
                if (signature != null)
                {
                    req.Headers["X-Signature"] = signature;
                }
                using (Stream rs = req.GetRequestStream())
                {
                    rs.Write(body, 0, body.Length);
                }
                // The response body is not read. HttpWebRequest throws WebException for error
                // status codes, so reaching the next line means a success status.
                using (req.GetResponse())
                {
                }
                // Cleared on success so a later failure with the same message is logged again.
                _siteWarn = null;
                return true;
            }
            catch (Exception ex)
            {
                string msg = "heartbeat: the site route failed (" + ex.Message + ")";
                // Follows the same once-per-message rule as WarnOnce, but keeps its own field so
                // site and ConnectServer warnings do not suppress each other.
                if (_siteWarn != msg)
                {
                    _siteWarn = msg;
                    Log.Warn(msg);
                }
                return false;
            }
        }
    }
}
