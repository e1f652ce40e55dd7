/*
 * Builds a JSON violation report (hardware id, strike count, blocked flag, description, launcher
 * version, machine name, UTC time) and posts it from a thread-pool thread. When the launcher key
 * is available, Sign adds an HMAC-SHA256 of the exact body bytes. Send failures are only logged.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MuLauncher.Core.Platform;

namespace MuLauncher.Core
{
    /// <summary>
    /// Report on the fact of a violation - HWID + strikes + blocked or not.
    ///
    /// The body is signed with HMAC-SHA256 on the launcher's key when there is one,
    /// and sent in the background.
    /// </summary>
    public static class CheatReport
    {
        public static void Send(Config cfg, string what, int strikes, bool blocked)
        {
            string url = cfg.ReportUrl;
            // A blank report URL drops the report without building or logging anything.
            if (String.IsNullOrWhiteSpace(url)) return;

            var sb = new StringBuilder();
            sb.Append("{\"hwid\":\"").Append(Json.Escape(Hwid.Get())).Append("\"");
            // Invariant culture keeps the count as plain digits whatever the player's locale is.
            sb.Append(",\"strikes\":").Append(strikes.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(",\"blocked\":").Append(blocked ? "true" : "false");
            sb.Append(",\"what\":\"").Append(Json.Escape(what ?? "")).Append("\"");
            sb.Append(",\"launcher\":\"").Append(Json.Escape(Config.Version)).Append("\"");
            sb.Append(",\"machine\":\"").Append(Json.Escape(Environment.MachineName)).Append("\"");
            // The "o" format gives a round-trip ISO 8601 stamp; from UtcNow it ends in Z.
            sb.Append(",\"time\":\"").Append(DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture)).Append("\"}");
            byte[] body = Encoding.UTF8.GetBytes(sb.ToString());
            // The signature covers exactly these bytes, so the body must not change between here
            // and the write below.
            string sig = Sign(cfg, body);

            // Send returns before any network work, so the caller never learns whether the report
            // arrived.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.ContentType = "application/json; charset=utf-8";
                    req.UserAgent = "MuLauncher/" + Config.Version;
                    // Both limits are 8 seconds: Timeout for the response, ReadWriteTimeout for
                    // the stream writes.
                    req.Timeout = 8000;
                    req.ReadWriteTimeout = 8000;
                    req.ContentLength = body.Length;
                    // A report with no signature goes out without the X-Signature header.
                    if (sig != null) req.Headers["X-Signature"] = sig;
                    using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                    using (var resp = (HttpWebResponse)req.GetResponse())
                        Log.Info("доклад о нарушении отправлен: " + (int)resp.StatusCode);
                }
                catch (Exception e) { Log.Warn("доклад о нарушении не отправлен: " + e.Message); }
            });
        }

        // Returns null when there is no key or signing fails; the report then goes out unsigned
        internal static string Sign(Config cfg, byte[] payload)
        {
            try
            {
                byte[] key = LauncherKeyStore.Get(cfg);
                if (key == null) return null;
                using (var hmac = new HMACSHA256(key))
                    return Convert.ToBase64String(hmac.ComputeHash(payload));
            }
            catch { return null; }
        }
    }
}
