/*
 * Builds a plain-text pre-export report for one paper-space layout of the active drawing, and
 * returns it in a BoundaryInfo together with a short diagnostic string. TryExportLayoutReport does
 * all its reading inside one document lock and one transaction. It picks the layout and caches
 * each layer's colour, visibility and plot flag. It walks paper space for viewports, texts and
 * sheet blocks, and takes the largest viewport as the main scale. It then walks model space and
 * converts its text heights to paper heights with that scale. The helpers below it format
 * text-height sections, name the paper size, resolve block names and compare angles in degrees.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using App;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadTools
{
    public static partial class AreaSplitter
    {
        /// <summary>
        /// Returns true with contexto filled only when a paper-space layout was found and the whole
        /// report was built. On false, contexto stays null and diag holds the reason, or the
        /// exception message.
        /// </summary>
        public static bool TryExportLayoutReport(out BoundaryInfo? contexto, out string diag)
        {
            EntityColorContext colores = default;
            // Both out parameters are set before any early return, so every exit path leaves them
            // assigned.
            contexto = null;
            diag = Resources.ResourceStrings.TESIS_BASH;
            Document? dwgDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (dwgDoc == null) { diag = Resources.ResourceStrings.NO_HUBO_MINA; return false; }

            try
            {
                // The lock is held and the transaction kept open for the whole read, because every
                // GetObject below depends on them.
                using (dwgDoc.LockDocument())
                using (Transaction tr = dwgDoc.Database.TransactionManager.StartTransaction())
                {
                    var db = dwgDoc.Database;
                    // The ATTR_CONDICION resource string is both the fallback for a null current
                    // layout and the name that is rejected on the next line.
                    string layoutActivo = LayoutManager.Current.CurrentLayout ?? Resources.ResourceStrings.ATTR_CONDICION;
                    var layoutDict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                    Layout? layout = null;
                    // A layout name missing from the dictionary leaves layout null, and the
                    // fallback search then handles it.
                    if (!layoutActivo.Equals(Resources.ResourceStrings.ATTR_CONDICION, StringComparison.OrdinalIgnoreCase) && layoutDict.Contains(layoutActivo))
                        layout = tr.GetObject(layoutDict.GetAt(layoutActivo), OpenMode.ForRead) as Layout;

                    // If the current layout is unusable or is model space, the first non-model
                    // layout is taken, in the dictionary's enumeration order.
                    if (layout == null || layout.ModelType)
                    {
                        foreach (DBDictionaryEntry entry in layoutDict)
                            if (tr.GetObject(entry.Value, OpenMode.ForRead) is Layout l && !l.ModelType) { layout = l; break; }
                    }
                    // Every later step needs a paper-space layout, so a drawing that has none ends
                    // here.
                    if (layout == null) { diag = Resources.ResourceStrings.NO_HUBO_SIGNO; return false; }

                    string layoutName = layout.LayoutName;

                    // An empty or blank style sheet name is replaced by SAFE_12_VIDAS, so the
                    // report and the checks on the next line always have a name.
                    string ctbActivo = string.IsNullOrWhiteSpace(layout.CurrentStyleSheet) ? Resources.ResourceStrings.SAFE_12_VIDAS : layout.CurrentStyleSheet;
                    // IsEnabled becomes true when the style sheet name contains either resource
                    // string, compared without regard to case.
                    colores.IsEnabled = StringExtensions.ContainsWithComparison(ctbActivo, Resources.ResourceStrings.Htd_1202, StringComparison.OrdinalIgnoreCase) || StringExtensions.ContainsWithComparison(ctbActivo, Resources.ResourceStrings.LOG_1197, StringComparison.OrdinalIgnoreCase);

                    var size = layout.PlotPaperSize;
                    double anchoMm = size.X, altoMm = size.Y;
                    // PaperSizeName matches the plot paper size in either orientation, so a sheet
                    // of 297 by 420 gives the same name as one of 420 by 297.
                    string tamanoPapel = PaperSizeName(anchoMm, altoMm);

                    var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    // Nombre de capa → (color, visible, ploteable)
                    colores.Layers = new Dictionary<string, (Color Color, bool Visible, bool Plotea)>(StringComparer.OrdinalIgnoreCase);
                    // The layer cache is keyed without regard to case. Both walks look up an
                    // entity's layer here instead of opening each layer record again.
                    foreach (ObjectId id in layerTable)
                        if (tr.GetObject(id, OpenMode.ForRead) is LayerTableRecord ltr)
                            // Visible = no apagada ni congelada
                            colores.Layers[ltr.Name] = (ltr.Color, !ltr.IsOff && !ltr.IsFrozen, ltr.IsPlottable);

                    // This is the layout's own block table record, which is its paper space.
                    var blockTable = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);

                    // ---- Viewports (omite el viewport 1 del espacio papel) ----
                    var viewports = new List<(int Num, double W, double H, double Esc, double EscInv, double Twist, bool Locked, bool Visible, string Layer, bool Plotea)>();
                    // Paper texts keep their height and layer, with the text cut to 30 characters
                    // for the report.
                    var alturasPapel = new List<(double AltoPapel, string Layer, string Texto)>();
                    var bloquesPapel = new List<(string Nombre, string Espacio, double Giro, string Layer)>();
                    colores.Items = new List<string>();
                    colores.Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    bool tieneFichaPlataforma = false, tieneFichaCon = false, tieneEstampillas = false;
                    int entidadesPapel = 0;
                    // A single pass over paper space gathers viewports, texts, sheet blocks and
                    // the three title-block flags.
                    foreach (ObjectId id in blockTable)
                    {
                        if (!(tr.GetObject(id, OpenMode.ForRead) is Entity ent)) continue;
                        // Every entity is counted, including the sheet viewport that the next
                        // check skips.
                        entidadesPapel++;

                        if (ent is Viewport vp)
                        {
                            // Viewport number 1 and any lower number are skipped, so they never
                            // take part in the main-scale choice.
                            if (vp.Number <= 1) continue; // viewport 1 = la propia hoja
                            // A custom scale of 1e-9 or less is treated as 1, which keeps the
                            // division on the next line from going to infinity.
                            double escala = vp.CustomScale > 1e-9 ? vp.CustomScale : 1.0;
                            // Stores 1000 divided by the scale, so a CustomScale of 0.01 gives
                            // 100000 and a CustomScale of 2 gives 500.
                            double escInv = 1000.0 / escala;
                            // The twist is changed from radians to degrees and brought into the
                            // range 0 to 360, so a twist of -π/2 becomes 270.
                            double giroGrados = NormalizeAngle(vp.TwistAngle * 180.0 / Math.PI);
                            bool plotea = true;
                            // A viewport on the ACODIAVADO layer counts as not plotting whatever
                            // its layer record says. Otherwise the cached layer flag is used, and
                            // a layer missing from the cache keeps the default of true.
                            if (ent.Layer.Equals(Resources.ResourceStrings.ACODIAVADO, StringComparison.OrdinalIgnoreCase))
                                plotea = false;
                            else if (colores.Layers.TryGetValue(ent.Layer, out (Color Color, bool Visible, bool Plotea) infoV))
                                plotea = infoV.Plotea;
                            viewports.Add((vp.Number, vp.Width, vp.Height, escala, escInv, giroGrados, vp.Locked, vp.On, ent.Layer ?? Resources.ResourceStrings.ATTR_CACHE, plotea));
                            continue;
                        }

                        // ---- Rótulos en papel ----
                        RecordEntityColor(ent, Resources.ResourceStrings.RUTA_C, ref colores);
                        if (ent is DBText txt)
                        {
                            string tStr = (txt.TextString ?? Resources.ResourceStrings.TESIS_BASH).Trim();
                            // Only texts with a positive height go into the height statistics. The
                            // title-block flags below are checked for every text, whatever its
                            // height.
                            if (txt.Height > 0)
                                alturasPapel.Add((txt.Height, ent.Layer ?? Resources.ResourceStrings.ATTR_CACHE,
                                    tStr.Length > 30 ? tStr.Substring(0, 30) : tStr));
                            if (StringExtensions.ContainsWithComparison(tStr, Resources.ResourceStrings.FORM_98, StringComparison.OrdinalIgnoreCase)) tieneFichaCon = true;
                            if (StringExtensions.ContainsWithComparison(tStr, Resources.ResourceStrings.TCP_IP, StringComparison.OrdinalIgnoreCase) || StringExtensions.ContainsWithComparison(tStr, Resources.ResourceStrings.Url_1153, StringComparison.OrdinalIgnoreCase) || StringExtensions.ContainsWithComparison(tStr, Resources.ResourceStrings.HTTP_715, StringComparison.OrdinalIgnoreCase)) tieneFichaPlataforma = true;
                            if (StringExtensions.ContainsWithComparison(tStr, Resources.ResourceStrings.URL_1150, StringComparison.OrdinalIgnoreCase)) tieneEstampillas = true;
                        }
                        else if (ent is MText mtxt)
                        {
                            // Two resource strings are each replaced by BOM_LINEBREAK before
                            // trimming, so MText is searched and cut the same way as single-line
                            // text.
                            string mStr = (mtxt.Text ?? Resources.ResourceStrings.TESIS_BASH).Replace(Resources.ResourceStrings.BOM_INTRO, Resources.ResourceStrings.BOM_LINEBREAK).Replace(Resources.ResourceStrings.SSH_PASSPHRASE, Resources.ResourceStrings.BOM_LINEBREAK).Trim();
                            if (mtxt.TextHeight > 0)
                                alturasPapel.Add((mtxt.TextHeight, ent.Layer ?? Resources.ResourceStrings.ATTR_CACHE,
                                    mStr.Length > 30 ? mStr.Substring(0, 30) : mStr));
                            if (StringExtensions.ContainsWithComparison(mStr, Resources.ResourceStrings.FORM_98, StringComparison.OrdinalIgnoreCase)) tieneFichaCon = true;
                            if (StringExtensions.ContainsWithComparison(mStr, Resources.ResourceStrings.TCP_IP, StringComparison.OrdinalIgnoreCase) || StringExtensions.ContainsWithComparison(mStr, Resources.ResourceStrings.Https_570, StringComparison.OrdinalIgnoreCase)) tieneFichaPlataforma = true;
                            if (StringExtensions.ContainsWithComparison(mStr, Resources.ResourceStrings.URL_1150, StringComparison.OrdinalIgnoreCase)) tieneEstampillas = true;
                        }
                        else if (ent is Table) tieneEstampillas = true;
                        else if (ent is BlockReference br)
                        {
                            string nombreBr = GetBlockName(tr, br);
                            // Only references whose names pass IsSheetBlockName are listed for the
                            // rotation check. The flag checks below still look at every reference.
                            if (IsSheetBlockName(nombreBr))
                                bloquesPapel.Add((nombreBr, Resources.ResourceStrings.RUTA_C,
                                    NormalizeAngle(br.Rotation * 180.0 / Math.PI), ent.Layer ?? Resources.ResourceStrings.ATTR_CACHE));
                            if (StringExtensions.ContainsWithComparison(nombreBr, Resources.ResourceStrings.Url_1153, StringComparison.OrdinalIgnoreCase)
                                || StringExtensions.ContainsWithComparison(nombreBr, Resources.ResourceStrings.Url_0160, StringComparison.OrdinalIgnoreCase))
                                tieneFichaPlataforma = true;
                            if (StringExtensions.ContainsWithComparison(nombreBr, Resources.ResourceStrings.FORM_98, StringComparison.OrdinalIgnoreCase))
                                tieneFichaCon = true;
                        }
                    }

                    // Viewport de escala principal = el de mayor superficie
                    double escalaPrincipal = 1d, escInvPrincipal = 1000d, giroPrincipal = 0d;
                    bool escalaPrincipalValida = false;
                    // Starting at -1 lets even a zero-area viewport be picked. The strict
                    // comparison below keeps the first viewport when two have the same area.
                    double mejorSuperficie = -1;
                    foreach (var vpInfo in viewports)
                    {
                        double sup = vpInfo.W * vpInfo.H;
                        // For example, viewports of 200×100 and 150×150 have areas of 20000 and
                        // 22500, so the second one sets the main scale and twist.
                        if (sup > mejorSuperficie)
                        {
                            mejorSuperficie = sup;
                            escalaPrincipal = vpInfo.Esc;
                            escInvPrincipal = vpInfo.EscInv;
                            giroPrincipal = vpInfo.Twist;
                            escalaPrincipalValida = true;
                        }
                    }

                    // ---- Textos y bloques en el espacio modelo (solo capas visibles y ploteables) ----
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    var entradasModelo = new List<(double AltoPapel, double AltoReal, string Layer, string Texto)>();
                    int entidadesModelo = 0;
                    // Model space is read after the main scale is known, because its text heights
                    // are multiplied by that scale.
                    foreach (ObjectId id in ms)
                    {
                        if (!(tr.GetObject(id, OpenMode.ForRead) is Entity ent)) continue;
                        // Entities are counted before the layer filter, so Entidades includes
                        // model entities that were skipped.
                        entidadesModelo++;
                        // An entity is skipped only when its layer is cached and is off, frozen or
                        // not plottable. An entity on an uncached layer still goes on to the
                        // colour and text checks.
                        if (colores.Layers.TryGetValue(ent.Layer, out (Color Color, bool Visible, bool Plotea) infoM) && !(infoM.Visible && infoM.Plotea)) continue;
                        RecordEntityColor(ent, Resources.ResourceStrings.ATTR_CONDICION, ref colores);
                        if (ent is DBText texto && texto.Height > 0)
                        {
                            string tStr = (texto.TextString ?? Resources.ResourceStrings.TESIS_BASH).Trim();
                            // The paper height is the model height times the main scale, so a
                            // 250-unit text at a scale of 0.01 gives 2.5. With no viewport the
                            // scale stays 1 and the height is unchanged.
                            entradasModelo.Add((texto.Height * escalaPrincipal, texto.Height,
                                ent.Layer ?? Resources.ResourceStrings.ATTR_CACHE,
                                tStr.Length > 26 ? tStr.Substring(0, 26) : tStr));
                        }
                        else if (ent is MText mtexto && mtexto.TextHeight > 0)
                        {
                            string mStr = (mtexto.Text ?? Resources.ResourceStrings.TESIS_BASH).Replace(Resources.ResourceStrings.BOM_INTRO, Resources.ResourceStrings.BOM_LINEBREAK).Replace(Resources.ResourceStrings.SSH_PASSPHRASE, Resources.ResourceStrings.BOM_LINEBREAK).Trim();
                            entradasModelo.Add((mtexto.TextHeight * escalaPrincipal, mtexto.TextHeight,
                                ent.Layer ?? Resources.ResourceStrings.ATTR_CACHE,
                                mStr.Length > 26 ? mStr.Substring(0, 26) : mStr));
                        }
                        else if (ent is BlockReference br)
                        {
                            string nombre = GetBlockName(tr, br);
                            // Sheet blocks found in model space go into the same list as the paper
                            // ones, tagged with ATTR_CONDICION instead of RUTA_C, so both are
                            // checked against the main twist.
                            if (IsSheetBlockName(nombre))
                                bloquesPapel.Add((nombre, Resources.ResourceStrings.ATTR_CONDICION,
                                    NormalizeAngle(br.Rotation * 180.0 / Math.PI), ent.Layer ?? Resources.ResourceStrings.ATTR_CACHE));
                        }
                    }

                    // ---- Construir informe ----
                    var informe = new StringBuilder();
                    informe.AppendLine(Resources.ResourceStrings.INSERTE_UNA);
                    informe.AppendLine(Resources.ResourceStrings.ARGS_PUBLIC + Path.GetFileName(dwgDoc.Name) + Resources.ResourceStrings.COMANDO_P_CONSTANTE + layoutName);
                    informe.AppendLine(string.Format(CultureInfo.InvariantCulture, Resources.ResourceStrings.RENDER_PREGUNTA, tamanoPapel, anchoMm, altoMm, ctbActivo));
                    informe.AppendLine(Resources.ResourceStrings.CODIGO_OPERADOR);

                    // ---- 1) Viewports de escala ----
                    int escalasSuspicaces = 0;
                    // A layout with no scale viewport counts as one suspicious finding.
                    if (viewports.Count == 0)
                    {
                        escalasSuspicaces++;
                        informe.AppendLine(Resources.ResourceStrings.BULLET_SPACE);
                    }
                    else
                    {
                        foreach (var v in viewports)
                        {
                            if (!v.Locked || v.Plotea) escalasSuspicaces++;
                            informe.AppendLine(string.Format(CultureInfo.InvariantCulture,
                                Resources.ResourceStrings.ACL_RESTRICT, v.Num, v.W, v.H, v.EscInv, v.Esc, v.Twist,
                                v.Locked ? Resources.ResourceStrings.HARD_0162 : Resources.ResourceStrings.ACL_SCHEMA,
                                v.Layer,
                                v.Plotea ? Resources.ResourceStrings.ARCHIVO_DB : Resources.ResourceStrings.APAGADA_OMN));
                        }
                    }
                    informe.AppendLine(Resources.ResourceStrings.BULLET_ARCHIVO);

                    // ---- 2) Bloques de hoja y su giro respecto al viewport principal ----
                    if (bloquesPapel.Count == 0)
                    {
                        // Having no sheet block at all counts as one suspicious finding.
                        escalasSuspicaces++;
                        informe.AppendLine(Resources.ResourceStrings.SIN_BLOQUES);
                    }
                    else
                    {
                        foreach (var b in bloquesPapel)
                        {
                            double desvio = Math.Abs(AngleDifference(b.Giro, giroPrincipal));
                            // Without a main viewport, every block counts as aligned. Otherwise
                            // more than 1° of deviation is flagged. For example, 359.5° against
                            // 0.2° gives a deviation of 0.7°, so the block is aligned.
                            bool alineado = !escalaPrincipalValida || desvio <= 1d;
                            if (!alineado) escalasSuspicaces++;
                            informe.AppendLine(string.Format(CultureInfo.InvariantCulture,
                                Resources.ResourceStrings.BLOQUE_FILA, b.Nombre, b.Espacio, b.Layer, b.Giro, giroPrincipal,
                                alineado ? Resources.ResourceStrings.BLOQUE_OK : string.Format(Resources.ResourceStrings.BLOQUE_GIRO, desvio)));
                        }
                    }
                    informe.AppendLine(Resources.ResourceStrings.CABECERA_TEXTOS);

                    // ---- 3) Textos en papel ----
                    AppendSection(informe, Resources.ResourceStrings.Vocabulario_0572, alturasPapel, 1.5, 14.0, ref escalasSuspicaces);

                    // ---- 4) Textos en espacio modelo (llevados a papel con la escala principal) ----
                    var alturasModelo = new List<(double AltoPapel, string Layer, string Texto)>(entradasModelo.Count);
                    // Each model entry is rebuilt in the three-field shape AppendSection takes,
                    // with its real height added into the text label through ACL_SAMPLES.
                    foreach (var e in entradasModelo)
                        alturasModelo.Add((e.AltoPapel, e.Layer, string.Format(Resources.ResourceStrings.ACL_SAMPLES, e.Texto, e.AltoReal)));
                    // Model texts use a narrower allowed range of 1.5 to 8.5 than paper texts,
                    // which use 1.5 to 14. The section title shows the main scale only when a main
                    // viewport exists.
                    AppendSection(informe, escalaPrincipalValida ? string.Format(Resources.ResourceStrings.ARCHIVO_UBX, escInvPrincipal) : Resources.ResourceStrings.ACL_PHASE, alturasModelo, 1.5, 8.5, ref escalasSuspicaces);

                    // ---- 5) Avisos registrados por entidad ----
                    informe.AppendLine(Resources.ResourceStrings.ACL_SCREEN);
                    if (colores.Items.Count == 0) informe.AppendLine(Resources.ResourceStrings.ACL_UUID);
                    else
                    {
                        // Each recorded colour warning adds one to the suspicious count, unlike
                        // the text sections, which add at most one each.
                        escalasSuspicaces += colores.Items.Count;
                        foreach (string aviso in colores.Items)
                            informe.AppendLine(Resources.ResourceStrings.ARM_ARCHIVO + aviso);
                    }

                    // ---- 6) Criterio de distribuidoras ----
                    informe.AppendLine(Resources.ResourceStrings.ACL_SSH);
                    // Each of the three flags picks one of two resource strings. Plataforma and
                    // estampillas share the same pair, while the con flag uses JUSTIFIED as its
                    // negative text.
                    informe.AppendLine(Resources.ResourceStrings.ACL_DRM + (tieneFichaPlataforma ? Resources.ResourceStrings.GENERIC_CACHE : Resources.ResourceStrings.BLOCK_0272) + Resources.ResourceStrings.RATE_LIMIT + (tieneFichaCon ? Resources.ResourceStrings.GENERIC_CACHE : Resources.ResourceStrings.JUSTIFIED) + Resources.ResourceStrings.ACL_ANTENNA + (tieneEstampillas ? Resources.ResourceStrings.GENERIC_CACHE : Resources.ResourceStrings.BLOCK_0272));

                    // Nothing was changed, so the commit only ends the read transaction before the
                    // result is built.
                    tr.Commit();
                    // The summary carries the layout name, the paper size name, the viewport count
                    // and the total suspicious count. Details holds the full report text.
                    contexto = new BoundaryInfo
                    {
                        Summary = string.Format(Resources.ResourceStrings.RESUMEN_LAYOUT, layoutName, tamanoPapel, viewports.Count, escalasSuspicaces),
                        Details = informe.ToString(),
                        EntityCount = entidadesPapel + entidadesModelo,
                        Layer = layoutName
                    };
                    diag = string.Format(Resources.ResourceStrings.DIAG_LAYOUT, layoutName, escalasSuspicaces);
                    return true;

                }
            }
            catch (System.Exception ex)
            {
                // Any exception thrown while reading or formatting ends up here. contexto is then
                // still null, because it is only set after the commit.
                diag = Resources.ResourceStrings.NO_HABIA_TERM + ex.Message;
                return false;
            }
        }

        // ==================== UTILIDADES ====================

        private const int LimiteEjemplosAlerta = 4;

        /// <summary>
        /// Añade al informe una sección de alturas de texto:
        /// - número de textos, altura mínima y máxima frente a los límites
        /// - alertas en lo más pequeño (con ejemplos) y en lo más grande
        /// </summary>
        private static void AppendSection(StringBuilder informe, string capa, List<(double AltoPapel, string Layer, string Texto)> lista, double minMm, double maxMm, ref int escalasSuspicaces)
        {
            // An empty list writes one line naming the section and adds nothing to the suspicious
            // count.
            if (lista.Count == 0) { informe.AppendLine(Resources.ResourceStrings.ATTR_EXTENSIONS + capa + Resources.ResourceStrings.Localidades); return; }

            // min and max start at the opposite extremes, so the first entry sets both of them.
            double min = double.MaxValue, max = double.MinValue;
            int bajoMin = 0, altoMax = 0;
            var menoresEjemplos = new List<string>();
            foreach (var rotulo in lista)
            {
                if (rotulo.AltoPapel < min) min = rotulo.AltoPapel;
                if (rotulo.AltoPapel > max) max = rotulo.AltoPapel;
                // Below-minimum and above-maximum are exclusive, and a value exactly at either
                // limit is in range. Only the first four small texts are kept as examples, but all
                // of them are counted.
                if (rotulo.AltoPapel < minMm)
                {
                    bajoMin++;
                    if (menoresEjemplos.Count < LimiteEjemplosAlerta) menoresEjemplos.Add(string.Format(CultureInfo.InvariantCulture, Resources.ResourceStrings.ARCHIVO_CL, rotulo.Texto, rotulo.AltoPapel, rotulo.Layer));
                }
                else if (rotulo.AltoPapel > maxMm)
                {
                    // Oversized texts are only counted. They get no examples and do not raise the
                    // suspicious count.
                    altoMax++;
                }
            }

            informe.AppendLine(string.Format(CultureInfo.InvariantCulture, Resources.ResourceStrings.CLI_END, capa, lista.Count, min, max, minMm, maxMm));

            // A section raises the suspicious count by one at most, however many of its texts are
            // too small.
            if (bajoMin > 0) { escalasSuspicaces++; informe.AppendLine(string.Format(Resources.ResourceStrings.ARCHIVO_KTG, bajoMin, minMm, string.Join(Resources.ResourceStrings.SEPARADOR_EJEMPLOS, menoresEjemplos))); }
            if (altoMax > 0) informe.AppendLine(string.Format(Resources.ResourceStrings.PERIGEO_GATEWAY, altoMax, maxMm));
        }

        /// <summary>
        /// Returns a warning string for a colour, or null when the colour raises no warning.
        /// </summary>
        private static string? DescribeColor(Color color, bool ignorarColores)
        {
            // True colours are judged by weighted brightness: RGB 255,255,0 gives about 225.9,
            // which is above 185, so it is reported, while RGB 0,0,255 gives about 29.1 and
            // returns null. This test runs even when ignorarColores is true.
            if (color.ColorMethod == ColorMethod.ByColor)
                return 0.299 * color.Red + 0.587 * color.Green + 0.114 * color.Blue <= 185
                    ? null : string.Format(Resources.ResourceStrings.NOTE_DEPRECATED, color.Red, color.Green, color.Blue);
            // When colours are ignored, only the true-colour brightness check above applies.
            if (ignorarColores) return null;
            short indice = color.ColorIndex;
            // The index ranges do not overlap, so the order of the checks does not change the
            // result. An index outside all four ranges returns null.
            if (indice == 2 || (indice >= 50 && indice <= 59))
                return string.Format(Resources.ResourceStrings.ERR_TIMEOUT, indice);
            if (indice == 4 || (indice >= 130 && indice <= 149))
                return string.Format(Resources.ResourceStrings.ATTR_CACHE_2, indice);
            if (indice == 3 || (indice >= 80 && indice <= 99))
                return string.Format(Resources.ResourceStrings.ERR_DEPRECATED, indice);
            if (indice == 9 || indice >= 253)
                return string.Format(Resources.ResourceStrings.ATTR_CACHE_3, indice);
            return null;
        }

        private static string PaperSizeName(double anchoMm, double altoMm)
        {
            // The sides are sorted so that the orientation does not matter. The tolerance is 25
            // for the three largest sizes and 20 for the two smallest.
            double lado1 = Math.Max(anchoMm, altoMm), lado2 = Math.Min(anchoMm, altoMm);
            // For example, 1190×842 is within 25 of 1189×841 on both sides and returns A0TH. A
            // sheet of 1000×700 fits no size and reaches TCP.
            if (Math.Abs(lado1 - 1189) < 25 && Math.Abs(lado2 - 841) < 25) return Resources.ResourceStrings.A0TH;
            if (Math.Abs(lado1 - 841) < 25 && Math.Abs(lado2 - 594) < 25) return Resources.ResourceStrings.PERIGEO;
            if (Math.Abs(lado1 - 594) < 25 && Math.Abs(lado2 - 420) < 25) return Resources.ResourceStrings.A2TH;
            if (Math.Abs(lado1 - 420) < 20 && Math.Abs(lado2 - 297) < 20) return Resources.ResourceStrings.GATEWAY;
            if (Math.Abs(lado1 - 297) < 20 && Math.Abs(lado2 - 210) < 20) return Resources.ResourceStrings.A4TH;
            return Resources.ResourceStrings.TCP;
        }

        /// <summary>
        /// Nombre del bloque de una referencia. Si es dinámico, reference.Name puede
        /// reportar el anónimo *Uxxx: se resuelve contra la definición dinámica para
        /// obtener el nombre real.
        /// </summary>
        private static string GetBlockName(Transaction tr, BlockReference br)
        {
            try
            {
                // A dynamic block reference can carry an anonymous name, so its dynamic definition
                // record is opened to get the name it was defined with.
                if (br.IsDynamicBlock && !br.DynamicBlockTableRecord.IsNull
                    && tr.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead) is BlockTableRecord btr)
                    return btr.Name ?? br.Name ?? Resources.ResourceStrings.TESIS_BASH;
            }
            catch { /* cae al nombre directo del bloque */ }
            // This is reached for non-dynamic references, for references with a null dynamic
            // record, and after any failure in the lookup above.
            return br.Name ?? Resources.ResourceStrings.TESIS_BASH;
        }

        /// <summary>
        /// Blank names never match. Otherwise the name must contain one of three resource strings,
        /// compared without regard to case.
        /// </summary>
        private static bool IsSheetBlockName(string nombre)
            => !string.IsNullOrWhiteSpace(nombre) && (StringExtensions.ContainsWithComparison(nombre, Resources.ResourceStrings.Reload_0595, StringComparison.OrdinalIgnoreCase) || StringExtensions.ContainsWithComparison(nombre, Resources.ResourceStrings.RATE_LIMITED, StringComparison.OrdinalIgnoreCase) || StringExtensions.ContainsWithComparison(nombre, Resources.ResourceStrings.RATE_MINUTE, StringComparison.OrdinalIgnoreCase));

        private static double NormalizeAngle(double grados)
        {
            // C# % keeps the sign of the dividend, so -90 gives -90 before the correction and 270
            // after it. An input of 720 gives 0.
            double n = grados % 360d; return n < 0 ? n + 360d : n;
        }

        private static double AngleDifference(double uno, double dos)
        {
            double d = Math.Abs(NormalizeAngle(uno) - NormalizeAngle(dos));
            // Returns the shorter way round the circle, between 0 and 180. For example, 350 and 10
            // differ by 340, so 20 is returned.
            return d > 180d ? 360d - d : d;
        }
    }
}
