/*
 * Draws the launcher's left sidebar as one owner-painted control: a logo, a server status card,
 * one card per client slot, and optionally a radio widget, a server clock and a banner stacked at
 * the bottom. LayoutRows computes every hit and draw rectangle from the current size, the
 * configured client count and which optional pieces still fit. The mouse handlers and OnPaint read
 * only those cached rectangles, so anything that changes geometry (resize, SetSession, Radio,
 * ReloadSkin) reruns LayoutRows before Invalidate. Clicks are routed by area and surface as events
 * that the host handles. Slot indexes are zero-based inside the panel, while events and session
 * lookups use one-based client numbers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MuLauncher.Core;

namespace MuLauncher.UI
{
    /// <summary>
    /// Левая колонка: логотип, статус сервера, карточки слотов клиентов, баннер.
    /// </summary>
    public class ClientSlotsPanel : Control
    {
        readonly Config _cfg;
        Image _logo, _banner;
        /// <summary>
        /// Set only through SetSession. When _session is null, ClientAt returns null for every
        /// slot, so all slots are painted and clicked as free.
        /// </summary>
        GameSession _session;
        GameClient _active;

        /// <summary>
        /// Parallel lists: entry i of each list belongs to slot i. LayoutRows clears and refills
        /// all three together, so their counts always match _rows.Count.
        /// </summary>
        readonly List<Rectangle> _rows = new List<Rectangle>();
        readonly List<Rectangle> _buttons = new List<Rectangle>();
        readonly List<Rectangle> _gears = new List<Rectangle>();
        Rectangle _bannerRect;
        Rectangle _serverRect;          // статус-карточка над слотами
        Rectangle _clockRect;           // часы серверов
        bool _hoverBanner;
        /// <summary>
        /// Each hover index is -1 when nothing is hovered. OnMouseMove compares new values against
        /// these to decide whether a repaint is needed.
        /// </summary>
        int _hoverRow = -1, _hoverButton = -1, _hoverGear = -1;

        RadioRecord _radio;
        RadioBlock _radioBlock;          // виджет «Онлайн радио»

        /// <summary>
        /// The ticker gets a delegate rather than a rectangle, so it sees each new _clockRect after
        /// a relayout, including Rectangle.Empty when the clock is hidden.
        /// </summary>
        Timer _clockTimer;               // тик для часов серверов

        /// <summary>Запись «Онлайн радио»; null - виджет не показывается.</summary>
        public RadioRecord Radio
        {
            get { return _radio; }
            set
            {
                // The old widget is disposed before it is replaced, so assigning the same record
                // again rebuilds it. Assigning null frees its space for slot rows in the following
                // LayoutRows.
                if (_radioBlock != null) { _radioBlock.Dispose(); _radioBlock = null; }
                _radio = value;
                if (_radio != null) _radioBlock = new RadioBlock(_cfg, this, _radio);
                LayoutRows();
                Invalidate();
            }
        }

        /// <summary>Клик по логотипу в шапке.</summary>
        public event Action LogoClicked;

        public event Action<GameClient> ShowClient;      // клик по строке запущенного клиента - показать окно
        /// <summary>
        /// StartClient and SlotSettings receive the one-based slot number (i + 1), not the row
        /// index.
        /// </summary>
        public event Action<int> StartClient;            // клик по строке свободного слота - запустить
        public event Action<int> SlotSettings;           // шестерёнка → настройки клиента N
        public event Action BannerClicked;               // клик по баннеру

        /// <summary>Число игроков онлайн; -1 - неизвестно.</summary>
        public int PlayersOnline = -1;
        /// <summary>Сервер в сети - зелёная точка в карточке статуса.</summary>
        public bool ServerOnline;

        /// <summary>
        /// Row heights and gap in pixels. LayoutRows shrinks rows from 46 toward 34 first, and
        /// drops slots only after that.
        /// </summary>
        const int RowHMax = 46, RowHMin = 34, RowGap = 6;

        public ClientSlotsPanel(Config cfg)
        {
            _cfg = cfg;
            // All drawing happens in OnPaint with double buffering. ResizeRedraw repaints the
            // whole control on each resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = cfg.ColSidebar;
            _logo = LoadImage(cfg.SkinPath(cfg.Logo), "логотип");
            _banner = LoadImage(cfg.SkinPath(cfg.BannerImage), "баннер");
            _clockTimer = ServerClockView.Ticker(this, () => _clockRect);
        }

        /// <summary>
        /// The timer, radio widget and both images belong to this panel and are released only on
        /// explicit disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_clockTimer != null) { _clockTimer.Stop(); _clockTimer.Dispose(); }
                if (_radioBlock != null) _radioBlock.Dispose();
                if (_logo != null) _logo.Dispose();
                if (_banner != null) _banner.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>Перечитать логотип и баннер без рестарта.</summary>
        public void ReloadSkin()
        {
            // The old images are held until the new ones load, then disposed only if LoadImage
            // returned a different object. The new value may be null, in which case the logo falls
            // back to title text and the banner disappears.
            var logo = _logo; var banner = _banner;
            _logo = LoadImage(_cfg.SkinPath(_cfg.Logo), "логотип");
            _banner = LoadImage(_cfg.SkinPath(_cfg.BannerImage), "баннер");
            if (logo != null && logo != _logo) logo.Dispose();          // старые HBITMAP копились до рестарта
            if (banner != null && banner != _banner) banner.Dispose();
            // Relayout is needed because logo presence changes LogoBottom and the banner's aspect
            // ratio changes its height.
            LayoutRows(); Invalidate();
        }

        /// <summary>
        /// The decoded image is copied into a new Bitmap so the file stream can be closed; GDI+
        /// needs the source stream kept open for an image made by Image.FromStream. Any load
        /// failure is logged with the 'what' label and yields null, so callers treat a broken file
        /// like a missing one.
        /// </summary>
        static Image LoadImage(string path, string what)
        {
            if (path == null) return null;                 // файла нет - без предупреждения в логе
            try { using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read)) using (var it = Image.FromStream(fs)) return new Bitmap(it); }
            catch (Exception ex) { Log.Warn(what + " не загружен: " + ex.Message); return null; }
        }

        public void SetSession(GameSession session, GameClient active)
        {
            _session = session; _active = active;
            LayoutRows(); Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutRows();
        }

        /// <summary>
        /// Without a logo the header is 84 px, with one it is 120 px. Everything below is offset
        /// from this value, and any click above it counts as a logo click.
        /// </summary>
        int LogoBottom { get { return _logo == null ? 84 : 120; } }

        void LayoutRows()
        {
            _rows.Clear(); _buttons.Clear(); _gears.Clear();
            // The banner is at most 150 px wide with 14 px side margins. Its height follows the
            // image's aspect ratio, or is 96 with no image. Example: width 150 and a 300×200 image
            // give a height of 100.
            int bannerH = 96, bannerW = Math.Min(Width - 28, 150);
            if (_banner != null) bannerH = (int)Math.Round(bannerW * (double)_banner.Height / _banner.Width);
            // The banner's bottom sits 26 px above the panel bottom, which leaves room for the
            // version text drawn at Height − 20.
            _bannerRect = new Rectangle((Width - bannerW) / 2, Height - bannerH - 26, bannerW, bannerH);

            _serverRect = new Rectangle(10, LogoBottom + 26, Width - 20, 44);

            int top = _serverRect.Bottom + 10;
            // At least one slot is laid out even if MaxClients is zero or negative.
            int n = Math.Max(1, _cfg.MaxClients);
            // The fit test below reserves 42 px plus a 10 px margin for the clock, even though the
            // clock is then placed using ServerClockView.Height.
            int blockH = 42;
            // часы стоят над баннером, только если слоты минимальной высоты всё равно помещаются
            bool showClock = _bannerRect.Top - top - 10 - blockH >= n * (RowHMin + RowGap);
            _clockRect = showClock ? new Rectangle(0, _bannerRect.Top - ServerClockView.Height - 6, Width, ServerClockView.Height) : Rectangle.Empty;

            // radioFree is the lowest y available to the slots. It moves up past the clock and
            // then past the radio when each one is shown.
            int radioFree = showClock ? _clockRect.Top : _bannerRect.Top;
            // The radio is shown only if 76 px plus margin still leaves room for minimum-height
            // rows. Example: n 4 needs 4 × 40 = 160 px for rows on top of that.
            bool showRadio = _radioBlock != null && radioFree - top - 10 - 76 >= n * (RowHMin + RowGap);
            if (showRadio)
            {
                _radioBlock.Place(new Rectangle(8, radioFree - RadioBlock.H - 8, Width - 16, RadioBlock.H));
                radioFree = _radioBlock.Bounds.Top;
            }
            else if (_radioBlock != null) _radioBlock.Place(Rectangle.Empty);

            int avail = radioFree - top - 10;
            int rowH = RowHMax;
            // Rows shrink to fit but never below RowHMin. Example: avail 300 and n 6 give 6 × 52 =
            // 312 > 300, so rowH = max(34, 50 − 6) = 44.
            if (n * (rowH + RowGap) > avail)
                rowH = Math.Max(RowHMin, avail / n - RowGap);

            // слоты, которые не помещаются над радио, часами и баннером, не показываются
            int fit = Math.Max(1, avail / (rowH + RowGap));
            // Rows that don't fit at the final height are dropped, but one row is always kept.
            // Example: avail 200 and n 8 give rowH 34 and fit 200 / 40 = 5, so slots 6 to 8 are
            // neither shown nor clickable.
            if (n > fit) n = fit;
            // Rows stack downward from just below the status card. The gear sits 26 px and the
            // button 92 px from each row's right edge, and both are centred vertically in the row.
            for (int i = 0; i < n; i++)
            {
                var row = new Rectangle(8, top, Width - 16, rowH);
                _rows.Add(row);
                _gears.Add(new Rectangle(row.Right - 26, row.Y + (rowH - 18) / 2, 18, 18));
                _buttons.Add(new Rectangle(row.Right - 92, row.Y + (rowH - 24) / 2, 62, 24));
                top += rowH + RowGap;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Buttons are tested before gears, and gears before the row body. The first slot that
            // matches wins, and a button or gear hit also marks its row as hovered.
            int row = -1, btn = -1, gear = -1;
            for (int i = 0; i < _rows.Count; i++)
            {
                if (_buttons[i].Contains(e.Location)) { btn = i; row = i; break; }
                if (_gears[i].Contains(e.Location)) { gear = i; row = i; break; }
                if (_rows[i].Contains(e.Location)) { row = i; break; }
            }
            bool banner = _bannerRect.Contains(e.Location);
            // MouseMove returning true means the radio widget's own hover state changed, which
            // forces a repaint even when no slot or banner state changed.
            bool radioMove = _radioBlock != null && _radioBlock.MouseMove(e.Location);
            bool radioHot = _radioBlock != null && _radioBlock.Hot;
            // The cursor follows every move, the logo area included, which has no hover state of
            // its own. Repaint happens only when some hover state changed, not on every move.
            Cursor = (row >= 0 || banner || radioHot || e.Y < LogoBottom) ? Cursors.Hand : Cursors.Default;
            if (row != _hoverRow || btn != _hoverButton || gear != _hoverGear || banner != _hoverBanner || radioMove)
            {
                _hoverRow = row; _hoverButton = btn; _hoverGear = gear; _hoverBanner = banner;
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Leaving the panel clears every hover flag and tells the radio widget to clear its
            // own.
            _hoverRow = _hoverButton = _hoverGear = -1;
            _hoverBanner = false;
            if (_radioBlock != null) _radioBlock.MouseLeave();
            Invalidate();
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Hit order: the full-width logo strip first, then the banner, the radio widget, then
        /// slots. The gear is tested before the row because it lies inside the row. A click on the
        /// button falls through to the row branch and acts exactly like a click on the row body.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (e.Y < LogoBottom) { Fire(LogoClicked); return; }
            if (_bannerRect.Contains(e.Location)) { Fire(BannerClicked); return; }
            if (_radioBlock != null && _radioBlock.Click(e.Location)) return;
            for (int i = 0; i < _rows.Count; i++)
            {
                if (_gears[i].Contains(e.Location)) { if (SlotSettings != null) SlotSettings(i + 1); return; }
                if (_rows[i].Contains(e.Location))
                {
                    // A running client on this slot number gets ShowClient; an empty slot gets
                    // StartClient with its one-based number.
                    var c = ClientAt(i);
                    if (c != null) { if (ShowClient != null) ShowClient(c); }
                    else if (StartClient != null) StartClient(i + 1);
                    return;
                }
            }
            base.OnMouseClick(e);
        }

        /// <summary>
        /// Raises a parameterless event only when it has subscribers.
        /// </summary>
        static void Fire(Action a) { if (a != null) a(); }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The radio widget gets the wheel first; the base handler runs only when the widget
            // reports it did not consume it.
            if (_radioBlock != null && _radioBlock.Wheel(e.Location, e.Delta)) return;
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// Converts the zero-based row index to the session's one-based number. Returns null with
        /// no session, or when the session has no client with that number.
        /// </summary>
        GameClient ClientAt(int index)
        {
            return _session == null ? null : _session.ByNumber(index + 1);
        }

        static readonly Color RowBg = Color.FromArgb(26, 30, 42);
        static readonly Color RowBgHover = Color.FromArgb(34, 40, 56);
        static readonly Color Dim = Color.FromArgb(120, 128, 148);
        static readonly Color Green = Color.FromArgb(60, 200, 120);

        /// <summary>
        /// Painting goes back to front: background, header, status card, slots, then radio, clock,
        /// banner and version.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            using (var bg = new SolidBrush(_cfg.ColSidebar)) g.FillRectangle(bg, ClientRectangle);

            // _rows is empty only before the first layout, because LayoutRows always adds at least
            // one row.
            if (_rows.Count == 0) LayoutRows();

            DrawLogo(g);
            Theme.Text(g, Lang.T("slots_title"), Theme.F9, Dim,
                new RectangleF(14, LogoBottom + 4, Width - 28, 18), StringAlignment.Near, StringAlignment.Center, false);
            DrawServerCard(g);

            for (int i = 0; i < _rows.Count; i++) DrawSlot(g, i);

            if (_radioBlock != null) _radioBlock.Draw(g);
            ServerClockView.Draw(g, _clockRect, _cfg.ColText);
            DrawBanner(g);

            Theme.Text(g, "v" + Config.Version, Theme.F9, Color.FromArgb(90, 96, 114),
                new RectangleF(0, Height - 20, Width, 16), StringAlignment.Center, StringAlignment.Center, false);
        }

        /// <summary>
        /// The logo is scaled to fit a box Width−36 wide and 92 tall while keeping its aspect
        /// ratio. Example: a 400×200 logo in a 300 px panel gives k = min(264/400, 92/200) = 0.46,
        /// which draws it at 184×92. With no logo, the configured title is drawn as text.
        /// </summary>
        void DrawLogo(Graphics g)
        {
            if (_logo != null)
            {
                int maxW = Width - 36, maxH = 92;
                double k = Math.Min((double)maxW / _logo.Width, (double)maxH / _logo.Height);
                int w = (int)(_logo.Width * k), h = (int)(_logo.Height * k);
                g.DrawImage(_logo, (Width - w) / 2, 14 + (maxH - h) / 2, w, h);
                return;
            }
            Theme.Text(g, _cfg.Title, Theme.F14B, Color.White,
                new RectangleF(0, 26, Width, 40), StringAlignment.Center, StringAlignment.Center, false);
        }

        void DrawServerCard(Graphics g)
        {
            var card = _serverRect;
            // The border is drawn one pixel smaller so its right and bottom edges fall inside the
            // card.
            Theme.FillRound(g, card, 6, Color.FromArgb(30, 35, 48));
            Theme.DrawRound(g, new Rectangle(card.X, card.Y, card.Width - 1, card.Height - 1), 6, Color.FromArgb(52, 60, 80), 1f);

            string sub = _cfg.ArtSubtitle;
            string name = _cfg.ArtTitle;
            // The subtitle is appended with a middle dot only when it is non-empty.
            if (!string.IsNullOrEmpty(sub)) name += " · " + sub;
            Theme.Text(g, name, Theme.F10, Color.White,
                new RectangleF(card.X + 10, card.Y + 5, card.Width - 20, 18), StringAlignment.Near, StringAlignment.Center, false);
            var dot = new Rectangle(card.X + 10, card.Y + 28, 7, 7);
            using (var br = new SolidBrush(ServerOnline ? Green : Color.FromArgb(206, 62, 62))) g.FillEllipse(br, dot);
            string st = Lang.T(ServerOnline ? "online" : "offline");
            Theme.Text(g, st, Theme.F9, ServerOnline ? Green : Color.FromArgb(206, 62, 62),
                new RectangleF(card.X + 22, card.Y + 22, 120, 16), StringAlignment.Near, StringAlignment.Center, false);
            // The player count is drawn right-aligned and only when it is known (0 or more).
            if (PlayersOnline >= 0)
                Theme.Text(g, Lang.T("players_online", PlayersOnline), Theme.F9, Dim,
                    new RectangleF(card.X, card.Y + 22, card.Width - 10, 16), StringAlignment.Far, StringAlignment.Center, false);
        }

        /// <summary>
        /// A slot counts as running when the session has a client with its number. It is the active
        /// slot when that client's Number equals _active's, so matching is by number, not by
        /// reference.
        /// </summary>
        void DrawSlot(Graphics g, int i)
        {
            var row = _rows[i];
            var c = ClientAt(i);
            bool running = c != null;
            bool isActive = running && _active != null && _active.Number == c.Number;
            bool hot = i == _hoverRow;

            // Background priority: active (hover colour tinted 18% toward the accent) beats hover,
            // and hover beats the plain row colour.
            Theme.FillRound(g, row, 6, isActive ? Theme.Mix(RowBgHover, _cfg.ColAccent, 0.18) : (hot ? RowBgHover : RowBg));
            if (isActive)
                Theme.FillRound(g, new Rectangle(row.X, row.Y + 6, 3, row.Height - 12), 2, _cfg.ColAccent);

            var num = new Rectangle(row.X + 10, row.Y + (row.Height - 24) / 2, 24, 24);
            Theme.FillRound(g, num, 5, running ? Theme.Mix(_cfg.ColAccent, RowBg, 0.65) : Color.FromArgb(38, 44, 60));
            Theme.Text(g, (i + 1).ToString(), Theme.F10, running ? Color.White : Dim,
                new RectangleF(num.X, num.Y + 3, num.Width, 18), StringAlignment.Center, StringAlignment.Center, false);

            // A custom slot name from the config is used when set; otherwise a localized default
            // that includes the slot number.
            string nm = _cfg.SlotName(i + 1);
            if (string.IsNullOrEmpty(nm)) nm = Lang.T("client_n", i + 1);
            Theme.Text(g, nm, Theme.F10, running ? Color.White : _cfg.ColText,
                new RectangleF(num.Right + 10, row.Y + 6, row.Width - 150, 18), StringAlignment.Near, StringAlignment.Center, false);
            string st = Lang.T(running ? "slot_running" : "slot_ready");
            Color statusC = running ? Green : Dim;
            var dot = new Rectangle(num.Right + 11, row.Y + 28, 6, 6);
            using (var sb = new SolidBrush(statusC)) g.FillEllipse(sb, dot);
            Theme.Text(g, st, Theme.F9, statusC,
                new RectangleF(num.Right + 22, row.Y + 23, row.Width - 160, 16), StringAlignment.Near, StringAlignment.Center, false);

            // справа кнопка «Запустить» / «Показать» и шестерёнка
            var btn = _buttons[i];
            bool buttonHot = i == _hoverButton;
            // Running slots get a blue "show" button; free slots get an accent-coloured "start"
            // button. Each has a lighter variant while hovered.
            Theme.FillRound(g, btn, 4, running
                ? (buttonHot ? Color.FromArgb(70, 130, 220) : Color.FromArgb(56, 110, 196))
                : (buttonHot ? _cfg.ColAccentHover : _cfg.ColAccent));
            Theme.Text(g, Lang.T(running ? "slot_show" : "slot_start"), Theme.F9,
                running ? Color.White : Color.FromArgb(48, 38, 6),
                new RectangleF(btn.X, btn.Y + 4, btn.Width, 16), StringAlignment.Center, StringAlignment.Center, false);
            Theme.Icon(g, "settings", _gears[i], i == _hoverGear ? Color.White : Dim, 1.6f);
        }

        /// <summary>
        /// On hover the banner is drawn 3 px larger on each side, but the hit test still uses the
        /// uninflated _bannerRect.
        /// </summary>
        void DrawBanner(Graphics g)
        {
            if (_banner == null) return;
            var r = _bannerRect;
            if (_hoverBanner) r.Inflate(3, 3);
            g.DrawImage(_banner, r);
        }
    }
}
