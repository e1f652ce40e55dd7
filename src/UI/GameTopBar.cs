using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using MuLauncher.Core;

namespace MuLauncher.UI
{
    /// <summary>Компактная верхняя панель окна игры: статус, домой (свернуть в лаунчер), свернуть.</summary>
    public class GameTopBar : Control
    {
        readonly Config _cfg;
        Rectangle _min, _close, _home;
        public event Action MinimizeClicked;
        public event Action CloseClicked;
        public event Action HomeClicked;
        public event Action DragStart;
        int _hover = -1;
        public string Status = "";

        public GameTopBar(Config cfg)
        {
            _cfg = cfg;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Buttons at y 4 with height 24 sit vertically centred in this 32 px bar.
            Height = 32;
            BackColor = Color.FromArgb(16, 18, 26);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            _close = new Rectangle(Width - 34, 4, 24, 24);
            _min = new Rectangle(Width - 66, 4, 24, 24);
            _home = new Rectangle(10, 4, 84, 24);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Hover index: 0 minimize, 1 close, 2 home, −1 none. The cursor and the repaint change
            // only when the index does.
            int h = _min.Contains(e.Location) ? 0 : _close.Contains(e.Location) ? 1 : _home.Contains(e.Location) ? 2 : -1;
            if (h != _hover)
            {
                _hover = h;
                Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Buttons are tested before the drag and return early, so pressing one never starts a
            // drag. Any mouse button counts.
            if (_min.Contains(e.Location)) { if (MinimizeClicked != null) MinimizeClicked(); return; }
            if (_close.Contains(e.Location)) { if (CloseClicked != null) CloseClicked(); return; }
            if (_home.Contains(e.Location)) { if (HomeClicked != null) HomeClicked(); return; }
            if (e.Button == MouseButtons.Left && DragStart != null) DragStart();
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            using (var br = new SolidBrush(BackColor)) g.FillRectangle(br, ClientRectangle);

            Color fore = _hover == 2 ? Color.White : _cfg.ColText;
            Theme.Icon(g, "home", new Rectangle(_home.X, _home.Y + 3, 18, 18), fore, 1.5f);
            Theme.Text(g, Lang.T("to_launcher"), Theme.F9, fore,
                new RectangleF(_home.X + 24, _home.Y, 70, _home.Height), StringAlignment.Near, StringAlignment.Center, false);
            using (var pen = new Pen(Color.FromArgb(45, 52, 70)))
                g.DrawLine(pen, _home.Right + 10, 8, _home.Right + 10, Height - 8);
            using (var br = new SolidBrush(Color.FromArgb(60, 200, 120)))
                g.FillEllipse(br, _home.Right + 22, Height / 2 - 3, 6, 6);
            // The status text ends 84 px before the right edge, short of the minimize button at
            // Width − 66.
            Theme.Text(g, Status, Theme.F9, _cfg.ColText,
                new RectangleF(_home.Right + 36, 0, Width - _home.Right - 120, Height),
                StringAlignment.Near, StringAlignment.Center, false);

            DrawBtn(g, _min, "min", _hover == 0);
            DrawBtn(g, _close, "close", _hover == 1);
        }

        void DrawBtn(Graphics g, Rectangle r, string icon, bool hover)
        {
            if (hover) Theme.FillRound(g, r, 4, Color.FromArgb(50, 255, 255, 255));
            Theme.Icon(g, icon, r, hover ? Color.White : _cfg.ColText, 1.6f);
        }
    }

    /// <summary>Нижняя панель: два тонких индикатора, выпадающие списки и кнопка ЗАПУСКА.</summary>
    public class BottomBar : Panel
    {
        readonly Config _cfg;

        int _online;
        /// <summary>0 — проверка сервера ещё идёт; 1 — сервер отвечает; 2 — сервер не отвечает.</summary>
        public int OnlineState
        {
            get { return _online; }
            set
            {
                // The status, hint and dot all live in the top 34 px, so only that strip is
                // repainted.
                if (_online == value) return;
                _online = value;
                Invalidate(new Rectangle(0, 0, Width, 34));
            }
        }
        public readonly ThinBar BarTotal = new ThinBar();
        public readonly ThinBar BarFile = new ThinBar();
        public readonly FlatCombo CmbServer = new FlatCombo();
        public readonly FlatCombo CmbLang = new FlatCombo();
        public readonly FlatButton BtnStart = new FlatButton();
        string _status = "";
        string _hint = "";

