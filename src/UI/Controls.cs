using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MuLauncher.Core;

namespace MuLauncher.UI
{
    /// <summary>Кнопка: плоская заливка, скруглённые углы, hover-подсветка.</summary>
    public class FlatButton : Control
    {
        public Color Back = Color.FromArgb(255, 194, 26);
        public Color Hover = Color.FromArgb(255, 210, 77);
        public Color Fore = Color.FromArgb(40, 33, 8);
        public Color BorderColor = Color.Transparent;
        public int Radius = 6;
        public bool Chevron;
        public bool Flat;                              // без фоновой заливки - только рамка и подпись

        public Font TextFont = Theme.F14B;

        bool _hover, _down;

        public FlatButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears the pressed state, so dragging out doesn't leave the button
        /// darkened.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            // One pixel smaller so the outline stays inside the control.
            var r = new Rectangle(0, 0, Width - 1, Height - 1);

            if (!Flat)
            {
                // Disabled means the fill at alpha 120. Pressed means 12% darker.
                Color back = !Enabled ? Color.FromArgb(120, Back) : (_hover ? Hover : Back);
                if (_down) back = Theme.Mix(back, Color.Black, 0.12);
                Theme.FillRound(g, r, Radius, back);
            }
            if (BorderColor.A > 0) Theme.DrawRound(g, r, Radius, BorderColor, 1.2f);

            Color fore = Enabled ? Fore : Color.FromArgb(150, Fore);
            var textRect = new RectangleF(0, 0, Width, Height);
            // With a chevron, the text keeps 12 px free on the left and 28 px on the right, where
            // the 20 px icon sits at Width − 34.
            if (Chevron) textRect = new RectangleF(12, 0, Width - 40, Height);

            // подпись не влезает - шрифт на полтора пункта мельче, не больше четырёх раз
            var f = TextFont;
            for (int pass = 0; pass < 4 && g.MeasureString(Text ?? "", f).Width > textRect.Width - 4; pass++)
            {
                // Each pass makes a new font and disposes the previous one, unless that one is
                // TextFont, which this method does not own. Example: a 14 pt font ends at 8 pt at
                // most.
                var smaller = new Font(f.FontFamily, f.SizeInPoints - 1.5f, f.Style, GraphicsUnit.Point);
                if (!ReferenceEquals(f, TextFont)) f.Dispose();
                f = smaller;
            }
            Theme.Text(g, Text, f, fore, textRect, StringAlignment.Center, StringAlignment.Center, false);
            // Only a shrunken copy is disposed; TextFont is left alone.
            if (!ReferenceEquals(f, TextFont)) f.Dispose();

