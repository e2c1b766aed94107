/*
 * Builds a custom ribbon tab in AutoCAD through reflection, finding ribbon types by full name
 * among the loaded assemblies. Inicializar tries a build at once. If the ribbon is not ready, it
 * hooks the component manager's ItemInitialized event until a build succeeds, and a workspace
 * change (WSCURRENT) triggers a rebuild on the next Idle. Each build removes earlier copies of the
 * tab, then adds panels of buttons whose RibbonCommand sends the button's command to the active
 * drawing. Icons come from embedded resources or drawn fallbacks, cached by name, and the account
 * and version buttons are kept so their text can be changed later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using App;
using ImageSource = System.Windows.Media.ImageSource;

namespace TORRINOR
{
    public static class CylavelRibbonBuilderService
    {
        /// <summary>
        /// Tags the new tab and, with RibbonTitle, identifies earlier copies that
        /// IntentarConstruirRibbon removes before adding a fresh one.
        /// </summary>
        public const string MainTabId     = "CYLAVEL_TAB_MAIN_NET";
        public const string RibbonTitle   = "BELROREN TOOLS 2027.1";
        /// <summary>
        /// Equals the literal id given to the account button when the tab is built; the build
        /// itself does not read this constant.
        /// </summary>
        public const string LoginButtonId = "CYLAVEL_BTN_CWPERU_INGRESAR";

        /// <summary>
        /// Set before the first build attempt, so a second Inicializar call does nothing even if
        /// the first build failed; retries then come only from ItemInitialized or a workspace
        /// change.
        /// </summary>
        private static bool _initialized = false;
        /// <summary>
        /// Point to the account and version buttons of the latest build; each rebuild replaces
        /// them, so text updates reach only the buttons now on the ribbon. Null until a build has
        /// created them.
        /// </summary>
        private static object _cuentaButtonRef = null;
        private static object _versionButtonRef = null;
        /// <summary>
        /// Last version text, kept so a rebuilt version button shows it rather than the default.
        /// </summary>
        private static string _versionTextoActual = "---";

        /// <summary>
        /// Key is a size prefix plus the PNG name, compared ignoring case. A drawn fallback is
        /// cached under the same key, so a later button with that PNG name reuses the first
        /// button's fallback even if its label differs.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> IconCache =
            new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);

        public static void Inicializar()
        {
            if (_initialized)
                return;

            _initialized = true;

            try
            {
                // Removing before adding keeps exactly one subscription even if this code runs
                // again; errors from the host are ignored.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged -= OnSystemVariableChanged;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += OnSystemVariableChanged;
            }
            catch { }

            // False comes back when the ribbon, its types or its tab list are not yet available;
            // the ItemInitialized hook then retries later.
            if (!IntentarConstruirRibbon())
                SuscribirItemInitialized();
        }

        private static void OnSystemVariableChanged(object sender,
            Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventArgs e)
        {
            // Only a workspace switch triggers a rebuild, and the rebuild is deferred to the next
            // Idle instead of running inside the variable-change event.
            if (string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase))
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdleReconstruir;
        }

        private static void OnIdleReconstruir(object sender, EventArgs e)
        {
            // Detaching first makes each Idle subscription run once.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdleReconstruir;
            IntentarConstruirRibbon();
        }

        private static void SuscribirItemInitialized()
        {
            try
            {
                // The event's type is not referenced at compile time, so the event is found by
                // reflection and bound with a delegate of its own handler type, built from the
                // private static method below.
                var t = ObtenerTipoAdWindows("Autodesk.Windows.ComponentManager");
                var eventInfo = t?.GetEvent("ItemInitialized",
                    BindingFlags.Public | BindingFlags.Static);

                if (eventInfo == null) return;

                var handler = typeof(CylavelRibbonBuilderService).GetMethod(
                    nameof(OnComponentItemInitialized),
                    BindingFlags.NonPublic | BindingFlags.Static);

                if (handler != null && eventInfo.EventHandlerType != null)
                {
                    var del = Delegate.CreateDelegate(eventInfo.EventHandlerType, handler);
                    // The event is static, so the target is null. Any reflection failure leaves no
                    // hook, and then only a workspace change can trigger another build.
                    eventInfo.AddEventHandler(null, del);
                }
            }
            catch { }
        }

        private static void OnComponentItemInitialized(object sender, EventArgs e)
        {
            // Runs for each initialized component until a build succeeds. The first success
            // detaches it, which works because delegates for the same static method compare equal.
            if (IntentarConstruirRibbon())
            {
                try
                {
                    var t = ObtenerTipoAdWindows("Autodesk.Windows.ComponentManager");
                    var eventInfo = t?.GetEvent("ItemInitialized",
                        BindingFlags.Public | BindingFlags.Static);

                    var handler = typeof(CylavelRibbonBuilderService).GetMethod(
                        nameof(OnComponentItemInitialized),
                        BindingFlags.NonPublic | BindingFlags.Static);

                    if (eventInfo != null && handler != null && eventInfo.EventHandlerType != null)
                    {
                        var del = Delegate.CreateDelegate(eventInfo.EventHandlerType, handler);
                        eventInfo.RemoveEventHandler(null, del);
                    }
                }
                catch { }
            }
        }

        public static bool IntentarConstruirRibbon()
        {
            try
            {
                // Each step returns false instead of throwing when a type, property or value is
                // missing, so callers can retry later.
                var wmType = ObtenerTipoAdWindows("Autodesk.Windows.ComponentManager");
                if (wmType == null) return false;

                var ribbonProp = wmType.GetProperty("Ribbon", BindingFlags.Public | BindingFlags.Static);
                var ribbon = ribbonProp?.GetValue(null);
                if (ribbon == null) return false;

                var tabsProp = ribbon.GetType().GetProperty("Tabs");
                var tabs = tabsProp?.GetValue(ribbon) as System.Collections.IList;
                if (tabs == null) return false;

                // Iterating from the end lets RemoveAt run without skipping the element that
                // shifts into the freed index. A tab goes if its title or id matches, or its id
                // contains CYLAVEL_TAB_MAIN, which clears copies left by earlier builds.
                for (int i = tabs.Count - 1; i >= 0; i--)
                {
                    var existingTab = tabs[i];
                    if (existingTab == null) continue;

                    var titleProp = existingTab.GetType().GetProperty("Title");
                    var idProp    = existingTab.GetType().GetProperty("Id");
                    string existingTitle = titleProp?.GetValue(existingTab)?.ToString() ?? "";
                    string existingId    = idProp?.GetValue(existingTab)?.ToString() ?? "";

                    if (existingTitle.Equals(RibbonTitle, StringComparison.OrdinalIgnoreCase) ||
                        existingId.Equals(MainTabId, StringComparison.OrdinalIgnoreCase) ||
                        StringExtensions.ContainsWithComparison(existingId, "CYLAVEL_TAB_MAIN", StringComparison.OrdinalIgnoreCase))
                        tabs.RemoveAt(i);
                }

                var rtDefType = ObtenerTipoAdWindows("Autodesk.Windows.RibbonTabDefinition");
                if (rtDefType == null) return false;

                object tab = Activator.CreateInstance(rtDefType);
                if (tab == null) return false;

                SetProp(tab, "Title", RibbonTitle);
                SetProp(tab, "Id",    MainTabId);
                SetProp(tab, "IsActive", true);

                var panels = rtDefType.GetProperty("Panels")?.GetValue(tab) as IList;
                if (panels == null) return false;

                // Panels are built before the tab is added, so an exception here leaves no
                // half-built tab on the ribbon, although old copies have already been removed.
                panels.Add(CrearPanel("CYLAVEL_PAN_1", "Panel 1", new object[]
                {
                    CrearBoton("CYLAVEL_BTN_1_1", "Botón 1.1",
                               "CYLAVEL_CMD_1_1",
                               "btn_1_1.png", "Botón 1.1"),
                    CrearBoton("CYLAVEL_BTN_1_2", "Botón 1.2",
                               "CYLAVEL_CMD_1_2",
                               "btn_1_2.png", "Botón 1.2"),
                    CrearBoton("CYLAVEL_BTN_1_3", "Botón 1.3",
                               "CYLAVEL_CMD_1_3",
                               "btn_1_3.png", "Botón 1.3"),
                    CrearBoton("CYLAVEL_BTN_1_4", "Botón 1.4",
                               "CYLAVEL_CMD_1_4",
                               "btn_1_4.png", "Botón 1.4"),
                    CrearBoton("CYLAVEL_BTN_1_5", "Botón 1.5",
                               "CYLAVEL_CMD_1_5",
                               "btn_1_5.png", "Botón 1.5"),
                }));

                panels.Add(CrearPanel("CYLAVEL_PAN_2", "Panel 2", new object[]
                {
                    CrearBoton("CYLAVEL_BTN_2_1", "Botón 2.1",
                               "CYLAVEL_CMD_2_1",
                               "btn_2_1.png", "Botón 2.1"),
                    CrearBoton("CYLAVEL_BTN_2_2", "Botón 2.2",
                               "CYLAVEL_CMD_2_2",
                               "btn_2_2.png", "Botón 2.2"),
                    CrearBoton("CYLAVEL_BTN_2_3", "Botón 2.3",
                               "CYLAVEL_CMD_2_3",
                               "btn_2_3.png", "Botón 2.3"),
                }));

                // ── DIBUJO ─────────────────────────────────────────────────
                panels.Add(CrearPanel("CYLAVEL_PAN_DIBUJO", "Dibujo", new object[]
                {
                    CrearBoton("CYLAVEL_BTN_BARRA_BORDE", "B.Barra/Borde",
                               "CW_LABEL_BARRA",
                               "weld--fluent--16x16.png", "B.Barra/Borde"),
                    CrearBoton("CYLAVEL_BTN_LBT", "L. Barra",
                               "CW_LABEL_BARRA_SIMPLE",
                               "weld_2--fluent--32x32.png", "Etiqueta de barra simple"),
                    CrearBoton("CYLAVEL_BTN_LBM",   "L. Borde",
                               "CW_LABEL_BORDE_SIMPLE",
                               "weld_1--fluent--16x16.png", "Etiqueta de borde simple"),
                    CrearBoton("CYLAVEL_BTN_RELLENO",  "Rellenar",
                               "CW_RELLENO",
                               "weld--fluent--16x16.png", "Rellenar localizaciones"),
                }));

                // ── CUENTA ─────────────────────────────────────────────────
                var botonCuenta = CrearBoton("CYLAVEL_BTN_CWPERU_INGRESAR", "CWPERU -",
                                                "CYLAVEL_INGRESAR",
                                                "cw_login_empty--fluent--32x32.png", "Ingresar con cuenta BELROREN & CALLEMEX");

                // Stored so that ActualizarTextoCuenta targets the button of this build.
                _cuentaButtonRef = botonCuenta;

                // Uses the last text from ActualizarTextoVersion, so a rebuild keeps the displayed
                // version.
                var botonVersion = CrearBotonVersion();
                _versionButtonRef = botonVersion;

                panels.Add(CrearPanel("CYLAVEL_PAN_CUENTA", "BELROREN & CALLEMEX", new object[]
                {
                    botonCuenta,
                    botonVersion,
                    CrearBoton("CYLAVEL_BTN_CW_IA", "BELROREN. IA",
                               "CYLAVEL_AGENTE_IA",
                               "e-learning--fluent--16x16.png", "BELROREN IA – Chat AI"),
                    CrearBoton("CYLAVEL_BTN_CATALOGOS", "Catálogos",
                               "CYLAVEL_CATALOGOS",
                               "cw_catalog--fluent--32x32.png", "Catálogos Técnicos BELROREN (ETAC)"),
                }));

                // Adding the tab last puts it on the ribbon only after all its panels exist.
                tabs.Add(tab);
                // Runs only after the account button reference is set and the tab is on the
                // ribbon.
                CadTools.AccountManager.RefreshRibbonAccount();
                return true;
            }
            catch { return false; }
        }

        private static object CrearBotonVersion()
        {
            // The command is empty, so BaseText is blank and CommandParameter is only a newline.
            return _versionButtonRef = CrearBoton(
                "CYLAVEL_BTN_VERSION_INFO",
                _versionTextoActual,
                "",
                "version_3.png",
                "Versión del instalador");
        }

        /// <summary>Actualiza el texto del botón desde C#.</summary>
        public static void ActualizarTextoCuenta(string nuevoTexto)
        {
            // The text is applied to the current button only and is not stored, unlike the version
            // text. After a rebuild the account button shows its initial label until this is
            // called again. SetProp errors are swallowed.
            if (_cuentaButtonRef != null)
            {
                try { SetProp(_cuentaButtonRef, "Text", nuevoTexto); }
                catch { }
            }
        }

        public static void ActualizarTextoVersion(string nuevoTexto)
        {
            // Null or blank input falls back to "---". The value is kept for future rebuilds even
            // when no button exists yet.
            _versionTextoActual = string.IsNullOrWhiteSpace(nuevoTexto)
                ? "---"
                : nuevoTexto;

            if (_versionButtonRef != null)
            {
                try { SetProp(_versionButtonRef, "Text", _versionTextoActual); }
                catch { }
            }
        }

        // ═════════════════════════════════════════════════════════════════
        // CONSTRUCTORES
        // ═════════════════════════════════════════════════════════════════

        private static object CrearPanel(string panelId, string titulo, IEnumerable<object> botones)
        {
            // Returns null if the panel types are not loaded. Null buttons are skipped when the
            // source's Items list is filled.
            var rpType  = ObtenerTipoAdWindows("Autodesk.Windows.RibbonPanel");
            var srpType = ObtenerTipoAdWindows("Autodesk.Windows.RibbonPanelSource");
            if (rpType == null || srpType == null) return null;

            object pan    = Activator.CreateInstance(rpType);
            object source = Activator.CreateInstance(srpType);
            if (pan == null || source == null) return null;

            SetProp(source, "Id",    panelId);
            SetProp(source, "Title", titulo);

            var items = srpType.GetProperty("Items")?.GetValue(source) as IList;
            if (items != null)
                foreach (var b in botones)
                    if (b != null) items.Add(b);

            SetProp(pan, "Source", source);
            return pan;
        }

        private static object CrearBoton(string id, string texto, string comando,
            string nombrePng, string tooltip)
        {
            // The button is configured only through SetProp, so any property missing on the loaded
            // button type is skipped silently.
            var rbType    = ObtenerTipoAdWindows("Autodesk.Windows.RibbonButton");
            var orientTyp = ObtenerTipoAdWindows("System.Windows.Controls.Orientation");
            if (rbType == null) return null;

            object btn = Activator.CreateInstance(rbType);
            if (btn == null) return null;

            SetProp(btn, "Id",       id);
            // BaseText drops leading underscores from the command, e.g. "_cw_ia" becomes "cw_ia".
            SetProp(btn, "BaseText", comando.TrimStart('_'));
            SetProp(btn, "Text",     texto);

            SetProp(btn, "ShowText",    true);
            SetProp(btn, "ShowImage",   true);
            SetProp(btn, "Orientation", System.Windows.Controls.Orientation.Vertical);
            SetProp(btn, "ToolTip",     tooltip);
            // Keeps the raw command plus a newline, e.g. CW_RELLENO followed by a newline.
            // RibbonCommand reads it only when its own fixed command is blank.
            SetProp(btn, "CommandParameter", comando + "\n");
            // Each button gets its own handler holding the command, which takes precedence over
            // CommandParameter.
            SetProp(btn, "CommandHandler", new RibbonCommand(comando));

            // Orientation is set again with the value parsed from the enum type found by name
            // among loaded assemblies; if the parse or set fails, the earlier value stays.
            if (orientTyp != null)
            {
                try
                {
                    object orient = Enum.Parse(orientTyp, "Vertical");
                    SetProp(btn, "Orientation", orient);
                }
                catch { }
            }

            // Both sizes come from the same PNG name; the label is used only if a fallback icon
            // has to be drawn.
            var imgSmall = CargarIconoEmbebido(nombrePng, false, texto);
            var imgLarge = CargarIconoEmbebido(nombrePng, true, texto);

            if (imgSmall != null) SetProp(btn, "Image", imgSmall);
            if (imgLarge != null) SetProp(btn, "LargeImage", imgLarge);

            return btn;
        }

        private static ImageSource CargarIconoEmbebido(string nombrePng, bool grande, string etiquetaFallback)
        {
            // E.g. a large icon for btn_1_1.png uses key L_btn_1_1.png. A hit returns the cached
            // image without reading resources.
            string cacheKey = (grande ? "L_" : "S_") + nombrePng;
            if (IconCache.TryGetValue(cacheKey, out var cached))
                return cached;

            try
            {
                var asm       = Assembly.GetExecutingAssembly();
                // Lookup order is the namespace for the requested size, then the other size, then
                // any manifest resource ending in .Icons. plus the file name, taking the first one
                // that opens.
                string nsGr   = grande ? "TORRINOR.Icons.Large."  : "TORRINOR.Icons.Small.";
                string nsAlt  = grande ? "TORRINOR.Icons.Small."  : "TORRINOR.Icons.Large.";
                var stream    = asm.GetManifestResourceStream(nsGr + nombrePng)
                             ?? asm.GetManifestResourceStream(nsAlt + nombrePng);

                if (stream == null)
                {
                    string suffix = ".Icons." + nombrePng;
                    foreach (var res in asm.GetManifestResourceNames())
                    {
                        if (res.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                        {
                            stream = asm.GetManifestResourceStream(res);
                            if (stream != null) break;
                        }
                    }
                }

                if (stream != null)
                {
                    // OnLoad reads the whole image during EndInit, so the stream can be disposed
                    // afterwards; Freeze makes the image read-only and usable across threads.
                    using (stream)
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.StreamSource = stream;
                        bmp.CacheOption  = BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        bmp.Freeze();
                        IconCache[cacheKey] = bmp;
                        return bmp;
                    }
                }
            }
            catch { }

            // Reached when no resource is found or decoding throws; the fallback is 32 pixels for
            // large and 16 for small. A null fallback is not cached, so the next call tries again.
            var fallback = CrearIconoFallback(grande ? 32 : 16, etiquetaFallback);
            if (fallback != null)
                IconCache[cacheKey] = fallback;
            return fallback;
        }

        /// <summary>
        /// Labels containing a letter B in any case get a page with a folded corner and a red band
        /// showing B. Other labels get a blue circle with up to two letters.
        /// </summary>
        private static ImageSource CrearIconoFallback(int size, string texto)
        {
            try
            {
                using (var bmp = new Bitmap(size, size))
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.Clear(Color.Transparent);

                        if (!string.IsNullOrWhiteSpace(texto) &&
                            StringExtensions.ContainsWithComparison(texto, "B", StringComparison.OrdinalIgnoreCase))
                        {
                            // At 32 pixels, pad 3 and fold 7 give the outline (3,3), (22,3),
                            // (29,10), (29,29), (3,29), which cuts the top-right corner. At 16
                            // pixels, pad 1 and fold 4 give (1,1), (11,1), (15,5), (15,15),
                            // (1,15).
                            int pad = size >= 32 ? 3 : 1;
                            int fold = size >= 32 ? 7 : 4;
                            var pts = new[]
                            {
                                new Point(pad, pad),
                                new Point(size - pad - fold, pad),
                                new Point(size - pad, pad + fold),
                                new Point(size - pad, size - pad),
                                new Point(pad, size - pad)
                            };
                            using (var fill = new SolidBrush(Color.White))
                            using (var pen = new Pen(Color.FromArgb(185, 28, 28), size >= 32 ? 1.6f : 1.0f))
                            {
                                g.FillPolygon(fill, pts);
                                g.DrawPolygon(pen, pts);

                                using (var foldBrush = new SolidBrush(Color.FromArgb(226, 232, 240)))
                                {
                                    // The fold triangle shares the cut edge and fills the corner
                                    // inside it, e.g. (22,3), (29,10), (22,10) at 32 pixels.
                                    var foldPts = new[]
                                    {
                                        new Point(size - pad - fold, pad),
                                        new Point(size - pad, pad + fold),
                                        new Point(size - pad - fold, pad + fold)
                                    };
                                    g.FillPolygon(foldBrush, foldPts);
                                }

                                int y = size >= 32 ? 14 : 6;
                                int h = size >= 32 ? 12 : 8;
                                using (var redBar = new SolidBrush(Color.FromArgb(204, 34, 34)))
                                {
                                    // The band extends one pixel past pad on each side: at 32
                                    // pixels it is x 2, y 14, width 28, height 12; at 16 pixels it
                                    // is x 0, y 6, width 16, height 8.
                                    g.FillRectangle(redBar, pad - 1, y, size - (2 * pad) + 2, h);
                                }
                                using (var font = new Font("Arial", size >= 32 ? 9.5f : 5.6f, FontStyle.Bold, GraphicsUnit.Pixel))
                                using (var txt = new SolidBrush(Color.White))
                                using (var sf = new StringFormat
                                {
                                    Alignment     = StringAlignment.Center,
                                    LineAlignment = StringAlignment.Center
                                })
                                {
                                    g.DrawString("B", font, txt,
                                        new RectangleF(0, y - 0.5f, size, h + 1), sf);
                                }
                            }
                        }
                        else
                        {
                            using (var bg = new SolidBrush(Color.FromArgb(14, 118, 200)))
                            using (var pen = new Pen(Color.FromArgb(56, 189, 248), size >= 32 ? 2f : 1f))
                            {
                                // The circle is inset one pixel with a diameter of size minus 3,
                                // leaving room for the pen stroke.
                                g.FillEllipse(bg, 1, 1, size - 3, size - 3);
                                g.DrawEllipse(pen, 1, 1, size - 3, size - 3);

                                // Uses the first two characters of the trimmed label in upper
                                // case, e.g. Rellenar becomes RE and --- stays --. A blank label
                                // shows a middle dot.
                                string txt = string.IsNullOrWhiteSpace(texto)
                                    ? "·"
                                    : texto.Trim().Substring(0, Math.Min(2, texto.Trim().Length)).ToUpperInvariant();

                                using (var font = new Font("Arial", size >= 32 ? 11f : 6.5f, FontStyle.Bold, GraphicsUnit.Pixel))
                                using (var txtB = new SolidBrush(Color.White))
                                using (var sf   = new StringFormat
                                {
                                    Alignment     = StringAlignment.Center,
                                    LineAlignment = StringAlignment.Center
                                })
                                {
                                    g.DrawString(txt, font, txtB,
                                        new RectangleF(0, 0, size, size), sf);
                                }
                            }
                        }
                    }

                    // Converts the GDI+ bitmap to a WPF image through an in-memory PNG. OnLoad
                    // decodes before the stream is disposed, and any drawing failure returns null.
                    using (var ms = new MemoryStream())
                    {
                        bmp.Save(ms, ImageFormat.Png);
                        ms.Position = 0;

                        var img = new BitmapImage();
                        img.BeginInit();
                        img.StreamSource = ms;
                        img.CacheOption  = BitmapCacheOption.OnLoad;
                        img.EndInit();
                        img.Freeze();
                        return img;
                    }
                }
            }
            catch { return null; }
        }

        // ═════════════════════════════════════════════════════════════════
        // UTILIDAD
        // ═════════════════════════════════════════════════════════════════

        private static Type ObtenerTipoAdWindows(string fullName)
        {
            // Returns the first match over all loaded assemblies, or null when no assembly defines
            // the type yet, which makes the ribbon build return false.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = a.GetType(fullName, false);
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>
        /// Silently skips missing or read-only properties. A value of the wrong type makes SetValue
        /// throw, and the callers' try blocks catch that.
        /// </summary>
        private static void SetProp(object target, string propName, object val)
        {
            var t = target.GetType();
            var p = t.GetProperty(propName, BindingFlags.Public | BindingFlags.Instance);
            if (p != null && p.CanWrite) p.SetValue(target, val);
        }

        // ═════════════════════════════════════════════════════════════════
        // ICommand
        // ═════════════════════════════════════════════════════════════════

        private sealed class RibbonCommand : ICommand
        {
            private readonly string _comandoFijo;
            /// <summary>
            /// Null becomes empty and whitespace is trimmed, so a blank command leaves Execute to
            /// read the parameter.
            /// </summary>
            public RibbonCommand(string comando = "") { _comandoFijo = (comando ?? "").Trim(); }

            /// <summary>
            /// Always executable, so CanExecuteChanged is never raised and its accessors do
            /// nothing.
            /// </summary>
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter)
            {
                string comandoAEjecutar = _comandoFijo;

                // For a blank fixed command, the parameter is used if it is a string, else its
                // CommandParameter property. For the version button, when the parameter is the
                // button itself, that property holds only a newline, so nothing runs.
                if (string.IsNullOrWhiteSpace(comandoAEjecutar) && parameter != null)
                {
                    comandoAEjecutar = parameter as string
                        ?? parameter.GetType().GetProperty("CommandParameter")?.GetValue(parameter) as string;
                }

                if (string.IsNullOrWhiteSpace(comandoAEjecutar)) return;

                try
                {
                    // With no active document the click does nothing, and errors while sending are
                    // ignored.
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null)
                    {
                        // If a command is in progress, an escape character is sent first to cancel
                        // it. The trailing newline submits the command. The call activates the
                        // document and does not echo the command.
                        string cmd = comandoAEjecutar.Trim();
                        string prefijo = string.IsNullOrWhiteSpace(doc.CommandInProgress) ? "" : "\x1B";
                        doc.SendStringToExecute(prefijo + cmd + "\n", true, false, false);
                    }
                }
                catch { }
            }
        }
    }
}
