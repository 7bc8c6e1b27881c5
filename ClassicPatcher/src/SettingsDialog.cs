/*
 * Reads the client's display settings from the game folder through DisplaySettings and shows them
 * as a resolution drop-down plus a choice between full screen and window. On Save it writes the
 * chosen width, height and mode back with DisplaySettings.Write. The resolution text is split on
 * 'x' and parsed as two integers. DialogResult is set only after Write returns, so a parsing or
 * writing failure shows a message box and leaves the dialog open.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ClassicPatcher {
    /// <summary>
    /// Display settings for the game client. Save writes them through DisplaySettings; Cancel
    /// or closing the window writes nothing.
    /// </summary>
    internal sealed class SettingsDialog : Form {
        static readonly Color Accent = Color.FromArgb(45, 183, 241);
        static readonly Color Ink = Color.FromArgb(7, 20, 46);
        static readonly Color Ice = Color.FromArgb(233, 246, 255);
        /// <summary>
        /// These "W x H" strings are the format the Save handler splits and parses, so a new entry
        /// must keep the " x " separator.
        /// </summary>
        static readonly string[] Resolutions = { "800 x 600", "1024 x 768", "1280 x 720", "1280 x 1024", "1366 x 768", "1600 x 900", "1920 x 1080" };

        public SettingsDialog(string directory) {
            Text = "CalriTec Settings"; ClientSize = new Size(360, 220); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent; BackColor = Ink; ForeColor = Ice; Font = new Font("Segoe UI", 10F);
            string text = DisplaySettings.Read(directory);
            string[] size = DisplaySettings.Value(text, "resolution");
            string[] full = DisplaySettings.Value(text, "fullscreen");
            Controls.Add(new Label { Text = "Resolution", Left = 24, Top = 26, Width = 110, ForeColor = Ice });
            ComboBox resolution = new ComboBox { Left = 140, Top = 22, Width = 190, DropDownStyle = ComboBoxStyle.DropDownList };
            resolution.Items.AddRange(Resolutions);
            // A resolution the list does not hold is kept as an entry of its own.
            string current = size != null && size.Length == 2 ? size[0] + " x " + size[1] : "1024 x 768";
            // With no resolution key, or one that does not hold exactly two values, the default
            // 1024 x 768 is shown. A stored "1440 900" becomes "1440 x 900", which is missing from
            // Resolutions and so is appended before it is selected.
            if (!Resolutions.Contains(current)) resolution.Items.Add(current);
            resolution.SelectedItem = current;
            Controls.Add(resolution);
            RadioButton fullScreen = new RadioButton { Text = "Full screen", Left = 140, Top = 64, Width = 190, ForeColor = Ice };
            RadioButton window = new RadioButton { Text = "Window", Left = 140, Top = 94, Width = 190, ForeColor = Ice };
            // Window is set as the opposite of full screen, so exactly one button is checked even
            // when the file has no fullscreen key. Both radios sit directly on the form, so
            // WinForms treats them as one group.
            fullScreen.Checked = full != null && full[0] == "1"; window.Checked = !fullScreen.Checked;
            Controls.Add(fullScreen); Controls.Add(window);
            Button save = DialogButton("SAVE", 140, true), cancel = DialogButton("CANCEL", 244, false);
            save.Click += (sender,e) => {
                // Splitting "1280 x 720" on 'x' gives "1280 " and " 720", which is why each half
                // is trimmed before int.Parse.
                string[] picked = ((string)resolution.SelectedItem).Split('x');
                // Setting DialogResult closes the modal dialog, so it happens only after Write
                // succeeds. On any exception the error is shown with this form as owner, and the
                // dialog stays open for another try.
                try { DisplaySettings.Write(directory, int.Parse(picked[0].Trim()), int.Parse(picked[1].Trim()), fullScreen.Checked); DialogResult = DialogResult.OK; } catch (Exception ex) { MessageBox.Show(this, ex.Message, "CalriTec", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };
            // Enter triggers Save and Escape triggers Cancel. Cancel already carries
            // DialogResult.Cancel from DialogButton, so it closes the dialog without writing
            // anything.
            AcceptButton = save; CancelButton = cancel;
        }

        /// <summary>
        /// Builds a flat button at the given left edge on the shared row at top 150 and adds it to
        /// the form. The primary button is wider and filled with the accent colour. Only the
        /// non-primary button gets DialogResult.Cancel, so it closes the dialog with no click
        /// handler.
        /// </summary>
        Button DialogButton(string caption, int x, bool primary) {
            Button button = new Button { Text = caption, Left = x, Top = 150, Width = primary ? 96 : 86, Height = 44, FlatStyle = FlatStyle.Flat, BackColor = primary ? Accent : Color.FromArgb(16,43,77), ForeColor = primary ? Ink : Accent, Cursor = Cursors.Hand, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            button.FlatAppearance.BorderSize = 0;
            if (!primary) button.DialogResult = DialogResult.Cancel;
            Controls.Add(button); return button;
        }
    }
}