            if (Chevron) Theme.Icon(g, "chevron", new Rectangle(Width - 34, (Height - 20) / 2, 20, 20), fore, 2f);
        }
    }

    /// <summary>Тонкая плоская полоска прогресса.</summary>
    public class ThinBar : Control
    {
        double _value;            // 0..1

        public Color Track = Color.FromArgb(226, 231, 240);
        public Color Bar = Color.FromArgb(46, 155, 240);

        /// <summary>Прогресс 0..1 изменился.</summary>
        public event EventHandler ValueChanged;

        public double Value
        {
            get { return _value; }
            set
            {
                // Clamped to 0..1. A change below 0.0005 gives no repaint and no event.
                double v = Math.Max(0, Math.Min(1, value));
                if (Math.Abs(v - _value) < 0.0005) return;
                _value = v; Invalidate();
                // The local copy means a handler removed in between is not invoked through a null
                // field.
                var ev = ValueChanged; if (ev != null) ev(this, EventArgs.Empty);
            }
        }

        public ThinBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 6;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            var r = new Rectangle(0, 0, Width, Height);
            // A radius of half the height gives rounded ends.
            int rad = Height / 2;
            Theme.FillRound(g, r, rad, Track);
            int w = (int)Math.Round(Width * _value);
            // A fill of 2 px or less is skipped. Example: Width 300 at 0.005 gives w 2, so only
            // the track shows.
            if (w > 2) Theme.FillRound(g, new Rectangle(0, 0, w, Height), rad, Bar);
        }
    }

    /// <summary>
    /// Выпадающий список с собственной отрисовкой: всплывающие пункты - форма без рамки
    /// поверх главного окна, в палитре контрола, а не в системных цветах.
    /// </summary>
    public class FlatCombo : Control
    {
        public readonly List<object> Items = new List<object>();
        public Color Back = Color.White;
        public Color Fore = Color.FromArgb(44, 47, 58);
        public Color Border = Color.FromArgb(210, 216, 228);
        public Color Highlight = Color.FromArgb(255, 194, 26);
        public int Radius = 6;
        public int ItemHeight = 26;

        public event EventHandler SelectedIndexChanged;

        int _index = -1;
        bool _hover;
        PopupList _popup;

        public FlatCombo()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Theme.F11;
            Cursor = Cursors.Hand;
            Height = 28;
        }

        public int SelectedIndex
        {
            get { return _index; }
            set
            {
                // Any out-of-range index clears the selection. Setting the same index again raises
                // no event.
                int v = value < 0 || value >= Items.Count ? -1 : value;
                if (v == _index) return;
                _index = v;
                Invalidate();
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>Текущий пункт; пишем элемент - встаёт в его позицию (сравнение по тексту без учёта регистра), не найден - выбор снимается.</summary>
        public object SelectedItem
        {
            // Also checked against Count, since Items is a public list and can shrink after a
            // selection.
            get { return _index < 0 || _index >= Items.Count ? null : Items[_index]; }
            set
            {
                int at = -1;
                // The first item whose text matches wins.
                for (int i = 0; i < Items.Count; i++)
                    if (string.Equals(Convert.ToString(Items[i]), Convert.ToString(value),
                                      StringComparison.OrdinalIgnoreCase)) { at = i; break; }
                SelectedIndex = at;
            }
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            TogglePopup();
        }

        void TogglePopup()
        {
            // A click while the list is open closes it.
            if (_popup != null && _popup.Visible) { _popup.HidePopup(); return; }
            // An empty list opens nothing.
            if (Items.Count == 0) return;
            // A new popup form is made on every open.
            _popup = new PopupList(this);
            _popup.ShowAt(this);
        }

        /// <summary>
        /// Goes through SelectedIndex so a choice in the popup raises SelectedIndexChanged.
        /// </summary>
        internal void Choose(int i) { SelectedIndex = i; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            Color back = _hover ? Theme.Mix(Back, Highlight, 0.06) : Back;
            Theme.FillRound(g, r, Radius, back);
            Theme.DrawRound(g, r, Radius, Border, 1.2f);

            string txt = SelectedItem != null ? SelectedItem.ToString() : "";
            Theme.Text(g, txt, Font, Fore, new RectangleF(11, 0, Width - 34, Height),
                       StringAlignment.Near, StringAlignment.Center, false);

            using (var pen = new Pen(Theme.Mix(Fore, back, 0.45), 1.6f))
            {
                // The arrow is a three-point line in a colour between the text and the background.
                float cx = Width - 16, cy = Height / 2f - 1;
                g.DrawLines(pen, new[] { new PointF(cx - 4, cy - 2), new PointF(cx, cy + 2), new PointF(cx + 4, cy - 2) });
            }
        }

        /// <summary>Всплывающие пункты: окно без рамки поверх, в палитре контрола, авто-вверх у края экрана.</summary>
        class PopupList : Form
        {
            readonly FlatCombo _owner;
            int _hover = -1;

            public PopupList(FlatCombo owner)
            {
                _owner = owner;
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                       | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = owner.Back;
            }

            public void ShowAt(Control anchor)
            {
                // At most 9 rows are shown, and the extra 8 is the 4 px padding at top and bottom.
                // Example: 5 items of 26 px give 138.
                int shown = Math.Min(9, _owner.Items.Count);
                int h = shown * _owner.ItemHeight + 8;
                var pt = anchor.PointToScreen(new Point(0, anchor.Height + 2));
                var work = Screen.FromControl(anchor).WorkingArea;
                // If the list would run past the bottom of the working area, it opens above the
                // combo instead.
                if (pt.Y + h > work.Bottom) pt.Y = anchor.PointToScreen(Point.Empty).Y - h - 2;
                Bounds = new Rectangle(pt.X, pt.Y, anchor.Width, h);
                // Owned by the combo's form, so it stays above that window.
                Show(anchor.FindForm());
                // Activation is needed so that a click anywhere else deactivates the popup and
                // closes it.
                Activate();
            }

            public void HidePopup() { Close(); }
            protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); Close(); }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                int i = IndexAt(e.Y);
                if (i != _hover) { _hover = i; Invalidate(); }
                base.OnMouseMove(e);
            }

            protected override void OnMouseClick(MouseEventArgs e)
            {
                int i = IndexAt(e.Y);
                // A click that maps to no item closes the list without changing the selection.
                if (i >= 0) _owner.Choose(i);
                Close();
                base.OnMouseClick(e);
            }

            int IndexAt(int y)
            {
                // Subtracts the 4 px top padding.
                int i = (y - 4) / _owner.ItemHeight;
                return i < 0 || i >= _owner.Items.Count ? -1 : i;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Theme.Smooth(g);
                using (var f = new SolidBrush(_owner.Back)) g.FillRectangle(f, ClientRectangle);
                using (var pen = new Pen(_owner.Border)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                int shown = Math.Min(9, _owner.Items.Count);
                for (int i = 0; i < shown; i++)
                {
                    // Rows start 1 px in so the hover fill doesn't cover the border.
                    var row = new Rectangle(1, 4 + i * _owner.ItemHeight, Width - 2, _owner.ItemHeight);
                    if (i == _hover)
                        using (var f = new SolidBrush(Theme.Mix(_owner.Back, _owner.Highlight, 0.22))) g.FillRectangle(f, row);
                    // The selected item is drawn in the highlight colour.
                    var fore = i == _owner.SelectedIndex ? _owner.Highlight : _owner.Fore;
                    Theme.Text(g, Convert.ToString(_owner.Items[i]), _owner.Font, fore,
                               new RectangleF(row.X + 10, row.Y, row.Width - 12, row.Height),
                               StringAlignment.Near, StringAlignment.Center, false);
                }
            }
        }
    }
}
