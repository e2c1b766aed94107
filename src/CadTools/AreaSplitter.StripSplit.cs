/*
 * Splits a closed outline into parallel strips whose areas follow equal shares or given
 * percentages, and draws each strip as a closed polyline in model space. SplitPolygonArea moves
 * the vertices to local coordinates around their average and picks a cut direction. It then finds
 * each cut by bisection with ClipPolygonByLine and PolygonArea, clips out every strip, shifts it
 * back and writes it, with optional MText placed by Centroid, inside one document lock and one
 * transaction. SplitFromCoordinateText parses X/Y pairs from text and passes the closed outline to
 * DrawPolygonOnLayer, which follows the same lock, layer-creation and commit order.
 * PolylineToPoints turns a polyline into a point list for these methods, ZoomToPolygon fits the
 * view to a point set, RecordEntityColor collects color descriptions into a context, and the
 * static constructor sets the data paths, a shared HttpClient and six division presets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using App;
using AcColor = Autodesk.AutoCAD.Colors.Color;
using core = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using acc = Autodesk.AutoCAD.Colors;

namespace CadTools
{
    public static partial class AreaSplitter
    {
        /// <summary>
        /// Subdivide un polígono cerrado en franjas paralelas de área proporcional: partes iguales
        /// o según <paramref name="porcentajes"/> (normalizados al 100 %).
        /// La dirección de corte sale de <paramref name="anguloGradosIndependiente"/>, de <paramref name="orientacion"/> («H»/«V»)
        /// o, si no hay ninguno, del eje principal de inercia del contorno.
        /// </summary>
        /// <param name="conMTextCentral">Si es true, añade un <see cref="MText"/> con los datos de cada parte en su baricentro.</param>
        public static bool SplitPolygonArea(
            List<Point2d> contorno,
            int cantidad,
            List<double>? porcentajes,
            string? orientacion,
            double? anguloGradosIndependiente,
            string layerParticiones,
            bool conMTextCentral,
            out string mensaje)
        {
            // Every exit path assigns mensaje, because it is an out parameter; this default is
            // replaced on each return below.
            mensaje = "No ejecutado.";
            if (contorno is null || contorno.Count < 3)
            {
                mensaje = "El contorno debe tener al menos 3 vértices.";
                return false;
            }

            // porFrac holds one area fraction per strip, and the fractions add up to 1; the number
            // of strips comes from this list and not from cantidad.
            var porFrac = new List<double>();
            // Only non-positive percentages are dropped, so {60, -10, 40} gives a sum of 100 and
            // the fractions 0.6 and 0.4; a list with a single positive entry yields one strip and
            // fails later at the franjas check.
            if (porcentajes != null && porcentajes.Count >= 2)
            {
                double suma = 0;
                foreach (var p in porcentajes)
                {
                    if (p > 0)
                        suma += p;
                }

                if (suma <= 0)
                {
                    mensaje = "Los porcentajes de polilíneas (.ini / dibujo / .json) deben sumar un total positivo.";
                    return false;
                }

                /* Normalizar: los porcentajes positivos reparten el 100 % del área. */
                foreach (var p in porcentajes)
                {
                    if (p > 0)
                        porFrac.Add(p / suma);
                }
            }
            else
            {
                // cantidad is used only when fewer than two percentages are given; it is passed
                // through Utilities.Clamp with bounds 2 and 200, and each part gets 1/n, e.g. n =
                // 4 gives 0.25 each.
                int nPart = Utilities.Clamp(cantidad, 2, 200);
                for (var i = 0; i < nPart; i++)
                    porFrac.Add(1.0 / nPart);
            }

            // The plain vertex average, not the area centroid, is used as a local origin;
            // translating keeps areas unchanged and keeps the coordinates small for the many clip
            // and area computations.
            double cx = 0, cy = 0;
            foreach (Point2d p in contorno)
            {
                cx += p.X;
                cy += p.Y;
            }

            cx /= contorno.Count;
            cy /= contorno.Count;

            var local = new List<Point2d>(contorno.Count);
            foreach (Point2d p in contorno)
                local.Add(new Point2d(p.X - cx, p.Y - cy));

            // PolygonArea returns an absolute value, so clockwise and counter-clockwise outlines
            // both pass this degenerate check.
            double areaTotal = PolygonArea(local);
            if (areaTotal <= 0.0001)
            {
                mensaje = "Área nula o contorno degenerado.";
                return false;
            }

            // (nx, ny) is the unit normal of the cut lines: each cut is the line x·nx + y·ny = d,
            // and strips follow one another along increasing d.
            double nx;
            double ny;
            // An explicit angle wins over orientacion; 0° gives normal (1, 0) and vertical cut
            // lines, which matches «V».
            if (anguloGradosIndependiente.HasValue)
            {
                double rad = anguloGradosIndependiente.Value * Math.PI / 180.0;
                nx = Math.Cos(rad);
                ny = Math.Sin(rad);
            }
            else if (string.Equals(orientacion, "H", StringComparison.OrdinalIgnoreCase))
            {
                // «H» uses normal (0, 1), so the cut lines are horizontal and the strips stack
                // along Y.
                nx = 0;
                ny = 1;
            }
            else if (string.Equals(orientacion, "V", StringComparison.OrdinalIgnoreCase))
            {
                nx = 1;
                ny = 0;
            }
            else
            {
                // Second moments of the vertices (not of the area) give the major axis of spread;
                // with the normal along that axis, the cuts run across the longest extent. For a
                // 10×2 rectangle centered on the origin, sxx = 100, syy = 4 and sxy = 0, so the
                // angle is 0 and the cuts are vertical.
                double sxx = 0, syy = 0, sxy = 0;
                foreach (Point2d p in local)
                {
                    sxx += p.X * p.X;
                    syy += p.Y * p.Y;
                    sxy += p.X * p.Y;
                }

                double ang = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
                nx = Math.Cos(ang);
                ny = Math.Sin(ang);
            }

            // The projections of the vertices onto the normal bound the polygon, so every cut lies
            // between dmin and dmax.
            double dmin = double.MaxValue, dmax = double.MinValue;
            foreach (Point2d p in local)
            {
                double d = p.X * nx + p.Y * ny;
                if (d < dmin)
                    dmin = d;
                if (d > dmax)
                    dmax = d;
            }

            // cuts becomes an increasing list with dmin first and dmax last; strip i lies between
            // cuts[i] and cuts[i+1].
            var cuts = new List<double> { dmin };
            double acum = 0;
            for (var k = 0; k < porFrac.Count - 1; k++)
            {
                acum += porFrac[k];
                // The target is the cumulative area on the side d ≤ cut. For the 10×2 rectangle in
                // four equal parts (area 20), the targets 5, 10 and 15 give cuts at -2.5, 0 and
                // 2.5.
                double objetivo = areaTotal * acum;
                // Starting lo at the previous cut keeps the cuts ordered; this works because the
                // clipped area only grows as the threshold rises.
                double lo = cuts[cuts.Count - 1];
                double hi = dmax;
                // Sixty halvings shrink the bracket by 2^-60, below double precision for ordinary
                // drawing extents, so the loop ends by count and not by tolerance.
                for (var iter = 0; iter < 60; iter++)
                {
                    double modo = 0.5 * (lo + hi);
                    if (PolygonArea(ClipPolygonByLine(local, nx, ny, modo)) < objetivo)
                        lo = modo;
                    else
                        hi = modo;
                }

                cuts.Add(0.5 * (lo + hi));
            }

            cuts.Add(dmax);

            var franjas = new List<List<Point2d>>();
            for (var i = 0; i < porFrac.Count; i++)
            {
                // Clipping with the negated normal and threshold keeps d ≥ cuts[i]; the first
                // strip skips that clip and the last strip skips the upper one, which avoids
                // slivers at the extreme vertices.
                List<Point2d> franja = local;
                if (i > 0)
                    franja = ClipPolygonByLine(franja, -nx, -ny, -cuts[i]);
                if (i < porFrac.Count - 1)
                    franja = ClipPolygonByLine(franja, nx, ny, cuts[i + 1]);
                // Strips with fewer than 3 vertices or almost no area are dropped, so franjas can
                // be shorter than porFrac; the later numbering and colors follow franjas.
                if (franja.Count >= 3 && PolygonArea(franja) > 0.0001)
                {
                    // Adding the vertex average back restores world coordinates before anything is
                    // drawn.
                    var enMundo = new List<Point2d>(franja.Count);
                    foreach (Point2d p in franja)
                        enMundo.Add(new Point2d(p.X + cx, p.Y + cy));
                    franjas.Add(enMundo);
                }
            }

            if (franjas.Count < 2)
            {
                mensaje = "No se pudo subdividir el contorno.";
                return false;
            }

            // The document is checked only after all geometry is computed, so a missing document
            // still costs the full subdivision.
            var doc = core.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                mensaje = "Sin documento activo.";
                return false;
            }

            var etLayer = layerParticiones + "";
            // The strip colors are ACI indexes used in a cycle by i % 8, so a ninth strip repeats
            // the first color.
            short[] cols = { 3, 4, 2, 6, 30, 5, 1, 94 };
            try
            {
                // All database and layout changes happen under the document lock, which AutoCAD
                // needs when a drawing is changed outside a command context.
                using (doc.LockDocument())
                {
                    // The strips go into model space, so the Model layout is made current so that
                    // they show up after the regen.
                    var lm = LayoutManager.Current;
                    if (!lm.CurrentLayout.Equals("Model", StringComparison.OrdinalIgnoreCase))
                        lm.CurrentLayout = "Model";

                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        LayerFilterTools.ApplyCwLayerFilter(doc.Database);
                        var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                        // The layer table is opened for read and upgraded only when a layer must
                        // be added; a new layer gets ACI 3.
                        if (!lt.Has(layerParticiones))
                        {
                            lt.UpgradeOpen();
                            var ltr = new LayerTableRecord
                            {
                                Name = layerParticiones,
                                Color = AcColor.FromColorIndex(acc.ColorMethod.ByAci, 3)
                            };
                            lt.Add(ltr);
                            tr.AddNewlyCreatedDBObject(ltr, true);
                        }

                        if (conMTextCentral && !lt.Has(etLayer))
                        {
                            // UpgradeOpen on an object that is already open for write throws, so
                            // the state set by the first layer creation is checked first.
                            if (!lt.IsWriteEnabled)
                                lt.UpgradeOpen();
                            var lte = new LayerTableRecord
                            {
                                Name = etLayer,
                                Color = AcColor.FromColorIndex(acc.ColorMethod.ByAci, 7)
                            };
                            lt.Add(lte);
                            tr.AddNewlyCreatedDBObject(lte, true);
                        }

                        var msse = (BlockTableRecord)tr.GetObject(
                            SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                        var logSb = new StringBuilder();
                        logSb.AppendLine(string.Format("Partición: {0} polígonos en «{1}».", franjas.Count, layerParticiones));

                        var ptsSinBoXmin = new List<Point2d>();
                        for (var i = 0; i < franjas.Count; i++)
                        {
                            List<Point2d> fr = franjas[i];
                            ptsSinBoXmin.AddRange(fr);
                            // Each strip becomes one closed lightweight polyline; bulge 0 and
                            // widths 0 make every segment straight.
                            var pl = new Polyline(fr.Count) { Closed = true };
                            pl.Layer = layerParticiones;
                            pl.ColorIndex = cols[i % cols.Length];
                            for (var k = 0; k < fr.Count; k++)
                                pl.AddVertexAt(k, fr[k], 0, 0, 0);
                            msse.AppendEntity(pl);
                            tr.AddNewlyCreatedDBObject(pl, true);

                            // Area and length are read back from the entity; the length of a
                            // closed polyline includes the closing edge.
                            double a = pl.Area;
                            double dVertices = pl.Length;
                            // The percentage compares against the area of the local outline, which
                            // equals the world area, e.g. a strip of 5 in a total of 20 gives 25.
                            double pct = (a * 100) / areaTotal;

                            if (conMTextCentral)
                            {
                                Point3d bc = Centroid(fr);
                                // The label height grows with the square root of the area and is
                                // passed through Utilities.Clamp with bounds 0.35 and 65, e.g.
                                // area 10000 gives 100 × 0.032 = 3.2.
                                double ht = Utilities.Clamp(Math.Sqrt(a) * 0.032, 0.35, 65);
                                var txt = new MText
                                {
                                    Location = bc,
                                    Attachment = AttachmentPoint.MiddleCenter,
                                    TextHeight = ht,
                                    Layer = etLayer,
                                    Contents = string.Format(CultureInfo.InvariantCulture,
                                        "",
                                        i + 1, a, pct, dVertices)
                                };
                                msse.AppendEntity(txt);
                                tr.AddNewlyCreatedDBObject(txt, true);
                            }

                            logSb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                                "",
                                i + 1, a, pct, dVertices));
                        }

                        // Commit comes before Regen so that the new entities exist when the
                        // display is rebuilt; on any exception the transaction is disposed without
                        // a commit, and nothing is written.
                        tr.Commit();
                        doc.Editor.Regen();
                        mensaje = logSb.ToString().Trim();
                        return true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any failure in the locked section, including layout switching and layer
                // creation, becomes a false return with the exception text.
                mensaje = "Error en LWPoli_subdivideOrganica: " + ex.Message;
                return false;
            }
        }

        /// <summary>Recorta el polígono al semiplano donde (x·nx + y·ny) no supera el umbral.</summary>
        private static List<Point2d> ClipPolygonByLine(
            List<Point2d> puntos,
            double nx,
            double ny,
            double umbral)
        {
            // This is one Sutherland–Hodgman pass against a single half-plane: each edge adds the
            // points that belong to the kept side x·nx + y·ny ≤ umbral.
            var resultado = new List<Point2d>();
            if (puntos.Count < 3)
                return resultado;

            int n = puntos.Count;
            for (var i = 0; i < n; i++)
            {
                Point2d curr = puntos[i];
                Point2d next = puntos[(i + 1) % n];
                double valCurr = curr.X * nx + curr.Y * ny - umbral;
                double valNext = next.X * nx + next.Y * ny - umbral;

                // The tolerance of 1e-9 counts vertices lying on the line as inside, so a cut
                // through a vertex does not lose it.
                bool inCurr = valCurr <= 1e-9;
                bool inNext = valNext <= 1e-9;

                // Both ends are inside, so only next is added; curr was already added by the
                // previous edge.
                if (inCurr && inNext)
                    resultado.Add(next);
                else if (inCurr && !inNext)
                {
                    double denom = valCurr - valNext;
                    if (Math.Abs(denom) <= 1e-15)
                        continue;
                    // t is the fraction along the edge where the value reaches zero, e.g. valCurr
                    // = -1 and valNext = 3 give t = 0.25.
                    double t = valCurr / denom;
                    resultado.Add(new Point2d(
                        curr.X + (t * (next.X - curr.X)),
                        curr.Y + (t * (next.Y - curr.Y))));
                }
                else if (!inCurr && inNext)
                {
                    // An edge entering the kept side adds the crossing and then next; an edge with
                    // both ends outside adds nothing.
                    double denom = valCurr - valNext;
                    if (Math.Abs(denom) > 1e-15)
                    {
                        double t = valCurr / denom;
                        resultado.Add(new Point2d(
                            curr.X + (t * (next.X - curr.X)),
                            curr.Y + (t * (next.Y - curr.Y))));
                    }

                    resultado.Add(next);
                }
            }

            /* Limpieza: eliminar vértices casi duplicados. */
            var limpio = new List<Point2d>(resultado.Count);
            foreach (var pt in resultado)
            {
                // Crossings can fall on existing vertices, so consecutive points closer than 1e-6
                // are merged; the result may end up with fewer than 3 points, which PolygonArea
                // treats as zero area.
                if (limpio.Count == 0 || limpio[limpio.Count - 1].GetDistanceTo(pt) > 1e-6)
                    limpio.Add(pt);
            }

            // The ring is implicitly closed, so a last point repeating the first is removed.
            if (limpio.Count > 1 && limpio[0].GetDistanceTo(limpio[limpio.Count - 1]) <= 1e-6)
                limpio.RemoveAt(limpio.Count - 1);

            return limpio;
        }

        private static double PolygonArea(List<Point2d> poligono)
        {
            // Fewer than 3 points means no area, and this is what lets empty clip results take
            // part in the bisection.
            if (poligono.Count < 3)
                return 0.0;
            // This is the shoelace formula relative to the first vertex, which limits cancellation
            // when coordinates are large; for a unit square the sum is 2, giving area 1.
            double x0 = poligono[0].X;
            double y0 = poligono[0].Y;
            double suma = 0.0;
            var n = poligono.Count;
            for (var i = 0; i < n; i++)
            {
                double xi = poligono[i].X - x0;
                double yi = poligono[i].Y - y0;
                double xj = poligono[(i + 1) % n].X - x0;
                double yj = poligono[(i + 1) % n].Y - y0;
                suma += xi * yj - xj * yi;
            }

            return Math.Abs(suma) * 0.5;
        }

        private static double PerimeterLength(List<Point2d> poligono)
        {
            // Adds every edge including the closing one, e.g. a 3×4 rectangle gives 14.
            double l = 0;
            for (int i = 0; i < poligono.Count; i++)
                l += poligono[i].GetDistanceTo(poligono[(i + 1) % poligono.Count]);
            return l;
        }

        /// <summary>Baricentro del polígono (shoelace en el plano Z=0); recurre al promedio de vértices si el área colapsa.</summary>
        private static Point3d Centroid(List<Point2d> poligono)
        {
            // An empty list returns the origin instead of dividing by zero below.
            if (poligono.Count == 0)
                return Point3d.Origin;

            double x0 = poligono[0].X;
            double y0 = poligono[0].Y;
            double twiceA = 0;
            double sumX = 0;
            double sumY = 0;
            int n = poligono.Count;
            for (var i = 0; i < n; i++)
            {
                double pix = poligono[i].X - x0;
                double piy = poligono[i].Y - y0;
                double pix2 = poligono[(i + 1) % n].X - x0;
                double piy2 = poligono[(i + 1) % n].Y - y0;
                // Each cross term is twice the signed area of a fan triangle; dividing the
                // weighted sums by 3·twiceA (that is, 6A) gives the centroid, and the sign
                // cancels, so vertex order does not matter.
                double cross = pix * piy2 - pix2 * piy;
                twiceA += cross;
                sumX += (pix + pix2) * cross;
                sumY += (piy + piy2) * cross;
            }

            // When the area is almost zero (collinear points), the area formula is unstable, so
            // the plain vertex average is used instead.
            if (Math.Abs(twiceA) > 1e-9)
                return new Point3d(x0 + (sumX / (3.0 * twiceA)), y0 + (sumY / (3.0 * twiceA)), 0);

            double mx = 0;
            double my = 0;
            foreach (Point2d pt in poligono)
            {
                mx += pt.X;
                my += pt.Y;
            }

            return new Point3d(mx / n, my / n, 0);
        }

        private static void ZoomToPolygon(
            Document doc,
            List<Point2d> puntos,
            double margen)
        {
            // An empty list leaves the view unchanged.
            if (puntos.Count == 0)
                return;
            try
            {
                double minX = double.MaxValue;
                double minY = double.MaxValue;
                double maxX = double.MinValue;
                double maxY = double.MinValue;
                foreach (Point2d pt in puntos)
                {
                    if (pt.X < minX) minX = pt.X;
                    if (pt.Y < minY) minY = pt.Y;
                    if (pt.X > maxX) maxX = pt.X;
                    if (pt.Y > maxY) maxY = pt.Y;
                }

                using ViewTableRecord vtr = doc.Editor.GetCurrentView();
                // When the current view height is near zero, an aspect of 1.6 is assumed so the
                // division below stays finite.
                double aspectoActual = vtr.Height > 1e-6 ? vtr.Width / vtr.Height : 1.6;
                // Each side is at least 5 drawing units before the margin factor, so a point or a
                // thin line still gives a usable view.
                double width = Math.Max(5.0, maxX - minX) * margen;
                double height = Math.Max(5.0, maxY - minY) * margen;

                // The narrower side is widened to the view aspect so the whole box fits; e.g.
                // 110×22 against 1.6 keeps the width and sets the height to 68.75.
                if ((width / height) < aspectoActual)
                    width = height * aspectoActual;
                else
                    height = width / aspectoActual;

                // Target, direction and twist are reset to a plain top view, so the 2D center and
                // size refer to world XY.
                vtr.Target = Point3d.Origin;
                vtr.ViewDirection = Vector3d.ZAxis;
                vtr.ViewTwist = 0;
                vtr.CenterPoint = new Point2d((minX + maxX) * 0.5, (minY + maxY) * 0.5);
                vtr.Width = width;
                vtr.Height = height;
                doc.Editor.SetCurrentView(vtr);
            }
            catch
            {
                /* silencioso */
            }
        }

        public static bool SplitFromCoordinateText(
            string datos,
            out string resultado)
        {
            resultado = "No ejecutado.";
            if (string.IsNullOrWhiteSpace(datos))
            {
                resultado = "";
                return false;
            }

            var puntos = new List<Point2d>();
            var regex = new Regex("");
            // The text is split on '\n' only; Trim then removes a trailing '\r' along with other
            // whitespace.
            foreach (var linea in datos.Split(new[] { '\n' }))
            {
                var lineaLimpia = linea.Trim();
                if (string.IsNullOrWhiteSpace(lineaLimpia))
                    continue;
                // Lines that do not match, or whose groups 1 and 2 do not parse, are skipped
                // without an error; the invariant culture means a '.' decimal point, and
                // NumberStyles.Float allows a sign and an exponent.
                var match = regex.Match(lineaLimpia);
                if (!match.Success)
                    continue;
                if (!double.TryParse(
                        match.Groups[1].Value,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var x))
                    continue;
                if (!double.TryParse(
                        match.Groups[2].Value,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var y))
                    continue;

                var punto = new Point2d(x, y);
                // A point within 1e-4 of the previous kept point is skipped, so repeated
                // coordinates do not make zero-length edges.
                if (puntos.Count > 0 && puntos[puntos.Count - 1].GetDistanceTo(punto) <= 1e-4)
                    continue;
                puntos.Add(punto);
            }

            // The polyline is drawn closed, so a final point repeating the first would only add a
            // zero-length edge and is removed.
            if (puntos.Count >= 3 && puntos[0].GetDistanceTo(puntos[puntos.Count - 1]) <= 1e-4)
                puntos.RemoveAt(puntos.Count - 1);

            if (puntos.Count < 3)
            {
                resultado = "";
                return false;
            }

            // The outline is drawn closed and without a title, so no MText is added.
            return DrawPolygonOnLayer(puntos, "", true, null, out resultado);
        }

        private static bool DrawPolygonOnLayer(
            List<Point2d> listaVertices,
            string layerPoliOrigen,
            bool cerrado,
            string? etiquetaTitulo,
            out string resultado)
        {
            resultado = "No ejecutado.";
            // A closed outline needs 3 vertices and an open one needs 2.
            if (listaVertices.Count < (cerrado ? 3 : 2))
            {
                resultado = "";
                return false;
            }

            var doc = core.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                resultado = "Sin documento activo.";
                return false;
            }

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
                        var lt = (LayerTable)tr.GetObject(
                            doc.Database.LayerTableId, OpenMode.ForRead);
                        // A missing target layer is created with ACI 4, under the same
                        // read-then-upgrade pattern as the strip layers.
                        if (!lt.Has(layerPoliOrigen))
                        {
                            lt.UpgradeOpen();
                            var ltr = new LayerTableRecord();
                            ltr.Name = layerPoliOrigen;
                            ltr.Color = AcColor.FromColorIndex(
                                acc.ColorMethod.ByAci, 4);
                            lt.Add(ltr);
                            tr.AddNewlyCreatedDBObject(ltr, true);
                        }

                        var msse = (BlockTableRecord)tr.GetObject(
                            SymbolUtilityServices.GetBlockModelSpaceId(
                                doc.Database), OpenMode.ForWrite);
                        var pl = new Polyline(listaVertices.Count) { Closed = cerrado };
                        pl.Layer = layerPoliOrigen;
                        // Color index 256 is ByLayer, so the polyline takes its layer color.
                        pl.ColorIndex = 256;
                        for (var i = 0; i < listaVertices.Count; i++)
                            pl.AddVertexAt(i, listaVertices[i], 0, 0, 0);
                        msse.AppendEntity(pl);
                        tr.AddNewlyCreatedDBObject(pl, true);

                        // Area is reported only for closed outlines, while the length is always
                        // read.
                        double areaPoli = cerrado ? pl.Area : 0;
                        double perimPoli = pl.Length;
                        // The label is added only for a closed outline with a non-blank title; it
                        // uses the same centroid and height rule as the strip labels.
                        if (cerrado && !string.IsNullOrWhiteSpace(etiquetaTitulo))
                        {
                            Point3d bc = Centroid(listaVertices);
                            double ht = Utilities.Clamp(Math.Sqrt(areaPoli) * 0.032, 0.35, 65);
                            var txt = new MText
                            {
                                Location = bc,
                                Attachment = AttachmentPoint.MiddleCenter,
                                TextHeight = ht
                            };
                            txt.Layer = layerPoliOrigen;
                            txt.Contents = string.Format(
                                CultureInfo.InvariantCulture,
                                "",
                                etiquetaTitulo,
                                areaPoli,
                                perimPoli);
                            msse.AppendEntity(txt);
                            tr.AddNewlyCreatedDBObject(txt, true);
                        }

                        tr.Commit();
                        doc.Editor.Regen();
                        resultado = cerrado
                            ? string.Format(
                                CultureInfo.InvariantCulture,
                                "",
                                layerPoliOrigen,
                                listaVertices.Count,
                                areaPoli,
                                perimPoli)
                            : string.Format("", layerPoliOrigen, listaVertices.Count);
                        return true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors are returned in resultado instead of being thrown, and the uncommitted
                // transaction leaves the drawing unchanged.
                resultado = "Error en LWPoli_mallaCreadaInfoElemento: " + ex.Message;
                return false;
            }
        }

        static AreaSplitter()
        {
            // The static constructor runs once, before the first use of any static member, so the
            // paths, the shared HttpClient with its 80-second timeout and the six presets exist
            // before any command needs them.
            dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "");
            settingsFile = Path.Combine(dataFolder, "");
            OutputFile = Path.Combine(dataFolder, "");
            httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(80) };
            Presets = new[]
            {
                new DivisionPreset { Id = "", Name = "", Url = "", Description = "" },
                new DivisionPreset { Id = "", Name = "", Url = "", Description = "" },
                new DivisionPreset { Id = "", Name = "", Url = "", Description = "" },
                new DivisionPreset { Id = "", Name = "", Url = "", Description = "" },
                new DivisionPreset { Id = "", Name = "", Url = "", Description = "" },
                new DivisionPreset { Id = "", Name = "", Url = "", Description = "" }
            };
        }

        internal static List<Point2d> PolylineToPoints(Polyline pl)
        {
            // Only vertex positions are read, so arc segments reduce to straight chords between
            // their endpoints.
            var pts = new List<Point2d>();
            for (var i = 0; i < pl.NumberOfVertices; i++)
            {
                var cur = pl.GetPoint2dAt(i);
                // Vertices within 0.0001 of the previous kept one are skipped, which avoids
                // zero-length edges in the clipping and area code.
                if (pts.Count > 0 && pts[pts.Count - 1].GetDistanceTo(cur) <= 0.0001)
                    continue;
                pts.Add(cur);
            }

            // A closing vertex repeating the first is dropped, because the callers treat the list
            // as an implicitly closed ring.
            if (pts.Count > 1 && pts[0].GetDistanceTo(pts[pts.Count - 1]) <= 0.0001)
                pts.RemoveAt(pts.Count - 1);

            return pts;
        }

        private static void RecordEntityColor(Entity entidad, string origen, ref EntityColorContext contexto)
        {
            AcColor color = entidad.Color;
            string descripcion = "" + entidad.Layer + "";
            // With a ByLayer color, the Names set records each origin and layer pair, and a pair
            // already seen ends the call, so each layer is reported once per origin.
            if (color.IsByLayer)
            {
                if (!contexto.Names.Add(origen + "" + entidad.Layer))
                    return;
                // A layer found in Layers is reported only when both flags Item2 and Item3 are
                // true, and then its color Item1 replaces the ByLayer value; a layer not in the
                // map keeps the entity color.
                if (contexto.Layers.TryGetValue(entidad.Layer, out var propiedades))
                {
                    if (!propiedades.Item2 || !propiedades.Item3)
                        return;
                    color = propiedades.Item1;
                }
            }
            else
            {
                // An explicit color gets a description that includes the origin.
                descripcion = "" + origen + "" + entidad.Layer + "";
            }

            string? texto = DescribeColor(color, contexto.IsEnabled);
            // A null description adds nothing, and the list stops growing at 18 entries.
            if (texto != null && contexto.Items.Count < 18)
                contexto.Items.Add("" + descripcion + "" + texto);
        }
    }
}
