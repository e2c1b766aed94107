/*
 * Drives a three-tab dialog built around one picked closed polyline. The first tab picks and
 * annotates the boundary and collects sheet data. The second builds a plot layout with blocks,
 * table styles, drawing templates and document templates, and the third edits the text, hatch,
 * polyline and grid styles held in a TORRINOR.ConfigSflp. The constructor builds every control
 * first, then loads the saved config into them, fills the file and block lists, and applies the
 * selected layout row; the methods after it assume that order. Most actions follow one path:
 * ReadConfigFromControls turns the controls into a fresh config, StandardsManager.SaveConfig
 * stores it, and a static helper does the drawing work using _polylineId and the scales from the
 * layout tab. Two flags, _loadingConfig and _syncingScale, keep combo and text handlers from
 * re-entering while code sets those controls itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadTools;
using ResourceStrings = global::Resources.ResourceStrings;

namespace App
{
    /// <summary>
    /// All state belongs to one unit system, fixed by the constructor's metric flag. The same flag
    /// is copied into the static StandardsManager.IsMetric, and ShowTab writes it again each time a
    /// tab is shown so that shared static matches this form. Actions that need the user in the
    /// drawing call Hide() first and bring the form back through ReturnToForm in a finally block.
    /// </summary>
    public sealed class SheetLayoutForm : Form
    {
        /// <summary>
        /// Eighteen rows: the first nine have IsEnabled true and the last nine false, so each unit
        /// system gets nine layout types in this order. Arguments follow the LayoutRow record at
        /// the end of the class. The three booleans after Category are HasBorder, IsDefault and
        /// IsLocked. Style is compared with ResourceStrings.xm() to pick the label set, and
        /// Category is compared with VT, aad and VS to pick the product index. Note is the last
        /// argument.
        /// </summary>
        private static readonly LayoutRow[] AllLayoutRows =
        {
            new LayoutRow(true, ResourceStrings.aun(), ResourceStrings.auO(), ResourceStrings.auo(), ResourceStrings.auP(), ResourceStrings.aup(), ResourceStrings.be(), ResourceStrings.Vs(), false, false, false, ResourceStrings.xm(), ResourceStrings.auQ()),
            new LayoutRow(true, ResourceStrings.aun(), ResourceStrings.auq(), ResourceStrings.auR(), ResourceStrings.aur(), ResourceStrings.auS(), ResourceStrings.be(), ResourceStrings.Vs(), false, false, false, ResourceStrings.xm(), ResourceStrings.aus()),
            new LayoutRow(true, ResourceStrings.aun(), ResourceStrings.auT(), ResourceStrings.aut(), ResourceStrings.auU(), ResourceStrings.auu(), ResourceStrings.be(), ResourceStrings.Vs(), true, false, false, ResourceStrings.xm(), ResourceStrings.auV()),
            new LayoutRow(true, ResourceStrings.aun(), ResourceStrings.auv(), ResourceStrings.auW(), ResourceStrings.auU(), ResourceStrings.auw(), ResourceStrings.be(), ResourceStrings.Vs(), true, false, false, ResourceStrings.xm(), ResourceStrings.auX()),
            new LayoutRow(true, ResourceStrings.aun(), ResourceStrings.aux(), ResourceStrings.auY(), ResourceStrings.auU(), ResourceStrings.auy(), ResourceStrings.be(), ResourceStrings.Vs(), false, false, false, ResourceStrings.xm(), ResourceStrings.auZ()),
            new LayoutRow(true, ResourceStrings.aun(), ResourceStrings.auz(), ResourceStrings.aVA(), ResourceStrings.auU(), ResourceStrings.aVa(), ResourceStrings.bE(), ResourceStrings.Vs(), true, false, false, ResourceStrings.xm(), ResourceStrings.aVB()),
            new LayoutRow(true, ResourceStrings.aun(), ResourceStrings.aVb(), ResourceStrings.aVC(), ResourceStrings.aVc(), ResourceStrings.aVD(), ResourceStrings.be(), ResourceStrings.Vs(), false, false, false, ResourceStrings.xm(), ResourceStrings.aVd()),
            new LayoutRow(true, ResourceStrings.aVE(), ResourceStrings.aVe(), ResourceStrings.VY(), ResourceStrings.aVF(), ResourceStrings.aVf(), ResourceStrings.be(), ResourceStrings.VS(), false, false, false, ResourceStrings.xm(), ResourceStrings.aVG()),
            new LayoutRow(true, ResourceStrings.aVE(), ResourceStrings.aVg(), ResourceStrings.aVH(), ResourceStrings.aVh(), ResourceStrings.aVI(), ResourceStrings.be(), ResourceStrings.Vs(), true, true, false, ResourceStrings.xm(), ResourceStrings.aVi()),
            new LayoutRow(false, ResourceStrings.aVJ(), ResourceStrings.aVj(), ResourceStrings.aVK(), ResourceStrings.wr(), ResourceStrings.aCg(), ResourceStrings.bF(), ResourceStrings.VT(), false, false, false, ResourceStrings.yJ(), ResourceStrings.aVk()),
            new LayoutRow(false, ResourceStrings.aVJ(), ResourceStrings.aVL(), ResourceStrings.aVl(), ResourceStrings.wr(), ResourceStrings.aVM(), ResourceStrings.be(), ResourceStrings.VT(), false, false, false, ResourceStrings.xm(), ResourceStrings.aVm()),
            new LayoutRow(false, ResourceStrings.aVN(), ResourceStrings.aVn(), ResourceStrings.aVO(), ResourceStrings.aVo(), ResourceStrings.aVP(), ResourceStrings.be(), ResourceStrings.aad(), false, false, true, ResourceStrings.yJ(), ResourceStrings.aVp()),
            new LayoutRow(false, ResourceStrings.aVN(), ResourceStrings.aVQ(), ResourceStrings.aVO(), ResourceStrings.aVq(), ResourceStrings.aVR(), ResourceStrings.be(), ResourceStrings.aad(), false, false, false, ResourceStrings.yJ(), ResourceStrings.aVr()),
            new LayoutRow(false, ResourceStrings.aVN(), ResourceStrings.aVS(), ResourceStrings.aVs(), ResourceStrings.aVT(), ResourceStrings.aVt(), ResourceStrings.be(), ResourceStrings.aad(), true, false, false, ResourceStrings.yJ(), ResourceStrings.aVU()),
            new LayoutRow(false, ResourceStrings.aVN(), ResourceStrings.aVu(), ResourceStrings.aVV(), ResourceStrings.aVv(), ResourceStrings.aVW(), ResourceStrings.be(), ResourceStrings.aad(), true, false, false, ResourceStrings.yJ(), ResourceStrings.aVw()),
            new LayoutRow(false, ResourceStrings.aVX(), ResourceStrings.aVx(), ResourceStrings.aVY(), ResourceStrings.aVy(), ResourceStrings.aVZ(), ResourceStrings.be(), ResourceStrings.aad(), false, false, true, ResourceStrings.yJ(), ResourceStrings.aVz()),
            new LayoutRow(false, ResourceStrings.aVX(), ResourceStrings.avA(), ResourceStrings.ava(), ResourceStrings.avB(), ResourceStrings.avb(), ResourceStrings.bF(), ResourceStrings.aad(), false, false, false, ResourceStrings.yJ(), ResourceStrings.avC()),
            new LayoutRow(false, ResourceStrings.aVX(), ResourceStrings.avc(), ResourceStrings.VY(), ResourceStrings.aVF(), ResourceStrings.avD(), ResourceStrings.be(), ResourceStrings.VS(), false, false, false, ResourceStrings.xm(), ResourceStrings.avd())
        };

        /// <summary>
        /// Set once by the constructor. It picks the LayoutRow subset, the default texts and field
        /// labels on the sheet tab, the area format, the default scales and the sheet-type
        /// fallback. It is also passed to the config save and to many TemplateCatalog and
        /// TitleBlockDrawer calls.
        /// </summary>
        private readonly bool _isMetric;
        /// <summary>
        /// Holds the rows of AllLayoutRows for this unit system, in table order. _layoutTypeCombo
        /// lists their Description values in the same order, so a combo index is also an index into
        /// this list; ApplySelectedLayoutType and BuildPageSettings rely on that.
        /// </summary>
        private readonly List<LayoutRow> _layoutRows;
        /// <summary>
        /// Three owner-drawn tab headers and three pages. Index i of both arrays belongs to the
        /// same tab, and that tab is shown when _currentTab holds i.
        /// </summary>
        private readonly Panel[] _tabHeaders = new Panel[3];
        private readonly Panel[] _tabPages = new Panel[3];
        /// <summary>
        /// Read by the primary button handler, which annotates on 0 and applies styles on any other
        /// value. It is also read by each header's Paint handler to draw the active tab.
        /// </summary>
        private int _currentTab;
        private Panel _layoutScrollPanel;
        private Panel _mainButtonsPanel;
        private Button _primaryButton;
        private Button _secondaryButton;
        private Panel _layoutButtonsPanel;
        private CheckBox _newLayoutCheck;
        private Button _createLayoutButton;
        /// <summary>
        /// Written only by PickPolyline, after the user picks a closed polyline; until then it is
        /// ObjectId.Null. Most actions that use the boundary first test IsNull and IsErased,
        /// because the entity can be erased in the drawing while the dialog stays open.
        /// </summary>
        private ObjectId _polylineId = ObjectId.Null;
        /// <summary>
        /// Area, length and vertex count are captured at pick time and are not read again.
        /// OrientPolyline, AnnotatePolyline and CreateLayout report these pick-time numbers even
        /// after the entity has been changed.
        /// </summary>
        private double _polylineArea;
        private double _polylineLength;
        private int _polylineVertexCount;
        /// <summary>
        /// Name of the layout returned by the last successful CreateLayout; it starts as
        /// ResourceStrings.C(). It decides which layout UpdateBlockButtons inspects and which
        /// layout SwitchToLastLayout opens. It is also the first layout CreateLayout tries to reuse
        /// when the new-layout box is cleared.
        /// </summary>
        private string _lastLayoutName = ResourceStrings.C();
        /// <summary>
        /// Last result of TitleBlockDrawer.BuildPlotRecommendation, stored by
        /// RefreshPlotRecommendation and by ShowCalloutPopup.
        /// </summary>
        private AppSettings _plotRecommendation;
        /// <summary>
        /// Each list holds (display name, path) pairs; _templateFiles below follows the same
        /// pattern. Each combo is filled from Item1 in list order, and both are cleared and
        /// refilled together. That keeps combo index i pointing at list entry i, so
        /// GetSelectedDrawingPath and GetSelectedTemplatePath can reach Item2 by the selected
        /// index.
        /// </summary>
        private List<(string, string)> _drawingFiles = new List<(string, string)>();
        private List<(string, string)> _templateFiles = new List<(string, string)>();
        private ComboBox _templateSourceCombo;
        private ComboBox _templateFileCombo;
        private ComboBox _layoutTypeCombo;
        private Label _layoutInfoLabel;
        private Label _polylineInfoLabel;
        private ComboBox _vertexModeCombo;
        private TextBox _vertexPrefixBox;
        private ComboBox _primaryDecimalsCombo;
        private ComboBox _secondaryDecimalsCombo;
        private TextBox _titleBox;
        private TextBox _tagBox;
        private TextBox _labelBox;
        private TextBox _descriptionBox;
        private TextBox _sheetTitleBox;
        private TextBox _sourceBox;
        private TextBox _aliasBox;
        private TextBox _keyBox;
        private TextBox _categoryBox;
        private ComboBox _modeCombo;
        private TextBox _unitBox;
        private TextBox _standardBox;
        private TextBox _ownerBox;
        private Panel _extraPanel;
        private TextBox _footerBox;
        private TextBox _offsetBox;
        private TextBox _spacingBox;
        private TextBox _promptBox;
        private TextBox _messageBox;
        private TextBox _hintBox;
        private ComboBox _labelSetCombo;
        private CheckBox _highlightCheck;
        private Label _noteLabel;
        /// <summary>
        /// Four argument rows built in BuildSheetTab. Label i names box i, and MergeSelectedText
        /// and PlaceArgumentLabel pass the label text, with trailing colons trimmed, together with
        /// that box.
        /// </summary>
        private readonly Label[] _argumentLabels = new Label[4];
        private readonly TextBox[] _argumentBoxes = new TextBox[4];
        /// <summary>
        /// The working config. ReadConfigFromControls replaces it with a fresh object on most save
        /// paths, while ShowGridDialog writes grid fields into it in place. RefreshBlockLists,
        /// UpdateGridSummary and the fallback values in ReadConfigFromControls read it.
        /// </summary>
        private TORRINOR.ConfigSflp _config;
        /// <summary>
        /// True while code sets the sheet-type and scale combos itself. UpdateScaleProfile returns
        /// at once while the flag is set, so a batch of combo changes rebuilds the scale profile
        /// once, afterwards, instead of once per change.
        /// </summary>
        private bool _loadingConfig;
        private int _currentStylePage;
        /// <summary>
        /// Six style page buttons and six panels in page order. Panel 0 holds the centre-label
        /// section, 1 distances, 2 vertices, 3 angles, 4 hatch and polyline, and 5 grid.
        /// </summary>
        private readonly Button[] _stylePageButtons = new Button[6];
        private readonly Panel[] _stylePages = new Panel[6];
        private ComboBox _centerStyleCombo;
        private ComboBox _centerFontCombo;
        private CheckBox _centerBoldCheck;
        private CheckBox _centerItalicCheck;
        private CheckBox _centerAreaCheck;
        private TextBox _gridPeriSizeBox;
        private TextBox _gridUbiSizeBox;
        private Button _gridTextColorButton;
        /// <summary>
        /// The grid text color starts at ACI 250 and the grid line color at 8, but only until
        /// LoadConfigIntoControls copies ColorTextoGrilla and ColorLineaGrilla from the config in
        /// the constructor. The other short color fields start at 0 and are filled the same way.
        /// </summary>
        private short _gridTextColor = 250;
        private Button _gridLineColorButton;
        private short _gridLineColor = 8;
        private ComboBox _gridLineTypeCombo;
        private TextBox _gridLineScaleBox;
        private ComboBox _gridPeriSpacingCombo;
        private ComboBox _gridUbiSpacingCombo;
        private ComboBox _gridExternalTextCombo;
        private ComboBox _sheetTypeCombo;
        private ComboBox _scaleCombo;
        private Label _scaleInfoLabel;
        /// <summary>
        /// Profile built by StandardsManager.CreateScaleProfile from a sheet type and a scale.
        /// ApplyScaleProfileHeights copies its sizes into the style boxes. It is null only before
        /// UpdateScaleProfile first runs, which the constructor triggers through
        /// LoadConfigIntoControls.
        /// </summary>
        private ScaleSettings _scaleSettings;
        private ComboBox _distanceStyleCombo;
        private ComboBox _distanceFontCombo;
        private CheckBox _distanceBoldCheck;
        private CheckBox _distanceItalicCheck;
        private TextBox _distanceHeightBox;
        private TextBox _distanceOffsetBox;
        private TextBox _distanceSuffixBox;
        private Button _distanceColorButton;
        /// <summary>
        /// Each short color field holds an AutoCAD color index. It is tied to one color button
        /// through the getter and setter lambdas given to CreateColorButton, and ShowColor paints
        /// that button from it.
        /// </summary>
        private short _distanceColor;
        private ComboBox _vertexStyleCombo;
        private ComboBox _vertexFontCombo;
        private CheckBox _vertexBoldCheck;
        private CheckBox _vertexItalicCheck;
        private TextBox _vertexHeightBox;
        private TextBox _vertexOffsetBox;
        private Button _vertexColorButton;
        private short _vertexColor;
        private CheckBox _vertexCircleCheck;
        private CheckBox _vertexCircleFillCheck;
        private TextBox _vertexCircleRadiusBox;
        private Button _vertexCircleColorButton;
        private short _vertexCircleColor;
        private CheckBox _showAnglesCheck;
        private ComboBox _angleStyleCombo;
        private ComboBox _angleFontCombo;
        private CheckBox _angleBoldCheck;
        private CheckBox _angleItalicCheck;
        private TextBox _angleHeightBox;
        private TextBox _angleArcRadiusBox;
        private Button _angleColorButton;
        private Button _angleArcColorButton;
        private short _angleColor;
        private short _angleArcColor;
        private CheckBox _hatchCheck;
        private TextBox _hatchPatternBox;
        private TextBox _hatchScaleBox;
        private TextBox _hatchAngleBox;
        private TextBox _hatchTransparencyBox;
        private Button _hatchColorButton;
        private short _hatchColor;
        private CheckBox _polylineStyleCheck;
        private Button _polylineColorButton;
        private short _polylineColor;
        private TextBox _polylineWeightBox;
        private CheckBox _centerLabelCheck;
        private TextBox _centerHeightBox;
        private Button _centerColorButton;
        private short _centerColor;
        private ComboBox _drawingSourceCombo;
        private ComboBox _productCombo;
        private ComboBox _drawingFileCombo;
        private ComboBox _paperSizeCombo;
        private ComboBox _orientationCombo;
        private ComboBox _mainScaleCombo;
        private TextBox _mainScaleBox;
        private ComboBox _secondaryScaleCombo;
        private TextBox _secondaryScaleBox;
        private Label _plotInfoLabel;
        /// <summary>
        /// Set while code itself writes a scale box, a scale combo or the paper controls.
        /// SyncScaleBoxFromCombo, SuggestPaperForScale and the main scale box's TextChanged handler
        /// all return early while it is set. This breaks the loop combo → box → paper suggestion →
        /// combo.
        /// </summary>
        private bool _syncingScale;
        private ComboBox _tableStyleCombo;
        private ComboBox _roadSectionBlockCombo;
        private ComboBox _legendBlockCombo;
        private ComboBox _northBlockCombo;
        private ComboBox _scaleBlockCombo;
        private Button _roadSectionButton;
        private Button _legendButton;
        private Button _northButton;
        private Button _scaleBarButton;
        private Label _gridSummaryLabel;

        /// <summary>
        /// initialTab picks the first page shown. The call order is required. BuildLayout must
        /// create every control before LoadConfigIntoControls fills them, and RefreshBlockLists
        /// reads the block preferences from _config. The drawing and template lists must be filled
        /// before ApplySelectedLayoutType picks default files in them. ShowStylePage(0) and ShowTab
        /// then set which pages are visible and the footer texts.
        /// </summary>
        public SheetLayoutForm(bool metric, int initialTab = 0)
        {
            _isMetric = metric;
            StandardsManager.IsMetric = metric;
            // Leaves nine rows for either flag, because AllLayoutRows splits nine and nine on
            // IsEnabled.
            _layoutRows = AllLayoutRows.Where(row => row.IsEnabled == metric).ToList();
            // Loaded here because RefreshBlockLists, UpdateGridSummary and ReadConfigFromControls
            // read _config. The controls themselves are filled later by LoadConfigIntoControls.
            _config = StandardsManager.LoadConfig(metric);
            Text = metric ? ResourceStrings.aSU() : ResourceStrings.aSt();
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            Size = new Size(760, 740);
            BackColor = ThemeManager.PageBackground();
            ForeColor = ThemeManager.TextColor();
            BuildLayout();
            LoadConfigIntoControls(_config);
            RefreshBlockLists();
            RefreshDrawingFiles();
            RefreshTemplateFiles();
            ApplySelectedLayoutType();
            ShowStylePage(0);
            ShowTab(initialTab);
            // The callback re-shows the current style page so its button gets the active colors
            // again. It also invalidates the three tab headers: their Paint handlers draw with
            // ThemeManager colors, so they need a repaint to pick up new ones.
            ThemeManager.RegisterForm(this, () =>
            {
                ShowStylePage(_currentStylePage);
                for (int i = 0; i < 3; i++)
                    _tabHeaders[i]?.Invalidate();
            });
        }

        /// <summary>
        /// Switches the visible page and the footer button set. Tabs 0 and 2 share
        /// _mainButtonsPanel and relabel the same primary and secondary buttons, while tab 1 shows
        /// _layoutButtonsPanel instead. The requested tab passes through Utilities.Clamp with
        /// bounds 0 and 2 before it is stored.
        /// </summary>
        public void ShowTab(int tab)
        {
            StandardsManager.IsMetric = _isMetric;
            _currentTab = Utilities.Clamp(tab, 0, 2);
            for (int i = 0; i < 3; i++)
            {
                _tabPages[i].Visible = i == _currentTab;
                // Headers draw themselves from _currentTab, so each one is invalidated to repaint
                // its active or inactive look.
                _tabHeaders[i].Invalidate();
            }

            if (_currentTab == 0)
            {
                _mainButtonsPanel.Visible = true;
                _layoutButtonsPanel.Visible = false;
                _primaryButton.Text = ResourceStrings.aSu();
                _primaryButton.BackColor = ThemeManager.AccentColor();
                _secondaryButton.Text = ResourceStrings.aSV();
            }
            else if (_currentTab == 1)
            {
                _mainButtonsPanel.Visible = false;
                _layoutButtonsPanel.Visible = true;
                // Block lists and button states are reloaded on each visit because blocks and
                // title-block parts may have changed in the drawing in the meantime. The scroll
                // panel is then put back at the top.
                RefreshBlockLists();
                UpdateBlockButtons();
                if (_layoutScrollPanel != null)
                    _layoutScrollPanel.AutoScrollPosition = new Point(0, 0);
            }
            else
            {
                // Text style names are read from the drawing again on each visit, so styles
                // created meanwhile appear in the four style combos. The current page is re-shown
                // to restore its button colors.
                RefreshStyleCombos();
                ShowStylePage(_currentStylePage);
                _mainButtonsPanel.Visible = true;
                _layoutButtonsPanel.Visible = false;
                _primaryButton.Text = ResourceStrings.aSv();
                _primaryButton.BackColor = ThemeManager.AccentColor();
                _secondaryButton.Text = ResourceStrings.aSW();
            }
        }

        /// <summary>
        /// Builds the header, tab bar, footer and content area of the main form. The four top-level
        /// panels are added as content, footer, tab bar, header because Windows Forms docks the
        /// last-added control first. The header therefore takes the top edge, the tab bar sits
        /// under it, the footer takes the bottom, and the content fills what is left.
        /// </summary>
        private void BuildLayout()
        {
            var header = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = ThemeManager.SidebarBackground(), Padding = new Padding(14, 8, 14, 6) };
            var titleLabel = new Label { Text = _isMetric ? ResourceStrings.aSX() : ResourceStrings.aSw(), Dock = DockStyle.Top, Height = 25, Font = ThemeManager.TitleFont, ForeColor = ThemeManager.TextColor(), TextAlign = ContentAlignment.MiddleLeft };
            var subtitleLabel = new Label { Text = ResourceStrings.aSx(), Dock = DockStyle.Top, Height = 18, Font = ThemeManager.BodyFont, ForeColor = ThemeManager.MutedTextColor(), TextAlign = ContentAlignment.MiddleLeft };
            var headerLine = new Panel { Dock = DockStyle.Bottom, Height = 2, BackColor = ThemeManager.IsLightTheme() ? ThemeManager.DividerColor() : ThemeManager.AccentLight() };
            ThemeManager.SetControlRole(titleLabel, ResourceStrings.agg());
            ThemeManager.SetControlRole(subtitleLabel, ResourceStrings.agH());
            ThemeManager.SetControlRole(headerLine, ResourceStrings.agh());
            // The same docking rule applies inside the header: the divider line is docked at the
            // bottom first, then the title takes the top and the subtitle sits beneath it.
            header.Controls.Add(subtitleLabel);
            header.Controls.Add(titleLabel);
            header.Controls.Add(headerLine);
            ThemeManager.SetControlRole(header, ResourceStrings.Sa());

            var tabBar = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = ThemeManager.InsetBackground(), Padding = new Padding(10, 6, 10, 6) };
            ThemeManager.SetControlRole(tabBar, ResourceStrings.agi());
            var tabTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = ThemeManager.InsetBackground() };
            ThemeManager.SetControlRole(tabTable, ResourceStrings.agi());
            tabTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            string[] tabNames = { ResourceStrings.aSY(), ResourceStrings.anX(), ResourceStrings.anx() };
            for (int i = 0; i < 3; i++)
            {
                // Copies the loop variable because the Click and Paint lambdas run later. If they
                // captured i itself, every handler would see 3 once the loop had finished.
                int index = i;
                tabTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
                var tabHeader = new Panel { Dock = DockStyle.Fill, Cursor = Cursors.Hand, Margin = new Padding(index == 0 ? 0 : 3, 0, index == 2 ? 0 : 3, 0), BackColor = ThemeManager.InsetBackground() };
                ThemeManager.SetControlRole(tabHeader, ResourceStrings.agi());
                tabHeader.Click += (sender, e) => ShowTab(index);
                // The header paints itself on every Paint event and uses index == _currentTab to
                // choose the active look, so ShowTab only has to invalidate it.
                tabHeader.Paint += (sender, e) => ThemeManager.DrawTabButton(e.Graphics, tabHeader.ClientRectangle, index, 3, index == _currentTab, tabNames[index]);
                _tabHeaders[index] = tabHeader;
                tabTable.Controls.Add(tabHeader, index, 0);
            }
            tabBar.Controls.Add(tabTable);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = ThemeManager.CardBackground(), Padding = new Padding(12, 8, 12, 8) };
            _mainButtonsPanel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeManager.CardBackground() };
            var mainButtons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            mainButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 41f));
            mainButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 41f));
            mainButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18f));
            mainButtons.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _primaryButton = ThemeManager.CreateButton(ResourceStrings.aSu(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), true, 40);
            // One button serves two tabs: on tab 0 it annotates the picked polyline, and on any
            // other tab it saves and applies the styles. The layout tab hides this panel, so in
            // practice the second branch runs from tab 2.
            _primaryButton.Click += (sender, e) =>
            {
                if (_currentTab == 0)
                {
                    AnnotatePolyline();
                    return;
                }
                ApplyStyles();
            };
            _secondaryButton = ThemeManager.CreateButton(ResourceStrings.aSV(), ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), true, 40);
            // On both tabs that show this panel, the secondary button moves to the layout tab.
            _secondaryButton.Click += (sender, e) => ShowTab(1);
            Button closeButton = ThemeManager.CreateButton(ResourceStrings.agW(), ThemeManager.DangerColor, ThemeManager.DangerHoverColor, false, 40);
            closeButton.Click += (sender, e) => Close();
            mainButtons.Controls.Add(_primaryButton, 0, 0);
            mainButtons.Controls.Add(_secondaryButton, 1, 0);
            mainButtons.Controls.Add(closeButton, 2, 0);
            _mainButtonsPanel.Controls.Add(mainButtons);

            // Both footer panels fill the same footer, and ShowTab keeps exactly one of them
            // visible. This panel starts hidden until ShowTab sets the real state at the end of
            // the constructor.
            _layoutButtonsPanel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeManager.CardBackground(), Visible = false };
            var layoutButtons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            layoutButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 152f));
            layoutButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
            layoutButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 37f));
            layoutButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18f));
            layoutButtons.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _newLayoutCheck = new CheckBox { Text = ResourceStrings.aSy(), Dock = DockStyle.Fill, Checked = false, Font = ThemeManager.BodyFont, ForeColor = ThemeManager.MutedTextColor(), BackColor = ThemeManager.CardBackground() };
            _createLayoutButton = ThemeManager.CreateButton(ResourceStrings.aSZ(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), true, 40);
            _createLayoutButton.Click += (sender, e) => CreateLayout();
            Button exportButton = ThemeManager.CreateButton(ResourceStrings.apM(), ThemeManager.TealColor(), ThemeManager.SuccessLightColor(), false, 40);
            exportButton.Click += (sender, e) => ExportReport();
            Button closeLayoutButton = ThemeManager.CreateButton(ResourceStrings.agW(), ThemeManager.DangerColor, ThemeManager.DangerHoverColor, false, 40);
            closeLayoutButton.Click += (sender, e) => Close();
            layoutButtons.Controls.Add(_newLayoutCheck, 0, 0);
            layoutButtons.Controls.Add(_createLayoutButton, 1, 0);
            layoutButtons.Controls.Add(exportButton, 2, 0);
            layoutButtons.Controls.Add(closeLayoutButton, 3, 0);
            _layoutButtonsPanel.Controls.Add(layoutButtons);
            footer.Controls.Add(_layoutButtonsPanel);
            footer.Controls.Add(_mainButtonsPanel);

            var content = new Panel { Dock = DockStyle.Fill, BackColor = ThemeManager.PageBackground(), Padding = new Padding(8) };
            // All three pages fill the same content panel, and only the page matching _currentTab
            // is visible. Page 0 starts visible so that something shows before ShowTab runs.
            for (int i = 0; i < 3; i++)
            {
                _tabPages[i] = new Panel { Dock = DockStyle.Fill, BackColor = ThemeManager.PageBackground(), Visible = i == 0 };
                content.Controls.Add(_tabPages[i]);
            }
            BuildSheetTab(_tabPages[0]);
            BuildLayoutTab(_tabPages[1]);
            BuildStylesTab(_tabPages[2]);

            Controls.Add(content);
            Controls.Add(footer);
            Controls.Add(tabBar);
            Controls.Add(header);
            ThemeManager.CreateTitleBar(this, true, false, true);
        }

        /// <summary>
        /// Builds the first tab inside a scrolling panel. It has a type section (layout-type combo,
        /// pick and orient buttons, pick summary), a data section (sheet text fields, vertex naming
        /// and decimals), an extra row shown only for some layout types, and an argument section of
        /// four labelled boxes. The sections are added last-to-first so that, by the docking rule,
        /// the type section added last ends up at the top.
        /// </summary>
        private void BuildSheetTab(Panel page)
        {
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ThemeManager.PageBackground(), Padding = new Padding(4, 2, 10, 6) };

            TableLayoutPanel typeSectionTable;
            Panel typeSection = ThemeManager.CreateSectionPanel(ResourceStrings.aSz(), out typeSectionTable);
            typeSectionTable.ColumnCount = 1;
            typeSectionTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            TableLayoutPanel typeTable = CreateFieldTable(4, 22f);
            // Items come from _layoutRows in list order, which keeps the combo index and the row
            // index aligned. The change handler re-applies the whole row through
            // ApplySelectedLayoutType.
            _layoutTypeCombo = ThemeManager.CreateComboBox(_layoutRows.Select(row => row.Description).ToArray());
            _layoutTypeCombo.SelectedIndexChanged += OnLayoutTypeChanged;
            _layoutInfoLabel = new Label { Text = ResourceStrings.C(), Dock = DockStyle.Fill, Font = ThemeManager.BodyFont, ForeColor = ThemeManager.AccentLight(), TextAlign = ContentAlignment.MiddleLeft };
            ThemeManager.SetControlRole(_layoutInfoLabel, ResourceStrings.agN());
            var polylineButtons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            polylineButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            polylineButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            polylineButtons.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Button pickButton = ThemeManager.CreateButton(ResourceStrings.asA(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 32);
            pickButton.Click += OnPickPolylineClick;
            Button orientButton = ThemeManager.CreateButton(ResourceStrings.asa(), ThemeManager.InputBackground(), ThemeManager.AccentLight(), false, 32);
            orientButton.Click += OnOrientClick;
            polylineButtons.Controls.Add(pickButton, 0, 0);
            polylineButtons.Controls.Add(orientButton, 1, 0);
            _polylineInfoLabel = new Label { Text = ResourceStrings.asB(), Dock = DockStyle.Fill, Font = ThemeManager.BodyFont, ForeColor = Color.FromArgb(250, 210, 110), TextAlign = ContentAlignment.MiddleLeft };
            AddRow(typeTable, 0, ResourceStrings.asb(), _layoutTypeCombo);
            AddRow(typeTable, 1, ResourceStrings.asC(), _layoutInfoLabel);
            AddRow(typeTable, 2, ResourceStrings.asc(), polylineButtons);
            AddRow(typeTable, 3, ResourceStrings.asD(), _polylineInfoLabel);
            typeSectionTable.Controls.Add(typeTable, 0, 0);

            TableLayoutPanel dataSectionTable;
            Panel dataSection = ThemeManager.CreateSectionPanel(ResourceStrings.asd(), out dataSectionTable);
            dataSectionTable.ColumnCount = 1;
            dataSectionTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Four columns at 17/33/17/33 percent hold two label-and-field pairs per row, filled
            // by the six-argument AddRow. There are eight rows of 33 pixels, and the last one
            // holds the decimals panel spanning three columns.
            var dataTable = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4, RowCount = 8, BackColor = ThemeManager.CardBackground() };
            dataTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 17f));
            dataTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33f));
            dataTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 17f));
            dataTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33f));
            for (int i = 0; i < 8; i++)
                dataTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 33f));
            _titleBox = ThemeManager.CreateTextBox(_isMetric ? ResourceStrings.WD() : ResourceStrings.Wz(), false);
            _tagBox = ThemeManager.CreateTextBox(ResourceStrings.asE(), false);
            _labelBox = ThemeManager.CreateTextBox(_isMetric ? ResourceStrings.asF() : ResourceStrings.ase(), false);
            _descriptionBox = ThemeManager.CreateTextBox(ResourceStrings.vN(), false);
            _sheetTitleBox = ThemeManager.CreateTextBox(_isMetric ? ResourceStrings.asf() : ResourceStrings.wa(), false);
            _modeCombo = ThemeManager.CreateComboBox(new[] { ResourceStrings.jU(), ResourceStrings.ke(), ResourceStrings.kF() });
            _sourceBox = ThemeManager.CreateTextBox(ResourceStrings.ve(), false);
            _aliasBox = ThemeManager.CreateTextBox(ResourceStrings.ve(), false);
            _keyBox = ThemeManager.CreateTextBox(ResourceStrings.ve(), false);
            _categoryBox = ThemeManager.CreateTextBox(_isMetric ? ResourceStrings.asg() : ResourceStrings.asG(), false);
            _unitBox = ThemeManager.CreateTextBox(ResourceStrings.C(), false);
            _standardBox = ThemeManager.CreateTextBox(ResourceStrings.C(), false);
            _ownerBox = ThemeManager.CreateTextBox(ResourceStrings.apv(), false);
            _vertexModeCombo = ThemeManager.CreateComboBox(new[] { ResourceStrings.asH(), ResourceStrings.aOP() });
            _vertexPrefixBox = ThemeManager.CreateTextBox(ResourceStrings.gz(), false);
            // The two decimal combos list the same three options in opposite order. Their texts
            // are later given to LotTools.ParseInt, with 2 as the second argument for the first
            // combo and 4 for the second.
            _primaryDecimalsCombo = ThemeManager.CreateComboBox(new[] { ResourceStrings.Nb(), ResourceStrings.ash(), ResourceStrings.XK() });
            _secondaryDecimalsCombo = ThemeManager.CreateComboBox(new[] { ResourceStrings.XK(), ResourceStrings.ash(), ResourceStrings.Nb() });
            var vertexPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            vertexPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72f));
            vertexPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28f));
            vertexPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            vertexPanel.Controls.Add(_vertexModeCombo, 0, 0);
            vertexPanel.Controls.Add(_vertexPrefixBox, 1, 0);
            var decimalsPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            decimalsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118f));
            decimalsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            decimalsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155f));
            decimalsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            decimalsPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            decimalsPanel.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.asI(), false), 0, 0);
            decimalsPanel.Controls.Add(_primaryDecimalsCombo, 1, 0);
            decimalsPanel.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.asi(), false), 2, 0);
            decimalsPanel.Controls.Add(_secondaryDecimalsCombo, 3, 0);
            AddRow(dataTable, 0, ResourceStrings.asJ(), _titleBox, ResourceStrings.apw(), _tagBox);
            AddRow(dataTable, 1, _isMetric ? ResourceStrings.asK() : ResourceStrings.asj(), _labelBox, ResourceStrings.apZ(), _descriptionBox);
            AddRow(dataTable, 2, ResourceStrings.ask(), _sheetTitleBox, ResourceStrings.apz(), _modeCombo);
            AddRow(dataTable, 3, ResourceStrings.apX(), _sourceBox, ResourceStrings.apx(), _aliasBox);
            AddRow(dataTable, 4, ResourceStrings.apY(), _keyBox, _isMetric ? ResourceStrings.asl() : ResourceStrings.asL(), _categoryBox);
            AddRow(dataTable, 5, ResourceStrings.asM(), _standardBox, ResourceStrings.asm(), _unitBox);
            AddRow(dataTable, 6, ResourceStrings.aQA(), _ownerBox, ResourceStrings.asN(), vertexPanel);
            dataTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.aLU(), false), 0, 7);
            dataTable.SetColumnSpan(decimalsPanel, 3);
            dataTable.Controls.Add(decimalsPanel, 1, 7);
            dataSectionTable.Controls.Add(dataTable, 0, 0);

            // Hidden until ApplySelectedLayoutType finds HasBorder, IsDefault or IsLocked set on
            // the selected row.
            _extraPanel = new Panel { Dock = DockStyle.Top, AutoSize = true, BackColor = ThemeManager.CardBackground(), Visible = false, Padding = new Padding(0, 4, 0, 0) };
            var extraTable = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 6, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            extraTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95f));
            extraTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            extraTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95f));
            extraTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            extraTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95f));
            extraTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            extraTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            _footerBox = ThemeManager.CreateTextBox(ResourceStrings.C(), false);
            _offsetBox = ThemeManager.CreateTextBox(ResourceStrings.jF(), false);
            _spacingBox = ThemeManager.CreateTextBox(ResourceStrings.jF(), false);
            _promptBox = ThemeManager.CreateTextBox(ResourceStrings.jF(), false);
            _messageBox = ThemeManager.CreateTextBox(ResourceStrings.jF(), false);
            _hintBox = ThemeManager.CreateTextBox(ResourceStrings.yR(), false);
            extraTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.asn(), false), 0, 0);
            extraTable.Controls.Add(_footerBox, 1, 0);
            extraTable.Controls.Add(ThemeManager.CreateFieldLabel(_isMetric ? ResourceStrings.aso() : ResourceStrings.asO(), false), 2, 0);
            // The boxes in columns 3 and 5 depend on the unit system: the offset and spacing boxes
            // for metric, the prompt and hint boxes otherwise. Boxes not placed here still exist
            // with their creation texts, and BuildPageSettings reads them all the same.
            extraTable.Controls.Add(_isMetric ? _offsetBox : _promptBox, 3, 0);
            extraTable.Controls.Add(ThemeManager.CreateFieldLabel(_isMetric ? ResourceStrings.asp() : ResourceStrings.asP(), false), 4, 0);
            extraTable.Controls.Add(_isMetric ? _spacingBox : _hintBox, 5, 0);
            _extraPanel.Controls.Add(extraTable);
            dataSectionTable.Controls.Add(_extraPanel, 0, 1);

            TableLayoutPanel argumentSectionTable;
            Panel argumentSection = ThemeManager.CreateSectionPanel(ResourceStrings.asQ(), out argumentSectionTable);
            argumentSectionTable.ColumnCount = 1;
            argumentSectionTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            var notePanel = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = ThemeManager.InfoBackground(), Padding = new Padding(10, 5, 10, 5), Margin = new Padding(0, 0, 0, 6) };
            ThemeManager.SetControlRole(notePanel, ResourceStrings.agL());
            _noteLabel = new Label { Text = ResourceStrings.C(), Dock = DockStyle.Fill, Font = ThemeManager.BodyFont, ForeColor = ThemeManager.InfoTextColor(), TextAlign = ContentAlignment.MiddleLeft };
            ThemeManager.SetControlRole(_noteLabel, ResourceStrings.agL());
            notePanel.Controls.Add(_noteLabel);
            var argumentTable = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4, RowCount = 5, BackColor = ThemeManager.CardBackground() };
            argumentTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122f));
            argumentTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            argumentTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112f));
            argumentTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115f));
            for (int i = 0; i < 5; i++)
                argumentTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 33f));
            _labelSetCombo = ThemeManager.CreateComboBox(new[] { ResourceStrings.asq(), ResourceStrings.asR() });
            // The index is set before the handler is attached, so no handler runs here.
            // UpdateArgumentLabels is called explicitly at the end of this method, once the label
            // array exists.
            _labelSetCombo.SelectedIndex = !_isMetric ? 1 : 0;
            _labelSetCombo.SelectedIndexChanged += OnLabelSetChanged;
            _highlightCheck = new CheckBox { Text = ResourceStrings.asr(), Checked = true, Dock = DockStyle.Fill, Font = ThemeManager.BodyFont, ForeColor = ThemeManager.TextColor(), BackColor = ThemeManager.CardBackground() };
            argumentTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.asS(), false), 0, 0);
            argumentTable.Controls.Add(_labelSetCombo, 1, 0);
            argumentTable.SetColumnSpan(_highlightCheck, 2);
            argumentTable.Controls.Add(_highlightCheck, 2, 0);
            // Starting texts for the four argument boxes. MergeSelectedText treats a box still
            // holding ast, asU, ass or asT as unused and replaces it rather than merging into it.
            string[] defaults = _isMetric
                ? new[] { ResourceStrings.ast(), ResourceStrings.ast(), ResourceStrings.asU(), ResourceStrings.ast() }
                : new[] { ResourceStrings.ass(), ResourceStrings.asT(), ResourceStrings.asT(), ResourceStrings.ast() };
            for (int i = 0; i < 4; i++)
            {
                // Copied for the merge and place lambdas, for the same reason as in the tab bar
                // loop.
                int index = i;
                _argumentLabels[index] = ThemeManager.CreateFieldLabel(string.Format(ResourceStrings.asu(), index + 1), false);
                _argumentBoxes[index] = ThemeManager.CreateTextBox(defaults[index], false);
                Button mergeButton = ThemeManager.CreateButton(ResourceStrings.asV(), ThemeManager.InputBackground(), ThemeManager.AccentLight(), false, 28);
                mergeButton.Click += (sender, e) => MergeSelectedText(index);
                Button placeButton = ThemeManager.CreateButton(ResourceStrings.asv(), ThemeManager.InputBackground(), ThemeManager.DividerColor(), false, 28);
                placeButton.Click += (sender, e) => PlaceArgumentLabel(index);
                argumentTable.Controls.Add(_argumentLabels[index], 0, index + 1);
                argumentTable.Controls.Add(_argumentBoxes[index], 1, index + 1);
                argumentTable.Controls.Add(mergeButton, 2, index + 1);
                argumentTable.Controls.Add(placeButton, 3, index + 1);
            }
            argumentSectionTable.Controls.Add(notePanel, 0, 0);
            argumentSectionTable.Controls.Add(argumentTable, 0, 1);
            UpdateArgumentLabels();

            scroll.Controls.Add(argumentSection);
            scroll.Controls.Add(dataSection);
            scroll.Controls.Add(typeSection);
            page.Controls.Add(scroll);
        }

        /// <summary>
        /// Builds the styles tab. It holds a summary panel whose sheet-type and scale combos drive
        /// the scale profile, a bar of six page buttons, six scrolling pages of style fields, and a
        /// footer with save and defaults buttons. The fields are left at their creation texts here;
        /// LoadConfigIntoControls fills them after BuildLayout returns.
        /// </summary>
        private void BuildStylesTab(Panel page)
        {
            var summaryPanel = new Panel { Dock = DockStyle.Top, Height = 118, BackColor = ThemeManager.ControlBackground, Padding = new Padding(12, 8, 12, 8), Margin = new Padding(0, 0, 0, 6) };
            ThemeManager.SetControlRole(summaryPanel, ResourceStrings.agl());
            // The border is drawn at Width − 1 and Height − 1 so the right and bottom edges fall
            // inside the client area.
            summaryPanel.Paint += (sender, e) =>
            {
                using (var pen = new Pen(ThemeManager.DividerColor(), 1f))
                    e.Graphics.DrawRectangle(pen, 0, 0, summaryPanel.Width - 1, summaryPanel.Height - 1);
            };
            var summaryTitle = new Label { Text = string.Concat(ResourceStrings.asW(), _isMetric ? ResourceStrings.asX() : ResourceStrings.asw()), Dock = DockStyle.Top, Height = 20, Font = ThemeManager.HeadingFont, ForeColor = ThemeManager.TextColor() };
            ThemeManager.SetControlRole(summaryTitle, ResourceStrings.agN());
            var scaleRow = new TableLayoutPanel { Dock = DockStyle.Top, Height = 36, ColumnCount = 6, RowCount = 1, BackColor = ThemeManager.ControlBackground };
            scaleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48f));
            scaleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82f));
            scaleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58f));
            scaleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118f));
            scaleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 172f));
            scaleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            scaleRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _sheetTypeCombo = ThemeManager.CreateComboBox(StandardsManager.StyleTypeNames);
            _scaleCombo = ThemeManager.CreateComboBox(StandardsManager.StandardScales.Select(scale => string.Format(ResourceStrings.Yy(), scale)).ToArray());
            // Either combo rebuilds the scale profile on change. While LoadConfigIntoControls or
            // RefreshPlotRecommendation sets them, _loadingConfig makes UpdateScaleProfile skip.
            _sheetTypeCombo.SelectedIndexChanged += (sender, e) => UpdateScaleProfile();
            _scaleCombo.SelectedIndexChanged += (sender, e) => UpdateScaleProfile();
            Button profileButton = ThemeManager.CreateButton(ResourceStrings.apN(), ThemeManager.AmberColor(), ThemeManager.YellowColor(), false, 28);
            ThemeManager.ApplyIconButtonStyle(profileButton);
            profileButton.Click += (sender, e) => ShowCalloutPopup(profileButton);
            Button applyProfileButton = ThemeManager.CreateButton(ResourceStrings.asx(), ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), false, 28);
            applyProfileButton.Click += (sender, e) => ApplyScaleProfileHeights();
            scaleRow.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.alG(), false), 0, 0);
            scaleRow.Controls.Add(_sheetTypeCombo, 1, 0);
            scaleRow.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.aNC(), false), 2, 0);
            scaleRow.Controls.Add(_scaleCombo, 3, 0);
            scaleRow.Controls.Add(profileButton, 4, 0);
            scaleRow.Controls.Add(applyProfileButton, 5, 0);
            _scaleInfoLabel = new Label { Text = ResourceStrings.C(), Dock = DockStyle.Fill, Font = ThemeManager.BodyFont, ForeColor = ThemeManager.SecondaryTextColor(), TextAlign = ContentAlignment.MiddleLeft };
            ThemeManager.SetControlRole(_scaleInfoLabel, ResourceStrings.agM());
            summaryPanel.Controls.Add(_scaleInfoLabel);
            summaryPanel.Controls.Add(scaleRow);
            summaryPanel.Controls.Add(summaryTitle);

            var pageBar = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = ThemeManager.PageBackground(), Padding = new Padding(0, 6, 0, 4) };
            var pageButtons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1, BackColor = ThemeManager.PageBackground() };
            pageButtons.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            string[] pageNames = { ResourceStrings.aoa(), ResourceStrings.alE(), ResourceStrings.ald(), ResourceStrings.asY(), ResourceStrings.asy(), ResourceStrings.aoC() };
            // Icon index for each page. ShowStylePage keeps its own copy of this array, so both
            // must list the same numbers in the same order.
            int[] pageIcons = { 4, 0, 1, 2, 3, 6 };
            for (int i = 0; i < 6; i++)
            {
                int index = i;
                pageButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.66f));
                Button pageButton = ThemeManager.CreateButton(pageNames[index], ThemeManager.ToolbarBackground(), ThemeManager.DividerColor(), false, 30);
                pageButton.AutoEllipsis = false;
                // Only page 0 starts with the active icon, which matches the ShowStylePage(0) call
                // in the constructor.
                pageButton.Image = ThemeManager.CreateIcon(pageIcons[index], index == 0);
                pageButton.ImageAlign = ContentAlignment.MiddleLeft;
                pageButton.TextAlign = ContentAlignment.MiddleCenter;
                pageButton.TextImageRelation = TextImageRelation.ImageBeforeText;
                pageButton.Padding = new Padding(5, 0, 3, 0);
                pageButton.Click += (sender, e) => ShowStylePage(index);
                _stylePageButtons[index] = pageButton;
                pageButtons.Controls.Add(pageButton, index, 0);
            }
            pageBar.Controls.Add(pageButtons);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 42, BackColor = ThemeManager.PageBackground(), Padding = new Padding(0, 4, 0, 2) };
            var footerTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = ThemeManager.PageBackground() };
            footerTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
            footerTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
            footerTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Button saveButton = ThemeManager.CreateButton(string.Concat(ResourceStrings.asZ(), _isMetric ? ResourceStrings.nO() : ResourceStrings.nq(), ResourceStrings.KT()), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 32);
            saveButton.Click += (sender, e) => SaveStyles();
            Button defaultsButton = ThemeManager.CreateButton(ResourceStrings.asz(), ThemeManager.InputBackground(), ThemeManager.DividerColor(), false, 32);
            defaultsButton.Click += (sender, e) => LoadDefaultStyles();
            footerTable.Controls.Add(saveButton, 0, 0);
            footerTable.Controls.Add(defaultsButton, 1, 0);
            footer.Controls.Add(footerTable);

            var pagesHost = new Panel { Dock = DockStyle.Fill, BackColor = ThemeManager.PageBackground() };
            for (int i = 0; i < 6; i++)
            {
                _stylePages[i] = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ThemeManager.PageBackground(), Visible = i == 0, Padding = new Padding(2, 4, 8, 4) };
                pagesHost.Controls.Add(_stylePages[i]);
            }

            // Text styles are read once, and the same array seeds all four style combos.
            // Items.AddRange copies the entries into each combo, so later changes to one combo's
            // items do not touch the others; RefreshStyleCombos reloads them from the drawing.
            string[] textStyles = StandardsManager.GetTextStyleNames().ToArray();
            string[] fonts = StandardsManager.GetFontNames();

            TableLayoutPanel centerSectionTable;
            Panel centerSection = ThemeManager.CreateSectionPanel(ResourceStrings.aTA(), out centerSectionTable);
            centerSectionTable.ColumnCount = 1;
            centerSectionTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            TableLayoutPanel centerTable = CreateFieldTable(7, 34f);
            _centerLabelCheck = CreateCheckBox(ResourceStrings.aTa());
            _centerStyleCombo = CreateEditableCombo(textStyles);
            _centerFontCombo = CreateEditableCombo(fonts);
            _centerBoldCheck = CreateCheckBox(ResourceStrings.aoE());
            _centerItalicCheck = CreateCheckBox(ResourceStrings.aoe());
            _centerHeightBox = ThemeManager.CreateTextBox(ResourceStrings.aTB(), false);
            // The getter and setter lambdas read and write the _centerColor field itself, so a
            // color chosen in the dialog lands in the field that ReadConfigFromControls later
            // copies into the config.
            _centerColorButton = CreateColorButton(() => _centerColor, value => _centerColor = value);
            _centerAreaCheck = CreateCheckBox(ResourceStrings.aTb());
            AddRow(centerTable, 0, ResourceStrings.aTC(), _centerLabelCheck);
            AddRow(centerTable, 1, ResourceStrings.aoG(), CreateStyleSelector(_centerStyleCombo));
            AddRow(centerTable, 2, ResourceStrings.aog(), _centerFontCombo);
            AddRow(centerTable, 3, ResourceStrings.aoH(), CreateCheckPair(_centerBoldCheck, _centerItalicCheck));
            AddRow(centerTable, 4, ResourceStrings.aTc(), _centerHeightBox);
            AddRow(centerTable, 5, ResourceStrings.aoI(), _centerColorButton);
            AddRow(centerTable, 6, ResourceStrings.aoj(), _centerAreaCheck);
            centerSectionTable.Controls.Add(centerTable, 0, 0);
            _stylePages[0].Controls.Add(centerSection);

            TableLayoutPanel distanceSectionTable;
            Panel distanceSection = ThemeManager.CreateSectionPanel(ResourceStrings.aTD(), out distanceSectionTable);
            distanceSectionTable.ColumnCount = 1;
            distanceSectionTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            TableLayoutPanel distanceTable = CreateFieldTable(7, 34f);
            _distanceStyleCombo = CreateEditableCombo(textStyles);
            _distanceFontCombo = CreateEditableCombo(StandardsManager.GetFontNames());
            _distanceBoldCheck = CreateCheckBox(ResourceStrings.aoE());
            _distanceItalicCheck = CreateCheckBox(ResourceStrings.aoe());
            _distanceHeightBox = ThemeManager.CreateTextBox(ResourceStrings.Rp(), false);
            _distanceOffsetBox = ThemeManager.CreateTextBox(ResourceStrings.aTd(), false);
            _distanceSuffixBox = ThemeManager.CreateTextBox(ResourceStrings.Gh(), false);
            _distanceColorButton = CreateColorButton(() => _distanceColor, value => _distanceColor = value);
            AddRow(distanceTable, 0, ResourceStrings.aTE(), CreateStyleSelector(_distanceStyleCombo));
            AddRow(distanceTable, 1, ResourceStrings.aTe(), _distanceFontCombo);
            AddRow(distanceTable, 2, ResourceStrings.aTF(), CreateCheckPair(_distanceBoldCheck, _distanceItalicCheck));
            AddRow(distanceTable, 3, ResourceStrings.aTf(), _distanceHeightBox);
            AddRow(distanceTable, 4, ResourceStrings.aTG(), _distanceOffsetBox);
            AddRow(distanceTable, 5, ResourceStrings.aTg(), _distanceSuffixBox);
            AddRow(distanceTable, 6, ResourceStrings.aTH(), _distanceColorButton);
            distanceSectionTable.Controls.Add(distanceTable, 0, 0);
            _stylePages[1].Controls.Add(distanceSection);

            TableLayoutPanel vertexSectionTable;
            Panel vertexSection = ThemeManager.CreateSectionPanel(ResourceStrings.aTh(), out vertexSectionTable);
            vertexSectionTable.ColumnCount = 1;
            vertexSectionTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            TableLayoutPanel vertexTable = CreateFieldTable(9, 34f);
            _vertexStyleCombo = CreateEditableCombo(textStyles);
            _vertexFontCombo = CreateEditableCombo(StandardsManager.GetFontNames());
            _vertexBoldCheck = CreateCheckBox(ResourceStrings.aoE());
            _vertexItalicCheck = CreateCheckBox(ResourceStrings.aoe());
            _vertexHeightBox = ThemeManager.CreateTextBox(ResourceStrings.aTB(), false);
            _vertexOffsetBox = ThemeManager.CreateTextBox(ResourceStrings.aTI(), false);
            _vertexColorButton = CreateColorButton(() => _vertexColor, value => _vertexColor = value);
            _vertexCircleCheck = CreateCheckBox(ResourceStrings.aTi());
            _vertexCircleFillCheck = CreateCheckBox(ResourceStrings.aTJ());
            _vertexCircleRadiusBox = ThemeManager.CreateTextBox(ResourceStrings.Rs(), false);
            _vertexCircleColorButton = CreateColorButton(() => _vertexCircleColor, value => _vertexCircleColor = value);
            AddRow(vertexTable, 0, ResourceStrings.aTE(), CreateStyleSelector(_vertexStyleCombo));
            AddRow(vertexTable, 1, ResourceStrings.aTe(), _vertexFontCombo);
            AddRow(vertexTable, 2, ResourceStrings.aTF(), CreateCheckPair(_vertexBoldCheck, _vertexItalicCheck));
            AddRow(vertexTable, 3, ResourceStrings.aTf(), _vertexHeightBox);
            AddRow(vertexTable, 4, ResourceStrings.aTj(), _vertexOffsetBox);
            AddRow(vertexTable, 5, ResourceStrings.aTK(), _vertexColorButton);
            AddRow(vertexTable, 6, ResourceStrings.aoy(), CreateCheckPair(_vertexCircleCheck, _vertexCircleFillCheck));
            AddRow(vertexTable, 7, ResourceStrings.aTk(), _vertexCircleRadiusBox);
            AddRow(vertexTable, 8, ResourceStrings.aTL(), _vertexCircleColorButton);
            vertexSectionTable.Controls.Add(vertexTable, 0, 0);
            _stylePages[2].Controls.Add(vertexSection);

            TableLayoutPanel angleSectionTable;
            Panel angleSection = ThemeManager.CreateSectionPanel(ResourceStrings.aTl(), out angleSectionTable);
            angleSectionTable.ColumnCount = 1;
            angleSectionTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            TableLayoutPanel angleTable = CreateFieldTable(8, 34f);
            _showAnglesCheck = CreateCheckBox(ResourceStrings.aTM());
            _angleStyleCombo = CreateEditableCombo(textStyles);
            _angleFontCombo = CreateEditableCombo(StandardsManager.GetFontNames());
            _angleBoldCheck = CreateCheckBox(ResourceStrings.aoE());
            _angleItalicCheck = CreateCheckBox(ResourceStrings.aoe());
            _angleHeightBox = ThemeManager.CreateTextBox(ResourceStrings.aoS(), false);
            _angleArcRadiusBox = ThemeManager.CreateTextBox(ResourceStrings.aTm(), false);
            _angleColorButton = CreateColorButton(() => _angleColor, value => _angleColor = value);
            _angleArcColorButton = CreateColorButton(() => _angleArcColor, value => _angleArcColor = value);
            AddRow(angleTable, 0, ResourceStrings.aTN(), _showAnglesCheck);
            AddRow(angleTable, 1, ResourceStrings.aTE(), CreateStyleSelector(_angleStyleCombo));
            AddRow(angleTable, 2, ResourceStrings.aTe(), _angleFontCombo);
            AddRow(angleTable, 3, ResourceStrings.aTF(), CreateCheckPair(_angleBoldCheck, _angleItalicCheck));
            AddRow(angleTable, 4, ResourceStrings.aTn(), _angleHeightBox);
            AddRow(angleTable, 5, ResourceStrings.aTO(), _angleArcRadiusBox);
            AddRow(angleTable, 6, ResourceStrings.aTo(), _angleColorButton);
            AddRow(angleTable, 7, ResourceStrings.aTP(), _angleArcColorButton);
            angleSectionTable.Controls.Add(angleTable, 0, 0);
            _stylePages[3].Controls.Add(angleSection);

            TableLayoutPanel hatchSectionTable;
            Panel hatchSection = ThemeManager.CreateSectionPanel(ResourceStrings.aTp(), out hatchSectionTable);
            hatchSectionTable.ColumnCount = 1;
            hatchSectionTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            TableLayoutPanel hatchTable = CreateFieldTable(9, 34f);
            _hatchCheck = CreateCheckBox(ResourceStrings.aTQ());
            var patternPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            patternPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
            patternPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
            patternPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _hatchPatternBox = ThemeManager.CreateTextBox(ResourceStrings.Ha(), false);
            Button patternButton = ThemeManager.CreateButton(ResourceStrings.aPC(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 28);
            patternButton.Click += (sender, e) => PickHatchPattern();
            patternPanel.Controls.Add(_hatchPatternBox, 0, 0);
            patternPanel.Controls.Add(patternButton, 1, 0);
            _hatchScaleBox = ThemeManager.CreateTextBox(ResourceStrings.Ch(), false);
            _hatchAngleBox = ThemeManager.CreateTextBox(ResourceStrings.aPc(), false);
            _hatchTransparencyBox = ThemeManager.CreateTextBox(ResourceStrings.aTq(), false);
            _hatchColorButton = CreateColorButton(() => _hatchColor, value => _hatchColor = value);
            _polylineStyleCheck = CreateCheckBox(ResourceStrings.aTR());
            _polylineColorButton = CreateColorButton(() => _polylineColor, value => _polylineColor = value);
            _polylineWeightBox = ThemeManager.CreateTextBox(ResourceStrings.aTr(), false);
            AddRow(hatchTable, 0, ResourceStrings.aTS(), _hatchCheck);
            AddRow(hatchTable, 1, ResourceStrings.aPG(), patternPanel);
            AddRow(hatchTable, 2, ResourceStrings.aPg(), _hatchScaleBox);
            AddRow(hatchTable, 3, ResourceStrings.aTs(), _hatchAngleBox);
            AddRow(hatchTable, 4, ResourceStrings.aPh(), _hatchTransparencyBox);
            AddRow(hatchTable, 5, ResourceStrings.aTT(), _hatchColorButton);
            AddRow(hatchTable, 6, ResourceStrings.aTt(), _polylineStyleCheck);
            AddRow(hatchTable, 7, ResourceStrings.aTU(), _polylineColorButton);
            AddRow(hatchTable, 8, ResourceStrings.aTu(), _polylineWeightBox);
            hatchSectionTable.Controls.Add(hatchTable, 0, 0);
            _stylePages[4].Controls.Add(hatchSection);

            TableLayoutPanel gridSectionTable;
            Panel gridSection = ThemeManager.CreateSectionPanel(ResourceStrings.aTV(), out gridSectionTable);
            gridSectionTable.ColumnCount = 1;
            gridSectionTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Ten rows; the last one holds the button that saves these grid settings and draws the
            // grid in the viewports.
            TableLayoutPanel gridTable = CreateFieldTable(10, 34f);
            _gridPeriSizeBox = ThemeManager.CreateTextBox(ResourceStrings.aPt(), false);
            _gridUbiSizeBox = ThemeManager.CreateTextBox(ResourceStrings.aPU(), false);
            _gridTextColorButton = CreateColorButton(() => _gridTextColor, value => _gridTextColor = value);
            _gridLineColorButton = CreateColorButton(() => _gridLineColor, value => _gridLineColor = value);
            _gridLineTypeCombo = ThemeManager.CreateComboBox(new[] { ResourceStrings.HC(), ResourceStrings.sQ(), ResourceStrings.aPu(), ResourceStrings.aPV() });
            _gridLineScaleBox = ThemeManager.CreateTextBox(ResourceStrings.aPv(), false);
            // Both spacing combos have three entries. ReadConfigFromControls maps them to the
            // factors 0.025, 0.05 and 0.1, and LoadConfigIntoControls maps stored factors back to
            // an entry by threshold.
            _gridPeriSpacingCombo = ThemeManager.CreateComboBox(new[] { ResourceStrings.aPW(), ResourceStrings.aPw(), ResourceStrings.aPX() });
            _gridUbiSpacingCombo = ThemeManager.CreateComboBox(new[] { ResourceStrings.aPW(), ResourceStrings.aPw(), ResourceStrings.aPX() });
            _gridExternalTextCombo = ThemeManager.CreateComboBox(new[] { ResourceStrings.aPx(), ResourceStrings.aPY() });
            Button applyGridButton = ThemeManager.CreateButton(ResourceStrings.aPy(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 28);
            applyGridButton.Click += (sender, e) => ApplyGridFromStyles();
            AddRow(gridTable, 0, ResourceStrings.aTv(), _gridPeriSizeBox);
            AddRow(gridTable, 1, ResourceStrings.aPz(), _gridUbiSizeBox);
            AddRow(gridTable, 2, ResourceStrings.apA(), _gridTextColorButton);
            AddRow(gridTable, 3, ResourceStrings.apa(), _gridLineColorButton);
            AddRow(gridTable, 4, ResourceStrings.apB(), _gridLineTypeCombo);
            AddRow(gridTable, 5, ResourceStrings.apb(), _gridLineScaleBox);
            AddRow(gridTable, 6, ResourceStrings.aTW(), _gridPeriSpacingCombo);
            AddRow(gridTable, 7, ResourceStrings.apc(), _gridUbiSpacingCombo);
            AddRow(gridTable, 8, ResourceStrings.apD(), _gridExternalTextCombo);
            AddRow(gridTable, 9, ResourceStrings.apd(), applyGridButton);
            gridSectionTable.Controls.Add(gridTable, 0, 0);
            _stylePages[5].Controls.Add(gridSection);

            // Added fill-first and top-last, so the summary docks on top, the page bar under it,
            // the footer at the bottom and the pages host in the space left.
            page.Controls.Add(pagesHost);
            page.Controls.Add(footer);
            page.Controls.Add(pageBar);
            page.Controls.Add(summaryPanel);
        }

        /// <summary>
        /// Builds the layout tab in a scrolling panel. It holds a summary with paper size,
        /// orientation and two scale pairs; a drawing-template section; a blocks section for table
        /// style, road section, legend, north, scale bar and grid; and a document-template section.
        /// The block combos start empty and are filled by RefreshBlockLists, and the file combos by
        /// RefreshDrawingFiles and RefreshTemplateFiles.
        /// </summary>
        private void BuildLayoutTab(Panel page)
        {
            _layoutScrollPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ThemeManager.PageBackground(), Padding = new Padding(4, 2, 10, 6) };
            var summaryPanel = new Panel { Dock = DockStyle.Top, Height = 136, BackColor = ThemeManager.ControlBackground, Padding = new Padding(12, 8, 12, 6), Margin = new Padding(0, 0, 0, 8) };
            ThemeManager.SetControlRole(summaryPanel, ResourceStrings.agl());
            summaryPanel.Paint += (sender, e) =>
            {
                using (var pen = new Pen(ThemeManager.DividerColor(), 1f))
                    e.Graphics.DrawRectangle(pen, 0, 0, summaryPanel.Width - 1, summaryPanel.Height - 1);
            };
            var summaryTitle = new Label { Text = ResourceStrings.aTw(), Dock = DockStyle.Top, Height = 20, Font = ThemeManager.HeadingFont, ForeColor = ThemeManager.TextColor() };
            ThemeManager.SetControlRole(summaryTitle, ResourceStrings.agN());
            var paperRow = new TableLayoutPanel { Dock = DockStyle.Top, Height = 35, ColumnCount = 5, RowCount = 1, BackColor = ThemeManager.ControlBackground };
            paperRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 55f));
            paperRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92f));
            paperRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
            paperRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));
            paperRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52f));
            paperRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _paperSizeCombo = ThemeManager.CreateComboBox(new[] { ResourceStrings.bF(), ResourceStrings.be(), ResourceStrings.bE(), ResourceStrings.bd(), ResourceStrings.bD() });
            _paperSizeCombo.SelectedItem = ResourceStrings.bF();
            _orientationCombo = ThemeManager.CreateComboBox(new[] { ResourceStrings.amP(), ResourceStrings.amp() });
            // Orientation feeds the file name that TemplateCatalog.ResolveProductFileName returns,
            // so a change re-selects the matching drawing template. Index 0 is passed as true
            // wherever this class names the flag portrait.
            _orientationCombo.SelectedIndexChanged += (sender, e) => SelectDefaultDrawingFile();
            Button recommendButton = ThemeManager.CreateButton(ResourceStrings.aTX(), ThemeManager.AmberColor(), ThemeManager.YellowColor(), false, 28);
            ThemeManager.ApplyIconButtonStyle(recommendButton);
            recommendButton.Click += (sender, e) => ShowCalloutPopup(recommendButton);
            paperRow.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.alG(), false), 0, 0);
            paperRow.Controls.Add(_paperSizeCombo, 1, 0);
            paperRow.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.aNb(), false), 2, 0);
            paperRow.Controls.Add(_orientationCombo, 3, 0);
            paperRow.Controls.Add(recommendButton, 4, 0);
            var scaleRow = new TableLayoutPanel { Dock = DockStyle.Top, Height = 35, ColumnCount = 6, RowCount = 1, BackColor = ThemeManager.ControlBackground };
            scaleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104f));
            scaleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28f));
            scaleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22f));
            scaleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96f));
            scaleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28f));
            scaleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22f));
            scaleRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // Fourteen scale entries. The last, ResourceStrings.aTZ(), is never parsed by
            // SyncScaleBoxFromCombo, and SetScale selects it when a computed value has no matching
            // entry.
            string[] scaleOptions =
            {
                ResourceStrings.amq(), ResourceStrings.amR(), ResourceStrings.amr(), ResourceStrings.amS(), ResourceStrings.aTx(),
                ResourceStrings.ams(), ResourceStrings.amT(), ResourceStrings.amt(), ResourceStrings.amU(), ResourceStrings.aTY(),
                ResourceStrings.amu(), ResourceStrings.amV(), ResourceStrings.aTy(), ResourceStrings.aTZ()
            };
            _mainScaleCombo = ThemeManager.CreateComboBox(scaleOptions);
            _mainScaleCombo.SelectedItem = _isMetric ? ResourceStrings.amt() : ResourceStrings.ams();
            _mainScaleBox = ThemeManager.CreateTextBox(_isMetric ? ResourceStrings.aTz() : ResourceStrings.apn(), false);
            _secondaryScaleCombo = ThemeManager.CreateComboBox(scaleOptions);
            _secondaryScaleCombo.SelectedItem = _isMetric ? ResourceStrings.amV() : ResourceStrings.amu();
            _secondaryScaleBox = ThemeManager.CreateTextBox(_isMetric ? ResourceStrings.atA() : ResourceStrings.apO(), false);
            // Choosing a main scale first writes the number into _mainScaleBox under
            // _syncingScale, so the box's TextChanged handler skips. The paper suggestion is then
            // requested once, here. Typing in the box directly triggers the suggestion through
            // TextChanged instead.
            _mainScaleCombo.SelectedIndexChanged += (sender, e) =>
            {
                SyncScaleBoxFromCombo(_mainScaleCombo, _mainScaleBox);
                SuggestPaperForScale();
            };
            _mainScaleBox.TextChanged += (sender, e) =>
            {
                if (!_syncingScale)
                    SuggestPaperForScale();
            };
            // The secondary scale is only mirrored into its box; it has no paper suggestion.
            _secondaryScaleCombo.SelectedIndexChanged += (sender, e) => SyncScaleBoxFromCombo(_secondaryScaleCombo, _secondaryScaleBox);
            scaleRow.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.ata(), false), 0, 0);
            scaleRow.Controls.Add(_mainScaleCombo, 1, 0);
            scaleRow.Controls.Add(_mainScaleBox, 2, 0);
            scaleRow.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.apP(), false), 3, 0);
            scaleRow.Controls.Add(_secondaryScaleCombo, 4, 0);
            scaleRow.Controls.Add(_secondaryScaleBox, 5, 0);
            _plotInfoLabel = new Label { Text = ResourceStrings.atB(), Dock = DockStyle.Fill, Font = ThemeManager.BodyFont, ForeColor = ThemeManager.SecondaryTextColor(), TextAlign = ContentAlignment.MiddleLeft };
            ThemeManager.SetControlRole(_plotInfoLabel, ResourceStrings.agM());
            summaryPanel.Controls.Add(_plotInfoLabel);
            summaryPanel.Controls.Add(scaleRow);
            summaryPanel.Controls.Add(paperRow);
            summaryPanel.Controls.Add(summaryTitle);

            TableLayoutPanel drawingSectionTable;
            Panel drawingSection = ThemeManager.CreateSectionPanel(ResourceStrings.atb(), out drawingSectionTable);
            drawingSectionTable.ColumnCount = 1;
            drawingSectionTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            TableLayoutPanel drawingTable = CreateFieldTable(3, 22f);
            _drawingSourceCombo = ThemeManager.CreateComboBox(new[] { ResourceStrings.atC(), ResourceStrings.atc() });
            _drawingSourceCombo.SelectedIndex = 0;
            // On index 1 the file list is enabled and the product combo disabled; on index 0 it is
            // the other way round.
            _drawingSourceCombo.SelectedIndexChanged += (sender, e) => UpdateDrawingSourceState();
            _productCombo = ThemeManager.CreateComboBox(new[] { ResourceStrings.atD(), ResourceStrings.atd(), ResourceStrings.atE(), ResourceStrings.ate() });
            var drawingFilePanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            drawingFilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52f));
            drawingFilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 32f));
            drawingFilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16f));
            drawingFilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16f));
            drawingFilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16f));
            drawingFilePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _drawingFileCombo = ThemeManager.CreateComboBox(Array.Empty<string>());
            Button refreshDrawingsButton = ThemeManager.CreateButton(ResourceStrings.aHq(), ThemeManager.InputBackground(), ThemeManager.AccentLight(), false, 28);
            refreshDrawingsButton.Click += (sender, e) => RefreshDrawingFiles();
            Button openTemplateButton = ThemeManager.CreateButton(ResourceStrings.atF(), ThemeManager.InputBackground(), ThemeManager.DividerColor(), false, 28);
            openTemplateButton.Click += (sender, e) => OpenTemplate();
            Button saveTemplateButton = ThemeManager.CreateButton(ResourceStrings.atf(), ThemeManager.InputBackground(), ThemeManager.DividerColor(), false, 28);
            saveTemplateButton.Click += (sender, e) => SaveAsTemplate();
            Button importDrawingButton = ThemeManager.CreateButton(ResourceStrings.atG(), ThemeManager.InputBackground(), ThemeManager.DividerColor(), false, 28);
            importDrawingButton.Click += (sender, e) => ImportDrawing();
            drawingFilePanel.Controls.Add(_drawingFileCombo, 0, 0);
            drawingFilePanel.Controls.Add(refreshDrawingsButton, 1, 0);
            drawingFilePanel.Controls.Add(openTemplateButton, 2, 0);
            drawingFilePanel.Controls.Add(saveTemplateButton, 3, 0);
            drawingFilePanel.Controls.Add(importDrawingButton, 4, 0);
            AddRow(drawingTable, 0, ResourceStrings.atg(), _drawingSourceCombo);
            AddRow(drawingTable, 1, ResourceStrings.atH(), drawingFilePanel);
            AddRow(drawingTable, 2, ResourceStrings.ath(), _productCombo);
            drawingSectionTable.Controls.Add(drawingTable, 0, 0);

            TableLayoutPanel blocksSectionTable;
            Panel blocksSection = ThemeManager.CreateSectionPanel(ResourceStrings.atI(), out blocksSectionTable);
            blocksSectionTable.ColumnCount = 1;
            blocksSectionTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            var blocksTable = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4, RowCount = 7, BackColor = ThemeManager.CardBackground() };
            blocksTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118f));
            blocksTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            blocksTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 142f));
            blocksTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 136f));
            for (int i = 0; i < 7; i++)
                blocksTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 33f));

            _tableStyleCombo = ThemeManager.CreateComboBox(Array.Empty<string>());
            Button applyTableButton = ThemeManager.CreateButton(ResourceStrings.ati(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 30);
            applyTableButton.Click += (sender, e) => ApplySelectedTableStyle(false);
            Button applyAllTablesButton = ThemeManager.CreateButton(ResourceStrings.atJ(), ThemeManager.InputBackground(), ThemeManager.AccentLight(), false, 30);
            applyAllTablesButton.Click += (sender, e) => ApplySelectedTableStyle(true);
            blocksTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.aQD(), false), 0, 0);
            blocksTable.Controls.Add(_tableStyleCombo, 1, 0);
            blocksTable.Controls.Add(applyTableButton, 2, 0);
            blocksTable.Controls.Add(applyAllTablesButton, 3, 0);

            _roadSectionBlockCombo = ThemeManager.CreateComboBox(Array.Empty<string>());
            _roadSectionButton = ThemeManager.CreateButton(ResourceStrings.atj(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 30);
            // The first InsertBlock argument is a fixed kind string for each row. The second is
            // the combo text at click time, which InsertBlock checks before it hides the form.
            _roadSectionButton.Click += (sender, e) => InsertBlock(ResourceStrings.sZ(), _roadSectionBlockCombo.Text);
            Button roadSectionEditButton = ThemeManager.CreateButton(ResourceStrings.atK(), ThemeManager.InputBackground(), ThemeManager.AccentLight(), false, 30);
            roadSectionEditButton.Click += (sender, e) => ShowRoadSectionDialog();
            blocksTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.atk(), false), 0, 1);
            blocksTable.Controls.Add(_roadSectionBlockCombo, 1, 1);
            blocksTable.Controls.Add(_roadSectionButton, 2, 1);
            blocksTable.Controls.Add(roadSectionEditButton, 3, 1);

            _legendBlockCombo = ThemeManager.CreateComboBox(Array.Empty<string>());
            _legendButton = ThemeManager.CreateButton(ResourceStrings.atL(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 30);
            _legendButton.Click += (sender, e) => InsertBlock(ResourceStrings.Tb(), _legendBlockCombo.Text);
            blocksTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.atl(), false), 0, 2);
            blocksTable.Controls.Add(_legendBlockCombo, 1, 2);
            blocksTable.SetColumnSpan(_legendButton, 2);
            blocksTable.Controls.Add(_legendButton, 2, 2);

            _northBlockCombo = ThemeManager.CreateComboBox(Array.Empty<string>());
            _northButton = ThemeManager.CreateButton(ResourceStrings.atM(), ThemeManager.InputBackground(), ThemeManager.AccentLight(), false, 28);
            _northButton.Click += (sender, e) => InsertBlock(ResourceStrings.bG(), _northBlockCombo.Text);
            Button resetNorthButton = ThemeManager.CreateButton(ResourceStrings.atm(), ThemeManager.InputBackground(), ThemeManager.YellowColor(), false, 28);
            resetNorthButton.Click += (sender, e) => ResetNorth();
            blocksTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.atN(), false), 0, 3);
            blocksTable.Controls.Add(_northBlockCombo, 1, 3);
            blocksTable.Controls.Add(_northButton, 2, 3);
            blocksTable.Controls.Add(resetNorthButton, 3, 3);

            _scaleBlockCombo = ThemeManager.CreateComboBox(Array.Empty<string>());
            _scaleBarButton = ThemeManager.CreateButton(ResourceStrings.atn(), ThemeManager.InputBackground(), ThemeManager.AccentLight(), false, 30);
            _scaleBarButton.Click += (sender, e) => InsertBlock(ResourceStrings.BC(), _scaleBlockCombo.Text);
            blocksTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.atO(), false), 0, 4);
            blocksTable.Controls.Add(_scaleBlockCombo, 1, 4);
            blocksTable.SetColumnSpan(_scaleBarButton, 2);
            blocksTable.Controls.Add(_scaleBarButton, 2, 4);

            _gridSummaryLabel = new Label { Text = ResourceStrings.ato(), Dock = DockStyle.Fill, Font = ThemeManager.BodyFont, ForeColor = ThemeManager.MutedTextColor(), TextAlign = ContentAlignment.MiddleLeft };
            Button gridButton = ThemeManager.CreateButton(ResourceStrings.atP(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 30);
            gridButton.Click += (sender, e) => ShowGridDialog();
            blocksTable.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.atp(), false), 0, 5);
            blocksTable.Controls.Add(_gridSummaryLabel, 1, 5);
            blocksTable.SetColumnSpan(gridButton, 2);
            blocksTable.Controls.Add(gridButton, 2, 5);

            Button refreshBlocksButton = ThemeManager.CreateButton(ResourceStrings.atQ(), ThemeManager.InputBackground(), ThemeManager.DividerColor(), false, 28);
            // Reloads the block names, checks again which title-block parts exist in
            // _lastLayoutName, and rewrites the grid summary from _config.
            refreshBlocksButton.Click += (sender, e) =>
            {
                RefreshBlockLists();
                UpdateBlockButtons();
                UpdateGridSummary();
            };
            blocksTable.SetColumnSpan(refreshBlocksButton, 4);
            blocksTable.Controls.Add(refreshBlocksButton, 0, 6);
            blocksSectionTable.Controls.Add(blocksTable, 0, 0);

            TableLayoutPanel templateSectionTable;
            Panel templateSection = ThemeManager.CreateSectionPanel(ResourceStrings.atq(), out templateSectionTable);
            templateSectionTable.ColumnCount = 1;
            templateSectionTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            TableLayoutPanel templateTable = CreateFieldTable(2, 22f);
            _templateSourceCombo = ThemeManager.CreateComboBox(new[] { ResourceStrings.atC(), ResourceStrings.atR() });
            _templateSourceCombo.SelectedIndex = 0;
            _templateSourceCombo.SelectedIndexChanged += (sender, e) => UpdateTemplateSourceState();
            var templateFilePanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = ThemeManager.CardBackground() };
            templateFilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60f));
            templateFilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 32f));
            templateFilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            templateFilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            templateFilePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _templateFileCombo = ThemeManager.CreateComboBox(Array.Empty<string>());
            Button refreshTemplatesButton = ThemeManager.CreateButton(ResourceStrings.aHq(), ThemeManager.InputBackground(), ThemeManager.AccentLight(), false, 28);
            refreshTemplatesButton.Click += (sender, e) => RefreshTemplateFiles();
            Button openDocumentButton = ThemeManager.CreateButton(ResourceStrings.atr(), ThemeManager.InputBackground(), ThemeManager.AccentLight(), false, 28);
            openDocumentButton.Click += (sender, e) => OpenDocumentTemplate();
            Button resetDocumentButton = ThemeManager.CreateButton(ResourceStrings.atG(), ThemeManager.InputBackground(), ThemeManager.DividerColor(), false, 28);
            resetDocumentButton.Click += (sender, e) => ResetDocumentTemplate();
            templateFilePanel.Controls.Add(_templateFileCombo, 0, 0);
            templateFilePanel.Controls.Add(refreshTemplatesButton, 1, 0);
            templateFilePanel.Controls.Add(openDocumentButton, 2, 0);
            templateFilePanel.Controls.Add(resetDocumentButton, 3, 0);
            AddRow(templateTable, 0, ResourceStrings.atS(), _templateSourceCombo);
            AddRow(templateTable, 1, ResourceStrings.ats(), templateFilePanel);
            templateSectionTable.Controls.Add(templateTable, 0, 0);

            // Added last-to-first so that the summary, added last, docks at the top and the
            // template section ends up at the bottom.
            _layoutScrollPanel.Controls.Add(templateSection);
            _layoutScrollPanel.Controls.Add(blocksSection);
            _layoutScrollPanel.Controls.Add(drawingSection);
            _layoutScrollPanel.Controls.Add(summaryPanel);
            page.Controls.Add(_layoutScrollPanel);
        }

        /// <summary>
        /// Shows one style page and restyles all six page buttons. The index passes through
        /// Utilities.Clamp with bounds 0 and 5 and is kept in _currentStylePage for the theme
        /// callback and for ShowTab. Icons are recreated with the active flag each time, which is
        /// why this array must match the one in BuildStylesTab.
        /// </summary>
        private void ShowStylePage(int pageIndex)
        {
            int[] pageIcons = { 4, 0, 1, 2, 3, 6 };
            _currentStylePage = Utilities.Clamp(pageIndex, 0, 5);
            for (int i = 0; i < 6; i++)
            {
                bool active = i == _currentStylePage;
                _stylePages[i].Visible = active;
                _stylePageButtons[i].BackColor = active ? ThemeManager.AccentColor() : ThemeManager.ButtonBackground();
                _stylePageButtons[i].ForeColor = active ? Color.White : ThemeManager.TextColor();
                _stylePageButtons[i].FlatAppearance.BorderColor = active ? ThemeManager.AccentLight() : ThemeManager.DividerColor();
                _stylePageButtons[i].Image = ThemeManager.CreateIcon(pageIcons[i], active);
                ThemeManager.SetControlRole(_stylePageButtons[i], active ? ResourceStrings.agO() : ResourceStrings.agq());
                _stylePageButtons[i].Invalidate();
            }
        }

        /// <summary>
        /// Copies the selected LayoutRow into the controls that depend on it: info label, unit and
        /// standard boxes, paper size, label set, visibility of the extra row, note, and product
        /// category. It then picks the default drawing and template files for the new type. Setting
        /// _labelSetCombo raises OnLabelSetChanged when the index changes, which rewrites the four
        /// argument labels.
        /// </summary>
        private void ApplySelectedLayoutType()
        {
            // SelectedIndex can be -1 before the user chooses anything. It passes through
            // Utilities.Clamp with bounds 0 and Count − 1 (8 for nine rows) before it indexes
            // _layoutRows.
            int index = Utilities.Clamp(_layoutTypeCombo.SelectedIndex, 0, _layoutRows.Count - 1);
            LayoutRow row = _layoutRows[index];
            _layoutInfoLabel.Text = row.Name + ResourceStrings.yU() + row.Source;
            _unitBox.Text = row.Unit;
            _standardBox.Text = row.Standard;
            _paperSizeCombo.SelectedItem = row.Scale;
            // Rows carry Style xm() or yJ(). xm maps to label set 0 and anything else to 1, and
            // BuildPageSettings maps index 0 back to xm and 1 to yJ, so a row's Style comes back
            // unchanged.
            _labelSetCombo.SelectedIndex = row.Style == ResourceStrings.xm() ? 0 : 1;
            _extraPanel.Visible = row.HasBorder || row.IsDefault || row.IsLocked;
            _noteLabel.Text = row.Note + ResourceStrings.atT();

            int productIndex;
            // Maps Category to a product index: VT → 0, aad → 1, VS → 2, and anything else,
            // including the rows that use Vs, → 3. GetSelectedProductCategory inverts this and
            // returns Vs for index 3, so each row's category survives the trip through the combo.
            // VS() and Vs() are separate entries.
            string category = row.Category;
            if (category == ResourceStrings.VT())
                productIndex = 0;
            else if (category == ResourceStrings.aad())
                productIndex = 1;
            else if (category == ResourceStrings.VS())
                productIndex = 2;
            else
                productIndex = 3;
            // Guards against assigning an index past the combo's item count. The product combo is
            // built with four entries, so indices 0 to 3 fit.
            if (_productCombo.Items.Count > productIndex)
                _productCombo.SelectedIndex = productIndex;

            SelectDefaultDrawingFile();
            SelectDefaultTemplateFile();
        }

        /// <summary>
        /// Selects the drawing template that TemplateCatalog names for the unit system, the
        /// layout-type text and the orientation. It returns while the file combo does not exist yet
        /// or is empty. When the resolved name is not listed the current selection stays, whereas
        /// RefreshDrawingFiles falls back to index 0 in that case.
        /// </summary>
        private void SelectDefaultDrawingFile()
        {
            if (_drawingFileCombo == null || _drawingFileCombo.Items.Count == 0)
                return;

            // A null orientation combo and index 0 both give true for the orientation flag.
            string fileName = TemplateCatalog.ResolveProductFileName(_isMetric, _layoutTypeCombo?.Text, _orientationCombo == null || _orientationCombo.SelectedIndex == 0);
            int index = _drawingFileCombo.Items.IndexOf(fileName);
            if (index >= 0)
                _drawingFileCombo.SelectedIndex = index;
        }

        /// <summary>
        /// Picks one of two sets of four labels from the label-set index (0, or anything else) and
        /// writes them to the four argument labels in order. The label controls must already exist,
        /// which is why BuildSheetTab calls this only after its loop.
        /// </summary>
        private void UpdateArgumentLabels()
        {
            string[] labels = _labelSetCombo.SelectedIndex == 0
                ? new[] { ResourceStrings.atv(), ResourceStrings.atW(), ResourceStrings.atw(), ResourceStrings.atX() }
                : new[] { ResourceStrings.att(), ResourceStrings.atU(), ResourceStrings.atu(), ResourceStrings.atV() };
            for (int i = 0; i < 4; i++)
                _argumentLabels[i].Text = labels[i];
        }

        /// <summary>
        /// Reloads the drawing-template list from TitleBlockDrawer.FindDrawingFiles and keeps the
        /// combo aligned with _drawingFiles. The selection is the previously shown name if it is
        /// still listed, else the default file for the current layout type and orientation, else
        /// the first entry. An empty list leaves the combo empty. The enabled state is then applied
        /// again from the source combo.
        /// </summary>
        private void RefreshDrawingFiles()
        {
            // The text is captured before Items.Clear so the earlier choice can be restored. When
            // display names repeat, IndexOf finds the first match.
            string previous = _drawingFileCombo.Text;
            _drawingFiles = TitleBlockDrawer.FindDrawingFiles();
            _drawingFileCombo.Items.Clear();
            foreach (var file in _drawingFiles)
                _drawingFileCombo.Items.Add(file.Item1);

            if (_drawingFileCombo.Items.Count > 0)
            {
                int index = _drawingFileCombo.Items.IndexOf(previous);
                if (index >= 0)
                {
                    _drawingFileCombo.SelectedIndex = index;
                }
                else
                {
                    string fileName = TemplateCatalog.ResolveProductFileName(_isMetric, _layoutTypeCombo?.Text, _orientationCombo == null || _orientationCombo.SelectedIndex == 0);
                    int defaultIndex = _drawingFileCombo.Items.IndexOf(fileName);
                    _drawingFileCombo.SelectedIndex = defaultIndex >= 0 ? defaultIndex : 0;
                }
            }
            UpdateDrawingSourceState();
        }

        /// <summary>
        /// The same index 1 test decides, in OpenTemplate, whether the listed file is opened, and
        /// in BuildPageSettings, which Scope string is sent.
        /// </summary>
        private void UpdateDrawingSourceState()
        {
            bool custom = _drawingSourceCombo.SelectedIndex == 1;
            _drawingFileCombo.Enabled = custom;
            _productCombo.Enabled = !custom;
        }

        /// <summary>
        /// Same refresh pattern as RefreshDrawingFiles, applied to
        /// TemplateCatalog.ListTemplateFiles. When the previous name is gone it falls back to
        /// SelectDefaultTemplateFile, which in turn falls back to index 0. The null check lets it
        /// return harmlessly if called before BuildLayoutTab has created the combo.
        /// </summary>
        private void RefreshTemplateFiles()
        {
            if (_templateFileCombo == null)
                return;

            string previous = _templateFileCombo.Text;
            _templateFiles = TemplateCatalog.ListTemplateFiles();
            _templateFileCombo.Items.Clear();
            foreach (var file in _templateFiles)
                _templateFileCombo.Items.Add(file.Item1);

            if (_templateFileCombo.Items.Count > 0)
            {
                int index = _templateFileCombo.Items.IndexOf(previous);
                if (index >= 0)
                    _templateFileCombo.SelectedIndex = index;
                else
                    SelectDefaultTemplateFile();
            }
            UpdateTemplateSourceState();
        }

        /// <summary>
        /// The default document template comes from TemplateCatalog.ResolveDocxTemplateName for the
        /// unit system and the layout-type text. An unlisted name selects the first entry instead
        /// of keeping the old one.
        /// </summary>
        private void SelectDefaultTemplateFile()
        {
            if (_templateFileCombo == null || _templateFileCombo.Items.Count == 0)
                return;

            string fileName = TemplateCatalog.ResolveDocxTemplateName(_isMetric, _layoutTypeCombo?.Text);
            int index = _templateFileCombo.Items.IndexOf(fileName);
            _templateFileCombo.SelectedIndex = index >= 0 ? index : 0;
        }

        /// <summary>
        /// Index 1 of the template source combo enables the file list. OpenDocumentTemplate and
        /// BuildPageSettings test the same index.
        /// </summary>
        private void UpdateTemplateSourceState()
        {
            if (_templateSourceCombo == null || _templateFileCombo == null)
                return;

            _templateFileCombo.Enabled = _templateSourceCombo.SelectedIndex == 1;
        }

        /// <summary>
        /// Maps the combo index to a path in _templateFiles. A null combo counts as -1, and any
        /// index outside the list returns ResourceStrings.C() instead of throwing.
        /// </summary>
        private string GetSelectedTemplatePath()
        {
            int index = _templateFileCombo?.SelectedIndex ?? -1;
            if (index < 0 || index >= _templateFiles.Count)
                return ResourceStrings.C();

            return _templateFiles[index].Item2;
        }

        /// <summary>
        /// Reloads the table-style combo and the four block combos from DrawingTemplates. Each
        /// combo keeps its current text when that is still listed, and otherwise prefers the name
        /// stored in _config for that combo.
        /// </summary>
        private void RefreshBlockLists()
        {
            List<string> tableStyles = DrawingTemplates.ListTableStyleNames();
            // When DrawingTemplates lists no table styles, LotDivider.ListTableStyles supplies the
            // options instead.
            List<string> tableOptions = tableStyles.Count > 0 ? tableStyles : LotDivider.ListTableStyles();
            List<string> northBlocks = DrawingTemplates.ListSecondaryBlockNames();
            List<string> scaleBlocks = DrawingTemplates.ListTertiaryBlockNames();
            List<string> roadSectionBlocks = DrawingTemplates.ListQuaternaryBlockNames();
            List<string> legendBlocks = DrawingTemplates.ListQuinaryBlockNames();
            FillCombo(_tableStyleCombo, tableOptions, _config.EstiloTablaPersonalizado);
            FillCombo(_roadSectionBlockCombo, roadSectionBlocks, _config.BloqueCorteViaPersonalizado);
            FillCombo(_legendBlockCombo, legendBlocks, _config.BloqueLeyendaPersonalizado);
            FillCombo(_northBlockCombo, northBlocks, _config.BloqueNortePersonalizado);
            FillCombo(_scaleBlockCombo, scaleBlocks, _config.BloqueEscalaPersonalizado);
        }

        /// <summary>
        /// Refills a combo and picks the selection in this order: the previous text if still
        /// present, then preferred if present, then index 0. An empty list gets the single entry
        /// ResourceStrings.atx(), so the combo always ends with one item selected. Example:
        /// previous "A", items ["B","A"] and preferred "B" keep "A"; with items ["B","C"], "B" is
        /// selected.
        /// </summary>
        private static void FillCombo(ComboBox combo, List<string> items, string preferred)
        {
            string previous = combo.Text;
            combo.Items.Clear();
            foreach (string item in items)
                combo.Items.Add(item);

            if (combo.Items.Count == 0)
            {
                combo.Items.Add(ResourceStrings.atx());
                combo.SelectedIndex = 0;
                return;
            }
            // The previous text wins over the config preference, so a choice the user made in this
            // session is kept across refreshes.
            if (!string.IsNullOrWhiteSpace(previous) && combo.Items.Contains(previous))
            {
                combo.SelectedItem = previous;
                return;
            }
            if (!string.IsNullOrWhiteSpace(preferred) && combo.Items.Contains(preferred))
            {
                combo.SelectedItem = preferred;
                return;
            }
            combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Asks TitleBlockDrawer which of four parts exist in the last created layout and restyles
        /// the buttons accordingly: Item1 road section, Item2 legend, Item3 north, Item4 scale bar.
        /// The road-section and north buttons use the short caption. The legend and scale-bar
        /// buttons add the ResourceStrings.aUA() suffix when their part is absent.
        /// </summary>
        private void UpdateBlockButtons()
        {
            var flags = TitleBlockDrawer.DetectTitleBlockFlags(_lastLayoutName);
            SetBlockButtonState(_roadSectionButton, flags.Item1, ResourceStrings.atY(), true);
            SetBlockButtonState(_legendButton, flags.Item2, ResourceStrings.abo(), false);
            SetBlockButtonState(_northButton, flags.Item3, ResourceStrings.aty(), true);
            SetBlockButtonState(_scaleBarButton, flags.Item4, ResourceStrings.abp(), false);
        }

        /// <summary>
        /// Only the text and colors change; the click handlers stay the same, so a button for a
        /// part that already exists still runs InsertBlock. present gives the teal look with the
        /// atZ prefix, and absent gives the accent look with the atz prefix.
        /// </summary>
        private static void SetBlockButtonState(Button button, bool present, string name, bool shortText)
        {
            if (present)
            {
                button.Text = ResourceStrings.atZ() + name;
                button.BackColor = ThemeManager.TealColor();
                button.ForeColor = Color.White;
                button.FlatAppearance.BorderColor = ThemeManager.SuccessLightColor();
                ThemeManager.SetControlRole(button, ResourceStrings.agP());
                return;
            }

            button.Text = shortText ? ResourceStrings.atz() + name : ResourceStrings.atz() + name + ResourceStrings.aUA();
            button.BackColor = ThemeManager.AccentColor();
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderColor = ThemeManager.AccentLight();
            ThemeManager.SetControlRole(button, ResourceStrings.agO());
        }

        /// <summary>
        /// Restores the north arrow through TORRINOR.VinculoNorteGrilla and passes the picked
        /// polyline's centroid when one can be read. Reading the centroid is optional: with no
        /// document, no valid pick, or any exception, center stays null and the restore still runs.
        /// </summary>
        private void ResetNorth()
        {
            Point3d? center = null;
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document != null && !_polylineId.IsNull && !_polylineId.IsErased)
            {
                try
                {
                    using (Transaction tr = document.Database.TransactionManager.StartTransaction())
                    {
                        var polyline = tr.GetObject(_polylineId, OpenMode.ForRead) as Polyline;
                        if (polyline != null)
                            center = LotTools.GetPolygonCentroid(polyline);
                        // Ends the read transaction; nothing was modified.
                        tr.Commit();
                    }
                }
                catch
                {
                }
            }

            string detail;
            bool restored = TORRINOR.VinculoNorteGrilla.RestablecerNorteOriginalLayout(center, out detail);
            // As in most result dialogs in this class, success is shown with ExportFormat.Text and
            // failure with another format.
            InfoDialog.Show(ResourceStrings.aUa(), restored ? ResourceStrings.aUB() : ResourceStrings.zI(), detail, null, restored ? ExportFormat.Text : ExportFormat.Json);
        }

        /// <summary>
        /// Copies every style field of the config into the styles tab, plus the vertex mode and
        /// prefix on the sheet tab. Numbers are written with the ResourceStrings.Nn() format and
        /// the invariant culture, so the decimal separator does not follow the user's locale. Block
        /// and table-style names are not set here; RefreshBlockLists takes them from _config as
        /// preferences.
        /// </summary>
        private void LoadConfigIntoControls(TORRINOR.ConfigSflp config)
        {
            _loadingConfig = true;
            // The flag covers the whole copy and is cleared in finally, so an exception partway
            // through does not leave UpdateScaleProfile switched off.
            try
            {
                // A blank sheet type falls back to ResourceStrings.be() for metric and
                // ResourceStrings.bF() otherwise. If nothing ends up selected, the next check
                // selects index 1.
                _sheetTypeCombo.SelectedItem = string.IsNullOrWhiteSpace(config.TipoHojaReferencia)
                    ? (_isMetric ? ResourceStrings.be() : ResourceStrings.bF())
                    : config.TipoHojaReferencia;
                if (_sheetTypeCombo.SelectedIndex < 0)
                    _sheetTypeCombo.SelectedIndex = 1;

                // Finds the standard scale nearest to EscalaReferencia. The strict < keeps the
                // earlier index on a tie: with hypothetical scales 500 and 1000 and a stored 750,
                // both distances are 250, so 500 wins. Only the index is stored, so saving writes
                // back the standard value, not the exact stored number.
                int nearestIndex = 0;
                double nearestDistance = double.MaxValue;
                for (int i = 0; i < StandardsManager.StandardScales.Length; i++)
                {
                    double distance = Math.Abs(StandardsManager.StandardScales[i] - config.EscalaReferencia);
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearestIndex = i;
                    }
                }
                _scaleCombo.SelectedIndex = nearestIndex;

                string number = ResourceStrings.Nn();
                _distanceStyleCombo.Text = config.EstiloDistancias;
                _distanceFontCombo.Text = config.FuenteDistancias;
                _distanceBoldCheck.Checked = config.NegritaDistancias;
                _distanceItalicCheck.Checked = config.CursivaDistancias;
                _distanceHeightBox.Text = config.AlturaDistMm.ToString(number, CultureInfo.InvariantCulture);
                _distanceOffsetBox.Text = config.OffsetDistMm.ToString(number, CultureInfo.InvariantCulture);
                _distanceSuffixBox.Text = config.SufijoDistancias;
                _distanceColor = config.ColorDistancias;
                ShowColor(_distanceColorButton, _distanceColor);

                _vertexStyleCombo.Text = config.EstiloVertices;
                _vertexFontCombo.Text = config.FuenteVertices;
                _vertexBoldCheck.Checked = config.NegritaVertices;
                _vertexItalicCheck.Checked = config.CursivaVertices;
                _vertexHeightBox.Text = config.AlturaVertMm.ToString(number, CultureInfo.InvariantCulture);
                _vertexOffsetBox.Text = config.OffsetVertMm.ToString(number, CultureInfo.InvariantCulture);
                _vertexColor = config.ColorVertices;
                ShowColor(_vertexColorButton, _vertexColor);
                _vertexCircleCheck.Checked = config.DibujarCirculoVertice;
                _vertexCircleFillCheck.Checked = config.RellenarCirculoVertice;
                _vertexCircleRadiusBox.Text = config.RadioCirculoMm.ToString(number, CultureInfo.InvariantCulture);
                _vertexCircleColor = config.ColorCirculoVertice;
                ShowColor(_vertexCircleColorButton, _vertexCircleColor);

                _showAnglesCheck.Checked = config.MostrarAngulos;
                _angleStyleCombo.Text = config.EstiloAngulos;
                _angleFontCombo.Text = config.FuenteAngulos;
                _angleBoldCheck.Checked = config.NegritaAngulos;
                _angleItalicCheck.Checked = config.CursivaAngulos;
                _angleHeightBox.Text = config.AlturaAngMm.ToString(number, CultureInfo.InvariantCulture);
                _angleArcRadiusBox.Text = config.RadioArcoAngMm.ToString(number, CultureInfo.InvariantCulture);
                _angleColor = config.ColorAngulos;
                _angleArcColor = config.ColorArcoAngulo;
                ShowColor(_angleColorButton, _angleColor);
                ShowColor(_angleArcColorButton, _angleArcColor);

                _hatchCheck.Checked = config.DibujarHatchModelo;
                _hatchPatternBox.Text = config.PatronHatch;
                _hatchScaleBox.Text = config.EscalaHatch.ToString(number, CultureInfo.InvariantCulture);
                _hatchAngleBox.Text = config.AnguloHatchGrados.ToString(number, CultureInfo.InvariantCulture);
                // Transparency is an integer, so it is written without the decimal format used for
                // the other values.
                _hatchTransparencyBox.Text = config.TransparenciaHatchPorc.ToString(CultureInfo.InvariantCulture);
                _hatchColor = config.ColorHatch;
                ShowColor(_hatchColorButton, _hatchColor);
                _polylineStyleCheck.Checked = config.AplicarEstiloPolilinea;
                _polylineColor = config.ColorPolilinea;
                ShowColor(_polylineColorButton, _polylineColor);
                _polylineWeightBox.Text = config.GrosorPolilineaMm.ToString(number, CultureInfo.InvariantCulture);

                _centerLabelCheck.Checked = config.MostrarRotuloCentroModelo;
                _centerAreaCheck.Checked = config.MostrarAreaYPerimetroCentro;
                _centerStyleCombo.Text = config.EstiloCentro;
                _centerFontCombo.Text = config.FuenteCentro;
                _centerBoldCheck.Checked = config.NegritaCentro;
                _centerItalicCheck.Checked = config.CursivaCentro;
                _centerHeightBox.Text = config.AlturaCentroMm.ToString(number, CultureInfo.InvariantCulture);
                _centerColor = config.ColorCentro;
                ShowColor(_centerColorButton, _centerColor);

                _gridPeriSizeBox.Text = config.TamanoTextoGrillaPeriMm.ToString(number, CultureInfo.InvariantCulture);
                _gridUbiSizeBox.Text = config.TamanoTextoGrillaUbiMm.ToString(number, CultureInfo.InvariantCulture);
                _gridTextColor = config.ColorTextoGrilla;
                ShowColor(_gridTextColorButton, _gridTextColor);
                _gridLineColor = config.ColorLineaGrilla;
                ShowColor(_gridLineColorButton, _gridLineColor);
                // A stored line type that is not one of the four combo entries is shown as the
                // first entry, ResourceStrings.HC().
                _gridLineTypeCombo.SelectedItem = _gridLineTypeCombo.Items.Contains(config.TipoLineaGrilla) ? config.TipoLineaGrilla : ResourceStrings.HC();
                _gridLineScaleBox.Text = config.EscalaLineaGrilla.ToString(number, CultureInfo.InvariantCulture);
                // Factor to entry: ≤ 0.035 → 0, ≥ 0.08 → 2, otherwise 1. Saving maps 0, 1 and 2 to
                // 0.025, 0.05 and 0.1, so a stored 0.04 shows entry 1 and comes back as 0.05 after
                // the next save.
                _gridPeriSpacingCombo.SelectedIndex = config.FactorEspaciadoGrillaPeri <= 0.035 ? 0 : config.FactorEspaciadoGrillaPeri >= 0.08 ? 2 : 1;
                _gridUbiSpacingCombo.SelectedIndex = config.FactorEspaciadoGrillaUbi <= 0.035 ? 0 : config.FactorEspaciadoGrillaUbi >= 0.08 ? 2 : 1;
                _gridExternalTextCombo.SelectedIndex = config.GrillaTextosExternos ? 1 : 0;

                // Only ResourceStrings.JW() selects the second vertex mode; any other stored value
                // shows the first.
                _vertexModeCombo.SelectedIndex = config.ModoVerticeDefault == ResourceStrings.JW() ? 1 : 0;
                _vertexPrefixBox.Text = config.PrefijoVerticeDefault;
            }
            finally
            {
                _loadingConfig = false;
            }
            // Runs after the flag is cleared so the profile is actually rebuilt from the combos
            // just set.
            UpdateScaleProfile();
            UpdateGridSummary();
        }

        /// <summary>
        /// Describes the grid from _config rather than from the style controls, so it shows what
        /// was last stored. Every caller of LoadConfigIntoControls in this class passes _config, so
        /// both agree after a load. Returns while the label has not been built.
        /// </summary>
        private void UpdateGridSummary()
        {
            if (_gridSummaryLabel == null)
                return;

            // Converts the factor to a percentage with one decimal: 0.05 → 5, 0.025 → 2.5, 0.1 →
            // 10.
            double spacingPercent = Math.Round(_config.FactorEspaciadoGrillaPeri * 100d, 1);
            string placement = _config.GrillaTextosExternos ? ResourceStrings.aUC() : ResourceStrings.aUb();
            _gridSummaryLabel.Text = string.Format(ResourceStrings.aUc(), _config.TamanoTextoGrillaPeriMm, _config.ColorTextoGrilla, _config.TipoLineaGrilla, _config.ColorLineaGrilla, spacingPercent, placement);
        }

        /// <summary>
        /// Returns fallback when the combo is null, its text is blank, or its text starts with
        /// ResourceStrings.aUD(); otherwise it returns the text unchanged, untrimmed.
        /// </summary>
        private static string GetComboValueOrDefault(ComboBox combo, string fallback)
        {
            string text = combo != null ? combo.Text : null;
            if (text == null)
                text = ResourceStrings.C();

            if (string.IsNullOrWhiteSpace(text) || text.StartsWith(ResourceStrings.aUD(), StringComparison.Ordinal))
                return fallback;

            return text;
        }

        /// <summary>
        /// Builds a new config from the styles tab, the vertex controls on the sheet tab and the
        /// block combos on the layout tab. Because it starts from new ConfigSflp(), any property
        /// not assigned below gets the constructor's value rather than the one in _config. Each
        /// numeric box is parsed by LotTools with either a literal or a current _config value as
        /// the second argument.
        /// </summary>
        private TORRINOR.ConfigSflp ReadConfigFromControls()
        {
            // The reference scale is read from the combo index into
            // StandardsManager.StandardScales, not from the combo text. The index passes through
            // Utilities.Clamp with bounds 0 and Length − 1.
            double scale = StandardsManager.StandardScales[Utilities.Clamp(_scaleCombo.SelectedIndex, 0, StandardsManager.StandardScales.Length - 1)];
            var config = new TORRINOR.ConfigSflp();
            config.TipoHojaReferencia = _sheetTypeCombo.Text;
            config.EscalaReferencia = scale;
            config.EstiloDistancias = _distanceStyleCombo.Text.Trim();
            config.FuenteDistancias = _distanceFontCombo.Text.Trim();
            config.NegritaDistancias = _distanceBoldCheck.Checked;
            config.CursivaDistancias = _distanceItalicCheck.Checked;
            config.AlturaDistMm = LotTools.ParseDouble(_distanceHeightBox.Text, 2.4);
            config.OffsetDistMm = LotTools.ParseDouble(_distanceOffsetBox.Text, 2.7);
            config.SufijoDistancias = _distanceSuffixBox.Text;
            config.ColorDistancias = _distanceColor;
            config.EstiloVertices = _vertexStyleCombo.Text.Trim();
            config.FuenteVertices = _vertexFontCombo.Text.Trim();
            config.NegritaVertices = _vertexBoldCheck.Checked;
            config.CursivaVertices = _vertexItalicCheck.Checked;
            config.AlturaVertMm = LotTools.ParseDouble(_vertexHeightBox.Text, 2.8);
            config.OffsetVertMm = LotTools.ParseDouble(_vertexOffsetBox.Text, 3.5);
            config.ColorVertices = _vertexColor;
            config.DibujarCirculoVertice = _vertexCircleCheck.Checked;
            config.RellenarCirculoVertice = _vertexCircleFillCheck.Checked;
            config.RadioCirculoMm = LotTools.ParseDouble(_vertexCircleRadiusBox.Text, 0.85);
            config.ColorCirculoVertice = _vertexCircleColor;
            config.ModoVerticeDefault = _vertexModeCombo.SelectedIndex == 1 ? ResourceStrings.JW() : ResourceStrings.Hf();
            // A blank prefix is stored as ResourceStrings.gz(), otherwise the trimmed text. The
            // same rule is repeated wherever the prefix is passed to ParcelCommands.AnnotateParcel
            // and into PageSettings.Reference, so all of those places have to change together.
            config.PrefijoVerticeDefault = string.IsNullOrWhiteSpace(_vertexPrefixBox.Text) ? ResourceStrings.gz() : _vertexPrefixBox.Text.Trim();
            config.MostrarAngulos = _showAnglesCheck.Checked;
            config.EstiloAngulos = _angleStyleCombo.Text.Trim();
            config.FuenteAngulos = _angleFontCombo.Text.Trim();
            config.NegritaAngulos = _angleBoldCheck.Checked;
            config.CursivaAngulos = _angleItalicCheck.Checked;
            config.AlturaAngMm = LotTools.ParseDouble(_angleHeightBox.Text, 2.2);
            config.RadioArcoAngMm = LotTools.ParseDouble(_angleArcRadiusBox.Text, 7.5);
            config.ColorAngulos = _angleColor;
            config.ColorArcoAngulo = _angleArcColor;
            config.DibujarHatchModelo = _hatchCheck.Checked;
            config.PatronHatch = _hatchPatternBox.Text.Trim();
            config.EscalaHatch = LotTools.ParseDouble(_hatchScaleBox.Text, 1d);
            config.AnguloHatchGrados = LotTools.ParseDouble(_hatchAngleBox.Text, 45d);
            config.TransparenciaHatchPorc = LotTools.ParseInt(_hatchTransparencyBox.Text, 50);
            config.ColorHatch = _hatchColor;
            config.AplicarEstiloPolilinea = _polylineStyleCheck.Checked;
            config.ColorPolilinea = _polylineColor;
            config.GrosorPolilineaMm = LotTools.ParseDouble(_polylineWeightBox.Text, 0.35);
            config.MostrarRotuloCentroModelo = _centerLabelCheck.Checked;
            config.MostrarAreaYPerimetroCentro = _centerAreaCheck.Checked;
            config.EstiloCentro = _centerStyleCombo.Text.Trim();
            config.FuenteCentro = _centerFontCombo.Text.Trim();
            config.NegritaCentro = _centerBoldCheck.Checked;
            config.CursivaCentro = _centerItalicCheck.Checked;
            config.AlturaCentroMm = LotTools.ParseDouble(_centerHeightBox.Text, 2.8);
            config.ColorCentro = _centerColor;
            // Block and table-style names fall back to the current _config value when the combo
            // shows a blank or an aUD-prefixed text, so a placeholder entry never replaces a saved
            // name.
            config.EstiloTablaPersonalizado = GetComboValueOrDefault(_tableStyleCombo, _config.EstiloTablaPersonalizado);
            config.BloqueNortePersonalizado = GetComboValueOrDefault(_northBlockCombo, _config.BloqueNortePersonalizado);
            config.BloqueEscalaPersonalizado = GetComboValueOrDefault(_scaleBlockCombo, _config.BloqueEscalaPersonalizado);
            config.BloqueCorteViaPersonalizado = GetComboValueOrDefault(_roadSectionBlockCombo, _config.BloqueCorteViaPersonalizado);
            config.BloqueLeyendaPersonalizado = GetComboValueOrDefault(_legendBlockCombo, _config.BloqueLeyendaPersonalizado);
            // Grid sizes and the line scale pass the current _config values as the second parsing
            // argument instead of literals, unlike the style boxes above.
            config.TamanoTextoGrillaPeriMm = LotTools.ParseDouble(_gridPeriSizeBox.Text, _config.TamanoTextoGrillaPeriMm);
            config.TamanoTextoGrillaUbiMm = LotTools.ParseDouble(_gridUbiSizeBox.Text, _config.TamanoTextoGrillaUbiMm);
            config.ColorTextoGrilla = _gridTextColor;
            config.ColorLineaGrilla = _gridLineColor;
            config.TipoLineaGrilla = _gridLineTypeCombo.Text;
            config.EscalaLineaGrilla = LotTools.ParseDouble(_gridLineScaleBox.Text, _config.EscalaLineaGrilla);
            // Entry 0 gives 0.025 and entry 2 gives 0.1; entry 1, or no selection (-1), gives
            // 0.05.
            config.FactorEspaciadoGrillaPeri = _gridPeriSpacingCombo.SelectedIndex switch { 0 => 0.025, 2 => 0.1, _ => 0.05 };
            config.FactorEspaciadoGrillaUbi = _gridUbiSpacingCombo.SelectedIndex switch { 0 => 0.025, 2 => 0.1, _ => 0.05 };
            config.GrillaTextosExternos = _gridExternalTextCombo.SelectedIndex == 1;
            return config;
        }

        /// <summary>
        /// Rebuilds _scaleSettings from the sheet type and the standard scale and shows its Notes.
        /// It is skipped while _loadingConfig is set, and a blank sheet type is treated as
        /// ResourceStrings.be().
        /// </summary>
        private void UpdateScaleProfile()
        {
            if (_loadingConfig)
                return;

            string sheetType = string.IsNullOrWhiteSpace(_sheetTypeCombo.Text) ? ResourceStrings.be() : _sheetTypeCombo.Text;
            // The index passes through Utilities.Clamp as in ReadConfigFromControls, so
            // SelectedIndex -1 does not index the array directly.
            double scale = StandardsManager.StandardScales[Utilities.Clamp(_scaleCombo.SelectedIndex, 0, StandardsManager.StandardScales.Length - 1)];
            _scaleSettings = StandardsManager.CreateScaleProfile(sheetType, scale);
            _scaleInfoLabel.Text = _scaleSettings.Notes;
        }

        /// <summary>
        /// Copies the current profile's sizes into seven style boxes. It builds a profile first if
        /// none exists and stops if there is still none. Only the boxes change; the config gets the
        /// values on the next ReadConfigFromControls. Called from the apply button, from
        /// SuggestPaperForScale and from OnCalloutClosed.
        /// </summary>
        private void ApplyScaleProfileHeights()
        {
            if (_scaleSettings == null)
                UpdateScaleProfile();
            if (_scaleSettings == null)
                return;

            string number = ResourceStrings.Nn();
            _vertexHeightBox.Text = _scaleSettings.PrimaryHeightMm.ToString(number, CultureInfo.InvariantCulture);
            _vertexOffsetBox.Text = _scaleSettings.SecondaryHeightMm.ToString(number, CultureInfo.InvariantCulture);
            _vertexCircleRadiusBox.Text = _scaleSettings.TertiaryHeightMm.ToString(number, CultureInfo.InvariantCulture);
            _angleHeightBox.Text = _scaleSettings.TitleHeightMm.ToString(number, CultureInfo.InvariantCulture);
            _angleArcRadiusBox.Text = _scaleSettings.MarkRadiusMm.ToString(number, CultureInfo.InvariantCulture);
            _distanceHeightBox.Text = _scaleSettings.OffsetMm.ToString(number, CultureInfo.InvariantCulture);
            _distanceOffsetBox.Text = _scaleSettings.SpacingMm.ToString(number, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Hides the dialog, switches to the ResourceStrings.ak() layout and asks the user to pick
        /// a polyline. If the polyline is closed, it stores the id, area, length and vertex count,
        /// updates the pick summary and applies a fresh plot recommendation to the layout tab. A
        /// cancelled prompt or an open polyline leaves the earlier pick in place. ReturnToForm in
        /// finally shows the dialog again on every exit after Hide.
        /// </summary>
        private void PickPolyline()
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
                return;

            Hide();
            try
            {
                LabelTools.FocusAutoCad();
                try
                {
                    // The layout switch is made under a document lock. Any failure is ignored, and
                    // picking goes ahead on whatever layout is current.
                    using (document.LockDocument())
                    {
                        if (!LayoutManager.Current.CurrentLayout.Equals(ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase))
                            LayoutManager.Current.CurrentLayout = ResourceStrings.ak();
                    }
                }
                catch
                {
                }

                var options = new PromptEntityOptions(ResourceStrings.aUd());
                options.SetRejectMessage(ResourceStrings.aUE());
                // exactMatch false also lets classes derived from Polyline through; other entities
                // get the reject message.
                options.AddAllowedClass(typeof(Polyline), false);
                PromptEntityResult result = document.Editor.GetEntity(options);
                if (result.Status != PromptStatus.OK)
                    return;

                using (Transaction tr = document.Database.TransactionManager.StartTransaction())
                {
                    var polyline = tr.GetObject(result.ObjectId, OpenMode.ForRead) as Polyline;
                    if (polyline != null)
                    {
                        if (!polyline.Closed)
                        {
                            InfoDialog.Show(ResourceStrings.aUe(), ResourceStrings.aUF(), ResourceStrings.aUf(), null, ExportFormat.Json);
                            // Returning inside the using disposes the transaction without Commit;
                            // since the entity was opened for read, this just ends it.
                            return;
                        }
                        // The id and measurements are stored only after the closed check, so an
                        // open polyline never replaces a valid earlier pick.
                        _polylineId = polyline.ObjectId;
                        _polylineArea = polyline.Area;
                        _polylineLength = polyline.Length;
                        _polylineVertexCount = polyline.NumberOfVertices;
                    }
                    tr.Commit();

                    string area = FormatArea();
                    _polylineInfoLabel.Text = string.Format(ResourceStrings.aUG(), area, _polylineLength, _polylineVertexCount);
                    _polylineInfoLabel.ForeColor = ThemeManager.GreenColor();
                    // Applies the recommendation for the new polyline to the paper, orientation,
                    // both scales, the drawing file, and the sheet-type and style-scale combos.
                    RefreshPlotRecommendation(true, false);
                }
            }
            finally
            {
                ReturnToForm();
            }
        }

        /// <summary>
        /// Metric passes two numbers to the format: the area divided by 10000 and the area itself,
        /// so 25000 gives 2.5 and 25000. Otherwise only the area is passed. CreateLayout repeats
        /// the same choice through PageSettings.Enabled, which BuildPageSettings sets to _isMetric.
        /// </summary>
        private string FormatArea()
        {
            return _isMetric
                ? string.Format(ResourceStrings.vL(), _polylineArea / 10000d, _polylineArea)
                : string.Format(ResourceStrings.vk(), _polylineArea);
        }

        /// <summary>
        /// Counterpart of every Hide() in this class. It shows the dialog, brings it to the front,
        /// activates it and applies the theme again.
        /// </summary>
        private void ReturnToForm()
        {
            Show();
            BringToFront();
            Activate();
            ThemeManager.RefreshFormTheme(this);
        }

        /// <summary>
        /// Requires a valid pick. It hides the dialog and lets ParcelCommands.TryOrientPolyline
        /// reorient the boundary. On success it saves the style controls as the config and
        /// re-annotates with the same arguments AnnotatePolyline uses. The orientation message,
        /// when not blank, is shown whether or not orientation succeeded.
        /// </summary>
        private void OrientPolyline()
        {
            if (_polylineId.IsNull || _polylineId.IsErased)
            {
                InfoDialog.Show(ResourceStrings.aUg(), ResourceStrings.aqQ(), ResourceStrings.aUH(), null, ExportFormat.Csv);
                return;
            }

            Hide();
            try
            {
                LabelTools.FocusAutoCad();
                string message;
                if (ParcelCommands.TryOrientPolyline(_polylineId, out message))
                {
                    // Saved before annotating so the annotation and later sessions use the styles
                    // currently on screen.
                    _config = ReadConfigFromControls();
                    StandardsManager.SaveConfig(_config, _isMetric);
                    string annotationMessage;
                    ParcelCommands.AnnotateParcel(
                        _polylineId,
                        GetMainScale(),
                        _vertexModeCombo.SelectedIndex == 1 ? ResourceStrings.JW() : ResourceStrings.Hf(),
                        string.IsNullOrWhiteSpace(_vertexPrefixBox.Text) ? ResourceStrings.gz() : _vertexPrefixBox.Text.Trim(),
                        LotTools.ParseInt(_primaryDecimalsCombo.Text, 2),
                        out annotationMessage,
                        _titleBox.Text.Trim(),
                        _isMetric);
                }
                if (!string.IsNullOrWhiteSpace(message))
                    InfoDialog.Show(ResourceStrings.aUg(), ResourceStrings.aUh(), message, null, ExportFormat.Text);
            }
            finally
            {
                ReturnToForm();
            }
        }

        /// <summary>
        /// Runs from the primary button on tab 0. It checks the license and requires a valid pick,
        /// then saves the controls as the config so the annotation uses them. It switches to the
        /// ak() layout and calls ParcelCommands.AnnotateParcel with the main scale, vertex mode,
        /// prefix, first decimals value, title and unit system. The result dialog reports the
        /// pick-time area, length and vertex count with the scale.
        /// </summary>
        private void AnnotatePolyline()
        {
            if (!LicenseManager.EnsureLicensed(ResourceStrings.aUI(), true))
                return;

            if (_polylineId.IsNull || _polylineId.IsErased)
            {
                InfoDialog.Show(ResourceStrings.aUi(), ResourceStrings.aqQ(), ResourceStrings.aUJ(), null, ExportFormat.Csv);
                return;
            }

            _config = ReadConfigFromControls();
            StandardsManager.SaveConfig(_config, _isMetric);
            try
            {
                // Any failure to switch layouts is ignored, and annotation goes ahead on the
                // current layout.
                if (!LayoutManager.Current.CurrentLayout.Equals(ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase))
                    LayoutManager.Current.CurrentLayout = ResourceStrings.ak();
            }
            catch
            {
            }

            // The scale comes from the main scale box on the layout tab, not from the reference
            // scale combo on the styles tab.
            double scale = GetMainScale();
            string message;
            // LotTools.ParseInt gets 2 as its second argument for the primary decimals text; the
            // secondary decimals value is not passed here.
            bool annotated = ParcelCommands.AnnotateParcel(
                _polylineId,
                scale,
                _vertexModeCombo.SelectedIndex == 1 ? ResourceStrings.JW() : ResourceStrings.Hf(),
                string.IsNullOrWhiteSpace(_vertexPrefixBox.Text) ? ResourceStrings.gz() : _vertexPrefixBox.Text.Trim(),
                LotTools.ParseInt(_primaryDecimalsCombo.Text, 2),
                out message,
                _titleBox.Text.Trim(),
                _isMetric);
            // The dialog format follows the annotation result, while the title, area and counts
            // are shown either way.
            string area = FormatArea();
            InfoDialog.Show(
                ResourceStrings.aUj(),
                _titleBox.Text.Trim(),
                message + ResourceStrings.aUK(),
                new[]
                {
                    (ResourceStrings.aUk(), string.Format(ResourceStrings.aUL(), area, _polylineLength)),
                    (ResourceStrings.ald(), string.Format(ResourceStrings.aUl(), _polylineVertexCount)),
                    (ResourceStrings.aUM(), string.Format(ResourceStrings.Yy(), scale))
                },
                annotated ? ExportFormat.Text : ExportFormat.Json);
        }

        /// <summary>
        /// Runs from the primary button on the styles tab. It saves the controls as the config and,
        /// when a paper-space layout other than ak() is current, redraws the viewport grids. It
        /// then re-annotates the picked polyline if there is one and regenerates the drawing. A
        /// message appears only when nothing was applied: no polyline and no grid, or a failed
        /// annotation with no grid.
        /// </summary>
        private void ApplyStyles()
        {
            _config = ReadConfigFromControls();
            StandardsManager.SaveConfig(_config, _isMetric);
            UpdateGridSummary();

            bool gridApplied = false;
            try
            {
                var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // TileMode false means a paper-space layout is active; the name check also leaves
                // out the ak() layout.
                if (document != null && !document.Database.TileMode && !LayoutManager.Current.CurrentLayout.Equals(ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase))
                {
                    // The flag is set before the grid call, so a grid call that throws still
                    // counts as applied in the checks below.
                    gridApplied = true;
                    string gridMessage;
                    GridDrawing.ApplyGridToViewports(_config, out gridMessage);
                }
            }
            catch
            {
            }

            // With no valid pick, a redrawn grid ends the method after a regen. Otherwise the user
            // is told there is nothing to apply.
            if (_polylineId.IsNull || _polylineId.IsErased)
            {
                if (gridApplied)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.Regen();
                    return;
                }
                InfoDialog.Show(ResourceStrings.aqX(), _isMetric ? ResourceStrings.nO() : ResourceStrings.nq(), ResourceStrings.aUm(), null, ExportFormat.Csv);
                return;
            }

            double scale = GetMainScale();
            string message;
            bool annotated = ParcelCommands.AnnotateParcel(
                _polylineId,
                scale,
                _vertexModeCombo.SelectedIndex == 1 ? ResourceStrings.JW() : ResourceStrings.Hf(),
                string.IsNullOrWhiteSpace(_vertexPrefixBox.Text) ? ResourceStrings.gz() : _vertexPrefixBox.Text.Trim(),
                LotTools.ParseInt(_primaryDecimalsCombo.Text, 2),
                out message,
                _titleBox.Text.Trim(),
                _isMetric);
            // Regen failures are ignored, since the annotation result is already known.
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.Regen();
            }
            catch
            {
            }

            if (!gridApplied && !annotated)
                InfoDialog.Show(ResourceStrings.aUN(), _isMetric ? ResourceStrings.nO() : ResourceStrings.nq(), message, null, ExportFormat.Json);
        }

        /// <summary>
        /// Asks TitleBlockDrawer for a plot recommendation for the picked polyline and shows its
        /// Prefix in the plot label. With useCurrentPaper, the current paper and orientation are
        /// passed; otherwise both are null. With applyToControls, the result also sets paper
        /// (Title), orientation (Enabled → index 0), main scale (LowerBound), secondary scale
        /// (UpperBound), default drawing file, sheet type and nearest standard scale. The profile
        /// is then rebuilt once.
        /// </summary>
        private void RefreshPlotRecommendation(bool applyToControls, bool useCurrentPaper)
        {
            if (_polylineId.IsNull || _polylineId.IsErased)
            {
                _plotInfoLabel.Text = ResourceStrings.aUn();
                return;
            }

            string paper = useCurrentPaper ? _paperSizeCombo.Text : null;
            bool? portrait = useCurrentPaper ? _orientationCombo.SelectedIndex == 0 : (bool?)null;
            _plotRecommendation = TitleBlockDrawer.BuildPlotRecommendation(_polylineId, _isMetric, paper, portrait);
            _plotInfoLabel.Text = _plotRecommendation.Prefix;
            if (!applyToControls)
                return;

            // Changing orientation here raises SelectDefaultDrawingFile. SetScale's _syncingScale
            // flag stops the scale combo handlers from starting a paper suggestion that would
            // overwrite these values.
            _paperSizeCombo.SelectedItem = _plotRecommendation.Title;
            _orientationCombo.SelectedIndex = _plotRecommendation.Enabled ? 0 : 1;
            SetScale(_mainScaleCombo, _mainScaleBox, _plotRecommendation.LowerBound);
            SetScale(_secondaryScaleCombo, _secondaryScaleBox, _plotRecommendation.UpperBound);
            SelectDefaultDrawingFile();
            // Sheet type and style scale change under _loadingConfig, so UpdateScaleProfile runs
            // only once, after the finally block.
            _loadingConfig = true;
            try
            {
                if (_sheetTypeCombo.Items.Contains(_plotRecommendation.Title))
                    _sheetTypeCombo.SelectedItem = _plotRecommendation.Title;

                // Same nearest-scale search as in LoadConfigIntoControls, but measured against
                // LowerBound; ties keep the earlier index.
                int nearestIndex = 0;
                double nearestDistance = double.MaxValue;
                for (int i = 0; i < StandardsManager.StandardScales.Length; i++)
                {
                    double distance = Math.Abs(StandardsManager.StandardScales[i] - _plotRecommendation.LowerBound);
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearestIndex = i;
                    }
                }
                _scaleCombo.SelectedIndex = nearestIndex;
            }
            finally
            {
                _loadingConfig = false;
            }
            UpdateScaleProfile();
        }

        /// <summary>
        /// Shared by the profile button on the styles tab and the recommend button on the layout
        /// tab. It requires a valid pick and builds a fresh recommendation with no paper or
        /// orientation preference, plus a scale profile for its Title and LowerBound. It stores the
        /// recommendation and opens a non-modal CalloutPopup owned by this form.
        /// </summary>
        private void ShowCalloutPopup(Control anchor)
        {
            if (_polylineId.IsNull || _polylineId.IsErased)
            {
                InfoDialog.Show(ResourceStrings.aqJ(), ResourceStrings.aqQ(), ResourceStrings.aUO(), null, ExportFormat.Csv);
                return;
            }

            AppSettings recommendation = TitleBlockDrawer.BuildPlotRecommendation(_polylineId, _isMetric, null, null);
            ScaleSettings profile = StandardsManager.CreateScaleProfile(recommendation.Title, recommendation.LowerBound);
            _plotRecommendation = recommendation;
            _plotInfoLabel.Text = recommendation.Prefix;
            // OnCalloutClosed is passed as the callback, so closing the popup applies the
            // recommendation to the controls.
            var popup = new CalloutPopup(_isMetric, recommendation, profile, anchor, OnCalloutClosed);
            popup.Show(this);
        }

        /// <summary>
        /// Modal editor for the grid settings. Colors are kept in locals and the other values in
        /// the dialog's own controls, so Cancel leaves _config untouched. Save and Apply both run
        /// ApplyGridSettings, which writes into _config in place, saves it and reloads every style
        /// control from it. Unsaved edits elsewhere on the styles tab are replaced by _config
        /// values at that point. Apply also draws the grid and closes only if a viewport was
        /// updated.
        /// </summary>
        private void ShowGridDialog()
        {
            // Local copies that the two color buttons read and write through their lambdas;
            // _config changes only inside ApplyGridSettings.
            short textColor = _config.ColorTextoGrilla;
            short lineColor = _config.ColorLineaGrilla;
            using (var dialog = new Form
            {
                Text = ResourceStrings.aUo(),
                Size = new Size(520, 465),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = ThemeManager.PageBackground(),
                ForeColor = ThemeManager.TextColor(),
                Padding = new Padding(16)
            })
            {
                var title = new Label { Text = ResourceStrings.aUP(), Dock = DockStyle.Top, Height = 28, Font = ThemeManager.HeadingFont, ForeColor = ThemeManager.AccentLight() };
                var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 9, BackColor = ThemeManager.CardBackground(), Padding = new Padding(12) };
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 215f));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                for (int i = 0; i < 9; i++)
                    grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));

                string number = ResourceStrings.Nn();
                TextBox periSizeBox = ThemeManager.CreateTextBox(_config.TamanoTextoGrillaPeriMm.ToString(number, CultureInfo.InvariantCulture), false);
                TextBox ubiSizeBox = ThemeManager.CreateTextBox(_config.TamanoTextoGrillaUbiMm.ToString(number, CultureInfo.InvariantCulture), false);
                Button textColorButton = CreateColorButton(() => textColor, value => textColor = value);
                ShowColor(textColorButton, textColor);
                Button lineColorButton = CreateColorButton(() => lineColor, value => lineColor = value);
                ShowColor(lineColorButton, lineColor);
                ComboBox lineTypeCombo = ThemeManager.CreateComboBox(new[] { ResourceStrings.HC(), ResourceStrings.sQ(), ResourceStrings.aPu(), ResourceStrings.aPV() });
                lineTypeCombo.SelectedItem = lineTypeCombo.Items.Contains(_config.TipoLineaGrilla) ? _config.TipoLineaGrilla : ResourceStrings.HC();
                TextBox lineScaleBox = ThemeManager.CreateTextBox(_config.EscalaLineaGrilla.ToString(number, CultureInfo.InvariantCulture), false);
                ComboBox periSpacingCombo = ThemeManager.CreateComboBox(new[] { ResourceStrings.aPW(), ResourceStrings.aPw(), ResourceStrings.aPX() });
                periSpacingCombo.SelectedIndex = _config.FactorEspaciadoGrillaPeri <= 0.035 ? 0 : _config.FactorEspaciadoGrillaPeri >= 0.08 ? 2 : 1;
                ComboBox ubiSpacingCombo = ThemeManager.CreateComboBox(new[] { ResourceStrings.aPW(), ResourceStrings.aPw(), ResourceStrings.aPX() });
                ubiSpacingCombo.SelectedIndex = _config.FactorEspaciadoGrillaUbi <= 0.035 ? 0 : _config.FactorEspaciadoGrillaUbi >= 0.08 ? 2 : 1;
                ComboBox externalTextCombo = ThemeManager.CreateComboBox(new[] { ResourceStrings.aPx(), ResourceStrings.aPY() });
                externalTextCombo.SelectedIndex = _config.GrillaTextosExternos ? 1 : 0;

                void AddGridRow(int row, string label, Control control)
                {
                    grid.Controls.Add(ThemeManager.CreateFieldLabel(label, false), 0, row);
                    grid.Controls.Add(control, 1, row);
                }

                void ApplyGridSettings()
                {
                    // Values pass through Utilities.Clamp: the first text size with bounds 0.8 and
                    // 8, the second 0.8 and 6, the line scale 0.1 and 200. The second parsing
                    // arguments here are literals (1.65, 1.4, 10), unlike the styles tab, which
                    // uses current _config values.
                    _config.TamanoTextoGrillaPeriMm = Utilities.Clamp(LotTools.ParseDouble(periSizeBox.Text, 1.65), 0.8, 8d);
                    _config.TamanoTextoGrillaUbiMm = Utilities.Clamp(LotTools.ParseDouble(ubiSizeBox.Text, 1.4), 0.8, 6d);
                    _config.ColorTextoGrilla = textColor;
                    _config.ColorLineaGrilla = lineColor;
                    _config.TipoLineaGrilla = lineTypeCombo.Text;
                    _config.EscalaLineaGrilla = Utilities.Clamp(LotTools.ParseDouble(lineScaleBox.Text, 10d), 0.1, 200d);
                    _config.FactorEspaciadoGrillaPeri = periSpacingCombo.SelectedIndex switch { 0 => 0.025, 2 => 0.1, _ => 0.05 };
                    _config.FactorEspaciadoGrillaUbi = ubiSpacingCombo.SelectedIndex switch { 0 => 0.025, 2 => 0.1, _ => 0.05 };
                    _config.GrillaTextosExternos = externalTextCombo.SelectedIndex == 1;
                    // _config is changed in place, so the saved object is the same one
                    // RefreshBlockLists and UpdateGridSummary read.
                    StandardsManager.SaveConfig(_config, _isMetric);
                    // Reloading pushes the new grid values into the styles tab controls, so a
                    // later ReadConfigFromControls does not write the old ones back.
                    LoadConfigIntoControls(_config);
                    UpdateGridSummary();
                }

                AddGridRow(0, ResourceStrings.aTv(), periSizeBox);
                AddGridRow(1, ResourceStrings.aPz(), ubiSizeBox);
                AddGridRow(2, ResourceStrings.aUp(), textColorButton);
                AddGridRow(3, ResourceStrings.aUQ(), lineColorButton);
                AddGridRow(4, ResourceStrings.apB(), lineTypeCombo);
                AddGridRow(5, ResourceStrings.aUq(), lineScaleBox);
                AddGridRow(6, ResourceStrings.aTW(), periSpacingCombo);
                AddGridRow(7, ResourceStrings.apc(), ubiSpacingCombo);
                AddGridRow(8, ResourceStrings.apD(), externalTextCombo);

                var buttons = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 46, ColumnCount = 3, RowCount = 1, BackColor = ThemeManager.PageBackground(), Padding = new Padding(0, 8, 0, 0) };
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26f));
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26f));
                Button applyButton = ThemeManager.CreateButton(ResourceStrings.aUR(), ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), false, 34);
                applyButton.Click += (sender, e) =>
                {
                    ApplyGridSettings();
                    string message;
                    // The returned count decides the dialog format and whether the editor closes;
                    // with zero the user stays in the editor, but the values are already saved.
                    int count = GridDrawing.ApplyGridToViewports(_config, out message);
                    InfoDialog.Show(ResourceStrings.aqY(), count > 0 ? ResourceStrings.aZe() : ResourceStrings.zI(), message, null, count > 0 ? ExportFormat.Text : ExportFormat.Json);
                    if (count > 0)
                        dialog.Close();
                };
                Button saveButton = ThemeManager.CreateButton(ResourceStrings.atf(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 34);
                // Saves without drawing anything in the viewports.
                saveButton.Click += (sender, e) =>
                {
                    ApplyGridSettings();
                    dialog.Close();
                };
                Button cancelButton = ThemeManager.CreateButton(ResourceStrings.Gx(), ThemeManager.InputBackground(), ThemeManager.DividerColor(), false, 34);
                cancelButton.Click += (sender, e) => dialog.Close();
                buttons.Controls.Add(applyButton, 0, 0);
                buttons.Controls.Add(saveButton, 1, 0);
                buttons.Controls.Add(cancelButton, 2, 0);

                dialog.Controls.Add(grid);
                dialog.Controls.Add(buttons);
                dialog.Controls.Add(title);
                ThemeManager.RegisterForm(dialog, null);
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Takes the main scale typed or chosen on the layout tab and asks
        /// TitleBlockDrawer.SuggestPaperFormat for paper and orientation for the picked polyline.
        /// It applies them, builds a scale profile, shows a summary and copies the profile sizes
        /// into the style boxes. It returns at once while _syncingScale is set, with no valid pick,
        /// or when the scale cannot be parsed or is below 10.
        /// </summary>
        private void SuggestPaperForScale()
        {
            if (_syncingScale || _polylineId.IsNull || _polylineId.IsErased)
                return;

            double scale;
            // Removes ResourceStrings.aNl(), then turns commas into dots before parsing with the
            // invariant culture. "750" gives 750; "5" parses but is below 10 and is ignored.
            string scaleText = (_mainScaleBox?.Text ?? ResourceStrings.C()).Trim().Replace(ResourceStrings.aNl(), ResourceStrings.C()).Replace(',', '.');
            if (!double.TryParse(scaleText, NumberStyles.Float, CultureInfo.InvariantCulture, out scale) || scale < 10d)
                return;

            // The current orientation is sent as a preference; the suggestion may change it below.
            bool portrait = _orientationCombo == null || _orientationCombo.SelectedIndex == 0;
            var suggestion = TitleBlockDrawer.SuggestPaperFormat(_polylineId, scale, portrait);
            // Everything below runs with _syncingScale set, so nested scale handlers cannot
            // re-enter this method. The flag is cleared in finally.
            _syncingScale = true;
            try
            {
                // The paper and sheet type are changed only if the suggested name is among their
                // items; otherwise they keep their current choice.
                if (_paperSizeCombo != null && _paperSizeCombo.Items.Contains(suggestion.Item1))
                    _paperSizeCombo.SelectedItem = suggestion.Item1;

                if (_orientationCombo != null)
                {
                    // Item2 true means index 0. The current index is compared first so an
                    // unchanged orientation is not assigned again.
                    int orientation = suggestion.Item2 ? 0 : 1;
                    if (_orientationCombo.SelectedIndex != orientation)
                        _orientationCombo.SelectedIndex = orientation;
                }

                // The profile uses the suggested paper name as sheet type and the typed scale, not
                // the standard scale from the styles tab.
                ScaleSettings profile = StandardsManager.CreateScaleProfile(suggestion.Item1, scale);
                _scaleSettings = profile;
                if (_plotInfoLabel != null)
                    _plotInfoLabel.Text = suggestion.Item6 + string.Format(ResourceStrings.aUr(), profile.PrimaryHeightMm, profile.OffsetMm, profile.TitleHeightMm);

                // Setting the sheet-type combo would otherwise rebuild _scaleSettings from the
                // styles-tab scale and replace the profile built just above.
                _loadingConfig = true;
                try
                {
                    if (_sheetTypeCombo != null && _sheetTypeCombo.Items.Contains(suggestion.Item1))
                        _sheetTypeCombo.SelectedItem = suggestion.Item1;
                }
                finally
                {
                    _loadingConfig = false;
                }
                // Writes the new profile's sizes into the style boxes at once; they reach the
                // config on the next save.
                ApplyScaleProfileHeights();
            }
            finally
            {
                _syncingScale = false;
            }
        }

        /// <summary>
        /// Copies a scale chosen in a combo into its box as a number in the ResourceStrings.aL()
        /// format. It does nothing while syncing, for the aTZ() entry, or for text that does not
        /// parse or is not positive. The box write is wrapped in _syncingScale so the box's
        /// TextChanged handler stays quiet.
        /// </summary>
        private void SyncScaleBoxFromCombo(ComboBox combo, TextBox box)
        {
            if (_syncingScale)
                return;
            if (combo.Text == ResourceStrings.aTZ())
                return;

            double value;
            // ResourceStrings.aNl() is stripped before parsing, and NumberStyles.Any with the
            // invariant culture accepts a leading sign, thousands separators and exponents.
            if (double.TryParse(combo.Text.Replace(ResourceStrings.aNl(), ResourceStrings.C()).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out value) && value > 0d)
            {
                _syncingScale = true;
                box.Text = value.ToString(ResourceStrings.aL(), CultureInfo.InvariantCulture);
                _syncingScale = false;
            }
        }

        /// <summary>
        /// Writes a computed scale into a box and selects the combo entry formatted with
        /// ResourceStrings.Yy() for that value, or the aTZ() entry when none matches. _syncingScale
        /// stays set for the whole update and is cleared in finally. That way the combo's change
        /// handler neither copies its text back into the box nor starts a paper suggestion.
        /// </summary>
        private void SetScale(ComboBox combo, TextBox box, double value)
        {
            _syncingScale = true;
            try
            {
                box.Text = value.ToString(ResourceStrings.aL(), CultureInfo.InvariantCulture);
                string option = string.Format(ResourceStrings.Yy(), value);
                if (combo.Items.Contains(option))
                {
                    combo.SelectedItem = option;
                    return;
                }
                combo.SelectedItem = ResourceStrings.aTZ();
            }
            finally
            {
                _syncingScale = false;
            }
        }

        /// <summary>
        /// LotTools.ParseDouble gets 1000 for metric and 500 otherwise as its second argument. The
        /// result passes through Utilities.Clamp with bounds 10 and 500000.
        /// </summary>
        private double GetMainScale()
        {
            return Utilities.Clamp(LotTools.ParseDouble(_mainScaleBox.Text, _isMetric ? 1000 : 500), 10d, 500000d);
        }

        /// <summary>
        /// Same pattern for the secondary scale: 10000 or 5000 as the second argument, with bounds
        /// 100 and 1,000,000.
        /// </summary>
        private double GetSecondaryScale()
        {
            return Utilities.Clamp(LotTools.ParseDouble(_secondaryScaleBox.Text, _isMetric ? 10000 : 5000), 100d, 1e+06);
        }

        /// <summary>
        /// Inverse of the category mapping in ApplySelectedLayoutType. Index 3, and any other index
        /// including -1, returns Vs().
        /// </summary>
        private string GetSelectedProductCategory()
        {
            switch (_productCombo.SelectedIndex)
            {
                case 0:
                    return ResourceStrings.VT();
                case 1:
                    return ResourceStrings.aad();
                case 2:
                    return ResourceStrings.VS();
                default:
                    return ResourceStrings.Vs();
            }
        }

        /// <summary>
        /// Relies on _drawingFileCombo and _drawingFiles being filled in the same order. An index
        /// of -1 or one past the list returns ResourceStrings.C().
        /// </summary>
        private string GetSelectedDrawingPath()
        {
            int index = _drawingFileCombo.SelectedIndex;
            if (index < 0 || index >= _drawingFiles.Count)
                return ResourceStrings.C();

            return _drawingFiles[index].Item2;
        }

        /// <summary>
        /// Gathers everything the layout, report and template helpers need into one PageSettings.
        /// It first saves the style controls as the config, so every caller (CreateLayout,
        /// ExportReport and the two template fallbacks) also stores the styles. The selected
        /// LayoutRow supplies Source, Description and IsLocked; the rest comes from the sheet and
        /// layout tabs.
        /// </summary>
        private PageSettings BuildPageSettings()
        {
            _config = ReadConfigFromControls();
            StandardsManager.SaveConfig(_config, _isMetric);
            // Same clamped row lookup as in ApplySelectedLayoutType, so both always refer to the
            // same row.
            LayoutRow row = _layoutRows[Utilities.Clamp(_layoutTypeCombo.SelectedIndex, 0, _layoutRows.Count - 1)];
            // Read after the config save, so the fallback is the name just stored.
            string tableStyle = GetComboValueOrDefault(_tableStyleCombo, _config.EstiloTablaPersonalizado);

            var settings = new PageSettings();
            settings.Enabled = _isMetric;
            settings.Caption = row.Source;
            settings.Prefix = row.Description;
            settings.Suffix = _unitBox.Text.Trim();
            settings.Format = _standardBox.Text.Trim();
            settings.Template = _titleBox.Text.Trim();
            settings.Label = _labelBox.Text.Trim();
            settings.Description = _descriptionBox.Text.Trim();
            settings.Tag = _tagBox.Text.Trim();
            settings.Owner = _ownerBox.Text.Trim();
            settings.Category = _categoryBox.Text.Trim();
            settings.Key = _keyBox.Text.Trim();
            settings.Alias = _aliasBox.Text.Trim();
            settings.Source = _sourceBox.Text.Trim();
            settings.Mode = _modeCombo.Text;
            // Scope and Selector each send one of two resource strings, chosen by whether the user
            // picked a listed file (index 1) or the built-in choice.
            settings.Scope = _drawingSourceCombo.SelectedIndex == 1 ? ResourceStrings.zt() : ResourceStrings.ZT();
            settings.Kind = GetSelectedProductCategory();
            settings.Note = GetSelectedDrawingPath();
            settings.Selector = _templateSourceCombo != null && _templateSourceCombo.SelectedIndex == 1 ? ResourceStrings.VP() : ResourceStrings.ZT();
            settings.Filter = GetSelectedTemplatePath();
            settings.Path = _paperSizeCombo.Text;
            settings.Autoscale = _orientationCombo.SelectedIndex == 0;
            settings.MinimumLength = GetMainScale();
            settings.MaximumLength = GetSecondaryScale();
            settings.Hidden = false;
            // Label set 0 sends xm() and any other index sends yJ(), the same pair the LayoutRow
            // Style values use.
            settings.Theme = _labelSetCombo.SelectedIndex == 0 ? ResourceStrings.xm() : ResourceStrings.yJ();
            settings.Highlighted = _highlightCheck.Checked;
            // IsLocked on the row becomes Dirty here; with HasBorder or IsDefault it also decides
            // whether the extra row was shown.
            settings.Dirty = row.IsLocked;
            settings.Title = _sheetTitleBox.Text.Trim();
            settings.Prompt = _promptBox.Text.Trim();
            settings.Message = _messageBox.Text.Trim();
            settings.Hint = _hintBox.Text.Trim();
            // A blank footer stays ResourceStrings.C(). Otherwise the trimmed text is joined with
            // ResourceStrings.BF() and a suffix that depends on the unit system.
            settings.Footer = string.IsNullOrWhiteSpace(_footerBox.Text)
                ? ResourceStrings.C()
                : string.Concat(_footerBox.Text.Trim(), ResourceStrings.BF(), _isMetric ? ResourceStrings.aUS() : ResourceStrings.wG());
            settings.Offset = LotTools.ParseDouble(_offsetBox.Text, 0d);
            settings.Spacing = LotTools.ParseDouble(_spacingBox.Text, 0d);
            // The four argument boxes go to Revision, Stamp, Creator and Notes by position,
            // whichever label set is showing.
            settings.Revision = _argumentBoxes[0].Text.Trim();
            settings.Stamp = _argumentBoxes[1].Text.Trim();
            settings.Creator = _argumentBoxes[2].Text.Trim();
            settings.Notes = _argumentBoxes[3].Text.Trim();
            settings.Identifier = _vertexModeCombo.SelectedIndex == 1 ? ResourceStrings.JW() : ResourceStrings.Hf();
            settings.Reference = string.IsNullOrWhiteSpace(_vertexPrefixBox.Text) ? ResourceStrings.gz() : _vertexPrefixBox.Text.Trim();
            // The two decimals texts are parsed with 2 and 4 as second arguments and sent as Width
            // and Height.
            settings.Width = LotTools.ParseInt(_primaryDecimalsCombo.Text, 2);
            settings.Height = LotTools.ParseInt(_secondaryDecimalsCombo.Text, 4);
            settings.Location = tableStyle;
            // Carries _polylineId as it is, including ObjectId.Null when nothing has been picked.
            settings.Anchor = _polylineId;
            return settings;
        }

        /// <summary>
        /// Checks the license and builds page settings. Unless the new-layout box is checked, it
        /// tries to reuse a layout: first _lastLayoutName, then the current layout when that is not
        /// ak(), aUs() or aUT(). A reused name goes into settings.Heading.
        /// TitleBlockDrawer.PlaceNorthArrow does the work and returns the layout name it used,
        /// which becomes _lastLayoutName and drives the block buttons.
        /// </summary>
        private void CreateLayout()
        {
            if (!LicenseManager.EnsureLicensed(ResourceStrings.aUI(), true))
                return;

            PageSettings settings = BuildPageSettings();
            bool reused = false;
            if (!_newLayoutCheck.Checked)
            {
                string layoutName = _lastLayoutName;
                if (string.IsNullOrWhiteSpace(layoutName))
                {
                    try
                    {
                        // Errors reading the current layout are ignored, which leaves layoutName
                        // blank so a new layout is made.
                        string current = LayoutManager.Current.CurrentLayout;
                        if (!current.Equals(ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase) &&
                            !current.Equals(ResourceStrings.aUs(), StringComparison.OrdinalIgnoreCase) &&
                            !current.Equals(ResourceStrings.aUT(), StringComparison.OrdinalIgnoreCase))
                        {
                            layoutName = current;
                        }
                    }
                    catch
                    {
                    }
                }
                // Reuse happens only when the layout still exists; otherwise Heading stays unset
                // and reused stays false.
                if (!string.IsNullOrWhiteSpace(layoutName) && LayoutManager.Current.LayoutExists(layoutName))
                {
                    settings.Heading = layoutName;
                    reused = true;
                }
            }

            string message;
            string layout;
            // The out layout name is stored whether the layout was reused or new, so later block
            // insertions target it.
            if (TitleBlockDrawer.PlaceNorthArrow(settings, out message, out layout))
            {
                _lastLayoutName = layout;
                UpdateBlockButtons();
                // Same area format as FormatArea, chosen through settings.Enabled, which holds
                // _isMetric.
                string area = settings.Enabled
                    ? string.Format(ResourceStrings.vL(), _polylineArea / 10000d, _polylineArea)
                    : string.Format(ResourceStrings.vk(), _polylineArea);
                InfoDialog.Show(
                    reused ? string.Concat(ResourceStrings.aUU(), layout, ResourceStrings.KT()) : string.Concat(ResourceStrings.aUt(), layout, ResourceStrings.KT()),
                    settings.Prefix,
                    message,
                    new[]
                    {
                        (ResourceStrings.Bb(), layout),
                        (ResourceStrings.Ow(), settings.Template),
                        (ResourceStrings.aUk(), string.Format(ResourceStrings.aUL(), area, _polylineLength)),
                        (ResourceStrings.aUu(), string.Format(ResourceStrings.aUV(), settings.MinimumLength, settings.Path))
                    },
                    ExportFormat.Text);
                return;
            }
            InfoDialog.Show(ResourceStrings.Nx(), ResourceStrings.aUv(), message, null, ExportFormat.Json);
        }

        /// <summary>
        /// Moves to the last created layout only while ak() is current and that layout still
        /// exists, so block and table actions land on the sheet they belong to. The switch is made
        /// under a document lock, errors are ignored, and the caller carries on in the current
        /// layout.
        /// </summary>
        private void SwitchToLastLayout()
        {
            try
            {
                string current = LayoutManager.Current.CurrentLayout;
                var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (document != null &&
                    current.Equals(ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(_lastLayoutName) &&
                    LayoutManager.Current.LayoutExists(_lastLayoutName))
                {
                    using (document.LockDocument())
                        LayoutManager.Current.CurrentLayout = _lastLayoutName;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rejects a blank block name, or one starting with ResourceStrings.aUD(), before hiding
        /// the form. Otherwise it switches to the last layout, places the block with both scales,
        /// checks again which title-block parts exist, and shows the helper's message when there is
        /// one.
        /// </summary>
        private void InsertBlock(string kind, string blockName)
        {
            if (string.IsNullOrWhiteSpace(blockName) || blockName.StartsWith(ResourceStrings.aUD(), StringComparison.Ordinal))
            {
                InfoDialog.Show(ResourceStrings.aUW(), ResourceStrings.aUw(), ResourceStrings.aUX(), null, ExportFormat.Json);
                return;
            }

            Hide();
            try
            {
                LabelTools.FocusAutoCad();
                // The focus moves to AutoCAD before the layout switch so the placement runs in the
                // drawing window.
                SwitchToLastLayout();
                string message;
                bool placed = TitleBlockDrawer.PlaceBlock(kind, blockName, GetMainScale(), GetSecondaryScale(), out message);
                UpdateBlockButtons();
                if (!string.IsNullOrWhiteSpace(message))
                    InfoDialog.Show(ResourceStrings.aUx(), blockName, message, null, placed ? ExportFormat.Text : ExportFormat.Csv);
            }
            finally
            {
                ReturnToForm();
            }
        }

        private void ApplySelectedTableStyle(bool allTables)
        {
            // Read before Hide so the name shown at click time is used.
            string tableStyle = _tableStyleCombo.Text;
            Hide();
            try
            {
                LabelTools.FocusAutoCad();
                SwitchToLastLayout();
                string message;
                bool applied = TitleBlockDrawer.ApplyTableStyle(tableStyle, allTables, out message);
                if (!string.IsNullOrWhiteSpace(message))
                    InfoDialog.Show(ResourceStrings.aUY(), tableStyle, message, null, applied ? ExportFormat.Text : ExportFormat.Csv);
            }
            finally
            {
                ReturnToForm();
            }
        }

        /// <summary>
        /// Opens a drawing template: the listed file when the source combo is on index 1, otherwise
        /// the path TemplateCatalog.ImportProductTemplate returns for the unit system, layout type
        /// and orientation. The product category, paper size and orientation flag are passed along.
        /// </summary>
        private void OpenTemplate()
        {
            string drawingPath = _drawingSourceCombo.SelectedIndex == 1
                ? GetSelectedDrawingPath()
                : TemplateCatalog.ImportProductTemplate(_isMetric, _layoutTypeCombo?.Text, _orientationCombo.SelectedIndex == 0);
            string openedPath;
            string message;
            if (TemplateCatalog.OpenDwtDocument(GetSelectedProductCategory(), _paperSizeCombo.Text, _orientationCombo.SelectedIndex == 0, drawingPath, out openedPath, out message))
            {
                InfoDialog.Show(ResourceStrings.aUy(), ResourceStrings.aUZ(), message, null, ExportFormat.Text);
                return;
            }
            InfoDialog.Show(ResourceStrings.aUy(), ResourceStrings.zI(), message, null, ExportFormat.Json);
        }

        private void SaveAsTemplate()
        {
            string savedPath;
            string message;
            if (TemplateCatalog.SaveActiveDocumentAs(GetSelectedProductCategory(), _paperSizeCombo.Text, _orientationCombo.SelectedIndex == 0, out savedPath, out message))
            {
                // Reloads the list so the saved file can appear. RefreshDrawingFiles keeps the
                // current name selected if it is still listed.
                RefreshDrawingFiles();
                InfoDialog.Show(ResourceStrings.aUz(), ResourceStrings.auA(), message, null, ExportFormat.Text);
                return;
            }
            InfoDialog.Show(ResourceStrings.aUz(), ResourceStrings.zI(), message, null, ExportFormat.Json);
        }

        /// <summary>
        /// Needs a listed file. It asks for confirmation with the file name, imports the file
        /// through TemplateCatalog.TryImportDwt, and reloads the list when the import succeeds.
        /// </summary>
        private void ImportDrawing()
        {
            string path = GetSelectedDrawingPath();
            if (string.IsNullOrWhiteSpace(path))
            {
                InfoDialog.Show(ResourceStrings.aua(), ResourceStrings.zI(), ResourceStrings.auB(), null, ExportFormat.Json);
                return;
            }

            string fileName = System.IO.Path.GetFileName(path);
            if (!InfoDialog.Confirm(ResourceStrings.aub(), fileName, ResourceStrings.auC() + fileName + ResourceStrings.auc(), ResourceStrings.atG(), ResourceStrings.Gx(), ExportFormat.Csv))
                return;

            string message;
            bool imported = TemplateCatalog.TryImportDwt(path, out message);
            if (imported)
                RefreshDrawingFiles();
            InfoDialog.Show(ResourceStrings.aua(), fileName, message, null, imported ? ExportFormat.Text : ExportFormat.Json);
        }

        /// <summary>
        /// Checks the license and builds page settings, which also saves the styles. It looks up
        /// the product by settings.Kind and proposes a file name made of the product's folder name,
        /// ResourceStrings.Ot(), a base name and ResourceStrings.bp(). After a successful export
        /// the user may open the file through the shell.
        /// </summary>
        private void ExportReport()
        {
            if (!LicenseManager.EnsureLicensed(ResourceStrings.aqP(), true))
                return;

            PageSettings settings = BuildPageSettings();
            TemplatePathSet product = TemplateCatalog.FindProductByCode(settings.Kind);
            // The base name is the title with spaces turned into underscores, so "Lot 12 North"
            // becomes "Lot_12_North"; a blank title uses ResourceStrings.JG().
            string baseName = string.IsNullOrWhiteSpace(settings.Template) ? ResourceStrings.JG() : settings.Template.Trim().Replace(' ', '_');
            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = ResourceStrings.auD() + product.GetMembretesFolder() + ResourceStrings.KT();
                dialog.Filter = ResourceStrings.aqr();
                dialog.DefaultExt = ResourceStrings.aqS();
                dialog.AddExtension = true;
                dialog.FileName = product.GetMembretesFolder() + ResourceStrings.Ot() + baseName + ResourceStrings.bp();
                if (dialog.ShowDialog() != DialogResult.OK)
                    return;

                string message;
                if (ReportExporter.ExportParcelCore(settings, dialog.FileName, out message))
                {
                    if (InfoDialog.Confirm(ResourceStrings.aud(), settings.Prefix, ResourceStrings.auE() + dialog.FileName + ResourceStrings.aue(), ResourceStrings.aqU(), ResourceStrings.agW(), ExportFormat.Csv))
                    {
                        try
                        {
                            // UseShellExecute lets Windows open the file with its associated
                            // program; any failure to start it is ignored.
                            Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    InfoDialog.Show(ResourceStrings.auF(), ResourceStrings.aqu(), message, null, ExportFormat.Json);
                }
            }
        }

        /// <summary>
        /// Uses the listed template when the source combo is on index 1, otherwise the file from
        /// TemplateCatalog.ImportDocxTemplate. An existing file is opened. If the path is blank or
        /// the file is absent, it falls back to ImportMemoryTemplate with the code TemplateCatalog
        /// derives from BuildPageSettings, and only a failure of that step is reported.
        /// </summary>
        private void OpenDocumentTemplate()
        {
            string path = _templateSourceCombo != null && _templateSourceCombo.SelectedIndex == 1
                ? GetSelectedTemplatePath()
                : TemplateCatalog.ImportDocxTemplate(_isMetric, _layoutTypeCombo?.Text);
            if (!string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path))
            {
                string openMessage;
                bool opened = TemplateCatalog.OpenDocxFile(path, out openMessage);
                InfoDialog.Show(ResourceStrings.auf(), opened ? ResourceStrings.auG() : ResourceStrings.zI(), openMessage, null, opened ? ExportFormat.Text : ExportFormat.Json);
                return;
            }

            string templatePath;
            string message;
            // BuildPageSettings here also saves the style controls as the config.
            if (!TemplateCatalog.ImportMemoryTemplate(TemplateCatalog.ResolveTemplateCode(BuildPageSettings()), out templatePath, out message))
                InfoDialog.Show(ResourceStrings.aug(), ResourceStrings.zI(), message, null, ExportFormat.Json);
        }

        /// <summary>
        /// Takes the selected template path whatever the source combo shows, or
        /// ImportDocxTemplate's path when nothing is selected. With a path, it asks for
        /// confirmation and makes an editable copy, reloading the list when the copy succeeds. With
        /// no path, it resets the template identified by the code from BuildPageSettings.
        /// </summary>
        private void ResetDocumentTemplate()
        {
            string path = GetSelectedTemplatePath();
            if (string.IsNullOrWhiteSpace(path))
                path = TemplateCatalog.ImportDocxTemplate(_isMetric, _layoutTypeCombo?.Text);

            if (!string.IsNullOrWhiteSpace(path))
            {
                string fileName = System.IO.Path.GetFileName(path);
                if (!InfoDialog.Confirm(ResourceStrings.auH(), fileName, ResourceStrings.auh() + fileName + ResourceStrings.auI(), ResourceStrings.atG(), ResourceStrings.Gx(), ExportFormat.Csv))
                    return;

                string copyMessage;
                bool copied = TemplateCatalog.CopyEditableTemplate(path, out copyMessage);
                if (copied)
                    RefreshTemplateFiles();
                InfoDialog.Show(ResourceStrings.aug(), fileName, copyMessage, null, copied ? ExportFormat.Text : ExportFormat.Json);
                return;
            }

            string templateCode = TemplateCatalog.ResolveTemplateCode(BuildPageSettings());
            string message;
            bool reset = TemplateCatalog.ResetMemoryTemplate(templateCode, out message);
            InfoDialog.Show(ResourceStrings.aug(), templateCode, message, null, reset ? ExportFormat.Text : ExportFormat.Json);
        }

        /// <summary>
        /// Modal dialog with four actions on road-section blocks. Insert and Save close the dialog,
        /// hide this form for input in the drawing and come back through ReturnToForm. Open closes
        /// the dialog first and does not hide this form. Restore closes the dialog only on success.
        /// </summary>
        private void ShowRoadSectionDialog()
        {
            // Captured once when the dialog opens; a blank or aUD-prefixed combo text becomes
            // ResourceStrings.C().
            string currentBlock = GetComboValueOrDefault(_roadSectionBlockCombo, ResourceStrings.C());
            using (var dialog = new Form
            {
                Text = ResourceStrings.aui(),
                Size = new Size(540, 355),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = ThemeManager.PageBackground(),
                ForeColor = ThemeManager.TextColor(),
                Padding = new Padding(16)
            })
            {
                var title = new Label { Text = ResourceStrings.auJ(), Dock = DockStyle.Top, Height = 26, Font = ThemeManager.HeadingFont, ForeColor = ThemeManager.AccentLight() };
                var hint = new Label { Text = ResourceStrings.auj(), Dock = DockStyle.Top, Height = 58, Font = ThemeManager.BodyFont, ForeColor = ThemeManager.MutedTextColor() };
                var nameRow = new TableLayoutPanel { Dock = DockStyle.Top, Height = 36, ColumnCount = 2, RowCount = 1, BackColor = ThemeManager.PageBackground(), Padding = new Padding(0, 4, 0, 4) };
                nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165f));
                nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                // Starts with the combo's block, or ResourceStrings.auK() when the combo had
                // nothing usable.
                TextBox nameBox = ThemeManager.CreateTextBox(string.IsNullOrWhiteSpace(currentBlock) ? ResourceStrings.auK() : currentBlock, false);
                nameRow.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.auk(), false), 0, 0);
                nameRow.Controls.Add(nameBox, 1, 0);

                var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = ThemeManager.PageBackground(), Padding = new Padding(0, 6, 0, 0) };
                actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                for (int i = 0; i < 4; i++)
                    actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));

                Button insertButton = ThemeManager.CreateButton(ResourceStrings.auL(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 34);
                insertButton.Click += (sender, e) =>
                {
                    dialog.Close();
                    Hide();
                    try
                    {
                        LabelTools.FocusAutoCad();
                        string message;
                        // Inserts currentBlock, the name captured at opening, so edits in the name
                        // box do not affect this button.
                        bool inserted = DrawingTemplates.InsertBlockAtPoint(currentBlock, out message);
                        InfoDialog.Show(ResourceStrings.aZF(), inserted ? ResourceStrings.aZf() : ResourceStrings.zI(), message, null, inserted ? ExportFormat.Text : ExportFormat.Json);
                    }
                    finally
                    {
                        ReturnToForm();
                    }
                };
                Button saveButton = ThemeManager.CreateButton(ResourceStrings.aul(), ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), false, 34);
                saveButton.Click += (sender, e) =>
                {
                    // Read before the dialog closes, so the typed name is kept for the save.
                    string blockName = nameBox.Text.Trim();
                    dialog.Close();
                    Hide();
                    try
                    {
                        LabelTools.FocusAutoCad();
                        string message;
                        bool saved = DrawingTemplates.SaveSelectionAsBlock(blockName, out message);
                        // A successful save reloads the block lists so the new block can be chosen
                        // in the combos.
                        if (saved)
                            RefreshBlockLists();
                        InfoDialog.Show(ResourceStrings.aZG(), saved ? blockName : ResourceStrings.zI(), message, null, saved ? ExportFormat.Text : ExportFormat.Json);
                    }
                    finally
                    {
                        ReturnToForm();
                    }
                };
                Button openButton = ThemeManager.CreateButton(ResourceStrings.auM(), ThemeManager.InputBackground(), ThemeManager.AccentLight(), false, 34);
                openButton.Click += (sender, e) =>
                {
                    dialog.Close();
                    string message;
                    bool opened = DrawingTemplates.OpenTemplateDocument(out message);
                    InfoDialog.Show(ResourceStrings.aZg(), opened ? ResourceStrings.aUZ() : ResourceStrings.zI(), message, null, opened ? ExportFormat.Text : ExportFormat.Json);
                };
                Button restoreButton = ThemeManager.CreateButton(ResourceStrings.aum(), ThemeManager.InputBackground(), ThemeManager.DividerColor(), false, 34);
                restoreButton.Click += (sender, e) =>
                {
                    string message;
                    // A successful restore reloads the block lists before the dialog closes.
                    bool restored = DrawingTemplates.RestoreTemplate(out message);
                    if (restored)
                        RefreshBlockLists();
                    InfoDialog.Show(ResourceStrings.aZH(), restored ? ResourceStrings.aZh() : ResourceStrings.zI(), message, null, restored ? ExportFormat.Text : ExportFormat.Json);
                    if (restored)
                        dialog.Close();
                };
                actions.Controls.Add(insertButton, 0, 0);
                actions.Controls.Add(saveButton, 0, 1);
                actions.Controls.Add(openButton, 0, 2);
                actions.Controls.Add(restoreButton, 0, 3);

                dialog.Controls.Add(actions);
                dialog.Controls.Add(nameRow);
                dialog.Controls.Add(hint);
                dialog.Controls.Add(title);
                ThemeManager.RegisterForm(dialog, null);
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Reads text the user selects in the drawing and puts it into argument box index. A blank
        /// box, or one still holding a default (ast, asU, ass or asT), is simply replaced.
        /// Otherwise both texts are split on commas and trimmed, and each new part is added unless
        /// it matches an existing part ignoring case. Example: box "A, B" and selection "b, C" give
        /// [A, B, C]. An empty selection leaves the box as it was.
        /// </summary>
        private void MergeSelectedText(int index)
        {
            Hide();
            try
            {
                LabelTools.FocusAutoCad();
                // The label text, with trailing colons trimmed, is passed along with the request.
                string selected = LabelTools.GetSelectedText(_argumentLabels[index].Text.TrimEnd(':'));
                if (string.IsNullOrWhiteSpace(selected))
                    return;

                string current = _argumentBoxes[index].Text.Trim();
                if (string.IsNullOrWhiteSpace(current) ||
                    current.Equals(ResourceStrings.ast(), StringComparison.OrdinalIgnoreCase) ||
                    current.Equals(ResourceStrings.asU(), StringComparison.OrdinalIgnoreCase) ||
                    current.Equals(ResourceStrings.ass(), StringComparison.OrdinalIgnoreCase) ||
                    current.Equals(ResourceStrings.asT(), StringComparison.OrdinalIgnoreCase))
                {
                    _argumentBoxes[index].Text = selected;
                    return;
                }

                List<string> values = StringExtensions.SplitOn(current, ',', StringSplitOptions.RemoveEmptyEntries).Select(value => value.Trim()).ToList();
                foreach (string candidate in StringExtensions.SplitOn(selected, ',', StringSplitOptions.RemoveEmptyEntries).Select(value => value.Trim()))
                {
                    if (!values.Any(value => value.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
                        values.Add(candidate);
                }
                // Parts are joined with ResourceStrings.aS(), so the separator in the box can
                // differ from how the user typed it.
                _argumentBoxes[index].Text = string.Join(ResourceStrings.aS(), values);
            }
            finally
            {
                ReturnToForm();
            }
        }

        /// <summary>
        /// Places the argument text on the picked polyline at the main scale, passing the label
        /// text with trailing colons trimmed. A blank message ends quietly. A successful placement
        /// writes the message to the command line when a document is open, and a failure shows a
        /// dialog.
        /// </summary>
        private void PlaceArgumentLabel(int index)
        {
            Hide();
            try
            {
                LabelTools.FocusAutoCad();
                double scale = GetMainScale();
                string message;
                bool placed = LabelTools.PlaceLabelOnPolyline(_polylineId, _argumentBoxes[index].Text.Trim(), _argumentLabels[index].Text.TrimEnd(':'), _isMetric, scale, out message);
                if (string.IsNullOrWhiteSpace(message))
                    return;

                if (placed)
                {
                    var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (document == null)
                        return;
                    document.Editor.WriteMessage(string.Concat(ResourceStrings.aZD(), message, ResourceStrings.aX()));
                    return;
                }
                InfoDialog.Show(ResourceStrings.aZd(), _argumentLabels[index].Text.TrimEnd(':'), message, null, ExportFormat.Json);
            }
            finally
            {
                ReturnToForm();
            }
        }

        /// <summary>
        /// Stores the controls as the config and confirms, without drawing anything.
        /// </summary>
        private void SaveStyles()
        {
            _config = ReadConfigFromControls();
            StandardsManager.SaveConfig(_config, _isMetric);
            InfoDialog.Show(ResourceStrings.aqX(), _isMetric ? ResourceStrings.nO() : ResourceStrings.nq(), ResourceStrings.aZE(), null, ExportFormat.Text);
        }

        /// <summary>
        /// Replaces _config with StandardsManager.ResetConfig's result for this unit system and
        /// reloads every style control from it, discarding unsaved edits on the styles tab.
        /// </summary>
        private void LoadDefaultStyles()
        {
            _config = StandardsManager.ResetConfig(_isMetric);
            LoadConfigIntoControls(_config);
        }

        /// <summary>
        /// Opens the pattern picker with the current pattern; only OK replaces the box text, with
        /// PickerKey.
        /// </summary>
        private void PickHatchPattern()
        {
            using (var picker = new PatternPickerForm(_hatchPatternBox.Text))
            {
                if (picker.ShowDialog() == DialogResult.OK)
                    _hatchPatternBox.Text = picker.PickerKey;
            }
        }

        /// <summary>
        /// Saves the styles tab and reloads it so combo-based values, such as the spacing factors,
        /// show their stored form. It refreshes the summary and draws the grid in the viewports;
        /// success is reported when the count is above zero.
        /// </summary>
        private void ApplyGridFromStyles()
        {
            _config = ReadConfigFromControls();
            StandardsManager.SaveConfig(_config, _isMetric);
            LoadConfigIntoControls(_config);
            UpdateGridSummary();
            string message;
            int count = GridDrawing.ApplyGridToViewports(_config, out message);
            InfoDialog.Show(ResourceStrings.aqY(), count > 0 ? ResourceStrings.aqy() : ResourceStrings.zI(), message, null, count > 0 ? ExportFormat.Text : ExportFormat.Json);
        }

        /// <summary>
        /// Two-column label and value table. labelPercent 34 gives columns of 34% and 66%, and 22
        /// gives 22% and 78%. Every row is 34 pixels high and the table sizes itself to them.
        /// </summary>
        private static TableLayoutPanel CreateFieldTable(int rows, float labelPercent)
        {
            var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = rows, BackColor = ThemeManager.CardBackground() };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, labelPercent));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f - labelPercent));
            for (int i = 0; i < rows; i++)
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            return table;
        }

        /// <summary>
        /// Puts a field label in column 0 and the control in column 1 of the given row.
        /// </summary>
        private static void AddRow(TableLayoutPanel table, int row, string label, Control control)
        {
            table.Controls.Add(ThemeManager.CreateFieldLabel(label, false), 0, row);
            table.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Four-column variant for tables laid out as two label-and-field pairs per row.
        /// </summary>
        private static void AddRow(TableLayoutPanel table, int row, string firstLabel, Control firstControl, string secondLabel, Control secondControl)
        {
            table.Controls.Add(ThemeManager.CreateFieldLabel(firstLabel, false), 0, row);
            table.Controls.Add(firstControl, 1, row);
            table.Controls.Add(ThemeManager.CreateFieldLabel(secondLabel, false), 2, row);
            table.Controls.Add(secondControl, 3, row);
        }

        private static CheckBox CreateCheckBox(string text)
        {
            return new CheckBox { Text = text, Dock = DockStyle.Fill, Font = ThemeManager.InputFont, ForeColor = ThemeManager.TextColor(), BackColor = ThemeManager.CardBackground() };
        }

        /// <summary>
        /// Places two checkboxes side by side at 50% each, using collection initializers on the new
        /// panel. The Controls entries call Add(control, column, row).
        /// </summary>
        private static TableLayoutPanel CreateCheckPair(CheckBox first, CheckBox second)
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = ThemeManager.CardBackground(),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 50f), new ColumnStyle(SizeType.Percent, 50f) },
                RowStyles = { new RowStyle(SizeType.Percent, 100f) },
                Controls = { { first, 0, 0 }, { second, 1, 0 } }
            };
        }

        /// <summary>
        /// DropDown style lets the user type a name that is not in the list; autocomplete suggests
        /// from the list items.
        /// </summary>
        private static ComboBox CreateEditableCombo(string[] items)
        {
            var combo = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDown,
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.ListItems,
                MaxDropDownItems = 14,
                BackColor = ThemeManager.InputBackground(),
                ForeColor = ThemeManager.TextColor(),
                FlatStyle = FlatStyle.Flat,
                Font = ThemeManager.InputFont,
                Margin = new Padding(0, 3, 0, 3)
            };
            combo.Items.AddRange(items);
            return combo;
        }

        /// <summary>
        /// Reloads the drawing's text style names into the four style combos. Each combo's text is
        /// saved before Items.Clear and written back, so a typed or loaded style name survives even
        /// when it is not in the new list.
        /// </summary>
        private void RefreshStyleCombos()
        {
            List<string> styles = StandardsManager.GetTextStyleNames();
            Refill(_centerStyleCombo);
            Refill(_distanceStyleCombo);
            Refill(_vertexStyleCombo);
            Refill(_angleStyleCombo);

            void Refill(ComboBox combo)
            {
                if (combo == null)
                    return;

                string text = combo.Text;
                combo.Items.Clear();
                combo.Items.AddRange(styles.ToArray());
                combo.Text = text;
            }
        }

        /// <summary>
        /// Wraps a style combo with a button that runs StandardsManager.RunStyleCommand and a
        /// refresh button. The refresh button reloads all four style combos, not only this one.
        /// Each selector creates its own ToolTip.
        /// </summary>
        private Panel CreateStyleSelector(ComboBox combo)
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = ThemeManager.CardBackground(),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f), new ColumnStyle(SizeType.Absolute, 36f), new ColumnStyle(SizeType.Absolute, 32f) },
                RowStyles = { new RowStyle(SizeType.Percent, 100f) }
            };
            var toolTip = new ToolTip();
            Button styleCommandButton = ThemeManager.CreateButton(ResourceStrings.aqV(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 28);
            styleCommandButton.Margin = new Padding(4, 2, 0, 2);
            toolTip.SetToolTip(styleCommandButton, ResourceStrings.aqv());
            styleCommandButton.Click += (sender, e) => StandardsManager.RunStyleCommand();
            Button refreshButton = ThemeManager.CreateButton(ResourceStrings.aHq(), ThemeManager.InputBackground(), ThemeManager.DividerColor(), false, 28);
            refreshButton.AutoEllipsis = false;
            refreshButton.Padding = new Padding(0);
            refreshButton.Margin = new Padding(3, 2, 0, 2);
            toolTip.SetToolTip(refreshButton, ResourceStrings.aqW());
            refreshButton.Click += OnRefreshStylesClick;
            panel.Controls.Add(combo, 0, 0);
            panel.Controls.Add(styleCommandButton, 1, 0);
            panel.Controls.Add(refreshButton, 2, 0);
            return panel;
        }

        /// <summary>
        /// Makes a button that opens AutoCAD's color dialog on the current index from getColor.
        /// Only indices 1 to 255 are accepted; 0 (ByBlock) and 256 (ByLayer) are ignored, leaving
        /// the field and button as they were. The button shows no color until ShowColor is first
        /// called, which LoadConfigIntoControls does for each one.
        /// </summary>
        private static Button CreateColorButton(Func<short> getColor, Action<short> setColor)
        {
            var button = new Button { Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, Font = ThemeManager.ButtonFont, Cursor = Cursors.Hand, Margin = new Padding(0, 3, 0, 3) };
            button.Click += (sender, e) =>
            {
                var dialog = new Autodesk.AutoCAD.Windows.ColorDialog
                {
                    Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, getColor())
                };
                // A cancelled dialog or an index outside 1–255 leaves the field unchanged.
                if (dialog.ShowDialog() == DialogResult.OK && dialog.Color.ColorIndex >= 1 && dialog.Color.ColorIndex <= 255)
                {
                    setColor(dialog.Color.ColorIndex);
                    ShowColor(button, dialog.Color.ColorIndex);
                }
            };
            ThemeManager.SetControlRole(button, ResourceStrings.agI());
            return button;
        }

        /// <summary>
        /// Approximates ACI 1 to 8 with fixed RGB values and uses one neutral color for every other
        /// index. The text color follows the brightness 0.299·R + 0.587·G + 0.114·B against 150.
        /// Index 7 (235,235,235) gives 235 and black text; index 5 (55,110,230) gives about 107 and
        /// white. Index 2 gives about 191 and black, and 250 uses the neutral color at about 87 and
        /// white.
        /// </summary>
        private static void ShowColor(Button button, short colorIndex)
        {
            Color color;
            switch (colorIndex)
            {
                case 1:
                    color = Color.FromArgb(220, 40, 40);
                    break;
                case 2:
                    color = Color.FromArgb(235, 200, 30);
                    break;
                case 3:
                    color = Color.FromArgb(30, 190, 60);
                    break;
                case 4:
                    color = Color.FromArgb(30, 200, 210);
                    break;
                case 5:
                    color = Color.FromArgb(55, 110, 230);
                    break;
                case 6:
                    color = Color.FromArgb(200, 60, 200);
                    break;
                case 7:
                    color = Color.FromArgb(235, 235, 235);
                    break;
                case 8:
                    color = Color.FromArgb(130, 130, 130);
                    break;
                default:
                    color = Color.FromArgb(70, 90, 115);
                    break;
            }
            button.BackColor = color;
            double luminance = 0.299 * color.R + 0.587 * color.G + 0.114 * color.B;
            button.ForeColor = luminance > 150d ? Color.Black : Color.White;
            // The caption shows the index number through ResourceStrings.auN(), since the
            // background is only an approximation.
            button.Text = string.Format(ResourceStrings.auN(), colorIndex);
        }

        private void OnLayoutTypeChanged(object sender, EventArgs e)
        {
            ApplySelectedLayoutType();
        }

        private void OnPickPolylineClick(object sender, EventArgs e)
        {
            PickPolyline();
        }

        private void OnOrientClick(object sender, EventArgs e)
        {
            OrientPolyline();
        }

        private void OnLabelSetChanged(object sender, EventArgs e)
        {
            UpdateArgumentLabels();
        }

        /// <summary>
        /// Reapplies the recommendation when the popup closes, then copies the profile that
        /// UpdateScaleProfile built inside RefreshPlotRecommendation into the style boxes.
        /// </summary>
        private void OnCalloutClosed()
        {
            RefreshPlotRecommendation(true, false);
            ApplyScaleProfileHeights();
        }

        private void OnRefreshStylesClick(object sender, EventArgs e)
        {
            RefreshStyleCombos();
        }

        /// <summary>
        /// One layout type. IsEnabled selects the unit system, and Description fills the type
        /// combo. Name and Source form the info label, and Source also becomes
        /// PageSettings.Caption. Unit, Standard and Scale preset the unit box, standard box and
        /// paper size, and Category picks the product. HasBorder, IsDefault and IsLocked show the
        /// extra row, and IsLocked also becomes PageSettings.Dirty. Style picks the label set, and
        /// Note heads the note text.
        /// </summary>
        private sealed record LayoutRow(
            bool IsEnabled,
            string Name,
            string Description,
            string Source,
            string Unit,
            string Standard,
            string Scale,
            string Category,
            bool HasBorder,
            bool IsDefault,
            bool IsLocked,
            string Style,
            string Note);
    }
}
