using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadTools;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Textos = Resources.ResourceStrings;

namespace App
{
    /// <summary>
    /// Georreferenciación del dibujo en coordenadas UTM (WGS84): selección del área
    /// de trabajo y exportación / importación de KML, KMZ, Shapefile, DXF, GeoJSON,
    /// GPX y CSV, además de un ráster de teselas para el área.
    /// </summary>
    public static partial class GeoExporter
    {
        public const string EarthRegionName = "CYLAVEL_EARTH_REGION";

        #region UTM / Georreferenciación

        /// <summary>Semieje mayor y excentricidad al cuadrado del elipsoide WGS84.</summary>
        private const double UTMSemiejeMayor = 6378137.0;
        private const double UTMEsferoEjeCuadrado = 0.0066943799901413165;

        /// <summary>Teselas Web Mercator: circunferencia ecuatorial y su mitad (m).</summary>
        private const double MercatorCircunferencia = 40075016.68557849;
        /// <summary>
        /// Both values follow from the WGS84 semi-major axis: 2π·6378137 and π·6378137. Adding the
        /// half circumference shifts Mercator x and y so that tile indexes count from 0 at the west
        /// edge and at the north edge of the world grid.
        /// </summary>
        private const double MercatorSemicircunferencia = 20037508.342789244;

        /// <summary>
        /// Inverse transverse Mercator: removes the false offsets, finds the footpoint latitude
        /// from the northing through the meridian-arc series, then applies latitude and longitude
        /// corrections in powers of dn. The result is (latitude, longitude) in degrees, so writers
        /// of lon,lat formats swap the items. Worked case: zone 30, easting 500000, northing 0,
        /// north gives sx = sy = 0, md = 0, fp = 0, dn = 0, hence latitude 0 and longitude equal to
        /// the central meridian, −3°.
        /// </summary>
        public static (double latitudGrados, double longitudGrados) UtmToLatLon(
            double easting,
            double northing,
            int huso,
            bool sur)
        {
            // exC2 is the first eccentricity squared e²; sqC2 is the second eccentricity squared
            // e′² = e²/(1−e²), which the c1 terms and the 9·sqC2 and 252·sqC2 terms need.
            double exC2 = GeoExporter.UTMEsferoEjeCuadrado;
            double sqC2 = exC2 / (1.0 - exC2);
            // Utilities.Clamp bounds the zone to 1–60, so an out-of-range zone still yields a
            // central meridian on the globe instead of a meaningless angle.
            huso = Utilities.Clamp(huso, 1, 60);
            // 500000 is the UTM false easting and 10,000,000 the southern false northing; removing
            // them gives offsets from the central meridian and from the equator.
            double sx = easting - 500000.0;
            double sy = sur ? northing - 10000000.0 : northing;
            // Central meridian in radians: zone·6 − 183 degrees. Zone 1 gives −177°, zone 30 gives
            // −3°, zone 60 gives 177°.
            double lam0 = ((huso - 1) * 6.0 - 180.0 + 3.0) * Math.PI / 180.0;
            const double k0 = 0.9996;
            // Rectifying latitude μ: the northing is first divided by the central scale factor k0
            // = 0.9996 to undo the UTM scale, then by a·(1 − e²/4 − 3e⁴/64 − 5e⁶/256), the
            // meridian-arc length per radian.
            double md = sy / k0 / (GeoExporter.UTMSemiejeMayor * (1.0 - exC2 / 4.0 - 3 * exC2 * exC2 / 64.0 - 5 * Math.Pow(exC2, 3) / 256.0));
            // n here is e1 = (1 − √(1−e²)) / (1 + √(1−e²)), the small parameter of the footpoint
            // series below.
            double n = (1.0 - Math.Sqrt(1.0 - exC2)) / (1.0 + Math.Sqrt(1.0 - exC2));
            // fp is the footpoint latitude, the latitude on the central meridian whose arc length
            // equals the scaled northing, obtained from μ by the sin 2μ to sin 8μ series.
            double fp = md + (3 * n / 2 - 27 * Math.Pow(n, 3) / 32) * Math.Sin(2 * md)
                + (21 * n * n / 16 - 55 * Math.Pow(n, 4) / 32) * Math.Sin(4 * md)
                + (151 * Math.Pow(n, 3) / 96) * Math.Sin(6 * md)
                + (1097 * Math.Pow(n, 4) / 512) * Math.Sin(8 * md);
            // Despite the names, phi1 holds sin(fp), tn holds cos(fp) and cl1 holds tan(fp); c1 =
            // e′²·cos², cl2 = tan², N1 is the prime-vertical radius and R1 the meridian radius of
            // curvature, both at the footpoint.
            double phi1 = Math.Sin(fp);
            double tn = Math.Cos(fp);
            double cl1 = Math.Tan(fp);
            double c1 = sqC2 * tn * tn;
            double cl2 = cl1 * cl1;
            double N1 = GeoExporter.UTMSemiejeMayor / Math.Sqrt(1.0 - exC2 * phi1 * phi1);
            double R1 = GeoExporter.UTMSemiejeMayor * (1.0 - exC2) / Math.Pow(1.0 - exC2 * phi1 * phi1, 1.5);
            // dn is the easting offset divided by N1·k0; the corrections below are truncated
            // series in dn, so accuracy falls off with distance from the central meridian.
            double dn = sx / (N1 * k0);
            double phi = fp - N1 * cl1 / R1 * (dn * dn / 2.0
                 - (5.0 + 3.0 * cl2 + 10.0 * c1 - 4.0 * c1 * c1 - 9.0 * sqC2) * Math.Pow(dn, 4) / 24.0
                 + (61.0 + 90.0 * cl2 + 298.0 * c1 + 45.0 * cl2 * cl2 - 252.0 * sqC2 - 3.0 * c1 * c1) * Math.Pow(dn, 6) / 720.0);
            // Dividing the easting series by cos(fp) turns a distance along the parallel into a
            // longitude difference, which is added to the central meridian.
            double lam = lam0 + (dn - (1.0 + 2.0 * cl2 + c1) * Math.Pow(dn, 3) / 6.0
                 + (5.0 - 2.0 * c1 + 28.0 * cl2 - 3.0 * c1 * c1 + 8.0 * sqC2 + 24.0 * cl2 * cl2) * Math.Pow(dn, 5) / 120.0) / tn;
            // Radians back to degrees; the order of the tuple (latitude first) matters to every
            // caller that builds lon,lat output.
            return (phi * 180.0 / Math.PI, lam * 180.0 / Math.PI);
        }

        /// <summary>
        /// Lat/lon WGS84 -> UTM en el huso indicado.
        /// </summary>
        public static (double easting, double northing) LatLonToUtm(
            double latitudGrados,
            double longitudGrados,
            int huso,
            bool sur)
        {
            // Same e² and e′² as the inverse, so a point converted one way and back lands on the
            // same drawing coordinates within the series error.
            double exC2 = GeoExporter.UTMEsferoEjeCuadrado;
            double sqC2 = exC2 / (1.0 - exC2);
            // The zone is bounded to 1–60 and the central meridian is computed with the same
            // formula as in UtmToLatLon; a longitude far outside the zone is still projected into
            // it, only with growing distortion.
            huso = Utilities.Clamp(huso, 1, 60);
            double phi = latitudGrados * Math.PI / 180.0;
            double lam = longitudGrados * Math.PI / 180.0;
            double lam0 = ((huso - 1) * 6.0 - 180.0 + 3.0) * Math.PI / 180.0;
            double phi1 = Math.Sin(phi);
            double tn = Math.Cos(phi);
            double cl1 = Math.Tan(phi);
            double N1 = GeoExporter.UTMSemiejeMayor / Math.Sqrt(1.0 - exC2 * phi1 * phi1);
            double c1 = sqC2 * tn * tn;
            double cl2 = cl1 * cl1;
            // a1 is A = cos φ · (λ − λ0), the longitude offset scaled by the cosine of latitude;
            // the easting and northing series are in powers of it.
            double a1 = tn * (lam - lam0);
            // md is the meridian-arc length from the equator to φ, the series in φ, sin 2φ, sin 4φ
            // and sin 6φ with WGS84 coefficients.
            double md = GeoExporter.UTMSemiejeMayor * ((1.0 - exC2 / 4.0 - 3 * exC2 * exC2 / 64.0 - 5 * Math.Pow(exC2, 3) / 256.0) * phi
                 - (3 * exC2 / 8 + 3 * exC2 * exC2 / 32 + 45 * Math.Pow(exC2, 3) / 1024) * Math.Sin(2 * phi)
                 + (15 * exC2 * exC2 / 256 + 45 * Math.Pow(exC2, 3) / 1024) * Math.Sin(4 * phi)
                 - (35 * Math.Pow(exC2, 3) / 3072) * Math.Sin(6 * phi));
            const double k0 = 0.9996;
            // Easting = k0·N·(A + … ) plus the 500000 false easting. Worked case: latitude 0,
            // longitude −3, zone 30 gives a1 = 0, so X = 500000.
            double X = k0 * N1 * (a1 + (1.0 - cl2 + c1) * Math.Pow(a1, 3) / 6.0
                 + (5.0 - 18.0 * cl2 + cl2 * cl2 + 72.0 * c1 - 58.0 * sqC2) * Math.Pow(a1, 5) / 120.0) + 500000.0;
            // Northing = k0·(meridian arc + N·tanφ·series); at latitude 0 both md and tan φ are 0,
            // so Y = 0 before the hemisphere offset.
            double Y = k0 * (md + N1 * cl1 * (a1 * a1 / 2.0
                 + (5.0 - cl2 + 9.0 * c1 + 4.0 * c1 * c1) * Math.Pow(a1, 4) / 24.0
                 + (61.0 - 58.0 * cl2 + cl2 * cl2 + 600.0 * c1 - 330.0 * sqC2) * Math.Pow(a1, 6) / 720.0));
            // The flag, not the sign of the latitude, decides the offset: with sur true a point at
            // latitude −0.0001° gives about −11 m, raised to roughly 9,999,989.
            if (sur) Y += 10000000.0;
            return (X, Y);
        }

        #endregion

        #region Seleccion de plano

        /// <summary>
        /// Pide al usuario una ventana en el espacio modelo, la marca con un contorno
        /// y selecciona dentro de ella polilíneas, curvas, textos, puntos y bloques.
        /// </summary>
        public static bool PickWindowEntities(int huso, bool sur, bool cruce, out ViewportSpec resultado, out string mensaje)
        {
            // The out values are set first so every early return leaves a null result and a
            // message the caller can show.
            resultado = null;
            mensaje = Textos.Empty();
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            // Without an active document the method fails before prompting the user.
            if (doc == null) { mensaje = Textos.NoActiveDocument(); return false; }
            Editor ed = doc.Editor;
            Database db = doc.Database;
            try
            {
                LabelTools.FocusAutoCad();
                // The document lock spans the prompts, the frame drawing and the selection because
                // the frame is written to the database while the user interacts.
                using (doc.LockDocument())
                {
                    LayoutManager presentaciones = LayoutManager.Current;
                    // Switching to the model layout makes the picked points and the window
                    // selection operate in model space, where the UTM geometry lives.
                    if (!presentaciones.CurrentLayout.Equals(Textos.ModelLayoutName(), StringComparison.OrdinalIgnoreCase))
                        presentaciones.CurrentLayout = Textos.ModelLayoutName();

                    // The first point is a plain point prompt; the second is a corner prompt
                    // anchored at it, so the user sees a dashed rubber-band rectangle. Escaping
                    // either prompt ends with SelectionCancelled.
                    PromptPointResult primera = ed.GetPoint(new PromptPointOptions(Textos.FirstCornerPrompt()));
                    if (primera.Status != PromptStatus.OK) { mensaje = Textos.SelectionCancelled(); return false; }
                    PromptPointResult segunda = ed.GetCorner(new PromptCornerOptions(Textos.OppositeCornerPrompt(), primera.Value) { UseDashedLine = true });
                    if (segunda.Status != PromptStatus.OK) { mensaje = Textos.SelectionCancelled(); return false; }

                    // Corners are normalised so the window is the same whichever diagonal the user
                    // picked.
                    double xMin = Math.Min(primera.Value.X, segunda.Value.X);
                    double yMin = Math.Min(primera.Value.Y, segunda.Value.Y);
                    double xMax = Math.Max(primera.Value.X, segunda.Value.X);
                    double yMax = Math.Max(primera.Value.Y, segunda.Value.Y);
                    // A window thinner than 0.0001 units on either side, such as two clicks on the
                    // same point, is rejected before any frame is drawn.
                    if (xMax - xMin < 0.0001 || yMax - yMin < 0.0001) { mensaje = Textos.WindowTooSmall(); return false; }

                    Point3d esquina1 = new Point3d(xMin, yMin, 0.0);
                    Point3d esquina2 = new Point3d(xMax, yMax, 0.0);
                    // The frame is drawn before selecting; since it lies on the frame layer, the
                    // filter in the loop below keeps it out of the selection even in crossing
                    // mode.
                    DrawSelectionFrame(db, xMin, yMin, xMax, yMax);

                    // With cruce true anything touching the window is selected; with false only
                    // objects fully inside it.
                    PromptSelectionResult seleccion = cruce ? ed.SelectCrossingWindow(esquina1, esquina2) : ed.SelectWindow(esquina1, esquina2);
                    var ids = new List<ObjectId>();
                    int polilineas = 0, curvas = 0, otros = 0;
                    // A selection that finds nothing is not an error here: the method goes on with
                    // an empty id list and still returns true with zero counts.
                    if (seleccion.Status == PromptStatus.OK && seleccion.Value != null)
                    {
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            foreach (ObjectId id in seleccion.Value.GetObjectIds())
                            {
                                Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                                // Erased objects and anything on the frame or auxiliary layers are
                                // skipped, so markers drawn by this class never become export
                                // data.
                                if (ent == null || ent.IsErased
                                    || ent.Layer.Equals(Textos.FrameLayerName(), StringComparison.OrdinalIgnoreCase)
                                    || ent.Layer.Equals(Textos.AuxiliaryLayerName(), StringComparison.OrdinalIgnoreCase))
                                    continue;

                                // Entities fall into three classes, counted separately: polylines
                                // of the three kinds, simple curves (line, arc, circle, spline),
                                // and point-like objects (text, mtext, point, block reference).
                                // Any other entity type is left out of the id list entirely.
                                if (ent is Polyline || ent is Polyline2d || ent is Polyline3d) { ids.Add(id); polilineas++; }
                                else if (ent is Line || ent is Arc || ent is Circle || ent is Spline) { ids.Add(id); curvas++; }
                                else if (ent is DBText || ent is MText || ent is DBPoint || ent is BlockReference) { ids.Add(id); otros++; }
                            }
                            tr.Commit();
                        }
                    }

                    // The window centre is converted with the caller's zone and hemisphere,
                    // assuming the drawing coordinates are UTM in that zone.
                    var centro = UtmToLatLon((xMin + xMax) / 2.0, (yMin + yMax) / 2.0, huso, sur);
                    string hemisferio = sur ? Textos.SouthHemisphere() : Textos.NorthHemisphere();
                    string resumen = string.Format(Textos.WindowSummaryFormat(), xMax - xMin, yMax - yMin, huso, hemisferio, centro.latitudGrados, centro.longitudGrados)
                        + string.Format(Textos.SelectionCountsFormat(), ids.Count, polilineas, curvas, otros);
                    // ViewportSpec fields carry this result as they stand: Columns, Rows and
                    // Spacing hold the polyline, curve and other counts, Width and Height hold the
                    // centre latitude and longitude, and Label holds the summary text.
                    resultado = new ViewportSpec
                    {
                        MinCorner = esquina1,
                        MaxCorner = esquina2,
                        Handles = ids,
                        Columns = polilineas,
                        Rows = curvas,
                        Spacing = otros,
                        Width = centro.latitudGrados,
                        Height = centro.longitudGrados,
                        Label = resumen
                    };
                    // Setting the implied selection leaves the accepted objects selected in the
                    // editor; UpdateScreen shows that together with the new frame.
                    ed.SetImpliedSelection(ids.ToArray());
                    ed.UpdateScreen();
                    mensaje = resumen;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes a prefixed message; the using blocks still release the
                // lock and the transaction.
                mensaje = Textos.PickWindowErrorPrefix() + ex.Message;
                return false;
            }
        }

        /// <summary>Sustituye el contorno de selección anterior por uno nuevo con la ventana indicada.</summary>
        private static void DrawSelectionFrame(Database db, double xMin, double yMin, double xMax, double yMax)
        {
            // Erasing the old frame and adding the new one in one transaction keeps at most one
            // frame visible after the commit. Every model-space entity on the frame layer is
            // erased, not only polylines this method drew.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // EnsureLayer adds the frame layer with colour index 4 if it does not exist yet;
                // an existing layer keeps its colour.
                EnsureLayer(db, tr, Textos.FrameLayerName(), 4);
                BlockTableRecord espacioModelo = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                foreach (ObjectId id in espacioModelo)
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent != null && !ent.IsErased && ent.Layer.Equals(Textos.FrameLayerName(), StringComparison.OrdinalIgnoreCase))
                    {
                        // Entities are opened for read while scanning and upgraded only when they
                        // match, which keeps the scan cheap on large drawings.
                        ent.UpgradeOpen();
                        ent.Erase();
                    }
                }

