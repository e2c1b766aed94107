/*
 * Adds survey annotations to the active drawing's model space and applies actions taken from an
 * assistant's reply text. Each of the three drawing methods follows the same sequence: lock the
 * document, switch to the Model layout, open one transaction, call ApplyCwLayerFilter, create the
 * target layer if it is missing, append text entities, then commit and regenerate. Each reports
 * its outcome through a bool and an out message, and exceptions inside the try become a returned
 * false with the error text. Text sizes scale with polygon size through PolygonArea, the
 * horizontal span or the polyline area. Labels are positioned using the class helpers Centroid and
 * FormatBearing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using App;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTools
{
    public static partial class AreaSplitter
    {
        /// <summary>
        /// Labels each edge from vertex i to vertex i+1, wrapping from the last vertex back to the
        /// first, so the point list is treated as a closed ring without repeating the first point.
        /// </summary>
        public static bool AddSideLabels(
            List<Point2d> puntos,
            string layerLados,
            bool incluirRumbo,
            bool incluirNumeros,
            out string mensaje)
        {
            mensaje = "";
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null || puntos.Count < 3)
            {
                mensaje = "Se requieren al menos 3 puntos para etiquetar.";
                return false;
            }
            try
            {
                // Text height grows with the square root of the area and is passed through Clamp
                // with bounds 0.30 and 45. For example, 10000 m² gives 100 × 0.022 = 2.2, while
                // 100 m² gives 0.22, which falls below the 0.30 floor.
                double h = Utilities.Clamp(Math.Sqrt(PolygonArea(puntos)) * 0.022, 0.30, 45.0);
                Point3d centro = Centroid(puntos);
                // Every database write below happens while this lock is held.
                using (doc.LockDocument())
                {
                    LayoutManager lm = LayoutManager.Current;
                    // New text is appended to model space, so the Model layout is made current to
                    // keep the result in view.
                    if (!lm.CurrentLayout.Equals("Model", StringComparison.OrdinalIgnoreCase))
                        lm.CurrentLayout = "Model";
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        LayerFilterTools.ApplyCwLayerFilter(doc.Database);
                        LayerTable lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                        // The layer table was opened for read, so it must be upgraded before a
                        // missing layer is added. A layer created here gets colour index 2 and is
                        // only kept if the transaction commits.
                        if (!lt.Has(layerLados))
                        {
                            lt.UpgradeOpen();
                            LayerTableRecord capa = new LayerTableRecord();
                            capa.Name = layerLados;
                            capa.Color = Color.FromColorIndex(ColorMethod.ByAci, 2);
                            lt.Add(capa);
                            tr.AddNewlyCreatedDBObject(capa, true);
                        }
                        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                        int n = puntos.Count;
                        for (int i = 0; i < n; i++)
                        {
                            Point2d p1 = puntos[i];
                            // The modulo closes the ring. With n = 4 and i = 3, p2 is puntos[0].
                            Point2d p2 = puntos[(i + 1) % n];
                            double dist = p1.GetDistanceTo(p2);
                            double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
                            double ang = Math.Atan2(dy, dx);
                            // Folds the edge angle into the range from −90° to 90° so labels never
                            // appear upside down. For example, an edge at 135° is rotated to −45°,
                            // and one at 180° to 0°.
                            if (ang > Math.PI / 2.0) ang -= Math.PI;
                            else if (ang < -Math.PI / 2.0) ang += Math.PI;
                            // Guards against division by zero when two consecutive points
                            // coincide. In that case the normal is (0, 0) and the label sits on
                            // the midpoint.
                            double len = Math.Max(1e-9, dist);
                            double normX = -dy / len, normY = dx / len;
                            double midX = (p1.X + p2.X) * 0.5, midY = (p1.Y + p2.Y) * 0.5;
                            // Compares squared distances from the centroid to the two points one
                            // unit along each normal and flips the normal when the + side is
                            // nearer, so the label falls outside the outline. For a square with
                            // its centroid at (5, 5) and edge (0, 0)–(10, 0), the normal (0, 1)
                            // gives 16 against 36 for (0, −1), so it flips downward.
                            if ((midX + normX - centro.X) * (midX + normX - centro.X)
                                + (midY + normY - centro.Y) * (midY + normY - centro.Y)
                                < (midX - normX - centro.X) * (midX - normX - centro.X)
                                + (midY - normY - centro.Y) * (midY - normY - centro.Y))
                            { normX = -normX; normY = -normY; }
                            // Pushes the label 1.15 text heights away from the edge along the
                            // outward normal.
                            Point3d pos = new Point3d(midX + normX * h * 1.15, midY + normY * h * 1.15, 0.0);
                            string txt = incluirRumbo
                                ? string.Format(CultureInfo.InvariantCulture, "L = {0:0.00} m    {1}", dist, FormatBearing(p1, p2))
                                : string.Format(CultureInfo.InvariantCulture, "L = {0:0.00} m", dist);
                            // Position and AlignmentPoint are both set because centred,
                            // middle-aligned text is placed by its alignment point.
                            DBText t = new DBText { Position = pos, AlignmentPoint = pos, HorizontalMode = TextHorizontalMode.TextCenter, VerticalMode = TextVerticalMode.TextVerticalMid, Rotation = ang, Height = h, Layer = layerLados, TextString = txt };
                            ms.AppendEntity(t); tr.AddNewlyCreatedDBObject(t, true);
                            // Vertex tags are pushed 1.4 heights out along the centroid-to-vertex
                            // direction. They use colour index 1 and are 5% taller than the side
                            // labels.
                            if (incluirNumeros)
                            {
                                double vx = p1.X - centro.X, vy = p1.Y - centro.Y;
                                // Prevents division by zero when a vertex lies exactly on the
                                // centroid.
                                double vl = Math.Max(1e-9, Math.Sqrt(vx * vx + vy * vy));
                                Point3d posN = new Point3d(p1.X + vx / vl * h * 1.4, p1.Y + vy / vl * h * 1.4, 0.0);
                                DBText tn = new DBText { Position = posN, AlignmentPoint = posN, HorizontalMode = TextHorizontalMode.TextCenter, VerticalMode = TextVerticalMode.TextVerticalMid, Height = h * 1.05, Layer = layerLados, ColorIndex = 1, TextString = string.Format("V{0}", i + 1) };
                                ms.AppendEntity(tn); tr.AddNewlyCreatedDBObject(tn, true);
                            }
                        }
                        tr.Commit();
                        doc.Editor.Regen();
                        mensaje = string.Format("Se etiquetaron {1} lados en la capa '{0}'.", layerLados, n);
                        return true;
                    }
                }
            }
            catch (System.Exception ex) { mensaje = "Error al etiquetar lados: " + ex.Message; return false; }
        }

        /// <summary>
        /// Builds one table row per vertex, covering the edge to the next vertex, its length, its
        /// bearing and the vertex coordinates. It then has PolygonReport draw the table to the
        /// right of the polygon's extent.
        /// </summary>
        public static bool InsertVertexTable(
            List<Point2d> puntos,
            string layerEtiqueta,
            string notaSuperficie,
            out string mensaje)
        {
            mensaje = "";
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null || puntos.Count < 3)
            {
                mensaje = "Se requieren al menos 3 puntos para crear la etiqueta.";
                return false;
            }
            try
            {
                // Only these three extremes are tracked because the table is anchored at the
                // top-right corner of the polygon.
                double minX = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (Point2d p in puntos)
                { if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X; if (p.Y > maxY) maxY = p.Y; }
                // The span has a floor of 10, and the height is 0.85% of the span, clamped to
                // 0.25–3. For a 200 m span, h = 1.7 and the table starts max(3, 16) = 16 units
                // right of maxX, level with maxY.
                double spanX = Math.Max(10.0, maxX - minX);
                double h = Utilities.Clamp(spanX * 0.0085, 0.25, 3.0);
                Point3d org = new Point3d(maxX + Math.Max(3.0, spanX * 0.08), maxY, 0.0);
                List<string> headers = new List<string> { "VÉRTICE", "DE-A", "DISTANCIA", "AZIMUT", "ESTE", "NORTE" };
                List<string[]> rows = new List<string[]>(puntos.Count);
                int n = puntos.Count;
                // The last row wraps to the first vertex. With n = 4, row four reads "V4" and
                // "V4-V1".
                for (int i = 0; i < n; i++)
                    rows.Add(new string[] { string.Format("V{0}", i + 1), string.Format("V{0}-V{1}", i + 1, (i + 1) % n + 1), puntos[i].GetDistanceTo(puntos[(i + 1) % n]).ToString("0.00", CultureInfo.InvariantCulture), FormatBearing(puntos[i], puntos[(i + 1) % n]), puntos[i].X.ToString("0.000", CultureInfo.InvariantCulture), puntos[i].Y.ToString("0.000", CultureInfo.InvariantCulture) });
                double area = PolygonArea(puntos);
                double per = PerimeterLength(puntos);
                // Hectares are square metres divided by 10000, so 12500 m² prints as 1.2500 ha.
                string footer = string.Format(CultureInfo.InvariantCulture, "SUPERFICIE:  {0:0.00} m²  |  {1:0.0000} ha  |  PERÍMETRO: {2:0.00} m", area, area / 10000.0, per);
                using (doc.LockDocument())
                {
                    LayoutManager lm = LayoutManager.Current;
                    if (!lm.CurrentLayout.Equals("Model", StringComparison.OrdinalIgnoreCase))
                        lm.CurrentLayout = "Model";
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        LayerFilterTools.ApplyCwLayerFilter(doc.Database);
                        LayerTable lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                        if (!lt.Has(layerEtiqueta))
                        {
                            lt.UpgradeOpen();
                            LayerTableRecord capa = new LayerTableRecord();
                            capa.Name = layerEtiqueta;
                            capa.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
                            lt.Add(capa);
                            tr.AddNewlyCreatedDBObject(capa, true);
                        }
                        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                        // The title, note, headers, rows and footer are all drawn inside this same
                        // transaction and are committed with it.
                        PolygonReport.DrawTableInModel(doc.Database, tr, ms, org, layerEtiqueta, h, notaSuperficie, headers, rows, footer, "REGISTRO DE LADOS — MÉTODO LIBRETATION");
                        tr.Commit(); doc.Editor.Regen();
                        mensaje = string.Format("Etiqueta de lados creada en la capa '{0}'. Polígono con {1} vértices. Superficie: {2:0.00} m².", layerEtiqueta, n, area);
                        return true;
                    }
                }
            }
            catch (System.Exception ex) { mensaje = "Error al exportar etiqueta: " + ex.Message; return false; }
        }

        // ===================== SUPERFICIES Y ÁREAS ==============================

        public static bool AddAreaTextToPolylines(
            string layerPoligonos,
            string layerTexto,
            out string mensaje)
        {
            // Writes an area and perimeter block at the centre of every closed polyline with at
            // least three vertices. The selection is limited to layerPoligonos unless that
            // argument is blank.
            mensaje = "";
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { mensaje = "No hay dibujo activo."; return false; }
            try
            {
                using (doc.LockDocument())
                {
                    LayoutManager lm = LayoutManager.Current;
                    if (!lm.CurrentLayout.Equals("Model", StringComparison.OrdinalIgnoreCase))
                        lm.CurrentLayout = "Model";
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        LayerFilterTools.ApplyCwLayerFilter(doc.Database);
                        LayerTable lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                        if (!lt.Has(layerTexto))
                        {
                            lt.UpgradeOpen();
                            LayerTableRecord capa = new LayerTableRecord();
                            capa.Name = layerTexto;
                            capa.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
                            lt.Add(capa);
                            tr.AddNewlyCreatedDBObject(capa, true);
                        }
                        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                        // Polylines are collected before any text is added, so the MText appended
                        // to model space is never revisited by this scan.
                        List<Polyline> poligonos = new List<Polyline>();
                        foreach (ObjectId id in ms)
                        {
                            Polyline pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                            if (pl == null || !pl.Closed || pl.NumberOfVertices < 3) continue;
                            // The layer comparison ignores case, and a null or whitespace filter
                            // accepts closed polylines on any layer.
                            if (string.IsNullOrWhiteSpace(layerPoligonos) || pl.Layer.Equals(layerPoligonos, StringComparison.OrdinalIgnoreCase))
                                poligonos.Add(pl);
                        }
                        // Returning here skips Commit, so disposing the transaction discards the
                        // layer that may have been created above.
                        if (poligonos.Count == 0) { mensaje = "No hay polígonos cerrados para etiquetar."; return false; }
                        for (int i = 0; i < poligonos.Count; i++)
                        {
                            Polyline pl = poligonos[i];
                            List<Point2d> pts = new List<Point2d>();
                            for (int v = 0; v < pl.NumberOfVertices; v++) pts.Add(pl.GetPoint2dAt(v));
                            // Area and length come from the polyline object itself, while the
                            // placement point is computed from its vertex coordinates only.
                            double area = pl.Area;
                            double perim = pl.Length;
                            Point3d c = Centroid(pts);
                            // An area of 2500 m² gives a height of 50 × 0.032 = 1.6, clamped to
                            // the range 0.35–65.
                            double h = Utilities.Clamp(Math.Sqrt(area) * 0.032, 0.35, 65.0);
                            // Numbering follows the order in which model space returned the
                            // polylines, starting at 1.
                            MText t = new MText
                            {
                                Location = c, Attachment = AttachmentPoint.MiddleCenter, TextHeight = h, Layer = layerTexto,
                                Contents = string.Format(CultureInfo.InvariantCulture, "POLÍGONO {0}\nÁrea: {1:0.00} m²\nÁrea: {2:0.0000} ha\nPerímetro: {3:0.00} m", i + 1, area, area / 10000.0, perim)
                            };
                            ms.AppendEntity(t);
                            tr.AddNewlyCreatedDBObject(t, true);
                        }
                        tr.Commit();
                        doc.Editor.Regen();
                        mensaje = string.Format("Se etiquetaron {0} polígonos con área y perímetro en la capa '{1}'.", poligonos.Count, layerTexto);
                        return true;
                    }
                }
            }
            catch (System.Exception ex) { mensaje = "Error al etiquetar áreas: " + ex.Message; return false; }
        }

        /// <summary>
        /// Tries structured actions first, running each through RunJsonCommand and collecting ✓ or
        /// ✗ lines into resumen. semanario keeps the last non-blank value returned by a successful
        /// action. The method falls back to SplitFromCoordinateText only when no actions could be
        /// parsed at all.
        /// </summary>
        public static bool ApplyResponseText(string respuestaTexto, BoundaryInfo cliente, DocumentMemory cfg, out string resumen, out string semanario)
        {
            resumen = "";
            semanario = null;
            // A null or blank reply fails immediately and leaves semanario as null.
            if (string.IsNullOrWhiteSpace(respuestaTexto)) { resumen = "La IA no devolvió contenido aplicable."; return false; }

            List<ChatAction> propuestas = ParseChatActions(respuestaTexto);
            if (propuestas.Count > 0)
            {
                List<string> partes = new List<string>();
                int aplicados = 0;
                foreach (ChatAction p in propuestas)
                {
                    string linea, sem;
                    if (RunJsonCommand(p, cliente, cfg, out linea, out sem)) { aplicados++; partes.Add("✓ " + linea); if (!string.IsNullOrWhiteSpace(sem)) semanario = sem; }
                    else partes.Add("✗ " + linea);
                }
                resumen = string.Join("; ", partes);
                // Succeeds if at least one action applied, even when others failed. If actions
                // were found but all of them failed, the method returns false without trying the
                // coordinate fallback.
                return aplicados > 0;
            }

            string r;
            // The out text r becomes resumen only when the coordinate fallback succeeds. Otherwise
            // a fixed message is returned.
            if (SplitFromCoordinateText(respuestaTexto, out r)) { resumen = r; return true; }
            resumen = "No se encontró una estructura aplicable en la respuesta.";
            return false;
        }
    }
}
