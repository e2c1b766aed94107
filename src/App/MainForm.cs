/*
 * Hosts an add-in window with two views that share one sidebar: an embedded WebView2 browser that
 * shows a chat website, and an API chat that sends prompts to a chosen provider through
 * AreaSplitter. The sidebar keeps the picked boundary (_boundary) and the loaded document
 * (_document) as shared state, and most prompt, chat and action calls pass both on to
 * AreaSplitter. Replies come back as text that AreaSplitter parses into actions. Those actions run
 * at once, wait behind an action bar, or are read from the page or the clipboard in browser view.
 * Settings load in the constructor and the layout is built before the Shown event; the browser
 * core starts only when its view is first shown.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CadTools;

namespace App;

public sealed class MainForm : Form
{
    /// <summary>
    /// Loaded once in the constructor and changed in place by the handlers; AreaSplitter.Save
    /// writes it back when a setting, the mode or the preset changes.
    /// </summary>
    private readonly AgentSettings _settings;

    /// <summary>
    /// Null until a boundary is picked, exported or loaded; later refreshes replace it only when
    /// AreaSplitter.BuildReport returns a non-null report.
    /// </summary>
    private BoundaryInfo? _boundary;
    /// <summary>
    /// Set only by OpenDocument, so it stays null until a file has been read successfully.
    /// </summary>
    private DocumentMemory? _document;
    private WebView2? _webView;
    /// <summary>
    /// Becomes true only after the WebView2 core has finished initializing; navigation, page
    /// scripts and uploads check it first and do nothing, or report on the status line, while it is
    /// false.
    /// </summary>
    private bool _webViewReady;
    /// <summary>
    /// True while InitializeBrowserAsync awaits the browser setup, so a second call returns at once.
    /// </summary>
    private bool _webViewInitializing;
    /// <summary>
    /// True while the API view is showing; decides whether replies are read from _lastResponse or
    /// from the web page.
    /// </summary>
    private bool _apiMode;

    /// <summary>
    /// Conversation sent with each API request; a user/assistant pair is appended only after a
    /// successful reply, and Clear Chat empties it.
    /// </summary>
    private readonly List<ChatMessage> _history = new List<ChatMessage>();

    private Button _browserTabButton = null!;
    private Button _apiTabButton = null!;
    private Panel _browserPanel = null!;
    private Panel _apiPanel = null!;

    private Label _boundaryLabel = null!;
    private Label _documentLabel = null!;
    private TextBox _promptBox = null!;
    private Label _statusLabel = null!;

    private ComboBox _presetCombo = null!;
    private TextBox _urlBox = null!;
    private ComboBox _providerCombo = null!;
    private ComboBox _modelCombo = null!;
    private TextBox _endpointBox = null!;
    private TextBox _apiKeyBox = null!;
    private CheckBox _contextCheck = null!;
    private CheckBox _autoRunCheck = null!;
    private RichTextBox _chatLog = null!;
    private TextBox _chatInput = null!;
    private Button _sendButton = null!;
    private Button _testButton = null!;
    private Button _validateButton = null!;
    private System.Windows.Forms.Timer _keyCheckTimer = null!;
    /// <summary>
    /// Raised while the key box is filled from saved settings, so that loading the key is not
    /// handled as typing.
    /// </summary>
    private bool _suppressKeyEvents;
    /// <summary>
    /// Text of the last successful API reply; copy, save and apply use it in API view.
    /// </summary>
    private string _lastResponse = Resources.ResourceStrings.C();
    /// <summary>
    /// Last key sent for validation; the debounced automatic check compares against it so the same
    /// key is not queried twice.
    /// </summary>
    private string _lastCheckedKey = Resources.ResourceStrings.C();
    /// <summary>
    /// Actions parsed from the latest reply that wait for the action bar's run button; replaced on
    /// each reply and cleared when a new message is sent.
    /// </summary>
    private List<ChatAction> _pendingActions = new List<ChatAction>();
    private Panel _actionBar = null!;
    private Label _actionLabel = null!;
    private Button _runActionsButton = null!;

    public MainForm()
    {
        // Settings must load before BuildLayout, which reads the provider, model, key, preset and
        // mode from them.
        _settings = AreaSplitter.Load();
        // The API view is the default: only a saved mode equal to the value ShowMode writes for
        // the browser view turns it off, so a missing or unknown mode opens the API view.
        _apiMode = !string.Equals(_settings.Mode, Resources.ResourceStrings.aHc(), StringComparison.OrdinalIgnoreCase);

        Text = Resources.ResourceStrings.aHD();
        // Sizes/locations are WinForms coordinates, not DPI-aware pixels.
        // Explicitly disabling scale prevents WinForms from applying their legacy
        // DPI/layout scaling pass and keeps logical layout consistent.
        AutoScaleMode = AutoScaleMode.None;
        // Open in the center of the active screen.
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1260, 810);
        MinimumSize = new Size(980, 640);
        BackColor = ThemeManager.PageBackground(); ForeColor = ThemeManager.TextColor();

        // BuildLayout creates every control field; nothing that touches those fields may run
        // before it.
        BuildLayout();
        // The callback repaints the parts that carry explicit colors; see OnThemeChanged.
        ThemeManager.RegisterForm(this, OnThemeChanged);

        // Browser start-up is deferred to the Shown event; see OnFormShown.
        Shown += OnFormShown;
    }

    /// <summary>
    /// Re-reads the report for the current boundary. A null result keeps the previous boundary and
    /// label; otherwise the label turns green for a valid boundary and accent-colored for an
    /// invalid one.
    /// </summary>
    private void RefreshBoundary()
    {
        BoundaryInfo? boundary = AreaSplitter.BuildReport(_boundary);
        if (boundary != null)
        {
            _boundary = boundary;
            _boundaryLabel.Text = Resources.ResourceStrings.aHd() + boundary.Name;
            _boundaryLabel.ForeColor = boundary.IsValid ? ThemeManager.GreenColor() : ThemeManager.AccentLight();
        }
    }

    // ========== ÜST MENÜ + PANEL SEÇİM SİSTEMİ ==========
    private void BuildLayout()
    {
        // Builds three docked regions: a header bar on top, a status strip at the bottom, and a
        // host filling the rest with the sidebar on the left and the two view panels on the right.
        // WinForms docks the last-added child first, so every container here adds its Fill child
        // before its edge-docked children; reversing that order would let the Fill control take
        // space under the others.
        var bar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 70,
            BackColor = ThemeManager.SidebarBackground(),
            Padding = new Padding(14, 8, 14, 6)
        };
        ThemeManager.SetControlRole(bar, Resources.ResourceStrings.Sa());

        var barGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            BackColor = Color.Transparent
        };
        // Only the brand column stretches; the two tab buttons keep fixed widths of 240 and 165.
        barGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        barGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240f));
        barGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165f));
        barGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var brand = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        var titleLabel = new Label { Text = Resources.ResourceStrings.aHE(), Dock = DockStyle.Top, Height = 25, Font = ThemeManager.TitleFont, ForeColor = ThemeManager.TextColor(), TextAlign = ContentAlignment.MiddleLeft };
        var subLabel = new Label { Text = Resources.ResourceStrings.aHe(), Dock = DockStyle.Top, Height = 20, Font = ThemeManager.BodyFont, ForeColor = ThemeManager.AccentLight(), TextAlign = ContentAlignment.MiddleLeft };
        ThemeManager.SetControlRole(titleLabel, Resources.ResourceStrings.agg());
        ThemeManager.SetControlRole(subLabel, Resources.ResourceStrings.agH());
        // Both labels dock to the top; the title is added last, so it is docked first and sits
        // above the subtitle.
        brand.Controls.Add(subLabel);
        brand.Controls.Add(titleLabel);

        // The tab buttons start with placeholder colors; ShowMode recolors them for whichever view
        // is active.
        _apiTabButton = ThemeManager.CreateButton(Resources.ResourceStrings.aHF(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 36);
        _apiTabButton.Margin = new Padding(6, 7, 4, 7);
        _apiTabButton.Click += OnApiTabClick;

        _browserTabButton = ThemeManager.CreateButton(Resources.ResourceStrings.aHf(), ThemeManager.ButtonBackground(), ThemeManager.DividerColor(), false, 36);
        _browserTabButton.Margin = new Padding(4, 7, 0, 7);
        _browserTabButton.Click += OnBrowserTabClick;

        barGrid.Controls.Add(brand, 0, 0);
        barGrid.Controls.Add(_apiTabButton, 1, 0);
        barGrid.Controls.Add(_browserTabButton, 2, 0);
        var headerAccentRule = new Panel { Dock = DockStyle.Bottom, Height = 3, BackColor = ThemeManager.AccentLight() };
        ThemeManager.SetControlRole(headerAccentRule, Resources.ResourceStrings.agh());

        bar.Controls.Add(barGrid);
        // Added after the grid so the 3-pixel accent rule takes the bottom edge before the grid
        // fills the remaining space.
        bar.Controls.Add(headerAccentRule);

        var status = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 32,
            BackColor = ThemeManager.CardBackground(),
            Padding = new Padding(12, 4, 12, 4)
        };
        ThemeManager.SetControlRole(status, Resources.ResourceStrings.agj());

        _statusLabel = new Label
        {
            Text = Resources.ResourceStrings.aHG(),
            Dock = DockStyle.Fill,
            Font = ThemeManager.BodyFont,
            ForeColor = ThemeManager.MutedTextColor(),
            TextAlign = ContentAlignment.MiddleLeft
        };
        status.Controls.Add(_statusLabel);

        var mhost = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = ThemeManager.PageBackground(),
            Padding = new Padding(8)
        };

        var navWrap = BuildSidebar();

        var content = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = ThemeManager.PageBackground(),
            Padding = new Padding(8, 0, 0, 0)
        };

        _browserPanel = BuildBrowserPanel();
        _apiPanel = BuildApiPanel();

        // Both view panels fill the same area. ShowMode switches their visibility and z-order, so
        // the adding order only matters until the first ShowMode call in OnFormShown.
        content.Controls.Add(_apiPanel);
        content.Controls.Add(_browserPanel);
        mhost.Controls.Add(content);
        mhost.Controls.Add(navWrap);

        // The host is added before the status strip and the header so that it gets the space left
        // between them.
        Controls.Add(mhost);
        Controls.Add(status);
        Controls.Add(bar);

        ThemeManager.CreateTitleBar(this, true, true, true);
    }

    private Panel BuildSidebar()
    {
        // The sidebar is a single-column table with 12 rows at a fixed width of 325. Only row 8,
        // which holds the prompt box, is sized by percent, so it absorbs all changes in height
        // while every other row keeps its fixed height.
        var navWrap = new Panel
        {
            Dock = DockStyle.Left,
            Width = 325,
            BackColor = ThemeManager.CardBackground(),
            Padding = new Padding(10)
        };
        ThemeManager.SetControlRole(navWrap, Resources.ResourceStrings.agJ());
        var navLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 12,
            BackColor = ThemeManager.CardBackground()
        };
        navLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        navLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        navLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        navLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        navLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        navLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        navLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        navLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        // 4 eylem düğmesi
        navLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        // This percent row is row 8, the prompt box.
        navLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        navLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        navLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        navLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));

        // UseMnemonic is off so that an ampersand in the label text is shown as written instead of
        // becoming an access-key underline.
        var tabLabel = ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aHg(), true); tabLabel.UseMnemonic = false; tabLabel.ForeColor = ThemeManager.AccentLight();

        _boundaryLabel = new Label
        {
            Text = Resources.ResourceStrings.aHH(),
            Dock = DockStyle.Fill,
            Font = ThemeManager.BodyFont,
            ForeColor = ThemeManager.MutedTextColor(),
            TextAlign = ContentAlignment.MiddleLeft
        };

        _documentLabel = new Label
        {
            Text = Resources.ResourceStrings.aHh(),
            Dock = DockStyle.Fill,
            Font = ThemeManager.BodyFont,
            ForeColor = ThemeManager.MutedTextColor(),
            TextAlign = ContentAlignment.MiddleLeft
        };

        // Picking a boundary also fills the prompt, but only when the prompt is empty; see
        // PickBoundary.
        var pickBoundaryBtn = ThemeManager.CreateButton(Resources.ResourceStrings.aHI(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 30);
        pickBoundaryBtn.Click += OnPickBoundaryClick;

        var sessionGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = ThemeManager.CardBackground() };
        sessionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        sessionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        sessionGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var exportLayoutBtn = ThemeManager.CreateButton(Resources.ResourceStrings.aHi(), ThemeManager.TealColor(), ThemeManager.AccentLight(), false, 30);
        exportLayoutBtn.Click += OnExportLayoutClick;
        var openDocumentBtn = ThemeManager.CreateButton(Resources.ResourceStrings.aHJ(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 30);
        openDocumentBtn.Click += OnOpenDocumentClick;
        sessionGrid.Controls.Add(exportLayoutBtn, 0, 0);
        sessionGrid.Controls.Add(openDocumentBtn, 1, 0);

        var panoRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = ThemeManager.CardBackground() };
        panoRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        panoRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        panoRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var loadBoundaryTextBtn = ThemeManager.CreateButton(Resources.ResourceStrings.aHj(), ThemeManager.ButtonBackground(), ThemeManager.DividerColor(), false, 28);
        loadBoundaryTextBtn.Click += OnLoadBoundaryTextClick;
        var saveResponseBtn = ThemeManager.CreateButton(Resources.ResourceStrings.aHK(), ThemeManager.ButtonBackground(), ThemeManager.DividerColor(), false, 28);
        saveResponseBtn.Click += OnSaveResponseClick;
        panoRow.Controls.Add(loadBoundaryTextBtn, 0, 0);
        panoRow.Controls.Add(saveResponseBtn, 1, 0);

        var templateLabel = ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aHk(), true);

        // A two-by-two grid of template buttons; each passes its mode key to
        // AreaSplitter.GetModeInstruction when clicked. The second and third keys are the ones
        // ExportLayout and OpenDocument use.
        var exampleRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = ThemeManager.CardBackground() };
        exampleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        exampleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        exampleRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        exampleRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        exampleRow.Controls.Add(CreateTemplateButton(Resources.ResourceStrings.aHL(), Resources.ResourceStrings.cK()), 0, 0);
        exampleRow.Controls.Add(CreateTemplateButton(Resources.ResourceStrings.aHl(), Resources.ResourceStrings.ck()), 1, 0);
        exampleRow.Controls.Add(CreateTemplateButton(Resources.ResourceStrings.aHM(), Resources.ResourceStrings.cL()), 0, 1);
        exampleRow.Controls.Add(CreateTemplateButton(Resources.ResourceStrings.aHm(), Resources.ResourceStrings.cl()), 1, 1);
        _promptBox = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BackColor = ThemeManager.PageBackground(), ForeColor = ThemeManager.TextColor(),
            BorderStyle = BorderStyle.FixedSingle,
            Font = ThemeManager.BodyFont
        };
        Utilities.AttachCueBanner(_promptBox, Resources.ResourceStrings.aHN());

        // Run Prompt tries local actions, coordinate splits and sending, in that order; see
        // RunPromptAsync.
        var runPromptBtn = ThemeManager.CreateButton(Resources.ResourceStrings.aHn(), ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), false, 32);
        runPromptBtn.Click += OnRunPromptClick;

        var eResultGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = ThemeManager.CardBackground() };
        eResultGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64f));
        eResultGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36f));
        eResultGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var sendToPageBtn = ThemeManager.CreateButton(Resources.ResourceStrings.aHO(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 30);
        sendToPageBtn.Click += OnSendToPageClick;
        var copyPromptBtn = ThemeManager.CreateButton(Resources.ResourceStrings.aHo(), ThemeManager.ButtonBackground(), ThemeManager.DividerColor(), false, 30);
        copyPromptBtn.Click += OnCopyPromptClick;
        eResultGrid.Controls.Add(sendToPageBtn, 0, 0);
        eResultGrid.Controls.Add(copyPromptBtn, 1, 0);
        // Applies text taken from the page, the last reply or the clipboard; see
        // ApplyClipboardResponseAsync.
        var applyResponseBtn = ThemeManager.CreateButton(Resources.ResourceStrings.aHP(), ThemeManager.TealColor(), ThemeManager.AccentLight(), false, 30);
        applyResponseBtn.Click += OnApplyResponseClick;

        navLayout.Controls.Add(tabLabel, 0, 0);
        navLayout.Controls.Add(_boundaryLabel, 0, 1);
        navLayout.Controls.Add(_documentLabel, 0, 2);
        navLayout.Controls.Add(pickBoundaryBtn, 0, 3);
        navLayout.Controls.Add(sessionGrid, 0, 4);
        navLayout.Controls.Add(panoRow, 0, 5);
        navLayout.Controls.Add(templateLabel, 0, 6);
        navLayout.Controls.Add(exampleRow, 0, 7);
        navLayout.Controls.Add(_promptBox, 0, 8);
        navLayout.Controls.Add(runPromptBtn, 0, 9);
        navLayout.Controls.Add(eResultGrid, 0, 10);
        navLayout.Controls.Add(applyResponseBtn, 0, 11);

        navWrap.Controls.Add(navLayout);

        return navWrap;
    }

    private Panel BuildBrowserPanel()
    {
        // The browser view is a 9-column header row docked on top, with the WebView2 control
        // filling the rest. Only the control is created here; its core is started later by
        // InitializeBrowserAsync.
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeManager.PageBackground() };

        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 42,
            ColumnCount = 9,
            RowCount = 1,
            BackColor = ThemeManager.CardBackground(),
            Padding = new Padding(6, 4, 6, 4)
        };
        ThemeManager.SetControlRole(header, Resources.ResourceStrings.agJ());
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 146f));
        // Column 2, which holds the URL box, is the only column that stretches.
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 36f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 114f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84f));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var modelLabel = ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aHp(), true);

        _presetCombo = ThemeManager.CreateComboBox(Array.Empty<string>());
        // Falls back to the first preset when no preset Id matches the saved PresetId (compared
        // case-insensitively), so Presets must hold at least one entry.
        var selectedModelIndex = 0;
        for (var i = 0; i < AreaSplitter.Presets.Count; i++)
        {
            var model = AreaSplitter.Presets[i];
            _presetCombo.Items.Add(model.Name);
            if (model.Id.Equals(_settings.PresetId, StringComparison.OrdinalIgnoreCase))
                selectedModelIndex = i;
        }
        _presetCombo.SelectedIndex = selectedModelIndex;

        // The URL box starts with the selected preset's address; InitializeBrowserAsync navigates
        // to whatever the box holds once the browser is ready.
        _urlBox = ThemeManager.CreateTextBox(AreaSplitter.Presets[selectedModelIndex].Url, false);
        _urlBox.KeyDown += OnUrlKeyDown;
        // Attached after SelectedIndex is set, so the initial selection neither saves settings nor
        // navigates.
        _presetCombo.SelectedIndexChanged += OnPresetChanged;

        var visitBtn = ThemeManager.CreateButton(Resources.ResourceStrings.aHQ(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 28);
        visitBtn.Click += OnGoClick;

        var resetChatButton = ThemeManager.CreateButton(Resources.ResourceStrings.aHq(), ThemeManager.ButtonBackground(), ThemeManager.DividerColor(), false, 28);
        resetChatButton.Click += OnReloadClick;

        var captureBtn = ThemeManager.CreateButton(Resources.ResourceStrings.aHR(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 28);
        captureBtn.Click += OnCaptureClick;

        var importImageBtn = ThemeManager.CreateButton(Resources.ResourceStrings.aHr(), ThemeManager.TealColor(), ThemeManager.AccentLight(), false, 28);
        importImageBtn.Click += OnImportImageClick;

        var applyBtn = ThemeManager.CreateButton(Resources.ResourceStrings.aHS(), ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), false, 28);
        applyBtn.Click += OnApplyClick;

        var openBrowserBtn = ThemeManager.CreateButton(Resources.ResourceStrings.aHs(), ThemeManager.ButtonBackground(), ThemeManager.DividerColor(), false, 28);
        openBrowserBtn.Click += OnOpenExternalClick;

        header.Controls.Add(modelLabel, 0, 0);
        header.Controls.Add(_presetCombo, 1, 0);
        header.Controls.Add(_urlBox, 2, 0);
        header.Controls.Add(visitBtn, 3, 0);
        header.Controls.Add(resetChatButton, 4, 0);
        header.Controls.Add(captureBtn, 5, 0);
        header.Controls.Add(importImageBtn, 6, 0);
        header.Controls.Add(applyBtn, 7, 0);
        header.Controls.Add(openBrowserBtn, 8, 0);

        // The dark default background shows until the first page paints.
        _webView = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = Color.FromArgb(15, 23, 42)
        };

        // The WebView2 Fill control is added before the top header, following the docking order.
        panel.Controls.Add(_webView);
        panel.Controls.Add(header);

        return panel;
    }

    private Panel BuildApiPanel()
    {
        // The API view stacks, from top to bottom: the settings grid, the chat log, the hidden
        // action bar, the quick-prompt row and the input row. The log (Fill) is added first and
        // the bottom panels in reverse, because the last-added bottom panel is docked nearest the
        // edge.
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeManager.PageBackground() };

        var topHost = new Panel
        {
            Dock = DockStyle.Top,
            Height = 136,
            BackColor = ThemeManager.CardBackground(),
            Padding = new Padding(10, 8, 10, 6)
        };
        ThemeManager.SetControlRole(topHost, Resources.ResourceStrings.agJ());

        var top = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 7,
            RowCount = 4,
            BackColor = ThemeManager.CardBackground()
        };
        // Seven columns; only column 3 stretches, which widens the model combo and, through column
        // spans, the key box and the context checkbox.
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76f));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118f));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58f));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84f));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122f));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108f));

        top.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        top.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        top.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        top.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));

        // Seven provider entries; the last one is the only entry that enables the endpoint box.
        _providerCombo = ThemeManager.CreateComboBox(new[] { Resources.ResourceStrings.L(), Resources.ResourceStrings.d(), Resources.ResourceStrings.l(), Resources.ResourceStrings.N(), Resources.ResourceStrings.M(), Resources.ResourceStrings.n(), Resources.ResourceStrings.m() });
        // Select provider by string to avoid stale/hardcoded list indexes.
        var selectedProvider = _settings.Provider ?? Resources.ResourceStrings.L();
        // Items.IndexOf matches the exact text, so the saved provider is upper-cased before the
        // lookup; an unmatched or missing provider falls back to the first entry.
        var selectedProviderIndex = _providerCombo.Items.IndexOf(selectedProvider.ToUpperInvariant());
        _providerCombo.SelectedIndex = selectedProviderIndex >= 0 ? selectedProviderIndex : 0;

        // DropDown style lets the user type a model name that is not in the list; a blank saved
        // model falls back to the provider's default.
        _modelCombo = ThemeManager.CreateComboBox(AreaSplitter.GetModelsFor(_settings.Provider ?? Resources.ResourceStrings.L()));
        _modelCombo.DropDownStyle = ComboBoxStyle.DropDown;
        _modelCombo.Text = string.IsNullOrWhiteSpace(_settings.Model) ? AreaSplitter.GetDefaultModel(_settings.Provider ?? Resources.ResourceStrings.L()) : _settings.Model;

        // The key box is filled with the decrypted saved key. _lastCheckedKey is set to that key,
        // so OnApiKeyChanged's automatic check skips it and only a new key triggers validation.
        _suppressKeyEvents = true;
        _apiKeyBox = ThemeManager.CreateTextBox(AreaSplitter.Decrypt(_settings.EncryptedApiKey), false);
        _apiKeyBox.UseSystemPasswordChar = true;
        Utilities.AttachCueBanner(_apiKeyBox, Resources.ResourceStrings.aHT());
        _lastCheckedKey = _apiKeyBox.Text.Trim();
        _suppressKeyEvents = false;

        // A 700 ms debounce timer. OnApiKeyChanged restarts it on every change, so validation runs
        // 700 ms after the last keystroke.
        _keyCheckTimer = new System.Windows.Forms.Timer { Interval = 700 };
        _keyCheckTimer.Tick += OnKeyCheckTimerTick;
        _apiKeyBox.TextChanged += OnApiKeyChanged;

        _endpointBox = ThemeManager.CreateTextBox(_settings.Endpoint, false);
        Utilities.AttachCueBanner(_endpointBox, Resources.ResourceStrings.aHt());
        // The endpoint can be edited only while the last provider entry is selected;
        // OnProviderChanged keeps this in step.
        _endpointBox.Enabled = (_providerCombo.Text == Resources.ResourceStrings.m());

        // Attached after the initial selection, so loading settings does not replace the saved
        // model with the provider's default.
        _providerCombo.SelectedIndexChanged += OnProviderChanged;

        _validateButton = ThemeManager.CreateButton(Resources.ResourceStrings.aHU(), ThemeManager.ButtonBackground(), ThemeManager.AccentLight(), false, 26);
        _validateButton.Click += OnValidateClick;
        var visitProviderBtn = ThemeManager.CreateButton(Resources.ResourceStrings.aHu(), ThemeManager.ButtonBackground(), ThemeManager.AccentLight(), false, 26);
        visitProviderBtn.Click += OnProviderSiteClick;
        var toggleKeyBtn = ThemeManager.CreateButton(Resources.ResourceStrings.aHV(), ThemeManager.ButtonBackground(), ThemeManager.DividerColor(), false, 26);
        toggleKeyBtn.Click += OnToggleKeyVisibilityClick;
        _testButton = ThemeManager.CreateButton(Resources.ResourceStrings.aHv(), ThemeManager.TealColor(), ThemeManager.AccentLight(), false, 26);
        _testButton.Click += OnTestClick;
        var saveSettingsBtn = ThemeManager.CreateButton(Resources.ResourceStrings.aHW(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 26);
        saveSettingsBtn.Click += OnSaveSettingsClick;

        _contextCheck = new CheckBox
        {
            Text = Resources.ResourceStrings.aHw(),
            Checked = _settings.UseContext,
            Dock = DockStyle.Fill,
            Font = ThemeManager.BodyFont,
            ForeColor = ThemeManager.TextColor()
        };
        // Both check boxes save as soon as they are toggled. The other fields are saved only by
        // Save, a key validation or a connection test.
        _contextCheck.CheckedChanged += OnContextCheckChanged;

        _autoRunCheck = new CheckBox
        {
            Text = Resources.ResourceStrings.aHX(),
            Checked = _settings.AutoRunActions,
            Dock = DockStyle.Fill,
            Font = ThemeManager.BodyFont,
            ForeColor = ThemeManager.GreenColor()
        };
        _autoRunCheck.CheckedChanged += OnAutoRunCheckChanged;

        top.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aHx(), true), 0, 0);
        top.Controls.Add(_providerCombo, 1, 0);
        top.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aHY(), true), 2, 0);
        top.Controls.Add(_modelCombo, 3, 0);
        top.Controls.Add(_validateButton, 4, 0);
        top.Controls.Add(visitProviderBtn, 5, 0);
        top.Controls.Add(toggleKeyBtn, 6, 0);

        top.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aHy(), true), 0, 1);
        top.Controls.Add(_apiKeyBox, 1, 1);
        // The key box spans columns 1 to 4, from the provider column to the validate column.
        top.SetColumnSpan(_apiKeyBox, 4);
        top.Controls.Add(_testButton, 5, 1);
        top.Controls.Add(saveSettingsBtn, 6, 1);

        top.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aHZ(), false), 0, 2);
        top.Controls.Add(_endpointBox, 1, 2);
        top.SetColumnSpan(_endpointBox, 2);
        top.Controls.Add(_contextCheck, 3, 2);
        top.SetColumnSpan(_contextCheck, 4);

        // The auto-run checkbox spans all seven columns of the last row.
        top.Controls.Add(_autoRunCheck, 0, 3);
        top.SetColumnSpan(_autoRunCheck, 7);

        topHost.Controls.Add(top);

        var clipboardSettings = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 36,
            BackColor = ThemeManager.InsetBackground(),
            Padding = new Padding(6, 3, 6, 3)
        };
        ThemeManager.SetControlRole(clipboardSettings, Resources.ResourceStrings.agi());
        var clipboardGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 5,
            RowCount = 1,
            BackColor = Color.Transparent
        };
        // Five equal columns of 20 percent, one for each quick-prompt button.
        for (var i = 0; i < 5; i++)
        {
            clipboardGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
        }

        clipboardGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        clipboardGrid.Controls.Add(CreateQuickPromptButton(Resources.ResourceStrings.aHz(), Resources.ResourceStrings.ahA()), 0, 0);
        clipboardGrid.Controls.Add(CreateQuickPromptButton(Resources.ResourceStrings.aha(), Resources.ResourceStrings.ahB()), 1, 0);
        clipboardGrid.Controls.Add(CreateQuickPromptButton(Resources.ResourceStrings.ahb(), Resources.ResourceStrings.ahC()), 2, 0);
        clipboardGrid.Controls.Add(CreateQuickPromptButton(Resources.ResourceStrings.ahc(), Resources.ResourceStrings.ahD()), 3, 0);
        clipboardGrid.Controls.Add(CreateQuickPromptButton(Resources.ResourceStrings.ahd(), Resources.ResourceStrings.ahE()), 4, 0);
        clipboardSettings.Controls.Add(clipboardGrid);

        // Hidden until SendChatAsync finds actions in a reply while auto-run is off.
        _actionBar = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 42,
            Visible = false,
            BackColor = ThemeManager.InfoBackground(),
            Padding = new Padding(10, 5, 10, 5)
        };

        var clipboardPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.Transparent
        };
        clipboardPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        clipboardPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 195f));
        clipboardPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        _actionLabel = new Label
        {
            Text = Resources.ResourceStrings.ahe(),
            Dock = DockStyle.Fill,
            Font = ThemeManager.ButtonFont,
            ForeColor = ThemeManager.TextColor(),
            TextAlign = ContentAlignment.MiddleLeft
        };
        _runActionsButton = ThemeManager.CreateButton(Resources.ResourceStrings.ahF(), ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), false, 30);
        _runActionsButton.Click += OnRunActionsClick;
        clipboardPanel.Controls.Add(_actionLabel, 0, 0);
        clipboardPanel.Controls.Add(_runActionsButton, 1, 0);
        _actionBar.Controls.Add(clipboardPanel);

        var bottom = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 76,
            BackColor = ThemeManager.CardBackground(),
            Padding = new Padding(8, 6, 8, 6)
        };
        ThemeManager.SetControlRole(bottom, Resources.ResourceStrings.agJ());
        var inputGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 2,
            BackColor = ThemeManager.CardBackground()
        };
        inputGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        inputGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118f));
        inputGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112f));
        inputGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        inputGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

        _chatInput = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BackColor = ThemeManager.PageBackground(), ForeColor = ThemeManager.TextColor(),
            BorderStyle = BorderStyle.FixedSingle,
            Font = ThemeManager.InputFont
        };
        Utilities.AttachCueBanner(_chatInput, Resources.ResourceStrings.ahf());
        _chatInput.KeyDown += OnChatInputKeyDown;
        _sendButton = ThemeManager.CreateButton(Resources.ResourceStrings.ahG(), ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), false, 30);
        _sendButton.Click += OnSendClick;
        var copyResponseBtn = ThemeManager.CreateButton(Resources.ResourceStrings.ahg(), ThemeManager.ButtonBackground(), ThemeManager.DividerColor(), false, 28);
        copyResponseBtn.Click += OnCopyResponseClick;
        var clearChatBtn = ThemeManager.CreateButton(Resources.ResourceStrings.ahH(), ThemeManager.ButtonBackground(), ThemeManager.DividerColor(), false, 28);
        clearChatBtn.Click += OnClearChatClick;

        inputGrid.Controls.Add(_chatInput, 0, 0);
        inputGrid.SetRowSpan(_chatInput, 2);
        inputGrid.Controls.Add(_sendButton, 1, 0);
        inputGrid.SetRowSpan(_sendButton, 2);
        inputGrid.Controls.Add(copyResponseBtn, 2, 0);
        inputGrid.Controls.Add(clearChatBtn, 2, 1);

        bottom.Controls.Add(inputGrid);

        _chatLog = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = ThemeManager.PageBackground(), ForeColor = ThemeManager.TextColor(),
            Font = ThemeManager.InputFont, WordWrap = true,
            ScrollBars = RichTextBoxScrollBars.Vertical
        };

        // The chat log (Fill) goes in first. The action bar, the quick-prompt row and the input
        // panel are then docked to the bottom in reverse order, so the input panel sits at the
        // very bottom. The settings panel is added last and docked on top.
        panel.Controls.Add(_chatLog);
        panel.Controls.Add(_actionBar);
        panel.Controls.Add(clipboardSettings);
        panel.Controls.Add(bottom);
        panel.Controls.Add(topHost);

        // The welcome entry is written here because the chat log has to exist first.
        ShowWelcome();

        return panel;
    }

    private void ShowWelcome()
    {
        AppendChat(Resources.ResourceStrings.ahh(), Resources.ResourceStrings.ahI(), ThemeManager.AccentLight());
    }

    private void ShowMode(bool apiMode, bool persist)
    {
        // Switches the visible view and recolors the tab buttons; persist decides whether the
        // choice is saved. Start-up, theme changes and RunPromptAsync pass false, so only the tab
        // buttons change the saved mode.
        _apiMode = apiMode;

        _browserPanel.Visible = !apiMode;
        _apiPanel.Visible = apiMode;

        if (apiMode)
        {
            // BringToFront keeps the visible panel above the hidden one in the shared Fill area.
            _apiPanel.BringToFront();
        }
        else
        {
            _browserPanel.BringToFront();
        }

        _browserTabButton.BackColor = !apiMode ? ThemeManager.AccentColor() : ThemeManager.ButtonBackground();
        _browserTabButton.ForeColor = !apiMode ? Color.White : ThemeManager.TextColor();

        _apiTabButton.BackColor = apiMode ? ThemeManager.AccentColor() : ThemeManager.ButtonBackground();
        _apiTabButton.ForeColor = apiMode ? Color.White : ThemeManager.TextColor();

        if (persist)
        {
            // These two values are the ones the constructor compares against to pick the start-up
            // view.
            _settings.Mode = apiMode ? Resources.ResourceStrings.c() : Resources.ResourceStrings.aHc();
            AreaSplitter.Save(_settings);
        }
    }

    private void OnThemeChanged()
    {
        // These three boxes got explicit colors when they were created, so they are repainted
        // here. ShowMode is then called without saving so the tab buttons take the new theme
        // colors.
        _promptBox.BackColor = ThemeManager.PageBackground();
        _promptBox.ForeColor = ThemeManager.TextColor();

        _chatLog.BackColor = ThemeManager.PageBackground();
        _chatLog.ForeColor = ThemeManager.TextColor();

        _chatInput.BackColor = ThemeManager.PageBackground();
        _chatInput.ForeColor = ThemeManager.TextColor();

        ShowMode(_apiMode, false);
    }

    private async Task InitializeBrowserAsync()
    {
        // Runs the setup only once. A failed attempt leaves _webViewReady false, so the next
        // switch to the browser tab tries again.
        if (_webViewReady || _webViewInitializing || _webView == null) return;

        _webViewInitializing = true;
        try
        {
            _statusLabel.Text = Resources.ResourceStrings.aXy();

            PlanImporter.LoadBundledAssembly();

            var options = new CoreWebView2EnvironmentOptions(Resources.ResourceStrings.aXZ());
            // AreaSplitter.OutputFile is used as the WebView2 user data folder, so cookies and
            // sign-ins persist there between sessions; the options carry an extra browser-argument
            // string.
            var env = await CoreWebView2Environment.CreateAsync(null, AreaSplitter.OutputFile, options);
            await _webView.EnsureCoreWebView2Async(env);

            var core = _webView.CoreWebView2;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = true;
            // Developer tools are switched off, while the default context menus stay on.
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.UserAgent = Resources.ResourceStrings.aXz();

            // A URI that contains any of the four listed substrings is left unhandled, so WebView2
            // opens it in its own new window. Every other request is cancelled and loaded into
            // this view instead; an empty URI is cancelled without any navigation.
            core.NewWindowRequested += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Uri) &&
                    (StringExtensions.ContainsWithComparison(e.Uri, Resources.ResourceStrings.aww(), StringComparison.OrdinalIgnoreCase) ||
                     StringExtensions.ContainsWithComparison(e.Uri, Resources.ResourceStrings.awX(), StringComparison.OrdinalIgnoreCase) ||
                     StringExtensions.ContainsWithComparison(e.Uri, Resources.ResourceStrings.awx(), StringComparison.OrdinalIgnoreCase) ||
                     StringExtensions.ContainsWithComparison(e.Uri, Resources.ResourceStrings.awY(), StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
                e.Handled = true;
                if (!string.IsNullOrWhiteSpace(e.Uri))
                    core.Navigate(e.Uri);
            };

            // Keeps the URL box in step with the page; see OnNavigationCompleted.
            core.NavigationCompleted += OnNavigationCompleted;

            // Must be set before NavigateTo, which returns early while it is false.
            _webViewReady = true;
            NavigateTo(_urlBox.Text);
            _statusLabel.Text = Resources.ResourceStrings.axA();
        }
        catch (Exception ex)
        {
            // Errors only reach the status line; the flag stays false, so nothing else treats the
            // browser as usable.
            _statusLabel.Text = Resources.ResourceStrings.axa() + ex.Message + Resources.ResourceStrings.axB();
        }
        finally
        {
            _webViewInitializing = false;
        }
    }

    private void NavigateTo(string url)
    {
        // Does nothing until the browser is ready; a URL placed in the box earlier is picked up by
        // InitializeBrowserAsync.
        if (!_webViewReady || _webView?.CoreWebView2 is null) return;

        var target = (url ?? Resources.ResourceStrings.C()).Trim();
        if (string.IsNullOrWhiteSpace(target)) return;
        // Text that starts with neither accepted prefix gets the second prefix put in front of it;
        // for example, a bare host name typed into the box becomes that prefix followed by the
        // host.
        if (!target.StartsWith(Resources.ResourceStrings.ahi(), StringComparison.OrdinalIgnoreCase) && !target.StartsWith(Resources.ResourceStrings.ahJ(), StringComparison.OrdinalIgnoreCase))
            target = Resources.ResourceStrings.ahJ() + target;

        try
        {
            // Navigation errors are swallowed and the page stays where it was.
            _webView.CoreWebView2.Navigate(target);
        }
        catch
        {
        }
    }

    private void PickBoundary()
    {
        // AreaSplitter.ScopeMarkerAttribute returns the picked boundary and a message. On success
        // the boundary becomes shared state, and the prompt is filled only if it is empty, so text
        // the user typed is kept. The message reaches the status line in both cases.
        if (AreaSplitter.ScopeMarkerAttribute(out var boundary, out var message) && boundary is not null)
        {
            _boundary = boundary;
            _boundaryLabel.Text = Resources.ResourceStrings.aHd() + boundary.Name;
            _boundaryLabel.ForeColor = ThemeManager.GreenColor();
            if (string.IsNullOrWhiteSpace(_promptBox.Text))
                _promptBox.Text = Resources.ResourceStrings.ahj();
            _statusLabel.Text = message;
        }
        else
        {
            _statusLabel.Text = message;
        }
    }

    private void ExportLayout()
    {
        // On success the prompt is overwritten with the instruction for the second template
        // button's mode, built from the new boundary and the current document. In API view the
        // boundary summary is also echoed into the chat log; on failure a dialog shows the
        // message.
        if (AreaSplitter.TryExportLayoutReport(out var boundary, out var message) && boundary is not null)
        {
            _boundary = boundary;
            _boundaryLabel.Text = Resources.ResourceStrings.aHd() + boundary.Name;
            _boundaryLabel.ForeColor = ThemeManager.GreenColor();

            _promptBox.Text = AreaSplitter.GetModeInstruction(Resources.ResourceStrings.ck(), boundary, _document);
            _statusLabel.Text = message;

            if (_apiMode)
            {
                AppendChat(Resources.ResourceStrings.ahK(), boundary.Summary, ThemeManager.GreenColor());
            }
        }
        else
        {
            _statusLabel.Text = message;
            InfoDialog.Show(Resources.ResourceStrings.ahk(), Resources.ResourceStrings.zI(), message, null, ExportFormat.Json);
        }
    }

    private void OpenDocument()
    {
        using var dialog = new OpenFileDialog
        {
            Title = Resources.ResourceStrings.ahL(),
            Filter = Resources.ResourceStrings.ahl(),
            CheckFileExists = true
        };

        var initialDirectory = Resources.ResourceStrings.acj();

        // The initial folder is applied only if it exists; otherwise the dialog opens in its
        // default folder.
        if (Directory.Exists(initialDirectory))
            dialog.InitialDirectory = initialDirectory;

        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // On success the document becomes shared state and the label shows its name and length.
        // The prompt is replaced by the instruction for the third template button's mode, built
        // with the current boundary, which may still be null.
        if (AreaSplitter.ReadDocumentText(dialog.FileName, out var document, out var message) && document is not null)
        {
            _document = document;
            _documentLabel.Text = string.Format(Resources.ResourceStrings.ahM(), document.FileName, document.Length);
            _documentLabel.ForeColor = ThemeManager.GreenColor();
            _promptBox.Text = AreaSplitter.GetModeInstruction(Resources.ResourceStrings.cL(), _boundary, document);
            _statusLabel.Text = message;
        }
        else
        {
            _statusLabel.Text = message;
            InfoDialog.Show(Resources.ResourceStrings.ahm(), Resources.ResourceStrings.ahN(), message, null, ExportFormat.Json);
        }
    }

    private async Task SaveResponseAsync()
    {
        // The text comes from the last API reply in API view and from the page otherwise; if that
        // is blank, the clipboard is used. Clipboard access can throw while another process holds
        // the clipboard, so that failure is ignored and counts as no text.
        var text = _apiMode ? _lastResponse : await ReadPageTextAsync();

        if (string.IsNullOrWhiteSpace(text))
        {
            try
            {
                if (Clipboard.ContainsText())
                    text = Clipboard.GetText();
            }
            catch
            {
            }
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            _statusLabel.Text = Resources.ResourceStrings.aXU();
            return;
        }

        // The suggested file name is formatted with the current local time.
        using var dialog = new SaveFileDialog
        {
            Title = Resources.ResourceStrings.aXu(),
            Filter = Resources.ResourceStrings.aXV(),
            FileName = string.Format(Resources.ResourceStrings.aXv(), DateTime.Now)
        };

        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // On success a result dialog is shown and the saved file is opened with its associated
        // program.
        if (AreaSplitter.CreateReportPackage(Resources.ResourceStrings.Ej(), text, dialog.FileName, out string message))
        {
            _statusLabel.Text = Resources.ResourceStrings.aXW() + Path.GetFileName(dialog.FileName);
            InfoDialog.Show(Resources.ResourceStrings.aXw(), Resources.ResourceStrings.aXX(), message, null, ExportFormat.Text);
            OpenFile(dialog.FileName);
        }
        else
        {
            _statusLabel.Text = message;
            InfoDialog.Show(Resources.ResourceStrings.aXx(), Resources.ResourceStrings.aXY(), message, null, ExportFormat.Json);
        }
    }

    private void LoadBoundaryText()
    {
        // On success the boundary's Summary replaces the whole prompt text.
        if (AreaSplitter.TryExportLayoutReport(out var boundary, out var message) && boundary is not null)
        {
            _boundary = boundary;
            _boundaryLabel.Text = Resources.ResourceStrings.aHd() + boundary.Name;
            _boundaryLabel.ForeColor = ThemeManager.GreenColor();
            _promptBox.Text = boundary.Summary;
            _statusLabel.Text = message;
        }
        else
        {
            _statusLabel.Text = message;
        }
    }

    private async Task RunPromptAsync()
    {
        // Before any AI call, the prompt is tried as local input in a fixed order. Text with chat
        // actions goes to ApplyResponseText, a single JSON action to RunJsonCommand, and
        // coordinate text to SplitFromCoordinateText. Only when all three decline is the prompt
        // sent out, so text that parses as actions is never treated as coordinates.
        var prompt = _promptBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(prompt))
        {
            _statusLabel.Text = Resources.ResourceStrings.aXh();
            return;
        }

        // Refreshes the shared boundary; a null report keeps the old one.
        var boundary = AreaSplitter.BuildReport(_boundary);
        if (boundary is not null)
            _boundary = boundary;

        if (AreaSplitter.ParseChatActions(prompt).Count > 0)
        {
            if (AreaSplitter.ApplyResponseText(prompt, _boundary, _document, out var message, out var outputFile))
            {
                _statusLabel.Text = Resources.ResourceStrings.aXI();
                InfoDialog.Show(Resources.ResourceStrings.aXi(), Resources.ResourceStrings.aXJ(), message, null, ExportFormat.Text);
                if (!string.IsNullOrWhiteSpace(outputFile)) OpenFile(outputFile);
            }
            else
            {
                _statusLabel.Text = message;
                InfoDialog.Show(Resources.ResourceStrings.aXj(), Resources.ResourceStrings.aXK(), message, null, ExportFormat.Json);
            }
            return;
        }

        if (AreaSplitter.TryParseAction(prompt, out var action, out _) && action is not null)
        {
            if (AreaSplitter.RunJsonCommand(action, _boundary, _document, out var actionMessage, out var actionFile))
            {
                _statusLabel.Text = Resources.ResourceStrings.Fl() + action.Title;
                if (_apiMode)
                    AppendChat(Resources.ResourceStrings.aXk(), Resources.ResourceStrings.Fl() + actionMessage, ThemeManager.GreenColor());
                InfoDialog.Show(Resources.ResourceStrings.aXL(), action.Title, actionMessage, null, ExportFormat.Text);
                if (!string.IsNullOrWhiteSpace(actionFile)) OpenFile(actionFile);
            }
            else
            {
                _statusLabel.Text = actionMessage;
                InfoDialog.Show(Resources.ResourceStrings.aXj(), Resources.ResourceStrings.aXK(), actionMessage, null, ExportFormat.Json);
            }
            return;
        }

        if (AreaSplitter.SplitFromCoordinateText(prompt, out var splitMessage))
        {
            _statusLabel.Text = Resources.ResourceStrings.Fl() + splitMessage;
            InfoDialog.Show(Resources.ResourceStrings.aXl(), Resources.ResourceStrings.aXM(), splitMessage, null, ExportFormat.Text);
            return;
        }

        // In browser view with an empty key box, the prompt goes to the web page. Otherwise the
        // API view is shown, without saving the mode, and the prompt is sent as chat. For example,
        // browser view with a key typed in switches to the API view and chats.
        if (!_apiMode && string.IsNullOrWhiteSpace(_apiKeyBox.Text))
        {
            await SendToPageAsync();
            return;
        }

        ShowMode(true, false);
        await SendChatAsync(prompt);
    }

    private async Task SendToPageAsync()
    {
        // In API view this is just a chat send. In browser view the full prompt, with boundary and
        // document context from BuildPromptText, is first copied to the clipboard, so it can still
        // be pasted by hand if the browser is not ready or the script fails.
        var prompt = _promptBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(prompt)) return;

        if (_apiMode)
        {
            await SendChatAsync(prompt);
            return;
        }

        var boundary = AreaSplitter.BuildReport(_boundary);
        string text = AreaSplitter.BuildPromptText(prompt, boundary, _document);
        CopyToClipboard(text, Resources.ResourceStrings.C());

        if (!_webViewReady || _webView?.CoreWebView2 is null)
        {
            _statusLabel.Text = Resources.ResourceStrings.aXq();
            return;
        }

        try
        {
            // Serializing the text yields a JSON string literal that is also valid JavaScript, so
            // quotes and line breaks in the prompt cannot end the string early.
            string script = Resources.ResourceStrings.aXR() + JsonSerializer.Serialize(text) + Resources.ResourceStrings.aXr();
            string result = await _webView.CoreWebView2.ExecuteScriptAsync(script);
            // ExecuteScriptAsync returns the script's result as JSON text; success is judged by a
            // case-insensitive substring test on that text.
            _statusLabel.Text = StringExtensions.ContainsWithComparison(result, Resources.ResourceStrings.aXS(), StringComparison.OrdinalIgnoreCase)
                ? Resources.ResourceStrings.aXT()
                : Resources.ResourceStrings.aXs();
        }
        catch
        {
            _statusLabel.Text = Resources.ResourceStrings.aXt();
        }
    }

    private async Task<string> ReadPageTextAsync()
    {
        // Returns the same fallback value when the browser is not ready, when the script fails,
        // when the JSON result is null, or when the result is not a string (Deserialize then
        // throws and the exception is caught).
        if (!_webViewReady || _webView?.CoreWebView2 is null)
            return Resources.ResourceStrings.C();

        try
        {
            var result = await _webView.CoreWebView2.ExecuteScriptAsync(Resources.ResourceStrings.axJ());
            return JsonSerializer.Deserialize<string>(result) ?? Resources.ResourceStrings.C();
        }
        catch
        {
            return Resources.ResourceStrings.C();
        }
    }

    private async Task ApplyClipboardResponseAsync()
    {
        // The response is chosen as in SaveResponseAsync, except that the clipboard wins when it
        // holds chat actions or when the primary source is blank. For example, in API view with a
        // plain-prose last reply and an action block on the clipboard, the clipboard text is
        // applied.
        var response = _apiMode ? _lastResponse : await ReadPageTextAsync();
        var clipboardText = Resources.ResourceStrings.C();
        try
        {
            if (Clipboard.ContainsText())
                clipboardText = Clipboard.GetText();
        }
        catch
        {
        }

        if (!string.IsNullOrWhiteSpace(clipboardText) &&
            (AreaSplitter.ParseChatActions(clipboardText).Count > 0 || string.IsNullOrWhiteSpace(response)))
        {
            response = clipboardText;
        }

        // The fresh report is used only for this call and, unlike in RunPromptAsync, is not stored
        // in _boundary.
        var boundary = AreaSplitter.BuildReport(_boundary);
        if (AreaSplitter.ApplyResponseText(response, boundary, _document, out var message, out var outputFile))
        {
            _statusLabel.Text = Resources.ResourceStrings.awy();
            InfoDialog.Show(Resources.ResourceStrings.awZ(), Resources.ResourceStrings.awz(), message, null, ExportFormat.Text);
            if (!string.IsNullOrWhiteSpace(outputFile)) OpenFile(outputFile);
            return;
        }

        _statusLabel.Text = message;
        InfoDialog.Show(Resources.ResourceStrings.aXA(), Resources.ResourceStrings.aXa(), message, null, ExportFormat.Json);
    }

    private void SaveSettings(bool showDialog)
    {
        // Copies every API field into _settings, encrypts the key and saves. showDialog is false
        // for the silent saves made by key validation and connection tests.
        _settings.Provider = _providerCombo.Text;
        _settings.Model = _modelCombo.Text.Trim();
        _settings.Endpoint = _endpointBox.Text.Trim();
        _settings.UseContext = _contextCheck.Checked;
        _settings.AutoRunActions = _autoRunCheck.Checked;
        _settings.EncryptedApiKey = AreaSplitter.Encrypt(_apiKeyBox.Text);
        AreaSplitter.Save(_settings);
        _statusLabel.Text = Resources.ResourceStrings.ahn() + _settings.Provider + Resources.ResourceStrings.Ks() + _settings.Model + Resources.ResourceStrings.ahO();
        if (showDialog)
        {
            InfoDialog.Show(Resources.ResourceStrings.aho(), Resources.ResourceStrings.ahP(), Resources.ResourceStrings.ahp() + _settings.Provider + Resources.ResourceStrings.Ks() + _settings.Model + Resources.ResourceStrings.ahQ(), null, ExportFormat.Text);
        }
    }

    private async Task CheckApiKeyAsync(bool automatic)
    {
        // Keys shorter than 16 characters are ignored, and an automatic check skips the key that
        // was checked last, while a manual check always runs. Automatic checks start only at 20
        // characters (see OnApiKeyChanged), so a key of 16 to 19 characters is checked only
        // through the button.
        var key = _apiKeyBox.Text.Trim();
        if (key.Length < 16) return;
        if (automatic && string.Equals(key, _lastCheckedKey, StringComparison.Ordinal)) return;

        // Recorded before the await, so a second timer tick for the same key during the request is
        // skipped.
        _lastCheckedKey = key;
        _validateButton.Enabled = false;
        _statusLabel.Text = Resources.ResourceStrings.aXc();

        var (ok, provider, models, message) = await AreaSplitter.ValidateKeyAsync(key, _providerCombo.Text, _endpointBox.Text.Trim(), CancellationToken.None);
        // The form may have been closed while the request ran, and touching its controls then
        // would throw.
        if (IsDisposed) return;

        _validateButton.Enabled = true;
        // Selecting the returned provider fires OnProviderChanged, which resets the model list to
        // its defaults. This has to happen before the validated models are filled in below, or
        // they would be overwritten.
        var providerIndex = _providerCombo.Items.IndexOf(provider);
        if (providerIndex >= 0 && _providerCombo.SelectedIndex != providerIndex)
        {
            _providerCombo.SelectedIndex = providerIndex;
        }

        if (ok && models.Count > 0)
        {
            _modelCombo.Items.Clear();
            foreach (var model in models)
            {
                _modelCombo.Items.Add(model);
            }
            _modelCombo.Text = models[0];
            // A successful validation is saved at once, with the first returned model as the
            // chosen model.
            SaveSettings(false);
            AppendChat(Resources.ResourceStrings.aXD() + provider + Resources.ResourceStrings.aXd(), message, ThemeManager.GreenColor());
            _statusLabel.Text = string.Format(Resources.ResourceStrings.aXE(), provider, models.Count, models[0]);
        }
        else if (!automatic)
        {
            // A manual failure gets a chat entry, a status line and a dialog; an automatic failure
            // only gets a short status line, so typing is not interrupted.
            AppendChat(Resources.ResourceStrings.aXe(), message, ThemeManager.AmberColor());
            _statusLabel.Text = Resources.ResourceStrings.aXF();
            InfoDialog.Show(Resources.ResourceStrings.aXf(), Resources.ResourceStrings.aXG(), message, null, ExportFormat.Json);
        }
        else
        {
            _statusLabel.Text = Resources.ResourceStrings.aXg() + provider + Resources.ResourceStrings.aXH();
        }
    }

    private async Task CheckApiKeyNowAsync()
    {
        await CheckApiKeyAsync(false);
    }

    private async Task CaptureScreenAsync()
    {
        try
        {
            // Hides the window, lets pending messages paint through DoEvents and waits 240 ms, so
            // the window is gone from the screen before the capture.
            _statusLabel.Text = Resources.ResourceStrings.aXB();
            Hide();
            Application.DoEvents();
            await Task.Delay(240);

            // Captures the whole screen the window is on, not only the window.
            var bounds = Screen.FromControl(this).Bounds;
            using (var bitmap = new Bitmap(bounds.Width, bounds.Height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                }

                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.ResourceStrings.FW());
                Directory.CreateDirectory(folder);
                // The file name is fixed, so each capture overwrites the previous one in the local
                // application data folder.
                var imagePath = Path.Combine(folder, Resources.ResourceStrings.aXb());
                bitmap.Save(imagePath, ImageFormat.Png);
                try
                {
                    // Copying to the clipboard is best effort; a failure does not stop the upload.
                    Clipboard.SetImage(bitmap);
                }
                catch
                {
                }

                // The window is shown again before uploading, and the catch block does the same,
                // so a failed capture does not leave it hidden.
                Show();
                BringToFront();
                await UploadImageAsync(imagePath);
            }
        }
        catch (Exception ex)
        {
            Show();
            BringToFront();
            _statusLabel.Text = Resources.ResourceStrings.aXC() + ex.Message;
        }
    }

    private async Task ImportImageAsync()
    {
        using var dialog = new OpenFileDialog
        {
            Title = Resources.ResourceStrings.axo(),
            Filter = Resources.ResourceStrings.axP(),
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // Image.FromFile is used only to put the picture on the clipboard; a file that is not
            // an image throws here and ends in the catch. The image is disposed before
            // UploadImageAsync reads the file bytes on its own.
            using (var image = Image.FromFile(dialog.FileName))
            {
                try
                {
                    Clipboard.SetImage(image);
                }
                catch
                {
                }
            }

            await UploadImageAsync(dialog.FileName);
        }
        catch (Exception ex)
        {
            _statusLabel.Text = Resources.ResourceStrings.axp() + ex.Message;
        }
    }

    private async Task UploadImageAsync(string imagePath)
    {
        if (!_webViewReady || _webView?.CoreWebView2 is null)
        {
            _statusLabel.Text = Resources.ResourceStrings.axb();
            return;
        }

        try
        {
            // The whole file goes into the script as base64, so the script grows to about four
            // thirds of the file size. Two extensions map to one MIME type and every other
            // extension to the second.
            var base64 = Convert.ToBase64String(File.ReadAllBytes(imagePath));
            var extension = Path.GetExtension(imagePath).ToLowerInvariant();
            var mimeType = extension == Resources.ResourceStrings.axC() || extension == Resources.ResourceStrings.axc() ? Resources.ResourceStrings.axd() : Resources.ResourceStrings.axD();
            var fileName = Path.GetFileName(imagePath);
            // The file name, MIME type and selector are JSON-serialized so they enter the script
            // as quoted string literals. Base64 contains only letters, digits, plus, slash and
            // equals signs, so it is inserted unquoted.
            var selectorJson = JsonSerializer.Serialize(Resources.ResourceStrings.axE());
            var fileNameJson = JsonSerializer.Serialize(fileName);
            var mimeTypeJson = JsonSerializer.Serialize(mimeType);
            var script = Resources.ResourceStrings.axe() + base64 + Resources.ResourceStrings.axF() + fileNameJson + Resources.ResourceStrings.axf() + mimeTypeJson + Resources.ResourceStrings.axG() + selectorJson + Resources.ResourceStrings.axg();
            var result = await _webView.CoreWebView2.ExecuteScriptAsync(script);
            // As in SendToPageAsync, success is a substring test on the JSON result.
            _statusLabel.Text = StringExtensions.ContainsWithComparison(result, Resources.ResourceStrings.axH(), StringComparison.OrdinalIgnoreCase)
                ? Resources.ResourceStrings.axh()
                : Resources.ResourceStrings.axI();
        }
        catch
        {
            _statusLabel.Text = Resources.ResourceStrings.axi();
        }
    }

    private async Task TestProviderAsync()
    {
        // Saves first so the test uses the fields as currently shown. After the call the combos
        // are synced back from _settings: the provider first, which resets the model list through
        // OnProviderChanged, and then the model, which is inserted at the top if missing and
        // selected.
        SaveSettings(false);
        _testButton.Enabled = false;
        _statusLabel.Text = Resources.ResourceStrings.axj() + _settings.Provider + Resources.ResourceStrings.Ks() + _settings.Model + Resources.ResourceStrings.axK();

        var (ok, message, suggestedModel) = await AreaSplitter.TestConnectionAsync(_settings, _apiKeyBox.Text.Trim());
        _testButton.Enabled = true;

        if (ok)
        {
            var providerIndex = _providerCombo.Items.IndexOf((_settings.Provider ?? Resources.ResourceStrings.C()).ToUpperInvariant());
            if (providerIndex >= 0 && _providerCombo.SelectedIndex != providerIndex)
            {
                _providerCombo.SelectedIndex = providerIndex;
            }

            if (!string.IsNullOrWhiteSpace(_settings.Model))
            {
                if (!_modelCombo.Items.Contains(_settings.Model))
                    _modelCombo.Items.Insert(0, _settings.Model);
                _modelCombo.Text = _settings.Model;
            }

            AppendChat(Resources.ResourceStrings.axk(), message, ThemeManager.GreenColor());
            _statusLabel.Text = Resources.ResourceStrings.axL() + _settings.Provider + Resources.ResourceStrings.Ks() + _settings.Model + Resources.ResourceStrings.WI();
            InfoDialog.Show(Resources.ResourceStrings.axl(), Resources.ResourceStrings.axM(), message, null, ExportFormat.Text);
        }
        else
        {
            // On failure, a model suggested by the test is offered at the top of the list but not
            // selected.
            if (!string.IsNullOrWhiteSpace(suggestedModel) && !_modelCombo.Items.Contains(suggestedModel))
                _modelCombo.Items.Insert(0, suggestedModel);

            AppendChat(Resources.ResourceStrings.axm(), message, ThemeManager.DangerColor);
            _statusLabel.Text = Resources.ResourceStrings.axN();
            InfoDialog.Show(Resources.ResourceStrings.axn(), Resources.ResourceStrings.axO(), message, null, ExportFormat.Json);
        }
    }

    private async Task SendChatAsync(string message)
    {
        // The field values are copied into _settings for this request but not saved. Send is
        // disabled during the request, and any earlier pending actions are dropped along with the
        // hidden action bar.
        var prompt = (message ?? Resources.ResourceStrings.C()).Trim();
        if (string.IsNullOrWhiteSpace(prompt)) return;
        if (!_sendButton.Enabled) return;

        _settings.Provider = _providerCombo.Text;
        _settings.Model = _modelCombo.Text.Trim();
        _settings.Endpoint = _endpointBox.Text.Trim();
        _chatInput.Clear();
        _sendButton.Enabled = false;
        _actionBar.Visible = false;
        _pendingActions.Clear();
        RefreshBoundary();
        AppendChat(Resources.ResourceStrings.aXm(), prompt, ThemeManager.TextColor());
        _statusLabel.Text = Resources.ResourceStrings.aXN() + _settings.Provider + Resources.ResourceStrings.Ks() + _settings.Model + Resources.ResourceStrings.aXn();

        // The history is passed without the current prompt, which goes as its own argument. The
        // pair is added only after success, so a failed exchange never becomes context for later
        // requests.
        var (ok, reply) = await AreaSplitter.RunChatAsync(_settings, _apiKeyBox.Text.Trim(), _history, prompt, _boundary, _document, CancellationToken.None, true);
        _sendButton.Enabled = true;

        if (ok)
        {
            // If _settings comes back with a different model than the combo shows, the combo is
            // updated to that model.
            if (!string.IsNullOrWhiteSpace(_settings.Model) && !string.Equals(_modelCombo.Text, _settings.Model, StringComparison.OrdinalIgnoreCase))
            {
                if (!_modelCombo.Items.Contains(_settings.Model))
                    _modelCombo.Items.Insert(0, _settings.Model);
                _modelCombo.Text = _settings.Model;
            }

            _history.Add(new ChatMessage { Role = Resources.ResourceStrings.F(), Content = prompt });
            _history.Add(new ChatMessage { Role = Resources.ResourceStrings.avi(), Content = reply });
            _lastResponse = reply;
            AppendChat(Resources.ResourceStrings.aXO() + _settings.Provider + Resources.ResourceStrings.KT(), reply, ThemeManager.AccentLight());
            _statusLabel.Text = Resources.ResourceStrings.aXo() + _settings.Provider + Resources.ResourceStrings.LR();

            // Actions found in the reply either run at once when auto-run is checked or wait
            // behind the action bar. The bar shows the title for a single action and a count for
            // several.
            var actions = AreaSplitter.ParseChatActions(reply);
            if (actions.Count > 0)
            {
                _pendingActions = actions;
                if (_autoRunCheck.Checked)
                {
                    RunPendingActions();
                }
                else
                {
                    _actionLabel.Text = actions.Count == 1
                        ? Resources.ResourceStrings.aXp() + actions[0].Title
                        : string.Format(Resources.ResourceStrings.aXP(), actions.Count);
                    _actionBar.Visible = true;
                }
            }
        }
        else
        {
            AppendChat(Resources.ResourceStrings.aXQ(), reply, ThemeManager.DangerColor);
            _statusLabel.Text = reply;
        }
    }

    private void RunPendingActions()
    {
        // Runs every pending action in order against one boundary snapshot and opens each file
        // produced. A failing action is logged in amber while the rest still run, and the status
        // line ends with the last action's result. The boundary is refreshed afterwards so the
        // label matches the drawing after the actions.
        if (_pendingActions.Count == 0) return;

        var boundary = AreaSplitter.BuildReport(_boundary);
        foreach (var action in _pendingActions)
        {
            if (AreaSplitter.RunJsonCommand(action, boundary, _document, out var message, out var outputFile))
            {
                AppendChat(Resources.ResourceStrings.ahq(), message, ThemeManager.GreenColor());
                _statusLabel.Text = Resources.ResourceStrings.Fl() + action.Title;
                if (!string.IsNullOrWhiteSpace(outputFile))
                    OpenFile(outputFile);
            }
            else
            {
                AppendChat(Resources.ResourceStrings.ahR(), message, ThemeManager.AmberColor());
                _statusLabel.Text = message;
            }
        }

        _actionBar.Visible = false;
        RefreshBoundary();
    }

    private void AppendChat(string title, string body, Color color)
    {
        // A separator is added only between entries, never before the first one. Moving the caret
        // to the end with zero length before each append makes the selection color and font apply
        // to the text appended next: the heading font for the title, and the body font in the
        // theme text color for the body.
        if (_chatLog.TextLength > 0)
            _chatLog.AppendText(Resources.ResourceStrings.ahr());

        _chatLog.SelectionStart = _chatLog.TextLength;
        _chatLog.SelectionLength = 0;
        _chatLog.SelectionColor = color;
        _chatLog.SelectionFont = ThemeManager.HeadingFont;
        _chatLog.AppendText(title + Resources.ResourceStrings.ph());

        _chatLog.SelectionStart = _chatLog.TextLength;
        _chatLog.SelectionLength = 0;
        _chatLog.SelectionColor = ThemeManager.TextColor();
        _chatLog.SelectionFont = ThemeManager.InputFont;
        _chatLog.AppendText(body);

        _chatLog.SelectionStart = _chatLog.TextLength;
        _chatLog.ScrollToCaret();
    }

    private void CopyToClipboard(string text, string statusText)
    {
        // Blank text is ignored, and a status message is shown only when statusText is not blank.
        // Clipboard errors are swallowed.
        if (string.IsNullOrWhiteSpace(text)) return;

        try
        {
            Clipboard.SetText(text);
            if (!string.IsNullOrWhiteSpace(statusText))
                _statusLabel.Text = Resources.ResourceStrings.Fl() + statusText;
        }
        catch
        {
        }
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // A blank URL is replaced by a fixed default. The shell opens the target with its
            // default handler, and any failure is ignored.
            var target = string.IsNullOrWhiteSpace(url) ? Resources.ResourceStrings.ad() : url.Trim();
            Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });
        }
        catch
        {
        }
    }

    private static void OpenFile(string path)
    {
        try
        {
            // Files that do not exist are skipped silently.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch
        {
        }
    }

    private async void OnFormShown(object sender, EventArgs e)
    {
        // Applies the start-up view without saving it. The browser starts here only when the form
        // opens in browser view; in API view it waits until the browser tab is clicked.
        ShowMode(_apiMode, false);
        RefreshBoundary();
        if (_apiMode) return;

        await InitializeBrowserAsync();
    }

    private void OnApiTabClick(object sender, EventArgs e)
    {
        ShowMode(true, true);
    }

    private async void OnBrowserTabClick(object sender, EventArgs e)
    {
        // Saves browser mode, then starts the browser if it is not ready yet.
        ShowMode(false, true);
        await InitializeBrowserAsync();
    }

    private void OnPickBoundaryClick(object sender, EventArgs e)
    {
        PickBoundary();
    }

    private void OnExportLayoutClick(object sender, EventArgs e)
    {
        ExportLayout();
    }

    private void OnOpenDocumentClick(object sender, EventArgs e)
    {
        OpenDocument();
    }

    private void OnLoadBoundaryTextClick(object sender, EventArgs e)
    {
        LoadBoundaryText();
    }

    private async void OnSaveResponseClick(object sender, EventArgs e)
    {
        await SaveResponseAsync();
    }

    private Button CreateTemplateButton(string text, string mode)
    {
        Button button = ThemeManager.CreateButton(text, ThemeManager.ButtonBackground(), ThemeManager.DividerColor(), false, 28);
        // The instruction is built at click time, so it uses the boundary and document current at
        // that moment, not those present when the layout was built.
        button.Click += (sender, e) =>
        {
            _promptBox.Text = AreaSplitter.GetModeInstruction(mode, _boundary, _document);
            _statusLabel.Text = Resources.ResourceStrings.awv() + text + Resources.ResourceStrings.awW();
        };
        return button;
    }

    private async void OnRunPromptClick(object sender, EventArgs e)
    {
        await RunPromptAsync();
    }

    private async void OnSendToPageClick(object sender, EventArgs e)
    {
        await SendToPageAsync();
    }

    private void OnCopyPromptClick(object sender, EventArgs e)
    {
        // The prompt is built with a fresh boundary report, which is not stored.
        CopyToClipboard(AreaSplitter.BuildPromptText(_promptBox.Text, AreaSplitter.BuildReport(_boundary), _document), Resources.ResourceStrings.ahS());
    }

    private async void OnApplyResponseClick(object sender, EventArgs e)
    {
        await ApplyClipboardResponseAsync();
    }

    private void OnUrlKeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Return)
        {
            // Suppressing the key press stops Enter from producing the beep that a single-line
            // text box gives.
            e.SuppressKeyPress = true;
            NavigateTo(_urlBox.Text);
        }
    }

    private void OnPresetChanged(object sender, EventArgs e)
    {
        // Changing the preset saves it, puts its URL in the box and navigates. If the browser is
        // not ready, only the box changes, and InitializeBrowserAsync uses it later.
        var index = _presetCombo.SelectedIndex;
        if (index >= 0 && index < AreaSplitter.Presets.Count)
        {
            var preset = AreaSplitter.Presets[index];
            _settings.PresetId = preset.Id;
            AreaSplitter.Save(_settings);
            _urlBox.Text = preset.Url;
            NavigateTo(preset.Url);
            _statusLabel.Text = preset.Description;
        }
    }

    private void OnGoClick(object sender, EventArgs e)
    {
        NavigateTo(_urlBox.Text);
    }

    private void OnReloadClick(object sender, EventArgs e)
    {
        // The reload is ignored until the browser is ready.
        if (_webViewReady) _webView?.CoreWebView2?.Reload();
    }

    private async void OnCaptureClick(object sender, EventArgs e)
    {
        await CaptureScreenAsync();
    }

    private async void OnImportImageClick(object sender, EventArgs e)
    {
        await ImportImageAsync();
    }

    private async void OnApplyClick(object sender, EventArgs e)
    {
        await ApplyClipboardResponseAsync();
    }

    private void OnOpenExternalClick(object sender, EventArgs e)
    {
        OpenUrl(_urlBox.Text);
    }

    private async void OnKeyCheckTimerTick(object sender, EventArgs e)
    {
        // Stopped first so that each restart of the countdown produces exactly one check.
        _keyCheckTimer.Stop();
        await CheckApiKeyAsync(true);
    }

    private void OnApiKeyChanged(object sender, EventArgs e)
    {
        if (_suppressKeyEvents) return;

        var key = _apiKeyBox.Text.Trim();

        // A provider recognized from the key is selected at once, which also resets the model list
        // through OnProviderChanged.
        var provider = AreaSplitter.DetectProvider(key);
        if (!string.IsNullOrWhiteSpace(provider))
        {
            var providerIndex = _providerCombo.Items.IndexOf(provider);
            if (providerIndex >= 0 && _providerCombo.SelectedIndex != providerIndex)
            {
                _providerCombo.SelectedIndex = providerIndex;
            }

            _statusLabel.Text = Resources.ResourceStrings.ahs() + provider + Resources.ResourceStrings.ahT();
        }

        // Kullanıcı tam anahtarı girene kadar bekler ve aynı anahtar için
        // tekrar tekrar sorgu göndermeyi engeller.
        if (key.Length >= 20 && !string.Equals(key, _lastCheckedKey, StringComparison.Ordinal))
        {
            // Stopping before starting resets the 700 ms countdown instead of keeping the earlier
            // one.
            _keyCheckTimer.Stop();
            _keyCheckTimer.Start();
        }
    }

    private void OnProviderChanged(object sender, EventArgs e)
    {
        // Every provider change, whether by the user, key detection, validation or a test,
        // replaces the model list and selects the provider's default, discarding a typed model
        // name.
        var provider = _providerCombo.Text;
        _modelCombo.Items.Clear();
        _modelCombo.Items.AddRange(AreaSplitter.GetModelsFor(provider));
        _modelCombo.Text = AreaSplitter.GetDefaultModel(provider);
        _endpointBox.Enabled = (provider == Resources.ResourceStrings.m());
    }

    private async void OnValidateClick(object sender, EventArgs e)
    {
        await CheckApiKeyNowAsync();
    }

    private void OnProviderSiteClick(object sender, EventArgs e)
    {
        // The result of GetProviderLabel is opened as a URL; if it is blank, OpenUrl falls back to
        // its default.
        OpenUrl(AreaSplitter.GetProviderLabel(_providerCombo.Text));
    }

    private void OnToggleKeyVisibilityClick(object sender, EventArgs e)
    {
        _apiKeyBox.UseSystemPasswordChar = !_apiKeyBox.UseSystemPasswordChar;
    }

    private async void OnTestClick(object sender, EventArgs e)
    {
        await TestProviderAsync();
    }

    private void OnSaveSettingsClick(object sender, EventArgs e)
    {
        SaveSettings(true);
    }

    private void OnContextCheckChanged(object sender, EventArgs e)
    {
        // Saved immediately, like the auto-run checkbox.
        _settings.UseContext = _contextCheck.Checked;
        AreaSplitter.Save(_settings);
    }

    private void OnAutoRunCheckChanged(object sender, EventArgs e)
    {
        _settings.AutoRunActions = _autoRunCheck.Checked;
        AreaSplitter.Save(_settings);
    }

    private Button CreateQuickPromptButton(string text, string prompt)
    {
        Button button = ThemeManager.CreateButton(text, ThemeManager.ButtonBackground(), ThemeManager.DividerColor(), false, 26);
        // Sends the fixed prompt straight to the API chat, skipping the local parsing that
        // RunPromptAsync does.
        button.Click += async (sender, e) => await SendChatAsync(prompt);
        return button;
    }

    private void OnRunActionsClick(object sender, EventArgs e)
    {
        RunPendingActions();
    }

    private async void OnChatInputKeyDown(object sender, KeyEventArgs e)
    {
        // Enter sends and Shift+Enter inserts a line break; suppressing the key press keeps the
        // sending Enter from adding a newline to the box.
        if (e.KeyCode == Keys.Return && !e.Shift)
        {
            e.SuppressKeyPress = true;
            await SendChatAsync(_chatInput.Text);
        }
    }

    private async void OnSendClick(object sender, EventArgs e)
    {
        await SendChatAsync(_chatInput.Text);
    }

    private void OnCopyResponseClick(object sender, EventArgs e)
    {
        CopyToClipboard(_lastResponse, Resources.ResourceStrings.aht());
    }

    private void OnClearChatClick(object sender, EventArgs e)
    {
        // Clears the conversation context and the log and drops pending actions. _lastResponse is
        // kept, so copy, save and apply still use the last reply.
        _history.Clear();
        _chatLog.Clear();
        _actionBar.Visible = false;
        _pendingActions.Clear();
        ShowWelcome();
    }

    private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // The event can arrive after the form has closed. Otherwise the URL box shows the final
        // address, including any redirects.
        if (IsDisposed) return;

        if (_webView?.Source != null)
            _urlBox.Text = _webView.Source.ToString();
    }
}
