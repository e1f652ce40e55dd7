/*
 * Shows a settings card centred over a dimmed backdrop, with skinned combo, check and radio
 * controls on the right and painted labels on the left. Open copies the current values from the
 * shared Config into the controls, lays them out and shows the overlay. Close(save) optionally
 * writes the controls back to Config, saves it and pushes the values to the game through
 * GameStarter, then hides the overlay and raises LanguageChanged and Closed. OnPaint positions
 * each label from its control's Top and Height, so DoLayout has to run before a paint; Open and
 * OnResize both call it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MuLauncher.Core;

namespace MuLauncher.UI
{
    /// <summary>
    /// Settings popup, drawn over the current page: a dark card with a title,
    /// labelled rows and a cancel / Accept pair.
    /// </summary>
    public class SettingsOverlay : Control
    {
        /// <summary>
        /// Shared configuration: Open reads it and Close writes into it.
        /// </summary>
        private readonly Config _cfg;
        /// <summary>
        /// Stretched to fill the whole control under the dim layer; when it is null, OnPaint fills
        /// with a flat dark colour instead.
        /// </summary>
        public Image Backdrop;

        /// <summary>
        /// Card bounds set by DoLayout; OnPaint, Label, Hint and Line all measure from it.
        /// </summary>
        private Rectangle _card;
        private const int RowH = 40;

        /// <summary>
        /// Widest the right-hand control column may be; DoLayout narrows it on small cards, and
        /// Open also passes it to ResolutionsFor.
        /// </summary>
        private const int RailWidth = 230;
        /// <summary>
        /// Height of the two combo rows, also passed to ResolutionsFor.
        /// </summary>
        private const int TopBarHeight = 32;

        /// <summary>
        /// Raised on every close, whether saved or cancelled, and after LanguageChanged.
        /// </summary>
        public event Action Closed;
        /// <summary>
        /// Raised only by the repair button, after the settings have been saved and applied.
        /// </summary>
        public event Action RepairRequested;

        /// <summary>Fired (after the card closes) when the launcher language was changed.</summary>
        public event Action LanguageChanged;

        //controls — skinned to match the card instead of showing as OS widgets
        private readonly FlatCombo _lang = new FlatCombo();   // launcher interface language
        private readonly FlatCombo _res = new FlatCombo();
        private readonly FlatCheck _windowed = new FlatCheck();
        /// <summary>
        /// The two depth options act as a radio pair: each handler below clears the other, so Close
        /// can read the depth from _c16 alone.
        /// </summary>
        private readonly FlatCheck _c16 = new FlatCheck { Radio = true }, _c32 = new FlatCheck { Radio = true };
        private readonly FlatCheck _sfx = new FlatCheck();
        private readonly FlatCheck _music = new FlatCheck();
        private readonly FlatCombo _gfx = new FlatCombo();
        private readonly FlatCheck _discord = new FlatCheck();
        private readonly FlatButton _cancel = new FlatButton();
        private readonly FlatButton _ok = new FlatButton();
        private readonly FlatButton _repair = new FlatButton();

        public SettingsOverlay(Config cfg)
        {
            _cfg = cfg;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            Visible = false;

            foreach (FlatCombo f in new[] { _lang, _res, _gfx })
            {
                f.Back = FieldBg; f.Fore = Color.White; f.Border = FieldBorder; f.Highlight = cfg.ColAccent;
                f.BackColor = FieldBg; f.ForeColor = Color.White;
            }
            foreach (FlatCheck c in new[] { _windowed, _c16, _c32, _sfx, _music, _discord })
            { c.Box = FieldBg; c.Border = FieldBorder; c.Mark = cfg.ColAccent; c.Fore = LabelCol; }
            _c16.Text = "16 bit";
            _c32.Text = "32 bit";
            // Unchecking goes through SetChecked rather than Checked, and only when the sender
            // became checked, so one box is left ticked.
            _c16.CheckedChanged += delegate { if (_c16.Checked) _c32.SetChecked(false, false); };
            _c32.CheckedChanged += delegate { if (_c32.Checked) _c16.SetChecked(false, false); };

            _cancel.Flat = true;
            _cancel.BorderColor = Color.FromArgb(90, 96, 118);
            _cancel.Fore = LabelCol;
            _cancel.TextFont = Theme.F11;
            _cancel.Radius = 5;
            _cancel.Click += delegate { Close(false); };

            _ok.Back = cfg.ColAccent;
            _ok.Hover = cfg.ColAccentHover;
            _ok.Fore = Color.FromArgb(48, 38, 6);
            _ok.TextFont = Theme.F11;
            _ok.Radius = 5;
            _ok.Click += delegate { Close(true); };

            _repair.Flat = true;
            _repair.Fore = Color.FromArgb(150, 160, 185);
            _repair.TextFont = Theme.F9;
            // Close(true) runs first, so the current choices are saved and applied before the
            // repair handler runs.
            _repair.Click += delegate { Close(true); if (RepairRequested != null) RepairRequested(); };

            // Added as child controls, so they draw on top of the card that OnPaint paints.
            foreach (Control c in new Control[] { _lang, _res, _windowed, _c16, _c32, _sfx, _music, _gfx, _discord, _cancel, _ok, _repair })
                Controls.Add(c);
        }

        /// <summary>
        /// Captions are fetched again on each open, so a language changed since the last open shows
        /// here.
        /// </summary>
        public void Open()
        {
            _cancel.Text = Lang.T("cancel").ToUpperInvariant();
            _ok.Text = Lang.T("ok").ToUpperInvariant();
            _repair.Text = Lang.T("repair");
            _windowed.Text = "";
            _sfx.Text = Lang.T("effects");
            _music.Text = Lang.T("music");

            // interface language
            _lang.Items.Clear();
            foreach (string code in _cfg.Languages) _lang.Items.Add(code);
            // Entries are matched by Lang.CodeOf on both sides, so the list entry and the stored
            // language may differ in form but still match; with no match the first entry is
            // chosen.
            for (int i = 0; i < _cfg.Languages.Count; i++)
                if (Lang.CodeOf(_cfg.Languages[i]) == Lang.CodeOf(_cfg.UserLang)) { _lang.SelectedIndex = i; break; }
            if (_lang.SelectedIndex < 0 && _lang.Items.Count > 0) _lang.SelectedIndex = 0;

            // Offer resolutions for this monitor; fall back to the last (largest) one.
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            // The list depends on the working area of the monitor that holds this control and on
            // embed mode.
            List<string> sizes = _cfg.ResolutionsFor(_cfg.EmbedMode, wa.Width, wa.Height,
                RailWidth, TopBarHeight);
            _res.Items.Clear();
            foreach (string r in sizes) _res.Items.Add(r);
            _res.SelectedItem = _cfg.UserResolution;
            if (_res.SelectedIndex < 0 && _res.Items.Count > 0) _res.SelectedIndex = _res.Items.Count - 1; // largest

            _gfx.Items.Clear();
            _gfx.Items.AddRange(new object[] { "Low", "Medium", "High" });
            _gfx.SelectedItem = _cfg.UserGraphics;
            // A stored graphics value outside Low, Medium and High falls back to index 1, Medium.
            if (_gfx.SelectedIndex < 0) _gfx.SelectedIndex = 1;

            // In embed mode the box is shown ticked and disabled; since Close writes UserWindowed
            // only when the box is enabled, the stored value stays unchanged.
            _windowed.SetChecked(_cfg.UserWindowed || _cfg.EmbedMode, false);
            _windowed.Enabled = !_cfg.EmbedMode;
            _c16.SetChecked(_cfg.UserColorDepth == 16, false);
            // Any depth other than 16 shows as 32 bit; a stored 24, for example, comes back as 32
            // after Accept.
            _c32.SetChecked(!(_cfg.UserColorDepth == 16), false);
            _sfx.SetChecked(_cfg.UserSound, false);
            _music.SetChecked(_cfg.UserMusic, false);
            _discord.Text = "";
            _discord.SetChecked(_cfg.UserDiscordPresence, false);

            // Brought to the front so it covers sibling pages; layout runs before Invalidate so
            // the paint uses fresh bounds.
            Visible = true;
            BringToFront();
            DoLayout();
            Invalidate();
        }

        private void Close(bool save)
        {
            // Stays false when cancelling, so LanguageChanged can only fire after a save.
            bool languageChanged = false;
            if (save)
            {
                // Null checks keep the previous stored value when a combo has no selection.
                if (_res.SelectedItem != null) _cfg.UserResolution = _res.SelectedItem.ToString();
                if (_windowed.Enabled) _cfg.UserWindowed = _windowed.Checked;
                _cfg.UserColorDepth = _c16.Checked ? 16 : 32;
                _cfg.UserSound = _sfx.Checked;
                _cfg.UserMusic = _music.Checked;
                _cfg.UserDiscordPresence = _discord.Checked;
                if (_gfx.SelectedItem != null) _cfg.UserGraphics = _gfx.SelectedItem.ToString();
                if (_lang.SelectedItem != null)
                {
                    // The code form is what gets stored and compared, not the display text of the
                    // entry.
                    string newLang = Lang.CodeOf(_lang.SelectedItem.ToString());
                    languageChanged = newLang != Lang.CodeOf(_cfg.UserLang);
                    _cfg.UserLang = newLang;   // persisted with the rest
                }
                // Saved first, then both apply calls read the updated Config.
                _cfg.SaveUser();
                GameStarter.ApplySettings(_cfg);
                GameStarter.ApplyGraphics(_cfg);
            }
            // Hidden before the events fire, so their handlers already see the overlay closed.
            Visible = false;
            // Reload the interface before announcing the close, so the panel that closed reopens in
            // the new language rather than in the old one.
            if (languageChanged && LanguageChanged != null) LanguageChanged();
            if (Closed != null) Closed();
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); DoLayout(); }

        private void DoLayout()
        {
            // Card width is Width − 120 clamped to 380..480: a 1000 px window gives 480 and a 450
            // px window gives 380; the height is at most 496 and otherwise 30 less than the
            // control.
            int w = Math.Min(480, Math.Max(380, Width - 120));
            int h = Math.Min(Height - 30, 496);
            _card = new Rectangle((Width - w) / 2, (Height - h) / 2, w, h);

            int right = _card.X + w - 28;
            // Keeps at least 210 px of the card beside the control column: a 480 card gets a 230
            // rail and a 380 card gets 170.
            int rail = Math.Min(RailWidth, w - 210);
            int left = _card.X + 28;
            // Rows start below the title rule at +60; rows that carry a hint line under them step
            // 56 instead of 48.
            int rowY = _card.Y + 76;
            _lang.SetBounds(right - rail, rowY, rail, TopBarHeight); rowY += 48;
            _res.SetBounds(right - rail, rowY, rail, TopBarHeight); rowY += 48;
            _windowed.SetBounds(right - rail, rowY, 26, 26); rowY += 48;
            _c16.SetBounds(right - rail, rowY, 90, 26);
            _c32.SetBounds(right - rail + 120, rowY, 90, 26); rowY += 56;
            _sfx.SetBounds(right - rail, rowY, 100, 26);
            _music.SetBounds(right - rail + 120, rowY, 100, 26); rowY += 56;
            // The graphics combo is always 150 px wide and right-aligned, whatever the rail width.
            _gfx.SetBounds(right - 150, rowY, 150, 30); rowY += 46;
            _discord.SetBounds(right - rail, rowY, 26, 26); rowY += RowH;

            // The buttons are anchored to the card bottom, under the rule drawn at Bottom − 74.
            _repair.SetBounds(left, _card.Bottom - 56, 180, 22);
            _ok.SetBounds(right - 110, _card.Bottom - 58, 110, 38);
            _cancel.SetBounds(right - 110 - 130, _card.Bottom - 58, 120, 38);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);

            // backdrop image with a dim over it
            if (Backdrop != null) g.DrawImage(Backdrop, 0, 0, Width, Height);
            else using (SolidBrush d0 = new SolidBrush(Color.FromArgb(20, 22, 30))) g.FillRectangle(d0, ClientRectangle);
            // Semi-transparent layer (alpha 150) that darkens the backdrop under the card.
            using (SolidBrush d = new SolidBrush(Color.FromArgb(150, 10, 11, 16))) g.FillRectangle(d, ClientRectangle);

            Theme.FillRound(g, _card, 10, CardBg);
            // The border rectangle is one pixel smaller so its right and bottom edges stay inside
            // the filled card.
            Theme.DrawRound(g, new Rectangle(_card.X, _card.Y, _card.Width - 1, _card.Height - 1), 10, CardBorder, 1.2f);

            Theme.Text(g, Spaced(Lang.T("settings_title")), Theme.F12B, Color.FromArgb(228, 232, 244),
                new RectangleF(_card.X, _card.Y + 22, _card.Width, 26), StringAlignment.Center, StringAlignment.Center, false);
            Line(g, _card.Y + 60);

            Label(g, Lang.T("launcher_lang"), _lang.Top, _lang.Height);
            Label(g, Lang.T("resolution"), _res.Top, _res.Height);
            Label(g, Lang.T("window_mode"), _windowed.Top, _windowed.Height);
            // This hint line is drawn only in embed mode, under the disabled window-mode box.
            if (_cfg.EmbedMode)
                Hint(g, Lang.T("window_mode_hint"), _windowed.Bottom + 2);

            Label(g, Lang.T("color_depth"), _c16.Top, _c16.Height);
            Hint(g, Lang.T("color_depth_hint"), _c16.Bottom + 4);

            Label(g, Lang.T("sounds"), _sfx.Top, _sfx.Height);
            Hint(g, Lang.T("sounds_hint"), _sfx.Bottom + 4);

            Label(g, Lang.T("graphics"), _gfx.Top, _gfx.Height);
            Label(g, Lang.T("discord_presence"), _discord.Top, _discord.Height);

            Line(g, _card.Bottom - 74);
        }

        private void Label(Graphics g, string text, int top, int h)
        {
            // Left column box, starting 28 px into the card; on a 480 px card it is 220 px wide
            // and vertically centred on its control.
            Theme.Text(g, text, Theme.F11, LabelCol, new RectangleF(_card.X + 28, top, _card.Width - 260, h),
                StringAlignment.Near, StringAlignment.Center, false);
        }

        private void Hint(Graphics g, string text, int top)
        {
            Theme.Text(g, text, Theme.F9, HintCol, new RectangleF(_card.X + 28, top, _card.Width - 56, 18),
                StringAlignment.Near, StringAlignment.Center, false);
        }

        private void Line(Graphics g, int y)
        {
            using (Pen p = new Pen(Color.FromArgb(54, 60, 78)))
                g.DrawLine(p, _card.X + 24, y, _card.Right - 24, y);
        }

        private static string Spaced(string s)
        {
            // Puts a space between every character, so "ABC" becomes "A B C"; null gives an empty
            // string.
            return string.Join(" ", (s ?? "").ToCharArray());
        }

        /// <summary>
        /// Fixed card palette; only the accent colours come from Config.
        /// </summary>
        private static readonly Color CardBg = Color.FromArgb(38, 42, 56);
        private static readonly Color CardBorder = Color.FromArgb(58, 64, 84);
        private static readonly Color FieldBg = Color.FromArgb(30, 33, 45);
        private static readonly Color FieldBorder = Color.FromArgb(64, 70, 92);
        private static readonly Color LabelCol = Color.FromArgb(222, 226, 238);
        private static readonly Color HintCol = Color.FromArgb(122, 129, 148);
    }
}
