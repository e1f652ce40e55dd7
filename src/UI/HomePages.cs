/*
 * Provides a modal one-line input dialog, a radio strip and a server-clock view. RadioBlock is not
 * a control: the host calls Place to set its geometry, forwards mouse movement, clicks, wheel and
 * leave events to it, and calls Draw from its own paint handler. RadioBlock also repaints itself
 * through the host when the radio raises Changed, and Dispose must be called to detach that
 * handler. ServerClockView draws server time and supplies a one-second timer that invalidates a
 * caller-supplied rectangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using MuLauncher.Core;

namespace MuLauncher.UI
{

    // Диалог ввода одной строки.
    public static class Prompt
    {
        /// <summary>
        /// Returns the edited text when OK or Enter is used, and null on Cancel, Escape or closing;
        /// a null value starts with an empty box.
        /// </summary>
        public static string Ask(IWin32Window owner, string title, string hint, string value)
        {
            using (Form f = new Form())
            {
                f.Text = title; f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent; f.MinimizeBox = f.MaximizeBox = false; f.ShowInTaskbar = false;
                f.ClientSize = new Size(340, 130);
                f.BackColor = Color.FromArgb(30, 34, 46); f.ForeColor = Color.White;
                Label lbl = new Label { Text = hint, ForeColor = Color.FromArgb(180, 188, 208), Bounds = new Rectangle(16, 14, 308, 20) };
                TextBox tb = new TextBox { Text = value ?? "", Bounds = new Rectangle(16, 38, 308, 24),
                    BackColor = Color.FromArgb(22, 26, 36), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
                Button ok = new Button { Text = Lang.T("ok"), DialogResult = DialogResult.OK, Bounds = new Rectangle(164, 80, 74, 28),
                    FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(255, 194, 26), ForeColor = Color.FromArgb(48, 38, 6) };
                Button no = new Button { Text = Lang.T("cancel"), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(248, 80, 76, 28),
                    FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(46, 52, 68), ForeColor = Color.White };
                f.Controls.AddRange(new Control[] { lbl, tb, ok, no });
                f.AcceptButton = ok; f.CancelButton = no;
                // The text is read inside the using block, before the form and its text box are
                // disposed.
                return f.ShowDialog(owner) == DialogResult.OK ? tb.Text : null;
            }
        }
    }

    // Полоска радио: ▶, станция, громкость. Колёсико на полоске — громкость.
    public sealed class RadioBlock : IDisposable
    {
        private readonly Config _cfg;
        private readonly Control _host;
        private readonly RadioRecord _radio;

        /// <summary>
        /// All zones stay empty until Place receives a non-empty rectangle, and the hit tests and
        /// Draw bail out while _rect is empty.
        /// </summary>
        private Rectangle _rect, _play, _station, _vol;   // весь блок и его зоны
        private ContextMenuStrip _menu;
        /// <summary>
        /// Holds "play", "pill" plus the index, "station", "vol", or an empty string when the
        /// pointer is over no zone.
        /// </summary>
        private string _hover = "";
        public Color Bg = Color.FromArgb(26, 30, 42);

        public const int H = 68;

        public RadioBlock(Config cfg, Control host, RadioRecord radio)
        {
            // The radio's Changed event keeps a reference to this block until Dispose removes the
            // handler.
            _cfg = cfg; _host = host; _radio = radio;
            // Смена станции или состояния — радио перерисовывает блок само.
            _radio.Changed += OnChanged;
        }

        private void OnChanged()
        {
            // Skips repainting when the host is gone or the block has not been placed yet.
            if (!_host.IsDisposed && !_rect.IsEmpty) _host.Invalidate(_rect);
        }

        public Rectangle Bounds { get { return _rect; } }
        public bool Hot { get { return _hover.Length > 0; } }

        // Геометрия полоски — от заданного прямоугольника.
        public void Place(Rectangle r)
        {
            // Clearing every zone makes all hit tests fail and Draw do nothing.
            if (r.IsEmpty) { _rect = _play = _station = _vol = Rectangle.Empty; return; }
            _rect = r;
            // Example with r = (0, 0, 300, 68): the play button is at (8, 24, 30, 30), the station
            // area is at x 46 and 246 wide, and the volume zone is at (234, 4, 58, 16).
            _play = new Rectangle(r.X + 8, r.Y + 24, 30, 30);                          // ▶ под шапкой
            _station = new Rectangle(_play.Right + 8, r.Y + 24, r.Right - _play.Right - 16, 22);
            _vol = new Rectangle(r.Right - 66, r.Y + 4, 58, 16);
        }

        public bool MouseMove(Point p)
        {
            int pill = PillAt(p);
            // Pills lie inside the station area, so they are tested before it. The method returns
            // true only when the hover key changes, which tells the host when a repaint is needed.
            string h = _rect.IsEmpty ? "" : _play.Contains(p) ? "play" : pill >= 0 ? "pill" + pill : _station.Contains(p) ? "station" : _vol.Contains(p) ? "vol" : "";
            if (h == _hover) return false;
            _hover = h;
            return true;
        }
        /// <summary>
        /// Does not invalidate; the host has to repaint itself.
        /// </summary>
        public void MouseLeave() { _hover = ""; }

        public bool Click(Point p)
        {
            // Any click inside the block counts as handled and repaints the whole block, even when
            // it hits no zone.
            if (_rect.IsEmpty || !_rect.Contains(p)) return false;
            int pill = PillAt(p);
            if (_play.Contains(p)) _radio.Toggle();
            else if (pill >= 0) _radio.Choose(_radio.Stations[pill]);
            else if (_station.Contains(p)) ShowStationMenu();
            else if (_vol.Contains(p)) SetVolumeAt(p.X);
            _host.Invalidate(_rect); return true;
        }

        // Колёсико на полоске = громкость.
        public bool Wheel(Point p, int delta)
        {
            if (_rect.IsEmpty || !_rect.Contains(p)) return false;
            // Only the sign of delta matters: each wheel event moves the volume by 5.
            _radio.Volume += delta > 0 ? 5 : -5;
            _host.Invalidate(_rect); return true;
        }

        private void SetVolumeAt(int x)
        {
            Rectangle r = VolumeBar();
            // The click offset is clamped to the bar, which gives 0 to 100. Example: a bar at x
            // 234 that is 58 wide, clicked at x 263, gives an offset of 29, and 100 × 29 / 58 is
            // 50.
            _radio.Volume = (int)Math.Round(100.0 * Math.Max(0, Math.Min(r.Width, x - r.X)) / r.Width);
        }

        /// <summary>
        /// A 5-pixel track placed 6 px below the top of the volume zone.
        /// </summary>
        private Rectangle VolumeBar() { return new Rectangle(_vol.X, _vol.Y + 6, _vol.Width, 5); }

        // Немного станций — плашками в один ряд, клик сразу играет; больше — выпадающим меню.
        private const int MaxPills = 4;
        /// <summary>
        /// Pills are used only for 1 to 4 stations, and only once the block is placed, which also
        /// keeps n from being zero in PillRect.
        /// </summary>
        private bool UsePills { get { return _radio.Stations.Count > 0 && _radio.Stations.Count <= MaxPills && !_station.IsEmpty; } }

        private Rectangle PillRect(int i)
        {
            int n = _radio.Stations.Count, gap = 4;
            // Example: a 246-wide area with 3 stations gives w = (246 − 8) / 3 = 79, so pills
            // start at x 46, 129 and 212. Any leftover pixels stay on the right.
            int w = (_station.Width - gap * (n - 1)) / n;
            return new Rectangle(_station.X + i * (w + gap), _station.Y, w, _station.Height);
        }

        private int PillAt(Point p)
        {
            if (!UsePills) return -1;
            for (int i = 0; i < _radio.Stations.Count; i++) if (PillRect(i).Contains(p)) return i;
            return -1;
        }

        // Подпись плашки: если у всех станций одинаковое первое слово, оно отбрасывается;
        // иначе — название целиком.
        private string PillLabel(int i)
        {
            string t = _radio.Stations[i].Title;
            int sp = t.IndexOf(' ');
            if (sp <= 0) return t;
            // The head keeps its trailing space. For example, "Record Chill" and "Record Rock"
            // become "Chill" and "Rock"; a title with no space, or one starting with a space, is
            // kept whole.
            string head = t.Substring(0, sp + 1);
            foreach (var s in _radio.Stations) if (!s.Title.StartsWith(head, StringComparison.Ordinal)) return t;
            return t.Substring(sp + 1);
        }

        private void ShowStationMenu()
        {
            // The station list is requested before the menu is built; if it is still empty, a
            // disabled loading item is shown.
            _radio.EnsureStations();
            // The previous menu is disposed, so only one menu exists at a time.
            if (_menu != null) _menu.Dispose();
            _menu = new ContextMenuStrip { BackColor = Color.FromArgb(30, 35, 48), ForeColor = Color.White, ShowImageMargin = false, ShowCheckMargin = true, Font = Theme.F10 };
            if (_radio.Stations.Count == 0)
            {
                _menu.Items.Add(new ToolStripMenuItem(Lang.T("radio_loading")) { Enabled = false });
            }
            else
            {
                foreach (var s in _radio.Stations)
                {
                    // Each click handler captures its own station.
                    var st = s;
                    // The checked item is matched by Id rather than by object.
                    var mi = new ToolStripMenuItem(s.Title) { Checked = _radio.Current != null && _radio.Current.Id == s.Id, ForeColor = Color.White };
                    mi.Click += (o, a) => { _radio.Choose(st); _host.Invalidate(_rect); };
                    _menu.Items.Add(mi);
                }
            }
            // Высота меню ограничена рабочей областью экрана с запасом.
            _menu.MaximumSize = new Size(320, Math.Max(200, Screen.FromControl(_host).WorkingArea.Height - 80));
            // The menu opens directly under the station line.
            _menu.Show(_host, new Point(_station.X, _station.Bottom));
        }

        private static readonly Color Dim = Color.FromArgb(120, 128, 148);

        // Фон блока, заголовок, громкость, кнопка, станции и строка состояния.
        public void Draw(Graphics g)
        {
            if (_rect.IsEmpty) return;
            Rectangle r = _rect;
            // Everything is drawn from the radio's current state on each call, so nothing is
            // cached between paints.
            Theme.FillRound(g, r, 6, Bg);

            Theme.Text(g, "RADIO RECORD", Theme.F9, Dim, new RectangleF(r.X + 10, r.Y + 4, r.Width - 90, 16), StringAlignment.Near, StringAlignment.Center, false);

            Rectangle vb = VolumeBar();
            Theme.FillRound(g, vb, 2, Color.FromArgb(52, 60, 80));
            // A very low non-zero volume still shows a 4-px stub. Example: volume 3 on a 58-px bar
            // rounds to 2, which is drawn as 4.
            int vw = (int)Math.Round(vb.Width * _radio.Volume / 100.0);
            if (vw > 0) Theme.FillRound(g, new Rectangle(vb.X, vb.Y, Math.Max(4, vw), vb.Height), 2, _hover == "vol" ? _cfg.ColAccentHover : _cfg.ColAccent);

            // Loading counts as playing, so the stop square already shows while the stream is
            // starting.
            bool playing = _radio.Playing || _radio.Loading;
            Rectangle b = _play;
            using (SolidBrush bb = new SolidBrush(_hover == "play" ? _cfg.ColAccentHover : _cfg.ColAccent)) g.FillEllipse(bb, b);
            using (SolidBrush gb = new SolidBrush(Color.FromArgb(48, 38, 6)))
            {
                // A square stop sign while playing, otherwise a play triangle.
                if (playing) g.FillRectangle(gb, b.X + 10, b.Y + 10, 10, 10);
                else g.FillPolygon(gb, new Point[] { new Point(b.X + 12, b.Y + 8), new Point(b.X + 12, b.Y + 22), new Point(b.X + 23, b.Y + 15) });
            }

            // Станции плашками рядом: активная — акцентом с обводкой, остальные — тёмные.
            // При большем числе станций — название текущей и меню.
            Color full = Color.FromArgb(255, Bg);
            // The current pill blends the accent with the opaque background, using weight 0.15
            // while playing and 0.55 otherwise, and its text colour changes between these two
            // states as well.
            if (UsePills)
            {
                for (int i = 0; i < _radio.Stations.Count; i++)
                {
                    Rectangle pr = PillRect(i);
                    bool cur = _radio.Current != null && _radio.Current.Id == _radio.Stations[i].Id;
                    bool hov = _hover == "pill" + i;
                    Color pc = cur ? Theme.Mix(_cfg.ColAccent, full, playing ? 0.15 : 0.55)
                             : hov ? Color.FromArgb(52, 60, 80) : Color.FromArgb(38, 44, 60);
                    Theme.FillRound(g, pr, pr.Height / 2, pc);
                    if (cur) Theme.DrawRound(g, new Rectangle(pr.X, pr.Y, pr.Width - 1, pr.Height - 1), pr.Height / 2, _cfg.ColAccent, 1f);
                    Theme.Text(g, PillLabel(i), Theme.F9, cur ? (playing ? Color.FromArgb(48, 38, 6) : Color.White)
                        : hov ? Color.White : _cfg.ColText, new RectangleF(pr.X, pr.Y + 1, pr.Width, pr.Height), StringAlignment.Center, StringAlignment.Center, false);
                }
            }
            else
            {
                // Without a current station, a localized prompt to choose one is shown.
                string name = _radio.Current != null ? _radio.Current.Title : Lang.T("radio_choose");
                Theme.Text(g, name + "  ▾", Theme.F10, _hover == "station" ? Color.White : _cfg.ColText, new RectangleF(_station.X, _station.Y, _station.Width, _station.Height), StringAlignment.Near, StringAlignment.Center, false);
            }

            // Priority is the error first (in red), then connecting or loading, then the track
            // title while playing, and otherwise the "off" text.
            string line = _radio.Error.Length > 0 ? _radio.Error : _radio.Loading || _radio.Connecting ? Lang.T("radio_connecting") : _radio.Playing ? _radio.Track : Lang.T("radio_off");
            Theme.Text(g, line, Theme.F9, _radio.Error.Length > 0 ? Color.FromArgb(206, 62, 62) : Dim, new RectangleF(_station.X + 2, r.Y + 49, _station.Width - 2, 16), StringAlignment.Near, StringAlignment.Center, false);
        }

        public void Dispose()
        {
            // Detaching from Changed stops the radio from invalidating a host this block no longer
            // draws on.
            _radio.Changed -= OnChanged;
            if (_menu != null) { _menu.Dispose(); _menu = null; }
        }
    }

    // Серверное время — общий вид для полос времени.
    internal static class ServerClockView
    {
        public const int Height = 36;   // подпись 14 + цифры 22

        // Раз в секунду перерисовывает область часов; свёрнутое окно не трогает.
        // Владелец обязан освободить таймер.
        public static Timer Ticker(Control owner, Func<Rectangle> rect)
        {
            // This is the Windows Forms timer, so Tick runs on the UI thread. rect is called on
            // every tick, so layout changes are followed, and a zero width skips the repaint.
            Timer t = new Timer { Interval = 1000 };
            t.Tick += delegate
            {
                // A control not yet placed on a form has no top-level form and is still
                // invalidated.
                Form f = owner.TopLevelControl as Form;
                if (f != null && f.WindowState == FormWindowState.Minimized) return;   // свёрнуто — ни к чему
                Rectangle r = rect();
                if (r.Width > 0) owner.Invalidate(r);
            };
            t.Start();
            return t;
        }

        public static void Draw(Graphics g, Rectangle r, Color exactColor)
        {
            if (r.Width <= 0) return;
            // Only a measured clock gets the caller's colour; otherwise the time gets a "~" prefix
            // and a muted grey.
            bool exact = ServerClock.Measured;       // без точного замера — «~» и приглушённый цвет
            Theme.Text(g, Lang.T("server_time"), Theme.F9, Color.FromArgb(110, 118, 138),
                new RectangleF(r.X, r.Y, r.Width, 14), StringAlignment.Center, StringAlignment.Center, false);
            // A 24-hour time in the invariant culture, for example "~14:05:09" before a
            // measurement exists.
            Theme.Text(g, (exact ? "" : "~") + ServerClock.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                Theme.F14B, exact ? exactColor : Color.FromArgb(140, 146, 164),
                new RectangleF(r.X, r.Y + 14, r.Width, 22), StringAlignment.Center, StringAlignment.Center, false);
        }
    }
}
