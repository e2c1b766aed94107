/*
 * Hosts a web map beside the drawing: the user picks a point in the drawing, sees its projected
 * X/Y and its longitude/latitude, can copy them, and can move a marker to that point in the
 * embedded browser. A scan turns the picked point and a radius into a bounding box, gathers parcel
 * IDs through injected scripts, and imports them into the drawing; when that yields nothing, a
 * fetch is tried with the links seen so far. Browser downloads with certain extensions are
 * redirected to a local folder and imported once they complete, and chosen files can be imported
 * directly. State shared across handlers: the picked coordinates (set by PickPoint, needed by
 * locate and scan), the captured link set (filled from network responses and page scripts, read by
 * the scan), and a running import count. The browser is initialised only after the form is first
 * shown, and every browser-dependent action checks `_browserReady` first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using CadTools;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ResourceStrings = Resources.ResourceStrings;

namespace App
{
    /// <summary>
    /// Single-window form; every field is built in the constructor, and the browser is wired up
    /// later, asynchronously, from the Shown event.
    /// </summary>
    public sealed class MainForm5 : Form
    {
        /// <summary>
        /// Imports land here: redirected downloads are saved here, and the file dialog opens here
        /// when the folder exists. It sits under the user's Personal folder and is created on
        /// demand before each use.
        /// </summary>
        private static readonly string DefaultDownloadDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            ResourceStrings.DownloadsSubfolder());

        /// <summary>
        /// WebView2 user data folder passed to CoreWebView2Environment.CreateAsync, so the embedded
        /// browser's profile data is kept here between sessions rather than in a default location.
        /// </summary>
        private static readonly string UserDataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ResourceStrings.AppDataFolder(),
            ResourceStrings.BrowserDataFolder());

        private readonly WebView2 _browser;
        private readonly ComboBox _zoneBox;
        private readonly TextBox _xBox;
        private readonly TextBox _yBox;
        private readonly TextBox _coordinateBox;
        private readonly CheckBox _autoImportBox;
        private readonly CheckBox _zoomToResultBox;
        private readonly ComboBox _radiusBox;
        private readonly Button _scanButton;
        private readonly Label _statusLabel;
        /// <summary>
        /// Case-insensitive set of base URLs, so two links that differ only in letter case are
        /// stored once. Entries come from OnWebResourceResponseReceived and from the link-reading
        /// script in CollectParcelIdsAsync. They accumulate for the window's lifetime; nothing in
        /// this class removes them.
        /// </summary>
        private readonly HashSet<string> _capturedLinks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null until PickPoint succeeds. LocateOnMapAsync and ScanAreaAsync refuse to run while
        /// either coordinate has no value.
        /// </summary>
        private double? _latitude;
        private double? _longitude;
        /// <summary>
        /// Set only after CoreWebView2 exists and its handlers are attached. It keeps
        /// InitializeBrowserAsync from running twice and lets the home button, marker moves and
        /// parcel collection quietly do nothing before then.
        /// </summary>
        private bool _browserReady;
        /// <summary>
        /// Running total of imported items across downloads, file imports and scans;
        /// OnNavigationCompleted shows it in the status bar.
        /// </summary>
        private int _importedCount;

        public MainForm5()
        {
            Text = ResourceStrings.WindowTitle();
            // Automatic scaling is off, so the pixel widths given to the layout columns below are
            // used exactly as written, whatever the display scaling.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1220, 780);
            MinimumSize = new Size(960, 600);
            BackColor = ThemeManager.PageBackground();
            ForeColor = ThemeManager.TextColor();

            _browser = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = ThemeManager.PageBackground()
            };

            Panel topBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 52,
                BackColor = ThemeManager.SidebarBackground(),
                Padding = new Padding(8, 7, 8, 7)
            };

            // Eleven columns match the eleven controls added below, each by column index. The two
            // 50-percent columns hold the X and Y boxes and split the width left over after the
            // fixed columns equally.
            TableLayoutPanel searchLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 11,
                RowCount = 1,
                BackColor = ThemeManager.SidebarBackground()
            };
            searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180f));
            searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96f));
            searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 134f));
            searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52f));
            searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76f));
            searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58f));
            searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78f));
            searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84f));
            searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108f));
            searchLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            Label zoneLabel = new Label
            {
                Text = ResourceStrings.ZoneLabel(),
                Dock = DockStyle.Fill,
                Font = ThemeManager.HeadingFont,
                ForeColor = ThemeManager.TextColor(),
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Option order matters: GetUtmZone maps SelectedIndex 0, 1, 2 to zones 17, 18, 19.
            // Reordering or adding options means updating that switch. With no selection (index
            // -1) it falls back to 17.
            _zoneBox = ThemeManager.CreateComboBox(new[]
            {
                ResourceStrings.ZoneOption17(),
                ResourceStrings.ZoneOption18(),
                ResourceStrings.ZoneOption19()
            });
            Button pickPointButton = ThemeManager.CreateButton(ResourceStrings.PickPointButton(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 34);
            pickPointButton.Click += delegate { PickPoint(); };

            Label xLabel = new Label
            {
                Text = ResourceStrings.XLabel(),
                Dock = DockStyle.Fill,
                Font = ThemeManager.ButtonFont,
                ForeColor = ThemeManager.AccentLight(),
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 4, 0)
            };
            _xBox = ThemeManager.CreateTextBox(ResourceStrings.Empty(), true);
            _xBox.BackColor = ThemeManager.InputBackground();
            _xBox.ForeColor = ThemeManager.TextColor();
            // Selecting the whole value on click makes manual copying of the read-only result a
            // single action.
            _xBox.Click += delegate { _xBox.SelectAll(); };
            Button copyXButton = ThemeManager.CreateButton(ResourceStrings.CopyXButton(), ThemeManager.TealColor(), ThemeManager.GreenColor(), false, 32);
            copyXButton.Click += delegate { CopyValue(_xBox, ResourceStrings.XCopyName()); };

            Label yLabel = new Label
            {
                Text = ResourceStrings.YLabel(),
                Dock = DockStyle.Fill,
                Font = ThemeManager.ButtonFont,
                ForeColor = ThemeManager.AccentLight(),
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 4, 0)
            };
            _yBox = ThemeManager.CreateTextBox(ResourceStrings.Empty(), true);
            _yBox.BackColor = ThemeManager.InputBackground();
            _yBox.ForeColor = ThemeManager.TextColor();
            _yBox.Click += delegate { _yBox.SelectAll(); };
            Button copyYButton = ThemeManager.CreateButton(ResourceStrings.CopyYButton(), ThemeManager.TealColor(), ThemeManager.GreenColor(), false, 32);
            copyYButton.Click += delegate { CopyValue(_yBox, ResourceStrings.YCopyName()); };

            Button homeButton = ThemeManager.CreateButton(ResourceStrings.HomeButton(), ThemeManager.InputBackground(), ThemeManager.DividerColor(), false, 34);
            homeButton.Click += delegate
            {
                // CoreWebView2 is null until initialisation finishes, so the click does nothing
                // until then.
                if (_browserReady)
                {
                    _browser.CoreWebView2?.Navigate(ResourceStrings.MapHomeUrl());
                }
            };

            Button openExternalButton = ThemeManager.CreateButton(ResourceStrings.OpenInBrowserButton(), ThemeManager.InputBackground(), ThemeManager.AccentLight(), false, 34);
            // Opens the same home URL outside the app, through HelpLinks. This does not depend on
            // the embedded browser being ready, so it still works if WebView2 failed to start.
            openExternalButton.Click += delegate { HelpLinks.OpenUrl(ResourceStrings.ExternalLinkTitle(), ResourceStrings.MapHomeUrl()); };

            searchLayout.Controls.Add(zoneLabel, 0, 0);
            searchLayout.Controls.Add(_zoneBox, 1, 0);
            searchLayout.Controls.Add(pickPointButton, 2, 0);
            searchLayout.Controls.Add(xLabel, 3, 0);
            searchLayout.Controls.Add(_xBox, 4, 0);
            searchLayout.Controls.Add(copyXButton, 5, 0);
            searchLayout.Controls.Add(yLabel, 6, 0);
            searchLayout.Controls.Add(_yBox, 7, 0);
            searchLayout.Controls.Add(copyYButton, 8, 0);
            searchLayout.Controls.Add(homeButton, 9, 0);
            searchLayout.Controls.Add(openExternalButton, 10, 0);
            ThemeManager.SetControlRole(topBar, ResourceStrings.ToolbarRole());
            ThemeManager.SetControlRole(searchLayout, ResourceStrings.ToolbarRole());
            ThemeManager.SetControlRole(zoneLabel, ResourceStrings.ToolbarTitleRole());
            topBar.Controls.Add(searchLayout);

            Panel accent = new Panel { Dock = DockStyle.Top, Height = 2, BackColor = ThemeManager.AccentLight() };

            Panel browserBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 48,
                BackColor = ThemeManager.CardBackground(),
                Padding = new Padding(8, 6, 8, 6)
            };
            // Nine columns for the nine controls placed below. Only the coordinate text box column
            // is percent-sized, so it takes all width not claimed by the fixed-width buttons and
            // checkbox.
            TableLayoutPanel browserLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 9,
                RowCount = 1,
                BackColor = ThemeManager.CardBackground()
            };
            browserLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62f));
            browserLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            browserLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
            browserLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96f));
            browserLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84f));
            browserLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 152f));
            browserLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155f));
            browserLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 138f));
            browserLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92f));
            browserLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            _coordinateBox = ThemeManager.CreateTextBox(ResourceStrings.Empty(), true);
            _coordinateBox.BackColor = ThemeManager.InputBackground();
            _coordinateBox.ForeColor = ThemeManager.TextColor();
            _coordinateBox.Click += delegate { _coordinateBox.SelectAll(); };
            Button copyCoordinatesButton = ThemeManager.CreateButton(ResourceStrings.CopyCoordinatesButton(), ThemeManager.InputBackground(), ThemeManager.AccentLight(), false, 32);
            copyCoordinatesButton.Click += delegate { CopyValue(_coordinateBox, ResourceStrings.CoordinatesCopyName()); };
            Button locateButton = ThemeManager.CreateButton(ResourceStrings.LocateButton(), ThemeManager.AmberColor(), ThemeManager.YellowColor(), false, 32);
            // Async lambda handler: the UI stays responsive while the marker script runs, and
            // exceptions are absorbed inside MoveMapMarkerAsync.
            locateButton.Click += async delegate { await LocateOnMapAsync(); };
            // Option order is fixed: ScanAreaAsync maps indices 0 to 4 to 50, 100, 150, 300 and
            // 500 metres, and any other index to 150.
            _radiusBox = ThemeManager.CreateComboBox(new[]
            {
                ResourceStrings.RadiusOption50(),
                ResourceStrings.RadiusOption100(),
                ResourceStrings.RadiusOption150(),
                ResourceStrings.RadiusOption300(),
                ResourceStrings.RadiusOption500()
            });
            // Index 2 pre-selects the 150 m option, the same value ScanAreaAsync uses as its
            // fallback.
            _radiusBox.SelectedIndex = 2;
            _scanButton = ThemeManager.CreateButton(ResourceStrings.ScanButton(), ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), false, 32);
            _scanButton.Click += async delegate { await ScanAreaAsync(); };
            // Read when each download starts. Unchecking it makes later downloads follow
            // WebView2's default handling, with no redirect and no import.
            _autoImportBox = new CheckBox
            {
                Text = ResourceStrings.AutoImportDownloadsCheck(),
                Checked = true,
                Dock = DockStyle.Fill,
                ForeColor = ThemeManager.SecondaryTextColor(),
                Font = ThemeManager.BodyFont,
                Padding = new Padding(6, 0, 0, 0)
            };
            Button importFilesButton = ThemeManager.CreateButton(ResourceStrings.ImportFilesButton(), ThemeManager.TealColor(), ThemeManager.GreenColor(), false, 32);
            importFilesButton.Click += delegate { ImportFromFiles(); };
            Button closeButton = ThemeManager.CreateButton(ResourceStrings.CloseButton(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 32);
            // The drawing gets focus and is zoomed to the parcel extents before the window closes,
            // so the result of the session is in view.
            closeButton.Click += delegate
            {
                LabelTools.FocusAutoCad();
                ParcelImporter.ZoomToParcelExtents();
                Close();
            };

            browserLayout.Controls.Add(ThemeManager.CreateFieldLabel(ResourceStrings.CoordinatesLabel(), true), 0, 0);
            browserLayout.Controls.Add(_coordinateBox, 1, 0);
            browserLayout.Controls.Add(copyCoordinatesButton, 2, 0);
            browserLayout.Controls.Add(locateButton, 3, 0);
            browserLayout.Controls.Add(_radiusBox, 4, 0);
            browserLayout.Controls.Add(_scanButton, 5, 0);
            browserLayout.Controls.Add(_autoImportBox, 6, 0);
            browserLayout.Controls.Add(importFilesButton, 7, 0);
            browserLayout.Controls.Add(closeButton, 8, 0);
            browserBar.Controls.Add(browserLayout);

            Panel statusBar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 36,
                BackColor = ThemeManager.CardBackground(),
                Padding = new Padding(10, 4, 10, 4)
            };
            // Read at the moment each import runs, not when a download or scan starts.
            _zoomToResultBox = new CheckBox
            {
                Text = ResourceStrings.ZoomToResultCheck(),
                Checked = true,
                Dock = DockStyle.Right,
                Width = 148,
                ForeColor = ThemeManager.MutedTextColor(),
                Font = ThemeManager.BodyFont
            };
            _statusLabel = new Label
            {
                Text = ResourceStrings.StatusReady(),
                Dock = DockStyle.Fill,
                Font = ThemeManager.BodyFont,
                ForeColor = ThemeManager.SecondaryTextColor(),
                TextAlign = ContentAlignment.MiddleLeft
            };
            // The Fill label is added before the Right-docked checkbox. WinForms docks later-added
            // controls first, so the checkbox claims the right edge and the label fills what
            // remains.
            statusBar.Controls.Add(_statusLabel);
            statusBar.Controls.Add(_zoomToResultBox);

            // Docking follows the reverse of the order controls are added. The top bar, added
            // last, docks first and sits at the very top, with the accent line and browser bar
            // stacked under it and the status bar at the bottom. The browser, added first, fills
            // the space left over.
            Controls.Add(_browser);
            Controls.Add(statusBar);
            Controls.Add(browserBar);
            Controls.Add(accent);
            Controls.Add(topBar);
            ThemeManager.CreateTitleBar(this, true, true, true);

            ThemeManager.RegisterForm(this, null);
            // Deferred to Shown so the window handle exists and the form is already visible while
            // the browser environment is created; the Shown handler awaits it without blocking.
            Shown += async (_, __) => await InitializeBrowserAsync();
        }

        /// <summary>
        /// Translates the zone selector's position into the zone number passed to the importers;
        /// any index other than 1 or 2, including no selection, gives 17.
        /// </summary>
        private int GetUtmZone()
        {
            switch (_zoneBox.SelectedIndex)
            {
                case 1: return 18;
                case 2: return 19;
                default: return 17;
            }
        }

        /// <summary>
        /// Creates the browser environment with the app's own data folder, attaches every event
        /// handler, and only then marks the browser ready and navigates home. Attaching handlers
        /// first means responses and downloads from the very first page are already observed.
        /// </summary>
        private async Task InitializeBrowserAsync()
        {
            if (_browserReady)
            {
                return;
            }
            try
            {
                // Runs before any WebView2 object is created, inside the try, so a failure here is
                // reported through the same dialog as a browser start-up failure.
                PlanImporter.LoadBundledAssembly();
                // CreateDirectory does nothing when the folder already exists, so repeated
                // start-ups are fine.
                Directory.CreateDirectory(UserDataDirectory);
                Directory.CreateDirectory(DefaultDownloadDirectory);
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, UserDataDirectory, null);
                await _browser.EnsureCoreWebView2Async(environment);
                CoreWebView2 core = _browser.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = true;
                core.Settings.IsStatusBarEnabled = false;
                // Default context menus stay available to the user, while developer tools and the
                // browser status bar are turned off.
                core.Settings.AreDevToolsEnabled = false;
                core.DownloadStarting += OnDownloadStarting;
                core.WebResourceResponseReceived += OnWebResourceResponseReceived;
                core.NewWindowRequested += OnNewWindowRequested;
                core.NavigationCompleted += OnNavigationCompleted;
                _browserReady = true;
                core.Navigate(ResourceStrings.MapHomeUrl());
            }
            catch (Exception ex)
            {
                _statusLabel.Text = ResourceStrings.StatusBrowserFailed();
                InfoDialog.Show(
                    ResourceStrings.BrowserFailedTitle(),
                    ResourceStrings.BrowserFailedHeading(),
                    ResourceStrings.BrowserFailedPrefix() + ex.Message + ResourceStrings.BrowserFailedSuffix(),
                    null,
                    ExportFormat.Json);
            }
        }

        /// <summary>
        /// Runs after every navigation, successful or not, and resets the status line to the layer
        /// name and the running import count. This overwrites any earlier status message.
        /// </summary>
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            _statusLabel.Text = string.Format(ResourceStrings.StatusBrowserReadyFormat(), ResourceStrings.LayerName(), _importedCount);
        }

        /// <summary>
        /// Pop-ups whose URL contains the configured fragment open in the same view instead of a
        /// new window. All other new-window requests are left to WebView2's default behaviour.
        /// </summary>
        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(e.Uri) &&
                StringExtensions.ContainsWithComparison(e.Uri, ResourceStrings.NewWindowUrlFragment(), StringComparison.OrdinalIgnoreCase))
            {
                e.Handled = true;
                _browser.CoreWebView2?.Navigate(e.Uri);
            }
        }

        /// <summary>
        /// Takes over downloads whose extension is on the import list: the file is saved under
        /// DefaultDownloadDirectory with a new name, the default download UI is suppressed, and the
        /// file is imported when the transfer completes. Other downloads are left untouched.
        /// </summary>
        private void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            if (!_autoImportBox.Checked)
            {
                return;
            }
            try
            {
                // A null ResultFilePath falls back to a configured default name, so the extension
                // test below still has a string to work on.
                string fileName = Path.GetFileName(e.ResultFilePath ?? ResourceStrings.DefaultDownloadName());
                // The extension keeps its leading dot and is lowercased before being compared with
                // the eight configured extensions.
                string extension = Path.GetExtension(fileName).ToLowerInvariant();
                bool canImport = extension == ResourceStrings.ImportExtension1() ||
                                 extension == ResourceStrings.ImportExtension2() ||
                                 extension == ResourceStrings.ImportExtension3() ||
                                 extension == ResourceStrings.ImportExtension4() ||
                                 extension == ResourceStrings.ImportExtension5() ||
                                 extension == ResourceStrings.ImportExtension6() ||
                                 extension == ResourceStrings.ImportExtension7() ||
                                 extension == ResourceStrings.ImportExtension8();
                if (!canImport)
                {
                    return;
                }
                Directory.CreateDirectory(DefaultDownloadDirectory);
                string baseName = Path.GetFileNameWithoutExtension(fileName);
                // The new name is built from the original base name, the current local time and
                // the extension, passed in that order to the configured format string.
                string target = Path.Combine(
                    DefaultDownloadDirectory,
                    string.Format(ResourceStrings.DownloadFileNameFormat(), baseName, DateTime.Now, extension));
                e.ResultFilePath = target;
                // Marking the event handled suppresses WebView2's default download dialog, while
                // the download itself continues to the path set above.
                e.Handled = true;
                _statusLabel.Text = ResourceStrings.StatusDownloadingPrefix() + fileName + ResourceStrings.StatusDownloadingSuffix();
                // The zone is captured now, so changing the selector while a file is downloading
                // does not affect how that file is imported.
                int zone = GetUtmZone();
                CoreWebView2DownloadOperation operation = e.DownloadOperation;
                // StateChanged also fires for interrupted downloads. Only the Completed state
                // triggers an import, so an interrupted transfer leaves the "downloading" status
                // text in place.
                operation.StateChanged += delegate
                {
                    if (operation.State == CoreWebView2DownloadState.Completed)
                    {
                        int imported;
                        string status;
                        // On success the item count is added to the running total; on failure the
                        // importer's status text becomes the error shown in the status bar.
                        if (ParcelImporter.ImportFile(target, zone, _zoomToResultBox.Checked, out imported, out status))
                        {
                            _importedCount += imported;
                            _statusLabel.Text = string.Format(ResourceStrings.StatusImportedFormat(), status, _importedCount);
                            return;
                        }
                        _statusLabel.Text = ResourceStrings.StatusImportFailedPrefix() + status;
                    }
                };
            }
            catch (Exception ex)
            {
                _statusLabel.Text = ResourceStrings.StatusDownloadPathFailed() + ex.Message;
            }
        }

        /// <summary>
        /// Hides this window so the user can click in the drawing, converts the picked point using
        /// the selected zone, and publishes the results to the text boxes, stored coordinates,
        /// clipboard and map.
        /// </summary>
        private void PickPoint()
        {
            int zone = GetUtmZone();
            Visible = false;
            try
            {
                double x;
                double y;
                double latitude;
                double longitude;
                string status;
                // When the pick is cancelled or fails, the boxes and stored coordinates keep their
                // previous values and the returned status is not shown.
                if (PlanImporter.TryPickPointAndConvert(zone, true, out x, out y, out latitude, out longitude, out status))
                {
                    _latitude = latitude;
                    _longitude = longitude;
                    // Invariant culture keeps a dot as the decimal separator whatever the Windows
                    // locale, so copied values paste the same everywhere.
                    _xBox.Text = x.ToString(ResourceStrings.ProjectedNumberFormat(), CultureInfo.InvariantCulture);
                    _yBox.Text = y.ToString(ResourceStrings.ProjectedNumberFormat(), CultureInfo.InvariantCulture);
                    // Longitude comes first, then the separator, then latitude; MoveMapMarkerAsync
                    // writes the pair in the same order.
                    _coordinateBox.Text = longitude.ToString(ResourceStrings.GeographicNumberFormat(), CultureInfo.InvariantCulture) +
                                          ResourceStrings.CoordinateSeparator() +
                                          latitude.ToString(ResourceStrings.GeographicNumberFormat(), CultureInfo.InvariantCulture);
                    // Clipboard access can throw, for example while another process holds the
                    // clipboard; a failure only skips the automatic copy.
                    try { Clipboard.SetText(_coordinateBox.Text); } catch { }
                    _statusLabel.Text = string.Format(ResourceStrings.StatusPointPickedFormat(), zone, _xBox.Text, _yBox.Text, _coordinateBox.Text);
                    // Fire-and-forget call: the pick returns without waiting for the map, and
                    // MoveMapMarkerAsync absorbs its own exceptions.
                    _ = MoveMapMarkerAsync(latitude, longitude);
                }
            }
            finally
            {
                Visible = true;
                BringToFront();
            }
        }

        /// <summary>
        /// Copies the trimmed box text and reports it in the status bar. Blank text reports
        /// "nothing to copy" instead, and a clipboard failure is silently ignored.
        /// </summary>
        private void CopyValue(TextBox box, string label)
        {
            string value = box.Text.Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                _statusLabel.Text = ResourceStrings.CopyEmptyPrefix() + label + ResourceStrings.CopyEmptySuffix();
                return;
            }
            try
            {
                Clipboard.SetText(value);
                box.Focus();
                box.SelectAll();
                _statusLabel.Text = ResourceStrings.CopiedPrefix() + label + ResourceStrings.CopiedMiddle() + value + ResourceStrings.CopiedSuffix();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Imports each chosen file with the selected zone, counts successes, and remembers only
        /// the last error message. For example, three files giving 4 items, 0 items and a failure
        /// total 4, so the success dialog is shown and the failure goes unreported.
        /// </summary>
        private void ImportFromFiles()
        {
            OpenFileDialog fileDialog = new OpenFileDialog
            {
                Title = ResourceStrings.ImportDialogTitle(),
                Filter = ResourceStrings.ImportDialogFilter(),
                Multiselect = true
            };
            // Falls back to a downloads folder under the user profile when the app's own download
            // folder has never been created.
            fileDialog.InitialDirectory = Directory.Exists(DefaultDownloadDirectory)
                ? DefaultDownloadDirectory
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ResourceStrings.DownloadsFolderName());
            using (OpenFileDialog dialog = fileDialog)
            {
                if (dialog.ShowDialog() != DialogResult.OK || dialog.FileNames.Length == 0)
                {
                    return;
                }
                int zone = GetUtmZone();
                int total = 0;
                string lastError = ResourceStrings.Empty();
                foreach (string file in dialog.FileNames)
                {
                    int imported;
                    string status;
                    // Per-file zoom applies only to a single-file import. With several files each
                    // import skips zooming, and one zoom to all parcel extents follows after the
                    // loop.
                    if (ParcelImporter.ImportFile(file, zone, dialog.FileNames.Length == 1 && _zoomToResultBox.Checked, out imported, out status))
                    {
                        total += imported;
                        _importedCount += imported;
                    }
                    else
                    {
                        lastError = status;
                    }
                }
                // Success means at least one item was imported. Files that succeed with zero items
                // leave total at 0 and lead to the failure dialog, whose message may then be
                // blank.
                if (total > 0)
                {
                    if (dialog.FileNames.Length > 1)
                    {
                        ParcelImporter.ZoomToParcelExtents();
                    }
                    _statusLabel.Text = string.Format(ResourceStrings.StatusFilesImportedFormat(), total, ResourceStrings.LayerName());
                    InfoDialog.Show(
                        ResourceStrings.ImportDoneTitle(),
                        string.Format(ResourceStrings.ImportDoneHeadingFormat(), total),
                        ResourceStrings.ImportDoneMessage(),
                        new[]
                        {
                            (ResourceStrings.ZoneRowLabel(), string.Format(ResourceStrings.ZoneRowFormat(), zone)),
                            (ResourceStrings.ImportDoneRow2Label(), ResourceStrings.ImportDoneRow2Value()),
                            (ResourceStrings.ImportDoneRow3Label(), ResourceStrings.ImportDoneRow3Value())
                        },
                        ExportFormat.Text);
                    return;
                }
                InfoDialog.Show(ResourceStrings.ImportFailedTitle(), ResourceStrings.ImportFailedHeading(), lastError, null, ExportFormat.Json);
            }
        }

        /// <summary>
        /// Needs a previously picked point; without one it only updates the status text.
        /// </summary>
        private async Task LocateOnMapAsync()
        {
            if (!_latitude.HasValue || !_longitude.HasValue)
            {
                _statusLabel.Text = ResourceStrings.StatusNoPointSelected();
                return;
            }
            await MoveMapMarkerAsync(_latitude.Value, _longitude.Value);
        }

        /// <summary>
        /// Watches every network response the page receives and records the part of each URL up to
        /// and including the first configured marker. For example, a marker found at index 20 with
        /// length 5 stores the first 25 characters.
        /// </summary>
        private void OnWebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            try
            {
                string url = e.Request?.Uri ?? ResourceStrings.Empty();
                if (string.IsNullOrWhiteSpace(url))
                {
                    return;
                }
                // URLs containing any of the three ignored fragments are skipped before either
                // marker is looked for.
                if (StringExtensions.ContainsWithComparison(url, ResourceStrings.IgnoredUrlFragment1(), StringComparison.OrdinalIgnoreCase) ||
                    StringExtensions.ContainsWithComparison(url, ResourceStrings.IgnoredUrlFragment2(), StringComparison.OrdinalIgnoreCase) ||
                    StringExtensions.ContainsWithComparison(url, ResourceStrings.IgnoredUrlFragment3(), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                int firstIndex = url.IndexOf(ResourceStrings.CapturedUrlMarker1(), StringComparison.OrdinalIgnoreCase);
                // Index 0 is excluded, so a URL that starts with the marker is not recorded. The
                // second marker is only tried when the first is absent.
                if (firstIndex > 0)
                {
                    _capturedLinks.Add(url.Substring(0, firstIndex + ResourceStrings.CapturedUrlMarker1().Length));
                    return;
                }

                int secondIndex = url.IndexOf(ResourceStrings.CapturedUrlMarker2(), StringComparison.OrdinalIgnoreCase);
                if (secondIndex > 0)
                {
                    _capturedLinks.Add(url.Substring(0, secondIndex + ResourceStrings.CapturedUrlMarker2().Length));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a script from the configured parts, with the coordinates inserted as latitude,
        /// longitude, the "lon separator lat" pair, longitude and latitude again. The result is
        /// checked for either "moved" marker to choose between the moved and pending status
        /// messages.
        /// </summary>
        private async Task MoveMapMarkerAsync(double latitude, double longitude)
        {
            if (!_browserReady || _browser.CoreWebView2 == null)
            {
                return;
            }

            try
            {
                // Invariant formatting keeps a dot as the decimal separator inside the generated
                // script.
                string latText = latitude.ToString(ResourceStrings.GeographicNumberFormat(), CultureInfo.InvariantCulture);
                string lonText = longitude.ToString(ResourceStrings.GeographicNumberFormat(), CultureInfo.InvariantCulture);
                string script = ResourceStrings.MarkerScriptPart1() +
                                latText +
                                ResourceStrings.MarkerScriptPart2() +
                                lonText +
                                ResourceStrings.MarkerScriptPart3() +
                                lonText +
                                ResourceStrings.CoordinateSeparator() +
                                latText +
                                ResourceStrings.MarkerScriptPart4() +
                                lonText +
                                ResourceStrings.MarkerScriptPart5() +
                                latText +
                                ResourceStrings.MarkerScriptPart6();
                // ExecuteScriptAsync returns the script's value encoded as JSON, so the marker
                // check below searches the raw JSON text.
                string result = await _browser.CoreWebView2.ExecuteScriptAsync(script);
                _statusLabel.Text = result.Contains(ResourceStrings.MarkerResultMoved1()) || result.Contains(ResourceStrings.MarkerResultMoved2())
                    ? ResourceStrings.StatusMarkerMovedPrefix() + lonText + ResourceStrings.CoordinateSeparator() + latText + ResourceStrings.StatusMarkerMovedSuffix()
                    : ResourceStrings.StatusMarkerPendingPrefix() + lonText + ResourceStrings.CoordinateSeparator() + latText + ResourceStrings.StatusMarkerPendingSuffix();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Asks the page for parcel IDs near a point. It builds a bounding box, runs a preparation
        /// script, merges the page's links into `_capturedLinks`, loads up to six links with the
        /// box, polls until loaded, then reads the IDs. Any failure returns what has been collected
        /// so far, which may be an empty list.
        /// </summary>
        private async Task<List<string>> CollectParcelIdsAsync(double latitude, double longitude, double distanceMeters)
        {
            List<string> result = new List<string>();
            if (!_browserReady || _browser.CoreWebView2 == null)
            {
                return result;
            }

            try
            {
                // Treats one degree of latitude as 111320 m, and a degree of longitude as that
                // times cos(latitude). At 45° with 150 m: latDelta is about 0.0013475 and lonDelta
                // is about 150 / 78716, about 0.0019056.
                double latDelta = distanceMeters / 111320.0;
                // The cosine is floored at 0.2 (about latitude 78.5° and beyond), which caps
                // lonDelta at distance / 22264 instead of letting it grow without bound near the
                // poles.
                double lonDelta = distanceMeters / (111320.0 * Math.Max(0.2, Math.Cos(latitude * Math.PI / 180.0)));
                string bbox = string.Format(
                    CultureInfo.InvariantCulture,
                    ResourceStrings.BoundingBoxFormat(),
                    longitude - lonDelta,
                    latitude - latDelta,
                    longitude + lonDelta,
                    latitude + latDelta);

                await _browser.CoreWebView2.ExecuteScriptAsync(ResourceStrings.ScriptPrepareSearch());
                // A fixed 250 ms pause gives the preparation script time to act before links are
                // read.
                await Task.Delay(250);

                string linksJson = await _browser.CoreWebView2.ExecuteScriptAsync(ResourceStrings.ScriptReadLinks());
                try
                {
                    // The script returns a JSON string that itself holds JSON array text, so it is
                    // unwrapped with Deserialize<string> and then parsed. A null result falls back
                    // to an empty array.
                    using (JsonDocument document = JsonDocument.Parse(
                        JsonSerializer.Deserialize<string>(linksJson) ?? ResourceStrings.EmptyJsonArray()))
                    {
                        foreach (JsonElement element in document.RootElement.EnumerateArray())
                        {
                            string link = element.TryGetProperty(ResourceStrings.LinkPropertyName(), out JsonElement linkElement)
                                ? linkElement.GetString() ?? ResourceStrings.Empty()
                                : ResourceStrings.Empty();
                            if (!string.IsNullOrWhiteSpace(link))
                            {
                                // Trailing slashes are trimmed so the same link with and without a
                                // slash collapses into one set entry.
                                _capturedLinks.Add(link.TrimEnd('/'));
                            }
                        }
                    }
                }
                catch
                {
                }

                // HashSet enumeration order is unspecified, so when more than six links are
                // captured, which six get loaded is not defined.
                List<string> links = _capturedLinks.Take(6).ToList();
                if (links.Count == 0)
                {
                    return result;
                }

                string linksArray = JsonSerializer.Serialize(links);
                await _browser.CoreWebView2.ExecuteScriptAsync(
                    ResourceStrings.ScriptLoadLinksPrefix() + linksArray + ResourceStrings.ScriptLoadLinksMiddle() + bbox + ResourceStrings.ScriptLoadLinksSuffix());

                // Polls up to 30 times at 350 ms intervals, about 10.5 s. If the loaded marker
                // never appears, the IDs are read anyway.
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    await Task.Delay(350);
                    string loaded = await _browser.CoreWebView2.ExecuteScriptAsync(ResourceStrings.ScriptCheckLoaded());
                    if (loaded.Contains(ResourceStrings.LoadedMarker()))
                    {
                        break;
                    }
                }

                // The same two-step decoding as the link list. Only non-blank string elements
                // become IDs, and a non-string element throws into the outer catch.
                string idsJson = await _browser.CoreWebView2.ExecuteScriptAsync(ResourceStrings.ScriptReadParcelIds());
                using (JsonDocument ids = JsonDocument.Parse(JsonSerializer.Deserialize<string>(idsJson) ?? ResourceStrings.EmptyJsonArray()))
                {
                    foreach (JsonElement element in ids.RootElement.EnumerateArray())
                    {
                        string id = element.GetString() ?? ResourceStrings.Empty();
                        if (!string.IsNullOrWhiteSpace(id))
                        {
                            result.Add(id);
                        }
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Requires a picked point, maps the radius choice to metres, then tries page-collected
        /// parcel IDs first. If there are none, or their import fails, it falls back to
        /// FetchParcelsAsync with the captured links. The outcome is reported through the progress
        /// window, the status bar and a dialog.
        /// </summary>
        private async Task ScanAreaAsync()
        {
            if (!_latitude.HasValue || !_longitude.HasValue)
            {
                InfoDialog.Show(
                    ResourceStrings.NoPointTitle(),
                    ResourceStrings.NoPointHeading(),
                    ResourceStrings.NoPointMessage(),
                    null,
                    ExportFormat.Csv);
                return;
            }

            double distanceMeters;
            switch (_radiusBox.SelectedIndex)
            {
                case 0: distanceMeters = 50; break;
                case 1: distanceMeters = 100; break;
                case 3: distanceMeters = 300; break;
                case 4: distanceMeters = 500; break;
                default: distanceMeters = 150; break;
            }

            int zone = GetUtmZone();
            // Disabling the button prevents a second scan from starting while this one awaits;
            // UpdateProgress pumps messages, so clicks can still be processed meanwhile.
            _scanButton.Enabled = false;
            _scanButton.Text = ResourceStrings.ScanningButton();
            _statusLabel.Text = string.Format(ResourceStrings.StatusScanningFormat(), distanceMeters);

            using (ProgressForm progress = new ProgressForm(this))
            {
                // The progress window is modeless, so the awaited browser scripts keep running on
                // the UI thread while it is visible.
                progress.Show(this);
                progress.UpdateProgress(15, string.Format(ResourceStrings.ProgressPrepareFormat(), distanceMeters));

                try
                {
                    progress.UpdateProgress(35, ResourceStrings.ProgressSearching());
                    List<string> parcelIds = await CollectParcelIdsAsync(_latitude.Value, _longitude.Value, distanceMeters);
                    bool ok = false;
                    int imported = 0;
                    string status = ResourceStrings.Empty();
                    // Skipping this block leaves ok false, which sends an empty ID list straight
                    // to the fallback fetch.
                    if (parcelIds.Count > 0)
                    {
                        progress.UpdateProgress(75, string.Format(ResourceStrings.ProgressImportingFormat(), parcelIds.Count, zone));
                        ok = ParcelImporter.ImportFiles(parcelIds, _latitude.Value, _longitude.Value, distanceMeters, zone, _zoomToResultBox.Checked, out imported, out status);
                    }

                    if (!ok)
                    {
                        progress.UpdateProgress(65, ResourceStrings.ProgressFetching());
                        ValueTuple<bool, int, string> result = await ParcelImporter.FetchParcelsAsync(_latitude.Value, _longitude.Value, distanceMeters, zone, _zoomToResultBox.Checked, _capturedLinks);
                        ok = result.Item1;
                        imported = result.Item2;
                        status = result.Item3;
                    }

                    progress.UpdateProgress(100, ok ? string.Format(ResourceStrings.ProgressDoneFormat(), imported) : ResourceStrings.ProgressNothingFound());
                    // The brief pause lets the 100% state show before the progress window closes.
                    await Task.Delay(260);
                    progress.Close();

                    if (ok)
                    {
                        _importedCount += imported;
                    }

                    // Line breaks in the status are replaced with the separator so multi-line
                    // importer messages fit the single-line status label.
                    _statusLabel.Text = status.Replace(ResourceStrings.LineBreak(), ResourceStrings.CoordinateSeparator());
                    InfoDialog.Show(
                        ok ? ResourceStrings.ScanDoneTitle() : ResourceStrings.ScanFailedTitle(),
                        string.Format(ResourceStrings.ScanHeadingFormat(), distanceMeters, zone),
                        status,
                        ok ? new[]
                        {
                            (ResourceStrings.ImportedRowLabel(), string.Format(ResourceStrings.CountFormat(), imported)),
                            (ResourceStrings.LayerRowLabel(), ResourceStrings.LayerName()),
                            (ResourceStrings.NextRowLabel(), ResourceStrings.NextRowValue())
                        } : null,
                        ok ? ExportFormat.Text : ExportFormat.Json);
                }
                finally
                {
                    // Closing a window shown with Show disposes it, so the IsDisposed check avoids
                    // closing twice after the normal path has already closed it. This path also
                    // covers exceptions, and the button is always restored.
                    if (!progress.IsDisposed)
                    {
                        progress.Close();
                    }
                    _scanButton.Enabled = true;
                    _scanButton.Text = ResourceStrings.ScanButton();
                }
            }
        }

        /// <summary>
        /// Borderless, always-on-top progress window for the scan. Progress is pushed in from the
        /// caller through UpdateProgress, which forces a repaint itself.
        /// </summary>
        private sealed class ProgressForm : Form
        {
            private readonly Label _messageLabel;
            private readonly Label _percentLabel;
            private readonly ProgressBar _progressBar;

            public ProgressForm(Form owner)
            {
                Text = ResourceStrings.ProgressTitle();
                FormBorderStyle = FormBorderStyle.None;
                // Centres on the owner when one is given, otherwise on the screen.
                StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
                ShowInTaskbar = false;
                TopMost = true;
                Size = new Size(430, 128);
                BackColor = ThemeManager.CardBackground();
                Padding = new Padding(2);

                Panel body = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = ThemeManager.PageBackground(),
                    Padding = new Padding(16, 12, 16, 12)
                };
                Label titleLabel = new Label
                {
                    Text = ResourceStrings.ProgressHeading(),
                    Dock = DockStyle.Top,
                    Height = 24,
                    Font = ThemeManager.HeadingFont,
                    ForeColor = ThemeManager.AccentLight(),
                    TextAlign = ContentAlignment.MiddleLeft
                };
                _messageLabel = new Label
                {
                    Text = ResourceStrings.ProgressInitialMessage(),
                    Dock = DockStyle.Top,
                    Height = 24,
                    Font = ThemeManager.BodyFont,
                    ForeColor = ThemeManager.TextColor(),
                    TextAlign = ContentAlignment.MiddleLeft
                };
                _progressBar = new ProgressBar
                {
                    Dock = DockStyle.Top,
                    Height = 20,
                    Minimum = 0,
                    Maximum = 100,
                    Value = 10,
                    Style = ProgressBarStyle.Continuous
                };
                _percentLabel = new Label
                {
                    Text = ResourceStrings.ProgressInitialPercent(),
                    Dock = DockStyle.Bottom,
                    Height = 20,
                    Font = ThemeManager.BodyFont,
                    ForeColor = ThemeManager.MutedTextColor(),
                    TextAlign = ContentAlignment.MiddleRight
                };
                // Top-docked controls are added bottom-up: the title, added last, docks first and
                // ends up highest. The percent label is docked to the bottom.
                body.Controls.Add(_percentLabel);
                body.Controls.Add(_progressBar);
                body.Controls.Add(_messageLabel);
                body.Controls.Add(titleLabel);
                Controls.Add(body);
                // With no system border, the 2-pixel form padding leaves a ring around the body
                // panel that OnPaintBorder fills with an accent outline.
                Paint += OnPaintBorder;
            }

            /// <summary>
            /// Ignored once the window is disposed, so late calls after closing are harmless.
            /// Values outside 0 to 100 are clamped before they reach the ProgressBar, which would
            /// reject them.
            /// </summary>
            public void UpdateProgress(int percent, string message)
            {
                if (IsDisposed)
                {
                    return;
                }
                int value = Utilities.Clamp(percent, 0, 100);
                _progressBar.Value = value;
                _messageLabel.Text = message;
                _percentLabel.Text = string.Format(ResourceStrings.ProgressPercentFormat(), value);
                // Refresh and DoEvents repaint and pump messages immediately, because the caller's
                // work runs on this same UI thread between updates.
                Refresh();
                Application.DoEvents();
            }

            private void OnPaintBorder(object sender, PaintEventArgs e)
            {
                using (Pen pen = new Pen(ThemeManager.AccentLight(), 2f))
                {
                    // The rectangle is inset by one pixel because the 2-pixel pen is centred on
                    // the outline, keeping the whole stroke inside the window.
                    e.Graphics.DrawRectangle(pen, 1, 1, Width - 2, Height - 2);
                }
            }
        }
    }
}
