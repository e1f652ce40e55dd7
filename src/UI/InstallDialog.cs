/*
 * Shows a modal drive picker for the install, with one owner-drawn row per target showing its free
 * space, and returns the chosen target's directory or null. Ask builds the form and paints each
 * row in a DrawItem handler. A SelectedIndexChanged handler moves the selection back to the last
 * accepted row whenever a target lacks room, and refresh keeps the install button and path label
 * in step with the selection. The first Default target is preselected before the dialog opens. In
 * test mode with the environment variable set, Shoot renders the form off screen to a PNG and
 * returns the current pick without waiting for the user.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MuLauncher.Core;

namespace MuLauncher.UI
{
    /// <summary>
    /// Self install picker.
    /// </summary>
    public static class InstallDialog
    {
        private static readonly Color Back = Color.FromArgb(30, 34, 46);
        private static readonly Color InputBack = Color.FromArgb(22, 26, 36);
        private static readonly Color Muted = Color.FromArgb(180, 188, 208);
        private static readonly Color Accent = Color.FromArgb(255, 194, 26);
        private static readonly Color Low = Color.FromArgb(240, 120, 110);
        /// <summary>
        /// RowHeight is also the list's ItemHeight, so layout and drawing agree. Up to MaxRows rows
        /// are shown at once, and any further targets scroll.
        /// </summary>
        private const int RowHeight = 40;
        private const int MaxRows = 6;

        public static string Ask(SelfInstall.Target[] targets)
        {
            // Lang.Use runs before any Lang.T call below, so every caption is looked up for the
            // current UI language.
            Lang.Use(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, AppDomain.CurrentDomain.BaseDirectory);

            using (var form = new Form())
            {
                // With 10 targets, visible is 6 and listHeight is 6*40+2 = 242. With no targets,
                // visible is still 1, so the list is 42 pixels high.
                int visible = Math.Max(1, Math.Min(targets.Length, MaxRows));
                int listHeight = visible * RowHeight + 2;

                form.Text = Lang.T("install_title");
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                // The height is 44 pixels above the list for the hint, then the list, then 96
                // pixels for the path label and buttons. With 6 rows this gives 382.
                form.ClientSize = new Size(460, 44 + listHeight + 96);
                form.BackColor = Back;
                form.ForeColor = Color.White;
                // If the icon cannot be extracted, the form keeps its default icon.
                try { form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

                var hint = new Label { Text = Lang.T("install_pick"), Font = new Font(form.Font, FontStyle.Bold), Bounds = new Rectangle(16, 14, 428, 20) };

                var list = new ListBox
                {
                    Bounds = new Rectangle(16, 42, 428, listHeight),
                    DrawMode = DrawMode.OwnerDrawFixed,
                    ItemHeight = RowHeight,
                    IntegralHeight = false,
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = InputBack,
                    ForeColor = Color.White
                };
                foreach (var t in targets) list.Items.Add(t);

                var path = new Label { ForeColor = Muted, Bounds = new Rectangle(16, 50 + listHeight, 428, 34) };

                var install = MakeButton(Lang.T("install_go"), new Rectangle(232, 96 + listHeight, 120, 30), true);
                install.DialogResult = DialogResult.OK;
                var cancel = MakeButton(Lang.T("cancel"), new Rectangle(360, 96 + listHeight, 84, 30), false);
                cancel.DialogResult = DialogResult.Cancel;

                // These fonts and the hint's bold font are released in the Disposed handler, which
                // runs when the using block disposes the form.
                var small = new Font(form.Font.FontFamily, form.Font.Size - 0.5f);
                var bold = new Font(form.Font, FontStyle.Bold);
                form.Disposed += delegate { small.Dispose(); bold.Dispose(); hint.Font.Dispose(); };

                list.DrawItem += delegate(object s, DrawItemEventArgs e)
                {
                    if (e.Index < 0) return;
                    var t = (SelfInstall.Target)list.Items[e.Index];
                    // A row only gets the highlight and accent bar if it is selected and has
                    // enough room.
                    bool selected = (e.State & DrawItemState.Selected) != 0 && t.Enough;

                    using (var bg = new SolidBrush(selected ? Color.FromArgb(46, 52, 68) : InputBack))
                        e.Graphics.FillRectangle(bg, e.Bounds);
                    if (selected)
                        using (var bar = new SolidBrush(Accent))
                            e.Graphics.FillRectangle(bar, e.Bounds.Left, e.Bounds.Top, 3, e.Bounds.Height);

                    string name = t.Drive + (string.IsNullOrEmpty(t.Label) ? "" : "   " + t.Label);
                    // A negative FreeBytes leaves the space column empty. Otherwise the row shows
                    // the free size, or the free size together with the required NeedBytes.
                    string room = t.FreeBytes < 0 ? ""
                        : (t.Enough ? Lang.T("install_free", Fmt.Size(t.FreeBytes))
                                    : Lang.T("install_low", Fmt.Size(t.FreeBytes), Fmt.Size(SelfInstall.NeedBytes)));

                    var left = new Rectangle(e.Bounds.Left + 14, e.Bounds.Top, 200, e.Bounds.Height);
                    // The right column starts at 214 and ends 12 pixels before the row edge, with
                    // its text right-aligned.
                    var right = new Rectangle(e.Bounds.Left + 214, e.Bounds.Top, e.Bounds.Width - 226, e.Bounds.Height);
                    TextRenderer.DrawText(e.Graphics, name, bold, left, t.Enough ? Color.White : Color.FromArgb(120, 126, 142),
                        TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                    TextRenderer.DrawText(e.Graphics, room, small, right, t.Enough ? Muted : Low,
                        TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPrefix);
                };

                // last is the index of the last accepted selection. It starts at -1, meaning
                // nothing is selected.
                int last = -1;
                Action refresh = delegate
                {
                    var cur = list.SelectedItem as SelfInstall.Target;
                    install.Enabled = cur != null;
                    install.BackColor = cur != null ? Accent : Color.FromArgb(46, 52, 68);
                    path.Text = cur != null ? Lang.T("install_path", cur.Dir) : Lang.T("install_none", Fmt.Size(SelfInstall.NeedBytes));
                    path.ForeColor = cur != null ? Muted : Low;
                };

                list.SelectedIndexChanged += delegate
                {
                    var cur = list.SelectedItem as SelfInstall.Target;
                    // Resetting SelectedIndex raises this handler again with the previous row,
                    // which records last and refreshes. If last is -1, the selection is cleared.
                    if (cur != null && !cur.Enough) { list.SelectedIndex = last; return; } // too full is not a landing spot
                    last = list.SelectedIndex;
                    refresh();
                };
                // A double-click only accepts when the install button is enabled, which means a
                // target is selected.
                list.DoubleClick += delegate { if (install.Enabled) form.DialogResult = DialogResult.OK; };

                // Preselecting goes through SelectedIndexChanged, so a Default target without
                // enough room is rejected like a click would be.
                for (int i = 0; i < targets.Length; i++)
                    if (targets[i].Default) { list.SelectedIndex = i; break; }
                // This explicit call sets the button and label even when no Default target exists
                // and the handler never fired.
                refresh();

                form.Controls.AddRange(new Control[] { hint, list, path, install, cancel });
                form.AcceptButton = install;
                form.CancelButton = cancel;

                // The screenshot path is only read in test mode.
                string shoot = SelfInstall.TestMode ? Environment.GetEnvironmentVariable("GALVIVAN_INSTALL_SHOT") : null;
                if (!string.IsNullOrWhiteSpace(shoot))
                    return Shoot(form, list, shoot.Trim());

                // Cancel, Escape or closing the window returns null.
                if (form.ShowDialog() != DialogResult.OK) return null;
                var pick = list.SelectedItem as SelfInstall.Target;
                return pick != null ? pick.Dir : null;
            }
        }

        /// <summary>Paints the dialog off screen and writes it to a png, test hook only.</summary>
        private static string Shoot(Form form, ListBox list, string png)
        {
            form.StartPosition = FormStartPosition.Manual;
            // The form is placed far off screen so it can be painted without being visible.
            form.Location = new Point(-32000, -32000);
            form.ShowInTaskbar = false;
            form.Show();
            // DoEvents processes pending layout and paint messages before the capture.
            Application.DoEvents();
            using (var bmp = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
            {
                using (var gfx = Graphics.FromImage(bmp)) gfx.Clear(form.BackColor);
                // Each control is drawn into its own bitmap and pasted at its Location on top of
                // the background fill.
                foreach (Control c in form.Controls)
                    using (var part = new Bitmap(c.Width, c.Height))
                    {
                        c.DrawToBitmap(part, new Rectangle(0, 0, c.Width, c.Height));
                        using (var gfx = Graphics.FromImage(bmp)) gfx.DrawImage(part, c.Location);
                    }
                bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            }
            var pick = list.SelectedItem as SelfInstall.Target;
            // The form is closed here, and Ask's using block then disposes it.
            form.Close();
            return pick != null ? pick.Dir : null;
        }

        /// <summary>
        /// The primary button gets the accent background with dark text. The other button gets the
        /// dark background with white text.
        /// </summary>
        private static Button MakeButton(string text, Rectangle bounds, bool primary)
        {
            return new Button
            {
                Text = text,
                Bounds = bounds,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Accent : Color.FromArgb(46, 52, 68),
                ForeColor = primary ? Color.FromArgb(48, 38, 6) : Color.White
            };
        }
    }
}
