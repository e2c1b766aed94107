/*
 * A modal picker loads the hatch pattern list once, keeps it untouched in allPatterns, and
 * rebuilds filteredPatterns and the list box from it whenever the search text changes. Changing
 * the selection writes the chosen label into PickerKey, updates the name and description labels
 * and repaints the preview, which draws each line family of the pattern from its numeric arrays.
 * The constructor must set PickerKey and load the patterns before BuildLayout, because the header
 * count and name label read them, and PopulateList can only run once the list box exists.
 * ReportOptions is a separate settings holder whose text fields start from resource defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CadTools;
using Resources;

namespace App
{
    public sealed class PatternPickerForm : Form
    {
        private readonly List<ShapeData> allPatterns = new List<ShapeData>();
        private List<ShapeData> filteredPatterns;
        private TextBox searchBox;
        private ListBox patternList;
        private Panel previewPanel;
        private Label nameLabel;
        private Label descriptionLabel;
        private string pickerKey;

        public string PickerKey
        {
            get { return pickerKey; }
            private set { pickerKey = value; }
        }

        public PatternPickerForm(string intended)
        {
            // A blank argument falls back to the default pattern; otherwise it is trimmed and
            // upper-cased, so "  ansi31 " becomes "ANSI31". Matching in PopulateList ignores case,
            // so this only changes what the name label shows before a selection is made.
            PickerKey = string.IsNullOrWhiteSpace(intended) ? ResourceStrings.DefaultPattern : intended.Trim().ToUpperInvariant();
            // Replaces the empty list from the field initializer with the loaded patterns.
            allPatterns = StandardsManager.LoadHatchPatterns();
            // A separate copy, so filtering and repopulating never change allPatterns.
            filteredPatterns = new List<ShapeData>(allPatterns);
            Text = ResourceStrings.PatternPickerTitle;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Size = new Size(620, 470);
            BackColor = ThemeManager.PageBackground();
            ForeColor = ThemeManager.TextColor();
            BuildLayout();
            ThemeManager.RegisterForm(this, null);
            PopulateList(PickerKey);
        }

        // ---------------- UI construction ----------------

        private void BuildLayout()
        {
            var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = ThemeManager.SidebarBackground(), Padding = new Padding(12, 8, 12, 6) };
            var lblTitle = new Label { Text = ResourceStrings.PatternPickerHeader, Dock = DockStyle.Top, Height = 22, Font = ThemeManager.TitleFont, ForeColor = ThemeManager.TextColor() };
            var lblCount = new Label { Text = string.Format(ResourceStrings.PatternCountFormat, allPatterns.Count), Dock = DockStyle.Top, Height = 18, Font = ThemeManager.BodyFont, ForeColor = ThemeManager.AccentLight() };
            var accent = new Panel { Dock = DockStyle.Bottom, Height = 2, BackColor = ThemeManager.AccentLight() };
            // Docked controls are laid out from the last added to the first, so the title added
            // second ends up above the count.
            header.Controls.Add(lblCount);
            header.Controls.Add(lblTitle);
            ThemeManager.SetControlRole(lblTitle, ResourceStrings.HeaderTitleRole);
            ThemeManager.SetControlRole(lblCount, ResourceStrings.HeaderCountRole);
            ThemeManager.SetControlRole(accent, ResourceStrings.HeaderAccentRole);
            header.Controls.Add(accent);
            ThemeManager.SetControlRole(header, ResourceStrings.HeaderRole);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = ThemeManager.CardBackground(), Padding = new Padding(12, 8, 12, 8) };
            var btnCancel = ThemeManager.CreateButton(ResourceStrings.Cancel, ThemeManager.DangerColor, ThemeManager.DangerHoverColor, false, 36);
            btnCancel.Dock = DockStyle.Right;
            btnCancel.Width = 110;
            btnCancel.Click += OnCancelClick;
            var btnGap = new Panel { Dock = DockStyle.Right, Width = 8, BackColor = ThemeManager.CardBackground() };
            var btnApply = ThemeManager.CreateButton(ResourceStrings.ApplyPattern, ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), true, 36);
            btnApply.Dock = DockStyle.Right;
            btnApply.Width = 150;
            btnApply.Click += OnApplyClick;
            // Enter triggers Apply and Escape triggers Cancel through the same click handlers.
            AcceptButton = btnApply;
            CancelButton = btnCancel;
            // Because of reverse docking order, Apply (added last) sits at the far right, with the
            // gap and then Cancel to its left.
            bottom.Controls.Add(btnCancel);
            bottom.Controls.Add(btnGap);
            bottom.Controls.Add(btnApply);

            var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = ThemeManager.PageBackground(), Padding = new Padding(10, 8, 10, 8) };
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var left = new Panel { Dock = DockStyle.Fill, BackColor = ThemeManager.PageBackground(), Padding = new Padding(0, 0, 8, 0) };
            var searchRow = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = ThemeManager.PageBackground() };

            searchBox = ThemeManager.CreateTextBox(ResourceStrings.EmptyText(), false);
            Utilities.AttachCueBanner(searchBox, ResourceStrings.SearchHint);
            searchBox.TextChanged += OnSearchTextChanged;
            searchRow.Controls.Add(searchBox);

            // IntegralHeight is off so the list fills its docked area exactly instead of snapping
            // to whole rows.
            patternList = new ListBox { Dock = DockStyle.Fill, BackColor = ThemeManager.InputBackground(), ForeColor = ThemeManager.TextColor(), BorderStyle = BorderStyle.FixedSingle, Font = ThemeManager.InputFont, IntegralHeight = false };
            patternList.SelectedIndexChanged += OnSelectionChanged;
            patternList.DoubleClick += OnListDoubleClick;

            // The search row is added after the list so it docks to the top first and the list
            // fills what remains.
            left.Controls.Add(patternList);
            left.Controls.Add(searchRow);

            var right = new Panel { Dock = DockStyle.Fill, BackColor = ThemeManager.CardBackground(), Padding = new Padding(12) };
            nameLabel = new Label { Text = PickerKey, Dock = DockStyle.Top, Height = 28, Font = ThemeManager.TitleFont, ForeColor = ThemeManager.AccentLight(), TextAlign = ContentAlignment.MiddleCenter };
            descriptionLabel = new Label { Text = ResourceStrings.EmptyText(), Dock = DockStyle.Bottom, Height = 46, Font = ThemeManager.BodyFont, ForeColor = ThemeManager.MutedTextColor(), TextAlign = ContentAlignment.MiddleCenter };
            previewPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(8) };
            previewPanel.Paint += OnPreviewPaint;

            right.Controls.Add(previewPanel);
            right.Controls.Add(descriptionLabel);
            right.Controls.Add(nameLabel);

            main.Controls.Add(left, 0, 0);
            main.Controls.Add(right, 1, 0);

            // main is added first and so is laid out last, filling the space left after header and
            // bottom have docked.
            Controls.Add(main);
            Controls.Add(bottom);
            Controls.Add(header);

            ThemeManager.CreateTitleBar(this, false, false, true);
        }

        private void ApplyFilter()
        {
            // Whitespace-only input trims to empty and shows every pattern.
            var raw = (searchBox.Text ?? ResourceStrings.EmptyText()).Trim();
            // Matches are case-insensitive substrings of either the label or the description
            // (Kind), so "net" matches a label or a description that contains "NET".
            filteredPatterns = string.IsNullOrEmpty(raw)
                ? new List<ShapeData>(allPatterns)
                : allPatterns.Where(p => StringExtensions.ContainsWithComparison(p.Label, raw, StringComparison.OrdinalIgnoreCase) ||
                               StringExtensions.ContainsWithComparison(p.Kind, raw, StringComparison.OrdinalIgnoreCase)).ToList();
            // Passes the current key so the selection survives filtering when that pattern is
            // still listed; otherwise the first match is selected and becomes the new key.
            PopulateList(PickerKey);
        }

        private void PopulateList(string intended)
        {
            patternList.BeginUpdate();
            patternList.Items.Clear();
            var pick = 0;
            for (var i = 0; i < filteredPatterns.Count; i++)
            {
                patternList.Items.Add(filteredPatterns[i].Label);
                // If several labels match, the last one wins because pick is overwritten. With no
                // match pick stays 0, the first entry.
                if (!string.IsNullOrWhiteSpace(intended) &&
                    filteredPatterns[i].Label.Equals(intended, StringComparison.OrdinalIgnoreCase))
                {
                    pick = i;
                }
            }
            patternList.EndUpdate();
            // An empty result leaves nothing selected; UpdatePreview then returns early, so
            // PickerKey and the labels keep their previous values.
            if (patternList.Items.Count > 0)
            {
                patternList.SelectedIndex = pick;
            }
            // Setting SelectedIndex may already have run UpdatePreview through
            // SelectedIndexChanged; calling it again only repeats the same assignments and
            // invalidation.
            UpdatePreview();
        }

        private ShapeData GetSelectedPattern()
        {
            // List rows were added in filteredPatterns order, so the row index is also the index
            // into that list; -1 means no selection.
            var i = patternList.SelectedIndex;
            if (i < 0 || i >= filteredPatterns.Count)
            {
                return null;
            }
            return filteredPatterns[i];
        }

        private void UpdatePreview()
        {
            var pick = GetSelectedPattern();
            if (pick == null) return;
            // PickerKey always tracks the latest selection, even while browsing, so callers need
            // DialogResult to tell whether it was confirmed.
            PickerKey = pick.Label;
            nameLabel.Text = pick.Label;
            descriptionLabel.Text = string.IsNullOrWhiteSpace(pick.Kind) ? ResourceStrings.NoDescription : pick.Kind;
            previewPanel.Invalidate();
        }

        // ---------------- Preview drawing ----------------

        private void OnPreviewPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var w = previewPanel.ClientSize.Width;
            var h = previewPanel.ClientSize.Height;

            using (var bgBrush = new SolidBrush(Color.FromArgb(248, 250, 252)))
            {
                // The background is cleared before the null check so a previous preview disappears
                // when nothing is selected.
                g.FillRectangle(bgBrush, 0, 0, w, h);

                var pick = GetSelectedPattern();
                if (pick == null) return;

                // Drawing area is inset 12 px on each side and never narrower or shorter than 10
                // px.
                var area = new Rectangle(12, 12, Math.Max(10, w - 24), Math.Max(10, h - 24));
                // Clipping keeps the long family lines inside the inset area.
                g.SetClip(area);

                if (pick.Label.Equals(ResourceStrings.SolidPatternName, StringComparison.OrdinalIgnoreCase))
                {
                    using (var solid = new SolidBrush(Color.FromArgb(14, 118, 200)))
                    {
                        g.FillRectangle(solid, area);
                    }
                }
                else if (pick.Points.Count > 0)
                {
                    // Each array is used as: index 0 an angle in degrees, 1 and 2 an origin shift,
                    // 4 the gap between parallel lines, 5 onward dash lengths. The smallest
                    // non-zero gap sets the scale, with 3.175 used when none exists.
                    var minAbs = pick.Points.Select(p => Math.Abs(p[4])).Where(v => v > 0.0001).DefaultIfEmpty(3.175).Min();
                    // The smallest gap maps to about 16 px, clamped: a gap of 3.175 gives about
                    // 5.04, a gap of 0.5 would give 32 and is capped at 18, and a gap of 100 would
                    // give 0.16 and is raised to 0.6.
                    var scale = Utilities.Clamp(16.0 / minAbs, 0.6, 18.0);
                    var cx = w / 2.0;
                    var cy = h / 2.0;
                    // The panel diagonal serves both as the half-length of every line, so a line
                    // crosses the panel at any angle, and as the span of offsets that must be
                    // covered.
                    var diag = Math.Sqrt((w * w) + (h * h));
                    using (var pen = new Pen(Color.FromArgb(15, 42, 92), 1.3f))
                    {
                        foreach (var wave in pick.Points)
                        {
                            var theta = wave[0] * Math.PI / 180.0;
                            // A 6 px floor keeps zero or tiny gaps from producing a huge number of
                            // lines.
                            var step = Math.Max(6.0, Math.Abs(wave[4]) * scale);
                            var tx = wave[1] * scale;
                            var ty = wave[2] * scale;
                            var nx = Math.Cos(theta);
                            // Y is negated because screen Y grows downward, so positive angles
                            // turn counterclockwise on screen; (px, py) is the unit normal along
                            // which parallel copies are spaced.
                            var ny = -Math.Sin(theta);
                            var px = -ny;
                            var py = nx;
                            if (wave.Length > 5)
                            {
                                var pat = new List<float>();
                                // Dash lengths are taken as absolute values, scaled, and kept at
                                // least 1, since GDI+ dash values must be positive. An odd count
                                // is padded by repeating the last value so dashes and gaps keep
                                // alternating, e.g. scaled 10, 5, 1 becomes 10, 5, 1, 1.
                                for (var k = 5; k < wave.Length; k++) pat.Add((float)Math.Max(1.0, Math.Abs(wave[k]) * scale));
                                if (pat.Count % 2 == 1) pat.Add(pat[pat.Count - 1]);
                                pen.DashPattern = pat.ToArray();
                            }
                            else
                            {
                                // The pen is shared across families, so a family without dashes
                                // must reset to solid or it would inherit the previous family's
                                // dash pattern.
                                pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
                            }
                            // Example: a 280x300 panel has a diagonal of about 410.4; with a 16 px
                            // step, n = ceil(25.65) + 1 = 27, so 55 parallel lines are drawn from
                            // i = -27 to 27.
                            var n = (int)Math.Ceiling(diag / step) + 1;
                            for (var i = -n; i <= n; i++)
                            {
                                var ox = cx + tx + (px * (i * step));
                                // The Y offset is subtracted for the same reason Y is flipped in
                                // the direction vector.
                                var oy = cy - ty + (py * (i * step));
                                g.DrawLine(pen, (float)(ox - (nx * diag)), (float)(oy - (ny * diag)), (float)(ox + (nx * diag)), (float)(oy + (ny * diag)));
                            }
                        }
                    }
                }
                else
                {
                    using (var pen = new Pen(Color.FromArgb(15, 42, 92), 1.2f))
                    {
                        // Patterns with no line data get generic diagonal hatching 14 px apart;
                        // starting at -h ensures lines that enter through the left edge are drawn
                        // too.
                        for (var o = -h; o < w + h; o += 14)
                        {
                            g.DrawLine(pen, o, h, o + h, 0);
                        }
                    }
                }

                // Clipping is reset first because the 2 px border straddles the area's edge and
                // half of it would otherwise be cut off.
                g.ResetClip();
                using (var border = new Pen(ThemeManager.AccentColor(), 2f))
                {
                    g.DrawRectangle(border, area);
                }
            }
        }

        // ---------------- Event handlers ----------------
        private void OnCancelClick(object sender, EventArgs e)
        {
            // Only DialogResult tells the caller whether to use PickerKey; cancelling does not
            // restore the key passed in.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void OnApplyClick(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        private void OnSearchTextChanged(object sender, EventArgs e)
        {
            ApplyFilter();
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
            UpdatePreview();
        }

        private void OnListDoubleClick(object sender, EventArgs e)
        {
            // A double click confirms the dialog with the current PickerKey, just as Apply does.
            DialogResult = DialogResult.OK;
            Close();
        }

    }

    /// <summary>
    /// Plain settings holder for a report. Both flags start false, the title and caption start from
    /// resource defaults, and the other texts start as the resource empty text. Field initializers
    /// run before any constructor, so every new instance gets these defaults even though the fields
    /// are declared after the properties.
    /// </summary>
    public sealed class ReportOptions
    {
        private bool _showBorder;
        private bool _showLabels;

        public bool ShowBorder { get { return _showBorder; } set { _showBorder = value; } }
        public bool ShowLabels { get { return _showLabels; } set { _showLabels = value; } }
        public string Title { get { return _title; } set { _title = value; } }
        public string Subtitle { get { return _subtitle; } set { _subtitle = value; } }
        public string Footer { get { return _footer; } set { _footer = value; } }
        public string Caption { get { return _caption; } set { _caption = value; } }
        public string Notes { get { return _notes; } set { _notes = value; } }
        public string Author { get { return _author; } set { _author = value; } }

        private string _title = ResourceStrings.DefaultReportTitle;
        private string _subtitle = ResourceStrings.EmptyText();
        private string _footer = ResourceStrings.EmptyText();
        private string _caption = ResourceStrings.DefaultCaption;
        private string _notes = ResourceStrings.EmptyText();
        private string _author = ResourceStrings.EmptyText();
    }
}
