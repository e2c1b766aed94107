/*
 * Imports parcel outlines from files, in-memory JSON texts or map-service queries, and draws them
 * in the active drawing. Every reader converts coordinates to UTM metres for the caller's zone
 * through ConvertIfGeographic, WebMercatorToUtm or ToUtm. Each reader produces ProjectSettings
 * features whose IsEnabled flag marks a closed ring and whose text fields carry the label, code,
 * group and sub texts. ImportFile picks a reader from the file extension, while ImportFiles and
 * FetchParcelsAsync both pass their features through FilterNearby around a latitude/longitude
 * before drawing. All three paths end in DrawFeatures, which writes polylines, per-feature texts
 * and one label per group key in a single transaction, using ComputeLabelAnchor and its polygon
 * helpers to place text inside each ring.
 */
namespace CadTools;

using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using App;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;
using ResourceStrings = global::Resources.ResourceStrings;

public static class ParcelImporter
{

    public const string ProjectCode = "CWPGEOLLAQTA";

    public const string ProjectCodeText = "CWPGEOLLAQTA_TXT";

    public const string ProjectCodeParcel = "CWPGEOLLAQTA_PARTIDA";

    public const string ProjectCodeLot = "CWPGEOLLAQTA_LOTE";

    public const string ProjectCodeBlock = "CWPGEOLLAQTA_MANZANA";

    public const string CylavelTextLayer = "CYLAVEL_GEOLLAQTA_TXT";

    public const string CylavelParcelLayer = "CYLAVEL_GL_PARTIDA";

    public const string CylavelLotLayer = "CYLAVEL_GL_LOTE";

    public const string CylavelBlockLayer = "CYLAVEL_GL_MANZANA";

    public const string CylavelItemLayer = "CYLAVEL_GEOLLAQTA_ITEM";

    /// <summary>
    /// Forward transverse Mercator series on the WGS 84 ellipsoid (semi-major axis 6378137 m, e2
    /// the squared eccentricity) with the UTM scale factor 0.9996. Inputs are degrees, latitude
    /// first; the result has easting as X and northing as Y, in metres.
    /// </summary>
    public static Point2d ToUtm(double latitude, double longitude, int zone)
    {
        const double e2 = 0.0066943799901413165;
        const double ep2 = e2 / (1 - e2);

        // Zones outside 1..60 are pulled to the nearest end, so zone 0 is computed as zone 1 and
        // zone 61 as zone 60.
        int clampedZone = Utilities.Clamp(zone, 1, 60);

        double latRad = latitude * Math.PI / 180.0;
        double lonRad = longitude * Math.PI / 180.0;
        // Central meridian of the zone in radians: zone 18 gives (17 * 6 - 180 + 3) = -75 degrees,
        // zone 1 gives -177.
        double centralMeridian = ((clampedZone - 1) * 6.0 - 180.0 + 3.0) * Math.PI / 180.0;

        double sinLat = Math.Sin(latRad);
        double cosLat = Math.Cos(latRad);
        double tanLat = Math.Tan(latRad);

        // radiusN is the prime-vertical radius of curvature at this latitude; termT, termC and
        // termA are the tan squared, second-eccentricity and scaled longitude-offset terms that
        // the series below expands in.
        double radiusN = 6378137.0 / Math.Sqrt(1 - e2 * sinLat * sinLat);
        double termT = tanLat * tanLat;

        double termC = ep2 * cosLat * cosLat;
        double termA = cosLat * (lonRad - centralMeridian);

        // arcM is the meridian arc length from the equator to this latitude, as a series truncated
        // after the e2 cubed terms.
        double arcM = 6378137.0 * ((1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * Math.Pow(e2, 3) / 256) * latRad -
                                (3 * e2 / 8 + 3 * e2 * e2 / 32 + 45 * Math.Pow(e2, 3) / 1024) * Math.Sin(2 * latRad) +
                                (15 * e2 * e2 / 256 + 45 * Math.Pow(e2, 3) / 1024) * Math.Sin(4 * latRad) -
                                (35 * Math.Pow(e2, 3) / 3072) * Math.Sin(6 * latRad));

        // The 500000 m false easting keeps points west of the central meridian positive; on the
        // central meridian termA is 0 and the easting is exactly 500000.
        double easting = 500000.0 + 0.9996 * radiusN * (termA + (1 - termT + termC) * Math.Pow(termA, 3) / 6 +
                                       (5 - 18 * termT + termT * termT + 72 * termC - 58 * ep2) * Math.Pow(termA, 5) / 120);

        double northing = 0.9996 * (arcM + radiusN * tanLat * (termA * termA / 2 + (5 - termT + 9 * termC + 4 * termC * termC) * Math.Pow(termA, 4) / 24 +
                                      (61 - 58 * termT + termT * termT + 600 * termC - 330 * ep2) * Math.Pow(termA, 6) / 720));

        // Southern-hemisphere points get the 10000000 m false northing, so latitude -12 on the
        // central meridian lands near 8.67 million instead of about -1.33 million.
        if (latitude < 0)
        {
            northing += 10000000.0;
        }

        return new Point2d(easting, northing);
    }

    /// <summary>
    /// Treats any pair with |x| &lt;= 180 and |y| &lt;= 90 as longitude/latitude in degrees and
    /// projects it (x is passed as the longitude). Any other pair is taken as already projected and
    /// returned unchanged.
    /// </summary>
    private static Point2d ConvertIfGeographic(double x, double y, int zone)
    {
        if (Math.Abs(x) <= 180.0 && Math.Abs(y) <= 90.0)
        {
            return ToUtm(y, x, zone);
        }
        return new Point2d(x, y);
    }

    /// <summary>
    /// Picks a reader from the lower-cased file extension, collects its features and hands them to
    /// DrawFeatures. Returns false with a message for a missing path, an unrecognised extension, a
    /// file that yields no features, or an exception raised while reading; count stays 0 unless
    /// drawing runs.
    /// </summary>
    public static bool ImportFile(string path, int utmZone, bool zoomToResult, out int count, out string message)
    {
        count = 0;
        message = ResourceStrings.C();

        // A blank path and a path that does not exist produce the same message.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            message = ResourceStrings.pI();
            return false;
        }

        try
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            List<ProjectSettings> features = new();

            if (extension == ResourceStrings.pi())
            {
                features.AddRange(LoadZip(path, utmZone));
            }
            else if (extension == ResourceStrings.iG())
            {
                // The attribute-table path is made by swapping the extension; LoadShapefile checks
                // that the file exists, so a shapefile without one still loads, only without
                // labels.
                features.AddRange(LoadShapefile(path, Path.ChangeExtension(path, ResourceStrings.Je()), utmZone));
            }
            else if (extension == ResourceStrings.@if())
            {
                features.AddRange(LoadKmz(path, utmZone));
            }
            else if (extension == ResourceStrings.iF())
            {
                features.AddRange(ParseKml(File.ReadAllText(path), utmZone));
            }
            else if (extension == ResourceStrings.pJ() || extension == ResourceStrings.pj())
            {
                features.AddRange(ParseGeoJson(File.ReadAllText(path), utmZone));
            }
            else if (extension == ResourceStrings.ih() || extension == ResourceStrings.pK())
            {
                // This branch leaves parsing to PlanImporter.TryImportPoints and wraps the
                // returned outline as a single closed feature, titled by the label data or by the
                // file name when the title is blank. A false result or null data leaves the list
                // empty and ends in the no-features message below.
                if (PlanImporter.TryImportPoints(path, ResourceStrings.C(), ResourceStrings.C(), ResourceStrings.C(), out LabelData labelData, out _) && labelData != null)
                {
                    features.Add(new ProjectSettings
                    {
                        PrimaryText = string.IsNullOrWhiteSpace(labelData.Title) ? Path.GetFileNameWithoutExtension(path) : labelData.Title,
                        IsEnabled = true,
                        Vertices = labelData.Outline
                    });
                }
            }
            else
            {
                message = ResourceStrings.pk() + extension + ResourceStrings.pL();
                return false;
            }

            if (features.Count == 0)
            {
                message = ResourceStrings.pl() + Path.GetFileName(path) + ResourceStrings.ee();
                return false;
            }

