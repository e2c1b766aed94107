/*
 * Reads one polyline from the active AutoCAD drawing, turns its vertices into survey measurements,
 * and presents them as a drawn table with labels, as a text report or as a CSV file.
 * SelectPolyline reads the vertices, cleans them and stores them in a GeometryEntry. BuildTable
 * turns that entry and the ToolOptions into a SheetData of headers, string rows and numeric
 * MeasurementRecords. DrawTable, BuildReportText and ExportCsv each call BuildTable, so all three
 * outputs share the same numbers. Options are stored as JSON in the local application data folder,
 * and LoadSettings and SaveSettings must use the same keys. Several properties hold values that
 * differ from their names: GeometryEntry.Length holds the area and Radius the perimeter, and
 * options.Separator names the table layer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using LayoutManager = Autodesk.AutoCAD.DatabaseServices.LayoutManager;
using Table = Autodesk.AutoCAD.DatabaseServices.Table;

namespace CadTools
{
    
    /// <summary>
    /// Static holder for the whole workflow. It keeps no mutable state, only the two settings paths
    /// and two string arrays, so each public call works only from its arguments and the active
    /// document.
    /// </summary>
    public static class PolygonReport
    {
        /// <summary>
        /// Settings live in a folder under the user's local application data. SaveSettings creates
        /// the folder when needed; LoadSettings only reads the file inside it.
        /// </summary>
        private static readonly string SettingsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.ResourceStrings.FW());
        private static readonly string SettingsPath = Path.Combine(SettingsDirectory, Resources.ResourceStrings.kE());

        public static readonly string[] layerKeys = new[] {
            Resources.ResourceStrings.jU(),
            Resources.ResourceStrings.ke(),
            Resources.ResourceStrings.kF(),
            Resources.ResourceStrings.kf(),
            Resources.ResourceStrings.kG(),
            Resources.ResourceStrings.kg(),
        };

        public static readonly string[] VisualStyles = new[] {
            Resources.ResourceStrings.Fh(),
            Resources.ResourceStrings.kH(),
            Resources.ResourceStrings.kh(),
            Resources.ResourceStrings.kI(),
        };

        
        /// <summary>
        /// Returns ToolOptions defaults when the file is missing. Otherwise it reads each key from
        /// the JSON root with a per-key fallback. Any exception is swallowed: bad JSON, an
        /// unreadable file, or a key holding the wrong JSON kind for a string or number reader.
        /// Options assigned before the failing read keep the values they read, and the rest stay at
        /// the ToolOptions defaults.
        /// </summary>
        public static ToolOptions LoadSettings()
        {
            ToolOptions options = new ToolOptions();

            try
            {
                if (!File.Exists(SettingsPath)) {
                    return options;
                }

                // The JsonDocument is disposed when the try block ends. The local readers below
                // capture root, so they must only be called inside this block.
                using var document = JsonDocument.Parse(File.ReadAllText(SettingsPath, Encoding.UTF8));
                var root = document.RootElement;

                // Each key here must match the key SaveSettings writes for the same option. If a
                // key is renamed on one side only, that option silently falls back on the next
                // load.
                options.ShowVertex = ReadBool(Resources.ResourceStrings.jV(), true);
                options.ShowSegment = ReadBool(Resources.ResourceStrings.jv(), true);
                options.ShowDistance = ReadBool(Resources.ResourceStrings.jW(), true);
                options.ShowInteriorAngle = ReadBool(Resources.ResourceStrings.jw(), true);
                options.ShowAzimuth = ReadBool(Resources.ResourceStrings.jX(), true);
                options.ShowBearing = ReadBool(Resources.ResourceStrings.jx(), false);
                options.ShowX = ReadBool(Resources.ResourceStrings.jY(), true);
                options.ShowY = ReadBool(Resources.ResourceStrings.jy(), true);
                options.ShowZ = ReadBool(Resources.ResourceStrings.jZ(), false);
                options.ShowGeographic = ReadBool(Resources.ResourceStrings.jz(), false);
                options.ShowDeltas = ReadBool(Resources.ResourceStrings.KA(), false);
                options.ShowSummary = ReadBool(Resources.ResourceStrings.Ka(), true);
                options.LabelVertices = ReadBool(Resources.ResourceStrings.KB(), true);
                options.LabelDistances = ReadBool(Resources.ResourceStrings.Kb(), true);
                options.LabelAzimuths = ReadBool(Resources.ResourceStrings.KC(), false);
                options.LabelAngles = ReadBool(Resources.ResourceStrings.Kc(), false);
                options.LabelArea = ReadBool(Resources.ResourceStrings.KD(), true);
                // FooterText, HeaderText, PrefixText and SuffixText are reused in BuildTable and
                // OrderVertices. FooterText becomes the vertex-name prefix, HeaderText the
                // orientation mode, PrefixText the start-vertex mode, and SuffixText the zone
                // text.
                options.TitleText = ReadString(Resources.ResourceStrings.cx(), Resources.ResourceStrings.js());
                options.FooterText = ReadString(Resources.ResourceStrings.Kd(), Resources.ResourceStrings.gz());
                options.HeaderText = ReadString(Resources.ResourceStrings.KE(), Resources.ResourceStrings.jT());
                options.PrefixText = ReadString(Resources.ResourceStrings.Ke(), Resources.ResourceStrings.jt());
                options.SuffixText = ReadString(Resources.ResourceStrings.KF(), Resources.ResourceStrings.jU());
                // BuildTable appends these values as the digit count of its numeric format
                // strings: MaxRows for distances, Z and deltas, and MaxColumns for X and Y.
                // Clamping keeps them in 1–4 and 2–4, so a saved 7 loads as 4 and a saved 1 as 2.
                options.MaxRows = global::App.Utilities.Clamp(ReadInt(Resources.ResourceStrings.Kf(), 2), 1, 4);
                options.MaxColumns = global::App.Utilities.Clamp(ReadInt(Resources.ResourceStrings.KG(), 4), 2, 4);
                // Scale is the fixed text height in DrawTable. Negative values become 0, and
                // DrawTable treats anything up to 0.05 as "size automatically".
                options.Scale = Math.Max(0.0, ReadDouble(Resources.ResourceStrings.Kg(), 0.0));
                // Separator names the table layer in DrawTable. DefaultFileName is passed to
                // DrawTableInModel as the visual style that selects the colour scheme.
                options.Separator = ReadString(Resources.ResourceStrings.cs(), Resources.ResourceStrings.ju());
                options.DefaultFileName = ReadString(Resources.ResourceStrings.KH(), Resources.ResourceStrings.Fh());

                // Only real JSON true or false tokens count. A quoted string or a number falls
                // back to the default instead of throwing.
                bool ReadBool(string key, bool fallback)
                {
                    return root.TryGetProperty(key, out var value) && (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False)
                        ? value.GetBoolean()
                        : fallback;
                }

                // A JSON null yields the fallback through ??. A number or boolean makes GetString
                // throw, which ends loading through the outer catch.
                string ReadString(string key, string fallback)
                {
                    return root.TryGetProperty(key, out var value) ? value.GetString() ?? fallback : fallback;
                }

                // TryGetInt32 returns false for a fractional or out-of-range number, which gives
                // the fallback. On a value that is not a number it throws instead, and the outer
                // catch absorbs that.
                int ReadInt(string key, int fallback)
                {
                    return root.TryGetProperty(key, out var value) && value.TryGetInt32(out var number) ? number : fallback;
                }

                // Same pattern as ReadInt: a number that doesn't fit a double gives the fallback,
                // while a value that is not a number throws into the outer catch.
                double ReadDouble(string key, double fallback)
                {
                    return root.TryGetProperty(key, out var value) && value.TryGetDouble(out var number) ? number : fallback;
                }
            }
            catch
            {
                
            }

            // Reached both after a full read and after a swallowed exception, so callers always
            // receive a usable object.
            return options;
        }

        
        /// <summary>
        /// Writes every option, under the same keys LoadSettings reads, as indented UTF-8 JSON.
        /// Failures such as a read-only folder are swallowed, so the caller gets no signal when
        /// nothing was saved.
        /// </summary>
        public static void SaveSettings(ToolOptions options)
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists, so the first save
                // and later saves follow the same path.
                Directory.CreateDirectory(SettingsDirectory);

                // Null strings are replaced by the same fallbacks LoadSettings uses, so JSON null
                // is never stored. MaxRows and MaxColumns are written as given and clamped only
                // when loaded.
                var values = new Dictionary<string, object?>
                {
                    [Resources.ResourceStrings.jV()] = options.ShowVertex,
                    [Resources.ResourceStrings.jv()] = options.ShowSegment,
                    [Resources.ResourceStrings.jW()] = options.ShowDistance,
                    [Resources.ResourceStrings.jw()] = options.ShowInteriorAngle,
                    [Resources.ResourceStrings.jX()] = options.ShowAzimuth,
                    [Resources.ResourceStrings.jx()] = options.ShowBearing,
                    [Resources.ResourceStrings.jY()] = options.ShowX,
                    [Resources.ResourceStrings.jy()] = options.ShowY,
                    [Resources.ResourceStrings.jZ()] = options.ShowZ,
                    [Resources.ResourceStrings.jz()] = options.ShowGeographic,
                    [Resources.ResourceStrings.KA()] = options.ShowDeltas,
                    [Resources.ResourceStrings.Ka()] = options.ShowSummary,
                    [Resources.ResourceStrings.KB()] = options.LabelVertices,
                    [Resources.ResourceStrings.Kb()] = options.LabelDistances,
                    [Resources.ResourceStrings.KC()] = options.LabelAzimuths,
                    [Resources.ResourceStrings.Kc()] = options.LabelAngles,
                    [Resources.ResourceStrings.KD()] = options.LabelArea,
                    [Resources.ResourceStrings.cx()] = options.TitleText ?? Resources.ResourceStrings.js(),
                    [Resources.ResourceStrings.Kd()] = options.FooterText ?? Resources.ResourceStrings.gz(),
                    [Resources.ResourceStrings.KE()] = options.HeaderText ?? Resources.ResourceStrings.jT(),
                    [Resources.ResourceStrings.Ke()] = options.PrefixText ?? Resources.ResourceStrings.jt(),
                    [Resources.ResourceStrings.KF()] = options.SuffixText ?? Resources.ResourceStrings.jU(),
                    [Resources.ResourceStrings.Kf()] = options.MaxRows,
                    [Resources.ResourceStrings.KG()] = options.MaxColumns,
                    [Resources.ResourceStrings.Kg()] = options.Scale,
                    [Resources.ResourceStrings.cs()] = options.Separator ?? Resources.ResourceStrings.ju(),
                    [Resources.ResourceStrings.KH()] = options.DefaultFileName ?? Resources.ResourceStrings.Fh(),
                };

                // Replaces the whole file on every save. The dictionary is serialized with the
                // default JsonSerializer options apart from indentation.
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Prompts for one lightweight, 2D or 3D polyline and collects its vertices, dropping
        /// consecutive duplicates in plan. It fills poligono with the vertices, closed flag, layer
        /// name, area (in Length), perimeter (in Radius) and centroid (in Origin). It returns false
        /// with a message when: there is no active document, the prompt is cancelled, the object
        /// cannot be opened, too few distinct vertices remain, or anything throws.
        /// </summary>
        public static bool SelectPolyline(out GeometryEntry poligono, out string message)
        {
            poligono = null;
            message = Resources.ResourceStrings.C();

            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) {
                message = Resources.ResourceStrings.ay();
                return false;
            }

            try
            {
                // Brings the drawing forward first. The layout switch is done under the document
                // lock, which is released before GetEntity waits for the user.
                LabelTools.FocusAutoCad();
                using (document.LockDocument())
                {
                    var layoutManager = LayoutManager.Current;
                    if (!layoutManager.CurrentLayout.Equals(Resources.ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase)) {
                        layoutManager.CurrentLayout = Resources.ResourceStrings.ak();
                    }
                }

                // With exactMatch set to false, subclasses of these three types are also accepted.
                // Other picks show the reject message and the prompt repeats.
                var entityOptions = new PromptEntityOptions(Resources.ResourceStrings.Kh());
                entityOptions.SetRejectMessage(Resources.ResourceStrings.KI());
                entityOptions.AddAllowedClass(typeof(Polyline), false);
                entityOptions.AddAllowedClass(typeof(Polyline2d), false);
                entityOptions.AddAllowedClass(typeof(Polyline3d), false);

                var selection = document.Editor.GetEntity(entityOptions);
                if (selection.Status != PromptStatus.OK)
                {
                    message = Resources.ResourceStrings.Cw();
                    return false;
                }

                // Vertices are read in their own transaction, which is committed at the end even
                // though it only reads.
                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var entity = transaction.GetObject(selection.ObjectId, OpenMode.ForRead) as Entity;
                    if (entity == null)
                    {
                        message = Resources.ResourceStrings.Ki();
                        return false;
                    }

                    var points = new List<Point3d>();
                    var closed = false;

                    // Each branch turns vertices into Point3d values. An entity of any other type
                    // leaves the list empty and fails the count check below.
                    switch (entity)
                    {
                        // Lightweight polylines store 2D vertices, so every point takes the
                        // polyline's single Elevation as Z. Only vertex positions are read, so arc
                        // segments are measured as straight chords.
                        case Polyline polyline:
                            closed = polyline.Closed;
                            var elevation = polyline.Elevation;
                            for (var index = 0; index < polyline.NumberOfVertices; index++)
                            {
                                var point2d = polyline.GetPoint2dAt(index);
                                var point = new Point3d(point2d.X, point2d.Y, elevation);
                                // A vertex within 0.0001 in plan of the last kept vertex is
                                // skipped; Z is not compared. For example, (10,10) followed by
                                // (10.00005,10) keeps only the first point.
                                if (points.Count == 0 || Distance2d(points[points.Count - 1], point) > 0.0001) {
                                    points.Add(point);
                                }
                            }
                            break;
                        // For 2D polylines, X and Y come from each Vertex2d and Z from the
                        // polyline's Elevation.
                        case Polyline2d polyline2d:
                            closed = polyline2d.Closed;
                            foreach (ObjectId vertexId in polyline2d)
                            {
                                if (transaction.GetObject(vertexId, OpenMode.ForRead) is Vertex2d vertex)
                                {
                                    var point = new Point3d(vertex.Position.X, vertex.Position.Y, polyline2d.Elevation);
                                    if (points.Count == 0 || Distance2d(points[points.Count - 1], point) > 0.0001) {
                                        points.Add(point);
                                    }
                                }
                            }
                            break;
                        // 3D vertices keep their own Z, but duplicate detection still uses plan
                        // distance, so two vertices stacked vertically collapse into one.
                        case Polyline3d polyline3d:
                            closed = polyline3d.Closed;
                            foreach (ObjectId vertexId in polyline3d)
                            {
                                if (transaction.GetObject(vertexId, OpenMode.ForRead) is PolylineVertex3d vertex3d && (points.Count == 0 || Distance2d(points[points.Count - 1], vertex3d.Position) > 0.0001)) {
                                    points.Add(vertex3d.Position);
                                }
                            }
                            break;
                    }

                    // A last vertex within 0.001 of the first counts as a closing repeat. It is
                    // removed and the shape is treated as closed, even when the entity's Closed
                    // flag was false.
                    if (points.Count > 1 && Distance2d(points[0], points[points.Count - 1]) <= 0.001)
                    {
                        closed = true;
                        points.RemoveAt(points.Count - 1);
                    }

                    // An open result needs two vertices and a closed one needs three. A two-point
                    // line whose ends meet drops to one point at the step above and fails here.
                    if (points.Count < 2 || (closed && points.Count < 3))
                    {
                        message = Resources.ResourceStrings.KJ();
                        return false;
                    }

                    // Open shapes store area 0. The centroid is computed for open shapes too,
                    // because Centroid always wraps from the last point to the first.
                    var area = closed ? PolygonArea(points) : 0.0;
                    var length = PolylineLength(points, closed);
                    var centroid = Centroid(points);
                    transaction.Commit();

                    // Length receives the area and Radius the perimeter. BuildTable and DrawTable
                    // read them back under the same names, so both sides must change together.
                    // Name is the entity's layer, with a fallback when that is null.
                    poligono = new GeometryEntry();
                    poligono.SetPoints(points);
                    poligono.SetClosed(closed);
                    poligono.SetName(entity.Layer ?? Resources.ResourceStrings.aL());
                    poligono.SetLength(area);
                    poligono.SetRadius(length);
                    poligono.SetOrigin(centroid);
                    // Invariant-culture message: a closed shape reports vertex count, area and
                    // length; an open one reports count and length.
                    message = closed
                        ? string.Format(
                            CultureInfo.InvariantCulture,
                            Resources.ResourceStrings.KK(),
                            points.Count,
                            area,
                            length)
                        : string.Format(
                            CultureInfo.InvariantCulture,
                            Resources.ResourceStrings.Kj(),
                            points.Count,
                            length);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from AutoCAD or geometry calls are returned through message instead
                // of being thrown. The using blocks still dispose the lock and the transaction.
                message = Resources.ResourceStrings.Kk() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Computes the table without touching the document. It orders the vertices, then walks
        /// them once to build one MeasurementRecord per vertex: segment to the next vertex,
        /// interior angle, azimuth, bearing and geographic position. It then turns the records into
        /// visible header and row strings according to the Show flags. The result's Title holds the
        /// summary line and Total the sum of interior angles.
        /// </summary>
        public static SheetData BuildTable(GeometryEntry polygon, ToolOptions options)
        {
            // HeaderText selects the orientation and PrefixText the start vertex. OrderVertices
            // returns a new list, so polygon.Points() is left unchanged.
            var points = OrderVertices(polygon.Points(), polygon.IsClosed(), options.HeaderText, options.PrefixText);
            var count = points.Count;
            var closed = polygon.IsClosed();
            // FooterText serves as the vertex-name prefix. After trimming, an empty prefix names
            // vertices with plain numbers 1, 2, 3 and so on.
            var prefix = (options.FooterText ?? Resources.ResourceStrings.C()).Trim();
            // SuffixText selects the zone and the shift flag that UtmToGeographic uses for every
            // vertex.
            var zoneInfo = ParseZone(options.SuffixText);
            var zone = zoneInfo.Zone;
            var shiftDatum = zoneInfo.ShiftDatum;
            // Orientation is measured after reordering, so the interior-angle direction matches
            // the final traversal. A positive shoelace area means counter-clockwise.
            var counterClockwise = SignedArea(points) > 0;
            var records = new List<MeasurementRecord>(count);
            var angleSum = 0.0;

            for (var index = 0; index < count; index++)
            {
                var current = points[index];
                // In a closed shape every vertex has a segment, and the last one wraps to the
                // first. In an open shape only the final vertex lacks one; its record gets zero
                // distance and deltas and the cA texts.
                var hasSegment = closed || index < count - 1;
                var next = hasSegment ? points[(index + 1) % count] : current;
                var nextIndex = (index + 1) % count;
                // Names are 1-based and built through the jI format when there is a prefix.
                // nextIndex wraps, so in a closed 4-gon the fourth vertex's segment ends at vertex
                // 1.
                var name = string.IsNullOrEmpty(prefix)
                    ? (index + 1).ToString(CultureInfo.InvariantCulture)
                    : string.Format(Resources.ResourceStrings.jI(), prefix, index + 1);
                var nextName = string.IsNullOrEmpty(prefix)
                    ? (nextIndex + 1).ToString(CultureInfo.InvariantCulture)
                    : string.Format(Resources.ResourceStrings.jI(), prefix, nextIndex + 1);
                var segment = hasSegment ? name + Resources.ResourceStrings.cA() + nextName : Resources.ResourceStrings.cA();
                var deltaX = hasSegment ? next.X - current.X : 0.0;
                var deltaY = hasSegment ? next.Y - current.Y : 0.0;
                var distance = hasSegment ? Math.Sqrt(deltaX * deltaX + deltaY * deltaY) : 0.0;
                // Azimuth is measured clockwise from +Y (see Azimuth) and stays 0 for the open
                // final vertex.
                var azimuth = hasSegment ? Azimuth(deltaX, deltaY) : 0.0;
                var azimuthText = hasSegment ? FormatDms(azimuth) : Resources.ResourceStrings.cA();
                var bearing = hasSegment ? Bearing(deltaX, deltaY) : Resources.ResourceStrings.cA();

                var angle = 0.0;
                var angleText = Resources.ResourceStrings.cA();
                // In a closed shape every vertex gets an angle, using the wrapped previous point.
                // In an open shape only vertices with neighbours on both sides get one, so the
                // first and last records keep 0 and the cA text. Open shapes always compute as if
                // counter-clockwise.
                if (closed || (index > 0 && index < count - 1))
                {
                    // For index 0 of a closed shape, (index - 1 + count) % count gives count - 1,
                    // which is the last vertex.
                    angle = ComputeInteriorAngle(points[(index - 1 + count) % count], current, next, closed ? counterClockwise : true);
                    angleText = FormatDms(angle);
                    // angleSum feeds the closed summary. For a simple n-gon traversed in a
                    // consistent direction it comes to (n - 2) * 180, for example 360 for a
                    // quadrilateral.
                    angleSum += angle;
                }

                var latitude = 0.0;
                var longitude = 0.0;
                string geographic;
                // Only points inside these easting and northing bounds are converted. Any other
                // point, such as local coordinates near the origin, gets the Kl text, and its
                // latitude and longitude stay 0.
                if (current.X >= 100000 && current.X <= 900000 && current.Y >= 1000000 && current.Y <= 10000000)
                {
                    var geo = UtmToGeographic(current.X, current.Y, zone, shiftDatum);
                    latitude = geo.Latitude;
                    longitude = geo.Longitude;
                    geographic = string.Format(
                        CultureInfo.InvariantCulture,
                        Resources.ResourceStrings.KL(),
                        latitude,
                        longitude);
                }
                else
                {
                    geographic = Resources.ResourceStrings.Kl();
                }

                // Record fields are repurposed: Description holds the angle text, Tolerance the
                // azimuth in degrees, Category the azimuth text, Unit the bearing, Area the
                // latitude, Perimeter the longitude and Notes the geographic text. DrawTable reads
                // Description, Category and SegmentLabel back by these names.
                records.Add(new MeasurementRecord
                {
                    Index = index + 1,
                    VertexName = name,
                    SegmentLabel = segment,
                    X = current.X,
                    Y = current.Y,
                    Z = current.Z,
                    Distance = distance,
                    DeltaX = deltaX,
                    DeltaY = deltaY,
                    InteriorAngle = angle,
                    Description = angleText,
                    Tolerance = azimuth,
                    Category = azimuthText,
                    Unit = bearing,
                    Area = latitude,
                    Perimeter = longitude,
                    Notes = geographic
                });
            }

            // Header order must match the cell order in the row loop exactly. Each Show flag adds
            // its column in both places, and ShowDeltas adds two.
            var headers = new List<string>();
            if (options.ShowVertex) headers.Add(Resources.ResourceStrings.Fd());
            if (options.ShowSegment) headers.Add(Resources.ResourceStrings.FE());
            if (options.ShowDistance) headers.Add(Resources.ResourceStrings.Fe());
            if (options.ShowInteriorAngle) headers.Add(Resources.ResourceStrings.KM());
            if (options.ShowAzimuth) headers.Add(Resources.ResourceStrings.FF());
            if (options.ShowBearing) headers.Add(Resources.ResourceStrings.Km());
            if (options.ShowX) headers.Add(Resources.ResourceStrings.Ff());
            if (options.ShowY) headers.Add(Resources.ResourceStrings.FG());
            if (options.ShowZ) headers.Add(Resources.ResourceStrings.KN());
            if (options.ShowGeographic) headers.Add(Resources.ResourceStrings.Kn());
            if (options.ShowDeltas)
            {
                headers.Add(Resources.ResourceStrings.KO());
                headers.Add(Resources.ResourceStrings.Ko());
            }
            // When every column is switched off, vertex, X and Y are shown. The row loop applies
            // the same fallback when its cells come out empty, so headers and cells stay aligned.
            if (headers.Count == 0)
            {
                headers.Add(Resources.ResourceStrings.Fd());
                headers.Add(Resources.ResourceStrings.Ff());
                headers.Add(Resources.ResourceStrings.FG());
            }

            // Each format string is the KP resource followed by a clamped digit count: MaxRows
            // (1–4) for distances, Z and deltas, MaxColumns (2–4) for X and Y. The clamp is
            // repeated here because options need not have come through LoadSettings.
            var distanceFormat = Resources.ResourceStrings.KP() + global::App.Utilities.Clamp(options.MaxRows, 1, 4);
            var coordinateFormat = Resources.ResourceStrings.KP() + global::App.Utilities.Clamp(options.MaxColumns, 2, 4);
            var rows = new List<string[]>(records.Count);

            foreach (var record in records)
            {
                var cells = new List<string>(headers.Count);
                if (options.ShowVertex) cells.Add(record.VertexName);
                if (options.ShowSegment) cells.Add(record.SegmentLabel);
                // A SegmentLabel equal to cA marks the open final vertex. Its distance cell shows
                // cA instead of a formatted 0, and the delta cells below follow the same rule.
                if (options.ShowDistance) cells.Add(record.SegmentLabel == Resources.ResourceStrings.cA() ? Resources.ResourceStrings.cA() : record.Distance.ToString(distanceFormat, CultureInfo.InvariantCulture));
                if (options.ShowInteriorAngle) cells.Add(record.Description);
                if (options.ShowAzimuth) cells.Add(record.Category);
                if (options.ShowBearing) cells.Add(record.Unit);
                if (options.ShowX) cells.Add(record.X.ToString(coordinateFormat, CultureInfo.InvariantCulture));
                if (options.ShowY) cells.Add(record.Y.ToString(coordinateFormat, CultureInfo.InvariantCulture));
                if (options.ShowZ) cells.Add(record.Z.ToString(distanceFormat, CultureInfo.InvariantCulture));
                if (options.ShowGeographic) cells.Add(record.Notes);
                if (options.ShowDeltas)
                {
                    cells.Add(record.SegmentLabel == Resources.ResourceStrings.cA() ? Resources.ResourceStrings.cA() : record.DeltaX.ToString(distanceFormat, CultureInfo.InvariantCulture));
                    cells.Add(record.SegmentLabel == Resources.ResourceStrings.cA() ? Resources.ResourceStrings.cA() : record.DeltaY.ToString(distanceFormat, CultureInfo.InvariantCulture));
                }
                if (cells.Count == 0)
                {
                    cells.Add(record.VertexName);
                    cells.Add(record.X.ToString(coordinateFormat, CultureInfo.InvariantCulture));
                    cells.Add(record.Y.ToString(coordinateFormat, CultureInfo.InvariantCulture));
                }
                rows.Add(cells.ToArray());
            }

            // The closed summary shows area, area divided by 10,000, perimeter and the angle sum
            // in DMS. The open summary shows length and vertex count. Area and perimeter are the
            // values SelectPolyline stored, not recomputed from the reordered points.
            var summary = closed
                ? string.Format(
                    CultureInfo.InvariantCulture,
                    Resources.ResourceStrings.KQ(),
                    polygon.Length(),
                    polygon.Length() / 10000.0,
                    polygon.Radius(),
                    FormatDms(angleSum))
                : string.Format(
                    CultureInfo.InvariantCulture,
                    Resources.ResourceStrings.Kp(),
                    polygon.Radius(),
                    count);

            // Rows are string arrays aligned with Headers. Records keep the numeric values that
            // DrawTable needs for label placement.
            return new SheetData
            {
                Headers = headers,
                Rows = rows,
                Title = summary,
                Records = records,
                Total = angleSum
            };
        }

        /// <summary>
        /// Builds the sheet and asks for an insertion point. Then, inside one locked transaction,
        /// it creates the needed layers, draws the table through DrawTableInModel, and adds the
        /// optional vertex markers, angle, segment and area labels in model space. On success it
        /// commits and regenerates. On any exception the transaction is disposed without a commit
        /// and the message carries the error.
        /// </summary>
        public static bool DrawTable(GeometryEntry polygon, ToolOptions options, out string message)
        {
            message = Resources.ResourceStrings.C();

            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) {
                message = Resources.ResourceStrings.ay();
                return false;
            }

            var sheet = BuildTable(polygon, options);
            // Label and extent work uses the reordered vertices from the records, with each
            // record's Z.
            var points = new List<Point3d>(sheet.Records.Count);
            foreach (var record in sheet.Records) {
                points.Add(new Point3d(record.X, record.Y, record.Z));
            }

            try
            {
                LabelTools.FocusAutoCad();
                // The point prompt runs before the document lock is taken.
                var pointResult = document.Editor.GetPoint(Resources.ResourceStrings.Kq());
                if (pointResult.Status != PromptStatus.OK)
                {
                    message = Resources.ResourceStrings.Gz();
                    return false;
                }

                var insertionPoint = pointResult.Value;
                var diagonal = BoundingDiagonal(points);
                // A Scale above 0.05 is used as the text height as given. Otherwise the height is
                // 0.8% of the bounding diagonal, clamped to 0.22–3.0. For example, a 200-unit
                // diagonal gives 1.6, a 10-unit one gives 0.08 and so 0.22, and 500 units give 4.0
                // and so 3.0.
                var textHeight = options.Scale > 0.05
                    ? options.Scale
                    : global::App.Utilities.Clamp(diagonal * 0.008, 0.22, 3.0);
                // options.Separator names the table layer; a blank value uses the ju resource
                // instead.
                var tableLayer = string.IsNullOrWhiteSpace(options.Separator)
                    ? Resources.ResourceStrings.ju()
                    : options.Separator.Trim();
                var vertexLayer = Resources.ResourceStrings.KR();
                var annotationLayer = Resources.ResourceStrings.Kr();
                var areaLayer = Resources.ResourceStrings.KS();

                // Same layout check as SelectPolyline. Everything below is appended to model space
                // whichever layout is current.
                using (document.LockDocument())
                {
                    var layoutManager = LayoutManager.Current;
                    if (!layoutManager.CurrentLayout.Equals(Resources.ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase)) {
                        layoutManager.CurrentLayout = Resources.ResourceStrings.ak();
                    }

                    // Layers, the fallback table entities and the labels all go into this
                    // transaction, so an exception before Commit discards them together.
                    using var transaction = document.Database.TransactionManager.StartTransaction();

                    LayerFilterTools.ApplyCwLayerFilter(document.Database);
                    EnsureLayer(tableLayer, 7);

                    // Layers are created only for the label kinds that are enabled, with ACI
                    // colours 7, 1, 2 and 4.
                    if (options.LabelVertices) EnsureLayer(vertexLayer, 1);
                    if (options.LabelDistances || options.LabelAzimuths || options.LabelAngles) EnsureLayer(annotationLayer, 2);
                    if (options.LabelArea) EnsureLayer(areaLayer, 4);

                    var modelSpace = (BlockTableRecord)transaction.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(document.Database),
                        OpenMode.ForWrite);
                    // Without TitleText, the zone text from SuffixText is wrapped in fixed
                    // resource strings. With TitleText, the trimmed and upper-cased title comes
                    // before the zone text.
                    var title = string.IsNullOrWhiteSpace(options.TitleText)
                        ? Resources.ResourceStrings.Kt() + options.SuffixText + Resources.ResourceStrings.KT()
                        : options.TitleText.Trim().ToUpperInvariant() + Resources.ResourceStrings.Ks() + options.SuffixText + Resources.ResourceStrings.KT();
                    // A null footer makes DrawTableInModel leave out the footer row.
                    var footer = options.ShowSummary ? sheet.Title : null;
                    DrawTableInModel(document.Database, transaction, modelSpace, insertionPoint, tableLayer, textHeight, title, sheet.Headers, sheet.Rows, footer, options.DefaultFileName);

                    // The centroid is the reference point for pushing labels outward or inward.
                    // Reordering only changes the order of vertices along the same outline, so the
                    // centroid SelectPolyline stored still applies.
                    var centroid = polygon.Origin();
                    var recordCount = sheet.Records.Count;
                    var distanceFormat = Resources.ResourceStrings.KP() + global::App.Utilities.Clamp(options.MaxRows, 1, 4);

                    for (var index = 0; index < recordCount; index++)
                    {
                        var record = sheet.Records[index];
                        // Labels are placed at Z 0 whatever the vertex elevation.
                        var position = new Point3d(record.X, record.Y, 0);

                        if (options.LabelVertices)
                        {
                            var marker = new Circle(position, Vector3d.ZAxis, textHeight * 0.25)
                            {
                                Layer = vertexLayer
                            };
                            modelSpace.AppendEntity(marker);
                            transaction.AddNewlyCreatedDBObject(marker, true);

                            // The vertex label sits 1.35 text heights from the vertex, on the side
                            // away from the centroid. For example, vertex (10,0), centroid (0,0)
                            // and height 1 give (11.35,0). The 1e-9 floor avoids dividing by zero
                            // when a vertex coincides with the centroid.
                            var outX = position.X - centroid.X;
                            var outY = position.Y - centroid.Y;
                            var outLength = Math.Max(1e-9, Math.Sqrt(outX * outX + outY * outY));
                            var labelPoint = new Point3d(position.X + outX / outLength * textHeight * 1.35, position.Y + outY / outLength * textHeight * 1.35, 0);

                            var label = new DBText();
                            label.SetDatabaseDefaults(document.Database);
                            label.Position = labelPoint;
                            label.HorizontalMode = TextHorizontalMode.TextCenter;
                            label.VerticalMode = TextVerticalMode.TextVerticalMid;
                            label.AlignmentPoint = labelPoint;
                            label.Height = textHeight * 1.0;
                            label.Layer = vertexLayer;
                            label.TextString = record.VertexName;
                            modelSpace.AppendEntity(label);
                            transaction.AddNewlyCreatedDBObject(label, true);
                            try { label.AdjustAlignment(document.Database); } catch { }
                        }

                        // Skips records whose angle text is cA, which are the ends of an open
                        // shape.
                        if (options.LabelAngles && record.Description != Resources.ResourceStrings.cA())
                        {
                            // The angle label goes 1.85 text heights toward the centroid, inside
                            // the corner, at 0.82 of the text height in ACI colour 6.
                            var inX = centroid.X - position.X;
                            var inY = centroid.Y - position.Y;
                            var inLength = Math.Max(1e-9, Math.Sqrt(inX * inX + inY * inY));
                            var anglePoint = new Point3d(position.X + inX / inLength * textHeight * 1.85, position.Y + inY / inLength * textHeight * 1.85, 0);

                            var angleLabel = new DBText();
                            angleLabel.SetDatabaseDefaults(document.Database);
                            angleLabel.Position = anglePoint;
                            angleLabel.HorizontalMode = TextHorizontalMode.TextCenter;
                            angleLabel.VerticalMode = TextVerticalMode.TextVerticalMid;
                            angleLabel.AlignmentPoint = anglePoint;
                            angleLabel.Height = textHeight * 0.82;
                            angleLabel.Layer = annotationLayer;
                            angleLabel.ColorIndex = 6;
                            angleLabel.TextString = record.Description;
                            modelSpace.AppendEntity(angleLabel);
                            transaction.AddNewlyCreatedDBObject(angleLabel, true);
                            try { angleLabel.AdjustAlignment(document.Database); } catch { }
                        }

                        // Skipped for the open final vertex. The next record wraps with the
                        // modulo, which only matters for closed shapes.
                        if ((options.LabelDistances || options.LabelAzimuths) && record.SegmentLabel != Resources.ResourceStrings.cA())
                        {
                            var nextRecord = sheet.Records[(index + 1) % recordCount];
                            var segmentX = nextRecord.X - record.X;
                            var segmentY = nextRecord.Y - record.Y;
                            var segmentLength = Math.Max(1e-9, Math.Sqrt(segmentX * segmentX + segmentY * segmentY));
                            // Rotation is folded into [-90°, 90°] so text never reads upside down.
                            // For example, a segment heading toward -X has atan2 = 180°, which
                            // becomes 0°.
                            var rotation = Math.Atan2(segmentY, segmentX);
                            if (rotation > Math.PI / 2.0) rotation -= Math.PI;
                            else if (rotation < -Math.PI / 2.0) rotation += Math.PI;

                            // Left-hand unit normal of the segment. The test below flips it when
                            // the opposite side lies farther from the centroid, so the label ends
                            // up on the side away from the centroid.
                            var normalX = -segmentY / segmentLength;
                            var normalY = segmentX / segmentLength;
                            var midX = (record.X + nextRecord.X) * 0.5;
                            var midY = (record.Y + nextRecord.Y) * 0.5;
                            if ((midX + normalX - centroid.X) * (midX + normalX - centroid.X) + (midY + normalY - centroid.Y) * (midY + normalY - centroid.Y) <
                                (midX - normalX - centroid.X) * (midX - normalX - centroid.X) + (midY - normalY - centroid.Y) * (midY - normalY - centroid.Y))
                            {
                                normalX = -normalX;
                                normalY = -normalY;
                            }

                            // The label sits 1.15 text heights from the midpoint along that
                            // normal.
                            var segmentPoint = new Point3d(midX + normalX * textHeight * 1.15, midY + normalY * textHeight * 1.15, 0);
                            // Both flags set: distance, the KU separator, the azimuth text and KT.
                            // Distances only: distance followed by Gh. Azimuths only: the azimuth
                            // text alone.
                            var segmentText = options.LabelDistances && options.LabelAzimuths
                                ? record.Distance.ToString(distanceFormat, CultureInfo.InvariantCulture) + Resources.ResourceStrings.KU() + record.Category + Resources.ResourceStrings.KT()
                                : options.LabelDistances
                                    ? record.Distance.ToString(distanceFormat, CultureInfo.InvariantCulture) + Resources.ResourceStrings.Gh()
                                    : record.Category;

                            var segmentLabel = new DBText();
                            segmentLabel.SetDatabaseDefaults(document.Database);
                            segmentLabel.Position = segmentPoint;
                            segmentLabel.HorizontalMode = TextHorizontalMode.TextCenter;
                            segmentLabel.VerticalMode = TextVerticalMode.TextVerticalMid;
                            segmentLabel.AlignmentPoint = segmentPoint;
                            segmentLabel.Rotation = rotation;
                            segmentLabel.Height = textHeight * 0.9;
                            segmentLabel.Layer = annotationLayer;
                            segmentLabel.TextString = segmentText;
                            modelSpace.AppendEntity(segmentLabel);
                            transaction.AddNewlyCreatedDBObject(segmentLabel, true);
                            try { segmentLabel.AdjustAlignment(document.Database); } catch { }
                        }
                    }

                    // Needs a closed shape with three or more vertices. ComputeLotFrame receives
                    // the plan outline and its extents, and its tuple supplies the label's centre,
                    // width, height and rotation.
                    if (options.LabelArea && polygon.IsClosed() && points.Count >= 3)
                    {
                        var outline = points.ConvertAll(vertex => new Point2d(vertex.X, vertex.Y));
                        var minX = outline.Min(vertex => vertex.X);
                        var maxX = outline.Max(vertex => vertex.X);
                        var minY = outline.Min(vertex => vertex.Y);
                        var maxY = outline.Max(vertex => vertex.Y);
                        var frame = global::App.LotTools.ComputeLotFrame(outline, new Extents3d(new Point3d(minX, minY, 0), new Point3d(maxX, maxY, 0)));
                        var frameCenter = frame.Item1;
                        var frameWidth = frame.Item2;
                        var frameHeight = frame.Item3;
                        var frameRotation = frame.Item4;
                        // The area text height is the smallest of 1.15 text heights, frame width ×
                        // 0.72 / 14 and frame height × 0.68 / 4.2, kept at 0.15 or more. For
                        // example, text height 1 and a 20 by 5 frame give 1.15, 1.029 and 0.810,
                        // so 0.810.
                        var areaTextHeight = global::App.Utilities.Clamp(Math.Min(textHeight * 1.15, Math.Min(frameWidth * 0.72 / 14.0, frameHeight * 0.68 / 4.2)), 0.15, textHeight * 1.15);

                        // Width 0 means the MText does not wrap. Ku formats area, area divided by
                        // 10,000 and perimeter.
                        var areaLabel = new MText
                        {
                            Location = frameCenter,
                            Rotation = frameRotation,
                            Width = 0,
                            Attachment = AttachmentPoint.MiddleCenter,
                            TextHeight = areaTextHeight,
                            Layer = areaLayer,
                            Contents = string.Format(
                                CultureInfo.InvariantCulture,
                                Resources.ResourceStrings.Ku(),
                                polygon.Length(),
                                polygon.Length() / 10000.0,
                                polygon.Radius())
                        };
                        modelSpace.AppendEntity(areaLabel);
                        transaction.AddNewlyCreatedDBObject(areaLabel, true);
                    }

                    // Commit comes before Regen so the redraw shows the new entities.
                    transaction.Commit();
                    document.Editor.Regen();

                    // Local helper that uses the enclosing transaction. It opens the layer table
                    // for read and upgrades it only when the layer is missing, so existing layers
                    // keep their colour.
                    void EnsureLayer(string layerName, short colorIndex)
                    {
                        var layers = (LayerTable)transaction.GetObject(document.Database.LayerTableId, OpenMode.ForRead);
                        if (!layers.Has(layerName))
                        {
                            if (!layers.IsWriteEnabled) layers.UpgradeOpen();
                            var layerRecord = new LayerTableRecord
                            {
                                Name = layerName,
                                Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex)
                            };
                            layers.Add(layerRecord);
                            transaction.AddNewlyCreatedDBObject(layerRecord, true);
                        }
                    }
                }

                // This message is formatted with the current culture, not the invariant culture
                // used elsewhere.
                message = string.Format(
                    Resources.ResourceStrings.KV(),
                    tableLayer,
                    sheet.Headers.Count,
                    sheet.Rows.Count);
                return true;
            }
            catch (Exception ex)
            {
                message = Resources.ResourceStrings.Kv() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Chooses a colour scheme by case-insensitive substring tests on the trimmed style name.
        /// The first matching branch wins; no match, or a null name, returns the ColorScheme
        /// defaults.
        /// </summary>
        private static ColorScheme GetColorScheme(string? estiloVisual)
        {
            var style = (estiloVisual ?? Resources.ResourceStrings.C()).Trim();
            if (global::App.StringExtensions.ContainsWithComparison(style, Resources.ResourceStrings.KW(), StringComparison.OrdinalIgnoreCase) || global::App.StringExtensions.ContainsWithComparison(style, Resources.ResourceStrings.Kw(), StringComparison.OrdinalIgnoreCase))
            {
                return new ColorScheme
                {
                    HeaderFill = Color.FromRgb(20, 83, 45),
                    HeaderText = Color.FromRgb(255, 255, 255),
                    BandFill = Color.FromRgb(220, 252, 231),
                    BandBorder = Color.FromRgb(20, 83, 45),
                    RowFill = Color.FromRgb(255, 255, 255),
                    AltRowFill = Color.FromRgb(240, 253, 244),
                    RowText = Color.FromRgb(22, 42, 30),
                    SubtotalFill = Color.FromRgb(254, 243, 199),
                    TotalText = Color.FromRgb(120, 53, 15),
                    FooterFill = Color.FromRgb(20, 83, 45),
                    GridColor = Color.FromRgb(167, 215, 185)
                };
            }

            if (global::App.StringExtensions.ContainsWithComparison(style, Resources.ResourceStrings.KX(), StringComparison.OrdinalIgnoreCase))
            {
                return new ColorScheme
                {
                    HeaderFill = Color.FromRgb(30, 58, 138),
                    HeaderText = Color.FromRgb(255, 255, 255),
                    BandFill = Color.FromRgb(226, 232, 240),
                    BandBorder = Color.FromRgb(15, 23, 42),
                    RowFill = Color.FromRgb(255, 255, 255),
                    AltRowFill = Color.FromRgb(248, 250, 252),
                    RowText = Color.FromRgb(15, 23, 42),
                    SubtotalFill = Color.FromRgb(224, 242, 254),
                    TotalText = Color.FromRgb(12, 74, 110),
                    FooterFill = Color.FromRgb(30, 58, 138),
                    GridColor = Color.FromRgb(186, 198, 214)
                };
            }

            if (global::App.StringExtensions.ContainsWithComparison(style, Resources.ResourceStrings.Kx(), StringComparison.OrdinalIgnoreCase) || global::App.StringExtensions.ContainsWithComparison(style, Resources.ResourceStrings.KY(), StringComparison.OrdinalIgnoreCase))
            {
                return new ColorScheme
                {
                    HeaderFill = Color.FromRgb(31, 41, 55),
                    HeaderText = Color.FromRgb(255, 255, 255),
                    BandFill = Color.FromRgb(229, 231, 235),
                    BandBorder = Color.FromRgb(17, 24, 39),
                    RowFill = Color.FromRgb(255, 255, 255),
                    AltRowFill = Color.FromRgb(249, 250, 251),
                    RowText = Color.FromRgb(17, 24, 39),
                    SubtotalFill = Color.FromRgb(243, 244, 246),
                    TotalText = Color.FromRgb(17, 24, 39),
                    FooterFill = Color.FromRgb(31, 41, 55),
                    GridColor = Color.FromRgb(180, 185, 194)
                };
            }

            return new ColorScheme();
        }

        /// <summary>
        /// Holds eleven colours. The property defaults double as the scheme for unrecognised style
        /// names. DrawTableInModel also uses FooterFill as the outer border colour and BandBorder
        /// as the header and first-column text colour.
        /// </summary>
        private sealed class ColorScheme
        {
            public Color HeaderFill { get; set; } = Color.FromRgb(12, 42, 92);
            public Color HeaderText { get; set; } = Color.FromRgb(255, 255, 255);
            public Color BandFill { get; set; } = Color.FromRgb(220, 232, 246);
            public Color BandBorder { get; set; } = Color.FromRgb(12, 42, 92);
            public Color RowFill { get; set; } = Color.FromRgb(255, 255, 255);
            public Color AltRowFill { get; set; } = Color.FromRgb(243, 247, 252);
            public Color RowText { get; set; } = Color.FromRgb(24, 34, 48);
            public Color SubtotalFill { get; set; } = Color.FromRgb(230, 244, 234);
            public Color TotalText { get; set; } = Color.FromRgb(15, 81, 50);
            public Color FooterFill { get; set; } = Color.FromRgb(12, 42, 92);
            public Color GridColor { get; set; } = Color.FromRgb(176, 196, 218);
        }

        /// <summary>
        /// Draws a title row, a header row, one row per data array and an optional footer. It first
        /// tries a native Table in its own transaction and returns when that succeeds. On any
        /// exception that transaction is aborted, and the same layout is drawn in the caller's
        /// transaction from solids, lines and single-line text. Both paths share column widths, row
        /// heights and colours; short rows are padded with C and cells beyond the header count are
        /// not drawn.
        /// </summary>
        public static void DrawTableInModel(Database database, Transaction transaction, BlockTableRecord modelSpace, Point3d insertionPoint, string layerName, double textHeight, string title, List<string> headers, List<string[]> rows, string? textoPie, string? estiloVisual = "BELROREN Azul Ejecutivo")
        {
            var columnCount = headers.Count;
            var hasFooter = !string.IsNullOrWhiteSpace(textoPie);
            // For example, 5 data rows with a footer give 2 + 5 + 1 = 8 table rows.
            var rowCount = 2 + rows.Count + (hasFooter ? 1 : 0);
            var rowHeight = textHeight * 2.25;
            var titleHeight = textHeight * 2.65;
            var headerHeight = textHeight * 2.35;
            var colors = GetColorScheme(estiloVisual);
            // EnsureTextStyle runs in the caller's transaction, so both styles exist before either
            // drawing path uses them.
            var boldStyle = StandardsManager.EnsureTextStyle(database, transaction, Resources.ResourceStrings.Ky(), Resources.ResourceStrings.gY(), true, false);
            var regularStyle = StandardsManager.EnsureTextStyle(database, transaction, Resources.ResourceStrings.KZ(), Resources.ResourceStrings.CT(), false, false);

            var widths = new double[columnCount];
            var totalWidth = 0.0;
            for (var column = 0; column < columnCount; column++)
            {
                var longest = headers[column].Length;
                foreach (var cells in rows) {
                    if (column < cells.Length && cells[column].Length > longest) longest = cells[column].Length;
                }
                // Each column is at least 6.4 text heights wide and widens at 0.84 height per
                // character of its longest text, plus 3.4 characters. For example, height 1 and 12
                // characters give (12 + 3.4) × 0.84 = 12.94.
                widths[column] = Math.Max(textHeight * 6.4, textHeight * (longest + 3.4) * 0.84);
                totalWidth += widths[column];
            }

            // The longer of title and footer sets a minimum width of 0.78 height per character
            // plus 4 heights, and any shortfall is shared evenly. For example, a 40-character
            // title at height 1 needs 35.2, so four columns totalling 30 each gain 1.3.
            var minimumWidth = Math.Max(title.Length, textoPie?.Length ?? 0) * textHeight * 0.78 + textHeight * 4.0;
            if (totalWidth < minimumWidth && columnCount > 0)
            {
                var extra = (minimumWidth - totalWidth) / columnCount;
                for (var column = 0; column < columnCount; column++) widths[column] += extra;
                totalWidth = minimumWidth;
            }

            // Intento de Tabla nativa para mejor diseno
            using (var tr3 = database.TransactionManager.StartTransaction())
            {
                try
                {
                    // The native table goes into model space opened through tr3, not the
                    // modelSpace argument.
                    var tableSpace = (BlockTableRecord)tr3.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
                    var tbl = new Autodesk.AutoCAD.DatabaseServices.Table();
                    tbl.SetDatabaseDefaults(database);
                    tbl.TableStyle = database.Tablestyle;
                    tbl.Position = insertionPoint;
                    tbl.Layer = layerName;
                    
                    // SetSize fixes the row and column counts before widths, heights, merges and
                    // cell formats are applied.
                    tbl.SetSize(rowCount, columnCount);
                    
                    tableSpace.AppendEntity(tbl);
                    tr3.AddNewlyCreatedDBObject(tbl, true);
                    
                    // Each width and height setter has its own try, so one rejected value does not
                    // abandon the native path.
                    for (int c = 0; c < columnCount; c++) {
                        try { tbl.Columns[c].Width = widths[c]; } catch { }
                    }
                    
                    for (int r = 0; r < rowCount; r++) {
                        // Row 0 is the title and row 1 the headers; data and footer rows share
                        // rowHeight.
                        double h = (r == 0) ? titleHeight : (r == 1 ? headerHeight : rowHeight);
                        try { tbl.Rows[r].Height = h; } catch { }
                    }

                    // With a single column there is nothing to merge; otherwise the title cell
                    // spans every column.
                    if (columnCount > 1) {
                        try {
                            if (tbl.Cells[0, 0].IsMerged != true) {
                                tbl.MergeCells(Autodesk.AutoCAD.DatabaseServices.CellRange.Create(tbl, 0, 0, 0, columnCount - 1));
                            }
                        } catch { }
                    }
                    
                    FormatCell(tbl, 0, 0, title, textHeight * 1.12, boldStyle, colors.HeaderText, colors.HeaderFill, colors.FooterFill, colors.FooterFill, colors.FooterFill, colors.FooterFill);
                    
                    for (int c = 0; c < columnCount; c++) {
                        // In the header row, the outermost sides get FooterFill borders to match
                        // the frame, and inner sides get the grid colour.
                        FormatCell(tbl, 1, c, headers[c], textHeight * 0.94, boldStyle, colors.BandBorder, colors.BandFill, colors.FooterFill, colors.FooterFill, c == 0 ? colors.FooterFill : colors.GridColor, c == columnCount - 1 ? colors.FooterFill : colors.GridColor);
                    }
                    
                    for (int r = 0; r < rows.Count; r++) {
                        int row = r + 2;
                        bool last = r == rows.Count - 1;
                        // Fills alternate and start with RowFill on the first data row.
                        var even = r % 2 == 0 ? colors.RowFill : colors.AltRowFill;
                        for (int c = 0; c < columnCount; c++) {
                            string val = c < rows[r].Length ? rows[r][c] : Resources.ResourceStrings.C();
                            var sid = c == 0 ? boldStyle : regularStyle;
                            var txtCol = c == 0 ? colors.BandBorder : colors.RowText;
                            // The last data row gets a FooterFill bottom border, which closes the
                            // body. Column 0 uses the bold style and the BandBorder colour.
                            FormatCell(tbl, row, c, val, textHeight * 0.9, sid, txtCol, even, colors.GridColor,
                                last ? colors.FooterFill : colors.GridColor,
                                c == 0 ? colors.FooterFill : colors.GridColor,
                                c == columnCount - 1 ? colors.FooterFill : colors.GridColor);
                        }
                    }

                    if (hasFooter)
                    {
                        int bottomRow = rowCount - 1;
                        if (columnCount > 1) {
                            try { tbl.MergeCells(Autodesk.AutoCAD.DatabaseServices.CellRange.Create(tbl, bottomRow, 0, bottomRow, columnCount - 1)); } catch { }
                        }
                        FormatCell(tbl, bottomRow, 0, textoPie, textHeight * 0.94, boldStyle, colors.TotalText, colors.SubtotalFill, colors.FooterFill, colors.FooterFill, colors.FooterFill, colors.FooterFill);
                    }

                    // Layout is generated once after all cell contents are set. The return then
                    // skips the fallback drawing.
                    tbl.GenerateLayout();
                    tr3.Commit();
                    return;
                }
                catch { try { tr3.Abort(); } catch { } }
            }

            // Fallback clasico si Table API falla
            var left = insertionPoint.X;
            // The insertion point is the fallback table's top-left corner, and Y decreases row by
            // row from there.
            var top = insertionPoint.Y;
            // For example, height 1, 5 rows and a footer give 2.65 + 2.35 + 5 × 2.25 + 2.25 =
            // 18.5.
            var tableHeight = titleHeight + headerHeight + rows.Count * rowHeight + (hasFooter ? rowHeight : 0);
            var cursorY = top;
            // Background solids are appended first, and lines and text are appended after them.
            DrawSolid(left, cursorY - titleHeight, left + totalWidth, cursorY, colors.HeaderFill);
            cursorY -= titleHeight;
            DrawSolid(left, cursorY - headerHeight, left + totalWidth, cursorY, colors.BandFill);
            cursorY -= headerHeight;
            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                DrawSolid(left, cursorY - rowHeight, left + totalWidth, cursorY, rowIndex % 2 == 0 ? colors.RowFill : colors.AltRowFill);
                cursorY -= rowHeight;
            }
            if (hasFooter) DrawSolid(left, cursorY - rowHeight, left + totalWidth, cursorY, colors.SubtotalFill);

            // Horizontal rules run along the top, under the title, under the header and under each
            // data row; the last of these uses FooterFill. A bottom rule follows when there is a
            // footer.
            DrawLine(left, top, left + totalWidth, top, colors.FooterFill);
            DrawLine(left, top - titleHeight, left + totalWidth, top - titleHeight, colors.FooterFill);
            DrawLine(left, top - titleHeight - headerHeight, left + totalWidth, top - titleHeight - headerHeight, colors.FooterFill);
            for (var line = 1; line <= rows.Count; line++)
            {
                var lineY = top - titleHeight - headerHeight - line * rowHeight;
                DrawLine(left, lineY, left + totalWidth, lineY, line == rows.Count ? colors.FooterFill : colors.GridColor);
            }
            if (hasFooter) DrawLine(left, top - tableHeight, left + totalWidth, top - tableHeight, colors.FooterFill);

            // Column dividers run from under the title down to the bottom of the body, so the
            // title and footer rows stay undivided.
            var bodyBottom = hasFooter ? top - tableHeight + rowHeight : top - tableHeight;
            DrawLine(left, top, left, top - tableHeight, colors.FooterFill);
            DrawLine(left + totalWidth, top, left + totalWidth, top - tableHeight, colors.FooterFill);

            var columnX = left;
            for (var divider = 0; divider < columnCount - 1; divider++)
            {
                columnX += widths[divider];
                DrawLine(columnX, top - titleHeight, columnX, bodyBottom, colors.GridColor);
            }

            DrawText(left + totalWidth * 0.5, top - titleHeight * 0.5, title, textHeight * 1.10, colors.HeaderText, boldStyle);

            columnX = left;
            var headerY = top - titleHeight - headerHeight * 0.5;
            for (var column = 0; column < columnCount; column++)
            {
                DrawText(columnX + widths[column] * 0.5, headerY, headers[column], textHeight * 0.92, colors.BandBorder, boldStyle);
                columnX += widths[column];
            }

            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                // Each data row's text is centred vertically in its band: half a row height below
                // the band's top.
                var cellY = top - titleHeight - headerHeight - (rowIndex + 0.5) * rowHeight;
                columnX = left;
                for (var column = 0; column < columnCount; column++)
                {
                    var value = column < rows[rowIndex].Length ? rows[rowIndex][column] : Resources.ResourceStrings.C();
                    DrawText(columnX + widths[column] * 0.5, cellY, value, textHeight * 0.88, column == 0 ? colors.BandBorder : colors.RowText, column == 0 ? boldStyle : regularStyle);
                    columnX += widths[column];
                }
            }

            if (hasFooter)
            {
                DrawText(left + totalWidth * 0.5, top - tableHeight + rowHeight * 0.5, textoPie, textHeight * 0.92, colors.TotalText, boldStyle);
            }

            // A Solid joins its third and fourth corners in swapped order. Passing bottom-left,
            // bottom-right, top-left, top-right therefore gives a filled rectangle rather than a
            // bow tie.
            void DrawSolid(double x1, double y1, double x2, double y2, Color fill)
            {
                var solid = new Solid(new Point3d(x1, y1, 0), new Point3d(x2, y1, 0), new Point3d(x1, y2, 0), new Point3d(x2, y2, 0))
                {
                    Layer = layerName,
                    Color = fill
                };

                modelSpace.AppendEntity(solid);
                transaction.AddNewlyCreatedDBObject(solid, true);
            }

            void DrawLine(double x1, double y1, double x2, double y2, Color stroke)
            {
                var segment = new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0))
                {
                    Layer = layerName,
                    Color = stroke
                };

                modelSpace.AppendEntity(segment);
                transaction.AddNewlyCreatedDBObject(segment, true);
            }

            // Text is centred both ways on the point. A null style id keeps the database default
            // style, and a failure in AdjustAlignment is ignored.
            void DrawText(double centerX, double centerY, string? content, double size, Color textColor, ObjectId styleId)
            {
                var position = new Point3d(centerX, centerY, 0);
                var text = new DBText();
                text.SetDatabaseDefaults(database);
                text.Position = position;
                text.HorizontalMode = TextHorizontalMode.TextCenter;
                text.VerticalMode = TextVerticalMode.TextVerticalMid;
                text.AlignmentPoint = position;
                text.Height = size;
                text.Layer = layerName;
                text.Color = textColor;

                if (!styleId.IsNull) {
                    text.TextStyleId = styleId;
                }

                text.TextString = content ?? Resources.ResourceStrings.C();
                modelSpace.AppendEntity(text);
                transaction.AddNewlyCreatedDBObject(text, true);

                try { text.AdjustAlignment(database); } catch { }
            }
        }

        /// <summary>
        /// Sets the text first, then gives style, height, alignment, colour, fill and borders each
        /// their own try, so one rejected property leaves the others applied. IsBackgroundColorNone
        /// is cleared after BackgroundColor is set so the fill is shown.
        /// </summary>
        private static void FormatCell(Table table, int row, int column, string? text, double height, ObjectId styleId, Color contentColor, Color fill, Color topBorder, Color bottomBorder, Color leftBorder, Color rightBorder)
        {
            var cell = table.Cells[row, column];
            cell.TextString = text ?? Resources.ResourceStrings.C();
            if (!styleId.IsNull) {
                try { cell.TextStyleId = styleId; } catch { }
            }
            try { cell.TextHeight = height; } catch { }
            try { cell.Alignment = Autodesk.AutoCAD.DatabaseServices.CellAlignment.MiddleCenter; } catch { }
            try { cell.ContentColor = contentColor; } catch { }
            try { cell.BackgroundColor = fill; } catch { }
            try { cell.IsBackgroundColorNone = false; } catch { }
            try
            {
                cell.Borders.Top.Color = topBorder;
                cell.Borders.Bottom.Color = bottomBorder;
                cell.Borders.Left.Color = leftBorder;
                cell.Borders.Right.Color = rightBorder;
            }
            catch { }
        }

        /// <summary>
        /// Returns a copy. The copy is reoriented and rotated only for closed shapes with three or
        /// more points. An orientation equal to jT reverses a counter-clockwise list into clockwise
        /// order; kb reverses a clockwise list into counter-clockwise order; any other value keeps
        /// the drawn direction. A start mode equal to jt rotates the list so it begins at the
        /// vertex nearest the top-left of the bounding box.
        /// </summary>
        private static List<Point3d> OrderVertices(List<Point3d> source, bool closed, string orientation, string startMode)
        {
            var ordered = new List<Point3d>(source);
            if (!closed || ordered.Count < 3) {
                return ordered;
            }

            var isCounterClockwise = SignedArea(ordered) > 0;
            if (string.Equals(orientation, Resources.ResourceStrings.jT(), StringComparison.OrdinalIgnoreCase) && isCounterClockwise)
            {
                ordered.Reverse();
            }
            else if (string.Equals(orientation, Resources.ResourceStrings.kb(), StringComparison.OrdinalIgnoreCase) && !isCounterClockwise)
            {
                ordered.Reverse();
            }

            if (string.Equals(startMode, Resources.ResourceStrings.jt(), StringComparison.OrdinalIgnoreCase))
            {
                var minX = double.MaxValue;
                var maxX = double.MinValue;
                var minY = double.MaxValue;
                var maxY = double.MinValue;

                foreach (var point in ordered)
                {
                    minX = Math.Min(minX, point.X);
                    maxX = Math.Max(maxX, point.X);
                    minY = Math.Min(minY, point.Y);
                    maxY = Math.Max(maxY, point.Y);
                }

                // Spans are floored at 1e-6 so a shape whose points share all X or all Y values
                // does not divide by zero.
                var spanX = Math.Max(1e-6, maxX - minX);
                var spanY = Math.Max(1e-6, maxY - minY);
                var startIndex = 0;
                var bestScore = double.MinValue;

                for (var index = 0; index < ordered.Count; index++)
                {
                    var normalizedX = (ordered[index].X - minX) / spanX;
                    var normalizedY = (ordered[index].Y - minY) / spanY;
                    // The score is normalised Y minus normalised X and is highest at the top-left;
                    // ties keep the earliest index. For example, the square
                    // (0,0),(1,0),(1,1),(0,1) scores 0, −1, 0, 1, so (0,1) becomes first.
                    var score = normalizedY - normalizedX;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        startIndex = index;
                    }
                }

                // Rotation keeps the cyclic order and direction and only changes which vertex
                // comes first.
                if (startIndex > 0)
                {
                    var rotated = new List<Point3d>(ordered.Count);
                    for (var offset = 0; offset < ordered.Count; offset++) {
                        rotated.Add(ordered[(startIndex + offset) % ordered.Count]);
                    }
                    ordered = rotated;
                }
            }

            return ordered;
        }

        /// <summary>
        /// Plan distance. Z plays no part in duplicate checks, lengths or segment distances.
        /// </summary>
        private static double Distance2d(Point3d from, Point3d to)
        {
            return Math.Sqrt((to.X - from.X) * (to.X - from.X) + (to.Y - from.Y) * (to.Y - from.Y));
        }

        /// <summary>
        /// Shoelace area, positive for counter-clockwise order; fewer than three points give 0. For
        /// example, (0,0),(2,0),(2,2),(0,2) sums to 0 + 4 + 4 + 0 = 8, giving 4, and the reversed
        /// order gives −4.
        /// </summary>
        private static double SignedArea(List<Point3d> points)
        {
            if (points.Count < 3) {
                return 0.0;
            }

            // Coordinates are taken relative to the first point. This leaves the sum unchanged and
            // keeps the products small for large survey coordinates.
            var originX = points[0].X;
            var originY = points[0].Y;
            var sum = 0.0;

            for (var index = 0; index < points.Count; index++)
            {
                var x1 = points[index].X - originX;
                var y1 = points[index].Y - originY;
                var x2 = points[(index + 1) % points.Count].X - originX;
                var y2 = points[(index + 1) % points.Count].Y - originY;
                sum += x1 * y2 - x2 * y1;
            }

            return sum * 0.5;
        }

        private static double PolygonArea(List<Point3d> points)
        {
            return Math.Abs(SignedArea(points));
        }

        /// <summary>
        /// Closed lists add the segment from last to first. For example, (0,0),(3,0),(3,4) measure
        /// 7 open and 12 closed. A single open point gives 0.
        /// </summary>
        private static double PolylineLength(List<Point3d> points, bool closed)
        {
            var total = 0.0;
            var segments = closed ? points.Count : points.Count - 1;

            for (var index = 0; index < segments; index++) {
                total += Distance2d(points[index], points[(index + 1) % points.Count]);
            }

            return total;
        }

        /// <summary>
        /// Area-weighted centroid that always wraps from the last point to the first, even for open
        /// polylines. When |2A| is at most 1e-9, as with collinear points or a two-point line, it
        /// falls back to the average of the vertices. Empty input gives the origin, and Z is always
        /// 0. For example, the square from (0,0) to (2,2) gives (1,1).
        /// </summary>
        private static Point3d Centroid(List<Point3d> points)
        {
            if (points.Count == 0) {
                return Point3d.Origin;
            }

            var originX = points[0].X;
            var originY = points[0].Y;
            var twiceArea = 0.0;
            var sumX = 0.0;
            var sumY = 0.0;

            for (var index = 0; index < points.Count; index++)
            {
                var x1 = points[index].X - originX;
                var y1 = points[index].Y - originY;
                var x2 = points[(index + 1) % points.Count].X - originX;
                var y2 = points[(index + 1) % points.Count].Y - originY;
                var cross = x1 * y2 - x2 * y1;

                twiceArea += cross;
                sumX += (x1 + x2) * cross;
                sumY += (y1 + y2) * cross;
            }

            if (Math.Abs(twiceArea) > 1e-9) {
                return new Point3d(originX + sumX / (3.0 * twiceArea), originY + sumY / (3.0 * twiceArea), 0.0);
            }

            var totalX = 0.0;
            var totalY = 0.0;
            foreach (var point in points)
            {
                totalX += point.X;
                totalY += point.Y;
            }

            return new Point3d(totalX / points.Count, totalY / points.Count, 0.0);
        }

        /// <summary>
        /// Plan diagonal of the bounding box, never less than 10; empty input returns 50. For
        /// example, a 30 by 40 box gives 50 and a 3 by 4 box gives 10.
        /// </summary>
        private static double BoundingDiagonal(List<Point3d> points)
        {
            if (points.Count == 0) {
                return 50.0;
            }

            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;

            foreach (var point in points)
            {
                minX = Math.Min(minX, point.X);
                maxX = Math.Max(maxX, point.X);
                minY = Math.Min(minY, point.Y);
                maxY = Math.Max(maxY, point.Y);
            }

            return Math.Max(10.0, Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY)));
        }

        /// <summary>
        /// Returns the angle swept from the edge to next to the edge to previous, or the reverse
        /// when not counter-clockwise, in the range 0–360. For a counter-clockwise square
        /// (0,0),(1,0),(1,1),(0,1) at (1,0): a = (−1,0) and b = (0,1), so cross = 1, dot = 0 and
        /// the result is 90.
        /// </summary>
        private static double ComputeInteriorAngle(Point3d previous, Point3d vertex, Point3d next, bool counterClockwise)
        {
            var ax = previous.X - vertex.X;
            var ay = previous.Y - vertex.Y;
            var bx = next.X - vertex.X;
            var by = next.Y - vertex.Y;

            var cross = counterClockwise
                ? bx * ay - by * ax
                : ax * by - ay * bx;
            var dot = ax * bx + ay * by;
            // Atan2 returns −180 to 180; adding 360 to negative results keeps reflex corners above
            // 180 instead of negative.
            var angle = Math.Atan2(cross, dot) * 180.0 / Math.PI;
            if (angle < 0d) angle += 360.0;

            return angle;
        }

        /// <summary>
        /// Measured clockwise from +Y by swapping the Atan2 arguments, in the range 0–360. For
        /// example, (1,0) gives 90, (0,−1) gives 180, and (−1,0) gives −90, which becomes 270.
        /// </summary>
        private static double Azimuth(double deltaX, double deltaY)
        {
            var angle = Math.Atan2(deltaX, deltaY) * 180.0 / Math.PI;
            if (angle < 0d) {
                angle += 360.0;
            }
            return angle;
        }

        /// <summary>
        /// Quadrant bearing: an angle of 0–90 from the Y axis computed from absolute deltas. The ci
        /// or cI prefix is chosen by the sign of deltaY and the cj or cJ suffix by the sign of
        /// deltaX; zero counts as positive. A zero-length segment returns cA. For example, deltas
        /// (−3,−4) give 36.87° with the negative-Y prefix and the negative-X suffix.
        /// </summary>
        internal static string Bearing(double deltaX, double deltaY)
        {
            if (Math.Abs(deltaX) < 1e-9 && Math.Abs(deltaY) < 1e-9) {
                return Resources.ResourceStrings.cA();
            }

            var angle = Math.Atan2(Math.Abs(deltaX), Math.Abs(deltaY)) * 180.0 / Math.PI;
            var northSouth = deltaY >= 0
                ? Resources.ResourceStrings.ci()
                : Resources.ResourceStrings.cI();

            return northSouth + Resources.ResourceStrings.BF() + FormatDms(angle) + Resources.ResourceStrings.BF() + (deltaX >= 0 ? Resources.ResourceStrings.cj() : Resources.ResourceStrings.cJ());
        }

        /// <summary>
        /// Splits the absolute value into whole degrees, minutes and rounded seconds, then carries
        /// 60 seconds into minutes and 60 minutes into degrees; the sign is dropped. For example,
        /// 12.9999 has 59.994 exact minutes and round(59.64) = 60 seconds, which carries to 13°,
        /// 0′, 0″.
        /// </summary>
        private static string FormatDms(double value)
        {
            var absolute = Math.Abs(value);
            var degrees = (int)Math.Floor(absolute);
            var minutesExact = (absolute - degrees) * 60.0;
            var minutes = (int)Math.Floor(minutesExact);
            var seconds = (int)Math.Round((minutesExact - minutes) * 60.0);
            if (seconds >= 60)
            {
                seconds = 0;
                minutes += 1;
            }
            if (minutes >= 60)
            {
                minutes = 0;
                degrees += 1;
            }

            return string.Format(Resources.ResourceStrings.kC(), degrees, minutes, seconds);
        }

        /// <summary>
        /// Upper-cases the text (null uses jU) and tests for substrings. kc sets the shift flag
        /// independently of the zone. kD gives zone 19, otherwise kd gives 18, otherwise 17, so 19
        /// wins when both markers appear.
        /// </summary>
        private static (int Zone, bool ShiftDatum) ParseZone(string? texto)
        {
            var text = (texto ?? Resources.ResourceStrings.jU()).ToUpperInvariant();
            var shiftDatum = text.Contains(Resources.ResourceStrings.kc());

            if (text.Contains(Resources.ResourceStrings.kD())) return (19, shiftDatum);
            if (text.Contains(Resources.ResourceStrings.kd())) return (18, shiftDatum);
            return (17, shiftDatum);
        }

        /// <summary>
        /// Inverse transverse Mercator series that returns latitude and longitude in decimal
        /// degrees for the given zone, with the 0.9996 scale factor divided out. The northing
        /// always has 10,000,000 subtracted, so every point is converted as a southern-hemisphere
        /// position.
        /// </summary>
        private static (double Latitude, double Longitude) UtmToGeographic(double easting, double northing, int zone, bool shiftDatum)
        {
            // When shiftDatum is set, fixed offsets are subtracted from the easting and northing
            // before conversion.
            var x = shiftDatum ? easting - 224.0 : easting;
            var y = shiftDatum ? northing - 369.0 : northing;

            // Easting relative to the 500,000 false easting at the zone's central meridian.
            var falseEasting = x - 500000.0;
            var mu = (y - 10000000.0) / 0.9996 / 6367449.145960817;
            var e1 = (1.0 - Math.Sqrt(0.99330562000985867)) / (1.0 + Math.Sqrt(0.99330562000985867));
            var j1 = 3.0 * e1 / 2.0 - 27.0 * e1 * e1 * e1 / 32.0;
            var j2 = 21.0 * e1 * e1 / 16.0 - 55.0 * e1 * e1 * e1 * e1 / 32.0;
            var j3 = 151.0 * e1 * e1 * e1 / 96.0;
            var j4 = 1097.0 * e1 * e1 * e1 * e1 / 512.0;

            // Footprint latitude in radians for meridian distance mu, refined by a sine series in
            // e1.
            var footLatitude = mu
                     + j1 * Math.Sin(2.0 * mu)
                     + j2 * Math.Sin(4.0 * mu)
                     + j3 * Math.Sin(6.0 * mu)
                     + j4 * Math.Sin(8.0 * mu);

            var sinPhi = Math.Sin(footLatitude);
            var cosPhi = Math.Cos(footLatitude);
            var tanPhi = Math.Tan(footLatitude);
            var c1 = 0.006739496742276434 * cosPhi * cosPhi;
            var t1 = tanPhi * tanPhi;
            var r1 = 6335439.3272928195 / Math.Pow(1.0 - 0.0066943799901413165 * sinPhi * sinPhi, 1.5);
            var n1 = 6378137.0 / Math.Sqrt(1.0 - 0.0066943799901413165 * sinPhi * sinPhi);

            // d is the scaled distance from the central meridian. The q terms are the latitude and
            // longitude series corrections in powers of d.
            var d = falseEasting / (n1 * 0.9996);
            var q1 = n1 * tanPhi / r1;
            var q2 = d * d / 2.0;
            var q3 = (5.0 + 3.0 * t1 + 10.0 * c1 - 4.0 * c1 * c1 - 0.060655470680487905) * Math.Pow(d, 4.0) / 24.0;
            var q4 = (61.0 + 90.0 * t1 + 298.0 * c1 + 45.0 * t1 * t1 - 3.0 * c1 * c1 - 1.6983531790536615) * Math.Pow(d, 6.0) / 720.0;

            // The latitude correction is subtracted from the footprint latitude, then the result
            // is converted from radians to degrees.
            var latitude = (footLatitude - q1 * (q2 - q3 + q4)) * 180.0 / Math.PI;
            var q5 = d;
            var q6 = (1.0 + 2.0 * t1 + c1) * Math.Pow(d, 3.0) / 6.0;
            var q7 = (5.0 - 2.0 * c1 + 28.0 * t1 - 3.0 * c1 * c1 + 0.05391597393821147 + 24.0 * t1 * t1) * Math.Pow(d, 5.0) / 120.0;
            // The central meridian of zone z is (z − 1) × 6 − 180 + 3 degrees, so zone 18 gives
            // −75. The series term adds the offset from that meridian.
            var longitude = (zone - 1) * 6.0 - 180.0 + 3.0 + (q5 - q6 + q7) / cosPhi * 180.0 / Math.PI;

            return (latitude, longitude);
        }

        /// <summary>
        /// Plain-text output: one line of headers and one line per row, each joined with Kz, plus
        /// the summary when ShowSummary is set. No escaping is applied, so a cell containing the
        /// separator cannot be told apart from two cells.
        /// </summary>
        public static string BuildReportText(GeometryEntry polygon, ToolOptions options)
        {
            var sheet = BuildTable(polygon, options);
            var builder = new StringBuilder();
            builder.AppendLine(string.Join(Resources.ResourceStrings.Kz(), sheet.Headers));

            foreach (var row in sheet.Rows) {
                builder.AppendLine(string.Join(Resources.ResourceStrings.Kz(), row));
            }

            if (options.ShowSummary) {
                builder.AppendLine(sheet.Title);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Writes the same headers and rows as BuildTable, passing each field through EscapeCsv and
        /// joining with kA. When ShowSummary is set, the summary follows as a single escaped field.
        /// The file is overwritten as UTF-8 with a byte-order mark. Errors such as a bad path or a
        /// locked file return false with the exception message.
        /// </summary>
        public static bool ExportCsv(GeometryEntry polygon, ToolOptions options, string path, out string message)
        {
            message = Resources.ResourceStrings.C();
            try
            {
                var sheet = BuildTable(polygon, options);
                var builder = new StringBuilder();
                builder.AppendLine(string.Join(Resources.ResourceStrings.kA(), sheet.Headers.ConvertAll(EscapeCsv)));

                foreach (var row in sheet.Rows)
                {
                    var cells = new List<string>(row.Length);
                    foreach (var cell in row) {
                        cells.Add(EscapeCsv(cell));
                    }
                    builder.AppendLine(string.Join(Resources.ResourceStrings.kA(), cells));
                }

                if (options.ShowSummary) {
                    builder.AppendLine(EscapeCsv(sheet.Title));
                }
                File.WriteAllText(path, builder.ToString(), new UTF8Encoding(true));
                message = Resources.ResourceStrings.ka() + path;
                return true;
            }
            catch (Exception ex)
            {
                message = Resources.ResourceStrings.kB() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Values with no comma, double quote or semicolon pass through unchanged. Any other value
        /// is wrapped in ki, with every inner ki replaced by kJ.
        /// </summary>
        internal static string EscapeCsv(string value)
        {
            if (!global::App.StringExtensions.ContainsChar(value, ',') && !global::App.StringExtensions.ContainsChar(value, '"') && !global::App.StringExtensions.ContainsChar(value, ';')) {
                return value;
            }

            return Resources.ResourceStrings.ki() + value.Replace(Resources.ResourceStrings.ki(), Resources.ResourceStrings.kJ()) + Resources.ResourceStrings.ki();
        }
    }
}
