/*
 * Builds a paper-space sheet for a chosen closed boundary. PlaceNorthArrow checks the active
 * document and the anchor polyline, then copies the page options into the shared static
 * DrawingSettings and StandardsManager state. It reads the polyline's vertices, centroid, extents
 * centre, area and length in a short read transaction, and settles a unique sheet name. It then
 * hands off to GenerarConDwgDirecto when a template drawing file exists, or to CreateSheetLayout
 * otherwise. The private helpers serve that later work: block names, north-arrow detection and
 * insertion, attribute filling, paper-size matching, and ensuring layers, text and table styles.
 * Settings are written to static state before the geometry is checked, so a run that fails partway
 * leaves them changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using CadTools;
using TORRINOR;
using Resources;

namespace App
{
    public static partial class TitleBlockDrawer
    {
        /// <summary>
        /// Returns true only when the downstream sheet builder reports success; every early exit
        /// returns false with mensaje set. layoutCreado holds the chosen sheet name once naming
        /// finishes, even if the later build fails, and both out values start empty.
        /// </summary>
        public static bool PlaceNorthArrow(
            PageSettings opciones,
            out string mensaje,
            out string layoutCreado)
        {
            mensaje = string.Empty;
            layoutCreado = string.Empty;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                mensaje = "No hay un documento activo.";
                return false;
            }

            // A null or erased id is rejected before anything is locked or written, so a stale
            // selection changes no settings.
            ObjectId perimetroId = opciones.Anchor;
            if (perimetroId.IsNull || perimetroId.IsErased)
            {
                mensaje = "El perímetro seleccionado ya no está disponible en el dibujo.";
                return false;
            }

            try
            {
                // The north-grid link is suspended and the document locked for the whole run; both
                // using blocks are disposed in reverse order, including on the early returns
                // inside them.
                using (VinculoNorteGrilla.SuspenderTemporalmente())
                using (doc.LockDocument())
                {
                    Database db = doc.Database;
                    Editor ed = doc.Editor;
                    LayoutManager lm = LayoutManager.Current;

                    // Drawing standards and the parcel's XData are ensured before the geometry is
                    // read, so the later builders can rely on them.
                    TextAndTableSetup.BuildDrawingStandards();
                    ParcelCommands.EnsureParcelXData(perimetroId);

                    DrawingSettings.FirstLayerId(perimetroId);
                    // Non-positive lengths fall back to defaults: a MinimumLength of 0 gives
                    // DefaultWidth 500, and a MaximumLength of -1 gives MaxLength 5000.
                    DrawingSettings.DefaultWidth(opciones.MinimumLength > 0.0 ? opciones.MinimumLength : 500.0);
                    DrawingSettings.MaxLength(opciones.MaximumLength > 0.0 ? opciones.MaximumLength : 5000.0);
                    DrawingSettings.Opacity(opciones.Offset);
                    DrawingSettings.Description(opciones.Revision);
                    DrawingSettings.Comment(opciones.Stamp);
                    DrawingSettings.Notes(opciones.Creator);
                    DrawingSettings.Summary(opciones.Notes);
                    // Enabled picks which group of DrawingSettings receives Identifier, Width,
                    // Height and Reference; the other group keeps whatever an earlier run left
                    // there. A blank Template falls back to a text from ResourceStrings.
                    if (opciones.Enabled)
                    {
                        DrawingSettings.Token(string.IsNullOrWhiteSpace(opciones.Template) ? ResourceStrings.JG() : opciones.Template);
                        DrawingSettings.Code(opciones.Identifier);
                        DrawingSettings.InitialCount(opciones.Width);
                        DrawingSettings.MaxCount(opciones.Height);
                        DrawingSettings.Identifier(opciones.Reference);
                    }
                    else
                    {
                        DrawingSettings.FilePath(opciones.Path);
                        DrawingSettings.FolderPath(opciones.Identifier);
                        DrawingSettings.CopyCount(opciones.Width);
                        DrawingSettings.RetryCount(opciones.Height);
                        DrawingSettings.Category(opciones.Reference);
                    }

                    List<Point2d> geometriaPerimetro;
                    Point3d puntoOrigenGeometria;
                    Point3d centroExtents;
                    double areaGeometria;
                    double longitudGeometria;

                    // Geometry is copied into locals inside a read-only transaction that is
                    // committed at once, so later steps work on plain values rather than an open
                    // polyline.
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // Any entity that is not a Polyline, such as a Polyline2d or a circle,
                        // ends the run with the resource message.
                        Polyline polilinea = tr.GetObject(perimetroId, OpenMode.ForRead) as Polyline;
                        if (polilinea == null)
                        {
                            mensaje = ResourceStrings.zs();
                            return false;
                        }

                        geometriaPerimetro = GetPolylineVertices(polilinea);
                        puntoOrigenGeometria = LotTools.GetPolygonCentroid(polilinea);
                        Extents3d extentsGeo = polilinea.GeometricExtents;
                        Point3d minGeo = extentsGeo.MinPoint;
                        Point3d maxGeo = extentsGeo.MaxPoint;
                        // The extents centre is the bounding-box midpoint with Z forced to 0. For
                        // example, min (100,200) and max (300,260) give (200,230,0). For irregular
                        // shapes it differs from the centroid, so both are passed on.
                        double centroX = (minGeo.X + maxGeo.X) * 0.5;
                        double centroY = (minGeo.Y + maxGeo.Y) * 0.5;
                        centroExtents = new Point3d(centroX, centroY, 0.0);
                        areaGeometria = polilinea.Area;
                        longitudGeometria = polilinea.Length;

                        tr.Commit();
                    }

                    // Fewer than three vertices cannot enclose an area, so the run stops; the
                    // transaction above only read, so nothing in the drawing was written.
                    if (geometriaPerimetro.Count < 3)
                    {
                        mensaje = "El perímetro no tiene geometría suficiente.";
                        return false;
                    }

                    // The centroid, not the extents centre, becomes the DrawingSettings offset.
                    StandardsManager.IsMetric = opciones.Enabled;
                    DrawingSettings.OffsetX(puntoOrigenGeometria.X);
                    DrawingSettings.OffsetY(puntoOrigenGeometria.Y);
                    opciones.Hidden = false;

                    string nombreLayout;
                    // A heading that is blank, or that equals the ak() name (compared
                    // case-insensitively), falls to the generated-name branch; ak() is also the
                    // layout switched to before a deletion.
                    if (!string.IsNullOrWhiteSpace(opciones.Heading) &&
                        !opciones.Heading.Equals(ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase))
                    {
                        nombreLayout = opciones.Heading.Trim();
                        // An existing sheet with this name is replaced. Its stored north angle is
                        // read into Tolerance first, so the angle survives the deletion.
                        if (lm.LayoutExists(nombreLayout))
                        {
                            opciones.Tolerance = VinculoNorteGrilla.LeerAnguloNorteDeLayout(db, nombreLayout);
                            try
                            {
                                // The sheet is made non-current before it is deleted.
                                if (lm.CurrentLayout.Equals(nombreLayout, StringComparison.OrdinalIgnoreCase))
                                    lm.CurrentLayout = ResourceStrings.ak();
                                lm.DeleteLayout(nombreLayout);
                            }
                            catch
                            {
                                // If deletion throws, the old sheet stays and a new name is built
                                // instead. The name is cut to 24 characters, and the index counts
                                // up from 2 until the zT() format gives an unused name.
                                string baseNombre = nombreLayout.Length > 24 ? nombreLayout.Substring(0, 24) : nombreLayout;
                                int indice = 2;
                                while (lm.LayoutExists(string.Format(ResourceStrings.zT(), baseNombre, indice)))
                                    indice++;
                                nombreLayout = string.Format(ResourceStrings.zT(), baseNombre, indice);
                            }
                        }
                    }
                    else
                    {
                        // The name prefix is the template file name in upper case when Scope
                        // matches zt() and Note is set. Otherwise it is one of two resource
                        // texts, chosen by Enabled.
                        string prefijo = opciones.Scope.Equals(ResourceStrings.zt(), StringComparison.OrdinalIgnoreCase)
                            && !string.IsNullOrWhiteSpace(opciones.Note)
                            ? System.IO.Path.GetFileNameWithoutExtension(opciones.Note).ToUpperInvariant()
                            : opciones.Enabled ? ResourceStrings.zu() : ResourceStrings.zU();
                        // Both parts pass through SanitizeFileName and are joined by a resource
                        // separator, then cut to 28 characters; for example, a 35-character result
                        // keeps its first 28.
                        string sugerido = SanitizeFileName(prefijo) + ResourceStrings.cA() + SanitizeFileName(opciones.Template);
                        if (sugerido.Length > 28)
                            sugerido = sugerido.Substring(0, 28);

                        nombreLayout = sugerido;
                        // On a clash the counter starts at 1 and formats sugerido with it on each
                        // pass, so the first free name with suffix 1, 2, 3 and so on wins;
                        // sugerido itself never changes.
                        int contador = 1;
                        while (lm.LayoutExists(nombreLayout))
                            nombreLayout = string.Format(ResourceStrings.zT(), sugerido, contador++);
                    }

                    // The name is published before template selection, so callers learn it even
                    // when building fails afterwards.
                    layoutCreado = nombreLayout;

                    // A Tolerance within 1E-06 of zero counts as unset, and the angle saved for
                    // this sheet name is looked up. An angle read from a replaced sheet above
                    // therefore takes priority.
                    if (Math.Abs(opciones.Tolerance) <= 1E-06)
                        opciones.Tolerance = VinculoNorteGrilla.ObtenerAnguloGuardado(nombreLayout);

                    // The normalised product code is written back, so the downstream builders see
                    // the same value.
                    string codigoProducto = TemplateCatalog.NormalizeProductCode(opciones.Kind);
                    opciones.Kind = codigoProducto;

                    // When Scope matches zt(), Note must name an existing drawing file for the
                    // direct path. If it does not, control falls through to CreateSheetLayout.
                    if (opciones.Scope.Equals(ResourceStrings.zt(), StringComparison.OrdinalIgnoreCase))
                    {
                        if (!string.IsNullOrWhiteSpace(opciones.Note) && System.IO.File.Exists(opciones.Note))
                        {
                            return GenerarConDwgDirecto(
                                db,
                                ed,
                                lm,
                                nombreLayout,
                                opciones,
                                geometriaPerimetro,
                                puntoOrigenGeometria,
                                areaGeometria,
                                longitudGeometria,
                                out mensaje,
                                centroExtents);
                        }
                    }
                    else
                    {
                        // Otherwise the template path is found from Enabled, Prefix and Autoscale,
                        // and stored in Note before the same hand-off.
                        string rutaDwgResuelta = TemplateCatalog.FindProductTemplatePath(opciones.Enabled, opciones.Prefix, opciones.Autoscale);
                        if (!string.IsNullOrWhiteSpace(rutaDwgResuelta) && System.IO.File.Exists(rutaDwgResuelta))
                        {
                            opciones.Note = rutaDwgResuelta;
                            return GenerarConDwgDirecto(
                                db,
                                ed,
                                lm,
                                nombreLayout,
                                opciones,
                                geometriaPerimetro,
                                puntoOrigenGeometria,
                                areaGeometria,
                                longitudGeometria,
                                out mensaje,
                                centroExtents);
                        }
                    }

                    // Fallback when no usable template drawing file was found: CreateSheetLayout
                    // builds the sheet from the same geometry.
                    return CreateSheetLayout(
                        db,
                        ed,
                        lm,
                        nombreLayout,
                        opciones,
                        geometriaPerimetro,
                        puntoOrigenGeometria,
                        areaGeometria,
                        longitudGeometria,
                        out mensaje,
                        centroExtents);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the hand-offs, is shown through
                // LotTools.ShowError and turned into a false return; layoutCreado may already hold
                // a name.
                mensaje = "Error interno en FlujoMembreteRunner: " + ex.Message;
                LotTools.ShowError(mensaje);
                return false;
            }
        }

        /// <summary>
        /// For a dynamic block reference, returns the dynamic definition's name rather than the
        /// reference's own name. It falls back to the reference name, then to empty, and any error
        /// reading the definition also falls back, so the result is never null.
        /// </summary>
        private static string GetBlockName(BlockReference bloque, Transaction tr)
        {
            try
            {
                if (!bloque.DynamicBlockTableRecord.IsNull)
                {
                    BlockTableRecord definicion = tr.GetObject(bloque.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    if (definicion != null)
                        return definicion.Name ?? bloque.Name ?? string.Empty;
                }
            }
            catch { }

            return bloque.Name ?? string.Empty;
        }

        /// <summary>
        /// Matches by substring against six resource markers after trimming and upper-casing, so
        /// spaces around the name and the name's letter case do not matter. Null or blank names
        /// return false.
        /// </summary>
        private static bool IsNorthArrowName(string nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre))
                return false;

            string normalizado = nombre.Trim().ToUpperInvariant();
            return normalizado.Contains(ResourceStrings.bG())
                || normalizado.Contains(ResourceStrings.bg())
                || normalizado.Contains(ResourceStrings.sW())
                || normalizado.Contains(ResourceStrings.aAH())
                || normalizado.Contains(ResourceStrings.bH())
                || normalizado.Contains(ResourceStrings.sw());
        }

        /// <summary>
        /// Sets every attribute of bloque in one pass. Two scale tags always get the horizontal and
        /// vertical scales, and scale-bar blocks get computed segment labels. Every other tag takes
        /// its value from valores by upper-cased tag or, failing that, has its placeholders
        /// replaced. Attributes are opened for write, so the transaction must allow writes.
        /// </summary>
        private static void FillAttributes(
            BlockReference bloque,
            string nombreBloque,
            Transaction tr,
            Dictionary<string, string> valores,
            double escalaHorizontal,
            double escalaVertical)
        {
            // A block counts as a scale bar if its name contains BC(), starts with sY(), or starts
            // with sy() and has a digit as its third character; the length check guards that
            // index.
            bool esBloqueEscala = StringExtensions.ContainsWithComparison(nombreBloque, ResourceStrings.BC(), StringComparison.OrdinalIgnoreCase)
                || nombreBloque.StartsWith(ResourceStrings.sY(), StringComparison.OrdinalIgnoreCase)
                || (nombreBloque.StartsWith(ResourceStrings.sy(), StringComparison.OrdinalIgnoreCase)
                    && nombreBloque.Length >= 3
                    && char.IsDigit(nombreBloque[2]));

            // Non-positive scales fall back to 500 and 5000. Segment lengths follow the horizontal
            // scale: at 1000, tramoMayor is 0.02 × 1000 = 20 and tramoMenor is 10.
            double escalaH = escalaHorizontal > 0.0 ? escalaHorizontal : 500.0;
            double escalaV = escalaVertical > 0.0 ? escalaVertical : 5000.0;
            double tramoMayor = 0.02 * escalaH;
            double tramoMenor = 0.01 * escalaH;

            foreach (ObjectId atributoId in bloque.AttributeCollection)
            {
                AttributeReference atributo = tr.GetObject(atributoId, OpenMode.ForWrite) as AttributeReference;
                if (atributo == null)
                    continue;

                // Tags are trimmed and upper-cased so matching ignores case and padding; a null
                // tag becomes empty.
                string tag = (atributo.Tag ?? string.Empty).Trim().ToUpperInvariant();

                if (tag == ResourceStrings.fL())
                {
                    atributo.TextString = string.Format(ResourceStrings.Yy(), escalaH);
                    continue;
                }

                if (tag == ResourceStrings.fm())
                {
                    atributo.TextString = string.Format(ResourceStrings.Yy(), escalaV);
                    continue;
                }

                // Scale-bar labels: major marks are 1 and 2 times tramoMayor, and minor marks are
                // 1 to 5 times tramoMenor. At scale 500 the minor values are 5, 10, 15, 20 and 25
                // in their formats.
                if (esBloqueEscala)
                {
                    if (tag == ResourceStrings.aAh() || tag == ResourceStrings.GI() || tag == ResourceStrings.aAI())
                    {
                        atributo.TextString = string.Format(ResourceStrings.aAi(), escalaH);
                        continue;
                    }
                    if (tag == ResourceStrings.Gf())
                    {
                        atributo.TextString = string.Format(ResourceStrings.aAJ(), tramoMayor);
                        continue;
                    }
                    if (tag == ResourceStrings.Gg())
                    {
                        atributo.TextString = string.Format(ResourceStrings.aAJ(), tramoMayor);
                        continue;
                    }
                    if (tag == ResourceStrings.GH())
                    {
                        atributo.TextString = string.Format(ResourceStrings.aAj(), tramoMayor * 2.0);
                        continue;
                    }
                    if (tag == ResourceStrings.aAK())
                    {
                        atributo.TextString = string.Format(ResourceStrings.aAk(), tramoMenor);
                        continue;
                    }
                    if (tag == ResourceStrings.aAL())
                    {
                        atributo.TextString = string.Format(ResourceStrings.aAk(), tramoMenor * 2.0);
                        continue;
                    }
                    if (tag == ResourceStrings.aAl())
                    {
                        atributo.TextString = string.Format(ResourceStrings.aAk(), tramoMenor * 3.0);
                        continue;
                    }
                    if (tag == ResourceStrings.aAM())
                    {
                        atributo.TextString = string.Format(ResourceStrings.aAk(), tramoMenor * 4.0);
                        continue;
                    }
                    if (tag == ResourceStrings.aAm())
                    {
                        atributo.TextString = string.Format(ResourceStrings.aAN(), tramoMenor * 5.0);
                        continue;
                    }
                }

                string valor;
                // A present, non-blank value in valores replaces the text outright. A blank or
                // missing value keeps the current text but runs it through ReplacePlaceholders
                // with the whole map.
                if (valores.TryGetValue(tag, out valor) && !string.IsNullOrWhiteSpace(valor))
                    atributo.TextString = valor;
                else
                    atributo.TextString = ReplacePlaceholders(atributo.TextString, valores);
            }
        }

        /// <summary>
        /// Tries the custom north block named in the loaded configuration first, placing it at (x,
        /// y, 0) on the Gl() layer in espacio, which must be open for write. If the import gives a
        /// null id or anything throws, InsertNorthArrowBlock2 draws the arrow instead.
        /// </summary>
        private static ObjectId InsertNorthArrowBlock(
            Database db,
            BlockTableRecord espacio,
            Transaction tr,
            ObjectId estiloTextoId,
            double x,
            double y)
        {
            try
            {
                ConfigSflp configSflp = StandardsManager.LoadConfig(null);
                ObjectId bloqueId = DrawingTemplates.ImportSecondaryBlock(db, tr, configSflp.BloqueNortePersonalizado);
                if (!bloqueId.IsNull)
                {
                    BlockReference referencia = new BlockReference(new Point3d(x, y, 0.0), bloqueId)
                    {
                        Layer = ResourceStrings.Gl()
                    };
                    espacio.AppendEntity(referencia);
                    tr.AddNewlyCreatedDBObject(referencia, true);
                    return referencia.ObjectId;
                }
            }
            catch { }

            return InsertNorthArrowBlock2(db, espacio, tr, estiloTextoId, x, y);
        }

        /// <summary>
        /// Checks the canonical media name against four marker pairs in order, then falls back to
        /// the longer side of the plot paper size, and returns empty when neither matches. The
        /// ranges leave slack around each class: for example, a longer side of 297 falls in 270–325
        /// and returns bF().
        /// </summary>
        private static string ClassifyPaperSize(Layout layout)
        {
            string papel = (layout.CanonicalMediaName ?? string.Empty).ToUpperInvariant();

            if (papel.Contains(ResourceStrings.aAn()) || papel.Contains(ResourceStrings.aAO()))
                return ResourceStrings.bF();
            if (papel.Contains(ResourceStrings.aAo()) || papel.Contains(ResourceStrings.aAP()))
                return ResourceStrings.be();
            if (papel.Contains(ResourceStrings.aAp()) || papel.Contains(ResourceStrings.aAQ()))
                return ResourceStrings.bE();
            if (papel.Contains(ResourceStrings.aAq()) || papel.Contains(ResourceStrings.aAR()))
                return ResourceStrings.bd();

            try
            {
                // Only the longer side is tested, so portrait and landscape sheets of the same
                // size classify alike; a failure while reading the size is ignored.
                Point2d tamano = layout.PlotPaperSize;
                double ladoMayor = Math.Max(tamano.X, tamano.Y);

                if (ladoMayor >= 270.0 && ladoMayor <= 325.0)
                    return ResourceStrings.bF();
                if (ladoMayor >= 390.0 && ladoMayor <= 460.0)
                    return ResourceStrings.be();
                if (ladoMayor >= 560.0 && ladoMayor <= 630.0)
                    return ResourceStrings.bE();
                if (ladoMayor >= 800.0 && ladoMayor <= 890.0)
                    return ResourceStrings.bd();
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Returns null for an empty list. Otherwise it returns the first layout that passes each
        /// test in turn: variant match, name equal to the base, layout name equal, then name
        /// containing the base. If none passes, it returns the first entry.
        /// </summary>
        private static Layout FindLayoutByPaperSize(
            List<(string, Layout)> layouts,
            string tamanoPapel,
            bool vertical)
        {
            LayoutNameMatcher criterio = new LayoutNameMatcher();
            if (layouts.Count == 0)
                return null;

            // A null size defaults to be(); vertical chooses both the suffix and the marker used
            // by the matcher.
            criterio.BaseName = (tamanoPapel ?? ResourceStrings.be()).Trim().ToUpperInvariant();
            criterio.Suffix = vertical ? ResourceStrings.Pm() : ResourceStrings.gz();
            criterio.Marker = vertical ? ResourceStrings.Dk() : ResourceStrings.DK();

            (string, Layout) encontrado = layouts.FirstOrDefault(criterio.MatchesLayoutVariant);
            if (encontrado.Item2 != null)
                return encontrado.Item2;

            encontrado = layouts.FirstOrDefault(criterio.NameEqualsBase);
            if (encontrado.Item2 != null)
                return encontrado.Item2;

            encontrado = layouts.FirstOrDefault(criterio.LayoutNameEquals);
            if (encontrado.Item2 != null)
                return encontrado.Item2;

            encontrado = layouts.FirstOrDefault(criterio.NameContainsBase);
            if (encontrado.Item2 != null)
                return encontrado.Item2;

            return layouts[0].Item2;
        }

        /// <summary>
        /// Resolves a table style id through a fixed chain: the preferred style imported by name,
        /// the configured custom style, an existing aAr() or aAS() style, then the first style
        /// imported from the template. After that it tries an existing aAs() style and finally a
        /// new aAs() style created here. Import errors are swallowed, so each step falls through to
        /// the next.
        /// </summary>
        public static ObjectId GetOrCreateTableStyle(
            Database db,
            Transaction tr,
            string estiloPreferido = null,
            bool? esMetrico = null)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(estiloPreferido))
                {
                    ObjectId preferidoId = DrawingTemplates.ImportTableStyle(db, tr, estiloPreferido);
                    if (!preferidoId.IsNull)
                        return preferidoId;
                }
            }
            catch { }

            try
            {
                ConfigSflp configSflp = StandardsManager.LoadConfig(esMetrico);
                if (!string.IsNullOrWhiteSpace(configSflp.EstiloTablaPersonalizado))
                {
                    ObjectId personalizadoId = DrawingTemplates.ImportTableStyle(db, tr, configSflp.EstiloTablaPersonalizado);
                    if (!personalizadoId.IsNull)
                        return personalizadoId;
                }
            }
            catch { }

            DBDictionary estilos = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForRead);
            foreach (string nombre in new[] { ResourceStrings.aAr(), ResourceStrings.aAS() })
            {
                if (estilos.Contains(nombre))
                    return estilos.GetAt(nombre);
            }

            try
            {
                ObjectId plantillaId = DrawingTemplates.ImportFirstTableStyle(db, tr);
                if (!plantillaId.IsNull)
                    return plantillaId;
            }
            catch { }

            if (estilos.Contains(ResourceStrings.aAs()))
                return estilos.GetAt(ResourceStrings.aAs());

            try
            {
                estilos.UpgradeOpen();
                TableStyle estilo = new TableStyle
                {
                    Name = ResourceStrings.aAs(),
                    Description = ResourceStrings.aAT(),
                    HorizontalCellMargin = 0.45,
                    VerticalCellMargin = 0.35
                };

                // The new style uses the GN() text style for all three row types only when that
                // style exists.
                ObjectId estiloTextoId = LotTools.GetTextStyleId(db, tr, ResourceStrings.GN());
                if (!estiloTextoId.IsNull)
                    estilo.SetTextStyle(estiloTextoId, (int)(RowType.DataRow | RowType.TitleRow | RowType.HeaderRow));

                AplicarColoresTabla(estilo);

                ObjectId nuevoId = estilos.SetAt(ResourceStrings.aAs(), estilo);
                tr.AddNewlyCreatedDBObject(estilo, true);
                return nuevoId;
            }
            catch
            {
                // If creating the style throws, the HB() style is returned when present, otherwise
                // ObjectId.Null, so callers must handle a null id.
                return estilos.Contains(ResourceStrings.HB()) ? estilos.GetAt(ResourceStrings.HB()) : ObjectId.Null;
            }
        }

        /// <summary>
        /// Adds any of seven required layers that are missing, with their ACI colours, and leaves
        /// existing layers untouched. It then returns the GN() text style id, creating the style
        /// with the gY() font when absent, and creates the aAr() table style if it is missing. Each
        /// table is opened for write only when something must be added.
        /// </summary>
        private static ObjectId EnsureLayersAndStyles(Database db, Transaction tr)
        {
            LayerTable capas = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            (string, short)[] capasRequeridas =
            {
                (ResourceStrings.PR(), 250),
                (ResourceStrings.Gm(), 250),
                (ResourceStrings.Gl(), 250),
                (ResourceStrings.PS(), 5),
                (ResourceStrings.GQ(), 250),
                (ResourceStrings.Pr(), 8),
                (ResourceStrings.gB(), 250)
            };

            foreach ((string nombreCapa, short colorCapa) in capasRequeridas)
            {
                if (capas.Has(nombreCapa))
                    continue;

                // The layer table is upgraded once, on the first missing layer; later missing
                // layers find it already write-enabled.
                if (!capas.IsWriteEnabled)
                    capas.UpgradeOpen();

                LayerTableRecord capa = new LayerTableRecord
                {
                    Name = nombreCapa,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, colorCapa)
                };
                capas.Add(capa);
                tr.AddNewlyCreatedDBObject(capa, true);
            }

            ObjectId estiloTextoId = ObjectId.Null;
            TextStyleTable estilosTexto = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            if (estilosTexto.Has(ResourceStrings.GN()))
            {
                estiloTextoId = estilosTexto[ResourceStrings.GN()];
            }
            else
            {
                estilosTexto.UpgradeOpen();
                TextStyleTableRecord estiloTexto = new TextStyleTableRecord
                {
                    Name = ResourceStrings.GN(),
                    Font = new FontDescriptor(ResourceStrings.gY(), false, false, 0, 0)
                };
                estiloTextoId = estilosTexto.Add(estiloTexto);
                tr.AddNewlyCreatedDBObject(estiloTexto, true);
            }

            DBDictionary estilosTabla = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForRead);
            if (!estilosTabla.Contains(ResourceStrings.aAr()))
            {
                try
                {
                    estilosTabla.UpgradeOpen();
                    TableStyle estilo = new TableStyle
                    {
                        Name = ResourceStrings.aAr(),
                        Description = ResourceStrings.aAt(),
                        HorizontalCellMargin = 0.45,
                        VerticalCellMargin = 0.35
                    };

                    if (!estiloTextoId.IsNull)
                        estilo.SetTextStyle(estiloTextoId, (int)(RowType.DataRow | RowType.TitleRow | RowType.HeaderRow));

                    AplicarColoresTabla(estilo);

                    // A failure while creating the table style is swallowed; the text style id is
                    // still returned.
                    estilosTabla.SetAt(ResourceStrings.aAr(), estilo);
                    tr.AddNewlyCreatedDBObject(estilo, true);
                }
                catch { }
            }

            return estiloTextoId;
        }

        /// <summary>
        /// Title and header rows get light blue-grey fills and dark blue text; data rows get no
        /// fill and ACI 250 text. All grid lines of all three row types use ACI 250.
        /// </summary>
        private static void AplicarColoresTabla(TableStyle estilo)
        {
            Color grisLineas = Color.FromColorIndex(ColorMethod.ByAci, 250);

            estilo.SetBackgroundColor(Color.FromRgb(226, 236, 248), (int)RowType.TitleRow);
            estilo.SetBackgroundColor(Color.FromRgb(240, 245, 250), (int)RowType.HeaderRow);
            estilo.SetBackgroundColorNone(true, (int)RowType.DataRow);
            estilo.SetColor(Color.FromRgb(12, 42, 92), (int)(RowType.TitleRow | RowType.HeaderRow));
            estilo.SetColor(grisLineas, (int)RowType.DataRow);
            estilo.SetGridColor(grisLineas, (int)GridLineType.AllGridLines, (int)(RowType.DataRow | RowType.TitleRow | RowType.HeaderRow));
        }
    }
}
