/*
 * The add-in's themed message box. The ExportFormat argument picks the tone of the message:
 * Text for a success, Csv for a warning or question, Json for an error. Optional rows are shown
 * as a two-column table of name and value under the message.
 */
using System.Drawing;
using System.Windows.Forms;

namespace App
{
    /// <summary>
    /// Both entry points build the form through Build and dispose of it after its modal run.
    /// </summary>
    public static class InfoDialog
    {
        /// <summary>
        /// Shows a single OK button and ignores how the dialog was closed.
        /// </summary>
        public static void Show(string title, string heading, string message, (string, string)[] rows, ExportFormat kind)
        {
            using (var form = Build(title, heading, message, rows, kind, null, null))
            {
                form.ShowDialog();
            }
        }

        /// <summary>Asks a question; true when the user presses the accept button.</summary>
        public static bool Confirm(string title, string heading, string message, string acceptText, string cancelText, ExportFormat kind)
        {
            using (var form = Build(title, heading, message, null, kind, acceptText, cancelText))
            {
                // Only the accept button sets OK, so every other way of closing returns false.
                return form.ShowDialog() == DialogResult.OK;
            }
        }

        private static Form Build(string title, string heading, string message, (string, string)[] rows, ExportFormat kind, string acceptText, string cancelText)
        {
            // Text maps to success, Csv to amber, and every other value, Json included, to danger;
            // the tone colours both the heading and the accept button.
            Color tone = kind == ExportFormat.Text ? ThemeManager.SuccessColor() : kind == ExportFormat.Csv ? ThemeManager.AmberColor() : ThemeManager.DangerColor;
            // AutoSize with GrowAndShrink lets the form fit its content, while the labels' 420 px
            // maximum width wraps long text.
            var form = new Form { Text = title, Width = 460, StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = true, Padding = new Padding(14) };
            layout.Controls.Add(new Label { Text = heading, AutoSize = true, MaximumSize = new Size(420, 0), Font = ThemeManager.HeadingFont, ForeColor = tone });
            layout.Controls.Add(new Label { Text = message, AutoSize = true, MaximumSize = new Size(420, 0), Font = ThemeManager.BodyFont, Margin = new Padding(0, 8, 0, 8) });
            // Null rows, which Confirm always passes, add no table; an empty array adds an empty
            // one.
            if (rows != null)
            {
                var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, BackColor = ThemeManager.CardBackground() };
                foreach (var (name, value) in rows)
                {
                    table.Controls.Add(ThemeManager.CreateFieldLabel(name, true));
                    table.Controls.Add(ThemeManager.CreateFieldLabel(value, false));
                }
                layout.Controls.Add(table);
            }
            // RightToLeft flow puts the accept button, added first, at the right edge and the
            // cancel button to its left.
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
            Button accept = ThemeManager.CreateButton(acceptText ?? "OK", tone, null, true, 32);
            // Dock is set to None so the flow panel lays out the button at its own size.
            accept.Dock = DockStyle.None;
            // DialogResult OK closes the modal form on click with no handler needed, and
            // AcceptButton also maps Enter to this button.
            accept.DialogResult = DialogResult.OK;
            buttons.Controls.Add(accept);
            form.AcceptButton = accept;
            // Without a cancel text no CancelButton is set, so Escape does not close the dialog
            // opened by Show.
            if (cancelText != null)
            {
                Button cancel = ThemeManager.CreateButton(cancelText, ThemeManager.ButtonBackground(), null, false, 32);
                cancel.Dock = DockStyle.None;
                cancel.ForeColor = ThemeManager.TextColor();
                cancel.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(cancel);
                form.CancelButton = cancel;
            }
            layout.Controls.Add(buttons);
            form.Controls.Add(layout);
            ThemeManager.CreateTitleBar(form, false, false, false);
            ThemeManager.RefreshFormTheme(form);
            return form;
        }
    }
}
