/*
 * Collects closed polylines picked one at a time and turns each into an AutoCAD table of corners,
 * then adds one summary table. Export reads drawing settings, chooses where the tables go, and
 * runs the picking loop while switched to another layout; a finally block switches back. Each pick
 * is flattened, validated and passed to an orientation helper, then measured into a PolygonRecord.
 * Corner numbers come from one list shared by every parcel, so a corner reused by a later parcel
 * keeps its first number. No table is created until picking ends, and then all of them are added
 * in a single transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTools
{
    public static class TableExporter
    {
        private const string TablesLayerName = "CYLAVEL_TABLAS";

        /// <summary>
        /// On any cancel or invalid parcel it returns without drawing anything; otherwise every
        /// collected record is drawn and committed together at the end.
        /// </summary>
        public static void Export()
        {
            if (!DrawingSettings.CanEdit()) return;

            TextAndTableSetup.BuildDrawingStandards();
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Editor ed = doc.Editor;
            Database db = doc.Database;

            string unitProyecto = (Convert.ToString(DrawingSettings.Name(), CultureInfo.InvariantCulture) ?? Resources.ResourceStrings.JW()).Trim();
            // Decimal counts for distances and coordinates come from settings and are turned into
            // numeric format strings by FormatoDecimales.
            string fmtDist = FormatoDecimales(DrawingSettings.ItemCount());
            string fmtCoord = FormatoDecimales(DrawingSettings.BatchSize());
            string prefND = (Convert.ToString(DrawingSettings.Title(), CultureInfo.InvariantCulture) ?? Resources.ResourceStrings.gz()).Trim();
            string prefLado = (Convert.ToString(DrawingSettings.Subtitle(), CultureInfo.InvariantCulture) ?? Resources.ResourceStrings.Jw()).Trim();

            LayoutManager lm = LayoutManager.Current;
            string layoutOrig = lm.CurrentLayout;
            // Any layout whose name differs, ignoring case, from resource string ak() counts as a
            // specific layout; this flag decides where the origin comes from, whether the layout
            // is switched during picking, and which block receives the tables.
            bool enLayoutEspecifico = !layoutOrig.Equals(Resources.ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase);

            Point3d origen, origenResumen;
            // Stored coordinates are used only on a specific layout and only when Width or Radius
            // is non-zero beyond 1e-6; if both are 0 the user is asked for a point.
            bool usarCoordSelec = enLayoutEspecifico
                && (Math.Abs(DrawingSettings.Width()) > 1e-6 || Math.Abs(DrawingSettings.Radius()) > 1e-6);

            if (usarCoordSelec)
            {
                origen = new Point3d(DrawingSettings.Width(), DrawingSettings.Radius(), 0);
                // Summary column widths add to 80 (15+20+15+15+15), so starting at Diameter - 80
                // makes the summary span up to X = Diameter.
                origenResumen = new Point3d(DrawingSettings.Diameter() - 80.0, DrawingSettings.Length(), 0);
            }
            else
            {
                PromptPointOptions ppo = new PromptPointOptions(Resources.ResourceStrings.JX());
                PromptPointResult ppr = ed.GetPoint(ppo);
                if (ppr.Status != PromptStatus.OK) return;
                origen = new Point3d(ppr.Value.X, ppr.Value.Y, 0);
                // Parcel tables are 105 wide (15+15+15+20+20+20), so a summary 115 to the right
                // leaves a 10-unit gap.
                origenResumen = new Point3d(ppr.Value.X + 115.0, ppr.Value.Y, 0);
            }

            // Picking happens on layout ak(); the finally block below switches back if the current
            // layout changed.
            if (enLayoutEspecifico) lm.CurrentLayout = Resources.ResourceStrings.ak();

            var resultados = new List<PolygonRecord>();
            // Shared by every parcel so ObtenerIdGlobal can give a corner seen again the same
            // number; nextGlobalNum is the next unused number.
            var vertGlobales = new List<(Point2d coord, int id)>();
            int nextGlobalNum = 1;

            try
            {
                // At most 30 parcels; any non-OK pick ends the loop, and on the first prompt it
                // also shows an error, leaving resultados empty so nothing is drawn.
                for (int indice = 1; indice <= 30; indice++)
                {
                    var peo = new PromptEntityOptions(string.Format(Resources.ResourceStrings.Jx(), prefLado, indice));
                    peo.SetRejectMessage(Resources.ResourceStrings.JY());
                    // With exactMatch true only Polyline itself is accepted; other entities get
                    // the reject message.
                    peo.AddAllowedClass(typeof(Polyline), true);
                    PromptEntityResult per = ed.GetEntity(peo);
                    if (per.Status != PromptStatus.OK)
                    {
                        if (indice == 1) App.LotTools.ShowError(Resources.ResourceStrings.Jy());
                        break;
                    }

                    using (Transaction t = db.TransactionManager.StartTransaction())
                    {
                        var pl = (Polyline)t.GetObject(per.ObjectId, OpenMode.ForWrite);
                        // Flattening to elevation 0 is kept only if the parcel passes, because
                        // returning from inside the using disposes the transaction without Commit.
                        if (Math.Abs(pl.Elevation) > 1e-9) pl.Elevation = 0;
                        // An invalid parcel ends the whole command and discards parcels already
                        // measured; the layout is still restored by the finally block.
                        if (!App.LotTools.IsValidLot(pl, prefLado)) return;
                        t.Commit();
                    }

                    // Runs after the first transaction has committed, and the measuring
                    // transaction below reopens the polyline to read the vertex order it leaves.
                    TextAndTableSetup.OrientPolylineCounterClockwise(per.ObjectId);

                    using (Transaction t = db.TransactionManager.StartTransaction())
                    {
                        var pl = (Polyline)t.GetObject(per.ObjectId, OpenMode.ForRead);
                        List<Point2d> verts = ObtenerVertices(pl);
                        int n = verts.Count;
                        // Fewer than three distinct corners are skipped, but indice still
                        // advances, so later records keep their prompt number and Index values can
                        // have gaps.
                        if (n < 3) continue;

                        double signedArea = AreaConSigno(verts);
                        // The sign of the shoelace area gives the real winding, which
                        // AnguloInterior needs to measure the angle inside the polygon whatever
                        // the direction.
                        bool clockwise = signedArea < 0;

                        var nums = new List<int>(n);
                        var dists = new List<double>(n);
                        var defls = new List<double>(n);

                        // Vertex i gets its global number, the length of the side to vertex i+1
                        // (wrapping to 0 after the last) and the angle between its neighbours; the
                        // three lists stay index-aligned with verts.
                        for (int i = 0; i < n; i++)
                        {
                            Point2d vCur = verts[i];
                            Point2d vNext = verts[(i + 1) % n];
                            Point2d vPrev = verts[(i - 1 + n) % n];

                            int id = ObtenerIdGlobal(vertGlobales, vCur, ref nextGlobalNum);
                            nums.Add(id);
                            // Straight-line distance between vertices, while Area and Length
                            // stored below are read from the polyline itself.
                            dists.Add(vCur.GetDistanceTo(vNext));
                            defls.Add(AnguloInterior(vPrev, vCur, vNext, clockwise));
                        }

                        resultados.Add(new PolygonRecord
                        {
                            Index = indice,
                            Area = pl.Area,
                            Length = pl.Length,
                            Vertices = verts,
                            VertexIndices = nums,
                            SegmentLengths = dists,
                            VertexAngles = defls
                        });

                        t.Commit();
                    }
                }
            }
            finally
            {
                if (enLayoutEspecifico && !lm.CurrentLayout.Equals(layoutOrig, StringComparison.OrdinalIgnoreCase))
                    lm.CurrentLayout = layoutOrig;
            }

            if (resultados.Count == 0) return;

            using (Transaction t = db.TransactionManager.StartTransaction())
            {
                // Model space, or the block of the layout that was current when the command
                // started.
                BlockTableRecord modelSpace = ObtenerEspacio(db, t, enLayoutEspecifico, layoutOrig);
                ObjectId tsId = ObtenerEstiloTabla(db, t, Resources.ResourceStrings.JZ());
                ObjectId tstId = App.LotTools.GetTextStyleId(db, t, Resources.ResourceStrings.GN());

                // Parcel tables stack downward from the origin; yActual is the top of the next
                // one.
                double yActual = origen.Y;

                foreach (var res in resultados)
                {
                    int nVerts = res.Vertices.Count;

                    Table tbl = new Table();
                    if (!tsId.IsNull) tbl.TableStyle = tsId;

                    // Row 0 is the title, row 1 the headers, rows 2 to nVerts+1 one corner each.
                    tbl.SetSize(nVerts + 2, 6);
                    tbl.Position = new Point3d(origen.X, yActual, 0);
                    tbl.Layer = Resources.ResourceStrings.GQ();
                    tbl.ColorIndex = 7;

                    tbl.Cells[0, 0].TextString = string.Format(Resources.ResourceStrings.Jz(), prefLado, res.Index);
                    tbl.Cells[1, 0].TextString = Resources.ResourceStrings.jA();
                    tbl.Cells[1, 1].TextString = Resources.ResourceStrings.FE();
                    tbl.Cells[1, 2].TextString = Resources.ResourceStrings.ja();
                    tbl.Cells[1, 3].TextString = Resources.ResourceStrings.jB();
                    tbl.Cells[1, 4].TextString = Resources.ResourceStrings.jb();
                    tbl.Cells[1, 5].TextString = Resources.ResourceStrings.bG();

                    for (int i = 0; i < nVerts; i++)
                    {
                        string numIni = FormatoNumeroPunto(unitProyecto, prefND, res.VertexIndices[i]);
                        // Pairs each corner with the next, wrapping the last back to the first;
                        // with corners 1,2,3,4 the last row joins 4 and 1 through jC().
                        string numFin = FormatoNumeroPunto(unitProyecto, prefND, res.VertexIndices[(i + 1) % nVerts]);
                        int rowIdx = i + 2;

                        tbl.Cells[rowIdx, 0].TextString = numIni;
                        tbl.Cells[rowIdx, 1].TextString = numIni + Resources.ResourceStrings.jC() + numFin;
                        tbl.Cells[rowIdx, 2].TextString = res.SegmentLengths[i].ToString(fmtDist, CultureInfo.InvariantCulture);
                        tbl.Cells[rowIdx, 3].TextString = AGradosMinSeg(res.VertexAngles[i]);
                        tbl.Cells[rowIdx, 4].TextString = res.Vertices[i].X.ToString(fmtCoord, CultureInfo.InvariantCulture);
                        tbl.Cells[rowIdx, 5].TextString = res.Vertices[i].Y.ToString(fmtCoord, CultureInfo.InvariantCulture);
                    }

                    double[] colWidths = { 15.0, 15.0, 15.0, 20.0, 20.0, 20.0 };
                    for (int ci = 0; ci < colWidths.Length; ci++) tbl.Columns[ci].Width = colWidths[ci];
                    for (int ri = 0; ri < nVerts + 2; ri++)
                    {
                        tbl.Rows[ri].Height = 4.0;
                        for (int ci = 0; ci < 6; ci++)
                        {
                            if (!tstId.IsNull) tbl.Cells[ri, ci].TextStyleId = tstId;
                            tbl.Cells[ri, ci].TextHeight = 2.0;
                            tbl.Cells[ri, ci].Alignment = CellAlignment.MiddleCenter;
                        }
                    }

                    tbl.GenerateLayout();

                    modelSpace.AppendEntity(tbl);
                    t.AddNewlyCreatedDBObject(tbl, true);
                    // A table is nVerts + 2 rows of height 4, so stepping nVerts + 3 rows leaves
                    // one blank row; a four-corner parcel is 24 high and the next starts 28 lower.
                    yActual -= (nVerts + 3) * 4.0;
                }

                // Tabla Resumen
                int total = resultados.Count;
                double areaTotal = resultados.Sum(r => r.Area);

                // With stored coordinates the insertion point is raised by the summary's full
                // height, (total + 3) × 4, e.g. 24 for three parcels; a picked point is used
                // unchanged.
                Point3d resumenPos = usarCoordSelec
                    ? new Point3d(origenResumen.X, origenResumen.Y + ((total + 3) * 4.0), 0)
                    : origenResumen;

                Table tblResumen = new Table();
                if (!tsId.IsNull) tblResumen.TableStyle = tsId;

                // Title, headers, one row per parcel, then the totals row.
                tblResumen.SetSize(total + 3, 5);
                tblResumen.Position = resumenPos;
                tblResumen.Layer = Resources.ResourceStrings.GQ();
                tblResumen.ColorIndex = 7;

                tblResumen.Cells[0, 0].TextString = Resources.ResourceStrings.jc();
                tblResumen.Cells[1, 0].TextString = prefLado;
                tblResumen.Cells[1, 1].TextString = Resources.ResourceStrings.jD();
                tblResumen.Cells[1, 2].TextString = Resources.ResourceStrings.jd();
                tblResumen.Cells[1, 3].TextString = Resources.ResourceStrings.jE();
                tblResumen.Cells[1, 4].TextString = Resources.ResourceStrings.je();

                for (int i = 0; i < total; i++)
                {
                    var res = resultados[i];
                    int row = i + 2;
                    // Guarded so a zero total gives 0 instead of dividing by zero; areas 300 and
                    // 100 give 75 and 25.
                    double pct = areaTotal > 1e-9 ? (res.Area * 100.0 / areaTotal) : 0.0;
                    // Numbered by position in resultados, which can differ from the Index in that
                    // parcel's own title after a skipped parcel.
                    tblResumen.Cells[row, 0].TextString = (i + 1).ToString(CultureInfo.InvariantCulture);
                    tblResumen.Cells[row, 1].TextString = res.Length.ToString(fmtDist, CultureInfo.InvariantCulture);
                    tblResumen.Cells[row, 2].TextString = res.Area.ToString(Resources.ResourceStrings.jF(), CultureInfo.InvariantCulture);
                    // Square metres divided by 10000, so 25000 m² gives 2.5 ha.
                    tblResumen.Cells[row, 3].TextString = (res.Area / 10000.0).ToString(Resources.ResourceStrings.jf(), CultureInfo.InvariantCulture);
                    tblResumen.Cells[row, 4].TextString = pct.ToString(Resources.ResourceStrings.jF(), CultureInfo.InvariantCulture);
                }

                // The perimeter cell of the totals row stays empty.
                int totalRow = total + 2;
                tblResumen.Cells[totalRow, 0].TextString = Resources.ResourceStrings.jG();
                tblResumen.Cells[totalRow, 2].TextString = areaTotal.ToString(Resources.ResourceStrings.jF(), CultureInfo.InvariantCulture);
                tblResumen.Cells[totalRow, 3].TextString = (areaTotal / 10000.0).ToString(Resources.ResourceStrings.jf(), CultureInfo.InvariantCulture);
                tblResumen.Cells[totalRow, 4].TextString = Resources.ResourceStrings.jg();

                double[] resWidths = { 15, 20, 15, 15, 15 };
                for (int ci = 0; ci < resWidths.Length; ci++) tblResumen.Columns[ci].Width = resWidths[ci];
                for (int ri = 0; ri < total + 3; ri++)
                {
                    tblResumen.Rows[ri].Height = 4.0;
                    for (int ci = 0; ci < 5; ci++)
                    {
                        if (!tstId.IsNull) tblResumen.Cells[ri, ci].TextStyleId = tstId;
                        tblResumen.Cells[ri, ci].TextHeight = 2.0;
                        tblResumen.Cells[ri, ci].Alignment = CellAlignment.MiddleCenter;
                    }
                }

                tblResumen.GenerateLayout();

                modelSpace.AppendEntity(tblResumen);
                t.AddNewlyCreatedDBObject(tblResumen, true);
                t.Commit();
            }

            ed.Regen();
            App.LotTools.ShowInfo(string.Format(Resources.ResourceStrings.jH(), resultados.Count));
        }


        #region Métodos matemáticos
        /// <summary>
        /// Linear search over every number issued so far; a point matches when X and Y each differ
        /// by under 0.05 (a square tolerance) and the first match wins, otherwise it takes
        /// siguienteId and the counter advances. If parcel 1 numbers its corners 1–4 and parcel 2
        /// shares two of them, those are reused and its other two become 5 and 6.
        /// </summary>
        private static int ObtenerIdGlobal(List<(Point2d coord, int id)> globales, Point2d punto, ref int siguienteId)
        {
            foreach (var entrada in globales)
            {
                var coord = entrada.coord;
                if (Math.Abs(coord.X - punto.X) < 0.05 && Math.Abs(coord.Y - punto.Y) < 0.05)
                    return entrada.id; // Ya existe
            }
            int id = siguienteId;
            siguienteId++;
            globales.Add((punto, id));
            return id; // Nuevo vertice
        }

        /// <summary>
        /// Reads vertex positions only, so arc segments count just by their endpoints. Consecutive
        /// points within 1e-6 are merged and a last point equal to the first is dropped, so a
        /// square drawn with five points yields four.
        /// </summary>
        private static List<Point2d> ObtenerVertices(Polyline polilinea)
        {
            var vertices = new List<Point2d>();
            for (int i = 0; i < polilinea.NumberOfVertices; i++)
            {
                Point2d p = polilinea.GetPoint2dAt(i);
                if (vertices.Count == 0 || vertices[vertices.Count - 1].GetDistanceTo(p) > 1e-6)
                    vertices.Add(p);
            }
            if (vertices.Count > 1 && vertices[0].GetDistanceTo(vertices[vertices.Count - 1]) <= 1e-6)
                vertices.RemoveAt(vertices.Count - 1);
            return vertices;
        }

        /// <summary>
        /// Positive for counterclockwise order, negative for clockwise; a unit square listed
        /// counterclockwise gives 1, an empty list 0.
        /// </summary>
        private static double AreaConSigno(List<Point2d> vertices) // Fórmula de Shoelace
        {
            double area = 0.0;
            int n = vertices.Count;
            for (int i = 0; i < n; i++)
            {
                Point2d p1 = vertices[i];
                Point2d p2 = vertices[(i + 1) % n];
                area += (p1.X * p2.Y - p1.Y * p2.X) / 2.0;
            }
            return area;
        }

        /// <summary>
        /// Uses vectors from the corner to its previous and next neighbours, swapping the
        /// cross-product order by winding so the angle is taken through the interior. Atan2 returns
        /// (-π, π] and non-positive results get 2π added, so the result is in (0, 360] and reflex
        /// corners exceed 180. Counterclockwise square at (1,0), neighbours (0,0) and (1,1): v1 =
        /// (-1,0), v2 = (0,1), cross 1, dot 0, giving 90.
        /// </summary>
        private static double AnguloInterior(Point2d anterior, Point2d actual, Point2d siguiente, bool horario)
        {
            Vector2d v1 = anterior - actual;
            Vector2d v2 = siguiente - actual;
            double cruz = horario
                ? (v1.X * v2.Y - v1.Y * v2.X)
                : (v2.X * v1.Y - v2.Y * v1.X);
            double punto = v1.X * v2.X + v1.Y * v2.Y;
            double angulo = Math.Atan2(cruz, punto);
            if (angulo <= 0.0) angulo += 2.0 * Math.PI;
            return angulo * 180.0 / Math.PI;
        }

        /// <summary>
        /// Floors degrees and minutes and rounds seconds, carrying a rounded 60 upward: 10.99999
        /// gives minutes 59.9994, seconds round to 60, ending as 11, 0, 0.
        /// </summary>
        private static string AGradosMinSeg(double grados)
        {
            int g = (int)Math.Floor(grados);
            double minutosDec = (grados - g) * 60.0;
            int m = (int)Math.Floor(minutosDec);
            int s = (int)Math.Round((minutosDec - m) * 60.0);
            if (s >= 60) { s = 0; m++; }
            if (m >= 60) { m = 0; g++; }
            return string.Format(Resources.ResourceStrings.jh(), g, m, s);
        }

        /// <summary>
        /// When the unit equals JW(), numbers become letters prepended to C(): 1 → A, 26 → Z, 27 →
        /// AA, 28 → AB, since each step subtracts one before the remainder; 0 yields C() alone.
        /// Other units format prefijo and the number through jI().
        /// </summary>
        private static string FormatoNumeroPunto(string unidad, string prefijo, int numero)
        {
            if (unidad.Equals(Resources.ResourceStrings.JW(), StringComparison.OrdinalIgnoreCase))
            {
                int num = numero;
                string letras = Resources.ResourceStrings.C();
                while (num > 0)
                {
                    num--;
                    letras = (char)('A' + num % 26) + letras;
                    num /= 26;
                }
                return letras;
            }
            else return string.Format(Resources.ResourceStrings.jI(), prefijo, numero);
        }
        #endregion Métodos matemáticos

        /// <summary>
        /// Values 1, 3 and 4 get their own format strings and any other value gets jF(), the string
        /// also used for square metres and percentages; jf(), chosen for 4, is also used for
        /// hectares.
        /// </summary>
        private static string FormatoDecimales(object? valor) =>
            App.LotTools.ParseInt(valor, 2) switch
            {
                1 => Resources.ResourceStrings.GG(),
                3 => Resources.ResourceStrings.ji(),
                4 => Resources.ResourceStrings.jf(),
                _ => Resources.ResourceStrings.jF(),
            };

        /// <summary>
        /// Otherwise looks up the named layout and opens its own block table record for write.
        /// </summary>
        private static BlockTableRecord ObtenerEspacio(Database db, Transaction tr, bool enLayout, string nombreLayout)
        {
            if (!enLayout)
                return (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

            ObjectId layoutId = LayoutManager.Current.GetLayoutId(nombreLayout);
            var layout = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
            return (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
        }

        /// <summary>
        /// Returns ObjectId.Null when the style is absent, which callers check before assigning
        /// TableStyle.
        /// </summary>
        private static ObjectId ObtenerEstiloTabla(Database db, Transaction tr, string nombreEstilo)
        {
            var estilos = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForRead);
            if (!estilos.Contains(nombreEstilo))
                return ObjectId.Null;
            return estilos.GetAt(nombreEstilo);
        }

        /// <summary>
        /// Vertices, VertexIndices, SegmentLengths and VertexAngles are parallel lists; entry i
        /// describes corner i and the side leaving it.
        /// </summary>
        private sealed class PolygonRecord
        {
            public int Index { get; set; }
            public double Area { get; set; }
            public double Length { get; set; }
            public List<Point2d> Vertices { get; set; } = new List<Point2d>();
            public List<int> VertexIndices { get; set; } = new List<int>();
            public List<double> SegmentLengths { get; set; } = new List<double>();
            public List<double> VertexAngles { get; set; } = new List<double>();
        }
    }
}
