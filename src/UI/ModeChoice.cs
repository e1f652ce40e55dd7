/*
 * Borderless modal dialog asking whether to launch in multi or single mode, returning true, false
 * or null for cancel. Ask builds a ChoiceForm, shows it modally and reads Result only when the
 * dialog closes with OK. One focus index, starting on the card of the last launch, moves with
 * arrows, Tab or hover; Enter or Space picks the focused card, and a click picks the clicked card.
 * Card art comes from embedded resources, and a missing resource just leaves the card filled with
 * its dark base colour. Pressing outside the cards and the close box lets the user drag the
 * window.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MuLauncher.Core;

namespace MuLauncher.UI
{
    // Окно выбора режима при запуске: две карточки (multi / single).
    // Enter/Space или клик по карточке - выбор, Esc или крестик - отмена.
    public static class ModeChoice
    {
        // Возвращает true = multi, false = single, null = отмена.
        // lastWasMulti - как был запущен последний раз, для подписи.
        public static bool? Ask(IWin32Window owner, Config cfg, bool lastWasMulti)
        {
            // The return expression is evaluated before the form is disposed, so Result is still
            // read from a live object.
            using (var f = new ChoiceForm(cfg, lastWasMulti))
                return f.ShowDialog(owner) == DialogResult.OK ? f.Result : (bool?)null;
        }

        // Окно без показа - для предпросмотра.
        public static Form Preview(Config cfg, bool lastWasMulti)
            => new ChoiceForm(cfg, lastWasMulti);

        // Встроенная в exe картинка из ресурсов вида *.embedded.<name>.
        private static Image Embedded(string name)
        {
            try
            {
                // Takes the first resource whose name ends in ".embedded." plus the given name,
                // ignoring case; "mode-multi.jpg" matches any namespace prefix.
                var asm = Assembly.GetExecutingAssembly();
                string res = asm.GetManifestResourceNames()
                     .FirstOrDefault(n => n.EndsWith(".embedded." + name,
                                          StringComparison.OrdinalIgnoreCase));
                if (res == null) return null;
                using (var s = asm.GetManifestResourceStream(res))
                using (var img = Image.FromStream(s))
                    return new Bitmap(img);   // копия: поток закроется
            }
            catch (Exception e)
            {
                Log.Warn("картинка " + name + " не загружена: " + e.Message);
                return null;
            }
        }

        private sealed class ChoiceForm : Form
        {
            private readonly Config _cfg;
            private readonly Image _artMulti, _artSingle;
            private readonly bool _lastMulti;
            private readonly Rectangle _cardMulti, _cardSingle, _close;
            /// <summary>
            /// Decides both which card is highlighted and what Enter or Space picks.
            /// </summary>
            private int _focus;            // 0 = multi, 1 = single

            /// <summary>
            /// Stays null unless Pick runs.
            /// </summary>
            public bool? Result;

            /// <summary>
            /// Releasing capture and then sending a caption press makes Windows run its own window
            /// move for a borderless form.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
            private static extern bool ReleaseCapture();
            [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")]
            private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
            private const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2;
            static readonly Color Gold = Color.FromArgb(245, 212, 138);
            static readonly Color GoldLine = Color.FromArgb(217, 169, 78);
            static readonly Color Crimson = Color.FromArgb(122, 22, 30);
            static readonly Color Dim = Color.FromArgb(170, 178, 198);

            public ChoiceForm(Config cfg, bool lastWasMulti)
            {
                _cfg = cfg;
                _lastMulti = lastWasMulti;
                // Focus opens on the mode used last time, so Enter repeats it.
                _focus = lastWasMulti ? 0 : 1;
                _artMulti = Embedded("mode-multi.jpg");
                _artSingle = Embedded("mode-single.jpg");
                Text = cfg.Title;
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.CenterParent;
                ShowInTaskbar = false;
                // The width fits 28 px margins, two 334 px cards and a 16 px gap: 28+334+16+334+28
                // = 740.
                ClientSize = new Size(740, 440);
                BackColor = Color.FromArgb(14, 12, 15);
                // KeyPreview sends keys to the form first, so the switch in OnKeyDown sees them.
                KeyPreview = true;
                DoubleBuffered = true;
                _cardMulti  = new Rectangle(28, 84, 334, 328);
                _cardSingle = new Rectangle(378, 84, 334, 328);
                _close      = new Rectangle(ClientSize.Width - 40, 14, 26, 26);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    if (_artMulti != null) _artMulti.Dispose();
                    if (_artSingle != null) _artSingle.Dispose();
                }
                base.Dispose(disposing);
            }

            private void Pick(bool multi)
            {
                Result = multi;
                // Setting DialogResult on a modal form closes it, so Result must be set first.
                DialogResult = DialogResult.OK;
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                switch (e.KeyCode)
                {
                    case Keys.Escape: DialogResult = DialogResult.Cancel; break;
                    case Keys.Enter:
                    case Keys.Space:  Pick(_focus == 0); break;
                    case Keys.Left:   _focus = 0; Invalidate(); break;
                    case Keys.Right:  _focus = 1; Invalidate(); break;
                    // 1 − _focus toggles between 0 and 1.
                    case Keys.Tab:    _focus = 1 - _focus; Invalidate(); break;
                    default:          base.OnKeyDown(e); break;
                }
            }

            protected override bool ProcessDialogKey(Keys keyData)
            {
                // Arrows and Tab are otherwise used as focus-navigation keys and never reach
                // OnKeyDown, so they are forwarded here and reported as handled. Modified keys
                // such as Shift+Tab do not equal these values and go to base.
                switch (keyData)
                {
                    case Keys.Left:
                    case Keys.Right:
                    case Keys.Tab:
                        OnKeyDown(new KeyEventArgs(keyData));
                        return true;
                }
                return base.ProcessDialogKey(keyData);
            }

            /// <summary>
            /// −1 none, 0 multi card, 1 single card, 2 close box.
            /// </summary>
            private int _hover = -1;

            private int HitTest(Point p)
            {
                if (_cardMulti.Contains(p)) return 0;
                if (_cardSingle.Contains(p)) return 1;
                if (_close.Contains(p)) return 2;
                return -1;
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                int h = HitTest(e.Location);
                if (h != _hover)
                {
                    _hover = h;
                    // Hovering a card also moves the keyboard focus, so the highlight follows the
                    // mouse.
                    if (h == 0 || h == 1) _focus = h;
                    Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
                    Invalidate();
                }
                base.OnMouseMove(e);
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                _hover = -1;
                Invalidate();
                base.OnMouseLeave(e);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                // Only a left press on empty space starts a drag. Presses on cards or the close
                // box fall through, so OnMouseClick can act.
                if (e.Button == MouseButtons.Left && HitTest(e.Location) < 0)
                {
                    ReleaseCapture();
                    SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
                    return;
                }
                base.OnMouseDown(e);
            }

            protected override void OnMouseClick(MouseEventArgs e)
            {
                // The button is not checked here, so the pick depends only on where the click
                // lands.
                switch (HitTest(e.Location))
                {
                    case 0: Pick(true); break;
                    case 1: Pick(false); break;
                    case 2: DialogResult = DialogResult.Cancel; break;
                    default: base.OnMouseClick(e); break;
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                Theme.Smooth(g);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                // фон
                using (var bg = new LinearGradientBrush(ClientRectangle,
                        Color.FromArgb(30, 22, 24), BackColor, 90))
                    g.FillRectangle(bg, ClientRectangle);
                using (var path = new GraphicsPath())
                {
                    // The ellipse is centred and mostly above the top edge, from y −150 to 110,
                    // giving a crimson glow that fades to transparent.
                    path.AddEllipse(Width / 2 - 320, -150, 640, 260);
                    using (var gl = new PathGradientBrush(path))
                    {
                        gl.CenterColor = Color.FromArgb(90, 122, 22, 30);
                        gl.SurroundColors = new[] { Color.FromArgb(0, 122, 22, 30) };
                        g.FillPath(gl, path);
                    }
                }
                // Width − 1 and Height − 1 keep the 1 px border inside the client area.
                using (var p = new Pen(Color.FromArgb(120, GoldLine)))
                    g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);

                // заголовок
                Theme.Text(g, Lang.T("mode_question"), Theme.F18B, Gold,
                           new RectangleF(0, 18, Width, 34), StringAlignment.Center,
                           StringAlignment.Center);
                // The rule sits at y 64, just under the heading box, which spans 18 to 52.
                DrawRule(g, Width / 2, 64);

                // крестик
                Rectangle c = _close;
                using (var pn = new Pen(_hover == 2 ? Color.White : Dim, 2f))
                {
                    // The cross is inset 7 px inside the 26 px close box.
                    g.DrawLine(pn, c.X + 7, c.Y + 7, c.Right - 7, c.Bottom - 7);
                    g.DrawLine(pn, c.Right - 7, c.Y + 7, c.X + 7, c.Bottom - 7);
                }

                DrawCard(g, _cardMulti, _artMulti, Lang.T("mode_multi"),
                         Lang.T("mode_multi_hint"), _focus == 0);
                DrawCard(g, _cardSingle, _artSingle, Lang.T("mode_single"),
                         Lang.T("mode_single_hint"), _focus == 1);
            }

            // линия под заголовком с ромбом по центру
            private static void DrawRule(Graphics g, int cx, int y)
            {
                // The two 168 px halves leave 12 px on each side of the centre for the 5 px
                // diamond.
                var left = new Rectangle(cx - 180, y, 168, 1);
                var right = new Rectangle(cx + 12, y, 168, 1);
                Color t = Color.FromArgb(0, GoldLine);
                // The brush rectangle is 1 px wider than the line at each end, so the end colours
                // fall just outside it. The left half fades in toward the centre and the right
                // half fades out.
                using (var b = new LinearGradientBrush(
                        new Rectangle(left.X - 1, y, left.Width + 2, 1), t, GoldLine, 0f))
                    g.FillRectangle(b, left);
                using (var b = new LinearGradientBrush(
                        new Rectangle(right.X - 1, y, right.Width + 2, 1), GoldLine, t, 0f))
                    g.FillRectangle(b, right);
                using (var b = new SolidBrush(GoldLine))
                    g.FillPolygon(b, new[] { new Point(cx, y - 5), new Point(cx + 5, y),
                                             new Point(cx, y + 5), new Point(cx - 5, y) });
            }

            private void DrawCard(Graphics g, Rectangle r, Image art, string title,
                                  string hint, bool on)
            {
                // Everything up to the clip restore is confined to the card's rounded outline,
                // which crops the cover-scaled art.
                using (GraphicsPath cp = Theme.Round(r, 6))
                {
                    Region saved = g.Clip;
                    g.SetClip(cp);
                    using (var fill = new SolidBrush(Color.FromArgb(27, 23, 25)))
                        g.FillRectangle(fill, r);
                    if (art != null) ArtPanel.DrawCover(g, art, r);
                    // An unfocused card gets a translucent dark layer, so the focused one stands
                    // out.
                    if (!on)  // невыбранная — приглушена
                        using (var dim = new SolidBrush(Color.FromArgb(120, 10, 8, 12)))
                            g.FillRectangle(dim, r);
                    // затемнение снизу под подпись
                    Rectangle shade = new Rectangle(r.X, r.Bottom - 190, r.Width, 190);
                    using (var sh = new LinearGradientBrush(
                               new Rectangle(shade.X, shade.Y - 1, shade.Width, shade.Height + 2),
                               Color.Transparent, Color.Black, 90))
                    {
                        // The blend overrides the constructor's two colours: transparent at the
                        // top, alpha 215 halfway, 250 at the bottom.
                        sh.InterpolationColors = new ColorBlend
                        {
                            Colors = new[] { Color.FromArgb(0, 10, 8, 12),
                                             Color.FromArgb(215, 10, 8, 12),
                                             Color.FromArgb(250, 10, 8, 12) },
                            Positions = new[] { 0f, 0.5f, 1f }
                        };
                        g.FillRectangle(sh, shade);
                    }
                    g.Clip = saved;
                    saved.Dispose();   // g.Clip gave a copy, and setting it copies again
                }

                // Text is drawn after the clip is restored. On a card ending at 412, the title
                // spans 290–322, the hint 324–364 and the button 370–398.
                Theme.Text(g, title, Theme.F18B, on ? Gold : Color.FromArgb(226, 222, 214),
                           new RectangleF(r.X, r.Bottom - 122, r.Width, 32),
                           StringAlignment.Center, StringAlignment.Center);
                Theme.Text(g, hint, Theme.F10, on ? Color.FromArgb(232, 228, 220) : Dim,
                           new RectangleF(r.X + 20, r.Bottom - 88, r.Width - 40, 40),
                           StringAlignment.Center, StringAlignment.Near, true);

                // кнопка выбора
                Rectangle btn = new Rectangle(r.X + (r.Width - 140) / 2, r.Bottom - 42, 140, 28);
                if (on) Theme.FillRound(g, btn, 3, Crimson);
                Theme.DrawRound(g, btn, 3, on ? GoldLine : Color.FromArgb(90, 160, 150, 130), 1f);
                Theme.Text(g, Lang.T("mode_play"), Theme.F10B,
                           on ? Color.White : Dim, btn,
                           StringAlignment.Center, StringAlignment.Center);

                // бейдж последнего запуска
                if (_lastMulti == (r == _cardMulti))
                {
                    SizeF sz = g.MeasureString(Lang.T("mode_last"), Theme.F9);
                    // The badge is 16 px wider than its measured label.
                    Rectangle badge = new Rectangle(r.X + 10, r.Y + 10, (int)sz.Width + 16, 22);
                    Theme.FillRound(g, badge, 3, Color.FromArgb(210, 14, 12, 15));
                    Theme.Text(g, Lang.T("mode_last"), Theme.F9, Gold, badge,
                               StringAlignment.Center, StringAlignment.Center);
                }

                // The outline is drawn 1 px smaller so its right and bottom edges stay inside r;
                // the focused card gets a 2 px gold border.
                Theme.DrawRound(g, new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), 6,
                                on ? Gold : Color.FromArgb(110, 143, 111, 53), on ? 2f : 1f);
            }
        }
    }
}
