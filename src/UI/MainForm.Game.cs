/*
 * Drives a game launch from the main window and supervises clients while they run. StartGame
 * applies settings and runs the anti-cheat checks on a worker thread, then Launch, back on the UI
 * thread, decides whether to start a client through the session. A periodic reap pass removes
 * exited clients and embeds pending ones. Two thread-pool timers send heartbeats and run Watch,
 * which can close clients and report findings. In multi mode, clients sit in slots on a rail, are
 * shown inside the window and can be switched with global hotkeys whose ids equal slot numbers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MuLauncher.Core;
using MuLauncher.Core.Platform;

namespace MuLauncher.UI
{
    // Запуск игры, проверки античита, надзор во время игры, режим multi со встраиванием окон
    // клиентов и горячие клавиши клиентов.
    public partial class MainForm
    {
        /// <summary>
        /// The client currently shown; it becomes null when that client exits.
        /// </summary>
        private GameClient _active;
        private System.Threading.Timer _watch, _alive;
        private DateTime _memAt, _filesAt;
        /// <summary>
        /// Holds 0 or 1 and is swapped atomically, so only one Watch pass runs at a time.
        /// </summary>
        private int _watchBusy;
        /// <summary>
        /// Findings already acted on, keyed Type:What, so each is reported and counted as a strike
        /// once until all clients have closed.
        /// </summary>
        private readonly HashSet<string> _struck = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a slot number to the UTC time its embedding began; TryEmbed gives up 30 seconds
        /// after that time.
        /// </summary>
        private readonly Dictionary<int, DateTime> _pendingEmbed = new Dictionary<int, DateTime>();
        private readonly HashSet<int> _starting = new HashSet<int>();   // слоты, чей запуск ещё в проверке
        /// <summary>
        /// Set once hotkeys are registered, so registration and removal each happen only once.
        /// </summary>
        private bool _hotkeys;

        [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);
        [DllImport("user32.dll", SetLastError = true)] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        private const int WM_HOTKEY = 0x0312;

        // ------------------------------------------------------------------ режим

        /// <summary>
        /// Серверы обоих режимов и MultiClient — спросить режим (последний выбор в user.ini) и
        /// сохранить сервер под него. false — игрок закрыл выбор.
        /// </summary>
        private bool ChooseMode()
        {
            // The player is asked only when multi-client play is enabled and servers of both kinds
            // exist; otherwise the layout simply follows the current configuration.
            bool both = _cfg.Servers.Any(s => s.Multi) && _cfg.Servers.Any(s => !s.Multi);
            if (_cfg.MultiClient && both)
            {
                // The last answer stored in user.ini is the default, falling back to MultiMode.
                bool? multi = ModeChoice.Ask(this, _cfg, _cfg.User.GetBool("Launcher", "LastMulti", _cfg.MultiMode));
                if (multi == null) return false;
                _cfg.User.Set("Launcher", "LastMulti", multi.Value);
                if (_cfg.CurrentServer.Multi != multi.Value)
                {
                    // If the current server is of the other kind, the first server of the chosen
                    // kind is selected and the server box follows it.
                    _cfg.UserServer = _cfg.Servers.First(s => s.Multi == multi.Value).Name;
                    _bottom.CmbServer.SelectedItem = _cfg.CurrentServer;
                }
                _cfg.SaveUser();
            }
            SetLayout(_cfg.MultiMode);
            return true;
        }

        /// <summary>Одиночная раскладка или multi: рельс слотов слева, справа домашняя страница или клиент.</summary>
        private void SetLayout(bool multi)
        {
            _multi = multi;
            SuspendLayout();
            // The multi controls are built once, on the first switch to multi, and afterwards only
            // shown or hidden.
            if (multi && _slots == null)
            {
                _slots = new ClientSlotsPanel(_cfg) { Dock = DockStyle.Left, Width = RailWidth };
                _top = new GameTopBar(_cfg) { Dock = DockStyle.Top, Visible = false };
                _host = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black, Visible = false };
                _slots.StartClient += StartClient;
                _slots.ShowClient += ShowClient;
                _slots.SlotSettings += SlotSettings;
                _slots.BannerClicked += () => OpenUrl(_cfg.BannerUrl);
                _slots.LogoClicked += BackToModeChoice;
                _top.HomeClicked += ShowHome;
                _top.MinimizeClicked += () => WindowState = FormWindowState.Minimized;
                _top.CloseClicked += Close;
                _top.DragStart += Drag;
                _host.Resize += (s, e) => PlaceActive();
                // Adding the rail last and bringing the host to the front makes the rail dock
                // first along the full height, the top bar across the remaining width and the host
                // fill the rest. The home page is brought above the host so it covers it until a
                // client is shown.
                Controls.Add(_host);
                Controls.Add(_top);
                Controls.Add(_slots);
                _host.BringToFront();
                _home.BringToFront();
            }
            // The radio control goes to whichever panel is visible, so only one of them shows it.
            if (_slots != null) { _slots.Visible = multi; _slots.Radio = multi ? _radio : null; }
            _sidebar.Visible = !multi;
            _art.Radio = multi ? null : _radio;
            // Hotkeys exist only in multi mode; leaving that mode returns to the home page and
            // releases them.
            if (multi) { _slots.SetSession(_session, _active); RegisterHotkeys(); } else { ShowHome(); UnregisterHotkeys(); }
            ResumeLayout(true);
            Log.Info("раскладка: " + (multi ? "multi" : "один клиент"));
        }

        private void BackToModeChoice()
        {
            // The mode cannot change while any client runs; if the player dismisses the mode
            // choice, the launcher closes.
            if (_session.AliveCount > 0) { ShowStatus(_state, "mode_locked"); return; }
            if (!ChooseMode()) Close();
        }

        private void SlotSettings(int n)
        {
            string name = Prompt.Ask(this, Lang.T("slot_name"), Lang.T("slot_name"), _cfg.SlotName(n));
            // A cancelled prompt returns null and changes nothing; an empty name is saved as
            // empty, and ActiveStatus then shows the slot by its number.
            if (name == null) return;
            _cfg.SetSlotName(n, name.Trim());
            _cfg.SaveUser();
            if (_slots != null) _slots.Invalidate();
        }

        // ------------------------------------------------------------------ запуск

        /// <summary>Клиент n в режиме multi: в свой слот, с окном лаунчера для встраивания при EmbedMode.</summary>
        private void StartClient(int n)
        {
            // Out-of-range slots, slots with a running client and slots whose checks are still in
            // progress are ignored, so a second click does not start a second client.
            if (n <= 0 || n > _cfg.MaxClients || _session.ByNumber(n) != null || _starting.Contains(n)) return;
            StartGame(n);
        }

        /// <summary>
        /// Запуск: бан, настройки игры, проверки античита в рабочем потоке, затем клиент.
        /// slot 0 — одиночный режим (клиент 1 без встраивания).
        /// </summary>
        private void StartGame(int slot)
        {
            // Once the strike count reaches StrikesToBan, launching needs a successful unlock in
            // the ban dialog; a StrikesToBan of 0 turns this check off.
            if (_cfg.StrikesToBan > 0 && Strikes.Get(_cfg) >= _cfg.StrikesToBan && !BanDialog()) return;
            var launcher = PlatformServices.Current.Launcher;
            launcher.ApplySettings(_cfg);
            launcher.ApplyGraphics(_cfg);
            // The current state is kept so that a refused launch can return to Playing while other
            // clients still run.
            var keep = _state;
            _starting.Add(slot);
            ShowStatus(LauncherState.Checking, "ac_checking");
            // The token and manifest are read here on the UI thread, so the worker uses the values
            // current when the launch began.
            var ct = _cts.Token;
            var m = _manifest;
            Task.Run(() =>
            {
                List<CheatProblem> probs, master;
                try
                {
                    probs = AntiCheat.CheckBeforeLaunch(_cfg, m, ct);
                    master = _cfg.AntiCheatEnabled && _cfg.VerifyBeforeLaunch ? AntiCheat.VerifyAgainstMaster(_cfg, m, ct) : new List<CheatProblem>();
                }
                catch (OperationCanceledException) { return; }
                // A cancelled check simply ends the task; otherwise the results go back to the UI
                // thread through BeginInvoke.
                BeginInvoke(new Action(() => Launch(slot, probs, master, keep)));
            });
        }

        /// <summary>Итог проверок: блокирующие — отказ с окном, предупреждения — показать и запускать.</summary>
        private void Launch(int slot, List<CheatProblem> probs, List<CheatProblem> master, LauncherState keep)
        {
            // The slot is released first, so whatever the outcome below, it can be started again.
            _starting.Remove(slot);
            var blocking = AntiCheat.Blocking(probs);
            if (blocking.Count > 0)
            {
                ShowStatus(keep == LauncherState.Playing ? LauncherState.Playing : LauncherState.Ready, "ac_title");
                // Repair is offered only when a modified client file is among the blocking
                // problems; choosing it starts RunUpdate.
                if (BlockedDialog(AntiCheat.Describe(blocking), blocking.Any(p => p.Type == CheatProblem.Kind.ModifiedFile)))
                    RunUpdate(true, true);
                return;
            }
            if (master.Count > 0)
            {
                // At most six failed file names go into the status line and the message.
                string names = string.Join(", ", master.Take(6).Select(p => p.What));
                ShowStatus(keep == LauncherState.Playing ? LauncherState.Playing : LauncherState.Ready, "verify_broken", names);
                MessageBox.Show(this, Lang.T("verify_broken", names) + "\n\n" + Lang.T("verify_hint"),
                                Lang.T("ac_title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var warns = AntiCheat.Warnings(probs);
            // Warnings are shown, but they do not stop the launch.
            if (warns.Count > 0)
                MessageBox.Show(this, AntiCheat.Describe(warns), _cfg.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);

            ShowStatus(LauncherState.Checking, "launching");
            GameClient c;
            try
            {
                // Embedding applies only to multi-mode slots with EmbedMode on. The host handle is
                // passed only when the multi controls exist, and single mode runs as client 1.
                bool embed = slot > 0 && _cfg.EmbedMode;
                PlatformServices.Current.Chores.BeforeLaunch(_cfg);
                c = _session.Start(_cfg, slot > 0 ? slot : 1, embed && _host != null ? _host.Handle : IntPtr.Zero);
                // The timestamp opens the 30-second window in which ReapClients keeps calling
                // TryEmbed.
                if (embed) _pendingEmbed[c.Number] = DateTime.UtcNow;
            }
            catch (Exception e)
            {
                // A failed start returns to Ready with the error text, and nothing has been added
                // to the session.
                Log.Error("игра не запустилась", e);
                ShowStatus(LauncherState.Ready, "error", e.Message);
                return;
            }
            _active = c;
            ShowStatus(LauncherState.Playing, "playing");
            ClientsChanged();
            // Supervision and the heartbeat start with the first client; StartWatch leaves timers
            // that already run alone.
            StartWatch();
            if (!_multi)
            {
                // AfterStart: close — окно уходит с экрана, но лаунчер живёт (надзор, пульс,
                // CloseGameWithLauncher) и возвращается, когда игра закрыта; minimize — в панель
                // задач; иное — окно остаётся.
                if (_cfg.AfterStart == "close") Hide();
                else if (_cfg.AfterStart == "minimize") WindowState = FormWindowState.Minimized;
            }
        }

        /// <summary>Окно «запуск заблокирован»; true — игрок выбрал восстановление файлов.</summary>
        private bool BlockedDialog(string text, bool repair)
        {
            using (var f = DarkDialog(Lang.T("ac_title"), 460, 300))
            {
                f.Controls.Add(new Label { Text = text, Bounds = new Rectangle(16, 14, 428, 220), ForeColor = Color.FromArgb(215, 219, 230) });
                // The OK button returns Cancel, so only the repair button, added when repair is
                // true, makes the method return true.
                var ok = DialogButton(Lang.T("ok"), new Rectangle(344, 250, 100, 34), DialogResult.Cancel);
                f.Controls.Add(ok);
                if (repair) f.Controls.Add(DialogButton(Lang.T("ac_repair"), new Rectangle(168, 250, 168, 34), DialogResult.Retry));
                return f.ShowDialog(this) == DialogResult.Retry;
            }
        }

        /// <summary>Окно бана: код запроса, поле кода разблокировки от поддержки. true — снят.</summary>
        private bool BanDialog()
        {
            string request = Unlock.RequestCode(_cfg);
            using (var f = DarkDialog(Lang.T("ac_banned"), 480, 330))
            {
                var hint = new Label { Text = Lang.T("ac_banned") + "\n" + Lang.T("ac_banned_hint", request) + "\n\n" + Lang.T("ac_unlock_hint"), Bounds = new Rectangle(16, 14, 448, 110), ForeColor = Color.FromArgb(215, 219, 230) };
                var code = new RoundedText { Bounds = new Rectangle(16, 160, 448, 30) };
                var result = new Label { Bounds = new Rectangle(16, 196, 448, 40), ForeColor = Color.FromArgb(206, 62, 62) };
                var copy = DialogButton(Lang.T("ac_copy"), new Rectangle(16, 270, 110, 34), DialogResult.None);
                var support = DialogButton(Lang.T("ac_support"), new Rectangle(134, 270, 170, 34), DialogResult.None);
                var unlock = DialogButton(Lang.T("ac_unlock"), new Rectangle(312, 270, 152, 34), DialogResult.None);
                copy.Click += (s, e) => { try { Clipboard.SetText(request); } catch (Exception ex) { Log.Warn("буфер обмена: " + ex.Message); } };
                support.Click += (s, e) => OpenUrl(_cfg.DiscordInvite);
                // A wrong or expired code leaves the dialog open with a message; only an accepted
                // code sets OK and closes it.
                unlock.Click += (s, e) =>
                {
                    switch (Unlock.TryApply(_cfg, code.Box.Text))
                    {
                        case Unlock.Result.Ok: f.DialogResult = DialogResult.OK; break;
                        case Unlock.Result.Expired: result.Text = Lang.T("ac_unlock_expired"); break;
                        default: result.Text = Lang.T("ac_unlock_invalid"); break;
                    }
                };
                f.Controls.AddRange(new Control[] { hint, new Label { Text = Lang.T("ac_unlock_code"), Bounds = new Rectangle(16, 134, 448, 22), ForeColor = Color.FromArgb(180, 188, 208) }, code, result, copy, support, unlock });
                // Closing the dialog any other way keeps the ban in place and cancels the launch.
                if (f.ShowDialog(this) != DialogResult.OK) return false;
                MessageBox.Show(this, Lang.T("ac_unlocked"), _cfg.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
        }

        private Form DarkDialog(string title, int w, int h)
        {
            return new Form
            {
                Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(w, h),
                BackColor = Color.FromArgb(30, 34, 46), ForeColor = Color.White, Font = Theme.F10
            };
        }

        private FlatButton DialogButton(string text, Rectangle r, DialogResult result)
        {
            var b = new FlatButton { Text = text, Bounds = r, TextFont = Theme.F10B, Back = _cfg.ColAccent, Hover = _cfg.ColAccentHover };
            // With None, the button does nothing by itself and the caller wires up its Click.
            if (result != DialogResult.None) b.Click += (s, e) => b.FindForm().DialogResult = result;
            return b;
        }

        // ------------------------------------------------------------------ клиенты

        private void ClientsChanged()
        {
            // The client bar shows when more than one client is alive, or always when
            // ClientBarSolo is set.
            _sidebar.SetClients(_session, _session.AliveCount > 1 || _cfg.ClientBarSolo);
            _sidebar.SetActiveClient(_active);
            if (_slots != null) _slots.SetSession(_session, _active);
            ShowStatus(_state, _statusKey, _statusArgs);   // Start — «start_more», пока есть свободный слот
        }

        private string ActiveStatus()
        {
            if (_active == null) return "";
            string name = _cfg.SlotName(_active.Number);
            return Lang.T("client_running", name.Length > 0 ? name : Lang.T("client_n", _active.Number));
        }

        /// <summary>Раз в секунду: вышедшие клиенты уходят, ждущие встраивания встраиваются.</summary>
        private void ReapClients()
        {
            var emb = PlatformServices.Current.Embedder;
            // DropExited returns each exited client once, so the cleanup below runs once per
            // client.
            foreach (var c in _session.DropExited())
            {
                Log.Info("клиент " + c.Number + " закрыт");
                emb.Detach(c);
                _pendingEmbed.Remove(c.Number);
                // If the shown client exited, the home page takes its place.
                if (_active == c) { _active = null; ShowHome(); }
                ClientsChanged();
                if (_session.AliveCount == 0)
                {
                    StopWatch();
                    // When the last client is gone, the timers stop and the finding memory is
                    // cleared so the same finding can be acted on in the next session. A window
                    // hidden or minimized after start comes back.
                    _struck.Clear();
                    if (!Visible) Show();
                    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    Finished("ready");
                }
            }
            // The keys are copied because TryEmbed removes entries when it succeeds or times out.
            foreach (int n in _pendingEmbed.Keys.ToList()) TryEmbed(_session.ByNumber(n));
        }

        /// <summary>
        /// Клиент, создавший окно внутри лаунчера (-parentHWND), принимается как есть (AdoptChild);
        /// иначе его главное окно прицепляется к лаунчеру (Attach). Ждём до 30 секунд.
        /// </summary>
        private void TryEmbed(GameClient c)
        {
            if (c == null || _host == null) return;
            var emb = PlatformServices.Current.Embedder;
            bool done;
            try
            {
                // With UseClientEmbed, the client is expected to create its window inside the
                // host, and it is found there by process id.
                IntPtr child = _cfg.UseClientEmbed ? emb.FindChildOf(_host.Handle, c.Process.Id) : IntPtr.Zero;
                if (child != IntPtr.Zero) { c.Window = child; emb.AdoptChild(c, child); done = true; }
                else
                {
                    IntPtr w = c.Window;
                    if (w != IntPtr.Zero) emb.HideEarly(w);   // не мелькать до встраивания
                    // Without such a child, the main window is hidden first and attached to the
                    // launcher form. No window yet means another try on the next pass.
                    done = w != IntPtr.Zero && emb.Attach(c, Handle);
                }
            }
            catch (Exception e) { Log.Warn("встраивание клиента " + c.Number + ": " + e.Message); done = false; }
            if (done) { _pendingEmbed.Remove(c.Number); ShowClient(c); }
            else if (DateTime.UtcNow - _pendingEmbed[c.Number] > TimeSpan.FromSeconds(30))
            {
                _pendingEmbed.Remove(c.Number);
                Log.Warn("клиент " + c.Number + " не встроен: окно не найдено");
            }
        }

        /// <summary>Показать клиент: встроенный — в области справа под верхней полосой.</summary>
        private void ShowClient(GameClient c)
        {
            if (c == null) return;
            var emb = PlatformServices.Current.Embedder;
            // The previously shown client is hidden first, so only one embedded client is visible
            // at a time.
            if (_active != null && _active != c) emb.SetVisible(_active, false);
            _active = c;
            // A client that is not embedded, or any client in single mode, only becomes the active
            // one, and the window layout stays as it is.
            if (_multi && emb.IsEmbedded(c))
            {
                _home.Visible = false;
                _top.Visible = _host.Visible = true;
                PlaceActive();
                emb.SetVisible(c, true);
                emb.Focus(c);
            }
            ClientsChanged();
        }

        private void ShowHome()
        {
            if (_active != null) PlatformServices.Current.Embedder.SetVisible(_active, false);
            if (_top != null) _top.Visible = false;
            if (_host != null) _host.Visible = false;
            _home.Visible = true;
        }

        /// <summary>Ставит встроенный клиент в область _host и проверяет, что разрешение туда влезает.</summary>
        private void PlaceActive()
        {
            var emb = PlatformServices.Current.Embedder;
            if (_active == null || _host == null || !emb.IsEmbedded(_active)) return;
            int w, h;
            // A resolution larger than the host only raises a status warning; placement still goes
            // ahead.
            if (Config.ParseResolution(_cfg.UserResolution, out w, out h) && (w > _host.Width || h > _host.Height))
                ShowStatus(_state, "embed_too_big", _cfg.UserResolution);
            // The position is the host's top-left corner in screen coordinates, which is why
            // moving the form calls this again.
            Point p = _host.PointToScreen(Point.Empty);
            int fw, fh;
            emb.TryGetFrame(_active, out fw, out fh);
            emb.Place(_active, p.X, p.Y, 0, 0);
            // Frame sizes are added so the client area matches the chosen resolution: 1024x768
            // with a 16 by 39 frame is sized to 1040x807. The resize runs only when the resolution
            // parsed to positive sizes.
            if (w > 0 && h > 0) emb.Resize(_active, w + fw, h + fh);
            // The position is applied again after the resize.
            emb.Reassert(_active, p.X, p.Y, 0, 0);
        }

        protected override void OnMove(EventArgs e) { base.OnMove(e); PlaceActive(); }

        // ------------------------------------------------------------------ горячие клавиши

        private void RegisterHotkeys()
        {
            // Registration needs a window handle, and it is skipped when hotkeys are off or
            // already registered.
            if (_hotkeys || !_cfg.ClientHotkeys || !IsHandleCreated) return;
            try
            {
                // Ids 1 to 9 equal slot numbers, and WndProc reads them as such. Each key is the
                // digit key n or the numpad key n, depending on UseNumpadHotkeys, combined with
                // HotkeyModifiers.
                for (int n = 1; n <= 9; n++)
                    if (!RegisterHotKey(Handle, n, _cfg.HotkeyModifiers, (uint)((_cfg.UseNumpadHotkeys ? 0x60 : 0x30) + n)))
                        Log.Warn("горячая клавиша " + _cfg.HotkeyLabel(n) + " занята");
                // A key already taken elsewhere is only logged; the rest stay registered, and the
                // flag is set anyway.
                _hotkeys = true;
            }
            catch (Exception e) { Log.Warn("горячие клавиши клиентов недоступны: " + e.Message); }
        }

        private void UnregisterHotkeys()
        {
            if (!_hotkeys) return;
            _hotkeys = false;
            try { for (int n = 1; n <= 9; n++) UnregisterHotKey(Handle, n); }
            catch (Exception e) { Log.Warn("горячие клавиши: " + e.Message); }
        }

        protected override void WndProc(ref Message m)
        {
            // WParam carries the hotkey id, which is the slot number; an empty slot gives null,
            // which ShowClient ignores.
            if (m.Msg == WM_HOTKEY) ShowClient(_session.ByNumber(m.WParam.ToInt32()));
            base.WndProc(ref m);
        }

        // ------------------------------------------------------------------ надзор

        private void StartWatch()
        {
            if (_alive == null)
                _alive = new System.Threading.Timer(o => LauncherAlive.Beat(_cfg, _session.AliveCount), null, 0, LauncherAlive.IntervalMs);
            if (_watch != null || !_cfg.AntiCheatEnabled || !_cfg.Watch) return;
            // Starting both clocks now makes the first memory and file scans wait their own
            // intervals; the first Watch pass comes one WatchIntervalSec after start.
            _memAt = _filesAt = DateTime.UtcNow;
            _watch = new System.Threading.Timer(o => Watch(), null, _cfg.WatchIntervalSec * 1000, _cfg.WatchIntervalSec * 1000);
        }

        private void StopWatch()
        {
            if (_watch != null) { _watch.Dispose(); _watch = null; }
            if (_alive != null) { _alive.Dispose(); _alive = null; }
        }

        /// <summary>
        /// Проход надзора (рабочий поток): процессы каждый раз, память и файлы — по своим
        /// интервалам. Новая блокирующая находка: по WatchAction закрыть клиенты ("kill") или
        /// предупредить, добавить нарушение и отправить отчёт.
        /// </summary>
        internal void Watch()
        {
            // If another pass is still running, this one returns at once instead of overlapping
            // it.
            if (Interlocked.Exchange(ref _watchBusy, 1) != 0) return;
            try
            {
                var clients = _session.Clients.Where(c => c.Alive).ToList();
                if (clients.Count == 0) return;
                var probs = AntiCheat.ScanProcesses(_cfg, _manifest);
                var now = DateTime.UtcNow;
                if (_cfg.MemoryScan && (now - _memAt).TotalSeconds >= _cfg.MemoryScanIntervalSec)
                {
                    _memAt = now;
                    var pids = new List<int>();
                    // A client that exited in the meantime throws on Id and is skipped.
                    foreach (var c in clients) try { pids.Add(c.Process.Id); } catch { }
                    probs.AddRange(AntiCheat.ScanMemoryOpeners(_cfg, pids));
                }
                if ((now - _filesAt).TotalSeconds >= _cfg.WatchFileIntervalSec)
                {
                    _filesAt = now;
                    probs.AddRange(AntiCheat.VerifyFiles(_cfg, _manifest, _cts.Token));
                }
                // HashSet.Add returns false for a finding already recorded, so only new findings
                // reach the actions below.
                var blocking = AntiCheat.Blocking(probs).Where(p => _struck.Add(p.Type + ":" + p.What)).ToList();
                if (blocking.Count == 0) return;
                string what = string.Join("; ", blocking.Select(p => p.What + (string.IsNullOrEmpty(p.Details) ? "" : " (" + p.Details + ")")));
                bool kill = _cfg.WatchAction == "kill";
                // With kill, all clients are closed before the strike is counted and the report is
                // sent; otherwise they keep running and the player is only warned.
                if (kill) _session.CloseAll();
                int strikes = Strikes.Add(_cfg, what);
                CheatReport.Send(_cfg, what, strikes, kill);
                // The text ends with the ban notice once strikes reach the limit, with a strike
                // count while below it, or with nothing when bans are off.
                string text = Lang.T(kill ? "ac_killed" : "ac_warned") + "\n\n" + AntiCheat.Describe(blocking) + "\n\n"
                    + (_cfg.StrikesToBan > 0 && strikes >= _cfg.StrikesToBan ? Lang.T("ac_banned")
                       : _cfg.StrikesToBan > 0 ? Lang.T("ac_strike", strikes, _cfg.StrikesToBan) : "");
                // The message is queued only while the form can still receive BeginInvoke.
                if (_closing || !IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    if (!Visible) Show();
                    MessageBox.Show(this, text.Trim(), Lang.T("ac_title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { Log.Error("надзор античита", e); }
            finally { Interlocked.Exchange(ref _watchBusy, 0); }
        }
    }
}