            // DrawFeatures sets count and message itself and reports its own failures as false
            // rather than by throwing.
            return DrawFeatures(features, zoomToResult, out count, out message);
        }
        catch (Exception ex)
        {
            message = ResourceStrings.pM() + ex.Message;
            return false;
        }
    }


    // Calcula el centro del pline y su dimensión máxima eje-alineada inscribible.
    public static (Point2d center, double maxWidthCm, double maxHeightCm) ComputeLabelAnchor(List<Point2d> verts, Extents3d extents)
    {
        // Scores candidate anchor points by their distance to the nearest edge and keeps the
        // deepest one: the bounding-box centre (only if inside), the area centroid with a 1.15
        // bonus, and a 6 by 6 grid at sevenths of the box. It then measures the horizontal and
        // vertical chords through the winner to get the room for text and centres the label on
        // them.
        double minX = extents.MinPoint.X, maxX = extents.MaxPoint.X;
        double minY = extents.MinPoint.Y, maxY = extents.MaxPoint.Y;

        // The 0.5 floors keep the grid from collapsing onto a single line when the box is flat in
        // one direction.
        double widthCm = Math.Max(0.5, maxX - minX);
        double heightCm = Math.Max(0.5, maxY - minY);
        double baseCx = (minX + maxX) * 0.5;
        double baseCy = (minY + maxY) * 0.5;

        // -1 means the box centre lies outside the ring (as in an L or C shape), so any inside
        // candidate beats it.
        double best = IsPointInPolygon(baseCx, baseCy, verts) ? DistanceToPolygonEdge(baseCx, baseCy, verts) : -1.0;

        if (verts.Count >= 3)
        {
            // The centroid sums are taken relative to the first vertex, which keeps products of
            // UTM-sized coordinates (hundreds of thousands to millions) small and precise; the
            // shift is added back afterwards.
            double cx = verts[0].X, cy = verts[0].Y;
            double area = 0, sx = 0, sy = 0;
            for (int i = 0; i < verts.Count; i++)
            {
                double x0 = verts[i].X - cx, y0 = verts[i].Y - cy;
                double x1 = verts[(i + 1) % verts.Count].X - cx, y1 = verts[(i + 1) % verts.Count].Y - cy;
                // f is twice the signed area of one triangle; area collects twice the polygon
                // area, and dividing the sums by 3 * area gives the centroid whatever the winding
                // direction.
                double f = x0 * y1 - x1 * y0; area += f;
                sx += (x0 + x1) * f; sy += (y0 + y1) * f;
            }
            // A near-zero area (collinear or degenerate ring) skips the centroid candidate.
            if (Math.Abs(area) > 1e-6)
            {
                sx = cx + sx / (3.0 * area); sy = cy + sy / (3.0 * area);
                if (IsPointInPolygon(sx, sy, verts))
                {
                    // The 1.15 factor favours the centroid, so a grid point must be over 15%
                    // deeper to replace it. For a 10 by 10 square the centroid scores 5 * 1.15 =
                    // 5.75, while the best grid points, at 30/7 or 40/7, are only 4.29 from an
                    // edge.
                    double m = DistanceToPolygonEdge(sx, sy, verts) * 1.15;
                    if (m > best) { best = m; baseCx = sx; baseCy = sy; }
                }
            }
        }

        // Grid points sit at 1/7 to 6/7 of the box in each direction; points outside the ring are
        // skipped.
        for (int ix = 1; ix < 7; ix++)
        {
            double tcy = minY + heightCm * ix / 7.0;
            for (int jx = 1; jx < 7; jx++)
            {
                double tcx = minX + widthCm * jx / 7.0;
                if (!IsPointInPolygon(tcx, tcy, verts)) continue;
                double inset = DistanceToPolygonEdge(tcx, tcy, verts);
                if (inset > best) { best = inset; baseCx = tcx; baseCy = tcy; }
            }
        }

        (double loX, double upX) = FindScanlineSpan(baseCx, baseCy, true, verts);
        (double loY, double upY) = FindScanlineSpan(baseCx, baseCy, false, verts);
        // Chords through the chosen point give the usable label width and height, floored at 0.4.
        // For the square both chords run from 0 to 10, so the label goes at (5, 5) with 10 by 10
        // of room.
        double maxW = Math.Max(0.4, upX - loX), maxH = Math.Max(0.4, upY - loY);
        double labelX = (loX + upX) * 0.5, labelY = (loY + upY) * 0.5;
        // In a concave shape the midpoint of the two chords can fall outside the ring, and then
        // the scored point is used instead.
        if (!IsPointInPolygon(labelX, labelY, verts)) { labelX = baseCx; labelY = baseCy; }

        return (new Point2d(labelX, labelY), maxW, maxH);
    }

    // Inscribe un texto centrado en el punto indicado.
    private static void AddLabel(Database db, BlockTableRecord space, Transaction tr, string text, Point3d position, double height, string layer, ObjectId styleId, string tag)
    {
        // Makes a single-line, unrotated text centred horizontally and vertically on position, on
        // the given layer with colour index 256 (ByLayer). It tags the text with XData holding the
        // tag argument under the same application name used for the polylines.
        DBText label = new()
        {
            TextString = text,
            Height = height,
            Rotation = 0.0
        };
        label.Layer = layer;
        label.ColorIndex = 256;
        label.Position = position;
        label.HorizontalMode = TextHorizontalMode.TextCenter;
        label.VerticalMode = TextVerticalMode.TextVerticalMid;
        // With non-default alignment the text is anchored by AlignmentPoint, so it is set to the
        // same point as Position.
        label.AlignmentPoint = position;

        // A null style id leaves the database's current text style in place.
        if (!styleId.IsNull)
        {
            label.TextStyleId = styleId;
        }

        // The text has to be in the database before AdjustAlignment can recompute its geometry; a
        // failure there is ignored and the text keeps its unadjusted position.
        space.AppendEntity(label);
        tr.AddNewlyCreatedDBObject(label, true);

        try
        {
            label.AdjustAlignment(db);
        }
        catch
        {
        }

        // Setting XData needs the application name to be registered; DrawFeatures registers it
        // before any label is created.
        label.XData = new ResultBuffer(
            new TypedValue(1001, ResourceStrings.pm()),
            new TypedValue(1000, tag));
    }

    /// <summary>
    /// Draws each feature as a lightweight polyline on one layer and adds a main and/or sub text
    /// inside it on two other layers. It then adds one label per group key on a fourth layer, all
    /// in one transaction on the active document. Returns true when at least one polyline was
    /// drawn; count is the number of polylines, and message is the summary (also shown through
    /// LotTools.ShowInfo) or an error text.
    /// </summary>
    private static bool DrawFeatures(List<ProjectSettings> features, bool zoomToResult, out int count, out string message)
    {
        count = 0;
        message = ResourceStrings.C();

        Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // Without an open drawing there is nothing to draw into.
        if (doc == null)
        {
            message = ResourceStrings.GU();
            return false;
        }

        try
        {
            // Writing to the database needs the document lock, which is held until the view has
            // been zoomed and regenerated.
            using (doc.LockDocument())
            {
                Database db = doc.Database;
                Editor editor = doc.Editor;
                LayoutManager layoutManager = LayoutManager.Current;

                // The layout is switched only when the current one differs by more than letter
                // case.
                if (!layoutManager.CurrentLayout.Equals(ResourceStrings.ak(), System.StringComparison.OrdinalIgnoreCase))
                {
                    layoutManager.CurrentLayout = ResourceStrings.ak();
                }

                TextAndTableSetup.BuildDrawingStandards();

                // Running bounds of every drawn polyline, used for the final zoom.
                double minX = double.MaxValue;
                double minY = double.MaxValue;
                double maxX = double.MinValue;
                double maxY = double.MinValue;
                // linkMap groups features by their TertiaryText, ignoring case. Each entry holds
                // the union box of the members' extents plus the sum and number of their label
                // anchors, so one group label can be placed per key after the loop.
                var linkMap = new Dictionary<string, (double minX, double minY, double maxX, double maxY, double sumCx, double sumCy, int count)>(StringComparer.OrdinalIgnoreCase);

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Layers, the XData application name and the text styles are created before
                    // any entity uses them; EnsureLayer leaves the colour of an existing layer
                    // alone.
                    LayerFilterTools.ApplyCwLayerFilter(db);
                    EnsureLayer(db, tr, ResourceStrings.pN(), 7);
                    EnsureLayer(db, tr, ResourceStrings.pn(), 1);
                    EnsureLayer(db, tr, ResourceStrings.pO(), 3);
                    EnsureLayer(db, tr, ResourceStrings.po(), 5);
                    TORRINOR.VinculoNorteGrilla.AsegurarRegApp(db, tr, ResourceStrings.pm());

                    BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    TORRINOR.ConfigSflp config = StandardsManager.LoadConfig(null);
                    ObjectId mainStyle = StandardsManager.EnsureTextStyle(db, tr, ResourceStrings.pP(), config.FuenteVertices, true, false);
                    ObjectId subStyle = StandardsManager.EnsureTextStyle(db, tr, ResourceStrings.pp(), config.FuenteDistancias, true, false);
                    ObjectId groupStyle = StandardsManager.EnsureTextStyle(db, tr, ResourceStrings.pQ(), config.FuenteVertices, true, false);

                    foreach (ProjectSettings feature in features)
                    {
                        // Consecutive duplicate points and a repeated closing vertex are removed
                        // first. A closed feature then needs three vertices and an open one two;
                        // otherwise it is skipped and not counted.
                        List<Point2d> points = NormalizePoints(feature.Vertices, feature.IsEnabled);
                        if (points.Count < (feature.IsEnabled ? 3 : 2))
                        {
                            continue;
                        }

                        // The feature's IsEnabled value sets Closed here and also chooses the
                        // anchor method below.
                        Polyline polyline = new(points.Count)
                        {
                            Closed = feature.IsEnabled,
                            Layer = ResourceStrings.pN(),
                            ColorIndex = 256,
                            ConstantWidth = 0.0
                        };

                        // Vertices have zero bulge and zero widths, so every segment is straight.
                        for (int i = 0; i < points.Count; i++)
                        {
                            polyline.AddVertexAt(i, points[i], 0.0, 0.0, 0.0);
                        }

                        modelSpace.AppendEntity(polyline);
                        tr.AddNewlyCreatedDBObject(polyline, true);

                        // The polyline's tag is the code text when present, otherwise the primary
                        // label, otherwise the default text from ResourceStrings.C().
                        polyline.XData = new ResultBuffer(
                            new TypedValue(1001, ResourceStrings.pm()),
                            new TypedValue(1000, !string.IsNullOrWhiteSpace(feature.SecondaryText) ? feature.SecondaryText : feature.PrimaryText ?? ResourceStrings.C()));

                        // GeometricExtents is read after the polyline is in the database and has
                        // all its vertices.
                        Extents3d extents = polyline.GeometricExtents;
                        if (extents.MinPoint.X < minX)
                        {
                            minX = extents.MinPoint.X;
                        }

                        if (extents.MinPoint.Y < minY)
                        {
                            minY = extents.MinPoint.Y;
                        }

                        if (extents.MaxPoint.X > maxX)
                        {
                            maxX = extents.MaxPoint.X;
                        }

                        if (extents.MaxPoint.Y > maxY)
                        {
                            maxY = extents.MaxPoint.Y;
                        }

                        Point2d anchor;
                        double maxWidth, maxHeight;
                        // Open lines use their box centre and box size (floored at 1.0), because
                        // the inside tests in ComputeLabelAnchor need a closed ring; closed rings
                        // get the chord-based anchor.
                        if (!feature.IsEnabled)
                        {
                            anchor = new Point2d((extents.MinPoint.X + extents.MaxPoint.X) * 0.5, (extents.MinPoint.Y + extents.MaxPoint.Y) * 0.5);
                            maxWidth = Math.Max(1.0, extents.MaxPoint.X - extents.MinPoint.X);
                            maxHeight = Math.Max(1.0, extents.MaxPoint.Y - extents.MinPoint.Y);
                        }
                        else
                        {
                            (anchor, maxWidth, maxHeight) = ComputeLabelAnchor(points, extents);
                        }

                        // The main text is the code (SecondaryText). It falls back to PrimaryText
                        // only when code, group and sub text are all blank, so file imports, which
                        // set only PrimaryText, are still labelled, while a service feature with a
                        // group or sub text but no code gets no main text.
                        string mainText = (feature.SecondaryText ?? ResourceStrings.C()).Trim();
                        if (string.IsNullOrWhiteSpace(mainText) && string.IsNullOrWhiteSpace(feature.QuaternaryText) && string.IsNullOrWhiteSpace(feature.TertiaryText))
                        {
                            mainText = (feature.PrimaryText ?? ResourceStrings.C()).Trim();
                        }

                        string groupKey = (feature.TertiaryText ?? ResourceStrings.C()).Trim();

                        // The sub text is QuaternaryText with a resource-string prefix, or the
                        // default text when QuaternaryText is blank.
                        string subText = string.IsNullOrWhiteSpace(feature.QuaternaryText)
                                         ? ResourceStrings.C()
                                         : ResourceStrings.pq() + feature.QuaternaryText.Trim();

                        // Blank group keys are not grouped. Each member widens its group's box and
                        // adds its anchor to the running sums.
                        if (!string.IsNullOrWhiteSpace(groupKey))
                        {
                            if (linkMap.TryGetValue(groupKey, out var info))
                            {
                                linkMap[groupKey] = (
                                    Math.Min(info.minX, extents.MinPoint.X), Math.Min(info.minY, extents.MinPoint.Y),
                                    Math.Max(info.maxX, extents.MaxPoint.X), Math.Max(info.maxY, extents.MaxPoint.Y),
                                    info.sumCx + anchor.X, info.sumCy + anchor.Y, info.count + 1);
                            }
                            else
                            {
                                linkMap[groupKey] = (extents.MinPoint.X, extents.MinPoint.Y, extents.MaxPoint.X, extents.MaxPoint.Y, anchor.X, anchor.Y, 1);
                            }
                        }

                        bool hasMain = !string.IsNullOrWhiteSpace(mainText);
                        bool hasSub = !string.IsNullOrWhiteSpace(subText);
                        if (hasMain && hasSub)
                        {
                            double mainHeight = GetTextHeight(mainText, maxWidth, maxHeight * 0.42);
                            double subHeight = GetTextHeight(subText, maxWidth, maxHeight * 0.4);
                            double textHeight = Math.Min(mainHeight, Math.Max(subHeight * 0.92, 0.16));
                            double spacing = Math.Min(maxHeight * 0.22, textHeight * 0.78);
                            AddLabel(db, modelSpace, tr, mainText, new Point3d(anchor.X, anchor.Y + spacing, 0.0), textHeight,
                                ResourceStrings.pn(), mainStyle, ResourceStrings.pR());
                            AddLabel(db, modelSpace, tr, subText, new Point3d(anchor.X, anchor.Y - spacing, 0.0), textHeight * 0.88,
                                ResourceStrings.pO(), subStyle, ResourceStrings.Jg());
                        }
                        else if (hasMain)
                        {
                            double textHeight = GetTextHeight(mainText, maxWidth, maxHeight * 0.65);
                            AddLabel(db, modelSpace, tr, mainText, new Point3d(anchor.X, anchor.Y, 0.0), textHeight,
                                ResourceStrings.pn(), mainStyle, ResourceStrings.pR());
                        }
                        else if (hasSub)
                        {
                            double textHeight = GetTextHeight(subText, maxWidth, maxHeight * 0.65);
                            AddLabel(db, modelSpace, tr, subText, new Point3d(anchor.X, anchor.Y, 0.0), textHeight,
                                ResourceStrings.pO(), subStyle, ResourceStrings.Jg());
                        }

                        // count also includes features that ended up with no text at all.
                        count++;
                    }

                    // Group labels come after all polylines so that their position can use every
                    // member's anchor.
                    foreach (KeyValuePair<string, (double minX, double minY, double maxX, double maxY, double sumCx, double sumCy, int count)> kvp in linkMap)
                    {
                        (double minX, double minY, double maxX, double maxY, double sumCx, double sumCy, int count) info = kvp.Value;
                        // Group box sides are floored at 4.0. With several members the label sits
                        // at the mean of their anchors; with one it sits at the box centre.
                        double groupWidth = Math.Max(4.0, info.maxX - info.minX), groupHeight = Math.Max(4.0, info.maxY - info.minY);
                        double centerX = info.count > 1 ? info.sumCx / info.count : (info.minX + info.maxX) * 0.5;
                        double centerY = info.count > 1 ? info.sumCy / info.count : (info.minY + info.maxY) * 0.5;
                        // The key is used as it stands when it starts with ResourceStrings.pr();
                        // otherwise ResourceStrings.pS() is put in front of it.
                        string label = kvp.Key.StartsWith(ResourceStrings.pr(), StringComparison.OrdinalIgnoreCase) ? kvp.Key : ResourceStrings.pS() + kvp.Key;
                        // Height is the smaller of 14% of the shorter box side and a width fit at
                        // 0.72 per character, clamped to 1.0..5.5. For a 50 by 30 group and an
                        // 8-character label this is min(4.2, 25 / 5.76 = 4.34) = 4.2.
                        double textHeight = Utilities.Clamp(Math.Min(Math.Min(groupWidth, groupHeight) * 0.14, groupWidth * 0.5 / Math.Max(3.0, label.Length * 0.72)), 1.0, 5.5);
                        AddLabel(db, modelSpace, tr, label, new Point3d(centerX, centerY, 0), textHeight, ResourceStrings.po(), groupStyle, ResourceStrings.ps());
                    }

                    // If an exception occurs before Commit, the transaction is disposed
                    // uncommitted and its new entities are discarded.
                    tr.Commit();

                    // Zoom is skipped when nothing was drawn or the combined bounds are flat in
                    // either axis, as with one straight horizontal or vertical line.
                    if (zoomToResult && count > 0 && maxX > minX && maxY > minY)
                    {
                        ZoomToExtents(editor, new Extents3d(new Point3d(minX, minY, 0), new Point3d(maxX, maxY, 0)));
                    }

                    editor.UpdateScreen();
                    editor.Regen();
                }
            }

            // The summary is built after the lock is released. The return value depends only on
            // whether any polyline was drawn, so a run that skipped every feature reports false
            // with this summary.
            message = string.Format(ResourceStrings.pT(), count, ResourceStrings.pn(), ResourceStrings.pO(), ResourceStrings.po());
            LotTools.ShowInfo(message);
            return count > 0;
        }
        catch (System.Exception ex)
        {
            // Any exception comes back as false with its message; count keeps the number reached
            // before the failure.
            message = ResourceStrings.pt() + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Zooms to the combined extents of every non-erased model-space entity on the layer
    /// DrawFeatures puts polylines on, leaving out entities whose extents cannot be computed. It
    /// does nothing without an active document and swallows all errors.
    /// </summary>
    public static void ZoomToParcelExtents()
    {
        Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            return;
        }

        try
        {
            using (doc.LockDocument())
            {
                Database db = doc.Database;
                Editor editor = doc.Editor;
                LayoutManager layoutManager = LayoutManager.Current;

                if (!layoutManager.CurrentLayout.Equals(ResourceStrings.ak(), System.StringComparison.OrdinalIgnoreCase))
                {
                    layoutManager.CurrentLayout = ResourceStrings.ak();
                }

                double minX = double.MaxValue;
                double minY = double.MaxValue;
                double maxX = double.MinValue;
                double maxY = double.MinValue;
                int found = 0;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                    foreach (ObjectId id in modelSpace)
                    {
                        if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity)
                        {
                            continue;
                        }
                        // The layer comparison ignores case.
                        if (entity.IsErased || !entity.Layer.Equals(ResourceStrings.pN(), System.StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // GeometricExtents can throw for entities without valid geometry; such
                        // entities are skipped and not counted.
                        try
                        {
                            Extents3d extents = entity.GeometricExtents;
                            if (extents.MinPoint.X < minX)
                            {
                                minX = extents.MinPoint.X;
                            }

                            if (extents.MinPoint.Y < minY)
                            {
                                minY = extents.MinPoint.Y;
                            }

                            if (extents.MaxPoint.X > maxX)
                            {
                                maxX = extents.MaxPoint.X;
                            }

                            if (extents.MaxPoint.Y > maxY)
                            {
                                maxY = extents.MaxPoint.Y;
                            }

                            found++;
                        }
                        catch
                        {
                        }
                    }

                    tr.Commit();

                    // At least one entity is required, and the overall bounds must not be flat in
                    // either axis.
                    if (found > 0 && maxX > minX && maxY > minY)
                    {
                        ZoomToExtents(editor, new Extents3d(new Point3d(minX, minY, 0), new Point3d(maxX, maxY, 0)));
                        editor.Regen();
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Extracts the archive into a fresh temporary folder and loads, at any depth, the files
    /// matched by each search pattern: shapefiles through LoadShapefile, the next set through
    /// ParseKml and the last two through ParseGeoJson. The folder is deleted afterwards even when a
    /// reader throws; deletion failures are ignored, while reader exceptions still reach the
    /// caller.
    /// </summary>
    private static List<ProjectSettings> LoadZip(string zipPath, int utmZone)
    {
        List<ProjectSettings> result = new();
        // The folder name carries the first 8 characters of a new GUID, so repeated imports get
        // distinct folders.
        string tempDir = Path.Combine(Path.GetTempPath(), ResourceStrings.pU() + Guid.NewGuid().ToString(ResourceStrings.ci()).Substring(0, 8));
        Directory.CreateDirectory(tempDir);

        try
        {
            Utilities.ExtractArchive(zipPath, tempDir);

            string[] shapefiles = Directory.GetFiles(tempDir, ResourceStrings.pu(), SearchOption.AllDirectories);
            foreach (string shp in shapefiles)
            {
                string dbf = Path.ChangeExtension(shp, ResourceStrings.Je());
                // A shapefile without a matching attribute file is still read, with empty labels.
                result.AddRange(LoadShapefile(shp, File.Exists(dbf) ? dbf : null, utmZone));
            }

            string[] kmlFiles = Directory.GetFiles(tempDir, ResourceStrings.pV(), SearchOption.AllDirectories);
            foreach (string kml in kmlFiles)
            {
                result.AddRange(ParseKml(File.ReadAllText(kml), utmZone));
            }

            string[] geoJsonFiles = Directory.GetFiles(tempDir, ResourceStrings.pv(), SearchOption.AllDirectories);
            foreach (string geoJson in geoJsonFiles)
            {
                result.AddRange(ParseGeoJson(File.ReadAllText(geoJson), utmZone));
            }

            string[] jsonFiles = Directory.GetFiles(tempDir, ResourceStrings.pW(), SearchOption.AllDirectories);
            foreach (string json in jsonFiles)
            {
                result.AddRange(ParseGeoJson(File.ReadAllText(json), utmZone));
            }
        }
        finally
        {
            try
            {
                Directory.Delete(tempDir, true);
            }
            catch
            {
            }
        }

        return result;
    }

    /// <summary>
    /// Reads the main shapefile directly: skips the 100-byte file header, then walks records, each
    /// an 8-byte big-endian header (record number, content length in 16-bit words) followed by
    /// little-endian content. Polyline and polygon types and their Z and M variants (3/13/23 and
    /// 5/15/25) are decoded, and other shape types are skipped. Each part becomes its own feature,
    /// closed for the polygon types, and the label of record n goes to its first part only.
    /// </summary>
    private static List<ProjectSettings> LoadShapefile(string shpPath, string? rutaDbf, int utmZone)
    {
        List<ProjectSettings> features = new();
        // Labels are matched to records by position, so the attribute file must list records in
        // the same order as the shapefile.
        List<string> labels = !string.IsNullOrWhiteSpace(rutaDbf) && File.Exists(rutaDbf) ? ReadDbfLabels(rutaDbf) : new List<string>();

        using FileStream stream = new(shpPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using BinaryReader reader = new(stream);

        // A file shorter than the header yields no features.
        if (stream.Length < 100)
        {
            return features;
        }

        _ = stream.Seek(100, SeekOrigin.Begin);
        int recordIndex = 0;

        // The loop stops when fewer than 8 bytes remain, or when a record's stated length is under
        // 4 bytes or runs past the end of the file.
        while (stream.Position + 8 <= stream.Length)
        {
            _ = ReadBigEndianInt32(reader);
            int contentWords = ReadBigEndianInt32(reader);
            // Lengths are stored in 16-bit words, so 56 words means 112 bytes of content.
            int contentLength = contentWords * 2;
            long recordEnd = stream.Position + contentLength;

            if (contentLength < 4 || recordEnd > stream.Length)
            {
                break;
            }

            int shapeType = reader.ReadInt32();
            string label = recordIndex < labels.Count ? labels[recordIndex] : ResourceStrings.C();

            bool isPolyShape = shapeType is 3 or 5 or 13 or 15 or 23 or 25;
            if (isPolyShape)
            {
                bool isClosed = shapeType is 5 or 15 or 25;
                // Skips the 32-byte bounding box (four doubles).
                _ = reader.ReadBytes(32);
                int numParts = reader.ReadInt32();
                int numPoints = reader.ReadInt32();

                // Checks against the declared content length: 44 bytes of fixed fields (type, box,
                // two counts) plus 4 per part index and 16 per point. A record that fails is
                // skipped but still uses up a label index.
                if (numParts < 0 || numPoints < 0 || 44L + 4L * numParts + 16L * numPoints > contentLength)
                {
                    _ = stream.Seek(recordEnd, SeekOrigin.Begin);
                    recordIndex++;
                    continue;
                }

                int[] parts = new int[numParts];
                for (int p = 0; p < numParts; p++)
                {
                    parts[p] = reader.ReadInt32();
                }

                Point2d[] points = new Point2d[numPoints];
                for (int k = 0; k < numPoints; k++)
                {
                    double x = reader.ReadDouble();
                    double y = reader.ReadDouble();
                    // Coordinates are projected only when they look like degrees; the Z and M
                    // arrays that follow the points are never read.
                    points[k] = ConvertIfGeographic(x, y, utmZone);
                }

                for (int part = 0; part < numParts; part++)
                {
                    // Part k runs from its start index up to the next part's start, or to the
                    // point count for the last part, with both ends clamped to 0..numPoints; a
                    // start past its end gives an empty span that is dropped.
                    int start = Math.Max(0, Math.Min(parts[part], numPoints));
                    int end = Math.Max(0, Math.Min(part + 1 < numParts ? parts[part + 1] : numPoints, numPoints));
                    List<Point2d> partPoints = new();

                    for (int k = start; k < end; k++)
                    {
                        partPoints.Add(points[k]);
                    }
                    // Polygon holes come through as separate closed features, unlabelled because
                    // only part 0 takes the label.
                    if (partPoints.Count >= (isClosed ? 3 : 2))
                    {
                        features.Add(new ProjectSettings
                        {
                            PrimaryText = part == 0 ? label : ResourceStrings.C(),
                            IsEnabled = isClosed,
                            Vertices = partPoints
                        });
                    }
                }
            }

            // Seeking to recordEnd skips trailing Z/M data and keeps the reader aligned for
            // unsupported shape types as well.
            _ = stream.Seek(recordEnd, SeekOrigin.Begin);
            recordIndex++;
        }

        return features;
    }

    /// <summary>
    /// Returns one trimmed text per attribute-table record, all from a single column: the first
    /// column whose name contains one of the preferred keys, checked key by key, or else the first
    /// column. A read error stops the scan and returns whatever was collected, possibly nothing.
    /// </summary>
    private static List<string> ReadDbfLabels(string dbfPath)
    {
        List<string> result = new();

        try
        {
            using FileStream stream = new(dbfPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using BinaryReader reader = new(stream);

            if (stream.Length < 32)
            {
                return result;
            }

            // The header holds the record count (int32) at offset 4, then the header length and
            // record length (int16 each), little-endian as BinaryReader reads them.
            _ = stream.Seek(4, SeekOrigin.Begin);
            int recordCount = reader.ReadInt32();
            short headerLength = reader.ReadInt16();
            short recordLength = reader.ReadInt16();

            // Field descriptors are 32 bytes each, starting at offset 32 and ending at a 0x0D byte
            // or at the end of the header.
            _ = stream.Seek(32, SeekOrigin.Begin);
            List<System.ValueTuple<string, int, int>> fields = new();
            // Column offsets start at 1 because each record begins with a one-byte deletion flag.
            int fieldOffset = 1;

            while (stream.Position < headerLength - 1)
            {
                byte first = reader.ReadByte();
                if (first == 0x0D)
                {
                    break;
                }

                byte[] nameBytes = new byte[11];
                nameBytes[0] = first;
                _ = reader.Read(nameBytes, 1, 10);
                // Names occupy 11 bytes padded with zeros or spaces and are compared in upper
                // case.
                string fieldName = Encoding.ASCII.GetString(nameBytes).TrimEnd('\0', ' ').ToUpperInvariant();

                // Skips the type byte and 4 reserved bytes to reach the length byte, then the
                // remaining 15 bytes, for 32 bytes per descriptor.
                _ = reader.ReadBytes(5);
                byte fieldLength = reader.ReadByte();
                _ = reader.ReadBytes(15);

                fields.Add((fieldName, fieldOffset, fieldLength));
                fieldOffset += fieldLength;
            }

            string[] preferredFields = new string[]
            {
                ResourceStrings.pR(),
                ResourceStrings.pw(),
                ResourceStrings.JH(),
                ResourceStrings.pX(),
                ResourceStrings.Jg(),
                ResourceStrings.px(),
                ResourceStrings.Jh(),
                ResourceStrings.JF(),
                ResourceStrings.pY(),
                ResourceStrings.py(),
                ResourceStrings.pr(),
                ResourceStrings.ps()
            };

            int fieldIndex = -1;
            foreach (string preferred in preferredFields)
            {
                // Keys are tried in array order, so an earlier key wins even when a later key
                // matches an earlier column; the match is a case-insensitive substring test on the
                // column name.
                fieldIndex = fields.FindIndex(c => StringExtensions.ContainsWithComparison(c.Item1, preferred, System.StringComparison.OrdinalIgnoreCase));
                if (fieldIndex >= 0)
                {
                    break;
                }
            }

            if (fieldIndex < 0 && fields.Count > 0)
            {
                fieldIndex = 0;
            }

            if (fieldIndex < 0)
            {
                return result;
            }

            (_, int offset, int length) = fields[fieldIndex];
            _ = stream.Seek(headerLength, SeekOrigin.Begin);

            // Records are read in order, deleted ones included, so indices stay aligned with the
            // shapefile records; a truncated last record ends the loop.
            for (int record = 0; record < recordCount && stream.Position + recordLength <= stream.Length; record++)
            {
                byte[] recordBytes = reader.ReadBytes(recordLength);
                /// <summary>
                /// The value is the chosen column's byte range decoded as Latin-1 and trimmed.
                /// </summary>
                string value = Utilities.GetLatin1Encoding().GetString(recordBytes, offset, Math.Min(length, recordBytes.Length - offset)).Trim();
                result.Add(value);
            }
        }
        catch
        {
        }

        return result;
    }

    /// <summary>
    /// Shapefile record headers are big-endian, so the bytes are reversed on little-endian machines
    /// before BitConverter reads them.
    /// </summary>
    private static int ReadBigEndianInt32(BinaryReader reader)
    {
        byte[] bytes = reader.ReadBytes(4);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }

        return BitConverter.ToInt32(bytes, 0);
    }

    /// <summary>
    /// Parses every archive entry whose name ends with the same suffix ImportFile uses for plain
    /// KML, reading each as UTF-8, and concatenates the features of all entries.
    /// </summary>
    private static List<ProjectSettings> LoadKmz(string kmzPath, int utmZone)
    {
        List<ProjectSettings> result = new();
        using ZipArchive archive = ZipFile.OpenRead(kmzPath);
        foreach (ZipArchiveEntry entry in archive.Entries.Where(static e => e.Name.EndsWith(ResourceStrings.iF(), StringComparison.OrdinalIgnoreCase)))
        {
            using StreamReader reader = new(entry.Open(), Encoding.UTF8);
            result.AddRange(ParseKml(reader.ReadToEnd(), utmZone));
        }

        return result;
    }

    /// <summary>
    /// Elements are matched by local name, ignoring case, so any namespace is accepted. For each
    /// placemark, its direct-child name becomes the label, and every polygon and line element
    /// anywhere beneath it becomes a feature. Malformed XML throws to the caller.
    /// </summary>
    private static List<ProjectSettings> ParseKml(string kmlContent, int utmZone)
    {
        List<ProjectSettings> features = new();
        if (string.IsNullOrWhiteSpace(kmlContent))
        {
            return features;
        }

        XDocument doc = XDocument.Parse(kmlContent);
        IEnumerable<XElement> placemarks = doc.Descendants().Where(static e => e.Name.LocalName.Equals(ResourceStrings.Rm(), StringComparison.OrdinalIgnoreCase));

        foreach (XElement placemark in placemarks)
        {
            string name = placemark.Elements().FirstOrDefault(static e => e.Name.LocalName.Equals(ResourceStrings.Ls(), StringComparison.OrdinalIgnoreCase))?.Value?.Trim() ?? ResourceStrings.C();
            IEnumerable<XElement> polygons = placemark.Descendants().Where(static e => e.Name.LocalName.Equals(ResourceStrings.Qb(), StringComparison.OrdinalIgnoreCase));

            foreach (XElement polygon in polygons)
            {
                // Only the first coordinates element under a polygon element is read; any further
                // ones under the same polygon, such as inner rings, are ignored.
                XElement? coordinates = polygon.Descendants().FirstOrDefault(static e => e.Name.LocalName.Equals(ResourceStrings.QB(), StringComparison.OrdinalIgnoreCase));
                List<Point2d> points = ParseKmlCoordinates(coordinates?.Value, utmZone);
                // Polygons need three parsed points and lines two; otherwise the element is
                // dropped.
                if (points.Count >= 3)
                {
                    features.Add(new ProjectSettings
                    {
                        PrimaryText = name,
                        IsEnabled = true,
                        Vertices = points
                    });
                }
            }

            IEnumerable<XElement> lines = placemark.Descendants().Where(static e => e.Name.LocalName.Equals(ResourceStrings.Qc(), StringComparison.OrdinalIgnoreCase));
            foreach (XElement line in lines)
            {
                XElement? coordinates = line.Descendants().FirstOrDefault(static e => e.Name.LocalName.Equals(ResourceStrings.QB(), StringComparison.OrdinalIgnoreCase));
                List<Point2d> points = ParseKmlCoordinates(coordinates?.Value, utmZone);
                if (points.Count >= 2)
                {
                    features.Add(new ProjectSettings
                    {
                        PrimaryText = name,
                        IsEnabled = false,
                        Vertices = points
                    });
                }
            }
        }

        return features;
    }

    /// <summary>
    /// Splits on whitespace into tuples and each tuple on commas, taking the first two numbers as
    /// longitude and latitude; any altitude is ignored and unparsable tuples are skipped.
    /// "-77.03,-12.05,0" gives x = -77.03 and y = -12.05, which ConvertIfGeographic then projects.
    /// </summary>
    private static List<Point2d> ParseKmlCoordinates(string? raw, int utmZone)
    {
        List<Point2d> points = new();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return points;
        }

        string[] tokens = raw.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string token in tokens)
        {
            string[] parts = token.Split(',');
            if (parts.Length < 2)
            {
                continue;
            }

            if (!double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out double x))
            {
                continue;
            }

            if (!double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out double y))
            {
                continue;
            }

            points.Add(ConvertIfGeographic(x, y, utmZone));
        }

        return points;
    }

    /// <summary>
    /// Handles two document shapes: a collection with a feature array, where each feature's label
    /// and geometry are read separately, or a bare geometry recognised by its type property, which
    /// gets the default label. A collection returns before the bare-geometry check is made, and
    /// invalid JSON throws to the caller.
    /// </summary>
    private static List<ProjectSettings> ParseGeoJson(string json, int utmZone)
    {
        List<ProjectSettings> features = new();
        if (string.IsNullOrWhiteSpace(json))
        {
            return features;
        }

        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;

        if (root.TryGetProperty(ResourceStrings.pZ(), out JsonElement featureList) && featureList.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement feature in featureList.EnumerateArray())
            {
                string label = ExtractLabel(feature);
                if (feature.TryGetProperty(ResourceStrings.pz(), out JsonElement geometry) && geometry.ValueKind == JsonValueKind.Object)
                {
                    AddGeometry(geometry, label, utmZone, features);
                }
            }

            return features;
        }

        if (root.TryGetProperty(ResourceStrings.QA(), out _))
        {
            AddGeometry(root, ResourceStrings.C(), utmZone, features);
        }

        return features;
    }

    /// <summary>
    /// Looks in the feature's properties object for the first non-blank value whose property name
    /// contains one of the keys, trying keys in array order and, for each key, properties in
    /// document order. Non-string values are used through their JSON text.
    /// </summary>
    private static string ExtractLabel(JsonElement feature)
    {
        if (!feature.TryGetProperty(ResourceStrings.Qa(), out JsonElement properties) || properties.ValueKind != JsonValueKind.Object)
        {
            return ResourceStrings.C();
        }

        string[] keys = new string[]
        {
            ResourceStrings.pR(),
            ResourceStrings.pw(),
            ResourceStrings.JH(),
            ResourceStrings.pX(),
            ResourceStrings.Jg(),
            ResourceStrings.Jh(),
            ResourceStrings.JF(),
            ResourceStrings.pY(),
            ResourceStrings.Jf()
        };

        foreach (string key in keys)
        {
            foreach (JsonProperty property in properties.EnumerateObject())
            {
                if (StringExtensions.ContainsWithComparison(property.Name, key, System.StringComparison.OrdinalIgnoreCase))
                {
                    string value = property.Value.ToString().Trim();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
        }

        return ResourceStrings.C();
    }

    /// <summary>
    /// Turns a geometry into features by its type: one closed feature per ring for the ring-array
    /// type, one per ring of every polygon for the nested type, one open feature for the line type
    /// and one per line for the multi-line type. Only the first ring or line carries the label; the
    /// flag is cleared after it whether or not it was kept. Unknown types or missing properties add
    /// nothing.
    /// </summary>
    private static void AddGeometry(JsonElement geometry, string label, int utmZone, List<ProjectSettings> features)
    {
        if (!geometry.TryGetProperty(ResourceStrings.QA(), out JsonElement typeElement) || !geometry.TryGetProperty(ResourceStrings.QB(), out JsonElement coordinates))
        {
            return;
        }

        string type = typeElement.GetString() ?? ResourceStrings.C();

        if (type.Equals(ResourceStrings.Qb(), System.StringComparison.OrdinalIgnoreCase) && coordinates.ValueKind == JsonValueKind.Array)
        {
            bool first = true;
            foreach (JsonElement ring in coordinates.EnumerateArray())
            {
                List<Point2d> points = ParseCoordinates(ring, utmZone);
                if (points.Count >= 3)
                {
                    features.Add(new ProjectSettings
                    {
                        PrimaryText = first ? label : ResourceStrings.C(),
                        IsEnabled = true,
                        Vertices = points
                    });
                }
                first = false;
            }

            return;
        }

        if (type.Equals(ResourceStrings.QC(), System.StringComparison.OrdinalIgnoreCase) && coordinates.ValueKind == JsonValueKind.Array)
        {
            bool first = true;
            foreach (JsonElement polygon in coordinates.EnumerateArray())
            {
                foreach (JsonElement ring in polygon.EnumerateArray())
                {
                    List<Point2d> points = ParseCoordinates(ring, utmZone);
                    if (points.Count >= 3)
                    {
                        features.Add(new ProjectSettings
                        {
                            PrimaryText = first ? label : ResourceStrings.C(),
                            IsEnabled = true,
                            Vertices = points
                        });
                    }
                    // In the nested case the flag spans all polygons, so only the very first ring
                    // of the whole geometry is labelled.
                    first = false;
                }
            }

            return;
        }

        if (type.Equals(ResourceStrings.Qc(), System.StringComparison.OrdinalIgnoreCase) && coordinates.ValueKind == JsonValueKind.Array)
        {
            List<Point2d> points = ParseCoordinates(coordinates, utmZone);
            if (points.Count >= 2)
            {
                features.Add(new ProjectSettings
                {
                    PrimaryText = label,
                    IsEnabled = false,
                    Vertices = points
                });
            }

            return;
        }

        if (type.Equals(ResourceStrings.QD(), System.StringComparison.OrdinalIgnoreCase) && coordinates.ValueKind == JsonValueKind.Array)
        {
            bool first = true;
            foreach (JsonElement line in coordinates.EnumerateArray())
            {
                List<Point2d> points = ParseCoordinates(line, utmZone);
                if (points.Count >= 2)
                {
                    features.Add(new ProjectSettings
                    {
                        PrimaryText = first ? label : ResourceStrings.C(),
                        IsEnabled = false,
                        Vertices = points
                    });
                }
                first = false;
            }
        }
    }

    /// <summary>
    /// Reads an array of positions, skipping entries that are not arrays of at least two items; the
    /// first two items are x and y and extra members such as elevation are ignored. A non-numeric
    /// item throws from GetDouble.
    /// </summary>
    private static List<Point2d> ParseCoordinates(JsonElement array, int utmZone)
    {
        List<Point2d> points = new();
        if (array.ValueKind != JsonValueKind.Array)
        {
            return points;
        }

        foreach (JsonElement coordinate in array.EnumerateArray())
        {
            if (coordinate.ValueKind != JsonValueKind.Array || coordinate.GetArrayLength() < 2)
            {
                continue;
            }

            double x = coordinate[0].GetDouble();
            double y = coordinate[1].GetDouble();

            points.Add(ConvertIfGeographic(x, y, utmZone));
        }

        return points;
    }

    /// <summary>
    /// Drops each point within 1e-6 of the previous kept point, and for closed rings also a last
    /// point equal to the first, since the polyline's Closed flag supplies that segment. The ring
    /// (0,0),(10,0),(10,10),(0,10),(0,0) becomes 4 vertices; an open line keeps both ends even if
    /// they coincide. Empty input gives an empty list.
    /// </summary>
    private static List<Point2d> NormalizePoints(List<Point2d> points, bool closed)
    {
        List<Point2d> normalized = new();
        foreach (Point2d point in points)
        {
            if (normalized.Count > 0 && normalized[normalized.Count - 1].GetDistanceTo(point) <= 1e-6)
            {
                continue;
            }

            normalized.Add(point);
        }

        if (closed && normalized.Count > 1 && normalized[0].GetDistanceTo(normalized[normalized.Count - 1]) <= 1e-6)
        {
            normalized.RemoveAt(normalized.Count - 1);
        }

        return normalized;
    }

    /// <summary>
    /// Sets a plan view (target at the origin, looking down Z, no twist) centred on the box, with
    /// each side floored at 20 units and enlarged by 1.45 for a margin: a 100 by 40 box gives a 145
    /// by 58 view. Errors are ignored and the view stays as it was.
    /// </summary>
    private static void ZoomToExtents(Editor editor, Extents3d extents)
    {
        try
        {
            double width = Math.Max(20.0, extents.MaxPoint.X - extents.MinPoint.X);
            double height = Math.Max(20.0, extents.MaxPoint.Y - extents.MinPoint.Y);
            using ViewTableRecord view = editor.GetCurrentView();

            view.Target = Point3d.Origin;
            view.ViewDirection = Vector3d.ZAxis;
            view.ViewTwist = 0.0;
            view.CenterPoint = new Point2d((extents.MinPoint.X + extents.MaxPoint.X) / 2.0, (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0);
            view.Width = width * 1.45;
            view.Height = height * 1.45;

            editor.SetCurrentView(view);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Creates the layer with the given colour index only when no layer of that name exists; an
    /// existing layer keeps its colour and other settings. The table is opened for write only when
    /// a layer is added.
    /// </summary>
    private static void EnsureLayer(Database db, Transaction tr, string name, short colorIndex)
    {
        LayerTable layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

        if (layerTable.Has(name))
        {
            return;
        }

        if (!layerTable.IsWriteEnabled) layerTable.UpgradeOpen();
        LayerTableRecord layer = new()
        {
            Name = name,
            Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex)
        };

        layerTable.Add(layer);
        tr.AddNewlyCreatedDBObject(layer, true);
    }

    /// <summary>
    /// Inverts spherical Web Mercator, where 20037508.342789244 equals pi times 6378137 (half the
    /// projected world width), to degrees and then projects to UTM. x = 20037508.34 gives longitude
    /// 180, and y = 0 gives atan(1) * 360 / pi - 90 = 0 latitude.
    /// </summary>
    private static Point2d WebMercatorToUtm(double x, double y, int zone)
    {
        double longitude = x / 20037508.342789244 * 180.0;
        double latitude = Math.Atan(Math.Exp(y / 20037508.342789244 * Math.PI)) * 360.0 / Math.PI - 90.0;
        return ToUtm(latitude, longitude, zone);
    }

    /// <summary>
    /// Decides whether a service layer is skipped by its name: a blank name is never skipped, a
    /// name containing any of four preferred markers is always kept, and any other name is skipped
    /// if it contains one of the listed tokens. Matching is by substring on the upper-cased name.
    /// </summary>
    private static bool IsIgnoredLayer(string? layerName)
    {
        if (string.IsNullOrWhiteSpace(layerName))
        {
            return false;
        }

        string upper = layerName.ToUpperInvariant();
        string[] tokens = new string[]
        {
            ResourceStrings.Qd(),
            ResourceStrings.QE(),
            ResourceStrings.Qe(),
            ResourceStrings.QF(),
            ResourceStrings.Qf(),
            ResourceStrings.QG(),
            ResourceStrings.Qg(),
            ResourceStrings.QH(),
            ResourceStrings.Qh(),
            ResourceStrings.QI(),
            ResourceStrings.Qi(),
            ResourceStrings.QJ(),
            ResourceStrings.Qj(),
            ResourceStrings.QK(),
            ResourceStrings.Qk(),
            ResourceStrings.QL(),
            ResourceStrings.Ql(),
            ResourceStrings.QM(),
            ResourceStrings.Qm(),
            ResourceStrings.pY(),
            ResourceStrings.QN(),
            ResourceStrings.Qn(),
            ResourceStrings.QO(),
            ResourceStrings.Qo(),
            ResourceStrings.QP(),
            ResourceStrings.Qp(),
            ResourceStrings.jD(),
            ResourceStrings.QQ(),
            ResourceStrings.Qq(),
            ResourceStrings.QR(),
            ResourceStrings.Qr(),
            ResourceStrings.QS(),
            ResourceStrings.Qs(),
            ResourceStrings.QT(),
            ResourceStrings.Qt(),
            ResourceStrings.QU(),
            ResourceStrings.Qu(),
            ResourceStrings.ps(),
            ResourceStrings.pr()
        };
        // These four markers are the ones FetchParcelsAsync uses to put a layer first, so a
        // preferred layer is never ignored.
        if (upper.Contains(ResourceStrings.Jg()) || upper.Contains(ResourceStrings.JG()) || upper.Contains(ResourceStrings.QV()) || upper.Contains(ResourceStrings.Qv()))
        {
            return false;
        }

        return tokens.Any(token => StringExtensions.ContainsWithComparison(upper, token, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Keeps features that look like single parcels near the query point: shoelace area at least 2,
    /// box sides within maxSize, area within maxArea, and box centre within maxDistance of the
    /// projected point. With radius 100: maxSize = max(140, 240) = 240, maxArea = max(25000, 18000)
    /// = 25000, maxDistance = 160. Repeats are dropped by a key of the centre rounded to 0.1 and
    /// the area rounded to 1, keeping the first.
    /// </summary>
    private static List<ProjectSettings> FilterNearby(List<ProjectSettings> features, double latitude, double longitude, double radius, int utmZone)
    {
        Point2d center = ToUtm(latitude, longitude, utmZone);
        double maxSize = Math.Max(140.0, radius * 2.4);
        double maxArea = Math.Max(25000.0, radius * radius * 1.8);
        double maxDistance = radius * 1.35 + 25.0;

        List<ProjectSettings> result = new();
        HashSet<string> seen = new();

        foreach (ProjectSettings feature in features)
        {
            // Features with fewer than three vertices are dropped.
            if (feature.Vertices.Count < 3)
            {
                continue;
            }

            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double doubleArea = 0.0;

            int count = feature.Vertices.Count;
            for (int i = 0; i < count; i++)
            {
                Point2d current = feature.Vertices[i];
                Point2d next = feature.Vertices[(i + 1) % count];
                if (current.X < minX)
                {
                    minX = current.X;
                }
                if (current.Y < minY)
                {
                    minY = current.Y;
                }
                if (current.X > maxX)
                {
                    maxX = current.X;
                }
                if (current.Y > maxY)
                {
                    maxY = current.Y;
                }
                // Twice the signed area is summed with the closing edge included through the
                // modulo index; taking its absolute value makes the winding direction irrelevant.
                doubleArea += current.X * next.Y - next.X * current.Y;
            }

            double width = maxX - minX;
            double height = maxY - minY;
            double area = Math.Abs(doubleArea) * 0.5;

            if (area < 2.0 || width > maxSize || height > maxSize || area > maxArea)
            {
                continue;
            }

            double centerX = (minX + maxX) * 0.5;
            double centerY = (minY + maxY) * 0.5;

            if (Math.Sqrt((centerX - center.X) * (centerX - center.X) + (centerY - center.Y) * (centerY - center.Y)) > maxDistance)
            {
                continue;
            }

            // Two rings with the same rounded centre and area count as one, such as the same
            // parcel returned by two layers.
            string key = string.Format(ResourceStrings.QW(), Math.Round(centerX, 1), Math.Round(centerY, 1), Math.Round(area, 0));
            if (seen.Add(key))
            {
                result.Add(feature);
            }
        }

        return result;
    }

    /// <summary>
    /// Parses texts already in hand: each is tried as Esri JSON first and, only when that yields
    /// nothing and the text contains the marker string, as GeoJSON. All results are filtered around
    /// the given point and drawn; an empty filter result returns false with a message naming the
    /// radius. Here the radius is used as passed, without the clamp FetchParcelsAsync applies.
    /// </summary>
    public static bool ImportFiles(IEnumerable<string> jsonTexts, double latitude, double longitude, double radius, int utmZone, bool zoomToResult, out int count, out string message)
    {
        count = 0;
        message = ResourceStrings.C();

        List<ProjectSettings> all = new();
        foreach (string json in jsonTexts)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                continue;
            }

            List<ProjectSettings> esriFeatures = ParseEsriJson(json, utmZone);
            if (esriFeatures.Count > 0)
            {
                all.AddRange(esriFeatures);
            }
            else if (StringExtensions.ContainsWithComparison(json, ResourceStrings.Qw(), System.StringComparison.OrdinalIgnoreCase))
            {
                List<ProjectSettings> geoJsonFeatures = ParseGeoJson(json, utmZone);
                if (geoJsonFeatures.Count > 0)
                {
                    all.AddRange(geoJsonFeatures);
                }
            }
        }

        List<ProjectSettings> nearby = FilterNearby(all, latitude, longitude, radius, utmZone);
        if (nearby.Count == 0)
        {
            message = string.Format(ResourceStrings.QX(), radius);
            return false;
        }

        return DrawFeatures(nearby, zoomToResult, out count, out message);
    }

    /// <summary>
    /// Queries map services for parcels around a point. The radius is clamped to 30..1500 m and
    /// turned into a degree envelope, and services are tried in order, detected ones first, then
    /// the defaults. Within a service, leaf layers that are not ignored are queried, preferred ones
    /// first, and each layer's results are filtered. The first service that yields any feature ends
    /// the search; failures are swallowed per service and per layer.
    /// </summary>
    public static async Task<(bool, int, string)> FetchParcelsAsync(double latitude, double longitude, double radiusMeters, int utmZone, bool zoomAfterImport, IEnumerable<string>? serviciosDetectadosWeb = null)
    {
        double radius = Utilities.Clamp(radiusMeters, 30.0, 1500.0);

        // A degree of latitude is taken as 111320 m, and a degree of longitude shrinks by
        // cos(latitude), floored at 0.2 so the box stays bounded near the poles. Radius 200 at
        // latitude -12: deltaLat = 0.001797 and deltaLon = 0.001797 / 0.9781 = 0.001837.
        double deltaLat = radius / 111320.0;
        double deltaLon = radius / (111320.0 * Math.Max(0.2, Math.Cos(latitude * Math.PI / 180.0)));
        // The envelope is formatted with the invariant culture from minimum longitude, minimum
        // latitude, maximum longitude and maximum latitude, in that order.
        string envelope = string.Format(CultureInfo.InvariantCulture, ResourceStrings.aWZ(), longitude - deltaLon, latitude - deltaLat, longitude + deltaLon, latitude + deltaLat);

        List<ProjectSettings> found = new();

        List<string> services = new();
        // Detected services are added once each, compared ignoring case, with trailing slashes
        // trimmed.
        if (serviciosDetectadosWeb is not null)
        {
            foreach (string detected in serviciosDetectadosWeb)
            {
                if (!string.IsNullOrWhiteSpace(detected) && !services.Contains(detected, StringComparer.OrdinalIgnoreCase))
                {
                    services.Add(detected.TrimEnd('/'));
                }
            }
        }

        // Default services are appended after the detected ones unless already present.
        foreach (string service in DefaultServices)
        {
            if (!services.Contains(service, StringComparer.OrdinalIgnoreCase))
            {
                services.Add(service);
            }
        }

        foreach (string service in services)
        {
            try
            {
                string catalogUrl = service + ResourceStrings.aWz();
                // A failed or timed-out catalog request skips the whole service.
                string catalog = await Client.GetStringAsync(catalogUrl);
                List<int> preferredLayers = new();
                List<int> otherLayers = new();

                using JsonDocument catalogDoc = JsonDocument.Parse(catalog);
                if (catalogDoc.RootElement.TryGetProperty(ResourceStrings.awA(), out JsonElement layers) && layers.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement layer in layers.EnumerateArray())
                    {
                        if (layer.TryGetProperty(ResourceStrings.lw(), out JsonElement idElement) && idElement.TryGetInt32(out int layerId))
                        {
                            // Only layers without a non-empty sublayer array are queried, so group
                            // layers are passed over.
                            if (!layer.TryGetProperty(ResourceStrings.awa(), out JsonElement subLayers) || subLayers.ValueKind != JsonValueKind.Array || subLayers.GetArrayLength() <= 0)
                            {
                                string layerName = layer.TryGetProperty(ResourceStrings.Ls(), out JsonElement nameElement) ? nameElement.GetString() ?? ResourceStrings.C() : ResourceStrings.C();
                                if (!IsIgnoredLayer(layerName))
                                {
                                    string upper = layerName.ToUpperInvariant();
                                    // Names with any of the four markers go first, so their layers
                                    // are queried before the others.
                                    if (upper.Contains(ResourceStrings.Jg()) || upper.Contains(ResourceStrings.JG()) || upper.Contains(ResourceStrings.QV()) || upper.Contains(ResourceStrings.Qv()))
                                    {
                                        preferredLayers.Add(layerId);
                                    }
                                    else
                                    {
                                        otherLayers.Add(layerId);
                                    }
                                }
                            }
                        }
                    }
                }

                // Every layer of a service is queried even after one returns results; the early
                // exit only applies between services.
                List<int> layerIds = preferredLayers.Concat(otherLayers).ToList();

                foreach (int layerId in layerIds)
                {
                    try
                    {
                        string queryUrl = string.Format(ResourceStrings.awB(), service, layerId, Uri.EscapeDataString(envelope));
                        string body = await Client.GetStringAsync(queryUrl);

                        // Each layer's response is filtered at once; a failing layer is skipped
                        // and the rest of the service still runs.
                        List<ProjectSettings> nearby = FilterNearby(ParseEsriJson(body, utmZone), latitude, longitude, radius, utmZone);
                        if (nearby.Count > 0)
                        {
                            found.AddRange(nearby);
                        }
                    }
                    catch
                    {
                    }
                }

                if (found.Count > 0)
                {
                    break;
                }
            }
            catch
            {
            }
        }

        // Filtering the combined list again removes parcels repeated across layers, since each
        // earlier filter only removed repeats within one layer.
        List<ProjectSettings> filtered = FilterNearby(found, latitude, longitude, radius, utmZone);
        if (filtered.Count == 0)
        {
            string notFound = string.Format(ResourceStrings.awb(), radius, latitude, longitude) + ResourceStrings.awC();
            return (false, 0, notFound);
        }

        bool ok = DrawFeatures(filtered, zoomAfterImport, out int drawn, out string drawMessage);
        // The success message reports the drawn count, the clamped radius and the polyline layer.
        string message = ok ? string.Format(ResourceStrings.awc(), drawn, radius, ResourceStrings.pN()) : drawMessage;

        return (ok, drawn, message);
    }

    /// <summary>
    /// Reads a features array with per-feature attribute objects and ring geometry, taking the
    /// coordinate system from the root spatial reference (default 4326, geographic degrees).
    /// Attributes are searched with four key lists for the code, group, sub and name texts, and
    /// every ring with three or more points becomes a closed feature carrying all of them. Any
    /// exception ends parsing and returns the features gathered so far.
    /// </summary>
    private static List<ProjectSettings> ParseEsriJson(string json, int utmZone)
    {
        List<ProjectSettings> features = new();
        if (string.IsNullOrWhiteSpace(json))
        {
            return features;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (!root.TryGetProperty(ResourceStrings.pZ(), out JsonElement featureList) || featureList.ValueKind != JsonValueKind.Array)
            {
                return features;
            }

            int wkid = 4326;
            if (root.TryGetProperty(ResourceStrings.Qx(), out JsonElement spatialReference) && spatialReference.ValueKind == JsonValueKind.Object)
            {
                // latestWkid is used when present and integral; wkid is read only otherwise.
                if (spatialReference.TryGetProperty(ResourceStrings.QY(), out JsonElement latestWkid) && latestWkid.TryGetInt32(out int latestValue))
                {
                    wkid = latestValue;
                }
                else if (spatialReference.TryGetProperty(ResourceStrings.Qy(), out JsonElement wkidElement) && wkidElement.TryGetInt32(out int wkidValue))
                {
                    wkid = wkidValue;
                }
            }

            string[] codeKeys = new string[]
            {
                ResourceStrings.QZ(),
                ResourceStrings.Qz(),
                ResourceStrings.pw(),
                ResourceStrings.pR(),
                ResourceStrings.qA(),
                ResourceStrings.qa(),
                ResourceStrings.qB(),
                ResourceStrings.pX(),
                ResourceStrings.JH(),
                ResourceStrings.qb()
            };
            string[] groupKeys = new string[]
            {
                ResourceStrings.pr(),
                ResourceStrings.ps(),
                ResourceStrings.qC(),
                ResourceStrings.qc(),
                ResourceStrings.qD(),
                ResourceStrings.qd(),
                ResourceStrings.qE(),
                ResourceStrings.qe()
            };
            string[] subKeys = new string[]
            {
                ResourceStrings.Jg(),
                ResourceStrings.qF(),
                ResourceStrings.px(),
                ResourceStrings.qf(),
                ResourceStrings.qG(),
                ResourceStrings.qg(),
                ResourceStrings.qH()
            };
            string[] nameKeys = new string[]
            {
                ResourceStrings.JF(),
                ResourceStrings.pY(),
                ResourceStrings.py()
            };

            foreach (JsonElement feature in featureList.EnumerateArray())
            {
                string code = ResourceStrings.C();
                string group = ResourceStrings.C();
                string sub = ResourceStrings.C();
                string name = ResourceStrings.C();

                if (feature.TryGetProperty(ResourceStrings.qh(), out JsonElement attributes) && attributes.ValueKind == JsonValueKind.Object)
                {
                    // FindPropertyValue tries exact name matches before substring matches, so a
                    // key picks a longer column name only when no exact match qualifies.
                    code = FindPropertyValue(attributes, codeKeys);
                    group = FindPropertyValue(attributes, groupKeys);
                    sub = FindPropertyValue(attributes, subKeys);
                    name = FindPropertyValue(attributes, nameKeys);
                    // When the named columns give no code, the first string attribute shaped like
                    // one is taken: 8 to 12 characters, a leading P in either case, then two
                    // digits. "p12345678" qualifies and becomes "P12345678".
                    if (string.IsNullOrWhiteSpace(code))
                    {
                        foreach (JsonProperty property in attributes.EnumerateObject())
                        {
                            if (property.Value.ValueKind == JsonValueKind.String)
                            {
                                string value = (property.Value.GetString() ?? ResourceStrings.C()).Trim();
                                if (value.Length >= 8 && value.Length <= 12 && (value[0] == 'P' || value[0] == 'p') &&
                                    char.IsDigit(value[1]) && char.IsDigit(value[2]))
                                {
                                    code = value.ToUpperInvariant();
                                    break;
                                }
                            }
                        }
                    }
                }

                // Features without a geometry object or rings array are skipped, although their
                // attributes were already read.
                if (!feature.TryGetProperty(ResourceStrings.pz(), out JsonElement geometry) || geometry.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                if (!geometry.TryGetProperty(ResourceStrings.qI(), out JsonElement rings) || rings.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                // Each ring, holes included, becomes its own closed feature with the same texts.
                foreach (JsonElement ring in rings.EnumerateArray())
                {
                    List<Point2d> points = ParseEsriRing(ring, wkid, utmZone);
                    if (points.Count >= 3)
                    {
                        features.Add(new ProjectSettings
                        {
                            SecondaryText = code,
                            TertiaryText = group,
                            QuaternaryText = sub,
                            PrimaryText = !string.IsNullOrWhiteSpace(code) ? code : name,
                            IsEnabled = true,
                            Vertices = points
                        });
                    }
                }
            }
        }
        catch
        {
        }

        return features;
    }

    /// <summary>
    /// Converts one ring by the spatial reference: codes 3857 and 102100 (Web Mercator) are always
    /// unprojected. For other codes, an x below -1000000 or a y below -100000 is treated as Web
    /// Mercator anyway, and remaining pairs go through ConvertIfGeographic.
    /// </summary>
    private static List<Point2d> ParseEsriRing(JsonElement ring, int wkid, int utmZone)
    {
        List<Point2d> points = new();
        if (ring.ValueKind != JsonValueKind.Array)
        {
            return points;
        }

        foreach (JsonElement coordinate in ring.EnumerateArray())
        {
            if (coordinate.ValueKind != JsonValueKind.Array || coordinate.GetArrayLength() < 2)
            {
                continue;
            }

            double x = coordinate[0].GetDouble();
            double y = coordinate[1].GetDouble();

            switch (wkid)
            {
                case 3857:
                case 102100:
                    points.Add(WebMercatorToUtm(x, y, utmZone));
                    continue;
                default:
                    if (x < -1000000.0 || y < -100000.0)
                    {
                        points.Add(WebMercatorToUtm(x, y, utmZone));
                        continue;
                    }

                    points.Add(ConvertIfGeographic(x, y, utmZone));
                    continue;
            }
        }

        return points;
    }

    /// <summary>
    /// One shared client serves every service request, and the 18-second timeout applies to each
    /// request.
    /// </summary>
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(18.0)
    };

    /// <summary>
    /// Services tried after any detected ones, in this order.
    /// </summary>
    private static readonly string[] DefaultServices = new string[]
    {
        ResourceStrings.qi(),
        ResourceStrings.qJ(),
        ResourceStrings.qj(),
        ResourceStrings.qK(),
        ResourceStrings.qk(),
        ResourceStrings.qL()
    };

    /// <summary>
    /// Even-odd ray test that counts the edges crossed by a ray from (x, y) toward +X; starting j
    /// at the last vertex covers the closing edge. The half-open comparison on y counts a vertex
    /// shared by two edges once. An empty list gives false, and a point exactly on an edge may land
    /// either way.
    /// </summary>
    internal static bool IsPointInPolygon(double x, double y, List<Point2d> poly)
    {
        bool inside = false;
        int count = poly.Count;
        int i = 0;
        int j = count - 1;

        while (i < count)
        {
            double xi = poly[i].X;
            double yi = poly[i].Y;
            double xj = poly[j].X;
            double yj = poly[j].Y;

            if ((yi > y) != (yj > y))
            {
                // The crossing condition already makes yi and yj differ, so the 1e-12 term only
                // nudges the quotient.
                double crossX = (xj - xi) * (y - yi) / (yj - yi + 1e-12) + xi;
                if (x < crossX)
                {
                    inside = !inside;
                }
            }

            j = i++;
        }

        return inside;
    }

    /// <summary>
    /// Minimum distance from the point to every edge, the closing edge included, found by
    /// projecting onto each segment with the parameter clamped to 0..1. Zero-length edges measure
    /// to their start point, and an empty list returns sqrt(double.MaxValue). The result has no
    /// sign, so callers pair it with IsPointInPolygon.
    /// </summary>
    internal static double DistanceToPolygonEdge(double x, double y, List<Point2d> poly)
    {
        double minSquared = double.MaxValue;
        int count = poly.Count;
        for (int i = 0; i < count; i++)
        {
            Point2d start = poly[i];
            Point2d end = poly[(i + 1) % count];

            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double lengthSquared = dx * dx + dy * dy;

            double t = lengthSquared > 1e-12 ? Utilities.Clamp(((x - start.X) * dx + (y - start.Y) * dy) / lengthSquared, 0.0, 1.0) : 0.0;

            double px = start.X + t * dx;
            double py = start.Y + t * dy;

            double distanceSquared = (x - px) * (x - px) + (y - py) * (y - py);
            if (distanceSquared < minSquared)
            {
                minSquared = distanceSquared;
            }
        }

        return Math.Sqrt(minSquared);
    }

    /// <summary>
    /// Intersects a horizontal line through y (horizontal = true) or a vertical line through x with
    /// every edge, sorts the crossings, and returns the consecutive pair that brackets the point,
    /// as inside intervals under the even-odd rule. The half-open test skips edges parallel to the
    /// line and counts shared vertices once. For the 0..10 square at y = 5 the crossings are 0 and
    /// 10, giving (0, 10). If no pair brackets the point within 1e-4, a 0.5-wide span centred on it
    /// is returned.
    /// </summary>
    internal static (double rMin, double rMax) FindScanlineSpan(double x, double y, bool horizontal, List<Point2d> poly)
    {
        List<double> crossings = new();
        int count = poly.Count;

        for (int i = 0; i < count; i++)
        {
            Point2d start = poly[i];
            Point2d end = poly[(i + 1) % count];

            if (horizontal)
            {
                if ((start.Y <= y && end.Y > y) || (end.Y <= y && start.Y > y))
                {
                    crossings.Add(start.X + (y - start.Y) * (end.X - start.X) / (end.Y - start.Y));
                }
            }
            else if ((start.X <= x && end.X > x) || (end.X <= x && start.X > x))
            {
                crossings.Add(start.Y + (x - start.X) * (end.Y - start.Y) / (end.X - start.X));
            }
        }

        crossings.Sort();
        double value = horizontal ? x : y;

        for (int k = 0; k + 1 < crossings.Count; k += 2)
        {
            (double low, double high) = (crossings[k], crossings[k + 1]);
            if (value >= low - 1e-4 && value <= high + 1e-4)
            {
                return (low, high);
            }
        }

        return (value - 0.25, value + 0.25);
    }

    /// <summary>
    /// Fits a text height to a box. The width fit assumes each character is 0.72 of the height and
    /// uses 78% of the width, counting at least 3 characters; the height fit uses 62% of maxHeight.
    /// The smaller wins, clamped to 0.16..2.2: a 10-character text in a box 10 wide and 4.2 high
    /// gives min(7.8 / 7.2 = 1.083, 2.604) = 1.083.
    /// </summary>
    internal static double GetTextHeight(string text, double maxWidth, double maxHeight)
    {
        double byWidth = maxWidth * 0.78 / Math.Max(3.0, text.Length * 0.72);
        double byHeight = maxHeight * 0.62;
        return Utilities.Clamp(Math.Min(byWidth, byHeight), 0.16, 2.2);
    }

    /// <summary>
    /// Makes two passes over the object's properties, both in key order: first names equal to a key
    /// ignoring case, then names containing a key. A value counts only if it is not JSON null, not
    /// blank after trimming and not equal to either of two excluded texts; otherwise the search
    /// goes on. Returns the default text when nothing qualifies.
    /// </summary>
    internal static string FindPropertyValue(JsonElement element, string[] keys)
    {
        foreach (string key in keys)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (property.Name.Equals(key, System.StringComparison.OrdinalIgnoreCase))
                {
                    if (property.Value.ValueKind == JsonValueKind.Null)
                    {
                        continue;
                    }

                    string value = property.Value.ToString().Trim();
                    if (!string.IsNullOrWhiteSpace(value) && value != ResourceStrings.aL() && value != ResourceStrings.cA())
                    {
                        return value;
                    }
                }
            }
        }

        foreach (string key in keys)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (StringExtensions.ContainsWithComparison(property.Name, key, System.StringComparison.OrdinalIgnoreCase))
                {
                    if (property.Value.ValueKind == JsonValueKind.Null)
                    {
                        continue;
                    }

                    string value = property.Value.ToString().Trim();
                    if (!string.IsNullOrWhiteSpace(value) && value != ResourceStrings.aL() && value != ResourceStrings.cA())
                    {
                        return value;
                    }
                }
            }
        }

        return ResourceStrings.C();
    }
}
