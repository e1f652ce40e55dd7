/*
 * Owner-drawn themed replacements for stock WinForms widgets: a button, a thin progress bar, a
 * dropdown combo with its own popup form, a rounded host for a text box, and a checkbox/radio
 * marker. Each enables UserPaint with double buffering and paints through Theme helpers. Their
 * appearance lives in plain public fields, which do not invalidate, so changes appear on the next
 * repaint. The value-bearing members (ThinBar.Value, FlatCombo.SelectedIndex,
 * FlatCheck.SetChecked) normalize or compare the new value first and raise their change event only
 * when the stored value actually changes.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using MuLauncher.Core;

namespace MuLauncher.UI
{
    /// <summary>
    /// Colours and flags are public fields and take effect on the next paint. Chevron reserves the
    /// right side for an arrow icon; Flat skips the fill, so only the border (if visible) and the
    /// text are drawn.
    /// </summary>
    public class FlatButton : Control
    {
        public Color Back = Color.FromArgb(255, 194, 26);
        public Color Hover = Color.FromArgb(255, 210, 77);
        public Color Fore = Color.FromArgb(40, 33, 8);
        public Color BorderColor = Color.Transparent;
        public int Radius = 6;
        public bool Chevron;
        public bool Flat;
        public Font TextFont = Theme.F14B;

        /// <summary>
        /// Leaving the control clears _down as well, so a press dragged off the button does not
        /// stay darkened.
        /// </summary>
        private bool _hover, _down;

        public FlatButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            if (!Flat)
            {
                // Disabled buttons use Back at alpha 120 and ignore hover. A pressed button is
                // mixed 12% toward black.
                var f = Enabled ? (_hover ? Hover : Back) : Color.FromArgb(120, Back);
                if (_down) f = Theme.Mix(f, Color.Black, 0.12);
                Theme.FillRound(g, r, Radius, f);
            }
            if (BorderColor.A > 0) Theme.DrawRound(g, r, Radius, BorderColor, 1.2f);
            var c = Enabled ? Fore : Color.FromArgb(150, Fore);
            var area = new RectangleF(0, 0, Width, Height);
            // With a chevron the text area loses 12 px on the left and 28 px on the right, which
            // keeps it clear of the 20 px icon at Width − 34.
            if (Chevron) area = new RectangleF(12, 0, Width - 40, Height);

            // shrink the font when longer labels do not fit
            var font = TextFont;
            // The font shrinks by 1.5 pt per try, up to four times (6 pt in total), until the text
            // fits with 4 px to spare. Each intermediate font is disposed as it is replaced; the
            // shared TextFont is never disposed.
            for (int tries = 0; tries < 4; tries++)
            {
                if (g.MeasureString(Text ?? "", font).Width <= area.Width - 4) break;
                var smaller = new Font(font.FontFamily, font.SizeInPoints - 1.5f, font.Style, GraphicsUnit.Point);
                if (!ReferenceEquals(font, TextFont)) font.Dispose();
                font = smaller;
            }
            Theme.Text(g, Text, font, c, area, StringAlignment.Center, StringAlignment.Center, false);
            if (!ReferenceEquals(font, TextFont)) font.Dispose();

            if (Chevron)
            {
                var ir = new Rectangle(Width - 34, (Height - 20) / 2, 20, 20);
                Theme.Icon(g, "chevron", ir, c, 2f);
            }
        }
    }

    /// <summary>A 6px progress bar.</summary>
    public class ThinBar : Control
    {
        /// <summary>
        /// Value is clamped to 0..1. Changes smaller than 0.0005 are ignored, which avoids a
        /// repaint and an event; for example, setting 1.7 stores 1.
        /// </summary>
        private double _value;
        public event EventHandler ValueChanged;
        public double Value
        {
            get { return _value; }
            set
            {
                double v = Math.Max(0, Math.Min(1, value));
                if (Math.Abs(v - _value) < 0.0005) return;
                _value = v;
                Invalidate();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }
        public Color Track = Color.FromArgb(226, 231, 240);
        public Color Bar = Color.FromArgb(46, 155, 240);

        public ThinBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 6;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            var r = new Rectangle(0, 0, Width, Height);
            // A radius of half the height rounds both ends. The fill is skipped until it is wider
            // than 2 px; for example, 0.003 of a 600 px bar rounds to 2 and draws nothing.
            int rad = Height / 2;
            Theme.FillRound(g, r, rad, Track);
            int w = (int)Math.Round(Width * _value);
            if (w > 2)
                Theme.FillRound(g, new Rectangle(0, 0, w, Height), rad, Bar);
        }
    }

    /// <summary>A flat combo that drops a themed popup list, no native chrome.</summary>
    public class FlatCombo : Control
    {
        /// <summary>
        /// A borderless form with no taskbar entry, owned by the combo's form. Only the first nine
        /// items are drawn and only they can be hit.
        /// </summary>
        private class PopupList : Form
        {
            private readonly FlatCombo _owner;
            private int _hover = -1;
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
                // The height is nine rows at most plus 8 px of padding. If the list would pass the
                // bottom of the screen's working area, it opens above the combo instead.
                int h = Math.Min(9, _owner.Items.Count) * _owner.ItemHeight + 8;
                var pt = anchor.PointToScreen(new Point(0, anchor.Height + 2));
                var wa = Screen.FromControl(anchor).WorkingArea;
                if (pt.Y + h > wa.Bottom) pt.Y = anchor.PointToScreen(Point.Empty).Y - h - 2;
                Bounds = new Rectangle(pt.X, pt.Y, anchor.Width, h);
                // The list is shown with the combo's form as owner and then activated, so clicking
                // anywhere else deactivates it and OnDeactivate closes it.
                Show(anchor.FindForm());
                Activate();
            }
            public void HidePopup() { Close(); }
            /// <summary>
            /// The close time is recorded so that TogglePopup can ignore the mouse press that
            /// caused this deactivation.
            /// </summary>
            protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); _owner._closedAt = Environment.TickCount; Close(); }
            protected override void OnMouseMove(MouseEventArgs e)
            {
                int i = IndexAt(e.Y);
                if (i != _hover) { _hover = i; Invalidate(); }
                base.OnMouseMove(e);
            }
            protected override void OnMouseClick(MouseEventArgs e)
            {
                int i = IndexAt(e.Y);
                if (i >= 0) _owner.Choose(i);
                // A click on padding or outside the items still closes the list without changing
                // the selection.
                Close();
                base.OnMouseClick(e);
            }
            private int IndexAt(int y)
            {
                // The 4 px offset is the top padding. Integer division truncates toward zero, so y
                // values 0 to 3 still map to row 0. Only the nine drawn rows can be hit.
                int i = (y - 4) / _owner.ItemHeight;
                return (i < 0 || i >= Math.Min(9, _owner.Items.Count)) ? -1 : i;
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                Theme.Smooth(g);
                using (var b = new SolidBrush(_owner.Back)) g.FillRectangle(b, ClientRectangle);
                using (var p = new Pen(_owner.Border)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
                for (int i = 0; i < _owner.Items.Count && i < 9; i++)
                {
                    var r = new Rectangle(1, 4 + i * _owner.ItemHeight, Width - 2, _owner.ItemHeight);
                    if (i == _hover)
                        using (var b = new SolidBrush(Theme.Mix(_owner.Back, _owner.Highlight, 0.22)))
                            g.FillRectangle(b, r);
                    // The selected item is drawn in the highlight colour and the hovered row gets
                    // a 22% highlight tint.
                    var col = (i == _owner.SelectedIndex) ? _owner.Highlight : _owner.Fore;
                    Theme.Text(g, Convert.ToString(_owner.Items[i]), _owner.Font, col,
                        new RectangleF(r.X + 10, r.Y, r.Width - 12, r.Height),
                        StringAlignment.Near, StringAlignment.Center, false);
                }
            }
        }

        /// <summary>
        /// Items may be any objects and are displayed by their string form. Changing Items does not
        /// redraw or adjust the selection by itself.
        /// </summary>
        public readonly List<object> Items = new List<object>();
        public Color Back = Color.White;
        public Color Fore = Color.FromArgb(44, 47, 58);
        public Color Border = Color.FromArgb(210, 216, 228);
        public Color Highlight = Color.FromArgb(255, 194, 26);
        public int Radius = 6;
        public int ItemHeight = 26;
        public event EventHandler SelectedIndexChanged;

        private int _index = -1;
        private bool _hover;
        private PopupList _popup;
        private int _closedAt;   // when the list last closed on losing activation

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
                // Out-of-range values are stored as -1 (no selection). Setting the current value
                // again raises nothing.
                int v = (value < 0 || value >= Items.Count) ? -1 : value;
                if (v == _index) return;
                _index = v;
                Invalidate();
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        public object SelectedItem
        {
            // The range is checked again here because Items can shrink after an index was set.
            get { return (_index >= 0 && _index < Items.Count) ? Items[_index] : null; }
            set
            {
                // The match is by string form, case-insensitive, and the first match wins; for
                // example, "ENGLISH" selects an item "English". No match clears the selection.
                int idx = -1;
                for (int i = 0; i < Items.Count; i++)
                    if (string.Equals(Convert.ToString(Items[i]), Convert.ToString(value), StringComparison.OrdinalIgnoreCase))
                    { idx = i; break; }
                SelectedIndex = idx;
            }
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // The list opens or closes on mouse down rather than on click.
            TogglePopup();
        }

        private void TogglePopup()
        {
            // A visible list is closed instead of reopened.
            if (_popup != null && _popup.Visible) { _popup.HidePopup(); return; }
            // A press on the combo deactivates its open list first, which closes it; that same
            // press must not open it again.
            if (_popup != null && Environment.TickCount - _closedAt < 300) return;
            // An empty Items list never opens the popup. A new popup form is created for each
            // opening.
            if (Items.Count == 0) return;
            _popup = new PopupList(this);
            _popup.ShowAt(this);
        }

        internal void Choose(int i) { SelectedIndex = i; }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            var back = _hover ? Theme.Mix(Back, Highlight, 0.06) : Back;
            Theme.FillRound(g, r, Radius, back);
            Theme.DrawRound(g, r, Radius, Border, 1.2f);
            Theme.Text(g, SelectedItem != null ? SelectedItem.ToString() : "", Font, Fore,
                new RectangleF(11, 0, Width - 34, Height), StringAlignment.Near, StringAlignment.Center, false);
            // The arrow is an 8 px wide V whose colour is mixed 45% toward the background so it
            // looks muted.
            using (var p = new Pen(Theme.Mix(Fore, back, 0.45), 1.6f))
            {
                float cx = Width - 16, cy = Height / 2f - 1;
                g.DrawLines(p, new[] { new PointF(cx - 4, cy - 2), new PointF(cx, cy + 2), new PointF(cx + 4, cy - 2) });
            }
        }
    }

    /// <summary>A rounded panel that hosts a borderless text box.</summary>
    public class RoundedText : Panel
    {
        public readonly TextBox Box = new TextBox();
        public Color Back = Color.FromArgb(36, 39, 51);
        public Color Border = Color.FromArgb(58, 63, 80);
        public int Radius = 6;

        public RoundedText()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Box.BorderStyle = BorderStyle.None;
            Box.Font = Theme.F11;
            Box.ForeColor = Color.White;
            Box.BackColor = Back;
            Controls.Add(Box);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The text box keeps 12 px side insets at its preferred height and is centred
            // vertically, shifted down by 1 px.
            Box.SetBounds(12, (Height - Box.PreferredHeight) / 2 + 1, Width - 24, Box.PreferredHeight);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            Theme.FillRound(g, r, Radius, Back);
            Theme.DrawRound(g, r, Radius, Border, 1.2f);
            // Syncing on every paint lets a changed Back field reach the inner box after the next
            // repaint.
            Box.BackColor = Back;
        }
    }

    /// <summary>A small checkbox or radio marker drawn in the theme.</summary>
    public class FlatCheck : Control
    {
        public Color Box = Color.FromArgb(36, 39, 51);
        public Color Border = Color.FromArgb(72, 78, 98);
        public Color Mark = Color.FromArgb(255, 194, 26);
        public Color Fore = Color.FromArgb(215, 219, 230);
        public int BoxSize = 20;
        public bool Checked;
        public bool Radio;
        public event EventHandler CheckedChanged;

        public FlatCheck()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Font = Theme.F11;
            Height = 24;
        }

        /// <summary>
        /// When v equals the current state nothing happens. With raise false the state changes
        /// silently, so callers can sync it without triggering their own handlers.
        /// </summary>
        public void SetChecked(bool v, bool raise = true)
        {
            if (Checked == v) return;
            Checked = v;
            Invalidate();
            if (raise && CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
        }

        protected override void OnClick(EventArgs e)
        {
            // Clicking a radio can only set it to checked; just SetChecked can clear it. A
            // checkbox toggles.
            SetChecked(Radio || !Checked, true);
            base.OnClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            var box = new Rectangle(0, (Height - BoxSize) / 2, BoxSize, BoxSize);
            if (Radio)
            {
                using (var b = new SolidBrush(Box)) g.FillEllipse(b, box);
                using (var p = new Pen(Border, 1.4f)) g.DrawEllipse(p, box.X, box.Y, box.Width - 1, box.Height - 1);
                if (Checked)
                    using (var b = new SolidBrush(Mark)) g.FillEllipse(b, box.X + 5, box.Y + 5, box.Width - 10, box.Height - 10);
            }
            else
            {
                Theme.FillRound(g, box, 4, Box);
                Theme.DrawRound(g, new Rectangle(box.X, box.Y, box.Width - 1, box.Height - 1), 4, Border, 1.4f);
                if (Checked)
                    using (var p = new Pen(Mark, 2.2f))
                    {
                        p.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                        p.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                        // The tick's points are partly proportional to BoxSize, so it scales with
                        // the box.
                        g.DrawLines(p, new[]
                        {
                            new PointF(box.X + 4.5f, box.Y + box.Height * 0.52f),
                            new PointF(box.X + box.Width * 0.42f, box.Bottom - 5.5f),
                            new PointF(box.Right - 4.5f, box.Y + 5)
                        });
                    }
            }
            // The label starts 10 px to the right of the box and fills the remaining width.
            if (!string.IsNullOrEmpty(Text))
                Theme.Text(g, Text, Font, Fore, new RectangleF(BoxSize + 10, 0, Width - BoxSize - 10, Height),
                    StringAlignment.Near, StringAlignment.Center, false);
        }
    }
}
