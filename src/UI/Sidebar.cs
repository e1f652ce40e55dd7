/*
 * Paints a left sidebar with a logo or title, the Config.Nav entries, an optional list of running
 * game clients, a server clock block and a Discord card, which is either a skin banner or a drawn
 * card. DoLayoutItems builds every hit rectangle from the bottom up: the Discord card first, the
 * clock above it, then nav rows sized to the space left, then client rows below the nav.
 * OnMouseMove turns those rectangles into hover indices, and OnMouseClick maps the hover state to
 * the public events. Layout reruns on resize, skin reload and client changes, and also in OnPaint
 * when the nav count no longer matches. Logo and banner are held as private Bitmap copies that
 * this control disposes.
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
    /// Left menu: logo up top, navigation in the middle, the Discord card pinned to the bottom,
    /// all drawn over the sidebar colour. Click behaviour comes in via the events.
    /// </summary>
    public class Sidebar : Control
    {
        private readonly Config _cfg;
        private Image _logo;
        private Image _banner;
        private bool _hoverDiscord;
        /// <summary>
        /// Discord card bounds, used for drawing, hover and click; in banner mode they include the
        /// caption strip.
        /// </summary>
        private Rectangle _discordRect;
        /// <summary>
        /// The drawn "enter" pill at the bottom of the non-banner card; it is laid out but has no
        /// click handling of its own.
        /// </summary>
        private Rectangle _enterRect;
        // height of the live "server time" block above the Discord banner
        private const int ClockH = ServerClockView.Height;

        /// <summary>
        /// Full-width strip just above the Discord card where ServerClockView draws.
        /// </summary>
        private Rectangle _clockRect;
        private System.Windows.Forms.Timer _clockTimer;

        /// <summary>
        /// Null when clients are disabled, which hides the client rows and blocks client clicks.
        /// </summary>
        private GameSession _session;
        private int _maxClients;
        /// <summary>
        /// Highlighted client, matched by Number rather than by reference.
        /// </summary>
        private GameClient _active;

        public event Action<NavItem> ItemClicked;
        public event Action DiscordClicked;
        public event Action<GameClient> ClientClicked;
        public event Action LogoClicked;

        /// <summary>
        /// Index into _rects and Config.Nav under the mouse, or −1.
        /// </summary>
        private int _hover = -1;
        private readonly List<Rectangle> _rects = new List<Rectangle>();
        /// <summary>What to print under DISCORD; -1 — count unknown, show only the card text.</summary>
        public int DiscordOnline = -1;

        /// <summary>
        /// One rectangle per alive client, in session index order, filled below the nav rows.
        /// </summary>
        private readonly List<Rectangle> _clientRects = new List<Rectangle>();
        private int _hoverClient = -1;

        public Sidebar(Config cfg)
        {
            _cfg = cfg;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = cfg.ColSidebar;
            LoadArt();
            // The lambda reads the field each time it is called, so the ticker always sees the
            // latest clock rectangle after a relayout.
            _clockTimer = ServerClockView.Ticker(this, () => _clockRect);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _clockTimer != null) { _clockTimer.Stop(); _clockTimer.Dispose(); }
            if (disposing && _logo != null) _logo.Dispose();
            if (disposing && _banner != null) _banner.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>Reloads the logo and Discord banner from the freshly switched skin.</summary>
        public void ReloadSkin()
        {
            // The old images are cleared before loading, so a failed load leaves the field null
            // and the title text is drawn; the old images are disposed only if they were actually
            // replaced.
            Image oldLogo = _logo, oldBanner = _banner;
            _logo = null;
            _banner = null;
            LoadArt();
            if (oldLogo != null && !ReferenceEquals(oldLogo, _logo)) oldLogo.Dispose();
            if (oldBanner != null && !ReferenceEquals(oldBanner, _banner)) oldBanner.Dispose();
            DoLayoutItems();
            Invalidate();
        }

        private void LoadArt()
        {
            // A null path skips loading; the image is copied into a new Bitmap so the stream can
            // close, and a failure is only logged.
            string logoPath = _cfg.SkinPath(_cfg.Logo);
            if (logoPath != null)
                try { using (FileStream fs = new FileStream(logoPath, FileMode.Open, FileAccess.Read))
                        using (Image img = Image.FromStream(fs)) _logo = new Bitmap(img); }
                catch (Exception ex) { Log.Warn("логотип не загружен: " + ex.Message); }

            string bannerPath = _cfg.SkinPath(_cfg.BannerImage);
            if (bannerPath != null)
                try { using (FileStream fs = new FileStream(bannerPath, FileMode.Open, FileAccess.Read))
                        using (Image img = Image.FromStream(fs)) _banner = new Bitmap(img); }
                catch (Exception ex) { Log.Warn("баннер не загружен: " + ex.Message); }
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); DoLayoutItems(); }

        public void SetActiveClient(GameClient c)
        {
            _active = c;
            Invalidate();
        }

        /// <summary>Shows one entry per window, under the navigation.</summary>
        public void SetClients(GameSession session, bool enabled)
        {
            // Disabling passes a null session; layout then reads AliveCount from the session it
            // keeps.
            _session = enabled ? session : null;
            _maxClients = enabled && session != null ? session.AliveCount : 0;
            DoLayoutItems();
            Invalidate();
        }

        private void DoLayoutItems()
        {
            _rects.Clear();
            // Nav starts at 150 with a logo or 120 without, just below the separator drawn at 136
            // or 106.
            int top = _logo != null ? 150 : 120;

            int clients = _session != null ? _session.AliveCount : 0;
            // Header gap, 26 px per row and a 10 px margin: three clients take 22 + 78 + 10 = 110
            // px.
            int clientsBlock = clients > 0 ? 22 + clients * (24 + 2) + 10 : 0;

            // default discord block height; a banner overrides it with its natural ratio
            // so that it isn't stretched
            int discordH = 118;
            int margin = 12;
            int cardW = Width - 24;
            if (_banner != null)
            {
                cardW = Math.Min(Width - 28, 168);
                // With a 200 px wide sidebar cardW is min(172, 168) = 168, and a 336×200 banner
                // then gets a height of 168·200/336 = 100.
                discordH = (int)Math.Round(cardW * (double)_banner.Height / _banner.Width);
                // Whatever the nav and clients would leave room for — capped at a third of the
                // height and never squeezed below 70.
                int navNeed = _cfg.Nav.Count * 30;
                // Example: Height 700, top 150, five nav items (150) and no clients give 700 − 150
                // − 150 − 0 − 30 − 42 = 328, so the cap is max(70, min(233, 328)) = 233.
                int upNeeded = Height - top - navNeed - clientsBlock - 30 - 42;
                int cap = Math.Max(70, Math.Min(Height / 3, upNeeded));
                if (discordH > cap)
                {
                    discordH = cap;
                    // Shrinks the width to keep the aspect ratio: a 168×400 banner capped at 233
                    // becomes round(233·168/400) = 98 px wide.
                    cardW = (int)Math.Round(discordH * (double)_banner.Width / _banner.Height);
                }
                // Adds an 18 px strip under the image for the caption; DrawDiscord takes it back
                // off the image height.
                if (!string.IsNullOrEmpty(_cfg.BannerCaption)) discordH += 18;
                // Centres the card horizontally, whatever width it ended up with.
                margin = (Width - cardW) / 2;
            }

            // The card sits 16 px above the bottom edge, and everything else is placed relative to
            // it.
            _discordRect = new Rectangle(margin, Height - discordH - 16, cardW, discordH);
            _enterRect = new Rectangle(_discordRect.X + _discordRect.Width / 2 - 42, _discordRect.Bottom - 34, 84, 24);
            // The clock block sits 6 px above the Discord card.
            _clockRect = new Rectangle(0, _discordRect.Top - ClockH - 6, Width, ClockH);

            int y = top;
            // Space between the nav top and the clock, minus a 12 px gap and the client block.
            int bottom = _clockRect.Top - y - 12 - clientsBlock;   // space left for the nav list
            // Each row gets an equal share, clamped to 30..46 px: a share of 60 becomes 46 and a
            // share of 20 becomes 30. The 30 floor holds even when the share is smaller, and
            // Max(1, …) avoids dividing by zero when Nav is empty.
            int h = Math.Max(30, Math.Min(46, bottom / Math.Max(1, _cfg.Nav.Count)));
            foreach (NavItem n in _cfg.Nav)
            {
                _rects.Add(new Rectangle(0, y, Width, h));
                y += h;
            }

            _clientRects.Clear();
            if (clients > 0)
            {
                // The 22 px gap holds the client header, and the rows that follow (24 high, every
                // 26 px) match the clientsBlock sum.
                y += 22;
                for (int i = 0; i < clients; i++)
                {
                    _clientRects.Add(new Rectangle(8, y, Width - 16, 24));
                    y += 26;
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The first matching rectangle wins, and a repaint happens only when some hover state
            // actually changed.
            int hot = -1;
            for (int i = 0; i < _rects.Count; i++)
                if (_rects[i].Contains(e.Location)) { hot = i; break; }
            int hotClient = -1;
            for (int i = 0; i < _clientRects.Count; i++)
                if (_clientRects[i].Contains(e.Location)) { hotClient = i; break; }
            bool hotD = _discordRect.Contains(e.Location);
            if (hot != _hover || hotD != _hoverDiscord || hotClient != _hoverClient)
            {
                _hover = hot; _hoverDiscord = hotD; _hoverClient = hotClient;
                Cursor = (hot >= 0 || hotD || hotClient >= 0) ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = -1;
            _hoverDiscord = false;
            _hoverClient = -1;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // The threshold equals the separator line's y, so any click above the separator counts
            // as a logo click.
            if (e.Y < (_logo != null ? 136 : 106))   // anywhere in the logo area
            {
                if (LogoClicked != null) LogoClicked();
                return;
            }
            // Uses the hover index from the last mouse move, so client rows take priority over
            // nav; ByIndex may return null, and then nothing is raised.
            if (_hoverClient >= 0 && _session != null)
            {
                GameClient c = _session.ByIndex(_hoverClient);
                if (c != null && ClientClicked != null) ClientClicked(c);
                return;
            }
            // Bounds-checked because Nav may have changed since the hover index was computed.
            if (_hover >= 0 && _hover < _cfg.Nav.Count)
            {
                if (ItemClicked != null) ItemClicked(_cfg.Nav[_hover]);
            }
            else if (_discordRect.Contains(e.Location))
            {
                if (DiscordClicked != null) DiscordClicked();
            }
            // Reached only by nav, Discord and empty-area clicks, since logo and client clicks
            // return early.
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            using (SolidBrush b = new SolidBrush(_cfg.ColSidebar))
                g.FillRectangle(b, ClientRectangle);
            // Relayout when the Nav count changed since the last layout.
            if (_rects.Count != _cfg.Nav.Count) DoLayoutItems();

            // logo
            if (_logo != null)
            {
                int max = Width - 40;
                const int maxH = 104;
                // Fits the logo inside (Width − 40)×104 keeping its shape: at Width 200 a 320×160
                // logo scales by min(0.5, 0.65) = 0.5 to 160×80, drawn at y 18 + 12 = 30.
                double ratio = Math.Min((double)max / _logo.Width, (double)maxH / _logo.Height);
                int dw = (int)(_logo.Width * ratio), dh = (int)(_logo.Height * ratio);
                g.DrawImage(_logo, (Width - dw) / 2, 18 + (maxH - dh) / 2, dw, dh);
            }
            else
            {
                Theme.Text(g, _cfg.Title, Theme.F18B, Color.White,
                    new RectangleF(0, 30, Width, 60), StringAlignment.Center, StringAlignment.Center, false);
            }
            using (Pen p = new Pen(Color.FromArgb(38, 255, 255, 255)))
                g.DrawLine(p, 20, _logo != null ? 136 : 106, Width - 20, _logo != null ? 136 : 106);

            // nav items
            for (int i = 0; i < _cfg.Nav.Count && i < _rects.Count; i++)
            {
                Rectangle r = _rects[i];
                NavItem n = _cfg.Nav[i];
                bool hot = i == _hover;
                if (hot)
                {
                    using (SolidBrush hb = new SolidBrush(_cfg.ColSidebarHover))
                        g.FillRectangle(hb, r);
                    using (SolidBrush ab = new SolidBrush(_cfg.ColAccent))
                        g.FillRectangle(ab, new Rectangle(0, r.Y, 3, r.Height));
                }
                Color c = hot ? Color.White : _cfg.ColText;
                Theme.Icon(g, n.Icon, new Rectangle(22, r.Y + (r.Height - 22) / 2, 22, 22), c, 1.6f);
                Theme.Text(g, n.Title, Theme.F12, c,
                    new RectangleF(58, r.Y, Width - 68, r.Height), StringAlignment.Near, StringAlignment.Center, false);
            }

            DrawClients(g);
            ServerClockView.Draw(g, _clockRect, _cfg.ColText);
            DrawDiscord(g);
        }

        /// <summary>One row per open window — pick which process the panel drives.</summary>
        private void DrawClients(Graphics g)
        {
            // The header shows the session's full client count, while the rows stop at whichever
            // of the two lists is shorter.
            if (_session == null || _clientRects.Count == 0) return;
            IList<GameClient> cs = _session.Clients;
            // header just above the first row
            Theme.Text(g, Lang.T("clients") + " (" + cs.Count + ")", Theme.F9, Color.FromArgb(125, 133, 152),
                new RectangleF(22f, _clientRects[0].Y - 20, Width - 30, 16f), StringAlignment.Near, StringAlignment.Center, false);

            for (int i = 0; i < _clientRects.Count && i < cs.Count; i++)
            {
                Rectangle r = _clientRects[i];
                GameClient c = cs[i];
                bool hot = i == _hoverClient;
                // Selection is compared by Number, so a different object with the same number
                // still shows as selected.
                bool sel = _active != null && _active.Number == c.Number;

                // Selected rows blend the hover colour 20% toward the accent; hovered rows use the
                // plain hover colour.
                Theme.FillRound(g, r, 4, sel ? Theme.Mix(_cfg.ColSidebarHover, _cfg.ColAccent, 0.2)
                    : hot ? _cfg.ColSidebarHover : Color.FromArgb(22, 25, 34));
                if (hot || sel) Theme.FillRound(g, new Rectangle(r.X, r.Y, 3, r.Height), 2, _cfg.ColAccent);

                using (SolidBrush dot = new SolidBrush(Color.FromArgb(60, 200, 120)))
                    g.FillEllipse(dot, r.X + 10, r.Y + r.Height / 2 - 3, 6, 6);

                string title = Lang.T("client_n", c.Number);
                if (!string.IsNullOrEmpty(c.ServerName)) title += "  ·  " + c.ServerName;
                Theme.Text(g, title, Theme.F9, hot || sel ? Color.White : _cfg.ColText,
                    new RectangleF(r.X + 24, r.Y, r.Width - 30, r.Height), StringAlignment.Near, StringAlignment.Center, false);

                // Hotkey hints appear only on the first nine rows, as labels 1 to 9.
                if (_cfg.ClientHotkeys && i < 9)
                    Theme.Text(g, _cfg.HotkeyLabel(i + 1), Theme.F9, Color.FromArgb(110, 118, 138),
                        new RectangleF(r.X, r.Y, r.Width - 8, r.Height), StringAlignment.Far, StringAlignment.Center, false);
            }
        }

        private static readonly Color DiscordBlue = Color.FromArgb(88, 101, 242);

        private void DrawDiscord(Graphics g)
        {
            Rectangle r = _discordRect;
            // A zero width, as in a default rectangle before any layout, skips drawing the card.
            if (r.Width <= 0) return;
            // skinned banner if the skin provides one
            if (_banner != null)
            {
                Rectangle tgt = r;
                // The caption strip is removed from the image area, and hovering grows the image
                // by 3 px on each side.
                if (!string.IsNullOrEmpty(_cfg.BannerCaption)) tgt.Height -= 18;
                if (_hoverDiscord) tgt.Inflate(3, 3);
                g.DrawImage(_banner, tgt);
                if (!string.IsNullOrEmpty(_cfg.BannerCaption))
                    Theme.Text(g, _cfg.BannerCaption, Theme.F9,
                        _hoverDiscord ? Color.White : _cfg.ColText,
                        new RectangleF(r.X - 6, r.Bottom - 18, r.Width + 12, 18), StringAlignment.Center, StringAlignment.Center, false);
                return;
            }
            Color blue = _hoverDiscord ? Theme.Mix(DiscordBlue, Color.White, 0.1) : DiscordBlue;
            Theme.FillRound(g, r, 10, blue);
            Theme.DiscordMark(g, new Rectangle(r.X + 14, r.Y + 12, 26, 26), Color.White, blue);
            Theme.Text(g, "DISCORD", Theme.F14B, Color.White,
                new RectangleF(r.X + 44, r.Y + 10, r.Width - 50, 28),
                StringAlignment.Near, StringAlignment.Center, false);
            // A negative DiscordOnline leaves the status line empty.
            string status = DiscordOnline >= 0 ? Lang.T("discord_online", DiscordOnline) : "";
            Theme.Text(g, status, Theme.F9, Color.FromArgb(225, 230, 255),
                new RectangleF(r.X, r.Y + 40, r.Width, 18),
                StringAlignment.Center, StringAlignment.Center, false);

            // tiny faces
            int count = 5, sz = 18, step = 13;
            // Five 18 px circles spaced 13 apart overlap by 5 px and span 18 + 52 = 70 px, centred
            // on the card.
            int fx = r.X + r.Width / 2 - (sz + step * (count - 1)) / 2;
            Color[] faces = { Color.FromArgb(255, 128, 120), Color.FromArgb(120, 190, 255),
                              Color.FromArgb(255, 205, 110), Color.FromArgb(160, 230, 170), Color.FromArgb(205, 160, 255) };
            for (int i = 0; i < count; i++)
            {
                Rectangle fr = new Rectangle(fx + i * step, r.Y + 58, sz, sz);
                using (SolidBrush fb = new SolidBrush(faces[i % faces.Length])) g.FillEllipse(fb, fr);
                using (Pen ring = new Pen(blue, 2f)) g.DrawEllipse(ring, fr);
            }

            // A radius of half the height gives the pill fully round ends.
            Theme.FillRound(g, _enterRect, _enterRect.Height / 2, _cfg.ColAccent);
            Theme.Text(g, Lang.T("discord_enter"), Theme.F9, Color.FromArgb(60, 45, 5),
                new RectangleF(_enterRect.X, _enterRect.Y, _enterRect.Width, _enterRect.Height),
                StringAlignment.Center, StringAlignment.Center, false);
        }
    }
}
