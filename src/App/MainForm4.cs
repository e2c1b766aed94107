/*
 * Runs a two-tab dialog. One tab asks for a save path and passes table, entity, area and
 * text-label exports to TableIO. The other loads point tables, lets the user edit them, previews
 * them and draws them. A table comes either from a delimited file through TableIO.ReadTables or
 * from the drawing through TableIO.PickTable. The selected RowBuffer holds the data. Every edit,
 * move, sort or delete is written into its rows first, and then the grid and the points list are
 * rebuilt from it. RefreshPoints turns rows into Frame points through the column combo boxes, and
 * the preview paints them using zoom and pan fields. The suppressEvents and populatingGrid flags
 * keep handlers quiet while code fills controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CadTools;
using Resources;

namespace App;

/// <summary>
/// The tab buttons switch between two panels that share one fill area. All other state lives in
/// fields that the handlers below read and update directly, so the order in which they refresh the
/// grid, the points and the preview matters.
/// </summary>
public sealed class MainForm4 : Form
{
	/// <summary>
	/// Panel used for the point preview. Double buffering keeps repeated repaints during drag and
	/// zoom from flickering. ResizeRedraw makes a resize repaint the whole surface, because the
	/// fit-to-panel scale in OnPreviewPaint depends on the panel size.
	/// </summary>
	private sealed class DoubleBufferedPanel : Panel
	{
		public DoubleBufferedPanel()
		{
			DoubleBuffered = true;
			ResizeRedraw = true;
		}
	}

	private Button exportTabButton;

	private Button pointsTabButton;

	private Panel exportPanel;

	private Panel pointsPanel;

	/// <summary>
	/// Index of the visible tab: 0 is the export panel and 1 is the points panel. ShowTab sets it,
	/// and UpdateTabButtons reads it to colour the buttons.
	/// </summary>
	private int activeTab;

	private ComboBox formatComboBox;

	private CheckBox openAfterExportCheckBox;

	private CheckBox entityOptionCheckBox;

	private ComboBox decimalsComboBox;

	/// <summary>
	/// Path of the file the current tables came from. LoadFile reads only when it names an existing
	/// file. PickTableFromDrawing resets it, so a later delimiter change does not reload anything.
	/// </summary>
	private string sourceFilePath = ResourceStrings.C();

	/// <summary>
	/// Set while code fills combo boxes or check boxes. It stops OnTableSelected,
	/// OnDelimiterChanged, OnColumnChanged and the option check boxes from starting a reload
	/// partway through a refill.
	/// </summary>
	private bool suppressEvents;

	/// <summary>
	/// Set only while PopulateGrid rebuilds the grid, so that the CellValueChanged events it causes
	/// are not written back into the table by SyncGridToTable.
	/// </summary>
	private bool populatingGrid;

	private TextBox filePathTextBox;

	private Label statusLabel;

	private ComboBox tableComboBox;

	private ComboBox delimiterComboBox;

	private ComboBox styleComboBox;

	private TextBox scaleTextBox;

	/// <summary>
	/// Tables from the last load. Their positions match the tableComboBox items one to one, which
	/// is how GetSelectedTable maps the selected index to a table.
	/// </summary>
	private List<RowBuffer> tables = new List<RowBuffer>();

	private CheckBox headerRowCheckBox;

	private ComboBox labelColumnComboBox;

	private ComboBox xColumnComboBox;

	private ComboBox yColumnComboBox;

	private ComboBox extraColumnComboBox;

	private CheckBox closePolygonCheckBox;

	private CheckBox showLabelsCheckBox;

	private CheckBox showLengthsCheckBox;

	private CheckBox showAreaCheckBox;

	/// <summary>
	/// Points parsed from the selected table by RefreshPoints. The preview uses GetWidth as the
	/// horizontal coordinate and GetHeight as the vertical one.
	/// </summary>
	private List<Frame> points = new List<Frame>();

	private DataGridView pointsGrid;

	private DoubleBufferedPanel previewPanel;

	private Label summaryLabel;

	private Label zoomLabel;

	/// <summary>
	/// Preview zoom factor. The zoom handlers keep it between 0.4 and 12, and LoadSelectedTable and
	/// the reset button set it back to 1.
	/// </summary>
	private double zoom = 1.0;

	/// <summary>
	/// Horizontal pan offset in screen pixels, added to the centred drawing position in
	/// OnPreviewPaint.
	/// </summary>
	private float panX;

	/// <summary>
	/// Vertical pan offset in screen pixels. OnPreviewPaint subtracts it before flipping the Y
	/// axis, so dragging the mouse down moves the drawing down.
	/// </summary>
	private float panY;

	private bool dragging;

	/// <summary>
	/// Mouse position at the last drag step. OnPreviewMouseMove adds the difference from it to the
	/// pan offsets, then stores the new position.
	/// </summary>
	private Point lastMousePosition;

	public MainForm4()
	{
		base.Text = ResourceStrings.aLk();
		AutoScaleMode = AutoScaleMode.None;
		base.StartPosition = FormStartPosition.CenterScreen;
		base.Size = new Size(1020, 725);
		base.MinimumSize = new Size(900, 640);
		BackColor = ThemeManager.PageBackground();
		ForeColor = ThemeManager.TextColor();
		// BuildLayout must run before ShowTab, because ShowTab sets the visibility of exportPanel
		// and pointsPanel, which BuildLayout creates.
		BuildLayout();
		ShowTab(0);
		ThemeManager.RegisterForm(this, OnThemeChanged);
	}

	/// <summary>
	/// Builds the window in three docked bands: a title header, a two-button tab bar and a fill
	/// area holding both tab panels. Both panel builders run here, so every control field is
	/// assigned before the constructor calls ShowTab.
	/// </summary>
	private void BuildLayout()
	{
		Panel panel = new Panel();
		panel.Dock = DockStyle.Top;
		panel.Height = 58;
		panel.BackColor = ThemeManager.SidebarBackground();
		panel.Padding = new Padding(14, 7, 14, 5);
		Panel panel2 = panel;
		ThemeManager.SetControlRole(panel2, ResourceStrings.Sa());
		Label label = new Label();
		label.Text = ResourceStrings.aLL();
		label.Dock = DockStyle.Top;
		label.Height = 24;
		label.Font = ThemeManager.TitleFont;
		label.ForeColor = ThemeManager.TextColor();
		label.TextAlign = ContentAlignment.MiddleLeft;
		Label label2 = label;
		Label label3 = new Label();
		label3.Text = ResourceStrings.aLl();
		label3.Dock = DockStyle.Top;
		label3.Height = 18;
		label3.Font = ThemeManager.BodyFont;
		label3.ForeColor = ThemeManager.AccentLight();
		label3.TextAlign = ContentAlignment.MiddleLeft;
		Label label4 = label3;
		Panel panel3 = new Panel();
		panel3.Dock = DockStyle.Bottom;
		panel3.Height = 3;
		panel3.BackColor = ThemeManager.AccentLight();
		Panel panel4 = panel3;
		ThemeManager.SetControlRole(label2, ResourceStrings.agg());
		ThemeManager.SetControlRole(label4, ResourceStrings.agH());
		ThemeManager.SetControlRole(panel4, ResourceStrings.agh());
		// WinForms docks controls in reverse z-order, so the last one added docks first. The title
		// label (label2) therefore ends up above the subtitle label4, and the 3-pixel accent strip
		// sits at the bottom.
		panel2.Controls.Add(label4);
		panel2.Controls.Add(label2);
		panel2.Controls.Add(panel4);
		Panel tabPanel = new Panel();
		tabPanel.Dock = DockStyle.Top;
		tabPanel.Height = 44;
		tabPanel.BackColor = ThemeManager.InsetBackground();
		tabPanel.Padding = new Padding(12, 6, 12, 6);
		Panel tabBar = tabPanel;
		TableLayoutPanel tableLayoutPanel = new TableLayoutPanel();
		tableLayoutPanel.Dock = DockStyle.Fill;
		tableLayoutPanel.ColumnCount = 2;
		tableLayoutPanel.RowCount = 1;
		tableLayoutPanel.BackColor = ThemeManager.InsetBackground();
		TableLayoutPanel tableLayoutPanel2 = tableLayoutPanel;
		tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
		tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
		tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		// These colours are only initial values. ShowTab(0) in the constructor calls
		// SetButtonActive, which repaints both buttons to match the active tab.
		exportTabButton = ThemeManager.CreateButton(ResourceStrings.aLM(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 30);
		exportTabButton.Click += OnExportTabClick;
		pointsTabButton = ThemeManager.CreateButton(ResourceStrings.aLm(), ThemeManager.ButtonBackground(), ThemeManager.DividerColor(), false, 30);
		pointsTabButton.Click += OnPointsTabClick;
		tableLayoutPanel2.Controls.Add(exportTabButton, 0, 0);
		tableLayoutPanel2.Controls.Add(pointsTabButton, 1, 0);
		tabBar.Controls.Add(tableLayoutPanel2);
		Panel panel5 = new Panel();
		panel5.Dock = DockStyle.Fill;
		panel5.BackColor = ThemeManager.PageBackground();
		panel5.Padding = new Padding(10, 8, 10, 8);
		Panel panel6 = panel5;
		exportPanel = BuildExportPanel();
		pointsPanel = BuildPointsPanel();
		// Both panels fill the same container. ShowTab keeps exactly one of them visible.
		panel6.Controls.Add(pointsPanel);
		panel6.Controls.Add(exportPanel);
		// The fill area is added first and the header last. Because docking runs in reverse
		// z-order, the header and tab bar claim their top strips before the fill area takes what
		// is left.
		base.Controls.Add(panel6);
		base.Controls.Add(tabBar);
		base.Controls.Add(panel2);
		ThemeManager.CreateTitleBar(this, true, true, true);
	}

	/// <summary>
	/// Switches tabs by toggling visibility instead of rebuilding anything, so the loaded tables
	/// and the grid survive a switch.
	/// </summary>
	private void ShowTab(int tabIndex)
	{
		activeTab = tabIndex;
		exportPanel.Visible = tabIndex == 0;
		pointsPanel.Visible = tabIndex == 1;
		UpdateTabButtons();
		if (tabIndex == 1)
		{
			// When the points tab becomes visible, the preview is repainted so it reflects the
			// current points and panel size.
			previewPanel?.Invalidate();
		}
	}

	private void UpdateTabButtons()
	{
		SetButtonActive(exportTabButton, activeTab == 0);
		SetButtonActive(pointsTabButton, activeTab == 1);
	}

	/// <summary>
	/// Builds the export tab: three section panels stacked in an auto-sized column inside a
	/// scrolling panel, above a bottom bar. The bottom bar holds the open-after-export check box,
	/// the file format combo box and the close button. Its controls are the ones AskSavePath and
	/// ReportExportResult read.
	/// </summary>
	private Panel BuildExportPanel()
	{
		Panel panel = new Panel();
		panel.Dock = DockStyle.Fill;
		panel.BackColor = ThemeManager.PageBackground();
		Panel panel2 = panel;
		Panel panel3 = new Panel();
		panel3.Dock = DockStyle.Bottom;
		panel3.Height = 52;
		panel3.BackColor = ThemeManager.CardBackground();
		panel3.Padding = new Padding(10, 8, 10, 8);
		Panel panel4 = panel3;
		ThemeManager.SetControlRole(panel4, ResourceStrings.agj());
		TableLayoutPanel tableLayoutPanel = new TableLayoutPanel();
		tableLayoutPanel.Dock = DockStyle.Fill;
		tableLayoutPanel.ColumnCount = 3;
		tableLayoutPanel.RowCount = 1;
		tableLayoutPanel.BackColor = ThemeManager.CardBackground();
		TableLayoutPanel tableLayoutPanel2 = tableLayoutPanel;
		tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));
		tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32f));
		tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
		tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		openAfterExportCheckBox = new CheckBox
		{
			Text = ResourceStrings.aLN(),
			Checked = true,
			Dock = DockStyle.Fill,
			ForeColor = ThemeManager.TextColor(),
			Font = ThemeManager.InputFont
		};
		// AskSavePath treats index 1 as the second format and any other index, including none
		// selected, as the first format.
		formatComboBox = ThemeManager.CreateComboBox(new string[] { ResourceStrings.aLn(), ResourceStrings.aLO() });
		Button button = ThemeManager.CreateButton(ResourceStrings.agW(), ThemeManager.DangerColor, ThemeManager.DangerHoverColor, false, 34);
		button.Click += OnCloseClick;
		tableLayoutPanel2.Controls.Add(openAfterExportCheckBox, 0, 0);
		tableLayoutPanel2.Controls.Add(formatComboBox, 1, 0);
		tableLayoutPanel2.Controls.Add(button, 2, 0);
		panel4.Controls.Add(tableLayoutPanel2);
		Panel panel5 = new Panel();
		panel5.Dock = DockStyle.Fill;
		panel5.AutoScroll = true;
		panel5.BackColor = ThemeManager.PageBackground();
		Panel panel6 = panel5;
		TableLayoutPanel tableLayoutPanel3 = new TableLayoutPanel();
		tableLayoutPanel3.Dock = DockStyle.Top;
		tableLayoutPanel3.AutoSize = true;
		tableLayoutPanel3.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		tableLayoutPanel3.ColumnCount = 1;
		tableLayoutPanel3.BackColor = ThemeManager.PageBackground();
		TableLayoutPanel tableLayoutPanel4 = tableLayoutPanel3;
		tableLayoutPanel4.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		TableLayoutPanel value;
		Panel panel7 = ThemeManager.CreateSectionPanel(ResourceStrings.aLo(), out value);
		value.ColumnCount = 2;
		value.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
		value.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
		value.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
		value.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
		Label control = ThemeManager.CreateFieldLabel(ResourceStrings.aLP(), false);
		Button button2 = ThemeManager.CreateButton(ResourceStrings.aLp(), ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), false, 34);
		button2.Click += OnExportSelectedTablesClick;
		Button button3 = ThemeManager.CreateButton(ResourceStrings.aLQ(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 34);
		button3.Click += OnExportAllTablesClick;
		value.Controls.Add(control, 0, 0);
		value.SetColumnSpan(control, 2);
		value.Controls.Add(button2, 0, 1);
		value.Controls.Add(button3, 1, 1);
		tableLayoutPanel4.Controls.Add(panel7);
		TableLayoutPanel value2;
		Panel panel8 = ThemeManager.CreateSectionPanel(ResourceStrings.aLq(), out value2);
		value2.ColumnCount = 3;
		value2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52f));
		value2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
		value2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));
		value2.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
		value2.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
		entityOptionCheckBox = new CheckBox
		{
			Text = ResourceStrings.aLR(),
			Checked = false,
			Dock = DockStyle.Fill,
			ForeColor = ThemeManager.TextColor(),
			Font = ThemeManager.InputFont
		};
		// ExportEntities passes SelectedIndex + 2 to TableIO.ExportEntityList. With the default
		// index 1, that value is 3.
		decimalsComboBox = ThemeManager.CreateComboBox(new string[] { ResourceStrings.aLr(), ResourceStrings.aLS(), ResourceStrings.aLs() });
		decimalsComboBox.SelectedIndex = 1;
		Button button4 = ThemeManager.CreateButton(ResourceStrings.aLT(), ThemeManager.TealColor(), ThemeManager.GreenColor(), false, 34);
		button4.Click += OnExportSelectedEntitiesClick;
		Button button5 = ThemeManager.CreateButton(ResourceStrings.aLt(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 34);
		button5.Click += OnExportAllEntitiesClick;
		value2.Controls.Add(entityOptionCheckBox, 0, 0);
		value2.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.aLU(), false), 1, 0);
		value2.Controls.Add(decimalsComboBox, 2, 0);
		value2.Controls.Add(button4, 0, 1);
		// The export-selected button spans columns 0 and 1, so it lines up under the check box and
		// the field label.
		value2.SetColumnSpan(button4, 2);
		value2.Controls.Add(button5, 2, 1);
		tableLayoutPanel4.Controls.Add(panel8);
		TableLayoutPanel value3;
		Panel panel9 = ThemeManager.CreateSectionPanel(ResourceStrings.aLu(), out value3);
		value3.ColumnCount = 2;
		value3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
		value3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
		value3.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
		value3.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
		Label control2 = ThemeManager.CreateFieldLabel(ResourceStrings.aLV(), false);
		Button button6 = ThemeManager.CreateButton(ResourceStrings.aLv(), ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), false, 34);
		button6.Click += OnExportAreasClick;
		Button button7 = ThemeManager.CreateButton(ResourceStrings.aLW(), ThemeManager.AmberColor(), ThemeManager.YellowColor(), false, 34);
		button7.Click += OnExportLabelsClick;
		value3.Controls.Add(control2, 0, 0);
		value3.SetColumnSpan(control2, 2);
		value3.Controls.Add(button6, 0, 1);
		value3.Controls.Add(button7, 1, 1);
		tableLayoutPanel4.Controls.Add(panel9);
		panel6.Controls.Add(tableLayoutPanel4);
		// The scrolling section area is added before the bottom bar, so the bar docks first and
		// the fill area takes the rest.
		panel2.Controls.Add(panel6);
		panel2.Controls.Add(panel4);
		return panel2;
	}

	/// <summary>
	/// Builds the points tab. An 8-column, 4-row input section sits at the top: file and table
	/// source, delimiter, style, scale, the four column pickers, the option check boxes and the
	/// status label. Below it, a split row puts the editable grid on the left (54%) and the
	/// zoomable preview on the right (46%). A draw/close bar sits at the bottom.
	/// </summary>
	private Panel BuildPointsPanel()
	{
		Panel panel = new Panel();
		panel.Dock = DockStyle.Fill;
		panel.BackColor = ThemeManager.PageBackground();
		Panel panel2 = panel;
		Panel panel3 = new Panel();
		panel3.Dock = DockStyle.Bottom;
		panel3.Height = 52;
		panel3.BackColor = ThemeManager.CardBackground();
		panel3.Padding = new Padding(8);
		Panel panel4 = panel3;
		TableLayoutPanel tableLayoutPanel = new TableLayoutPanel();
		tableLayoutPanel.Dock = DockStyle.Fill;
		tableLayoutPanel.ColumnCount = 2;
		tableLayoutPanel.RowCount = 1;
		tableLayoutPanel.BackColor = ThemeManager.CardBackground();
		TableLayoutPanel tableLayoutPanel2 = tableLayoutPanel;
		tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 80f));
		tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
		tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		Button button = ThemeManager.CreateButton(ResourceStrings.aLw(), ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), true, 36);
		button.Click += OnDrawPointsClick;
		Button button2 = ThemeManager.CreateButton(ResourceStrings.agW(), ThemeManager.DangerColor, ThemeManager.DangerHoverColor, false, 36);
		button2.Click += OnClosePointsClick;
		tableLayoutPanel2.Controls.Add(button, 0, 0);
		tableLayoutPanel2.Controls.Add(button2, 1, 0);
		panel4.Controls.Add(tableLayoutPanel2);
		TableLayoutPanel value;
		Panel panel5 = ThemeManager.CreateSectionPanel(ResourceStrings.aLX(), out value);
		value.ColumnCount = 8;
		value.RowCount = 4;
		// Clearing first makes exactly these eight styles apply, in column order. The absolute
		// widths hold field labels and the percentage widths hold inputs.
		value.ColumnStyles.Clear();
		value.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78f));
		value.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28f));
		value.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84f));
		value.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24f));
		value.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78f));
		value.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24f));
		value.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76f));
		value.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24f));
		value.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
		value.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
		value.RowStyles.Add(new RowStyle(SizeType.Absolute, 29f));
		value.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
		filePathTextBox = ThemeManager.CreateTextBox(ResourceStrings.C(), true);
		Utilities.AttachCueBanner(filePathTextBox, ResourceStrings.aLx());
		Button button3 = ThemeManager.CreateButton(ResourceStrings.aLY(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 28);
		button3.Click += OnBrowseClick;
		Button button4 = ThemeManager.CreateButton(ResourceStrings.aLy(), ThemeManager.TealColor(), ThemeManager.GreenColor(), false, 28);
		button4.Click += OnPickTableClick;
		// Starts with one placeholder item while tables is empty. GetSelectedTable returns null
		// for any index at or beyond tables.Count, so the placeholder never maps to a table.
		tableComboBox = ThemeManager.CreateComboBox(new string[] { ResourceStrings.aLZ() });
		tableComboBox.SelectedIndexChanged += OnTableSelected;
		// Six delimiter choices. GetDelimiter maps their positions to delimiter strings, and
		// OnDelimiterChanged reloads the file when the choice changes.
		delimiterComboBox = ThemeManager.CreateComboBox(new string[] { ResourceStrings.aLz(), ResourceStrings.alA(), ResourceStrings.ala(), ResourceStrings.alB(), ResourceStrings.alb(), ResourceStrings.alC() });
		delimiterComboBox.SelectedIndex = 0;
		delimiterComboBox.SelectedIndexChanged += OnDelimiterChanged;
		// The style text drives the grid header colour in ApplyGridTheme and is passed to
		// PlotHelpers.PlotPointsToPdf by DrawPoints.
		styleComboBox = ThemeManager.CreateComboBox(PolygonReport.VisualStyles);
		styleComboBox.SelectedIndex = 0;
		styleComboBox.SelectedIndexChanged += OnStyleChanged;
		scaleTextBox = ThemeManager.CreateTextBox(ResourceStrings.aL(), false);
		Utilities.AttachCueBanner(scaleTextBox, ResourceStrings.ajm());
		// The column pickers stay empty until LoadSelectedTable fills them. The label and extra
		// pickers get a leading "none" entry, so RefreshPoints subtracts 1 from their indexes. The
		// X and Y pickers have no such entry.
		labelColumnComboBox = ThemeManager.CreateComboBox(Array.Empty<string>());
		xColumnComboBox = ThemeManager.CreateComboBox(Array.Empty<string>());
		yColumnComboBox = ThemeManager.CreateComboBox(Array.Empty<string>());
		extraColumnComboBox = ThemeManager.CreateComboBox(Array.Empty<string>());
		// One shared handler: changing any of the four column choices re-parses the points.
		EventHandler eventHandler = OnColumnChanged;
		labelColumnComboBox.SelectedIndexChanged += eventHandler;
		xColumnComboBox.SelectedIndexChanged += eventHandler;
		yColumnComboBox.SelectedIndexChanged += eventHandler;
		extraColumnComboBox.SelectedIndexChanged += eventHandler;
		// All five options start checked. LoadSelectedTable overwrites the header option from
		// column detection whenever a table is loaded.
		headerRowCheckBox = CreateOptionCheckBox(ResourceStrings.alc(), true, OnHeaderOptionChanged);
		closePolygonCheckBox = CreateOptionCheckBox(ResourceStrings.alD(), true, OnClosePolygonChanged);
		showLabelsCheckBox = CreateOptionCheckBox(ResourceStrings.ald(), true, OnShowLabelsChanged);
		showLengthsCheckBox = CreateOptionCheckBox(ResourceStrings.alE(), true, OnShowLengthsChanged);
		showAreaCheckBox = CreateOptionCheckBox(ResourceStrings.ale(), true, OnShowAreaChanged);
		FlowLayoutPanel flowLayoutPanel = new FlowLayoutPanel();
		flowLayoutPanel.Dock = DockStyle.Fill;
		flowLayoutPanel.WrapContents = false;
		flowLayoutPanel.BackColor = ThemeManager.CardBackground();
		FlowLayoutPanel flowLayoutPanel2 = flowLayoutPanel;
		flowLayoutPanel2.Controls.Add(headerRowCheckBox);
		flowLayoutPanel2.Controls.Add(closePolygonCheckBox);
		flowLayoutPanel2.Controls.Add(showLabelsCheckBox);
		flowLayoutPanel2.Controls.Add(showLengthsCheckBox);
		flowLayoutPanel2.Controls.Add(showAreaCheckBox);
		statusLabel = new Label
		{
			Text = ResourceStrings.alF(),
			Dock = DockStyle.Fill,
			Font = ThemeManager.BodyFont,
			ForeColor = ThemeManager.MutedTextColor(),
			TextAlign = ContentAlignment.MiddleLeft
		};
		// Row 0 holds the file path (spanning three columns) and the two source buttons. Row 1
		// holds the table, delimiter, style and scale inputs. Row 2 holds the four column pickers.
		// Row 3 holds the options and the status label.
		value.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.alf(), true), 0, 0);
		value.Controls.Add(filePathTextBox, 1, 0);
		value.SetColumnSpan(filePathTextBox, 3);
		value.Controls.Add(button3, 4, 0);
		value.SetColumnSpan(button3, 2);
		value.Controls.Add(button4, 6, 0);
		value.SetColumnSpan(button4, 2);
		value.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.alG(), true), 0, 1);
		value.Controls.Add(tableComboBox, 1, 1);
		value.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.alg(), true), 2, 1);
		value.Controls.Add(delimiterComboBox, 3, 1);
		value.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.ajo(), true), 4, 1);
		value.Controls.Add(styleComboBox, 5, 1);
		value.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.ajO(), false), 6, 1);
		value.Controls.Add(scaleTextBox, 7, 1);
		value.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.alH(), true), 0, 2);
		value.Controls.Add(labelColumnComboBox, 1, 2);
		value.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.alh(), true), 2, 2);
		value.Controls.Add(xColumnComboBox, 3, 2);
		value.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.alI(), true), 4, 2);
		value.Controls.Add(yColumnComboBox, 5, 2);
		value.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.ali(), false), 6, 2);
		value.Controls.Add(extraColumnComboBox, 7, 2);
		value.Controls.Add(flowLayoutPanel, 0, 3);
		value.SetColumnSpan(flowLayoutPanel, 5);
		value.Controls.Add(statusLabel, 5, 3);
		value.SetColumnSpan(statusLabel, 3);
		TableLayoutPanel tableLayoutPanel3 = new TableLayoutPanel();
		tableLayoutPanel3.Dock = DockStyle.Fill;
		tableLayoutPanel3.ColumnCount = 2;
		tableLayoutPanel3.RowCount = 1;
		tableLayoutPanel3.BackColor = ThemeManager.PageBackground();
		tableLayoutPanel3.Padding = new Padding(0, 4, 0, 4);
		TableLayoutPanel tableLayoutPanel4 = tableLayoutPanel3;
		tableLayoutPanel4.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54f));
		tableLayoutPanel4.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46f));
		tableLayoutPanel4.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		Panel panel6 = new Panel();
		panel6.Dock = DockStyle.Fill;
		panel6.BackColor = ThemeManager.CardBackground();
		panel6.Padding = new Padding(8, 6, 8, 6);
		Panel panel7 = panel6;
		Label label = new Label
		{
			Text = ResourceStrings.alJ(),
			Dock = DockStyle.Top,
			Height = 22,
			Font = ThemeManager.HeadingFont,
			ForeColor = ThemeManager.AccentLight(),
			TextAlign = ContentAlignment.MiddleLeft
		};
		// Users cannot add or delete grid rows directly, so grid row i always corresponds to table
		// row i plus the header offset. MultiSelect is off, so SelectedRows[0] is the only
		// selected row.
		pointsGrid = new DataGridView
		{
			Dock = DockStyle.Fill,
			AllowUserToAddRows = false,
			AllowUserToDeleteRows = false,
			RowHeadersVisible = false,
			SelectionMode = DataGridViewSelectionMode.FullRowSelect,
			MultiSelect = false,
			AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
			BorderStyle = BorderStyle.None,
			EnableHeadersVisualStyles = false
		};
		// Cell edits are written back to the table. Selection changes only repaint the preview, so
		// the selected point is highlighted.
		pointsGrid.CellValueChanged += OnGridCellValueChanged;
		pointsGrid.SelectionChanged += OnGridSelectionChanged;
		FlowLayoutPanel flowLayoutPanel3 = new FlowLayoutPanel();
		flowLayoutPanel3.Dock = DockStyle.Bottom;
		flowLayoutPanel3.Height = 32;
		flowLayoutPanel3.BackColor = ThemeManager.CardBackground();
		flowLayoutPanel3.Padding = new Padding(0, 4, 0, 0);
		FlowLayoutPanel flowLayoutPanel4 = flowLayoutPanel3;
		Button button5 = ThemeManager.CreateButton(ResourceStrings.alj(), ThemeManager.ButtonBackground(), ThemeManager.AccentLight(), false, 25);
		// Fixed widths keep the five reorder buttons on one line of the 32-pixel flow panel.
		button5.Width = 74;
		button5.Click += OnMoveUpClick;
		Button button6 = ThemeManager.CreateButton(ResourceStrings.alK(), ThemeManager.ButtonBackground(), ThemeManager.AccentLight(), false, 25);
		button6.Width = 74;
		button6.Click += OnMoveDownClick;
		Button button7 = ThemeManager.CreateButton(ResourceStrings.alk(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 25);
		button7.Width = 158;
		button7.Click += OnSortClick;
		Button button8 = ThemeManager.CreateButton(ResourceStrings.alL(), ThemeManager.ButtonBackground(), ThemeManager.DividerColor(), false, 25);
		button8.Width = 68;
		button8.Click += OnReverseClick;
		Button button9 = ThemeManager.CreateButton(ResourceStrings.all(), ThemeManager.ButtonBackground(), ThemeManager.DividerColor(), false, 25);
		button9.Width = 68;
		button9.Click += OnDeleteClick;
		flowLayoutPanel4.Controls.Add(button5);
		flowLayoutPanel4.Controls.Add(button6);
		flowLayoutPanel4.Controls.Add(button7);
		flowLayoutPanel4.Controls.Add(button8);
		flowLayoutPanel4.Controls.Add(button9);
		// The grid is added first, so the heading label (Top) and the button row (Bottom) dock
		// before the grid fills the space between them.
		panel7.Controls.Add(pointsGrid);
		panel7.Controls.Add(label);
		panel7.Controls.Add(flowLayoutPanel4);
		Panel panel8 = new Panel();
		panel8.Dock = DockStyle.Fill;
		panel8.BackColor = ThemeManager.CardBackground();
		panel8.Padding = new Padding(8, 6, 8, 6);
		panel8.Margin = new Padding(8, 0, 0, 0);
		Panel panel9 = panel8;
		Panel panel10 = new Panel();
		panel10.Dock = DockStyle.Top;
		panel10.Height = 28;
		panel10.BackColor = ThemeManager.CardBackground();
		Panel panel11 = panel10;
		// The three buttons dock to the right in reverse order of addition. The reset button added
		// last sits at the far right, and the zoom label fills the remaining width on the left.
		Button button10 = ThemeManager.CreateButton(ResourceStrings.alM(), ThemeManager.ButtonBackground(), ThemeManager.AccentLight(), false, 24);
		button10.Dock = DockStyle.Right;
		button10.Width = 62;
		button10.Click += OnResetZoomClick;
		Button button11 = ThemeManager.CreateButton(ResourceStrings.aiG(), ThemeManager.ButtonBackground(), ThemeManager.DividerColor(), false, 24);
		button11.Dock = DockStyle.Right;
		button11.Width = 28;
		button11.Click += OnZoomInClick;
		Button button12 = ThemeManager.CreateButton(ResourceStrings.cA(), ThemeManager.ButtonBackground(), ThemeManager.DividerColor(), false, 24);
		button12.Dock = DockStyle.Right;
		button12.Width = 28;
		button12.Click += OnZoomOutClick;
		zoomLabel = new Label
		{
			Text = ResourceStrings.alm(),
			Dock = DockStyle.Fill,
			Font = ThemeManager.HeadingFont,
			ForeColor = ThemeManager.AccentLight(),
			TextAlign = ContentAlignment.MiddleLeft
		};
		panel11.Controls.Add(zoomLabel);
		panel11.Controls.Add(button12);
		panel11.Controls.Add(button11);
		panel11.Controls.Add(button10);
		// This background colour matches the colour OnPreviewPaint clears to, so a resize before
		// the next paint shows no seam.
		previewPanel = new DoubleBufferedPanel
		{
			Dock = DockStyle.Fill,
			BackColor = Color.FromArgb(248, 250, 252),
			Cursor = Cursors.Hand
		};
		previewPanel.Paint += OnPreviewPaint;
		previewPanel.MouseWheel += OnPreviewMouseWheel;
		previewPanel.MouseDown += OnPreviewMouseDown;
		previewPanel.MouseMove += OnPreviewMouseMove;
		previewPanel.MouseUp += OnPreviewMouseUp;
		summaryLabel = new Label
		{
			Text = ResourceStrings.alN(),
			Dock = DockStyle.Bottom,
			Height = 26,
			Font = ThemeManager.ButtonFont,
			ForeColor = ThemeManager.SecondaryTextColor(),
			TextAlign = ContentAlignment.MiddleLeft
		};
		panel9.Controls.Add(previewPanel);
		panel9.Controls.Add(panel11);
		// The preview fills the space between the zoom toolbar at the top and the summary label at
		// the bottom.
		panel9.Controls.Add(summaryLabel);
		tableLayoutPanel4.Controls.Add(panel7, 0, 0);
		tableLayoutPanel4.Controls.Add(panel9, 1, 0);
		panel2.Controls.Add(tableLayoutPanel4);
		panel2.Controls.Add(panel5);
		panel2.Controls.Add(panel4);
		// The grid gets its initial colours here, using the style text chosen at index 0.
		ApplyGridTheme(pointsGrid, styleComboBox.Text);
		return panel2;
	}

	/// <summary>
	/// Applies the theme colours to a grid and picks the header colour by searching the style name,
	/// ignoring case. The searches run in order: ResourceStrings.KW(), then KX(), then Kx(), and
	/// the first match wins. A name with none of them gets the default navy. For example, a name
	/// containing KX() but not KW() gets (30, 58, 138). A null or disposed grid is skipped, so
	/// theme callbacks after close do nothing.
	/// </summary>
	private void ApplyGridTheme(DataGridView grid, string styleName)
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
		// A null style name, as OnThemeChanged may pass before styleComboBox exists, falls back to
		// ResourceStrings.Fh() so the searches do not run on null.
		string text = styleName ?? ResourceStrings.Fh();
		Color backColor = (StringExtensions.ContainsWithComparison(text, ResourceStrings.KW(), StringComparison.OrdinalIgnoreCase) ? Color.FromArgb(20, 83, 45) : ((!StringExtensions.ContainsWithComparison(text, ResourceStrings.KX(), StringComparison.OrdinalIgnoreCase)) ? ((!StringExtensions.ContainsWithComparison(text, ResourceStrings.Kx(), StringComparison.OrdinalIgnoreCase)) ? Color.FromArgb(12, 42, 92) : Color.FromArgb(31, 41, 55)) : Color.FromArgb(30, 58, 138)));
		grid.ColumnHeadersDefaultCellStyle.BackColor = backColor;
		grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
		grid.ColumnHeadersDefaultCellStyle.Font = ThemeManager.ButtonFont;
		grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
		grid.ColumnHeadersHeight = 26;
	}

	/// <summary>
	/// Maps the delimiter combo position to the string passed to TableIO.ReadTables. Index 0, no
	/// selection and a missing combo box all fall through to the default ResourceStrings.Dj().
	/// </summary>
	private string GetDelimiter()
	{
		return (delimiterComboBox?.SelectedIndex ?? 0) switch
		{
			1 => ResourceStrings.Lu(), 
			2 => ResourceStrings.kA(), 
			3 => ResourceStrings.LV(), 
			4 => ResourceStrings.Lv(), 
			5 => ResourceStrings.K(), 
			_ => ResourceStrings.Dj(), 
		};
	}

	/// <summary>
	/// Returns the table matching the table combo selection. It returns null when nothing is
	/// selected or when the index is at or beyond tables.Count, for example while only the
	/// placeholder item is present.
	/// </summary>
	private RowBuffer GetSelectedTable()
	{
		int num = tableComboBox?.SelectedIndex ?? (-1);
		if (num < 0 || num >= tables.Count)
		{
			return null;
		}
		return tables[num];
	}

	/// <summary>
	/// Lets the user choose a source file, then loads it with the summary dialog enabled.
	/// Cancelling leaves the path and the tables unchanged.
	/// </summary>
	private void BrowseForFile()
	{
		using OpenFileDialog openFileDialog = new OpenFileDialog();
		openFileDialog.Title = ResourceStrings.aln();
		openFileDialog.Filter = ResourceStrings.alO();
		if (openFileDialog.ShowDialog(this) == DialogResult.OK)
		{
			sourceFilePath = openFileDialog.FileName;
			filePathTextBox.Text = sourceFilePath;
			LoadFile(true);
		}
	}

	/// <summary>
	/// Reads every table from sourceFilePath with the current delimiter, refills the table list,
	/// reports in the status label and loads the first table. A missing or blank path returns
	/// without changing anything. Any exception, whether from reading or from loading the table, is
	/// shown in the status label instead of escaping.
	/// </summary>
	private void LoadFile(bool showSummary = false)
	{
		if (string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
		{
			return;
		}
		try
		{
			// If ReadTables throws, this assignment never runs, so the previous tables list stays
			// in place.
			tables = TableIO.ReadTables(sourceFilePath, GetDelimiter());
			PopulateTableList();
			// With zero tables, only the status label is set. LoadSelectedTable is not called, so
			// the grid and the points are not rebuilt here.
			if (tables.Count == 0)
			{
				statusLabel.Text = ResourceStrings.alo();
				statusLabel.ForeColor = ThemeManager.DangerColor;
				return;
			}
			// Lists the table names, each wrapped in ResourceStrings.EG(), joined for the
			// multi-table status text and summary dialog.
			string text = string.Join(ResourceStrings.aS(), tables.Select((RowBuffer t) => ResourceStrings.EG() + t.GetText() + ResourceStrings.EG()));
			if (tables.Count > 1)
			{
				statusLabel.Text = string.Format(ResourceStrings.alP(), tables.Count, text);
				statusLabel.ForeColor = ThemeManager.GreenColor();
				// The summary dialog appears only when showSummary is set, which BrowseForFile
				// does. Delimiter-driven reloads update only the status label.
				if (showSummary)
				{
					InfoDialog.Show(ResourceStrings.alp(), string.Format(ResourceStrings.alQ(), tables.Count, Path.GetFileName(sourceFilePath)), ResourceStrings.alq() + text + ResourceStrings.alR(), null, ExportFormat.Csv);
				}
			}
			else
			{
				RowBuffer table = tables[0];
				// The widest row gives the column count reported for a single table. It is 0 when
				// the table has no rows, because Max would throw on an empty list.
				int num = ((table.GetRows().Count > 0) ? table.GetRows().Max((string[] r) => r.Length) : 0);
				statusLabel.Text = string.Format(ResourceStrings.alr(), table.GetText(), table.GetRows().Count, num);
				statusLabel.ForeColor = ThemeManager.GreenColor();
			}
			// PopulateTableList has already selected index 0 with events suppressed, so the table
			// is loaded explicitly here, once.
			LoadSelectedTable();
		}
		catch (Exception ex)
		{
			statusLabel.Text = ResourceStrings.alS() + ex.Message;
			statusLabel.ForeColor = ThemeManager.DangerColor;
		}
	}

	/// <summary>
	/// Rebuilds the table combo box from tables. Each item shows the 1-based position, the table
	/// text and the row count. Events stay suppressed so that selecting item 0 does not trigger
	/// OnTableSelected; callers then call LoadSelectedTable themselves. The finally block clears
	/// the flag even if formatting throws.
	/// </summary>
	private void PopulateTableList()
	{
		suppressEvents = true;
		try
		{
			tableComboBox.Items.Clear();
			for (int i = 0; i < tables.Count; i++)
			{
				RowBuffer table = tables[i];
				tableComboBox.Items.Add(string.Format(ResourceStrings.als(), i + 1, table.GetText(), table.GetRows().Count));
			}
			if (tableComboBox.Items.Count > 0)
			{
				tableComboBox.SelectedIndex = 0;
			}
		}
		finally
		{
			suppressEvents = false;
		}
	}

	/// <summary>
	/// Sets the column pickers and the header option from TableIO.DetectColumnMap, resets zoom and
	/// pan, rebuilds the grid and re-parses the points. A missing or empty table clears the grid
	/// and the points instead. The pickers are filled with events suppressed, so RefreshPoints runs
	/// once at the end instead of once per picker.
	/// </summary>
	private void LoadSelectedTable()
	{
		RowBuffer table = GetSelectedTable();
		if (table == null || table.GetRows().Count == 0)
		{
			pointsGrid.Columns.Clear();
			pointsGrid.Rows.Clear();
			points.Clear();
			previewPanel.Invalidate();
			return;
		}
		// Detection returns the label, X, Y and extra column indexes and the number of header rows
		// found.
		var (labelIndex, xIndex, yIndex, extraIndex, headerRows) = TableIO.DetectColumnMap(table);
		int maxColumns = table.GetRows().Max((string[] r) => r.Length);
		suppressEvents = true;
		try
		{
			// Setting the check box with events suppressed keeps OnHeaderOptionChanged from
			// rebuilding the grid before the pickers are filled.
			headerRowCheckBox.Checked = headerRows > 0;
			FillColumnComboBox(labelColumnComboBox, true, labelIndex);
			FillColumnComboBox(xColumnComboBox, false, xIndex);
			FillColumnComboBox(yColumnComboBox, false, yIndex);
			FillColumnComboBox(extraColumnComboBox, true, extraIndex);
		}
		finally
		{
			suppressEvents = false;
		}
		// A newly loaded table starts at zoom 1 with no pan, so it fits the preview.
		zoom = 1.0;
		panX = 0f;
		panY = 0f;
		UpdateZoomLabel();
		PopulateGrid();
		RefreshPoints();

		// Fills one picker with an entry per column, up to the widest row. Entries use the
		// first-row header names when detection found a header row, and a generated name
		// otherwise. It then selects the detected column. When allowNone is true, entry 0 means
		// "none", so a detected index of -1 selects entry 0 and index 2 selects entry 3. When
		// allowNone is false, the index is passed through Utilities.Clamp with bounds 0 and
		// Items.Count − 1.
		void FillColumnComboBox(ComboBox comboBox, bool allowNone, int selectedColumn)
		{
			comboBox.Items.Clear();
			if (allowNone)
			{
				comboBox.Items.Add(ResourceStrings.aMK());
			}
			for (int i = 0; i < maxColumns; i++)
			{
				// Header names come from the detected header count, not from the check box. Cells
				// past the end of a short first row, or blank cells, fall back to the generated
				// name.
				string text = ((headerRows > 0 && i < table.GetRows()[0].Length && !string.IsNullOrWhiteSpace(table.GetRows()[0][i])) ? table.GetRows()[0][i] : string.Format(ResourceStrings.alT(), i + 1));
				if (text.Length > 14)
				{
					// Names are cut to 14 characters so the narrow picker columns stay readable.
					text = text.Substring(0, 14);
				}
				comboBox.Items.Add(string.Format(ResourceStrings.aMk(), i + 1, text));
			}
			int index = ((!allowNone) ? Utilities.Clamp(selectedColumn, 0, Math.Max(0, comboBox.Items.Count - 1)) : ((selectedColumn >= 0) ? (selectedColumn + 1) : 0));
			// The range check stops an out-of-range index from being assigned to SelectedIndex.
			if (index >= 0 && index < comboBox.Items.Count)
			{
				comboBox.SelectedIndex = index;
			}
		}
	}

	/// <summary>
	/// Rebuilds the grid columns and rows from the selected table with populatingGrid set, so the
	/// resulting CellValueChanged events are ignored. There is one column per column of the widest
	/// row. The first row becomes the headers only when the header option is checked and the table
	/// has more than one row.
	/// </summary>
	private void PopulateGrid()
	{
		RowBuffer table = GetSelectedTable();
		populatingGrid = true;
		try
		{
			pointsGrid.Columns.Clear();
			pointsGrid.Rows.Clear();
			if (table == null || table.GetRows().Count == 0)
			{
				return;
			}
			int num = table.GetRows().Max((string[] r) => r.Length);
			// A single-row table never treats its row as a header, so at least one data row stays
			// visible.
			bool flag = headerRowCheckBox.Checked && table.GetRows().Count > 1;
			for (int i = 0; i < num; i++)
			{
				string text = (flag && i < table.GetRows()[0].Length && !string.IsNullOrWhiteSpace(table.GetRows()[0][i])) ? table.GetRows()[0][i] : string.Format(ResourceStrings.alT(), i + 1);
				pointsGrid.Columns.Add(string.Format(ResourceStrings.aKc(), i), text);
			}
			int num2 = (flag ? 1 : 0);
			// At most 500 data rows are shown. With a header and 1,200 rows, num3 is min(1200,
			// 501) = 501, so table rows 1 to 500 appear. SyncGridToTable keeps the rest.
			int num3 = Math.Min(table.GetRows().Count, num2 + 500);
			for (int j = num2; j < num3; j++)
			{
				object[] array = new object[num];
				for (int k = 0; k < num; k++)
				{
					// Short rows are padded with ResourceStrings.C(), so every grid row has the
					// same number of cells.
					array[k] = ((k < table.GetRows()[j].Length) ? table.GetRows()[j][k] : ResourceStrings.C());
				}
				pointsGrid.Rows.Add(array);
			}
		}
		finally
		{
			populatingGrid = false;
		}
	}

	/// <summary>
	/// Rebuilds the table's rows from the grid after an edit. The header row, when used, comes from
	/// the column header text, and the data rows come from the trimmed cell values. Rows beyond the
	/// 500-row display cap are copied back unchanged. For example, with a header, 1,200 rows and
	/// 500 grid rows, m starts at 501 and appends rows 501 to 1199. Displayed rows are rewritten to
	/// the grid's column count.
	/// </summary>
	private void SyncGridToTable()
	{
		RowBuffer table = GetSelectedTable();
		if (table == null)
		{
			return;
		}
		bool flag = headerRowCheckBox.Checked && table.GetRows().Count > 1;
		int count = pointsGrid.Columns.Count;
		List<string[]> list = new List<string[]>();
		if (flag)
		{
			string[] array = new string[count];
			for (int i = 0; i < count; i++)
			{
				// A null header text falls back to the generated column name, so the rewritten
				// header row has no null entries.
				array[i] = pointsGrid.Columns[i].HeaderText ?? string.Format(ResourceStrings.alT(), i + 1);
			}
			list.Add(array);
		}
		for (int j = 0; j < pointsGrid.Rows.Count; j++)
		{
			string[] array2 = new string[count];
			for (int k = 0; k < count; k++)
			{
				array2[k] = (pointsGrid.Rows[j].Cells[k].Value?.ToString() ?? ResourceStrings.C()).Trim();
			}
			list.Add(array2);
		}
		for (int m = (flag ? 1 : 0) + pointsGrid.Rows.Count; m < table.GetRows().Count; m++)
		{
			list.Add(table.GetRows()[m]);
		}
		table.SetRows(list);
	}

	/// <summary>
	/// Swaps the selected data row with its neighbour at the given offset (-1 for up, +1 for down)
	/// in the list returned by GetRows. It then rebuilds the grid and reselects the moved row. The
	/// header offset maps grid positions to table positions: with a header and grid row 3 selected,
	/// moving up swaps table rows 4 and 3. Moves past either end do nothing.
	/// </summary>
	private void MoveSelectedRow(int offset)
	{
		RowBuffer table = GetSelectedTable();
		if (table == null || pointsGrid.SelectedRows.Count == 0)
		{
			return;
		}
		int index = pointsGrid.SelectedRows[0].Index;
		int num = index + offset;
		if (num >= 0 && num < pointsGrid.Rows.Count)
		{
			int num2 = ((headerRowCheckBox.Checked && table.GetRows().Count > 1) ? 1 : 0);
			int num3 = index + num2;
			int num4 = num + num2;
			if (num3 >= 0 && num3 < table.GetRows().Count && num4 >= 0 && num4 < table.GetRows().Count)
			{
				List<string[]> rows = table.GetRows();
				string[] moved = rows[num3];
				rows[num3] = rows[num4];
				rows[num4] = moved;
				// Rebuilding the grid loses the selection, so the moved row is selected again and
				// made current. That keeps repeated clicks moving the same row and lets the
				// preview highlight it.
				PopulateGrid();
				if (num >= 0 && num < pointsGrid.Rows.Count)
				{
					pointsGrid.ClearSelection();
					pointsGrid.Rows[num].Selected = true;
					pointsGrid.CurrentCell = pointsGrid.Rows[num].Cells[0];
				}
				RefreshPoints();
			}
		}
	}

	/// <summary>
	/// Reverses the data rows in place, leaving a header row first. It needs at least two data
	/// rows. For example, five rows with a header call Reverse(1, 4).
	/// </summary>
	private void ReverseRows()
	{
		RowBuffer table = GetSelectedTable();
		if (table != null)
		{
			int num = ((headerRowCheckBox.Checked && table.GetRows().Count > 1) ? 1 : 0);
			if (table.GetRows().Count - num >= 2)
			{
				table.GetRows().Reverse(num, table.GetRows().Count - num);
				PopulateGrid();
				RefreshPoints();
			}
		}
	}

	/// <summary>
	/// Removes the table row behind the selected grid row, using the same header offset as the
	/// move. The grid and the points are then rebuilt from the shortened table.
	/// </summary>
	private void DeleteSelectedRow()
	{
		RowBuffer table = GetSelectedTable();
		if (table == null || pointsGrid.SelectedRows.Count == 0)
		{
			return;
		}
		int index = pointsGrid.SelectedRows[0].Index;
		bool flag = headerRowCheckBox.Checked && table.GetRows().Count > 1;
		int num = index + (flag ? 1 : 0);
		if (num >= 0 && num < table.GetRows().Count)
		{
			table.GetRows().RemoveAt(num);
			PopulateGrid();
			RefreshPoints();
		}
	}

	/// <summary>
	/// Reorders data rows around their centroid. Rows whose X and Y cells both parse are sorted by
	/// descending angle from the centroid, which is clockwise with Y up. The sorted list is then
	/// rotated to start at the point with the largest (y − cy) − (x − cx), the upper-left-most
	/// point. Rows that fail to parse keep their relative order and move after the sorted ones. A
	/// header row stays first.
	/// </summary>
	private void SortRowsByAngle()
	{
		RowBuffer table = GetSelectedTable();
		if (table == null)
		{
			return;
		}
		bool flag = headerRowCheckBox.Checked && table.GetRows().Count > 1;
		int num = (flag ? 1 : 0);
		// The X and Y pickers have no "none" entry, so their selected indexes are used directly as
		// column indexes.
		int num2 = xColumnComboBox.SelectedIndex;
		int num3 = yColumnComboBox.SelectedIndex;
		if (num2 < 0 || num3 < 0 || table.GetRows().Count - num < 3)
		{
			return;
		}
		List<(string[] source, double x, double y)> list = new List<(string[] source, double x, double y)>();
		List<string[]> list2 = new List<string[]>();
		for (int i = num; i < table.GetRows().Count; i++)
		{
			string[] array = table.GetRows()[i];
			if (num2 < array.Length && num3 < array.Length)
			{
				double result;
				// Each value is trimmed and ResourceStrings.kA() is replaced with
				// ResourceStrings.LR() before parsing with the invariant culture.
				if (double.TryParse((array[num2] ?? ResourceStrings.C()).Trim().Replace(ResourceStrings.kA(), ResourceStrings.LR()), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				{
					double result2;
					if (double.TryParse((array[num3] ?? ResourceStrings.C()).Trim().Replace(ResourceStrings.kA(), ResourceStrings.LR()), NumberStyles.Float, CultureInfo.InvariantCulture, out result2))
					{
						list.Add((array, result, result2));
						continue;
					}
				}
			}
			list2.Add(array);
		}
		// Fewer than three parsed points leaves the table unchanged, even if it has enough rows.
		if (list.Count < 3)
		{
			return;
		}
		double centroidX = list.Average(((string[] source, double x, double y) p) => p.x);
		double centroidY = list.Average(((string[] source, double x, double y) p) => p.y);
		// Comparing b's angle to a's angle sorts from highest to lowest. For the square (0,0),
		// (10,0), (10,10), (0,10) with centroid (5,5), the angles are 135°, 45°, −45° and −135°,
		// giving (0,10), (10,10), (10,0), (0,0).
		list.Sort((a, b) => Math.Atan2(b.y - centroidY, b.x - centroidX).CompareTo(Math.Atan2(a.y - centroidY, a.x - centroidX)));
		int num4 = 0;
		double num5 = double.MinValue;
		for (int j = 0; j < list.Count; j++)
		{
			// The score is highest for points up and to the left. In the square above, the scores
			// are 10 for (0,10), 0 for (10,10) and (0,0), and −10 for (10,0), so the order starts
			// at (0,10). On ties, the first point in sorted order wins because the comparison is
			// strict.
			double num6 = list[j].y - centroidY - (list[j].x - centroidX);
			if (num6 > num5)
			{
				num5 = num6;
				num4 = j;
			}
		}
		List<string[]> list3 = new List<string[]>();
		if (flag)
		{
			list3.Add(table.GetRows()[0]);
		}
		for (int k = 0; k < list.Count; k++)
		{
			// The modulo wraps the rotation. If the start index is 2 of 4, the order taken is 2,
			// 3, 0, 1.
			list3.Add(list[(num4 + k) % list.Count].source);
		}
		list3.AddRange(list2);
		table.SetRows(list3);
		PopulateGrid();
		RefreshPoints();
	}

	/// <summary>
	/// Shows the zoom as a percentage. A zoom of 1.3 is passed as 130.
	/// </summary>
	private void UpdateZoomLabel()
	{
		if (zoomLabel != null)
		{
			zoomLabel.Text = string.Format(ResourceStrings.alt(), zoom * 100.0);
		}
	}

	/// <summary>
	/// Parses the selected table into points and updates the summary label and the preview. The
	/// label and extra picker indexes are reduced by 1 to skip their "none" entry. One header row
	/// is skipped when the option is checked and the table has more than one row. With fewer than
	/// two points, a short message replaces the measurements.
	/// </summary>
	private void RefreshPoints()
	{
		RowBuffer table = GetSelectedTable();
		if (table == null || table.GetRows().Count == 0)
		{
			points.Clear();
			summaryLabel.Text = ResourceStrings.alN();
			previewPanel.Invalidate();
			return;
		}
		points = TableIO.ReadPointRows(table, labelColumnComboBox.SelectedIndex - 1, xColumnComboBox.SelectedIndex, yColumnComboBox.SelectedIndex, extraColumnComboBox.SelectedIndex - 1, (!headerRowCheckBox.Checked || table.GetRows().Count <= 1) ? 0 : 1);
		if (points.Count < 2)
		{
			summaryLabel.Text = ResourceStrings.alU();
		}
		else
		{
			GeometryEntry metrics = PlotHelpers.ParsePreview(points, closePolygonCheckBox.Checked);
			// PlotHelpers.BuildPathMetrics builds the metrics using the close-polygon option. Its
			// a() result chooses the format. The format with more fields also receives Length()
			// divided by 10000.
			summaryLabel.Text = ((!metrics.IsClosed()) ? string.Format(ResourceStrings.alu(), points.Count, metrics.Radius()) : string.Format(ResourceStrings.alV(), points.Count, metrics.Length(), metrics.Length() / 10000.0, metrics.Radius()));
		}
		previewPanel.Invalidate();
	}

	/// <summary>
	/// Paints the preview. It draws a light grid every 28 pixels starting at 24, then fits the
	/// points' bounding box into the panel, less a 34-pixel margin, with one uniform scale,
	/// multiplied by zoom, centred and shifted by the pan. Y is flipped so larger GetHeight values
	/// appear higher. Example: a 400×300 panel with points spanning 100×50 gives min(332/100,
	/// 232/50) = 3.32. At zoom 1, offsetX is (400 − 332)/2 = 34 and offsetY is (300 − 166)/2 = 67.
	/// </summary>
	private void OnPreviewPaint(object sender, PaintEventArgs e)
	{
		Graphics graphics = e.Graphics;
		graphics.SmoothingMode = SmoothingMode.AntiAlias;
		graphics.Clear(Color.FromArgb(248, 250, 252));
		using (Pen pen = new Pen(Color.FromArgb(226, 232, 240), 1f))
		{
			for (int i = 24; i < previewPanel.Width; i += 28)
			{
				graphics.DrawLine(pen, i, 0, i, previewPanel.Height);
			}
			for (int j = 24; j < previewPanel.Height; j += 28)
			{
				graphics.DrawLine(pen, 0, j, previewPanel.Width, j);
			}
		}
		// With fewer than two points, only a centred message is drawn.
		if (points.Count < 2)
		{
			using Font font = new Font(ResourceStrings.ID(), 9.8f, FontStyle.Bold);
			using SolidBrush brush = new SolidBrush(Color.FromArgb(100, 116, 139));
			using StringFormat format = new StringFormat
			{
				Alignment = StringAlignment.Center,
				LineAlignment = StringAlignment.Center
			};
			graphics.DrawString(ResourceStrings.alv(), font, brush, previewPanel.ClientRectangle, format);
		}
		else
		{
			double minX = points.Min((Frame p) => p.GetWidth());
			double maxX = points.Max((Frame p) => p.GetWidth());
			double minY = points.Min((Frame p) => p.GetHeight());
			double maxY = points.Max((Frame p) => p.GetHeight());
			// The 0.001 floor keeps the scale finite when every point shares the same X or the
			// same Y.
			double rangeX = Math.Max(0.001, maxX - minX);
			double rangeY = Math.Max(0.001, maxY - minY);
			float margin = 34f;
			// The 40-pixel minimum keeps the fit area positive in a very small panel.
			float width = Math.Max(40f, (float)previewPanel.Width - 2f * margin);
			float height = Math.Max(40f, (float)previewPanel.Height - 2f * margin);
			float fitScale = (float)Math.Min((double)width / rangeX, (double)height / rangeY);
			float scale = fitScale * (float)zoom;
			float offsetX = ((float)previewPanel.Width - (float)rangeX * scale) * 0.5f + panX;
			float offsetY = ((float)previewPanel.Height - (float)rangeY * scale) * 0.5f - panY;
			PointF[] screenPoints = points.Select((Frame p) => new PointF(offsetX + (float)((p.GetWidth() - minX) * (double)scale), (float)previewPanel.Height - (offsetY + (float)((p.GetHeight() - minY) * (double)scale)))).ToArray();
			// A closed outline needs at least three vertices. With two points, the option falls
			// back to a single open line.
			bool closed = closePolygonCheckBox.Checked && screenPoints.Length >= 3;
			if (closed)
			{
				using SolidBrush brush2 = new SolidBrush(Color.FromArgb(40, 14, 116, 194));
				graphics.FillPolygon(brush2, screenPoints);
			}
			using (Pen pen2 = new Pen(Color.FromArgb(12, 42, 92), 2.2f))
			{
				if (closed)
				{
					graphics.DrawPolygon(pen2, screenPoints);
				}
				else
				{
					graphics.DrawLines(pen2, screenPoints);
				}
			}
			// A closed outline has as many edges as points, and the modulo below supplies the
			// closing edge from the last point to the first. An open path has one edge fewer.
			int edgeCount = (closed ? screenPoints.Length : (screenPoints.Length - 1));
			using Font font2 = new Font(ResourceStrings.ID(), 7.8f, FontStyle.Regular);
			using SolidBrush brush3 = new SolidBrush(Color.FromArgb(30, 64, 175));
			for (int k = 0; k < edgeCount; k++)
			{
				PointF edgeStart = screenPoints[k];
				PointF edgeEnd = screenPoints[(k + 1) % screenPoints.Length];
				float dx = edgeEnd.X - edgeStart.X;
				float dy = edgeEnd.Y - edgeStart.Y;
				// Edge lengths are shown only when the edge is longer than 30 screen pixels, to
				// avoid crowding. The number itself comes from the model coordinates, so zooming
				// changes where it appears but not its value.
				if (Math.Sqrt(dx * dx + dy * dy) > 30.0 && showLengthsCheckBox.Checked)
				{
					Frame start = points[k];
					Frame end = points[(k + 1) % points.Count];
					double edgeLength = Math.Sqrt((end.GetWidth() - start.GetWidth()) * (end.GetWidth() - start.GetWidth()) + (end.GetHeight() - start.GetHeight()) * (end.GetHeight() - start.GetHeight()));
					graphics.DrawString(string.Format(ResourceStrings.mI(), edgeLength), font2, brush3, (edgeStart.X + edgeEnd.X) * 0.5f - 16f, (edgeStart.Y + edgeEnd.Y) * 0.5f - 8f);
				}
			}
			// The selected grid row's index is used as the point index to highlight. It is -1 when
			// no row is selected, so no point is highlighted.
			int selectedIndex = ((pointsGrid.SelectedRows.Count > 0) ? pointsGrid.SelectedRows[0].Index : (-1));
			using Font font3 = new Font(ResourceStrings.ID(), 8.5f, FontStyle.Bold);
			using SolidBrush brush4 = new SolidBrush(Color.FromArgb(185, 28, 28));
			for (int l = 0; l < screenPoints.Length; l++)
			{
				PointF vertex = screenPoints[l];
				bool selected = l == selectedIndex;
				// The selected point gets a larger dot in amber. The first point is green, and all
				// others are red.
				float dotRadius = ((l == selectedIndex) ? 5.5f : 4f);
				using SolidBrush brush5 = new SolidBrush((selected ? Color.FromArgb(245, 158, 11) : ((l == 0) ? Color.FromArgb(22, 163, 74) : Color.FromArgb(220, 38, 38))));
				graphics.FillEllipse(brush5, vertex.X - dotRadius, vertex.Y - dotRadius, dotRadius * 2f, dotRadius * 2f);
				graphics.DrawEllipse(Pens.White, vertex.X - dotRadius, vertex.Y - dotRadius, dotRadius * 2f, dotRadius * 2f);
				if (showLabelsCheckBox.Checked)
				{
					graphics.DrawString(points[l].GetLabel(), font3, (l == 0) ? Brushes.DarkGreen : brush4, vertex.X + 6f, vertex.Y - 12f);
				}
			}
			// The area label needs a closed outline and the area option. Its metrics are rebuilt
			// with closing forced on, and it is centred on the mean screen position of the
			// vertices.
			if (closed && showAreaCheckBox.Checked)
			{
				GeometryEntry metrics = PlotHelpers.ParsePreview(points, true);
				float x = screenPoints.Average((PointF p) => p.X);
				float y = screenPoints.Average((PointF p) => p.Y);
				using Font font4 = new Font(ResourceStrings.ID(), 8.5f, FontStyle.Bold);
				using SolidBrush brush6 = new SolidBrush(Color.FromArgb(12, 42, 92));
				using StringFormat format2 = new StringFormat
				{
					Alignment = StringAlignment.Center,
					LineAlignment = StringAlignment.Center
				};
				graphics.DrawString(string.Format(ResourceStrings.alW(), metrics.Length(), metrics.Radius()), font4, brush6, x, y, format2);
			}
		}
	}

	/// <summary>
	/// Hides the dialog while TableIO.PickTable works in the drawing. On success, the picked table
	/// replaces all loaded tables as a one-item list, the file path is cleared and the table is
	/// loaded. On failure, the detail is shown unless it is blank or contains
	/// ResourceStrings.ajF(), ignoring case. The finally block shows and refreshes the dialog again
	/// on every exit path, including exceptions.
	/// </summary>
	private void PickTableFromDrawing()
	{
		Hide();
		try
		{
			if (TableIO.PickTable(out var data, out var detail) && data != null)
			{
				// Resetting the source path means LoadFile, and therefore a delimiter change, no
				// longer reloads a file over the picked table.
				sourceFilePath = ResourceStrings.C();
				filePathTextBox.Text = ResourceStrings.alw();
				tables = new List<RowBuffer> { data };
				PopulateTableList();
				statusLabel.Text = detail;
				statusLabel.ForeColor = ThemeManager.GreenColor();
				LoadSelectedTable();
				return;
			}
			if (!string.IsNullOrWhiteSpace(detail) && !StringExtensions.ContainsWithComparison(detail, ResourceStrings.ajF(), StringComparison.OrdinalIgnoreCase))
			{
				InfoDialog.Show(ResourceStrings.alX(), ResourceStrings.zI(), detail, null, ExportFormat.Json);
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
	/// Draws the current points into the drawing and, only if that succeeds, plots them through
	/// PlotHelpers.PlotPointsToPdf. The non-blank details from both steps are combined into one
	/// message. The result counts as success only when both steps succeed. Fewer than two points
	/// shows a message without hiding the dialog.
	/// </summary>
	private void DrawPoints()
	{
		if (points.Count < 2)
		{
			InfoDialog.Show(ResourceStrings.aMa(), ResourceStrings.aMB(), ResourceStrings.aMb(), null, ExportFormat.Json);
			return;
		}
		Hide();
		try
		{
			bool drawn = PlotHelpers.DrawPointsInDrawing(points, closePolygonCheckBox.Checked, showLabelsCheckBox.Checked, showLengthsCheckBox.Checked, showAreaCheckBox.Checked, out var detail);
			string detail2 = ResourceStrings.C();
			// Plotting starts as true so that a successful draw with a successful plot, or a
			// failed draw with no plot attempted, is judged by the combined drawn && plotted value
			// below.
			bool plotted = true;
			if (drawn)
			{
				plotted = PlotHelpers.PlotPointsToPdf(points, closePolygonCheckBox.Checked, ResourceStrings.jU(), styleComboBox?.Text ?? ResourceStrings.Fh(), out detail2);
			}
			string text = string.Join(ResourceStrings.aX(), new string[2] { detail, detail2 }.Where((string s) => !string.IsNullOrWhiteSpace(s)));
			InfoDialog.Show(ResourceStrings.aMa(), (drawn && plotted) ? ResourceStrings.aMC() : ResourceStrings.zI(), text, null, (drawn && plotted) ? ExportFormat.Csv : ExportFormat.Json);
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
	/// Asks for an export path. Format index 1 selects the second filter and extension, and any
	/// other index selects the first. The suggested name is built from the base name, the current
	/// time and the extension through ResourceStrings.aMF(). It returns null when the user cancels,
	/// and every export method stops on that.
	/// </summary>
	private string AskSavePath(string baseName)
	{
		bool flag = formatComboBox.SelectedIndex == 1;
		using SaveFileDialog saveFileDialog = new SaveFileDialog();
		saveFileDialog.Title = ResourceStrings.aMc();
		saveFileDialog.Filter = (flag ? ResourceStrings.aMd() : ResourceStrings.aMD());
		saveFileDialog.DefaultExt = (flag ? ResourceStrings.aMe() : ResourceStrings.aME());
		saveFileDialog.AddExtension = true;
		saveFileDialog.FileName = string.Format(ResourceStrings.aMF(), baseName, DateTime.Now, flag ? ResourceStrings.aMe() : ResourceStrings.aME());
		if (saveFileDialog.ShowDialog() != DialogResult.OK)
		{
			return null;
		}
		return saveFileDialog.FileName;
	}

	/// <summary>
	/// After an export, opens the file with the shell when the export succeeded, the open option is
	/// checked and the file exists. Any launch exception is swallowed so the result dialog still
	/// appears. A failure whose detail is blank or contains ResourceStrings.ajF() shows nothing.
	/// Other results open InfoDialog, and a success passes one (label, path) pair.
	/// </summary>
	private void ReportExportResult(bool success, string title, string path, string detail)
	{
		if (success && openAfterExportCheckBox.Checked && File.Exists(path))
		{
			try
			{
				Process.Start(new ProcessStartInfo(path)
				{
					UseShellExecute = true
				});
			}
			catch
			{
			}
		}
		if (!success && (string.IsNullOrWhiteSpace(detail) || StringExtensions.ContainsWithComparison(detail, ResourceStrings.ajF(), StringComparison.OrdinalIgnoreCase)))
		{
			return;
		}
		InfoDialog.Show(title, success ? Path.GetFileName(path) : ResourceStrings.zI(), detail, success ? new (string, string)[1]
		{
			(ResourceStrings.aMf(), path)
		} : null, success ? ExportFormat.Csv : ExportFormat.Json);
	}

	/// <summary>
	/// Exports tables to the chosen path. The dialog is hidden only when exporting selected tables
	/// rather than all of them, and it is restored in the finally block, so it comes back even if
	/// the export throws.
	/// </summary>
	private void ExportTables(bool allTables)
	{
		string text = AskSavePath(ResourceStrings.aMG());
		if (string.IsNullOrWhiteSpace(text))
		{
			return;
		}
		if (!allTables)
		{
			base.Visible = false;
		}
		try
		{
			// The first out value from TableIO.ExportSelectedTables is not used here. Only the
			// success flag and the detail reach the report.
			bool success = TableIO.ExportSelectedTables(text, allTables, out var _, out var detail);
			ReportExportResult(success, ResourceStrings.aMg(), text, detail);
		}
		finally
		{
			if (!allTables)
			{
				base.Visible = true;
				BringToFront();
				Activate();
				ThemeManager.RefreshFormTheme(this);
			}
		}
	}

	/// <summary>
	/// Exports the entity list with the option check box and a value of
	/// decimalsComboBox.SelectedIndex + 2. As with tables, the dialog is hidden only when exporting
	/// selected entities, and it is restored in the finally block.
	/// </summary>
	private void ExportEntities(bool allEntities)
	{
		string text = AskSavePath(ResourceStrings.aMH());
		if (string.IsNullOrWhiteSpace(text))
		{
			return;
		}
		// The value is read before hiding, from index 0, 1 or 2. That gives 2, 3 or 4 when one of
		// the three entries is selected.
		int num = decimalsComboBox.SelectedIndex + 2;
		if (!allEntities)
		{
			base.Visible = false;
		}
		try
		{
			bool success = TableIO.ExportEntityList(text, allEntities, entityOptionCheckBox.Checked, num, out var _, out var detail);
			ReportExportResult(success, ResourceStrings.aMh(), text, detail);
		}
		finally
		{
			if (!allEntities)
			{
				base.Visible = true;
				BringToFront();
				Activate();
				ThemeManager.RefreshFormTheme(this);
			}
		}
	}

	/// <summary>
	/// Exports areas through TableIO.ExportPolylineAreas with the fixed arguments 2 and 4. The
	/// dialog is always hidden for the call and restored in the finally block.
	/// </summary>
	private void ExportAreas()
	{
		string text = AskSavePath(ResourceStrings.aMI());
		if (string.IsNullOrWhiteSpace(text))
		{
			return;
		}
		base.Visible = false;
		try
		{
			bool success = TableIO.ExportPolylineAreas(text, 2, 4, out var _, out var detail);
			ReportExportResult(success, ResourceStrings.aMi(), text, detail);
		}
		finally
		{
			base.Visible = true;
			BringToFront();
			Activate();
			ThemeManager.RefreshFormTheme(this);
		}
	}

	/// <summary>
	/// Exports text labels. The dialog is always hidden for the call and restored in the finally
	/// block.
	/// </summary>
	private void ExportLabels()
	{
		string text = AskSavePath(ResourceStrings.aMJ());
		if (string.IsNullOrWhiteSpace(text))
		{
			return;
		}
		base.Visible = false;
		try
		{
			bool success = TableIO.ExportTextLabels(text, out var _, out var detail);
			ReportExportResult(success, ResourceStrings.aMj(), text, detail);
		}
		finally
		{
			base.Visible = true;
			BringToFront();
			Activate();
			ThemeManager.RefreshFormTheme(this);
		}
	}

	/// <summary>
	/// Called by ThemeManager after a theme change. It reapplies the active-tab colours and the
	/// grid colours, which depend on the current theme and the style name, and repaints the
	/// preview.
	/// </summary>
	private void OnThemeChanged()
	{
		UpdateTabButtons();
		ApplyGridTheme(pointsGrid, styleComboBox?.Text);
		previewPanel?.Invalidate();
	}

	private void OnExportTabClick(object sender, EventArgs e)
	{
		ShowTab(0);
	}

	private void OnPointsTabClick(object sender, EventArgs e)
	{
		ShowTab(1);
	}

	/// <summary>
	/// Colours a tab button as active (accent background, white text) or inactive. A null button is
	/// ignored.
	/// </summary>
	internal static void SetButtonActive(Button button, bool active)
	{
		if (button != null)
		{
			button.BackColor = (active ? ThemeManager.AccentColor() : ThemeManager.ButtonBackground());
			button.ForeColor = (active ? Color.White : ThemeManager.TextColor());
		}
	}

	private void OnCloseClick(object sender, EventArgs e)
	{
		Close();
	}

	private void OnExportSelectedTablesClick(object sender, EventArgs e)
	{
		ExportTables(false);
	}

	private void OnExportAllTablesClick(object sender, EventArgs e)
	{
		ExportTables(true);
	}

	private void OnExportSelectedEntitiesClick(object sender, EventArgs e)
	{
		ExportEntities(false);
	}

	private void OnExportAllEntitiesClick(object sender, EventArgs e)
	{
		ExportEntities(true);
	}

	private void OnExportAreasClick(object sender, EventArgs e)
	{
		ExportAreas();
	}

	private void OnExportLabelsClick(object sender, EventArgs e)
	{
		ExportLabels();
	}

	private void OnDrawPointsClick(object sender, EventArgs e)
	{
		DrawPoints();
	}

	private void OnClosePointsClick(object sender, EventArgs e)
	{
		Close();
	}

	private void OnBrowseClick(object sender, EventArgs e)
	{
		BrowseForFile();
	}

	private void OnPickTableClick(object sender, EventArgs e)
	{
		PickTableFromDrawing();
	}

	/// <summary>
	/// Loads the newly selected table, unless the change came from PopulateTableList.
	/// </summary>
	private void OnTableSelected(object sender, EventArgs e)
	{
		if (!suppressEvents)
		{
			LoadSelectedTable();
		}
	}

	/// <summary>
	/// Re-reads the source file with the new delimiter and no summary dialog. LoadFile returns at
	/// once when the tables came from the drawing, because the path no longer names a file.
	/// </summary>
	private void OnDelimiterChanged(object sender, EventArgs e)
	{
		if (!suppressEvents)
		{
			LoadFile(false);
		}
	}

	/// <summary>
	/// A style change only re-colours the grid. The style text is read again later by DrawPoints.
	/// </summary>
	private void OnStyleChanged(object sender, EventArgs e)
	{
		ApplyGridTheme(pointsGrid, styleComboBox.Text);
	}

	private void OnColumnChanged(object sender, EventArgs e)
	{
		if (!suppressEvents)
		{
			RefreshPoints();
		}
	}

	/// <summary>
	/// Creates an option check box whose handler runs only while suppressEvents is clear, so
	/// setting the check box from code does not trigger a rebuild.
	/// </summary>
	private CheckBox CreateOptionCheckBox(string text, bool isChecked, Action onChanged)
	{
		CheckBox checkBox = new CheckBox
		{
			Text = text,
			Checked = isChecked,
			AutoSize = true,
			Font = ThemeManager.BodyFont,
			ForeColor = ThemeManager.TextColor(),
			Margin = new Padding(3, 3, 10, 0)
		};
		checkBox.CheckedChanged += delegate
		{
			if (!suppressEvents)
			{
				onChanged();
			}
		};
		return checkBox;
	}

	/// <summary>
	/// Changing the header option changes which row is the header in the grid and which rows are
	/// parsed into points, so both are rebuilt.
	/// </summary>
	private void OnHeaderOptionChanged()
	{
		PopulateGrid();
		RefreshPoints();
	}

	/// <summary>
	/// OnPreviewPaint reads the close-polygon option at paint time, so a repaint is enough.
	/// </summary>
	private void OnClosePolygonChanged()
	{
		previewPanel.Invalidate();
	}

	private void OnShowLabelsChanged()
	{
		previewPanel.Invalidate();
	}

	private void OnShowLengthsChanged()
	{
		previewPanel.Invalidate();
	}

	private void OnShowAreaChanged()
	{
		previewPanel.Invalidate();
	}

	/// <summary>
	/// Writes the edited cell back into the table, then re-parses the points, so the preview and
	/// summary follow the edit. Edits made by PopulateGrid are skipped.
	/// </summary>
	private void OnGridCellValueChanged(object sender, DataGridViewCellEventArgs e)
	{
		if (!populatingGrid)
		{
			SyncGridToTable();
			RefreshPoints();
		}
	}

	private void OnGridSelectionChanged(object sender, EventArgs e)
	{
		previewPanel?.Invalidate();
	}

	private void OnMoveUpClick(object sender, EventArgs e)
	{
		MoveSelectedRow(-1);
	}

	private void OnMoveDownClick(object sender, EventArgs e)
	{
		MoveSelectedRow(1);
	}

	private void OnSortClick(object sender, EventArgs e)
	{
		SortRowsByAngle();
	}

	private void OnReverseClick(object sender, EventArgs e)
	{
		ReverseRows();
	}

	private void OnDeleteClick(object sender, EventArgs e)
	{
		DeleteSelectedRow();
	}

	/// <summary>
	/// Returns the preview to zoom 1 with no pan, the same state LoadSelectedTable sets for a new
	/// table.
	/// </summary>
	private void OnResetZoomClick(object sender, EventArgs e)
	{
		zoom = 1.0;
		panX = 0f;
		panY = 0f;
		UpdateZoomLabel();
		previewPanel.Invalidate();
	}

	private void OnZoomInClick(object sender, EventArgs e)
	{
		// Each click multiplies the zoom by 1.3, capped at 12. From 10, the result is 12 rather
		// than 13.
		zoom = Math.Min(12.0, zoom * 1.3);
		UpdateZoomLabel();
		previewPanel.Invalidate();
	}

	private void OnZoomOutClick(object sender, EventArgs e)
	{
		// Each click divides the zoom by 1.3, with a floor of 0.4.
		zoom = Math.Max(0.4, zoom / 1.3);
		UpdateZoomLabel();
		previewPanel.Invalidate();
	}

	private void OnPreviewMouseWheel(object sender, MouseEventArgs e)
	{
		// Only the sign of the wheel delta matters: each notch scales by 1.2 within 0.4 to 12. Pan
		// is unchanged, so the bounding box stays centred on the panel centre plus the pan offset.
		zoom = ((e.Delta > 0) ? Math.Min(12.0, zoom * 1.2) : Math.Max(0.4, zoom / 1.2));
		UpdateZoomLabel();
		previewPanel.Invalidate();
	}

	private void OnPreviewMouseDown(object sender, MouseEventArgs e)
	{
		// Only the left button starts a drag.
		if (e.Button == MouseButtons.Left)
		{
			dragging = true;
			lastMousePosition = e.Location;
		}
	}

	private void OnPreviewMouseMove(object sender, MouseEventArgs e)
	{
		if (dragging)
		{
			// Pan moves in screen pixels, so one pixel of mouse movement shifts the drawing by one
			// pixel at any zoom.
			panX += e.X - lastMousePosition.X;
			panY += e.Y - lastMousePosition.Y;
			lastMousePosition = e.Location;
			previewPanel.Invalidate();
		}
	}

	private void OnPreviewMouseUp(object sender, MouseEventArgs e)
	{
		// Any button release ends the drag, including a release of a button other than the one
		// that started it.
		dragging = false;
	}
}
