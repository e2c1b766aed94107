/*
 * Builds and runs a fixed-size dialog that collects source and target hemisphere, zone and
 * datum-shift settings, then passes them to GeoImporter to convert either a chosen file or the
 * current selection. Every input change leads to UpdatePreview, which builds a Preferences object
 * through BuildPreferences, converts one sample point and shows the resulting X/Y offset. The
 * suppressEvents flag is shared state: code that sets several combo boxes or text boxes at once
 * raises it, so the change handlers neither mirror source into target nor refresh the preview
 * partway through, and that code then refreshes once itself. The coordinateSystems table backs
 * both zone combo boxes, so a combo index is also an index into that table. Browsing a file stores
 * its import result in importResult, which then supplies the zones, the hemispheres and the
 * preview's sample point.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using CadTools;
using Resources;

using Hemisphere = CadTools.ViewMode;
namespace App
{
    public sealed class EstimatorForm : Form
    {
        /// <summary>
        /// Result of the last file import; it stays null until a file is browsed and is then kept
        /// across later conversions. BuildPreferences and UpdatePreview both read it.
        /// </summary>
        private QueryOptions importResult;
        /// <summary>
        /// While true, every change handler returns without mirroring or previewing, so setting a
        /// control from code does not cascade into further changes. Each place that raises the flag
        /// clears it again afterwards.
        /// </summary>
        private bool suppressEvents;
        private TextBox filePathTextBox;
        private Label fileInfoLabel;
        private Panel fileInfoPanel;
        private ComboBox sourceSystemComboBox;
        private ComboBox sourceZoneComboBox;
        private ComboBox targetSystemComboBox;
        private ComboBox targetZoneComboBox;
        private ComboBox datumComboBox;
        private Label datumNotesLabel;
        private TextBox shiftXTextBox;
        private TextBox shiftYTextBox;
        private TextBox shiftZTextBox;
        private TextBox rotationXTextBox;
        private TextBox rotationYTextBox;
        private TextBox rotationZTextBox;
        private TextBox scaleTextBox;
        private Label previewLabel;
        private CheckBox firstOptionCheckBox;
        private CheckBox secondOptionCheckBox;

        public EstimatorForm()
        {
            Text = ResourceStrings.aJI();
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            Size = new Size(670, 725);
            BackColor = ThemeManager.PageBackground();
            ForeColor = ThemeManager.TextColor();
            BuildLayout();
            // This must run after BuildLayout because it writes into the datum text boxes and
            // labels. It also fills the parameter boxes for the first datum and draws the first
            // preview.
            ApplySelectedDatum();
            ThemeManager.RegisterForm(this, null);
        }

        private void BuildLayout()
        {
            Panel headerPanel = new Panel();
            headerPanel.Dock = DockStyle.Top;
            headerPanel.Height = 56;
            headerPanel.BackColor = ThemeManager.SidebarBackground();
            headerPanel.Padding = new Padding(14, 8, 14, 6);

            Label titleLabel = new Label();
            titleLabel.Text = ResourceStrings.aJi();
            titleLabel.Dock = DockStyle.Top;
            titleLabel.Height = 23;
            titleLabel.Font = ThemeManager.TitleFont;
            titleLabel.ForeColor = ThemeManager.TextColor();
            titleLabel.TextAlign = ContentAlignment.MiddleLeft;

            Label subtitleLabel = new Label();
            subtitleLabel.Text = ResourceStrings.aJJ();
            subtitleLabel.Dock = DockStyle.Top;
            subtitleLabel.Height = 18;
            subtitleLabel.Font = ThemeManager.BodyFont;
            subtitleLabel.ForeColor = ThemeManager.MutedTextColor();
            subtitleLabel.TextAlign = ContentAlignment.MiddleLeft;

            Panel headerDivider = new Panel();
            headerDivider.Dock = DockStyle.Bottom;
            headerDivider.Height = 2;
            headerDivider.BackColor = ThemeManager.IsLightTheme() ? ThemeManager.DividerColor() : ThemeManager.AccentLight();

            ThemeManager.SetControlRole(headerPanel, ResourceStrings.Sa());
            ThemeManager.SetControlRole(titleLabel, ResourceStrings.agg());
            ThemeManager.SetControlRole(subtitleLabel, ResourceStrings.agH());
            ThemeManager.SetControlRole(headerDivider, ResourceStrings.agh());

            // Docked controls are laid out from the end of the collection, so the divider is
            // docked at the bottom first, the title next and the subtitle below the title.
            headerPanel.Controls.Add(subtitleLabel);
            headerPanel.Controls.Add(titleLabel);
            headerPanel.Controls.Add(headerDivider);

            Panel footerPanel = new Panel();
            footerPanel.Dock = DockStyle.Bottom;
            footerPanel.Height = 56;
            footerPanel.BackColor = ThemeManager.CardBackground();
            footerPanel.Padding = new Padding(10, 8, 10, 8);
            ThemeManager.SetControlRole(footerPanel, ResourceStrings.agj());

            TableLayoutPanel buttonTable = new TableLayoutPanel();
            buttonTable.Dock = DockStyle.Fill;
            buttonTable.ColumnCount = 3;
            buttonTable.RowCount = 1;
            buttonTable.BackColor = ThemeManager.CardBackground();
            ThemeManager.SetControlRole(buttonTable, ResourceStrings.agj());
            // The three percentage columns split the footer between convert-file,
            // convert-selection and close, in the order the buttons are added below.
            buttonTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));
            buttonTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34f));
            buttonTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18f));
            buttonTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            Button convertFileButton = ThemeManager.CreateButton(ResourceStrings.aJj(), ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), true, 38);
            convertFileButton.Click += OnConvertFileClick;

            Button convertSelectionButton = ThemeManager.CreateButton(ResourceStrings.aJK(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 38);
            convertSelectionButton.Click += OnConvertSelectionClick;

            Button closeButton = ThemeManager.CreateButton(ResourceStrings.agW(), ThemeManager.DangerColor, ThemeManager.DangerHoverColor, false, 38);
            closeButton.Click += OnCloseClick;
            // Assigning CancelButton makes the Escape key trigger the close button's click, which
            // runs OnCloseClick.
            CancelButton = closeButton;

            buttonTable.Controls.Add(convertFileButton, 0, 0);
            buttonTable.Controls.Add(convertSelectionButton, 1, 0);
            buttonTable.Controls.Add(closeButton, 2, 0);
            footerPanel.Controls.Add(buttonTable);

            Panel contentPanel = new Panel();
            contentPanel.Dock = DockStyle.Fill;
            // The sections table docks to the top and sizes to its content, so this panel scrolls
            // once the sections grow taller than the space left between header and footer.
            contentPanel.AutoScroll = true;
            contentPanel.BackColor = ThemeManager.PageBackground();
            contentPanel.Padding = new Padding(10, 8, 10, 8);

            TableLayoutPanel sectionsTable = new TableLayoutPanel();
            sectionsTable.Dock = DockStyle.Top;
            sectionsTable.AutoSize = true;
            sectionsTable.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            sectionsTable.ColumnCount = 1;
            sectionsTable.BackColor = ThemeManager.PageBackground();
            sectionsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            TableLayoutPanel fileTable;
            Panel fileSection = ThemeManager.CreateSectionPanel(ResourceStrings.aJk(), out fileTable);
            fileTable.ColumnCount = 2;
            fileTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The path box takes all remaining width and the browse button keeps a fixed 148-pixel
            // column. The second row holds the info panel, which spans both columns.
            fileTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 148f));
            fileTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            fileTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));

            filePathTextBox = ThemeManager.CreateTextBox(ResourceStrings.C(), true);
            Button browseButton = ThemeManager.CreateButton(ResourceStrings.aJL(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 30);
            browseButton.Margin = new Padding(6, 2, 0, 2);
            browseButton.Click += OnBrowseClick;

            fileInfoPanel = new Panel();
            fileInfoPanel.Dock = DockStyle.Fill;
            fileInfoPanel.BackColor = ThemeManager.InfoBackground();
            fileInfoPanel.Padding = new Padding(10, 4, 10, 4);
            fileInfoPanel.Margin = new Padding(0, 4, 0, 0);
            ThemeManager.SetControlRole(fileInfoPanel, ResourceStrings.agL());

            fileInfoLabel = new Label();
            fileInfoLabel.Text = ResourceStrings.aJl();
            fileInfoLabel.Dock = DockStyle.Fill;
            fileInfoLabel.Font = ThemeManager.BodyFont;
            fileInfoLabel.ForeColor = ThemeManager.InfoTextColor();
            fileInfoLabel.TextAlign = ContentAlignment.MiddleLeft;
            ThemeManager.SetControlRole(fileInfoLabel, ResourceStrings.agL());
            fileInfoPanel.Controls.Add(fileInfoLabel);

            fileTable.Controls.Add(filePathTextBox, 0, 0);
            fileTable.Controls.Add(browseButton, 1, 0);
            fileTable.Controls.Add(fileInfoPanel, 0, 1);
            fileTable.SetColumnSpan(fileInfoPanel, 2);

            sectionsTable.Controls.Add(fileSection);
            #region СИСТЕМА
            TableLayoutPanel systemTable;
            Panel systemSection = ThemeManager.CreateSectionPanel(ResourceStrings.aJM(), out systemTable);
            systemTable.ColumnCount = 3;
            systemTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122f));
            systemTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            systemTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 114f));
            // Four fixed 33-pixel rows: source system, source zone, target system and target zone.
            for (int row = 0; row < 4; row++)
            {
                systemTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 33f));
            }

            sourceSystemComboBox = ThemeManager.CreateComboBox(new string[] { ResourceStrings.ahy(), ResourceStrings.ahY() });
            targetSystemComboBox = ThemeManager.CreateComboBox(new string[] { ResourceStrings.ahy(), ResourceStrings.ahY() });
            // Source and target start on opposite entries, the same pairing that
            // OnSourceSystemChanged keeps when the source changes.
            sourceSystemComboBox.SelectedIndex = 0;
            targetSystemComboBox.SelectedIndex = 1;

            sourceZoneComboBox = ThemeManager.CreateComboBox(Array.Empty<string>());
            targetZoneComboBox = ThemeManager.CreateComboBox(Array.Empty<string>());
            // Both zone lists are filled from coordinateSystems in table order, so item i in
            // either combo box is entry i of the table. Only the name is used here.
            foreach ((string name, int eps, bool cs2011) in coordinateSystems)
            {
                sourceZoneComboBox.Items.Add(name);
                targetZoneComboBox.Items.Add(name);
            }
            sourceZoneComboBox.SelectedIndex = 0;
            targetZoneComboBox.SelectedIndex = 0;

            // The handlers are attached only after the initial selections are set, so building the
            // layout does not trigger mirroring or a preview.
            sourceSystemComboBox.SelectedIndexChanged += OnSourceSystemChanged;
            targetSystemComboBox.SelectedIndexChanged += OnTargetSystemChanged;
            sourceZoneComboBox.SelectedIndexChanged += OnSourceZoneChanged;
            targetZoneComboBox.SelectedIndexChanged += OnTargetZoneChanged;

            Button swapButton = ThemeManager.CreateButton(ResourceStrings.aJm(), ThemeManager.AmberColor(), ThemeManager.YellowColor(), false, 32);
            swapButton.Margin = new Padding(8, 2, 0, 2);
            swapButton.Click += OnSwapClick;

            systemTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.aJN(), true), 0, 0);
            systemTable.Controls.Add(sourceSystemComboBox, 1, 0);
            systemTable.Controls.Add(swapButton, 2, 0);
            // The swap button spans the two source rows. The target combo boxes instead span
            // columns 1 and 2, so they also take the width of the button column.
            systemTable.SetRowSpan(swapButton, 2);

            systemTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.aJn(), false), 0, 1);
            systemTable.Controls.Add(sourceZoneComboBox, 1, 1);

            systemTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.aJO(), true), 0, 2);
            systemTable.Controls.Add(targetSystemComboBox, 1, 2);
            systemTable.SetColumnSpan(targetSystemComboBox, 2);

            systemTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.aJo(), false), 0, 3);
            systemTable.Controls.Add(targetZoneComboBox, 1, 3);
            systemTable.SetColumnSpan(targetZoneComboBox, 2);

            sectionsTable.Controls.Add(systemSection);
            #endregion
            TableLayoutPanel datumTable;
            Panel datumSection = ThemeManager.CreateSectionPanel(ResourceStrings.aJP(), out datumTable);
            // Eight columns form four label/value pairs. Each narrow fixed column holds a field
            // label and each 25-percent column holds the text box after it.
            datumTable.ColumnCount = 8;
            datumTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52f));
            datumTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            datumTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52f));
            datumTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            datumTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52f));
            datumTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            datumTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58f));
            datumTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            datumTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            datumTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            datumTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 31f));
            datumTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 31f));
            datumTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));

            datumComboBox = ThemeManager.CreateComboBox(Array.Empty<string>());
            // The combo box lists GeoImporter.KnownDatums in the same order, so GetSelectedDatum
            // can map the selected index straight back into that array.
            foreach (Reading reading in GeoImporter.KnownDatums)
            {
                datumComboBox.Items.Add(reading.Name);
            }
            datumComboBox.SelectedIndex = 0;
            datumComboBox.SelectedIndexChanged += OnDatumChanged;

            datumNotesLabel = new Label();
            datumNotesLabel.Text = ResourceStrings.C();
            datumNotesLabel.Dock = DockStyle.Fill;
            datumNotesLabel.Font = ThemeManager.BodyFont;
            datumNotesLabel.ForeColor = ThemeManager.MutedTextColor();
            datumNotesLabel.TextAlign = ContentAlignment.MiddleLeft;
            ThemeManager.SetControlRole(datumNotesLabel, ResourceStrings.agn());

            shiftXTextBox = ThemeManager.CreateTextBox(ResourceStrings.aJp(), false);
            shiftYTextBox = ThemeManager.CreateTextBox(ResourceStrings.aJQ(), false);
            shiftZTextBox = ThemeManager.CreateTextBox(ResourceStrings.aJq(), false);
            rotationXTextBox = ThemeManager.CreateTextBox(ResourceStrings.GG(), false);
            rotationYTextBox = ThemeManager.CreateTextBox(ResourceStrings.GG(), false);
            rotationZTextBox = ThemeManager.CreateTextBox(ResourceStrings.GG(), false);
            scaleTextBox = ThemeManager.CreateTextBox(ResourceStrings.GG(), false);
            // All seven parameter boxes share one handler, which refreshes the preview unless
            // suppressEvents is set.
            EventHandler parameterChanged = OnParameterChanged;
            shiftXTextBox.TextChanged += parameterChanged;
            shiftYTextBox.TextChanged += parameterChanged;
            shiftZTextBox.TextChanged += parameterChanged;
            rotationXTextBox.TextChanged += parameterChanged;
            rotationYTextBox.TextChanged += parameterChanged;
            rotationZTextBox.TextChanged += parameterChanged;
            scaleTextBox.TextChanged += parameterChanged;

            previewLabel = new Label();
            previewLabel.Text = ResourceStrings.C();
            previewLabel.Dock = DockStyle.Fill;
            previewLabel.Font = ThemeManager.BodyFont;
            previewLabel.ForeColor = ThemeManager.AccentLight();
            previewLabel.TextAlign = ContentAlignment.MiddleLeft;
            ThemeManager.SetControlRole(previewLabel, ResourceStrings.agN());

            datumTable.Controls.Add(datumComboBox, 0, 0);
            datumTable.SetColumnSpan(datumComboBox, 8);

            datumTable.Controls.Add(datumNotesLabel, 0, 1);
            datumTable.SetColumnSpan(datumNotesLabel, 8);

            datumTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.aJR(), false), 0, 2);
            datumTable.Controls.Add(shiftXTextBox, 1, 2);
            datumTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.aJr(), false), 2, 2);
            datumTable.Controls.Add(shiftYTextBox, 3, 2);
            datumTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.aJS(), false), 4, 2);
            datumTable.Controls.Add(shiftZTextBox, 5, 2);
            datumTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.aJs(), false), 6, 2);
            datumTable.Controls.Add(scaleTextBox, 7, 2);

            datumTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.aJT(), false), 0, 3);
            datumTable.Controls.Add(rotationXTextBox, 1, 3);
            datumTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.aJt(), false), 2, 3);
            datumTable.Controls.Add(rotationYTextBox, 3, 3);
            datumTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.aJU(), false), 4, 3);
            datumTable.Controls.Add(rotationZTextBox, 5, 3);
            datumTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.aJu(), false), 6, 3);
            // Row 3 has no fourth text box, so the label just placed at column 6 is fetched back
            // and stretched over columns 6 and 7.
            datumTable.SetColumnSpan(datumTable.GetControlFromPosition(6, 3), 2);

            datumTable.Controls.Add(previewLabel, 0, 4);
            datumTable.SetColumnSpan(previewLabel, 8);

            sectionsTable.Controls.Add(datumSection);
            Panel optionsSection;
            TableLayoutPanel optionsTable;
            optionsSection = ThemeManager.CreateSectionPanel(ResourceStrings.aJV(), out optionsTable);
            optionsTable.ColumnCount = 1;
            optionsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            optionsTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 23f));
            optionsTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 25f));
            optionsTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 25f));
            Label optionsLabel = ThemeManager.CreateFieldLabel(ResourceStrings.aJv(), false);
            firstOptionCheckBox = new CheckBox();
            firstOptionCheckBox.Text = ResourceStrings.aJW();
            firstOptionCheckBox.Checked = false;
            firstOptionCheckBox.Dock = DockStyle.Fill;
            firstOptionCheckBox.ForeColor = ThemeManager.TextColor();
            firstOptionCheckBox.Font = ThemeManager.InputFont;
            secondOptionCheckBox = new CheckBox();
            secondOptionCheckBox.Text = ResourceStrings.aJw();
            secondOptionCheckBox.Checked = true;
            secondOptionCheckBox.Dock = DockStyle.Fill;
            secondOptionCheckBox.ForeColor = ThemeManager.TextColor();
            secondOptionCheckBox.Font = ThemeManager.InputFont;
            optionsTable.Controls.Add(optionsLabel, 0, 0);
            optionsTable.Controls.Add(firstOptionCheckBox, 0, 1);
            optionsTable.Controls.Add(secondOptionCheckBox, 0, 2);
            sectionsTable.Controls.Add(optionsSection);
            // Docking follows the reverse of the order added: the header is docked first, then the
            // footer, and the fill panel added first takes whatever space remains.
            contentPanel.Controls.Add(sectionsTable);
            Controls.Add(contentPanel);
            Controls.Add(footerPanel);
            Controls.Add(headerPanel);
            ThemeManager.CreateTitleBar(this, true, false, true);
        }


        /// <summary>
        /// Each entry pairs a display name with an Eps value and a Cs2011 flag. An Eps value can
        /// appear twice, for example 17 with true at index 0 and 17 with false at index 6, so a
        /// lookup has to match both fields.
        /// </summary>
        private static readonly (string Name, int Eps, bool Cs2011)[] coordinateSystems = new (string, int, bool)[]
        {
            (ResourceStrings.ajg(), 17, true),
            (ResourceStrings.ajH(), 18, true),
            (ResourceStrings.ajh(), 19, true),
            (ResourceStrings.aiX(), 16, true),
            (ResourceStrings.aix(), 20, true),
            (ResourceStrings.aiY(), 21, true),
            (ResourceStrings.aiy(), 17, false),
            (ResourceStrings.aiZ(), 18, false),
            (ResourceStrings.aiz(), 19, false)
        };

        /// <summary>
        /// Resolves the datum combo box selection to an entry in KnownDatums.
        /// </summary>
        private Reading GetSelectedDatum()
        {
            // The null-conditional falls back to index 0 when the combo box does not exist yet,
            // and the clamp turns a selection of -1 into 0 and caps large indexes at the last
            // datum.
            int index = Utilities.Clamp(datumComboBox?.SelectedIndex ?? 0, 0, GeoImporter.KnownDatums.Length - 1);
            return GeoImporter.KnownDatums[index];
        }

        /// <summary>
        /// Loads the selected datum into the notes label and the seven parameter boxes, then
        /// refreshes the preview.
        /// </summary>
        private void ApplySelectedDatum()
        {
            Reading datum = GetSelectedDatum();
            // The flag is raised so that filling the seven text boxes does not fire seven
            // previews. The finally block clears it even if the datum throws, and a single preview
            // runs afterwards.
            suppressEvents = true;
            try
            {
                datumNotesLabel.Text = datum.Notes ?? ResourceStrings.C();

                bool editable = datum.IsActive;
                bool readOnly;
                // The chained assignments give every shift, rotation and scale box the same
                // ReadOnly value, !editable. The boxes are editable only when the datum reports
                // IsActive.
                shiftYTextBox.ReadOnly = readOnly = shiftZTextBox.ReadOnly = !editable;
                shiftXTextBox.ReadOnly = readOnly;
                rotationYTextBox.ReadOnly = readOnly = rotationZTextBox.ReadOnly = scaleTextBox.ReadOnly = !editable;
                rotationXTextBox.ReadOnly = readOnly;

                // For a fixed datum, the boxes are overwritten with its stored values. For an
                // editable datum the boxes keep whatever the user typed before.
                if (!editable)
                {
                    // The shift values and the rotation/scale values use two different resource
                    // format strings, always with invariant culture so the decimal separator does
                    // not depend on the machine.
                    shiftXTextBox.Text = datum.Width.ToString(ResourceStrings.aJX(), CultureInfo.InvariantCulture);
                    shiftYTextBox.Text = datum.Height.ToString(ResourceStrings.aJX(), CultureInfo.InvariantCulture);
                    shiftZTextBox.Text = datum.Depth.ToString(ResourceStrings.aJX(), CultureInfo.InvariantCulture);
                    rotationXTextBox.Text = datum.Weight.ToString(ResourceStrings.aJx(), CultureInfo.InvariantCulture);
                    rotationYTextBox.Text = datum.Cost.ToString(ResourceStrings.aJx(), CultureInfo.InvariantCulture);
                    rotationZTextBox.Text = datum.Rate.ToString(ResourceStrings.aJx(), CultureInfo.InvariantCulture);
                    scaleTextBox.Text = datum.Margin.ToString(ResourceStrings.aJx(), CultureInfo.InvariantCulture);
                }
            }
            finally
            {
                suppressEvents = false;
            }
            UpdatePreview();
        }


        /// <summary>
        /// Lets the user pick a file, imports it at once and moves the dialog's hemisphere and zone
        /// settings to what the import found.
        /// </summary>
        private void BrowseFile()
        {
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Title = ResourceStrings.aJY(),
                Filter = ResourceStrings.aJy()
            })
            {
                // Cancelling the file dialog leaves the path, the info label and importResult
                // unchanged.
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                filePathTextBox.Text = dialog.FileName;
                fileInfoLabel.Text = ResourceStrings.aJZ();
                // Refresh paints the interim text now, because ImportFile runs on the UI thread
                // and no repaint would happen until it returns.
                fileInfoLabel.Refresh();
                importResult = GeoImporter.ImportFile(dialog.FileName);
                fileInfoLabel.Text = importResult.Filter;

                // Suppression stops the system and zone handlers from mirroring or previewing
                // while four combo boxes are set in a row. UpdatePreview runs once after the flag
                // is cleared.
                suppressEvents = true;
                try
                {
                    if (importResult.Mode.HasValue)
                    {
                        // The hemisphere found in the file becomes the source and the opposite one
                        // becomes the target. For example, North gives source index 0 and target
                        // index 1.
                        sourceSystemComboBox.SelectedIndex = importResult.Mode == Hemisphere.North ? 0 : 1;
                        targetSystemComboBox.SelectedIndex = importResult.Mode == Hemisphere.North ? 1 : 0;
                    }

                    if (importResult.Limit.HasValue)
                    {
                        // Both zone boxes get the same zone, matched on the imported Limit value
                        // and IsVisible flag. If nothing matches (-1), both zone selections stay
                        // as they were.
                        int zoneIndex = FindZoneIndex(importResult.Limit.Value, importResult.IsVisible);
                        if (zoneIndex >= 0)
                        {
                            sourceZoneComboBox.SelectedIndex = zoneIndex;
                            targetZoneComboBox.SelectedIndex = zoneIndex;
                        }
                    }
                }
                finally
                {
                    suppressEvents = false;
                }

                UpdatePreview();
            }
        }

        /// <summary>
        /// Linear search for the first table entry whose Eps and Cs2011 both match. For example,
        /// (17, true) gives 0, (17, false) gives 6 and (22, true) gives -1.
        /// </summary>
        private static int FindZoneIndex(int eps, bool cs2011)
        {
            for (int i = 0; i < coordinateSystems.Length; i++)
            {
                if (coordinateSystems[i].Eps == eps && coordinateSystems[i].Cs2011 == cs2011)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Builds the settings for one conversion from the current control state. includeFile adds
        /// the file path and the imported IsSorted flag; without it, the label gets
        /// ResourceStrings.C() and IsHidden is always false.
        /// </summary>
        private Preferences BuildPreferences(bool includeFile)
        {
            (string, int, bool) source = coordinateSystems[Utilities.Clamp(sourceZoneComboBox.SelectedIndex, 0, coordinateSystems.Length - 1)];
            (string, int, bool) target = coordinateSystems[Utilities.Clamp(targetZoneComboBox.SelectedIndex, 0, coordinateSystems.Length - 1)];
            Reading datum = GetSelectedDatum();
            Preferences preferences = new Preferences();
            // Trim removes stray spaces around a typed or pasted path before it reaches the
            // converter.
            preferences.Label = includeFile ? filePathTextBox.Text.Trim() : ResourceStrings.C();
            // Combo index 0 maps to North and every other index maps to South, for both the source
            // and the target system.
            preferences.PrimaryMode = sourceSystemComboBox.SelectedIndex == 0 ? Hemisphere.North : Hemisphere.South;
            // Item2 is the zone's Eps value and Item3 its Cs2011 flag. The clamped indexes above
            // keep an unselected zone box (-1) on entry 0.
            preferences.Size = source.Item2;
            preferences.Enabled = source.Item3;
            // The == true comparison makes a null importResult count as false.
            preferences.IsHidden = includeFile && importResult?.IsSorted == true;
            preferences.SecondaryMode = targetSystemComboBox.SelectedIndex == 0 ? Hemisphere.North : Hemisphere.South;
            preferences.Priority = target.Item2;
            preferences.IsPinned = target.Item3;
            preferences.Anchor = datum.Origin;
            preferences.Tooltip = datum.Code + ResourceStrings.Ks() + datum.Unit + ResourceStrings.KT();
            // Unparsable shift text falls back to the datum's stored value, while the rotation and
            // scale boxes fall back to 0.0. The seven boxes map in order to X, Y, Z, Scale,
            // Opacity, Spacing and Tilt.
            preferences.X = LotTools.ParseDouble(shiftXTextBox.Text, datum.Width);
            preferences.Y = LotTools.ParseDouble(shiftYTextBox.Text, datum.Height);
            preferences.Z = LotTools.ParseDouble(shiftZTextBox.Text, datum.Depth);
            preferences.Scale = LotTools.ParseDouble(rotationXTextBox.Text, 0.0);
            preferences.Opacity = LotTools.ParseDouble(rotationYTextBox.Text, 0.0);
            preferences.Spacing = LotTools.ParseDouble(rotationZTextBox.Text, 0.0);
            preferences.Tilt = LotTools.ParseDouble(scaleTextBox.Text, 0.0);
            preferences.Layer = (short)4;
            preferences.IsExpanded = firstOptionCheckBox.Checked;
            preferences.IsReadOnly = secondOptionCheckBox.Checked;
            return preferences;
        }

        /// <summary>
        /// Converts one sample point with the current settings and shows how far it moves, so every
        /// setting change has visible feedback.
        /// </summary>
        private void UpdatePreview()
        {
            // Any exception from building the settings or converting leaves the previous preview
            // text on screen.
            try
            {
                // Passing false keeps the file path out, so the preview never depends on the
                // file's sorted state.
                Preferences preferences = BuildPreferences(false);
                QueryOptions imported = importResult;
                // Uses the imported MinValue/MaxValue as the sample point when both checks pass,
                // and otherwise a fixed point chosen by the source Eps value. For example, Eps 17
                // samples (775500, 9207500), Eps 18 samples (278500, 8667000) and any other value
                // samples (230000, 8185000).
                double sourceX = (imported != null && imported.MinValue.HasValue && !imported.IsSorted) ? imported.MinValue.Value : ((preferences.Size == 17) ? 775500.0 : ((preferences.Size == 18) ? 278500.0 : 230000.0));
                double sourceY = (imported != null && imported.MaxValue.HasValue && !imported.IsSorted) ? imported.MaxValue.Value : ((preferences.Size == 17) ? 9.2075E+06 : ((preferences.Size == 18) ? 8667000.0 : 8185000.0));
                (double X, double Y) converted = GeoImporter.ConvertPoint(sourceX, sourceY, preferences);
                double convertedX = converted.X;
                double convertedY = converted.Y;
                // The label shows the offset, not the converted point. For example, a converted X
                // of 775620.5 from 775500 appears as a deltaX of 120.5.
                double deltaX = convertedX - sourceX;
                double deltaY = convertedY - sourceY;
                string direction = ((preferences.PrimaryMode == Hemisphere.North) ? ResourceStrings.IP() : ResourceStrings.Iu()) + ResourceStrings.aJz() + ((preferences.SecondaryMode == Hemisphere.North) ? ResourceStrings.IP() : ResourceStrings.Iu());
                previewLabel.Text = string.Format(ResourceStrings.ajA(), preferences.Tooltip, direction, deltaX, deltaY);
            }
            catch
            {
            }
        }


        /// <summary>
        /// Checks the path, converts the whole file with the file-aware settings and shows the
        /// outcome in one result dialog.
        /// </summary>
        private void ConvertFile()
        {
            // A blank or nonexistent path shows a message and returns before any settings are
            // built.
            if (string.IsNullOrWhiteSpace(filePathTextBox.Text) || !File.Exists(filePathTextBox.Text))
            {
                InfoDialog.Show(ResourceStrings.aja(), ResourceStrings.ajB(), ResourceStrings.ajb(), null, ExportFormat.Csv);
                return;
            }

            Preferences preferences = BuildPreferences(true);
            bool success = GeoImporter.TryConvertFile(preferences, out Marker marker, out string message);
            // On success, four summary rows are shown: the datum text, the hemisphere direction,
            // the marker index and the marker text. A failure passes no rows, only the message.
            // The export format passed also differs between the two cases.
            InfoDialog.Show(success ? ResourceStrings.ajC() : ResourceStrings.gf(), Path.GetFileName(filePathTextBox.Text), message, success ? new (string, string)[4]
            {
                (ResourceStrings.ajc(), preferences.Tooltip),
                (ResourceStrings.ajD(), ((preferences.PrimaryMode == Hemisphere.North) ? ResourceStrings.IP() : ResourceStrings.Iu()) + ResourceStrings.aJz() + ((preferences.SecondaryMode == Hemisphere.North) ? ResourceStrings.IP() : ResourceStrings.Iu())),
                (ResourceStrings.ajd(), string.Format(ResourceStrings.ajE(), marker.Index)),
                (ResourceStrings.aje(), marker.Text)
            } : null, success ? ExportFormat.Text : ExportFormat.Json);
        }

        /// <summary>
        /// Converts the current selection with settings that leave out the file, keeping the dialog
        /// hidden for the whole call to TryConvertSelection.
        /// </summary>
        private void ConvertSelection()
        {
            Preferences preferences = BuildPreferences(false);
            Visible = false;
            try
            {
                bool success = GeoImporter.TryConvertSelection(preferences, out Marker marker, out string message);
                // A result dialog appears on success, or on failure only when the message is
                // non-blank and does not contain the ResourceStrings.ajF() text, compared
                // case-insensitively. Otherwise a failure closes silently.
                if (success || (!string.IsNullOrWhiteSpace(message) && !StringExtensions.ContainsWithComparison(message, ResourceStrings.ajF(), StringComparison.OrdinalIgnoreCase)))
                {
                    InfoDialog.Show(success ? ResourceStrings.ajf() : ResourceStrings.gf(), preferences.Tooltip, message, success ? new (string, string)[2]
                    {
                        (ResourceStrings.ajG(), string.Format(ResourceStrings.ajE(), marker.Index)),
                        (ResourceStrings.aje(), marker.Text)
                    } : null, success ? ExportFormat.Text : ExportFormat.Json);
                }
            }
            finally
            {
                // The finally block shows and activates the dialog again even if the conversion
                // throws, then reapplies the theme to the form.
                Visible = true;
                BringToFront();
                Activate();
                ThemeManager.RefreshFormTheme(this);
            }
        }

        private void OnConvertFileClick(object sender, EventArgs e)
        {
            ConvertFile();
        }

        private void OnConvertSelectionClick(object sender, EventArgs e)
        {
            ConvertSelection();
        }

        private void OnCloseClick(object sender, EventArgs e)
        {
            Close();
        }

        private void OnBrowseClick(object sender, EventArgs e)
        {
            BrowseFile();
        }

        /// <summary>
        /// Keeps the systems opposite: source 0 sets target 1, and any other source index sets
        /// target 0.
        /// </summary>
        private void OnSourceSystemChanged(object sender, EventArgs e)
        {
            if (suppressEvents)
            {
                return;
            }

            // Raising the flag makes OnTargetSystemChanged skip its own preview, so the preview
            // refreshes once below.
            suppressEvents = true;
            targetSystemComboBox.SelectedIndex = sourceSystemComboBox.SelectedIndex == 0 ? 1 : 0;
            suppressEvents = false;
            UpdatePreview();
        }

        private void OnTargetSystemChanged(object sender, EventArgs e)
        {
            if (!suppressEvents)
            {
                UpdatePreview();
            }
        }

        /// <summary>
        /// Mirrors the source zone into the target zone, so a new source zone resets any separately
        /// chosen target zone.
        /// </summary>
        private void OnSourceZoneChanged(object sender, EventArgs e)
        {
            if (suppressEvents)
            {
                return;
            }

            suppressEvents = true;
            targetZoneComboBox.SelectedIndex = sourceZoneComboBox.SelectedIndex;
            suppressEvents = false;
            UpdatePreview();
        }

        private void OnTargetZoneChanged(object sender, EventArgs e)
        {
            if (!suppressEvents)
            {
                UpdatePreview();
            }
        }

        /// <summary>
        /// Exchanges the source and target selections for both system and zone. Suppression stops
        /// the source handlers from overwriting the target with its mirrored value before it gets
        /// the old source value.
        /// </summary>
        private void OnSwapClick(object sender, EventArgs e)
        {
            suppressEvents = true;
            int systemIndex = sourceSystemComboBox.SelectedIndex;
            sourceSystemComboBox.SelectedIndex = targetSystemComboBox.SelectedIndex;
            targetSystemComboBox.SelectedIndex = systemIndex;
            int zoneIndex = sourceZoneComboBox.SelectedIndex;
            sourceZoneComboBox.SelectedIndex = targetZoneComboBox.SelectedIndex;
            targetZoneComboBox.SelectedIndex = zoneIndex;
            suppressEvents = false;
            UpdatePreview();
        }

        /// <summary>
        /// A datum change goes through ApplySelectedDatum, which reloads the parameter boxes before
        /// previewing.
        /// </summary>
        private void OnDatumChanged(object sender, EventArgs e)
        {
            ApplySelectedDatum();
        }

        private void OnParameterChanged(object sender, EventArgs e)
        {
            if (!suppressEvents)
            {
                UpdatePreview();
            }
        }
    }
}
