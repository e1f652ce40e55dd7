using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MuLauncher.Core
{
    // Shows on the user's Discord profile that the game is running.
    //
    // Discord's IPC is a named pipe named discord-ipc-0 .. discord-ipc-9, spoken in frames: a
    // little-endian int32 opcode, a little-endian int32 length, then that many bytes of JSON.
    // Frames above 64 KB end the connection, and the activity names the game's process id.
    //
    // The channel is opened when the game is detected and closed when it is not. A throw takes
    // the connection down and it is retried after RetryMs. The work runs on a background thread
    // that is started by the first status to be shown.
    public static class DiscordPresence
    {
        // A connection lost and a Discord that will not open are retried, never taken as final.
        public static int RetryMs = 30000;
        /// <summary>
        /// An unchanged status is still sent again this often.
        /// </summary>
        public static int RefreshMs = 30000;

        /// <summary>
        /// Connect tries ten channels, so when Discord is absent a full attempt takes up to 10 ×
        /// 150 = 1500 ms.
        /// </summary>
        public static int ConnectMs = 150;   // per channel, there are ten
        /// <summary>
        /// Bounds each frame write and each read in ReadExact. It is also how long a command may go
        /// unanswered before it is sent again.
        /// </summary>
        public static int ReplyMs = 3000;

        // Opcodes and frame limit per the IPC definition.
        private const int OpHandshake = 0, OpFrame = 1, OpClose = 2, OpPing = 3, OpPong = 4;
        /// <summary>
        /// A length outside 0..MaxFrame throws, which drops the connection and retries after
        /// RetryMs.
        /// </summary>
        private const int MaxFrame = 64 * 1024;

        public static string PipePrefix = "discord-ipc-";
        public static string[] UnixDirs;

        /// <summary>
        /// Guards _want, _thread and _playingSince, which the caller's thread and the worker both
        /// touch.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Set signals this so the worker sees a change at once instead of sleeping out its 500 or
        /// 1000 ms wait.
        /// </summary>
        private static readonly AutoResetEvent Wake = new AutoResetEvent(false);
        private static Want _want = new Want();
        private static Thread _thread;
        /// <summary>
        /// It stays fixed while the status is active, so restating it or switching pid keeps the
        /// elapsed time. It returns to 0 when inactive.
        /// </summary>
        private static long _playingSince;   // the game's start: what the timestamp is taken from
        private static int _lastReportTick;
        private static bool _reported;

        private sealed class Want
        {
            public string AppId = "";
            public int Pid;
            public string Details = "";
            public string State = "";
            public string Image = "";
            public long StartUnix;

            /// <summary>
            /// Both an app id and a pid are needed. An empty id or pid 0 means the status is
            /// cleared.
            /// </summary>
            public bool Active { get { return AppId.Length > 0 && Pid > 0; } }

            /// <summary>
            /// StartUnix is compared too, so a new play session counts as a change even with the
            /// same texts.
            /// </summary>
            public bool Same(Want o)
            {
                return o != null && AppId == o.AppId && Pid == o.Pid && StartUnix == o.StartUnix
                    && Details == o.Details && State == o.State && Image == o.Image;
            }
        }

        /// <summary>
        /// Written by the worker thread.
        /// </summary>
        public static bool Shown { get; private set; }

        // ---------- reporting ----------

        // Shows the status while a game client runs and clears it when none does; Shutdown()
        // clears it as well.
        public static void Report(Config cfg, GameSession session)
        {
            try
            {
                int now = Environment.TickCount;
                // The unchecked int subtraction stays correct when Environment.TickCount wraps.
                if (_reported && now - _lastReportTick < 1000) return;   // at most once a second
                _reported = true;
                _lastReportTick = now;
                int pid = 0;
                if (cfg != null && session != null && cfg.UserDiscordPresence && !string.IsNullOrEmpty(cfg.DiscordAppId))
                {
                    foreach (GameClient c in session.Clients)
                    {
                        try { pid = c.Process.Id; break; } catch { }   // the process is gone
                    }
                }
                // No readable client, presence switched off, or no app id: all of these clear the
                // status.
                if (pid == 0) { Set("", 0, "", "In game"); return; }

                string details = cfg.DiscordDetails ?? "";
                // For example, details "Playing" and server "Alpha" give "Playing - Alpha".
                if (cfg.DiscordShowServer && cfg.CurrentServer != null && !string.IsNullOrEmpty(cfg.CurrentServer.Name))
                    details = details.Length > 0 ? details + " - " + cfg.CurrentServer.Name : cfg.CurrentServer.Name;
                Set(cfg.DiscordAppId.Trim(), pid, details, cfg.DiscordState, cfg.DiscordLargeImage);
            }
            catch { }
        }

        public static void Set(string appId, int pid, string details, string state = "In game", string largeImage = "")
        {
            Want w = new Want
            {
                AppId = appId ?? "", Pid = pid,
                Details = details ?? "", State = state ?? "", Image = largeImage ?? ""
            };
            lock (Gate)
            {
                if (w.Active)
                {
                    if (_playingSince == 0) _playingSince = UnixNow();
                }
                else _playingSince = 0;
                w.StartUnix = _playingSince;
                // Nothing changed, so the worker is not woken.
                if (w.Same(_want)) return;
                _want = w;
                // Only an active status starts the thread. It is never stopped, and as a
                // background thread it does not keep the process alive.
                if (w.Active && _thread == null)
                {
                    _thread = new Thread(Run) { IsBackground = true, Name = "discord-presence" };
                    _thread.Start();
                }
            }
            Wake.Set();
        }

        public static void Shutdown()
        {
            // This only records the wish. The clearing frame is sent by the worker, and this
            // returns without waiting for it.
            try { Set("", 0, "", "In game"); }
            catch { }
        }

        // ---------- the connection ----------

        private static void Run()
        {
            Stream pipe = null;
            Want shown = null;
            Task<int> pending = null;
            byte[] hdr = new byte[8];
            // Starting at now lets the first connect happen at once.
            int nextAttempt = Environment.TickCount;
            int lastSend = 0;
            // While true, no new command is sent until a reply arrives or ReplyMs passes.
            bool replyOwed = false;
            while (true)
            {
                try
                {
                    Want want;
                    // Set always publishes a new Want and never edits one already published, so
                    // this snapshot cannot change underneath.
                    lock (Gate) want = _want;

                    // the game ended or the app id changed: clear the status and drop the channel
                    if (!want.Active || (shown != null && shown.AppId != want.AppId))
                    {
                        if (pipe != null)
                        {
                            // Sent with the old pid. A failure is ignored because the channel is
                            // being closed anyway.
                            if (shown != null) TrySend(pipe, ActivityJson(shown.Pid, null));
                            Close(ref pipe, ref pending);
                            Shown = false;
                            Log.Info("discord: status cleared");
                        }
                        shown = null;
                        // Resetting nextAttempt lets the next game connect without waiting out
                        // RetryMs.
                        if (!want.Active) { nextAttempt = Environment.TickCount; Wake.WaitOne(1000); continue; }
                    }
                    if (pipe == null)
                    {
                        int wait = nextAttempt - Environment.TickCount;
                        // Waits a second at most, so a Wake or a cleared status is noticed.
                        if (wait > 0) { Wake.WaitOne(Math.Min(wait, 1000)); continue; }
                        string why;
                        pipe = Connect(want.AppId, out why);
                        if (pipe == null) { WarnOnce(why); nextAttempt = Environment.TickCount + RetryMs; continue; }
                        // Lets the next failure be logged even if its text matches the last one.
                        _lastWarn = null;
                        shown = null; pending = null; replyOwed = false;
                    }

                    // Discord should answer every frame; a command that does not is taken as lost
                    // and sent again rather than parked for the rest of the session.
                    if (!replyOwed || Environment.TickCount - lastSend >= ReplyMs)
                    {
                        if (!want.Same(shown) || Environment.TickCount - lastSend >= RefreshMs)
                        {
                            // A pid change takes two commands: this clears the old one, then a
                            // later pass, after the reply or ReplyMs, names the new pid.
                            if (shown != null && shown.Pid != want.Pid)
                            {
                                // the pid changed: clear the old status before naming the next
                                WriteFrame(pipe, OpFrame, ActivityJson(shown.Pid, null));
                                shown = null;   // the next pass names the new pid
                            }
                            else
                            {
                                WriteFrame(pipe, OpFrame, ActivityJson(want.Pid, want));
                                if (shown == null) Log.Info("discord: status set (game pid " + want.Pid + ")");
                                shown = want;
                                Shown = true;
                            }
                            lastSend = Environment.TickCount;
                            replyOwed = true;
                        }
                    }

                    // One header read is left pending across passes. Only the body is read
                    // synchronously, bounded by ReplyMs.
                    if (pending == null) pending = pipe.ReadAsync(hdr, 0, 8);
                    if (pending.IsCompleted)
                    {
                        int got = pending.Result;
                        pending = null;
                        if (got <= 0) throw new IOException("the channel was closed");
                        // A short read finishes the header synchronously.
                        if (got < 8) ReadExact(pipe, hdr, got, 8 - got);
                        int op = BitConverter.ToInt32(hdr, 0);
                        int len = BitConverter.ToInt32(hdr, 4);
                        if (len < 0 || len > MaxFrame) throw new IOException("a frame of " + len + " bytes");
                        byte[] body = new byte[len];
                        ReadExact(pipe, body, 0, len);
                        if (op == OpPing) WriteFrame(pipe, OpPong, Encoding.UTF8.GetString(body));
                        else if (op == OpClose) throw new IOException("Discord closed the channel: " + Brief(body));
                        else replyOwed = false;   // a reply to the command
                        // Loops at once, to handle any further frame and any command now due.
                        continue;
                    }
                    // Wakes on a new status, on incoming data, or after 500 ms to check ReplyMs
                    // and RefreshMs.
                    WaitHandle.WaitAny(new WaitHandle[] { Wake, ((IAsyncResult)pending).AsyncWaitHandle }, 500);
                }
                catch (Exception ex)
                {
                    // pending.Result wraps failures in an AggregateException; the inner message is
                    // the useful one.
                    var inner = ex is AggregateException && ex.InnerException != null ? ex.InnerException : ex;
                    // Connect failures were already logged, so only a lost open channel is
                    // reported here.
                    if (pipe != null) { Close(ref pipe, ref pending); WarnOnce("the channel to Discord was lost: " + inner.Message); }
                    pending = null; shown = null; Shown = false; nextAttempt = Environment.TickCount + RetryMs;
                    Wake.WaitOne(500);
                }
            }
        }

        // The channel is one of discord-ipc-0 .. discord-ipc-9; the first to accept the handshake
        // with our client id is used.
        private static Stream Connect(string appId, out string why)
        {
            why = "Discord is not running";
            for (int n = 0; n < 10; n++)
            {
                Stream p = null;
                try
                {
                    p = Open(n);
                    if (p == null) continue;                      // Discord is not bound to this one
                    WriteFrame(p, OpHandshake, "{\"v\":1,\"client_id\":\"" + Json.Escape(appId) + "\"}");
                    byte[] hdr = new byte[8];
                    ReadExact(p, hdr, 0, 8);
                    int op = BitConverter.ToInt32(hdr, 0), len = BitConverter.ToInt32(hdr, 4);
                    if (len < 0 || len > MaxFrame) throw new IOException("a frame of " + len + " bytes");
                    byte[] body = new byte[len];
                    ReadExact(p, body, 0, len);
                    // A close or other answer to the handshake moves on to the next channel. why
                    // keeps the last reason.
                    if (op != OpFrame) { why = "Discord refused the handshake: " + Brief(body); p.Dispose(); continue; }
                    return p;
                }
                catch (Exception ex) { why = "channel " + n + ": " + ex.Message; try { if (p != null) p.Dispose(); } catch { } }
            }
            return null;
        }

        // On Windows the channel is a named pipe.
        private static Stream Open(int n)
        {
            // A header read stays pending while frames are written on the same pipe, so the pipe
            // is opened for asynchronous I/O.
            var c = new NamedPipeClientStream(".", PipePrefix + n, PipeDirection.InOut, PipeOptions.Asynchronous);
            try { c.Connect(ConnectMs); return c; }
            catch { c.Dispose(); return null; }
        }

        // ---------- the activity ----------

        private static string ActivityJson(int pid, Want w)
        {
            StringBuilder b = new StringBuilder(256);
            // With no Want, the command carries no activity, which clears the status for that pid.
            b.Append("{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":").Append(pid);
            if (w != null)
            {
                // Seconds since the Unix epoch, from _playingSince.
                b.Append(",\"activity\":{\"timestamps\":{\"start\":").Append(w.StartUnix).Append("}");
                // Texts are clipped to 120 characters and the image key to 250.
                if (w.State.Length > 1) b.Append(",\"state\":\"").Append(Json.Escape(Clip(w.State, 120))).Append("\"");
                if (w.Details.Length > 1) b.Append(",\"details\":\"").Append(Json.Escape(Clip(w.Details, 120))).Append("\"");
                if (w.Image.Length > 0) b.Append(",\"assets\":{\"large_image\":\"").Append(Json.Escape(Clip(w.Image, 250))).Append("\"}");
                b.Append(",\"instance\":false}");
            }
            b.Append("},\"nonce\":\"").Append(Guid.NewGuid()).Append("\"}");
            return b.ToString();
        }

        private static void WriteFrame(Stream s, int op, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            byte[] f = new byte[8 + body.Length];
            // BitConverter uses the machine's byte order, which is little-endian on Windows, as
            // the frame format requires.
            Buffer.BlockCopy(BitConverter.GetBytes(op), 0, f, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(body.Length), 0, f, 4, 4);
            Buffer.BlockCopy(body, 0, f, 8, body.Length);
            // A write not taken within ReplyMs throws, and Run then drops the connection.
            if (!s.WriteAsync(f, 0, f.Length).Wait(ReplyMs)) throw new IOException("Discord did not take the frame in time");
        }

        private static void TrySend(Stream s, string json)
        {
            try { WriteFrame(s, OpFrame, json); }
            catch { }
        }

        /// <summary>
        /// A pipe read may return fewer bytes than asked, so this loops. Each read gets its own
        /// ReplyMs.
        /// </summary>
        private static void ReadExact(Stream s, byte[] buf, int offset, int count)
        {
            while (count > 0)
            {
                Task<int> read = s.ReadAsync(buf, offset, count);
                if (!read.Wait(ReplyMs)) throw new IOException("Discord did not answer in time");
                int got = read.Result;
                if (got <= 0) throw new IOException("the channel was closed");
                offset += got;
                count -= got;
            }
        }

        /// <summary>
        /// The pending read belongs to the old pipe, so it is dropped with it.
        /// </summary>
        private static void Close(ref Stream pipe, ref Task<int> pending)
        {
            try { if (pipe != null) pipe.Dispose(); }
            catch { }
            pipe = null;
            pending = null;
        }

        private static string Brief(byte[] body)
        {
            try { return Clip(Encoding.UTF8.GetString(body), 160); }
            catch { return ""; }
        }

        private static string Clip(string s, int max)
        {
            return s.Length > max ? s.Substring(0, max) : s;
        }

        private static long UnixNow()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private static string _lastWarn;

        private static void WarnOnce(string why)
        {
            // A reason repeated every RetryMs is logged once. A successful connect resets this.
            if (why == _lastWarn) return;
            _lastWarn = why;
            // Discord not being there is the normal case for a great many players, and is asked
            // about once every retry; a channel that opens and then dies is not.
            if (why == "Discord is not running") Log.Info("discord: not running, no status shown");
            else Log.Warn("discord: " + why);
        }
    }
}
