/*
 * Main launcher window. It builds the sidebar, art panel, bottom bar and settings overlay, wires
 * their events, and drives the update check, game start and background polling. OnShown starts the
 * skin cache, picks the mode, starts a one-second UI timer and a 15-second poll, then either runs
 * RunUpdate or reports ready. RunUpdate works on a pool task guarded by _updating and reports back
 * through ShowStatus, which moves to the UI thread and derives the start button's text and enabled
 * state from _state. Closing sets _closing first so late callbacks stop touching the form;
 * OnFormClosed then cancels work and releases timers, clients and radio.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MuLauncher.Core;
using MuLauncher.Core.Platform;

namespace MuLauncher.UI
{
    /// <summary>
    /// Главное окно лаунчера. Одиночный режим: слева Sidebar, справа ArtPanel, внизу BottomBar,
    /// поверх всего — SettingsOverlay. Режим multi: слева ClientSlotsPanel, справа та же домашняя
    /// страница или окно выбранного клиента под GameTopBar. Окно создаёт части, связывает их
    /// события и ведёт проверку обновлений, запуск игры, надзор античита и фоновые опросы.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// SidebarWidth and BottomHeight are pixel sizes for the docked sidebar and bottom bar
        /// built in the constructor.
        /// </summary>
        private const int SidebarWidth = 200, BottomHeight = 100, RailWidth = 230;

        private readonly Config _cfg;
        /// <summary>
        /// Tracks launched game clients; AliveCount and FreeNumber feed the button text, the close
        /// prompt and the multi-client start.
        /// </summary>
        private readonly GameSession _session = new GameSession();
        private readonly Sidebar _sidebar;
        private readonly ArtPanel _art;
        private readonly BottomBar _bottom;
        /// <summary>
        /// Holds the art panel and bottom bar together, so the sidebar docks beside them at full
        /// height.
        /// </summary>
        private readonly Panel _home = new Panel { Dock = DockStyle.Fill };
        /// <summary>
        /// _slots, _top and _host stay null until a multi layout creates them, so every use here
        /// checks for null.
        /// </summary>
        private ClientSlotsPanel _slots;
        private GameTopBar _top;
        private Panel _host;
        private readonly SettingsOverlay _settings;
        private readonly RadioRecord _radio;
        private readonly Updater _updater;
        private Manifest _manifest;
        private UpdatePlan _plan;
        /// <summary>
        /// Cancelled once, in OnFormClosed; its token goes to every update run so closing aborts
        /// downloads.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// _state, _statusKey and _statusArgs hold the last status, so ApplyLanguage and Poll can
        /// redraw it in a new language or with a fresh online hint.
        /// </summary>
        private LauncherState _state = LauncherState.Checking;
        private string _statusKey = "checking";
        private object[] _statusArgs = new object[0];
        private bool _multi;
        /// <summary>
        /// An int, not a bool, so Interlocked.Exchange can use it: 1 while an update task runs, 0
        /// otherwise.
        /// </summary>
        private int _updating;
        /// <summary>
        /// Set before the form goes away; worker callbacks check it to avoid BeginInvoke on a
        /// closing form.
        /// </summary>
        private bool _closing;
        private System.Windows.Forms.Timer _second;
        /// <summary>
        /// Fires on a pool thread, unlike _second, which ticks on the UI thread.
        /// </summary>
        private System.Threading.Timer _poll;

        /// <summary>Режим снимка: раскладка и отрисовка без сети, обновления и таймеров.</summary>
        public bool PreviewMode { get; set; }

        /// <summary>
        /// With no border there is no title bar, so Drag releases mouse capture and sends
        /// WM_NCLBUTTONDOWN with HTCAPTION to make Windows move the window as if its caption were
        /// dragged.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        private const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2;

        public MainForm(Config cfg)
        {
            _cfg = cfg;
            // язык интерфейса — до первого текста на экране
            Lang.Use(Lang.CodeOf(cfg.UserLang), cfg.ExeDir);
            Text = cfg.Title;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(cfg.Width, cfg.Height);
            BackColor = cfg.ColSidebar;
            DoubleBuffered = true;
            _updater = new Updater(cfg);
            // Report is raised from the update worker thread, so OnProgress posts its work to the
            // UI thread.
            _updater.Report += OnProgress;

            _sidebar = new Sidebar(cfg) { Dock = DockStyle.Left, Width = SidebarWidth };
            _art = new ArtPanel(cfg) { Dock = DockStyle.Fill };
            _bottom = new BottomBar(cfg) { Dock = DockStyle.Bottom, Height = BottomHeight };
            // порядок: последним добавленный докуется первым — боковая панель во всю высоту
            _home.Controls.Add(_art);
            _home.Controls.Add(_bottom);
            Controls.Add(_home);
            // Added after _home, so it docks first and takes the full left edge.
            Controls.Add(_sidebar);

            _art.MinimizeClicked += () => WindowState = FormWindowState.Minimized;
            _art.CloseClicked += Close;
            _art.DragStart += p => Drag();
            _sidebar.ItemClicked += NavClicked;
            _sidebar.DiscordClicked += () => OpenUrl(_cfg.DiscordInvite);
            _sidebar.LogoClicked += LogoClicked;
            _sidebar.ClientClicked += ShowClient;
            _bottom.BtnStart.Click += (s, e) => StartClicked();

            foreach (string l in cfg.Languages) _bottom.CmbLang.Items.Add(l);
            // FindIndex gives -1 when the saved language is not listed, which leaves no selection.
            // The handler is attached only afterwards, so this first selection does not trigger
            // LanguagePicked or a save.
            _bottom.CmbLang.SelectedIndex = cfg.Languages.FindIndex(l => Lang.CodeOf(l) == Lang.CodeOf(cfg.UserLang));
            _bottom.CmbLang.SelectedIndexChanged += (s, e) => LanguagePicked();
            foreach (ServerEntry se in cfg.Servers) _bottom.CmbServer.Items.Add(se);
            // The selection is set before the handler is attached, so it does not count as a
            // server change.
            _bottom.CmbServer.SelectedItem = cfg.CurrentServer;
            _bottom.CmbServer.SelectedIndexChanged += (s, e) => ServerPicked();
            _bottom.ShowServer = cfg.Servers.Count > 1;
            _settings = new SettingsOverlay(cfg) { Bounds = ClientRectangle, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
            _settings.LanguageChanged += ApplyLanguage;
            // Repair applies at once and forces a full hash check, whatever AutoDownload and
            // FullHashCheck say.
            _settings.RepairRequested += () => RunUpdate(true, true);
            Controls.Add(_settings);
            _radio = new RadioRecord(cfg);
            _art.Radio = _radio;
            // Checking keeps the start button disabled until OnShown decides the state.
            ShowStatus(LauncherState.Checking, "checking");
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Preview only lays out and shows Ready: no cleanup, skins, timers, poll or update.
            if (PreviewMode) { SetLayout(_cfg.MultiMode); ShowStatus(LauncherState.Ready, "ready"); return; }
            PlatformServices.Current.SelfUpdate.CleanupLeftovers(_cfg);
            SkinCache.Changed += SkinChanged;
            SkinCache.Start(_cfg);
            // If no mode is chosen, the launcher closes before any timer or update starts.
            if (!ChooseMode()) { Close(); return; }
            if (_radio.WantsOn) _radio.Play();
            _second = new System.Windows.Forms.Timer { Interval = 1000 };
            _second.Tick += (s, a) => EachSecond();
            _second.Start();
            // Due time 0 runs the first poll at once, then every 15 seconds.
            _poll = new System.Threading.Timer(o => Poll(), null, 0, 15000);
            if (_cfg.CheckOnStart) RunUpdate(false);
            else ShowStatus(LauncherState.Ready, "ready");
        }

        // ------------------------------------------------------------------ статус

        /// <summary>Состояние и текст статуса по ключу Lang; текст перечитывается при смене языка.</summary>
        private void ShowStatus(LauncherState state, string key, params object[] args)
        {
            // Called from worker threads as well; it re-posts itself to the UI thread with the
            // same arguments.
            if (InvokeRequired) { BeginInvoke(new Action(() => ShowStatus(state, key, args))); return; }
            _state = state; _statusKey = key; _statusArgs = args;
            // подсказка — доступность сервера из последнего опроса (OnlineState 0 — ещё не опрошен)
            string online = _bottom.OnlineState == 0 ? "" : Lang.T(_bottom.OnlineState == 1 ? "online" : "offline");
            // The online hint is blanked while updating.
            _bottom.SetStatus(Lang.T(key, args), state == LauncherState.Updating ? "" : online);
            // Button caption: NeedUpdate gives "update", missing client gives "download_client",
            // Error gives "retry". In multi mode, with one client alive and a free slot,
            // FreeNumber is above 0, so it reads "start_more"; otherwise "start".
            _bottom.BtnStart.Text = Lang.T(state == LauncherState.NeedUpdate ? "update"
                : state == LauncherState.NeedClient || state == LauncherState.NotInstalled ? "download_client"
                : state == LauncherState.Error ? "retry"
                : _multi && _session.AliveCount > 0 && _session.FreeNumber(_cfg.MaxClients) > 0 ? "start_more" : "start");
            // Disabled while checking or updating. Playing disables it only in single mode,
            // because multi mode can start more clients.
            _bottom.BtnStart.Enabled = state != LauncherState.Checking && state != LauncherState.Updating
                && !(state == LauncherState.Playing && !_multi);
            if (_top != null) { _top.Status = ActiveStatus(); _top.Invalidate(); }
        }

        /// <summary>
        /// Progress text and bars replace the status line until ShowStatus runs again.
        /// </summary>
        private void OnProgress(ProgressInfo p)
        {
            if (_closing) return;
            BeginInvoke(new Action(() =>
            {
                _bottom.BarTotal.Value = p.Total;
                _bottom.BarFile.Value = p.Current;
                string eta = Fmt.Eta(p.TotalBytes - p.DoneBytes, p.SpeedBps);
                // Sizes, speed and ETA appear only once bytes are known and some are done. For
                // example, 0 done bytes of 50 MB gives an empty hint; the ETA part is dropped when
                // Fmt.Eta returns an empty string.
                string hint = p.TotalBytes > 1 && p.DoneBytes > 0
                    ? Fmt.Size(p.DoneBytes) + " / " + Fmt.Size(p.TotalBytes) + "   " + Fmt.Speed(p.SpeedBps) + "   "
                      + (eta.Length > 0 ? Lang.T("eta", eta) : "")
                    : "";
                // Trim removes the trailing spaces left when the ETA part is empty.
                _bottom.SetStatus(string.IsNullOrEmpty(p.File) ? p.Status : p.Status + "  " + p.File, hint.Trim());
            }));
        }

        // ------------------------------------------------------------------ обновление

        /// <summary>Манифест, план и (с AutoDownload или по кнопке) загрузка — в рабочем потоке.</summary>
        private void RunUpdate(bool apply, bool fullHash = false)
        {
            // Exchange returns the old value, so a second call while a run is active returns at
            // once; the finally block resets it to 0.
            if (Interlocked.Exchange(ref _updating, 1) != 0) return;
            ShowStatus(LauncherState.Checking, "checking");
            var ct = _cts.Token;
            Task.Run(() =>
            {
                try
                {
                    _manifest = _updater.FetchManifest(ct);
                    var su = PlatformServices.Current.SelfUpdate;
                    // The launcher updates itself before checking game files; when
                    // DownloadAndRestart reports success the form closes and no plan is made.
                    if (_cfg.SelfUpdate && su.IsUpdateAvailable(_manifest))
                    {
                        if (su.DownloadAndRestart(_cfg, _manifest, s => BeginInvoke(new Action(() => _bottom.SetStatus(s, ""))), ct))
                        { BeginInvoke(new Action(Close)); return; }
                    }
                    // A repair or the FullHashCheck setting asks the updater for a full hash
                    // check.
                    _plan = _updater.Check(_manifest, fullHash || _cfg.FullHashCheck, ct);
                    if (!_plan.NeedsUpdate) { Finished("uptodate"); return; }
                    // Without an explicit apply, a repair or AutoDownload, it only reports the
                    // file count and size; the button then reads "update", and StartClicked calls
                    // RunUpdate(true).
                    if (!(apply || fullHash || _cfg.AutoDownload))
                    { ShowStatus(LauncherState.NeedUpdate, "need_update", _plan.Download.Count, Fmt.Size(_plan.TotalBytes)); return; }
                    Apply(ct);
                }
                catch (OperationCanceledException) { }
                catch (ManifestException ex)
                {
                    // Signature and parse failures get their own message keys; any other reason
                    // uses "no_manifest".
                    string key = ex.Reason == ManifestFailure.Signature ? "no_manifest_sig"
                               : ex.Reason == ManifestFailure.Parse ? "no_manifest_parse" : "no_manifest";
                    Log.Warn("обновление не проверено: " + ex.Message);
                    // A failed manifest still allows play if the game exe exists; otherwise the
                    // reason text is passed into "not_installed".
                    if (File.Exists(GameStarter.FindGameExe(_cfg))) ShowStatus(LauncherState.Ready, key);
                    else ShowStatus(LauncherState.NotInstalled, "not_installed", Lang.T(key));
                }
                catch (Exception ex)
                {
                    Log.Error("обновление не удалось", ex);
                    // A FileNotFoundException inside the error is reported as a missing server
                    // file, with its message.
                    if (ex.InnerException is FileNotFoundException) ShowStatus(LauncherState.Error, "server_missing", ex.Message);
                    else ShowStatus(LauncherState.Error, "error", ex.Message);
                }
                finally { Interlocked.Exchange(ref _updating, 0); }
            });
        }

        private void Apply(CancellationToken ct)
        {
            // Files cannot be replaced while the game runs, so the update stays pending.
            if (_updater.IsGameRunning()) { ShowStatus(LauncherState.NeedUpdate, "game_running"); return; }
            if (!PlatformServices.Current.Launcher.CanWriteToClientDir(_cfg))
            {
                // Invoke, not BeginInvoke, so the worker waits for the user's answer before
                // setting the status.
                Invoke(new Action(() =>
                {
                    if (MessageBox.Show(this, Lang.T("elevate"), _cfg.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes
                        && PlatformServices.Current.Launcher.RestartElevated())
                    { _closing = true; Close(); }
                }));
                ShowStatus(LauncherState.NeedUpdate, "need_update", _plan.Download.Count, Fmt.Size(_plan.TotalBytes));
                return;
            }
            ShowStatus(LauncherState.Updating, "downloading");
            // Runs synchronously on the update worker; the plan is cleared only after it returns
            // without throwing.
            _updater.Apply(_plan, ct);
            _plan = null;
            Finished("done");
        }

        /// <summary>Клиент в порядке: готов к запуску, если его exe на месте.</summary>
        private void Finished(string key)
        {
            // Even a fresh install is only Ready when the exe is present; otherwise the user is
            // sent toward the full client.
            if (File.Exists(GameStarter.FindGameExe(_cfg))) ShowStatus(LauncherState.Ready, key);
            else ShowStatus(LauncherState.NeedClient, "no_client");
        }

        private void StartClicked()
        {
            // Checking and Updating match no case, matching the disabled button.
            switch (_state)
            {
                case LauncherState.NeedUpdate: RunUpdate(true); break;
                case LauncherState.NeedClient:
                case LauncherState.NotInstalled: OpenUrl(_cfg.FullClientUrl); break;
                case LauncherState.Error: RunUpdate(false); break;
                case LauncherState.Ready:
                case LauncherState.Playing:
                    // Multi mode starts the next free client number; single mode always uses 0.
                    if (_multi) StartClient(_session.FreeNumber(_cfg.MaxClients)); else StartGame(0);
                    break;
            }
        }

        // ------------------------------------------------------------------ окно, язык, сервер, ссылки

        private void Drag()
        {
            try { ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero); }
            catch (Exception e) { Log.Warn("перетаскивание окна недоступно: " + e.Message); }
        }

        private void NavClicked(NavItem n)
        {
            // A "settings" entry without a URL opens the overlay; one with a URL is treated as a
            // link.
            if (string.Equals(n.Key, "settings", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(n.Url)) OpenSettingsWindow();
            else OpenUrl(n.Url);
        }

        private void LogoClicked()
        {
            // The logo opens the first nav link that has a URL; with none, it does nothing.
            var first = _cfg.Nav.FirstOrDefault(n => !string.IsNullOrEmpty(n.Url));
            if (first != null) OpenUrl(first.Url);
        }

        private void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            Log.Info("открываем ссылку: " + url);
            // UseShellExecute lets the shell open the URL with the default handler; failures are
            // only logged.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception e) { Log.Warn("браузер не открыл " + url + ": " + e.Message); }
        }

        /// <summary>Карточка настроек поверх окна; подложка — снимок того, что она закрывает.</summary>
        public void OpenSettingsWindow()
        {
            if (_settings.Visible) return;
            // Math.Max keeps the bitmap at least 1×1, since a zero-size window would give an
            // invalid Bitmap size.
            var shot = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
            try { DrawToBitmap(shot, new Rectangle(Point.Empty, ClientSize)); } catch (Exception e) { Log.Warn("подложка настроек: " + e.Message); }
            // The previous backdrop is disposed before it is replaced, so repeated openings do not
            // pile up bitmaps.
            if (_settings.Backdrop != null) _settings.Backdrop.Dispose();
            _settings.Backdrop = shot;
            _settings.Open();
        }

        private void LanguagePicked()
        {
            if (_bottom.CmbLang.SelectedItem == null) return;
            string code = Lang.CodeOf(_bottom.CmbLang.SelectedItem.ToString());
            // Also stops a loop: when ApplyLanguage sets SelectedIndex, the event fires again but
            // the code already matches.
            if (code == Lang.CodeOf(_cfg.UserLang)) return;
            _cfg.UserLang = code;
            _cfg.SaveUser();
            ApplyLanguage();
        }

        /// <summary>Новый язык: таблица Lang и все тексты на экране.</summary>
        private void ApplyLanguage()
        {
            Lang.Use(Lang.CodeOf(_cfg.UserLang), _cfg.ExeDir);
            int i = _cfg.Languages.FindIndex(l => Lang.CodeOf(l) == Lang.CodeOf(_cfg.UserLang));
            if (i >= 0 && i != _bottom.CmbLang.SelectedIndex) _bottom.CmbLang.SelectedIndex = i;
            // Redraws the stored status under the new language.
            ShowStatus(_state, _statusKey, _statusArgs);
            // _slots and _top may be null in single mode, hence the check.
            foreach (Control c in new Control[] { _sidebar, _art, _bottom, _slots, _top })
                if (c != null) c.Invalidate(true);
        }

        private void ServerPicked()
        {
            var s = _bottom.CmbServer.SelectedItem as ServerEntry;
            if (s == null || s == _cfg.CurrentServer) return;
            // Multi layout needs both the global MultiClient setting and the server's own Multi
            // flag.
            bool multi = _cfg.MultiClient && s.Multi;
            if (multi != _multi && _session.AliveCount > 0)
            {
                // Switching mode with clients alive is refused; putting back the old server fires
                // this handler again, which returns at the earlier check.
                _bottom.CmbServer.SelectedItem = _cfg.CurrentServer;
                ShowStatus(_state, "mode_locked");
                return;
            }
            _cfg.UserServer = s.Name;
            _cfg.SaveUser();
            if (multi != _multi) SetLayout(multi);
            // Polls at once so the online hint reflects the new server.
            Poll();
        }

        private void SkinChanged()
        {
            // SkinCache may raise Changed before the handle exists or during closing; those events
            // are dropped.
            if (_closing || !IsHandleCreated) return;
            BeginInvoke(new Action(() =>
            {
                _sidebar.ReloadSkin();
                _art.ReloadSkin();
                if (_slots != null) _slots.ReloadSkin();
            }));
        }

        // ------------------------------------------------------------------ фон: Discord, сервер, счётчик

        private void EachSecond()
        {
            DiscordPresence.Report(_cfg, _session);
            ReapClients();
        }

        /// <summary>
        /// Limits Discord widget fetches to one per five minutes; only pool threads in Poll read
        /// and write it.
        /// </summary>
        private DateTime _widgetAt = DateTime.MinValue;

        /// <summary>Рабочий поток: доступность сервера (TCP) и счётчик онлайна Discord.</summary>
        private void Poll()
        {
            if (PreviewMode || _closing) return;
            ThreadPool.QueueUserWorkItem(o =>
            {
                ServerEntry s = _cfg.CurrentServer;
                bool online = ServerOnline(s.Host, s.Port);
                // -2 means no fetch this round and leaves the sidebar alone; -1 means the fetch
                // failed; 0 or more is the count.
                int discord = -2;
                if (!string.IsNullOrEmpty(_cfg.DiscordWidget) && DateTime.UtcNow - _widgetAt > TimeSpan.FromMinutes(5))
                {
                    // Stamped before the fetch, so a failed fetch also waits five minutes before
                    // the next try.
                    _widgetAt = DateTime.UtcNow;
                    try
                    {
                        string json = new Downloader().GetString(_cfg.DiscordWidget);
                        discord = json == null ? -1 : (int)Json.Long(Json.Field(Json.Parse(json), "presence_count"), -1);
                    }
                    catch (Exception e) { Log.Warn("счётчик Discord не прочитан: " + e.Message); discord = -1; }
                }
                if (_closing || !IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    _bottom.OnlineState = online ? 1 : 2;
                    if (_slots != null) { _slots.ServerOnline = online; _slots.Invalidate(); }
                    if (discord > -2) { _sidebar.DiscordOnline = discord; _sidebar.Invalidate(); }
                    // The status is redrawn for the fresh online hint, but not during checking or
                    // updating, so progress text is not overwritten.
                    if (_state != LauncherState.Updating && _state != LauncherState.Checking) ShowStatus(_state, _statusKey, _statusArgs);
                }));
            });
        }

        /// <summary>Сервер жив, если на его адрес открывается TCP-соединение за 3 секунды.</summary>
        private static bool ServerOnline(string host, int port)
        {
            try
            {
                using (var tcp = new TcpClient())
                {
                    var ar = tcp.BeginConnect(host, port, null, null);
                    // The wait is bounded at 3000 ms; EndConnect is called only when the connect
                    // finished and the socket is connected.
                    bool ok = ar.AsyncWaitHandle.WaitOne(3000) && tcp.Connected;
                    if (ok) tcp.EndConnect(ar);
                    return ok;
                }
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------ закрытие

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Asks only for a user close, with live clients and CloseGameWithLauncher on; _closing
            // skips the question for closes the launcher starts itself.
            if (!_closing && _session.AliveCount > 0 && _cfg.CloseGameWithLauncher && e.CloseReason == CloseReason.UserClosing)
            {
                if (MessageBox.Show(this, Lang.T("close_with_game", _session.AliveCount), _cfg.Title,
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                { e.Cancel = true; return; }
            }
            // Set before the base call, so callbacks arriving during shutdown see it.
            _closing = true;
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Cancels any running update; RunUpdate swallows the resulting
            // OperationCanceledException.
            _cts.Cancel();
            if (_second != null) _second.Stop();
            if (_poll != null) _poll.Dispose();
            StopWatch();
            SkinCache.Changed -= SkinChanged;
            // Game clients are closed only when the setting asks for it; otherwise they keep
            // running after the launcher exits.
            if (_session.AliveCount > 0 && _cfg.CloseGameWithLauncher) _session.CloseAll();
            PlatformServices.Current.Embedder.DetachAll();
            UnregisterHotkeys();
            // Panels drop their reference before the radio is disposed.
            _art.Radio = null;
            if (_slots != null) _slots.Radio = null;
            _radio.Dispose();
            DiscordPresence.Shutdown();
            base.OnFormClosed(e);
        }
    }
}
