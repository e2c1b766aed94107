/*
 * Applies presentation settings to one paper-space layout, pulls and rewrites paragraph text
 * inside zipped document packages, builds a new report package from plain text, and tabulates a
 * polyline the user picks. Each public method stands alone, returns true or false, and reports
 * through an out message; exceptions raised in its main work are caught into that message rather
 * than thrown. The drawing methods lock the active document and work inside a transaction, so a
 * failure before Commit leaves the drawing unchanged. The package methods edit the XML parts
 * directly through ZipArchive and LINQ to XML. BuildParagraph and WriteZipEntry serve only
 * CreateReportPackage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTools
{
    public static partial class AreaSplitter
    {
        /// <summary>
        /// Resolves a layout, then does up to four steps in one transaction, each switched on by
        /// its own flag: locks its viewports, makes their layers non-plottable, rotates sheet-frame
        /// blocks to the largest viewport's twist, and remaps certain layer colors. On success the
        /// out message carries the layout name and the four counts; on failure it carries the
        /// exception text.
        /// </summary>
        public static bool ApplyLayoutSettings(string? nombreLayout, bool bloquearViewports, bool rotarMarcos, bool ocultarCapasViewport,
            bool atenuarColores, out string mensaje)
        {
            mensaje = Resources.ResourceStrings.C();
            Document documento = AcadApp.DocumentManager.MdiActiveDocument;
            if (documento == null)
            {
                mensaje = Resources.ResourceStrings.ay();
                return false;
            }
            try
            {
                using (documento.LockDocument())
                {
                    using (Transaction tr = documento.Database.TransactionManager.StartTransaction())
                    {
                        Database db = documento.Database;
                        DBDictionary layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                        Layout? layout = null;
                        // A blank argument means the current layout; otherwise the trimmed name is
                        // used. The name given by the ak resource is refused even if it exists,
                        // and so is any name missing from the layout dictionary. Either case sends
                        // control to the fallback below.
                        string nombre = string.IsNullOrWhiteSpace(nombreLayout)
                            ? (Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout ?? Resources.ResourceStrings.C())
                            : nombreLayout.Trim();
                        if (!string.IsNullOrWhiteSpace(nombre) && !nombre.Equals(Resources.ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase) &&
                            layouts.Contains(nombre))
                        {
                            layout = tr.GetObject(layouts.GetAt(nombre), OpenMode.ForRead) as Layout;
                        }
                        // This also catches a model-type layout found by name, so the rest of the
                        // method only works on a layout whose ModelType is false.
                        if (layout == null || layout.ModelType)
                        {
                            // Si el layout activo no es un layout presentable válido, usa el primero real del dictionary.
                            foreach (DBDictionaryEntry entrada in layouts)
                            {
                                // Dictionary order decides which layout is used when several
                                // qualify.
                                Layout candidato = tr.GetObject(entrada.Value, OpenMode.ForRead) as Layout;
                                if (candidato != null && !candidato.ModelType)
                                {
                                    layout = candidato;
                                    break;
                                }
                            }
                        }
                        if (layout == null)
                        {
                            mensaje = Resources.ResourceStrings.bh();
                            return false;
                        }
                        BlockTableRecord espacio = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                        LayerTable capas = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                        // The counters feed the final message. giro ends as the twist of the
                        // largest viewport. mayorArea starts below zero so that even a zero-sized
                        // first viewport sets it. With no qualifying viewport, giro stays 0 and
                        // frames are rotated to 0.
                        int bloqueados = 0, capasOcultas = 0, marcosRotados = 0, capasRecoloreadas = 0;
                        double giro = 0d, mayorArea = -1d;
                        foreach (ObjectId id in espacio)
                        {
                            Viewport viewport = tr.GetObject(id, OpenMode.ForRead) as Viewport;
                            // Entities that are not viewports fall out through the as-cast. Every
                            // viewport number at or below 1 is skipped, not only 1.
                            if (viewport == null || viewport.Number <= 1)
                            {
                                continue; // Excluye el Viewport #1 (vista de papel).
                            }
                            double area = viewport.Width * viewport.Height;
                            // The strict comparison keeps the first viewport on ties. For example,
                            // viewports of 10×5 and 5×10 both give 50, so the earlier one's twist
                            // is kept.
                            if (area > mayorArea)
                            {
                                mayorArea = area;
                                giro = viewport.TwistAngle;
                            }
                            if (bloquearViewports && !viewport.Locked)
                            {
                                // Objects are opened for read and upgraded only when a change is
                                // needed. Viewports that are already locked cost no write and are
                                // not counted.
                                viewport.UpgradeOpen();
                                viewport.Locked = true;
                                bloqueados++;
                            }
                            if (ocultarCapasViewport && !string.IsNullOrWhiteSpace(viewport.Layer) &&
                                !viewport.Layer.Equals(Resources.ResourceStrings.aL(), StringComparison.OrdinalIgnoreCase) &&
                                !viewport.Layer.Equals(Resources.ResourceStrings.BB(), StringComparison.OrdinalIgnoreCase) &&
                                capas.Has(viewport.Layer))
                            {
                                // IsPlottable belongs to the layer. This therefore stops plotting
                                // of every entity on that layer across the drawing, not only the
                                // viewport frame. The two layer names taken from resources are
                                // never touched.
                                LayerTableRecord capa = (LayerTableRecord)tr.GetObject(capas[viewport.Layer], OpenMode.ForWrite);
                                if (capa.IsPlottable)
                                {
                                    capa.IsPlottable = false;
                                    capasOcultas++;
                                }
                            }
                        }
                        if (rotarMarcos)
                        {
                            foreach (ObjectId id in espacio)
                            {
                                BlockReference bloque = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                                // Only block references whose name IsSheetBlockName accepts are
                                // rotated. GetBlockName resolves that name from the reference
                                // within this transaction.
                                if (bloque == null || !IsSheetBlockName(GetBlockName(tr, bloque)))
                                {
                                    continue;
                                }
                                bloque.UpgradeOpen();
                                // The rotation is set absolutely, not added: a frame at 0.3 rad
                                // with giro 0.5 ends at 0.5.
                                bloque.Rotation = giro; // Solo rotación del bloque detectado como marco/recuadro; nunca explota ni cambia capas.
                                marcosRotados++;
                            }
                        }
                        if (atenuarColores)
                        {
                            foreach (ObjectId id in capas)
                            {
                                LayerTableRecord capa = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                                // Layers made non-plottable earlier in this same transaction are
                                // already skipped here, because the open objects show the pending
                                // change.
                                if (capa == null || capa.IsOff || capa.IsFrozen || !capa.IsPlottable)
                                {
                                    continue;
                                }
                                short indice = capa.Color.ColorIndex;
                                // Only layers with an ACI color of 2, 4 or 9, or an index of 253
                                // and up, pass this test. By-layer, by-block and true colors are
                                // left as they are.
                                if (capa.Color.ColorMethod != ColorMethod.ByAci || (indice != 2 && indice != 4 && indice != 9 && indice < 253))
                                {
                                    continue;
                                }
                                capa.UpgradeOpen();
                                // Mapping: index 2 becomes 30, index 4 becomes 150, and index 9 or
                                // any index from 253 up becomes 8.
                                capa.Color = indice == 2 ? Color.FromColorIndex(ColorMethod.ByAci, 30) : indice == 4
                                    ? Color.FromColorIndex(ColorMethod.ByAci, 150)
                                    : Color.FromColorIndex(ColorMethod.ByAci, 8);
                                capasRecoloreadas++;
                            }
                        }
                        // The commit comes before Regen so that the regenerated display shows the
                        // changes. If an exception occurs earlier, the transaction is never
                        // committed and is rolled back when disposed.
                        tr.Commit();
                        documento.Editor.Regen();
                        mensaje = string.Format(Resources.ResourceStrings.bI(), layout.LayoutName, bloqueados, capasOcultas, marcosRotados, capasRecoloreadas);
                        return true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                mensaje = Resources.ResourceStrings.bi() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads the main XML part of a zipped document and flattens it into a new DocumentMemory
        /// as plain text, one trimmed line per non-blank paragraph.
        /// </summary>
        public static bool ReadDocumentText(string ruta, out DocumentMemory? memoria, out string mensaje)
        {
            memoria = null;
            mensaje = Resources.ResourceStrings.C();
            if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta))
            {
                mensaje = Resources.ResourceStrings.bJ();
                return false;
            }
            try
            {
                // FileShare.ReadWrite lets the file be read while another program still has it
                // open for writing.
                using (FileStream archivo = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (ZipArchive zip = new ZipArchive(archivo, ZipArchiveMode.Read))
                {
                    // The main part's entry name comes from a resource. A package without that
                    // entry is rejected rather than searched.
                    ZipArchiveEntry entrada = zip.GetEntry(Resources.ResourceStrings.bj());
                    if (entrada == null)
                    {
                        mensaje = Resources.ResourceStrings.bK();
                        return false;
                    }
                    XNamespace w = Resources.ResourceStrings.bk();
                    using (Stream flujo = entrada.Open())
                    {
                        XDocument documento = XDocument.Load(flujo);
                        StringBuilder contenido = new StringBuilder();
                        int parrafos = 0;
                        // Text elements are gathered with Descendants, so text nested anywhere
                        // under a paragraph is joined in document order with no separator between
                        // pieces.
                        foreach (XElement parrafo in documento.Descendants(w + Resources.ResourceStrings.bL()))
                        {
                            StringBuilder linea = new StringBuilder();
                            foreach (XElement texto in parrafo.Descendants(w + Resources.ResourceStrings.bl()))
                            {
                                linea.Append(texto.Value);
                            }
                            string limpio = linea.ToString().Trim();
                            if (string.IsNullOrWhiteSpace(limpio))
                            {
                                continue;
                            }
                            contenido.AppendLine(limpio);
                            parrafos++;
                        }
                        string resultado = contenido.ToString().Trim();
                        // Output is capped at 18000 characters plus a resource suffix.
                        // ParagraphCount still counts every non-blank paragraph, including those
                        // cut off.
                        if (resultado.Length > 18000)
                        {
                            resultado = resultado.Substring(0, 18000) + Resources.ResourceStrings.bM();
                        }
                        memoria = new DocumentMemory();
                        memoria.FilePath = ruta;
                        memoria.FileName = System.IO.Path.GetFileName(ruta);
                        memoria.Text = resultado;
                        memoria.ParagraphCount = parrafos;
                        mensaje = string.Format(Resources.ResourceStrings.bm(), memoria.FileName, parrafos);
                        return true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                mensaje = Resources.ResourceStrings.bN() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Never edits the source file. It copies the source to a timestamped file beside it,
        /// rewrites the matching parts in the copy, and deletes the copy again if no replacement
        /// matched. rutaSalida holds the copy's path only on success.
        /// </summary>
        public static bool ReplaceDocumentText(string ruta, List<System.ValueTuple<string, string>> reemplazos, out string rutaSalida, out string mensaje)
        {
            rutaSalida = Resources.ResourceStrings.C();
            mensaje = Resources.ResourceStrings.C();
            if (string.IsNullOrWhiteSpace(ruta) || !System.IO.File.Exists(ruta))
            {
                mensaje = Resources.ResourceStrings.bn();
                return false;
            }
            if (reemplazos == null || reemplazos.Count == 0)
            {
                mensaje = Resources.ResourceStrings.bO();
                return false;
            }
            try
            {
                // A root path with no directory part falls back to the shared data folder.
                string carpeta = System.IO.Path.GetDirectoryName(ruta) ?? AreaSplitter.dataFolder;
                string nombreBase = System.IO.Path.GetFileNameWithoutExtension(ruta);
                // The invariant culture keeps the timestamp, and so the output file name,
                // independent of the user's locale.
                string marcaTiempo = System.DateTime.Now.ToString(Resources.ResourceStrings.bo(), CultureInfo.InvariantCulture);
                rutaSalida = System.IO.Path.Combine(carpeta, nombreBase + Resources.ResourceStrings.bP() + marcaTiempo + Resources.ResourceStrings.bp());
                // Overwrite is allowed, so an existing file with the same computed name is
                // replaced.
                System.IO.File.Copy(ruta, rutaSalida, true);

                XNamespace w = Resources.ResourceStrings.bk();
                XNamespace xml = XNamespace.Xml;
                int cambios = 0;
                using (ZipArchive zip = System.IO.Compression.ZipFile.Open(rutaSalida, ZipArchiveMode.Update))
                {
                    // Part names are collected first because matching parts are later deleted and
                    // recreated, which would change zip.Entries while it is being enumerated. The
                    // selection is the main part plus any part whose name starts with either
                    // resource prefix and ends with the shared resource suffix.
                    List<string> partes = new List<string>();
                    foreach (ZipArchiveEntry entrada in zip.Entries)
                    {
                        if (entrada.FullName.Equals(Resources.ResourceStrings.bj(), StringComparison.OrdinalIgnoreCase) ||
                            (entrada.FullName.StartsWith(Resources.ResourceStrings.bQ(), StringComparison.OrdinalIgnoreCase) && entrada.FullName.EndsWith(Resources.ResourceStrings.bq(), StringComparison.OrdinalIgnoreCase)) ||
                            (entrada.FullName.StartsWith(Resources.ResourceStrings.bR(), StringComparison.OrdinalIgnoreCase) && entrada.FullName.EndsWith(Resources.ResourceStrings.bq(), StringComparison.OrdinalIgnoreCase)))
                        {
                            partes.Add(entrada.FullName);
                        }
                    }
                    foreach (string parte in partes)
                    {
                        ZipArchiveEntry entrada = zip.GetEntry(parte);
                        if (entrada == null)
                        {
                            continue;
                        }
                        XDocument documento;
                        using (Stream flujo = entrada.Open())
                        {
                            documento = XDocument.Load(flujo);
                        }
                        bool modificado = false;
                        foreach (XElement parrafo in documento.Descendants(w + Resources.ResourceStrings.bL()))
                        {
                            // Only runs that are direct children of the paragraph are read, joined
                            // and later removed; runs nested deeper are left alone. Joining all
                            // runs first lets a search string that is split across several runs
                            // still match as a whole.
                            List<XElement> runs = new List<XElement>(parrafo.Elements(w + Resources.ResourceStrings.br()));
                            if (runs.Count == 0)
                            {
                                continue;
                            }
                            StringBuilder acumulado = new StringBuilder();
                            foreach (XElement run in runs)
                            {
                                foreach (XElement texto in run.Elements(w + Resources.ResourceStrings.bl()))
                                {
                                    acumulado.Append(texto.Value);
                                }
                            }
                            string original = acumulado.ToString();
                            if (string.IsNullOrEmpty(original))
                            {
                                continue;
                            }
                            string actualizado = original;
                            // Replacements run in list order, each on the previous result:
                            // ("A","B") followed by ("B","C") turns "A" into "C". cambios counts
                            // each pair that matched in each paragraph, not each occurrence. Three
                            // hits of one pair in one paragraph therefore count once.
                            foreach (System.ValueTuple<string, string> reemplazo in reemplazos)
                            {
                                string buscar = reemplazo.Item1;
                                string nuevo = reemplazo.Item2;
                                // Matching is ordinal and case-sensitive. Empty search strings are
                                // skipped.
                                if (string.IsNullOrEmpty(buscar) || !App.StringExtensions.ContainsWithComparison(actualizado, buscar, StringComparison.Ordinal))
                                {
                                    continue;
                                }
                                // A null replacement falls back to a resource text.
                                actualizado = App.StringExtensions.ReplaceAll(actualizado, buscar, nuevo ?? Resources.ResourceStrings.C(), StringComparison.Ordinal);
                                cambios++;
                            }
                            // A pair whose replacement equals its search text still counts in
                            // cambios, but the paragraph is left untouched here.
                            if (string.Equals(original, actualizado, StringComparison.Ordinal))
                            {
                                continue;
                            }
                            // The whole paragraph text goes into one new run that carries a copy
                            // of the first run's properties. The later runs are removed, so their
                            // own formatting and any other child elements they held are lost.
                            XElement primerRun = runs[0];
                            XElement propiedades = primerRun.Element(w + Resources.ResourceStrings.bS());
                            XElement nuevoRun = new XElement(w + Resources.ResourceStrings.br());
                            if (propiedades != null)
                            {
                                nuevoRun.Add(new XElement(propiedades));
                            }
                            nuevoRun.Add(new XElement(w + Resources.ResourceStrings.bl(), new XAttribute(xml + Resources.ResourceStrings.bs(), Resources.ResourceStrings.bT()), actualizado));
                            primerRun.ReplaceWith(nuevoRun);
                            for (int i = 1; i < runs.Count; i++)
                            {
                                runs[i].Remove();
                            }
                            modificado = true;
                        }
                        if (modificado)
                        {
                            // The entry is deleted and recreated so the new XML fully replaces the
                            // old bytes. This leaves no stale tail when the new part is shorter
                            // than the old one.
                            entrada.Delete();
                            ZipArchiveEntry nuevaEntrada = zip.CreateEntry(parte, CompressionLevel.Optimal);
                            using (Stream flujo = nuevaEntrada.Open())
                            {
                                documento.Save(flujo);
                            }
                        }
                    }
                }
                if (cambios == 0)
                {
                    // A failure during cleanup is ignored so the caller still gets the no-changes
                    // message.
                    try { System.IO.File.Delete(rutaSalida); } catch { }
                    rutaSalida = Resources.ResourceStrings.C();
                    mensaje = Resources.ResourceStrings.bt();
                    return false;
                }
                mensaje = string.Format(Resources.ResourceStrings.bU(), cambios, rutaSalida);
                return true;
            }
            catch (System.Exception ex)
            {
                try { System.IO.File.Delete(rutaSalida); } catch { }
                rutaSalida = Resources.ResourceStrings.C();
                mensaje = Resources.ResourceStrings.bu() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds a new minimal document package at rutaSalida from plain text. The package holds
        /// an optional centered, bold, uppercase title, then one paragraph per line, then section
        /// properties. It is written as two fixed entries plus the main part.
        /// </summary>
        public static bool CreateReportPackage(string titulo, string texto, string rutaSalida, out string mensaje)
        {
            mensaje = Resources.ResourceStrings.C();
            if (string.IsNullOrWhiteSpace(texto))
            {
                mensaje = Resources.ResourceStrings.bV();
                return false;
            }
            try
            {
                string? carpeta = System.IO.Path.GetDirectoryName(rutaSalida);
                // A bare file name has an empty directory part, so nothing is created and the file
                // is written relative to the current directory.
                if (!string.IsNullOrWhiteSpace(carpeta))
                {
                    System.IO.Directory.CreateDirectory(carpeta);
                }
                // ZipFile.Open in Create mode fails if the file already exists, so any existing
                // output is deleted first.
                if (System.IO.File.Exists(rutaSalida))
                {
                    System.IO.File.Delete(rutaSalida);
                }
                // Every match of a resource pattern is stripped before the lines are split.
                // Matching is case-insensitive, and a dot also matches newlines.
                string limpio = System.Text.RegularExpressions.Regex.Replace(texto, Resources.ResourceStrings.bv(), Resources.ResourceStrings.C(), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline).Trim();
                XNamespace w = Resources.ResourceStrings.bk();
                XNamespace xml = XNamespace.Xml;

                XElement cuerpo = new XElement(w + Resources.ResourceStrings.bW());
                if (!string.IsNullOrWhiteSpace(titulo))
                {
                    cuerpo.Add(BuildParagraph(w, xml, titulo.Trim().ToUpperInvariant(), true, 14d, true, Resources.ResourceStrings.bw(), 200));
                }
                // One resource text is replaced by another before the text is split on '\n'. A
                // blank line becomes an empty paragraph so that vertical spacing is kept.
                foreach (string linea in limpio.Replace(Resources.ResourceStrings.bX(), Resources.ResourceStrings.aX()).Split('\n'))
                {
                    string contenido = linea.Trim();
                    if (string.IsNullOrWhiteSpace(contenido))
                    {
                        cuerpo.Add(new XElement(w + Resources.ResourceStrings.bL()));
                        continue;
                    }
                    // A line counts as a heading if it starts with one marker, if it is wrapped in
                    // another marker and shorter than 110 characters, or if it matches a resource
                    // pattern. Headings get 11.5-point bold text with spacing 120; other lines get
                    // 10.5-point regular text with spacing 100.
                    bool esTitulo = contenido.StartsWith(Resources.ResourceStrings.bx()) || (contenido.StartsWith(Resources.ResourceStrings.bY()) && contenido.EndsWith(Resources.ResourceStrings.bY()) && contenido.Length < 110) || System.Text.RegularExpressions.Regex.IsMatch(contenido, Resources.ResourceStrings.by());
                    // Leading '#' characters and every occurrence of the wrapper marker are
                    // removed from the displayed text, whether or not the line is a heading.
                    string textoParrafo = contenido.TrimStart('#').Trim().Replace(Resources.ResourceStrings.bY(), Resources.ResourceStrings.C());
                    cuerpo.Add(BuildParagraph(w, xml, textoParrafo, esTitulo, esTitulo ? 11.5d : 10.5d, false, esTitulo ? Resources.ResourceStrings.bw() : Resources.ResourceStrings.bZ(), esTitulo ? 120 : 100));
                }
                // Section properties are added after all paragraphs, as the last child of the
                // body.
                cuerpo.Add(new XElement(w + Resources.ResourceStrings.bz(), new XElement(w + Resources.ResourceStrings.CA(), new XAttribute(w + Resources.ResourceStrings.Ca(), Resources.ResourceStrings.CB()), new XAttribute(w + Resources.ResourceStrings.Cb(), Resources.ResourceStrings.CC())), new XElement(w + Resources.ResourceStrings.Cc(), new XAttribute(w + Resources.ResourceStrings.CD(), Resources.ResourceStrings.Cd()), new XAttribute(w + Resources.ResourceStrings.CE(), Resources.ResourceStrings.Cd()), new XAttribute(w + Resources.ResourceStrings.Ce(), Resources.ResourceStrings.Cd()), new XAttribute(w + Resources.ResourceStrings.CF(), Resources.ResourceStrings.Cd()), new XAttribute(w + Resources.ResourceStrings.Cf(), Resources.ResourceStrings.CG()), new XAttribute(w + Resources.ResourceStrings.Cg(), Resources.ResourceStrings.CG()), new XAttribute(w + Resources.ResourceStrings.CH(), Resources.ResourceStrings.aL()))));
                XDocument documento = new XDocument(new XDeclaration(Resources.ResourceStrings.Ch(), Resources.ResourceStrings.CI(), Resources.ResourceStrings.Ci()), new XElement(w + Resources.ResourceStrings.CJ(), new XAttribute(XNamespace.Xmlns + Resources.ResourceStrings.Ca(), w.NamespaceName), cuerpo));
                using (ZipArchive zip = System.IO.Compression.ZipFile.Open(rutaSalida, ZipArchiveMode.Create))
                {
                    WriteZipEntry(zip, Resources.ResourceStrings.Cj(), Resources.ResourceStrings.CK());
                    WriteZipEntry(zip, Resources.ResourceStrings.Ck(), Resources.ResourceStrings.CL());
                    using (Stream flujo = zip.CreateEntry(Resources.ResourceStrings.bj(), CompressionLevel.Optimal).Open())
                    {
                        documento.Save(flujo);
                    }
                }
                mensaje = Resources.ResourceStrings.Cl() + rutaSalida;
                return true;
            }
            catch (System.Exception ex)
            {
                mensaje = Resources.ResourceStrings.CM() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns one paragraph that holds a single run with the given text. The size is doubled
        /// and rounded to whole half-points: 11.5 gives 23, 10.5 gives 21, and 14 gives 28. negrita
        /// adds the bold element, and centrado picks between two alignment values.
        /// </summary>
        private static XElement BuildParagraph(XNamespace w, XNamespace xml, string texto, bool negrita, double tamano, bool centrado, string color, int espaciado)
        {
            int medioPuntos = (int)System.Math.Round(tamano * 2d);
            XElement propiedadesParrafo = new XElement(w + Resources.ResourceStrings.Cm(), new XElement(w + Resources.ResourceStrings.CN(), new XAttribute(w + Resources.ResourceStrings.Cn(), centrado ? Resources.ResourceStrings.Co() : Resources.ResourceStrings.CO())), new XElement(w + Resources.ResourceStrings.CP(), new XAttribute(w + Resources.ResourceStrings.Cp(), espaciado.ToString(CultureInfo.InvariantCulture)), new XAttribute(w + Resources.ResourceStrings.CQ(), Resources.ResourceStrings.Cq()), new XAttribute(w + Resources.ResourceStrings.CR(), Resources.ResourceStrings.Cr())));
            XElement propiedadesRun = new XElement(w + Resources.ResourceStrings.bS(), new XElement(w + Resources.ResourceStrings.CS(), new XAttribute(w + Resources.ResourceStrings.Cs(), Resources.ResourceStrings.CT()), new XAttribute(w + Resources.ResourceStrings.Ct(), Resources.ResourceStrings.CT())), new XElement(w + Resources.ResourceStrings.CU(), new XAttribute(w + Resources.ResourceStrings.Cn(), color)), new XElement(w + Resources.ResourceStrings.Cu(), new XAttribute(w + Resources.ResourceStrings.Cn(), medioPuntos.ToString(CultureInfo.InvariantCulture))));
            if (negrita)
            {
                propiedadesRun.Add(new XElement(w + Resources.ResourceStrings.CV()));
            }
            return new XElement(w + Resources.ResourceStrings.bL(), propiedadesParrafo, new XElement(w + Resources.ResourceStrings.br(), propiedadesRun, new XElement(w + Resources.ResourceStrings.bl(), new XAttribute(xml + Resources.ResourceStrings.bs(), Resources.ResourceStrings.bT()), texto)));
        }

        private static void WriteZipEntry(ZipArchive zip, string nombreEntrada, string contenido)
        {
            ZipArchiveEntry entrada = zip.CreateEntry(nombreEntrada, CompressionLevel.Optimal);
            // The text is written as UTF-8 without a byte order mark. Disposing the writer closes
            // the entry stream, which must happen before the next CreateEntry when the archive is
            // in Create mode.
            using (StreamWriter escritor = new StreamWriter(entrada.Open(), new UTF8Encoding(false)))
            {
                escritor.Write(contenido);
            }
        }

        /// <summary>
        /// Switches to the layout named by the same resource that ApplyLayoutSettings refuses, then
        /// asks the user to pick a polyline. It returns a BoundaryInfo with the polyline's cleaned
        /// vertex list, area, length, centroid and a table of its sides.
        /// </summary>
        public static bool ScopeMarkerAttribute(out BoundaryInfo? contexto, out string mensaje)
        {
            contexto = null;
            mensaje = Resources.ResourceStrings.C();
            Document documento = AcadApp.DocumentManager.MdiActiveDocument;
            if (documento == null)
            {
                mensaje = Resources.ResourceStrings.ay();
                return false;
            }
            try
            {
                LabelTools.FocusAutoCad();
                // The lock is held only for the layout switch and is released before the prompt. A
                // second lock is taken later for the transaction.
                using (DocumentLock bloqueo = documento.LockDocument())
                {
                    Autodesk.AutoCAD.DatabaseServices.LayoutManager gestor = Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current;
                    if (!gestor.CurrentLayout.Equals(Resources.ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase))
                    {
                        gestor.CurrentLayout = Resources.ResourceStrings.ak();
                    }
                }
                PromptEntityOptions opciones = new PromptEntityOptions(Resources.ResourceStrings.Cv());
                // AutoCAD requires the reject message to be set before AddAllowedClass is called.
                // Passing false means exact matching, so only Polyline itself is accepted, not
                // derived classes.
                opciones.SetRejectMessage(Resources.ResourceStrings.CW());
                opciones.AddAllowedClass(typeof(Polyline), false);
                PromptEntityResult seleccion = documento.Editor.GetEntity(opciones);
                if (seleccion.Status != PromptStatus.OK)
                {
                    mensaje = Resources.ResourceStrings.Cw();
                    return false;
                }
                using (DocumentLock bloqueo = documento.LockDocument())
                using (Transaction tr = documento.Database.TransactionManager.StartTransaction())
                {
                    Polyline polilinea = tr.GetObject(seleccion.ObjectId, OpenMode.ForRead) as Polyline;
                    if (polilinea == null)
                    {
                        mensaje = Resources.ResourceStrings.CX();
                        return false;
                    }
                    List<Point2d> puntos = new List<Point2d>();
                    for (int i = 0; i < polilinea.NumberOfVertices; i++)
                    {
                        Point2d punto = polilinea.GetPoint2dAt(i);
                        // Consecutive vertices within 1E-4 of each other collapse to the first
                        // one. For example, (0,0), (0,0.00005), (10,0) becomes (0,0), (10,0).
                        if (puntos.Count > 0 && puntos[puntos.Count - 1].GetDistanceTo(punto) <= 1E-4) { continue; }
                        puntos.Add(punto);
                    }
                    // A last vertex that repeats the first is dropped so that a drawn closure does
                    // not add an extra vertex or side.
                    if (puntos.Count > 1 && puntos[0].GetDistanceTo(puntos[puntos.Count - 1]) <= 1E-4)
                    {
                        puntos.RemoveAt(puntos.Count - 1);
                    }
                    // The outline counts as closed if it is flagged closed, or if at least three
                    // cleaned points remain and its raw start and end points lie within 1E-3. The
                    // area is computed only in that case; otherwise it is 0.
                    bool cerrada = polilinea.Closed || (puntos.Count >= 3 && polilinea.StartPoint.DistanceTo(polilinea.EndPoint) <= 1E-3);
                    double area = cerrada ? polilinea.Area : 0d;
                    // Length comes from the polyline itself, so it follows any arc segments. The
                    // table distances below are straight chords between vertices.
                    double longitud = polilinea.Length;
                    Point3d centro = AreaSplitter.Centroid(puntos);
                    StringBuilder detalle = new StringBuilder();
                    detalle.AppendLine(Resources.ResourceStrings.Cx());
                    detalle.AppendLine(string.Format(Resources.ResourceStrings.CY(), polilinea.Layer, cerrada ? Resources.ResourceStrings.Bt() : Resources.ResourceStrings.Cy(), puntos.Count));
                    if (cerrada)
                    {
                        // The invariant culture keeps the decimal point regardless of locale. The
                        // second figure is the area divided by 10000.
                        detalle.AppendLine(string.Format(CultureInfo.InvariantCulture, Resources.ResourceStrings.CZ(), area, area / 10000d, longitud));
                    }
                    detalle.AppendLine(Resources.ResourceStrings.Cz());
                    // The table stops at 120 rows. A closed outline gets a side on every row, and
                    // the modulo wraps the last side back to point 1. An open outline gets one
                    // side fewer, so its last row shows placeholders. For example, a closed square
                    // lists sides 1-2, 2-3, 3-4 and 4-1, while the same four points left open list
                    // three sides. With 130 points, row 120 links to point 121, not back to point
                    // 1.
                    int filas = System.Math.Min(puntos.Count, 120);
                    int lados = cerrada ? filas : System.Math.Max(0, filas - 1);
                    for (int i = 0; i < filas; i++)
                    {
                        Point2d actual = puntos[i];
                        string tramo = Resources.ResourceStrings.cA();
                        string distancia = Resources.ResourceStrings.cA();
                        string rumbo = Resources.ResourceStrings.cA();
                        if (i < lados)
                        {
                            int siguienteIndice = (i + 1) % puntos.Count;
                            Point2d siguiente = puntos[siguienteIndice];
                            tramo = string.Format(Resources.ResourceStrings.ca(), i + 1, siguienteIndice + 1);
                            // The distance uses a resource format string with the invariant
                            // culture. The bearing runs from the current point to the next.
                            distancia = actual.GetDistanceTo(siguiente).ToString(Resources.ResourceStrings.cB(), CultureInfo.InvariantCulture);
                            rumbo = AreaSplitter.FormatBearing(actual, siguiente);
                        }
                        detalle.AppendLine(string.Format(CultureInfo.InvariantCulture, Resources.ResourceStrings.cb(), i + 1, tramo, distancia, rumbo, actual.X, actual.Y));
                    }
                    tr.Commit();
                    BoundaryInfo info = new BoundaryInfo();
                    info.Summary = cerrada ? string.Format(CultureInfo.InvariantCulture, Resources.ResourceStrings.cc(), puntos.Count, area, longitud) : string.Format(CultureInfo.InvariantCulture, Resources.ResourceStrings.cC(), puntos.Count, longitud);
                    info.Details = detalle.ToString();
                    info.Center = centro;
                    info.EntityCount = 1;
                    // Points holds the cleaned list, without near-duplicates or a repeated closing
                    // vertex. ObjectCount is 1 because a single entity was picked.
                    info.Points = puntos;
                    info.IsClosed = cerrada;
                    info.Layer = polilinea.Layer ?? Resources.ResourceStrings.aL();
                    contexto = info;
                    mensaje = Resources.ResourceStrings.cD();
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                mensaje = Resources.ResourceStrings.cd() + ex.Message;
                return false;
            }
        }
    }
}
