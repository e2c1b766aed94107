/*
 * The datum converter behind the conversion window. A point goes from UTM on the source zone and
 * ellipsoid (WGS84 when the zone's flag is set, else International 1924 of PSAD56) to geodetic,
 * to geocentric, through a seven-parameter Helmert shift when the ellipsoids differ, and back to
 * UTM on the target zone. Preferences carries the settings: PrimaryMode/Size/Enabled the source
 * hemisphere, zone and flag, SecondaryMode/Priority/IsPinned the target, X/Y/Z the shifts in
 * metres, Scale/Opacity/Spacing the rotations in arc-seconds, Tilt the scale in ppm, Layer the
 * decimals written, IsHidden a file of longitude/latitude instead of UTM, IsExpanded drawing the
 * converted points, IsReadOnly a header line in the output file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadTools;

namespace App
{
    /// <summary>
    /// ConvertPoint is the one path every point takes; the two Try methods differ only in where the
    /// points come from and where the results go.
    /// </summary>
    public static class GeoImporter
    {
        /// <summary>Datum shifts from PSAD56 to WGS84 (Width, Height, Depth = dX, dY, dZ).</summary>
        public static readonly Reading[] KnownDatums =
        {
            new Reading("PSAD56 - WGS84 (Peru)", "PSAD56", "WGS84", SortOrder.Ascending, -279.0, 175.0, -379.0, 0, 0, 0, 0, "Parametros de 3 traslaciones para el Peru."),
            new Reading("PSAD56 - WGS84 (media Sudamerica)", "PSAD56", "WGS84", SortOrder.Ascending, -288.0, 175.0, -376.0, 0, 0, 0, 0, "Media de Sudamerica (NIMA)."),
            new Reading("Sin cambio de datum", "WGS84", "WGS84", SortOrder.Unsorted, 0, 0, 0, 0, 0, 0, 0, "Solo cambio de zona o hemisferio."),
        };

        /// <summary>
        /// Returns the semi-major axis in metres and the flattening; true picks WGS84 and false
        /// International 1924, and every caller derives e² from f as f(2−f).
        /// </summary>
        internal static (double A, double F) Ellipsoid(bool wgs84) => wgs84 ? (6378137.0, 1 / 298.257223563) : (6378388.0, 1 / 297.0);

        /// <summary>Converts one UTM point (or longitude/latitude when IsHidden) to the target system.</summary>
        public static (double X, double Y) ConvertPoint(double x, double y, Preferences p)
        {
            // With IsHidden the file holds degrees, x as longitude and y as latitude, turned
            // straight into radians; otherwise Size is the source zone and PrimaryMode South
            // removes the southern false northing.
            var (lat, lon) = p.IsHidden ? (y * Math.PI / 180, x * Math.PI / 180) : UtmToGeodetic(x, y, p.Size, p.PrimaryMode == CadTools.ViewMode.South, Ellipsoid(p.Enabled));
            // The shift runs only when the source and target flags differ; equal flags mean the
            // same ellipsoid, so only the zone or hemisphere changes. The forward argument is true
            // only for International 1924 to WGS84.
            if (p.Enabled != p.IsPinned)
            {
                (lat, lon) = Helmert(lat, lon, p, !p.Enabled && p.IsPinned);
            }
            return GeodeticToUtm(lat, lon, p.Priority, p.SecondaryMode == CadTools.ViewMode.South, Ellipsoid(p.IsPinned));
        }

        /// <summary>
        /// Goes geodetic to geocentric to geodetic with the height taken as zero, so only latitude
        /// and longitude come back and the vertical part of the shift is dropped.
        /// </summary>
        private static (double Lat, double Lon) Helmert(double lat, double lon, Preferences p, bool forward)
        {
            var (a1, f1) = Ellipsoid(!forward);
            var (a2, f2) = Ellipsoid(forward);
            double e1 = f1 * (2 - f1), n = a1 / Math.Sqrt(1 - e1 * Math.Sin(lat) * Math.Sin(lat));
            double x = n * Math.Cos(lat) * Math.Cos(lon), y = n * Math.Cos(lat) * Math.Sin(lon), z = n * (1 - e1) * Math.Sin(lat);
            // The reverse direction negates the shifts, rotations and scale offset. One arc-second
            // is π/180/3600 ≈ 4.848e-6 rad, so Scale = 1 gives rx ≈ 4.848e-6 forward and −4.848e-6
            // in reverse; Tilt = 2 gives s = 1.000002 forward and 0.999998 in reverse.
            double sign = forward ? 1 : -1, arc = Math.PI / 180 / 3600;
            double rx = sign * p.Scale * arc, ry = sign * p.Opacity * arc, rz = sign * p.Spacing * arc, s = 1 + sign * p.Tilt * 1e-6;
            // The small-angle rotation is applied to the source vector, then the result is scaled
            // by s and translated; the signs of the rotation terms fix the convention the stored
            // parameters must follow.
            double x2 = sign * p.X + s * (x - rz * y + ry * z);
            double y2 = sign * p.Y + s * (rz * x + y - rx * z);
            double z2 = sign * p.Z + s * (-ry * x + rx * y + z);
            // The first guess divides by 1−e², which is exact for a point lying on the target
            // ellipsoid; ten fixed passes of the fixed-point update then refine the latitude.
            double e2 = f2 * (2 - f2), r = Math.Sqrt(x2 * x2 + y2 * y2), lat2 = Math.Atan2(z2, r * (1 - e2));
            for (int i = 0; i < 10; i++)
            {
                double n2 = a2 / Math.Sqrt(1 - e2 * Math.Sin(lat2) * Math.Sin(lat2));
                lat2 = Math.Atan2(z2 + e2 * n2 * Math.Sin(lat2), r);
            }
            return (lat2, Math.Atan2(y2, x2));
        }

        /// <summary>
        /// Inverse transverse Mercator by a footpoint-latitude series, with zone scale 0.9996 and
        /// false easting 500000 m; for the south, 10000000 m of false northing comes off before the
        /// meridian arc is divided out.
        /// </summary>
        internal static (double Lat, double Lon) UtmToGeodetic(double x, double y, int zone, bool south, (double A, double F) el)
        {
            double e2 = el.F * (2 - el.F), ep2 = e2 / (1 - e2), k0 = 0.9996;
            double m = (south ? y - 10000000.0 : y) / k0;
            double mu = m / (el.A * (1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256));
            double e1 = (1 - Math.Sqrt(1 - e2)) / (1 + Math.Sqrt(1 - e2));
            // phi is the footpoint latitude, whose meridian arc equals the northing; the lat and
            // lon series below correct it for the distance d from the central meridian.
            double phi = mu + (3 * e1 / 2 - 27 * Math.Pow(e1, 3) / 32) * Math.Sin(2 * mu) + (21 * e1 * e1 / 16 - 55 * Math.Pow(e1, 4) / 32) * Math.Sin(4 * mu)
                + 151 * Math.Pow(e1, 3) / 96 * Math.Sin(6 * mu) + 1097 * Math.Pow(e1, 4) / 512 * Math.Sin(8 * mu);
            double sin = Math.Sin(phi), cos = Math.Cos(phi), tan = Math.Tan(phi);
            double n = el.A / Math.Sqrt(1 - e2 * sin * sin), t = tan * tan, c = ep2 * cos * cos;
            double rho = el.A * (1 - e2) / Math.Pow(1 - e2 * sin * sin, 1.5), d = (x - 500000.0) / (n * k0);
            double lat = phi - n * tan / rho * (d * d / 2 - (5 + 3 * t + 10 * c - 4 * c * c - 9 * ep2) * Math.Pow(d, 4) / 24
                + (61 + 90 * t + 298 * c + 45 * t * t - 252 * ep2 - 3 * c * c) * Math.Pow(d, 6) / 720);
            double lon = (d - (1 + 2 * t + c) * Math.Pow(d, 3) / 6 + (5 - 2 * c + 28 * t - 3 * c * c + 8 * ep2 + 24 * t * t) * Math.Pow(d, 5) / 120) / cos;
            // lon is relative to the zone's central meridian, so the meridian is added back here;
            // both results are in radians.
            return (lat, CentralMeridian(zone) + lon);
        }

        /// <summary>
        /// Forward series, where a is the longitude offset from the central meridian times cos(lat)
        /// and m is the meridian arc from the equator.
        /// </summary>
        private static (double X, double Y) GeodeticToUtm(double lat, double lon, int zone, bool south, (double A, double F) el)
        {
            double e2 = el.F * (2 - el.F), ep2 = e2 / (1 - e2), k0 = 0.9996;
            double sin = Math.Sin(lat), cos = Math.Cos(lat), tan = Math.Tan(lat);
            double n = el.A / Math.Sqrt(1 - e2 * sin * sin), t = tan * tan, c = ep2 * cos * cos, a = cos * (lon - CentralMeridian(zone));
            double m = el.A * ((1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * Math.Pow(e2, 3) / 256) * lat - (3 * e2 / 8 + 3 * e2 * e2 / 32 + 45 * Math.Pow(e2, 3) / 1024) * Math.Sin(2 * lat)
                + (15 * e2 * e2 / 256 + 45 * Math.Pow(e2, 3) / 1024) * Math.Sin(4 * lat) - 35 * Math.Pow(e2, 3) / 3072 * Math.Sin(6 * lat));
            double x = 500000.0 + k0 * n * (a + (1 - t + c) * Math.Pow(a, 3) / 6 + (5 - 18 * t + t * t + 72 * c - 58 * ep2) * Math.Pow(a, 5) / 120);
            double y = k0 * (m + n * tan * (a * a / 2 + (5 - t + 9 * c + 4 * c * c) * Math.Pow(a, 4) / 24 + (61 - 58 * t + t * t + 600 * c - 330 * ep2) * Math.Pow(a, 6) / 720));
            // Southern targets get 10000000 m added, so a point just south of the equator gets a
            // northing just under that value.
            return (x, south ? y + 10000000.0 : y);
        }

        /// <summary>
        /// Maps a zone to its central meridian in radians: zone 18 gives 18·6−183 = −75°, zone 17
        /// gives −81° and zone 19 gives −69°.
        /// </summary>
        private static double CentralMeridian(int zone) => (zone * 6 - 183) * Math.PI / 180;

        private static List<(string Name, double X, double Y, double Z)> ReadPoints(string path)
        {
            var points = new List<(string, double, double, double)>();
            foreach (string line in File.ReadLines(path))
            {
                // Comma, semicolon, tab and space all separate fields, so numbers must use a
                // decimal point; a decimal comma splits one value into two.
                string[] parts = line.Split(new[] { ',', ';', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var numbers = parts.Select(part => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? (double?)v : null).ToList();
                // The first numeric field is X and the next field must be a numeric Y, or the line
                // is skipped, which drops header lines and blank lines.
                int first = numbers.FindIndex(v => v.HasValue);
                if (first < 0 || first + 1 >= numbers.Count || !numbers[first + 1].HasValue) { continue; }
                // A name is taken only when text comes before the numbers, and then it is the
                // first field. For example "P1,500000,8600000,120" gives P1 with Z 120, while
                // "500000 8600000" read as the third point is named 3 with Z 0.
                string name = first > 0 ? parts[0] : (points.Count + 1).ToString(CultureInfo.InvariantCulture);
                double z = first + 2 < numbers.Count && numbers[first + 2].HasValue ? numbers[first + 2].Value : 0.0;
                points.Add((name, numbers[first].Value, numbers[first + 1].Value, z));
            }
            return points;
        }

        /// <summary>Reads a coordinate file: the count in Filter, the first point, and whether it is geographic.</summary>
        public static QueryOptions ImportFile(string path)
        {
            var result = new QueryOptions();
            List<(string Name, double X, double Y, double Z)> points = ReadPoints(path);
            result.Filter = points.Count + " puntos leidos de " + Path.GetFileName(path);
            if (points.Count == 0) { return result; }
            result.MinValue = points[0].X;
            result.MaxValue = points[0].Y;
            // The file counts as geographic only when every point fits within ±180 and ±90; a
            // single UTM easting such as 500000 makes it false.
            result.IsSorted = points.All(pt => Math.Abs(pt.X) <= 180 && Math.Abs(pt.Y) <= 90);
            return result;
        }

        /// <summary>Converts the file in Label and writes NAME_convertido.csv beside it.</summary>
        public static bool TryConvertFile(Preferences p, out Marker marker, out string message)
        {
            marker = new Marker();
            List<(string Name, double X, double Y, double Z)> points = ReadPoints(p.Label);
            if (points.Count == 0) { message = "El archivo no tiene coordenadas."; return false; }
            // The output goes in the same folder as the input: pts.txt gives pts_convertido.csv,
            // which is overwritten if it already exists.
            string output = Path.Combine(Path.GetDirectoryName(p.Label) ?? "", Path.GetFileNameWithoutExtension(p.Label) + "_convertido.csv");
            // Layer is the number of decimals: 3 gives the format F3, so 512345.6789 is written as
            // 512345.679.
            string format = "F" + p.Layer.ToString(CultureInfo.InvariantCulture);
            var text = new StringBuilder();
            if (p.IsReadOnly) { text.AppendLine("PUNTO,ESTE,NORTE,COTA"); }
            var converted = new List<Point3d>();
            foreach (var pt in points)
            {
                // Only X and Y are converted; Z is written and drawn as it was read.
                var (x, y) = ConvertPoint(pt.X, pt.Y, p);
                converted.Add(new Point3d(x, y, pt.Z));
                text.AppendLine(string.Join(",", pt.Name, x.ToString(format, CultureInfo.InvariantCulture), y.ToString(format, CultureInfo.InvariantCulture), pt.Z.ToString(format, CultureInfo.InvariantCulture)));
            }
            // The file is written before any drawing, so it exists even if drawing the points
            // fails.
            File.WriteAllText(output, text.ToString());
            if (p.IsExpanded) { DrawPoints(converted); }
            marker.Index = points.Count;
            marker.Text = output;
            message = points.Count + " puntos convertidos en " + output;
            return true;
        }

        /// <summary>
        /// Adds one DBPoint per converted coordinate to the current space and commits them all in a
        /// single transaction.
        /// </summary>
        private static void DrawPoints(List<Point3d> points)
        {
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                foreach (Point3d point in points)
                {
                    var entity = new DBPoint(point);
                    space.AppendEntity(entity);
                    tr.AddNewlyCreatedDBObject(entity, true);
                }
                tr.Commit();
            }
        }

        /// <summary>Moves the selected points, polylines, texts and blocks to the target system.</summary>
        public static bool TryConvertSelection(Preferences p, out Marker marker, out string message)
        {
            marker = new Marker();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            PromptSelectionResult selection = doc.Editor.GetSelection();
            if (selection.Status != PromptStatus.OK) { message = "Seleccion cancelada."; return false; }
            int count = 0;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in selection.Value.GetObjectIds())
                {
                    Entity entity = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                    // Converts only X and Y and keeps the entity's own Z.
                    Point3d Move(Point3d pt) { var (x, y) = ConvertPoint(pt.X, pt.Y, p); return new Point3d(x, y, pt.Z); }
                    switch (entity)
                    {
                        case DBPoint point: point.Position = Move(point.Position); break;
                        case DBText text: text.Position = Move(text.Position); break;
                        case BlockReference block: block.Position = Move(block.Position); break;
                        // Only lightweight polylines are handled; SetPointAt takes a 2D point, so
                        // the polyline keeps its elevation.
                        case Polyline polyline:
                            for (int i = 0; i < polyline.NumberOfVertices; i++)
                            {
                                Point3d moved = Move(polyline.GetPoint3dAt(i));
                                polyline.SetPointAt(i, new Point2d(moved.X, moved.Y));
                            }
                            break;
                        // Other entity types are skipped and not counted.
                        default: continue;
                    }
                    count++;
                }
                tr.Commit();
            }
            marker.Index = count;
            marker.Text = p.Tooltip;
            message = count + " objetos convertidos.";
            // Returns false when no selected entity is of a handled type, though the message is
            // set either way and the transaction has still committed.
            return count > 0;
        }
    }
}
