/*
 * Builds a fixed Windows Forms layout (header, a tools section, an output-options section of
 * checkbox toggles, a read-only preview grid and a bottom button row) and fills it from the
 * settings object loaded in the constructor. Every checkbox, combo or text edit runs
 * PreferenceChanged, which copies all control values back into that settings object, persists it
 * through PolygonReport.SaveSettings, restyles the four preset buttons and redraws the grid from
 * the last captured table. The captured table is held in the table field and only CaptureOnly
 * replaces it; export, copy and save each act on that table together with the current settings.
 * The loading flag suppresses the save-and-redraw cycle while the code itself sets many controls
 * in a row.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using CadTools;

namespace App
{
    /// <summary>
    /// The control fields are assigned only inside BuildLayout, so any method that reads them must
    /// not run before the constructor's BuildLayout call.
    /// </summary>
    public sealed class MainForm3 : Form
    {
        /// <summary>
        /// Loaded once in the constructor and updated in place by SavePreferences; the same
        /// instance goes to every PolygonReport build and export call, so the controls must be
        /// copied into it before each of those calls.
        /// </summary>
        private readonly ToolOptions presets;
        /// <summary>
        /// Null until a capture succeeds; DrawGridOnly, ExportOnly, CopyOnly and SaveFileOnly all
        /// test it before using it.
        /// </summary>
        private GeometryEntry table;
        /// <summary>
        /// True while code sets controls in bulk; PreferenceChanged returns at once while it is
        /// set, so the change events raised by those assignments neither save half-updated settings
        /// nor redraw once per control.
        /// </summary>
        private bool loading;

        private Label labelContext;
        private Label labelSummary;
        private DataGridView grid;
        private CheckBox checkOmitHeader;
        private CheckBox checkHeader1;
        private CheckBox checkHeader2;
        private CheckBox checkData1;
        private CheckBox checkSchedule;
        private CheckBox checkElementProperties;
        private CheckBox checkData2;
        private CheckBox checkDoubleData;
        private CheckBox checkQuotes;
        private CheckBox checkFilters;
        private CheckBox checkSheetColumns;
        private CheckBox checkRow;
        private CheckBox checkTrimProject;
        private CheckBox checkCmCells;
        private CheckBox checkElementIds;
        private CheckBox checkLabel;
        private CheckBox checkWireframes;
        private ComboBox comboProject;
        private ComboBox comboMerge;
        private TextBox textLabel;
        private TextBox textSeparator;
        private ComboBox comboPreset;
        private Button buttonAddDouble;
        private Button buttonAddProject;
        private Button buttonAddType;
        private Button buttonAddTypeName;

        public MainForm3()
        {
            // Settings are loaded first because LoadDisplayPreferences reads them right after the
            // controls exist.
            presets = PolygonReport.LoadSettings();
            Text = "Schedule Exporter";
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(850, 645);
            MinimumSize = new Size(760, 540);
            BackColor = ThemeManager.PageBackground();
            ForeColor = ThemeManager.TextColor();

            // BuildLayout creates every control that LoadDisplayPreferences writes to, so these
            // two calls cannot swap places.
            BuildLayout();
            LoadDisplayPreferences();
            // SyncSurfaceMode is handed over because the grid and the preset buttons get explicit
            // colours in code, and that callback reapplies them from the current theme values.
            ThemeManager.RegisterForm(this, SyncSurfaceMode);
        }

        private void BuildLayout()
        {
            // Header strip: a title, a subtitle and a thin accent bar, all docked inside it.
            Panel top = new Panel
            {
                Dock = DockStyle.Top,
                Height = 62,
                BackColor = ThemeManager.SidebarBackground(),
                Padding = new Padding(14, 7, 14, 5)
            };
            ThemeManager.SetControlRole(top, Resources.ResourceStrings.Sa());

            Label title = new Label
            {
                Text = Resources.ResourceStrings.aji(),
                Dock = DockStyle.Top,
                Height = 24,
                Font = ThemeManager.TitleFont,
                ForeColor = ThemeManager.TextColor(),
                TextAlign = ContentAlignment.MiddleLeft
            };

            Label subtitle = new Label
            {
                Text = Resources.ResourceStrings.ajJ(),
                Dock = DockStyle.Top,
                Height = 19,
                Font = ThemeManager.BodyFont,
                ForeColor = ThemeManager.AccentLight(),
                TextAlign = ContentAlignment.MiddleLeft
            };

            Panel accent = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 3,
                BackColor = ThemeManager.AccentLight()
            };

            ThemeManager.SetControlRole(title, Resources.ResourceStrings.agg());
            ThemeManager.SetControlRole(subtitle, "Choose what the selected ECollect, Analyze, or ExportTable preset should collect");
            ThemeManager.SetControlRole(accent, "CW TOOLS accent");

            // WinForms docks the last-added control first, so accent takes the bottom edge, title
            // takes the top, and subtitle, added first, sits below the title.
            top.Controls.Add(subtitle);
            top.Controls.Add(title);
            top.Controls.Add(accent);

            // Bottom bar holding the four workflow buttons in one table row.
            Panel panel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 52,
                BackColor = ThemeManager.CardBackground(),
                Padding = new Padding(10, 7, 10, 7)
            };
            ThemeManager.SetControlRole(panel, "Schedule workflow");

            TableLayoutPanel row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = ThemeManager.CardBackground()
            };
            // The four percentages add up to 100, so the export, copy, save and close buttons
            // share the whole row width in a 38:24:20:18 ratio.
            row.ColumnStyles.Add(
                new ColumnStyle(SizeType.Percent, 38f));
            row.ColumnStyles.Add(
                new ColumnStyle(SizeType.Percent, 24f));
            row.ColumnStyles.Add(
                new ColumnStyle(SizeType.Percent, 20f));
            row.ColumnStyles.Add(
                new ColumnStyle(SizeType.Percent, 18f));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            Button exportButton = ThemeManager.CreateButton(
                Resources.ResourceStrings.ajj(),
                ThemeManager.SuccessColor(),
                ThemeManager.SuccessLightColor(),
                false,
                34);
            // Each bottom button only forwards to one workflow method; all the logic sits in those
            // methods.
            exportButton.Click += delegate { ExportOnly(); };
            Button copyButton = ThemeManager.CreateButton(
                Resources.ResourceStrings.ajK(),
                ThemeManager.AccentColor(),
                ThemeManager.AccentLight(),
                false,
                34);
            copyButton.Click += delegate { CopyOnly(); };
            Button saveButton = ThemeManager.CreateButton(
                Resources.ResourceStrings.ajk(),
                ThemeManager.TealColor(),
                ThemeManager.AccentLight(),
                false,
                34);
            saveButton.Click += delegate { SaveFileOnly(); };
            Button closeButton = ThemeManager.CreateButton(
                Resources.ResourceStrings.agW(),
                ThemeManager.DangerColor,
                ThemeManager.DangerHoverColor,
                false,
                34);
            closeButton.Click += delegate { Close(); };
            // With CancelButton set, pressing Esc clicks the close button and so runs the same
            // Close call.
            CancelButton = closeButton;

            row.Controls.Add(exportButton, 0, 0);
            row.Controls.Add(copyButton, 1, 0);
            row.Controls.Add(saveButton, 2, 0);
            row.Controls.Add(closeButton, 3, 0);
            panel.Controls.Add(row);

            Panel body = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeManager.PageBackground(),
                Padding = new Padding(9, 7, 9, 7)
            };

            // The section helper returns the outer panel and hands back its inner table through
            // the out parameter, which is then reshaped here.
            Panel presetBox = ThemeManager.CreateSectionPanel(
                "Schedule Tools",
                out TableLayoutPanel preset);
            preset.ColumnCount = 8;
            preset.RowCount = 3;
            // Existing styles are cleared so that only the eight column styles below apply.
            preset.ColumnStyles.Clear();
            // Columns alternate a fixed label width with a percentage input width: 64 + 64 + 58 +
            // 80 = 266 px are fixed, and the rest is split 36:24:16:24 among the four input
            // columns.
            preset.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64f));
            preset.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36f));
            preset.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64f));
            preset.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24f));
            preset.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58f));
            preset.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16f));
            preset.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80f));
            preset.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24f));
            preset.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            preset.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            preset.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));

            Button buttonRefresh = ThemeManager.CreateButton(
                Resources.ResourceStrings.ajl(),
                ThemeManager.AccentColor(),
                ThemeManager.AccentLight(),
                false,
                28);
            // Refresh is the only control that starts a capture directly; ExportOnly starts one
            // too, but only when no table exists yet.
            buttonRefresh.Click += delegate { CaptureOnly(); };

            labelContext = new Label
            {
                Text = "Capture is manual: run the selected preset, then refresh to update the data.",
                Dock = DockStyle.Fill,
                Font = ThemeManager.BodyFont,
                ForeColor = ThemeManager.MutedTextColor(),
                TextAlign = ContentAlignment.MiddleLeft
            };

            comboProject = ThemeManager.CreateComboBox(PolygonReport.layerKeys);
            comboMerge = ThemeManager.CreateComboBox(new string[]
            {
                Resources.ResourceStrings.jT(),
                Resources.ResourceStrings.kb(),
                Resources.ResourceStrings.mk()
            });
            // textSeparator holds the numeric value that LoadDisplayPreferences writes from
            // presets.Scale and SavePreferences parses back into presets.A(double).
            textLabel = ThemeManager.CreateTextBox(Resources.ResourceStrings.gz(), false);
            textSeparator = ThemeManager.CreateTextBox(Resources.ResourceStrings.aL(), false);
            Utilities.AttachCueBanner(textSeparator, Resources.ResourceStrings.ajm());
            // All four edits route to PreferenceChanged, so each keystroke in either text box
            // saves the settings to disk and redraws the preview.
            comboProject.SelectedIndexChanged += delegate { PreferenceChanged(); };
            comboMerge.SelectedIndexChanged += delegate { PreferenceChanged(); };
            textLabel.TextChanged += delegate { PreferenceChanged(); };
            textSeparator.TextChanged += delegate { PreferenceChanged(); };

            // Row 0: the refresh button spans columns 0 and 1, and the status label spans the
            // remaining six columns.
            preset.Controls.Add(buttonRefresh, 0, 0);
            preset.SetColumnSpan(buttonRefresh, 2);
            preset.Controls.Add(labelContext, 2, 0);
            preset.SetColumnSpan(labelContext, 6);

            preset.Controls.Add(
                ThemeManager.CreateFieldLabel(
                    Resources.ResourceStrings.aIc(),
                    true),
                0,
                1);
            preset.Controls.Add(comboProject, 1, 1);
            preset.Controls.Add(
                ThemeManager.CreateFieldLabel(
                    Resources.ResourceStrings.ajN(),
                    true),
                2,
                1);
            preset.Controls.Add(comboMerge, 3, 1);
            preset.Controls.Add(
                ThemeManager.CreateFieldLabel(
                    Resources.ResourceStrings.ajn(),
                    true),
                4,
                1);
            preset.Controls.Add(textLabel, 5, 1);
            preset.Controls.Add(
                ThemeManager.CreateFieldLabel(
                    Resources.ResourceStrings.ajO(),
                    false),
                6,
                1);
            preset.Controls.Add(textSeparator, 7, 1);

            // The preset combo both saves the settings and recolours the grid headers, because
            // ConfigureGrid picks the header colour from this combo's text.
            comboPreset = ThemeManager.CreateComboBox(PolygonReport.VisualStyles);
            comboPreset.SelectedIndexChanged += delegate
            {
                PreferenceChanged();
                // ConfigureGrid is not behind the loading check, so it also runs when the
                // selection is set during LoadDisplayPreferences.
                ConfigureGrid();
            };
            preset.Controls.Add(
                ThemeManager.CreateFieldLabel("Saved as:", true),
                0,
                2);
            preset.Controls.Add(comboPreset, 1, 2);
            preset.SetColumnSpan(comboPreset, 3);
            Label benchmarks = ThemeManager.CreateFieldLabel("Omit = none or same text per column, columns A-1/G/BS/S, rows 1/9/12/14/15", false);
            benchmarks.ForeColor = ThemeManager.MutedTextColor();
            preset.Controls.Add(benchmarks, 4, 2);
            preset.SetColumnSpan(benchmarks, 4);

            Panel outputBox = ThemeManager.CreateSectionPanel(
                Resources.ResourceStrings.ajp(),
                out TableLayoutPanel output);
            // Four equal 25% columns over five rows: the preset buttons, three rows of toggles,
            // and a last row holding the nested five-column table.
            output.ColumnCount = 4;
            output.RowCount = 5;
            output.ColumnStyles.Clear();
            for (int i = 0; i < 4; i++)
            {
                output.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            }
            output.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            output.RowStyles.Add(new RowStyle(SizeType.Absolute, 23f));
            output.RowStyles.Add(new RowStyle(SizeType.Absolute, 23f));
            output.RowStyles.Add(new RowStyle(SizeType.Absolute, 23f));
            output.RowStyles.Add(new RowStyle(SizeType.Absolute, 25f));

            // The second argument is the name passed to ApplyPreset when the button is clicked;
            // the first text must match the label that UpdatePresetFieldButtons later writes
            // through StyleButton, which overwrites it.
            buttonAddDouble = Action(" Omit Header Text", Resources.ResourceStrings.KX());
            buttonAddProject = Action(" Define Data A-A", Resources.ResourceStrings.ajR());
            buttonAddType = Action(" Trim", Resources.ResourceStrings.ajS());
            buttonAddTypeName = Action(" Create From File", Resources.ResourceStrings.eG());

            output.Controls.Add(buttonAddDouble, 0, 0);
            output.Controls.Add(buttonAddProject, 1, 0);
            output.Controls.Add(buttonAddType, 2, 0);
            output.Controls.Add(buttonAddTypeName, 3, 0);

            // Each Toggle is already wired to PreferenceChanged, so these twelve checkboxes and
            // the five below all save and redraw when changed.
            checkOmitHeader = Toggle("Header Text");
            checkHeader1 = Toggle("Header A-1");
            checkHeader2 = Toggle("Header Filters");
            checkData1 = Toggle("Data A-A");
            checkSchedule = Toggle("Schedule");
            checkElementProperties = Toggle("Element Properties");
            checkData2 = Toggle("Custom Params");
            checkDoubleData = Toggle("Definitions");
            checkQuotes = Toggle("Type");
            checkFilters = Toggle("Filters");
            checkSheetColumns = Toggle("Sheet Columns #");
            checkRow = Toggle("Row");

            output.Controls.Add(checkOmitHeader, 0, 1);
            output.Controls.Add(checkHeader1, 1, 1);
            output.Controls.Add(checkHeader2, 2, 1);
            output.Controls.Add(checkData1, 3, 1);
            output.Controls.Add(checkSchedule, 0, 2);
            output.Controls.Add(checkElementProperties, 1, 2);
            output.Controls.Add(checkData2, 2, 2);
            output.Controls.Add(checkDoubleData, 3, 2);
            output.Controls.Add(checkQuotes, 0, 3);
            output.Controls.Add(checkFilters, 1, 3);
            output.Controls.Add(checkSheetColumns, 2, 3);
            output.Controls.Add(checkRow, 3, 3);

            // A nested table lets five toggles share the last output row at 20% each, instead of
            // following the four-column grid above.
            TableLayoutPanel quick = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 5,
                RowCount = 1,
                BackColor = ThemeManager.CardBackground()
            };
            for (int i = 0; i < 5; i++)
            {
                quick.ColumnStyles.Add(
                    new ColumnStyle(SizeType.Percent, 20f));
            }
            quick.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            checkTrimProject = Toggle("Encode = Yes");
            checkCmCells = Toggle("Notes");
            checkElementIds = Toggle("Element IDs");
            checkLabel = Toggle("Blanks + Values");
            checkWireframes = Toggle("Captured Wireframes");

            quick.Controls.Add(checkTrimProject, 0, 0);
            quick.Controls.Add(checkCmCells, 1, 0);
            quick.Controls.Add(checkElementIds, 2, 0);
            quick.Controls.Add(checkLabel, 3, 0);
            quick.Controls.Add(checkWireframes, 4, 0);
            // The nested table sits in row 4 and spans all four output columns.
            output.Controls.Add(quick, 0, 4);
            output.SetColumnSpan(quick, 4);

            Panel previewPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeManager.CardBackground(),
                Padding = new Padding(8, 5, 8, 5)
            };
            ThemeManager.SetControlRole(previewPanel, "Capture preview");

            Label header = ThemeManager.CreateFieldLabel(
                "Captured schedule data",
                true);
            header.Dock = DockStyle.Top;
            header.Height = 20;
            ThemeManager.SetControlRole(
                header,
                "Captured data using current formatting/export settings.");

            labelSummary = new Label
            {
                Text = "Open Schedule Exporter from an active Revit schedule to preview its data.",
                Dock = DockStyle.Bottom,
                Height = 22,
                Font = ThemeManager.ButtonFont,
                ForeColor = ThemeManager.AccentLight(),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // EnableHeadersVisualStyles is false so the header BackColor set in ConfigureGrid is
            // drawn; with visual styles on, Windows would draw its own header look instead.
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                EnableHeadersVisualStyles = false
            };

            // The Fill grid is added first so the header (top) and summary (bottom) labels are
            // docked before it, and the grid takes the space that is left.
            previewPanel.Controls.Add(grid);
            previewPanel.Controls.Add(header);
            previewPanel.Controls.Add(labelSummary);
            body.Controls.Add(previewPanel);
            body.Controls.Add(outputBox);
            body.Controls.Add(presetBox);

            // Same docking rule: body fills whatever remains after the top header and the bottom
            // button bar.
            Controls.Add(body);
            Controls.Add(panel);
            Controls.Add(top);
            ThemeManager.CreateTitleBar(this, true, true, true);
        }

        /// <summary>
        /// Reapplies the grid colours and fonts from the theme and picks the header colour from the
        /// preset name; the early return lets it be called safely before the grid exists or after
        /// the form is disposed.
        /// </summary>
        private void ConfigureGrid()
        {
            if (grid == null || grid.IsDisposed)
            {
                return;
            }

            grid.BackgroundColor = ThemeManager.PageBackground();
            grid.GridColor = ThemeManager.DividerColor();
            grid.DefaultCellStyle.BackColor = ThemeManager.InputBackground();
            grid.DefaultCellStyle.ForeColor = ThemeManager.TextColor();
            grid.DefaultCellStyle.SelectionBackColor = ThemeManager.AccentColor();
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.DefaultCellStyle.Font = ThemeManager.BodyFont;
            grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            // Each fallback applies only when the value before it is null; the ?? operator does
            // not replace an empty string.
            string presetHeader = comboPreset?.Text
                                  ?? presets.DefaultFileName
                                  ?? Resources.ResourceStrings.Fh();
            // The tests run in order and the first case-insensitive match wins; a name containing
            // both the KW and the KX text gets (20, 83, 45), and a name matching none of the three
            // gets (12, 42, 92).
            Color headerColor = StringExtensions.ContainsWithComparison(presetHeader, Resources.ResourceStrings.KW(), StringComparison.OrdinalIgnoreCase)
                ? Color.FromArgb(20, 83, 45)
                : StringExtensions.ContainsWithComparison(presetHeader, Resources.ResourceStrings.KX(), StringComparison.OrdinalIgnoreCase)
                    ? Color.FromArgb(30, 58, 138)
                    : StringExtensions.ContainsWithComparison(presetHeader, Resources.ResourceStrings.Kx(), StringComparison.OrdinalIgnoreCase)
                        ? Color.FromArgb(31, 41, 55)
                        : Color.FromArgb(12, 42, 92);
            grid.ColumnHeadersDefaultCellStyle.BackColor = headerColor;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.Font = ThemeManager.ButtonFont;
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.ColumnHeadersHeight = 26;
        }

        /// <summary>
        /// Copies each stored setting into its control while loading is set, so the change events
        /// this raises do not write back, then styles the grid and preset buttons once.
        /// </summary>
        private void LoadDisplayPreferences()
        {
            loading = true;
            try
            {
                checkOmitHeader.Checked = presets.ShowVertex;
                checkHeader1.Checked = presets.ShowSegment;
                checkHeader2.Checked = presets.ShowDistance;
                checkData1.Checked = presets.ShowInteriorAngle;
                checkSchedule.Checked = presets.ShowAzimuth;
                checkElementProperties.Checked = presets.ShowBearing;
                checkData2.Checked = presets.ShowX;
                checkDoubleData.Checked = presets.ShowY;
                checkQuotes.Checked = presets.ShowZ;
                checkFilters.Checked = presets.ShowGeographic;
                checkSheetColumns.Checked = presets.ShowDeltas;
                checkRow.Checked = presets.ShowSummary;
                checkTrimProject.Checked = presets.LabelVertices;
                checkCmCells.Checked = presets.LabelDistances;
                checkElementIds.Checked = presets.LabelAzimuths;
                checkLabel.Checked = presets.LabelAngles;
                checkWireframes.Checked = presets.LabelArea;
                textLabel.Text = presets.FooterText;
                // When the stored value is not one of the items, SelectedIndex stays below zero
                // and the first item is chosen instead.
                comboMerge.SelectedItem = presets.HeaderText;
                if (comboMerge.SelectedIndex < 0)
                {
                    comboMerge.SelectedIndex = 0;
                }

                comboProject.SelectedItem = presets.SuffixText;
                if (comboProject.SelectedIndex < 0)
                {
                    comboProject.SelectedIndex = 0;
                }

                // A positive scale is shown using the Nn format in invariant culture; zero or less
                // shows the aL text instead, so a value SavePreferences stored as 0 after bad
                // input reloads as that text.
                textSeparator.Text = presets.Scale > 0.0
                    ? presets.Scale.ToString(
                        Resources.ResourceStrings.Nn(),
                        System.Globalization.CultureInfo.InvariantCulture)
                    : Resources.ResourceStrings.aL();

                // Restores the stored preset name only if the combo lists it; otherwise the first
                // item is selected, and an empty list leaves no selection.
                if (comboPreset.Items.Contains(presets.DefaultFileName))
                {
                    comboPreset.SelectedItem = presets.DefaultFileName;
                }
                else if (comboPreset.Items.Count > 0)
                {
                    comboPreset.SelectedIndex = 0;
                }
            }
            finally
            {
                loading = false;
            }

            // No grid draw happens here; the table is still null at construction, and drawing
            // waits for the first capture.
            ConfigureGrid();
            UpdatePresetFieldButtons();
        }

        /// <summary>
        /// Copies every control into the settings object in memory only; writing to disk is a
        /// separate SaveSettings call, which PreferenceChanged and ExportOnly make and CopyOnly and
        /// SaveFileOnly do not.
        /// </summary>
        private void SavePreferences()
        {
            presets.ShowVertex = checkOmitHeader.Checked;
            presets.ShowSegment = checkHeader1.Checked;
            presets.ShowDistance = checkHeader2.Checked;
            presets.ShowInteriorAngle = checkData1.Checked;
            presets.ShowAzimuth = checkSchedule.Checked;
            presets.ShowBearing = checkElementProperties.Checked;
            presets.ShowX = checkData2.Checked;
            presets.ShowY = checkDoubleData.Checked;
            presets.ShowZ = checkQuotes.Checked;
            presets.ShowGeographic = checkFilters.Checked;
            presets.ShowDeltas = checkSheetColumns.Checked;
            presets.ShowSummary = checkRow.Checked;
            presets.LabelVertices = checkTrimProject.Checked;
            presets.LabelDistances = checkCmCells.Checked;
            presets.LabelAzimuths = checkElementIds.Checked;
            presets.LabelAngles = checkLabel.Checked;
            presets.LabelArea = checkWireframes.Checked;
            // The text settings follow the switches.
            presets.FooterText = textLabel.Text.Trim();
            presets.HeaderText = comboMerge.Text;
            presets.SuffixText = comboProject.Text;
            // When the preset combo is null, the Fh text is stored as the preset name.
            presets.DefaultFileName = comboPreset?.Text ?? Resources.ResourceStrings.Fh();

            double separation;
            // Commas become dots so "1,5" parses as 1.5 under invariant culture; this also turns
            // "1,000" into "1.000", which parses as 1.0.
            if (double.TryParse(
                    textSeparator.Text.Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out separation))
            {
                // Negative input is clamped, so "-2" is stored as 0.
                presets.Scale = Math.Max(0.0, separation);
            }
            else
            {
                // Text that does not parse, such as an empty box, is stored as 0, and
                // LoadDisplayPreferences shows 0 as the placeholder text.
                presets.Scale = 0.0;
            }
        }

        /// <summary>
        /// Sets the twelve output toggles to a fixed pattern chosen by comparing the name with
        /// three resource strings, then saves and redraws once; the five toggles in the quick row
        /// are left as they are.
        /// </summary>
        private void ApplyPreset(string name)
        {
            // Without the flag, each of the twelve assignments below would save and redraw on its
            // own.
            loading = true;
            try
            {
                bool collect = name == Resources.ResourceStrings.KX();
                bool analyze = name == Resources.ResourceStrings.ajR();
                bool ordered = name == Resources.ResourceStrings.eG();
                // Each pattern set here matches exactly one test in UpdatePresetFieldButtons: KX
                // gives the collect pattern, ajR the analyze pattern, eG the all-on ordered
                // pattern, and any other name leaves only header text, custom params, definitions
                // and row on, which is the extract pattern.
                checkOmitHeader.Checked = true;
                checkHeader1.Checked = collect || analyze || ordered;
                checkHeader2.Checked = collect || analyze || ordered;
                checkData1.Checked = collect || analyze || ordered;
                checkSchedule.Checked = collect || ordered;
                checkElementProperties.Checked = analyze || ordered;
                checkData2.Checked = true;
                checkDoubleData.Checked = true;
                checkQuotes.Checked = analyze || ordered;
                checkFilters.Checked = ordered;
                checkSheetColumns.Checked = ordered;
                checkRow.Checked = true;
            }
            finally
            {
                loading = false;
            }

            // Runs once after the flag is cleared, so the new pattern is saved, the buttons are
            // restyled and the preview is rebuilt.
            PreferenceChanged();
        }

        /// <summary>
        /// Highlights the preset button whose pattern equals the current state of eleven toggles;
        /// checkRow and the quick-row toggles take no part in the tests.
        /// </summary>
        private void UpdatePresetFieldButtons()
        {
            // Guards against a call from the theme callback before BuildLayout has created the
            // buttons.
            if (buttonAddDouble == null || buttonAddProject == null ||
                buttonAddType == null || buttonAddTypeName == null)
            {
                return;
            }

            // Every pair of the four patterns differs in at least one toggle (collect and analyze
            // in schedule, extract and the rest in header A-1, collect and ordered in element
            // properties), so at most one button is highlighted, and none when the toggles are
            // mixed.
            bool collect = checkOmitHeader.Checked && checkHeader1.Checked && checkHeader2.Checked &&
                           checkData1.Checked && checkSchedule.Checked && !checkElementProperties.Checked &&
                           checkData2.Checked && checkDoubleData.Checked && !checkQuotes.Checked &&
                           !checkFilters.Checked && !checkSheetColumns.Checked;
            bool analyze = checkOmitHeader.Checked && checkHeader1.Checked && checkHeader2.Checked &&
                           checkData1.Checked && !checkSchedule.Checked && checkElementProperties.Checked &&
                           checkData2.Checked && checkDoubleData.Checked && checkQuotes.Checked &&
                           !checkFilters.Checked && !checkSheetColumns.Checked;
            bool extract = checkOmitHeader.Checked && !checkHeader1.Checked && !checkHeader2.Checked &&
                           !checkData1.Checked && !checkSchedule.Checked && !checkElementProperties.Checked &&
                           checkData2.Checked && checkDoubleData.Checked && !checkQuotes.Checked &&
                           !checkFilters.Checked && !checkSheetColumns.Checked;
            bool ordered = checkOmitHeader.Checked && checkHeader1.Checked && checkHeader2.Checked &&
                           checkData1.Checked && checkSchedule.Checked && checkElementProperties.Checked &&
                           checkData2.Checked && checkDoubleData.Checked && checkQuotes.Checked &&
                           checkFilters.Checked && checkSheetColumns.Checked;
            StyleButton(buttonAddDouble, " Omit Header Text", collect);
            StyleButton(buttonAddProject, " Define Data A-A", analyze);
            StyleButton(buttonAddType, " Trim", extract);
            StyleButton(buttonAddTypeName, " Create From File", ordered);
        }

        /// <summary>
        /// Order matters: SavePreferences must run before SaveSettings and DrawGridOnly, because
        /// both read the settings object rather than the controls.
        /// </summary>
        private void PreferenceChanged()
        {
            if (loading)
            {
                return;
            }

            SavePreferences();
            PolygonReport.SaveSettings(presets);
            UpdatePresetFieldButtons();
            DrawGridOnly();
        }

        /// <summary>
        /// Hides the form during the capture call and, in finally, shows and reactivates it even if
        /// the capture throws.
        /// </summary>
        private void CaptureOnly()
        {
            Hide();
            try
            {
                GeometryEntry captured;
                string message;
                // A capture counts only when the call returns true and also yields a table;
                // otherwise the previous table stays and only the message changes.
                if (PolygonReport.SelectPolyline(out captured, out message) && captured != null)
                {
                    table = captured;
                    labelContext.Text = message;
                    labelContext.ForeColor = ThemeManager.GreenColor();
                    // Calls DrawGridOnly directly rather than PreferenceChanged, since the
                    // settings have not changed.
                    DrawGridOnly();
                    return;
                }

                labelContext.Text = message;
                labelContext.ForeColor = ThemeManager.MutedTextColor();
            }
            finally
            {
                Show();
                BringToFront();
                Activate();
                // The theme is refreshed after the form is shown again.
                ThemeManager.RefreshFormTheme(this);
            }
        }

        /// <summary>
        /// Rebuilds the preview from scratch from the captured table and the current settings; with
        /// no table the grid is left empty and the summary label keeps its earlier text.
        /// </summary>
        private void DrawGridOnly()
        {
            // Columns and rows are cleared first so no part of an older preview survives a change
            // in column count.
            grid.Columns.Clear();
            grid.Rows.Clear();
            if (table == null)
            {
                return;
            }

            SheetData rendered = PolygonReport.BuildTable(table, presets);
            // Column names are Column0, Column1, …, and the header text comes from the matching
            // entry of the built table's header list.
            for (int i = 0; i < rendered.Headers.Count; i++)
            {
                grid.Columns.Add(
                    string.Format("Column{0}", i),
                    rendered.Headers[i]);
            }

            foreach (string[] row in rendered.Rows)
            {
                // Each string array is passed as the params object[] of Rows.Add, so its items
                // fill the columns in order.
                grid.Rows.Add(row);
            }

            labelSummary.Text = rendered.Title;
        }

        /// <summary>
        /// Saves and persists the settings first, captures once if nothing has been captured yet,
        /// then hides the form around the table drawing call.
        /// </summary>
        private void ExportOnly()
        {
            SavePreferences();
            PolygonReport.SaveSettings(presets);

            if (table == null)
            {
                // CaptureOnly hides and reshows the form itself; if it still leaves no table, its
                // message is already in labelContext and the export stops without a dialog.
                CaptureOnly();
                if (table == null)
                {
                    return;
                }
            }

            Hide();
            try
            {
                string message;
                // The two outcomes differ only in the dialog heading and the ExportFormat value;
                // both show the message from the drawing call.
                if (PolygonReport.DrawTable(table, presets, out message))
                {
                    InfoDialog.Show(
                        "Revit Extract Schedule",
                        "Excel Export",
                        message,
                        null,
                        ExportFormat.Text);
                }
                else
                {
                    InfoDialog.Show(
                        "Revit Extract Schedule",
                        "Excel export",
                        message,
                        null,
                        ExportFormat.Json);
                }
            }
            finally
            {
                Show();
                BringToFront();
                Activate();
                ThemeManager.RefreshFormTheme(this);
            }
        }

        /// <summary>
        /// Needs a captured table; it updates the settings in memory (not on disk) and places the
        /// built report text on the clipboard.
        /// </summary>
        private void CopyOnly()
        {
            if (table == null)
            {
                InfoDialog.Show(
                    "Revit Extract Schedule",
                    "Copy",
                    "Run the selected ECollect, Analyze, or ExportTable capture first.",
                    null,
                    ExportFormat.Json);
                return;
            }

            // A failure while building the text, setting the clipboard or showing the dialog is
            // reported with its message.
            try
            {
                SavePreferences();
                Clipboard.SetText(PolygonReport.BuildReportText(table, presets));
                InfoDialog.Show(
                    "Revit Extract Schedule",
                    "Copied",
                    "The selected schedule was copied in the preset's Excel-ready format.",
                    null,
                    ExportFormat.Text);
            }
            catch (Exception ex)
            {
                InfoDialog.Show(
                    "Revit Extract Schedule",
                    "Copy",
                    ex.Message,
                    null,
                    ExportFormat.Json);
            }
        }

        /// <summary>
        /// Needs a captured table; asks for a target path, writes the table there with the current
        /// settings, and on success opens the written file.
        /// </summary>
        private void SaveFileOnly()
        {
            if (table == null)
            {
                InfoDialog.Show(
                    "Revit Extract Schedule",
                    "Copy",
                    "Run the selected ECollect, Analyze, or ExportTable capture first.",
                    null,
                    ExportFormat.Json);
                return;
            }

            // Settings are updated in memory before the dialog, so they stay updated even if the
            // user cancels.
            SavePreferences();
            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = "Save Preset Table";
                dialog.Filter = "Tab delimited text (*.txt)|*.txt";
                // The default name uses the local time as four-digit year, month and day, an
                // underscore, then 24-hour hours, minutes and seconds.
                dialog.FileName = string.Format(
                    "CW_ScheduleExport_{0:yyyyMMdd_HHmmss}.txt",
                    DateTime.Now);

                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                string detail;
                // detail carries the message for both success and failure, and the matching dialog
                // shows it.
                if (PolygonReport.ExportCsv(
                        table,
                        presets,
                        dialog.FileName,
                        out detail))
                {
                    InfoDialog.Show(
                        "Revit Extract Schedule",
                        "Saved",
                        detail,
                        null,
                        ExportFormat.Text);
                    try
                    {
                        // UseShellExecute opens the file with whatever program the shell has
                        // associated with .txt files; the empty catch keeps a failure here from
                        // hiding the success already reported.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = dialog.FileName,
                            UseShellExecute = true
                        });
                    }
                    catch
                    {
                    }
                }
                else
                {
                    InfoDialog.Show(
                        "Revit Extract Schedule",
                        "Save",
                        detail,
                        null,
                        ExportFormat.Json);
                }
            }
        }

        /// <summary>
        /// Both calls read theme colours at call time, so running them again brings the grid and
        /// preset buttons in line with the current theme.
        /// </summary>
        private void SyncSurfaceMode()
        {
            ConfigureGrid();
            UpdatePresetFieldButtons();
        }

        /// <summary>
        /// Builds one preset button; the preset name is captured by the click handler and passed to
        /// ApplyPreset on each click.
        /// </summary>
        private Button Action(string text, string preset)
        {
            Button button = ThemeManager.CreateButton(
                text,
                ThemeManager.ButtonBackground(),
                ThemeManager.DividerColor(),
                false,
                28);
            button.AutoEllipsis = false;
            button.Padding = new Padding(0);
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.UseCompatibleTextRendering = false;
            button.Click += delegate { ApplyPreset(preset); };
            return button;
        }

        /// <summary>
        /// Builds one output toggle wired to PreferenceChanged; while loading is set, its change
        /// events are ignored.
        /// </summary>
        private CheckBox Toggle(string text)
        {
            CheckBox box = new CheckBox
            {
                Text = text,
                Dock = DockStyle.Fill,
                Font = ThemeManager.BodyFont,
                ForeColor = ThemeManager.TextColor(),
                Margin = new Padding(2, 0, 2, 0)
            };
            box.CheckedChanged += delegate { PreferenceChanged(); };
            return box;
        }

        /// <summary>
        /// Restyles a preset button as highlighted or plain; the highlighted hover colour is the
        /// fill brightened by 14 per channel and capped at 255, and the pressed colour is the fill
        /// darkened by 14 and floored at 0, so a fill of (250, 100, 10) gives hover (255, 114, 24)
        /// and pressed (236, 86, 0).
        /// </summary>
        internal static void StyleButton(Button button, string purpose, bool primary)
        {
            button.Text = purpose;
            Color fill = primary
                ? ThemeManager.AccentColor()
                : ThemeManager.ButtonBackground();
            button.BackColor = fill;
            button.ForeColor = primary
                ? Color.White
                : ThemeManager.TextColor();
            button.FlatAppearance.BorderColor = primary
                ? ThemeManager.AccentLight()
                : ThemeManager.DividerColor();
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.MouseOverBackColor = primary
                ? Color.FromArgb(
                    Math.Min(255, fill.R + 14),
                    Math.Min(255, fill.G + 14),
                    Math.Min(255, fill.B + 14))
                : ThemeManager.IsLightTheme()
                    ? Color.FromArgb(226, 232, 240)
                    : Color.FromArgb(52, 65, 84);
            button.FlatAppearance.MouseDownBackColor = primary
                ? Color.FromArgb(
                    Math.Max(0, fill.R - 14),
                    Math.Max(0, fill.G - 14),
                    Math.Max(0, fill.B - 14))
                : ThemeManager.IsLightTheme()
                    ? Color.FromArgb(203, 213, 225)
                    : Color.FromArgb(30, 38, 50);
            ThemeManager.SetControlRole(
                button,
                primary
                    ? "Capture the Revit schedule and export it"
                    : "Apply this field preset to the Revit schedule");
            // Invalidate forces a repaint so the new colours show at once, even when the mouse is
            // over the button.
            button.Invalidate();
        }
    }
}
