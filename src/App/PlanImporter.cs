/*
 * Reads the vertex table of a registry plan PDF (pairs of UTM east and north coordinates in the
 * page text, read with PdfPig) and draws the parcel as a closed polyline on layer SARP_PREDIO,
 * labelled with its record and cadastral unit; the auto-calculation option adds its area and
 * perimeter. It also picks a drawing point and gives its geographic coordinates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using UglyToad.PdfPig;

namespace App
{
    /// <summary>
    /// Reads a registry plan PDF, draws the parcel outline it finds in the current space on this
    /// layer, and helps with zooming to it and converting a picked point to latitude and longitude.
    /// The layer is made if missing and is the one ZoomToLayerExtents looks for.
    /// </summary>
    public static class PlanImporter
    {
        public const string Layer = "SARP_PREDIO";

        /// <summary>Loads the PDF reader assembly that ships beside the plug-in.</summary>
        public static void LoadBundledAssembly() => typeof(PdfDocument).Assembly.GetName();

        /// <summary>Reads the outline from the PDF: each east (100000-999999) followed by a north (1e6-1e7).</summary>
        public static bool TryImportPoints(string path, string record, string unit, string office, out LabelData data, out string error)
        {
            // Cleared first so that every failing return leaves data null.
            data = null;
            if (!File.Exists(path)) { error = "No existe el archivo " + path; return false; }
            var numbers = new List<double>();
            try
            {
                using (PdfDocument document = PdfDocument.Open(path))
                {
                    foreach (var page in document.GetPages())
                    {
                        // Each run of six or seven digits, with an optional decimal part after a
                        // point or a comma, counts as one number; the text is read page by page in
                        // order, so the table's pairs stay in reading order.
                        foreach (Match m in Regex.Matches(page.Text, @"\d{6,7}(?:[.,]\d+)?"))
                        {
                            // The comma becomes a point so that "500123,45" and "500123.45" both
                            // parse to 500123.45 under the invariant culture.
                            numbers.Add(double.Parse(m.Value.Replace(',', '.'), CultureInfo.InvariantCulture));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            var outline = new List<Point2d>();
            // Scans pairs in order: 500123.45 followed by 9876543.21 gives the point (500123.45,
            // 9876543.21), and the i++ below skips the north so it cannot start another pair; a
            // number that fits no pair is passed over.
            for (int i = 0; i + 1 < numbers.Count; i++)
            {
                if (numbers[i] >= 100000 && numbers[i] < 1000000 && numbers[i + 1] >= 1000000 && numbers[i + 1] < 10000000)
                {
                    var point = new Point2d(numbers[i], numbers[i + 1]);
                    // A point within a millimetre of one already kept is dropped, so a table that
                    // repeats its first vertex to close the ring still yields each corner once.
                    if (!outline.Any(p => p.GetDistanceTo(point) < 0.001)) { outline.Add(point); }
                    i++;
                }
            }
            // Fewer than three distinct points cannot make a parcel, so the PDF is taken as having
            // no vertex table.
            if (outline.Count < 3) { error = "El PDF no tiene un cuadro de vertices (" + outline.Count + " coordenadas)."; return false; }
            data = new LabelData { Title = record, Subtitle = unit, Note = office, Outline = outline };
            error = "";
            return true;
        }

        public static bool TryImportPointsAndDraw(string path, string record, string unit, string office, bool autoCalculate, out LabelData data, out string error)
        {
            if (!TryImportPoints(path, record, unit, office, out data, out error)) { return false; }
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // The layer table is opened for read and is only upgraded to write when the layer
                // has to be added.
                if (!layers.Has(Layer))
                {
                    layers.UpgradeOpen();
                    var layer = new LayerTableRecord { Name = Layer };
                    layers.Add(layer);
                    tr.AddNewlyCreatedDBObject(layer, true);
                }
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                var polyline = new Polyline { Layer = Layer, Closed = true };
                // Vertices go in the order the PDF listed them, with no bulge and no width; Closed
                // joins the last back to the first.
                for (int i = 0; i < data.Outline.Count; i++) { polyline.AddVertexAt(i, data.Outline[i], 0, 0, 0); }
                space.AppendEntity(polyline);
                tr.AddNewlyCreatedDBObject(polyline, true);
                data.EntityId = polyline.ObjectId;
                // The label sits at the plain average of the vertices, not at the area centroid,
                // and that point is also stored as the data's origin.
                var center = new Point3d(data.Outline.Average(p => p.X), data.Outline.Average(p => p.Y), 0);
                data.Origin = center;
                // Without a record the label falls back to the PDF's file name.
                string label = string.IsNullOrWhiteSpace(data.Title) ? Path.GetFileNameWithoutExtension(path) : data.Title;
                if (!string.IsNullOrWhiteSpace(data.Subtitle)) { label += " - UC " + data.Subtitle; }
                // "\P" is the MText paragraph break, so area and perimeter go on a second line;
                // both are read from the polyline after its vertices are in, in drawing units
                // taken as metres.
                if (autoCalculate) { label += string.Format(CultureInfo.InvariantCulture, "\\PArea: {0:F2} m2  Perimetro: {1:F2} m", polyline.Area, polyline.Length); }
                var text = new MText { Contents = label, Location = center, TextHeight = 2.5, Layer = Layer, Attachment = AttachmentPoint.MiddleCenter };
                space.AppendEntity(text);
                tr.AddNewlyCreatedDBObject(text, true);
                tr.Commit();
            }
            return true;
        }

        /// <summary>Picks a point taken as UTM WGS84 on <paramref name="zone"/> and gives its latitude and longitude.</summary>
        public static bool TryPickPointAndConvert(int zone, bool south, out double x, out double y, out double latitude, out double longitude, out string message)
        {
            // All outputs are zeroed first so a cancelled pick still returns defined values.
            x = y = latitude = longitude = 0;
            PromptPointResult pick = Application.DocumentManager.MdiActiveDocument.Editor.GetPoint("\nPunto a convertir: ");
            if (pick.Status != PromptStatus.OK) { message = "Seleccion cancelada."; return false; }
            x = pick.Value.X;
            y = pick.Value.Y;
            // The picked X and Y are used as UTM east and north as they are; the conversion
            // returns radians, turned into degrees below.
            var (lat, lon) = GeoImporter.UtmToGeodetic(x, y, zone, south, GeoImporter.Ellipsoid(true));
            latitude = lat * 180 / Math.PI;
            longitude = lon * 180 / Math.PI;
            message = string.Format(CultureInfo.InvariantCulture, "Zona {0}: lat {1:F8}, lon {2:F8}", zone, latitude, longitude);
            return true;
        }

        public static void ZoomToLayerExtents()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
                Extents3d? extents = null;
                // Joins the extents of every entity on the parcel layer in the current space;
                // entities on other layers do not count.
                foreach (ObjectId id in space)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is Entity entity && entity.Layer == Layer)
                    {
                        Extents3d e = entity.GeometricExtents;
                        if (extents.HasValue) { e.AddExtents(extents.Value); }
                        extents = e;
                    }
                }
                // With nothing on the layer the view is left as it was.
                if (extents.HasValue)
                {
                    ViewTableRecord view = doc.Editor.GetCurrentView();
                    view.CenterPoint = new Point2d((extents.Value.MinPoint.X + extents.Value.MaxPoint.X) / 2, (extents.Value.MinPoint.Y + extents.Value.MaxPoint.Y) / 2);
                    // The view is made 10% larger than the extents: extents from (0,0) to (100,50)
                    // give centre (50,25), width 110 and height 55.
                    view.Width = (extents.Value.MaxPoint.X - extents.Value.MinPoint.X) * 1.1;
                    view.Height = (extents.Value.MaxPoint.Y - extents.Value.MinPoint.Y) * 1.1;
                    doc.Editor.SetCurrentView(view);
                }
                tr.Commit();
            }
        }
    }
}
