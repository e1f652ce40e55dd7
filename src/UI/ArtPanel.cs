/*
 * Hand-painted chrome for a borderless launcher window. ArtPanel draws a background image or a
 * gradient, then fade overlays, the title, subtitle and body text, an optional radio block, and
 * minimize and close buttons. GameTopBar is a thin strip with a home link, a status line and the
 * same two buttons. Neither control acts on a click itself: hits on the button rectangles raise
 * events, and a left press elsewhere raises DragStart, so the subscribers move or close the
 * window. Button rectangles are rebuilt from Width in OnResize. OnPaint reads the hover index that
 * mouse handlers set.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using MuLauncher.Core;

namespace MuLauncher.UI
{
    // Левая (фирменная) панель с изображением. Изображение выбирает конфиг, иначе градиент.
    // Внизу встроенное радио - в самый низ левой панели, чтобы не мешать текстам.
    public class ArtPanel : Control
    {
        /// <summary>
        /// Supplies the default texts and the background choice, and is passed to any radio block
        /// created later.
        /// </summary>
        private readonly Config _cfg;
        /// <summary>
        /// Private Bitmap copy of the background, or null when no file was chosen or loading
        /// failed; in that case OnPaint draws a gradient.
        /// </summary>
        private Image _bg;
        private Rectangle _min, _close;

        public event Action MinimizeClicked;
        public event Action CloseClicked;
        /// <summary>
        /// Receives the press point in client coordinates.
        /// </summary>
        public event Action<Point> DragStart;
        /// <summary>
        /// Plain fields filled from config in the constructor; a new value shows only on the next
        /// repaint.
        /// </summary>
        public string ArtTitle, ArtSubtitle, ArtText;

        private RadioBlock _radio;

        // Встроенное радио. null - убрать.
        public RadioRecord Radio
        {
            // Write-only: the old block is disposed before a new one is made, so two blocks never
            // coexist. Null leaves none. The block is then placed and the panel repainted.
            set
            {
                if (_radio != null) { _radio.Dispose(); _radio = null; }
                if (value != null)
                    _radio = new RadioBlock(_cfg, this, value) { Bg = Color.FromArgb(215, 20, 23, 33) };
                PlaceRadio();
                Invalidate();
            }
        }

        // Блок у нижнего края; если не помещается под текстом или слишком узок - скрывается.
        private void PlaceRadio()
        {
            if (_radio == null) return;
            // Keeps a 38 px margin on each side, capped at 330 px; a 400 px panel gives 324 px, a
            // 290 px panel gives 214 px, which fails the 220 px test below.
            int w = Math.Min(330, Width - 76);
            // Must track OnPaint: 86 is where ArtText starts below the title top, and 60 more
            // leaves room for it. If OnPaint's offsets change, this changes with them.
            int topMin = Math.Max(46, (int)(Height * 0.14)) + 86 + 60;  // низ текста
            int y = Height - RadioBlock.H - 20;
            // Rectangle.Empty is how the block is told to hide when it is too narrow or would
            // overlap the text.
            _radio.Place(w >= 220 && y > topMin ? new Rectangle(38, y, w, RadioBlock.H) : Rectangle.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            // The radio block is disposed only on explicit disposal, not from the finalizer path.
            if (disposing && _radio != null) { _radio.Dispose(); _radio = null; }
            base.Dispose(disposing);
        }

        public ArtPanel(Config cfg)
        {
            _cfg = cfg;
            ArtTitle = cfg.ArtTitle; ArtSubtitle = cfg.ArtSubtitle; ArtText = cfg.ArtText;
            // ResizeRedraw matters because every layout value in OnPaint is derived from Width and
            // Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(28, 30, 42);
            // Runs once here; later changes go through ReloadSkin.
            LoadBackground();
        }

        // Фон перечитывается с диска целиком, так что правка скина - замена файла.
        public void ReloadSkin()
        {
            // The old image is kept until loading finishes and is disposed only if a different one
            // replaced it. A failed load leaves _bg null, so the gradient shows.
            Image old = _bg;
            _bg = null;
            LoadBackground();
            if (old != null && !ReferenceEquals(old, _bg)) old.Dispose();
            Invalidate();
        }

        private void LoadBackground()
        {
            // Null means no background is configured, so _bg stays null.
            string file = _cfg.PickBackground();
            if (file == null) return;
            try
            {
                // The image is decoded from a read-only stream and copied into a new Bitmap, so
                // the file is not held open once the using blocks close and can be replaced on
                // disk.
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                using (var img = Image.FromStream(fs))          // поток закрывается здесь
                    _bg = new Bitmap(img);                      // рисуем независимую копию
                Log.Info("фон: " + file);
            }
            catch (Exception e) { Log.Warn("фон не загружен: " + e.Message); }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Both buttons are 26 px squares 12 px from the top, with a 6 px gap between them; at
            // Width 500, min sits at x 428 and close at x 460.
            _min = new Rectangle(Width - 72, 12, 26, 26);
            _close = new Rectangle(Width - 40, 12, 26, 26);
            PlaceRadio();
        }

        /// <summary>
        /// Shared with OnPaint: -1 means no button is hovered.
        /// </summary>
        private int _hoverBtn = -1;  // 0 min, 1 close

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int idx = _min.Contains(e.Location) ? 0 : _close.Contains(e.Location) ? 1 : -1;
            // Only when the block reports true is its area repainted and the cursor switched by
            // its Hot flag.
            if (_radio != null && _radio.MouseMove(e.Location))
            {
                Cursor = _radio.Hot ? Cursors.Hand : Cursors.Default;
                Invalidate(_radio.Bounds);      // перерисовать только блок
            }
            // A full repaint happens only when the hovered window button changes, not on every
            // move.
            if (idx != _hoverBtn) { _hoverBtn = idx; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // колесом листается список, не страница лаунчера
            if (_radio != null && _radio.Wheel(e.Location, e.Delta)) return;
            // Reached only when there is no radio block or it did not take the wheel.
            base.OnMouseWheel(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // The cursor is reset because only the radio block ever sets it to Hand.
            if (_radio != null) { _radio.MouseLeave(); Cursor = Cursors.Default; }
            _hoverBtn = -1; Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // The window buttons react to any mouse button and return early, so base.OnMouseDown
            // is skipped and no drag starts.
            if (_min.Contains(e.Location)) { if (MinimizeClicked != null) MinimizeClicked(); return; }
            if (_close.Contains(e.Location)) { if (CloseClicked != null) CloseClicked(); return; }
            if (_radio != null && _radio.Bounds.Contains(e.Location))
            {
                if (e.Button == MouseButtons.Left) _radio.Click(e.Location);
                return;   // нажатие по блоку не начинает перетаскивание окна
            }
            // base.OnMouseDown runs only for presses on the free area.
            if (e.Button == MouseButtons.Left && DragStart != null) DragStart(e.Location);
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Layers paint in order, each over the previous: background, left fade, top fade, text,
        /// rule, body text, radio, buttons.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);

            if (_bg != null) DrawCover(g, _bg, ClientRectangle);
            else
            {
                using (var br = new LinearGradientBrush(ClientRectangle,
                           Color.FromArgb(44, 48, 74), Color.FromArgb(22, 24, 34), 35f))
                    g.FillRectangle(br, ClientRectangle);
            }

            // затемнение слева, чтобы текст читался
            Rectangle fade = new Rectangle(0, 0, Math.Max(1, (int)(Width * 0.66)), Height);
            // Math.Max keeps the fade at least 1 px wide, so the gradient brush never gets a
            // zero-width rectangle on a tiny panel. The fade runs from nearly opaque at the left
            // edge to transparent at 66% of the width.
            using (var br = new LinearGradientBrush(fade,
                       Color.FromArgb(232, 16, 18, 28), Color.FromArgb(0, 16, 18, 28), 0f))
                g.FillRectangle(br, fade);

            // лёгкое затемнение под кнопками
            Rectangle top = new Rectangle(0, 0, Width, 64);
            using (var br = new LinearGradientBrush(top,
                       Color.FromArgb(130, 12, 14, 22), Color.FromArgb(0, 12, 14, 22), 90f))
                g.FillRectangle(br, top);

            int x = 38;
            // The text top sits at 14% of the height but never above 46 px: Height 500 gives 70,
            // Height 300 gives 46. PlaceRadio repeats this formula.
            int y = Math.Max(46, (int)(Height * 0.14));
            // Each heading is drawn twice, first 1 px down-right in this translucent black as a
            // shadow, then in its colour on top.
            Color shadow = Color.FromArgb(150, 0, 0, 0);
            // заголовки с тенью
            Theme.Text(g, ArtTitle, Theme.F20, shadow, new RectangleF(x + 1, y + 1, Width - x - 60, 34),
                       StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, ArtTitle, Theme.F20, Color.FromArgb(236, 240, 250), new RectangleF(x, y, Width - x - 60, 34),
                       StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, ArtSubtitle, Theme.F18B, shadow, new RectangleF(x + 1, y + 33, Width - x - 60, 34),
                       StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, ArtSubtitle, Theme.F18B, Color.White, new RectangleF(x, y + 32, Width - x - 60, 34),
                       StringAlignment.Near, StringAlignment.Center);

            // A 150 px divider 74 px below the text top separates the headings from the body.
            using (var pen = new Pen(Color.FromArgb(70, 255, 255, 255)))
                g.DrawLine(pen, x, y + 74, x + 150, y + 74);

            // Only ArtText is checked for empty. Its box is at most 300 px wide and ends 100 px
            // above the bottom edge.
            if (!string.IsNullOrEmpty(ArtText))
                Theme.Text(g, ArtText, Theme.F11, Color.FromArgb(205, 212, 228),
                           new RectangleF(x, y + 86, Math.Min(300, Width - x - 60), Height - y - 100),
                           StringAlignment.Near, StringAlignment.Near, true);

            // встроенное радио - внизу левой панели
            if (_radio != null) _radio.Draw(g);

            // кнопки окна
            DrawWinBtn(g, _min, "min", _hoverBtn == 0);
            DrawWinBtn(g, _close, "close", _hoverBtn == 1);
        }

        private void DrawWinBtn(Graphics g, Rectangle r, string icon, bool hover)
        {
            // The rounded highlight appears only while hovered.
            if (hover) Theme.FillRound(g, r, 4, Color.FromArgb(60, 255, 255, 255));
            Theme.Icon(g, icon, r, hover ? Color.White : Color.FromArgb(225, 230, 240), 1.7f);
        }

        public static void DrawCover(Graphics g, Image img, Rectangle area)
        {
            // Taking the larger ratio makes the image cover the whole area and crop the overflow.
            // For example, a 1920x1080 image in a 400x600 area scales by 0.5556 to 1067x600 and is
            // drawn from x −333, centred.
            double scale = Math.Max((double)area.Width / img.Width, (double)area.Height / img.Height);
            // Rounding up prevents a 1 px uncovered strip. Nothing is clipped here, so a caller
            // must clip if it needs the overflow hidden.
            int w = (int)Math.Ceiling(img.Width * scale), h = (int)Math.Ceiling(img.Height * scale);
            g.DrawImage(img, area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
        }
    }

    // Полоска во время игры с кнопкой домой.
    public class GameTopBar : Control
    {
        private readonly Config _cfg;
        private Rectangle _min, _close, _home;
        /// <summary>
        /// Unlike ArtPanel, DragStart here carries no point.
        /// </summary>
        public event Action MinimizeClicked, CloseClicked, HomeClicked, DragStart;
        private int _hover = -1;
        /// <summary>
        /// Drawn right of the separator; as a plain field it changes on screen only on the next
        /// repaint.
        /// </summary>
        public string Status = "";

        public GameTopBar(Config cfg)
        {
            _cfg = cfg;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Fixed height; the vertical positions in OnPaint assume 32 px.
            Height = 32;
            BackColor = Color.FromArgb(16, 18, 26);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            _close = new Rectangle(Width - 34, 4, 24, 24);
            _min = new Rectangle(Width - 66, 4, 24, 24);
            // The home link is 84 px wide: an 18 px icon plus its label.
            _home = new Rectangle(10, 4, 84, 24);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Hover index: 0 min, 1 close, 2 home, −1 none.
            int h = _min.Contains(e.Location) ? 0 : _close.Contains(e.Location) ? 1 : _home.Contains(e.Location) ? 2 : -1;
            if (h != _hover) { _hover = h; Cursor = h >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Buttons are tested before home and before drag, and each returns, so a press
            // triggers at most one action.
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
            using (var bg = new SolidBrush(BackColor)) g.FillRectangle(bg, ClientRectangle);

            // Icon and label share one colour, white while hovered.
            Color c = _hover == 2 ? Color.White : _cfg.ColText;
            Theme.Icon(g, "home", new Rectangle(_home.X, _home.Y + 3, 18, 18), c, 1.5f);
            Theme.Text(g, Lang.T("to_launcher"), Theme.F9, c,
                       new RectangleF(_home.X + 24, _home.Y, 70, _home.Height), StringAlignment.Near, StringAlignment.Center);

            // разделитель и статус запуска
            using (var pen = new Pen(Color.FromArgb(45, 52, 70)))
                g.DrawLine(pen, _home.Right + 10, 8, _home.Right + 10, Height - 8);
            // The status dot is drawn in the same green whatever Status holds.
            using (var dot = new SolidBrush(Color.FromArgb(60, 200, 120)))
                g.FillEllipse(dot, _home.Right + 22, Height / 2 - 3, 6, 6);
            // The width leaves room for the buttons; at Width 800 the text spans x 130 to 716, and
            // min starts at 734.
            Theme.Text(g, Status, Theme.F9, _cfg.ColText,
                       new RectangleF(_home.Right + 36, 0, Width - _home.Right - 120, Height),
                       StringAlignment.Near, StringAlignment.Center);

            DrawBtn(g, _min, "min", _hover == 0);
            DrawBtn(g, _close, "close", _hover == 1);
        }

        private void DrawBtn(Graphics g, Rectangle r, string icon, bool hover)
        {
            if (hover) Theme.FillRound(g, r, 4, Color.FromArgb(50, 255, 255, 255));
            Theme.Icon(g, icon, r, hover ? Color.White : _cfg.ColText, 1.6f);
        }
    }
}
