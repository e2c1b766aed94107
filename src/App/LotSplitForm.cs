/*
 * Runs a three-page dialog for splitting a picked lot into sublots. The division page turns the
 * lot's area or front and the chosen mode into a list of LabelBox rows. The layout page drives
 * sheets, tables, labels and reports, and the settings page moves a ConfigLotizarDividir to and
 * from its controls. The shared state is _sublots: RecalculateSublots, the grid edit handler,
 * split, merge and remove rewrite it, RefreshGrid copies it into the grid, and ExecuteSubdivision
 * sends it to LotDivider and replaces it with the drawn result. Most actions need _lot, and
 * several guard flags stop handlers from re-entering each other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using CadTools;
using TORRINOR;
using LayoutSettings = CadTools.LayoutSettings;

namespace App
{
    /// <summary>
    /// Keeps every control in a field so the builders, LoadSettings, ReadSettings and the event
    /// handlers can reach them later. All controls are created once, inside BuildTabs, which the
    /// constructor calls before anything else touches them.
    /// </summary>
    public sealed class LotSplitForm : Form
    {
        /// <summary>
        /// Index of the visible top-level page, 0 to 2, written only through SelectPage. The tab
        /// Paint handlers compare their own index with it to decide which tab to draw as selected.
        /// </summary>
        private int _activePage;
        /// <summary>
        /// Index of the pressed mode button, 0 to 4. Mode 0 shows the count panel, 1 to 3 show the
        /// single value panel, and 4 shows the mixed panel, whose effective mode comes from
        /// _mixedMode instead of this field.
        /// </summary>
        private int _divisionMode;
        /// <summary>
        /// True only after the mixed combo's third entry (index 2) is chosen. RecalculateSublots
        /// reads it only when _divisionMode is 4, so it has no effect in the other modes.
        /// </summary>
        private bool _percentEachMode;
        /// <summary>
        /// Raised while RefreshGrid clears and re-adds rows, so OnGridCellEndEdit ignores any edit
        /// event the rebuild itself raises instead of writing stale cell text back into _sublots.
        /// </summary>
        private bool _refreshingGrid;
        /// <summary>
        /// The count box and the percent box each rewrite the other. While this flag is set, the
        /// second TextChanged handler returns at once, which breaks what would otherwise be an
        /// endless back-and-forth.
        /// </summary>
        private bool _syncingCountPercent;
        /// <summary>
        /// The picked lot. It is null until PickLot succeeds and is replaced by CutLot and
        /// CutLotWithStreet. Throughout the form its Height is treated as the total area and its
        /// Elevation as the total front.
        /// </summary>
        private Boundary _lot;
        /// <summary>
        /// Result of the last successful LotDivider.SubdivideLot. Picking, cutting or clearing sets
        /// it back to null. Its Children feed labelling, both tables, the layout and the report,
        /// which fall back to an empty list while it is null.
        /// </summary>
        private LayoutNode _subdivision;
        private Label _lotInfoLabel;
        private Label _modeTitleLabel;
        private Label _modeDescriptionLabel;
        private Panel _countPanel;
        private TextBox _countTextBox;
        private TextBox _percentTextBox;
        private Panel _valuePanel;
        private Label _valueLabel;
        private TextBox _valueTextBox;
        private Panel _mixedPanel;
        private TextBox _cutValueTextBox;
        private ComboBox _mixedModeCombo;
        private TextBox _mixedValueTextBox;
        private Label _orientationLabel;
        private ComboBox _orientationCombo;
        private ComboBox _repeatCombo;
        private TextBox _prefixTextBox;
        private ComboBox _sequenceCombo;
        private CheckBox _showVerticesCheck;
        private CheckBox _showDistancesCheck;
        private CheckBox _showAreaCheck;
        private CheckBox _keepMatrixCheck;
        /// <summary>
        /// Shows _sublots one row per entry. RefreshGrid always rebuilds the rows from the list,
        /// and user edits reach the list only through OnGridCellEndEdit.
        /// </summary>
        private DataGridView _sublotGrid;
        private Label _gridStatusLabel;
        private Button _splitButton;
        private Button _removeButton;
        private Button _mergeButton;
        private Button _pickLotButton;
        private Button _subdivideButton;
        private Button _clearButton;
        /// <summary>
        /// The last configuration loaded or saved. Before saving, each save path passes
        /// ReadSettings output through LotSplitHelper.NormalizeConfig, so this holds the normalized
        /// copy.
        /// </summary>
        private ConfigLotizarDividir _config;
        /// <summary>
        /// Set while LoadSettings fills the settings controls, so the sheet-type and scale combo
        /// handlers skip UpdateReferenceInfo. LoadSettings calls it once after clearing the flag.
        /// </summary>
        private bool _loadingSettings;
        /// <summary>
        /// Remembered so OnThemeChanged can re-apply the selected styling to the same settings
        /// sub-tab.
        /// </summary>
        private int _settingsTab;
        private TextBox _gridPerimeterTextSizeTextBox;
        private TextBox _gridLocationTextSizeTextBox;
        private Button _gridTextColorButton;
        private Button _gridLineColorButton;
        private ComboBox _gridLineTypeCombo;
        private TextBox _gridLineScaleTextBox;
        private ComboBox _gridPerimeterSpacingCombo;
        private ComboBox _gridLocationSpacingCombo;
        private ComboBox _gridExternalTextCombo;
        private ComboBox _sheetTypeCombo;
        private ComboBox _scaleCombo;
        private Label _referenceInfoLabel;
        private ComboBox _labelStyleCombo;
        private ComboBox _labelFontCombo;
        private CheckBox _labelBoldCheck;
        private CheckBox _labelItalicCheck;
        private TextBox _labelHeightTextBox;
        private Button _labelColorButton;
        /// <summary>
        /// This and the other short color fields hold the color index shown on a color button.
        /// CreateColorButton writes them through setter lambdas, LoadSettings fills them from the
        /// config, and ReadSettings copies them back.
        /// </summary>
        private short _labelColor;
        private TextBox _labelPrefixTextBox;
        private ComboBox _labelSequenceCombo;
        private CheckBox _labelShowAreaCheck;
        private CheckBox _showDistancesSettingCheck;
        private ComboBox _distanceStyleCombo;
        private ComboBox _distanceFontCombo;
        private CheckBox _distanceBoldCheck;
        private CheckBox _distanceItalicCheck;
        private TextBox _distanceHeightTextBox;
        private TextBox _distanceOffsetTextBox;
        private TextBox _distanceSuffixTextBox;
        private Button _distanceColorButton;
        private short _distanceColor;
        private CheckBox _showVerticesSettingCheck;
        private ComboBox _vertexNumberingCombo;
        private TextBox _vertexPrefixTextBox;
        private ComboBox _vertexPositionCombo;
        private ComboBox _vertexStyleCombo;
        private ComboBox _vertexFontCombo;
        private CheckBox _vertexBoldCheck;
        private CheckBox _vertexItalicCheck;
        private TextBox _vertexHeightTextBox;
        private TextBox _vertexOffsetTextBox;
        private Button _vertexColorButton;
        private short _vertexColor;
        private CheckBox _drawMarkCheck;
        private CheckBox _fillMarkCheck;
        private TextBox _markRadiusTextBox;
        private Button _markColorButton;
        private short _markColor;
        private Button _sublotBorderColorButton;
        private short _sublotBorderColor;
        private CheckBox _alternateColorsCheck;
        private TextBox _sublotThicknessTextBox;
        private CheckBox _keepMatrixSettingCheck;
        private Button _matrixColorButton;
        private short _matrixColor;
        private CheckBox _applyHatchCheck;
        private TextBox _hatchPatternTextBox;
        private TextBox _hatchScaleTextBox;
        private TextBox _hatchAngleTextBox;
        private TextBox _hatchTransparencyTextBox;
        private Button _hatchColorButton;
        private short _hatchColor;
        private ComboBox _tableTextStyleCombo;
        private ComboBox _tableFontCombo;
        private TextBox _tableTitleHeightTextBox;
        private TextBox _tableTextHeightTextBox;
        private Button _tableBorderColorButton;
        private short _tableBorderColor;
        private Button _tableTextColorButton;
        private short _tableTextColor;
        private ComboBox _distanceDecimalsCombo;
        private ComboBox _coordinateDecimalsCombo;
        private TextBox _minFrontTextBox;
        private TextBox _minDepthTextBox;
        private TextBox _minAreaTextBox;
        private TextBox _contributionPercentTextBox;
        private CheckBox _relabelCheck;
        private CheckBox _includeSummaryCheck;
        private ComboBox _tableStyleCombo;
        private ComboBox _paperCombo;
        private ComboBox _paperOrientationCombo;
        private ComboBox _scalePresetCombo;
        private TextBox _scaleTextBox;
        private ComboBox _secondaryPresetCombo;
        private TextBox _secondaryScaleTextBox;
        private Label _recommendationLabel;
        private ComboBox _drawingFileCombo;
        private ComboBox _templateSourceCombo;
        private Button _openTemplateButton;
        private CheckBox _openAfterCheck;
        /// <summary>
        /// Set while code writes the scale box or the paper combos itself. It stops the scale
        /// TextChanged handler and the preset handler from asking for a fresh paper recommendation
        /// in the middle of that update.
        /// </summary>
        private bool _syncingScale;
        private TextBox _templateTextBox;
        private TextBox _tagTextBox;
        private TextBox _sourceTextBox;
        private TextBox _aliasTextBox;
        private TextBox _keyTextBox;
        private TextBox _categoryTextBox;
        private TextBox _descriptionTextBox;
        private TextBox _ownerTextBox;
        private ComboBox _modeCombo;
        /// <summary>
        /// Sized for the three top tabs and pages. SelectPage and OnThemeChanged loop exactly three
        /// times, so a fourth page would need all three places changed.
        /// </summary>
        private readonly Panel[] _tabs = new Panel[3];
        private readonly Panel[] _pages = new Panel[3];
        /// <summary>
        /// One button per division mode. SelectMode clamps to 0 to 4, so the array length and that
        /// clamp must match.
        /// </summary>
        private readonly Button[] _modeButtons = new Button[5];
        /// <summary>
        /// Starts at 1, the same value OnMixedModeChanged assigns for the mixed combo's first
        /// entry, so the effective mode is defined before that combo is ever changed.
        /// </summary>
        private int _mixedMode = 1;
        /// <summary>
        /// Working rows for the grid and for SubdivideLot. Left holds area, Right percent, Top
        /// front, and Bottom the value shown in the fifth column. In most modes the last row is the
        /// remainder, marked by IsEnabled.
        /// </summary>
        private readonly List<LabelBox> _sublots = new List<LabelBox>();
        private readonly Button[] _settingsTabButtons = new Button[6];
        private readonly Panel[] _settingsPages = new Panel[6];
        /// <summary>
        /// Defaults that exist only until LoadSettings copies the configured grid colors over them.
        /// </summary>
        private short _gridTextColor = 250;
        private short _gridLineColor = 8;
        /// <summary>
        /// Pairs of display name and file path from TitleBlockDrawer.FindDrawingFiles. Combo items
        /// are added in the same order, which is what lets GetSelectedDrawingPath use the combo's
        /// index directly into this list.
        /// </summary>
        private List<(string, string)> _drawingFiles = new List<(string, string)>();
        /// <summary>
        /// Name returned by the last successful BuildLotLayout. It is passed back into both
        /// BuildLotLayout and RefreshSubdivisionDrawing so later calls can refer to that layout.
        /// </summary>
        private string _lastLayoutName = Resources.ResourceStrings.C();

        /// <summary>
        /// The config is loaded first because BuildTabs seeds the prefix, sequence and checkbox
        /// defaults from it. The controls must exist before LoadSettings fills them. SelectMode and
        /// SelectSettingsTab then apply the initial selection styling, and SelectPage clamps the
        /// requested page into 0 to 2.
        /// </summary>
        public LotSplitForm(int initialPage = 0)
        {
            _config = LotSplitHelper.LoadConfig();
            Text = Resources.ResourceStrings.anV();
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            Size = new Size(790, 740);
            BackColor = ThemeManager.PageBackground();
            ForeColor = ThemeManager.TextColor();
            // Creates every control, so it must run before LoadSettings, which reads and writes
            // those controls with no null checks.
            BuildTabs(_config);
            LoadSettings(_config);
            // With _lot still null, SelectMode only sets panel visibility and texts and does not
            // recalculate sublots.
            SelectMode(0);
            SelectSettingsTab(0);
            SelectPage(initialPage);
            // Hands OnThemeChanged to ThemeManager so a theme switch can re-apply the selection
            // colors set by hand in SelectMode and SelectSettingsTab.
            ThemeManager.RegisterForm(this, OnThemeChanged);
        }

        /// <summary>
        /// Builds the header, the three-tab strip and the page host, then fills each page. The page
        /// host is added first and the header last because WinForms lays out docked controls
        /// starting from the end of the collection. So the header takes the top edge, the tab strip
        /// sits below it, and the page host fills the rest.
        /// </summary>
        private void BuildTabs(ConfigLotizarDividir cfg)
        {
            Panel header = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = ThemeManager.SidebarBackground(), Padding = new Padding(14, 8, 14, 6) };
            Label title = new Label { Text = Resources.ResourceStrings.anv(), Dock = DockStyle.Top, Height = 25, Font = ThemeManager.TitleFont, ForeColor = ThemeManager.TextColor(), TextAlign = ContentAlignment.MiddleLeft };
            Label subtitle = new Label { Text = Resources.ResourceStrings.anW(), Dock = DockStyle.Top, Height = 20, Font = ThemeManager.BodyFont, ForeColor = Color.FromArgb(175, 228, 252), TextAlign = ContentAlignment.MiddleLeft };
            Panel accent = new Panel { Dock = DockStyle.Bottom, Height = 2, BackColor = ThemeManager.IsLightTheme() ? ThemeManager.DividerColor() : ThemeManager.AccentLight() };
            ThemeManager.SetControlRole(title, Resources.ResourceStrings.agg());
            ThemeManager.SetControlRole(subtitle, Resources.ResourceStrings.agH());
            ThemeManager.SetControlRole(accent, Resources.ResourceStrings.agh());
            subtitle.ForeColor = ThemeManager.MutedTextColor();
            header.Controls.Add(subtitle);
            header.Controls.Add(title);
            header.Controls.Add(accent);
            ThemeManager.SetControlRole(header, Resources.ResourceStrings.Sa());

            Panel tabsHost = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = ThemeManager.InsetBackground(), Padding = new Padding(10, 6, 10, 6) };
            ThemeManager.SetControlRole(tabsHost, Resources.ResourceStrings.agi());
            TableLayoutPanel tabsGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = ThemeManager.InsetBackground()
            };
            ThemeManager.SetControlRole(tabsGrid, Resources.ResourceStrings.agi());
            tabsGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            string[] columnNames = { Resources.ResourceStrings.anw(), Resources.ResourceStrings.anX(), Resources.ResourceStrings.anx() };
            // Each pass adds a third-width column and a clickable panel that paints itself as a
            // tab. The outer tabs get no margin on their outside edge.
            for (int i = 0; i < 3; i++)
            {
                // Copied because a C# for-loop variable is shared by every closure. Without this
                // copy, every tab's Click and Paint handlers would see the final value 3.
                int tabIndex = i;
                tabsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
                Panel tabPanel = new Panel
                {
                    Dock = DockStyle.Fill,
                    Cursor = Cursors.Hand,
                    Margin = new Padding(i == 0 ? 0 : 3, 0, i == 2 ? 0 : 3, 0),
                    BackColor = ThemeManager.InsetBackground()
                };
                ThemeManager.SetControlRole(tabPanel, Resources.ResourceStrings.agi());
                tabPanel.Click += delegate { SelectPage(tabIndex); };
                // The tab has no text control of its own: ThemeManager.DrawTabButton paints its
                // caption and selected state from _activePage on every repaint. That is why
                // SelectPage invalidates all three tabs.
                tabPanel.Paint += delegate(object sender, PaintEventArgs e)
                {
                    ThemeManager.DrawTabButton(e.Graphics, tabPanel.ClientRectangle, tabIndex, 3, tabIndex == _activePage, columnNames[tabIndex]);
                };
                _tabs[i] = tabPanel;
                tabsGrid.Controls.Add(tabPanel, i, 0);
            }
            tabsHost.Controls.Add(tabsGrid);

            Panel pageHost = new Panel { Dock = DockStyle.Fill, BackColor = ThemeManager.PageBackground(), Padding = new Padding(8) };
            for (int p = 0; p < 3; p++)
            {
                // Only the first page starts visible; SelectPage later switches visibility.
                _pages[p] = new Panel { Dock = DockStyle.Fill, BackColor = ThemeManager.PageBackground(), Visible = p == 0 };
                pageHost.Controls.Add(_pages[p]);
            }

            // The settings page is built last, and RefreshTextStyles, run when page 2 is selected,
            // needs its style combos to exist.
            BuildDivisionPage(_pages[0], cfg);
            BuildLayoutPage(_pages[1], cfg);
            BuildSettingsPage(_pages[2]);

            Controls.Add(pageHost);
            Controls.Add(tabsHost);
            Controls.Add(header);
            ThemeManager.CreateTitleBar(this, true, false, true);
        }

        /// <summary>
        /// Shows one page and hides the others, then repaints all tabs so the selected look moves.
        /// Opening the settings page re-reads the drawing's text styles and updates the reference
        /// line.
        /// </summary>
        public void SelectPage(int index)
        {
            // Out-of-range requests, including the constructor argument, are pulled into 0 to 2
            // instead of throwing.
            _activePage = Utilities.Clamp(index, 0, 2);
            for (int i = 0; i < 3; i++)
            {
                _pages[i].Visible = (i == _activePage);
                _tabs[i].Invalidate();
            }
            if (_activePage == 2) RefreshTextStyles();
        }

        /// <summary>
        /// Builds the division page: an info strip at the top, a footer of action buttons, a
        /// fixed-width mode list on the left, and on the right the options card above the sublot
        /// grid. Panels are added with fill content first so that the docked strips claim their
        /// edges.
        /// </summary>
        private void BuildDivisionPage(Panel page, ConfigLotizarDividir cfg)
        {
            Panel infoPanel = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = ThemeManager.InfoBackground(), Padding = new Padding(12, 6, 12, 6) };
            _lotInfoLabel = new Label { Text = Resources.ResourceStrings.anY(), Dock = DockStyle.Fill, Font = ThemeManager.ButtonFont, ForeColor = Color.FromArgb(253, 224, 71), TextAlign = ContentAlignment.MiddleLeft };
            infoPanel.Controls.Add(_lotInfoLabel);

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = ThemeManager.CardBackground(), Padding = new Padding(8, 8, 8, 8) };
            TableLayoutPanel footerGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
            footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
            footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22F));
            footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14F));
            footerGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _pickLotButton = ThemeManager.CreateButton(Resources.ResourceStrings.any(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 40);
            _pickLotButton.Click += delegate { PickLot(); };
            _subdivideButton = ThemeManager.CreateButton(Resources.ResourceStrings.anZ(), ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), false, 40);
            // Both arguments are false, so the form hides while the drawing is changed and
            // SubdivideLot is told it is not running in a layout.
            _subdivideButton.Click += delegate { ExecuteSubdivision(false, false); };
            _clearButton = ThemeManager.CreateButton(Resources.ResourceStrings.anz(), Color.FromArgb(153, 27, 27), Color.FromArgb(248, 113, 113), false, 40);
            _clearButton.Image = CreateClearIcon(18);
            _clearButton.ImageAlign = ContentAlignment.MiddleLeft;
            _clearButton.TextImageRelation = TextImageRelation.ImageBeforeText;
            _clearButton.Padding = new Padding(8, 0, 4, 0);
            _clearButton.Click += delegate { ClearLot(); };
            Button closeButton = ThemeManager.CreateButton(Resources.ResourceStrings.agW(), ThemeManager.DangerColor, ThemeManager.DangerHoverColor, false, 40);
            closeButton.Click += delegate { Close(); };
            // Makes Escape press the division page's close button.
            CancelButton = closeButton;
            footerGrid.Controls.Add(_pickLotButton, 0, 0);
            footerGrid.Controls.Add(_subdivideButton, 1, 0);
            footerGrid.Controls.Add(_clearButton, 2, 0);
            footerGrid.Controls.Add(closeButton, 3, 0);
            footer.Controls.Add(footerGrid);

            TableLayoutPanel split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = ThemeManager.PageBackground(), Padding = new Padding(0, 6, 0, 0) };
            // The left column keeps a fixed 245-pixel width for the mode list; the right column
            // takes all remaining width.
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 245F));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            split.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            Panel leftPanel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeManager.CardBackground(), Padding = new Padding(8) };
            Label leftTitle = new Label { Text = Resources.ResourceStrings.aOA(), Dock = DockStyle.Top, Height = 26, Font = ThemeManager.HeadingFont, ForeColor = ThemeManager.AccentLight() };
            string[] modeTitles = { Resources.ResourceStrings.aOa(), Resources.ResourceStrings.aOB(), Resources.ResourceStrings.aOb(), Resources.ResourceStrings.aOC(), Resources.ResourceStrings.aOc() };
            TableLayoutPanel modeGrid = new TableLayoutPanel { Dock = DockStyle.Top, Height = 240, ColumnCount = 1, RowCount = 5, BackColor = ThemeManager.CardBackground() };
            modeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < 5; i++)
            {
                // A per-iteration copy so each mode button's Click handler selects its own mode.
                int pageIndex = i;
                modeGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));
                Button modeButton = new Button { Text = modeTitles[i], Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, Font = ThemeManager.ButtonFont, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 4, 0), Cursor = Cursors.Hand, Margin = new Padding(0, 2, 0, 2) };
                modeButton.Click += delegate { SelectMode(pageIndex); };
                _modeButtons[i] = modeButton;
                modeGrid.Controls.Add(modeButton, 0, i);
            }
            Panel hintPanel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeManager.InfoBackground(), Padding = new Padding(8), Margin = new Padding(0, 8, 0, 0) };
            Label hintLabel = new Label { Text = Resources.ResourceStrings.aOD(), Dock = DockStyle.Fill, Font = ThemeManager.BodyFont, ForeColor = ThemeManager.TextColor(), TextAlign = ContentAlignment.TopLeft };
            hintPanel.Controls.Add(hintLabel);
            leftPanel.Controls.Add(hintPanel);
            leftPanel.Controls.Add(modeGrid);
            leftPanel.Controls.Add(leftTitle);

            Panel rightPanel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeManager.PageBackground(), Padding = new Padding(8, 0, 0, 0) };
            Panel optionsPanel = new Panel { Dock = DockStyle.Top, Height = 260, BackColor = ThemeManager.CardBackground(), Padding = new Padding(10, 8, 10, 6) };
            _modeTitleLabel = new Label { Text = Resources.ResourceStrings.aOd(), Dock = DockStyle.Top, Height = 23, Font = ThemeManager.HeadingFont, ForeColor = ThemeManager.AccentLight() };
            _modeDescriptionLabel = new Label { Text = Resources.ResourceStrings.C(), Dock = DockStyle.Top, Height = 32, Font = ThemeManager.BodyFont, ForeColor = ThemeManager.MutedTextColor() };

            _countPanel = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = ThemeManager.CardBackground() };
            TableLayoutPanel countGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            countGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
            countGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            countGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 135F));
            countGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            countGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
            countGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // The initial text is set when the box is created, before the TextChanged handler is
            // attached, so construction does not trigger count or percent syncing.
            _countTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.XK(), false);
            _countTextBox.TextChanged += delegate { OnCountChanged(); };
            _percentTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.aOE(), false);
            _percentTextBox.TextChanged += delegate { OnPercentChanged(); };
            Button countRecalcButton = ThemeManager.CreateButton(Resources.ResourceStrings.aOe(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 28);
            countRecalcButton.Margin = new Padding(6, 2, 0, 2);
            // The count, value and mixed panels each have their own recalculate button, and all
            // three call the same RecalculateSublots, which reads whichever inputs the current
            // mode uses.
            countRecalcButton.Click += delegate { RecalculateSublots(); };
            countGrid.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aOF(), true), 0, 0);
            countGrid.Controls.Add(_countTextBox, 1, 0);
            Label percentLabel = ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aOf(), true);
            percentLabel.Padding = new Padding(8, 0, 0, 0);
            countGrid.Controls.Add(percentLabel, 2, 0);
            countGrid.Controls.Add(_percentTextBox, 3, 0);
            countGrid.Controls.Add(countRecalcButton, 4, 0);
            _countPanel.Controls.Add(countGrid);

            // The value and mixed panels start hidden; SelectMode decides which of the three input
            // panels is visible.
            _valuePanel = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = ThemeManager.CardBackground(), Visible = false };
            TableLayoutPanel valueGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            valueGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
            valueGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            valueGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
            valueGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _valueLabel = ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aOG(), true);
            _valueTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.aOg(), false);
            Button valueRecalcButton = ThemeManager.CreateButton(Resources.ResourceStrings.aOe(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 28);
            valueRecalcButton.Margin = new Padding(6, 2, 0, 2);
            valueRecalcButton.Click += delegate { RecalculateSublots(); };
            valueGrid.Controls.Add(_valueLabel, 0, 0);
            valueGrid.Controls.Add(_valueTextBox, 1, 0);
            valueGrid.Controls.Add(valueRecalcButton, 2, 0);
            _valuePanel.Controls.Add(valueGrid);

            _mixedPanel = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = ThemeManager.CardBackground(), Visible = false };
            TableLayoutPanel mixedGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 2, BackColor = ThemeManager.CardBackground() };
            mixedGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118F));
            mixedGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58F));
            mixedGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
            mixedGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
            mixedGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            mixedGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            mixedGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            _cutValueTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.aes(), false);
            Button cutButton = ThemeManager.CreateButton(Resources.ResourceStrings.aOH(), ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), false, 28);
            cutButton.Margin = new Padding(5, 2, 2, 2);
            cutButton.Click += delegate { CutLot(); };
            Button cutStreetButton = ThemeManager.CreateButton(Resources.ResourceStrings.aOh(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 28);
            cutStreetButton.Margin = new Padding(2, 2, 2, 2);
            // The two street buttons differ only in the flag passed to
            // LotDivider.DivideLotWithStreet.
            cutStreetButton.Click += delegate { CutLotWithStreet(false); };
            Button cutStreetAltButton = ThemeManager.CreateButton(Resources.ResourceStrings.aOI(), ThemeManager.TealColor(), ThemeManager.GreenColor(), false, 28);
            cutStreetAltButton.Margin = new Padding(2, 2, 0, 2);
            cutStreetAltButton.Click += delegate { CutLotWithStreet(true); };
            mixedGrid.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aOi(), true), 0, 0);
            mixedGrid.Controls.Add(_cutValueTextBox, 1, 0);
            mixedGrid.Controls.Add(cutButton, 2, 0);
            mixedGrid.Controls.Add(cutStreetButton, 3, 0);
            mixedGrid.Controls.Add(cutStreetAltButton, 4, 0);
            _mixedModeCombo = ThemeManager.CreateComboBox(new[] { Resources.ResourceStrings.aOJ(), Resources.ResourceStrings.aOj(), Resources.ResourceStrings.aOK(), Resources.ResourceStrings.aOk(), Resources.ResourceStrings.aOL() });
            // Changing the mixed entry remaps _mixedMode and, when a lot is picked, recomputes the
            // rows at once.
            _mixedModeCombo.SelectedIndexChanged += delegate { OnMixedModeChanged(); };
            _mixedValueTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.aOg(), false);
            Button mixedRecalcButton = ThemeManager.CreateButton(Resources.ResourceStrings.aOe(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 28);
            mixedRecalcButton.Margin = new Padding(4, 2, 0, 2);
            mixedRecalcButton.Click += delegate { RecalculateSublots(); };
            mixedGrid.Controls.Add(_mixedModeCombo, 0, 1);
            // The mode combo spans the first three columns, leaving the last two for its value box
            // and recalculate button.
            mixedGrid.SetColumnSpan(_mixedModeCombo, 3);
            mixedGrid.Controls.Add(_mixedValueTextBox, 3, 1);
            mixedGrid.Controls.Add(mixedRecalcButton, 4, 1);
            _mixedPanel.Controls.Add(mixedGrid);

            TableLayoutPanel optionsGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, BackColor = ThemeManager.CardBackground() };
            optionsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
            optionsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            optionsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            _orientationLabel = ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aOl(), false);
            _orientationCombo = ThemeManager.CreateComboBox(new[] { Resources.ResourceStrings.aOM(), Resources.ResourceStrings.aOm() });
            optionsGrid.Controls.Add(_orientationLabel, 0, 0);
            optionsGrid.Controls.Add(_orientationCombo, 1, 0);
            optionsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            _repeatCombo = ThemeManager.CreateComboBox(new[] { Resources.ResourceStrings.aON(), Resources.ResourceStrings.aOn() });
            // Recalculation is gated on a picked lot because RecalculateSublots shows a warning
            // dialog when _lot is null.
            _repeatCombo.SelectedIndexChanged += delegate { if (_lot != null) RecalculateSublots(); };
            optionsGrid.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aOO(), false), 0, 1);
            optionsGrid.Controls.Add(_repeatCombo, 1, 1);
            optionsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            TableLayoutPanel prefixGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            prefixGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52F));
            prefixGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48F));
            prefixGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _prefixTextBox = ThemeManager.CreateTextBox(cfg.PrefijoDefecto, false);
            _sequenceCombo = ThemeManager.CreateComboBox(new[] { Resources.ResourceStrings.aOo(), Resources.ResourceStrings.aOP() });
            // The sequence combo's second entry means letters, matching GetSublotName, which calls
            // IndexToLetters only for index 1.
            _sequenceCombo.SelectedIndex = cfg.UsarLetrasDefecto ? 1 : 0;
            prefixGrid.Controls.Add(_prefixTextBox, 0, 0);
            prefixGrid.Controls.Add(_sequenceCombo, 1, 0);
            optionsGrid.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aOp(), false), 0, 2);
            optionsGrid.Controls.Add(prefixGrid, 1, 2);
            optionsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
            TableLayoutPanel checksGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            checksGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            checksGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23F));
            checksGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26F));
            checksGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26F));
            checksGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // These four division-page checkboxes start from the config and are overwritten again
            // by SaveSettings. ExecuteSubdivision reads them into LayerOptions.
            _showVerticesCheck = CreateCheckBox(Resources.ResourceStrings.ald(), cfg.MostrarVerticesAbc);
            _showDistancesCheck = CreateCheckBox(Resources.ResourceStrings.aOQ(), cfg.MostrarDistanciasLotes);
            _showAreaCheck = CreateCheckBox(Resources.ResourceStrings.aOq(), cfg.MostrarAreaYPerimetro);
            _keepMatrixCheck = CreateCheckBox(Resources.ResourceStrings.aOR(), cfg.ConservarMatrizDefecto);
            checksGrid.Controls.Add(_showVerticesCheck, 0, 0);
            checksGrid.Controls.Add(_showDistancesCheck, 1, 0);
            checksGrid.Controls.Add(_showAreaCheck, 2, 0);
            checksGrid.Controls.Add(_keepMatrixCheck, 3, 0);
            optionsGrid.Controls.Add(checksGrid, 0, 3);
            optionsGrid.SetColumnSpan(checksGrid, 2);

            // Added in reverse visual order so the title docks topmost and the options grid fills
            // what is left below the input panels.
            optionsPanel.Controls.Add(optionsGrid);
            optionsPanel.Controls.Add(_mixedPanel);
            optionsPanel.Controls.Add(_valuePanel);
            optionsPanel.Controls.Add(_countPanel);
            optionsPanel.Controls.Add(_modeDescriptionLabel);
            optionsPanel.Controls.Add(_modeTitleLabel);

            Panel gridPanel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeManager.CardBackground(), Padding = new Padding(10, 6, 10, 8), Margin = new Padding(0, 6, 0, 0) };
            Panel gridHeader = new Panel { Dock = DockStyle.Top, Height = 32, BackColor = ThemeManager.CardBackground() };
            _gridStatusLabel = new Label { Text = Resources.ResourceStrings.aOr(), Dock = DockStyle.Fill, Font = ThemeManager.ButtonFont, ForeColor = ThemeManager.AccentLight(), TextAlign = ContentAlignment.MiddleLeft };
            _mergeButton = ThemeManager.CreateButton(Resources.ResourceStrings.aOS(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 26);
            _mergeButton.Dock = DockStyle.Right;
            _mergeButton.Width = 112;
            _mergeButton.Enabled = false;
            _mergeButton.Click += delegate { MergeSublots(); };
            _removeButton = ThemeManager.CreateButton(Resources.ResourceStrings.all(), ThemeManager.InputBackground(), ThemeManager.DividerColor(), false, 26);
            _removeButton.Dock = DockStyle.Right;
            _removeButton.Width = 74;
            _removeButton.Enabled = false;
            _removeButton.Click += delegate { RemoveSublot(); };
            _splitButton = ThemeManager.CreateButton(Resources.ResourceStrings.aMz(), ThemeManager.TealColor(), ThemeManager.GreenColor(), false, 26);
            _splitButton.Dock = DockStyle.Right;
            _splitButton.Width = 68;
            _splitButton.Enabled = false;
            _splitButton.Click += delegate { SplitLastSublot(); };
            gridHeader.Controls.Add(_gridStatusLabel);
            gridHeader.Controls.Add(_mergeButton);
            gridHeader.Controls.Add(_splitButton);
            gridHeader.Controls.Add(_removeButton);

            // Users cannot add or delete rows directly; the row count changes only through the
            // split, remove and merge buttons or a recalculation. EditOnEnter starts editing as
            // soon as a cell gets focus.
            _sublotGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                EditMode = DataGridViewEditMode.EditOnEnter,
                BackgroundColor = ThemeManager.PageBackground(),
                GridColor = ThemeManager.DividerColor(),
                BorderStyle = BorderStyle.FixedSingle,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 28
            };
            _sublotGrid.ColumnHeadersDefaultCellStyle.BackColor = ThemeManager.SidebarBackground();
            _sublotGrid.ColumnHeadersDefaultCellStyle.ForeColor = ThemeManager.TextColor();
            _sublotGrid.ColumnHeadersDefaultCellStyle.Font = ThemeManager.ButtonFont;
            _sublotGrid.DefaultCellStyle.BackColor = ThemeManager.CardBackground();
            _sublotGrid.DefaultCellStyle.ForeColor = ThemeManager.TextColor();
            _sublotGrid.DefaultCellStyle.Font = ThemeManager.InputFont;
            // Cells are looked up later by these column names. RefreshGrid and OnGridCellEndEdit
            // call the same resource methods, so the names must stay identical in all three
            // places.
            _sublotGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.ResourceStrings.aOs(), HeaderText = Resources.ResourceStrings.aOT(), FillWeight = 23 });
            _sublotGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.ResourceStrings.aOt(), HeaderText = Resources.ResourceStrings.aOU(), FillWeight = 20 });
            _sublotGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.ResourceStrings.aOu(), HeaderText = Resources.ResourceStrings.aOV(), FillWeight = 18 });
            _sublotGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.ResourceStrings.aOv(), HeaderText = Resources.ResourceStrings.aOW(), FillWeight = 15 });
            // The last two columns are display-only; the status column is rebuilt from mode and
            // IsEnabled on every refresh.
            _sublotGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.ResourceStrings.aOw(), HeaderText = Resources.ResourceStrings.aOX(), FillWeight = 13, ReadOnly = true });
            _sublotGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.ResourceStrings.aOx(), HeaderText = Resources.ResourceStrings.aOY(), FillWeight = 11, ReadOnly = true });
            _sublotGrid.CellEndEdit += OnGridCellEndEdit;
            // Formatting or parse errors inside the grid are dropped instead of raising an
            // exception dialog. The value checks happen in OnGridCellEndEdit.
            _sublotGrid.DataError += delegate(object sender, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
            gridPanel.Controls.Add(_sublotGrid);
            gridPanel.Controls.Add(gridHeader);

            rightPanel.Controls.Add(gridPanel);
            rightPanel.Controls.Add(optionsPanel);
            split.Controls.Add(leftPanel, 0, 0);
            split.Controls.Add(rightPanel, 1, 0);
            page.Controls.Add(split);
            page.Controls.Add(footer);
            page.Controls.Add(infoPanel);
        }

        /// <summary>
        /// Mirrors a typed count into the percent box as an equal share. Example: count 3 gives
        /// Math.Round(33.333…, 2) = 33.33. Input that is not an integer or lies outside 2 to 200
        /// leaves the percent box alone.
        /// </summary>
        private void OnCountChanged()
        {
            if (_syncingCountPercent) return;
            int count;
            if (!int.TryParse(_countTextBox.Text.Trim().Replace(',', '.'), out count) || count < 2 || count > 200) return;
            _syncingCountPercent = true;
            try
            {
                // The percent box's own handler fires from this assignment but returns at once
                // because _syncingCountPercent is set, so the typed count is never rewritten.
                double percent = Math.Round(100d / count, 2);
                _percentTextBox.Text = percent.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
            }
            finally
            {
                _syncingCountPercent = false;
            }
            // Runs after the flag is cleared and only in count mode, since the other modes ignore
            // these two boxes.
            if (_lot != null && _divisionMode == 0) RecalculateSublots();
        }

        /// <summary>
        /// Turns a per-piece percentage into a piece count. Values at or below 0.1 or at or above
        /// 100 are ignored.
        /// </summary>
        private void OnPercentChanged()
        {
            if (_syncingCountPercent) return;
            double percent;
            if (!double.TryParse(_percentTextBox.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out percent) || percent <= 0.1 || percent >= 100d) return;
            _syncingCountPercent = true;
            try
            {
                // A quotient within 0.02 of a whole number is taken as that number. Otherwise the
                // count is one more than its floor, to leave room for a remainder piece. Example:
                // 25 gives exactly 4. 33.33 gives 3.0003, so 3. 30 gives 3.33, so floor 3 plus 1
                // is 4. The result is clamped to 2 to 200.
                double exact = 100d / percent;
                int rounded = (int)Math.Round(exact);
                int count = Math.Abs(exact - rounded) < 0.02 ? Utilities.Clamp(rounded, 2, 200) : Utilities.Clamp((int)Math.Floor(exact) + 1, 2, 200);
                // The count handler returns early under the flag, so the percent the user typed
                // stays as typed; RecalculateSublots reads it and may make unequal pieces.
                _countTextBox.Text = count.ToString(CultureInfo.InvariantCulture);
            }
            finally
            {
                _syncingCountPercent = false;
            }
            if (_lot != null && _divisionMode == 0) RecalculateSublots();
        }

        /// <summary>
        /// Builds the settings page: a reference strip for sheet type and scale, a six-button
        /// sub-tab bar, six scrollable sub-pages, and a footer with save actions.
        /// </summary>
        private void BuildSettingsPage(Panel page)
        {
            Panel referencePanel = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = ThemeManager.ControlBackground, Padding = new Padding(12, 7, 12, 7) };
            TableLayoutPanel referenceGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 2, BackColor = ThemeManager.ControlBackground };
            referenceGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118F));
            referenceGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105F));
            referenceGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112F));
            referenceGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            referenceGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 245F));
            referenceGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            referenceGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // Sheet-type and scale changes refresh the reference line, except while LoadSettings
            // is filling the controls.
            _sheetTypeCombo = ThemeManager.CreateComboBox(StandardsManager.StyleTypeNames);
            _sheetTypeCombo.SelectedIndexChanged += delegate { if (!_loadingSettings) UpdateReferenceInfo(); };
            _scaleCombo = ThemeManager.CreateComboBox(Array.Empty<string>());
            // The scale combo lists StandardsManager.StandardScales in order. UpdateReferenceInfo,
            // ApplyReferenceSizes, LoadSettings and ReadSettings all rely on combo index equalling
            // array index.
            foreach (double scale in StandardsManager.StandardScales)
            {
                _scaleCombo.Items.Add(string.Format(Resources.ResourceStrings.aOy(), scale));
            }
            // Needs at least five standard scales, because setting index 4 on a shorter list
            // throws.
            _scaleCombo.SelectedIndex = 4;
            _scaleCombo.SelectedIndexChanged += delegate { if (!_loadingSettings) UpdateReferenceInfo(); };
            Button applySizesButton = ThemeManager.CreateButton(Resources.ResourceStrings.aOZ(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 32);
            applySizesButton.Margin = new Padding(8, 1, 0, 1);
            applySizesButton.Click += delegate { ApplyReferenceSizes(); };
            _referenceInfoLabel = new Label { Text = Resources.ResourceStrings.C(), Dock = DockStyle.Fill, Font = ThemeManager.BodyFont, ForeColor = ThemeManager.SecondaryTextColor(), TextAlign = ContentAlignment.MiddleLeft };
            referenceGrid.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aOz(), true), 0, 0);
            referenceGrid.Controls.Add(_sheetTypeCombo, 1, 0);
            referenceGrid.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aoA(), true), 2, 0);
            referenceGrid.Controls.Add(_scaleCombo, 3, 0);
            referenceGrid.Controls.Add(applySizesButton, 4, 0);
            referenceGrid.Controls.Add(_referenceInfoLabel, 0, 1);
            referenceGrid.SetColumnSpan(_referenceInfoLabel, 5);
            referencePanel.Controls.Add(referenceGrid);

            Panel tabsPanel = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = ThemeManager.CardBackground(), Padding = new Padding(8, 4, 8, 4) };
            TableLayoutPanel tabsGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            string[] tabTitles = { Resources.ResourceStrings.aoa(), Resources.ResourceStrings.aOQ(), Resources.ResourceStrings.ald(), Resources.ResourceStrings.aoB(), Resources.ResourceStrings.aob(), Resources.ResourceStrings.aoC() };
            // Icon ids per sub-tab. SelectSettingsTab repeats the same array to redraw icons, so
            // both copies must stay in step.
            int[] iconIds = { 4, 0, 1, 3, 5, 6 };
            for (int i = 0; i < 6; i++)
            {
                int modeIndex = i;
                tabsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.66F));
                Button tabButton = ThemeManager.CreateButton(tabTitles[i], ThemeManager.ToolbarBackground(), ThemeManager.DividerColor(), false, 30);
                tabButton.AutoEllipsis = false;
                tabButton.Image = ThemeManager.CreateIcon(iconIds[i], i == 0);
                tabButton.ImageAlign = ContentAlignment.MiddleLeft;
                tabButton.TextAlign = ContentAlignment.MiddleCenter;
                tabButton.TextImageRelation = TextImageRelation.ImageBeforeText;
                tabButton.Padding = new Padding(5, 0, 3, 0);
                tabButton.Margin = new Padding(2, 0, 2, 0);
                tabButton.Click += delegate { SelectSettingsTab(modeIndex); };
                _settingsTabButtons[i] = tabButton;
                tabsGrid.Controls.Add(tabButton, i, 0);
            }
            tabsPanel.Controls.Add(tabsGrid);

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = ThemeManager.CardBackground(), Padding = new Padding(10, 8, 10, 8) };
            TableLayoutPanel footerGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46F));
            footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
            footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22F));
            footerGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Button saveApplyButton = ThemeManager.CreateButton(Resources.ResourceStrings.aoc(), ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), true, 38);
            // Saves and then also applies: text styles, layout grid, re-subdivision or a summary
            // dialog. The middle button only saves.
            saveApplyButton.Click += delegate { SaveSettings(); };
            Button saveButton = ThemeManager.CreateButton(Resources.ResourceStrings.aoD(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 38);
            // Saves the normalized config and confirms. It skips the drawing updates that
            // SaveSettings performs.
            saveButton.Click += delegate
            {
                _config = LotSplitHelper.NormalizeConfig(ReadSettings());
                LotSplitHelper.SaveConfig(_config);
                InfoDialog.Show(Resources.ResourceStrings.aqX(), Resources.ResourceStrings.agu(), Resources.ResourceStrings.aqx(), null, ExportFormat.Text);
            };
            Button closeButton = ThemeManager.CreateButton(Resources.ResourceStrings.agW(), ThemeManager.DangerColor, ThemeManager.DangerHoverColor, false, 38);
            closeButton.Click += delegate { Close(); };
            footerGrid.Controls.Add(saveApplyButton, 0, 0);
            footerGrid.Controls.Add(saveButton, 1, 0);
            footerGrid.Controls.Add(closeButton, 2, 0);
            footer.Controls.Add(footerGrid);

            Panel content = new Panel { Dock = DockStyle.Fill, BackColor = ThemeManager.PageBackground(), Padding = new Padding(6, 8, 6, 6) };
            // Text style names are read once here for all four style combos. Later changes in the
            // drawing are picked up by RefreshTextStyles.
            List<string> textStyles = StandardsManager.GetTextStyleNames();
            for (int i = 0; i < 6; i++)
            {
                _settingsPages[i] = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ThemeManager.PageBackground(), Visible = i == 0 };
                content.Controls.Add(_settingsPages[i]);
            }
            BuildLabelSettings(_settingsPages[0], textStyles);
            BuildDistanceSettings(_settingsPages[1], textStyles);
            BuildVertexSettings(_settingsPages[2], textStyles);
            BuildSublotSettings(_settingsPages[3]);
            BuildTableSettings(_settingsPages[4], textStyles);
            BuildGridSettings(_settingsPages[5]);
            page.Controls.Add(content);
            page.Controls.Add(footer);
            page.Controls.Add(tabsPanel);
            page.Controls.Add(referencePanel);
        }

        /// <summary>
        /// Shows one settings sub-page and restyles every sub-tab button. Selected buttons get the
        /// accent color, a 2-pixel border and the highlighted icon. Indexes outside 0 to 5 are
        /// clamped.
        /// </summary>
        private void SelectSettingsTab(int index)
        {
            int[] iconIds = { 4, 0, 1, 3, 5, 6 };
            _settingsTab = Utilities.Clamp(index, 0, 5);
            for (int i = 0; i < 6; i++)
            {
                bool selected = i == _settingsTab;
                _settingsPages[i].Visible = selected;
                _settingsTabButtons[i].BackColor = selected ? ThemeManager.AccentColor() : ThemeManager.ButtonBackground();
                _settingsTabButtons[i].ForeColor = selected ? Color.White : ThemeManager.TextColor();
                _settingsTabButtons[i].FlatAppearance.BorderColor = selected ? ThemeManager.AccentLight() : ThemeManager.DividerColor();
                _settingsTabButtons[i].FlatAppearance.BorderSize = selected ? 2 : 1;
                _settingsTabButtons[i].Image = ThemeManager.CreateIcon(iconIds[i], selected);
                ThemeManager.SetControlRole(_settingsTabButtons[i], selected ? Resources.ResourceStrings.agO() : Resources.ResourceStrings.agq());
                _settingsTabButtons[i].Invalidate();
            }
        }

        /// <summary>
        /// Builds the eight-row label section. Each of the six section builders follows the same
        /// pattern: a section panel, a fixed-row grid from CreateGrid, and AddRow calls with
        /// consecutive row indexes that must stay below the grid's row count.
        /// </summary>
        private void BuildLabelSettings(Panel page, List<string> textStyles)
        {
            TableLayoutPanel content;
            Panel section = ThemeManager.CreateSectionPanel(Resources.ResourceStrings.aod(), out content);
            content.ColumnCount = 1;
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            TableLayoutPanel grid = CreateGrid(8);
            _labelStyleCombo = CreateStyleCombo(textStyles);
            _labelFontCombo = CreateStyleCombo(StandardsManager.GetFontNames());
            _labelBoldCheck = CreateCheckBox(Resources.ResourceStrings.aoE(), true);
            _labelItalicCheck = CreateCheckBox(Resources.ResourceStrings.aoe(), false);
            _labelHeightTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.aoF(), false);
            _labelColorButton = CreateColorButton(() => _labelColor, value => _labelColor = value);
            _labelPrefixTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.gy(), false);
            _labelSequenceCombo = ThemeManager.CreateComboBox(new[] { Resources.ResourceStrings.aOo(), Resources.ResourceStrings.aOP() });
            _labelShowAreaCheck = CreateCheckBox(Resources.ResourceStrings.aof(), true);
            AddRow(grid, 0, Resources.ResourceStrings.aoG(), CreateStylePicker(_labelStyleCombo));
            AddRow(grid, 1, Resources.ResourceStrings.aog(), _labelFontCombo);
            AddRow(grid, 2, Resources.ResourceStrings.aoH(), PairChecks(_labelBoldCheck, _labelItalicCheck));
            AddRow(grid, 3, Resources.ResourceStrings.aoh(), _labelHeightTextBox);
            AddRow(grid, 4, Resources.ResourceStrings.aoI(), _labelColorButton);
            AddRow(grid, 5, Resources.ResourceStrings.aoi(), _labelPrefixTextBox);
            AddRow(grid, 6, Resources.ResourceStrings.aoJ(), _labelSequenceCombo);
            AddRow(grid, 7, Resources.ResourceStrings.aoj(), _labelShowAreaCheck);
            content.Controls.Add(grid, 0, 0);
            page.Controls.Add(section);
        }

        /// <summary>
        /// Builds the distance-text rows: visibility, style, font, weight, height, offset, suffix
        /// and color.
        /// </summary>
        private void BuildDistanceSettings(Panel page, List<string> textStyles)
        {
            TableLayoutPanel content;
            Panel section = ThemeManager.CreateSectionPanel(Resources.ResourceStrings.aoK(), out content);
            content.ColumnCount = 1;
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            TableLayoutPanel grid = CreateGrid(8);
            _showDistancesSettingCheck = CreateCheckBox(Resources.ResourceStrings.aok(), true);
            _distanceStyleCombo = CreateStyleCombo(textStyles);
            _distanceFontCombo = CreateStyleCombo(StandardsManager.GetFontNames());
            _distanceBoldCheck = CreateCheckBox(Resources.ResourceStrings.aoE(), false);
            _distanceItalicCheck = CreateCheckBox(Resources.ResourceStrings.aoe(), false);
            _distanceHeightTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.RP(), false);
            _distanceOffsetTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.aoL(), false);
            _distanceSuffixTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.Gh(), false);
            _distanceColorButton = CreateColorButton(() => _distanceColor, value => _distanceColor = value);
            AddRow(grid, 0, Resources.ResourceStrings.aol(), _showDistancesSettingCheck);
            AddRow(grid, 1, Resources.ResourceStrings.aoM(), CreateStylePicker(_distanceStyleCombo));
            AddRow(grid, 2, Resources.ResourceStrings.aom(), _distanceFontCombo);
            AddRow(grid, 3, Resources.ResourceStrings.aoH(), PairChecks(_distanceBoldCheck, _distanceItalicCheck));
            AddRow(grid, 4, Resources.ResourceStrings.aoN(), _distanceHeightTextBox);
            AddRow(grid, 5, Resources.ResourceStrings.aon(), _distanceOffsetTextBox);
            AddRow(grid, 6, Resources.ResourceStrings.aoO(), _distanceSuffixTextBox);
            AddRow(grid, 7, Resources.ResourceStrings.aoo(), _distanceColorButton);
            content.Controls.Add(grid, 0, 0);
            page.Controls.Add(section);
        }

        /// <summary>
        /// Builds the twelve vertex rows, including the numbering mode that enables the prefix box
        /// and the mark options that pair the radius with a color button.
        /// </summary>
        private void BuildVertexSettings(Panel page, List<string> textStyles)
        {
            TableLayoutPanel content;
            Panel section = ThemeManager.CreateSectionPanel(Resources.ResourceStrings.aoP(), out content);
            content.ColumnCount = 1;
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            TableLayoutPanel grid = CreateGrid(12);
            _showVerticesSettingCheck = CreateCheckBox(Resources.ResourceStrings.aop(), true);
            _vertexNumberingCombo = ThemeManager.CreateComboBox(new[] { Resources.ResourceStrings.aoQ(), Resources.ResourceStrings.aoq() });
            // The handler reads _vertexPrefixTextBox when it fires, and by then the next statement
            // has created it. The prefix is editable only for the second numbering entry.
            _vertexNumberingCombo.SelectedIndexChanged += delegate { _vertexPrefixTextBox.Enabled = _vertexNumberingCombo.SelectedIndex == 1; };
            _vertexPrefixTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.gz(), false);
            _vertexPositionCombo = ThemeManager.CreateComboBox(new[] { Resources.ResourceStrings.aoR(), Resources.ResourceStrings.aor() });
            _vertexStyleCombo = CreateStyleCombo(textStyles);
            _vertexFontCombo = CreateStyleCombo(StandardsManager.GetFontNames());
            _vertexBoldCheck = CreateCheckBox(Resources.ResourceStrings.aoE(), true);
            _vertexItalicCheck = CreateCheckBox(Resources.ResourceStrings.aoe(), false);
            _vertexHeightTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.Rp(), false);
            _vertexOffsetTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.aoS(), false);
            _vertexColorButton = CreateColorButton(() => _vertexColor, value => _vertexColor = value);
            _drawMarkCheck = CreateCheckBox(Resources.ResourceStrings.aos(), true);
            _fillMarkCheck = CreateCheckBox(Resources.ResourceStrings.aoT(), true);
            _markRadiusTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.aot(), false);
            _markColorButton = CreateColorButton(() => _markColor, value => _markColor = value);
            AddRow(grid, 0, Resources.ResourceStrings.aoU(), _showVerticesSettingCheck);
            AddRow(grid, 1, Resources.ResourceStrings.aou(), _vertexNumberingCombo);
            AddRow(grid, 2, Resources.ResourceStrings.aoV(), _vertexPrefixTextBox);
            AddRow(grid, 3, Resources.ResourceStrings.aov(), _vertexPositionCombo);
            AddRow(grid, 4, Resources.ResourceStrings.aoW(), CreateStylePicker(_vertexStyleCombo));
            AddRow(grid, 5, Resources.ResourceStrings.aow(), _vertexFontCombo);
            AddRow(grid, 6, Resources.ResourceStrings.aoH(), PairChecks(_vertexBoldCheck, _vertexItalicCheck));
            AddRow(grid, 7, Resources.ResourceStrings.aoX(), _vertexHeightTextBox);
            AddRow(grid, 8, Resources.ResourceStrings.aox(), _vertexOffsetTextBox);
            AddRow(grid, 9, Resources.ResourceStrings.aoY(), _vertexColorButton);
            AddRow(grid, 10, Resources.ResourceStrings.aoy(), PairChecks(_drawMarkCheck, _fillMarkCheck));
            AddRow(grid, 11, Resources.ResourceStrings.aoZ(), PairControls(_markRadiusTextBox, _markColorButton));
            content.Controls.Add(grid, 0, 0);
            page.Controls.Add(section);
        }

        /// <summary>
        /// Builds the sublot drawing rows: border color, alternate colors, thickness, keep-matrix
        /// and its color, and the hatch options.
        /// </summary>
        private void BuildSublotSettings(Panel page)
        {
            TableLayoutPanel content;
            Panel section = ThemeManager.CreateSectionPanel(Resources.ResourceStrings.aoz(), out content);
            content.ColumnCount = 1;
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            TableLayoutPanel grid = CreateGrid(11);
            _sublotBorderColorButton = CreateColorButton(() => _sublotBorderColor, value => _sublotBorderColor = value);
            _alternateColorsCheck = CreateCheckBox(Resources.ResourceStrings.aPA(), false);
            _sublotThicknessTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.aPa(), false);
            _keepMatrixSettingCheck = CreateCheckBox(Resources.ResourceStrings.aPB(), true);
            _matrixColorButton = CreateColorButton(() => _matrixColor, value => _matrixColor = value);
            _applyHatchCheck = CreateCheckBox(Resources.ResourceStrings.aPb(), false);
            TableLayoutPanel patternGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            patternGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48F));
            patternGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52F));
            patternGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _hatchPatternTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.Ha(), false);
            Button patternButton = ThemeManager.CreateButton(Resources.ResourceStrings.aPC(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 30);
            patternButton.Margin = new Padding(6, 2, 0, 2);
            // Opens the pattern picker seeded with the current text and copies back its key only
            // when the user confirms with OK.
            patternButton.Click += delegate
            {
                using (PatternPickerForm picker = new PatternPickerForm(_hatchPatternTextBox.Text))
                {
                    if (picker.ShowDialog() == DialogResult.OK)
                    {
                        _hatchPatternTextBox.Text = picker.PickerKey;
                    }
                }
            };
            patternGrid.Controls.Add(_hatchPatternTextBox, 0, 0);
            patternGrid.Controls.Add(patternButton, 1, 0);
            _hatchScaleTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.Ch(), false);
            _hatchAngleTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.aPc(), false);
            _hatchTransparencyTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.YA(), false);
            _hatchColorButton = CreateColorButton(() => _hatchColor, value => _hatchColor = value);
            AddRow(grid, 0, Resources.ResourceStrings.aPD(), _sublotBorderColorButton);
            AddRow(grid, 1, Resources.ResourceStrings.aPd(), _alternateColorsCheck);
            AddRow(grid, 2, Resources.ResourceStrings.aPE(), _sublotThicknessTextBox);
            AddRow(grid, 3, Resources.ResourceStrings.aPe(), _keepMatrixSettingCheck);
            AddRow(grid, 4, Resources.ResourceStrings.aPF(), _matrixColorButton);
            AddRow(grid, 5, Resources.ResourceStrings.aPf(), _applyHatchCheck);
            AddRow(grid, 6, Resources.ResourceStrings.aPG(), patternGrid);
            AddRow(grid, 7, Resources.ResourceStrings.aPg(), _hatchScaleTextBox);
            AddRow(grid, 8, Resources.ResourceStrings.aPH(), _hatchAngleTextBox);
            AddRow(grid, 9, Resources.ResourceStrings.aPh(), _hatchTransparencyTextBox);
            AddRow(grid, 10, Resources.ResourceStrings.aPI(), _hatchColorButton);
            content.Controls.Add(grid, 0, 0);
            page.Controls.Add(section);
        }

        /// <summary>
        /// Builds the table rows together with decimal places and the minimum front, depth, area
        /// and contribution values.
        /// </summary>
        private void BuildTableSettings(Panel page, List<string> textStyles)
        {
            TableLayoutPanel content;
            Panel section = ThemeManager.CreateSectionPanel(Resources.ResourceStrings.aPi(), out content);
            content.ColumnCount = 1;
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            TableLayoutPanel grid = CreateGrid(11);
            _tableTextStyleCombo = CreateStyleCombo(textStyles);
            _tableFontCombo = CreateStyleCombo(StandardsManager.GetFontNames());
            _tableTitleHeightTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.aoF(), false);
            _tableTextHeightTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.RP(), false);
            _tableBorderColorButton = CreateColorButton(() => _tableBorderColor, value => _tableBorderColor = value);
            _tableTextColorButton = CreateColorButton(() => _tableTextColor, value => _tableTextColor = value);
            // The distance-decimals combo stores decimals minus 1 as its index. LoadSettings and
            // ReadSettings apply the same offset, so the order of these four entries encodes the
            // value.
            _distanceDecimalsCombo = ThemeManager.CreateComboBox(new[] { Resources.ResourceStrings.aPJ(), Resources.ResourceStrings.aPj(), Resources.ResourceStrings.aPK(), Resources.ResourceStrings.aPk() });
            // The coordinate-decimals combo uses an offset of 2 instead, so index 0 stands for two
            // decimals.
            _coordinateDecimalsCombo = ThemeManager.CreateComboBox(new[] { Resources.ResourceStrings.aPj(), Resources.ResourceStrings.aPK(), Resources.ResourceStrings.aPk(), Resources.ResourceStrings.aPL() });
            _minFrontTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.aPl(), false);
            _minDepthTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.aPM(), false);
            _minAreaTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.aPm(), false);
            _contributionPercentTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.aPN(), false);
            AddRow(grid, 0, Resources.ResourceStrings.aPn(), CreateStylePicker(_tableTextStyleCombo));
            AddRow(grid, 1, Resources.ResourceStrings.aPO(), _tableFontCombo);
            AddRow(grid, 2, Resources.ResourceStrings.aPo(), _tableTitleHeightTextBox);
            AddRow(grid, 3, Resources.ResourceStrings.aPP(), _tableTextHeightTextBox);
            AddRow(grid, 4, Resources.ResourceStrings.aPp(), _tableBorderColorButton);
            AddRow(grid, 5, Resources.ResourceStrings.aPQ(), _tableTextColorButton);
            AddRow(grid, 6, Resources.ResourceStrings.aPq(), _distanceDecimalsCombo);
            AddRow(grid, 7, Resources.ResourceStrings.aPR(), _coordinateDecimalsCombo);
            AddRow(grid, 8, Resources.ResourceStrings.aPr(), PairTextBoxes(_minFrontTextBox, _minDepthTextBox));
            AddRow(grid, 9, Resources.ResourceStrings.aPS(), _minAreaTextBox);
            AddRow(grid, 10, Resources.ResourceStrings.aPs(), _contributionPercentTextBox);
            content.Controls.Add(grid, 0, 0);
            page.Controls.Add(section);
        }

        /// <summary>
        /// Builds the layout grid section and its apply button.
        /// </summary>
        private void BuildGridSettings(Panel page)
        {
            TableLayoutPanel content;
            Panel section = ThemeManager.CreateSectionPanel(Resources.ResourceStrings.aPT(), out content);
            content.ColumnCount = 1;
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            TableLayoutPanel grid = CreateGrid(10);
            _gridPerimeterTextSizeTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.aPt(), false);
            _gridLocationTextSizeTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.aPU(), false);
            _gridTextColorButton = CreateColorButton(() => _gridTextColor, value => _gridTextColor = value);
            _gridLineColorButton = CreateColorButton(() => _gridLineColor, value => _gridLineColor = value);
            // LoadSettings selects the configured line type only when it is one of these four
            // entries and otherwise falls back to the first.
            _gridLineTypeCombo = ThemeManager.CreateComboBox(new[] { Resources.ResourceStrings.HC(), Resources.ResourceStrings.sQ(), Resources.ResourceStrings.aPu(), Resources.ResourceStrings.aPV() });
            _gridLineScaleTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.aPv(), false);
            // The three spacing entries map to factors 0.025, 0.05 and 0.1 in ReadSettings.
            // LoadSettings buckets stored factors back using cut-offs at 0.035 and 0.08.
            _gridPerimeterSpacingCombo = ThemeManager.CreateComboBox(new[] { Resources.ResourceStrings.aPW(), Resources.ResourceStrings.aPw(), Resources.ResourceStrings.aPX() });
            _gridLocationSpacingCombo = ThemeManager.CreateComboBox(new[] { Resources.ResourceStrings.aPW(), Resources.ResourceStrings.aPw(), Resources.ResourceStrings.aPX() });
            _gridExternalTextCombo = ThemeManager.CreateComboBox(new[] { Resources.ResourceStrings.aPx(), Resources.ResourceStrings.aPY() });
            Button applyGridButton = ThemeManager.CreateButton(Resources.ResourceStrings.aPy(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 30);
            // Saves the current settings, then applies the grid to viewports. The dialog shows the
            // success or failure wording depending on whether any viewport was updated.
            applyGridButton.Click += delegate
            {
                _config = LotSplitHelper.NormalizeConfig(ReadSettings());
                LotSplitHelper.SaveConfig(_config);
                string message;
                int updated = GridDrawing.ApplyGridToViewports(_config.ToSflpConfig(), out message);
                InfoDialog.Show(Resources.ResourceStrings.aqY(), updated > 0 ? Resources.ResourceStrings.aqy() : Resources.ResourceStrings.zI(), message, null, updated > 0 ? ExportFormat.Text : ExportFormat.Json);
            };
            AddRow(grid, 0, Resources.ResourceStrings.aPZ(), _gridPerimeterTextSizeTextBox);
            AddRow(grid, 1, Resources.ResourceStrings.aPz(), _gridLocationTextSizeTextBox);
            AddRow(grid, 2, Resources.ResourceStrings.apA(), _gridTextColorButton);
            AddRow(grid, 3, Resources.ResourceStrings.apa(), _gridLineColorButton);
            AddRow(grid, 4, Resources.ResourceStrings.apB(), _gridLineTypeCombo);
            AddRow(grid, 5, Resources.ResourceStrings.apb(), _gridLineScaleTextBox);
            AddRow(grid, 6, Resources.ResourceStrings.apC(), _gridPerimeterSpacingCombo);
            AddRow(grid, 7, Resources.ResourceStrings.apc(), _gridLocationSpacingCombo);
            AddRow(grid, 8, Resources.ResourceStrings.apD(), _gridExternalTextCombo);
            AddRow(grid, 9, Resources.ResourceStrings.apd(), applyGridButton);
            content.Controls.Add(grid, 0, 0);
            page.Controls.Add(section);
        }

        /// <summary>
        /// Re-reads text style names from the drawing into the four style combos. Text typed or
        /// chosen in each combo is kept even if the new list lacks it.
        /// </summary>
        private void RefreshTextStyles()
        {
            List<string> styles = StandardsManager.GetTextStyleNames();
            ReplaceItems(_labelStyleCombo, styles);
            ReplaceItems(_distanceStyleCombo, styles);
            ReplaceItems(_vertexStyleCombo, styles);
            ReplaceItems(_tableTextStyleCombo, styles);
            UpdateReferenceInfo();
        }

        /// <summary>
        /// Rebuilds the reference line from the chosen sheet type and scale. The index is clamped
        /// so a combo with no selection (-1) reads the first standard scale instead of throwing.
        /// </summary>
        private void UpdateReferenceInfo()
        {
            double scale = StandardsManager.StandardScales[Utilities.Clamp(_scaleCombo.SelectedIndex, 0, StandardsManager.StandardScales.Length - 1)];
            LayoutSettings layout = LotSplitHelper.BuildScaleResult(_sheetTypeCombo.Text, scale);
            _referenceInfoLabel.Text = layout.FrameStyle;
        }

        /// <summary>
        /// Copies eight sizes from LotSplitHelper.BuildScaleResult into the height, offset and
        /// radius boxes, then saves and applies. The LayoutSettings fields are read in a fixed
        /// order: margins, frame size, then offsets, each into one specific box.
        /// </summary>
        private void ApplyReferenceSizes()
        {
            double scale = StandardsManager.StandardScales[Utilities.Clamp(_scaleCombo.SelectedIndex, 0, StandardsManager.StandardScales.Length - 1)];
            LayoutSettings layout = LotSplitHelper.BuildScaleResult(_sheetTypeCombo.Text, scale);
            _labelHeightTextBox.Text = layout.MarginLeft.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
            _distanceHeightTextBox.Text = layout.MarginRight.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
            _distanceOffsetTextBox.Text = layout.MarginTop.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
            _vertexHeightTextBox.Text = layout.MarginBottom.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
            _vertexOffsetTextBox.Text = layout.FrameWidth.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
            _markRadiusTextBox.Text = layout.FrameHeight.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
            _tableTitleHeightTextBox.Text = layout.OffsetX.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
            _tableTextHeightTextBox.Text = layout.OffsetY.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
            // Saving here means the suggested sizes reach the config and the drawing at once,
            // without a separate save click.
            SaveSettings();
        }

        /// <summary>
        /// Fills every settings control from a config. _loadingSettings is held for the whole fill
        /// so combo change handlers skip work, and is released in finally even if a value throws.
        /// </summary>
        private void LoadSettings(ConfigLotizarDividir cfg)
        {
            _loadingSettings = true;
            try
            {
                // An unknown sheet type leaves the combo unselected, so the second entry is chosen
                // instead.
                _sheetTypeCombo.SelectedItem = cfg.TipoHojaReferencia;
                if (_sheetTypeCombo.SelectedIndex < 0)
                {
                    _sheetTypeCombo.SelectedIndex = 1;
                }
                int bestIndex = 4;
                double bestDistance = double.MaxValue;
                // Picks the standard scale nearest the stored one. Ties keep the earlier entry
                // because the comparison is strict. Example: with 500 and 1000 listed and 750
                // stored, both are 250 away and 500 wins.
                for (int i = 0; i < StandardsManager.StandardScales.Length; i++)
                {
                    double distance = Math.Abs(StandardsManager.StandardScales[i] - cfg.EscalaReferencia);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestIndex = i;
                    }
                }
                _scaleCombo.SelectedIndex = bestIndex;
                // Style and font combos accept free text, so a name missing from the list is still
                // shown as typed.
                _labelStyleCombo.Text = cfg.EstiloTextoRotulo;
                _labelFontCombo.Text = cfg.FuenteRotulo;
                _labelBoldCheck.Checked = cfg.NegritaRotulo;
                _labelItalicCheck.Checked = cfg.CursivaRotulo;
                _labelHeightTextBox.Text = cfg.AlturaRotuloMm.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
                _labelColor = cfg.ColorRotulo;
                UpdateColorButton(_labelColorButton, _labelColor);
                _labelPrefixTextBox.Text = cfg.PrefijoDefecto;
                _labelSequenceCombo.SelectedIndex = cfg.UsarLetrasDefecto ? 1 : 0;
                _labelShowAreaCheck.Checked = cfg.MostrarAreaYPerimetro;
                _showDistancesSettingCheck.Checked = cfg.MostrarDistanciasLotes;
                _distanceStyleCombo.Text = cfg.EstiloTextoDistancias;
                _distanceFontCombo.Text = cfg.FuenteDistancias;
                _distanceBoldCheck.Checked = cfg.NegritaDistancias;
                _distanceItalicCheck.Checked = cfg.CursivaDistancias;
                _distanceHeightTextBox.Text = cfg.AlturaDistanciaMm.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
                _distanceOffsetTextBox.Text = cfg.OffsetDistanciaMm.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
                _distanceSuffixTextBox.Text = cfg.SufijoDistancias;
                _distanceColor = cfg.ColorDistancias;
                UpdateColorButton(_distanceColorButton, _distanceColor);
                _showVerticesSettingCheck.Checked = cfg.MostrarVerticesAbc;
                _vertexNumberingCombo.SelectedIndex = cfg.UsarPrefijoNumeroVertices ? 1 : 0;
                _vertexPrefixTextBox.Text = cfg.PrefijoVertice;
                _vertexPrefixTextBox.Enabled = cfg.UsarPrefijoNumeroVertices;
                // The combo order is inverted relative to the flag: outside the lot is index 0,
                // inside is index 1.
                _vertexPositionCombo.SelectedIndex = !cfg.VerticesAfueraDelLote ? 1 : 0;
                _vertexStyleCombo.Text = cfg.EstiloTextoVertices;
                _vertexFontCombo.Text = cfg.FuenteVertices;
                _vertexBoldCheck.Checked = cfg.NegritaVertices;
                _vertexItalicCheck.Checked = cfg.CursivaVertices;
                _vertexHeightTextBox.Text = cfg.AlturaVerticeMm.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
                _vertexOffsetTextBox.Text = cfg.OffsetVerticeMm.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
                _vertexColor = cfg.ColorVertice;
                UpdateColorButton(_vertexColorButton, _vertexColor);
                _drawMarkCheck.Checked = cfg.DibujarMarcaVertice;
                _fillMarkCheck.Checked = cfg.RellenarMarcaVertice;
                _markRadiusTextBox.Text = cfg.RadioMarcaVerticeMm.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
                _markColor = cfg.ColorMarcaVertice;
                UpdateColorButton(_markColorButton, _markColor);
                _sublotBorderColor = cfg.ColorSubloteBorde;
                UpdateColorButton(_sublotBorderColorButton, _sublotBorderColor);
                _alternateColorsCheck.Checked = cfg.AlternarColoresSublotes;
                _sublotThicknessTextBox.Text = cfg.GrosorSubloteMm.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
                _keepMatrixSettingCheck.Checked = cfg.ConservarMatrizDefecto;
                _matrixColor = cfg.ColorPredioMatriz;
                UpdateColorButton(_matrixColorButton, _matrixColor);
                _applyHatchCheck.Checked = cfg.AplicarHatchSublotes;
                _hatchPatternTextBox.Text = cfg.PatronHatch;
                _hatchScaleTextBox.Text = cfg.EscalaHatch.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
                _hatchAngleTextBox.Text = cfg.AnguloHatchGrados.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
                _hatchTransparencyTextBox.Text = cfg.TransparenciaHatchPorc.ToString(CultureInfo.InvariantCulture);
                _hatchColor = cfg.ColorHatch;
                UpdateColorButton(_hatchColorButton, _hatchColor);
                _tableTextStyleCombo.Text = cfg.EstiloTextoTabla;
                _tableFontCombo.Text = cfg.FuenteTabla;
                _tableTitleHeightTextBox.Text = cfg.AlturaTituloTablaMm.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
                _tableTextHeightTextBox.Text = cfg.AlturaTextoTablaMm.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
                _tableBorderColor = cfg.ColorBordeTabla;
                UpdateColorButton(_tableBorderColorButton, _tableBorderColor);
                _tableTextColor = cfg.ColorTextoTabla;
                UpdateColorButton(_tableTextColorButton, _tableTextColor);
                // Stored decimals are turned into combo indexes and clamped to 0 to 3, so
                // out-of-range config values select the nearest end instead of failing.
                _distanceDecimalsCombo.SelectedIndex = Utilities.Clamp(cfg.DecimalesDistancia - 1, 0, 3);
                _coordinateDecimalsCombo.SelectedIndex = Utilities.Clamp(cfg.DecimalesCoordenadas - 2, 0, 3);
                _minFrontTextBox.Text = cfg.FrenteMinimoM.ToString(Resources.ResourceStrings.jF(), CultureInfo.InvariantCulture);
                _minDepthTextBox.Text = cfg.FondoMinimoM.ToString(Resources.ResourceStrings.jF(), CultureInfo.InvariantCulture);
                _minAreaTextBox.Text = cfg.AreaMinimaLoteM2.ToString(Resources.ResourceStrings.jF(), CultureInfo.InvariantCulture);
                _contributionPercentTextBox.Text = cfg.PorcentajeAportesRne.ToString(Resources.ResourceStrings.apE(), CultureInfo.InvariantCulture);
                _gridPerimeterTextSizeTextBox.Text = cfg.TamanoTextoGrillaPeriMm.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
                _gridLocationTextSizeTextBox.Text = cfg.TamanoTextoGrillaUbiMm.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
                _gridTextColor = cfg.ColorTextoGrilla;
                UpdateColorButton(_gridTextColorButton, _gridTextColor);
                _gridLineColor = cfg.ColorLineaGrilla;
                UpdateColorButton(_gridLineColorButton, _gridLineColor);
                _gridLineTypeCombo.SelectedItem = _gridLineTypeCombo.Items.Contains(cfg.TipoLineaGrilla) ? cfg.TipoLineaGrilla : Resources.ResourceStrings.HC();
                _gridLineScaleTextBox.Text = cfg.EscalaLineaGrilla.ToString(Resources.ResourceStrings.Nn(), CultureInfo.InvariantCulture);
                // Buckets the perimeter spacing factor: 0.035 or less is index 0, 0.08 or more is
                // index 2, anything between is index 1. Example: 0.05 selects index 1, which
                // ReadSettings writes back as 0.05.
                _gridPerimeterSpacingCombo.SelectedIndex = cfg.FactorEspaciadoGrillaPeri <= 0.035 ? 0 : cfg.FactorEspaciadoGrillaPeri >= 0.08 ? 2 : 1;
                _gridLocationSpacingCombo.SelectedIndex = cfg.FactorEspaciadoGrillaUbi <= 0.035 ? 0 : cfg.FactorEspaciadoGrillaUbi >= 0.08 ? 2 : 1;
                _gridExternalTextCombo.SelectedIndex = cfg.GrillaTextosExternos ? 1 : 0;
            }
            finally
            {
                _loadingSettings = false;
            }
            // Called after the flag is released so the reference line reflects the loaded sheet
            // type and scale once.
            UpdateReferenceInfo();
        }

        /// <summary>
        /// Builds a fresh config from the controls. Unparsable numbers fall back to the literal
        /// default given to LotTools.ParseDouble or ParseInt. Ranges are not enforced here; callers
        /// pass the result through NormalizeConfig.
        /// </summary>
        private ConfigLotizarDividir ReadSettings()
        {
            // Clamped the same way as in UpdateReferenceInfo, so an unselected scale combo still
            // yields a valid array index.
            double scale = StandardsManager.StandardScales[Utilities.Clamp(_scaleCombo.SelectedIndex, 0, StandardsManager.StandardScales.Length - 1)];
            ConfigLotizarDividir cfg = new ConfigLotizarDividir();
            cfg.TipoHojaReferencia = _sheetTypeCombo.Text;
            cfg.EscalaReferencia = scale;
            cfg.EstiloTextoRotulo = _labelStyleCombo.Text.Trim();
            cfg.FuenteRotulo = _labelFontCombo.Text.Trim();
            cfg.NegritaRotulo = _labelBoldCheck.Checked;
            cfg.CursivaRotulo = _labelItalicCheck.Checked;
            cfg.AlturaRotuloMm = LotTools.ParseDouble(_labelHeightTextBox.Text, 2.6);
            cfg.ColorRotulo = _labelColor;
            cfg.PrefijoDefecto = _labelPrefixTextBox.Text;
            cfg.UsarLetrasDefecto = _labelSequenceCombo.SelectedIndex == 1;
            cfg.MostrarAreaYPerimetro = _labelShowAreaCheck.Checked;
            cfg.MostrarDistanciasLotes = _showDistancesSettingCheck.Checked;
            cfg.EstiloTextoDistancias = _distanceStyleCombo.Text.Trim();
            cfg.FuenteDistancias = _distanceFontCombo.Text.Trim();
            cfg.NegritaDistancias = _distanceBoldCheck.Checked;
            cfg.CursivaDistancias = _distanceItalicCheck.Checked;
            cfg.AlturaDistanciaMm = LotTools.ParseDouble(_distanceHeightTextBox.Text, 2d);
            cfg.OffsetDistanciaMm = LotTools.ParseDouble(_distanceOffsetTextBox.Text, 1.6);
            cfg.SufijoDistancias = _distanceSuffixTextBox.Text;
            cfg.ColorDistancias = _distanceColor;
            cfg.MostrarVerticesAbc = _showVerticesSettingCheck.Checked;
            cfg.UsarPrefijoNumeroVertices = _vertexNumberingCombo.SelectedIndex == 1;
            // A blank vertex prefix is replaced by the gz() default, so the config never stores
            // whitespace there.
            cfg.PrefijoVertice = string.IsNullOrWhiteSpace(_vertexPrefixTextBox.Text) ? Resources.ResourceStrings.gz() : _vertexPrefixTextBox.Text.Trim();
            // Index 0 means outside, the reverse of the mapping in LoadSettings.
            cfg.VerticesAfueraDelLote = _vertexPositionCombo.SelectedIndex == 0;
            cfg.EstiloTextoVertices = _vertexStyleCombo.Text.Trim();
            cfg.FuenteVertices = _vertexFontCombo.Text.Trim();
            cfg.NegritaVertices = _vertexBoldCheck.Checked;
            cfg.CursivaVertices = _vertexItalicCheck.Checked;
            cfg.AlturaVerticeMm = LotTools.ParseDouble(_vertexHeightTextBox.Text, 2.4);
            cfg.OffsetVerticeMm = LotTools.ParseDouble(_vertexOffsetTextBox.Text, 2.2);
            cfg.ColorVertice = _vertexColor;
            cfg.DibujarMarcaVertice = _drawMarkCheck.Checked;
            cfg.RellenarMarcaVertice = _fillMarkCheck.Checked;
            cfg.RadioMarcaVerticeMm = LotTools.ParseDouble(_markRadiusTextBox.Text, 0.65);
            cfg.ColorMarcaVertice = _markColor;
            cfg.ColorSubloteBorde = _sublotBorderColor;
            cfg.AlternarColoresSublotes = _alternateColorsCheck.Checked;
            cfg.GrosorSubloteMm = LotTools.ParseDouble(_sublotThicknessTextBox.Text, 0.3);
            cfg.ConservarMatrizDefecto = _keepMatrixSettingCheck.Checked;
            cfg.ColorPredioMatriz = _matrixColor;
            cfg.AplicarHatchSublotes = _applyHatchCheck.Checked;
            // The hatch pattern name is trimmed and upper-cased before saving.
            cfg.PatronHatch = _hatchPatternTextBox.Text.Trim().ToUpperInvariant();
            cfg.EscalaHatch = LotTools.ParseDouble(_hatchScaleTextBox.Text, 1d);
            cfg.AnguloHatchGrados = LotTools.ParseDouble(_hatchAngleTextBox.Text, 45d);
            // Transparency is parsed as an integer with 65 as the fallback.
            cfg.TransparenciaHatchPorc = LotTools.ParseInt(_hatchTransparencyTextBox.Text, 65);
            cfg.ColorHatch = _hatchColor;
            cfg.EstiloTextoTabla = _tableTextStyleCombo.Text.Trim();
            cfg.FuenteTabla = _tableFontCombo.Text.Trim();
            cfg.AlturaTituloTablaMm = LotTools.ParseDouble(_tableTitleHeightTextBox.Text, 2.6);
            cfg.AlturaTextoTablaMm = LotTools.ParseDouble(_tableTextHeightTextBox.Text, 2d);
            cfg.ColorBordeTabla = _tableBorderColor;
            cfg.ColorTextoTabla = _tableTextColor;
            // Undoes the combo index offsets of 1 and 2 described where the decimal combos are
            // built.
            cfg.DecimalesDistancia = _distanceDecimalsCombo.SelectedIndex + 1;
            cfg.DecimalesCoordenadas = _coordinateDecimalsCombo.SelectedIndex + 2;
            cfg.FrenteMinimoM = LotTools.ParseDouble(_minFrontTextBox.Text, 6d);
            cfg.FondoMinimoM = LotTools.ParseDouble(_minDepthTextBox.Text, 15d);
            cfg.AreaMinimaLoteM2 = LotTools.ParseDouble(_minAreaTextBox.Text, 90d);
            cfg.PorcentajeAportesRne = LotTools.ParseDouble(_contributionPercentTextBox.Text, 13d);
            cfg.TamanoTextoGrillaPeriMm = LotTools.ParseDouble(_gridPerimeterTextSizeTextBox.Text, 1.65);
            cfg.TamanoTextoGrillaUbiMm = LotTools.ParseDouble(_gridLocationTextSizeTextBox.Text, 1.4);
            cfg.ColorTextoGrilla = _gridTextColor;
            cfg.ColorLineaGrilla = _gridLineColor;
            cfg.TipoLineaGrilla = _gridLineTypeCombo.Text;
            cfg.EscalaLineaGrilla = LotTools.ParseDouble(_gridLineScaleTextBox.Text, 10d);
            // An unselected combo (-1) falls to the default branch and gets the middle factor
            // 0.05.
            switch (_gridPerimeterSpacingCombo.SelectedIndex)
            {
                case 0:
                    cfg.FactorEspaciadoGrillaPeri = 0.025;
                    break;
                case 2:
                    cfg.FactorEspaciadoGrillaPeri = 0.1;
                    break;
                default:
                    cfg.FactorEspaciadoGrillaPeri = 0.05;
                    break;
            }
            switch (_gridLocationSpacingCombo.SelectedIndex)
            {
                case 0:
                    cfg.FactorEspaciadoGrillaUbi = 0.025;
                    break;
                case 2:
                    cfg.FactorEspaciadoGrillaUbi = 0.1;
                    break;
                default:
                    cfg.FactorEspaciadoGrillaUbi = 0.05;
                    break;
            }
            cfg.GrillaTextosExternos = _gridExternalTextCombo.SelectedIndex == 1;
            return cfg;
        }

        /// <summary>
        /// Saves the settings and pushes them into the drawing. It stores the normalized config,
        /// refreshes the reference line, copies four flags onto the division page checkboxes, and
        /// creates text styles in the active drawing. In a paper-space layout it re-applies the
        /// viewport grid. It then either redraws an existing subdivision, regenerates, or shows a
        /// summary.
        /// </summary>
        private void SaveSettings()
        {
            // NormalizeConfig runs before saving, and the rest of the method reads _config, so
            // everything downstream sees normalized values.
            _config = LotSplitHelper.NormalizeConfig(ReadSettings());
            LotSplitHelper.SaveConfig(_config);
            UpdateReferenceInfo();
            // The division page checkboxes follow the saved settings, so the next
            // ExecuteSubdivision uses them.
            _showDistancesCheck.Checked = _config.MostrarDistanciasLotes;
            _showVerticesCheck.Checked = _config.MostrarVerticesAbc;
            _showAreaCheck.Checked = _config.MostrarAreaYPerimetro;
            _keepMatrixCheck.Checked = _config.ConservarMatrizDefecto;
            // With no open drawing, the style and grid steps are skipped and only the summary
            // branch can run.
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                try
                {
                    // Locking the document lets the database be modified from this form's event
                    // handler, outside a command. The styles are written only if the transaction
                    // commits.
                    using (doc.LockDocument())
                    using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        // Any exception here is caught by the empty catch below and does not stop
                        // the remaining steps.
                        LotSplitHelper.CreateTextStyles(doc.Database, tr, _config);
                        tr.Commit();
                    }
                }
                catch
                {
                }
            }
            // Set only when the grid step is reached. It decides between redrawing in layout mode
            // and the plain summary.
            bool inLayout = false;
            try
            {
                // The layout branch runs only with TileMode off and a current layout whose name
                // differs, case-insensitively, from the name returned by ak().
                if (doc != null && !doc.Database.TileMode && !Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout.Equals(Resources.ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase))
                {
                    inLayout = true;
                    string gridMessage;
                    GridDrawing.ApplyGridToViewports(_config.ToSflpConfig(), out gridMessage);
                }
            }
            catch
            {
            }
            // An existing drawn subdivision is redrawn with the new settings, keeping the form
            // visible. The summary dialog is skipped in that case.
            if (_subdivision != null && _lot != null && _sublots.Count >= 2)
            {
                ExecuteSubdivision(true, inLayout);
                return;
            }
            // In a layout with nothing to redraw, a regen shows the new grid and styles, and no
            // summary dialog appears.
            if (inLayout)
            {
                doc?.Editor.Regen();
                return;
            }
            // Builds the vertex numbering text for the summary: the prefix appears twice around
            // two resource pieces when numbering uses a prefix.
            string vertexNumbering = _config.UsarPrefijoNumeroVertices ? string.Concat(_config.PrefijoVertice, Resources.ResourceStrings.apF(), _config.PrefijoVertice, Resources.ResourceStrings.apf()) : Resources.ResourceStrings.ape();
            string vertexPosition = _config.VerticesAfueraDelLote ? Resources.ResourceStrings.apg() : Resources.ResourceStrings.apG();
            // The summary lists the sheet type, the scale and three sections of label, distance
            // and vertex values taken from the saved config.
            InfoDialog.Show(
                Resources.ResourceStrings.apH(),
                string.Format(Resources.ResourceStrings.aph(), _config.TipoHojaReferencia, _config.EscalaReferencia),
                Resources.ResourceStrings.apI(),
                new (string, string)[]
                {
                    (Resources.ResourceStrings.api(), string.Format(Resources.ResourceStrings.apJ(), _config.AlturaRotuloMm, _config.FuenteRotulo, _config.ColorRotulo)),
                    (Resources.ResourceStrings.apj(), string.Format(Resources.ResourceStrings.apK(), _config.AlturaDistanciaMm, _config.ColorDistancias)),
                    (Resources.ResourceStrings.ald(), string.Format(Resources.ResourceStrings.apk(), vertexNumbering, _config.AlturaVerticeMm, vertexPosition))
                },
                ExportFormat.Text);
        }

        /// <summary>
        /// Builds the layout page: a scrolling stack of summary, template, title-block, table and
        /// label sections above a footer with the open-after option, layout, export and close. The
        /// drawing file list is loaded at the end, once the combos that use it exist.
        /// </summary>
        private void BuildLayoutPage(Panel page, ConfigLotizarDividir cfg)
        {
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = ThemeManager.CardBackground(), Padding = new Padding(10, 8, 10, 8) };
            ThemeManager.SetControlRole(footer, Resources.ResourceStrings.agj());
            TableLayoutPanel buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            ThemeManager.SetControlRole(buttons, Resources.ResourceStrings.agj());
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118F));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43F));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 41F));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16F));
            buttons.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _openAfterCheck = new CheckBox { Text = Resources.ResourceStrings.apL(), Checked = false, Dock = DockStyle.Fill, Font = ThemeManager.BodyFont, ForeColor = ThemeManager.MutedTextColor(), BackColor = ThemeManager.CardBackground() };
            Button confirm = ThemeManager.CreateButton(Resources.ResourceStrings.apl(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), true, 38);
            // The confirm button builds the sheet layout from the lot, the current subdivision
            // children and the page settings.
            confirm.Click += delegate { BuildLayout(); };
            Button export = ThemeManager.CreateButton(Resources.ResourceStrings.apM(), ThemeManager.TealColor(), ThemeManager.SuccessLightColor(), false, 38);
            // Export asks for a file name and writes the report through ReportExporter.
            export.Click += delegate { ExportReport(); };
            Button cancel = ThemeManager.CreateButton(Resources.ResourceStrings.agW(), ThemeManager.DangerColor, ThemeManager.DangerHoverColor, false, 38);
            cancel.Click += delegate { Close(); };
            buttons.Controls.Add(_openAfterCheck, 0, 0);
            buttons.Controls.Add(confirm, 1, 0);
            buttons.Controls.Add(export, 2, 0);
            buttons.Controls.Add(cancel, 3, 0);
            footer.Controls.Add(buttons);

            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ThemeManager.PageBackground(), Padding = new Padding(4, 2, 10, 8) };

            Panel summaryPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 136,
                BackColor = ThemeManager.ControlBackground,
                Padding = new Padding(12, 8, 12, 6),
                Margin = new Padding(0, 0, 0, 8)
            };
            ThemeManager.SetControlRole(summaryPanel, Resources.ResourceStrings.agl());
            summaryPanel.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen pn = new Pen(ThemeManager.DividerColor(), 1f))
                {
                    e.Graphics.DrawRectangle(pn, 0, 0, summaryPanel.Width - 1, summaryPanel.Height - 1);
                }
            };
            Label summaryTitle = new Label { Text = Resources.ResourceStrings.apm(), Dock = DockStyle.Top, Height = 20, Font = ThemeManager.HeadingFont, ForeColor = ThemeManager.TextColor() };
            ThemeManager.SetControlRole(summaryTitle, Resources.ResourceStrings.agN());

            TableLayoutPanel paperRow = new TableLayoutPanel { Dock = DockStyle.Top, Height = 34, ColumnCount = 5, RowCount = 1, BackColor = ThemeManager.ControlBackground };
            paperRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48F));
            paperRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84F));
            paperRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84F));
            paperRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48F));
            paperRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52F));
            paperRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _paperCombo = ThemeManager.CreateComboBox(new[] { Resources.ResourceStrings.bF(), Resources.ResourceStrings.be(), Resources.ResourceStrings.bE(), Resources.ResourceStrings.bd(), Resources.ResourceStrings.bD() });
            // Preselects a default paper; the paper recommendation may replace it once a lot is
            // picked.
            _paperCombo.SelectedItem = Resources.ResourceStrings.be();
            _paperOrientationCombo = ThemeManager.CreateComboBox(new[] { Resources.ResourceStrings.amP(), Resources.ResourceStrings.amp() });
            // Orientation changes re-pick the default drawing file, because file choice depends on
            // the orientation token.
            _paperOrientationCombo.SelectedIndexChanged += delegate { SelectDefaultDrawingFile(); };
            Button refreshButton = ThemeManager.CreateButton(Resources.ResourceStrings.apN(), ThemeManager.AmberColor(), ThemeManager.YellowColor(), false, 28);
            ThemeManager.ApplyIconButtonStyle(refreshButton);
            // The button passes itself as the anchor so the recommendation popup can be placed
            // next to it.
            refreshButton.Click += delegate { ShowPlotRecommendation(refreshButton); };
            paperRow.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.alG(), false), 0, 0);
            paperRow.Controls.Add(_paperCombo, 1, 0);
            paperRow.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aNb(), false), 2, 0);
            paperRow.Controls.Add(_paperOrientationCombo, 3, 0);
            paperRow.Controls.Add(refreshButton, 4, 0);

            TableLayoutPanel scaleRow = new TableLayoutPanel { Dock = DockStyle.Top, Height = 34, ColumnCount = 6, RowCount = 1, BackColor = ThemeManager.ControlBackground };
            scaleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 102F));
            scaleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28F));
            scaleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22F));
            scaleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96F));
            scaleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28F));
            scaleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22F));
            scaleRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // Both scale preset combos share this list. Preset text is turned into a number by
            // removing the aNl() text and trimming.
            string[] scalePresets = { Resources.ResourceStrings.amq(), Resources.ResourceStrings.amR(), Resources.ResourceStrings.amr(), Resources.ResourceStrings.amS(), Resources.ResourceStrings.ams(), Resources.ResourceStrings.amT(), Resources.ResourceStrings.amt(), Resources.ResourceStrings.amU(), Resources.ResourceStrings.amu(), Resources.ResourceStrings.amV() };
            _scalePresetCombo = ThemeManager.CreateComboBox(scalePresets);
            _scalePresetCombo.SelectedItem = Resources.ResourceStrings.ams();
            _scaleTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.apn(), false);
            // Copies the chosen preset's number into the scale box. The write happens under
            // _syncingScale so the TextChanged handler does not also ask for a recommendation. The
            // single UpdatePaperRecommendation call afterwards does it once.
            _scalePresetCombo.SelectedIndexChanged += delegate
            {
                if (_syncingScale) return;
                // A preset that leaves nothing after the strip and trim is ignored and the box
                // keeps its value.
                string value = _scalePresetCombo.Text.Replace(Resources.ResourceStrings.aNl(), Resources.ResourceStrings.C()).Trim();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _syncingScale = true;
                    try
                    {
                        _scaleTextBox.Text = value;
                    }
                    finally
                    {
                        _syncingScale = false;
                    }
                    UpdatePaperRecommendation();
                }
            };
            // Typing a scale re-runs the paper recommendation unless the change came from code
            // under _syncingScale.
            _scaleTextBox.TextChanged += delegate
            {
                if (_syncingScale) return;
                UpdatePaperRecommendation();
            };
            _secondaryPresetCombo = ThemeManager.CreateComboBox(scalePresets);
            _secondaryPresetCombo.SelectedItem = Resources.ResourceStrings.amu();
            _secondaryScaleTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.apO(), false);
            // The secondary scale only copies the preset value; it does not affect the paper
            // recommendation.
            _secondaryPresetCombo.SelectedIndexChanged += delegate
            {
                string value = _secondaryPresetCombo.Text.Replace(Resources.ResourceStrings.aNl(), Resources.ResourceStrings.C()).Trim();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _secondaryScaleTextBox.Text = value;
                }
            };
            scaleRow.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.apo(), false), 0, 0);
            scaleRow.Controls.Add(_scalePresetCombo, 1, 0);
            scaleRow.Controls.Add(_scaleTextBox, 2, 0);
            scaleRow.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.apP(), false), 3, 0);
            scaleRow.Controls.Add(_secondaryPresetCombo, 4, 0);
            scaleRow.Controls.Add(_secondaryScaleTextBox, 5, 0);
            _recommendationLabel = new Label { Text = Resources.ResourceStrings.app(), Dock = DockStyle.Fill, Font = ThemeManager.BodyFont, ForeColor = ThemeManager.SecondaryTextColor(), TextAlign = ContentAlignment.MiddleLeft };
            ThemeManager.SetControlRole(_recommendationLabel, Resources.ResourceStrings.agM());
            summaryPanel.Controls.Add(_recommendationLabel);
            summaryPanel.Controls.Add(scaleRow);
            summaryPanel.Controls.Add(paperRow);
            summaryPanel.Controls.Add(summaryTitle);

            TableLayoutPanel templateContent;
            Panel templateSection = ThemeManager.CreateSectionPanel(Resources.ResourceStrings.apQ(), out templateContent);
            templateContent.ColumnCount = 1;
            templateContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            TableLayoutPanel templateGrid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = 2, BackColor = ThemeManager.CardBackground() };
            templateGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145F));
            templateGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            templateGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 33F));
            templateGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 33F));
            // Source index 1 means a chosen drawing file. UpdateTemplateSourceState enables the
            // file combo and the open button only then.
            _templateSourceCombo = ThemeManager.CreateComboBox(new[] { Resources.ResourceStrings.apq(), Resources.ResourceStrings.apR() });
            _templateSourceCombo.SelectedIndexChanged += delegate
            {
                SelectDefaultDrawingFile();
                UpdateTemplateSourceState();
            };
            _drawingFileCombo = ThemeManager.CreateComboBox(Array.Empty<string>());
            TableLayoutPanel sourceGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            sourceGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            sourceGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 74F));
            sourceGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Button reloadFilesButton = ThemeManager.CreateButton(Resources.ResourceStrings.apr(), ThemeManager.InputBackground(), ThemeManager.DividerColor(), false, 28);
            reloadFilesButton.AutoEllipsis = false;
            reloadFilesButton.Margin = new Padding(5, 2, 0, 2);
            reloadFilesButton.Click += delegate { LoadDrawingFiles(); };
            sourceGrid.Controls.Add(_templateSourceCombo, 0, 0);
            sourceGrid.Controls.Add(reloadFilesButton, 1, 0);
            TableLayoutPanel fileGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            fileGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            fileGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 74F));
            fileGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _openTemplateButton = ThemeManager.CreateButton(Resources.ResourceStrings.apS(), ThemeManager.InputBackground(), ThemeManager.AccentLight(), false, 28);
            _openTemplateButton.AutoEllipsis = false;
            _openTemplateButton.Margin = new Padding(5, 2, 0, 2);
            // Opens a template document. It uses the file picked in the combo, and when none maps
            // to a path, asks TemplateCatalog for a template matching the orientation. The outcome
            // and its message are shown in either case.
            _openTemplateButton.Click += delegate
            {
                string templatePath = GetSelectedDrawingPath(_drawingFileCombo) ?? TemplateCatalog.FindTemplateFile(Resources.ResourceStrings.aCE(), _paperOrientationCombo.SelectedIndex == 0, true);
                string documentName, message;
                if (TemplateCatalog.OpenDwtDocument(Resources.ResourceStrings.VT(), _paperCombo.Text, _paperOrientationCombo.SelectedIndex == 0, templatePath, out documentName, out message))
                {
                    InfoDialog.Show(Resources.ResourceStrings.aYo(), Resources.ResourceStrings.aUZ(), message, null, ExportFormat.Text);
                    return;
                }
                InfoDialog.Show(Resources.ResourceStrings.aYo(), Resources.ResourceStrings.zI(), message, null, ExportFormat.Json);
            };
            fileGrid.Controls.Add(_drawingFileCombo, 0, 0);
            fileGrid.Controls.Add(_openTemplateButton, 1, 0);
            templateGrid.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aps(), false), 0, 0);
            templateGrid.Controls.Add(sourceGrid, 1, 0);
            templateGrid.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.apT(), false), 0, 1);
            templateGrid.Controls.Add(fileGrid, 1, 1);
            templateContent.Controls.Add(templateGrid, 0, 0);

            TableLayoutPanel titleBlockContent;
            Panel titleBlockSection = ThemeManager.CreateSectionPanel(Resources.ResourceStrings.apt(), out titleBlockContent);
            titleBlockContent.ColumnCount = 1;
            titleBlockContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            TableLayoutPanel detailsTable = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4, RowCount = 5, BackColor = ThemeManager.CardBackground() };
            detailsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18F));
            detailsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
            detailsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18F));
            detailsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
            for (int r = 0; r < 5; r++)
            {
                detailsTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            }
            // A local helper that writes one label and control into both halves of a title-block
            // row, columns 0-1 and 2-3.
            void AddFieldPair(int row, string firstLabel, Control firstControl, string secondLabel, Control secondControl)
            {
                detailsTable.Controls.Add(ThemeManager.CreateFieldLabel(firstLabel, false), 0, row);
                detailsTable.Controls.Add(firstControl, 1, row);
                detailsTable.Controls.Add(ThemeManager.CreateFieldLabel(secondLabel, false), 2, row);
                detailsTable.Controls.Add(secondControl, 3, row);
            }
            _templateTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.apU(), false);
            _tagTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.apu(), false);
            _sourceTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.ve(), false);
            _aliasTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.ve(), false);
            _keyTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.ve(), false);
            _categoryTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.apV(), false);
            _descriptionTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.vN(), false);
            _ownerTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.apv(), false);
            _modeCombo = ThemeManager.CreateComboBox(new[] { Resources.ResourceStrings.jU(), Resources.ResourceStrings.ke(), Resources.ResourceStrings.kF() });
            AddFieldPair(0, Resources.ResourceStrings.apW(), _templateTextBox, Resources.ResourceStrings.apw(), _tagTextBox);
            AddFieldPair(1, Resources.ResourceStrings.apX(), _sourceTextBox, Resources.ResourceStrings.apx(), _aliasTextBox);
            AddFieldPair(2, Resources.ResourceStrings.apY(), _keyTextBox, Resources.ResourceStrings.apy(), _categoryTextBox);
            AddFieldPair(3, Resources.ResourceStrings.apZ(), _descriptionTextBox, Resources.ResourceStrings.apz(), _modeCombo);
            detailsTable.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aQA(), false), 0, 4);
            // The span is set before the control is added, so the owner box covers columns 1 to 3
            // of the last row.
            detailsTable.SetColumnSpan(_ownerTextBox, 3);
            detailsTable.Controls.Add(_ownerTextBox, 1, 4);
            titleBlockContent.Controls.Add(detailsTable, 0, 0);

            TableLayoutPanel tablesContent;
            Panel tablesSection = ThemeManager.CreateSectionPanel(Resources.ResourceStrings.aQa(), out tablesContent);
            tablesContent.ColumnCount = 4;
            tablesContent.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118F));
            tablesContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48F));
            tablesContent.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34F));
            tablesContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52F));
            tablesContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            tablesContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            tablesContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            _includeSummaryCheck = CreateCheckBox(Resources.ResourceStrings.aQB(), true);
            tablesContent.Controls.Add(_includeSummaryCheck, 0, 0);
            tablesContent.SetColumnSpan(_includeSummaryCheck, 4);
            List<string> templateStyles = DrawingTemplates.ListTableStyleNames();
            // Prefers table styles from DrawingTemplates and falls back to LotDivider's list only
            // when that comes back empty.
            List<string> tableStyles = templateStyles.Count > 0 ? templateStyles : LotDivider.ListTableStyles();
            _tableStyleCombo = ThemeManager.CreateComboBox(tableStyles.ToArray());
            // The stored style is selected only if it appears in the list; otherwise the combo
            // keeps whatever selection it started with.
            if (!string.IsNullOrWhiteSpace(cfg.EstiloTabla) && _tableStyleCombo.Items.Contains(cfg.EstiloTabla))
            {
                _tableStyleCombo.SelectedItem = cfg.EstiloTabla;
            }
            Button reloadStylesButton = ThemeManager.CreateButton(Resources.ResourceStrings.aHq(), ThemeManager.InputBackground(), ThemeManager.DividerColor(), false, 30);
            reloadStylesButton.AutoEllipsis = false;
            reloadStylesButton.Padding = new Padding(0);
            // Reloads the style list with the same fallback, keeps the previous choice when it is
            // still present, and otherwise selects the first style if any exist.
            reloadStylesButton.Click += delegate
            {
                List<string> foundStyles = DrawingTemplates.ListTableStyleNames();
                List<string> styles = foundStyles.Count > 0 ? foundStyles : LotDivider.ListTableStyles();
                string current = _tableStyleCombo.Text;
                _tableStyleCombo.Items.Clear();
                _tableStyleCombo.Items.AddRange(styles.ToArray());
                if (_tableStyleCombo.Items.Contains(current))
                {
                    _tableStyleCombo.SelectedItem = current;
                    return;
                }
                if (_tableStyleCombo.Items.Count > 0)
                {
                    _tableStyleCombo.SelectedIndex = 0;
                }
            };
            Button areaTableButton = ThemeManager.CreateButton(Resources.ResourceStrings.aQb(), ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), false, 32);
            areaTableButton.Click += delegate { DrawAreaTable(); };
            Button applyStyleButton = ThemeManager.CreateButton(Resources.ResourceStrings.aQC(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 32);
            // Applies the named table style and shows the success or failure format depending on
            // the result.
            applyStyleButton.Click += delegate
            {
                string message;
                bool applied = LotDivider.ApplyTableStyleByName(_tableStyleCombo.Text, out message);
                InfoDialog.Show(Resources.ResourceStrings.aYP(), _tableStyleCombo.Text, message, null, applied ? ExportFormat.Text : ExportFormat.Json);
            };
            Button summaryTableButton = ThemeManager.CreateButton(Resources.ResourceStrings.aQc(), ThemeManager.TealColor(), ThemeManager.GreenColor(), false, 32);
            summaryTableButton.Click += delegate { DrawSummaryTable(); };
            tablesContent.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aQD(), true), 0, 1);
            tablesContent.Controls.Add(_tableStyleCombo, 1, 1);
            tablesContent.Controls.Add(reloadStylesButton, 2, 1);
            tablesContent.Controls.Add(areaTableButton, 3, 1);
            tablesContent.SetColumnSpan(applyStyleButton, 2);
            tablesContent.Controls.Add(applyStyleButton, 0, 2);
            tablesContent.SetColumnSpan(summaryTableButton, 2);
            tablesContent.Controls.Add(summaryTableButton, 2, 2);

            TableLayoutPanel labelsContent;
            Panel labelsSection = ThemeManager.CreateSectionPanel(Resources.ResourceStrings.aQd(), out labelsContent);
            labelsContent.ColumnCount = 2;
            labelsContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54F));
            labelsContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46F));
            labelsContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            _relabelCheck = CreateCheckBox(Resources.ResourceStrings.aQE(), false);
            Button labelButton = ThemeManager.CreateButton(Resources.ResourceStrings.aQe(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 32);
            labelButton.Click += delegate { LabelSublots(); };
            labelsContent.Controls.Add(_relabelCheck, 0, 0);
            labelsContent.Controls.Add(labelButton, 1, 0);

            // Sections dock at the top, and the last added sits highest, so the summary panel ends
            // up first and the labels section last.
            scroll.Controls.Add(labelsSection);
            scroll.Controls.Add(tablesSection);
            scroll.Controls.Add(titleBlockSection);
            scroll.Controls.Add(templateSection);
            scroll.Controls.Add(summaryPanel);
            page.Controls.Add(scroll);
            page.Controls.Add(footer);
            // Called last because it fills _drawingFileCombo and reads _templateSourceCombo, both
            // created above.
            LoadDrawingFiles();
        }

        /// <summary>
        /// Reloads the drawing file list and refills the combo in the same order, then picks a
        /// default and updates which controls are enabled.
        /// </summary>
        private void LoadDrawingFiles()
        {
            _drawingFiles = TitleBlockDrawer.FindDrawingFiles();
            // The list is stored before this guard, so a call before the combo exists still
            // refreshes _drawingFiles.
            if (_drawingFileCombo == null) return;
            _drawingFileCombo.Items.Clear();
            foreach ((string, string) file in _drawingFiles)
            {
                _drawingFileCombo.Items.Add(file.Item1);
            }
            SelectDefaultDrawingFile();
            UpdateTemplateSourceState();
        }

        /// <summary>
        /// Enables the file combo and the open button only when the source combo is on its second
        /// entry; the other source does not use a chosen file.
        /// </summary>
        private void UpdateTemplateSourceState()
        {
            if (_templateSourceCombo == null || _drawingFileCombo == null) return;
            bool useDrawingFile = _templateSourceCombo.SelectedIndex == 1;
            _drawingFileCombo.Enabled = useDrawingFile;
            if (_openTemplateButton != null)
            {
                _openTemplateButton.Enabled = useDrawingFile;
            }
        }

        /// <summary>
        /// Chooses a default drawing file for the current orientation in four passes, stopping at
        /// the first hit. It tries three exact preferred names, then names holding aQf() or aQG()
        /// plus the orientation, then names holding aQg() plus the orientation, then any name
        /// holding the orientation. If all fail, it takes the first file.
        /// </summary>
        private void SelectDefaultDrawingFile()
        {
            // Does nothing while either the file list or the combo is empty, so index 0 below is
            // always valid.
            if (_drawingFiles.Count == 0 || _drawingFileCombo == null || _drawingFileCombo.Items.Count == 0) return;
            // The orientation token is the zJ() text for index 0 or before the orientation combo
            // exists, and the zi() text for the other index.
            string orientation = _paperOrientationCombo == null || _paperOrientationCombo.SelectedIndex == 0 ? Resources.ResourceStrings.zJ() : Resources.ResourceStrings.zi();
            string[] preferredNames =
            {
                Resources.ResourceStrings.adm() + orientation + Resources.ResourceStrings.acV(),
                Resources.ResourceStrings.aQF() + orientation + Resources.ResourceStrings.acV(),
                Resources.ResourceStrings.adO() + orientation + Resources.ResourceStrings.acV()
            };
            // Exact matches ignore case; a null item compares as the C() text.
            foreach (string preferred in preferredNames)
            {
                for (int i = 0; i < _drawingFileCombo.Items.Count; i++)
                {
                    if ((_drawingFileCombo.Items[i]?.ToString() ?? Resources.ResourceStrings.C()).Equals(preferred, StringComparison.OrdinalIgnoreCase))
                    {
                        _drawingFileCombo.SelectedIndex = i;
                        return;
                    }
                }
            }
            for (int i = 0; i < _drawingFileCombo.Items.Count; i++)
            {
                string name = _drawingFileCombo.Items[i]?.ToString() ?? Resources.ResourceStrings.C();
                if (StringExtensions.ContainsWithComparison(name, Resources.ResourceStrings.aQf(), StringComparison.OrdinalIgnoreCase) || StringExtensions.ContainsWithComparison(name, Resources.ResourceStrings.aQG(), StringComparison.OrdinalIgnoreCase))
                {
                    if (StringExtensions.ContainsWithComparison(name, orientation, StringComparison.OrdinalIgnoreCase))
                    {
                        _drawingFileCombo.SelectedIndex = i;
                        return;
                    }
                }
            }
            for (int i = 0; i < _drawingFileCombo.Items.Count; i++)
            {
                string name = _drawingFileCombo.Items[i]?.ToString() ?? Resources.ResourceStrings.C();
                if (StringExtensions.ContainsWithComparison(name, Resources.ResourceStrings.aQg(), StringComparison.OrdinalIgnoreCase) && StringExtensions.ContainsWithComparison(name, orientation, StringComparison.OrdinalIgnoreCase))
                {
                    _drawingFileCombo.SelectedIndex = i;
                    return;
                }
            }
            for (int i = 0; i < _drawingFileCombo.Items.Count; i++)
            {
                if (StringExtensions.ContainsWithComparison(_drawingFileCombo.Items[i]?.ToString() ?? Resources.ResourceStrings.C(), orientation, StringComparison.OrdinalIgnoreCase))
                {
                    _drawingFileCombo.SelectedIndex = i;
                    return;
                }
            }
            // The last fallback always selects something when files exist.
            _drawingFileCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Asks TitleBlockDrawer for a paper size and orientation suited to the lot at the typed
        /// scale and applies them. It needs a picked lot, the paper controls, and a scale of at
        /// least 10.
        /// </summary>
        private void UpdatePaperRecommendation()
        {
            if (_lot == null || _paperCombo == null || _recommendationLabel == null) return;
            double scale;
            // The aNl() text and commas are removed before an invariant parse. An unparsable value
            // or a scale under 10 leaves the current paper choice unchanged.
            if (!double.TryParse((_scaleTextBox?.Text ?? Resources.ResourceStrings.C()).Trim().Replace(Resources.ResourceStrings.aNl(), Resources.ResourceStrings.C()).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out scale) || scale < 10d) return;
            // The lot's parent entity is measured when it still exists; a null or erased parent
            // falls back to the lot's own entity.
            Autodesk.AutoCAD.DatabaseServices.ObjectId lotId = _lot.ParentId.IsNull || _lot.ParentId.IsErased ? _lot.EntityId : _lot.ParentId;
            bool landscape = _paperOrientationCombo == null || _paperOrientationCombo.SelectedIndex == 0;
            (string, bool, double, double, double, string) suggestion = TitleBlockDrawer.SuggestPaperFormat(lotId, scale, landscape);
            // The paper and orientation combos are set under _syncingScale. The orientation
            // combo's own handler is not gated by the flag, so it still re-picks the default
            // drawing file.
            _syncingScale = true;
            try
            {
                // A suggested paper name that is not in the combo is ignored and the previous
                // choice stays.
                if (_paperCombo.Items.Contains(suggestion.Item1))
                {
                    _paperCombo.SelectedItem = suggestion.Item1;
                }
                if (_paperOrientationCombo != null)
                {
                    // Item2 false selects index 1. The index is written only when it differs, so
                    // an unchanged orientation does not fire its handler.
                    int orientationIndex = !suggestion.Item2 ? 1 : 0;
                    if (_paperOrientationCombo.SelectedIndex != orientationIndex)
                    {
                        _paperOrientationCombo.SelectedIndex = orientationIndex;
                    }
                }
                _recommendationLabel.Text = suggestion.Item6;
            }
            finally
            {
                _syncingScale = false;
            }
        }

        /// <summary>
        /// Maps the combo selection to a file path through _drawingFiles. There is no path (null)
        /// for a missing combo, no selection, or an index past the list.
        /// </summary>
        private string GetSelectedDrawingPath(ComboBox combo)
        {
            if (combo == null) return null;
            int index = combo.SelectedIndex;
            if (index < 0 || index >= _drawingFiles.Count) return null;
            return _drawingFiles[index].Item2;
        }

        /// <summary>
        /// Checkbox factory used across the pages so every option shares the same docking, colors
        /// and input font.
        /// </summary>
        private static CheckBox CreateCheckBox(string text, bool isChecked)
        {
            return new CheckBox { Text = text, Checked = isChecked, Dock = DockStyle.Fill, ForeColor = ThemeManager.TextColor(), Font = ThemeManager.InputFont };
        }

        /// <summary>
        /// The mode that drives calculation: the mixed mode stored in _mixedMode when the fifth
        /// button is selected, otherwise the button index itself, both cast to LogLevel.
        /// </summary>
        private LogLevel GetEffectiveMode()
        {
            if (_divisionMode == 4) return (LogLevel)_mixedMode;
            return (LogLevel)_divisionMode;
        }

        /// <summary>
        /// True for the Silent, Error and Info modes and false for Warning. It gates the split and
        /// remove buttons and the area and percent edits in the grid.
        /// </summary>
        private bool IsAreaBasedMode()
        {
            LogLevel mode = GetEffectiveMode();
            return mode == LogLevel.Silent || mode == LogLevel.Error || mode == LogLevel.Info;
        }

        /// <summary>
        /// Switches the division mode. It restyles the five buttons, shows the matching input
        /// panel, sets the mode's texts and option availability, and recalculates when a lot is
        /// picked.
        /// </summary>
        private void SelectMode(int mode)
        {
            _divisionMode = Utilities.Clamp(mode, 0, 4);
            for (int i = 0; i < _modeButtons.Length; i++)
            {
                bool selected = i == _divisionMode;
                _modeButtons[i].BackColor = selected ? ThemeManager.AccentColor() : ThemeManager.ButtonBackground();
                _modeButtons[i].ForeColor = selected ? Color.White : ThemeManager.TextColor();
                _modeButtons[i].FlatAppearance.BorderColor = selected ? ThemeManager.AccentLight() : ThemeManager.DividerColor();
                _modeButtons[i].FlatAppearance.BorderSize = selected ? 2 : 1;
                ThemeManager.SetControlRole(_modeButtons[i], selected ? Resources.ResourceStrings.agO() : Resources.ResourceStrings.agq());
            }
            _countPanel.Visible = _divisionMode == 0;
            _valuePanel.Visible = _divisionMode == 1 || _divisionMode == 2 || _divisionMode == 3;
            _mixedPanel.Visible = _divisionMode == 4;
            // Split and remove need both an area-based mode and a picked lot; merge needs a lot
            // and at least two rows.
            bool editable = IsAreaBasedMode() && _lot != null;
            _splitButton.Enabled = editable;
            _removeButton.Enabled = editable;
            _mergeButton.Enabled = _lot != null && _sublots.Count >= 2;
            // Each case sets the title and description and decides whether orientation is shown
            // and the repeat combo is enabled. Cases 1 to 3 also overwrite the value box with that
            // mode's default text, so a value typed under another mode is replaced on switching.
            switch (_divisionMode)
            {
                case 0:
                    _modeTitleLabel.Text = Resources.ResourceStrings.aOd();
                    _modeDescriptionLabel.Text = Resources.ResourceStrings.aQH();
                    _orientationLabel.Visible = true;
                    _orientationCombo.Visible = true;
                    _repeatCombo.Enabled = false;
                    break;
                case 1:
                    _modeTitleLabel.Text = Resources.ResourceStrings.aQh();
                    _modeDescriptionLabel.Text = Resources.ResourceStrings.aQI();
                    _valueLabel.Text = Resources.ResourceStrings.aOG();
                    _valueTextBox.Text = Resources.ResourceStrings.aOg();
                    _orientationLabel.Visible = true;
                    _orientationCombo.Visible = true;
                    _repeatCombo.Enabled = true;
                    break;
                case 2:
                    _modeTitleLabel.Text = Resources.ResourceStrings.aOb();
                    _modeDescriptionLabel.Text = Resources.ResourceStrings.aQi();
                    _valueLabel.Text = Resources.ResourceStrings.aQJ();
                    _valueTextBox.Text = Resources.ResourceStrings.Nb();
                    _orientationLabel.Visible = false;
                    _orientationCombo.Visible = false;
                    _repeatCombo.Enabled = false;
                    break;
                case 3:
                    _modeTitleLabel.Text = Resources.ResourceStrings.aQj();
                    _modeDescriptionLabel.Text = Resources.ResourceStrings.aQK();
                    _valueLabel.Text = Resources.ResourceStrings.aQk();
                    _valueTextBox.Text = Resources.ResourceStrings.aPl();
                    _orientationLabel.Visible = false;
                    _orientationCombo.Visible = false;
                    _repeatCombo.Enabled = true;
                    break;
                case 4:
                    _modeTitleLabel.Text = Resources.ResourceStrings.aQL();
                    _modeDescriptionLabel.Text = Resources.ResourceStrings.aQl();
                    _orientationLabel.Visible = true;
                    _orientationCombo.Visible = true;
                    _repeatCombo.Enabled = true;
                    break;
            }
            // A picked lot is recalculated right away with the new mode's inputs, which replaces
            // any edited rows.
            if (_lot != null) RecalculateSublots();
        }

        /// <summary>
        /// Translates the mixed combo entry into _mixedMode: entry 0 gives 1, entries 1 and 2 give
        /// 0 (entry 2 also sets _percentEachMode), entry 3 gives 2 and entry 4 gives 3. An unlisted
        /// index leaves _mixedMode unchanged but still clears the flag.
        /// </summary>
        private void OnMixedModeChanged()
        {
            _percentEachMode = false;
            switch (_mixedModeCombo.SelectedIndex)
            {
                case 0:
                    _mixedMode = 1;
                    break;
                case 1:
                    _mixedMode = 0;
                    break;
                case 2:
                    _mixedMode = 0;
                    _percentEachMode = true;
                    break;
                case 3:
                    _mixedMode = 2;
                    break;
                case 4:
                    _mixedMode = 3;
                    break;
            }
            if (_lot != null) RecalculateSublots();
        }

        /// <summary>
        /// Lets the user define a lot through LotDivider while the form is hidden. On success it
        /// makes that the current lot, drops any earlier subdivision, enables the grid buttons,
        /// shows the lot figures, recalculates the rows and updates the paper recommendation.
        /// </summary>
        private void PickLot()
        {
            // The form is hidden for the call and shown again, brought forward and re-themed in
            // finally, even when the call fails or throws.
            Visible = false;
            try
            {
                Boundary lot;
                string message;
                if (LotDivider.DefineLotFromPolyline(out lot, out message) && lot != null)
                {
                    _lot = lot;
                    _subdivision = null;
                    _splitButton.Enabled = IsAreaBasedMode();
                    _removeButton.Enabled = IsAreaBasedMode();
                    _mergeButton.Enabled = true;
                    // Closed lots show four figures, including Rotation; open ones show three.
                    _lotInfoLabel.Text = lot.IsClosed
                        ? string.Format(Resources.ResourceStrings.aQm(), lot.Height, lot.Depth, lot.Elevation, lot.Rotation)
                        : string.Format(Resources.ResourceStrings.aQM(), lot.Height, lot.Depth, lot.Elevation);
                    _lotInfoLabel.ForeColor = ThemeManager.SecondaryTextColor();
                    RecalculateSublots();
                    UpdatePaperRecommendation();
                    return;
                }
                // Failure messages that contain the ajF() text are not shown; any other non-empty
                // message opens an error dialog.
                if (!string.IsNullOrWhiteSpace(message) && !StringExtensions.ContainsWithComparison(message, Resources.ResourceStrings.ajF(), StringComparison.OrdinalIgnoreCase))
                {
                    InfoDialog.Show(Resources.ResourceStrings.aQN(), Resources.ResourceStrings.aQn(), message, null, ExportFormat.Json);
                }
            }
            finally
            {
                Visible = true;
                BringToFront();
                Activate();
                ThemeManager.RefreshFormTheme(this);
            }
        }

        /// <summary>
        /// Cuts the current lot by a value taken from the cut box, using
        /// LotDivider.DivideLotByArea. The piece that comes back replaces the lot and the rows are
        /// recalculated for it.
        /// </summary>
        private void CutLot()
        {
            if (_lot == null)
            {
                InfoDialog.Show(Resources.ResourceStrings.aQO(), Resources.ResourceStrings.aQo(), Resources.ResourceStrings.aQP(), null, ExportFormat.Csv);
                return;
            }
            double cutValue;
            // Accepts invariant numbers with a comma or a point as decimal separator. Values of
            // 0.5 or less are rejected before the form is hidden.
            if (!double.TryParse(_cutValueTextBox.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out cutValue) || cutValue <= 0.5)
            {
                InfoDialog.Show(Resources.ResourceStrings.aQp(), Resources.ResourceStrings.aQQ(), Resources.ResourceStrings.aQq(), null, ExportFormat.Json);
                _cutValueTextBox.Focus();
                return;
            }
            Visible = false;
            try
            {
                Boundary newLot;
                string message;
                // Success also requires a non-null new lot. The message from the call becomes the
                // info label text.
                if (LotDivider.DivideLotByArea(_lot, cutValue, out newLot, out message) && newLot != null)
                {
                    _lot = newLot;
                    _subdivision = null;
                    _splitButton.Enabled = IsAreaBasedMode();
                    _removeButton.Enabled = IsAreaBasedMode();
                    _mergeButton.Enabled = true;
                    _lotInfoLabel.Text = message;
                    _lotInfoLabel.ForeColor = ThemeManager.SecondaryTextColor();
                    RecalculateSublots();
                    return;
                }
                // On failure, messages containing the aQR() text are not shown.
                if (!string.IsNullOrWhiteSpace(message) && !StringExtensions.ContainsWithComparison(message, Resources.ResourceStrings.aQR(), StringComparison.OrdinalIgnoreCase))
                {
                    InfoDialog.Show(Resources.ResourceStrings.aQr(), Resources.ResourceStrings.zI(), message, null, ExportFormat.Json);
                }
            }
            finally
            {
                Visible = true;
                BringToFront();
                Activate();
                ThemeManager.RefreshFormTheme(this);
            }
        }

        /// <summary>
        /// Cuts the lot while reserving a street through DivideLotWithStreet; the flag chooses
        /// between its two variants. Validation, hiding and restoring follow CutLot.
        /// </summary>
        private void CutLotWithStreet(bool alternate)
        {
            if (_lot == null)
            {
                InfoDialog.Show(Resources.ResourceStrings.aQp(), Resources.ResourceStrings.aQo(), Resources.ResourceStrings.aQS(), null, ExportFormat.Csv);
                return;
            }
            double cutValue;
            if (!double.TryParse(_cutValueTextBox.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out cutValue) || cutValue <= 0.5)
            {
                InfoDialog.Show(Resources.ResourceStrings.aQp(), Resources.ResourceStrings.aQQ(), Resources.ResourceStrings.aQq(), null, ExportFormat.Json);
                _cutValueTextBox.Focus();
                return;
            }
            Visible = false;
            try
            {
                Boundary newLot;
                string message;
                if (LotDivider.DivideLotWithStreet(_lot, cutValue, alternate, out newLot, out message) && newLot != null)
                {
                    _lot = newLot;
                    _subdivision = null;
                    _splitButton.Enabled = IsAreaBasedMode();
                    _removeButton.Enabled = IsAreaBasedMode();
                    _mergeButton.Enabled = true;
                    // The info label reports the new lot's Length, Width, Height and its number of
                    // loops.
                    int loopCount = newLot.Loops.Count;
                    _lotInfoLabel.Text = string.Format(Resources.ResourceStrings.aQs(), newLot.Length, newLot.Width, loopCount, newLot.Height);
                    _lotInfoLabel.ForeColor = ThemeManager.SecondaryTextColor();
                    RecalculateSublots();
                    return;
                }
                if (!string.IsNullOrWhiteSpace(message) && !StringExtensions.ContainsWithComparison(message, Resources.ResourceStrings.ajF(), StringComparison.OrdinalIgnoreCase))
                {
                    InfoDialog.Show(Resources.ResourceStrings.aQp(), Resources.ResourceStrings.zI(), message, null, ExportFormat.Json);
                }
            }
            finally
            {
                Visible = true;
                BringToFront();
                Activate();
                ThemeManager.RefreshFormTheme(this);
            }
        }

        /// <summary>
        /// Builds a row name from the prefix box and the sequence choice. Example: prefix "L" gives
        /// "L1" for index 0 with numbers, and the IndexToLetters(0) text with letters. An empty
        /// prefix box uses the gy() default.
        /// </summary>
        private string GetSublotName(int index)
        {
            string prefix = string.IsNullOrEmpty(_prefixTextBox.Text) ? Resources.ResourceStrings.gy() : _prefixTextBox.Text;
            string suffix = _sequenceCombo.SelectedIndex == 1 ? LotDivider.IndexToLetters(index) : (index + 1).ToString(CultureInfo.InvariantCulture);
            return prefix + suffix;
        }

        /// <summary>
        /// Rebuilds _sublots from the lot totals, the current mode and that mode's inputs, then
        /// redraws the grid. Every branch stops at 200 pieces, rounds to two decimals, and usually
        /// ends with a remainder row that has IsEnabled set and the aQu() suffix on its name. Edits
        /// made in the grid are discarded.
        /// </summary>
        private void RecalculateSublots()
        {
            // Without a lot it only warns. The existing rows are kept because the clear comes
            // after this guard.
            if (_lot == null)
            {
                InfoDialog.Show(Resources.ResourceStrings.aQT(), Resources.ResourceStrings.aQt(), Resources.ResourceStrings.aQU(), null, ExportFormat.Csv);
                return;
            }
            // Height is the lot's total area and Elevation its total front for every formula
            // below.
            double totalArea = _lot.Height;
            double totalFront = _lot.Elevation;
            // Repeat (second entry) keeps cutting equal pieces until the remainder is too small.
            // Otherwise a single piece plus a remainder is made.
            bool repeat = _repeatCombo.SelectedIndex == 1;
            _sublots.Clear();
            LogLevel mode = GetEffectiveMode();
            if (mode == LogLevel.Silent)
            {
                // Percent-each applies only to the mixed mode. With _divisionMode 0 the count and
                // percent boxes are used; otherwise the mixed value box is read as a count.
                bool percentEach = _divisionMode == 4 && _percentEachMode;
                if (!percentEach && _divisionMode == 0)
                {
                    string percentText = _percentTextBox.Text.Trim().Replace(',', '.');
                    int parsedCount;
                    // An unparsable count defaults to 4; parsed counts are clamped to 2 to 200.
                    int count = int.TryParse(_countTextBox.Text.Trim().Replace(',', '.'), out parsedCount) ? Utilities.Clamp(parsedCount, 2, 200) : 4;
                    double parsedPercent;
                    double percent = double.TryParse(percentText, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedPercent) ? parsedPercent : 100d / count;
                    double equalPercent = Math.Round(100d / count, 2);
                    // A percent more than 0.05 away from the equal share, and within 0.1 to 99.5,
                    // means fixed-size pieces plus a remainder instead of equal pieces.
                    if (Math.Abs(percent - equalPercent) > 0.05 && percent > 0.1 && percent < 99.5)
                    {
                        double usedPercent = 0d;
                        int index = 0;
                        // Adds pieces while the unused share exceeds the piece share plus 0.05.
                        // Example with area 1000 and 30%: shares used 0, 30 and 60 each add a 300
                        // piece, then 10 remains and the loop stops at index 3.
                        for (; 100d - usedPercent > percent + 0.05 && index < 200; usedPercent += percent, index++)
                        {
                            double area = Math.Round(totalArea * (percent / 100d), 2);
                            _sublots.Add(new LabelBox { Title = GetSublotName(index), Left = area, Right = Math.Round(percent, 2), IsEnabled = false });
                        }
                        // Continuing the example: the remainder is 10% and 1000 - 900 = 100 of
                        // area, each floored at 0.01.
                        double remainderPercent = Math.Max(0.01, Math.Round(100d - usedPercent, 2));
                        double remainderArea = Math.Max(0.01, Math.Round(totalArea - _sublots.Sum(s => s.Left), 2));
                        _sublots.Add(new LabelBox { Title = GetSublotName(index) + Resources.ResourceStrings.aQu(), Left = remainderArea, Right = remainderPercent, IsEnabled = true });
                    }
                    else
                    {
                        // Equal pieces use the rounded share; the last piece takes whatever area
                        // is left, so the rounding error lands there. Example: 1000 in 3 gives
                        // 333.33, 333.33 and 333.34. Every row's percent stays at 33.33.
                        double area = Math.Round(totalArea / count, 2);
                        double share = Math.Round(100d / count, 2);
                        double usedArea = 0d;
                        for (int i = 0; i < count; i++)
                        {
                            bool isLast = i == count - 1;
                            double sublotArea = isLast ? Math.Max(0.01, Math.Round(totalArea - usedArea, 2)) : area;
                            usedArea += sublotArea;
                            // Only the last equal piece is flagged as the remainder, which keeps
                            // it read-only in the grid.
                            _sublots.Add(new LabelBox { Title = GetSublotName(i), Left = sublotArea, Right = share, IsEnabled = isLast });
                        }
                    }
                }
                else if (percentEach)
                {
                    double parsedPercent;
                    // The mixed value is a percent clamped to 0.1 to 99, defaulting to 25 when
                    // unparsable.
                    double percent = double.TryParse(_mixedValueTextBox.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsedPercent) ? Utilities.Clamp(parsedPercent, 0.1, 99d) : 25d;
                    double area = Math.Round(totalArea * (percent / 100d), 2);
                    // Without repeat, the result is one piece of that percent and a remainder of
                    // the rest.
                    if (!repeat)
                    {
                        double remainderArea = Math.Round(totalArea - area, 2);
                        _sublots.Add(new LabelBox { Title = GetSublotName(0), Left = area, Right = Math.Round(percent, 2), IsEnabled = false });
                        _sublots.Add(new LabelBox { Title = GetSublotName(1) + Resources.ResourceStrings.aQu(), Left = remainderArea, Right = Math.Round(100d - percent, 2), IsEnabled = true });
                    }
                    else
                    {
                        double usedPercent = 0d;
                        int index = 0;
                        // Repeat works like the count branch. Example: 25% gives pieces at shares
                        // used 0, 25 and 50; at 75 only 25 is left, which is not above 25.05, so
                        // the fourth row is a 25% remainder.
                        for (; 100d - usedPercent > percent + 0.05 && index < 200; usedPercent += percent, index++)
                        {
                            _sublots.Add(new LabelBox { Title = GetSublotName(index), Left = area, Right = Math.Round(percent, 2), IsEnabled = false });
                        }
                        double remainderPercent = Math.Max(0.01, Math.Round(100d - usedPercent, 2));
                        // Here the remainder area comes from the remainder percent rather than by
                        // subtracting the pieces.
                        double remainderArea = Math.Max(0.01, Math.Round(totalArea * (remainderPercent / 100d), 2));
                        _sublots.Add(new LabelBox { Title = GetSublotName(index) + Resources.ResourceStrings.aQu(), Left = remainderArea, Right = remainderPercent, IsEnabled = true });
                    }
                }
                else
                {
                    int parsedCount;
                    // The mixed box read as a count, defaulting to 4 and clamped to 2 to 200, cut
                    // into equal pieces as in the count branch.
                    int count = int.TryParse(_mixedValueTextBox.Text.Trim().Replace(',', '.'), out parsedCount) ? Utilities.Clamp(parsedCount, 2, 200) : 4;
                    double area = Math.Round(totalArea / count, 2);
                    double share = Math.Round(100d / count, 2);
                    double usedArea = 0d;
                    for (int i = 0; i < count; i++)
                    {
                        bool isLast = i == count - 1;
                        double sublotArea = isLast ? Math.Max(0.01, Math.Round(totalArea - usedArea, 2)) : area;
                        usedArea += sublotArea;
                        _sublots.Add(new LabelBox { Title = GetSublotName(i), Left = sublotArea, Right = share, IsEnabled = isLast });
                    }
                }
            }
            else if (mode == LogLevel.Error)
            {
                double requestedArea;
                // The requested area comes from the mixed box in mode 4 and from the value box
                // otherwise. Anything unparsable or not positive becomes 120.
                if (!double.TryParse((_divisionMode == 4 ? _mixedValueTextBox.Text : _valueTextBox.Text).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out requestedArea) || requestedArea <= 0d)
                {
                    requestedArea = 120d;
                }
                // A piece may not exceed 99% of the lot, so at least 1% is always left as
                // remainder.
                double area = Math.Min(requestedArea, totalArea * 0.99);
                // Example without repeat, area 1000 and requested 300: rows of 300 (30%) and a 700
                // remainder (70%).
                if (!repeat)
                {
                    double remainderArea = Math.Round(totalArea - area, 2);
                    _sublots.Add(new LabelBox { Title = GetSublotName(0), Left = Math.Round(area, 2), Right = Math.Round(area / totalArea * 100d, 2), IsEnabled = false });
                    _sublots.Add(new LabelBox { Title = GetSublotName(1) + Resources.ResourceStrings.aQu(), Left = remainderArea, Right = Math.Round(remainderArea / totalArea * 100d, 2), IsEnabled = true });
                }
                else
                {
                    double usedArea = 0d;
                    int index = 0;
                    // With repeat and the same numbers, pieces are added at used areas 0, 300 and
                    // 600. At 900 only 100 is left, which is not above 300.05, so the remainder
                    // row is 100.
                    for (; totalArea - usedArea > area + 0.05 && index < 200; usedArea += area, index++)
                    {
                        _sublots.Add(new LabelBox { Title = GetSublotName(index), Left = Math.Round(area, 2), Right = Math.Round(area / totalArea * 100d, 2), IsEnabled = false });
                    }
                    double remainderArea = Math.Max(0.01, Math.Round(totalArea - usedArea, 2));
                    _sublots.Add(new LabelBox { Title = GetSublotName(index) + Resources.ResourceStrings.aQu(), Left = remainderArea, Right = Math.Round(remainderArea / totalArea * 100d, 2), IsEnabled = true });
                }
            }
            else if (mode == LogLevel.Warning)
            {
                double requestedCount;
                if (!double.TryParse((_divisionMode == 4 ? _mixedValueTextBox.Text : _valueTextBox.Text).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out requestedCount) || requestedCount <= 0d)
                {
                    requestedCount = 2d;
                }
                // Equal-front mode rounds the requested count, defaults to 2, and clamps to 2 to
                // 200.
                int count = Utilities.Clamp((int)Math.Round(requestedCount), 2, 200);
                // Front, area and share are each the total divided by the count and rounded. No
                // piece absorbs the rounding, so the sums can differ slightly from the totals.
                double front = Math.Round(totalFront / count, 2);
                double share = Math.Round(100d / count, 2);
                double area = Math.Round(totalArea / count, 2);
                for (int i = 0; i < count; i++)
                {
                    // No row is flagged as remainder in this mode, and RefreshGrid shows a fixed
                    // status for every row.
                    _sublots.Add(new LabelBox { Title = GetSublotName(i), Top = front, Left = area, Right = share, IsEnabled = false });
                }
            }
            else if (mode == LogLevel.Info)
            {
                double requestedFront;
                if (!double.TryParse((_divisionMode == 4 ? _mixedValueTextBox.Text : _valueTextBox.Text).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out requestedFront) || requestedFront <= 0d)
                {
                    requestedFront = 6d;
                }
                // The requested front defaults to 6 and is capped at 98% of the total front.
                double front = Math.Min(requestedFront, totalFront * 0.98);
                // Area follows from the front share. Example with front 20, area 1000 and 6
                // requested: 30% and 300, then a remainder of 14 front, 70% and 700.
                if (!repeat)
                {
                    double remainderFront = Math.Round(totalFront - front, 2);
                    double share = Math.Round(front / totalFront * 100d, 2);
                    _sublots.Add(new LabelBox { Title = GetSublotName(0), Top = Math.Round(front, 2), Left = Math.Round(totalArea * share / 100d, 2), Right = share, IsEnabled = false });
                    _sublots.Add(new LabelBox { Title = GetSublotName(1) + Resources.ResourceStrings.aQu(), Top = remainderFront, Left = Math.Round(totalArea * (100d - share) / 100d, 2), Right = Math.Round(100d - share, 2), IsEnabled = true });
                }
                else
                {
                    double usedFront = 0d;
                    int index = 0;
                    // With repeat and the same numbers, pieces are added at used fronts 0, 6 and
                    // 12. At 18 only 2 is left, so the remainder is front 2, 10% and area 100.
                    for (; totalFront - usedFront > front + 0.05 && index < 200; usedFront += front, index++)
                    {
                        double share = Math.Round(front / totalFront * 100d, 2);
                        _sublots.Add(new LabelBox { Title = GetSublotName(index), Top = Math.Round(front, 2), Left = Math.Round(totalArea * share / 100d, 2), Right = share, IsEnabled = false });
                    }
                    // The remainder front is floored at 0.05 rather than the 0.01 used for areas.
                    double remainderFront = Math.Max(0.05, Math.Round(totalFront - usedFront, 2));
                    double remainderShare = Math.Round(remainderFront / totalFront * 100d, 2);
                    _sublots.Add(new LabelBox { Title = GetSublotName(index) + Resources.ResourceStrings.aQu(), Top = remainderFront, Left = Math.Round(totalArea * remainderShare / 100d, 2), Right = remainderShare, IsEnabled = true });
                }
            }
            // Every branch ends here, so the grid and the status line always reflect the rebuilt
            // list.
            RefreshGrid();
        }

        /// <summary>
        /// Halves the remainder row into a normal piece and a new remainder. Example with rows 300,
        /// 300 and remainder 400 in a 1000 lot: the last becomes 200 (20%) and a new 200 remainder
        /// is added.
        /// </summary>
        private void SplitLastSublot()
        {
            // Only for area-based modes with a lot and at least one row.
            if (_lot == null || _sublots.Count == 0 || !IsAreaBasedMode()) return;
            LabelBox last = _sublots[_sublots.Count - 1];
            // A remainder of 1 or less is refused with a message instead of producing pieces that
            // are too small.
            if (last.Left <= 1d)
            {
                InfoDialog.Show(Resources.ResourceStrings.aQV(), Resources.ResourceStrings.aQv(), Resources.ResourceStrings.aQW(), null, ExportFormat.Json);
                return;
            }
            double half = Math.Round(last.Left * 0.5, 2);
            double halfPercent = Math.Round(half / _lot.Height * 100d, 2);
            last.IsEnabled = false;
            // The old remainder loses its suffix by being renamed from its position.
            last.Title = GetSublotName(_sublots.Count - 1);
            last.Left = half;
            last.Right = halfPercent;
            // The new remainder is the lot area minus all rows, so earlier rounding is absorbed
            // there.
            double usedArea = _sublots.Sum(s => s.Left);
            double remainderArea = Math.Max(0.01, Math.Round(_lot.Height - usedArea, 2));
            _sublots.Add(new LabelBox { Title = GetSublotName(_sublots.Count) + Resources.ResourceStrings.aQu(), Left = remainderArea, Right = Math.Round(remainderArea / _lot.Height * 100d, 2), IsEnabled = true });
            RefreshGrid();
        }

        /// <summary>
        /// Joins two neighbouring rows. Areas and fronts are added and the percent recomputed. When
        /// the second row was the remainder, the merged row becomes the remainder and takes the
        /// aQY() suffix. If a subdivision is already drawn, it is redrawn.
        /// </summary>
        private void MergeSublots()
        {
            if (_lot == null || _sublots.Count < 2)
            {
                InfoDialog.Show(Resources.ResourceStrings.aQw(), Resources.ResourceStrings.aQX(), Resources.ResourceStrings.aQx(), null, ExportFormat.Csv);
                return;
            }
            // By default the last two rows are merged.
            int firstIndex = _sublots.Count - 2;
            // A current cell before the last two rows makes that row and the next the pair. Rows
            // from the second-to-last on keep the default pair.
            if (_sublotGrid.CurrentCell != null && _sublotGrid.CurrentCell.RowIndex >= 0 && _sublotGrid.CurrentCell.RowIndex < _sublots.Count - 2)
            {
                firstIndex = _sublotGrid.CurrentCell.RowIndex;
            }
            int secondIndex = firstIndex + 1;
            LabelBox target = _sublots[firstIndex];
            LabelBox merged = _sublots[secondIndex];
            double area = Math.Round(target.Left + merged.Left, 2);
            double front = Math.Round(target.Top + merged.Top, 2);
            // The aQu() suffix is removed from the surviving row's name before deciding whether to
            // add aQY().
            string baseName = target.Title.Replace(Resources.ResourceStrings.aQu(), Resources.ResourceStrings.C()).Trim();
            target.Title = secondIndex == _sublots.Count - 1 ? baseName + Resources.ResourceStrings.aQY() : baseName;
            target.Left = area;
            target.Top = front;
            target.Right = Math.Round(area / _lot.Height * 100d, 2);
            // The merged row is the remainder exactly when it absorbed the last row.
            target.IsEnabled = secondIndex == _sublots.Count - 1;
            _sublots.RemoveAt(secondIndex);
            // With two or more rows left, the last row's area and percent are reset from the
            // others. Example in 1000 with 300, 300 and remainder 400, cursor on row 0: the merged
            // row is 600 and the remainder stays 400.
            if (_sublots.Count >= 2)
            {
                double totalArea = _lot.Height;
                double usedArea = _sublots.Take(_sublots.Count - 1).Sum(s => s.Left);
                LabelBox last = _sublots[_sublots.Count - 1];
                last.Left = Math.Max(0.01, Math.Round(totalArea - usedArea, 2));
                last.Right = Math.Max(0.01, Math.Round(100d - _sublots.Take(_sublots.Count - 1).Sum(s => s.Right), 2));
            }
            RefreshGrid();
            _mergeButton.Enabled = _sublots.Count >= 2;
            _gridStatusLabel.Text = string.Format(Resources.ResourceStrings.aQy(), target.Title, target.Left);
            // Redrawing needs a prior subdivision; without one only the grid changes.
            if (_subdivision != null && _sublots.Count >= 2)
            {
                ExecuteSubdivision(false, false);
            }
        }

        /// <summary>
        /// Drops the row just before the remainder and gives its area back to the remainder. It
        /// needs more than two rows and an area-based mode.
        /// </summary>
        private void RemoveSublot()
        {
            if (_lot == null || _sublots.Count <= 2 || !IsAreaBasedMode()) return;
            _sublots.RemoveAt(_sublots.Count - 2);
            RebalanceRemainder();
            RefreshGrid();
        }

        /// <summary>
        /// Makes the last row absorb whatever the other rows leave. Every other row loses its
        /// remainder flag and gets its percent recomputed from its area. The last row's percent is
        /// 100 minus the others' percents, so the percent column sums to 100 even after rounding.
        /// </summary>
        private void RebalanceRemainder()
        {
            if (_lot == null || _sublots.Count < 2) return;
            double totalArea = _lot.Height;
            double usedArea = 0d;
            for (int i = 0; i < _sublots.Count - 1; i++)
            {
                _sublots[i].IsEnabled = false;
                _sublots[i].Right = Math.Round(_sublots[i].Left / totalArea * 100d, 2);
                usedArea += _sublots[i].Left;
            }
            // Example: a 1000 lot with rows 250 and 300 before the last gives a remainder of 450,
            // floored at 0.01 if the others already exceed the lot.
            double remainderArea = Math.Max(0.01, Math.Round(totalArea - usedArea, 2));
            LabelBox last = _sublots[_sublots.Count - 1];
            last.IsEnabled = true;
            last.Left = remainderArea;
            last.Right = Math.Max(0.01, Math.Round(100d - _sublots.Take(_sublots.Count - 1).Sum(s => s.Right), 2));
        }

        /// <summary>
        /// Rebuilds all grid rows from _sublots, sets which cells may be edited, colors the
        /// remainder row, updates the merge button and writes totals into the status line.
        /// _refreshingGrid is held so the rebuild's own events are ignored.
        /// </summary>
        private void RefreshGrid()
        {
            // An open editor, such as the next cell entered right after a commit, is ended first
            // with its events ignored, since clearing rows would tear down the active editor.
            if (_sublotGrid.IsCurrentCellInEditMode)
            {
                _refreshingGrid = true;
                try
                {
                    _sublotGrid.EndEdit();
                }
                finally
                {
                    _refreshingGrid = false;
                }
            }
            if (_sublotGrid.IsCurrentCellInEditMode) return;
            _refreshingGrid = true;
            try
            {
                LogLevel mode = GetEffectiveMode();
                // Area and percent are editable only in the Silent and Error modes; the percent
                // flag repeats the area rule.
                bool areaEditable = mode == LogLevel.Silent || mode == LogLevel.Error;
                bool percentEditable = mode == LogLevel.Silent || mode == LogLevel.Error;
                // Only the Info mode allows editing fronts.
                bool frontEditable = mode == LogLevel.Info;
                _sublotGrid.Rows.Clear();
                for (int i = 0; i < _sublots.Count; i++)
                {
                    LabelBox sublot = _sublots[i];
                    // The Warning mode shows one fixed status for every row; other modes show
                    // remainder or normal status from IsEnabled.
                    string status = mode == LogLevel.Warning ? Resources.ResourceStrings.aqA() : sublot.IsEnabled ? Resources.ResourceStrings.aQz() : Resources.ResourceStrings.aQZ();
                    int rowIndex = _sublotGrid.Rows.Add(
                        sublot.Title,
                        sublot.Left.ToString(Resources.ResourceStrings.jF(), CultureInfo.InvariantCulture),
                        sublot.Right.ToString(Resources.ResourceStrings.jF(), CultureInfo.InvariantCulture),
                        sublot.Top > 0.01 ? sublot.Top.ToString(Resources.ResourceStrings.jF(), CultureInfo.InvariantCulture) : Resources.ResourceStrings.cA(),
                        sublot.Bottom > 0.01 ? sublot.Bottom.ToString(Resources.ResourceStrings.jF(), CultureInfo.InvariantCulture) : Resources.ResourceStrings.cA(),
                        status);
                    DataGridViewRow row = _sublotGrid.Rows[rowIndex];
                    // Names stay editable for every row, including the remainder.
                    row.Cells[Resources.ResourceStrings.aOs()].ReadOnly = false;
                    // The remainder row never allows value edits; its values come from
                    // RebalanceRemainder.
                    row.Cells[Resources.ResourceStrings.aOt()].ReadOnly = sublot.IsEnabled || !areaEditable;
                    row.Cells[Resources.ResourceStrings.aOu()].ReadOnly = sublot.IsEnabled || !percentEditable;
                    row.Cells[Resources.ResourceStrings.aOv()].ReadOnly = sublot.IsEnabled || !frontEditable;
                    if (sublot.IsEnabled)
                    {
                        row.DefaultCellStyle.ForeColor = Color.FromArgb(125, 211, 252);
                    }
                }
                if (_mergeButton != null)
                {
                    _mergeButton.Enabled = _lot != null && _sublots.Count >= 2;
                }
                // The status line compares the summed row areas and percents with the lot area and
                // adds the mode wording.
                if (_lot != null && _sublots.Count > 0)
                {
                    double sumArea = _sublots.Sum(s => s.Left);
                    double sumPercent = _sublots.Sum(s => s.Right);
                    string modeText = IsAreaBasedMode() ? Resources.ResourceStrings.aqB() : Resources.ResourceStrings.aqa();
                    _gridStatusLabel.Text = string.Format(Resources.ResourceStrings.aqb(), sumArea, _lot.Height, sumPercent, modeText);
                }
            }
            finally
            {
                _refreshingGrid = false;
            }
        }

        /// <summary>
        /// Writes a finished cell edit back into _sublots. Names are accepted in any mode. Area,
        /// percent or front edits are clamped, and the remainder is rebalanced. A deferred refresh
        /// then restores the grid from the list, which also undoes invalid input.
        /// </summary>
        private void OnGridCellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // Edits raised during RefreshGrid, or on rows outside the list, are ignored.
            if (_refreshingGrid || _lot == null || e.RowIndex < 0 || e.RowIndex >= _sublots.Count) return;
            LabelBox sublot = _sublots[e.RowIndex];
            string columnName = _sublotGrid.Columns[e.ColumnIndex].Name;
            // The cell text is trimmed and commas become points, so both decimal separators parse
            // the same way below.
            string value = (_sublotGrid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString() ?? Resources.ResourceStrings.C()).Trim().Replace(',', '.');
            // A blank name is ignored and the old name returns on refresh.
            if (columnName == Resources.ResourceStrings.aOs())
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    sublot.Title = value;
                }
                QueueGridRefresh();
                return;
            }
            // Value edits are refused in the equal-front mode and on the remainder row; the
            // refresh puts the previous value back.
            if (!IsAreaBasedMode() || sublot.IsEnabled)
            {
                QueueGridRefresh();
                return;
            }
            LogLevel mode = GetEffectiveMode();
            double totalArea = _lot.Height;
            // Sums the areas of every non-remainder row except the edited one.
            double otherArea = 0d;
            for (int i = 0; i < _sublots.Count - 1; i++)
            {
                if (i != e.RowIndex)
                {
                    otherArea += _sublots[i].Left;
                }
            }
            // The most the edited row may take while leaving 0.1 for the remainder, and never less
            // than 0.1. Example: in 1000 with the other rows totalling 300, the cap is 699.9.
            double maxArea = Math.Max(0.1, totalArea - otherArea - 0.1);
            if (columnName == Resources.ResourceStrings.aOt() && (mode == LogLevel.Silent || mode == LogLevel.Error))
            {
                double area;
                // Area entries of 0.05 or less, or unparsable text, are discarded.
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out area) || area <= 0.05)
                {
                    QueueGridRefresh();
                    return;
                }
                // Over the cap, the value is cut to the cap and the status line says so. Example:
                // typing 800 with a 699.9 cap stores 699.9, leaving 0.1 to the remainder.
                if (area > maxArea)
                {
                    area = Math.Round(maxArea, 2);
                    _gridStatusLabel.Text = string.Format(Resources.ResourceStrings.aqC(), area);
                }
                sublot.Left = Math.Round(area, 2);
                // Recomputes every percent and the remainder from the new area before the grid is
                // redrawn.
                RebalanceRemainder();
                QueueGridRefresh();
                return;
            }
            if (columnName == Resources.ResourceStrings.aOu() && (mode == LogLevel.Silent || mode == LogLevel.Error))
            {
                double percent;
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out percent) || percent <= 0.01)
                {
                    QueueGridRefresh();
                    return;
                }
                // A percent is stored as area. Example: 35% of 1000 gives 350, unless the cap is
                // lower.
                double area = totalArea * (percent / 100d);
                if (area > maxArea)
                {
                    area = maxArea;
                    _gridStatusLabel.Text = Resources.ResourceStrings.aqc();
                }
                sublot.Left = Math.Round(area, 2);
                RebalanceRemainder();
                QueueGridRefresh();
                return;
            }
            // Front edits apply only in the Info mode. Invalid text or fronts of 0.05 or less fall
            // through to the refresh unchanged.
            if (columnName == Resources.ResourceStrings.aOv() && mode == LogLevel.Info)
            {
                double front;
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out front) && front > 0.05)
                {
                    sublot.Top = Math.Round(front, 2);
                    // The front is turned into a share of the total front, clamped to 0.1 to 99%.
                    double percent = Utilities.Clamp(sublot.Top / _lot.Elevation * 100d, 0.1, 99d);
                    // Example: front 5 on a total front of 20 gives 25%, so an area of 250,
                    // further limited by the cap.
                    sublot.Left = Math.Min(maxArea, Math.Round(totalArea * (percent / 100d), 2));
                    RebalanceRemainder();
                }
                QueueGridRefresh();
            }
        }

        /// <summary>
        /// Draws the current rows through LotDivider.SubdivideLot. On success it stores the result
        /// and replaces _sublots with the drawn children's values, then refreshes the drawing's
        /// tables. keepVisible lets SaveSettings redraw without hiding the form.
        /// </summary>
        private void ExecuteSubdivision(bool keepVisible = false, bool inLayout = false)
        {
            // At least two rows and a picked lot are required; otherwise the user is told and
            // nothing is drawn.
            if (_lot == null || _sublots.Count < 2)
            {
                InfoDialog.Show(Resources.ResourceStrings.aQN(), Resources.ResourceStrings.aQo(), Resources.ResourceStrings.aqD(), null, ExportFormat.Csv);
                return;
            }
            LogLevel mode = GetEffectiveMode();
            // The orientation choice and the four division-page checkboxes travel to LotDivider in
            // these LayerOptions flags, alongside the effective mode.
            LayerOptions options = new LayerOptions
            {
                Target = mode,
                IsVisible = _orientationCombo.SelectedIndex == 0,
                IsLocked = _showAreaCheck.Checked,
                IsFrozen = _showDistancesCheck.Checked,
                IsPlottable = _keepMatrixCheck.Checked,
                IsSelectable = _showVerticesCheck.Checked
            };
            // The form is hidden only when not called with keepVisible, and shown again in finally
            // on the same condition.
            if (!keepVisible)
            {
                Visible = false;
            }
            try
            {
                LayoutNode result;
                string message;
                // Success also requires a non-null result. On failure any non-empty message is
                // shown and the rows stay as they were.
                if (LotDivider.SubdivideLot(_lot, _sublots, options, out result, out message, inLayout) && result != null)
                {
                    // The drawn result now backs labelling, tables, layout and export.
                    _subdivision = result;
                    // In equal-front mode no child becomes the remainder, matching how
                    // RecalculateSublots builds that mode.
                    bool equalFronts = mode == LogLevel.Warning;
                    _sublots.Clear();
                    // Each child maps back to a row: Text to the name, OffsetY to area, Height to
                    // percent, OffsetX to front, Scale to the fifth column. LabelSublots uses the
                    // same mapping.
                    for (int i = 0; i < result.Children.Count; i++)
                    {
                        Annotation child = result.Children[i];
                        _sublots.Add(new LabelBox
                        {
                            Title = child.Text,
                            Left = Math.Round(child.OffsetY, 2),
                            Right = Math.Round(child.Height, 2),
                            Top = Math.Round(child.OffsetX, 2),
                            Bottom = Math.Round(child.Scale, 2),
                            IsEnabled = !equalFronts && i == result.Children.Count - 1
                        });
                    }
                    RefreshGrid();
                    _gridStatusLabel.Text = string.Format(Resources.ResourceStrings.aqd(), result.Children.Count, result.MaxX);
                    // The table style comes from the layout page combo and falls back to the
                    // configured style when that combo is null.
                    LotDivider.RefreshSubdivisionDrawing(_lot, result.Children, _tableStyleCombo?.Text ?? _config.EstiloTabla, _lastLayoutName);
                    return;
                }
                if (!string.IsNullOrWhiteSpace(message))
                {
                    InfoDialog.Show(Resources.ResourceStrings.aQN(), Resources.ResourceStrings.zI(), message, null, ExportFormat.Json);
                }
            }
            finally
            {
                if (!keepVisible)
                {
                    Visible = true;
                    BringToFront();
                }
            }
        }

        /// <summary>
        /// Removes the lot's drawn graphics through LotDivider. With no lot, a default ObjectId is
        /// passed. On success the stored subdivision is dropped and, if a lot is picked, the rows
        /// are rebuilt from the inputs.
        /// </summary>
        private void ClearLot()
        {
            string message;
            if (LotDivider.ClearLotGraphics(_lot?.ParentId ?? default(Autodesk.AutoCAD.DatabaseServices.ObjectId), out message))
            {
                _subdivision = null;
                if (_lot != null)
                {
                    RecalculateSublots();
                }
                _gridStatusLabel.Text = Resources.ResourceStrings.aqE();
                return;
            }
            InfoDialog.Show(Resources.ResourceStrings.aqe(), Resources.ResourceStrings.zI(), message, null, ExportFormat.Json);
        }

        /// <summary>
        /// Labels the drawn sublots with the division page's prefix, sequence and area options plus
        /// the relabel choice. On success, when a subdivision exists, the rows are reloaded from
        /// the annotations.
        /// </summary>
        private void LabelSublots()
        {
            // Without a subdivision an empty list is passed, so the result depends on what
            // LotDivider.LabelSublots does with no annotations.
            List<Annotation> annotations = _subdivision?.Children ?? new List<Annotation>();
            string prefix = string.IsNullOrEmpty(_prefixTextBox.Text) ? Resources.ResourceStrings.gy() : _prefixTextBox.Text;
            bool useLetters = _sequenceCombo.SelectedIndex == 1;
            bool relabel = _relabelCheck.Checked;
            bool showArea = _showAreaCheck.Checked;
            Visible = false;
            try
            {
                string message;
                if (LotDivider.LabelSublots(annotations, prefix, useLetters, relabel, showArea, out message))
                {
                    // The last annotation is always marked as the remainder here, including in
                    // equal-front mode.
                    if (_subdivision != null)
                    {
                        _sublots.Clear();
                        for (int i = 0; i < annotations.Count; i++)
                        {
                            Annotation annotation = annotations[i];
                            _sublots.Add(new LabelBox
                            {
                                Title = annotation.Text,
                                Left = Math.Round(annotation.OffsetY, 2),
                                Right = Math.Round(annotation.Height, 2),
                                Top = Math.Round(annotation.OffsetX, 2),
                                Bottom = Math.Round(annotation.Scale, 2),
                                IsEnabled = i == annotations.Count - 1
                            });
                        }
                        RefreshGrid();
                    }
                    InfoDialog.Show(Resources.ResourceStrings.aqF(), Resources.ResourceStrings.aqf(), message, null, ExportFormat.Text);
                    return;
                }
                // On failure, messages containing the ajF() text are not shown.
                if (!string.IsNullOrWhiteSpace(message) && !StringExtensions.ContainsWithComparison(message, Resources.ResourceStrings.ajF(), StringComparison.OrdinalIgnoreCase))
                {
                    InfoDialog.Show(Resources.ResourceStrings.aqF(), Resources.ResourceStrings.zI(), message, null, ExportFormat.Json);
                }
            }
            finally
            {
                Visible = true;
                BringToFront();
                Activate();
                ThemeManager.RefreshFormTheme(this);
            }
        }

        /// <summary>
        /// Draws the sublot area table for the current subdivision with the chosen style,
        /// optionally with a summary. The form is hidden during the call and restored afterwards.
        /// </summary>
        private void DrawAreaTable()
        {
            List<Annotation> annotations = _subdivision?.Children ?? new List<Annotation>();
            string styleName = _tableStyleCombo.Text;
            Visible = false;
            try
            {
                string message;
                if (LotDivider.DrawSublotAreaTable(annotations, styleName, out message, _lot, _includeSummaryCheck.Checked, null))
                {
                    InfoDialog.Show(Resources.ResourceStrings.aqG(), Resources.ResourceStrings.aqg(), message, null, ExportFormat.Text);
                    return;
                }
                if (!string.IsNullOrWhiteSpace(message) && !StringExtensions.ContainsWithComparison(message, Resources.ResourceStrings.ajF(), StringComparison.OrdinalIgnoreCase))
                {
                    InfoDialog.Show(Resources.ResourceStrings.aqH(), Resources.ResourceStrings.zI(), message, null, ExportFormat.Json);
                }
            }
            finally
            {
                Visible = true;
                BringToFront();
                Activate();
                ThemeManager.RefreshFormTheme(this);
            }
        }

        /// <summary>
        /// Draws the lot summary table from the lot and the current subdivision, hiding the form in
        /// the same way.
        /// </summary>
        private void DrawSummaryTable()
        {
            List<Annotation> annotations = _subdivision?.Children ?? new List<Annotation>();
            string styleName = _tableStyleCombo.Text;
            Visible = false;
            try
            {
                string message;
                if (LotDivider.DrawPredioSummaryTable(_lot, annotations, styleName, out message, null))
                {
                    InfoDialog.Show(Resources.ResourceStrings.aqh(), Resources.ResourceStrings.aqI(), message, null, ExportFormat.Text);
                    return;
                }
                if (!string.IsNullOrWhiteSpace(message) && !StringExtensions.ContainsWithComparison(message, Resources.ResourceStrings.ajF(), StringComparison.OrdinalIgnoreCase))
                {
                    InfoDialog.Show(Resources.ResourceStrings.aqi(), Resources.ResourceStrings.zI(), message, null, ExportFormat.Json);
                }
            }
            finally
            {
                Visible = true;
                BringToFront();
                Activate();
                ThemeManager.RefreshFormTheme(this);
            }
        }

        /// <summary>
        /// Gathers the layout page into PageSettings for BuildLotLayout and the report export. It
        /// holds the title-block texts, the paper, the orientation flag, both scales, the table
        /// style, the vertex numbering choice and the decimals from the saved config.
        /// </summary>
        private PageSettings BuildPageSettings()
        {
            // An unparsable main scale becomes 500, and the value is limited to 10 to 500000. The
            // secondary scale defaults to 5000 and is limited to 100 to 1000000.
            double scale = Utilities.Clamp(LotTools.ParseDouble(_scaleTextBox.Text, 500d), 10d, 500000d);
            double secondaryScale = Utilities.Clamp(LotTools.ParseDouble(_secondaryScaleTextBox.Text, 5000d), 100d, 1e+06);
            return new PageSettings
            {
                Enabled = false,
                Template = _templateTextBox.Text.Trim(),
                Tag = _tagTextBox.Text.Trim(),
                Source = _sourceTextBox.Text.Trim(),
                Alias = _aliasTextBox.Text.Trim(),
                Key = _keyTextBox.Text.Trim(),
                Category = _categoryTextBox.Text.Trim(),
                Description = _descriptionTextBox.Text.Trim(),
                Owner = _ownerTextBox.Text.Trim(),
                Mode = _modeCombo.Text,
                Suffix = Resources.ResourceStrings.WY(),
                Title = Resources.ResourceStrings.wa(),
                Path = _paperCombo.Text,
                Autoscale = _paperOrientationCombo.SelectedIndex == 0,
                MinimumLength = scale,
                MaximumLength = secondaryScale,
                Location = _tableStyleCombo.Text,
                Identifier = _config.UsarPrefijoNumeroVertices ? Resources.ResourceStrings.Hf() : Resources.ResourceStrings.JW(),
                Reference = string.IsNullOrWhiteSpace(_config.PrefijoVertice) ? Resources.ResourceStrings.gz() : _config.PrefijoVertice,
                Width = _config.DecimalesDistancia,
                Height = _config.DecimalesCoordenadas
            };
        }

        private void ShowPlotRecommendation(Control anchor)
        {
            if (_lot == null)
            {
                InfoDialog.Show(Resources.ResourceStrings.aqJ(), Resources.ResourceStrings.aqj(), Resources.ResourceStrings.aqK(), null, ExportFormat.Csv);
                return;
            }
            // As in UpdatePaperRecommendation, the lot's parent is measured unless it is null or
            // erased.
            Autodesk.AutoCAD.DatabaseServices.ObjectId lotId = _lot.ParentId.IsNull || _lot.ParentId.IsErased ? _lot.EntityId : _lot.ParentId;
            // Builds a recommendation object. Its Title is the paper, Enabled the orientation,
            // LowerBound and UpperBound the two scales, and Prefix the text shown on the label.
            AppSettings loadedInfo = TitleBlockDrawer.BuildPlotRecommendation(lotId, false, null, null);
            ScaleSettings scaleProfile = StandardsManager.CreateScaleProfile(loadedInfo.Title, loadedInfo.LowerBound);
            _recommendationLabel.Text = loadedInfo.Prefix;
            // The callback runs only if the user accepts in the popup. It writes paper,
            // orientation, both scales and the matching presets under _syncingScale, so the scale
            // box's own handler does not also recalculate.
            CalloutPopup popup = new CalloutPopup(false, loadedInfo, scaleProfile, anchor, () =>
            {
                _syncingScale = true;
                try
                {
                    if (_paperCombo.Items.Contains(loadedInfo.Title))
                    {
                        _paperCombo.SelectedItem = loadedInfo.Title;
                    }
                    // Enabled false selects the second orientation, as with Item2 in
                    // UpdatePaperRecommendation.
                    _paperOrientationCombo.SelectedIndex = !loadedInfo.Enabled ? 1 : 0;
                    _scaleTextBox.Text = loadedInfo.LowerBound.ToString(Resources.ResourceStrings.aL(), CultureInfo.InvariantCulture);
                    _secondaryScaleTextBox.Text = loadedInfo.UpperBound.ToString(Resources.ResourceStrings.aL(), CultureInfo.InvariantCulture);
                    string scalePreset = string.Format(Resources.ResourceStrings.Yy(), loadedInfo.LowerBound);
                    if (_scalePresetCombo.Items.Contains(scalePreset))
                    {
                        _scalePresetCombo.SelectedItem = scalePreset;
                    }
                    string secondaryPreset = string.Format(Resources.ResourceStrings.Yy(), loadedInfo.UpperBound);
                    if (_secondaryPresetCombo.Items.Contains(secondaryPreset))
                    {
                        _secondaryPresetCombo.SelectedItem = secondaryPreset;
                    }
                    _recommendationLabel.Text = loadedInfo.Prefix;
                }
                finally
                {
                    _syncingScale = false;
                }
            });
            // Shown modeless, owned by this form, so the dialog stays usable until the popup calls
            // back.
            popup.Show(this);
        }

        /// <summary>
        /// Builds a sheet layout for the lot with the current subdivision children, page settings
        /// and chosen template source. On success it remembers the new layout name and reports the
        /// layout, the piece count and the paper and scale.
        /// </summary>
        private void BuildLayout()
        {
            // The license check comes before the lot check, so an unlicensed user sees only the
            // license prompt.
            if (!LicenseManager.EnsureLicensed(Resources.ResourceStrings.agu(), true)) return;
            if (_lot == null)
            {
                InfoDialog.Show(Resources.ResourceStrings.aqk(), Resources.ResourceStrings.aqL(), Resources.ResourceStrings.aql(), null, ExportFormat.Csv);
                return;
            }
            // A lot without a subdivision still gets a layout, built from an empty list of
            // children.
            List<Annotation> annotations = _subdivision?.Children ?? new List<Annotation>();
            PageSettings settings = BuildPageSettings();
            bool useDrawingFile = _templateSourceCombo != null && _templateSourceCombo.SelectedIndex == 1;
            bool openAfter = _openAfterCheck != null && _openAfterCheck.Checked;
            // Passed even when the built-in source is selected; the useDrawingFile flag tells
            // BuildLotLayout whether to use it.
            string drawingPath = GetSelectedDrawingPath(_drawingFileCombo);
            string layoutName, message;
            if (TitleBlockDrawer.BuildLotLayout(_lot, annotations, settings, drawingPath, useDrawingFile, openAfter, _lastLayoutName, out layoutName, out message))
            {
                // Stored so the next layout build and RefreshSubdivisionDrawing receive it.
                _lastLayoutName = layoutName;
                InfoDialog.Show(
                    Resources.ResourceStrings.aqM(),
                    settings.Template,
                    message,
                    new (string, string)[]
                    {
                        (Resources.ResourceStrings.aqm(), layoutName),
                        (Resources.ResourceStrings.aqN(), string.Format(Resources.ResourceStrings.aqn(), annotations.Count)),
                        (Resources.ResourceStrings.aqO(), string.Format(Resources.ResourceStrings.aqo(), settings.Path, settings.Autoscale ? Resources.ResourceStrings.zJ() : Resources.ResourceStrings.zi(), settings.MinimumLength))
                    },
                    ExportFormat.Text);
                return;
            }
            InfoDialog.Show(Resources.ResourceStrings.aqk(), Resources.ResourceStrings.zI(), message, null, ExportFormat.Json);
        }

        /// <summary>
        /// Writes the lot report to a file the user picks. After a successful export it offers to
        /// open the file.
        /// </summary>
        private void ExportReport()
        {
            if (!LicenseManager.EnsureLicensed(Resources.ResourceStrings.aqP(), true)) return;
            if (_lot == null)
            {
                InfoDialog.Show(Resources.ResourceStrings.aqp(), Resources.ResourceStrings.aqQ(), Resources.ResourceStrings.aqq(), null, ExportFormat.Csv);
                return;
            }
            List<Annotation> annotations = _subdivision?.Children ?? new List<Annotation>();
            PageSettings settings = BuildPageSettings();
            // The suggested file name uses the template text with spaces replaced by underscores,
            // or the abz() default when that text is blank.
            string baseName = string.IsNullOrWhiteSpace(settings.Template) ? Resources.ResourceStrings.abz() : settings.Template.Trim().Replace(' ', '_');
            using (SaveFileDialog dialog = new SaveFileDialog
            {
                Title = Resources.ResourceStrings.aqR(),
                Filter = Resources.ResourceStrings.aqr(),
                DefaultExt = Resources.ResourceStrings.aqS(),
                AddExtension = true,
                FileName = Resources.ResourceStrings.aqs() + baseName + Resources.ResourceStrings.bp()
            })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;
                string message;
                // Failure shows the message returned by ReportExporter; the chosen path is not
                // removed.
                if (ReportExporter.ExportPolylineGroup(_lot, annotations, settings, dialog.FileName, out message))
                {
                    if (InfoDialog.Confirm(Resources.ResourceStrings.aqT(), settings.Template, message + Resources.ResourceStrings.aqt(), Resources.ResourceStrings.aqU(), Resources.ResourceStrings.agW(), ExportFormat.Csv))
                    {
                        try
                        {
                            // Opens the file with its associated program through the shell. Any
                            // exception here is caught and ignored, so the export still counts as
                            // done.
                            Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    InfoDialog.Show(Resources.ResourceStrings.aqp(), Resources.ResourceStrings.aqu(), message, null, ExportFormat.Json);
                }
            }
        }

        /// <summary>
        /// Makes a two-column settings grid with a fixed 215-pixel label column and the given
        /// number of 34-pixel rows. It grows to its content so the scrolling sub-page can scroll.
        /// </summary>
        private static TableLayoutPanel CreateGrid(int rows)
        {
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, RowCount = rows, BackColor = ThemeManager.CardBackground() };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 215F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < rows; i++)
            {
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            }
            return grid;
        }

        /// <summary>
        /// Places a field label in column 0 and the control in column 1 of the given row.
        /// </summary>
        private static void AddRow(TableLayoutPanel grid, int row, string label, Control control)
        {
            grid.Controls.Add(ThemeManager.CreateFieldLabel(label, false), 0, row);
            grid.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Editable drop-down for style and font names. Typing is allowed, so names not in the list
        /// can be entered and are saved as typed. Autocomplete suggests from the listed items.
        /// </summary>
        private static ComboBox CreateStyleCombo(IEnumerable<string> items)
        {
            ComboBox combo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems, MaxDropDownItems = 14, BackColor = ThemeManager.InputBackground(), ForeColor = ThemeManager.TextColor(), FlatStyle = FlatStyle.Flat, Font = ThemeManager.InputFont, Margin = new Padding(0, 3, 0, 3) };
            foreach (string item in items)
            {
                combo.Items.Add(item);
            }
            return combo;
        }

        /// <summary>
        /// Wraps a style combo with a button that runs StandardsManager's style command and a
        /// refresh button that reloads all four style lists. Each button has its own tooltip.
        /// </summary>
        private Panel CreateStylePicker(ComboBox combo)
        {
            TableLayoutPanel picker = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = ThemeManager.CardBackground(),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F), new ColumnStyle(SizeType.Absolute, 36F), new ColumnStyle(SizeType.Absolute, 32F) },
                RowStyles = { new RowStyle(SizeType.Percent, 100F) }
            };
            ToolTip toolTip = new ToolTip();
            picker.Disposed += delegate { toolTip.Dispose(); };
            Button styleButton = ThemeManager.CreateButton(Resources.ResourceStrings.aqV(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 28);
            styleButton.Margin = new Padding(4, 2, 0, 2);
            toolTip.SetToolTip(styleButton, Resources.ResourceStrings.aqv());
            styleButton.Click += delegate { StandardsManager.RunStyleCommand(); };
            Button refreshButton = ThemeManager.CreateButton(Resources.ResourceStrings.aHq(), ThemeManager.InputBackground(), ThemeManager.DividerColor(), false, 28);
            refreshButton.AutoEllipsis = false;
            refreshButton.Padding = new Padding(0);
            refreshButton.Margin = new Padding(3, 2, 0, 2);
            toolTip.SetToolTip(refreshButton, Resources.ResourceStrings.aqW());
            refreshButton.Click += delegate { RefreshTextStyles(); };
            picker.Controls.Add(combo, 0, 0);
            picker.Controls.Add(styleButton, 1, 0);
            picker.Controls.Add(refreshButton, 2, 0);
            return picker;
        }

        /// <summary>
        /// Replaces a combo's items and then restores the text it showed before. A value missing
        /// from the new list therefore stays visible and is still saved.
        /// </summary>
        private static void ReplaceItems(ComboBox combo, IEnumerable<string> items)
        {
            string current = combo.Text;
            combo.Items.Clear();
            foreach (string item in items)
            {
                combo.Items.Add(item);
            }
            combo.Text = current;
        }

        /// <summary>
        /// Puts two checkboxes side by side in equal halves.
        /// </summary>
        private static Panel PairChecks(CheckBox first, CheckBox second)
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = ThemeManager.CardBackground(),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 50F), new ColumnStyle(SizeType.Percent, 50F) },
                RowStyles = { new RowStyle(SizeType.Percent, 100F) },
                Controls = { { first, 0, 0 }, { second, 1, 0 } }
            };
        }

        /// <summary>
        /// Puts two controls in a 42/58 split with the second indented by 6 pixels.
        /// </summary>
        private static Panel PairControls(Control first, Control second)
        {
            TableLayoutPanel pair = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = ThemeManager.CardBackground(),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 42F), new ColumnStyle(SizeType.Percent, 58F) },
                RowStyles = { new RowStyle(SizeType.Percent, 100F) }
            };
            second.Margin = new Padding(6, 3, 0, 3);
            pair.Controls.Add(first, 0, 0);
            pair.Controls.Add(second, 1, 0);
            return pair;
        }

        /// <summary>
        /// Puts two text boxes in equal halves with the second indented by 6 pixels.
        /// </summary>
        private static Panel PairTextBoxes(TextBox first, TextBox second)
        {
            TableLayoutPanel pair = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = ThemeManager.CardBackground(),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 50F), new ColumnStyle(SizeType.Percent, 50F) },
                RowStyles = { new RowStyle(SizeType.Percent, 100F) }
            };
            second.Margin = new Padding(6, 3, 0, 3);
            pair.Controls.Add(first, 0, 0);
            pair.Controls.Add(second, 1, 0);
            return pair;
        }

        /// <summary>
        /// Creates a color swatch button. Clicking it opens the AutoCAD color dialog seeded with
        /// the current index, stores the chosen index through the setter and repaints the swatch.
        /// The getter and setter are lambdas over the matching short field.
        /// </summary>
        private Button CreateColorButton(Func<short> getColor, Action<short> setColor)
        {
            Button colorButton = new Button { Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, Font = ThemeManager.ButtonFont, Cursor = Cursors.Hand, Margin = new Padding(0, 3, 0, 3) };
            colorButton.Click += delegate
            {
                short current = getColor();
                Autodesk.AutoCAD.Windows.ColorDialog dialog = new Autodesk.AutoCAD.Windows.ColorDialog
                {
                    Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, current),
                    IncludeByBlockByLayer = false
                };
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    short index = dialog.Color.ColorIndex;
                    // Only indexes 1 to 255 are kept; anything else is replaced by 7 before being
                    // stored.
                    if (index < 1 || index > 255)
                    {
                        index = 7;
                    }
                    setColor(index);
                    UpdateColorButton(colorButton, index);
                }
            };
            return colorButton;
        }

        /// <summary>
        /// Paints a swatch in the index's color, with text black or white for contrast and the
        /// index in the caption.
        /// </summary>
        private static void UpdateColorButton(Button button, short colorIndex)
        {
            Color color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex).ColorValue;
            // When index 7 resolves to a near-black color (every channel under 30), the swatch
            // shows white instead.
            if (colorIndex == 7 && color.R < 30 && color.G < 30 && color.B < 30)
            {
                color = Color.White;
            }
            button.BackColor = color;
            // Weighted luminance decides the text color. Example: pure red gives 0.299 × 255 ≈ 76,
            // under 140, so the text is white. White gives 255, so the text is black.
            double luminance = 0.299 * color.R + 0.587 * color.G + 0.114 * color.B;
            button.ForeColor = luminance > 140d ? Color.Black : Color.White;
            button.Text = string.Format(Resources.ResourceStrings.aqw(), colorIndex);
        }

        /// <summary>
        /// Draws the small bitmap shown on the clear button: a rounded white line and a filled,
        /// outlined four-point shape, all placed as fractions of size so any size scales evenly.
        /// </summary>
        private static Bitmap CreateClearIcon(int size)
        {
            Bitmap bitmap = new Bitmap(size, size);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);
                using (Pen pen = new Pen(Color.White, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(253, 224, 71)))
                {
                    graphics.DrawLine(pen, size * 0.78f, size * 0.16f, size * 0.48f, size * 0.48f);
                    PointF[] head =
                    {
                        new PointF(size * 0.34f, size * 0.42f),
                        new PointF(size * 0.62f, size * 0.68f),
                        new PointF(size * 0.36f, size * 0.86f),
                        new PointF(size * 0.14f, size * 0.66f)
                    };
                    graphics.FillPolygon(brush, head);
                    graphics.DrawPolygon(pen, head);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Re-applies the colors set in code after a theme switch by re-running both selectors and
        /// repainting the tabs.
        /// </summary>
        private void OnThemeChanged()
        {
            SelectSettingsTab(_settingsTab);
            // SelectMode also recalculates when a lot is picked, so a theme switch rebuilds the
            // rows from the mode inputs and drops grid edits.
            SelectMode(_divisionMode);
            for (int i = 0; i < 3; i++)
            {
                _tabs[i]?.Invalidate();
            }
        }

        /// <summary>
        /// Defers RefreshGrid until after the current event has finished, so the grid is not
        /// rebuilt from inside CellEndEdit. Nothing is queued before the window handle exists or
        /// after disposal.
        /// </summary>
        private void QueueGridRefresh()
        {
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new Action(RefreshGrid));
            }
        }
    }
}
