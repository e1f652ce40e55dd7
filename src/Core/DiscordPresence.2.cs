using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MuLauncher.Core
{
    // Выключаемо і без резервів: гра грається так само, статусу просто немає.
    public static class DiscordPresence
    {
        /// <summary>
        /// The wire header is eight bytes: this opcode as a 32-bit little-endian int, then the body
        /// length in bytes, then a UTF-8 JSON body.
        /// </summary>
        const int OpHandshake = 0;
        const int OpFrame = 1;
        const int OpClose = 2;
        const int OpPing = 3;
        const int OpPong = 4;
        /// <summary>
        /// This caps an incoming body; a larger or negative length in a header is treated as a
        /// broken channel and not allocated.
        /// </summary>
        const int MaxFrame = 65536;

        static readonly object Gate = new object();
        static readonly AutoResetEvent Wake = new AutoResetEvent(false);

        public static int RetryMs = 30000;
        public static int RefreshMs = 30000;
        public static int ConnectMs = 150;
        public static int ReplyMs = 3000;
        public static string PipePrefix = "discord-ipc-";
        public static string[] UnixDirs;

        static Want _want = new Want();
        static Thread _thread;
        // Таймстамп запуску — один на сесію; ноль, поки в грі нікого нема.
        static long _playingSince;

        // Пайка впала — лог один раз на причину, а не кожні тридцять секунд.
        static string _lastWarn;

        public static bool Shown { get; private set; }

        /// <summary>
        /// Once stored in _want an instance is never modified; Run reads its fields outside the
        /// lock, so build a new one for every change.
        /// </summary>
        private sealed class Want
        {
            public string AppId = "";
            public int Pid;
            public long StartUnix;
            public string Details = "";
            public string State = "";
            public string Image = "";

            /// <summary>
            /// Both an app id and a game pid are needed; if either is missing, the status should be
            /// cleared.
            /// </summary>
            public bool Active { get { return AppId.Length > 0 && Pid > 0; } }

            public bool Same(Want o)
            {
                // StartUnix is compared too, so a new session is sent even when the texts match.
                return o != null && AppId == o.AppId && Pid == o.Pid && StartUnix == o.StartUnix
                    && Details == o.Details && State == o.State && Image == o.Image;
            }
        }

        public static void Report(Config cfg, GameSession session)
        {
            try
            {
                // Не частіше разу на секунду.
                int now = Environment.TickCount;
                // TickCount wraps, and the subtraction stays correct across the wrap. A change
                // reported within a second of the previous call is dropped, so the caller must
                // keep calling for the last state to land.
                if (_reported && now - _lastReportTick < 1000) return;
                _reported = true;
                _lastReportTick = now;

                int pid = 0;
                if (cfg != null && session != null && cfg.UserDiscordPresence
                    && !string.IsNullOrEmpty(cfg.DiscordAppId))
                {
                    foreach (GameClient c in session.Clients)
                    {
                        try { pid = c.Process.Id; break; }
                        catch { } // клієнта вже попросили вийти
                    }
                }

                // With no usable client, presence off or no app id, the status is cleared.
                if (pid == 0) { Set("", 0, "", "In game", ""); return; }

                string det = cfg.DiscordDetails ?? "";
                // For example, details "Playing" and server "Alpha" give "Playing - Alpha".
                if (cfg.DiscordShowServer && cfg.CurrentServer != null
                    && !string.IsNullOrEmpty(cfg.CurrentServer.Name))
                    det = det.Length > 0 ? det + " - " + cfg.CurrentServer.Name : cfg.CurrentServer.Name;

                Set(cfg.DiscordAppId.Trim(), pid, det, cfg.DiscordState, cfg.DiscordLargeImage);
            }
            catch { }
        }

        static int _lastReportTick;
        static bool _reported;

        public static void Set(string appId, int pid, string details, string state = "In game", string largeImage = "")
        {
            Want w = new Want();
            w.AppId = appId ?? "";
            w.Pid = pid;
            w.Details = details ?? "";
            w.State = state ?? "";
            w.Image = largeImage ?? "";

            lock (Gate)
            {
                // The start time survives changes of text, server or pid and resets only when the
                // status goes inactive, so Discord's elapsed timer keeps running across them.
                if (!w.Active) _playingSince = 0;
                else if (_playingSince == 0) _playingSince = UnixNow();
                w.StartUnix = _playingSince;

                if (w.Same(_want)) return;
                _want = w;
                // Нема цілі — окремо не дражнимо: разом з грою буде пізніше.
                if (w.Active && _thread == null)
                {
                    _thread = new Thread(Run);
                    _thread.IsBackground = true;
                    _thread.Name = "discord-presence";
                    _thread.Start();
                }
            }
            // This is outside the lock; an unchanged request returns before this and wakes
            // nothing.
            Wake.Set();
        }

        /// <summary>
        /// This only queues the clear; the worker thread sends it.
        /// </summary>
        public static void Shutdown()
        {
            try { Set("", 0, "", "In game", ""); } catch { }
        }

        static void Run()
        {
            Stream pipe = null;
            Want sent = null;
            Task<int> pending = null;      // завжди включена читалка
            byte[] ack = new byte[8];
            int dueSend = Environment.TickCount;
            int lastSend = 0;
            bool spoke = false;

            while (true)
            {
                try
                {
                    Want w;
                    lock (Gate) { w = _want; }

                    // The client id is bound in the handshake, so a different app id needs a new
                    // connection; the old status is cleared first.
                    if (!w.Active || (sent != null && sent.AppId != w.AppId))
                    {
                        if (pipe != null)
                        {
                            if (sent != null) TrySend(pipe, ActivityJson(sent.Pid, null));
                            Close(ref pipe, ref pending);
                            Shown = false;
                            Log.Info("discord: status cleared");
                        }
                        sent = null;
                        // An idle worker polls once a second and reconnects at once when a game
                        // appears.
                        if (!w.Active) { dueSend = Environment.TickCount; Wake.WaitOne(1000); continue; }
                    }

                    if (pipe == null)
                    {
                        int wait = dueSend - Environment.TickCount;
                        // It sleeps in slices of at most a second, so a status cleared in the
                        // meantime is noticed.
                        if (wait > 0) { Wake.WaitOne(Math.Min(wait, 1000)); continue; }

                        string why;
                        pipe = Connect(w.AppId, out why);
                        if (pipe == null) { WarnOnce(why); dueSend = Environment.TickCount + RetryMs; continue; }

                        // A later failure with the same reason is logged again.
                        _lastWarn = null;
                        sent = null; pending = null; spoke = false;
                    }

                    // At most one frame goes unanswered: the next send waits for a reply from
                    // Discord or for ReplyMs to pass.
                    if (!spoke || Environment.TickCount - lastSend >= ReplyMs)
                    {
                        // An unchanged status is still resent every RefreshMs.
                        if (!w.Same(sent) || Environment.TickCount - lastSend >= RefreshMs)
                        {
                            // A pid change takes two passes: the old pid's activity is cleared
                            // now, and with sent null the next pass sets the new one.
                            if (sent != null && sent.Pid != w.Pid)
                            {
                                WriteFrame(pipe, 1, ActivityJson(sent.Pid, null)); // очищуємо гру, що вийшла
                                sent = null;
                            }
                            else
                            {
                                WriteFrame(pipe, 1, ActivityJson(w.Pid, w));
                                if (sent == null) Log.Info("discord: status set (game pid " + w.Pid + ")");
                                sent = w;
                                Shown = true;
                            }
                            lastSend = Environment.TickCount;
                            spoke = true;
                        }
                    }

                    // One read stays outstanding across passes; no second ReadAsync on the same
                    // buffer may start while it runs. Close drops it.
                    if (pending == null)
                        pending = pipe.ReadAsync(ack, 0, 8);
                    if (pending.IsCompleted)
                    {
                        int got = pending.Result;
                        pending = null;
                        if (got <= 0) throw new IOException("the channel was closed");
                        // A pipe read may return only part of the header.
                        if (got < 8) ReadExact(pipe, ack, got, 8 - got);
                        int op = BitConverter.ToInt32(ack, 0);
                        int len = BitConverter.ToInt32(ack, 4);
                        if (len < 0 || len > MaxFrame) throw new IOException("a frame of " + len + " bytes");
                        byte[] body = new byte[len];
                        ReadExact(pipe, body, 0, len);
                        // A ping is answered with a pong that carries the same body.
                        if (op == OpPing) WriteFrame(pipe, OpPong, Encoding.UTF8.GetString(body));
                        else if (op == OpClose) throw new IOException("Discord closed the channel: " + Brief(body));
                        else spoke = false; // квитанція UI — без відповіді
                        continue;
                    }

                    WaitHandle.WaitAny(new WaitHandle[] { Wake, ((IAsyncResult)pending).AsyncWaitHandle }, 500);
                }
                catch (Exception e)
                {
                    // Result wraps a failed read in AggregateException; the inner exception holds
                    // the useful message.
                    Exception x = e is AggregateException && e.InnerException != null ? e.InnerException : e;
                    if (pipe != null) { Close(ref pipe, ref pending); WarnOnce("the channel to Discord was lost: " + x.Message); }
                    pending = null; sent = null; Shown = false;
                    // After a lost channel, the next connect waits RetryMs.
                    dueSend = Environment.TickCount + RetryMs;
                    Wake.WaitOne(500);
                }
            }
        }

        /// <summary>
        /// This tries discord-ipc-0 to -9; with ConnectMs at 150, a machine without Discord costs
        /// about 1.5 s per attempt. why keeps the last reason.
        /// </summary>
        static Stream Connect(string appId, out string why)
        {
            // WarnOnce compares against this exact text, so change both together.
            why = "Discord is not running";
            for (int i = 0; i < 10; i++)
            {
                Stream p = null;
                try
                {
                    p = Open(i);
                    if (p == null) continue;
                    WriteFrame(p, OpHandshake, "{\"v\":1,\"client_id\":\"" + Json.Escape(appId) + "\"}");

                    byte[] h = new byte[8];
                    ReadExact(p, h, 0, 8);
                    int op = BitConverter.ToInt32(h, 0);
                    int len = BitConverter.ToInt32(h, 4);
                    if (len < 0 || len > MaxFrame) throw new IOException("a frame of " + len + " bytes");
                    byte[] body = new byte[len];
                    ReadExact(p, body, 0, len);
                    // A reply other than a frame means the handshake was refused, and the next
                    // pipe is tried.
                    if (op != OpFrame) { why = "Discord refused the handshake: " + Brief(body); p.Dispose(); continue; }
                    return p;
                }
                catch (Exception e)
                {
                    why = "channel " + i + ": " + e.Message;
                    try { if (p != null) p.Dispose(); } catch { }
                }
            }
            return null;
        }

        static Stream Open(int n)
        {
            NamedPipeClientStream p = new NamedPipeClientStream(".", PipePrefix + n,
                PipeDirection.InOut, PipeOptions.Asynchronous);
            try { p.Connect(ConnectMs); return p; }
            catch { p.Dispose(); return null; }
        }

        /// <summary>
        /// Without w the activity is omitted, which clears the status of that pid. Each frame gets
        /// a fresh nonce.
        /// </summary>
        static string ActivityJson(int pid, Want w)
        {
            StringBuilder sb = new StringBuilder(256);
            sb.Append("{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":").Append(pid);
            if (w != null)
            {
                sb.Append(",\"activity\":{\"timestamps\":{\"start\":").Append(w.StartUnix).Append('}');
                if (w.State.Length > 1) sb.Append(",\"state\":\"").Append(Json.Escape(Clip(w.State, 120))).Append('"');
                if (w.Details.Length > 1) sb.Append(",\"details\":\"").Append(Json.Escape(Clip(w.Details, 120))).Append('"');
                if (w.Image.Length > 0) sb.Append(",\"assets\":{\"large_image\":\"").Append(Json.Escape(Clip(w.Image, 250))).Append("\"}");
                sb.Append(",\"instance\":false}");
            }
            sb.Append("},\"nonce\":\"").Append(Guid.NewGuid().ToString()).Append("\"}");
            return sb.ToString();
        }

        // Кадр пишемо цілим, одним записом.
        static void WriteFrame(Stream s, int op, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            byte[] frame = new byte[8 + body.Length];
            Buffer.BlockCopy(BitConverter.GetBytes(op), 0, frame, 0, 4);
            // The length is in UTF-8 bytes, not characters: "é" counts as 2.
            Buffer.BlockCopy(BitConverter.GetBytes(body.Length), 0, frame, 4, 4);
            Buffer.BlockCopy(body, 0, frame, 8, body.Length);
            if (!s.WriteAsync(frame, 0, frame.Length).Wait(ReplyMs))
                throw new IOException("Discord did not take the frame in time");
        }

        static void TrySend(Stream s, string json)
        {
            try { WriteFrame(s, OpFrame, json); } catch { }
        }

        // З таймаутом: інакше потік міг би зависнути навічно.
        static void ReadExact(Stream s, byte[] buf, int offset, int count)
        {
            while (count > 0)
            {
                Task<int> t = s.ReadAsync(buf, offset, count);
                if (!t.Wait(ReplyMs)) throw new IOException("Discord did not answer in time");
                int n = t.Result;
                if (n <= 0) throw new IOException("the channel was closed");
                offset += n; count -= n;
            }
        }

        static void Close(ref Stream pipe, ref Task<int> pending)
        {
            try { if (pipe != null) pipe.Dispose(); } catch { }
            pipe = null; pending = null;
        }

        static string Brief(byte[] body)
        {
            try { return Clip(Encoding.UTF8.GetString(body), 160); } catch { return ""; }
        }

        static string Clip(string s, int max) { return s.Length > max ? s.Substring(0, max) : s; }

        static long UnixNow()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        static void WarnOnce(string why)
        {
            if (why == _lastWarn) return;
            _lastWarn = why;
            if (why == "Discord is not running") Log.Info("discord: not running, no status shown");
            else Log.Warn("discord: " + why);
        }
    }
}
