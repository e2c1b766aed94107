/*
 * Holds drawing-standard data and helpers in one static class. It loads, normalizes and saves a
 * JSON settings file under the roaming application-data folder, computes text-size profiles from a
 * sheet type and scale, and gathers fonts, text styles and hatch patterns from fixed lists, the
 * host's support files and the active drawing. Settings parsed from disk or passed to SaveConfig
 * go through AplicarValoresConfigSFlp, so their fields come back defaulted and bounded. When
 * callers pass no flag, the static IsMetric switch picks which of two settings files is used. The
 * font list is built once and cached; the style and hatch lists are rebuilt on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using App;

using ACW = Autodesk.AutoCAD.Windows;
using AcAp  = Autodesk.AutoCAD.ApplicationServices;
using AcDb  = Autodesk.AutoCAD.DatabaseServices;
using AcEd  = Autodesk.AutoCAD.EditorInput;
using AcGe  = Autodesk.AutoCAD.Geometry;
using AcGi  = Autodesk.AutoCAD.GraphicsInterface;
using AcRtm = Autodesk.AutoCAD.Runtime;

namespace CadTools
{
    public static class StandardsManager
    {
        /// <summary>
        /// Settings folder under the user's roaming application data; SaveConfig creates it on
        /// demand before writing.
        /// </summary>
        private static readonly string _migracionCarpeta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TORRINOR");
        /// <summary>
        /// Single shared settings file, read only by LoadConfig when the flag-selected file does
        /// not exist; SaveConfig never writes it.
        /// </summary>
        private static readonly string _migracionArchivoConfig = Path.Combine(_migracionCarpeta, "sflp_config.json");
        /// <summary>
        /// File selected by GetConfigPath when the flag resolves to true.
        /// </summary>
        private static readonly string _migracionArchivoConfigValido = Path.Combine(_migracionCarpeta, "sflp_config.valido.json");
        /// <summary>
        /// File selected by GetConfigPath when the flag resolves to false.
        /// </summary>
        private static readonly string _migracionArchivoConfigTemporal = Path.Combine(_migracionCarpeta, "sflp_config.invalido.json");

        /// <summary>
        /// Backing store for IsMetric; starts true, so by default the settings go to
        /// _migracionArchivoConfigValido.
        /// </summary>
        private static bool _migracionLimpiezaVentanaAplicadaTemporal = true;

        /// <summary>
        /// Process-wide result of GetFontNames; it stays null until the first call fills it.
        /// </summary>
        private static string[] _fuentesCache;

        /// <summary>
        /// Shared by load and save: indented output on write, and property names matched regardless
        /// of case on read.
        /// </summary>
        private static readonly JsonSerializerOptions _migracionOpciones = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Fonts offered first, in this order, ahead of the discovered shape fonts and installed
        /// families.
        /// </summary>
        public static readonly string[] FontCandidates = new[]
        {
            "Arial", Resources.ResourceStrings.IC(), Resources.ResourceStrings.CT(), Resources.ResourceStrings.Ic(),
            Resources.ResourceStrings.ID(), Resources.ResourceStrings.Id(), Resources.ResourceStrings.IE(), Resources.ResourceStrings.Ie(),
            Resources.ResourceStrings.IF(), Resources.ResourceStrings.If(), Resources.ResourceStrings.HH(), Resources.ResourceStrings.Hh(),
            Resources.ResourceStrings.Hj(), Resources.ResourceStrings.HL(), Resources.ResourceStrings.HI(), Resources.ResourceStrings.HM()
        };
        /// <summary>
        /// Five sheet types. CreateScaleProfile gives them the size factors 0.85, 1, 1.15, 1.3 and
        /// 1.45 in this same order, with "PDF" as the 1.0 case.
        /// </summary>
        public static readonly string[] StyleTypeNames = new[] { Resources.ResourceStrings.bF(), "PDF", Resources.ResourceStrings.bE(), Resources.ResourceStrings.bd(), Resources.ResourceStrings.bD() };
        /// <summary>
        /// Twelve fixed scale values in ascending order, from 50 to 25000; 1000 among them is also
        /// the fallback scale in CreateScaleProfile and the settings.
        /// </summary>
        public static readonly double[] StandardScales = new[] { 50.0, 100.0, 200.0, 250.0, 500.0, 750.0, 1000.0, 2000.0, 2500.0, 5000.0, 10000.0, 25000.0 };

        /// <summary>
        /// An explicit argument wins; null defers to the current IsMetric value. For example,
        /// GetConfigPath(false) returns the ".invalido" file even while IsMetric is true.
        /// </summary>
        private static string GetConfigPath(bool? aa)
        {
            bool aaPorDefecto = aa ?? IsMetric;
            return aaPorDefecto ? _migracionArchivoConfigValido : _migracionArchivoConfigTemporal;
        }

        public static bool IsMetric { get => _migracionLimpiezaVentanaAplicadaTemporal; set => _migracionLimpiezaVentanaAplicadaTemporal = value; }

        /// <summary>
        /// Returns the cached array after the first run, so shape files added later are not seen
        /// until the process restarts. A null or empty cache triggers a rebuild.
        /// </summary>
        public static string[] GetFontNames()
        {
            if (_fuentesCache != null && _fuentesCache.Length != 0) return _fuentesCache;

            var lista = new List<string>();
            var encontrados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Trims each name and drops blanks and case-insensitive duplicates, so a name keeps
            // the position where it was first met.
            void Agregar(string required)
            {
                if (string.IsNullOrWhiteSpace(required)) return;
                string name = required.Trim();
                if (encontrados.Add(name)) lista.Add(name);
            }

            // Candidate fonts go in first, so "Arial" is always present and the result is never
            // empty.
            foreach (string fuente in FontCandidates) Agregar(fuente);

            // Seed set of shape-font names; any files found on disk are merged into it with
            // case-insensitive de-duplication.
            var shx = new HashSet<string>(new[]
            {
                Resources.ResourceStrings.HH(), Resources.ResourceStrings.Hh(), Resources.ResourceStrings.HI(), Resources.ResourceStrings.Hi(),
                Resources.ResourceStrings.HJ(), Resources.ResourceStrings.Hj(), Resources.ResourceStrings.HK(), Resources.ResourceStrings.Hk(),
                Resources.ResourceStrings.HL(), Resources.ResourceStrings.Hl(), Resources.ResourceStrings.HM(), Resources.ResourceStrings.Hm(),
                Resources.ResourceStrings.HN(), Resources.ResourceStrings.Hn(), Resources.ResourceStrings.HO(), Resources.ResourceStrings.Ho(),
                Resources.ResourceStrings.HP(), Resources.ResourceStrings.Hp(), Resources.ResourceStrings.HQ(), Resources.ResourceStrings.Hq()
            }, StringComparer.OrdinalIgnoreCase);

            try
            {
                // Locates one known file through the host's support search path and uses its
                // folder as the place to scan for more files.
                string ruta = AcDb.HostApplicationServices.Current.FindFile(Resources.ResourceStrings.Hh(), null, AcDb.FindFileHint.Default);
                string carpeta = string.IsNullOrWhiteSpace(ruta) ? null : Path.GetDirectoryName(ruta);
                if (!string.IsNullOrWhiteSpace(carpeta) && Directory.Exists(carpeta))
                {
                    foreach (string archivo in Directory.EnumerateFiles(carpeta, Resources.ResourceStrings.HR()))
                    {
                        string nombre = Path.GetFileName(archivo);
                        // Files whose names start with any of the three excluded prefixes are not
                        // offered.
                        if (!nombre.StartsWith(Resources.ResourceStrings.Hr(), StringComparison.OrdinalIgnoreCase)
                            && !nombre.StartsWith(Resources.ResourceStrings.HS(), StringComparison.OrdinalIgnoreCase)
                            && !nombre.StartsWith(Resources.ResourceStrings.Hs(), StringComparison.OrdinalIgnoreCase))
                        {
                            shx.Add(nombre);
                        }
                    }
                }
            }
            catch { }

            // Shape fonts are added in case-insensitive alphabetical order, after the candidates
            // and before the installed families.
            foreach (string nombre in shx.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) Agregar(nombre);

            try
            {
                // InstalledFontCollection is disposable, so the using block releases it once the
                // family names have been copied.
                using (var instaladas = new InstalledFontCollection())
                {
                    foreach (FontFamily familia in instaladas.Families.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                        Agregar(familia.Name);
                }
            }
            catch { }

            // The array is cached even when the lookups above failed, so later calls will not
            // retry them.
            _fuentesCache = lista.ToArray();
            return _fuentesCache;
        }

        /// <summary>
        /// Queues a command string on the active document and does nothing when no document is
        /// open.
        /// </summary>
        public static void RunStyleCommand()
        {
            var doc = AcAp.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                // Focus goes to the AutoCAD window before queuing, so the command runs there
                // rather than in the add-in's own window.
                LabelTools.FocusAutoCad();
                // Arguments: activate the document, do not wrap up an inactive document, and do
                // not echo the command. The string is queued and runs after the current command
                // ends.
                doc.SendStringToExecute(Resources.ResourceStrings.HT(), true, false, false);
            }
            catch { }
        }

        /// <summary>
        /// Scales base millimetre sizes by a sheet factor and a scale factor, then rounds each to
        /// two decimals. For example, PDF at 100 gives 1 × 0.94, so the primary height is 2.2 ×
        /// 0.94 = 2.068, rounded to 2.07.
        /// </summary>
        public static ScaleSettings CreateScaleProfile(string tipoHoja, double escala)
        {
            // A blank sheet type becomes "PDF"; otherwise it is trimmed and upper-cased before the
            // exact string comparisons below.
            string tipo = string.IsNullOrWhiteSpace(tipoHoja) ? "PDF" : tipoHoja.Trim().ToUpperInvariant();
            // Zero or negative scales fall back to 1000, which makes factorUnidad equal 1.
            double escalaFinal = escala > 0 ? escala : 1000;
            // Used only in the summary text, to show drawing-unit equivalents. At scale 5000 it is
            // 5, so a 2.2 mm height is reported as 11.
            double factorUnidad = escalaFinal / 1000;

            double factorHoja;
            // A sheet type that matches none of the names gets the same factor, 1, as "PDF".
            if (tipo == Resources.ResourceStrings.bF()) factorHoja = 0.85;
            else if (tipo == "PDF") factorHoja = 1;
            else if (tipo == Resources.ResourceStrings.bE()) factorHoja = 1.15;
            else if (tipo == Resources.ResourceStrings.bd()) factorHoja = 1.3;
            else if (tipo == Resources.ResourceStrings.bD()) factorHoja = 1.45;
            else factorHoja = 1;

            // Scales of 10000 and above get +5 %, scales of 100 and below get −6 %, and everything
            // in between stays at 1. Both ends are inclusive.
            double factorEscala = escalaFinal >= 10000 ? 1.05 : escalaFinal <= 100 ? 0.94 : 1;
            double factor = factorHoja * factorEscala;
            // Math.Round with two digits rounds half to even here.
            double alturaPrimaria = Math.Round(2.2 * factor, 2);
            double alturaSecundaria = Math.Round(2.6 * factor, 2);
            double alturaTerciaria = Math.Round(0.65 * factor, 2);
            double alturaTitulo = Math.Round(1.7 * factor, 2);
            double radioMarca = Math.Round(5.0 * factor, 2);
            double offset = Math.Round(1.9 * factor, 2);
            double espaciado = Math.Round(2.1 * factor, 2);
            // Two format templates are joined. The first receives the type, scale and unit factor;
            // the second receives the primary height, title height and offset, each followed by
            // its value times factorUnidad.
            string resumen = string.Format(Resources.ResourceStrings.Ht(), tipo, escalaFinal, factorUnidad)
                + string.Format(Resources.ResourceStrings.HU(), alturaPrimaria, alturaPrimaria * factorUnidad, alturaTitulo, alturaTitulo * factorUnidad, offset, offset * factorUnidad);

            return new ScaleSettings
            {
                SheetType = tipo,
                Scale = escalaFinal,
                PrimaryHeightMm = alturaPrimaria,
                SecondaryHeightMm = alturaSecundaria,
                TertiaryHeightMm = alturaTerciaria,
                TitleHeightMm = alturaTitulo,
                MarkRadiusMm = radioMarca,
                OffsetMm = offset,
                SpacingMm = espaciado,
                Notes = resumen
            };
        }

        /// <summary>
        /// Reads the flag-selected file, or the shared file when that one is missing. A missing
        /// file, unreadable JSON or a null result yields a new default object that is not passed
        /// through normalization.
        /// </summary>
        public static TORRINOR.ConfigSflp LoadConfig(bool? aa = null)
        {
            try
            {
                string aaPorDefecto = GetConfigPath(aa);
                // The shared file is only a read fallback. After the first SaveConfig the
                // flag-selected file exists and takes precedence.
                string path = File.Exists(aaPorDefecto) ? aaPorDefecto : _migracionArchivoConfig;
                if (File.Exists(path))
                {
                    var config = JsonSerializer.Deserialize<TORRINOR.ConfigSflp>(File.ReadAllText(path), _migracionOpciones);
                    if (config != null) return AplicarValoresConfigSFlp(config);
                }
            }
            catch { }
            // Every exception, including malformed JSON, lands here silently.
            return new TORRINOR.ConfigSflp();
        }

        /// <summary>
        /// Normalizes the caller's object in place before writing, so the caller sees the defaulted
        /// values after the call. Write failures are not caught and reach the caller.
        /// </summary>
        public static void SaveConfig(TORRINOR.ConfigSflp config, bool? aa = null)
        {
            Directory.CreateDirectory(_migracionCarpeta);
            string json = JsonSerializer.Serialize(AplicarValoresConfigSFlp(config), _migracionOpciones);
            File.WriteAllText(GetConfigPath(aa), json);
        }

        /// <summary>
        /// The new object is normalized by SaveConfig, so the returned instance holds the same
        /// values as the saved file.
        /// </summary>
        public static TORRINOR.ConfigSflp ResetConfig(bool? aa = null)
        {
            TORRINOR.ConfigSflp config = new TORRINOR.ConfigSflp();
            SaveConfig(config, aa);
            return config;
        }

        /// <summary>
        /// Each field follows one rule: blank text gets a default (some values are also
        /// upper-cased), and a zero or negative number is replaced by its default before the value
        /// goes to Utilities.Clamp with the bounds shown. For example, AlturaDistMm = 0 becomes
        /// 2.4.
        /// </summary>
        private static TORRINOR.ConfigSflp AplicarValoresConfigSFlp(TORRINOR.ConfigSflp config)
        {
            config.TipoHojaReferencia = string.IsNullOrWhiteSpace(config.TipoHojaReferencia) ? "PDF" : config.TipoHojaReferencia.Trim().ToUpperInvariant();
            // The scale follows the same 1000 fallback as CreateScaleProfile.
            config.EscalaReferencia = Utilities.Clamp(config.EscalaReferencia <= 0 ? 1000 : config.EscalaReferencia, 1, 200000);
            config.EstiloDistancias = string.IsNullOrWhiteSpace(config.EstiloDistancias) ? "SFLT" : config.EstiloDistancias.Trim();
            config.FuenteDistancias = string.IsNullOrWhiteSpace(config.FuenteDistancias) ? "Arial" : config.FuenteDistancias.Trim();
            config.AlturaDistMm = Utilities.Clamp(config.AlturaDistMm <= 0 ? 2.4 : config.AlturaDistMm, 0.5, 25);
            config.ColorDistancias = NormalizarColor(config.ColorDistancias, 7);
            config.OffsetDistMm = Utilities.Clamp(config.OffsetDistMm <= 0 ? 2.7 : config.OffsetDistMm, 0.5, 30);
            config.EstiloVertices = string.IsNullOrWhiteSpace(config.EstiloVertices) ? "SFLP" : config.EstiloVertices.Trim();
            config.FuenteVertices = string.IsNullOrWhiteSpace(config.FuenteVertices) ? "Arial" : config.FuenteVertices.Trim();
            config.AlturaVertMm = Utilities.Clamp(config.AlturaVertMm <= 0 ? 2.8 : config.AlturaVertMm, 0.5, 25);
            config.ColorVertices = NormalizarColor(config.ColorVertices, 1);
            config.OffsetVertMm = Utilities.Clamp(config.OffsetVertMm <= 0 ? 3.5 : config.OffsetVertMm, 0.5, 30);
            config.RadioCirculoMm = Utilities.Clamp(config.RadioCirculoMm <= 0 ? 0.85 : config.RadioCirculoMm, 0.15, 10);
            config.ColorCirculoVertice = NormalizarColor(config.ColorCirculoVertice, 1);
            config.PrefijoVerticeDefault = string.IsNullOrWhiteSpace(config.PrefijoVerticeDefault) ? "P" : config.PrefijoVerticeDefault.Trim();
            config.EstiloAngulos = string.IsNullOrWhiteSpace(config.EstiloAngulos) ? "ANGULOS" : config.EstiloAngulos.Trim();
            config.FuenteAngulos = string.IsNullOrWhiteSpace(config.FuenteAngulos) ? "Arial" : config.FuenteAngulos.Trim();
            config.AlturaAngMm = Utilities.Clamp(config.AlturaAngMm <= 0 ? 2.2 : config.AlturaAngMm, 0.5, 20);
            config.ColorAngulos = NormalizarColor(config.ColorAngulos, 5);
            config.ColorArcoAngulo = NormalizarColor(config.ColorArcoAngulo, 8);
            config.RadioArcoAngMm = Utilities.Clamp(config.RadioArcoAngMm <= 0 ? 7.5 : config.RadioArcoAngMm, 1.5, 35);
            config.PatronHatch = string.IsNullOrWhiteSpace(config.PatronHatch) ? "ANGLE" : config.PatronHatch.Trim().ToUpperInvariant();
            config.EscalaHatch = Utilities.Clamp(config.EscalaHatch <= 0 ? 1 : config.EscalaHatch, 0.05, 500);
            config.ColorHatch = NormalizarColor(config.ColorHatch, 22);
            // There is no default substitution here, so a stored 0 % transparency is kept as it
            // is.
            config.TransparenciaHatchPorc = Utilities.Clamp(config.TransparenciaHatchPorc, 0, 90);
            config.ColorPolilinea = NormalizarColor(config.ColorPolilinea, 1);
            // Only a negative value falls back to 0.35, so a width of exactly 0 is kept.
            config.GrosorPolilineaMm = Utilities.Clamp(config.GrosorPolilineaMm < 0 ? 0.35 : config.GrosorPolilineaMm, 0, 5);
            config.EstiloCentro = string.IsNullOrWhiteSpace(config.EstiloCentro) ? "TEXTO_CENTRADO" : config.EstiloCentro.Trim();
            config.FuenteCentro = string.IsNullOrWhiteSpace(config.FuenteCentro) ? "Arial" : config.FuenteCentro.Trim();
            config.AlturaCentroMm = Utilities.Clamp(config.AlturaCentroMm <= 0 ? 2.8 : config.AlturaCentroMm, 0.5, 25);
            config.ColorCentro = NormalizarColor(config.ColorCentro, 5);
            config.TamanoTextoGrillaPeriMm = Utilities.Clamp(config.TamanoTextoGrillaPeriMm <= 0 ? 1.65 : config.TamanoTextoGrillaPeriMm, 0.8, 8);
            config.TamanoTextoGrillaUbiMm = Utilities.Clamp(config.TamanoTextoGrillaUbiMm <= 0 ? 1.4 : config.TamanoTextoGrillaUbiMm, 0.8, 6);
            config.ColorTextoGrilla = NormalizarColor(config.ColorTextoGrilla, 250);
            config.ColorLineaGrilla = NormalizarColor(config.ColorLineaGrilla, 8);
            config.TipoLineaGrilla = string.IsNullOrWhiteSpace(config.TipoLineaGrilla) ? "BYLAYER" : config.TipoLineaGrilla.Trim().ToUpperInvariant();
            config.EscalaLineaGrilla = Utilities.Clamp(config.EscalaLineaGrilla <= 0 ? 10 : config.EscalaLineaGrilla, 0.1, 200);
            config.FactorEspaciadoGrillaPeri = Utilities.Clamp(config.FactorEspaciadoGrillaPeri <= 0 ? 0.05 : config.FactorEspaciadoGrillaPeri, 0.02, 0.25);
            config.FactorEspaciadoGrillaUbi = Utilities.Clamp(config.FactorEspaciadoGrillaUbi <= 0 ? 0.05 : config.FactorEspaciadoGrillaUbi, 0.02, 0.25);
            return config;
        }

        /// <summary>
        /// Keeps values from 1 to 255 inclusive and replaces anything else with the fallback. For
        /// example, ColorHatch = 0 or 256 becomes 22.
        /// </summary>
        private static short NormalizarColor(short required, short required2)
        {
            return required >= 1 && required <= 255 ? required : required2;
        }

        /// <summary>
        /// The five seed names are always returned, even when the drawing does not contain them or
        /// cannot be read.
        /// </summary>
        public static List<string> GetTextStyleNames()
        {
            // The set is case-insensitive, so a drawing style spelled "standard" does not add a
            // second entry.
            var encontrados = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ANGULOS", "SFLT", "SFLP", "TEXTO_CENTRADO", "Standard" };

            var doc = AcAp.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                try
                {
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var tst = (AcDb.TextStyleTable)tr.GetObject(doc.Database.TextStyleTableId, AcDb.OpenMode.ForRead);
                        foreach (AcDb.ObjectId id in tst)
                        {
                            var ts = tr.GetObject(id, AcDb.OpenMode.ForRead) as AcDb.TextStyleTableRecord;
                            // Names containing '|' are skipped; AutoCAD uses this separator for
                            // styles that belong to attached external references.
                            if (ts != null && !string.IsNullOrWhiteSpace(ts.Name) && ts.Name.IndexOf('|') < 0) encontrados.Add(ts.Name);
                        }
                        // Committing a read-only transaction ends it without changing the drawing.
                        tr.Commit();
                    }
                }
                catch { }
            }

            // Sorted case-insensitively for display.
            return encontrados.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Must be called inside the caller's open transaction on db; new records are registered
        /// with that transaction. Blank style and font arguments fall back to "Standard" and
        /// "Arial".
        /// </summary>
        public static AcDb.ObjectId EnsureTextStyle(AcDb.Database db, AcDb.Transaction tr, string estiloSolicitado, string fuenteBase, bool negrita, bool cursiva)
        {
            string estilo = string.IsNullOrWhiteSpace(estiloSolicitado) ? "Standard" : estiloSolicitado.Trim();
            string fuente = string.IsNullOrWhiteSpace(fuenteBase) ? "Arial" : fuenteBase.Trim();

            var tst = (AcDb.TextStyleTable)tr.GetObject(db.TextStyleTableId, AcDb.OpenMode.ForRead);
            // A missing style is created with TextSize 0, so each text object supplies its own
            // height, and with a width factor of 1.
            if (!tst.Has(estilo))
            {
                // The table is opened for read above and upgraded only when a record must be
                // added.
                if (!tst.IsWriteEnabled) tst.UpgradeOpen();
                var ts = new AcDb.TextStyleTableRecord();
                ts.Name = estilo;
                ts.TextSize = 0.0;
                ts.XScale = 1.0;
                AplicarFuenteEnEstiloTexto(ts, fuente, negrita, cursiva);
                var id = tst.Add(ts);
                tr.AddNewlyCreatedDBObject(ts, true);
                return id;
            }

            var id0 = tst[estilo];
            // An existing style is rewritten only when its name starts with "SFLP_" (any case);
            // any other existing style, including plain "SFLP", is returned unchanged and the font
            // arguments are ignored.
            if (estilo.StartsWith("SFLP_", StringComparison.OrdinalIgnoreCase))
            {
                var ts = (AcDb.TextStyleTableRecord)tr.GetObject(id0, AcDb.OpenMode.ForWrite);
                ts.TextSize = 0.0;
                AplicarFuenteEnEstiloTexto(ts, fuente, negrita, cursiva);
            }
            return id0;
        }
        /// <summary>
        /// Assigns a font by its suffix. A name ending in ".shx" is set as the style's file name,
        /// and the bold and italic flags are ignored; any other name becomes a TrueType descriptor
        /// with character set 0 and pitch-and-family 0.
        /// </summary>
        private static void AplicarFuenteEnEstiloTexto(AcDb.TextStyleTableRecord ts, string fuente, bool negrita, bool cursiva)
        {
            try
            {
                if (fuente.EndsWith(".shx", StringComparison.OrdinalIgnoreCase)) ts.FileName = fuente;
                else ts.Font = new AcGi.FontDescriptor(fuente, negrita, cursiva, 0, 0);
            }
            catch
            {
                // When the requested font is rejected, Arial with the same flags is tried. If that
                // also fails, the record keeps whatever font it had before.
                try { ts.Font = new AcGi.FontDescriptor("Arial", negrita, cursiva, 0, 0); } catch { }
            }
        }

        /// <summary>
        /// Builds a case-insensitive map from pattern name to its header text and definition rows,
        /// then returns it in display order. The first file that defines a name wins.
        /// </summary>
        public static List<ShapeData> LoadHatchPatterns()
        {
            var items = new Dictionary<string, ShapeData>(StringComparer.OrdinalIgnoreCase);
            // "ANGLE" is always present and has no definition rows.
            items["ANGLE"] = new ShapeData { Label = "ANGLE", Kind = "Interno" };

            var rutas = new List<string>();
            try
            {
                // acad.pat is searched before acadiso.pat, so its definitions win for names found
                // in both files.
                string p = AcDb.HostApplicationServices.Current.FindFile("acad.pat", null, AcDb.FindFileHint.Default);
                if (!string.IsNullOrWhiteSpace(p) && File.Exists(p)) rutas.Add(p);
            }
            catch { }
            try
            {
                string p = AcDb.HostApplicationServices.Current.FindFile("acadiso.pat", null, AcDb.FindFileHint.Default);
                if (!string.IsNullOrWhiteSpace(p) && File.Exists(p)) rutas.Add(p);
            }
            catch { }

            try
            {
                // Every acad.pat found under the roaming Autodesk ApplicationPlugins folder, at
                // any depth, is also scanned unless its path is already listed.
                string carpetaLocal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "ApplicationPlugins");
                if (Directory.Exists(carpetaLocal))
                {
                    foreach (var f in Directory.EnumerateFiles(carpetaLocal, "acad.pat", SearchOption.AllDirectories))
                        if (!rutas.Contains(f, StringComparer.OrdinalIgnoreCase)) rutas.Add(f);
                }
            }
            catch { }

            foreach (string ruta in rutas)
            {
                try
                {
                    ShapeData actual = null;
                    foreach (string lineaRaw in File.ReadLines(ruta))
                    {
                        string linea = lineaRaw.Trim();
                        // Blank lines and lines starting with ';' are skipped.
                        if (string.IsNullOrEmpty(linea) || linea.StartsWith(";")) continue;
                        if (linea.StartsWith("*"))
                        {
                            // A header such as "*BRICK, Brick pattern" gives the name "BRICK" and
                            // the description "Brick pattern". A header with no comma gets the
                            // description "SIN_DESC".
                            string def = linea.Substring(1);
                            int idx = def.IndexOf(',');
                            string nombre = (idx >= 0 ? def.Substring(0, idx) : def).Trim().ToUpperInvariant();
                            string desc = (idx >= 0 ? def.Substring(idx + 1) : "SIN_DESC").Trim();
                            // For a repeated or empty name, actual becomes null, so that pattern's
                            // following rows are ignored instead of being added to the earlier
                            // definition.
                            if (!string.IsNullOrWhiteSpace(nombre) && !items.ContainsKey(nombre))
                            {
                                actual = new ShapeData { Label = nombre, Kind = desc };
                                items[nombre] = actual;
                            }
                            else actual = null;
                        }
                        else if (actual != null && actual.Points.Count < 16)
                        {
                            // Definition rows are kept only while fewer than 16 have been stored
                            // for the current pattern; extra rows are dropped.
                            string[] tokens = linea.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            if (tokens.Length >= 5)
                            {
                                var numeros = new List<double>();
                                foreach (string t in tokens)
                                {
                                    double v;
                                    // Tokens that do not parse in the invariant culture are
                                    // dropped. A row counts only if at least five numbers survive,
                                    // so "45, 0,0, 0,3.175" becomes [45, 0, 0, 0, 3.175].
                                    if (double.TryParse(t.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v)) numeros.Add(v);
                                }
                                if (numeros.Count >= 5) actual.Points.Add(numeros.ToArray());
                            }
                        }
                    }
                }
                catch { }
            }

            // The built-in table is merged only when no more than three entries were collected
            // (ANGLE plus at most two parsed patterns).
            if (items.Count <= 3)
            {
                var embebidos = new[]
                {
                    new { Nombre = "SOLID", Desc = "SOLIDO", Def = new double[][] { new double[]{45,0,0,0,3.175} } },
                    new { Nombre = "GRAVEL", Desc = "GRAVA", Def = new double[][] { new double[]{45,0,0,0,9.525}, new double[]{45,4.49,0,0,9.525} } },
                    new { Nombre = "INSUL", Desc = "AISLACION", Def = new double[][] { new double[]{45,0,0,0,6.35}, new double[]{45,3.175,0,0,6.35,3.175,-1.58} } },
                    new { Nombre = "EARTH", Desc = "TIERRA", Def = new double[][] { new double[]{45,0,0,0,12.7}, new double[]{45,3.175,0,0,12.7} } },
                    new { Nombre = "CONC", Desc = "CONCRETO", Def = new double[][] { new double[]{45,0,0,0,6.35} } },
                    new { Nombre = "BRICK", Desc = "LADRILLO", Def = new double[][] { new double[]{45,0,0,0,2} } },
                    new { Nombre = Resources.ResourceStrings.hd(), Desc = Resources.ResourceStrings.hE(), Def = new double[][] { new double[]{45,0,0,0,3.175}, new double[]{135,0,0,0,3.175} } },
                    new { Nombre = "HEX", Desc = "HEXAGONAL", Def = new double[][] { new double[]{45,0,0,0,3.175}, new double[]{135,0,0,0,3.175,3.175,-1.58} } },
                    new { Nombre = "BOX", Desc = "CAJAS", Def = new double[][] { new double[]{0,0,0,0,8}, new double[]{90,0,0,8,8,8,-8} } },
                    new { Nombre = "BOX2", Desc = "CAJAS_2", Def = new double[][] { new double[]{0,0,0,0,4}, new double[]{90,0,0,4,4,4,-4} } },
                    new { Nombre = "BOX3", Desc = "CAJAS_3", Def = new double[][] { new double[]{50,0,0,3,5,1,-4}, new double[]{110,2,1,4,6,1,-5} } },
                    new { Nombre = "BOX4", Desc = "CAJAS_4", Def = new double[][] { new double[]{37,0,0,1.2,2.5,0.2,-2.5}, new double[]{127,1,0.5,1.5,3,0.2,-3} } },
                    new { Nombre = "BRASS", Desc = "BRONCE", Def = new double[][] { new double[]{0,0,0,0,3}, new double[]{90,0,0,3,3,3,-3} } },
                    new { Nombre = "BRSTONE", Desc = "PIEDRA", Def = new double[][] { new double[]{0,0,0,0,4,3,-2} } },
                    new { Nombre = "CLAY", Desc = "ARCILLA", Def = new double[][] { new double[]{0,0,0,0,4,1.5,-2.5}, new double[]{90,0.75,-0.75,0,4,1.5,-2.5} } },
                    new { Nombre = "COAL", Desc = "CARBON", Def = new double[][] { new double[]{0,0,0,2,3,3,-2} } },
                    new { Nombre = "CROSS", Desc = "CRUZ", Def = new double[][] { new double[]{0,0,0,1.5,3,0.1,-2.9} } },
                    new { Nombre = "DASH", Desc = "TRAZOS", Def = new double[][] { new double[]{0,0,0,4,4,4,-4}, new double[]{90,0,0,4,4,4,-4} } },
                    new { Nombre = "DOLMIT", Desc = "DOLOMITA", Def = new double[][] { new double[]{90,0,0,4,6,2.5,-5.5}, new double[]{45,0,0,4,6,2,-6}, new double[]{135,0,0,4,6,2,-6} } },
                    new { Nombre = "DOTS", Desc = "PUNTOS", Def = new double[][] { new double[]{30,0,0,2.5,4.5,1.5,-3}, new double[]{150,0,0,2.5,4.5,1.5,-3} } },
                    new { Nombre = "ESCHER", Desc = "ESCHER", Def = new double[][] { new double[]{0,0,0,3,5.2,2,-4}, new double[]{60,0,0,3,5.2,2,-4}, new double[]{120,0,0,3,5.2,2,-4} } },
                    new { Nombre = "FLEX", Desc = "FLEX", Def = new double[][] { new double[]{0,0,0,0,3.175} } },
                    new { Nombre = "GRASS", Desc = "PASTO", Def = new double[][] { new double[]{0,0,0,0,3.175}, new double[]{90,0,0,0,3.175} } },
                    new { Nombre = "GRATE", Desc = "REJILLA", Def = new double[][] { new double[]{0,0,0,0,3.175}, new double[]{60,0,0,0,3.175}, new double[]{120,0,0,0,3.175} } },
                    new { Nombre = "HOUND", Desc = "PERRO", Def = new double[][] { new double[]{0,0,0,0,4,2,-2}, new double[]{90,0,0,0,4,2,-2} } },
                    new { Nombre = "HONEY", Desc = "MIEL", Def = new double[][] { new double[]{45,0,0,0,6}, new double[]{45,1.5,0,0,6} } },
                    new { Nombre = "HYPHEN", Desc = "GUION", Def = new double[][] { new double[]{0,0,0,3,4.5,4,-3} } },
                    new { Nombre = "JIS_LC", Desc = "JIS_CARBON", Def = new double[][] { new double[]{60,0,0,3,5.2,2.5,-3.5}, new double[]{120,0,0,3,5.2,2.5,-3.5}, new double[]{0,0,0,3,5.2,2.5,-3.5} } },
                    new { Nombre = "LINE", Desc = "LINEA", Def = new double[][] { new double[]{45,0,0,3,3,3,-3}, new double[]{135,0,0,3,3,3,-3} } }
                };
                // Built-in entries never replace a pattern of the same name read from a file.
                foreach (var e in embebidos)
                {
                    if (!items.ContainsKey(e.Nombre))
                    {
                        var p = new ShapeData { Label = e.Nombre, Kind = e.Desc };
                        p.Points.AddRange(e.Def);
                        items[e.Nombre] = p;
                    }
                }
            }

            // Display order: "ANGLE" first, then names starting with "ANSI" (a case-sensitive
            // check), then all the rest. Within each group, names are sorted case-insensitively.
            return items.Values.OrderBy(x => x.Label == "ANGLE" ? 0 : (x.Label.StartsWith("ANSI") ? 1 : 2)).ThenBy(x => x.Label, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
