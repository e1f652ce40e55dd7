using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using MuLauncher.Core;

namespace MuLauncher.UI
{
    /// <summary>Левая арт-панель главного окна: обложка-арт + название + кнопки окна.</summary>
    public class ArtPanel : Control
    {
        readonly Config _cfg;
        Image _bg;
        Rectangle _min, _close;
        int _hoverBtn = -1;

        public string ArtTitle, ArtSubtitle, ArtText;

        public event Action MinimizeClicked;
        public event Action CloseClicked;
        public event Action<Point> DragStart;

        public ArtPanel(Config cfg)
        {
            _cfg = cfg;
            ArtTitle = cfg.ArtTitle;
            ArtSubtitle = cfg.ArtSubtitle;
            ArtText = cfg.ArtText;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(28, 30, 42);
            LoadBackground();
        }

        public void ReloadSkin()
        {
            var old = _bg;
            // The field is cleared first, so a skipped or failed load leaves no image and OnPaint
            // falls back to the gradient.
            _bg = null;
            LoadBackground();
            // The old image is disposed only after the field no longer points to it, so a paint
            // never draws a disposed image.
            if (old != null && !ReferenceEquals(old, _bg)) old.Dispose();
            Invalidate();
        }

        void LoadBackground()
        {
            string path = _cfg.PickBackground();
            if (path == null) return;
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                using (Image img = Image.FromStream(fs))
                    _bg = new Bitmap(img); // копия — поток и файл освобождены
                Log.Info("фон: " + path);
            }
            catch (Exception ex) { Log.Warn("фон не загружен: " + ex.Message); }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The buttons sit against the right edge and are rebuilt on every resize. Until the
            // first resize they are empty and catch no clicks.
            _min = new Rectangle(Width - 72, 12, 26, 26);
            _close = new Rectangle(Width - 40, 12, 26, 26);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = _min.Contains(e.Location) ? 0 : _close.Contains(e.Location) ? 1 : -1;
            if (h != _hoverBtn) { _hoverBtn = h; Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) { _hoverBtn = -1; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Button presses return before the drag and the base handler, so pressing a button
            // never starts a window drag. Any mouse button triggers them.
            if (_min.Contains(e.Location)) { if (MinimizeClicked != null) MinimizeClicked(); return; }
            if (_close.Contains(e.Location)) { if (CloseClicked != null) CloseClicked(); return; }
            if (e.Button == MouseButtons.Left && DragStart != null) DragStart(e.Location);
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);

            if (_bg != null) DrawCover(g, _bg, ClientRectangle);
            else using (var br = new LinearGradientBrush(ClientRectangle,
                    Color.FromArgb(44, 48, 74), Color.FromArgb(22, 24, 34), 35f))
                    g.FillRectangle(br, ClientRectangle);

            // Затемнение левой и верхней части под текст и кнопки
            var leftFade = new Rectangle(0, 0, Math.Max(1, (int)(Width * 0.66)), Height);
            // The fade width is at least 1 because LinearGradientBrush rejects an empty rectangle.
            // The fade runs from nearly opaque at the left edge to clear at 66% of the width.
            using (var br = new LinearGradientBrush(leftFade,
                    Color.FromArgb(232, 16, 18, 28), Color.FromArgb(0, 16, 18, 28), 0f))
                g.FillRectangle(br, leftFade);
            var topFade = new Rectangle(0, 0, Width, 64);
            using (var br = new LinearGradientBrush(topFade,
                    Color.FromArgb(130, 12, 14, 22), Color.FromArgb(0, 12, 14, 22), 90f))
                g.FillRectangle(br, topFade);

            int x = 38;
            // The title starts at 14% of the height but never above 46, which keeps it below the
            // buttons that end at 38. A height of 600 gives 84.
            int y = Math.Max(46, (int)(Height * 0.14));
            Color shadow = Color.FromArgb(150, 0, 0, 0);
            // The shadow is drawn first, one pixel down and right, so the text lands on top of it.
            Theme.Text(g, ArtTitle, Theme.F20, shadow, new RectangleF(x + 1, y + 1, Width - x - 60, 34), StringAlignment.Near, StringAlignment.Center, false);
            Theme.Text(g, ArtTitle, Theme.F20, Color.FromArgb(236, 240, 250), new RectangleF(x, y, Width - x - 60, 34), StringAlignment.Near, StringAlignment.Center, false);
            Theme.Text(g, ArtSubtitle, Theme.F18B, shadow, new RectangleF(x + 1, y + 33, Width - x - 60, 34), StringAlignment.Near, StringAlignment.Center, false);
            Theme.Text(g, ArtSubtitle, Theme.F18B, Color.White, new RectangleF(x, y + 32, Width - x - 60, 34), StringAlignment.Near, StringAlignment.Center, false);
            using (var pen = new Pen(Color.FromArgb(70, 255, 255, 255)))
                g.DrawLine(pen, x, y + 74, x + 150, y + 74);
            if (!string.IsNullOrEmpty(ArtText))
                Theme.Text(g, ArtText, Theme.F11, Color.FromArgb(205, 212, 228),
                    new RectangleF(x, y + 86, Math.Min(300, Width - x - 60), Height - y - 100),
                    StringAlignment.Near, StringAlignment.Near, true);

            DrawWinBtn(g, _min, "min", _hoverBtn == 0);
            DrawWinBtn(g, _close, "close", _hoverBtn == 1);
        }

        void DrawWinBtn(Graphics g, Rectangle r, string icon, bool hover)
        {
            if (hover) Theme.FillRound(g, r, 4, Color.FromArgb(60, 255, 255, 255));
            Theme.Icon(g, icon, r, hover ? Color.White : Color.FromArgb(225, 230, 240), 1.7f);
        }

        /// <summary>Рисует изображение «cover» (без искажений), центрированное и с обрезкой по краям.</summary>
        public static void DrawCover(Graphics g, Image img, Rectangle area)
        {
            // Scale by the larger ratio so the image covers both sides, then centre it and let the
            // overflow be clipped. Example: a 400×600 area and an 800×600 image give ratios 0.5
            // and 1.0, so the image is drawn 800×600 at x −200, cutting 200 px on each side.
            // Ceiling avoids a one-pixel gap at the edges.
            double scale = Math.Max(area.Width / (double)img.Width, area.Height / (double)img.Height);
            int w = (int)Math.Ceiling(img.Width * scale), h = (int)Math.Ceiling(img.Height * scale);
            g.DrawImage(img, area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
        }
    }
}
