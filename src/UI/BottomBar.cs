/*
 * Custom-paints a bottom panel with a status line, a coloured online hint and percent labels
 * beside two progress bars, while hosting the bars, two combo boxes and a start button as child
 * controls. OnResize sets the children's bounds from the panel width, and ShowServer reruns it
 * when the server selector is hidden. Bar value changes repaint only the percent strip, and status
 * or hint changes repaint only the top 34-pixel row.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MuLauncher.Core;

namespace MuLauncher.UI
{
    // Нижняя панель: статус, прогресс загрузки, выбор сервера и языка, кнопка запуска.
    public class BottomBar : Panel
    {
        private readonly Config _cfg;

        public BottomBar(Config cfg)
        {
            _cfg = cfg;
            // User paint with double buffering lets OnPaint own the whole background, so partial
            // invalidations redraw without flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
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

            // Only the percent-label strip is invalidated, and PctStrip is computed when the event
            // fires, so it follows the bars' current layout.
            EventHandler redraw = (s, e) => Invalidate(PctStrip());
            BarTotal.ValueChanged += redraw;
            BarFile.ValueChanged += redraw;

            Controls.Add(BarTotal);
            Controls.Add(BarFile);
            Controls.Add(CmbServer);
            Controls.Add(CmbLang);
            Controls.Add(BtnStart);
        }

        /// <summary>
        /// Field initializers run before the constructor body, so these controls already exist when
        /// the constructor styles and adds them.
        /// </summary>
        public readonly ThinBar BarTotal = new ThinBar();
        public readonly ThinBar BarFile = new ThinBar();
        public readonly FlatCombo CmbServer = new FlatCombo();
        public readonly FlatCombo CmbLang = new FlatCombo();
        public readonly FlatButton BtnStart = new FlatButton();

        private string _status = "";
        private string _hint = "";
        // Без выбора сервера селектор прячется, и панель перестраивается.
        private bool _showServer = true;
        public bool ShowServer
        {
            get { return _showServer; }
            set
            {
                _showServer = value;
                CmbServer.Visible = value;
                // Rerunning the layout lets CmbLang move up to y 53 when the server selector is
                // hidden.
                OnResize(EventArgs.Empty);
            }
        }
        private int _online;
        // Цвет подсказки «онлайн»: 0 — данных нет (приглушённо), 1 — жив (зелёный, точка),
        // 2 — сбой (красный).
        public int OnlineState
        {
            get { return _online; }
            // Only the status row is repainted, and only when the state actually changes.
            set { if (_online != value) { _online = value; Invalidate(new Rectangle(0, 0, Width, 34)); } }
        }

        public void SetStatus(string text, string hint = "")
        {
            if (_status == text && _hint == hint) return;   // перерисовка низа при этом не нужна
            _status = text ?? "";
            _hint = hint ?? "";
            Invalidate(new Rectangle(0, 0, Width, 34));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            int pad = 24;
            // Example with Width 1000: barW is 420, selX is 506, and selW is min(140, max(96,
            // 294)), which is 140; btnW is min(168, max(120, 314)), which is 168, so the button
            // starts at x 808.
            int barW = Math.Max(140, (int)(Width * 0.42));
            BarTotal.SetBounds(pad, 46, barW, 6);
            BarFile.SetBounds(pad, 72, barW, 6);

            int selX = pad + barW + 62;
            int selW = Math.Min(140, Math.Max(96, Width - selX - 200));
            CmbServer.SetBounds(selX, 38, selW, 26);
            // Без выбора серверов селектор прячется, язык встаёт на его место — панель короче.
            CmbLang.SetBounds(selX, _showServer ? 68 : 53, selW, 26);

            // Кнопка ЗАПУСК: от правого края, но не шире доступного места, чтобы на узком окне
            // не заезжать на селекторы.
            int btnW = Math.Min(168, Math.Max(120, Width - (selX + selW) - pad - 16));
            BtnStart.SetBounds(Width - pad - btnW, 34, btnW, 52);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; Theme.Smooth(g);
            using (SolidBrush sb = new SolidBrush(_cfg.ColBottom)) g.FillRectangle(sb, ClientRectangle);

            // Строка статуса — слева, подсказка — справа в том же ряду.
            Theme.Text(g, _status, Theme.F11, _cfg.ColTextDark,
                new RectangleF(24, 8, Width - 48, 24), StringAlignment.Near, StringAlignment.Center, false);
            if (!string.IsNullOrEmpty(_hint))
            {
                // Any non-zero state switches to the bold font and draws the dot; state 0 uses a
                // grey, smaller font.
                bool online = OnlineState != 0;          // 0 — данных нет: приглушённо, без точки
                Font hf = online ? Theme.F10B : Theme.F9;
                Color hc = OnlineState == 1 ? Color.FromArgb(28, 170, 84)      // жив — зелёный
                         : OnlineState == 2 ? Color.FromArgb(206, 62, 62)      // сбой — красный
                         : Color.FromArgb(140, 146, 160);
                RectangleF r = new RectangleF(24, 8, Width - 48, 24);
                Theme.Text(g, _hint, hf, hc, r, StringAlignment.Far, StringAlignment.Center, false);
                if (online)
                {
                    // Точка — вплотную слева от текста подсказки.
                    SizeF ts = g.MeasureString(_hint, hf);
                    // The dot's left edge sits 14 px left of where the measured right-aligned text
                    // begins, and at r.Y + 9 the 7 px dot is centred in the 24 px row.
                    float hx = r.Right - ts.Width - 14;
                    using (SolidBrush hb = new SolidBrush(hc))
                        g.FillEllipse(hb, hx, r.Y + 9, 7, 7);
                }
            }

            // Подписи «%» — справа от полосок прогресса.
            Color pct = Color.FromArgb(128, 134, 148);
            // Labels start 10 px right of each bar and 8 px above its top. Pct uses Math.Round's
            // default to-even rounding, so 0.045 becomes 4% and 0.055 becomes 6%.
            Theme.Text(g, Pct(BarTotal.Value), Theme.F9, pct,
                new RectangleF(BarTotal.Right + 10, BarTotal.Top - 8, 46, 22), StringAlignment.Near, StringAlignment.Center, false);
            Theme.Text(g, Pct(BarFile.Value), Theme.F9, pct,
                new RectangleF(BarFile.Right + 10, BarFile.Top - 8, 46, 22), StringAlignment.Near, StringAlignment.Center, false);
        }

        // Доля 0..1 в целые проценты: «4%».
        static string Pct(double v) { return ((int)Math.Round(v * 100)).ToString() + "%"; }

        private Rectangle PctStrip()
        {
            // The strip reaches 2 px beyond each 46-px label horizontally, and from 10 px above
            // BarTotal to 10 px below BarFile, so it covers both label rectangles. For example,
            // BarFile's label ends at y 86 and the strip at y 88.
            return new Rectangle(BarTotal.Right + 8, BarTotal.Top - 10, 56, BarFile.Bottom - BarTotal.Top + 20);
        }
    }
}
