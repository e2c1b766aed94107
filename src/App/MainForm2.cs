/*
 * Hosts two switchable tools in one form: a point editor that keeps boundary vertices in a grid,
 * previews them on a pannable, zoomable canvas and hands them to PlotHelpers to draw, plot or
 * send, and a region previewer that lays a picked drawing region onto a virtual sheet and exports
 * it. The grid is the only store of point data: imports, pastes, reorders and edits all write to
 * it, and ReadRows re-parses it whenever lengths, metrics or the canvas are needed. The _updating
 * flag brackets code-driven grid writes so CellValueChanged does not re-enter Recalculate. In the
 * previewer, BuildMapperOptions turns the controls into a fresh Options object on each use,
 * OnMapperPaint records the fit and DPI scales it computes, and the zoom methods read those
 * recorded values back, so zoom maths depends on an earlier paint.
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

namespace App
{
    public sealed class MainForm2 : Form
    {
        private Button btnModeArea;
        private Button btnModeMapper;
        private Panel areaPanel;
        private Panel mapperPanel;
        /// <summary>
        /// 0 shows the point editor and 1 the region previewer; SwitchMode and RefreshModeButtons
        /// compare against exactly these two values.
        /// </summary>
        private int _mode;
        /// <summary>
        /// Path chosen in LoadPointFile; SendToCad checks it still exists on disk before use, and
        /// pasting points leaves it unchanged.
        /// </summary>
        private string _loadedShp = Resources.ResourceStrings.C();
        /// <summary>
        /// Text that ShowSource displays: the imported node's GetKind() value after a file load, or
        /// the raw pasted text after a paste.
        /// </summary>
        private string _geoJson = Resources.ResourceStrings.C();
        private TextBox _path;
        private Label _areaInfo;
        private NumericUpDown _precision;
        private ComboBox _pipeline;
        private DataGridView _grid;
        private Label _metrics;
        private ComboBox _layerMode;
        private ComboBox _outputDist;
        private CheckBox _closePolygon;
        private CheckBox _showVertices;
        private CheckBox _showLengths;
        private CheckBox _showArea;
        /// <summary>
        /// Raised while code writes into the grid so OnGridCellValueChanged skips Recalculate;
        /// without it, the length cells written inside Recalculate would trigger Recalculate again.
        /// </summary>
        private bool _updating;
        private CanvasPanel _canvas;
        private Label _zoomLabel;
        /// <summary>
        /// Multiplier on the fit scale computed in every canvas paint, held between 0.4 and 12 by
        /// the zoom handlers; 1 means the outline fills the canvas minus its padding.
        /// </summary>
        private double _zoom = 1d;
        /// <summary>
        /// Screen-pixel offsets accumulated from left-button drags; OnCanvasPaint adds _panX and
        /// subtracts _panY from a Y-up offset, so the drawing follows the mouse in both directions.
        /// </summary>
        private float _panX;
        private float _panY;
        private bool _panning;
        private Point _lastMouse;
        /// <summary>
        /// Null until SelectRegion succeeds; the preview paint, the info label and the export each
        /// branch on this null.
        /// </summary>
        private Panel2 _mapperShape;
        private Label _mapperStatus;
        private CanvasPanel _mapperCanvas;
        private Label _mapperInfo;
        private ComboBox _paperSize;
        private ComboBox _orientation;
        private ComboBox _scaleMode;
        private ComboBox _marginMode;
        private ComboBox _colorMode;
        private ComboBox _outputMode;
        private CheckBox _drawFrame;
        private CheckBox _openAfterExport;
        private ComboBox _zoomPreset;
        /// <summary>
        /// Chooses between the fit-to-canvas scale and _manualScale; any manual zoom or preset
        /// clears it, while ResetMapperZoom and a newly selected region set it again.
        /// </summary>
        private bool _autoFit = true;
        private double _manualScale = 1d;
        /// <summary>
        /// Starts at 96/25.4 and _fitScale at 1 until OnMapperPaint overwrites both; GetZoomPercent
        /// and ZoomMapper read these last-painted values, so they are only as current as the last
        /// paint.
        /// </summary>
        private float _pixelsPerMm = 3.7795277f;
        private float _fitScale = 1f;
        /// <summary>
        /// Set while code changes _zoomPreset.SelectedIndex so the preset handler does not call
        /// SetMapperScale or ResetMapperZoom back, which would also discard the current pan.
        /// </summary>
        private bool _suppressZoomPreset;
        private float _mapPanX;
        private float _mapPanY;
        private bool _mapperMouseDown;
        private Point _mapperLastMouse;

        public MainForm2()
        {
            Text = Resources.ResourceStrings.aML();
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1020, 725);
            MinimumSize = new Size(880, 660);
            BackColor = ThemeManager.PageBackground();
            ForeColor = ThemeManager.TextColor();
            // Must run before SwitchMode, which reads areaPanel, mapperPanel and _mapperCanvas;
            // starting in mode 0 hides the previewer.
            InitializeComponent();
            SwitchMode(0);
            // Registered after the controls exist because OnThemeChanged touches the grid, the
            // mode buttons and both canvases.
            ThemeManager.RegisterForm(this, OnThemeChanged);
        }

        private void InitializeComponent()
        {
            Panel panel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 60,
                BackColor = ThemeManager.SidebarBackground(),
                Padding = new Padding(14, 7, 14, 5)
            };
            ThemeManager.SetControlRole(panel, Resources.ResourceStrings.Sa());

            Label label = new Label
            {
                Text = Resources.ResourceStrings.aMl(),
                Dock = DockStyle.Top,
                Height = 24,
                Font = ThemeManager.TitleFont,
                ForeColor = ThemeManager.TextColor(),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Label label2 = new Label
            {
                Text = Resources.ResourceStrings.aMM(),
                Dock = DockStyle.Top,
                Height = 19,
                Font = ThemeManager.BodyFont,
                ForeColor = ThemeManager.AccentLight(),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Panel panel2 = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 3,
                BackColor = ThemeManager.AccentLight()
            };
            ThemeManager.SetControlRole(label, Resources.ResourceStrings.agg());
            ThemeManager.SetControlRole(label2, Resources.ResourceStrings.agH());
            ThemeManager.SetControlRole(panel2, Resources.ResourceStrings.agh());

            panel.Controls.Add(label2);
            panel.Controls.Add(label);
            panel.Controls.Add(panel2);

            Panel panel3 = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = ThemeManager.InsetBackground(),
                Padding = new Padding(12, 6, 12, 6)
            };
            TableLayoutPanel panel4 = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = ThemeManager.InsetBackground()
            };
            panel4.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            panel4.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            panel4.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            btnModeArea = ThemeManager.CreateButton(Resources.ResourceStrings.aMm(), ThemeManager.PrimaryDarkColor(), new Color?(ThemeManager.AccentLight()), false, 30);
            btnModeArea.Click += OnAreaModeClick;
            btnModeMapper = ThemeManager.CreateButton(Resources.ResourceStrings.aMN(), ThemeManager.ToolbarBackground(), new Color?(ThemeManager.DividerColor()), false, 30);
            btnModeMapper.Click += OnMapperModeClick;
            panel4.Controls.Add(btnModeArea, 0, 0);
            panel4.Controls.Add(btnModeMapper, 1, 0);
            panel3.Controls.Add(panel4);

            Panel panel5 = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeManager.PageBackground(),
                Padding = new Padding(10, 8, 10, 8)
            };
            areaPanel = BuildAreaPanel();
            mapperPanel = BuildMapperPanel();
            panel5.Controls.Add(mapperPanel);
            panel5.Controls.Add(areaPanel);
            Controls.Add(panel5);
            Controls.Add(panel3);
            Controls.Add(panel);
            ThemeManager.CreateTitleBar(this, true, true, true);
        }

        private void SwitchMode(int mode)
        {
            _mode = mode;
            areaPanel.Visible = (mode == 0);
            mapperPanel.Visible = (mode == 1);
            RefreshModeButtons();
            // Repainting on entry runs OnMapperPaint, which refreshes _fitScale and _pixelsPerMm
            // for the current canvas size before a zoom button reads them.
            if (mode == 1)
            {
                _mapperCanvas.Invalidate();
            }
        }

        private void RefreshModeButtons()
        {
            // Returns for calls made before both buttons exist; this method is also reached from
            // OnThemeChanged.
            if (btnModeArea == null || btnModeMapper == null)
            {
                return;
            }
            // The active mode's button gets the accent background with white text, the other the
            // theme's ordinary button colours.
            btnModeArea.BackColor = ((_mode == 0) ? ThemeManager.AccentColor() : ThemeManager.ButtonBackground());
            btnModeArea.ForeColor = ((_mode == 0) ? Color.White : ThemeManager.TextColor());
            btnModeMapper.BackColor = ((_mode == 1) ? ThemeManager.AccentColor() : ThemeManager.ButtonBackground());
            btnModeMapper.ForeColor = ((_mode == 1) ? Color.White : ThemeManager.TextColor());
        }

        private Panel BuildAreaPanel()
        {
            Panel panel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeManager.PageBackground()
            };
            Panel panel2 = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = ThemeManager.CardBackground(),
                Padding = new Padding(6, 7, 6, 7)
            };
            TableLayoutPanel panel3 = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = ThemeManager.CardBackground()
            };
            panel3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 80f));
            panel3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            panel3.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Button btnCalculate = ThemeManager.CreateButton(Resources.ResourceStrings.aLw(), ThemeManager.SuccessColor(), new Color?(ThemeManager.SuccessLightColor()), true, 36);
            btnCalculate.Click += OnCalculateClick;
            Button btnClose = ThemeManager.CreateButton(Resources.ResourceStrings.agW(), ThemeManager.DangerColor, new Color?(ThemeManager.DangerHoverColor), false, 36);
            btnClose.Click += OnCloseClick;
            panel3.Controls.Add(btnCalculate, 0, 0);
            panel3.Controls.Add(btnClose, 1, 0);
            panel2.Controls.Add(panel3);

            Panel panel4;
            TableLayoutPanel tablePanel;

            // First section: the file row, the pipeline, precision and send row, and a full-width
            // status line, laid out in six columns mixing fixed and percent widths.
            panel4 = ThemeManager.CreateSectionPanel(Resources.ResourceStrings.aMn(), out tablePanel);
            tablePanel.ColumnCount = 6;
            tablePanel.RowCount = 3;
            tablePanel.ColumnStyles.Clear();
            tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96f));
            tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));
            tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58f));
            tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62f));
            tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28f));
            tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24f));
            tablePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            tablePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tablePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            _path = ThemeManager.CreateTextBox(Resources.ResourceStrings.C(), true);
            Utilities.AttachCueBanner(_path, Resources.ResourceStrings.aMO());
            Button btnBrowse = ThemeManager.CreateButton(Resources.ResourceStrings.aMo(), ThemeManager.AccentColor(), new Color?(ThemeManager.AccentLight()), false, 28);
            btnBrowse.Click += OnBrowseClick;
            Button btnPaste = ThemeManager.CreateButton(Resources.ResourceStrings.aMP(), ThemeManager.ButtonBackground(), new Color?(ThemeManager.AccentLight()), false, 28);
            btnPaste.Click += OnPasteClick;
            // Starts with range 1 to 999; LoadPointFile lowers Maximum to the imported node's
            // GetLevel(), never below 1, and SendToCad passes the value on as an int.
            _precision = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 999,
                Value = 1,
                Dock = DockStyle.Fill,
                BackColor = ThemeManager.InputBackground(),
                ForeColor = ThemeManager.TextColor(),
                Font = ThemeManager.InputFont
            };
            _pipeline = ThemeManager.CreateComboBox(new string[]
            {
                Resources.ResourceStrings.aMp(),
                Resources.ResourceStrings.aMQ()
            });
            // Index 0 reaches SendPlotCommand as true and any other index as false.
            _pipeline.SelectedIndex = 0;
            Button btnSend = ThemeManager.CreateButton(Resources.ResourceStrings.aMq(), ThemeManager.AmberColor(), new Color?(ThemeManager.YellowColor()), false, 28);
            btnSend.Click += OnSendClick;
            _areaInfo = new Label
            {
                Text = Resources.ResourceStrings.aMR(),
                Dock = DockStyle.Fill,
                Font = ThemeManager.BodyFont,
                ForeColor = ThemeManager.MutedTextColor(),
                TextAlign = ContentAlignment.MiddleLeft
            };
            tablePanel.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aMr(), true), 0, 0);
            tablePanel.Controls.Add(_path, 1, 0);
            tablePanel.SetColumnSpan(_path, 3);
            tablePanel.Controls.Add(btnBrowse, 4, 0);
            tablePanel.Controls.Add(btnPaste, 5, 0);
            tablePanel.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aMS(), true), 0, 1);
            tablePanel.Controls.Add(_pipeline, 1, 1);
            tablePanel.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aMs(), true), 2, 1);
            tablePanel.Controls.Add(_precision, 3, 1);
            tablePanel.Controls.Add(btnSend, 4, 1);
            tablePanel.SetColumnSpan(btnSend, 2);
            tablePanel.Controls.Add(_areaInfo, 0, 2);
            tablePanel.SetColumnSpan(_areaInfo, 6);

            Panel panel5;
            TableLayoutPanel flowLayout;
            panel5 = ThemeManager.CreateSectionPanel(Resources.ResourceStrings.aMT(), out flowLayout);
            flowLayout.ColumnCount = 6;
            flowLayout.RowCount = 2;
            flowLayout.ColumnStyles.Clear();
            flowLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62f));
            flowLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36f));
            flowLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58f));
            flowLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
            flowLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22f));
            flowLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 2f));
            flowLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 29f));
            flowLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
            // Both lists come from PolygonReport and are passed to PlotPointsToPdf by display
            // text; the output selection's text also picks the grid header colour through
            // OnOutputChanged.
            _layerMode = ThemeManager.CreateComboBox(PolygonReport.layerKeys);
            _layerMode.SelectedIndex = 0;
            _outputDist = ThemeManager.CreateComboBox(PolygonReport.VisualStyles);
            _outputDist.SelectedIndex = 0;
            _outputDist.SelectedIndexChanged += OnOutputChanged;
            Button btnShowSource = ThemeManager.CreateButton(Resources.ResourceStrings.aMt(), ThemeManager.ButtonBackground(), new Color?(ThemeManager.DividerColor()), false, 25);
            btnShowSource.Click += OnShowSourceClick;
            // All four options start checked, and each change runs Recalculate through
            // CreateCheckBox; RunExport and OnCanvasPaint read their Checked values directly.
            _closePolygon = CreateCheckBox(Resources.ResourceStrings.aMU(), true);
            _showVertices = CreateCheckBox(Resources.ResourceStrings.aMu(), true);
            _showLengths = CreateCheckBox(Resources.ResourceStrings.aMV(), true);
            _showArea = CreateCheckBox(Resources.ResourceStrings.aMv(), true);
            flowLayout.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aIc(), true), 0, 0);
            flowLayout.Controls.Add(_layerMode, 1, 0);
            flowLayout.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.ajo(), true), 2, 0);
            flowLayout.Controls.Add(_outputDist, 3, 0);
            flowLayout.Controls.Add(btnShowSource, 4, 0);
            flowLayout.SetColumnSpan(btnShowSource, 2);
            FlowLayoutPanel panel7 = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = false,
                BackColor = ThemeManager.CardBackground()
            };
            panel7.Controls.Add(_closePolygon);
            panel7.Controls.Add(_showVertices);
            panel7.Controls.Add(_showLengths);
            panel7.Controls.Add(_showArea);
            flowLayout.Controls.Add(panel7, 0, 1);
            flowLayout.SetColumnSpan(panel7, 6);

            TableLayoutPanel tableLayoutPanel5 = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = ThemeManager.PageBackground(),
                Padding = new Padding(0, 4, 0, 4)
            };
            tableLayoutPanel5.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52f));
            tableLayoutPanel5.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));
            tableLayoutPanel5.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Panel panel8 = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeManager.CardBackground(),
                Padding = new Padding(8, 5, 8, 5)
            };
            Label label = new Label
            {
                Text = Resources.ResourceStrings.aMW(),
                Dock = DockStyle.Top,
                Height = 20,
                Font = ThemeManager.HeadingFont,
                ForeColor = ThemeManager.AccentLight(),
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Column order matters: ReadRows reads cells 0 to 3 by index as label, X, Y and depth,
            // and Recalculate writes segment lengths into cell 4.
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BorderStyle = BorderStyle.None,
                EnableHeadersVisualStyles = false
            };
            _grid.Columns.Add(Resources.ResourceStrings.aMw(), Resources.ResourceStrings.Fd());
            _grid.Columns.Add(Resources.ResourceStrings.aMX(), Resources.ResourceStrings.Ff());
            _grid.Columns.Add(Resources.ResourceStrings.aMx(), Resources.ResourceStrings.FG());
            _grid.Columns.Add(Resources.ResourceStrings.aMY(), Resources.ResourceStrings.KN());
            // Read-only because Recalculate derives this value and overwrites it on each pass.
            DataGridViewTextBoxColumn dataGridViewTextBoxColumn = new DataGridViewTextBoxColumn
            {
                Name = Resources.ResourceStrings.aMy(),
                HeaderText = Resources.ResourceStrings.aMZ(),
                ReadOnly = true
            };
            _grid.Columns.Add(dataGridViewTextBoxColumn);
            // Edits recalculate unless _updating is set; a selection change only repaints, which
            // moves the highlighted marker.
            _grid.CellValueChanged += OnGridCellValueChanged;
            _grid.SelectionChanged += OnGridSelectionChanged;
            FlowLayoutPanel panel9 = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 30,
                BackColor = ThemeManager.CardBackground(),
                Padding = new Padding(0, 3, 0, 0)
            };
            Button btnMoveUp = ThemeManager.CreateButton(Resources.ResourceStrings.alj(), ThemeManager.ButtonBackground(), new Color?(ThemeManager.AccentLight()), false, 24);
            btnMoveUp.Width = 74;
            btnMoveUp.Click += OnMoveUpClick;
            Button btnMoveDown = ThemeManager.CreateButton(Resources.ResourceStrings.alK(), ThemeManager.ButtonBackground(), new Color?(ThemeManager.AccentLight()), false, 24);
            btnMoveDown.Width = 74;
            btnMoveDown.Click += OnMoveDownClick;
            Button btnSort = ThemeManager.CreateButton(Resources.ResourceStrings.alk(), ThemeManager.AccentColor(), new Color?(ThemeManager.AccentLight()), false, 24);
            btnSort.Width = 160;
            btnSort.Click += OnSortClick;
            Button btnReverse = ThemeManager.CreateButton(Resources.ResourceStrings.alL(), ThemeManager.ButtonBackground(), new Color?(ThemeManager.DividerColor()), false, 24);
            btnReverse.Width = 72;
            btnReverse.Click += OnReverseClick;
            Button btnAdd = ThemeManager.CreateButton(Resources.ResourceStrings.aMz(), ThemeManager.ButtonBackground(), new Color?(ThemeManager.AccentLight()), false, 24);
            btnAdd.Width = 66;
            btnAdd.Click += OnAddRowClick;
            Button btnDelete = ThemeManager.CreateButton(Resources.ResourceStrings.all(), ThemeManager.ButtonBackground(), new Color?(ThemeManager.DividerColor()), false, 24);
            btnDelete.Width = 70;
            btnDelete.Click += OnRemoveRowClick;
            // Each button that changes rows ends in Recalculate, directly or through LoadRows, so
            // lengths, metrics and the canvas stay in step with the grid.
            panel9.Controls.Add(btnMoveUp);
            panel9.Controls.Add(btnMoveDown);
            panel9.Controls.Add(btnSort);
            panel9.Controls.Add(btnReverse);
            panel9.Controls.Add(btnAdd);
            panel9.Controls.Add(btnDelete);
            panel8.Controls.Add(_grid);
            panel8.Controls.Add(label);
            panel8.Controls.Add(panel9);
            Panel panel10 = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeManager.CardBackground(),
                Padding = new Padding(8, 5, 8, 5),
                Margin = new Padding(8, 0, 0, 0)
            };
            Panel panel11 = new Panel
            {
                Dock = DockStyle.Top,
                Height = 28,
                BackColor = ThemeManager.CardBackground()
            };
            Button btnZoomFit = ThemeManager.CreateButton(Resources.ResourceStrings.alM(), ThemeManager.ButtonBackground(), new Color?(ThemeManager.AccentLight()), false, 24);
            btnZoomFit.Dock = DockStyle.Right;
            btnZoomFit.Width = 62;
            btnZoomFit.Click += OnZoomFitClick;
            Button btnZoomIn = ThemeManager.CreateButton(Resources.ResourceStrings.aiG(), ThemeManager.ButtonBackground(), new Color?(ThemeManager.DividerColor()), false, 24);
            btnZoomIn.Dock = DockStyle.Right;
            btnZoomIn.Width = 28;
            btnZoomIn.Click += OnZoomInClick;
            Button btnZoomOut = ThemeManager.CreateButton(Resources.ResourceStrings.cA(), ThemeManager.ButtonBackground(), new Color?(ThemeManager.DividerColor()), false, 24);
            btnZoomOut.Dock = DockStyle.Right;
            btnZoomOut.Width = 28;
            btnZoomOut.Click += OnZoomOutClick;
            _zoomLabel = new Label
            {
                Text = Resources.ResourceStrings.amA(),
                Dock = DockStyle.Fill,
                Font = ThemeManager.HeadingFont,
                ForeColor = ThemeManager.AccentLight(),
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Right-docked buttons stack from the last one added, so fit sits at the far right,
            // then zoom in, then zoom out, with the zoom label filling the rest.
            panel11.Controls.Add(_zoomLabel);
            panel11.Controls.Add(btnZoomOut);
            panel11.Controls.Add(btnZoomIn);
            panel11.Controls.Add(btnZoomFit);
            // The canvas repaints fully on resize because OnCanvasPaint derives its fit scale from
            // the current width and height.
            _canvas = new CanvasPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(248, 250, 252),
                Cursor = Cursors.Hand
            };
            _canvas.Paint += OnCanvasPaint;
            _canvas.MouseWheel += OnCanvasMouseWheel;
            _canvas.MouseDown += OnCanvasMouseDown;
            _canvas.MouseMove += OnCanvasMouseMove;
            _canvas.MouseUp += OnCanvasMouseUp;
            _metrics = new Label
            {
                Text = Resources.ResourceStrings.alN(),
                Dock = DockStyle.Bottom,
                Height = 24,
                Font = ThemeManager.ButtonFont,
                ForeColor = ThemeManager.SecondaryTextColor(),
                TextAlign = ContentAlignment.MiddleLeft
            };
            panel10.Controls.Add(_canvas);
            panel10.Controls.Add(panel11);
            panel10.Controls.Add(_metrics);
            tableLayoutPanel5.Controls.Add(panel8, 0, 0);
            tableLayoutPanel5.Controls.Add(panel10, 1, 0);
            // The fill table goes in first, then the two top sections and the bottom bar; with
            // last-added docking outermost, the source section sits above the output section and
            // the action bar takes the bottom edge.
            panel.Controls.Add(tableLayoutPanel5);
            panel.Controls.Add(panel5);
            panel.Controls.Add(panel4);
            panel.Controls.Add(panel2);
            // Applied here so the grid has theme colours before it first shows; OnOutputChanged
            // and OnThemeChanged apply it again later.
            RefreshGridTheme();
            return panel;
        }

        private void RefreshGridTheme()
        {
            // Theme callbacks that arrive before the grid exists or after it is disposed do
            // nothing.
            if (_grid == null || _grid.IsDisposed)
            {
                return;
            }
            _grid.BackgroundColor = ThemeManager.PageBackground();
            _grid.GridColor = ThemeManager.DividerColor();
            _grid.DefaultCellStyle.BackColor = ThemeManager.InputBackground();
            _grid.DefaultCellStyle.ForeColor = ThemeManager.TextColor();
            _grid.DefaultCellStyle.SelectionBackColor = ThemeManager.AccentColor();
            _grid.DefaultCellStyle.SelectionForeColor = Color.White;
            _grid.DefaultCellStyle.Font = ThemeManager.BodyFont;
            _grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            // The header colour follows the output selection: the first of three resource
            // substrings found in its text, compared case-insensitively, picks a colour, otherwise
            // a default applies; before _outputDist exists a resource fallback text is tested
            // instead.
            string text = (_outputDist?.Text ?? Resources.ResourceStrings.Fh());
            Color backColor;
            if (StringExtensions.ContainsWithComparison(text, Resources.ResourceStrings.KW(), StringComparison.OrdinalIgnoreCase))
            {
                backColor = Color.FromArgb(20, 83, 45);
            }
            else
            {
                if (StringExtensions.ContainsWithComparison(text, Resources.ResourceStrings.KX(), StringComparison.OrdinalIgnoreCase))
                {
                    backColor = Color.FromArgb(30, 58, 138);
                }
                else
                {
                    if (StringExtensions.ContainsWithComparison(text, Resources.ResourceStrings.Kx(), StringComparison.OrdinalIgnoreCase))
                    {
                        backColor = Color.FromArgb(31, 41, 55);
                    }
                    else
                    {
                        backColor = Color.FromArgb(12, 42, 92);
                    }
                }
            }
            _grid.ColumnHeadersDefaultCellStyle.BackColor = backColor;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            _grid.ColumnHeadersDefaultCellStyle.Font = ThemeManager.ButtonFont;
            _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _grid.ColumnHeadersHeight = 27;
        }

        private void LoadPointFile()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = Resources.ResourceStrings.ama();
            openFileDialog.Filter = Resources.ResourceStrings.amB();
            using (OpenFileDialog dialog = openFileDialog)
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // The path is stored before the import runs, so _loadedShp and the text box keep
                // the chosen file even when ImportPointFile fails, and SendToCad then uses it
                // without asking again.
                _loadedShp = dialog.FileName;
                _path.Text = _loadedShp;
                Node node;
                string message;
                if (PlotHelpers.ImportPointFile(_loadedShp, out node, out message))
                {
                    _geoJson = node.GetKind();
                    // Maximum is set first so NumericUpDown pulls a larger current Value back into
                    // range; Value is then reset to 1 in any case.
                    _precision.Maximum = Math.Max(1, node.GetLevel());
                    _precision.Value = 1m;
                    _areaInfo.Text = message;
                    // Green when the node has children, the points handed to LoadRows below; muted
                    // when the file held none.
                    _areaInfo.ForeColor = ((node.GetChildren().Count > 0) ? ThemeManager.GreenColor() : ThemeManager.MutedTextColor());
                    // A new file resets zoom and pan so its outline starts fully fitted.
                    _zoom = 1d;
                    _panX = 0f;
                    _panY = 0f;
                    UpdateZoomLabel();
                    LoadRows(node.GetChildren());
                    return;
                }
                // On failure the grid keeps its previous rows; the message shows in red and in a
                // dialog.
                _areaInfo.Text = message;
                _areaInfo.ForeColor = ThemeManager.DangerColor;
                InfoDialog.Show(Resources.ResourceStrings.amb(), Resources.ResourceStrings.amC(), message, null, ExportFormat.Json);
            }
        }

        private void LoadRows(List<Frame> frames)
        {
            // The flag is cleared in finally, so an exception while adding rows cannot leave cell
            // edits permanently ignored.
            _updating = true;
            try
            {
                _grid.Rows.Clear();
                foreach (Frame frame in frames)
                {
                    // Values are written with resource number formats in the invariant culture, so
                    // ReadRows can parse them back whatever the user's locale; the fifth cell is
                    // filled later by Recalculate.
                    _grid.Rows.Add(new object[]
                    {
                        frame.GetLabel(),
                        frame.GetWidth().ToString(Resources.ResourceStrings.jf(), CultureInfo.InvariantCulture),
                        frame.GetHeight().ToString(Resources.ResourceStrings.jf(), CultureInfo.InvariantCulture),
                        frame.GetDepth().ToString(Resources.ResourceStrings.jF(), CultureInfo.InvariantCulture),
                        Resources.ResourceStrings.cA()
                    });
                }
            }
            finally
            {
                _updating = false;
            }
            // One recalculation after the bulk load instead of one per row.
            Recalculate();
        }

        private List<Frame> ReadRows()
        {
            List<Frame> list = new List<Frame>();
            if (_grid == null)
            {
                return list;
            }
            // Rows whose X or Y fails to parse are dropped, so the list can be shorter than the
            // grid, and from the first dropped row on its indices no longer match grid row
            // indices.
            for (int i = 0; i < _grid.Rows.Count; i++)
            {
                DataGridViewRow row = _grid.Rows[i];
                // A blank label becomes a generated name formatted with the one-based row number,
                // so the row at index 2 is formatted with 3.
                string label = ((row.Cells[0].Value?.ToString() ?? Resources.ResourceStrings.C())).Trim();
                if (string.IsNullOrWhiteSpace(label))
                {
                    label = string.Format(Resources.ResourceStrings.Fb(), i + 1);
                }
                // Each coordinate is trimmed and passed through the same resource-string
                // replacement before invariant-culture parsing, so text typed with the replaced
                // character still parses.
                string xText = ((row.Cells[1].Value?.ToString() ?? Resources.ResourceStrings.C())).Trim().Replace(Resources.ResourceStrings.kA(), Resources.ResourceStrings.LR());
                string yText = ((row.Cells[2].Value?.ToString() ?? Resources.ResourceStrings.C())).Trim().Replace(Resources.ResourceStrings.kA(), Resources.ResourceStrings.LR());
                string depthText = ((row.Cells[3].Value?.ToString() ?? Resources.ResourceStrings.aL())).Trim().Replace(Resources.ResourceStrings.kA(), Resources.ResourceStrings.LR());
                double x;
                double y;
                if (double.TryParse(xText, NumberStyles.Float, CultureInfo.InvariantCulture, out x) && double.TryParse(yText, NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                {
                    double depth;
                    // Depth is optional: a failed TryParse leaves it at 0 and the point is kept.
                    double.TryParse(depthText, NumberStyles.Float, CultureInfo.InvariantCulture, out depth);
                    Frame item = new Frame();
                    item.SetLabel(label);
                    item.SetWidth(x);
                    item.SetHeight(y);
                    item.SetDepth(depth);
                    list.Add(item);
                }
            }
            return list;
        }

        private void Recalculate()
        {
            List<Frame> list = ReadRows();
            // With no valid points the metrics label resets and the canvas repaints, but the
            // length cells keep whatever they held.
            if (list.Count == 0)
            {
                _metrics.Text = Resources.ResourceStrings.alN();
                _canvas?.Invalidate();
                return;
            }
            // Writing cell 4 raises CellValueChanged, so _updating must be up for the whole loop;
            // finally clears it even if a write throws.
            _updating = true;
            GeometryEntry metrics;
            try
            {
                // A closing segment needs at least three points, even when the close box is
                // ticked.
                bool closed = _closePolygon.Checked && list.Count >= 3;
                for (int i = 0; i < _grid.Rows.Count && i < list.Count; i++)
                {
                    // Segment i runs from point i to point i+1, wrapping to point 0 when closed.
                    // For (0,0), (3,0), (3,4) closed this writes 3, 4 and 5; open, it writes 3 and
                    // 4 and puts a resource text in the last row.
                    if (closed || i < list.Count - 1)
                    {
                        Frame current = list[i];
                        Frame next = list[(i + 1) % list.Count];
                        double length = Math.Sqrt((next.GetWidth() - current.GetWidth()) * (next.GetWidth() - current.GetWidth()) + (next.GetHeight() - current.GetHeight()) * (next.GetHeight() - current.GetHeight()));
                        _grid.Rows[i].Cells[4].Value = length.ToString(Resources.ResourceStrings.jF(), CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        _grid.Rows[i].Cells[4].Value = Resources.ResourceStrings.cA();
                    }
                }
            }
            finally
            {
                _updating = false;
            }
            // ParsePreview receives the raw checkbox state, not the three-point-guarded flag
            // used for the lengths above.
            metrics = PlotHelpers.ParsePreview(list, _closePolygon.Checked);
            // metrics.IsClosed() chooses the format: one shows the point count, Length(), Length()
            // divided by 10000 and Radius(); the other shows only the count and Radius().
            _metrics.Text = (metrics.IsClosed() ? string.Format(Resources.ResourceStrings.amD(), list.Count, metrics.Length(), metrics.Length() / 10000d, metrics.Radius()) : string.Format(Resources.ResourceStrings.amc(), list.Count, metrics.Radius()));
            _canvas?.Invalidate();
        }

        private void MoveSelected(int offset)
        {
            if (_grid.SelectedRows.Count == 0)
            {
                return;
            }
            // MultiSelect is off, so this is the single selected row. An offset of -1 moves it up
            // and +1 down; moving the first row up or the last row down fails the bounds check and
            // does nothing.
            int index = _grid.SelectedRows[0].Index;
            int target = index + offset;
            // The swap happens on parsed data and the grid is rebuilt from it, so unparseable rows
            // disappear and numbers are reformatted as a side effect.
            List<Frame> list = ReadRows();
            if (index < 0 || index >= list.Count || target < 0 || target >= list.Count)
            {
                return;
            }
            Frame moved = list[target];
            list[target] = list[index];
            list[index] = moved;
            LoadRows(list);
            // Selecting the target row and making it current keeps the moved point highlighted, so
            // repeated clicks keep moving the same point.
            if (target >= 0 && target < _grid.Rows.Count)
            {
                _grid.ClearSelection();
                _grid.Rows[target].Selected = true;
                _grid.CurrentCell = _grid.Rows[target].Cells[0];
            }
            _canvas?.Invalidate();
        }

        private void SortByAngle()
        {
            List<Frame> list = ReadRows();
            // Fewer than three points are left in their existing order.
            if (list.Count < 3)
            {
                return;
            }
            // The pivot is the plain mean of the vertices, not the polygon's area centroid.
            double centerX = list.Average(frame => frame.GetWidth());
            double centerY = list.Average(frame => frame.GetHeight());
            // Larger Atan2 angles sort first, giving descending angle, which is clockwise with Y
            // pointing up. List.Sort is not stable, so points at equal angles may change places.
            list.Sort((first, second) =>
            {
                double angle = Math.Atan2(first.GetHeight() - centerY, first.GetWidth() - centerX);
                return Math.Atan2(second.GetHeight() - centerY, second.GetWidth() - centerX).CompareTo(angle);
            });
            // The start is the point with the largest (dy - dx) from the centre, the one furthest
            // toward the upper left; ties keep the earlier point. For the square (0,0), (1,0),
            // (1,1), (0,1) the sort gives (0,1), (1,1), (1,0), (0,0), and (0,1) scores 1, so it
            // stays first.
            int start = 0;
            double best = double.MinValue;
            for (int i = 0; i < list.Count; i++)
            {
                double score = list[i].GetHeight() - centerY - (list[i].GetWidth() - centerX);
                if (score > best)
                {
                    best = score;
                    start = i;
                }
            }
            // Rotates the sorted ring so the chosen start point becomes row 1 without changing the
            // cyclic order.
            List<Frame> ordered = new List<Frame>(list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                ordered.Add(list[(start + i) % list.Count]);
            }
            LoadRows(ordered);
        }

        private void UpdateZoomLabel()
        {
            if (_zoomLabel != null)
            {
                _zoomLabel.Text = string.Format(Resources.ResourceStrings.amd(), _zoom * 100d);
            }
        }

        private void OnCanvasPaint(object sender, PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(Color.FromArgb(248, 250, 252));
            using (Pen pen = new Pen(Color.FromArgb(226, 232, 240), 1f))
            {
                // Background lines every 28 px starting at 24 px, drawn before the early return so
                // an empty canvas still shows them.
                for (int i = 24; i < _canvas.Width; i += 28)
                {
                    graphics.DrawLine(pen, i, 0, i, _canvas.Height);
                }
                for (int i = 24; i < _canvas.Height; i += 28)
                {
                    graphics.DrawLine(pen, 0, i, _canvas.Width, i);
                }
            }
            List<Frame> list = ReadRows();
            // DrawLines below needs two points; with fewer, only a centred hint is drawn.
            if (list.Count < 2)
            {
                using (Font font = new Font(Resources.ResourceStrings.ID(), 9.5f, FontStyle.Bold))
                {
                    using (SolidBrush solidBrush = new SolidBrush(Color.FromArgb(100, 116, 139)))
                    {
                        using StringFormat stringFormat = new StringFormat
                        {
                            Alignment = StringAlignment.Center,
                            LineAlignment = StringAlignment.Center
                        };
                        graphics.DrawString(Resources.ResourceStrings.amE(), font, solidBrush, _canvas.ClientRectangle, stringFormat);
                        return;
                    }
                }
            }
            double minX = list.Min(frame => frame.GetWidth());
            double maxX = list.Max(frame => frame.GetWidth());
            double minY = list.Min(frame => frame.GetHeight());
            double maxY = list.Max(frame => frame.GetHeight());
            // Spans are floored at 0.001 so points that share one X or Y value don't cause a
            // division by zero in the fit ratio.
            double spanX = Math.Max(0.001, maxX - minX);
            double spanY = Math.Max(0.001, maxY - minY);
            float padding = 34f;
            float availableWidth = Math.Max(40f, _canvas.Width - 2f * padding);
            float availableHeight = Math.Max(40f, _canvas.Height - 2f * padding);
            // Taking the tighter axis keeps the aspect ratio. A 400x300 canvas leaves 332x232
            // after 34 px padding per side; for a 100x50 extent that is min(3.32, 4.64) = 3.32 px
            // per unit, then multiplied by _zoom.
            float fitScale = (float)Math.Min(availableWidth / spanX, availableHeight / spanY);
            float scale = fitScale * (float)_zoom;
            // Both offsets centre the scaled extent. Y is flipped into screen space below, so
            // _panY is subtracted from the Y-up offset, which makes a downward drag move the
            // drawing down.
            float offsetX = (_canvas.Width - (float)spanX * scale) * 0.5f + _panX;
            float offsetY = (_canvas.Height - (float)spanY * scale) * 0.5f - _panY;
            // Coordinates are measured from the extent's minimum corner, and Y is mirrored against
            // the canvas height so larger Y values appear higher on screen.
            PointF[] points = list.Select(frame => new PointF(
                offsetX + (float)((frame.GetWidth() - minX) * scale),
                _canvas.Height - (offsetY + (float)((frame.GetHeight() - minY) * scale)))).ToArray();
            // Fill and a closed outline need three points; two points draw as an open line.
            bool closed = _closePolygon.Checked && points.Length >= 3;
            if (closed)
            {
                using (SolidBrush fillBrush = new SolidBrush(Color.FromArgb(40, 14, 116, 194)))
                {
                    graphics.FillPolygon(fillBrush, points);
                }
            }
            using (Pen outlinePen = new Pen(Color.FromArgb(12, 42, 92), 2.2f))
            {
                if (closed)
                {
                    graphics.DrawPolygon(outlinePen, points);
                }
                else
                {
                    graphics.DrawLines(outlinePen, points);
                }
            }
            // A closed outline has as many segments as points, an open one a segment fewer.
            int segmentCount = closed ? points.Length : points.Length - 1;
            using (Font lengthFont = new Font(Resources.ResourceStrings.ID(), 7.8f, FontStyle.Regular))
            using (SolidBrush lengthBrush = new SolidBrush(Color.FromArgb(30, 64, 175)))
            {
                for (int i = 0; i < segmentCount; i++)
                {
                    PointF start = points[i];
                    PointF end = points[(i + 1) % points.Length];
                    float dx = end.X - start.X;
                    float dy = end.Y - start.Y;
                    // A length is labelled only when its segment is longer than 30 px on screen
                    // and lengths are enabled; the value is the world distance from the point
                    // list, and the text is shifted about 16 by 8 px to sit near the midpoint.
                    if (Math.Sqrt(dx * dx + dy * dy) > 30d && _showLengths.Checked)
                    {
                        Frame current = list[i];
                        Frame next = list[(i + 1) % list.Count];
                        double length = Math.Sqrt((next.GetWidth() - current.GetWidth()) * (next.GetWidth() - current.GetWidth()) + (next.GetHeight() - current.GetHeight()) * (next.GetHeight() - current.GetHeight()));
                        graphics.DrawString(string.Format(Resources.ResourceStrings.mI(), length), lengthFont, lengthBrush, (start.X + end.X) * 0.5f - 16f, (start.Y + end.Y) * 0.5f - 8f);
                    }
                }
                // Uses the grid row index, which equals the point index only while every row
                // parses.
                int selectedIndex = (_grid.SelectedRows.Count > 0) ? _grid.SelectedRows[0].Index : -1;
                using (Font labelFont = new Font(Resources.ResourceStrings.ID(), 8.5f, FontStyle.Bold))
                using (SolidBrush labelBrush = new SolidBrush(Color.FromArgb(185, 28, 28)))
                {
                    for (int i = 0; i < points.Length; i++)
                    {
                        PointF point = points[i];
                        bool selected = i == selectedIndex;
                        float radius = selected ? 5.5f : 4f;
                        // The selected point is amber and larger, the first point green, the rest
                        // red; each marker gets a white outline.
                        using (SolidBrush markerBrush = new SolidBrush(selected ? Color.FromArgb(245, 158, 11) : ((i == 0) ? Color.FromArgb(22, 163, 74) : Color.FromArgb(220, 38, 38))))
                        {
                            graphics.FillEllipse(markerBrush, point.X - radius, point.Y - radius, radius * 2f, radius * 2f);
                            graphics.DrawEllipse(Pens.White, point.X - radius, point.Y - radius, radius * 2f, radius * 2f);
                            if (_showVertices.Checked)
                            {
                                graphics.DrawString(list[i].GetLabel(), labelFont, (i == 0) ? Brushes.DarkGreen : labelBrush, point.X + 6f, point.Y - 12f);
                            }
                        }
                    }
                    // Needs a closed outline and the area option; the text is centred on the mean
                    // of the screen vertices, which can lie outside a concave outline.
                    if (closed && _showArea.Checked)
                    {
                        // Metrics are built again here with closing forced on, separately from the
                        // ones Recalculate shows in the label.
                        GeometryEntry metrics = PlotHelpers.ParsePreview(list, true);
                        float centerX = points.Average(p => p.X);
                        float centerY = points.Average(p => p.Y);
                        using (Font areaFont = new Font(Resources.ResourceStrings.ID(), 8.5f, FontStyle.Bold))
                        {
                            using (SolidBrush areaBrush = new SolidBrush(Color.FromArgb(12, 42, 92)))
                            {
                                using StringFormat stringFormat2 = new StringFormat
                                {
                                    Alignment = StringAlignment.Center,
                                    LineAlignment = StringAlignment.Center
                                };
                                graphics.DrawString(string.Format(Resources.ResourceStrings.alW(), metrics.Length(), metrics.Radius()), areaFont, areaBrush, centerX, centerY, stringFormat2);
                            }
                        }
                    }
                }
            }
        }

        private void AddRow()
        {
            // The default name uses the next one-based number, so a grid with 4 rows adds point
            // number 5.
            int number = _grid.Rows.Count + 1;
            // The flag brackets the add so cell events don't recalculate; Recalculate then runs
            // once to refresh lengths and the canvas.
            _updating = true;
            _grid.Rows.Add(new object[]
            {
                string.Format(Resources.ResourceStrings.Fb(), number),
                Resources.ResourceStrings.jf(),
                Resources.ResourceStrings.jf(),
                Resources.ResourceStrings.jF(),
                Resources.ResourceStrings.cA()
            });
            _updating = false;
            Recalculate();
        }

        private void RemoveSelectedRows()
        {
            if (_grid.SelectedRows.Count == 0)
            {
                return;
            }
            _updating = true;
            foreach (DataGridViewRow dataGridViewRow in _grid.SelectedRows)
            {
                // Rows.Remove throws for the grid's new-row entry, so that row is skipped.
                if (!dataGridViewRow.IsNewRow)
                {
                    _grid.Rows.Remove(dataGridViewRow);
                }
            }
            _updating = false;
            Recalculate();
        }

        private void ReverseRows()
        {
            List<Frame> list = ReadRows();
            if (list.Count < 2)
            {
                return;
            }
            // Reversing flips the traversal direction; the former last point becomes the first,
            // green-marked vertex.
            list.Reverse();
            LoadRows(list);
        }

        private void PasteCoordinates()
        {
            // A temporary modal form built here and disposed in finally whatever the outcome.
            Form dialog = new Form
            {
                Text = Resources.ResourceStrings.ame(),
                Size = new Size(560, 380),
                StartPosition = FormStartPosition.CenterParent,
                BackColor = ThemeManager.PageBackground(),
                ForeColor = ThemeManager.TextColor(),
                Padding = new Padding(12)
            };
            try
            {
                Label label = new Label
                {
                    Text = Resources.ResourceStrings.amF(),
                    Dock = DockStyle.Top,
                    Height = 26,
                    Font = ThemeManager.BodyFont
                };
                TextBox textBox = new TextBox
                {
                    Multiline = true,
                    ScrollBars = ScrollBars.Both,
                    Dock = DockStyle.Fill,
                    BackColor = ThemeManager.InputBackground(),
                    ForeColor = ThemeManager.TextColor(),
                    Font = new Font(Resources.ResourceStrings.If(), 9.5f)
                };
                // Clipboard access can throw when another process holds it; any failure leaves the
                // box empty for typing.
                try
                {
                    if (Clipboard.ContainsText())
                    {
                        textBox.Text = Clipboard.GetText();
                    }
                }
                catch
                {
                }
                Button button = ThemeManager.CreateButton(Resources.ResourceStrings.amf(), ThemeManager.SuccessColor(), new Color?(ThemeManager.SuccessLightColor()), false, 34);
                button.Dock = DockStyle.Bottom;
                // Only this button returns OK; closing the window any other way returns Cancel and
                // nothing changes.
                button.Click += (s, args) =>
                {
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                };
                dialog.Controls.Add(textBox);
                dialog.Controls.Add(label);
                dialog.Controls.Add(button);
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    bool flag;
                    // ParsePoints also reports a flag that decides which of two resource texts
                    // goes into the status line.
                    List<Frame> list = PlotHelpers.ParsePoints(textBox.Text, out flag);
                    // Pasted text replaces _geoJson so ShowSource shows it, while _loadedShp is
                    // kept, so SendToCad still works from the earlier file.
                    _geoJson = textBox.Text;
                    // Runs even for an empty result, so a paste that parses to nothing clears the
                    // grid.
                    LoadRows(list);
                    _areaInfo.Text = ((list.Count > 0) ? string.Format(Resources.ResourceStrings.amg(), list.Count, (flag ? Resources.ResourceStrings.MY() : Resources.ResourceStrings.Mx())) : Resources.ResourceStrings.amG());
                    _areaInfo.ForeColor = ((list.Count > 0) ? ThemeManager.GreenColor() : ThemeManager.DangerColor);
                }
            }
            finally
            {
                dialog.Dispose();
            }
        }

        private void ShowSource()
        {
            // With no stored source text, only a notice is shown.
            if (string.IsNullOrWhiteSpace(_geoJson))
            {
                InfoDialog.Show(Resources.ResourceStrings.gU(), Resources.ResourceStrings.amH(), Resources.ResourceStrings.amh(), null, ExportFormat.Csv);
                return;
            }
            Form form = new Form
            {
                Text = Resources.ResourceStrings.amI(),
                Size = new Size(640, 440),
                StartPosition = FormStartPosition.CenterParent,
                BackColor = ThemeManager.PageBackground(),
                ForeColor = ThemeManager.TextColor(),
                Padding = new Padding(12)
            };
            try
            {
                // Read-only viewer over the stored source text, disposed with its form in finally.
                TextBox textBox = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Both,
                    Dock = DockStyle.Fill,
                    BackColor = ThemeManager.InputBackground(),
                    ForeColor = ThemeManager.TextColor(),
                    Font = new Font(Resources.ResourceStrings.If(), 9f),
                    Text = _geoJson
                };
                form.Controls.Add(textBox);
                form.ShowDialog(this);
            }
            finally
            {
                form.Dispose();
            }
        }

        private void SendToCad()
        {
            // With no usable file, the browse dialog is offered first; cancelling leaves the path
            // as it was, so the second check ends the call.
            if (string.IsNullOrWhiteSpace(_loadedShp) || !File.Exists(_loadedShp))
            {
                LoadPointFile();
                if (string.IsNullOrWhiteSpace(_loadedShp) || !File.Exists(_loadedShp))
                {
                    return;
                }
            }
            // Combo index 0 maps to true; the precision is truncated to an int between 1 and the
            // current Maximum.
            bool firstPipeline = _pipeline.SelectedIndex == 0;
            int precision = (int)_precision.Value;
            string message;
            if (PlotHelpers.SendPlotCommand(_loadedShp, precision, firstPipeline, out message))
            {
                _areaInfo.Text = message;
                // On success the window is minimised, not closed, so its grid and settings stay as
                // they were.
                WindowState = FormWindowState.Minimized;
                return;
            }
            InfoDialog.Show(Resources.ResourceStrings.ami(), Resources.ResourceStrings.zI(), message, null, ExportFormat.Json);
        }

        private void RunExport(bool drawInDrawing, bool plot)
        {
            List<Frame> list = ReadRows();
            // At least two parsed points are required; otherwise a warning is shown and nothing is
            // drawn or plotted.
            if (list.Count >= 2)
            {
                // The form is hidden for the whole draw and plot, then shown, brought to the
                // front, activated and rethemed in finally even if a helper throws.
                Hide();
                try
                {
                    string drawMessage = Resources.ResourceStrings.C();
                    string plotMessage = Resources.ResourceStrings.C();
                    // Both flags start true so a step that is not requested counts as success.
                    bool drawn = true;
                    bool plotted = true;
                    if (drawInDrawing)
                    {
                        drawn = PlotHelpers.DrawPointsInDrawing(list, _closePolygon.Checked, _showVertices.Checked, _showLengths.Checked, _showArea.Checked, out drawMessage);
                    }
                    // Plotting runs only if drawing succeeded or was not requested; for bools, &
                    // gives the same result as && here.
                    if (plot & drawn)
                    {
                        plotted = PlotHelpers.PlotPointsToPdf(list, _closePolygon.Checked, _layerMode.Text, _outputDist.Text, out plotMessage);
                    }
                    // Blank messages are dropped before joining, so a step without output leaves
                    // no empty entry in the dialog.
                    string message = string.Join(Resources.ResourceStrings.aX(), new string[] { drawMessage, plotMessage }.Where(text => !string.IsNullOrWhiteSpace(text)));
                    bool success = drawn & plotted;
                    // The combined result picks both the dialog's heading text and its
                    // ExportFormat argument.
                    InfoDialog.Show(Resources.ResourceStrings.amK(), success ? Resources.ResourceStrings.amk() : Resources.ResourceStrings.zI(), message, null, success ? ExportFormat.Csv : ExportFormat.Json);
                }
                finally
                {
                    Show();
                    BringToFront();
                    Activate();
                    ThemeManager.RefreshFormTheme(this);
                }
            }
            else
            {
                InfoDialog.Show(Resources.ResourceStrings.amJ(), Resources.ResourceStrings.aMB(), Resources.ResourceStrings.amj(), null, ExportFormat.Json);
            }
        }

        private Panel BuildMapperPanel()
        {
            Panel panel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeManager.PageBackground()
            };
            Panel panel2 = new Panel
            {
                Dock = DockStyle.Right,
                Width = 310,
                BackColor = ThemeManager.CardBackground(),
                Padding = new Padding(12, 10, 12, 10)
            };
            Button button = ThemeManager.CreateButton(Resources.ResourceStrings.amL(), ThemeManager.AccentColor(), new Color?(ThemeManager.AccentLight()), true, 38);
            button.Dock = DockStyle.Top;
            button.Click += (s, e) => SelectRegion();
            _mapperStatus = new Label
            {
                Text = Resources.ResourceStrings.aml(),
                Dock = DockStyle.Top,
                Height = 46,
                Font = ThemeManager.BodyFont,
                ForeColor = ThemeManager.MutedTextColor(),
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Nine 32 px rows are reserved; rows 0 to 5 hold labelled combos and rows 6 and 7 the
            // two full-width checkboxes.
            TableLayoutPanel settingsTable = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 2,
                RowCount = 9,
                BackColor = ThemeManager.CardBackground(),
                Padding = new Padding(0, 6, 0, 6)
            };
            settingsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96f));
            settingsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 9; i++)
            {
                settingsTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            }

            // Places a field label in column 0 and its control in column 1 of the given row.
            void AddSettingRow(int row, string text, Control control)
            {
                settingsTable.Controls.Add(ThemeManager.CreateFieldLabel(text, true), 0, row);
                settingsTable.Controls.Add(control, 1, row);
            }

            _paperSize = ThemeManager.CreateComboBox(new string[]
            {
                Resources.ResourceStrings.amM(),
                Resources.ResourceStrings.amm(),
                Resources.ResourceStrings.amN(),
                Resources.ResourceStrings.amn(),
                Resources.ResourceStrings.amO()
            });
            // Index 1 is the starting paper; BuildMapperOptions maps it through its default
            // branch.
            _paperSize.SelectedIndex = 1;
            _orientation = ThemeManager.CreateComboBox(new string[]
            {
                Resources.ResourceStrings.amo(),
                Resources.ResourceStrings.amP(),
                Resources.ResourceStrings.amp()
            });
            _orientation.SelectedIndex = 0;
            _scaleMode = ThemeManager.CreateComboBox(new string[]
            {
                Resources.ResourceStrings.amQ(),
                Resources.ResourceStrings.amq(),
                Resources.ResourceStrings.amR(),
                Resources.ResourceStrings.amr(),
                Resources.ResourceStrings.amS(),
                Resources.ResourceStrings.ams(),
                Resources.ResourceStrings.amT(),
                Resources.ResourceStrings.amt(),
                Resources.ResourceStrings.amU(),
                Resources.ResourceStrings.amu(),
                Resources.ResourceStrings.amV()
            });
            // Index 0 means fit to page; for every other entry, BuildMapperOptions parses the text
            // for a scale denominator.
            _scaleMode.SelectedIndex = 0;
            _marginMode = ThemeManager.CreateComboBox(new string[]
            {
                Resources.ResourceStrings.amv(),
                Resources.ResourceStrings.amW(),
                Resources.ResourceStrings.amw(),
                Resources.ResourceStrings.amX()
            });
            // The starting index 1 maps to a margin of 10 page units in BuildMapperOptions.
            _marginMode.SelectedIndex = 1;
            _colorMode = ThemeManager.CreateComboBox(new string[]
            {
                Resources.ResourceStrings.amx(),
                Resources.ResourceStrings.amY(),
                Resources.ResourceStrings.amy()
            });
            _colorMode.SelectedIndex = 0;
            _outputMode = ThemeManager.CreateComboBox(new string[]
            {
                Resources.ResourceStrings.amZ(),
                Resources.ResourceStrings.amz()
            });
            _outputMode.SelectedIndex = 0;
            _drawFrame = new CheckBox
            {
                Text = Resources.ResourceStrings.aNA(),
                Checked = true,
                Dock = DockStyle.Fill,
                Font = ThemeManager.BodyFont,
                ForeColor = ThemeManager.TextColor()
            };
            _openAfterExport = new CheckBox
            {
                Text = Resources.ResourceStrings.aNa(),
                Checked = true,
                Dock = DockStyle.Fill,
                Font = ThemeManager.BodyFont,
                ForeColor = ThemeManager.TextColor()
            };
            // Only settings that the preview draws are hooked; output mode and open-after-export
            // are not read by OnMapperPaint, so changing them triggers nothing here.
            EventHandler settingsChanged = (s, e) =>
            {
                UpdateMapperInfo();
                _mapperCanvas.Invalidate();
            };
            _paperSize.SelectedIndexChanged += settingsChanged;
            _orientation.SelectedIndexChanged += settingsChanged;
            _scaleMode.SelectedIndexChanged += settingsChanged;
            _marginMode.SelectedIndexChanged += settingsChanged;
            _colorMode.SelectedIndexChanged += settingsChanged;
            _drawFrame.CheckedChanged += settingsChanged;
            AddSettingRow(0, Resources.ResourceStrings.aNB(), _paperSize);
            AddSettingRow(1, Resources.ResourceStrings.aNb(), _orientation);
            AddSettingRow(2, Resources.ResourceStrings.aNC(), _scaleMode);
            AddSettingRow(3, Resources.ResourceStrings.aNc(), _marginMode);
            AddSettingRow(4, Resources.ResourceStrings.aND(), _colorMode);
            AddSettingRow(5, Resources.ResourceStrings.aNd(), _outputMode);
            settingsTable.Controls.Add(_drawFrame, 0, 6);
            settingsTable.SetColumnSpan(_drawFrame, 2);
            settingsTable.Controls.Add(_openAfterExport, 0, 7);
            settingsTable.SetColumnSpan(_openAfterExport, 2);
            Button btnExport = ThemeManager.CreateButton(Resources.ResourceStrings.aNE(), ThemeManager.SuccessColor(), new Color?(ThemeManager.SuccessLightColor()), true, 42);
            btnExport.Dock = DockStyle.Bottom;
            btnExport.Click += (s, e) => ExportMapper();
            // Export docks to the bottom; the top-docked select button, status label and settings
            // table stack from the last one added, so the select button is topmost.
            panel2.Controls.Add(btnExport);
            panel2.Controls.Add(settingsTable);
            panel2.Controls.Add(_mapperStatus);
            panel2.Controls.Add(button);

            Panel previewHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeManager.PageBackground(),
                Padding = new Padding(0, 0, 10, 0)
            };
            Panel panel3 = new Panel
            {
                Dock = DockStyle.Top,
                Height = 36,
                BackColor = ThemeManager.CardBackground(),
                Padding = new Padding(8, 4, 8, 4)
            };
            Button btnFitPreview = ThemeManager.CreateButton(Resources.ResourceStrings.alM(), ThemeManager.ButtonBackground(), new Color?(ThemeManager.DividerColor()), false, 26);
            btnFitPreview.Dock = DockStyle.Right;
            btnFitPreview.Width = 64;
            btnFitPreview.Click += (s, e) => ResetMapperZoom();
            Button btnActualSize = ThemeManager.CreateButton(Resources.ResourceStrings.aNe(), ThemeManager.AccentColor(), new Color?(ThemeManager.AccentLight()), false, 26);
            btnActualSize.Dock = DockStyle.Right;
            btnActualSize.Width = 82;
            btnActualSize.Click += (s, e) => SetMapperScale(1d);
            // Entry 0 is fit; entries 1 to 7 map to the fixed scales in the handler below and must
            // stay aligned with the array in SyncZoomPreset, which selects index i + 1.
            _zoomPreset = ThemeManager.CreateComboBox(new string[]
            {
                Resources.ResourceStrings.aNF(),
                Resources.ResourceStrings.aNf(),
                Resources.ResourceStrings.aNG(),
                Resources.ResourceStrings.aNg(),
                Resources.ResourceStrings.aNH(),
                Resources.ResourceStrings.aNh(),
                Resources.ResourceStrings.aNI(),
                Resources.ResourceStrings.aNi()
            });
            _zoomPreset.Dock = DockStyle.Right;
            _zoomPreset.Width = 132;
            _zoomPreset.SelectedIndex = 0;
            _zoomPreset.SelectedIndexChanged += (s, e) =>
            {
                // Code-driven index changes return here so they don't reset the scale and pan they
                // were only reflecting.
                if (_suppressZoomPreset)
                {
                    return;
                }
                switch (_zoomPreset.SelectedIndex)
                {
                    // Any other index, including -1 for no selection, changes nothing.
                    default:
                        return;
                    case 0:
                        ResetMapperZoom();
                        return;
                    case 1:
                        SetMapperScale(0.25);
                        return;
                    case 2:
                        SetMapperScale(0.5);
                        return;
                    case 3:
                        SetMapperScale(0.75);
                        return;
                    case 4:
                        SetMapperScale(1.0);
                        return;
                    case 5:
                        SetMapperScale(1.5);
                        return;
                    case 6:
                        SetMapperScale(2.0);
                        return;
                    case 7:
                        SetMapperScale(3.0);
                        return;
                }
            };
            Button btnZoomInPreview = ThemeManager.CreateButton(Resources.ResourceStrings.aiG(), ThemeManager.ButtonBackground(), new Color?(ThemeManager.DividerColor()), false, 26);
            btnZoomInPreview.Dock = DockStyle.Right;
            btnZoomInPreview.Width = 30;
            btnZoomInPreview.Click += (s, e) => ZoomMapper(1.25);
            Button btnZoomOutPreview = ThemeManager.CreateButton(Resources.ResourceStrings.cA(), ThemeManager.ButtonBackground(), new Color?(ThemeManager.DividerColor()), false, 26);
            btnZoomOutPreview.Dock = DockStyle.Right;
            btnZoomOutPreview.Width = 30;
            btnZoomOutPreview.Click += (s, e) => ZoomMapper(0.8);
            _mapperInfo = new Label
            {
                Text = Resources.ResourceStrings.aNJ(),
                Dock = DockStyle.Fill,
                Font = ThemeManager.BodyFont,
                ForeColor = ThemeManager.AccentLight(),
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Right-docked items stack from the last one added: fit at the far right, then actual
            // size, the preset list, zoom in and zoom out, with the info label filling the left.
            panel3.Controls.Add(_mapperInfo);
            panel3.Controls.Add(btnZoomOutPreview);
            panel3.Controls.Add(btnZoomInPreview);
            panel3.Controls.Add(_zoomPreset);
            panel3.Controls.Add(btnActualSize);
            panel3.Controls.Add(btnFitPreview);
            _mapperCanvas = new CanvasPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(44, 52, 64),
                Cursor = Cursors.Hand
            };
            _mapperCanvas.Paint += OnMapperPaint;
            // Wheel up multiplies by 1.15 and wheel down by 0.8695652173913044, which is 1/1.15,
            // so one notch in and one out return to the same scale unless a clamp was hit.
            _mapperCanvas.MouseWheel += (s, e) => ZoomMapper((e.Delta > 0) ? 1.15 : 0.8695652173913044);
            _mapperCanvas.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    _mapperMouseDown = true;
                    _mapperLastMouse = e.Location;
                }
            };
            // Drag deltas are added straight to the paper's pixel position; the sheet is not
            // Y-flipped, so no sign change is needed.
            _mapperCanvas.MouseMove += (s, e) =>
            {
                if (_mapperMouseDown)
                {
                    _mapPanX += e.X - _mapperLastMouse.X;
                    _mapPanY += e.Y - _mapperLastMouse.Y;
                    _mapperLastMouse = e.Location;
                    _mapperCanvas.Invalidate();
                }
            };
            _mapperCanvas.MouseUp += (s, e) =>
            {
                // Any button release ends the drag, not only the left one.
                _mapperMouseDown = false;
            };
            previewHost.Controls.Add(_mapperCanvas);
            previewHost.Controls.Add(panel3);
            panel.Controls.Add(previewHost);
            panel.Controls.Add(panel2);
            return panel;
        }

        private double GetZoomPercent()
        {
            // In fit mode the percentage is the fit scale relative to one page unit per screen
            // millimetre: a fit of 1.89 px per unit at 3.78 px per mm reads 50%. The 0.1 floor
            // avoids dividing by an unusable DPI value.
            if (_autoFit)
            {
                if (!(_pixelsPerMm > 0.1f))
                {
                    return 100d;
                }
                return _fitScale / _pixelsPerMm * 100d;
            }
            return _manualScale * 100d;
        }

        private void ResetMapperZoom()
        {
            _autoFit = true;
            _mapPanX = 0f;
            _mapPanY = 0f;
            // The flag is cleared in finally so a throwing index change cannot leave the preset
            // list permanently ignored.
            _suppressZoomPreset = true;
            try
            {
                if (_zoomPreset != null)
                {
                    _zoomPreset.SelectedIndex = 0;
                }
            }
            finally
            {
                _suppressZoomPreset = false;
            }
            UpdateMapperInfo();
            _mapperCanvas?.Invalidate();
        }

        private void SetMapperScale(double scale)
        {
            _autoFit = false;
            // Clamped to 0.15 to 5 with the pan reset, so a preset always shows the sheet centred;
            // 1.0 draws one page unit per screen millimetre and makes SyncZoomPreset select entry
            // 4.
            _manualScale = Utilities.Clamp(scale, 0.15, 5d);
            _mapPanX = 0f;
            _mapPanY = 0f;
            SyncZoomPreset();
            UpdateMapperInfo();
            _mapperCanvas?.Invalidate();
        }

        private void ZoomMapper(double factor)
        {
            // Leaving fit mode starts from the scale currently shown, fitScale/pixelsPerMm, so the
            // first step doesn't jump; 0.35 is used if no usable DPI value has been painted. A fit
            // of 0.5 zoomed by 1.25 becomes a manual 0.625. The pan is kept.
            if (_autoFit)
            {
                double current = (_pixelsPerMm > 0.1f) ? (_fitScale / _pixelsPerMm) : 0.35;
                _manualScale = Utilities.Clamp(current * factor, 0.15, 5d);
                _autoFit = false;
            }
            else
            {
                _manualScale = Utilities.Clamp(_manualScale * factor, 0.15, 5d);
            }
            SyncZoomPreset();
            UpdateMapperInfo();
            _mapperCanvas?.Invalidate();
        }

        private void SyncZoomPreset()
        {
            if (_zoomPreset == null)
            {
                return;
            }
            _suppressZoomPreset = true;
            try
            {
                if (_autoFit)
                {
                    _zoomPreset.SelectedIndex = 0;
                    return;
                }
                double[] presets = new double[]
                {
                    0.25,
                    0.5,
                    0.75,
                    1d,
                    1.5,
                    2d,
                    3d
                };
                // A manual scale within 0.03 of a preset selects it, with i + 1 skipping the fit
                // entry; otherwise the list keeps its previous selection, so 1.15 after one wheel
                // notch from entry 4 leaves entry 4 shown.
                for (int i = 0; i < presets.Length; i++)
                {
                    if (Math.Abs(_manualScale - presets[i]) < 0.03)
                    {
                        _zoomPreset.SelectedIndex = i + 1;
                        return;
                    }
                }
            }
            finally
            {
                // Runs on the early returns as well, so the flag is always cleared.
                _suppressZoomPreset = false;
            }
        }

        private void UpdateMapperInfo()
        {
            // Returns while the info label does not exist yet.
            if (_mapperInfo == null)
            {
                return;
            }
            Options options = BuildMapperOptions();
            // With a region selected, the label also shows the page width and height from
            // PageSizeFor, which receives the paper and orientation strings plus the region's
            // size.
            string pageText = (_mapperShape != null)
                ? string.Format(Resources.ResourceStrings.aNj(), options.GetTitle(),
                    PlotHelpers.PageSizeFor(options.GetTitle(), options.GetSubtitle(), _mapperShape.Width, _mapperShape.Height).Item1,
                    PlotHelpers.PageSizeFor(options.GetTitle(), options.GetSubtitle(), _mapperShape.Width, _mapperShape.Height).Item2)
                : options.GetTitle();
            double zoomPercent = GetZoomPercent();
            // Fit mode always shows a percentage; a manual zoom within 1.5 of 100% shows a fixed
            // resource text instead, so 99.2% uses the fixed text and 97% the formatted value.
            string zoomText = _autoFit ? string.Format(Resources.ResourceStrings.aNL(), zoomPercent) : ((Math.Abs(zoomPercent - 100d) < 1.5) ? Resources.ResourceStrings.aNk() : string.Format(Resources.ResourceStrings.aNK(), zoomPercent));
            _mapperInfo.Text = pageText + Resources.ResourceStrings.WC() + zoomText;
        }

        private Options BuildMapperOptions()
        {
            // Built fresh from the controls on every call; nothing is cached, so paint, the info
            // label and export each see the live settings.
            string paperSize;
            switch (_paperSize.SelectedIndex)
            {
                case 0:
                    paperSize = Resources.ResourceStrings.bF();
                    break;
                case 2:
                    paperSize = Resources.ResourceStrings.bE();
                    break;
                case 3:
                    paperSize = Resources.ResourceStrings.bd();
                    break;
                case 4:
                    paperSize = Resources.ResourceStrings.bD();
                    break;
                default:
                    paperSize = Resources.ResourceStrings.be();
                    break;
            }
            string orientation;
            switch (_orientation.SelectedIndex)
            {
                case 1:
                    orientation = Resources.ResourceStrings.Dk();
                    break;
                case 2:
                    orientation = Resources.ResourceStrings.DK();
                    break;
                default:
                    orientation = Resources.ResourceStrings.Dj();
                    break;
            }
            // Margin indices map to 5, 10, 15 and 20 page units, and any unknown index also gives
            // 10.
            double margin;
            switch (_marginMode.SelectedIndex)
            {
                case 0:
                    margin = 5d;
                    break;
                case 2:
                    margin = 15d;
                    break;
                case 3:
                    margin = 20d;
                    break;
                default:
                    margin = 10d;
                    break;
            }
            // Only index 0 is fit to page; any other selection uses a scale denominator, 500
            // unless parsing below succeeds.
            bool fitToPage = _scaleMode.SelectedIndex == 0;
            double scaleDenominator = 500d;
            if (!fitToPage)
            {
                // A resource substring is removed and the rest parsed in the invariant culture; a
                // failed parse sets 0, and anything under 10 falls back to 500. Text that reads
                // 200 after removal gives 200.
                double.TryParse(_scaleMode.Text.Replace(Resources.ResourceStrings.aNl(), Resources.ResourceStrings.C()).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out scaleDenominator);
                if (scaleDenominator < 10d)
                {
                    scaleDenominator = 500d;
                }
            }
            string colorMode;
            switch (_colorMode.SelectedIndex)
            {
                case 1:
                    colorMode = Resources.ResourceStrings.mu();
                    break;
                case 2:
                    colorMode = Resources.ResourceStrings.NU();
                    break;
                default:
                    colorMode = Resources.ResourceStrings.Mq();
                    break;
            }
            // Paper goes into the title, orientation into the subtitle, fit-to-page into
            // show-grid, the denominator into timeout, colour mode into the footer, the frame box
            // into show-legend and open-after-export into animate; OnMapperPaint and ExportMapper
            // read them back through the matching getters.
            Options options = new Options();
            options.SetTitle(paperSize);
            options.SetSubtitle(orientation);
            options.SetMargin(margin);
            options.SetShowGrid(fitToPage);
            options.SetTimeout(scaleDenominator);
            options.SetFooter(colorMode);
            options.SetShowLegend(_drawFrame.Checked);
            options.SetAnimate(_openAfterExport.Checked);
            return options;
        }

        private void SelectRegion()
        {
            // The form is hidden while the user picks in the drawing; on every path, finally shows
            // it, activates it, rethemes it and repaints the preview.
            Hide();
            try
            {
                Panel2 region;
                string message;
                if (PlotHelpers.SelectRegionInDrawing(out region, out message) && region != null)
                {
                    // A new region resets to fit mode with no pan and a manual scale of 1, and
                    // moves the preset list to fit while suppression is on, so its handler doesn't
                    // fire.
                    _mapperShape = region;
                    _autoFit = true;
                    _manualScale = 1d;
                    _mapPanX = 0f;
                    _mapPanY = 0f;
                    _suppressZoomPreset = true;
                    if (_zoomPreset != null)
                    {
                        _zoomPreset.SelectedIndex = 0;
                    }
                    _suppressZoomPreset = false;
                    _mapperStatus.Text = message;
                    _mapperStatus.ForeColor = ThemeManager.GreenColor();
                    UpdateMapperInfo();
                    return;
                }
                // On failure the previous region is kept. A dialog appears only for a non-empty
                // message that does not contain the ajF() substring, compared case-insensitively;
                // other failures pass silently.
                if (!string.IsNullOrWhiteSpace(message) && !StringExtensions.ContainsWithComparison(message, Resources.ResourceStrings.ajF(), StringComparison.OrdinalIgnoreCase))
                {
                    InfoDialog.Show(Resources.ResourceStrings.aNM(), Resources.ResourceStrings.zI(), message, null, ExportFormat.Json);
                }
            }
            finally
            {
                Show();
                BringToFront();
                Activate();
                ThemeManager.RefreshFormTheme(this);
                _mapperCanvas.Invalidate();
            }
        }

        private void OnMapperPaint(object sender, PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(Color.FromArgb(44, 52, 64));
            Options options = BuildMapperOptions();
            // With no region, PageSizeFor receives 420 by 297 as the shape size so an empty sheet
            // can still be previewed.
            double shapeWidth = _mapperShape?.Width ?? 420d;
            double shapeHeight = _mapperShape?.Height ?? 297d;
            (double, double) pageSize = PlotHelpers.PageSizeFor(options.GetTitle(), options.GetSubtitle(), shapeWidth, shapeHeight);
            double pageWidth = pageSize.Item1;
            double pageHeight = pageSize.Item2;
            float padding = 22f;
            float availableWidth = Math.Max(40f, _mapperCanvas.Width - 2f * padding);
            float availableHeight = Math.Max(40f, _mapperCanvas.Height - 2f * padding);
            // Fit scale fits the whole page, not the region, into the canvas less 22 px on each
            // side.
            float fitScale = (float)Math.Min(availableWidth / pageWidth, availableHeight / pageHeight);
            // Pixels per millimetre are the device DPI over 25.4, floored at 2.5; both values are
            // saved to fields for GetZoomPercent and ZoomMapper, so every paint refreshes them.
            float pixelsPerMm = Math.Max(2.5f, graphics.DpiX / 25.4f);
            _fitScale = fitScale;
            _pixelsPerMm = pixelsPerMm;
            // Converts page units to pixels: the fit scale in auto mode, otherwise the millimetre
            // size times the manual factor.
            float pixelScale = _autoFit ? fitScale : pixelsPerMm * (float)_manualScale;
            float paperWidth = (float)pageWidth * pixelScale;
            float paperHeight = (float)pageHeight * pixelScale;
            // Centres the sheet in the canvas, then shifts it by the accumulated drag offset.
            float paperX = (_mapperCanvas.Width - paperWidth) * 0.5f + _mapPanX;
            float paperY = (_mapperCanvas.Height - paperHeight) * 0.5f + _mapPanY;
            // Shadow first, offset 5 px, so the white sheet covers all of it except a strip along
            // the right and bottom edges.
            using (SolidBrush shadowBrush = new SolidBrush(Color.FromArgb(80, 0, 0, 0)))
            {
                graphics.FillRectangle(shadowBrush, paperX + 5f, paperY + 5f, paperWidth, paperHeight);
            }
            graphics.FillRectangle(Brushes.White, paperX, paperY, paperWidth, paperHeight);
            using (Pen borderPen = new Pen(Color.FromArgb(100, 116, 139), 1f))
            {
                graphics.DrawRectangle(borderPen, paperX, paperY, paperWidth, paperHeight);
            }
            // The margin is in page units and scales with the sheet; the printable rectangle stays
            // at least 4 px wide and high at extreme zoom-out.
            float marginPx = (float)options.GetMargin() * pixelScale;
            RectangleF printable = new RectangleF(paperX + marginPx, paperY + marginPx, Math.Max(4f, paperWidth - 2f * marginPx), Math.Max(4f, paperHeight - 2f * marginPx));
            // A ticked frame option draws a solid frame at the margin; otherwise a light dashed
            // guide marks the printable area.
            if (options.GetShowLegend())
            {
                using (Pen framePen = new Pen(Color.FromArgb(45, 62, 85), 1.2f))
                {
                    graphics.DrawRectangle(framePen, printable.X, printable.Y, printable.Width, printable.Height);
                }
            }
            else
            {
                Pen dashedPen = new Pen(Color.FromArgb(180, 200, 220), 1f);
                dashedPen.DashStyle = DashStyle.Dash;
                using (Pen pen = dashedPen)
                {
                    graphics.DrawRectangle(pen, printable.X, printable.Y, printable.Width, printable.Height);
                }
            }
            // Without a region, the printable area shows the paper name and page size, and drawing
            // stops.
            if (_mapperShape == null)
            {
                using (Font font = new Font(Resources.ResourceStrings.ID(), 10.5f, FontStyle.Bold))
                {
                    using (SolidBrush solidBrush = new SolidBrush(Color.FromArgb(100, 116, 139)))
                    {
                        using StringFormat stringFormat = new StringFormat
                        {
                            Alignment = StringAlignment.Center,
                            LineAlignment = StringAlignment.Center
                        };
                        graphics.DrawString(string.Format(Resources.ResourceStrings.aNm(), options.GetTitle(), pageWidth, pageHeight), font, solidBrush, printable, stringFormat);
                        return;
                    }
                }
            }
            // The usable page size never drops below 10 units, so a large margin still leaves a
            // positive fit ratio.
            double usableWidth = Math.Max(10d, pageWidth - 2d * options.GetMargin());
            double usableHeight = Math.Max(10d, pageHeight - 2d * options.GetMargin());
            // Drawing units to page units. Fit: the smaller usable-to-region ratio, so usable
            // 400x277 and region 2000x1000 give min(0.2, 0.277) = 0.2. Fixed: 1000/denominator
            // when the region's GetEnabled() is true (500 gives 2), else 1/(denominator/100) (500
            // gives 0.2); the Math.Max floors prevent division by zero.
            double drawingScale = options.GetShowGrid()
                ? Math.Min(usableWidth / _mapperShape.Width, usableHeight / _mapperShape.Height)
                : (_mapperShape.GetEnabled() ? 1000d / Math.Max(1d, options.GetTimeout()) : 1d / Math.Max(0.01, options.GetTimeout() / 100d));
            // Centres the scaled region on the page, not on the printable area; with equal margins
            // on both sides the two centres coincide.
            double offsetX = (pageWidth - _mapperShape.Width * drawingScale) * 0.5;
            double offsetY = (pageHeight - _mapperShape.Height * drawingScale) * 0.5;

            // Region coordinates are taken relative to its start point, scaled to page units,
            // offset for centring, then scaled to pixels.
            float ToScreenX(double x)
            {
                return paperX + (float)((offsetX + (x - _mapperShape.GetStartX()) * drawingScale) * pixelScale);
            }

            // Page Y counts up from the bottom edge of the sheet, so it is subtracted from that
            // edge.
            float ToScreenY(double y)
            {
                return paperY + paperHeight - (float)((offsetY + (y - _mapperShape.GetStartY()) * drawingScale) * pixelScale);
            }

            // The three bytes come from each curve's opacity, layer and order getters, used as
            // red, green and blue. When the footer equals mu() everything becomes near black; for
            // NU() the colour turns grey; otherwise red and green above 230 with blue below 80 are
            // replaced by (185, 138, 0).
            Color ShadeColor(byte red, byte green, byte blue)
            {
                if (options.GetFooter() == Resources.ResourceStrings.mu())
                {
                    return Color.FromArgb(18, 18, 18);
                }
                if (options.GetFooter() == Resources.ResourceStrings.NU())
                {
                    // The 0.299, 0.587 and 0.114 luminance weights give the grey, capped at 210 so
                    // light colours still show on the white sheet; (255, 255, 0) gives 225, which
                    // is capped to 210.
                    int gray = Math.Min(210, (int)(0.299 * red + 0.587 * green + 0.114 * blue));
                    return Color.FromArgb(gray, gray, gray);
                }
                if (red > 230 && green > 230 && blue < 80)
                {
                    return Color.FromArgb(185, 138, 0);
                }
                return Color.FromArgb(red, green, blue);
            }

            // The clip is set to the printable rectangle, so nothing draws into the margin, and
            // the previous clip is put back in finally.
            Region previousClip = graphics.Clip;
            graphics.SetClip(printable);
            try
            {
                // Three passes over the curves draw every fill first, then every line, then every
                // label, so lines and labels lie above fills whatever the curve order; curves with
                // too few points for their kind are skipped.
                foreach (Curve2 shape in _mapperShape.GetCurves().Where(curve => curve.GetSource() == ShapeKind.Polygon && curve.Points.Count >= 3))
                {
                    PointF[] points = shape.Points.Select(point => new PointF(ToScreenX(point.Item1), ToScreenY(point.Item2))).ToArray();
                    // In the mu() mode fills use light grey, because ShadeColor would make every
                    // fill near black there.
                    using (SolidBrush fillBrush = new SolidBrush((options.GetFooter() == Resources.ResourceStrings.mu()) ? Color.FromArgb(230, 230, 230) : ShadeColor(shape.GetOpacity(), shape.GetLayer(), shape.GetOrder())))
                    {
                        graphics.FillPolygon(fillBrush, points);
                    }
                }
                foreach (Curve2 shape in _mapperShape.GetCurves().Where(curve => curve.GetSource() == ShapeKind.Polyline && curve.Points.Count >= 2))
                {
                    PointF[] points = shape.Points.Select(point => new PointF(ToScreenX(point.Item1), ToScreenY(point.Item2))).ToArray();
                    // Line width is GetTension() times pixelScale, clamped between 0.75 and 3 px;
                    // drawingScale is not part of it.
                    using (Pen linePen = new Pen(ShadeColor(shape.GetOpacity(), shape.GetLayer(), shape.GetOrder()), Utilities.Clamp((float)(shape.GetTension() * pixelScale), 0.75f, 3f)))
                    {
                        // A curve marked closed with at least three points is drawn as a closed
                        // outline; otherwise it is drawn as an open line.
                        if (shape.GetClosed() && points.Length >= 3)
                        {
                            graphics.DrawPolygon(linePen, points);
                        }
                        else
                        {
                            graphics.DrawLines(linePen, points);
                        }
                    }
                }
                foreach (Curve2 label in _mapperShape.GetCurves().Where(curve => curve.GetSource() == ShapeKind.Label2 && curve.Points.Count > 0))
                {
                    // Text height is GetSpeed() through both scales times 1.12, clamped between
                    // 2.5 and 96; the font uses GraphicsUnit.Pixel, so this is a pixel height.
                    float fontSize = Utilities.Clamp((float)(label.GetSpeed() * drawingScale * pixelScale * 1.12), 2.5f, 96f);
                    float x = ToScreenX(label.Points[0].Item1);
                    float y = ToScreenY(label.Points[0].Item2);
                    using (Font font = new Font(Resources.ResourceStrings.gY(), fontSize, FontStyle.Regular, GraphicsUnit.Pixel))
                    {
                        using (SolidBrush textBrush = new SolidBrush(ShadeColor(label.GetOpacity(), label.GetLayer(), label.GetOrder())))
                        {
                            // Save and Restore limit the translate and rotate to this label; the
                            // GetScale() angle is treated as radians, converted to degrees and
                            // negated because screen Y points down.
                            GraphicsState state = graphics.Save();
                            graphics.TranslateTransform(x, y);
                            if (Math.Abs(label.GetScale()) > 0.0001)
                            {
                                graphics.RotateTransform((float)(-label.GetScale() * 180d / Math.PI));
                            }
                            // One resource string in the caption is replaced by another before the
                            // caption is split on newline characters.
                            string[] lines = label.GetCaption().Replace(Resources.ResourceStrings.ed(), Resources.ResourceStrings.aX()).Split('\n');
                            float lineHeight = fontSize * 1.28f;
                            // Multi-line text is centred vertically on the anchor, while a single
                            // line sits one font height above it. With 3 lines at 10 px, the line
                            // height is 12.8 and the tops are at -19.2, -6.4 and 6.4.
                            float top = (lines.Length > 1) ? (-(lines.Length * lineHeight * 0.5f)) : (-fontSize);
                            for (int i = 0; i < lines.Length; i++)
                            {
                                string text = lines[i].Trim();
                                // Blank lines are not drawn but keep their slot, so the lines
                                // after them keep their spacing.
                                if (!string.IsNullOrEmpty(text))
                                {
                                    graphics.DrawString(text, font, textBrush, 0f, top + i * lineHeight);
                                }
                            }
                            graphics.Restore(state);
                        }
                    }
                }
            }
            finally
            {
                graphics.Clip = previousClip;
                previousClip.Dispose();
            }
        }

        private void ExportMapper()
        {
            // Without a selected region, only a notice is shown and no file dialog opens.
            if (_mapperShape == null)
            {
                InfoDialog.Show(Resources.ResourceStrings.aNN(), Resources.ResourceStrings.aNn(), Resources.ResourceStrings.aNO(), null, ExportFormat.Csv);
                return;
            }
            Options options = BuildMapperOptions();
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Title = Resources.ResourceStrings.aNo();
            saveFileDialog.Filter = Resources.ResourceStrings.aNP();
            // The suggested file name is formatted from the paper name and the current time.
            saveFileDialog.FileName = string.Format(Resources.ResourceStrings.aNp(), options.GetTitle(), DateTime.Now);
            using (SaveFileDialog dialog = saveFileDialog)
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                bool success;
                string message;
                // Output index 1 hands off through PlotSelectionViaCommand and minimises the form
                // on success; the open-after-export option is used only in the other branch.
                if (_outputMode.SelectedIndex == 1)
                {
                    success = PlotHelpers.PlotSelectionViaCommand(_mapperShape, options, dialog.FileName, out message);
                    if (success)
                    {
                        WindowState = FormWindowState.Minimized;
                    }
                }
                else
                {
                    // WritePdfFile writes to the chosen path; on success with the open option
                    // ticked, the file is opened through the shell, and a failure to launch it is
                    // ignored.
                    success = PlotHelpers.WritePdfFile(_mapperShape, options, dialog.FileName, out message);
                    if (success && options.GetAnimate())
                    {
                        try
                        {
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
                }
                // Detail pairs with the paper and file path are passed only on success; the
                // success flag also picks the heading and the ExportFormat.
                InfoDialog.Show(success ? Resources.ResourceStrings.aNQ() : Resources.ResourceStrings.amb(), options.GetTitle(), message, success ? new ValueTuple<string, string>[]
                {
                    new ValueTuple<string, string>(Resources.ResourceStrings.aNq(), options.GetTitle()),
                    new ValueTuple<string, string>(Resources.ResourceStrings.aLG(), dialog.FileName)
                } : null, success ? ExportFormat.Csv : ExportFormat.Json);
            }
        }

        private void OnThemeChanged()
        {
            // Grid styles and mode-button colours are set explicitly, so they are applied again
            // for the new theme; both canvases are repainted.
            RefreshGridTheme();
            RefreshModeButtons();
            _mapperCanvas?.Invalidate();
            _canvas?.Invalidate();
        }

        private void OnAreaModeClick(object sender, EventArgs e)
        {
            SwitchMode(0);
        }

        private void OnMapperModeClick(object sender, EventArgs e)
        {
            SwitchMode(1);
        }

        private void OnCalculateClick(object sender, EventArgs e)
        {
            // The calculate button always requests both drawing and plotting.
            RunExport(true, true);
        }

        private void OnCloseClick(object sender, EventArgs e)
        {
            Close();
        }

        private void OnBrowseClick(object sender, EventArgs e)
        {
            LoadPointFile();
        }

        private void OnPasteClick(object sender, EventArgs e)
        {
            PasteCoordinates();
        }

        private void OnSendClick(object sender, EventArgs e)
        {
            SendToCad();
        }

        private void OnOutputChanged(object sender, EventArgs e)
        {
            RefreshGridTheme();
        }

        private void OnShowSourceClick(object sender, EventArgs e)
        {
            ShowSource();
        }

        private CheckBox CreateCheckBox(string text, bool isChecked)
        {
            CheckBox checkBox = new CheckBox
            {
                Text = text,
                Checked = isChecked,
                AutoSize = true,
                Margin = new Padding(4, 3, 14, 0),
                Font = ThemeManager.BodyFont,
                ForeColor = ThemeManager.TextColor()
            };
            // Each option box recalculates, and Recalculate ends with a canvas repaint, so the
            // preview follows the options at once.
            checkBox.CheckedChanged += OnOptionCheckedChanged;
            return checkBox;
        }

        private void OnOptionCheckedChanged(object sender, EventArgs e)
        {
            Recalculate();
        }

        private void OnGridCellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Skips changes made by code, which set _updating and call Recalculate themselves.
            if (_updating)
            {
                return;
            }
            Recalculate();
        }

        private void OnGridSelectionChanged(object sender, EventArgs e)
        {
            // Only repaints; the highlighted marker is chosen from the selected row during paint.
            _canvas?.Invalidate();
        }

        private void OnMoveUpClick(object sender, EventArgs e)
        {
            MoveSelected(-1);
        }

        private void OnMoveDownClick(object sender, EventArgs e)
        {
            MoveSelected(1);
        }

        private void OnSortClick(object sender, EventArgs e)
        {
            SortByAngle();
        }

        private void OnReverseClick(object sender, EventArgs e)
        {
            ReverseRows();
        }

        private void OnAddRowClick(object sender, EventArgs e)
        {
            AddRow();
        }

        private void OnRemoveRowClick(object sender, EventArgs e)
        {
            RemoveSelectedRows();
        }

        private void OnZoomFitClick(object sender, EventArgs e)
        {
            // Back to the fitted view with no pan; the fit itself is recomputed on each paint.
            _zoom = 1.0;
            _panX = 0f;
            _panY = 0f;
            UpdateZoomLabel();
            _canvas.Invalidate();
        }

        private void OnZoomInClick(object sender, EventArgs e)
        {
            // Each click multiplies by 1.3, capped at 12: from 1, the tenth click would give about
            // 13.8 and stops at 12.
            _zoom = Math.Min(12d, _zoom * 1.3);
            UpdateZoomLabel();
            _canvas.Invalidate();
        }

        private void OnZoomOutClick(object sender, EventArgs e)
        {
            // Dividing by 1.3 with a floor of 0.4, the smallest zoom the other handlers allow.
            _zoom = Math.Max(0.4, _zoom / 1.3);
            UpdateZoomLabel();
            _canvas.Invalidate();
        }

        private void OnCanvasMouseWheel(object sender, MouseEventArgs e)
        {
            // The wheel uses a finer 1.2 step within the same 0.4 to 12 limits; scaling centres on
            // the drawing's centre plus pan, not on the cursor.
            _zoom = ((e.Delta > 0) ? Math.Min(12d, _zoom * 1.2) : Math.Max(0.4, _zoom / 1.2));
            UpdateZoomLabel();
            _canvas.Invalidate();
        }

        private void OnCanvasMouseDown(object sender, MouseEventArgs e)
        {
            // Only the left button starts a pan; the start point is the reference for the next
            // move delta.
            if (e.Button == MouseButtons.Left)
            {
                _panning = true;
                _lastMouse = e.Location;
            }
        }

        private void OnCanvasMouseMove(object sender, MouseEventArgs e)
        {
            if (_panning)
            {
                // Deltas since the last move accumulate into the pan, and the reference point
                // moves with the mouse so each delta is counted once.
                _panX += e.X - _lastMouse.X;
                _panY += e.Y - _lastMouse.Y;
                _lastMouse = e.Location;
                _canvas.Invalidate();
            }
        }

        private void OnCanvasMouseUp(object sender, MouseEventArgs e)
        {
            // Any button release ends the pan.
            _panning = false;
        }

        /// <summary>
        /// DoubleBuffered is protected on Control, so a subclass is needed to set it; ResizeRedraw
        /// repaints the whole surface on resize because both paint handlers compute their fit from
        /// the current size.
        /// </summary>
        private sealed class CanvasPanel : Panel
        {
            public CanvasPanel()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
            }
        }
    }
}