        public BottomBar(Config cfg)
        {
            _cfg = cfg;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = cfg.ColBottom;
            BarTotal.Bar = cfg.ColBarTotal;
            BarFile.Bar = cfg.ColBarFile;
            BarTotal.Track = BarFile.Track = Color.FromArgb(228, 232, 240);
            BtnStart.Back = cfg.ColAccent;
            BtnStart.Hover = cfg.ColAccentHover;
            BtnStart.Fore = Color.FromArgb(48, 38, 6);
            BtnStart.Radius = 5;
            BtnStart.Chevron = true;
            BtnStart.Text = Lang.T("start");
            // This panel paints the percentage labels outside the bars' own bounds, so a bar value
            // change has to invalidate that strip here.
            EventHandler repaintPct = (s, e) => Invalidate(PctStrip());
            BarTotal.ValueChanged += repaintPct;
            BarFile.ValueChanged += repaintPct;

            Controls.Add(BarTotal); Controls.Add(BarFile);
            Controls.Add(CmbServer); Controls.Add(CmbLang); Controls.Add(BtnStart);
        }

        public void SetStatus(string text, string hint = "")
        {
            if (_status == text && _hint == hint) return;
            // Null arguments are stored as empty strings, so OnPaint never receives null.
            _status = text ?? ""; _hint = hint ?? "";
            Invalidate(new Rectangle(0, 0, Width, 34));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            int left = 24;
            // Example at Width 900: bars 378 wide, combos at x 464 and 140 wide, start button 168
            // wide at x 708. Bars never go below 140 px, and combos stay between 96 and 140.
            int barW = Math.Max(140, (int)(Width * 0.42));
            BarTotal.SetBounds(left, 46, barW, 6);
            BarFile.SetBounds(left, 72, barW, 6);
            int comboX = left + barW + 62;
            int comboW = Math.Min(140, Math.Max(96, Width - comboX - 200));
            CmbServer.SetBounds(comboX, 38, comboW, 26);
            CmbLang.SetBounds(comboX, 68, comboW, 26);
            int btnW = Math.Min(168, Math.Max(120, Width - (comboX + comboW) - left - 16));
            BtnStart.SetBounds(Width - left - btnW, 34, btnW, 52);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; Theme.Smooth(g);
            using (var br = new SolidBrush(_cfg.ColBottom)) g.FillRectangle(br, ClientRectangle);

            Theme.Text(g, _status, Theme.F11, _cfg.ColTextDark,
                new RectangleF(24, 8, Width - 48, 24), StringAlignment.Near, StringAlignment.Center, false);
            if (!string.IsNullOrEmpty(_hint))
            {
                // State 0 (check still running) draws the hint grey in the small font with no dot.
                // States 1 and 2 use the bold font and add a green or red dot.
                bool showDot = OnlineState != 0;
                var hintFont = showDot ? Theme.F10B : Theme.F9;
                Color c = OnlineState == 1 ? Color.FromArgb(28, 170, 84)
                    : OnlineState == 2 ? Color.FromArgb(206, 62, 62)
                    : Color.FromArgb(140, 146, 160);
                var rect = new RectangleF(24, 8, Width - 48, 24);
                Theme.Text(g, _hint, hintFont, c, rect,
                    StringAlignment.Far, StringAlignment.Center, false);
                // текст прижат к правому краю, поэтому место точки слева от него
                // считаем по измеренной ширине текста
                if (showDot)
                {
                    SizeF sz = g.MeasureString(_hint, hintFont);
                    float dotX = rect.Right - sz.Width - 14;
                    using (var br = new SolidBrush(c)) g.FillEllipse(br, dotX, rect.Y + 9, 7, 7);
                }
            }

            Color pct = Color.FromArgb(128, 134, 148);
            Theme.Text(g, Pct(BarTotal.Value), Theme.F9, pct,
                new RectangleF(BarTotal.Right + 10, BarTotal.Top - 8, 46, 22),
                StringAlignment.Near, StringAlignment.Center, false);
            Theme.Text(g, Pct(BarFile.Value), Theme.F9, pct,
                new RectangleF(BarFile.Right + 10, BarFile.Top - 8, 46, 22),
                StringAlignment.Near, StringAlignment.Center, false);
        }

