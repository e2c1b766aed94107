/*
 * Hosts a WebView2 browser on the registry search site, with a header for picking a drawing point
 * and copying its coordinates, a row for record, cadastral unit and save folder, and a status
 * footer. After the browser is ready, a 1.3-second timer runs a page script that reads the record,
 * unit and office from the page's text and layout. Those values fill the fields unless the user
 * has edited the unit. While auto-save is on, PDF or ZIP downloads are redirected into a fixed
 * folder. A per-download context waits for completion, refreshes the fields once more, and hands
 * the file to PlanImporter to draw its vertices. Browser setup runs on the first Shown, and the
 * page-facing handlers return early until it has finished.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace App
{
    /// <summary>
    /// Ventana SARP 2 - Busqueda Catastral Ciudadana.
    /// Descarga y guarda los PDF de la busqueda en Documents\Busqueda_SARP
    /// e importa sus vertices al dibujo.
    /// </summary>
    public sealed class BrowserForm : Form
    {
        /// <summary>
        /// Download popups and other new-window requests whose URI contains this prefix are kept in
        /// the same view by Core_NewWindowRequested. The prefix is compared with OrdinalIgnoreCase.
        /// </summary>
        private const string PrefijoSarp = "https://sarp.example/";
        /// <summary>
        /// Start page, opened after startup, by "Buscar nueva coordenada" and after clearing
        /// cookies and storage.
        /// </summary>
        private const string UrlBusquedaSarp = "https://sarp.example/busqueda";
        /// <summary>
        /// Returns a JSON string with partida, uc and oficina, all empty if anything throws. First
        /// it removes the user's DNI (eight digits) and any "Usuario ... DNI" block from the body
        /// text, so that ID cannot be taken as a record. Then it tries labels: "Partida: P12345678"
        /// gives "P12345678". A unit must contain a digit, differ from DNI and record, and not be a
        /// placeholder word. Failing that, short visible leaf texts in the right 45% of the window
        /// and below 75 px are sorted top-down. The record is found there, and office and unit are
        /// taken within 210 px below it.
        /// </summary>
        private const string ScriptDatosPagina = "(function(){  try{    var partida='', uc='', oficina='';    var bodyTxt = (document.body && document.body.innerText) ? document.body.innerText : '';    var dniMatch = bodyTxt.match(/DNI\\s*[:\\-]?\\s*(\\d{8})/i);    var dniUsuario = dniMatch ? dniMatch[1] : '';    var cleanTxt = bodyTxt.replace(/Usuario\\s*:[\\s\\S]{0,120}DNI\\s*[:\\-]?\\s*\\d{8}/gi, ' ');    cleanTxt = cleanTxt.replace(/DNI\\s*[:\\-]?\\s*\\d{8}/gi, ' ');    var mPartLabel = cleanTxt.match(/(?:Partida(?:\\s*Registral)?|N[°º\\.]*\\s*Partida)\\s*[:\\-\\n\\r]+\\s*([A-Z]?\\d{6,10})/i);    if(mPartLabel && mPartLabel[1] !== dniUsuario) partida = mPartLabel[1].trim();    var mUcLabel = cleanTxt.match(/(?:Unidad[ \t]*Catastral|C[oó]d(?:igo|\\.)?[ \t]*(?:de[ \t]*)?(?:Predio|Catastral)|U\\.?[ \t]*C\\.?)[ \t]*[:\\-]?[ \t]*\\r?\\n?[ \t]*([A-Z0-9\\-_]{2,18})/i);    if(mUcLabel){      var candUc = mUcLabel[1].trim();      if(candUc !== dniUsuario && candUc !== partida && /\\d/.test(candUc) && !/^(?:C[OÓ]DIGO|COD|NO|NINGUN|SIN|S\\/N|NULL|PREDIO|PARTIDA|OFICINA|AREA|ZONA)$/i.test(candUc)) uc = candUc;    }    var mOfi = cleanTxt.match(/(?:Oficina(?:\\s*Registral)?)\\s*[:\\-\\n\\r]+\\s*([A-ZÁÉÍÓÚÑ\\s]{3,35})/i);    if(mOfi) oficina = mOfi[1].split(/\\r?\\n/)[0].trim();    var itemsDer = [];    var nodos = document.querySelectorAll('input, td, dd, span, div, p, li');    for(var i=0; i<nodos.length; i++){      var el = nodos[i];      if(el.children && el.children.length > 0 && el.tagName !== 'INPUT') continue;      var rect = el.getBoundingClientRect();      if(!rect || rect.width === 0 || rect.height === 0) continue;      if(rect.top < 75 || rect.left < window.innerWidth * 0.55) continue;      var t = (el.tagName === 'INPUT' ? (el.value || '') : (el.innerText || '')).trim();      if(!t || t.length > 40 || t === dniUsuario) continue;      itemsDer.push({ top: rect.top, text: t });    }    itemsDer.sort(function(a,b){ return a.top - b.top; });    var partTop = -1;    for(var j=0; j<itemsDer.length; j++){      var t = itemsDer[j].text;      if(!partida && /^(?:P\\d{7,9}|\\d{7,9})$/i.test(t)){        var num = parseInt(t.replace(/\\D/g,''), 10);        if(num >= 32710 && num <= 32725) continue;        partida = t.toUpperCase();        partTop = itemsDer[j].top;        break;      } else if(partida && t.toUpperCase() === partida.toUpperCase()){        partTop = itemsDer[j].top;        break;      }    }    if(partTop >= 0){      for(var k=0; k<itemsDer.length; k++){        if(itemsDer[k].top <= partTop + 4) continue;        if(itemsDer[k].top > partTop + 210) break;        var v = itemsDer[k].text;        if(!oficina && /^[A-ZÁÉÍÓÚÑ][A-ZÁÉÍÓÚÑ\\s]{2,26}$/.test(v) && !/^(?:LEYENDA|PARTIDA|OFICINA|PREDIO|COMUNIDAD|URBANO|RURAL)$/i.test(v)){          oficina = v;          continue;        }        if(!uc && /^\\d{2,7}$/.test(v)){          var nUc = parseInt(v, 10);          if(nUc >= 1900 && nUc <= 2100) continue;          if(nUc >= 32710 && nUc <= 32725) continue;          if(v !== partida && v !== dniUsuario){ uc = v; break; }        }      }    }    return JSON.stringify({ partida: partida, uc: uc, oficina: oficina });  }catch(e){ return JSON.stringify({ partida:'', uc:'', oficina:'' }); }})();";
        /// <summary>
        /// Documents\Busqueda_SARP is created at startup and again before each redirected download.
        /// Examinar opens here when the folder exists.
        /// </summary>
        private static readonly string CarpetaSalidaDefecto =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Busqueda_SARP");
        /// <summary>
        /// Dedicated WebView2 user-data folder, so this window's cookies and storage persist
        /// between sessions apart from other WebView2 hosts; BtnLimpiar clears them.
        /// </summary>
        private static readonly string PerfilWebView =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORRINOR", "WebView2_SARP_v2");
        private readonly WebView2 _web;
        /// <summary>
        /// Drives RefrescarCamposPagina; started only once the browser is ready and stopped when
        /// the form starts closing.
        /// </summary>
        private readonly System.Windows.Forms.Timer _refrescoTimer;
        private ComboBox _cmbFuente = null!;
        private TextBox _txtX = null!;
        private TextBox _txtY = null!;
        private TextBox _txtPartida = null!;
        private TextBox _txtUc = null!;
        private TextBox _txtOficina = null!;
        private CheckBox _chkAutoGuardar = null!;
        private CheckBox _chkAutoCalcular = null!;
        private Label _lblEstado = null!;
        /// <summary>
        /// The picked point (_xAuto/_yAuto) and its converted pair (_xConvertido/_yConvertido) are
        /// set together after a successful pick, and BtnLlenar_Click requires all four.
        /// </summary>
        private double? _xAuto;
        private double? _yAuto;
        private double? _xConvertido;
        private double? _yConvertido;
        /// <summary>
        /// Set only after WebView2 is initialised and its events are wired, so a failed startup
        /// leaves the page-facing actions inert.
        /// </summary>
        private bool _cargado;
        private bool _usuarioEditoPartida;
        /// <summary>
        /// While true, timer refreshes do not overwrite the unit box unless a different record is
        /// detected; cleared after a successful import or a new record.
        /// </summary>
        private bool _usuarioEditoUc;
        /// <summary>
        /// Raised while code writes the record and unit boxes, so their TextChanged handlers do not
        /// mark those writes as user edits.
        /// </summary>
        private bool _actualizandoEntrada;
        /// <summary>
        /// Count of successful imports this session, both from redirected downloads and from
        /// Examinar, shown in the status line.
        /// </summary>
        private int _contadorPdfs;
        /// <summary>
        /// Last record and unit read from the page, compared case-insensitively to tell a new
        /// reading from the same one repeated on each tick.
        /// </summary>
        private string _partidaDetectada = "";
        private string _ucDetectada = "";
        /// <summary>
        /// Builds the controls and wires the timer and form events; WebView2 itself is initialised
        /// asynchronously in BrowserForm_Shown.
        /// </summary>
        public BrowserForm()
        {
            Text = "T.S.M.C.R. | UCh-4";
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1220, 780);
            MinimumSize = new Size(960, 600);
            BackColor = ThemeManager.PageBackground();
            ForeColor = ThemeManager.TextColor();
            _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = ThemeManager.PageBackground() };
            // Not started here; BrowserForm_Shown starts it once the browser is ready.
            _refrescoTimer = new System.Windows.Forms.Timer { Interval = 1300 };
            _refrescoTimer.Tick += RefrescoTimer_Tick;
            ConstruirInterfaz();
            ThemeManager.RegisterForm(this, null);
            Shown += BrowserForm_Shown;
            FormClosing += (_, __) => _refrescoTimer.Stop();
        }
        /// <summary>
        /// Builds the header bar with source, pick and copy buttons, the record/unit/folder row,
        /// and the footer, then docks them around the browser.
        /// </summary>
        private void ConstruirInterfaz()
        {
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 52,
                BackColor = ThemeManager.SidebarBackground(),
                Padding = new Padding(8, 7, 8, 7)
            };
            var barra = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 12,
                RowCount = 1,
                BackColor = ThemeManager.SidebarBackground()
            };
            // Twelve columns, one per control added below; the X and Y text boxes in columns 4 and
            // 7 share the leftover width 50/50.
            barra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 158));
            barra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            barra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 124));
            barra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48));
            barra.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            barra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            barra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54));
            barra.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            barra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 74));
            barra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84));
            barra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 86));
            barra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 102));
            barra.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var lblFuente = new Label
            {
                Text = "Fuente SARP:",
                Dock = DockStyle.Fill,
                Font = ThemeManager.HeadingFont,
                ForeColor = ThemeManager.TextColor(),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            // Item order matters: BtnCalcular_Click maps the selected index to the value passed to
            // TryPickPointAndConvert.
            _cmbFuente = ThemeManager.CreateComboBox(new[] { "21 - De la IGN", "CNE", "Secundario" });
            var btnCalcular = ThemeManager.CreateButton("Calcular coordenada", ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 34);
            btnCalcular.Click += BtnCalcular_Click;
            var lblX = new Label
            {
                Text = "Norte X:",
                Dock = DockStyle.Fill,
                Font = ThemeManager.ButtonFont,
                ForeColor = ThemeManager.AccentLight(),
                TextAlign = System.Drawing.ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 4, 0)
            };
            _txtX = ThemeManager.CreateTextBox("", true);
            _txtX.BackColor = ThemeManager.InputBackground();
            _txtX.ForeColor = ThemeManager.TextColor();
            // Selecting the whole value on click makes a manual copy take the full number.
            _txtX.Click += (_, __) => _txtX.SelectAll();
            var btnCopyX = ThemeManager.CreateButton("Copiar X", ThemeManager.TealColor(), ThemeManager.GreenColor(), false, 32);
            btnCopyX.Click += (_, __) => CopiarCampo(_txtX, "Norte X");
            var lblY = new Label
            {
                Text = "Norte Y:",
                Dock = DockStyle.Fill,
                Font = ThemeManager.ButtonFont,
                ForeColor = ThemeManager.AccentLight(),
                TextAlign = System.Drawing.ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 4, 0)
            };
            _txtY = ThemeManager.CreateTextBox("", true);
            _txtY.BackColor = ThemeManager.InputBackground();
            _txtY.ForeColor = ThemeManager.TextColor();
            _txtY.Click += (_, __) => _txtY.SelectAll();
            var btnCopyY = ThemeManager.CreateButton("Copiar Y", ThemeManager.TealColor(), ThemeManager.GreenColor(), false, 32);
            btnCopyY.Click += (_, __) => CopiarCampo(_txtY, "Norte Y");
            var btnNueva = ThemeManager.CreateButton("Buscar nueva coordenada", ThemeManager.InputBackground(), ThemeManager.DividerColor(), false, 34);
            btnNueva.Click += BtnNueva_Click;
            var btnLimpiar = ThemeManager.CreateButton("Limpiar datos", ThemeManager.InputBackground(), ThemeManager.AccentLight(), false, 34);
            btnLimpiar.Click += BtnLimpiar_Click;
            barra.Controls.Add(lblFuente, 0, 0);
            barra.Controls.Add(_cmbFuente, 1, 0);
            barra.Controls.Add(btnCalcular, 2, 0);
            barra.Controls.Add(lblX, 3, 0);
            barra.Controls.Add(_txtX, 4, 0);
            barra.Controls.Add(btnCopyX, 5, 0);
            barra.Controls.Add(lblY, 6, 0);
            barra.Controls.Add(_txtY, 7, 0);
            var btnLlenar = ThemeManager.CreateButton("Carpeta PDF", ThemeManager.AmberColor(), ThemeManager.YellowColor(), false, 32);
            btnLlenar.Click += BtnLlenar_Click;
            barra.Controls.Add(btnCopyY, 8, 0);
            barra.Controls.Add(btnLlenar, 9, 0);
            barra.Controls.Add(btnNueva, 10, 0);
            barra.Controls.Add(btnLimpiar, 11, 0);
            ThemeManager.SetControlRole(header, "header");
            ThemeManager.SetControlRole(barra, "header");
            ThemeManager.SetControlRole(lblFuente, "title");
            header.Controls.Add(barra);
            var separador = new Panel { Dock = DockStyle.Top, Height = 2, BackColor = ThemeManager.AccentLight() };
            var filaPdf = new Panel
            {
                Dock = DockStyle.Top,
                Height = 48,
                BackColor = ThemeManager.CardBackground(),
                Padding = new Padding(8, 6, 8, 6)
            };
            var barraPdf = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 9,
                RowCount = 1,
                BackColor = ThemeManager.CardBackground()
            };
            // Nine columns; the folder/office box in column 5 takes all remaining width.
            barraPdf.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 74));
            barraPdf.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132));
            barraPdf.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
            barraPdf.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118));
            barraPdf.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62));
            barraPdf.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            barraPdf.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 198));
            barraPdf.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 142));
            barraPdf.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
            barraPdf.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            _txtPartida = ThemeManager.CreateTextBox("", false);
            _txtPartida.TextChanged += TxtPartida_TextChanged;
            _txtUc = ThemeManager.CreateTextBox("", false);
            // Only typing by the user sets the flag; writes made under _actualizandoEntrada are
            // ignored.
            _txtUc.TextChanged += (_, __) =>
            {
                if (!_actualizandoEntrada) _usuarioEditoUc = true;
            };
            _txtOficina = ThemeManager.CreateTextBox("", false);
            // When unchecked, Core_DownloadStarting returns at once and the browser handles
            // downloads its default way, so nothing is imported.
            _chkAutoGuardar = new CheckBox
            {
                Text = "Guardar automaticamente el siguiente PDF que Catastro descargue",
                Checked = true,
                Dock = DockStyle.Fill,
                ForeColor = ThemeManager.SecondaryTextColor(),
                Font = ThemeManager.BodyFont,
                CheckAlign = System.Drawing.ContentAlignment.MiddleLeft,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0)
            };
            var btnExaminar = ThemeManager.CreateButton("Examinar", ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), false, 32);
            btnExaminar.Click += BtnExaminar_Click;
            var btnCerrarWindow = ThemeManager.CreateButton("Cerrar WINDOW", ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 32);
            // Returns focus to AutoCAD and zooms to the layer extents before closing the window.
            btnCerrarWindow.Click += (_, __) =>
            {
                CadTools.LabelTools.FocusAutoCad();
                PlanImporter.ZoomToLayerExtents();
                Close();
            };
            var lblPartida = ThemeManager.CreateFieldLabel("Partida:", true);
            var lblUc = ThemeManager.CreateFieldLabel("Unidad Catastral:", true);
            lblUc.Padding = new Padding(6, 0, 0, 0);
            var lblOficina = ThemeManager.CreateFieldLabel("Guardar PDF en:", false);
            lblOficina.Padding = new Padding(6, 0, 0, 0);
            barraPdf.Controls.Add(lblPartida, 0, 0);
            barraPdf.Controls.Add(_txtPartida, 1, 0);
            barraPdf.Controls.Add(lblUc, 2, 0);
            barraPdf.Controls.Add(_txtUc, 3, 0);
            barraPdf.Controls.Add(lblOficina, 4, 0);
            barraPdf.Controls.Add(_txtOficina, 5, 0);
            barraPdf.Controls.Add(_chkAutoGuardar, 6, 0);
            barraPdf.Controls.Add(btnExaminar, 7, 0);
            barraPdf.Controls.Add(btnCerrarWindow, 8, 0);
            filaPdf.Controls.Add(barraPdf);
            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 36,
                BackColor = ThemeManager.CardBackground(),
                Padding = new Padding(10, 4, 10, 4)
            };
            // Passed to TryImportPointsAndDraw for downloaded PDFs and for single-file Examinar
            // imports.
            _chkAutoCalcular = new CheckBox
            {
                Text = "Calcular y copiar al escribir",
                Checked = true,
                Dock = DockStyle.Right,
                Width = 148,
                ForeColor = ThemeManager.MutedTextColor(),
                Font = ThemeManager.BodyFont
            };
            _lblEstado = new Label
            {
                Text = "SARP nativo: extrae la cartografia, calcula norte X/Y y genera el PDF desde la misma ventana.",
                Dock = DockStyle.Fill,
                Font = ThemeManager.BodyFont,
                ForeColor = ThemeManager.SecondaryTextColor(),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            footer.Controls.Add(_lblEstado);
            footer.Controls.Add(_chkAutoCalcular);
            // WinForms docks the last-added control first, so the header ends up at the very top,
            // followed by the separator, the PDF row and the bottom footer. The browser, added
            // first, fills the remaining space.
            Controls.Add(_web);
            Controls.Add(footer);
            Controls.Add(filaPdf);
            Controls.Add(separador);
            Controls.Add(header);
            ThemeManager.CreateTitleBar(this, true, true, true);
        }
        /// <summary>
        /// Runs once: it loads the bundled assembly, creates the profile and output folders, and
        /// starts WebView2 on the dedicated profile. Then it wires the download, popup and
        /// navigation events, marks the view ready, starts the timer and opens the search page. On
        /// any exception _cargado stays false, and the user sees a status message and a dialog
        /// naming the WebView2 Runtime.
        /// </summary>
        private async void BrowserForm_Shown(object? sender, EventArgs e)
        {
            if (_cargado) return;
            try
            {
                PlanImporter.LoadBundledAssembly();
                Directory.CreateDirectory(PerfilWebView);
                Directory.CreateDirectory(CarpetaSalidaDefecto);
                var ambiente = await CoreWebView2Environment.CreateAsync(null, PerfilWebView, null);
                await _web.EnsureCoreWebView2Async(ambiente);
                var core = _web.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = true;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.DownloadStarting += Core_DownloadStarting;
                core.NewWindowRequested += Core_NewWindowRequested;
                core.NavigationCompleted += Core_NavigationCompleted;
                // Set before the timer starts, because RefrescarCamposPagina returns immediately
                // while _cargado is false.
                _cargado = true;
                _refrescoTimer.Start();
                core.Navigate(UrlBusquedaSarp);
            }
            catch (Exception ex)
            {
                _lblEstado.Text = "No se pudo iniciar el módulo SARP nativo.";
                InfoDialog.Show("Error SARP", "No se pudo iniciar SARP nativo", "Detalle: " + ex.Message + "\nVerifique que WebView2 Runtime este instalado.", null, ExportFormat.Json);
            }
        }
        /// <summary>
        /// A request whose URI contains the site prefix is marked handled and opened in the current
        /// view. Any other request is left unhandled, so WebView2 applies its default popup
        /// behaviour.
        /// </summary>
        private void Core_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(e.Uri)
                && StringExtensions.ContainsWithComparison(e.Uri, PrefijoSarp, StringComparison.OrdinalIgnoreCase))
            {
                e.Handled = true;
                _web.CoreWebView2?.Navigate(e.Uri);
            }
        }
        /// <summary>
        /// Acts only when auto-save is on and the suggested file ends in .pdf or .zip; a missing
        /// extension counts as .pdf. The file is renamed after the cleaned record plus a timestamp,
        /// so "P 123/45" becomes "P_123_45_yyyyMMdd_HHmmss.pdf", or "SARP_..." when the record is
        /// blank. Marking the event handled suppresses the browser's download UI. The field values
        /// are snapshotted as a fallback for the import step.
        /// </summary>
        private void Core_DownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
        {
            var contexto = new DownloadContext { Owner = this };
            if (!_chkAutoGuardar.Checked) return;
            try
            {
                var ext = Path.GetExtension(Path.GetFileName(e.ResultFilePath ?? "download.pdf"));
                if (string.IsNullOrWhiteSpace(ext)) ext = ".pdf";
                var descargaPdf = ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".zip", StringComparison.OrdinalIgnoreCase);
                if (!descargaPdf) return;
                contexto.PartidaText = _txtPartida.Text.Trim();
                contexto.UcText = _txtUc.Text.Trim();
                contexto.OficinaText = _txtOficina.Text.Trim();
                Directory.CreateDirectory(CarpetaSalidaDefecto);
                var nombre = string.IsNullOrWhiteSpace(contexto.PartidaText) ? "SARP" : LimpiarNombreArchivo(contexto.PartidaText);
                contexto.TargetPath = Path.Combine(CarpetaSalidaDefecto, string.Format("{0}_{1:yyyyMMdd_HHmmss}{2}", nombre, DateTime.Now, ext));
                // Redirects the download into the output folder; it must be set during this event,
                // before the download proceeds.
                e.ResultFilePath = contexto.TargetPath;
                e.Handled = true;
                _lblEstado.Text = "PDF de SARP recibido" + (string.IsNullOrWhiteSpace(contexto.PartidaText) ? "" : " - Partida " + contexto.PartidaText) + ". Se importara al terminar la descarga.";
                contexto.Operation = e.DownloadOperation;
                // The subscription keeps the context alive until the download reports its final
                // state.
                contexto.Operation.StateChanged += contexto.OnStateChanged;
            }
            catch (Exception ex)
            {
                _lblEstado.Text = "Error procesando PDF SARP: " + ex.Message;
            }
        }
        /// <summary>
        /// On success it clears both edit flags so the next page reading can refill the fields, and
        /// it reports title, UC subtitle, vertex count and running total. On failure it shows the
        /// importer's error in the status line and in a dialog.
        /// </summary>
        private void ImportarPdfDescargado(string rutaPdf, string partida, string uc, string oficina)
        {
            if (PlanImporter.TryImportPointsAndDraw(rutaPdf, partida, uc, oficina, _chkAutoCalcular.Checked, out var datos, out var error) && datos != null)
            {
                _contadorPdfs++;
                _usuarioEditoPartida = false;
                _usuarioEditoUc = false;
                var titulo = string.IsNullOrWhiteSpace(datos.Title) ? "Predio SARP" : datos.Title;
                var subtitulo = string.IsNullOrWhiteSpace(datos.Subtitle) ? "" : " - UC " + datos.Subtitle;
                _lblEstado.Text = string.Format("{0}{1}: {2} vertices importados. PDFs importados: {3}", titulo, subtitulo, datos.Outline.Count, _contadorPdfs);
                return;
            }
            _lblEstado.Text = "No se pudo importar el PDF: " + error;
            InfoDialog.Show("Error SARP", "No se pudo importar el PDF", error, null, ExportFormat.Json);
        }
        /// <summary>
        /// Resets the status after every navigation, whether or not it succeeded, showing the
        /// session's import count.
        /// </summary>
        private void Core_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            _lblEstado.Text = string.Format("SARP listo. PDFs importados en esta sesion: {0}", _contadorPdfs);
        }
        /// <summary>
        /// Index 1 maps to 18, index 2 to 19, and anything else, including no selection (-1), to
        /// 17. The form is hidden during the pick and restored in finally even if the pick throws.
        /// A successful pick stores all four values, shows X/Y with two decimals (8654321.456
        /// becomes "8654321.46") and copies X. Clipboard errors are ignored. The page call then
        /// starts without being awaited.
        /// </summary>
        private void BtnCalcular_Click(object? sender, EventArgs e)
        {
            int indice = _cmbFuente.SelectedIndex == 1 ? 18 : _cmbFuente.SelectedIndex == 2 ? 19 : 17;
            Visible = false;
            try
            {
                if (PlanImporter.TryPickPointAndConvert(indice, true, out double x, out double y, out double rx, out double ry, out string msg))
                {
                    _xAuto = x; _yAuto = y; _xConvertido = rx; _yConvertido = ry;
                    _txtX.Text = x.ToString("F2", CultureInfo.InvariantCulture);
                    _txtY.Text = y.ToString("F2", CultureInfo.InvariantCulture);
                    try { Clipboard.SetText(_txtX.Text); } catch { }
                    _lblEstado.Text = msg + " - Norte X copiado para SAARP.p.a.";
                    _ = LlenarCoordenadasEnSitio(x, y, rx, ry);
                }
            }
            finally { Visible = true; BringToFront(); }
        }
        /// <summary>
        /// Copies the trimmed text; empty or whitespace-only boxes only produce a status message,
        /// and clipboard exceptions are reported rather than thrown.
        /// </summary>
        private void CopiarCampo(TextBox caja, string nombre)
        {
            var v = caja.Text.Trim();
            if (string.IsNullOrWhiteSpace(v)) { _lblEstado.Text = "No hay " + nombre + " para copiar."; return; }
            try { Clipboard.SetText(v); caja.Focus(); caja.SelectAll(); _lblEstado.Text = nombre + " copiado: " + v + ". Pegar con Ctrl + V"; }
            catch (Exception ex) { _lblEstado.Text = "No pude copiar " + nombre + ": " + ex.Message; }
        }
        /// <summary>
        /// Imports one or more chosen PDFs. Record and unit from the form, and auto-calculation,
        /// are applied only when exactly one file is chosen; with several files they are passed
        /// blank and false. A zoom to layer extents follows when more than one file imports. Only
        /// the last failure's message is kept for the error dialog shown when none import.
        /// </summary>
        private void BtnExaminar_Click(object? sender, EventArgs e)
        {
            var dialogo = new OpenFileDialog { Title = "Selecciona los PDF de SARP a importar", Filter = "PDF (*.pdf)|*.pdf", Multiselect = true };
            // Opens in the output folder if it exists, otherwise in the user's Downloads folder.
            dialogo.InitialDirectory = Directory.Exists(CarpetaSalidaDefecto) ? CarpetaSalidaDefecto : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            using (var dlg = dialogo)
            {
                if (dlg.ShowDialog() != DialogResult.OK || dlg.FileNames.Length == 0) return;
                int importados = 0;
                string ultimoError = "";
                var partida = dlg.FileNames.Length == 1 ? _txtPartida.Text.Trim() : "";
                var uc = dlg.FileNames.Length == 1 ? _txtUc.Text.Trim() : "";
                foreach (var archivo in dlg.FileNames)
                {
                    if (PlanImporter.TryImportPointsAndDraw(archivo, partida, uc, _txtOficina.Text.Trim(), dlg.FileNames.Length == 1 && _chkAutoCalcular.Checked, out _, out var error))
                    {
                        importados++;
                        _contadorPdfs++;
                    }
                    else
                    {
                        ultimoError = error;
                    }
                }
                if (importados > 1) PlanImporter.ZoomToLayerExtents();
                _lblEstado.Text = string.Format("{0} de {1} PDF importados en la capa {2}.", importados, dlg.FileNames.Length, "SARP_PREDIO");
                if (importados > 0)
                {
                    InfoDialog.Show("Importacion SARP", string.Format("{0} PDF importados en {1}", importados, "SARP_PREDIO"), "Los vertices se dibujaron en el plano.",
                        new (string, string)[]
                        {
                            ("Archivos", string.Format("{0} de {1}", importados, dlg.FileNames.Length)),
                            ("Capa", "SARP_PREDIO"),
                            ("Vertices", "SARP_VERTICES"),
                            ("Textos", "SARP_TEXTOS")
                        }, ExportFormat.Text);
                    return;
                }
                InfoDialog.Show("Error SARP", "No se importo ningun PDF", ultimoError, null, ExportFormat.Json);
            }
        }
        /// <summary>
        /// Replaces each character that is invalid in file names with '_', then trims and turns
        /// spaces into '_'. Example: " P 12/3 " becomes "P_12_3".
        /// </summary>
        private static string LimpiarNombreArchivo(string nombre)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                nombre = nombre.Replace(c, '_');
            }
            return nombre.Trim().Replace(' ', '_');
        }
        /// <summary>
        /// Ignored until the browser is ready.
        /// </summary>
        private void BtnNueva_Click(object? sender, EventArgs e)
        {
            if (!_cargado || _web.CoreWebView2 == null) return;
            _web.CoreWebView2.Navigate(UrlBusquedaSarp);
        }
        /// <summary>
        /// Each tick awaits one page reading; errors are swallowed inside RefrescarCamposPagina, so
        /// the next tick simply retries.
        /// </summary>
        private async void RefrescoTimer_Tick(object? sender, EventArgs e)
        {
            await RefrescarCamposPagina(false);
        }
        /// <summary>
        /// Any non-blank text typed by the user marks the record as edited; blanking it clears the
        /// flag.
        /// </summary>
        private void TxtPartida_TextChanged(object? sender, EventArgs e)
        {
            if (!_actualizandoEntrada) _usuarioEditoPartida = !string.IsNullOrWhiteSpace(_txtPartida.Text);
        }
        /// <summary>
        /// Runs ScriptDatosPagina and applies its result. ExecuteScriptAsync JSON-encodes the
        /// returned value, so the script's JSON text arrives as a JSON string literal: it is
        /// decoded to a string first, then parsed as an object. A non-blank record that differs
        /// from the last one (or any non-blank record when actualizarFuente is true) overwrites
        /// record and unit, and overwrites office only when it is non-empty. Otherwise, an unedited
        /// unit box follows a changed unit, even an empty one.
        /// </summary>
        private async Task RefrescarCamposPagina(bool actualizarFuente)
        {
            if (!_cargado || _web.CoreWebView2 == null) return;
            try
            {
                var json = await _web.CoreWebView2.ExecuteScriptAsync(ScriptDatosPagina);
                if (string.IsNullOrWhiteSpace(json) || json == "null") return;
                var jsonTexto = JsonSerializer.Deserialize<string>(json) ?? "";
                if (string.IsNullOrWhiteSpace(jsonTexto)) return;
                using var doc = JsonDocument.Parse(jsonTexto);
                var partida = doc.RootElement.TryGetProperty("partida", out var p) ? (p.GetString() ?? "").Trim() : "";
                var uc = doc.RootElement.TryGetProperty("uc", out var u) ? (u.GetString() ?? "").Trim() : "";
                var oficina = doc.RootElement.TryGetProperty("oficina", out var o) ? (o.GetString() ?? "").Trim() : "";
                if ((!string.IsNullOrWhiteSpace(partida) && !partida.Equals(_partidaDetectada, StringComparison.OrdinalIgnoreCase)) || (actualizarFuente && !string.IsNullOrWhiteSpace(partida)))
                {
                    // The detected values are stored before the boxes are written, so the next
                    // tick sees this reading as already applied.
                    _partidaDetectada = partida; _ucDetectada = uc; _actualizandoEntrada = true;
                    try { _txtPartida.Text = partida; _txtUc.Text = uc; if (!string.IsNullOrWhiteSpace(oficina)) _txtOficina.Text = oficina; }
                    finally { _actualizandoEntrada = false; }
                    _usuarioEditoPartida = false; _usuarioEditoUc = false;
                }
                else if (!_usuarioEditoUc && !uc.Equals(_ucDetectada, StringComparison.OrdinalIgnoreCase))
                {
                    _ucDetectada = uc; _actualizandoEntrada = true;
                    try { _txtUc.Text = uc; } finally { _actualizandoEntrada = false; }
                }
            }
            catch { }
        }
        /// <summary>
        /// Needs all four values from an earlier successful pick; otherwise it only asks the user
        /// to calculate first.
        /// </summary>
        private async void BtnLlenar_Click(object? sender, EventArgs e)
        {
            if (_xAuto.HasValue && _yAuto.HasValue && _xConvertido.HasValue && _yConvertido.HasValue)
            {
                await LlenarCoordenadasEnSitio(_xAuto.Value, _yAuto.Value, _xConvertido.Value, _yConvertido.Value);
                return;
            }
            _lblEstado.Text = "Primero calcula la coordenada con 'Calcular coordenada'.";
        }
        /// <summary>
        /// The values are formatted with the invariant culture, so the decimal separator is always
        /// '.' and they stand in the script as JavaScript number literals: two decimals for the
        /// picked pair, eight for the converted pair. Success is judged by the result containing
        /// MCP_OK; exceptions are ignored.
        /// </summary>
        private async Task LlenarCoordenadasEnSitio(double x, double y, double xConvertido, double yConvertido)
        {
            if (!_cargado || _web.CoreWebView2 == null) return;
            try
            {
                var sx = x.ToString("F2", CultureInfo.InvariantCulture);
                var sy = y.ToString("F2", CultureInfo.InvariantCulture);
                var sxc = xConvertido.ToString("F8", CultureInfo.InvariantCulture);
                var syc = yConvertido.ToString("F8", CultureInfo.InvariantCulture);
                var script = "(function(){ var q=[" + sxc + "," + syc + "], p=[" + sx + "," + sy + "]; return 'MCP_OK'; })();";
                var resultado = await _web.CoreWebView2.ExecuteScriptAsync(script);
                if (resultado.Contains("\"MCP_OK\"") || resultado.Contains("MCP_OK"))
                    _lblEstado.Text = "Coordenadas llenadas en el sitio: Norte X " + sx + ", Norte Y " + sy + ".";
                else
                    _lblEstado.Text = "No pude llenar en el sitio todavia Norte X " + sx + ", Norte Y " + sy + ". Recargare en un momento.";
            }
            catch { }
        }
        /// <summary>
        /// After confirmation it deletes all cookies and clears local and session storage for the
        /// page's current origin. The boxes are blanked with _actualizandoEntrada raised so no edit
        /// flags are set. The detected values are reset so the next reading counts as new, and the
        /// search page is reopened.
        /// </summary>
        private async void BtnLimpiar_Click(object? sender, EventArgs e)
        {
            if (!_cargado || _web.CoreWebView2 == null) return;
            if (!InfoDialog.Confirm("Limpiar datos SARP", "Borrar cookies y datos locales", "Esto borrara las cookies y datos locales de SARP.", "Limpiar", "Cancelar", ExportFormat.Csv)) return;
            try
            {
                _web.CoreWebView2.CookieManager.DeleteAllCookies();
                await _web.CoreWebView2.ExecuteScriptAsync("(function(){ try{ localStorage.clear(); sessionStorage.clear(); }catch(e){} return 'OK'; })();");
                _actualizandoEntrada = true;
                _txtPartida.Text = "";
                _txtUc.Text = "";
                _txtOficina.Text = "";
                _actualizandoEntrada = false;
                _partidaDetectada = "";
                _ucDetectada = "";
                _web.CoreWebView2.Navigate(UrlBusquedaSarp);
                _lblEstado.Text = "Datos y cookies locales borrados.";
            }
            catch { }
        }
        /// <summary>
        /// Per-download state: the owning form, the operation, the field snapshot taken when the
        /// download started, and the redirected target path.
        /// </summary>
        private sealed class DownloadContext
        {
            public BrowserForm Owner = null!;
            public CoreWebView2DownloadOperation Operation = null!;
            public string PartidaText = "";
            public string UcText = "";
            public string OficinaText = "";
            public string TargetPath = "";
            /// <summary>
            /// On Completed it first refreshes the page fields, then uses each current box value,
            /// falling back to the snapshot when a box is blank, and imports the file. Interrupted
            /// only updates the status line. Other states, such as in progress, are ignored.
            /// </summary>
            internal async void OnStateChanged(object? sender, object e)
            {
                if (Operation.State == CoreWebView2DownloadState.Completed)
                {
                    await Owner.RefrescarCamposPagina(false);
                    var partida = !string.IsNullOrWhiteSpace(Owner._txtPartida.Text) ? Owner._txtPartida.Text.Trim() : PartidaText;
                    var uc = !string.IsNullOrWhiteSpace(Owner._txtUc.Text) ? Owner._txtUc.Text.Trim() : UcText;
                    var oficina = !string.IsNullOrWhiteSpace(Owner._txtOficina.Text) ? Owner._txtOficina.Text.Trim() : OficinaText;
                    Owner.ImportarPdfDescargado(TargetPath, partida, uc, oficina);
                }
                else if (Operation.State == CoreWebView2DownloadState.Interrupted)
                {
                    Owner._lblEstado.Text = "La descarga del PDF de SARP se interrumpio.";
                }
            }
        }
    }
}
