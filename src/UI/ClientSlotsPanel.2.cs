namespace MuLauncher.UI
{
    /// <summary>
    /// A custom-drawn sidebar with logo, server card, slot rows, clock and banner. Rows are
    /// 0-based, while slot numbers in events and the session are 1-based.
    /// </summary>
    public class ClientSlotsPanel : System.Windows.Forms.Control
    {
        static readonly System.Drawing.Color RowBg = System.Drawing.Color.FromArgb(26, 30, 42);
        static readonly System.Drawing.Color RowBgHover = System.Drawing.Color.FromArgb(34, 40, 56);
        static readonly System.Drawing.Color Dim = System.Drawing.Color.FromArgb(120, 128, 148);
        static readonly System.Drawing.Color Green = System.Drawing.Color.FromArgb(60, 200, 120);
        readonly MuLauncher.Core.Config _cfg;
        System.Drawing.Image _logo;
        System.Drawing.Image _banner;
        MuLauncher.Core.GameSession _session;
        MuLauncher.Core.GameClient _active;
        System.Drawing.Rectangle _bannerRect;
        System.Drawing.Rectangle _serverRect;
        System.Drawing.Rectangle _clockRect;
        bool _hoverBanner;
        System.Windows.Forms.Timer _clockTimer;
        const int RowHMax = 46, RowHMin = 34, RowGap = 6;
        public event System.Action<MuLauncher.Core.GameClient> ShowClient;
        public event System.Action<int> StartClient;
        public event System.Action<int> SlotSettings;
        public event System.Action BannerClicked;
        public event System.Action LogoClicked;
        readonly System.Collections.Generic.List<System.Drawing.Rectangle> _rows = new System.Collections.Generic.List<System.Drawing.Rectangle>();
        readonly System.Collections.Generic.List<System.Drawing.Rectangle> _buttons = new System.Collections.Generic.List<System.Drawing.Rectangle>();
        readonly System.Collections.Generic.List<System.Drawing.Rectangle> _gears = new System.Collections.Generic.List<System.Drawing.Rectangle>();
        int _hoverRow = -1, _hoverButton = -1, _hoverGear = -1;
        public bool ServerOnline;
        public int PlayersOnline = -1;
        public ClientSlotsPanel(MuLauncher.Core.Config cfg)
        {
            _cfg = cfg;
            SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.ResizeRedraw | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = cfg.ColSidebar;
            _logo = LoadImage(cfg.SkinPath(cfg.Logo), "логотип");
            _banner = LoadImage(cfg.SkinPath(cfg.BannerImage), "баннер");
            // A getter is passed because LayoutRows replaces _clockRect on every layout, and a
            // captured value would go stale.
            _clockTimer = ServerClockView.Ticker(this, () => _clockRect);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && _clockTimer != null) { _clockTimer.Stop(); _clockTimer.Dispose(); }
            base.Dispose(disposing);
        }
        /// <summary>
        /// New images load before the old ones are disposed, so painting never meets a disposed
        /// image. The ReferenceEquals checks skip disposing an image that was reused.
        /// </summary>
        public void ReloadSkin()
        {
            System.Drawing.Image oldLogo = _logo, oldBanner = _banner;
            _logo = LoadImage(_cfg.SkinPath(_cfg.Logo), "логотип");
            _banner = LoadImage(_cfg.SkinPath(_cfg.BannerImage), "баннер");
            if (oldLogo != null && !object.ReferenceEquals(oldLogo, _logo)) oldLogo.Dispose();
            if (oldBanner != null && !object.ReferenceEquals(oldBanner, _banner)) oldBanner.Dispose();
            LayoutRows();
            Invalidate();
        }
        static System.Drawing.Image LoadImage(string path, string what)
        {
            if (path == null) return null;
            // The image is copied into a new Bitmap because an image from FromStream needs its
            // stream open for its whole life. The copy lets the file close at once. Null on
            // failure makes the callers draw their fallbacks.
            try { using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read)) using (var img = System.Drawing.Image.FromStream(fs)) return new System.Drawing.Bitmap(img); }
            catch (System.Exception e) { MuLauncher.Core.Log.Warn(what + " не загружен: " + e.Message); return null; }
        }
        public void SetSession(MuLauncher.Core.GameSession session, MuLauncher.Core.GameClient active)
        {
            _session = session;
            _active = active;
            LayoutRows();
            Invalidate();
        }
        protected override void OnResize(System.EventArgs e) { base.OnResize(e); LayoutRows(); }
        /// <summary>
        /// With a logo, the strip is 14 + 92 + 14 = 120 px. With the text title it is 84 px. Clicks
        /// above this line open the logo action.
        /// </summary>
        int LogoBottom { get { return _logo != null ? 14 + 92 + 14 : 84; } }
        void LayoutRows()
        {
            _rows.Clear();
            _buttons.Clear();
            _gears.Clear();
            int bannerH = 96;
            int bannerW = System.Math.Min(Width - 28, 150);
            // The banner is at most 150 px wide and keeps its aspect ratio. For example, a 300x200
            // image gives 150x100.
            if (_banner != null) bannerH = (int)System.Math.Round(bannerW * (double)_banner.Height / _banner.Width);
            _bannerRect = new System.Drawing.Rectangle((Width - bannerW) / 2, Height - bannerH - 26, bannerW, bannerH);
            _serverRect = new System.Drawing.Rectangle(10, LogoBottom + 26, Width - 20, 44);
            const int clockH = 36, clockGap = 6;
            // The clock is shown only if, after it, every slot still fits at minimum height. For
            // example, MaxClients 3 needs 36 + 6 + 3 * 40 + 10 = 172 px.
            int clockNeed = clockH + clockGap + System.Math.Max(1, _cfg.MaxClients) * (RowHMin + RowGap) + 10;
            bool clockVisible = (_bannerRect.Top - _serverRect.Bottom - 10) >= clockNeed;
            _clockRect = clockVisible ? new System.Drawing.Rectangle(0, _bannerRect.Top - clockH - clockGap, Width, clockH) : System.Drawing.Rectangle.Empty;
            int slotsTop = _serverRect.Bottom + 10;
            int bottom = (clockVisible ? _clockRect.Top : _bannerRect.Top) - 10;
            int rowH = RowHMax;
            int count = System.Math.Max(1, _cfg.MaxClients);
            // Rows shrink to fit but never below RowHMin. For example, 5 slots in 200 px: 5 * 52 =
            // 260 > 200, so rowH = max(34, 40 - 6) = 34.
            if (count * (rowH + RowGap) > bottom - slotsTop)
                rowH = System.Math.Max(RowHMin, (bottom - slotsTop) / count - RowGap);
            int perScreen = System.Math.Max(1, (bottom - slotsTop) / (rowH + RowGap));
            // If even minimum-height rows do not fit, the slots beyond perScreen get no row and
            // cannot be clicked.
            if (count > perScreen) count = perScreen;
            for (int i = 0; i < count; i++)
            {
                var r = new System.Drawing.Rectangle(8, slotsTop, Width - 16, rowH);
                _rows.Add(r);
                // The gear ends 8 px and the button 30 px from the row's right edge, both centred
                // vertically.
                _gears.Add(new System.Drawing.Rectangle(r.Right - 26, r.Y + (rowH - 18) / 2, 18, 18));
                _buttons.Add(new System.Drawing.Rectangle(r.Right - 92, r.Y + (rowH - 24) / 2, 62, 24));
                slotsTop += rowH + RowGap;
            }
        }
        protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
        {
            // The button and gear lie inside the row, so they are tested before the row. Otherwise
            // they could never be hovered.
            int row = -1, btn = -1, gear = -1;
            for (int i = 0; i < _rows.Count; i++)
            {
                if (_buttons[i].Contains(e.Location)) { btn = i; row = i; break; }
                if (_gears[i].Contains(e.Location)) { gear = i; row = i; break; }
                if (_rows[i].Contains(e.Location)) { row = i; break; }
            }
            bool hb = _bannerRect.Contains(e.Location);
            if (row != _hoverRow || btn != _hoverButton || gear != _hoverGear || hb != _hoverBanner)
            {
                _hoverRow = row; _hoverButton = btn; _hoverGear = gear; _hoverBanner = hb;
                // The logo strip gets the hand cursor too, because a click there fires
                // LogoClicked.
                Cursor = row >= 0 || hb || e.Y < LogoBottom ? System.Windows.Forms.Cursors.Hand : System.Windows.Forms.Cursors.Default;
                Invalidate();
            }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(System.EventArgs e)
        { _hoverRow = _hoverButton = _hoverGear = -1; _hoverBanner = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseClick(System.Windows.Forms.MouseEventArgs e)
        {
            // The logo strip is checked first and spans the full width.
            if (e.Y < LogoBottom) { Fire(LogoClicked); return; }
            if (_bannerRect.Contains(e.Location)) { Fire(BannerClicked); return; }
            for (int i = 0; i < _rows.Count; i++)
            {
                // The gear is tested before the row. A click on the button falls through to the
                // row, so it shows or starts the client just as a row click does.
                if (_gears[i].Contains(e.Location)) { var ss = SlotSettings; if (ss != null) ss(i + 1); return; }
                if (_rows[i].Contains(e.Location))
                {
                    var c = ClientAt(i);
                    if (c != null) { var h = ShowClient; if (h != null) h(c); }
                    else { var s = StartClient; if (s != null) s(i + 1); }
                    return;
                }
            }
            base.OnMouseClick(e);
        }
        static void Fire(System.Action a) { if (a != null) a(); }
        MuLauncher.Core.GameClient ClientAt(int index)
        {
            if (_session == null) return null;
            return _session.ByNumber(index + 1);
        }
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            using (var b = new System.Drawing.SolidBrush(_cfg.ColSidebar)) g.FillRectangle(b, ClientRectangle);
            // Layout is done on demand if painting comes before any resize.
            if (_rows.Count == 0) LayoutRows();
            DrawLogo(g);
            Theme.Text(g, MuLauncher.Core.Lang.T("slots_title"), Theme.F9, Dim, new System.Drawing.RectangleF(14, LogoBottom + 4, Width - 28, 18), System.Drawing.StringAlignment.Near, System.Drawing.StringAlignment.Center, false);
            DrawServerCard(g);
            for (int i = 0; i < _rows.Count; i++) DrawSlot(g, i);
            ServerClockView.Draw(g, _clockRect, _cfg.ColText);
            DrawBanner(g);
            Theme.Text(g, "v" + MuLauncher.Core.Config.Version, Theme.F9, System.Drawing.Color.FromArgb(90, 96, 114), new System.Drawing.RectangleF(0, Height - 20, Width, 16), System.Drawing.StringAlignment.Center, System.Drawing.StringAlignment.Center, false);
        }
        void DrawLogo(System.Drawing.Graphics g)
        {
            if (_logo != null)
            {
                int maxW = Width - 36, maxH = 92;
                // The logo scales to fit within maxW by 92 px and keeps its aspect ratio. Small
                // logos are scaled up.
                double scale = System.Math.Min(maxW / (double)_logo.Width, maxH / (double)_logo.Height);
                int w = (int)(_logo.Width * scale), h = (int)(_logo.Height * scale);
                g.DrawImage(_logo, (Width - w) / 2, 14 + (maxH - h) / 2, w, h);
            }
            else
                Theme.Text(g, _cfg.Title, Theme.F14B, System.Drawing.Color.White, new System.Drawing.RectangleF(0, 26, Width, 40), System.Drawing.StringAlignment.Center, System.Drawing.StringAlignment.Center, false);
        }
        void DrawServerCard(System.Drawing.Graphics g)
        {
            Theme.FillRound(g, _serverRect, 6, System.Drawing.Color.FromArgb(30, 35, 48));
            Theme.DrawRound(g, new System.Drawing.Rectangle(_serverRect.X, _serverRect.Y, _serverRect.Width - 1, _serverRect.Height - 1), 6, System.Drawing.Color.FromArgb(52, 60, 80), 1f);
            string title = _cfg.ArtTitle;
            if (!string.IsNullOrEmpty(_cfg.ArtSubtitle)) title += " · " + _cfg.ArtSubtitle;
            Theme.Text(g, title, Theme.F10, System.Drawing.Color.White, new System.Drawing.RectangleF(_serverRect.X + 10, _serverRect.Y + 5, _serverRect.Width - 20, 18), System.Drawing.StringAlignment.Near, System.Drawing.StringAlignment.Center, false);
            var dot = new System.Drawing.Rectangle(_serverRect.X + 10, _serverRect.Y + 28, 7, 7);
            using (var b = new System.Drawing.SolidBrush(ServerOnline ? Green : System.Drawing.Color.FromArgb(206, 62, 62))) g.FillEllipse(b, dot);
            string status = MuLauncher.Core.Lang.T(ServerOnline ? "online" : "offline");
            Theme.Text(g, status, Theme.F9, ServerOnline ? Green : System.Drawing.Color.FromArgb(206, 62, 62), new System.Drawing.RectangleF(_serverRect.X + 22, _serverRect.Y + 22, 120, 16), System.Drawing.StringAlignment.Near, System.Drawing.StringAlignment.Center, false);
            if (PlayersOnline >= 0)
                Theme.Text(g, MuLauncher.Core.Lang.T("players_online", PlayersOnline), Theme.F9, Dim, new System.Drawing.RectangleF(_serverRect.X, _serverRect.Y + 22, _serverRect.Width - 10, 16), System.Drawing.StringAlignment.Far, System.Drawing.StringAlignment.Center, false);
        }
        void DrawSlot(System.Drawing.Graphics g, int i)
        {
            var r = _rows[i];
            var client = ClientAt(i);
            bool running = client != null;
            // Active is matched by slot number, not by object, so a different instance for the
            // same slot still counts.
            bool active = running && _active != null && _active.Number == client.Number;
            bool hover = i == _hoverRow;
            Theme.FillRound(g, r, 6, active ? Theme.Mix(RowBgHover, _cfg.ColAccent, 0.18) : hover ? RowBgHover : RowBg);
            if (active) Theme.FillRound(g, new System.Drawing.Rectangle(r.X, r.Y + 6, 3, r.Height - 12), 2, _cfg.ColAccent);
            var badge = new System.Drawing.Rectangle(r.X + 10, r.Y + (r.Height - 24) / 2, 24, 24);
            Theme.FillRound(g, badge, 5, running ? Theme.Mix(_cfg.ColAccent, RowBg, 0.65) : System.Drawing.Color.FromArgb(38, 44, 60));
            Theme.Text(g, (i + 1).ToString(), Theme.F10, running ? System.Drawing.Color.White : Dim, new System.Drawing.RectangleF(badge.X, badge.Y + 3, badge.Width, 18), System.Drawing.StringAlignment.Center, System.Drawing.StringAlignment.Center, false);
            string name = _cfg.SlotName(i + 1);
            if (string.IsNullOrEmpty(name)) name = MuLauncher.Core.Lang.T("client_n", i + 1);
            Theme.Text(g, name, Theme.F10, running ? System.Drawing.Color.White : _cfg.ColText, new System.Drawing.RectangleF(badge.Right + 10, r.Y + 6, r.Width - 150, 18), System.Drawing.StringAlignment.Near, System.Drawing.StringAlignment.Center, false);
            string state = running ? MuLauncher.Core.Lang.T("slot_running") : MuLauncher.Core.Lang.T("slot_ready");
            var sc = running ? Green : Dim;
            using (var b = new System.Drawing.SolidBrush(sc)) g.FillEllipse(b, badge.Right + 11, r.Y + 28, 6, 6);
            Theme.Text(g, state, Theme.F9, sc, new System.Drawing.RectangleF(badge.Right + 22, r.Y + 23, r.Width - 160, 16), System.Drawing.StringAlignment.Near, System.Drawing.StringAlignment.Center, false);
            var bt = _buttons[i];
            bool bh = i == _hoverButton;
            Theme.FillRound(g, bt, 4, running ? (bh ? System.Drawing.Color.FromArgb(70, 130, 220) : System.Drawing.Color.FromArgb(56, 110, 196)) : (bh ? _cfg.ColAccentHover : _cfg.ColAccent));
            Theme.Text(g, MuLauncher.Core.Lang.T(running ? "slot_show" : "slot_start"), Theme.F9, running ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(48, 38, 6), new System.Drawing.RectangleF(bt.X, bt.Y + 4, bt.Width, 16), System.Drawing.StringAlignment.Center, System.Drawing.StringAlignment.Center, false);
            Theme.Icon(g, "settings", _gears[i], i == _hoverGear ? System.Drawing.Color.White : Dim, 1.6f);
        }
        void DrawBanner(System.Drawing.Graphics g)
        {
            if (_banner == null) return;
            var r = _bannerRect;
            // On hover the banner grows 3 px on each side, past _bannerRect.
            if (_hoverBanner) r.Inflate(3, 3);
            g.DrawImage(_banner, r);
        }
    }
}
