/*
 * Checks a release feed for a newer plug-in version and shows the result in two ways. A fixed-size
 * themed dialog runs a check whenever it is shown or its check button is clicked, fills in the
 * status, version, detail and notes fields, and updates the ribbon's version text. The static
 * FetchUpdateInfoAsync does the HTTP and JSON work through one shared HttpClient, and it turns
 * every outcome, including exceptions, into a ReportOptions object. ShowUpdatePopup takes such a
 * result and opens a small topmost corner window when the result reports a newer version. Both
 * views open the download page through OpenUrl, which falls back to a default address.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using TORRINOR;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace App
{
    /// <summary>
    /// ReportOptions is used here as a plain result carrier: ShowBorder marks a fetch that
    /// succeeded, ShowLabels marks that a newer version exists, Author holds the error text, Title
    /// the installed version, Subtitle the remote version, Caption the download address, Footer the
    /// detail and Notes the release notes.
    /// </summary>
    public sealed class UpdateForm : Form
    {
        /// <summary>
        /// The installed version that IsNewerVersion compares the remote version against, and the
        /// value shown in the current-version field.
        /// </summary>
        public const string Version = "2027.1.2";

        /// <summary>
        /// One client is shared by all checks and popups. The 10-second timeout makes a stalled
        /// request throw, and FetchUpdateInfoAsync turns that exception into a failure result.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// The corner popup that is open, if any. ShowUpdatePopup reads it so that it does not
        /// stack a second window over the first.
        /// </summary>
        private static Form? _formularioActualizacion;
        /// <summary>
        /// Set to true when a popup is first requested. Together with the live form in
        /// _formularioActualizacion, it makes repeat requests return early.
        /// </summary>
        private static bool _mostrandoAviso;

        private Label statusLabel;
        private Label currentVersionLabel;
        private Label latestVersionLabel;
        private Label detailLabel;
        private TextBox notesTextBox;
        private Button checkButton;
        private Button openButton;

        /// <summary>
        /// Starts as the default address from Resources.ResourceStrings.arP and is replaced by the
        /// Caption of each successful check. The open button uses it.
        /// </summary>
        private string downloadUrl = Resources.ResourceStrings.arP();

        /// <summary>
        /// Runs once per type, so the User-Agent header is added a single time to the shared client
        /// rather than once per request.
        /// </summary>
        static UpdateForm()
        {
            HttpClient.DefaultRequestHeaders.UserAgent.ParseAdd("TORRINOR/2027.1.2 (AutoCAD Actualizador)");
        }

        public UpdateForm()
        {
            Text = "TORRINOR Actualizacion";
            // Turning scaling off keeps the hard-coded pixel sizes (560x490 here, 72, 56 and 28 in
            // the layout) exact on every display.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Size = new Size(560, 490);

            BackColor = ThemeManager.PageBackground();
            ForeColor = ThemeManager.TextColor();

            BuildLayout();
            ThemeManager.RegisterForm(this, ApplyTheme);
            // The first check starts only after the window is visible, so the "Comprobando..."
            // state is actually seen.
            Shown += OnShown;
        }

        /// <summary>
        /// WinForms docks controls in reverse order of how they were added, so the last control
        /// added docks first and a Fill control added first takes whatever space is left. The
        /// additions below rely on that order: the header goes at the top, the button bar at the
        /// bottom, and the scrolling content fills the middle.
        /// </summary>
        private void BuildLayout()
        {
            Panel panel0 = new Panel
            {
                Dock = DockStyle.Top,
                Height = 72,
                BackColor = ThemeManager.SidebarBackground(),
                Padding = new Padding(14, 10, 14, 8)
            };

            Label label1 = new Label
            {
                Text = "Actualizador TORRINOR",
                Dock = DockStyle.Top,
                Height = 26,
                Font = ThemeManager.TitleFont,
                ForeColor = ThemeManager.TextColor(),
                TextAlign = ContentAlignment.MiddleLeft
            };

            Label label2 = new Label
            {
                Text = "Verifica la ultima version disponible en el repositorio oficial.",
                Dock = DockStyle.Top,
                Height = 22,
                Font = ThemeManager.BodyFont,
                ForeColor = ThemeManager.AccentLight(),
                TextAlign = ContentAlignment.MiddleLeft
            };

            Panel panel1 = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 3,
                BackColor = ThemeManager.AccentLight()
            };

            // Because of the reverse docking order, panel1 takes the bottom edge first, then
            // label1 docks at the top, and label2 sits below it.
            panel0.Controls.Add(label2);
            panel0.Controls.Add(label1);
            panel0.Controls.Add(panel1);

            ThemeManager.SetControlRole(label1, Resources.ResourceStrings.agg());
            ThemeManager.SetControlRole(label2, Resources.ResourceStrings.agH());
            ThemeManager.SetControlRole(panel1, Resources.ResourceStrings.agh());
            ThemeManager.SetControlRole(panel0, Resources.ResourceStrings.Sa());

            Panel panel2 = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                BackColor = ThemeManager.CardBackground(),
                Padding = new Padding(12, 8, 12, 8)
            };
            ThemeManager.SetControlRole(panel2, Resources.ResourceStrings.agj());

            TableLayoutPanel tableLayoutPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = ThemeManager.CardBackground()
            };
            // The three button columns share the bar's width 36/42/22, and their percentages add
            // up to 100.
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36F));
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22F));
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            checkButton = ThemeManager.CreateButton(Resources.ResourceStrings.arr(), ThemeManager.AccentColor(), new System.Nullable<Color>(ThemeManager.AccentLight()), false, 36);
            checkButton.Click += OnCheckClicked;

            openButton = ThemeManager.CreateButton(Resources.ResourceStrings.arS(), ThemeManager.SuccessColor(), new System.Nullable<Color>(ThemeManager.SuccessLightColor()), false, 36);
            // The open button stays disabled until a check succeeds. CheckForUpdatesAsync enables
            // it in both of its success branches.
            openButton.Enabled = false;
            openButton.Click += OnOpenClicked;

            Button button = ThemeManager.CreateButton(Resources.ResourceStrings.agW(), ThemeManager.DangerColor, new System.Nullable<Color>(ThemeManager.DangerHoverColor), false, 36);
            button.Click += OnCloseClicked;

            // Setting CancelButton lets Escape click this button, which closes the form.
            CancelButton = button;

            tableLayoutPanel.Controls.Add(checkButton, 0, 0);
            tableLayoutPanel.Controls.Add(openButton, 1, 0);
            tableLayoutPanel.Controls.Add(button, 2, 0);
            panel2.Controls.Add(tableLayoutPanel);

            Panel panel3 = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = ThemeManager.PageBackground(),
                Padding = new Padding(12, 10, 12, 10)
            };

            Panel panel4;
            TableLayoutPanel tableLayoutPanel1;
            panel4 = ThemeManager.CreateSectionPanel(Resources.ResourceStrings.ars(), out tableLayoutPanel1);
            tableLayoutPanel1.ColumnCount = 2;
            tableLayoutPanel1.RowCount = 4;
            tableLayoutPanel1.ColumnStyles.Clear();
            // The field names take a fixed 165-pixel column and the values take the rest. Four
            // 28-pixel rows give 112 pixels in total.
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            for (int r1 = 0; r1 < 4; r1++)
            {
                tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            }

            statusLabel = new Label
            {
                Text = "Comprobando...",
                Dock = DockStyle.Fill,
                Font = ThemeManager.ButtonFont,
                ForeColor = ThemeManager.AccentLight(),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // The current version is fixed at build time, so it is filled in once here. The
            // latest-version and detail labels start with the cA placeholder until a check fills
            // them.
            currentVersionLabel = ThemeManager.CreateFieldLabel(Version, true);
            latestVersionLabel = ThemeManager.CreateFieldLabel(Resources.ResourceStrings.cA(), true);
            detailLabel = ThemeManager.CreateFieldLabel(Resources.ResourceStrings.cA(), false);

            tableLayoutPanel1.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aRD(), false), 0, 0);
            tableLayoutPanel1.Controls.Add(statusLabel, 1, 0);
            tableLayoutPanel1.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.art(), false), 0, 1);
            tableLayoutPanel1.Controls.Add(currentVersionLabel, 1, 1);
            tableLayoutPanel1.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.arU(), false), 0, 2);
            tableLayoutPanel1.Controls.Add(latestVersionLabel, 1, 2);
            tableLayoutPanel1.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aru(), false), 0, 3);
            tableLayoutPanel1.Controls.Add(detailLabel, 1, 3);

            Panel panel5;
            TableLayoutPanel tableLayoutPanel2;
            panel5 = ThemeManager.CreateSectionPanel(Resources.ResourceStrings.arV(), out tableLayoutPanel2);
            tableLayoutPanel2.ColumnCount = 1;
            tableLayoutPanel2.RowCount = 1;
            tableLayoutPanel2.ColumnStyles.Clear();
            tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Absolute, 128F));

            notesTextBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                BackColor = ThemeManager.PageBackground(),
                ForeColor = ThemeManager.TextColor(),
                BorderStyle = BorderStyle.FixedSingle,
                Font = ThemeManager.InputFont,
                Text = "El repositorio de GitHub de automatizacion aun no esta configurado. Esta consulta esta lista para apuntar a tu repositorio oficial de TORRINOR."
            };

            tableLayoutPanel2.Controls.Add(notesTextBox, 0, 0);
            // panel5 is added before panel4, so panel4 (status and versions) is the one docked
            // first.
            panel3.Controls.Add(panel5);
            panel3.Controls.Add(panel4);
            Controls.Add(panel3);
            Controls.Add(panel2);
            Controls.Add(panel0);
            // Adds this form's custom title bar through ThemeManager, after all other controls are
            // in place.
            ThemeManager.CreateTitleBar(this, false, false, true);
        }

        /// <summary>
        /// Passed to ThemeManager.RegisterForm as this form's theme callback. It re-colours only
        /// the notes box, and it checks for disposal so that a callback arriving after the form
        /// closes does nothing.
        /// </summary>
        private void ApplyTheme()
        {
            if (notesTextBox != null && !notesTextBox.IsDisposed)
            {
                notesTextBox.BackColor = ThemeManager.PageBackground();
                notesTextBox.ForeColor = ThemeManager.TextColor();
            }
        }

        /// <summary>
        /// Both buttons are disabled during the request so that a second check cannot overlap the
        /// first. Only the check button is enabled again afterwards, and the open button comes back
        /// only when a result is valid.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            checkButton.Enabled = false;
            openButton.Enabled = false;
            statusLabel.Text = "Comprobando...";
            statusLabel.ForeColor = ThemeManager.AccentLight();

            // Control returns to the UI thread here, because only the inner awaits use
            // ConfigureAwait(false).
            ReportOptions? aa = await FetchUpdateInfoAsync();

            // The user may close the form while the request is pending. Touching disposed controls
            // after that would throw, so the method stops.
            if (IsDisposed)
                return;

            checkButton.Enabled = true;

            // Failure path: the fetch ran but ShowBorder is false. The error text in Author is
            // shown in the notes box, with a generic message as the fallback.
            if (aa == null || !aa.ShowBorder)
            {
                statusLabel.Text = "Error";
                statusLabel.ForeColor = ThemeManager.AmberColor();
                latestVersionLabel.Text = "No se pudo contactar con GitHub";
                detailLabel.Text = Resources.ResourceStrings.cA();
                notesTextBox.Text = aa?.Author ?? "Revisa tu conexion a internet o verifica que el repositorio de GitHub este configurado.";
                return;
            }

            // Blank fields from the feed fall back to defaults: the installed version, the cA
            // placeholder, the arP address and a generic note.
            latestVersionLabel.Text = string.IsNullOrWhiteSpace(aa.Subtitle) ? Version : aa.Subtitle;
            detailLabel.Text = string.IsNullOrWhiteSpace(aa.Footer) ? Resources.ResourceStrings.cA() : aa.Footer;
            downloadUrl = string.IsNullOrWhiteSpace(aa.Caption) ? Resources.ResourceStrings.arP() : aa.Caption;
            notesTextBox.Text = string.IsNullOrWhiteSpace(aa.Notes) ? "La nueva version esta disponible desde GitHub." : aa.Notes;

            // ShowLabels is true only when IsNewerVersion found the remote version to be higher.
            // Both branches enable the open button and set the ribbon text.
            if (aa.ShowLabels)
            {
                statusLabel.Text = "Actualizacion " + aa.Subtitle + " disponible";
                statusLabel.ForeColor = ThemeManager.GreenColor();

                openButton.Enabled = true;
                CylavelRibbonBuilderService.ActualizarTextoVersion("Actualizar");
            }
            else
            {
                statusLabel.Text = "Al dia";
                statusLabel.ForeColor = ThemeManager.GreenColor();

                // When the plug-in is up to date, the open button still points at downloadUrl, and
                // its caption shows the installed version.
                openButton.Enabled = true;
                openButton.Text = "GitHub  " + Version;

                CylavelRibbonBuilderService.ActualizarTextoVersion("TORRINOR 2027.1.2");
            }
        }

        /// <summary>
        /// Failures do not throw. An HTTP error, an empty body, a missing required property and any
        /// exception each come back as a result with ShowBorder false and a message in Author.
        /// </summary>
        public static async Task<ReportOptions?> FetchUpdateInfoAsync()
        {
            try
            {
                // The setting TORRINOR_UPDATE_URL (environment variable), when given, names the feed.
                string url = Environment.GetEnvironmentVariable("TORRINOR_UPDATE_URL") ?? Resources.ResourceStrings.ayA();
                using var response = await HttpClient.GetAsync(url).ConfigureAwait(false);
                // The body is read before the status is checked. A non-success status is reported
                // using its numeric code, for example 404 formatted into the aya template.
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(json))
                {
                    var fallido = new ReportOptions();
                    fallido.ShowBorder = false;
                    fallido.Author = string.Format(Resources.ResourceStrings.aya(), (int)response.StatusCode);
                    return fallido;
                }

                // The JsonDocument is disposed when the method leaves, so every value is copied
                // out as a string before returning.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // The property named by ayB must exist and be a JSON string, or the response is
                // treated as invalid. Its value is not read any further.
                if (!root.TryGetProperty(Resources.ResourceStrings.ayB(), out var ejecutableProperty) || ejecutableProperty.ValueKind != JsonValueKind.String)
                {
                    var invalido = new ReportOptions();
                    invalido.ShowBorder = false;
                    invalido.Author = Resources.ResourceStrings.ayb();
                    return invalido;
                }

                string empty = Resources.ResourceStrings.C();
                // A JSON null becomes the empty fallback through the ?? operator. A value that is
                // not a string makes GetString throw, and the catch block below turns that into a
                // failure result.
                string version = root.TryGetProperty(Resources.ResourceStrings.ayC(), out var versionProperty) ? (versionProperty.GetString() ?? empty).Trim() : empty;
                string notas = root.TryGetProperty(Resources.ResourceStrings.ayc(), out var notasProperty) ? (notasProperty.GetString() ?? empty).Trim() : empty;
                string descargaUrl = root.TryGetProperty(Resources.ResourceStrings.ayD(), out var urlProperty) ? (urlProperty.GetString() ?? empty).Trim() : empty;
                string detalle = root.TryGetProperty(Resources.ResourceStrings.ayd(), out var detalleProperty) ? (detalleProperty.GetString() ?? empty).Trim() : empty;

                // An empty version string gives false, so a feed without a version counts as up to
                // date.
                bool hayActualizacion = IsNewerVersion(version, Version);

                var resultado = new ReportOptions();
                resultado.ShowBorder = true;
                resultado.ShowLabels = hayActualizacion;
                resultado.Title = Version;
                resultado.Subtitle = version;
                resultado.Notes = notas;
                // A blank download address falls back to the arP default, so Caption is never left
                // blank on success.
                resultado.Caption = string.IsNullOrWhiteSpace(descargaUrl) ? Resources.ResourceStrings.arP() : descargaUrl;
                resultado.Footer = detalle;
                return resultado;
            }
            catch (Exception ex)
            {
                var resultado = new ReportOptions();
                resultado.ShowBorder = false;
                resultado.Author = Resources.ResourceStrings.ayE() + ex.Message;
                return resultado;
            }
        }

        /// <summary>
        /// Does nothing unless the result reports a newer version. When a popup window is still
        /// open, it is brought to the front instead of opening another one.
        /// </summary>
        public static void ShowUpdatePopup(ReportOptions resultado)
        {
            if (resultado == null || !resultado.ShowLabels)
                return;

            if (_mostrandoAviso && _formularioActualizacion != null && !_formularioActualizacion.IsDisposed)
                return;

            _mostrandoAviso = true;

            try
            {
                if (_formularioActualizacion != null && !_formularioActualizacion.IsDisposed)
                {
                    _formularioActualizacion.BringToFront();
                    return;
                }

                var form = new Form
                {
                    Text = Resources.ResourceStrings.arW(),
                    AutoScaleMode = AutoScaleMode.None,
                    StartPosition = FormStartPosition.Manual,
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    TopMost = true,
                    Size = new Size(420, 235),
                    BackColor = ThemeManager.PageBackground(),
                    ForeColor = ThemeManager.TextColor()
                };

                // The window is placed 18 pixels inside the bottom-right corner of the primary
                // screen's working area. For a 1920x1040 area that gives (1920-420-18,
                // 1040-235-18) = (1482, 787). Without a primary screen, a 1280x720 area gives
                // (842, 467).
                var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
                form.Location = new Point(area.Right - form.Width - 18, area.Bottom - form.Height - 18);

                var root = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = ThemeManager.PageBackground(),
                    Padding = new Padding(14, 10, 14, 10)
                };

                var title = new Label
                {
                    Text = Resources.ResourceStrings.arw() + resultado.Subtitle + " disponible",
                    Dock = DockStyle.Top,
                    Height = 24,
                    Font = ThemeManager.HeadingFont,
                    ForeColor = ThemeManager.AccentLight(),
                    TextAlign = ContentAlignment.MiddleLeft
                };

                var body = new Label
                {
                    Text =
                        Resources.ResourceStrings.arX() + resultado.Title + Resources.ResourceStrings.arx() + resultado.Subtitle + Resources.ResourceStrings.ahr() +
                        (string.IsNullOrWhiteSpace(resultado.Notes) ? Resources.ResourceStrings.arY() : resultado.Notes),
                    Dock = DockStyle.Fill,
                    Font = ThemeManager.BodyFont,
                    ForeColor = ThemeManager.TextColor(),
                    TextAlign = ContentAlignment.TopLeft
                };

                var buttons = new TableLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 40,
                    ColumnCount = 2,
                    RowCount = 1,
                    BackColor = ThemeManager.PageBackground()
                };
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
                buttons.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

                var openButton = ThemeManager.CreateButton(Resources.ResourceStrings.ary(), ThemeManager.SuccessColor(), new System.Nullable<Color>(ThemeManager.SuccessLightColor()), false, 34);
                // Opening the download page also closes the popup. Either button closing the form
                // leaves _formularioActualizacion pointing at a disposed form, which the
                // IsDisposed checks above treat as no popup.
                openButton.Click += delegate
                {
                    OpenUrl(resultado.Caption);
                    form.Close();
                };

                var laterButton = ThemeManager.CreateButton(Resources.ResourceStrings.arZ(), ThemeManager.ButtonBackground(), new System.Nullable<Color>(ThemeManager.DividerColor()), false, 34);
                laterButton.Click += delegate
                {
                    form.Close();
                };

                buttons.Controls.Add(openButton, 0, 0);
                buttons.Controls.Add(laterButton, 1, 0);
                // Following the docking order, the buttons take the bottom first, then the title
                // takes the top, and the body fills the space between them.
                root.Controls.Add(body);
                root.Controls.Add(title);
                root.Controls.Add(buttons);
                form.Controls.Add(root);

                ThemeManager.CreateTitleBar(form, false, false, false);
                ThemeManager.RegisterForm(form, null);

                _formularioActualizacion = form;
                // The window is shown modeless through AutoCAD's application object, so drawing
                // work can go on while it is open. Any exception during construction or display is
                // swallowed.
                AcadApp.ShowModelessDialog(form);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Strips a leading v or V from both values and compares them numerically when both parse
        /// as System.Version. For example, "v2027.2.0" against "2027.1.2" gives 2027.2.0 &gt;
        /// 2027.1.2, which is true.
        /// </summary>
        private static bool IsNewerVersion(string remote, string local)
        {
            if (string.IsNullOrWhiteSpace(remote))
                return false;

            string clean = remote.Trim().TrimStart('v', 'V');
            string current = local.Trim().TrimStart('v', 'V');

            if (System.Version.TryParse(clean, out var r) && System.Version.TryParse(current, out var c))
                return r > c;

            // If either value does not parse, for example "2027.1.2-beta", any case-insensitive
            // difference counts as newer. Only an equal string gives false.
            return !string.Equals(clean, current, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Opens only an absolute http or https address. A blank, relative or other-scheme target
        /// is replaced with the arP default.
        /// </summary>
        private static void OpenUrl(string? target)
        {
            try
            {
                string url = string.IsNullOrWhiteSpace(target) ? Resources.ResourceStrings.arP() : target.Trim();
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    url = Resources.ResourceStrings.arP();

                // With UseShellExecute the address goes to the shell, which opens it with the
                // default handler. Errors from the launch are swallowed.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// These async void handlers let a check run from UI events. The handlers are not awaited
        /// by their caller.
        /// </summary>
        private async void OnShown(object sender, EventArgs e)
        {
            await CheckForUpdatesAsync();
        }

        private async void OnCheckClicked(object sender, EventArgs e)
        {
            await CheckForUpdatesAsync();
        }

        private void OnOpenClicked(object sender, EventArgs e)
        {
            OpenUrl(downloadUrl);
        }

        private void OnCloseClicked(object sender, EventArgs e)
        {
            Close();
        }
    }
}