                // Closed four-vertex lightweight polyline at elevation 0, counterclockwise from
                // the lower-left corner, with explicit colour 4 and zero width.
                Polyline marco = new Polyline(4) { Closed = true };
                marco.Layer = Textos.FrameLayerName();
                marco.ColorIndex = 4;
                marco.ConstantWidth = 0.0;
                marco.AddVertexAt(0, new Point2d(xMin, yMin), 0.0, 0.0, 0.0);
                marco.AddVertexAt(1, new Point2d(xMax, yMin), 0.0, 0.0, 0.0);
                marco.AddVertexAt(2, new Point2d(xMax, yMax), 0.0, 0.0, 0.0);
                marco.AddVertexAt(3, new Point2d(xMin, yMax), 0.0, 0.0, 0.0);
                espacioModelo.AppendEntity(marco);
                // A new object must be registered with the transaction after AppendEntity, or it
                // would not be committed.
                tr.AddNewlyCreatedDBObject(marco, true);
                tr.Commit();
            }
        }

        /// <summary>
        /// Erases every model-space entity on the frame layer in its own transaction; used before
        /// an object selection and, through ClearBoundaryAndRegen, after exports.
        /// </summary>
        private static void EraseSelectionFrame(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord espacioModelo = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                foreach (ObjectId id in espacioModelo)
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent != null && !ent.IsErased && ent.Layer.Equals(Textos.FrameLayerName(), StringComparison.OrdinalIgnoreCase))
                    {
                        ent.UpgradeOpen();
                        ent.Erase();
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Removes the frame and regenerates the view. Exceptions are swallowed, so an export whose
        /// file is already written still reports success if this cleanup fails.
        /// </summary>
        public static void ClearBoundaryAndRegen()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                // The lock is needed because the erase writes to the database from outside a
                // command context.
                using (doc.LockDocument())
                {
                    EraseSelectionFrame(doc.Database);
                    doc.Editor.Regen();
                }
            }
            catch { }
        }

        /// <summary>Amplía la ventana en el porcentaje indicado (0-100) de su ancho y alto, con un mínimo de 2 unidades.</summary>
        public static (Point3d, Point3d) ExpandExtents(Point3d esquina1, Point3d esquina2, double margenPorcentaje)
        {
            // Corners are normalised first, so the result is the same whichever corner is passed
            // first.
            double xMin = Math.Min(esquina1.X, esquina2.X);
            double yMin = Math.Min(esquina1.Y, esquina2.Y);
            double xMax = Math.Max(esquina1.X, esquina2.X);
            double yMax = Math.Max(esquina1.Y, esquina2.Y);
            // Each side counts as at least 2 units, so a degenerate window still gets a margin: a
            // point window with 10% grows by 0.2 units each way.
            double ancho = Math.Max(2.0, xMax - xMin);
            double alto = Math.Max(2.0, yMax - yMin);
            // The percentage is bounded to 0–100 by Utilities.Clamp. Worked case: a 100 × 50
            // window with 10% becomes 120 × 60, moving the corners by 10 in x and 5 in y.
            double factor = Utilities.Clamp(margenPorcentaje, 0.0, 100.0) / 100.0;
            double margenX = ancho * factor;
            double margenY = alto * factor;
            return (new Point3d(xMin - margenX, yMin - margenY, 0.0), new Point3d(xMax + margenX, yMax + margenY, 0.0));
        }

        /// <summary>
        /// Selección libre de objetos: el área de trabajo es la extensión conjunta de
        /// lo seleccionado (al menos 20 unidades por lado si es casi nula).
        /// </summary>
        public static bool SelectObjectsExtents(int huso, bool sur, out ViewportSpec resultado, out string mensaje)
        {
            resultado = null;
            mensaje = Textos.Empty();
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { mensaje = Textos.NoActiveDocument(); return false; }
            Editor ed = doc.Editor;
            Database db = doc.Database;
            try
            {
                LabelTools.FocusAutoCad();
                using (doc.LockDocument())
                {
                    LayoutManager presentaciones = LayoutManager.Current;
                    if (!presentaciones.CurrentLayout.Equals(Textos.ModelLayoutName(), StringComparison.OrdinalIgnoreCase))
                        presentaciones.CurrentLayout = Textos.ModelLayoutName();

                    // A general selection prompt; cancel, an empty set or a null value all end
                    // with NothingSelected.
                    PromptSelectionResult seleccion = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = Textos.SelectObjectsPrompt() });
                    if (seleccion.Status != PromptStatus.OK || seleccion.Value == null || seleccion.Value.Count == 0)
                    {
                        mensaje = Textos.NothingSelected();
                        return false;
                    }

                    // The previous frame is erased and no new one is drawn here; the result marks
                    // the frame with Frame = ToggleState.On instead.
                    EraseSelectionFrame(db);
                    var ids = new List<ObjectId>();
                    int polilineas = 0, curvas = 0, otros = 0;
                    // Extents start inverted (max at MaxValue, min at MinValue) so the first
                    // accepted entity replaces them; hayExtension records that at least one entity
                    // contributed.
                    double xMin = double.MaxValue, yMin = double.MaxValue;
                    double xMax = double.MinValue, yMax = double.MinValue;
                    bool hayExtension = false;

                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in seleccion.Value.GetObjectIds())
                        {
                            Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            // The same layer filter as the window pick keeps the frame and
                            // auxiliary geometry out of the extents.
                            if (ent == null || ent.IsErased
                                || ent.Layer.Equals(Textos.FrameLayerName(), StringComparison.OrdinalIgnoreCase)
                                || ent.Layer.Equals(Textos.AuxiliaryLayerName(), StringComparison.OrdinalIgnoreCase))
                                continue;

                            // Classification matches PickWindowEntities; only accepted entities
                            // take part in the extents.
                            bool aceptada = true;
                            if (ent is Polyline || ent is Polyline2d || ent is Polyline3d) { ids.Add(id); polilineas++; }
                            else if (ent is Line || ent is Arc || ent is Circle || ent is Spline) { ids.Add(id); curvas++; }
                            else if (ent is DBText || ent is MText || ent is DBPoint || ent is BlockReference) { ids.Add(id); otros++; }
                            else aceptada = false;

                            if (!aceptada) continue;
                            try
                            {
                                // GeometricExtents can throw for some entities; a DBPoint then
                                // contributes its position, while any other entity that throws
                                // stays in the id list but adds nothing to the extents.
                                Extents3d ext = ent.GeometricExtents;
                                if (ext.MinPoint.X < xMin) xMin = ext.MinPoint.X;
                                if (ext.MinPoint.Y < yMin) yMin = ext.MinPoint.Y;
                                if (ext.MaxPoint.X > xMax) xMax = ext.MaxPoint.X;
                                if (ext.MaxPoint.Y > yMax) yMax = ext.MaxPoint.Y;
                                hayExtension = true;
                            }
                            catch
                            {
                                if (ent is DBPoint punto)
                                {
                                    xMin = Math.Min(xMin, punto.Position.X);
                                    yMin = Math.Min(yMin, punto.Position.Y);
                                    xMax = Math.Max(xMax, punto.Position.X);
                                    yMax = Math.Max(yMax, punto.Position.Y);
                                    hayExtension = true;
                                }
                            }
                        }
                        tr.Commit();
                    }

                    // Nothing accepted, or accepted entities without any extents, ends with
                    // NoValidObjects.
                    if (ids.Count == 0 || !hayExtension) { mensaje = Textos.NoValidObjects(); return false; }
                    // A side shorter than 2 units is replaced by a 20-unit side centred on it.
                    // Worked case: one point at (1000, 2000) gives x 990–1010 and y 1990–2010.
                    if (xMax - xMin < 2.0)
                    {
                        double cx = (xMin + xMax) / 2.0;
                        xMin = cx - 10.0;
                        xMax = cx + 10.0;
                    }
                    if (yMax - yMin < 2.0)
                    {
                        double cy = (yMin + yMax) / 2.0;
                        yMin = cy - 10.0;
                        yMax = cy + 10.0;
                    }

                    Point3d esquina1 = new Point3d(xMin, yMin, 0.0);
                    Point3d esquina2 = new Point3d(xMax, yMax, 0.0);
                    // The centre is converted with the caller's zone and hemisphere for the
                    // summary and for the Width/Height fields.
                    var centro = UtmToLatLon((xMin + xMax) / 2.0, (yMin + yMax) / 2.0, huso, sur);
                    string hemisferio = sur ? Textos.SouthHemisphere() : Textos.NorthHemisphere();
                    string resumen = string.Format(Textos.ObjectCountsFormat(), ids.Count, polilineas, curvas, otros)
                        + string.Format(Textos.ExtentsSummaryFormat(), xMax - xMin, yMax - yMin, huso, hemisferio, centro.latitudGrados, centro.longitudGrados);
                    // The fields follow the same meaning as in PickWindowEntities: counts in
                    // Columns, Rows and Spacing, centre latitude and longitude in Width and
                    // Height.
                    resultado = new ViewportSpec
                    {
                        Frame = ToggleState.On,
                        MinCorner = esquina1,
                        MaxCorner = esquina2,
                        Handles = ids,
                        Columns = polilineas,
                        Rows = curvas,
                        Spacing = otros,
                        Width = centro.latitudGrados,
                        Height = centro.longitudGrados,
                        Label = resumen
                    };
                    ed.SetImpliedSelection(ids.ToArray());
                    ed.UpdateScreen();
                    mensaje = resumen;
                    return true;
                }
            }
            catch (Exception ex)
            {
                mensaje = Textos.SelectObjectsErrorPrefix() + ex.Message;
                return false;
            }
        }

        #endregion

        #region KML / KMZ

        /// <summary>
        /// Exporta las entidades del área de trabajo a KML, agrupadas por capa, con la
        /// vista inicial centrada en el área. Opcionalmente lo abre en el visor.
        /// </summary>
        public static bool ExportDrawingToFile(SheetOptions opciones, string rutaDestinoOpcional, out string ruta, out string mensaje)
        {
            ruta = Textos.Empty();
            mensaje = Textos.Empty();
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { mensaje = Textos.NoActiveDocument(); return false; }
            // An empty entity list is allowed only when IsLocked is set, which produces a KML
            // holding just the window frame.
            if ((opciones.Entities == null || opciones.Entities.Count == 0) && !opciones.IsLocked)
            {
                mensaje = Textos.NoEntitiesToExport();
                return false;
            }

            try
            {
                // The title, or a default name when blank, goes through SanitizeFileName before
                // being used in a file name.
                string nombre = SanitizeFileName(string.IsNullOrWhiteSpace(opciones.Title) ? Textos.DefaultExportName() : opciones.Title);
                // An explicit destination is used as given; ExportArchive relies on this to write
                // to a temporary file.
                if (!string.IsNullOrWhiteSpace(rutaDestinoOpcional))
                {
                    ruta = rutaDestinoOpcional;
                }
                else
                {
                    // The default folder sits under the user's Documents folder
                    // (SpecialFolder.Personal) and is created when missing; the file name comes
                    // from KmlFileNameFormat with the sanitised title and the current time.
                    string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Textos.ExportFolderName());
                    Directory.CreateDirectory(carpeta);
                    ruta = Path.Combine(carpeta, string.Format(Textos.KmlFileNameFormat(), nombre, DateTime.Now));
                }

                // Origin and Extent hold the window's minimum and maximum corners; Priority is the
                // UTM zone and IsVisible the southern-hemisphere flag used for every conversion
                // below.
                double xMin = opciones.Origin.X;
                double yMin = opciones.Origin.Y;
                double xMax = opciones.Extent.X;
                double yMax = opciones.Extent.Y;
                int huso = opciones.Priority;
                bool sur = opciones.IsVisible;
                var centro = UtmToLatLon((xMin + xMax) / 2.0, (yMin + yMax) / 2.0, huso, sur);
                // Camera range for the LookAt view: 2.4 times the longer window side, counted as
                // at least 80, then bounded to 150–250000 by Clamp. A 1000 × 600 window gives
                // 2400, a 30 × 20 one gives 192, a 150 km one is cut to 250000.
                double rango = Utilities.Clamp(Math.Max(80.0, Math.Max(xMax - xMin, yMax - yMin)) * 2.4, 150.0, 250000.0);

                // Placemarks grouped by layer name, compared case-insensitively. Each point pair
                // is (latitude, longitude) as UtmToLatLon returns it; WriteKml swaps them when
                // writing.
                var porCapa = new Dictionary<string, List<(string Nombre, string Color, bool Cerrado, List<(double, double)> Puntos, bool EsPunto)>>(StringComparer.OrdinalIgnoreCase);

                // Empty point lists are dropped silently, and a layer's group is created on first
                // use.
                void Agregar(string capaDestino, string descripcion, string color, bool cerrado, List<(double, double)> pts, bool esPunto)
                {
                    if (pts.Count == 0) return;
                    if (!porCapa.TryGetValue(capaDestino, out var lista))
                    {
                        lista = new List<(string, string, bool, List<(double, double)>, bool)>();
                        porCapa[capaDestino] = lista;
                    }
                    lista.Add((descripcion, color, cerrado, pts, esPunto));
                }

                // With IsLocked and a non-degenerate window the frame is emitted as a closed
                // geographic ring of five points, the first corner repeated, in its own folder.
                if (opciones.IsLocked && xMax - xMin > 0.0001 && yMax - yMin > 0.0001)
                {
                    var marco = new List<(double, double)>
                    {
                        UtmToLatLon(xMin, yMin, huso, sur),
                        UtmToLatLon(xMax, yMin, huso, sur),
                        UtmToLatLon(xMax, yMax, huso, sur),
                        UtmToLatLon(xMin, yMax, huso, sur),
                        UtmToLatLon(xMin, yMin, huso, sur)
                    };
                    Agregar(Textos.FrameFolderName(), Textos.FrameDescriptionPrefix() + opciones.Description + Textos.DescriptionSuffix(), Textos.DefaultKmlColor(), true, marco, false);
                }

                // exportadas counts entities written, not placemarks; the frame is not counted.
                int exportadas = 0;
                Database db = doc.Database;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The layer table is read once for resolving ByLayer colours in GetKmlColor.
                    LayerTable capas = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    IEnumerable<ObjectId> entidades = opciones.Entities ?? Enumerable.Empty<ObjectId>();
                    foreach (ObjectId id in entidades)
                    {
                        // Ids can be null or erased since the selection was made; those are
                        // skipped without error.
                        if (id.IsNull || id.IsErased) continue;
                        Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null || ent.IsErased) continue;

                        // A blank layer name is replaced by the Zero resource string so every
                        // placemark has a folder key.
                        string capa = string.IsNullOrWhiteSpace(ent.Layer) ? Textos.Zero() : ent.Layer;
                        string color = GetKmlColor(ent, capas, tr);

                        // Lightweight polylines go through GetPolylinePoints, which densifies
                        // bulged segments; fewer than two resulting points skips the entity.
                        if (ent is Polyline pl)
                        {
                            List<(double, double)> pts = GetPolylinePoints(pl, huso, sur);
                            if (pts.Count < 2) continue;
                            // A polyline counts as closed when its Closed flag is set, or when at
                            // least three points exist and its start and end lie within 0.0001
                            // units.
                            bool cerrada = pl.Closed || (pts.Count >= 3 && pl.StartPoint.DistanceTo(pl.EndPoint) < 0.0001);
                            // For closed shapes the first geographic point is appended unless the
                            // last already equals it, so the KML ring closes.
                            if (cerrada)
                            {
                                var primero = pts[0];
                                var ultimo = pts[pts.Count - 1];
                                if (primero.Item1 != ultimo.Item1 || primero.Item2 != ultimo.Item2) pts.Add(pts[0]);
                            }
                            // Closed polylines describe their area, open ones their length, both
                            // in drawing units.
                            string descripcion = cerrada
                                ? string.Format(Textos.ClosedPolylineDescriptionFormat(), capa, pl.Area)
                                : string.Format(Textos.OpenPolylineDescriptionFormat(), capa, pl.Length);
                            Agregar(capa, descripcion, color, cerrada, pts, false);
                            exportadas++;
                        }
                        else if (ent is Polyline2d pl2d)
                        {
                            // Old-style 2D polylines contribute only their vertex positions;
                            // bulges are not densified here, and the ring is closed only when the
                            // Closed flag is set.
                            var pts = new List<(double, double)>();
                            foreach (ObjectId idVertice in pl2d)
                            {
                                if (tr.GetObject(idVertice, OpenMode.ForRead) is Vertex2d vertice)
                                    pts.Add(UtmToLatLon(vertice.Position.X, vertice.Position.Y, huso, sur));
                            }
                            if (pts.Count < 2) continue;
                            if (pl2d.Closed)
                            {
                                var primero = pts[0];
                                var ultimo = pts[pts.Count - 1];
                                if (primero.Item1 != ultimo.Item1 || primero.Item2 != ultimo.Item2) pts.Add(pts[0]);
                            }
                            Agregar(capa, Textos.Polyline2dDescriptionPrefix() + capa + Textos.DescriptionSuffix(), color, pl2d.Closed, pts, false);
                            exportadas++;
                        }
                        else if (ent is Polyline3d pl3d)
                        {
                            // 3D polylines are projected to their X and Y; elevations are dropped.
                            var pts = new List<(double, double)>();
                            foreach (ObjectId idVertice in pl3d)
                            {
                                if (tr.GetObject(idVertice, OpenMode.ForRead) is PolylineVertex3d vertice)
                                    pts.Add(UtmToLatLon(vertice.Position.X, vertice.Position.Y, huso, sur));
                            }
                            if (pts.Count < 2) continue;
                            if (pl3d.Closed)
                            {
                                var primero = pts[0];
                                var ultimo = pts[pts.Count - 1];
                                if (primero.Item1 != ultimo.Item1 || primero.Item2 != ultimo.Item2) pts.Add(pts[0]);
                            }
                            Agregar(capa, Textos.Polyline3dDescriptionPrefix() + capa + Textos.DescriptionSuffix(), color, pl3d.Closed, pts, false);
                            exportadas++;
                        }
                        else if (ent is Line linea)
                        {
                            var pts = new List<(double, double)>
                            {
                                UtmToLatLon(linea.StartPoint.X, linea.StartPoint.Y, huso, sur),
                                UtmToLatLon(linea.EndPoint.X, linea.EndPoint.Y, huso, sur)
                            };
                            Agregar(capa, string.Format(Textos.LineDescriptionFormat(), capa, linea.Length), color, false, pts, false);
                            exportadas++;
                        }
                        else if (ent is Circle circulo)
                        {
                            // A circle becomes 37 points at 10° steps, the last at 2π returning to
                            // the start, and is written as a closed shape.
                            var pts = new List<(double, double)>();
                            for (int i = 0; i <= 36; i++)
                            {
                                double angulo = 2.0 * Math.PI * i / 36.0;
                                double x = circulo.Center.X + circulo.Radius * Math.Cos(angulo);
                                double y = circulo.Center.Y + circulo.Radius * Math.Sin(angulo);
                                pts.Add(UtmToLatLon(x, y, huso, sur));
                            }
                            Agregar(capa, string.Format(Textos.CircleDescriptionFormat(), capa, circulo.Radius), color, true, pts, false);
                            exportadas++;
                        }
                        else if (ent is Arc arco)
                        {
                            var pts = new List<(double, double)>();
                            // The sweep is taken counterclockwise from StartAngle; a non-positive
                            // difference wraps by 2π, so equal angles give a full circle.
                            double barrido = arco.EndAngle - arco.StartAngle;
                            if (barrido <= 0.0) barrido += 2.0 * Math.PI;
                            // About one segment per 10° of sweep, never fewer than 12: a 90° arc
                            // gives 12 segments (13 points), a 270° arc gives 27.
                            int segmentos = Math.Max(12, (int)Math.Ceiling(barrido * 18.0 / Math.PI));
                            for (int i = 0; i <= segmentos; i++)
                            {
                                double angulo = arco.StartAngle + barrido * i / segmentos;
                                double x = arco.Center.X + arco.Radius * Math.Cos(angulo);
                                double y = arco.Center.Y + arco.Radius * Math.Sin(angulo);
                                pts.Add(UtmToLatLon(x, y, huso, sur));
                            }
                            Agregar(capa, Textos.ArcDescriptionPrefix() + capa + Textos.DescriptionSuffix(), color, false, pts, false);
                            exportadas++;
                        }
                        else if (ent is Spline spline)
                        {
                            var pts = new List<(double, double)>();
                            // 41 samples evenly spaced in spline parameter, not in arc length, so
                            // point spacing follows the parameterisation; closure comes from the
                            // spline's own flag.
                            double inicio = spline.StartParam;
                            double fin = spline.EndParam;
                            for (int i = 0; i <= 40; i++)
                            {
                                Point3d p = spline.GetPointAtParameter(inicio + (fin - inicio) * i / 40.0);
                                pts.Add(UtmToLatLon(p.X, p.Y, huso, sur));
                            }
                            if (pts.Count >= 2)
                            {
                                Agregar(capa, Textos.SplineDescriptionPrefix() + capa + Textos.DescriptionSuffix(), color, spline.Closed, pts, false);
                                exportadas++;
                            }
                        }
                        else if (opciones.IsReadOnly)
                        {
                            if (ent is DBText texto && !string.IsNullOrWhiteSpace(texto.TextString))
                            {
                                // For any justification other than left/baseline the text is
                                // anchored at AlignmentPoint, because Position is then not where
                                // the text is placed.
                                Point3d posicion = texto.HorizontalMode != TextHorizontalMode.TextLeft || texto.VerticalMode != TextVerticalMode.TextBase
                                    ? texto.AlignmentPoint
                                    : texto.Position;
                                var pt = UtmToLatLon(posicion.X, posicion.Y, huso, sur);
                                Agregar(capa, texto.TextString.Trim(), color, false, new List<(double, double)> { pt }, true);
                                exportadas++;
                            }
                            else if (ent is MText mtexto && !string.IsNullOrWhiteSpace(mtexto.Text))
                            {
                                // MText's Text gives the plain string; line-break resources are
                                // replaced by spaces so the placemark name stays on one line.
                                string contenido = mtexto.Text.Replace(Textos.LineBreak(), Textos.Space()).Replace(Textos.NewLine(), Textos.Space()).Trim();
                                var pt = UtmToLatLon(mtexto.Location.X, mtexto.Location.Y, huso, sur);
                                Agregar(capa, contenido, color, false, new List<(double, double)> { pt }, true);
                                exportadas++;
                            }
                            else if (ent is DBPoint punto)
                            {
                                var pt = UtmToLatLon(punto.Position.X, punto.Position.Y, huso, sur);
                                Agregar(capa, Textos.PointDescriptionPrefix() + capa + Textos.DescriptionSuffix(), color, false, new List<(double, double)> { pt }, true);
                                exportadas++;
                            }
                            else if (ent is BlockReference bloque)
                            {
                                var pt = UtmToLatLon(bloque.Position.X, bloque.Position.Y, huso, sur);
                                // A block placemark is named after the block definition, not after
                                // its layer.
                                Agregar(capa, Textos.BlockDescriptionPrefix() + bloque.Name, color, false, new List<(double, double)> { pt }, true);
                                exportadas++;
                            }
                        }
                    }
                    tr.Commit();
                }

                // The file is written after the transaction closes; the frame is then cleared and
                // the viewer is opened only when IsEnabled is set.
                WriteKml(ruta, opciones, centro.latitudGrados, centro.longitudGrados, rango, porCapa);
                ClearBoundaryAndRegen();
                bool abierto = false;
                if (opciones.IsEnabled) abierto = OpenInViewer(ruta);
                // The message reports the count and the path, and states whether the viewer opened
                // only when opening was requested.
                mensaje = string.Format(Textos.ExportedCountFormat(), exportadas, opciones.Description) + Textos.PathLabel() + ruta
                    + (opciones.IsEnabled ? (abierto ? Textos.OpenedInViewer() : Textos.ViewerNotOpened()) : Textos.Empty());
                return true;
            }
            catch (Exception ex)
            {
                mensaje = Textos.KmlExportErrorPrefix() + ex.Message;
                return false;
            }
        }

        private static void WriteKml(string ruta, SheetOptions opciones, double latitud, double longitud, double rango,
            Dictionary<string, List<(string Nombre, string Color, bool Cerrado, List<(double, double)> Puntos, bool EsPunto)>> porCapa)
        {
            // Fill alpha from Weight as a percentage bounded to 0–95: Weight 50 gives round(127.5)
            // = 128, Weight 95 gives 242. It is written as a two-digit byte through HexByteFormat.
            int opacidad = (int)Math.Round(255.0 * Utilities.Clamp(opciones.Weight, 0, 95) / 100.0);
            string alfaRelleno = opacidad.ToString(Textos.HexByteFormat(), CultureInfo.InvariantCulture);
            // UTF-8 without a byte-order mark, indented for readability.
            var ajustes = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (XmlWriter xml = XmlWriter.Create(ruta, ajustes))
            {
                xml.WriteStartDocument();
                // The kml root carries the namespace from resources; every later element inherits
                // it.
                xml.WriteStartElement(Textos.KmlElementName(), Textos.KmlNamespace());
                xml.WriteStartElement(Textos.DocumentElementName());
                xml.WriteElementString(Textos.NameElementName(), opciones.Title);
                xml.WriteElementString(Textos.DescriptionElementName(), Textos.ZoneDescriptionPrefix() + opciones.Description);

                // The initial view looks straight down (heading and tilt 0) at the window centre
                // from the computed range.
                xml.WriteStartElement(Textos.LookAtElementName());
                xml.WriteElementString(Textos.LongitudeElementName(), longitud.ToString(Textos.CoordinateFormat(), CultureInfo.InvariantCulture));
                xml.WriteElementString(Textos.LatitudeElementName(), latitud.ToString(Textos.CoordinateFormat(), CultureInfo.InvariantCulture));
                xml.WriteElementString(Textos.AltitudeElementName(), Textos.Zero());
                xml.WriteElementString(Textos.HeadingElementName(), Textos.Zero());
                xml.WriteElementString(Textos.TiltElementName(), Textos.Zero());
                xml.WriteElementString(Textos.RangeElementName(), rango.ToString(Textos.NumberFormat(), CultureInfo.InvariantCulture));
                xml.WriteElementString(Textos.AltitudeModeElementName(), Textos.AltitudeModeValue());
                xml.WriteEndElement();

                // Folders come out sorted by layer name; placemarks keep the order in which
                // entities were read.
                foreach (var grupo in porCapa.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                {
                    xml.WriteStartElement(Textos.FolderElementName());
                    xml.WriteElementString(Textos.NameElementName(), grupo.Key);
                    foreach (var elemento in grupo.Value)
                    {
                        xml.WriteStartElement(Textos.PlacemarkElementName());
                        xml.WriteElementString(Textos.NameElementName(), elemento.Nombre);
                        // Colour strings are expected as eight characters in aabbggrr order; the
                        // alpha pair is dropped and replaced below, and any other length falls
                        // back to DefaultColorHex.
                        string colorBgr = elemento.Color.Length == 8 ? elemento.Color.Substring(2) : Textos.DefaultColorHex();

                        xml.WriteStartElement(Textos.StyleElementName());
                        xml.WriteStartElement(Textos.LineStyleElementName());
                        // Lines and icons are written opaque; only polygon fill uses the Weight
                        // alpha.
                        xml.WriteElementString(Textos.ColorElementName(), Textos.OpaqueAlphaPrefix() + colorBgr);
                        xml.WriteElementString(Textos.WidthElementName(), elemento.Cerrado ? Textos.ClosedLineWidth() : Textos.OpenLineWidth());
                        xml.WriteEndElement();
                        // A fill style is written only for closed shapes and only when IsPlottable
                        // is set.
                        if (elemento.Cerrado && opciones.IsPlottable)
                        {
                            xml.WriteStartElement(Textos.PolyStyleElementName());
                            xml.WriteElementString(Textos.ColorElementName(), alfaRelleno + colorBgr);
                            xml.WriteElementString(Textos.FillElementName(), Textos.One());
                            xml.WriteElementString(Textos.OutlineElementName(), Textos.One());
                            xml.WriteEndElement();
                        }
                        if (elemento.EsPunto)
                        {
                            xml.WriteStartElement(Textos.IconStyleElementName());
                            xml.WriteElementString(Textos.ColorElementName(), Textos.OpaqueAlphaPrefix() + colorBgr);
                            xml.WriteElementString(Textos.ScaleElementName(), Textos.IconScaleValue());
                            xml.WriteEndElement();
                        }
                        xml.WriteEndElement();

                        // KML escribe lon,lat,0 por vértice.
                        string coordenadas = string.Join(Textos.Space(), elemento.Puntos.Select(p =>
                            p.Item2.ToString(Textos.CoordinateFormat(), CultureInfo.InvariantCulture) + Textos.Comma()
                            + p.Item1.ToString(Textos.CoordinateFormat(), CultureInfo.InvariantCulture) + Textos.CoordinateSuffix()));
                        // Geometry choice: point entries become Point; closed shapes become
                        // Polygon only with IsPlottable and at least four points (a closed
                        // triangle repeats its first point); everything else, including closed
                        // shapes without IsPlottable, becomes a LineString outline.
                        if (elemento.EsPunto)
                        {
                            xml.WriteStartElement(Textos.PointElementName());
                            xml.WriteElementString(Textos.CoordinatesElementName(), coordenadas);
                            xml.WriteEndElement();
                        }
                        else if (elemento.Cerrado && opciones.IsPlottable && elemento.Puntos.Count >= 4)
                        {
                            xml.WriteStartElement(Textos.PolygonElementName());
                            // Tessellation lets long segments follow the globe surface instead of
                            // cutting straight through it.
                            xml.WriteElementString(Textos.TessellateElementName(), Textos.One());
                            xml.WriteStartElement(Textos.OuterBoundaryElementName());
                            xml.WriteStartElement(Textos.LinearRingElementName());
                            xml.WriteElementString(Textos.CoordinatesElementName(), coordenadas);
                            xml.WriteEndElement();
                            xml.WriteEndElement();
                            xml.WriteEndElement();
                        }
                        else
                        {
                            xml.WriteStartElement(Textos.LineStringElementName());
                            xml.WriteElementString(Textos.TessellateElementName(), Textos.One());
                            xml.WriteElementString(Textos.CoordinatesElementName(), coordenadas);
                            xml.WriteEndElement();
                        }
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }

                // Closes Document, then kml, matching the two elements opened at the top.
                xml.WriteEndElement();
                xml.WriteEndElement();
                xml.WriteEndDocument();
            }
        }

        /// <summary>
        /// Returns geographic points for a lightweight polyline, inserting nine interior points for
        /// each bulged segment. The bulge of the last vertex belongs to the closing segment and is
        /// used only when Closed is set. Worked case: three open vertices with a bulge on vertex 0
        /// yield 3 + 9 = 12 points. No closing point is appended here; callers add it.
        /// </summary>
        private static List<(double, double)> GetPolylinePoints(Polyline polilinea, int huso, bool sur)
        {
            var puntos = new List<(double, double)>();
            int vertices = polilinea.NumberOfVertices;
            for (int i = 0; i < vertices; i++)
            {
                Point2d p = polilinea.GetPoint2dAt(i);
                puntos.Add(UtmToLatLon(p.X, p.Y, huso, sur));
                // Bulges below 1e-05 are treated as straight, so near-straight segments are not
                // densified.
                if (Math.Abs(polilinea.GetBulgeAt(i)) > 1e-05 && (i < vertices - 1 || polilinea.Closed))
                {
                    // Densifica el tramo curvo con nueve puntos intermedios.
                    CircularArc2d arco = polilinea.GetArcSegment2dAt(i);
                    Interval intervalo = arco.GetInterval();
                    for (int j = 1; j < 10; j++)
                    {
                        // Parameters at 1/10 to 9/10 of the arc interval; the arc ends are the
                        // vertices themselves and are already in the list.
                        double parametro = intervalo.LowerBound + (intervalo.UpperBound - intervalo.LowerBound) * j / 10.0;
                        Point2d q = arco.EvaluatePoint(parametro);
                        puntos.Add(UtmToLatLon(q.X, q.Y, huso, sur));
                    }
                }
            }
            return puntos;
        }

        /// <summary>Color KML (aabbggrr) de la entidad, resolviendo PorCapa; el negro se sustituye por el color por defecto.</summary>
        private static string GetKmlColor(Entity ent, LayerTable capas, Transaction tr)
        {
            try
            {
                // For ByLayer entities the layer record's colour is used instead of the entity's
                // own value.
                System.Drawing.Color color = ent.Color.ColorValue;
                if (ent.Color.IsByLayer && capas.Has(ent.Layer))
                {
                    if (tr.GetObject(capas[ent.Layer], OpenMode.ForRead) is LayerTableRecord capa)
                        color = capa.Color.ColorValue;
                }
                // Pure black is replaced by the default KML colour.
                if (color.R == 0 && color.G == 0 && color.B == 0) return Textos.DefaultKmlColor();
                // KmlColorFormat receives blue, green, red in that order, matching the aabbggrr
                // byte order of KML colours.
                return string.Format(Textos.KmlColorFormat(), color.B, color.G, color.R);
            }
            catch
            {
                // Any failure while reading colours yields the default instead of aborting the
                // export.
                return Textos.DefaultKmlColor();
            }
        }

        public static bool OpenInViewer(string ruta)
        {
            try
            {
                // The two resource paths are tried in order; the first that exists is started with
                // the file path quoted as its argument.
                foreach (string visor in new[] { Textos.ViewerPathPrimary(), Textos.ViewerPathSecondary() })
                {
                    if (File.Exists(visor))
                    {
                        Process.Start(new ProcessStartInfo { FileName = visor, Arguments = Textos.Quote() + ruta + Textos.Quote(), UseShellExecute = true });
                        return true;
                    }
                }
                // With neither program present the file is opened through the shell, that is, with
                // whatever program is registered for its extension.
                Process.Start(new ProcessStartInfo { FileName = ruta, UseShellExecute = true });
                return true;
            }
            catch
            {
                // Returns false only when Process.Start throws; true does not confirm the program
                // loaded the file.
                return false;
            }
        }

        #endregion

        #region Ráster de teselas

        /// <summary>
        /// Descarga las teselas que cubren la ventana, recorta y escala el mosaico a
        /// la resolución pedida, lo guarda como PNG con su archivo de mundo y lo
        /// inserta en el dibujo.
        /// </summary>
        public static bool ExportTileRaster(int huso, bool sur, Point3d esquina1, Point3d esquina2, bool invertirEjes, int resolucion, out string ruta, out string mensaje)
        {
            ruta = Textos.Empty();
            mensaje = Textos.Empty();
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { mensaje = Textos.NoActiveDocument(); return false; }

            // Corners are normalised; windows under 1 unit on either side are rejected before any
            // download.
            double xMin = Math.Min(esquina1.X, esquina2.X);
            double yMin = Math.Min(esquina1.Y, esquina2.Y);
            double xMax = Math.Max(esquina1.X, esquina2.X);
            double yMax = Math.Max(esquina1.Y, esquina2.Y);
            if (xMax - xMin < 1.0 || yMax - yMin < 1.0) { mensaje = Textos.RasterWindowTooSmall(); return false; }

            try
            {
                // All four corners are converted because UTM grid lines are not parallel to
                // meridians; the latitude/longitude box must enclose the whole rotated window.
                var c1 = UtmToLatLon(xMin, yMin, huso, sur);
                var c2 = UtmToLatLon(xMax, yMin, huso, sur);
                var c3 = UtmToLatLon(xMax, yMax, huso, sur);
                var c4 = UtmToLatLon(xMin, yMax, huso, sur);
                double latMin = Math.Min(Math.Min(c1.latitudGrados, c2.latitudGrados), Math.Min(c3.latitudGrados, c4.latitudGrados));
                double latMax = Math.Max(Math.Max(c1.latitudGrados, c2.latitudGrados), Math.Max(c3.latitudGrados, c4.latitudGrados));
                double lonMin = Math.Min(Math.Min(c1.longitudGrados, c2.longitudGrados), Math.Min(c3.longitudGrados, c4.longitudGrados));
                double lonMax = Math.Max(Math.Max(c1.longitudGrados, c2.longitudGrados), Math.Max(c3.longitudGrados, c4.longitudGrados));

                // Spherical Web Mercator with radius 6378137: x = a·λ, y = a·ln tan(π/4 + φ/2).
                double mercXMin = UTMSemiejeMayor * (lonMin * Math.PI / 180.0);
                double mercXMax = UTMSemiejeMayor * (lonMax * Math.PI / 180.0);
                double mercYMin = UTMSemiejeMayor * Math.Log(Math.Tan(Math.PI / 4.0 + latMin * Math.PI / 180.0 / 2.0));
                double mercYMax = UTMSemiejeMayor * Math.Log(Math.Tan(Math.PI / 4.0 + latMax * Math.PI / 180.0 / 2.0));

                // Mayor zoom cuyo número de teselas por lado no supera el límite de la resolución.
                int maxTeselas = resolucion >= 8192 ? 12 : resolucion >= 3840 ? 10 : 7;
                // Search from zoom 20 downwards for the first zoom whose tile count per side fits
                // maxTeselas (12 for resolution ≥ 8192, 10 for ≥ 3840, otherwise 7). At zoom 20 a
                // tile is about 38.2 m, so 7 tiles cover about 267 m; at zoom 13 a tile is about
                // 4892 m, so 7 tiles cover about 34 km.
                int zoom = 17;
                int teselaX0 = 0, teselaX1 = 0, teselaY0 = 0, teselaY1 = 0;
                for (int z = 20; z >= 13; z--)
                {
                    // Tile side in metres: world circumference divided by 2^z.
                    double tam = MercatorCircunferencia / (1 << z);
                    int x0 = (int)Math.Floor((mercXMin + MercatorSemicircunferencia) / tam);
                    int x1 = (int)Math.Floor((mercXMax + MercatorSemicircunferencia) / tam);
                    // Tile rows count from the north edge, so the top row comes from the maximum
                    // latitude and the bottom row from the minimum.
                    int y0 = (int)Math.Floor((MercatorSemicircunferencia - mercYMax) / tam);
                    int y1 = (int)Math.Floor((MercatorSemicircunferencia - mercYMin) / tam);
                    if ((x1 - x0 + 1 <= maxTeselas && y1 - y0 + 1 <= maxTeselas) || z == 13)
                    {
                        zoom = z;
                        teselaX0 = x0;
                        teselaX1 = x1;
                        teselaY0 = y0;
                        teselaY1 = y1;
                        break;
                    }
                }

                // The mosaic is columnas × filas tiles of 256 pixels each.
                int columnas = teselaX1 - teselaX0 + 1;
                int filas = teselaY1 - teselaY0 + 1;
                double tamTesela = MercatorCircunferencia / (1 << zoom);

                // One HttpClient with a 30-second timeout serves every tile request and is
                // disposed after all downloads finish.
                using (var cliente = new HttpClient { Timeout = TimeSpan.FromSeconds(30.0) })
                {
                    cliente.DefaultRequestHeaders.UserAgent.ParseAdd(Textos.TileUserAgent());
                    // The 24-bit mosaic is cleared to black first, so tiles that fail to download
                    // stay black in the result.
                    using (var mosaico = new System.Drawing.Bitmap(columnas * 256, filas * 256, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                    {
                        using (System.Drawing.Graphics grafico = System.Drawing.Graphics.FromImage(mosaico))
                        {
                            grafico.Clear(System.Drawing.Color.Black);
                            var tareas = new List<Task<(int Columna, int Fila, byte[] Datos)>>();
                            for (int columna = 0; columna < columnas; columna++)
                            {
                                for (int fila = 0; fila < filas; fila++)
                                {
                                    // Copies of the loop variables are needed because a C#
                                    // for-loop variable is shared between iterations; the lambdas
                                    // would otherwise see its final value.
                                    int col = columna;
                                    int fil = fila;
                                    int teselaX = teselaX0 + col;
                                    int teselaY = teselaY0 + fil;
                                    Func<Task<(int, int, byte[])>> descarga = async () =>
                                    {
                                        // invertirEjes chooses which of the two URL formats is
                                        // tried first; one takes x, y, zoom and the other zoom, y,
                                        // x.
                                        string url = invertirEjes
                                            ? string.Format(Textos.TileUrlFormatXyz(), teselaX, teselaY, zoom)
                                            : string.Format(Textos.TileUrlFormatZyx(), zoom, teselaY, teselaX);
                                        try
                                        {
                                            byte[] datos = await cliente.GetByteArrayAsync(url).ConfigureAwait(false);
                                            return (col, fil, datos);
                                        }
                                        catch
                                        {
                                            // Reintento con el orden de ejes alternativo.
                                            try
                                            {
                                                string alternativa = invertirEjes
                                                    ? string.Format(Textos.TileUrlFormatZyx(), zoom, teselaY, teselaX)
                                                    : string.Format(Textos.TileUrlFormatXyz(), teselaX, teselaY, zoom);
                                                byte[] datos = await cliente.GetByteArrayAsync(alternativa).ConfigureAwait(false);
                                                return (col, fil, datos);
                                            }
                                            catch
                                            {
                                                // When both URL orders fail the tile yields null
                                                // data and is skipped when drawing.
                                                return (col, fil, (byte[])null);
                                            }
                                        }
                                    };
                                    // Every tile download starts at once on the thread pool.
                                    tareas.Add(Task.Run(descarga));
                                }
                            }

                            // WhenAll is waited on synchronously with GetResult, blocking the
                            // caller until all tiles finish; ConfigureAwait(false) inside lets
                            // continuations run without the blocked thread. Results are drawn by
                            // their column and row, so completion order does not matter.
                            foreach (var tesela in Task.WhenAll(tareas).GetAwaiter().GetResult())
                            {
                                if (tesela.Datos == null || tesela.Datos.Length == 0) continue;
                                // Data that is not a decodable image makes the Bitmap constructor
                                // throw; that exception ends the whole export in the catch block
                                // below.
                                using (var flujo = new MemoryStream(tesela.Datos))
                                using (var imagen = new System.Drawing.Bitmap(flujo))
                                {
                                    grafico.DrawImage(imagen, tesela.Columna * 256, tesela.Fila * 256, 256, 256);
                                }
                            }
                        }

                        // Pixel position of the geographic box inside the mosaic: fractional tile
                        // index minus the first tile, times 256. If the west edge falls at tile
                        // 523456.3 and teselaX0 is 523456, pxX0 = 0.3 · 256 = 76.8.
                        double pxX0 = ((mercXMin + MercatorSemicircunferencia) / tamTesela - teselaX0) * 256.0;
                        double pxX1 = ((mercXMax + MercatorSemicircunferencia) / tamTesela - teselaX0) * 256.0;
                        double pxY0 = ((MercatorSemicircunferencia - mercYMax) / tamTesela - teselaY0) * 256.0;
                        double pxY1 = ((MercatorSemicircunferencia - mercYMin) / tamTesela - teselaY0) * 256.0;
                        // The crop is rounded and bounded to stay inside the mosaic with at least
                        // 2 pixels per side.
                        int recorteX = Utilities.Clamp((int)Math.Round(pxX0), 0, mosaico.Width - 2);
                        int recorteY = Utilities.Clamp((int)Math.Round(pxY0), 0, mosaico.Height - 2);
                        int recorteAncho = Utilities.Clamp((int)Math.Round(pxX1 - pxX0), 2, mosaico.Width - recorteX);
                        int recorteAlto = Utilities.Clamp((int)Math.Round(pxY1 - pxY0), 2, mosaico.Height - recorteY);

                        int salidaAncho = recorteAncho;
                        int salidaAlto = recorteAlto;
                        // The longer crop side is scaled to the requested resolution and each
                        // output side is bounded to 64–8192. Worked case: a 900 × 600 crop with
                        // resolution 2048 gives scale 2.2756 and output 2048 × 1365. A resolution
                        // of 0 or less keeps the crop size.
                        int mayor = Math.Max(recorteAncho, recorteAlto);
                        if (resolucion > 0 && mayor != resolucion)
                        {
                            double escala = (double)resolucion / mayor;
                            salidaAncho = Utilities.Clamp((int)Math.Round(recorteAncho * escala), 64, 8192);
                            salidaAlto = Utilities.Clamp((int)Math.Round(recorteAlto * escala), 64, 8192);
                        }

                        // The PNG goes to the same Documents subfolder as other exports, named
                        // from zone, hemisphere and current time.
                        string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Textos.ExportFolderName());
                        Directory.CreateDirectory(carpeta);
                        string hemisferio = sur ? Textos.SouthHemisphere() : Textos.NorthHemisphere();
                        string nombreBase = string.Format(Textos.RasterFileNameFormat(), huso, hemisferio, DateTime.Now);
                        ruta = Path.Combine(carpeta, nombreBase + Textos.PngExtension());

                        // The crop is cloned from the mosaic, then resampled bicubically into the
                        // output bitmap before saving as PNG.
                        using (var recorte = mosaico.Clone(new System.Drawing.Rectangle(recorteX, recorteY, recorteAncho, recorteAlto), mosaico.PixelFormat))
                        using (var salida = new System.Drawing.Bitmap(salidaAncho, salidaAlto, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                        {
                            using (System.Drawing.Graphics grafico = System.Drawing.Graphics.FromImage(salida))
                            {
                                grafico.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                grafico.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                grafico.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                                grafico.DrawImage(recorte, 0, 0, salidaAncho, salidaAlto);
                            }
                            salida.Save(ruta, System.Drawing.Imaging.ImageFormat.Png);
                        }

                        // Archivo de mundo: tamaño de píxel, giros nulos y centro del píxel superior izquierdo.
                        double pixelX = (xMax - xMin) / salidaAncho;
                        // Pixel height is negative because image rows run downwards while northing
                        // runs upwards. A 500 m wide window at 2048 pixels gives 0.2441 m per
                        // pixel. The image is stretched onto the UTM window rectangle, not onto
                        // the Mercator crop shape.
                        double pixelY = -(yMax - yMin) / salidaAlto;
                        // The world file sits next to the PNG with the same base name; its last
                        // two lines are the centre of the top-left pixel, half a pixel inside the
                        // window's top-left corner.
                        File.WriteAllLines(Path.Combine(carpeta, nombreBase + Textos.WorldFileExtension()), new[]
                        {
                            pixelX.ToString(Textos.WorldFileScaleFormat(), CultureInfo.InvariantCulture),
                            Textos.WorldFileScaleFormat(),
                            Textos.WorldFileScaleFormat(),
                            pixelY.ToString(Textos.WorldFileScaleFormat(), CultureInfo.InvariantCulture),
                            (xMin + pixelX / 2.0).ToString(Textos.WorldFileOriginFormat(), CultureInfo.InvariantCulture),
                            (yMax + pixelY / 2.0).ToString(Textos.WorldFileOriginFormat(), CultureInfo.InvariantCulture)
                        });

                        // The image is attached at the window's lower-left corner with the
                        // window's width and height in drawing units.
                        CadTools.FrameDrawer.InsertRasterImage(ruta, xMin, yMin, xMax - xMin, yMax - yMin);
                        mensaje = string.Format(Textos.RasterSizeFormat(), salidaAncho, salidaAlto, zoom)
                            + string.Format(Textos.RasterExtentFormat(), huso, hemisferio, xMin, xMax, yMin, yMax)
                            + Textos.SavedToLabel() + ruta;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                mensaje = Textos.RasterErrorPrefix() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Attaches an existing image over a window; the zone and hemisphere appear only in the
        /// message and play no part in placement.
        /// </summary>
        public static bool InsertRasterImage(string rutaImagen, int huso, bool sur, Point3d esquina1, Point3d esquina2, out string mensaje)
        {
            mensaje = Textos.Empty();
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { mensaje = Textos.NoActiveDocument(); return false; }
            // A blank path or missing file fails before any drawing change.
            if (string.IsNullOrWhiteSpace(rutaImagen) || !File.Exists(rutaImagen)) { mensaje = Textos.ImageFileNotFound(); return false; }

            double xMin = Math.Min(esquina1.X, esquina2.X);
            double yMin = Math.Min(esquina1.Y, esquina2.Y);
            double xMax = Math.Max(esquina1.X, esquina2.X);
            double yMax = Math.Max(esquina1.Y, esquina2.Y);
            // Windows under 1 unit on either side are rejected, matching the raster export.
            if (xMax - xMin < 1.0 || yMax - yMin < 1.0) { mensaje = Textos.InsertWindowTooSmall(); return false; }

            try
            {
                CadTools.FrameDrawer.InsertRasterImage(rutaImagen, xMin, yMin, xMax - xMin, yMax - yMin);
                string hemisferio = sur ? Textos.SouthHemisphere() : Textos.NorthHemisphere();
                mensaje = string.Format(Textos.InsertedImageFormat(), huso, hemisferio)
                    + string.Format(Textos.InsertedExtentFormat(), xMin, xMax, yMin, yMax);
                return true;
            }
            catch (Exception ex)
            {
                mensaje = Textos.InsertImageErrorPrefix() + ex.Message;
                return false;
            }
        }

        #endregion

        #region Utilidades de dibujo

        /// <summary>
        /// Replaces invalid file-name characters with underscores, trims, then turns spaces into
        /// underscores. Worked case: " Lote 5/A " becomes "Lote_5_A".
        /// </summary>
        private static string SanitizeFileName(string nombre)
        {
            foreach (char invalido in Path.GetInvalidFileNameChars())
                nombre = nombre.Replace(invalido, '_');
            return nombre.Trim().Replace(' ', '_');
        }

        /// <summary>
        /// Must run inside the caller's transaction; the layer table is opened for write only when
        /// the layer is missing, and an existing layer keeps its current colour.
        /// </summary>
        private static void EnsureLayer(Database db, Transaction tr, string nombre, short colorIndice)
        {
            LayerTable capas = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (capas.Has(nombre)) return;
            if (!capas.IsWriteEnabled) capas.UpgradeOpen();
            var capa = new LayerTableRecord
            {
                Name = nombre,
                Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndice)
            };
            capas.Add(capa);
            tr.AddNewlyCreatedDBObject(capa, true);
        }

        private static void ZoomToExtents(Editor ed, double xMin, double yMin, double xMax, double yMax)
        {
            // Returns early when the extents are empty; after an import with no geometry the
            // minimum stays at MaxValue and the maximum at MinValue, so nothing is zoomed.
            if (xMin >= xMax || yMin >= yMax) return;
            try
            {
                // The view gets 18% extra on each dimension and at least 10 units, so a single
                // imported point still gets a usable view.
                double ancho = Math.Max(10.0, (xMax - xMin) * 1.18);
                double alto = Math.Max(10.0, (yMax - yMin) * 1.18);
                using (ViewTableRecord vista = ed.GetCurrentView())
                {
                    // Resets target, direction and twist to a plain top view before centring on
                    // the extents.
                    vista.Target = Point3d.Origin;
                    vista.ViewDirection = Vector3d.ZAxis;
                    vista.ViewTwist = 0.0;
                    vista.CenterPoint = new Point2d((xMin + xMax) / 2.0, (yMin + yMax) / 2.0);
                    vista.Width = ancho;
                    vista.Height = alto;
                    ed.SetCurrentView(vista);
                    ed.Regen();
                }
            }
            catch { }
        }

        /// <summary>Lee la lista "lon,lat[,alt]" de un elemento coordinates de KML.</summary>
        private static List<(double X, double Y)> ParseKmlCoordinates(string texto)
        {
            // Tuples are split on spaces, tabs and line breaks, then on commas; the first value is
            // longitude (X), the second latitude (Y), and any altitude is ignored. "-3.7,40.4,0
            // -3.6,40.5" gives two points; a tuple that does not parse is skipped.
            var puntos = new List<(double X, double Y)>();
            if (string.IsNullOrWhiteSpace(texto)) return puntos;
            foreach (string tupla in texto.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] partes = tupla.Split(',');
                if (partes.Length >= 2
                    && double.TryParse(partes[0], NumberStyles.Any, CultureInfo.InvariantCulture, out double x)
                    && double.TryParse(partes[1], NumberStyles.Any, CultureInfo.InvariantCulture, out double y))
                {
                    puntos.Add((x, y));
                }
            }
            return puntos;
        }

        #endregion

        #region Importación KML / Shapefile

        /// <summary>
        /// Reads KML or KMZ text, parses it, and turns every Polygon ring, LineString and Point
        /// under each Placemark into entities projected into the given zone, with names as labels,
        /// all in one transaction.
        /// </summary>
        public static bool ImportKml(string ruta, int huso, bool sur, out string mensaje)
        {
            mensaje = Textos.Empty();
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { mensaje = Textos.NoActiveDocument(); return false; }
            if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta)) { mensaje = Textos.KmlFileNotFound(); return false; }

            try
            {
                string texto;
                // For KMZ the entry named KmzMainEntryName is preferred, then the first entry
                // ending with the KML extension; an archive with neither fails with KmzWithoutKml.
                if (Path.GetExtension(ruta).Equals(Textos.KmzExtension(), StringComparison.OrdinalIgnoreCase))
                {
                    using (ZipArchive zip = ZipFile.OpenRead(ruta))
                    {
                        ZipArchiveEntry entrada = zip.Entries.FirstOrDefault(e => e.FullName.Equals(Textos.KmzMainEntryName(), StringComparison.OrdinalIgnoreCase))
                            ?? zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(Textos.KmlExtension(), StringComparison.OrdinalIgnoreCase));
                        if (entrada == null) { mensaje = Textos.KmzWithoutKml(); return false; }
                        // The reader starts as UTF-8 but detects a byte-order mark if one is
                        // present.
                        using (var lector = new StreamReader(entrada.Open(), Encoding.UTF8, true))
                            texto = lector.ReadToEnd();
                    }
                }
                else
                {
                    texto = File.ReadAllText(ruta, Encoding.UTF8);
                }

                XDocument documento;
                // DTDs are ignored and no external resources are resolved while parsing.
                var ajustesXml = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (XmlReader lectorXml = XmlReader.Create(new StringReader(texto), ajustesXml))
                    documento = XDocument.Load(lectorXml);

                // Placemarks are matched by local name, case-insensitively, anywhere in the
                // document, so namespace prefixes and nested folders make no difference.
                List<XElement> marcas = documento.Descendants()
                    .Where(e => e.Name.LocalName.Equals(Textos.PlacemarkElementName(), StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (marcas.Count == 0) { mensaje = Textos.KmlWithoutPlacemarks(); return false; }

                int poligonos = 0, lineas = 0, puntos = 0;
                double xMin = double.MaxValue, yMin = double.MaxValue;
                double xMax = double.MinValue, yMax = double.MinValue;

                // Ampliar tracks the imported extents in UTM for the zoom at the end.
                void Ampliar(double x, double y)
                {
                    if (x < xMin) xMin = x;
                    if (y < yMin) yMin = y;
                    if (x > xMax) xMax = x;
                    if (y > yMax) yMax = y;
                }

                // The layer name is a prefix plus the sanitised file name, cut to 38 characters;
                // the label layer appends a suffix after the cut.
                string capa = Textos.KmlLayerPrefix() + SanitizeFileName(Path.GetFileNameWithoutExtension(ruta)).Replace(',', '_').Replace(';', '_').Replace('=', '_');
                if (capa.Length > 38) capa = capa.Substring(0, 38);
                string capaEtiquetas = capa + Textos.LabelLayerSuffix();

                using (doc.LockDocument())
                {
                    Database db = doc.Database;
                    try
                    {
                        // Failure to switch to the model layout is ignored; entities still go to
                        // model space.
                        if (!LayoutManager.Current.CurrentLayout.Equals(Textos.ModelLayoutName(), StringComparison.OrdinalIgnoreCase))
                            LayoutManager.Current.CurrentLayout = Textos.ModelLayoutName();
                    }
                    catch { }

                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // Both layers are created before parsing geometry and are committed even
                        // when nothing is imported.
                        EnsureLayer(db, tr, capa, 4);
                        EnsureLayer(db, tr, capaEtiquetas, 2);
                        BlockTable bloques = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                        BlockTableRecord espacioModelo = (BlockTableRecord)tr.GetObject(bloques[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                        foreach (XElement marca in marcas)
                        {
                            // The name is the first direct name child, trimmed, or empty; every
                            // geometry in the placemark shares it as a label.
                            string nombre = marca.Elements()
                                .FirstOrDefault(e => e.Name.LocalName.Equals(Textos.NameElementName(), StringComparison.OrdinalIgnoreCase))
                                ?.Value?.Trim() ?? Textos.Empty();

                            // Every LinearRing under every Polygon, inner boundaries included,
                            // becomes its own closed polyline.
                            foreach (XElement poligono in marca.Descendants().Where(e => e.Name.LocalName.Equals(Textos.PolygonElementName(), StringComparison.OrdinalIgnoreCase)))
                            {
                                foreach (XElement anillo in poligono.Descendants().Where(e => e.Name.LocalName.Equals(Textos.LinearRingElementName(), StringComparison.OrdinalIgnoreCase)))
                                {
                                    var pts = ParseKmlCoordinates(anillo.Descendants()
                                        .FirstOrDefault(e => e.Name.LocalName.Equals(Textos.CoordinatesElementName(), StringComparison.OrdinalIgnoreCase))
                                        ?.Value ?? Textos.Empty());
                                    // Rings with fewer than three parsed tuples are skipped.
                                    if (pts.Count < 3) continue;

                                    var contorno = new Polyline(pts.Count) { Layer = capa, Closed = true };
                                    int vertices = 0;
                                    double sumaX = 0.0, sumaY = 0.0;
                                    // A repeated closing tuple is dropped only when there are more
                                    // than three: five tuples with the last equal to the first
                                    // become four vertices.
                                    bool repiteCierre = pts.Count > 3
                                        && Math.Abs(pts[0].X - pts[pts.Count - 1].X) < 1e-09
                                        && Math.Abs(pts[0].Y - pts[pts.Count - 1].Y) < 1e-09;
                                    int total = repiteCierre ? pts.Count - 1 : pts.Count;
                                    for (int i = 0; i < total; i++)
                                    {
                                        // KML gives longitude in X and latitude in Y, while
                                        // LatLonToUtm takes latitude first, hence the swapped
                                        // arguments.
                                        var utm = LatLonToUtm(pts[i].Y, pts[i].X, huso, sur);
                                        contorno.AddVertexAt(vertices++, new Point2d(utm.easting, utm.northing), 0.0, 0.0, 0.0);
                                        Ampliar(utm.easting, utm.northing);
                                        sumaX += utm.easting;
                                        sumaY += utm.northing;
                                    }

                                    if (vertices < 3)
                                    {
                                        contorno.Dispose();
                                        continue;
                                    }
                                    espacioModelo.AppendEntity(contorno);
                                    tr.AddNewlyCreatedDBObject(contorno, true);
                                    poligonos++;

                                    // A named ring gets a 2-unit text at the average of its
                                    // vertices on the label layer; each ring of a named polygon
                                    // gets one.
                                    if (!string.IsNullOrWhiteSpace(nombre))
                                    {
                                        var etiqueta = new DBText
                                        {
                                            TextString = nombre,
                                            Position = new Point3d(sumaX / vertices, sumaY / vertices, 0.0),
                                            Height = 2.0,
                                            Layer = capaEtiquetas
                                        };
                                        espacioModelo.AppendEntity(etiqueta);
                                        tr.AddNewlyCreatedDBObject(etiqueta, true);
                                    }
                                }
                            }

                            // LineStrings keep every parsed point, open, without labels; fewer
                            // than two points skips them.
                            foreach (XElement cadena in marca.Descendants().Where(e => e.Name.LocalName.Equals(Textos.LineStringElementName(), StringComparison.OrdinalIgnoreCase)))
                            {
                                var pts = ParseKmlCoordinates(cadena.Descendants()
                                    .FirstOrDefault(e => e.Name.LocalName.Equals(Textos.CoordinatesElementName(), StringComparison.OrdinalIgnoreCase))
                                    ?.Value ?? Textos.Empty());
                                if (pts.Count < 2) continue;

                                var linea = new Polyline(pts.Count) { Layer = capa, Closed = false };
                                for (int i = 0; i < pts.Count; i++)
                                {
                                    var utm = LatLonToUtm(pts[i].Y, pts[i].X, huso, sur);
                                    linea.AddVertexAt(i, new Point2d(utm.easting, utm.northing), 0.0, 0.0, 0.0);
                                    Ampliar(utm.easting, utm.northing);
                                }
                                espacioModelo.AppendEntity(linea);
                                tr.AddNewlyCreatedDBObject(linea, true);
                                lineas++;
                            }

                            // Only the first tuple of a Point is used; a named point gets its
                            // label 1.5 units up and right of it.
                            foreach (XElement punto in marca.Descendants().Where(e => e.Name.LocalName.Equals(Textos.PointElementName(), StringComparison.OrdinalIgnoreCase)))
                            {
                                var pts = ParseKmlCoordinates(punto.Descendants()
                                    .FirstOrDefault(e => e.Name.LocalName.Equals(Textos.CoordinatesElementName(), StringComparison.OrdinalIgnoreCase))
                                    ?.Value ?? Textos.Empty());
                                if (pts.Count == 0) continue;

                                var utm = LatLonToUtm(pts[0].Y, pts[0].X, huso, sur);
                                Ampliar(utm.easting, utm.northing);
                                var marcaPunto = new DBPoint(new Point3d(utm.easting, utm.northing, 0.0)) { Layer = capa };
                                espacioModelo.AppendEntity(marcaPunto);
                                tr.AddNewlyCreatedDBObject(marcaPunto, true);
                                puntos++;

                                if (!string.IsNullOrWhiteSpace(nombre))
                                {
                                    var etiqueta = new DBText
                                    {
                                        TextString = nombre,
                                        Position = new Point3d(utm.easting + 1.5, utm.northing + 1.5, 0.0),
                                        Height = 2.0,
                                        Layer = capaEtiquetas
                                    };
                                    espacioModelo.AppendEntity(etiqueta);
                                    tr.AddNewlyCreatedDBObject(etiqueta, true);
                                }
                            }
                        }

                        // Commit first, then zoom to the imported extents while the document is
                        // still locked.
                        tr.Commit();
                        ZoomToExtents(doc.Editor, xMin, yMin, xMax, yMax);
                    }
                }

                string hemisferio = sur ? Textos.SouthHemisphere() : Textos.NorthHemisphere();
                mensaje = string.Format(Textos.KmlImportedFormat(), Path.GetFileName(ruta), huso, hemisferio)
                    + string.Format(Textos.ImportCountsFormat(), poligonos, lineas, puntos, capa);
                // Returns true only when at least one entity was created; the message is filled
                // either way.
                return poligonos + lineas + puntos > 0;
            }
            catch (Exception ex)
            {
                mensaje = Textos.KmlImportErrorPrefix() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Etiquetas de cada registro del .dbf asociado: el primer campo cuyo nombre
        /// coincide con un nombre conocido o, si no hay, el primer campo.
        /// </summary>
        private static List<string> ReadDbfLabels(string rutaShp)
        {
            // An absent .dbf gives an empty list; a read error is swallowed and returns the labels
            // gathered so far, so shapes simply lose labels.
            var etiquetas = new List<string>();
            string rutaDbf = Path.ChangeExtension(rutaShp, Textos.DbfExtension());
            if (!File.Exists(rutaDbf)) return etiquetas;
            try
            {
                using (FileStream flujo = File.OpenRead(rutaDbf))
                using (var lector = new BinaryReader(flujo, Utilities.GetLatin1Encoding()))
                {
                    // dBase header: version byte, three date bytes, record count, header length,
                    // record length and 20 reserved bytes, 32 bytes in all.
                    lector.ReadByte();
                    lector.ReadBytes(3);
                    int registros = lector.ReadInt32();
                    short longitudCabecera = lector.ReadInt16();
                    short longitudRegistro = lector.ReadInt16();
                    lector.ReadBytes(20);

                    var campos = new List<(string Nombre, int Desplazamiento, int Longitud)>();
                    // Field offsets start at 1 because every record begins with a one-byte
                    // deletion flag.
                    int desplazamiento = 1;
                    // Field descriptors are 32 bytes each and end at the 0x0D terminator or at the
                    // header end.
                    while (flujo.Position < longitudCabecera - 1)
                    {
                        byte primero = lector.ReadByte();
                        if (primero == 13) break;
                        // The name is the first 11 bytes of the descriptor, null-padded; the field
                        // length is byte 16 of the descriptor, which is resto[15] since resto
                        // starts at byte 1.
                        byte[] resto = lector.ReadBytes(31);
                        byte[] nombreBytes = new byte[11];
                        nombreBytes[0] = primero;
                        Array.Copy(resto, 0, nombreBytes, 1, 10);
                        string nombre = Encoding.ASCII.GetString(nombreBytes).TrimEnd('\0', ' ');
                        int longitud = resto[15];
                        campos.Add((nombre, desplazamiento, longitud));
                        desplazamiento += longitud;
                    }

                    string[] nombresConocidos =
                    {
                        Textos.NameFieldName(), Textos.LabelField1(), Textos.LabelField2(), Textos.LabelField3(),
                        Textos.LabelField4(), Textos.LabelField5(), Textos.LabelField6(), Textos.LabelField7(), Textos.LabelField8()
                    };
                    // The first field whose name matches one of the known label names wins.
                    var campo = campos.FirstOrDefault(c => nombresConocidos.Any(n => c.Nombre.Equals(n, StringComparison.OrdinalIgnoreCase)));
                    // With no match the tuple keeps its default, whose name is null, and the first
                    // field is used instead.
                    if (string.IsNullOrEmpty(campo.Nombre) && campos.Count > 0) campo = campos[0];

                    // Records start right after the header length, whatever the descriptors
                    // occupied.
                    flujo.Seek(longitudCabecera, SeekOrigin.Begin);
                    // Reading stops at the record count or when a full record no longer fits in
                    // the file.
                    for (int i = 0; i < registros && flujo.Position + longitudRegistro <= flujo.Length; i++)
                    {
                        byte[] registro = lector.ReadBytes(longitudRegistro);
                        // The deletion flag is not checked, so every record yields one entry and
                        // list index matches shape record order.
                        if (campo.Longitud > 0 && campo.Desplazamiento + campo.Longitud <= registro.Length)
                            etiquetas.Add(Utilities.GetLatin1Encoding().GetString(registro, campo.Desplazamiento, campo.Longitud).Trim());
                        else
                            etiquetas.Add(Textos.Empty());
                    }
                }
            }
            catch { }
            return etiquetas;
        }

        /// <summary>
        /// Shapefile header fields and record headers are big-endian while BinaryReader reads
        /// little-endian. A short read returns 0, which the file-code check and the record loop
        /// treat as invalid or finished.
        /// </summary>
        private static int ReadInt32BigEndian(BinaryReader lector)
        {
            byte[] bytes = lector.ReadBytes(4);
            if (bytes.Length < 4) return 0;
            return bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3];
        }

        /// <summary>
        /// Writes the most significant byte first: 50 becomes 00 00 00 32.
        /// </summary>
        private static void WriteInt32BigEndian(BinaryWriter escritor, int valor)
        {
            escritor.Write((byte)(valor >> 24 & 255));
            escritor.Write((byte)(valor >> 16 & 255));
            escritor.Write((byte)(valor >> 8 & 255));
            escritor.Write((byte)(valor & 255));
        }

        /// <summary>
        /// Importa un Shapefile (puntos, multipuntos, líneas y polígonos). Si sus
        /// coordenadas son geográficas se proyectan al huso indicado.
        /// </summary>
        public static bool ImportShapefile(string ruta, int huso, bool sur, out string mensaje)
        {
            mensaje = Textos.Empty();
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { mensaje = Textos.NoActiveDocument(); return false; }
            if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta)) { mensaje = Textos.ShapefileNotFound(); return false; }

            try
            {
                // Labels are read first so each shape record can take the label with its own
                // index.
                List<string> etiquetas = ReadDbfLabels(ruta);
                int poligonos = 0, lineas = 0, puntos = 0;
                double xMin = double.MaxValue, yMin = double.MaxValue;
                double xMax = double.MinValue, yMax = double.MinValue;
                // proyectar decides whether coordinates are geographic and need conversion to UTM.
                bool proyectar = false;

                string rutaPrj = Path.ChangeExtension(ruta, Textos.PrjExtension());
                if (File.Exists(rutaPrj))
                {
                    string prj = File.ReadAllText(rutaPrj);
                    // Only a .prj containing the GeographicCsMarker text and not the
                    // ProjectedCsMarker text marks the data as geographic.
                    if (StringExtensions.ContainsWithComparison(prj, Textos.GeographicCsMarker(), StringComparison.OrdinalIgnoreCase)
                        && !StringExtensions.ContainsWithComparison(prj, Textos.ProjectedCsMarker(), StringComparison.OrdinalIgnoreCase))
                        proyectar = true;
                }

                string capa = Textos.ShapefileLayerPrefix() + SanitizeFileName(Path.GetFileNameWithoutExtension(ruta)).Replace(',', '_').Replace(';', '_').Replace('=', '_');
                if (capa.Length > 38) capa = capa.Substring(0, 38);
                string capaEtiquetas = capa + Textos.LabelLayerSuffix();

                void Ampliar(double x, double y)
                {
                    if (x < xMin) xMin = x;
                    if (y < yMin) yMin = y;
                    if (x > xMax) xMax = x;
                    if (y > yMax) yMax = y;
                }

                (double X, double Y) Convertir(double x, double y)
                {
                    // Shapefile geographic data stores longitude in X and latitude in Y;
                    // LatLonToUtm takes latitude first.
                    if (!proyectar) return (x, y);
                    return LatLonToUtm(y, x, huso, sur);
                }

                using (FileStream flujo = File.OpenRead(ruta))
                using (var lector = new BinaryReader(flujo))
                {
                    // The first big-endian value must be 9994, or the file is rejected as invalid
                    // before anything is drawn.
                    if (ReadInt32BigEndian(lector) != 9994) { mensaje = Textos.InvalidShapefile(); return false; }
                    // Skips the 20 unused bytes, the big-endian file length, and the little-endian
                    // version and shape type; the bounding box follows.
                    lector.ReadBytes(20);
                    ReadInt32BigEndian(lector);
                    lector.ReadInt32();
                    lector.ReadInt32();
                    double cajaXMin = lector.ReadDouble();
                    double cajaYMin = lector.ReadDouble();
                    double cajaXMax = lector.ReadDouble();
                    double cajaYMax = lector.ReadDouble();
                    // Skips the Z and M ranges, finishing the 100-byte header.
                    lector.ReadBytes(32);

                    // Sin .prj concluyente: una caja dentro de rangos de lat/lon se toma como geográfica.
                    if (!proyectar && Math.Abs(cajaXMin) <= 180.0 && Math.Abs(cajaXMax) <= 180.0 && Math.Abs(cajaYMin) <= 90.0 && Math.Abs(cajaYMax) <= 90.0)
                    {
                        // A box within ±180/±90 counts as geographic unless its maximum X and Y
                        // are both within 0.001 of zero. A box of −3.8…−3.6 by 40.3…40.5 is
                        // projected; a UTM box near 440000/4470000 is left as is.
                        if (Math.Abs(cajaXMax) > 0.001 || Math.Abs(cajaYMax) > 0.001) proyectar = true;
                    }

                    using (doc.LockDocument())
                    {
                        Database db = doc.Database;
                        try
                        {
                            if (!LayoutManager.Current.CurrentLayout.Equals(Textos.ModelLayoutName(), StringComparison.OrdinalIgnoreCase))
                                LayoutManager.Current.CurrentLayout = Textos.ModelLayoutName();
                        }
                        catch { }

                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            // Imported shapes use colour index 3 and labels colour 2; both layers
                            // are created before the records are read.
                            EnsureLayer(db, tr, capa, 3);
                            EnsureLayer(db, tr, capaEtiquetas, 2);
                            BlockTable bloques = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                            BlockTableRecord espacioModelo = (BlockTableRecord)tr.GetObject(bloques[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                            int indice = 0;
                            // Each record needs an 8-byte header; the record number is read and
                            // ignored.
                            while (flujo.Position + 8L <= flujo.Length)
                            {
                                ReadInt32BigEndian(lector);
                                int longitudContenido = ReadInt32BigEndian(lector);
                                // Content length is in 16-bit words, so bytes are twice the value;
                                // a non-positive length or one past the file end stops the loop.
                                long fin = flujo.Position + longitudContenido * 2L;
                                if (longitudContenido <= 0 || fin > flujo.Length) break;

                                // The shape type is read per record, so files mixing types import
                                // each record by its own type.
                                int tipo = lector.ReadInt32();
                                // The index advances for every record, unsupported types included,
                                // keeping labels aligned with the .dbf rows.
                                string etiqueta = indice < etiquetas.Count ? etiquetas[indice] : Textos.Empty();
                                indice++;

                                // Point types 1, 11 and 21 share the same X, Y start; any Z or M
                                // after them is left unread and skipped by the seek at the end.
                                if (tipo == 1 || tipo == 11 || tipo == 21)
                                {
                                    double x = lector.ReadDouble();
                                    double y = lector.ReadDouble();
                                    var p = Convertir(x, y);
                                    Ampliar(p.X, p.Y);
                                    var punto = new DBPoint(new Point3d(p.X, p.Y, 0.0)) { Layer = capa };
                                    espacioModelo.AppendEntity(punto);
                                    tr.AddNewlyCreatedDBObject(punto, true);
                                    puntos++;

                                    if (!string.IsNullOrWhiteSpace(etiqueta))
                                    {
                                        var texto = new DBText
                                        {
                                            TextString = etiqueta,
                                            Position = new Point3d(p.X + 1.5, p.Y + 1.5, 0.0),
                                            Height = 2.0,
                                            Layer = capaEtiquetas
                                        };
                                        espacioModelo.AppendEntity(texto);
                                        tr.AddNewlyCreatedDBObject(texto, true);
                                    }
                                }
                                else if (tipo == 8 || tipo == 18 || tipo == 28)
                                {
                                    // Multipoint: the record's bounding box is skipped, then each
                                    // point becomes a DBPoint without a label.
                                    lector.ReadBytes(32);
                                    int cantidad = lector.ReadInt32();
                                    for (int i = 0; i < cantidad; i++)
                                    {
                                        double x = lector.ReadDouble();
                                        double y = lector.ReadDouble();
                                        var p = Convertir(x, y);
                                        Ampliar(p.X, p.Y);
                                        var punto = new DBPoint(new Point3d(p.X, p.Y, 0.0)) { Layer = capa };
                                        espacioModelo.AppendEntity(punto);
                                        tr.AddNewlyCreatedDBObject(punto, true);
                                        puntos++;
                                    }
                                }
                                else if (tipo == 3 || tipo == 13 || tipo == 23 || tipo == 5 || tipo == 15 || tipo == 25)
                                {
                                    // Types 3, 13, 23 are polylines and 5, 15, 25 polygons; both
                                    // share the layout of bounding box, part count, point count,
                                    // part start indexes and points.
                                    bool esPoligono = tipo == 5 || tipo == 15 || tipo == 25;
                                    lector.ReadBytes(32);
                                    int partes = lector.ReadInt32();
                                    int totalPuntos = lector.ReadInt32();
                                    int[] inicios = new int[partes];
                                    for (int i = 0; i < partes; i++) inicios[i] = lector.ReadInt32();
                                    // All points are converted before parts are built, so a part
                                    // only slices this array.
                                    var vertices = new (double X, double Y)[totalPuntos];
                                    for (int i = 0; i < totalPuntos; i++)
                                    {
                                        double x = lector.ReadDouble();
                                        double y = lector.ReadDouble();
                                        vertices[i] = Convertir(x, y);
                                    }

                                    for (int parte = 0; parte < partes; parte++)
                                    {
                                        int inicio = inicios[parte];
                                        // A part runs to the next part's start or to the total.
                                        // Parts [0, 5] with 9 points give part 0 as 0–4 and part 1
                                        // as 5–8.
                                        int final = parte + 1 < partes ? inicios[parte + 1] : totalPuntos;
                                        int cuenta = final - inicio;
                                        // A polygon ring's repeated closing point is dropped when
                                        // there are more than three points and the ends match
                                        // within 1e-06; rings left under three points and lines
                                        // under two are skipped. Holes become separate closed
                                        // polylines.
                                        if (esPoligono && cuenta > 3
                                            && Math.Abs(vertices[inicio].X - vertices[final - 1].X) < 1e-06
                                            && Math.Abs(vertices[inicio].Y - vertices[final - 1].Y) < 1e-06)
                                            cuenta--;
                                        if (esPoligono && cuenta < 3) continue;
                                        if (!esPoligono && cuenta < 2) continue;

                                        var polilinea = new Polyline(cuenta) { Layer = capa, Closed = esPoligono };
                                        double sumaX = 0.0, sumaY = 0.0;
                                        for (int i = 0; i < cuenta; i++)
                                        {
                                            var v = vertices[inicio + i];
                                            polilinea.AddVertexAt(i, new Point2d(v.X, v.Y), 0.0, 0.0, 0.0);
                                            Ampliar(v.X, v.Y);
                                            sumaX += v.X;
                                            sumaY += v.Y;
                                        }
                                        espacioModelo.AppendEntity(polilinea);
                                        tr.AddNewlyCreatedDBObject(polilinea, true);
                                        if (esPoligono) poligonos++; else lineas++;

                                        // Only the first part of a polygon gets a label, placed at
                                        // the average of its vertices; lines get none.
                                        if (parte == 0 && esPoligono && !string.IsNullOrWhiteSpace(etiqueta))
                                        {
                                            var texto = new DBText
                                            {
                                                TextString = etiqueta,
                                                Position = new Point3d(sumaX / cuenta, sumaY / cuenta, 0.0),
                                                Height = 2.0,
                                                Layer = capaEtiquetas
                                            };
                                            espacioModelo.AppendEntity(texto);
                                            tr.AddNewlyCreatedDBObject(texto, true);
                                        }
                                    }
                                }

                                // Seeking to the record end skips Z and M arrays and any bytes not
                                // read, so each record starts at the right place.
                                flujo.Seek(fin, SeekOrigin.Begin);
                            }

                            tr.Commit();
                            ZoomToExtents(doc.Editor, xMin, yMin, xMax, yMax);
                        }
                    }

                    string hemisferio = sur ? Textos.SouthHemisphere() : Textos.NorthHemisphere();
                    // The message states whether coordinates were reprojected or taken as native
                    // drawing coordinates.
                    string sistema = proyectar
                        ? string.Format(Textos.ReprojectedFormat(), huso, hemisferio)
                        : string.Format(Textos.NativeCoordinatesFormat(), huso, hemisferio);
                    mensaje = Textos.ShapefileImportedPrefix() + Path.GetFileName(ruta) + Textos.ImportDetailSeparator() + sistema
                        + Textos.SummarySeparator() + string.Format(Textos.ImportCountsFormat(), poligonos, lineas, puntos, capa);
                    return poligonos + lineas + puntos > 0;
                }
            }
            catch (Exception ex)
            {
                mensaje = Textos.ShapefileImportErrorPrefix() + ex.Message;
                return false;
            }
        }

        #endregion

        #region Exportación KMZ / Shapefile

        /// <summary>Exporta el KML a un temporal y lo empaqueta como KMZ, sin abrir el visor.</summary>
        public static bool ExportArchive(SheetOptions opciones, string rutaKmz, out string mensaje)
        {
            mensaje = Textos.Empty();
            // A unique temporary KML path, so concurrent exports cannot collide.
            string temporal = Path.Combine(Path.GetTempPath(), string.Format(Textos.TempKmlFileNameFormat(), Guid.NewGuid()));
            bool abrirVisor = opciones.IsEnabled;
            // Viewer opening is switched off for the temporary KML and restored in the finally
            // block even when the export fails, leaving the caller's options unchanged.
            opciones.IsEnabled = false;
            try
            {
                // The KML export's own error message is passed through unchanged.
                if (!ExportDrawingToFile(opciones, temporal, out _, out string error))
                {
                    mensaje = error;
                    return false;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(rutaKmz));
                // An existing archive is deleted because ZipArchiveMode.Create needs a new file.
                if (File.Exists(rutaKmz)) File.Delete(rutaKmz);
                using (ZipArchive zip = ZipFile.Open(rutaKmz, ZipArchiveMode.Create))
                {
                    // A single entry named KmzMainEntryName, which ImportKml looks for first.
                    zip.CreateEntryFromFile(temporal, Textos.KmzMainEntryName(), CompressionLevel.Optimal);
                }
                mensaje = Textos.KmzSavedPrefix() + rutaKmz;
                return true;
            }
            catch (Exception ex)
            {
                mensaje = Textos.KmzErrorPrefix() + ex.Message;
                return false;
            }
            finally
            {
                opciones.IsEnabled = abrirVisor;
                try
                {
                    // The temporary file is removed; a failure to delete it is ignored.
                    if (File.Exists(temporal)) File.Delete(temporal);
                }
                catch { }
            }
        }

        /// <summary>Contenido del .prj (UTM WGS84) para el huso y hemisferio.</summary>
        private static string BuildPrj(int huso, bool sur)
        {
            // Zone 30 south gives central meridian −3 and false northing 10000000; a northern zone
            // gets false northing 0.
            int zona = Utilities.Clamp(huso, 1, 60);
            double meridianoCentral = (zona - 1) * 6.0 - 180.0 + 3.0;
            double falsoNorte = sur ? 10000000.0 : 0.0;
            string hemisferio = sur ? Textos.SouthHemisphere() : Textos.NorthHemisphere();
            return string.Format(Textos.PrjTemplateFormat(), zona, hemisferio,
                falsoNorte.ToString(Textos.NumberFormat(), CultureInfo.InvariantCulture),
                meridianoCentral.ToString(Textos.NumberFormat(), CultureInfo.InvariantCulture));
        }

        /// <summary>Escribe .shp, .shx, .dbf y .prj para un tipo de geometría (1 punto, 3 línea, 5 polígono).</summary>
        private static void WriteShapefile(string ruta, int tipo,
            List<(string Nombre, string Capa, double Area, double Longitud, List<(double X, double Y)> Puntos)> registros,
            int huso, bool sur)
        {
            // The .shx, .dbf and .prj files share the base name of the .shp and are overwritten if
            // present.
            string carpeta = Path.GetDirectoryName(ruta) ?? Textos.Empty();
            if (!string.IsNullOrEmpty(carpeta)) Directory.CreateDirectory(carpeta);
            string rutaShx = Path.ChangeExtension(ruta, Textos.ShxExtension());
            string rutaDbf = Path.ChangeExtension(ruta, Textos.DbfExtension());
            string rutaPrj = Path.ChangeExtension(ruta, Textos.PrjExtension());

            // The overall bounding box covers every record; with no points at all it is written as
            // zeros.
            double xMin = double.MaxValue, yMin = double.MaxValue;
            double xMax = double.MinValue, yMax = double.MinValue;
            foreach (var registro in registros)
            {
                foreach (var p in registro.Puntos)
                {
                    if (p.X < xMin) xMin = p.X;
                    if (p.Y < yMin) yMin = p.Y;
                    if (p.X > xMax) xMax = p.X;
                    if (p.Y > yMax) yMax = p.Y;
                }
            }
            if (xMin > xMax) xMin = yMin = xMax = yMax = 0.0;

            // The 100-byte header shared by .shp and .shx: big-endian 9994, five zero words and
            // the file length in 16-bit words, then little-endian version 1000, shape type,
            // bounding box and zero Z/M ranges. Only the length differs between the two files.
            void EscribirCabecera(BinaryWriter escritor, int longitudArchivo)
            {
                WriteInt32BigEndian(escritor, 9994);
                for (int i = 0; i < 5; i++) WriteInt32BigEndian(escritor, 0);
                WriteInt32BigEndian(escritor, longitudArchivo);
                escritor.Write(1000);
                escritor.Write(tipo);
                escritor.Write(xMin);
                escritor.Write(yMin);
                escritor.Write(xMax);
                escritor.Write(yMax);
                escritor.Write(0.0);
                escritor.Write(0.0);
                escritor.Write(0.0);
                escritor.Write(0.0);
            }

            var indices = new List<(int Desplazamiento, int Longitud)>();
            // Records are buffered in memory because the header needs the total file length before
            // they are written.
            using (var memoria = new MemoryStream())
            using (var escritor = new BinaryWriter(memoria))
            {
                int numero = 1;
                foreach (var registro in registros)
                {
                    // Record offset in 16-bit words: the 50-word header plus the bytes written so
                    // far divided by 2; the first record is at 50.
                    int desplazamiento = 50 + (int)(memoria.Position / 2L);
                    if (tipo == 1)
                    {
                        // A point record holds 20 bytes, its type and two doubles, so 10 words;
                        // only the first point of the entry is written.
                        int longitud = 10;
                        WriteInt32BigEndian(escritor, numero++);
                        WriteInt32BigEndian(escritor, longitud);
                        escritor.Write(1);
                        escritor.Write(registro.Puntos[0].X);
                        escritor.Write(registro.Puntos[0].Y);
                        indices.Add((desplazamiento, longitud));
                    }
                    else
                    {
                        var pts = new List<(double X, double Y)>(registro.Puntos);
                        // Polygon rings must close, so the first point is appended when the ends
                        // differ by more than 1e-06.
                        if (tipo == 5 && pts.Count >= 3
                            && (Math.Abs(pts[0].X - pts[pts.Count - 1].X) > 1e-06 || Math.Abs(pts[0].Y - pts[pts.Count - 1].Y) > 1e-06))
                            pts.Add(pts[0]);
                        // Outer polygon rings are written clockwise.
                        if (tipo == 5)
                        {
                            double areaDoble = 0.0;
                            for (int i = 0; i + 1 < pts.Count; i++)
                                areaDoble += pts[i].X * pts[i + 1].Y - pts[i + 1].X * pts[i].Y;
                            if (areaDoble > 0.0) pts.Reverse();
                        }

                        double rxMin = pts.Min(p => p.X);
                        double ryMin = pts.Min(p => p.Y);
                        double rxMax = pts.Max(p => p.X);
                        double ryMax = pts.Max(p => p.Y);
                        // Content is 48 bytes of type, box, counts and one part index plus 16 per
                        // point, halved into words. A square with 4 points closed to 5 gives (48 +
                        // 80)/2 = 64 words.
                        int longitud = (48 + pts.Count * 16) / 2;
                        WriteInt32BigEndian(escritor, numero++);
                        WriteInt32BigEndian(escritor, longitud);
                        escritor.Write(tipo);
                        escritor.Write(rxMin);
                        escritor.Write(ryMin);
                        escritor.Write(rxMax);
                        escritor.Write(ryMax);
                        // One part per record with start index 0, so each entry is a single ring
                        // or line.
                        escritor.Write(1);
                        escritor.Write(pts.Count);
                        escritor.Write(0);
                        foreach (var p in pts)
                        {
                            escritor.Write(p.X);
                            escritor.Write(p.Y);
                        }
                        indices.Add((desplazamiento, longitud));
                    }
                }

                using (var shp = new BinaryWriter(File.Create(ruta)))
                {
                    // The .shp length is the header plus every record, in words.
                    EscribirCabecera(shp, 50 + (int)(memoria.Length / 2L));
                    shp.Write(memoria.ToArray());
                }

                using (var shx = new BinaryWriter(File.Create(rutaShx)))
                {
                    // Each index entry takes 8 bytes (4 words): three records give 50 + 12 = 62
                    // words.
                    EscribirCabecera(shx, 50 + indices.Count * 4);
                    foreach (var indice in indices)
                    {
                        WriteInt32BigEndian(shx, indice.Desplazamiento);
                        WriteInt32BigEndian(shx, indice.Longitud);
                    }
                }

                (string Nombre, char Tipo, byte Longitud, byte Decimales)[] campos =
                {
                    (Textos.IdFieldName(), 'N', (byte)10, (byte)0),
                    (Textos.NameFieldName(), 'C', (byte)60, (byte)0),
                    (Textos.LayerFieldName(), 'C', (byte)32, (byte)0),
                    (Textos.AreaFieldName(), 'N', (byte)16, (byte)2),
                    (Textos.LengthFieldName(), 'N', (byte)14, (byte)2)
                };
                // Header of 32 bytes, one 32-byte descriptor per field and a terminator byte: 193.
                // Records are the deletion flag plus the field widths: 1 + 10 + 60 + 32 + 16 + 14
                // = 133.
                short longitudCabecera = (short)(32 + campos.Length * 32 + 1);
                short longitudRegistro = (short)(1 + campos.Sum(c => (int)c.Longitud));
                Encoding latin1 = Utilities.GetLatin1Encoding();

                using (var dbf = new BinaryWriter(File.Create(rutaDbf), latin1))
                {
                    DateTime hoy = DateTime.Today;
                    // dBase III header: version 3, then year − 1900, month and day of today.
                    dbf.Write((byte)3);
                    dbf.Write((byte)(hoy.Year - 1900));
                    dbf.Write((byte)hoy.Month);
                    dbf.Write((byte)hoy.Day);
                    dbf.Write(registros.Count);
                    dbf.Write(longitudCabecera);
                    dbf.Write(longitudRegistro);
                    dbf.Write(new byte[20]);
                    foreach (var campo in campos)
                    {
                        // Names are ASCII, null-padded to 11 bytes.
                        byte[] nombre = new byte[11];
                        byte[] ascii = Encoding.ASCII.GetBytes(campo.Nombre);
                        Array.Copy(ascii, nombre, Math.Min(ascii.Length, 11));
                        dbf.Write(nombre);
                        dbf.Write((byte)campo.Tipo);
                        // Write(0) with an int writes four zero bytes; with the length, decimals
                        // and 14 reserved bytes the descriptor totals 32.
                        dbf.Write(0);
                        dbf.Write(campo.Longitud);
                        dbf.Write(campo.Decimales);
                        dbf.Write(new byte[14]);
                    }
                    // 0x0D ends the field descriptors.
                    dbf.Write((byte)13);

                    for (int i = 0; i < registros.Count; i++)
                    {
                        var registro = registros[i];
                        // Each record starts with a space, meaning not deleted; text fields are
                        // left-aligned, numeric ones right-aligned, all cut to their width.
                        dbf.Write((byte)32);
                        // The id is the 1-based record number, matching the shape record order.
                        dbf.Write(latin1.GetBytes(PadLeftFixed((i + 1).ToString(CultureInfo.InvariantCulture), 10)));
                        dbf.Write(latin1.GetBytes(PadRightFixed(registro.Nombre, 60)));
                        dbf.Write(latin1.GetBytes(PadRightFixed(registro.Capa, 32)));
                        dbf.Write(latin1.GetBytes(PadLeftFixed(registro.Area.ToString(Textos.TwoDecimalsFormat(), CultureInfo.InvariantCulture), 16)));
                        dbf.Write(latin1.GetBytes(PadLeftFixed(registro.Longitud.ToString(Textos.TwoDecimalsFormat(), CultureInfo.InvariantCulture), 14)));
                    }
                    // 0x1A marks the end of the dBase data.
                    dbf.Write((byte)26);
                }

                // The .prj describes UTM WGS84 for the options' zone and hemisphere; coordinates
                // are written as drawing UTM values, unconverted.
                File.WriteAllText(rutaPrj, BuildPrj(huso, sur), Encoding.ASCII);
            }
        }

        /// <summary>
        /// Exporta polígonos, líneas y puntos a Shapefiles. Con un solo tipo se usa la
        /// ruta tal cual; con varios, un archivo por tipo con sufijo.
        /// </summary>
        public static bool ExportShapefiles(SheetOptions opciones, string ruta, out List<string> archivos, out string mensaje)
        {
            archivos = new List<string>();
            mensaje = Textos.Empty();
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { mensaje = Textos.NoActiveDocument(); return false; }

            var poligonos = new List<(string Nombre, string Capa, double Area, double Longitud, List<(double X, double Y)> Puntos)>();
            var lineas = new List<(string Nombre, string Capa, double Area, double Longitud, List<(double X, double Y)> Puntos)>();
            var puntos = new List<(string Nombre, string Capa, double Area, double Longitud, List<(double X, double Y)> Puntos)>();
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // Only lightweight polylines, lines, circles and points are taken, plus texts,
                    // mtexts and blocks when IsReadOnly is set; other entity types are passed
                    // over.
                    foreach (ObjectId id in opciones.Entities)
                    {
                        if (id.IsNull || id.IsErased) continue;
                        Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;
                        string capa = ent.Layer ?? Textos.Zero();

                        // Vertices only: bulged segments become straight chords in the shapefile.
                        if (ent is Polyline pl && pl.NumberOfVertices >= 2)
                        {
                            var pts = new List<(double X, double Y)>();
                            for (int i = 0; i < pl.NumberOfVertices; i++)
                            {
                                Point2d p = pl.GetPoint2dAt(i);
                                pts.Add((p.X, p.Y));
                            }
                            // Closed by flag, or by matching ends within 0.0001 with at least
                            // three vertices; closed ones with three or more vertices are polygons
                            // carrying area and perimeter.
                            bool cerrada = pl.Closed
                                || (pts.Count >= 3 && Math.Abs(pts[0].X - pts[pts.Count - 1].X) < 0.0001 && Math.Abs(pts[0].Y - pts[pts.Count - 1].Y) < 0.0001);
                            if (cerrada && pts.Count >= 3)
                                poligonos.Add((string.Format(Textos.PolygonNameFormat(), poligonos.Count + 1), capa, pl.Area, pl.Length, pts));
                            else
                                lineas.Add((string.Format(Textos.LineNameFormat(), lineas.Count + 1), capa, 0.0, pl.Length, pts));
                        }
                        else if (ent is Line linea)
                        {
                            var pts = new List<(double X, double Y)>
                            {
                                (linea.StartPoint.X, linea.StartPoint.Y),
                                (linea.EndPoint.X, linea.EndPoint.Y)
                            };
                            lineas.Add((string.Format(Textos.LineNameFormat(), lineas.Count + 1), capa, 0.0, linea.Length, pts));
                        }
                        else if (ent is Circle circulo)
                        {
                            // Circles become 48-point polygons but keep the exact πr² area and 2πr
                            // perimeter in their attributes.
                            var pts = new List<(double X, double Y)>();
                            for (int i = 0; i < 48; i++)
                            {
                                double angulo = 2.0 * Math.PI * i / 48.0;
                                pts.Add((circulo.Center.X + circulo.Radius * Math.Cos(angulo), circulo.Center.Y + circulo.Radius * Math.Sin(angulo)));
                            }
                            poligonos.Add((string.Format(Textos.CircleNameFormat(), poligonos.Count + 1), capa,
                                Math.PI * circulo.Radius * circulo.Radius, 2.0 * Math.PI * circulo.Radius, pts));
                        }
                        else if (ent is DBPoint punto)
                        {
                            puntos.Add((string.Format(Textos.PointNameFormat(), puntos.Count + 1), capa, 0.0, 0.0,
                                new List<(double X, double Y)> { (punto.Position.X, punto.Position.Y) }));
                        }
                        else if (ent is DBText texto && opciones.IsReadOnly)
                        {
                            // Texts use Position here, not AlignmentPoint as the KML export does.
                            puntos.Add((texto.TextString.Trim(), capa, 0.0, 0.0,
                                new List<(double X, double Y)> { (texto.Position.X, texto.Position.Y) }));
                        }
                        else if (ent is MText mtexto && opciones.IsReadOnly)
                        {
                            string contenido = (mtexto.Text ?? Textos.Empty()).Replace(Textos.CarriageReturn(), Textos.Space()).Replace(Textos.NewLine(), Textos.Space()).Trim();
                            puntos.Add((contenido, capa, 0.0, 0.0,
                                new List<(double X, double Y)> { (mtexto.Location.X, mtexto.Location.Y) }));
                        }
                        else if (ent is BlockReference bloque && opciones.IsReadOnly)
                        {
                            puntos.Add((bloque.Name, capa, 0.0, 0.0,
                                new List<(double X, double Y)> { (bloque.Position.X, bloque.Position.Y) }));
                        }
                    }
                    tr.Commit();
                }

                // Counts how many of the three kinds have content; none fails with
                // NothingToExport.
                int tipos = (poligonos.Count > 0 ? 1 : 0) + (lineas.Count > 0 ? 1 : 0) + (puntos.Count > 0 ? 1 : 0);
                if (tipos == 0) { mensaje = Textos.NothingToExport(); return false; }

                string carpeta = Path.GetDirectoryName(ruta) ?? Textos.Empty();
                string nombreBase = Path.GetFileNameWithoutExtension(ruta);
                if (poligonos.Count > 0)
                {
                    // With one kind the given path is used as is; with several each kind gets the
                    // base name plus its suffix in the same folder.
                    string destino = tipos == 1 ? ruta : Path.Combine(carpeta, nombreBase + Textos.PolygonFileSuffix());
                    // Type 5 is polygon, 3 line, 1 point; the zone and hemisphere go into the
                    // .prj.
                    WriteShapefile(destino, 5, poligonos, opciones.Priority, opciones.IsVisible);
                    archivos.Add(destino);
                }
                if (lineas.Count > 0)
                {
                    string destino = tipos == 1 ? ruta : Path.Combine(carpeta, nombreBase + Textos.LineFileSuffix());
                    WriteShapefile(destino, 3, lineas, opciones.Priority, opciones.IsVisible);
                    archivos.Add(destino);
                }
                if (puntos.Count > 0)
                {
                    string destino = tipos == 1 ? ruta : Path.Combine(carpeta, nombreBase + Textos.PointFileSuffix());
                    WriteShapefile(destino, 1, puntos, opciones.Priority, opciones.IsVisible);
                    archivos.Add(destino);
                }

                // The frame is cleared only after every file is written.
                ClearBoundaryAndRegen();
                mensaje = Textos.ShapefileExportedPrefix() + opciones.Description + Textos.ShapefileExportedSeparator()
                    + string.Format(Textos.FeatureCountsFormat(), poligonos.Count, lineas.Count, puntos.Count)
                    + Textos.FilesLabel() + string.Join(Textos.NewLine(), archivos);
                return true;
            }
            catch (Exception ex)
            {
                mensaje = Textos.ShapefileExportErrorPrefix() + ex.Message;
                return false;
            }
        }

        #endregion

        #region Exportación DXF / GeoJSON / GPX / CSV

        /// <summary>Reparte las entidades del área de trabajo en polígonos, líneas y puntos (coordenadas del dibujo).</summary>
        private static bool CollectGeometry(SheetOptions opciones,
            out List<(string Nombre, string Capa, double Area, double Longitud, List<(double X, double Y)> Puntos)> poligonos,
            out List<(string Nombre, string Capa, double Area, double Longitud, List<(double X, double Y)> Puntos)> lineas,
            out List<(string Nombre, string Capa, double Area, double Longitud, List<(double X, double Y)> Puntos)> puntos,
            out string mensaje)
        {
            // Shared collector for the DXF, GeoJSON, GPX and CSV exports; unlike the shapefile
            // loop it also takes 2D and 3D polylines and arcs, and keeps coordinates in drawing
            // units.
            poligonos = new List<(string, string, double, double, List<(double X, double Y)>)>();
            lineas = new List<(string, string, double, double, List<(double X, double Y)>)>();
            puntos = new List<(string, string, double, double, List<(double X, double Y)>)>();
            mensaje = Textos.Empty();
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { mensaje = Textos.NoActiveDocument(); return false; }

            // The lock and a read transaction cover the whole collection; nothing is modified.
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                IEnumerable<ObjectId> entidades = opciones.Entities ?? Enumerable.Empty<ObjectId>();
                foreach (ObjectId id in entidades)
                {
                    if (id.IsNull || id.IsErased) continue;
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null || ent.IsErased) continue;
                    string capa = string.IsNullOrWhiteSpace(ent.Layer) ? Textos.Zero() : ent.Layer;

                    // Same closure rule as the shapefile export; names come from resource formats
                    // with running 1-based numbers per kind.
                    if (ent is Polyline pl && pl.NumberOfVertices >= 2)
                    {
                        var pts = new List<(double X, double Y)>();
                        for (int i = 0; i < pl.NumberOfVertices; i++)
                        {
                            Point2d p = pl.GetPoint2dAt(i);
                            pts.Add((p.X, p.Y));
                        }
                        bool cerrada = pl.Closed
                            || (pts.Count >= 3 && Math.Abs(pts[0].X - pts[pts.Count - 1].X) < 0.0001 && Math.Abs(pts[0].Y - pts[pts.Count - 1].Y) < 0.0001);
                        if (cerrada && pts.Count >= 3)
                            poligonos.Add((string.Format(Textos.PolygonNameFormat(), poligonos.Count + 1), capa, pl.Area, pl.Length, pts));
                        else
                            lineas.Add((string.Format(Textos.LineNameFormat(), lineas.Count + 1), capa, 0.0, pl.Length, pts));
                    }
                    else if (ent is Polyline2d pl2d)
                    {
                        var pts = new List<(double X, double Y)>();
                        foreach (ObjectId idVertice in pl2d)
                        {
                            if (tr.GetObject(idVertice, OpenMode.ForRead) is Vertex2d vertice)
                                pts.Add((vertice.Position.X, vertice.Position.Y));
                        }
                        // Old-style polylines with fewer than two vertices are skipped; their area
                        // and length are recorded as 0.
                        if (pts.Count < 2) continue;
                        if (pl2d.Closed && pts.Count >= 3)
                            poligonos.Add((string.Format(Textos.Polyline2dPolygonNameFormat(), poligonos.Count + 1), capa, 0.0, 0.0, pts));
                        else
                            lineas.Add((string.Format(Textos.Polyline2dLineNameFormat(), lineas.Count + 1), capa, 0.0, 0.0, pts));
                    }
                    else if (ent is Polyline3d pl3d)
                    {
                        var pts = new List<(double X, double Y)>();
                        foreach (ObjectId idVertice in pl3d)
                        {
                            if (tr.GetObject(idVertice, OpenMode.ForRead) is PolylineVertex3d vertice)
                                pts.Add((vertice.Position.X, vertice.Position.Y));
                        }
                        if (pts.Count < 2) continue;
                        if (pl3d.Closed && pts.Count >= 3)
                            poligonos.Add((string.Format(Textos.Polyline3dPolygonNameFormat(), poligonos.Count + 1), capa, 0.0, 0.0, pts));
                        else
                            lineas.Add((string.Format(Textos.Polyline3dLineNameFormat(), lineas.Count + 1), capa, 0.0, 0.0, pts));
                    }
                    else if (ent is Line linea)
                    {
                        var pts = new List<(double X, double Y)>
                        {
                            (linea.StartPoint.X, linea.StartPoint.Y),
                            (linea.EndPoint.X, linea.EndPoint.Y)
                        };
                        lineas.Add((string.Format(Textos.LineNameFormat(), lineas.Count + 1), capa, 0.0, linea.Length, pts));
                    }
                    else if (ent is Circle circulo)
                    {
                        var pts = new List<(double X, double Y)>();
                        for (int i = 0; i < 48; i++)
                        {
                            double angulo = 2.0 * Math.PI * i / 48.0;
                            pts.Add((circulo.Center.X + circulo.Radius * Math.Cos(angulo), circulo.Center.Y + circulo.Radius * Math.Sin(angulo)));
                        }
                        poligonos.Add((string.Format(Textos.CircleNameFormat(), poligonos.Count + 1), capa,
                            Math.PI * circulo.Radius * circulo.Radius, 2.0 * Math.PI * circulo.Radius, pts));
                    }
                    else if (ent is Arc arco)
                    {
                        var pts = new List<(double X, double Y)>();
                        // Arcs sweep counterclockwise with the same wrap rule as the KML export,
                        // sampled at a fixed 25 points.
                        double barrido = arco.EndAngle - arco.StartAngle;
                        if (barrido <= 0.0) barrido += 2.0 * Math.PI;
                        for (int i = 0; i <= 24; i++)
                        {
                            double angulo = arco.StartAngle + barrido * i / 24.0;
                            pts.Add((arco.Center.X + arco.Radius * Math.Cos(angulo), arco.Center.Y + arco.Radius * Math.Sin(angulo)));
                        }
                        lineas.Add((string.Format(Textos.ArcNameFormat(), lineas.Count + 1), capa, 0.0, arco.Length, pts));
                    }
                    else if (ent is DBPoint punto)
                    {
                        puntos.Add((string.Format(Textos.PointNameFormat(), puntos.Count + 1), capa, 0.0, 0.0,
                            new List<(double X, double Y)> { (punto.Position.X, punto.Position.Y) }));
                    }
                    else if (ent is DBText texto && opciones.IsReadOnly)
                    {
                        puntos.Add((texto.TextString.Trim(), capa, 0.0, 0.0,
                            new List<(double X, double Y)> { (texto.Position.X, texto.Position.Y) }));
                    }
                    else if (ent is MText mtexto && opciones.IsReadOnly)
                    {
                        string contenido = (mtexto.Text ?? Textos.Empty()).Replace(Textos.CarriageReturn(), Textos.Space()).Replace(Textos.NewLine(), Textos.Space()).Trim();
                        puntos.Add((contenido, capa, 0.0, 0.0,
                            new List<(double X, double Y)> { (mtexto.Location.X, mtexto.Location.Y) }));
                    }
                    else if (ent is BlockReference bloque && opciones.IsReadOnly)
                    {
                        puntos.Add((bloque.Name, capa, 0.0, 0.0,
                            new List<(double X, double Y)> { (bloque.Position.X, bloque.Position.Y) }));
                    }
                }
                tr.Commit();
            }

            // Fails with NoGeometry when none of the three lists received anything.
            if (poligonos.Count == 0 && lineas.Count == 0 && puntos.Count == 0)
            {
                mensaje = Textos.NoGeometry();
                return false;
            }
            return true;
        }

        /// <summary>DXF ASCII mínimo (cabecera y entidades) en coordenadas del dibujo.</summary>
        public static bool ExportDxf(SheetOptions opciones, string ruta, out string mensaje)
        {
            mensaje = Textos.Empty();
            // CollectGeometry sets the message on failure, so it is returned unchanged.
            if (!CollectGeometry(opciones, out var poligonos, out var lineas, out var puntos, out mensaje)) return false;

            try
            {
                string carpeta = Path.GetDirectoryName(ruta);
                if (!string.IsNullOrWhiteSpace(carpeta)) Directory.CreateDirectory(carpeta);

                var dxf = new StringBuilder();
                CultureInfo cultura = CultureInfo.InvariantCulture;

                // A DXF pair is the group code on one line and its value on the next.
                void Par(int codigo, string valor)
                {
                    dxf.Append(codigo).Append(Textos.LineBreak()).Append(valor).Append(Textos.LineBreak());
                }

                // Numbers are written with six decimals in the invariant culture so a comma
                // decimal separator never appears.
                void ParNumero(int codigo, double valor)
                {
                    dxf.Append(codigo).Append(Textos.LineBreak()).Append(valor.ToString(Textos.SixDecimalsFormat(), cultura)).Append(Textos.LineBreak());
                }

                // Old-style POLYLINE: group 66 = 1 says vertices follow, 70 is the closed flag,
                // then one VERTEX per point and SEQEND.
                void Polilinea(string capa, List<(double X, double Y)> pts, bool cerrada)
                {
                    if (pts.Count < 2) return;
                    Par(0, Textos.DxfPolyline());
                    Par(8, capa);
                    Par(66, Textos.One());
                    Par(70, cerrada ? Textos.One() : Textos.Zero());
                    foreach (var p in pts)
                    {
                        Par(0, Textos.DxfVertex());
                        Par(8, capa);
                        ParNumero(10, p.X);
                        ParNumero(20, p.Y);
                        ParNumero(30, 0.0);
                    }
                    Par(0, Textos.DxfSeqEnd());
                }

                // The header holds only $ACADVER; no tables section is written, so layers exist
                // only as names on entities.
                Par(0, Textos.DxfSection());
                Par(2, Textos.DxfHeaderName());
                Par(9, Textos.DxfAcadVerVariable());
                Par(1, Textos.DxfAcadVerValue());
                Par(0, Textos.DxfEndSection());
                Par(0, Textos.DxfSection());
                Par(2, Textos.DxfEntitiesName());

                // Polygons, then lines, then points, each in collection order.
                foreach (var poligono in poligonos) Polilinea(poligono.Capa, poligono.Puntos, true);
                foreach (var linea in lineas) Polilinea(linea.Capa, linea.Puntos, false);
                foreach (var punto in puntos)
                {
                    if (punto.Puntos.Count == 0) continue;
                    var p = punto.Puntos[0];
                    Par(0, Textos.DxfPoint());
                    Par(8, punto.Capa);
                    ParNumero(10, p.X);
                    ParNumero(20, p.Y);
                    ParNumero(30, 0.0);
                    // Named points get a TEXT 0.5 units up and right, 1.5 units high, with line
                    // breaks flattened.
                    if (!string.IsNullOrWhiteSpace(punto.Nombre))
                    {
                        Par(0, Textos.DxfText());
                        Par(8, punto.Capa);
                        ParNumero(10, p.X + 0.5);
                        ParNumero(20, p.Y + 0.5);
                        ParNumero(30, 0.0);
                        ParNumero(40, 1.5);
                        Par(1, punto.Nombre.Replace(Textos.CarriageReturn(), Textos.Space()).Replace(Textos.NewLine(), Textos.Space()));
                    }
                }

                Par(0, Textos.DxfEndSection());
                Par(0, Textos.DxfEof());
                // Written as ASCII, so characters outside ASCII in names and layers become '?'.
                File.WriteAllText(ruta, dxf.ToString(), Encoding.ASCII);
                ClearBoundaryAndRegen();
                mensaje = Textos.DxfExportedPrefix() + opciones.Description + Textos.SummarySeparator()
                    + string.Format(Textos.DxfCountsFormat(), poligonos.Count, lineas.Count, puntos.Count) + Textos.PathLabel() + ruta;
                return true;
            }
            catch (Exception ex)
            {
                mensaje = Textos.DxfErrorPrefix() + ex.Message;
                return false;
            }
        }

        /// <summary>GeoJSON en lon/lat WGS84 con nombre, capa, medidas y zona por elemento.</summary>
        public static bool ExportFeatureList(SheetOptions opciones, string ruta, out string mensaje)
        {
            mensaje = Textos.Empty();
            if (!CollectGeometry(opciones, out var poligonos, out var lineas, out var puntos, out mensaje)) return false;

            try
            {
                string carpeta = Path.GetDirectoryName(ruta);
                if (!string.IsNullOrWhiteSpace(carpeta)) Directory.CreateDirectory(carpeta);

                CultureInfo cultura = CultureInfo.InvariantCulture;
                var elementos = new List<string>();

                foreach (var poligono in poligonos)
                {
                    var coordenadas = new List<string>();
                    foreach (var p in poligono.Puntos)
                    {
                        // Each vertex is converted with the options' zone and hemisphere; GeoJSON
                        // wants longitude before latitude.
                        var geo = UtmToLatLon(p.X, p.Y, opciones.Priority, opciones.IsVisible);
                        coordenadas.Add(Textos.JsonOpenBracket() + geo.longitudGrados.ToString(Textos.CoordinateFormat(), cultura)
                            + Textos.Comma() + geo.latitudGrados.ToString(Textos.CoordinateFormat(), cultura) + Textos.JsonCloseBracket());
                    }
                    // The ring is closed by comparing the formatted strings, so ends that are
                    // equal after rounding count as closed.
                    if (coordenadas.Count >= 3 && coordenadas[0] != coordenadas[coordenadas.Count - 1]) coordenadas.Add(coordenadas[0]);

                    // The feature is assembled by string concatenation from resource fragments;
                    // names, layers and the zone description pass through EscapeText.
                    elementos.Add(Textos.FeatureNamePrefix() + EscapeText(poligono.Nombre)
                        + Textos.FeatureLayerPrefix() + EscapeText(poligono.Capa)
                        + Textos.FeatureAreaPrefix() + poligono.Area.ToString(Textos.TwoDecimalsFormat(), cultura)
                        + Textos.FeatureLengthPrefix() + poligono.Longitud.ToString(Textos.TwoDecimalsFormat(), cultura)
                        + Textos.FeatureZonePrefix() + EscapeText(opciones.Description)
                        + Textos.PolygonGeometryPrefix() + string.Join(Textos.Comma(), coordenadas)
                        + Textos.PolygonGeometrySuffix());
                }

                foreach (var linea in lineas)
                {
                    var coordenadas = new List<string>();
                    foreach (var p in linea.Puntos)
                    {
                        var geo = UtmToLatLon(p.X, p.Y, opciones.Priority, opciones.IsVisible);
                        coordenadas.Add(Textos.JsonOpenBracket() + geo.longitudGrados.ToString(Textos.CoordinateFormat(), cultura)
                            + Textos.Comma() + geo.latitudGrados.ToString(Textos.CoordinateFormat(), cultura) + Textos.JsonCloseBracket());
                    }

                    // Line features carry length but no area.
                    elementos.Add(Textos.FeatureNamePrefix() + EscapeText(linea.Nombre)
                        + Textos.FeatureLayerPrefix() + EscapeText(linea.Capa)
                        + Textos.LineLengthPrefix() + linea.Longitud.ToString(Textos.TwoDecimalsFormat(), cultura)
                        + Textos.FeatureZonePrefix() + EscapeText(opciones.Description)
                        + Textos.LineGeometryPrefix() + string.Join(Textos.Comma(), coordenadas)
                        + Textos.GeometrySuffix());
                }

                foreach (var punto in puntos)
                {
                    if (punto.Puntos.Count == 0) continue;
                    var p = punto.Puntos[0];
                    var geo = UtmToLatLon(p.X, p.Y, opciones.Priority, opciones.IsVisible);
                    // Point features also keep their drawing X and Y, with six decimals, next to
                    // the geographic geometry.
                    elementos.Add(Textos.FeatureNamePrefix() + EscapeText(punto.Nombre)
                        + Textos.FeatureLayerPrefix() + EscapeText(punto.Capa)
                        + Textos.PointXPrefix() + p.X.ToString(Textos.SixDecimalsFormat(), cultura)
                        + Textos.PointYPrefix() + p.Y.ToString(Textos.SixDecimalsFormat(), cultura)
                        + Textos.FeatureZonePrefix() + EscapeText(opciones.Description)
                        + Textos.PointGeometryPrefix() + geo.longitudGrados.ToString(Textos.CoordinateFormat(), cultura)
                        + Textos.Comma() + geo.latitudGrados.ToString(Textos.CoordinateFormat(), cultura)
                        + Textos.GeometrySuffix());
                }

                string json = Textos.CollectionPrefix() + EscapeText(opciones.Title) + Textos.FeaturesPrefix()
                    + string.Join(Textos.FeatureSeparator(), elementos) + Textos.CollectionSuffix();
                // UTF-8 without a byte-order mark.
                File.WriteAllText(ruta, json, new UTF8Encoding(false));
                ClearBoundaryAndRegen();
                mensaje = Textos.GeoJsonExportedPrefix() + string.Format(Textos.FeatureCountsFormat(), poligonos.Count, lineas.Count, puntos.Count)
                    + Textos.PathLabel() + ruta;
                return true;
            }
            catch (Exception ex)
            {
                mensaje = Textos.GeoJsonErrorPrefix() + ex.Message;
                return false;
            }
        }

        /// <summary>GPX: los puntos como waypoints y polígonos / líneas como tracks.</summary>
        public static bool ExportCoordinateReport(SheetOptions opciones, string ruta, out string mensaje)
        {
            mensaje = Textos.Empty();
            if (!CollectGeometry(opciones, out var poligonos, out var lineas, out var puntos, out mensaje)) return false;

            try
            {
                string carpeta = Path.GetDirectoryName(ruta);
                if (!string.IsNullOrWhiteSpace(carpeta)) Directory.CreateDirectory(carpeta);

                CultureInfo cultura = CultureInfo.InvariantCulture;
                var gpx = new StringBuilder();

                // One track with one segment per polygon or line; fewer than two points writes
                // nothing, and closed shapes with at least three points repeat their first point
                // at the end.
                void Pista(string nombre, string capa, List<(double X, double Y)> pts, bool cerrada)
                {
                    if (pts.Count < 2) return;
                    gpx.AppendLine(Textos.TrackNamePrefix() + EscapeAttribute(nombre) + Textos.DescPrefix() + EscapeAttribute(capa) + Textos.TrackSegmentOpen());
                    foreach (var p in pts)
                    {
                        var geo = UtmToLatLon(p.X, p.Y, opciones.Priority, opciones.IsVisible);
                        gpx.AppendLine(Textos.TrackPointLatPrefix() + geo.latitudGrados.ToString(Textos.CoordinateFormat(), cultura)
                            + Textos.LonAttributePrefix() + geo.longitudGrados.ToString(Textos.CoordinateFormat(), cultura) + Textos.TrackPointSuffix());
                    }
                    if (cerrada && pts.Count >= 3)
                    {
                        var geo = UtmToLatLon(pts[0].X, pts[0].Y, opciones.Priority, opciones.IsVisible);
                        gpx.AppendLine(Textos.TrackPointLatPrefix() + geo.latitudGrados.ToString(Textos.CoordinateFormat(), cultura)
                            + Textos.LonAttributePrefix() + geo.longitudGrados.ToString(Textos.CoordinateFormat(), cultura) + Textos.TrackPointSuffix());
                    }
                    gpx.AppendLine(Textos.TrackClose());
                }

                // Waypoints are written before tracks, the element order the GPX schema requires.
                gpx.AppendLine(Textos.XmlDeclaration());
                gpx.AppendLine(Textos.GpxOpen());
                gpx.AppendLine(Textos.MetadataNamePrefix() + EscapeAttribute(opciones.Title) + Textos.MetadataNameSuffix());
                foreach (var punto in puntos)
                {
                    if (punto.Puntos.Count == 0) continue;
                    var geo = UtmToLatLon(punto.Puntos[0].X, punto.Puntos[0].Y, opciones.Priority, opciones.IsVisible);
                    gpx.AppendLine(Textos.WaypointLatPrefix() + geo.latitudGrados.ToString(Textos.CoordinateFormat(), cultura)
                        + Textos.LonAttributePrefix() + geo.longitudGrados.ToString(Textos.CoordinateFormat(), cultura)
                        + Textos.WaypointNamePrefix() + EscapeAttribute(punto.Nombre)
                        + Textos.DescPrefix() + EscapeAttribute(punto.Capa) + Textos.WaypointSuffix());
                }
                // Polygon tracks first, then line tracks, each in collection order.
                foreach (var poligono in poligonos) Pista(poligono.Nombre, poligono.Capa, poligono.Puntos, true);
                foreach (var linea in lineas) Pista(linea.Nombre, linea.Capa, linea.Puntos, false);
                gpx.AppendLine(Textos.GpxClose());

                // UTF-8 without a byte-order mark.
                File.WriteAllText(ruta, gpx.ToString(), new UTF8Encoding(false));
                ClearBoundaryAndRegen();
                // Tracks and waypoints are counted separately in the message.
                mensaje = Textos.GpxExportedPrefix() + string.Format(Textos.GpxCountsFormat(), poligonos.Count + lineas.Count, puntos.Count)
                    + Textos.PathLabel() + ruta;
                return true;
            }
            catch (Exception ex)
            {
                mensaje = Textos.GpxErrorPrefix() + ex.Message;
                return false;
            }
        }

        /// <summary>CSV con un renglón por vértice: coordenadas del dibujo y geográficas.</summary>
        public static bool ExportSectionedFile(SheetOptions opciones, string ruta, out string mensaje)
        {
            mensaje = Textos.Empty();
            if (!CollectGeometry(opciones, out var poligonos, out var lineas, out var puntos, out mensaje)) return false;

            try
            {
                string carpeta = Path.GetDirectoryName(ruta);
                if (!string.IsNullOrWhiteSpace(carpeta)) Directory.CreateDirectory(carpeta);

                CultureInfo cultura = CultureInfo.InvariantCulture;
                var csv = new StringBuilder();
                int filas = 0;

                // One row per vertex with nine columns: name, type, layer, vertex number from 1,
                // drawing X and Y, latitude, longitude and zone description.
                void Grupo(string tipo, List<(string Nombre, string Capa, double Area, double Longitud, List<(double X, double Y)> Puntos)> grupo)
                {
                    foreach (var elemento in grupo)
                    {
                        for (int i = 0; i < elemento.Puntos.Count; i++)
                        {
                            var p = elemento.Puntos[i];
                            var geo = UtmToLatLon(p.X, p.Y, opciones.Priority, opciones.IsVisible);
                            csv.AppendLine(string.Join(Textos.Comma(), new[]
                            {
                                QuoteField(elemento.Nombre),
                                tipo,
                                QuoteField(elemento.Capa),
                                string.Format(Textos.VertexNumberFormat(), i + 1),
                                p.X.ToString(Textos.SixDecimalsFormat(), cultura),
                                p.Y.ToString(Textos.SixDecimalsFormat(), cultura),
                                geo.latitudGrados.ToString(Textos.CoordinateFormat(), cultura),
                                geo.longitudGrados.ToString(Textos.CoordinateFormat(), cultura),
                                QuoteField(opciones.Description)
                            }));
                            filas++;
                        }
                    }
                }

                // Header row, then polygons, lines and points; points give one row each.
                csv.AppendLine(Textos.CsvHeader());
                Grupo(Textos.PolygonTypeName(), poligonos);
                Grupo(Textos.LineTypeName(), lineas);
                Grupo(Textos.PointTypeName(), puntos);
                // UTF-8 with a byte-order mark, so spreadsheet programs detect the encoding.
                File.WriteAllText(ruta, csv.ToString(), new UTF8Encoding(true));
                ClearBoundaryAndRegen();
                mensaje = string.Format(Textos.CsvExportedFormat(), filas) + Textos.PathLabel() + ruta;
                return true;
            }
            catch (Exception ex)
            {
                mensaje = Textos.CsvErrorPrefix() + ex.Message;
                return false;
            }
        }

        public static readonly (string, int, bool)[] LayerDefinitions =
        {
            (Textos.LayerDefinition1(), 17, true),
            (Textos.LayerDefinition2(), 18, true),
            (Textos.LayerDefinition3(), 19, true),
            (Textos.LayerDefinition4(), 16, true),
            (Textos.LayerDefinition5(), 20, true),
            (Textos.LayerDefinition6(), 21, true),
            (Textos.LayerDefinition7(), 17, false),
            (Textos.LayerDefinition8(), 18, false),
            (Textos.LayerDefinition9(), 19, false),
            (Textos.LayerDefinition10(), 16, false),
            (Textos.LayerDefinition11(), 15, false),
            (Textos.LayerDefinition12(), 14, false)
        };

        #endregion

        #region Texto de campos

        /// <summary>
        /// Null becomes spaces; longer text is cut to the width. "ABC" at width 5 gives "ABC  ".
        /// </summary>
        private static string PadRightFixed(string texto, int ancho)
        {
            if ((texto ?? Textos.Empty()).Length <= ancho) return (texto ?? Textos.Empty()).PadRight(ancho, ' ');
            return texto.Substring(0, ancho);
        }

        /// <summary>
        /// Right-aligns and cuts long text to its leftmost characters, so a number wider than the
        /// field loses its trailing digits. "12" at width 10 gives eight spaces then "12".
        /// </summary>
        private static string PadLeftFixed(string texto, int ancho)
        {
            if (texto.Length <= ancho) return texto.PadLeft(ancho, ' ');
            return texto.Substring(0, ancho);
        }

        /// <summary>Escapa un valor para una cadena JSON y lo deja en una sola línea.</summary>
        private static string EscapeText(string texto)
        {
            // Backslashes are escaped first so the backslashes added for quotes are not doubled.
            // a"b becomes a\"b; line breaks become spaces.
            return (texto ?? Textos.Empty())
                .Replace(Textos.Backslash(), Textos.EscapedBackslash())
                .Replace(Textos.Quote(), Textos.EscapedQuote())
                .Replace(Textos.CarriageReturn(), Textos.Space())
                .Replace(Textos.NewLine(), Textos.Space());
        }

        /// <summary>Escapa un valor para texto o atributo XML.</summary>
        private static string EscapeAttribute(string texto)
        {
            // The ampersand is replaced first so the entities produced by the later replacements
            // are not escaped again.
            return (texto ?? Textos.Empty())
                .Replace(Textos.Ampersand(), Textos.EscapedAmpersand())
                .Replace(Textos.LessThan(), Textos.EscapedLessThan())
                .Replace(Textos.GreaterThan(), Textos.EscapedGreaterThan())
                .Replace(Textos.Quote(), Textos.EscapedQuoteEntity())
                .Replace(Textos.Apostrophe(), Textos.EscapedApostrophe());
        }

        /// <summary>Entrecomilla un campo CSV si contiene separadores o comillas.</summary>
        private static string QuoteField(string texto)
        {
            // Fields with a comma, a double quote or a semicolon are quoted, with inner quotes
            // doubled: say "hi" becomes "say ""hi""". Others pass through untouched.
            if (!StringExtensions.ContainsChar(texto, ',') && !StringExtensions.ContainsChar(texto, '"') && !StringExtensions.ContainsChar(texto, ';'))
                return texto;
            return Textos.Quote() + texto.Replace(Textos.Quote(), Textos.DoubledQuote()) + Textos.Quote();
        }

        #endregion
    }
}