        /// <summary>
        /// The value is a fraction, so 0.456 gives "46%". Math.Round rounds halves to even, so
        /// 0.125 gives "12%".
        /// </summary>
        static string Pct(double v) { return ((int)Math.Round(v * 100.0)).ToString() + "%"; }
        /// <summary>
        /// Covers both labels (drawn from Right+10, Top−8, 46×22) with a 2 px margin: 56 wide, from
        /// 10 above the total bar to 10 below the file bar.
        /// </summary>
        Rectangle PctStrip() { return new Rectangle(BarTotal.Right + 8, BarTotal.Top - 10, 56, BarFile.Bottom - BarTotal.Top + 20); }
    }

    /// <summary>Простое текстовое поле ввода в рамке FixedDialog.</summary>
    public static class Prompt
    {
        public static string Ask(IWin32Window owner, string title, string hint, string value)
        {
            using (var dlg = new Form())
            {
                dlg.Text = title;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MinimizeBox = false; dlg.MaximizeBox = false; dlg.ShowInTaskbar = false;
                dlg.ClientSize = new Size(340, 130);
                dlg.BackColor = Color.FromArgb(30, 34, 46);
                dlg.ForeColor = Color.White;
                var lbl = new Label { Text = hint, ForeColor = Color.FromArgb(180, 188, 208), Bounds = new Rectangle(16, 14, 308, 20) };
                var tb = new TextBox { Text = value ?? "", Bounds = new Rectangle(16, 38, 308, 24), BackColor = Color.FromArgb(22, 26, 36), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
                var ok = new Button { Text = Lang.T("ok"), DialogResult = DialogResult.OK, Bounds = new Rectangle(164, 80, 74, 28), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(255, 194, 26), ForeColor = Color.FromArgb(48, 38, 6) };
                var cancel = new Button { Text = Lang.T("cancel"), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(248, 80, 76, 28), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(46, 52, 68), ForeColor = Color.White };
                dlg.Controls.AddRange(new Control[] { lbl, tb, ok, cancel });
                // Enter presses OK and Escape presses Cancel.
                dlg.AcceptButton = ok; dlg.CancelButton = cancel;
                // Returns null on Cancel or when the dialog is closed, so callers can tell that
                // apart from an empty entry. tb.Text is read before the using block disposes the
                // form and its controls.
                return dlg.ShowDialog(owner) == DialogResult.OK ? tb.Text : null;
            }
        }
    }

    /// <summary>Плитка «Время сервера» для нижних панелей лаунчера и игры: тикает сама по себе и
    /// рисуется одинаково в обоих окнах.</summary>
    static class ServerClockView
    {
        /// <summary>
        /// 14 px for the label plus 22 px for the clock.
        /// </summary>
        public const int Height = 36;

        /// <summary>Таймер секундного обновления; окно минимизировано — перерисовки нет.</summary>
        public static Timer Ticker(Control owner, Func<Rectangle> rect)
        {
            // A Windows Forms timer ticks on the UI thread, so the handler can call Invalidate
            // directly. The caller owns the returned timer and has to stop and dispose it.
            var disp = new System.Windows.Forms.Timer { Interval = 1000 };
            disp.Tick += (s, e) =>
            {
                var f = owner.TopLevelControl as Form;
                // While the top-level form is minimized the timer keeps ticking, but nothing is
                // repainted.
                if (f != null && f.WindowState == FormWindowState.Minimized) return;
                Rectangle r = rect();
                // A zero-width rectangle means the tile is hidden, so nothing is invalidated; Draw
                // skips it the same way.
                if (r.Width > 0) owner.Invalidate(r);
            };
            disp.Start();
            return disp;
        }

        /// <summary>Рисует надпись «Время сервера» и часы HH:mm:ss; не сверенное — приглушённым.</summary>
        public static void Draw(Graphics g, Rectangle r, Color exactColor)
        {
            if (r.Width <= 0) return;
            bool exact = ServerClock.Measured;
            Theme.Text(g, Lang.T("server_time"), Theme.F9, Color.FromArgb(110, 118, 138),
                new RectangleF(r.X, r.Y, r.Width, 14), StringAlignment.Center, StringAlignment.Center, false);
            // "~" marks a time not yet checked against the server. The invariant culture keeps
            // HH:mm:ss in fixed digits and separators whatever the UI culture.
            Theme.Text(g, (exact ? "" : "~") + ServerClock.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                Theme.F14B, exact ? exactColor : Color.FromArgb(140, 146, 164),
                new RectangleF(r.X, r.Y + 14, r.Width, 22), StringAlignment.Center, StringAlignment.Center, false);
        }
    }
}
