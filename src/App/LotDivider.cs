/*
 * Splits a closed parent polyline in model space into sublots and annotates them.
 * DefineLotFromPolyline stores the counterclockwise outline and a picked reference side in a
 * Boundary. DivideLotWithStreet or DivideLotByArea can then cut out a street strip and return the
 * remaining pieces as Loops. SubdivideLot cuts those loops by area or by steps along the reference
 * side and returns one Annotation per sublot, keyed by its polyline ObjectId. Later calls read
 * those polylines back to rename lots and build tables. Each drawing step first erases its own
 * layers, and static fields remember table placement for redraw and restyle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadTools;
using TORRINOR;

namespace App
{
    /// <summary>
    /// Motor de lotización en AutoCAD:
    /// 1) Detectar lindero del polígono matriz.
    /// 2) Dividir el polígono en sublotes a regla/compás.
    /// 3) Actualizar la tabla de áreas.
    /// 4) Borrar y restaurar el arreglo final.
    /// </summary>
    public static class LotDivider
    {
        /// <summary>
        /// Origin of the last stack of vertex tables that DrawSublotAreaTable placed in model
        /// space. RefreshSubdivisionDrawing redraws those tables at this point, and only once it
        /// has a value. Being static, it lasts for the whole AutoCAD session and is shared by every
        /// open drawing.
        /// </summary>
        private static Point3d? lastVertexTableOrigin;
        /// <summary>
        /// Insertion point that DrawPredioSummaryTable used last, written each time that method
        /// places a summary table.
        /// </summary>
        private static Point3d? lastSummaryTableOrigin;
        /// <summary>
        /// Whether the last DrawSublotAreaTable call included the parent outline.
        /// RefreshSubdivisionDrawing passes it back so a redraw keeps the same set of tables.
        /// Starts true.
        /// </summary>
        private static bool lastIncludeMatrix = true;
        /// <summary>
        /// Layout name, origin, usable width and height, and both style arguments of the last
        /// DrawSublotTables call. ApplyTableStyleByName uses the layout name to restyle tables
        /// there, and RefreshSubdivisionDrawing replays the whole tuple to rebuild them. It stays
        /// null until DrawSublotTables has run.
        /// </summary>
        private static (string layoutLotes, double xObj, double yObj, double anchoPredio, double altoPredio, string estiloTablaObj, string nombreEstiloTablaObj)? lastLayoutTables;
        /// <summary>
        /// Layer names for the tool's output. The methods below spell the same names as string
        /// literals. Removal works only by layer: EraseLayerEntities deletes every model-space
        /// entity on a given layer, so anything a user draws on these layers is also erased by the
        /// next rerun.
        /// </summary>
        public const string LayerSublotes = "CYLAVEL_SUBLOTES";
        public const string LayerSublotesText = "CYLAVEL_SUBLOTES_TEXTO";
        public const string LayerDistances = "CYLAVEL_DISTANCIAS_LD";
        public const string LayerPredioMatriz = "CYLAVEL_PREDIO_MATRIZ";
        public const string LayerVertices = "CYLAVEL_VERTICES_LD";
        public const string LayerTables = "CYLAVEL_TABLAS_LD";
        public const string LayerReferenceSide = "CYLAVEL_LADO_REF_LD";
        public const string LayerStreetVial = "CYLAVEL_CALLE_VIAL";
        public const string LayerResidualSector = "CYLAVEL_SECTOR_RESIDUAL";

        /// <summary>
        /// Returns the name for a zero-based vertex index. With the prefix option on, it is the
        /// prefix plus index+1: index 0 with prefix "P" gives "P1", and a blank prefix falls back
        /// to "Z", giving "Z1". Otherwise it is the letter code from IndexToLetters.
        /// DrawVertexLabels and both vertex-table builders call it with the same indices, which
        /// keeps drawn labels and table rows matching.
        /// </summary>
        public static string LabelForVertex(int index, ConfigLotizarDividir config)
        {
            if (config.UsarPrefijoNumeroVertices)
            {
                string prefix = string.IsNullOrWhiteSpace(config.PrefijoVertice) ? "Z" : config.PrefijoVertice.Trim();
                return string.Format(CultureInfo.InvariantCulture, "{0}{1}", (object)prefix, (object)(index + 1));
            }

            return IndexToLetters(index);
        }

        /// <summary>
        /// Returns the table style names to offer. The names known to DrawingTemplates come first,
        /// then the entries of the active drawing's table style dictionary, with duplicates removed
        /// ignoring case.
        /// </summary>
        public static List<string> ListTableStyles()
        {
            List<string> styles = new List<string>();
            styles.AddRange(DrawingTemplates.ListTableStyleNames());
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                // A failure while reading the drawing's dictionary is swallowed, so the list then
                // holds only the template names.
                try
                {
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        foreach (DBDictionaryEntry entry in (DBDictionary)tr.GetObject(doc.Database.TableStyleDictionaryId, OpenMode.ForRead))
                        {
                            if (!string.IsNullOrWhiteSpace(entry.Key))
                            {
                                styles.Add(entry.Key);
                            }
                        }
                        tr.Commit();
                    }
                }
                catch
                {
                }
            }

            // "Standard" is offered only when neither source gave a name.
            if (styles.Count == 0)
            {
                styles.Add("Standard");
            }

            // Distinct keeps the first spelling it meets, so a template name wins over the same
            // name in a different case from the drawing.
            return styles.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Asks the user for the parent polyline and a reference side. On success it returns them
        /// in a Boundary whose general-purpose slots carry lot data (see the mapping below);
        /// SubdivideLot, the street methods and the summary table read those slots back. Every
        /// failure or cancel returns false with a Spanish message for the caller to show and leaves
        /// predio null.
        /// </summary>
        public static bool DefineLotFromPolyline(out Boundary predio, out string message)
        {
            predio = null;
            message = "";
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                message = "No hay documento activo.";
                return false;
            }

            Editor editor = doc.Editor;
            Database db = doc.Database;

            try
            {
                // LockDocument is held for all prompts and transactions below. Database changes
                // made by code running outside a command's own context need this lock.
                LabelTools.FocusAutoCad();
                using (doc.LockDocument())
                {
                    LayoutManager layoutManager = LayoutManager.Current;
                    // Picks and new entities must be in model space, so the current layout is
                    // switched to Model if a paper layout is active. The switch is not undone
                    // afterwards.
                    if (!layoutManager.CurrentLayout.Equals("Model", StringComparison.OrdinalIgnoreCase))
                    {
                        layoutManager.CurrentLayout = "Model";
                    }
                    PromptEntityOptions entityOptions = new PromptEntityOptions("Selecciona el polígono matriz/lindero:");
                    entityOptions.SetRejectMessage("Selecciona una polyline.");
                    // Passing true makes this an exact class match. Only lightweight Polyline
                    // entities are accepted, not Polyline2d, Polyline3d or other curves.
                    entityOptions.AddAllowedClass(typeof(Polyline), true);
                    PromptEntityResult entityResult = editor.GetEntity(entityOptions);
                    if (entityResult.Status != PromptStatus.OK)
                    {
                        message = "Selección cancelada.";
                        return false;
                    }
                    List<Vector2> points;
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        Polyline polyline = tr.GetObject(entityResult.ObjectId, OpenMode.ForRead) as Polyline;
                        if (polyline == null)
                        {
                            message = "Lo seleccionado no es una polyline válida.";
                            return false;
                        }

                        // An outline counts as closed if its Closed flag is set or its end lands
                        // within 0.001 units of its start. A polyline drawn back to its first
                        // point without being closed is therefore accepted.
                        if (!polyline.Closed && polyline.StartPoint.DistanceTo(polyline.EndPoint) > 0.001)
                        {
                            message = "La polyline matriz debe estar cerrada.";
                            return false;
                        }
                        // GetVertices turns arc segments into 16-part chords and drops a repeated
                        // closing point. All later lot code therefore works on straight-edged
                        // polygons only.
                        points = GetVertices(polyline);
                        tr.Commit();
                    }

                    // Fewer than three distinct points cannot enclose an area. GetVertices has
                    // already merged consecutive duplicates.
                    if (points.Count < 3)
                    {
                        message = "La polyline matriz no tiene puntos suficientes.";
                        return false;
                    }

                    // The outline is made counterclockwise (positive shoelace area). Later steps
                    // rely on this: with the reference side running from points[i] to points[i+1],
                    // the parcel lies to its left, which is the side the normal (-y, x) of its
                    // direction points to.
                    if (SignedArea(points) < 0.0)
                    {
                        points.Reverse();
                    }
                    double area = Math.Abs(SignedArea(points));
                    double perimeter = Perimeter(points);
                    // The 0.001 square-unit threshold rejects collapsed outlines, such as three
                    // collinear points.
                    if (area < 0.001)
                    {
                        message = "El área del predio matriz es inválida.";
                        return false;
                    }
                    // The user picks near the edge to use as reference. Any result other than OK
                    // ends the call with a cancel message.
                    PromptPointOptions sideOptions = new PromptPointOptions("Selecciona el lado de referencia: haz clic muy cerca del segmento alineado con la vía. Pulsa Enter para usar la regla por defecto.");
                    PromptPointResult sideResult = editor.GetPoint(sideOptions);
                    if (sideResult.Status != PromptStatus.OK)
                    {
                        message = "Asignación cancelada.";
                        return false;
                    }

                    Vector2 sidePick = new Vector2(sideResult.Value.X, sideResult.Value.Y);
                    // FindNearestSegment returns i for the edge from points[i] to points[(i+1) %
                    // n]. For example, picking near the closing edge of a four-point outline gives
                    // i = 3, and that edge ends at points[0].
                    int sideIndex = FindNearestSegment(points, sidePick);
                    Vector2 sideStart = points[sideIndex];
                    Vector2 sideEnd = points[(sideIndex + 1) % points.Count];
                    double sideLength = (sideEnd - sideStart).Length;
                    // Sides under 0.0001 units are rejected. SubdivideLot and DivideLotByArea take
                    // their cut direction from this side.
                    if (sideLength < 0.0001)
                    {
                        message = "El lado de referencia es inválido.";
                        return false;
                    }
                    // The reference side is drawn at once on its own layer and the view is
                    // regenerated, so the user sees it while answering the next prompt.
                    DrawReferenceLines(db, sideStart, sideEnd, null, null);
                    editor.Regen();
                    bool hasOpposite = false;
                    Vector2 oppositeStart = default(Vector2);
                    Vector2 oppositeEnd = default(Vector2);
                    double oppositeLength = 0.0;
                    // AllowNone lets Enter skip this step. Only an OK pick sets up an opposite
                    // side.
                    PromptPointOptions oppositeOptions = new PromptPointOptions("Opcional: haz clic sobre la misma manzana en la vía opuesta. Pulsa Enter para no crear lado de referencia interno.")
                    {
                        AllowNone = true
                    };
                    PromptPointResult oppositeResult = editor.GetPoint(oppositeOptions);
                    if (oppositeResult.Status == PromptStatus.OK)
                    {
                        Vector2 oppositePick = new Vector2(oppositeResult.Value.X, oppositeResult.Value.Y);
                        int oppositeIndex = FindNearestSegment(points, oppositePick);
                        // A pick that resolves to the same edge as the reference side is ignored,
                        // as is an edge shorter than 0.0001 units. In both cases hasOpposite stays
                        // false and no message is given.
                        if (oppositeIndex != sideIndex)
                        {
                            oppositeStart = points[oppositeIndex];
                            oppositeEnd = points[(oppositeIndex + 1) % points.Count];
                            oppositeLength = (oppositeEnd - oppositeStart).Length;
                            if (oppositeLength >= 0.0001)
                            {
                                hasOpposite = true;
                                // DrawReferenceLines erases its layer before drawing. This call
                                // therefore replaces the single line drawn above with both lines
                                // instead of adding a duplicate.
                                DrawReferenceLines(db, sideStart, sideEnd, oppositeStart, oppositeEnd);
                                editor.Regen();
                            }
                        }
                    }

                    List<Point2d> outline = points.Select(p => new Point2d(p.X, p.Y)).ToList();
                    // Slot mapping used by the rest of the class. Length and Height hold the area;
                    // Width is 0 because no street has been cut yet; Depth holds the perimeter;
                    // Elevation holds the reference side length; StartPoint and EndPoint hold that
                    // side. IsClosed says whether an opposite side exists, Rotation holds its
                    // length, and MinCorner and MaxCorner hold its ends ((0,0) when there is
                    // none). Vertices and the single entry of Loops hold the counterclockwise
                    // outline.
                    Boundary boundary = new Boundary();
                    boundary.EntityId = entityResult.ObjectId;
                    boundary.ParentId = entityResult.ObjectId;
                    boundary.Length = area;
                    boundary.Width = 0.0;
                    boundary.Height = area;
                    boundary.Depth = perimeter;
                    boundary.Elevation = sideLength;
                    boundary.StartPoint = new Point2d(sideStart.X, sideStart.Y);
                    boundary.EndPoint = new Point2d(sideEnd.X, sideEnd.Y);
                    // ComputeFrontage reads IsClosed to decide whether a section's length along
                    // the opposite side is added to its frontage.
                    boundary.IsClosed = hasOpposite;
                    boundary.Rotation = oppositeLength;
                    boundary.MinCorner = new Point2d(oppositeStart.X, oppositeStart.Y);
                    boundary.MaxCorner = new Point2d(oppositeEnd.X, oppositeEnd.Y);
                    boundary.Vertices = outline;
                    boundary.Loops = new List<List<Point2d>> { outline };
                    predio = boundary;
                    // Both branches format with the current culture, unlike the tables, which use
                    // the invariant culture.
                    message = hasOpposite ? string.Format("Predio matriz seleccionado. Área: {0:0.##} m². Perímetro: {1:0.##} m. Lado de orientación: {2:0.##} m. Lado manzana opuesta: {3:0.##} m.", area, perimeter, sideLength, oppositeLength) : string.Format("Predio matriz seleccionado. Área: {0:0.##} m². Perímetro: {1:0.##} m. Lado de orientación: {2:0.##} m.", (object)area, (object)perimeter, (object)sideLength);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception during prompts or database access ends up here as a false result
                // with the exception text appended. The lock and any open transaction are released
                // by their using blocks.
                message = "Error al seleccionar el lindero: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Cuts a street strip of the given width along a path the user draws or picks. It returns
        /// a Boundary whose Loops are the parcel pieces left outside the strip. The overlap between
        /// strip and parcel is drawn grey and hatched on CYLAVEL_SECTOR_RESIDUAL, and the remaining
        /// pieces are drawn cyan on CYLAVEL_CALLE_VIAL. Earlier output on those layers and on the
        /// reference-side layer is erased first.
        /// </summary>
        public static bool DivideLotWithStreet(Boundary predio, double streetWidth, bool usePolyline, out Boundary predioConCalle, out string message)
        {
            predioConCalle = null;
            message = "";
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                message = "No hay documento activo.";
                return false;
            }
            // The width must be above 0.5 and at most 100 units: 0.5 itself is rejected, while 100
            // is accepted.
            if (streetWidth <= 0.5 || streetWidth > 100.0)
            {
                message = "El ancho de calle debe estar entre 0.5 y 100 metros.";
                return false;
            }
            Editor editor = doc.Editor;
            Database db = doc.Database;
            try
            {
                LabelTools.FocusAutoCad();
                using (doc.LockDocument())
                {
                    LayoutManager layoutManager = LayoutManager.Current;
                    if (!layoutManager.CurrentLayout.Equals("Model", StringComparison.OrdinalIgnoreCase))
                    {
                        layoutManager.CurrentLayout = "Model";
                    }
                    List<Vector2> axis = new List<Vector2>();
                    PromptPointResult startResult = null;
                    // The point prompt is shown only in drawn-path mode. With usePolyline, the
                    // user instead picks an existing polyline whose vertices become the axis.
                    if (!usePolyline)
                    {
                        PromptPointOptions startOptions = new PromptPointOptions(string.Format("Especifique el punto de inicio de la calle interna (ancho: {0:0.##} m). Pulse ESCAPE para cancelar: ", streetWidth));
                        startResult = editor.GetPoint(startOptions);
                    }
                    if (usePolyline)
                    {
                        PromptEntityOptions entityOptions = new PromptEntityOptions("Seleccione la polilínea de la calle:");
                        entityOptions.SetRejectMessage("Solo se acepta la entidad de tipo polilínea / calle.");
                        entityOptions.AddAllowedClass(typeof(Polyline), true);
                        PromptEntityResult entityResult = editor.GetEntity(entityOptions);
                        if (entityResult.Status != PromptStatus.OK)
                        {
                            message = "Selección de referencia cancelada.";
                            return false;
                        }
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            Polyline axisPolyline = tr.GetObject(entityResult.ObjectId, OpenMode.ForRead) as Polyline;
                            if (axisPolyline != null)
                            {
                                // Only the vertices are read. Bulges are ignored, and a closed
                                // polyline does not repeat its first point, so the axis is the
                                // open chain of vertices. AddDistinct drops consecutive repeats.
                                for (int i = 0; i < axisPolyline.NumberOfVertices; i++)
                                {
                                    Point2d vertex = axisPolyline.GetPoint2dAt(i);
                                    AddDistinct(axis, new Vector2(vertex.X, vertex.Y));
                                }
                            }
                            tr.Commit();
                        }
                    }
                    else if (startResult != null && startResult.Status == PromptStatus.OK)
                    {
                        axis.Add(new Vector2(startResult.Value.X, startResult.Value.Y));
                        PromptPointResult nextResult;
                        // Each further point is prompted with a rubber band from the last one. The
                        // loop stops at the first result that is not OK.
                        while (true)
                        {
                            PromptPointOptions nextOptions = new PromptPointOptions("Especifique el siguiente punto de la calle (pulse ENTER para terminar de seleccionar vértices):")
                            {
                                BasePoint = new Point3d(axis[axis.Count - 1].X, axis[axis.Count - 1].Y, 0.0),
                                UseBasePoint = true,
                                UseDashedLine = true,
                                AllowNone = true
                            };
                            nextResult = editor.GetPoint(nextOptions);
                            if (nextResult.Status != PromptStatus.OK)
                            {
                                break;
                            }
                            AddDistinct(axis, new Vector2(nextResult.Value.X, nextResult.Value.Y));
                        }
                        // Enter gives PromptStatus.None and finishes normally. Escape or any other
                        // status fails, as do fewer than two distinct points. For example, picking
                        // A, then B, then Enter gives a two-point axis, while picking A and then
                        // Escape fails.
                        if (nextResult.Status != PromptStatus.None || axis.Count < 2)
                        {
                            message = "Se requieren al menos dos puntos para definir la calle.";
                            return false;
                        }
                    }
                    else
                    {
                        message = "Se requieren al menos dos puntos para definir la calle.";
                        return false;
                    }
                    if (axis.Count < 2)
                    {
                        message = "Se requieren al menos dos puntos para definir la calle.";
                        return false;
                    }
                    // Both ends are pushed 1 unit outward along their end segments, so a path that
                    // ends exactly on the parcel edge still crosses it fully. Example: the axis
                    // (0,0)→(10,0) becomes (-1,0)→(11,0).
                    Vector2 startDirection = (axis[1] - axis[0]).Normalized();
                    Vector2 endDirection = (axis[axis.Count - 1] - axis[axis.Count - 2]).Normalized();
                    axis[0] = axis[0] - startDirection * 1.0;
                    axis[axis.Count - 1] = axis[axis.Count - 1] + endDirection * 1.0;
                    // BufferPolyline returns the left offsets followed by the right offsets in
                    // reverse: 2n points for an n-point axis, forming a closed strip that extends
                    // half the width on each side.
                    List<Vector2> street = BufferPolyline(axis, streetWidth * 0.5);
                    if (street.Count < 4)
                    {
                        message = "No se pudo generar una calle válida.";
                        return false;
                    }
                    List<List<Point2d>> residualLoops = new List<List<Point2d>>();
                    double streetArea = 0.0;
                    double residualArea = 0.0;
                    double residualPerimeter = 0.0;
                    // The parent's id is kept through later steps: ParentId when set, otherwise
                    // EntityId.
                    ObjectId lotId = predio.ParentId.IsNull ? predio.EntityId : predio.ParentId;
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // Earlier street output and reference lines are erased inside this same
                        // transaction. An early return below that skips Commit therefore leaves
                        // them in place, because a disposed uncommitted transaction is rolled
                        // back.
                        EraseLayerEntities(db, tr, "CYLAVEL_SECTOR_RESIDUAL");
                        EraseLayerEntities(db, tr, "CYLAVEL_CALLE_VIAL");
                        EraseLayerEntities(db, tr, "CYLAVEL_LADO_REF_LD");
                        EnsureLayer(db, tr, "CYLAVEL_SECTOR_RESIDUAL", 8);
                        EnsureLayer(db, tr, "CYLAVEL_CALLE_VIAL", 4);
                        BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                        // The outer and street polylines are temporary. They are never added to
                        // the database, serve only as input to Region.CreateFromCurves, and are
                        // disposed afterwards.
                        Polyline outer = new Polyline(predio.Vertices.Count)
                        {
                            Closed = true
                        };
                        for (int i = 0; i < predio.Vertices.Count; i++)
                        {
                            outer.AddVertexAt(i, predio.Vertices[i], 0.0, 0.0, 0.0);
                        }
                        Polyline streetPolyline = new Polyline(street.Count)
                        {
                            Closed = true
                        };
                        for (int k = 0; k < street.Count; k++)
                        {
                            streetPolyline.AddVertexAt(k, new Point2d(street[k].X, street[k].Y), 0.0, 0.0, 0.0);
                        }
                        using (DBObjectCollection outerCurves = new DBObjectCollection { outer })
                        using (DBObjectCollection streetCurves = new DBObjectCollection { streetPolyline })
                        using (DBObjectCollection outerRegions = Region.CreateFromCurves(outerCurves))
                        using (DBObjectCollection streetRegions = Region.CreateFromCurves(streetCurves))
                        {
                            // If either outline yields no region, the call returns without
                            // committing, so nothing is erased or drawn.
                            if (outerRegions.Count == 0 || streetRegions.Count == 0)
                            {
                                message = "No se pudo crear la región polígono.";
                                return false;
                            }
                            // Only the first region of each collection is used.
                            Region lotRegion = (Region)outerRegions[0];
                            Region streetRegion = (Region)streetRegions[0];
                            // BooleanOperation changes the region it is called on and empties the
                            // region passed in. The overlap is therefore computed on a clone of
                            // the lot with a clone of the street, leaving both originals whole for
                            // the subtraction below.
                            using (Region intersection = (Region)lotRegion.Clone())
                            {
                                intersection.BooleanOperation(BooleanOperationType.BoolIntersect, (Region)streetRegion.Clone());
                                // streetArea is the part of the strip inside the parcel, not the
                                // whole strip. It becomes the Width slot of the result.
                                streetArea = intersection.Area;
                                // Each overlap piece is drawn grey (ACI 8) on
                                // CYLAVEL_SECTOR_RESIDUAL and gets an ANSI31 hatch at scale 1.5.
                                foreach (Polyline piece in RegionToPolylines(intersection))
                                {
                                    piece.Layer = "CYLAVEL_SECTOR_RESIDUAL";
                                    piece.ColorIndex = 8;
                                    ObjectId pieceId = modelSpace.AppendEntity(piece);
                                    tr.AddNewlyCreatedDBObject(piece, true);
                                    // Failures while creating the hatch are swallowed, leaving the
                                    // piece drawn without a hatch.
                                    try
                                    {
                                        Hatch hatch = new Hatch
                                        {
                                            Layer = "CYLAVEL_SECTOR_RESIDUAL",
                                            ColorIndex = 8,
                                            PatternScale = 1.5
                                        };
                                        hatch.SetHatchPattern(HatchPatternType.PreDefined, "ANSI31");
                                        // A Transparency built from a byte is an alpha value: 110
                                        // of 255 makes the pattern roughly 57% transparent.
                                        hatch.Transparency = new Transparency((byte)110);
                                        modelSpace.AppendEntity(hatch);
                                        tr.AddNewlyCreatedDBObject(hatch, true);
                                        // Associative and the loop are set only after the hatch is
                                        // in the database, because the loop refers to the piece by
                                        // its ObjectId.
                                        hatch.Associative = true;
                                        hatch.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { pieceId });
                                        hatch.EvaluateHatch(true);
                                    }
                                    catch
                                    {
                                    }
                                }
                                // The street region is consumed by this subtraction. What remains
                                // of lotRegion is the parcel outside the strip, possibly in
                                // several separate pieces.
                                lotRegion.BooleanOperation(BooleanOperationType.BoolSubtract, streetRegion);
                                foreach (Polyline piece in RegionToPolylines(lotRegion))
                                {
                                    // Pieces under 1 square unit are treated as slivers: they are
                                    // disposed, not drawn and not counted.
                                    if (piece.Area < 1.0)
                                    {
                                        piece.Dispose();
                                        continue;
                                    }
                                    List<Vector2> piecePoints = GetVertices(piece);
                                    if (piecePoints.Count < 3)
                                    {
                                        piece.Dispose();
                                        continue;
                                    }
                                    // Each kept piece is stored counterclockwise, like the outline
                                    // from DefineLotFromPolyline.
                                    if (SignedArea(piecePoints) < 0.0)
                                    {
                                        piecePoints.Reverse();
                                    }
                                    // residualArea and residualPerimeter are summed over all kept
                                    // pieces, and the perimeter counts each piece's full boundary.
                                    residualArea += Math.Abs(SignedArea(piecePoints));
                                    residualPerimeter += Perimeter(piecePoints);
                                    residualLoops.Add(piecePoints.Select(p => new Point2d(p.X, p.Y)).ToList());
                                    // Kept pieces are drawn cyan (ACI 4) on CYLAVEL_CALLE_VIAL,
                                    // and their point lists become the input loops for
                                    // SubdivideLot.
                                    piece.Layer = "CYLAVEL_CALLE_VIAL";
                                    piece.ColorIndex = 4;
                                    modelSpace.AppendEntity(piece);
                                    tr.AddNewlyCreatedDBObject(piece, true);
                                }
                                // lotRegion came from CreateFromCurves and was never added to the
                                // database, so it is disposed here together with the two temporary
                                // polylines.
                                lotRegion.Dispose();
                                outer.Dispose();
                                streetPolyline.Dispose();
                                // Committing inside the region using blocks makes the erasures and
                                // the new pieces permanent.
                                tr.Commit();
                                editor.Regen();
                            }
                        }
                    }
                    // The drawing changes above are already committed when this check runs. It
                    // fails when every piece was a sliver or the strip covered the whole parcel.
                    if (residualLoops.Count == 0 || residualArea < 1.0)
                    {
                        message = "El ancho de calle ingresado efectivamente corta la propiedad en su totalidad.";
                        return false;
                    }
                    // Result slots: Length keeps the parent's area, Width holds the street overlap
                    // area, Height the residual area and Depth the residual perimeter. Elevation,
                    // StartPoint, EndPoint and Vertices are copied from the input. IsClosed,
                    // MinCorner and MaxCorner are not copied. DrawPredioSummaryTable reads Width
                    // as the street area.
                    Boundary result = new Boundary();
                    result.EntityId = lotId;
                    result.ParentId = lotId;
                    result.Length = predio.Length;
                    result.Width = streetArea;
                    result.Height = residualArea;
                    result.Depth = residualPerimeter;
                    result.Elevation = predio.Elevation;
                    result.StartPoint = predio.StartPoint;
                    result.EndPoint = predio.EndPoint;
                    result.Vertices = predio.Vertices;
                    result.Loops = residualLoops;
                    predioConCalle = result;
                    // Placeholders: {0} is streetArea, {1} the piece count and {2} residualArea.
                    message = string.Format("Calle interna trazada. Área residual: {0:0.##} m2 en {1} polígono(s). Longitud de calle: {2:0.##} m.", (object)streetArea, (object)residualLoops.Count, (object)residualArea);
                    return true;
                }
            }
            catch (Exception ex)
            {
                message = "Error al generar la calle interna: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Cuts a straight street through the parcel at a chosen angle. The street runs parallel to
        /// the chosen direction and is placed across it so that the parcel areas on its two sides
        /// come out about equal. The pieces are then drawn and returned exactly as in
        /// DivideLotWithStreet.
        /// </summary>
        public static bool DivideLotByArea(Boundary predio, double streetWidth, out Boundary predioConCalle, out string message)
        {
            predioConCalle = null;
            message = "";
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                message = "No hay documento activo.";
                return false;
            }
            if (streetWidth <= 0.5 || streetWidth > 100.0)
            {
                message = "El ancho de calle debe estar entre 0.5 y 100 metros.";
                return false;
            }
            Editor editor = doc.Editor;
            Database db = doc.Database;
            try
            {
                LabelTools.FocusAutoCad();
                using (doc.LockDocument())
                {
                    LayoutManager layoutManager = LayoutManager.Current;
                    if (!layoutManager.CurrentLayout.Equals("Model", StringComparison.OrdinalIgnoreCase))
                    {
                        layoutManager.CurrentLayout = "Model";
                    }
                    // Works only from the stored outline (Vertices), not from Loops, so running it
                    // after an earlier street cut starts again from the full parent outline.
                    List<Vector2> points = predio.Vertices.Select(p => new Vector2(p.X, p.Y)).ToList();
                    if (points.Count < 3)
                    {
                        message = "Polígono matriz inválido.";
                        return false;
                    }
                    if (SignedArea(points) < 0.0)
                    {
                        points.Reverse();
                    }
                    // Enter (None) keeps the reference side's direction. A picked point starts a
                    // two-point direction. Escape or any other status fails.
                    PromptPointOptions angleOptions = new PromptPointOptions("Defina un punto para marcar el ángulo de la calle (Opcional pulse ESC):")
                    {
                        AllowNone = true
                    };
                    PromptPointResult angleResult = editor.GetPoint(angleOptions);
                    Vector2 direction;
                    if (angleResult.Status == PromptStatus.None)
                    {
                        Vector2 refStart = new Vector2(predio.StartPoint.X, predio.StartPoint.Y);
                        Vector2 refEnd = new Vector2(predio.EndPoint.X, predio.EndPoint.Y);
                        // Normalized returns (1,0) for a zero-length vector, so a Boundary without
                        // a reference side falls back to the X axis.
                        direction = (refEnd - refStart).Normalized();
                    }
                    else if (angleResult.Status == PromptStatus.OK)
                    {
                        PromptPointOptions directionOptions = new PromptPointOptions("Especifica punto de dirección del ángulo de corte:")
                        {
                            BasePoint = angleResult.Value,
                            UseBasePoint = true,
                            UseDashedLine = true
                        };
                        PromptPointResult directionResult = editor.GetPoint(directionOptions);
                        if (directionResult.Status != PromptStatus.OK)
                        {
                            // Cancelling the second pick fails the call.
                            message = "El ángulo no pudo ser determinado süb.";
                            return false;
                        }
                        Vector2 delta = new Vector2(directionResult.Value.X - angleResult.Value.X, directionResult.Value.Y - angleResult.Value.Y);
                        // Two points closer than 0.0001 units give no usable direction.
                        if (delta.Length < 0.0001)
                        {
                            message = "Puntos colineales.";
                            return false;
                        }
                        direction = delta.Normalized();
                    }
                    else
                    {
                        message = "El ángulo no pudo ser determinado süb.";
                        return false;
                    }
                    // normal is the direction turned 90° counterclockwise. Positions across the
                    // street are measured as dot products with normal, and positions along it as
                    // dot products with direction.
                    Vector2 normal = new Vector2(-direction.Y, direction.X);
                    double halfWidth = streetWidth * 0.5;
                    double minAcross = points.Min(p => p.Dot(normal));
                    double maxAcross = points.Max(p => p.Dot(normal));
                    double minAlong = points.Min(p => p.Dot(direction));
                    double maxAlong = points.Max(p => p.Dot(direction));
                    // The parcel must be wider across the street than the street width plus 1
                    // unit. Example: a street of width 8 needs a span across of more than 9, so a
                    // span of 8.5 fails.
                    if (maxAcross - minAcross <= streetWidth + 1.0)
                    {
                        message = string.Format("La propiedad no es lo suficientemente grande para crear una calle de {0:0.##}m en diagonal.", (object)streetWidth);
                        return false;
                    }
                    // The centre line is searched between the positions that keep the whole strip
                    // inside the parcel's extent across, with a further 0.05 margin. Example: a
                    // span of 0..40 with width 6 gives low 3.05 and high 36.95.
                    double low = minAcross + halfWidth + 0.05;
                    double high = maxAcross - halfWidth - 0.05;
                    double center = (low + high) * 0.5;
                    // Bisection on the centre: left is the parcel below centre−halfWidth, right
                    // the part above centre+halfWidth. When left is smaller the centre moves up,
                    // otherwise down, and 50 halvings shrink the interval to around 1e-14 of the
                    // span. For a 40-wide rectangle with street width 6 it settles at 20, leaving
                    // two strips 17 wide.
                    for (int i = 0; i < 50; i++)
                    {
                        center = (low + high) * 0.5;
                        List<Vector2> left = ClipByLine(points, normal, center - halfWidth, true);
                        List<Vector2> right = ClipByLine(points, normal, center + halfWidth, false);
                        double leftArea = Math.Abs(SignedArea(left));
                        double rightArea = Math.Abs(SignedArea(right));
                        if (leftArea < rightArea)
                        {
                            low = center;
                        }
                        else
                        {
                            high = center;
                        }
                    }
                    center = (low + high) * 0.5;
                    // The axis runs 2 units past the parcel's extent along the direction at both
                    // ends, so the strip crosses the whole parcel.
                    Vector2 axisStart = direction * (minAlong - 2.0) + normal * center;
                    Vector2 axisEnd = direction * (maxAlong + 2.0) + normal * center;
                    List<Vector2> street = BufferPolyline(new List<Vector2> { axisStart, axisEnd }, halfWidth);
                    List<List<Point2d>> residualLoops = new List<List<Point2d>>();
                    double streetArea = 0.0;
                    double residualArea = 0.0;
                    double residualPerimeter = 0.0;
                    // From here, the drawing, slicing and result building match
                    // DivideLotWithStreet step for step.
                    ObjectId lotId = predio.ParentId.IsNull ? predio.EntityId : predio.ParentId;
                    using (Transaction transaction = db.TransactionManager.StartTransaction())
                    {
                        EraseLayerEntities(db, transaction, "CYLAVEL_SECTOR_RESIDUAL");
                        EraseLayerEntities(db, transaction, "CYLAVEL_CALLE_VIAL");
                        EraseLayerEntities(db, transaction, "CYLAVEL_LADO_REF_LD");
                        EnsureLayer(db, transaction, "CYLAVEL_SECTOR_RESIDUAL", 8);
                        EnsureLayer(db, transaction, "CYLAVEL_CALLE_VIAL", 4);
                        BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                        Polyline outer = new Polyline(predio.Vertices.Count)
                        {
                            Closed = true
                        };
                        for (int j = 0; j < predio.Vertices.Count; j++)
                        {
                            outer.AddVertexAt(j, predio.Vertices[j], 0.0, 0.0, 0.0);
                        }
                        Polyline streetPolyline = new Polyline(street.Count)
                        {
                            Closed = true
                        };
                        for (int k = 0; k < street.Count; k++)
                        {
                            streetPolyline.AddVertexAt(k, new Point2d(street[k].X, street[k].Y), 0.0, 0.0, 0.0);
                        }
                        using (DBObjectCollection outerCurves = new DBObjectCollection { outer })
                        using (DBObjectCollection streetCurves = new DBObjectCollection { streetPolyline })
                        using (DBObjectCollection outerRegions = Region.CreateFromCurves(outerCurves))
                        using (DBObjectCollection streetRegions = Region.CreateFromCurves(streetCurves))
                        {
                            if (outerRegions.Count == 0 || streetRegions.Count == 0)
                            {
                                message = "No se pudo crear las regiones de la calle internas.";
                                return false;
                            }
                            Region lotRegion = (Region)outerRegions[0];
                            Region streetRegion = (Region)streetRegions[0];
                            using (Region intersection = (Region)lotRegion.Clone())
                            {
                                intersection.BooleanOperation(BooleanOperationType.BoolIntersect, (Region)streetRegion.Clone());
                                streetArea = intersection.Area;
                                foreach (Polyline piece in RegionToPolylines(intersection))
                                {
                                    piece.Layer = "CYLAVEL_SECTOR_RESIDUAL";
                                    piece.ColorIndex = 8;
                                    ObjectId pieceId = modelSpace.AppendEntity(piece);
                                    transaction.AddNewlyCreatedDBObject(piece, true);
                                    try
                                    {
                                        Hatch hatch = new Hatch
                                        {
                                            Layer = "CYLAVEL_SECTOR_RESIDUAL",
                                            ColorIndex = 8,
                                            PatternScale = 1.5
                                        };
                                        hatch.SetHatchPattern(HatchPatternType.PreDefined, "ANSI31");
                                        hatch.Transparency = new Transparency((byte)110);
                                        modelSpace.AppendEntity(hatch);
                                        transaction.AddNewlyCreatedDBObject(hatch, true);
                                        hatch.Associative = true;
                                        hatch.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { pieceId });
                                        hatch.EvaluateHatch(true);
                                    }
                                    catch
                                    {
                                    }
                                }
                                lotRegion.BooleanOperation(BooleanOperationType.BoolSubtract, streetRegion);
                                foreach (Polyline piece in RegionToPolylines(lotRegion))
                                {
                                    if (piece.Area < 1.0)
                                    {
                                        piece.Dispose();
                                        continue;
                                    }
                                    List<Vector2> piecePoints = GetVertices(piece);
                                    if (piecePoints.Count < 3)
                                    {
                                        piece.Dispose();
                                        continue;
                                    }
                                    if (SignedArea(piecePoints) < 0.0)
                                    {
                                        piecePoints.Reverse();
                                    }
                                    residualArea += Math.Abs(SignedArea(piecePoints));
                                    residualPerimeter += Perimeter(piecePoints);
                                    residualLoops.Add(piecePoints.Select(p => new Point2d(p.X, p.Y)).ToList());
                                    piece.Layer = "CYLAVEL_CALLE_VIAL";
                                    piece.ColorIndex = 4;
                                    modelSpace.AppendEntity(piece);
                                    transaction.AddNewlyCreatedDBObject(piece, true);
                                }
                                lotRegion.Dispose();
                                outer.Dispose();
                                streetPolyline.Dispose();
                                transaction.Commit();
                                editor.Regen();
                            }
                        }
                    }
                    if (residualLoops.Count == 0 || residualArea < 1.0)
                    {
                        message = "El ancho de calle ingresado efectivamente corta la propiedad en su totalidad.";
                        return false;
                    }
                    Boundary result = new Boundary();
                    result.EntityId = lotId;
                    result.ParentId = lotId;
                    result.Length = predio.Length;
                    result.Width = streetArea;
                    result.Height = residualArea;
                    result.Depth = residualPerimeter;
                    result.Elevation = predio.Elevation;
                    result.StartPoint = predio.StartPoint;
                    result.EndPoint = predio.EndPoint;
                    result.Vertices = predio.Vertices;
                    result.Loops = residualLoops;
                    predioConCalle = result;
                    // firstArea is the area of the first residual piece. It is shown together with
                    // the number of residual pieces and the total.
                    double firstArea = Math.Abs(SignedArea(residualLoops[0].Select(p => new Vector2(p.X, p.Y)).ToList()));
                    message = string.Format("Calle Diagonal Interna trazada. Área residual: {0:0.##} m2 en {1} poligonos. Áreas seccionadas: {2:0.##} m2.", firstArea, residualLoops.Count, residualArea);
                    return true;
                }
            }
            catch (Exception ex)
            {
                message = "Error al generar la calle diagonal: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds a closed strip outline around an open axis of at least two points. Each axis
        /// point is offset by halfWidth both ways along a normal, and the outline lists the left
        /// offsets in order followed by the right offsets backward.
        /// </summary>
        private static List<Vector2> BufferPolyline(List<Vector2> axis, double halfWidth)
        {
            int count = axis.Count;
            List<Vector2> leftSide = new List<Vector2>(count);
            List<Vector2> rightSide = new List<Vector2>(count);
            for (int i = 0; i < count; i++)
            {
                // factor stretches the offset at inner corners so the strip edges stay halfWidth
                // from both adjacent segments, like a miter. It stays 1 at the two ends.
                double factor = 1.0;
                Vector2 offsetDirection;
                if (i == 0)
                {
                    Vector2 first = (axis[1] - axis[0]).Normalized();
                    offsetDirection = new Vector2(-first.Y, first.X);
                }
                else if (i == count - 1)
                {
                    Vector2 last = (axis[count - 1] - axis[count - 2]).Normalized();
                    offsetDirection = new Vector2(-last.Y, last.X);
                }
                else
                {
                    // At an interior point the offset direction bisects the normals of the
                    // incoming and outgoing segments.
                    Vector2 incoming = (axis[i] - axis[i - 1]).Normalized();
                    Vector2 outgoing = (axis[i + 1] - axis[i]).Normalized();
                    Vector2 incomingNormal = new Vector2(-incoming.Y, incoming.X);
                    Vector2 outgoingNormal = new Vector2(-outgoing.Y, outgoing.X);
                    Vector2 bisector = incomingNormal + outgoingNormal;
                    // A zero bisector means the path doubles back on itself; the incoming normal
                    // is then used without stretching.
                    if (bisector.Length < 0.000001)
                    {
                        offsetDirection = incomingNormal;
                    }
                    else
                    {
                        offsetDirection = bisector.Normalized();
                        // The miter length is 1/cos of half the turn: for a 90° turn the cosine is
                        // about 0.707 and the factor about 1.414. The cosine is floored at 0.35
                        // and the factor capped at 2.5, which takes effect once the cosine drops
                        // below 0.4, so very sharp turns get a shorter corner than a true miter.
                        double cosine = Math.Max(0.35, offsetDirection.Dot(incomingNormal));
                        factor = Math.Min(2.5, 1.0 / cosine);
                    }
                }
                leftSide.Add(axis[i] + offsetDirection * (halfWidth * factor));
                rightSide.Add(axis[i] - offsetDirection * (halfWidth * factor));
            }
            // For the axis A,B the outline is A+n, B+n, B−n, A−n.
            List<Vector2> outline = new List<Vector2>(leftSide);
            for (int j = rightSide.Count - 1; j >= 0; j--)
            {
                outline.Add(rightSide[j]);
            }
            return outline;
        }

        /// <summary>
        /// Converts a region into closed, straight-edged polylines that are not in the database;
        /// the caller must append or dispose each one. Explode yields either sub-regions, which are
        /// handled recursively, or the boundary curves, which are chained end to end into loops.
        /// </summary>
        private static List<Polyline> RegionToPolylines(Region region)
        {
            List<Polyline> result = new List<Polyline>();
            using (DBObjectCollection parts = new DBObjectCollection())
            {
                region.Explode(parts);
                List<Region> subRegions = parts.OfType<Region>().ToList();
                if (subRegions.Count > 0)
                {
                    foreach (Region subRegion in subRegions)
                    {
                        result.AddRange(RegionToPolylines(subRegion));
                        subRegion.Dispose();
                    }
                    return result;
                }
                List<Curve> curves = parts.OfType<Curve>().ToList();
                if (curves.Count == 0)
                {
                    return result;
                }
                // Chaining starts from the first unused curve. It then repeatedly looks for an
                // unused curve whose start or end lies within 0.01 of the current tail and adds it
                // forward or reversed, until none matches. Each such chain becomes one loop.
                bool[] used = new bool[curves.Count];
                for (int i = 0; i < curves.Count; i++)
                {
                    if (used[i])
                    {
                        continue;
                    }
                    used[i] = true;
                    List<Vector2> loop = new List<Vector2>();
                    AppendCurvePoints(curves[i], false, loop);
                    Vector2 tail = new Vector2(curves[i].EndPoint.X, curves[i].EndPoint.Y);
                    bool found = true;
                    while (found)
                    {
                        found = false;
                        for (int j = 0; j < curves.Count; j++)
                        {
                            if (used[j])
                            {
                                continue;
                            }
                            Vector2 start = new Vector2(curves[j].StartPoint.X, curves[j].StartPoint.Y);
                            Vector2 end = new Vector2(curves[j].EndPoint.X, curves[j].EndPoint.Y);
                            if ((start - tail).Length < 0.01)
                            {
                                used[j] = true;
                                AppendCurvePoints(curves[j], false, loop);
                                tail = end;
                                found = true;
                                break;
                            }
                            // A curve met end-first is walked backward, so its start becomes the
                            // new tail.
                            if ((end - tail).Length < 0.01)
                            {
                                used[j] = true;
                                AppendCurvePoints(curves[j], true, loop);
                                tail = start;
                                found = true;
                                break;
                            }
                        }
                    }
                    // A chain that returns to its first point repeats that point at the end. The
                    // copy is dropped because the polyline is marked Closed.
                    if (loop.Count >= 2 && (loop[0] - loop[loop.Count - 1]).Length < 0.01)
                    {
                        loop.RemoveAt(loop.Count - 1);
                    }
                    // Chains with fewer than three points cannot form an area and are discarded.
                    if (loop.Count >= 3)
                    {
                        Polyline polyline = new Polyline(loop.Count)
                        {
                            Closed = true
                        };
                        for (int k = 0; k < loop.Count; k++)
                        {
                            polyline.AddVertexAt(k, new Point2d(loop[k].X, loop[k].Y), 0.0, 0.0, 0.0);
                        }
                        result.Add(polyline);
                    }
                }
                // The exploded curves are disposed once their points are copied; the returned
                // polylines hold only copied coordinates.
                foreach (object part in parts)
                {
                    ((DBObject)part).Dispose();
                }
                return result;
            }
        }

        /// <summary>
        /// Appends a curve's points to a loop in the requested direction. A Line adds its two ends;
        /// any other curve, such as an arc from a region boundary, is sampled at 17 evenly spaced
        /// parameters, ends included. AddDistinct drops a first point equal to the loop's current
        /// tail, so joined curves share their joint point once.
        /// </summary>
        private static void AppendCurvePoints(Curve curve, bool reversed, List<Vector2> points)
        {
            if (curve is Line line)
            {
                Vector2 first = (reversed ? new Vector2(line.EndPoint.X, line.EndPoint.Y) : new Vector2(line.StartPoint.X, line.StartPoint.Y));
                Vector2 second = (reversed ? new Vector2(line.StartPoint.X, line.StartPoint.Y) : new Vector2(line.EndPoint.X, line.EndPoint.Y));
                AddDistinct(points, first);
                AddDistinct(points, second);
                return;
            }
            int segments = 16;
            for (int i = 0; i <= segments; i++)
            {
                double t = (reversed ? (1.0 - (double)i / (double)segments) : ((double)i / (double)segments));
                double param = curve.StartParam + (curve.EndParam - curve.StartParam) * t;
                Point3d pointAtParameter = curve.GetPointAtParameter(param);
                AddDistinct(points, new Vector2(pointAtParameter.X, pointAtParameter.Y));
            }
        }

        /// <summary>
        /// Replaces the reference-side graphics: everything on CYLAVEL_LADO_REF_LD is erased, then
        /// the reference side is drawn in yellow (ACI 2). The opposite side is added in cyan (ACI
        /// 4) when both its ends are given. The method opens and commits its own transaction.
        /// </summary>
        private static void DrawReferenceLines(Database db, Vector2 start, Vector2 end, Vector2? oppositeStart = null, Vector2? oppositeEnd = null)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                EraseLayerEntities(db, tr, "CYLAVEL_LADO_REF_LD");
                EnsureLayer(db, tr, "CYLAVEL_LADO_REF_LD", 2);
                BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                Line referenceLine = new Line(new Point3d(start.X, start.Y, 0.0), new Point3d(end.X, end.Y, 0.0))
                {
                    Layer = "CYLAVEL_LADO_REF_LD",
                    ColorIndex = 2
                };
                modelSpace.AppendEntity(referenceLine);
                tr.AddNewlyCreatedDBObject(referenceLine, true);
                if (oppositeStart.HasValue && oppositeEnd.HasValue)
                {
                    Line oppositeLine = new Line(new Point3d(oppositeStart.Value.X, oppositeStart.Value.Y, 0.0), new Point3d(oppositeEnd.Value.X, oppositeEnd.Value.Y, 0.0))
                    {
                        Layer = "CYLAVEL_LADO_REF_LD",
                        ColorIndex = 4
                    };
                    modelSpace.AppendEntity(oppositeLine);
                    tr.AddNewlyCreatedDBObject(oppositeLine, true);
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Frontage of a section: the length of its edges lying on the reference side, plus the
        /// length of its edges on the opposite side when the parent has one (IsClosed). Example: a
        /// section touching 12 units of the reference side and 11 of the opposite side gets 23.
        /// </summary>
        private static double ComputeFrontage(List<Vector2> polygon, Boundary predio, Vector2 start, Vector2 end)
        {
            double frontage = SideLengthOnLine(polygon, start, end);
            if (!predio.IsClosed)
            {
                return frontage;
            }
            double opposite = SideLengthOnLine(polygon, new Vector2(predio.MinCorner.X, predio.MinCorner.Y), new Vector2(predio.MaxCorner.X, predio.MaxCorner.Y));
            return frontage + opposite;
        }

        /// <summary>
        /// Cuts the parcel (its Loops if present, otherwise its outline) into sections, one per
        /// item in order. Each section is drawn as a closed polyline with a label, an optional
        /// hatch and optional edge lengths. The method returns a LayoutNode whose Children are the
        /// Annotation records. items needs at least two entries, and the last one takes whatever is
        /// left when it is reached.
        /// </summary>
        public static bool SubdivideLot(Boundary predio, List<LabelBox> items, LayerOptions options, out LayoutNode resultado, out string message, bool keepLayout = false)
        {
            resultado = null;
            message = "";
            if (items == null || items.Count < 2)
            {
                message = "Todas las calles intermedias son obligatorias.";
                return false;
            }
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                message = "No hay documento activo.";
                return false;
            }
            Editor editor = doc.Editor;
            Database db = doc.Database;
            ConfigLotizarDividir config = LotSplitHelper.LoadConfig();
            try
            {
                LabelTools.FocusAutoCad();
                // The VinculoNorteGrilla scope and the document lock both last for the whole
                // operation. The using blocks release them even when an exception is thrown.
                using (VinculoNorteGrilla.SuspenderTemporalmente())
                using (doc.LockDocument())
                {
                    // keepLayout skips the switch to Model, but all entities below still go to
                    // model space.
                    if (!keepLayout)
                    {
                        LayoutManager layoutManager = LayoutManager.Current;
                        if (!layoutManager.CurrentLayout.Equals("Model", StringComparison.OrdinalIgnoreCase))
                        {
                            layoutManager.CurrentLayout = "Model";
                        }
                    }
                    List<List<Vector2>> polygons = new List<List<Vector2>>();
                    // Loops come from a street cut. Each loop with at least three points is made
                    // counterclockwise and processed in order. Without loops, the outline alone is
                    // used.
                    if (predio.Loops != null && predio.Loops.Count > 0)
                    {
                        foreach (List<Point2d> loop in predio.Loops)
                        {
                            List<Vector2> loopPoints = loop.Select(p => new Vector2(p.X, p.Y)).ToList();
                            if (loopPoints.Count >= 3)
                            {
                                if (SignedArea(loopPoints) < 0.0)
                                {
                                    loopPoints.Reverse();
                                }
                                polygons.Add(loopPoints);
                            }
                        }
                    }
                    else
                    {
                        List<Vector2> outline = predio.Vertices.Select(p => new Vector2(p.X, p.Y)).ToList();
                        if (outline.Count >= 3)
                        {
                            if (SignedArea(outline) < 0.0)
                            {
                                outline.Reverse();
                            }
                            polygons.Add(outline);
                        }
                    }
                    if (polygons.Count == 0)
                    {
                        message = "El polígono matriz no es válido.";
                        return false;
                    }
                    // totalArea covers only the polygons being divided. After a street cut, the
                    // percentages below are therefore relative to the land outside the street.
                    double totalArea = polygons.Sum(p => Math.Abs(SignedArea(p)));
                    double totalPerimeter = polygons.Sum(p => Perimeter(p));
                    // The reference side, read from StartPoint and EndPoint as
                    // DefineLotFromPolyline set them, gives the along direction and its left
                    // normal.
                    Vector2 refStart = new Vector2(predio.StartPoint.X, predio.StartPoint.Y);
                    Vector2 refEnd = new Vector2(predio.EndPoint.X, predio.EndPoint.Y);
                    Vector2 refVector = refEnd - refStart;
                    double refLength = refVector.Length;
                    Vector2 direction = refVector.Normalized();
                    Vector2 normal = new Vector2(-direction.Y, direction.X);
                    // A Target equal to Warning or Info selects percentage/step mode; any other
                    // value selects area mode.
                    LogLevel mode = options.Target;
                    bool byPercent = mode == LogLevel.Warning || mode == LogLevel.Info;
                    List<(List<Vector2> Points, string Name, double Frontage)> sections = new List<(List<Vector2> Points, string Name, double Frontage)>();
                    if (!byPercent)
                    {
                        // In area mode, Left of each item except the last is that item's target
                        // area. The last item takes the remainder, so its Left is not counted. The
                        // sum may exceed the total by at most 0.15. Example: targets of 300 and
                        // 300 plus a last item on a parcel of 550 fail.
                        double requested = 0.0;
                        for (int i = 0; i < items.Count - 1; i++)
                        {
                            requested += Math.Max(0.0, items[i].Left);
                        }
                        if (requested > totalArea + 0.15)
                        {
                            message = string.Format("Las calles intermedias miden un total de {0:0.##} metros y la propiedad tiene un ancho de {1:0.##} metros.", (object)requested, (object)totalArea);
                            return false;
                        }
                        // Area cuts are lines across splitDirection: with IsVisible they run
                        // parallel to the reference side, otherwise perpendicular to it. Each lot
                        // is taken from the end of the current polygon with the smallest
                        // projection on splitDirection.
                        Vector2 splitDirection = (options.IsVisible ? normal : direction);
                        int polygonIndex = 0;
                        List<Vector2> current = new List<Vector2>(polygons[0]);
                        int itemIndex = 0;
                        // State: current is the polygon still to be cut, polygonIndex is its loop
                        // and itemIndex is the next item. The loop ends when either items or
                        // polygons run out, so leftover items are dropped once the loops are used
                        // up.
                        while (itemIndex < items.Count && polygonIndex < polygons.Count)
                        {
                            double currentArea = Math.Abs(SignedArea(current));
                            // A remnant under 0.05 square units is skipped by moving to the next
                            // loop, without consuming an item.
                            if (currentArea < 0.05)
                            {
                                polygonIndex++;
                                if (polygonIndex < polygons.Count)
                                {
                                    current = new List<Vector2>(polygons[polygonIndex]);
                                }
                                continue;
                            }
                            // The last item takes the current remnant, and each later loop with
                            // more than 0.05 area becomes an extra section named after that item.
                            // Example: a last item "L5" cut from the second loop, with two more
                            // loops left, gives "L5", "L5-teo3" and "L5-teo4"; the number is the
                            // loop's one-based position.
                            if (itemIndex == items.Count - 1)
                            {
                                sections.Add((new List<Vector2>(current), items[itemIndex].Title, ComputeFrontage(current, predio, refStart, refEnd)));
                                polygonIndex++;
                                for (; polygonIndex < polygons.Count; polygonIndex++)
                                {
                                    List<Vector2> remaining = polygons[polygonIndex];
                                    if (Math.Abs(SignedArea(remaining)) > 0.05)
                                    {
                                        string name = string.Format("{0}-teo{1}", (object)items[itemIndex].Title, (object)(polygonIndex + 1));
                                        sections.Add((new List<Vector2>(remaining), name, ComputeFrontage(remaining, predio, refStart, refEnd)));
                                    }
                                }
                                break;
                            }
                            // Targets below 0.05 are raised to 0.05.
                            double targetArea = Math.Max(0.05, items[itemIndex].Left);
                            // If the target reaches the remnant's area (within 0.05), the whole
                            // remnant becomes this item and cutting moves on to the next loop.
                            if (targetArea >= currentArea - 0.05)
                            {
                                sections.Add((new List<Vector2>(current), items[itemIndex].Title, ComputeFrontage(current, predio, refStart, refEnd)));
                                itemIndex++;
                                polygonIndex++;
                                if (polygonIndex < polygons.Count)
                                {
                                    current = new List<Vector2>(polygons[polygonIndex]);
                                }
                                continue;
                            }
                            // SplitByArea returns a slice of the target area from the low end,
                            // together with the rest.
                            var (part, rest) = SplitByArea(current, splitDirection, targetArea);
                            double restArea = Math.Abs(SignedArea(rest));
                            // When another loop follows and the rest would be under 12% of the
                            // target, the whole remnant goes to this item instead of leaving a
                            // sliver. Example: a target of 200 that would leave 20 (under 24)
                            // takes all 220. On the last loop the cut is made anyway.
                            if (polygonIndex < polygons.Count - 1 && restArea < targetArea * 0.12)
                            {
                                sections.Add((new List<Vector2>(current), items[itemIndex].Title, ComputeFrontage(current, predio, refStart, refEnd)));
                                itemIndex++;
                                polygonIndex++;
                                current = new List<Vector2>(polygons[polygonIndex]);
                                continue;
                            }
                            // A slice with fewer than three points adds no section, yet the item
                            // is still consumed.
                            if (part.Count >= 3)
                            {
                                sections.Add((part, items[itemIndex].Title, ComputeFrontage(part, predio, refStart, refEnd)));
                            }
                            current = rest;
                            itemIndex++;
                        }
                    }
                    else
                    {
                        // Percentage/step mode always cuts perpendicular to the reference side,
                        // moving along its direction from the current polygon's low end.
                        int polygonIndex = 0;
                        List<Vector2> current = new List<Vector2>(polygons[0]);
                        double minAlong = current.Min(p => p.Dot(direction));
                        double maxAlong = current.Max(p => p.Dot(direction));
                        // currentOffset is an absolute position along direction. Each item moves
                        // it forward by its step and cuts there, so the cuts land at minAlong +
                        // step1, then + step2, and so on, each measured from the previous cut.
                        double currentOffset = minAlong;
                        int itemIndex = 0;
                        while (itemIndex < items.Count && polygonIndex < polygons.Count)
                        {
                            if (Math.Abs(SignedArea(current)) < 0.05)
                            {
                                polygonIndex++;
                                if (polygonIndex < polygons.Count)
                                {
                                    current = new List<Vector2>(polygons[polygonIndex]);
                                    minAlong = current.Min(p => p.Dot(direction));
                                    maxAlong = current.Max(p => p.Dot(direction));
                                    currentOffset = minAlong;
                                }
                                continue;
                            }
                            if (itemIndex == items.Count - 1)
                            {
                                sections.Add((new List<Vector2>(current), items[itemIndex].Title, ComputeFrontage(current, predio, refStart, refEnd)));
                                polygonIndex++;
                                for (; polygonIndex < polygons.Count; polygonIndex++)
                                {
                                    List<Vector2> remaining = polygons[polygonIndex];
                                    if (Math.Abs(SignedArea(remaining)) > 0.05)
                                    {
                                        sections.Add((new List<Vector2>(remaining), string.Format("{0}-teo{1}", (object)items[itemIndex].Title, (object)(polygonIndex + 1)), ComputeFrontage(remaining, predio, refStart, refEnd)));
                                    }
                                }
                                break;
                            }
                            // A Top above 0.01 is a fixed step length; otherwise Right is a
                            // percentage of the polygon's extent along the direction. Example: an
                            // extent of 60 with Right 25 gives a step of 15. minAlong and maxAlong
                            // are not recomputed after cuts, so percentages refer to the loop's
                            // original extent.
                            double step = ((items[itemIndex].Top > 0.01) ? items[itemIndex].Top : ((maxAlong - minAlong) * (items[itemIndex].Right / 100.0)));
                            currentOffset += step;
                            // A step that reaches within 0.05 of the far end gives the whole
                            // remnant to this item. Cutting then moves to the next loop and
                            // restarts the offset at its low end.
                            if (currentOffset >= maxAlong - 0.05)
                            {
                                sections.Add((new List<Vector2>(current), items[itemIndex].Title, ComputeFrontage(current, predio, refStart, refEnd)));
                                itemIndex++;
                                polygonIndex++;
                                if (polygonIndex < polygons.Count)
                                {
                                    current = new List<Vector2>(polygons[polygonIndex]);
                                    minAlong = current.Min(p => p.Dot(direction));
                                    maxAlong = current.Max(p => p.Dot(direction));
                                    currentOffset = minAlong;
                                }
                                continue;
                            }
                            // left is the part up to the cut and right the part beyond it; right
                            // becomes the next remnant.
                            List<Vector2> left = ClipByLine(current, direction, currentOffset, true);
                            List<Vector2> right = ClipByLine(current, direction, currentOffset, false);
                            // A slice under 0.01 square units or with fewer than three points is
                            // not recorded, but the item is still consumed.
                            if (left.Count >= 3 && Math.Abs(SignedArea(left)) > 0.01)
                            {
                                sections.Add((left, items[itemIndex].Title, ComputeFrontage(left, predio, refStart, refEnd)));
                            }
                            current = right;
                            itemIndex++;
                        }
                    }
                    // Fewer than two sections returns false before anything is erased or drawn.
                    if (sections.Count < 2)
                    {
                        message = "No se pudieron generar secciones internas válidas.";
                        return false;
                    }
                    // Paper sizes in millimetres are turned into drawing units through the
                    // reference scale. EscalaReferencia 500 gives a scale of 0.5, so a 3 mm label
                    // is 1.5 units high. Each result has a floor (0.2, 0.18, 0.15) below which the
                    // size never falls.
                    double scale = Math.Max(0.05, config.EscalaReferencia / 1000.0);
                    double labelHeight = Math.Max(0.2, config.AlturaRotuloMm * scale);
                    double distanceHeight = Math.Max(0.18, config.AlturaDistanciaMm * scale);
                    double distanceOffset = Math.Max(0.15, config.OffsetDistanciaMm * scale);
                    // Number format with DecimalesDistancia decimal places; for example, 2 gives
                    // "0.00".
                    string numberFormat = "0." + new string('0', config.DecimalesDistancia);
                    string distanceSuffix = config.SufijoDistancias ?? "m";
                    List<Annotation> lots = new List<Annotation>();
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // All earlier sublot output is erased, including vertex labels, tables and
                        // reference lines. EnsureLayer only creates missing layers, so the colors
                        // of existing layers are not changed.
                        EraseLayerEntities(db, tr, "CYLAVEL_SUBLOTES");
                        EraseLayerEntities(db, tr, "CYLAVEL_SUBLOTES_TEXTO");
                        EraseLayerEntities(db, tr, "CYLAVEL_DISTANCIAS_LD");
                        EraseLayerEntities(db, tr, "CYLAVEL_VERTICES_LD");
                        EraseLayerEntities(db, tr, "CYLAVEL_TABLAS_LD");
                        EraseLayerEntities(db, tr, "CYLAVEL_LADO_REF_LD");
                        EnsureLayer(db, tr, "CYLAVEL_SUBLOTES", config.ColorSubloteBorde);
                        EnsureLayer(db, tr, "CYLAVEL_SUBLOTES_TEXTO", config.ColorRotulo);
                        EnsureLayer(db, tr, "CYLAVEL_DISTANCIAS_LD", config.ColorDistancias);
                        EnsureLayer(db, tr, "CYLAVEL_PREDIO_MATRIZ", config.ColorPredioMatriz);
                        LotSplitHelper.CreateTextStyles(db, tr, config);
                        TextStyleTable textStyles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                        // A configured text style missing from the drawing falls back to the
                        // drawing's current style.
                        ObjectId labelStyleId = (textStyles.Has(config.EstiloTextoRotulo) ? textStyles[config.EstiloTextoRotulo] : db.Textstyle);
                        ObjectId distanceStyleId = (textStyles.Has(config.EstiloTextoDistancias) ? textStyles[config.EstiloTextoDistancias] : db.Textstyle);
                        BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                        // The parent entity is either moved onto the matrix layer and shown
                        // (IsPlottable) or hidden. ClearLotGraphics makes it visible again.
                        if (!predio.ParentId.IsNull && !predio.ParentId.IsErased)
                        {
                            Entity matrix = tr.GetObject(predio.ParentId, OpenMode.ForWrite) as Entity;
                            if (matrix != null)
                            {
                                if (options.IsPlottable)
                                {
                                    matrix.Visible = true;
                                    matrix.Layer = "CYLAVEL_PREDIO_MATRIZ";
                                    matrix.ColorIndex = (int)config.ColorPredioMatriz;
                                }
                                else
                                {
                                    matrix.Visible = false;
                                }
                            }
                        }
                        // One closed polyline is drawn per section. Its ObjectId is what later
                        // steps use to find the lot again.
                        for (int j = 0; j < sections.Count; j++)
                        {
                            var section = sections[j];
                            List<Vector2> sectionPoints = section.Points;
                            string sectionName = section.Name;
                            double frontage = section.Frontage;
                            // With alternating colors on, borders cycle through ACI 2 to 7:
                            // section 0 gets 2, section 5 gets 7 and section 6 gets 2 again.
                            short borderColor = (ai(config) ? ((short)(j % 6 + 2)) : config.ColorSubloteBorde);
                            // ConstantWidth is the configured millimetre thickness times the
                            // scale, or 0 for a thin line.
                            Polyline sublot = new Polyline(sectionPoints.Count)
                            {
                                Closed = true,
                                Layer = "CYLAVEL_SUBLOTES",
                                ColorIndex = (int)borderColor,
                                ConstantWidth = ((config.GrosorSubloteMm > 0.0) ? (config.GrosorSubloteMm * scale) : 0.0)
                            };
                            for (int k = 0; k < sectionPoints.Count; k++)
                            {
                                sublot.AddVertexAt(k, new Point2d(sectionPoints[k].X, sectionPoints[k].Y), 0.0, 0.0, 0.0);
                            }
                            ObjectId sublotId = modelSpace.AppendEntity(sublot);
                            tr.AddNewlyCreatedDBObject(sublot, true);
                            // The hatch needs the polyline's ObjectId, so it is added after the
                            // polyline is in the database.
                            if (config.AplicarHatchSublotes)
                            {
                                AddSublotHatch(db, tr, modelSpace, sublotId, config);
                            }
                            double area = Math.Abs(SignedArea(sectionPoints));
                            double perimeter = Perimeter(sectionPoints);
                            // Percentage of totalArea; for example, 250 of 1000 gives 25.
                            double percentage = area / totalArea * 100.0;
                            // Centroid falls back to an inner anchor when the true centroid lies
                            // outside a concave shape, so the label point stays inside the lot.
                            Vector2 textPoint = Centroid(sectionPoints);
                            // IsLocked selects the three-line label with area and perimeter;
                            // otherwise only the name is written.
                            ObjectId labelId = AddSublotLabel(modelSpace, tr, sectionPoints, textPoint, sectionName, area, perimeter, options.IsLocked, numberFormat, labelStyleId, labelHeight, distanceHeight, distanceOffset, config.ColorRotulo);
                            // IsFrozen adds a length label to every edge of at least 0.05 units,
                            // placed just inside the section.
                            if (options.IsFrozen)
                            {
                                // Sections from the cutting helpers are already counterclockwise;
                                // the reversal only guards other orders.
                                List<Vector2> ordered = new List<Vector2>(sectionPoints);
                                if (SignedArea(ordered) < 0.0)
                                {
                                    ordered.Reverse();
                                }
                                int count = ordered.Count;
                                // Text sits at the larger of the configured offset and 0.85 text
                                // heights from the edge.
                                double textOffset = Math.Max(distanceOffset, distanceHeight * 0.85);
                                for (int l = 0; l < count; l++)
                                {
                                    Vector2 segmentStart = ordered[l];
                                    Vector2 segmentEnd = ordered[(l + 1) % count];
                                    double segmentLength = (segmentEnd - segmentStart).Length;
                                    if (segmentLength < 0.05)
                                    {
                                        continue;
                                    }
                                    Vector2 middle = (segmentStart + segmentEnd) * 0.5;
                                    Vector2 segmentDirection = (segmentEnd - segmentStart).Normalized();
                                    Vector2 segmentNormal = new Vector2(-segmentDirection.Y, segmentDirection.X);
                                    // The edge normal is flipped to point toward the label point,
                                    // so the length text goes on the inner side of each edge.
                                    if (segmentNormal.Dot(textPoint - middle) < 0.0)
                                    {
                                        segmentNormal *= -1.0;
                                    }
                                    Vector2 position = middle + segmentNormal * textOffset;
                                    // Rotation is folded into (−90°, 90°] so the text never reads
                                    // upside down. Example: an edge running in −X has an angle of
                                    // 180°, which becomes 0°; an edge at −120° becomes 60°.
                                    double rotation = Math.Atan2(segmentDirection.Y, segmentDirection.X);
                                    if (rotation > 0.5 * Math.PI)
                                    {
                                        rotation -= Math.PI;
                                    }
                                    if (rotation <= -0.5 * Math.PI)
                                    {
                                        rotation += Math.PI;
                                    }
                                    // Lengths use the invariant culture, so the decimal separator
                                    // is always a point, followed by the suffix (default "m").
                                    string textString = segmentLength.ToString(numberFormat, CultureInfo.InvariantCulture) + distanceSuffix;
                                    DBText distanceText = new DBText
                                    {
                                        Position = new Point3d(position.X, position.Y, 0.0),
                                        HorizontalMode = TextHorizontalMode.TextCenter,
                                        VerticalMode = TextVerticalMode.TextVerticalMid,
                                        AlignmentPoint = new Point3d(position.X, position.Y, 0.0),
                                        Rotation = rotation,
                                        TextStyleId = distanceStyleId,
                                        Height = distanceHeight,
                                        TextString = textString
                                    };
                                    distanceText.Layer = "CYLAVEL_DISTANCIAS_LD";
                                    distanceText.ColorIndex = (int)config.ColorDistancias;
                                    modelSpace.AppendEntity(distanceText);
                                    tr.AddNewlyCreatedDBObject(distanceText, true);
                                }
                            }
                            // Annotation slots used by the other methods: Text is the name,
                            // OffsetX the frontage, OffsetY the area, Scale the perimeter and
                            // Height the percentage. TextStyleId holds the sublot polyline id and
                            // LayerId the label id.
                            Annotation lot = new Annotation();
                            lot.Text = sectionName;
                            lot.OffsetX = frontage;
                            lot.OffsetY = area;
                            lot.Scale = perimeter;
                            lot.Height = percentage;
                            lot.TextStyleId = sublotId;
                            lot.LayerId = labelId;
                            lots.Add(lot);
                        }
                        tr.Commit();
                    }
                    // Vertex labels are drawn only when both IsSelectable and MostrarVerticesAbc
                    // are on. They are drawn in their own transaction after the sublots are
                    // committed, and DrawVertexLabels reads the polylines back through each
                    // Annotation's TextStyleId.
                    if (options.IsSelectable && config.MostrarVerticesAbc)
                    {
                        List<Vector2> vertices = polygons.SelectMany(p => p).ToList();
                        DrawVertexLabels(db, lots, vertices, config);
                    }
                    editor.Regen();
                    // LayoutNode slots: MinX holds the parent's area slot, MinY its street area
                    // slot, MaxX the divided area, Padding the total perimeter, Spacing the
                    // reference side length and Children the lots.
                    LayoutNode node = new LayoutNode();
                    node.MinX = predio.Length;
                    node.MinY = predio.Width;
                    node.MaxX = totalArea;
                    node.Padding = totalPerimeter;
                    node.Spacing = refLength;
                    node.Children = lots;
                    resultado = node;
                    message = string.Format("Arreglo interno finalizado. Se crearon {0} sublotes dentro del polígono de {1:0.##} m².", (object)lots.Count, (object)totalArea);
                    return true;
                }
            }
            catch (Exception ex)
            {
                message = "Error al lotizar/dividir: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the config's AlternarColoresSublotes flag.
        /// </summary>
        private static bool ai(ConfigLotizarDividir config)
        {
            return config.AlternarColoresSublotes;
        }

        /// <summary>
        /// Writes one MText label at position and returns its id. The rotation follows the
        /// polygon's longest edge. The text height shrinks from maxHeight to fit the lot's extent
        /// along and across that edge, after space is reserved for the edge length labels.
        /// </summary>
        private static ObjectId AddSublotLabel(
          BlockTableRecord space,
          Transaction tr,
          List<Vector2> polygon,
          Vector2 position,
          string name,
          double area,
          double perimeter,
          bool showDetails,
          string numberFormat,
          ObjectId textStyleId,
          double maxHeight,
          double distanceHeight,
          double distanceOffset,
          short color)
        {
            double rotation = 0.0;
            double textHeight = maxHeight;
            string areaText = "AREA: " + area.ToString(numberFormat, CultureInfo.InvariantCulture) + "m2";
            string perimeterText = "PERIM: " + perimeter.ToString(numberFormat, CultureInfo.InvariantCulture) + "m";
            // maxChars is the longest line that will be written; detailed labels have three lines.
            int maxChars = (showDetails ? Math.Max(name.Length, Math.Max(areaText.Length, perimeterText.Length)) : Math.Max(1, name.Length));
            int lineCount = (showDetails ? 3 : 1);

            // Without a usable polygon, such as the empty list LabelSublots passes for a missing
            // polyline, the label stays horizontal at maxHeight.
            if (polygon != null && polygon.Count >= 3)
            {
                // The first longest edge wins ties.
                Vector2 longest = new Vector2(1.0, 0.0);
                double longestLength = 0.0;
                for (int i = 0; i < polygon.Count; i++)
                {
                    Vector2 start = polygon[i];
                    Vector2 end = polygon[(i + 1) % polygon.Count];
                    double length = (end - start).Length;
                    if (length > longestLength)
                    {
                        longestLength = length;
                        longest = (end - start).Normalized();
                    }
                }

                // The rotation is folded into (−90°, 90°] like the edge-length text, so the label
                // reads left to right.
                rotation = Math.Atan2(longest.Y, longest.X);
                if (rotation > Math.PI / 2.0)
                {
                    rotation -= Math.PI;
                }

                if (rotation <= -Math.PI / 2.0)
                {
                    rotation += Math.PI;
                }

                Vector2 axis = new Vector2(Math.Cos(rotation), Math.Sin(rotation));
                Vector2 across = new Vector2(-axis.Y, axis.X);

                // Extents of the polygon in the rotated frame, measured along the label axis and
                // across it.
                double minX = polygon.Min(p => p.Dot(axis));
                double maxX = polygon.Max(p => p.Dot(axis));
                double minY = polygon.Min(p => p.Dot(across));
                double maxY = polygon.Max(p => p.Dot(across));

                // Room is kept free on each side for an edge length label: its offset plus 0.9
                // text heights, doubled for both sides. Example: an offset of 0.5 and a height of
                // 0.5 reserve 2 × (0.5 + 0.45) = 1.9.
                double requiredMargin = 2.0 * (Math.Max(distanceOffset, distanceHeight * 0.85) + distanceHeight * 0.9);
                double blockWidth = Math.Max(1.0, maxX - minX - requiredMargin);
                double blockHeight = Math.Max(0.8, maxY - minY - requiredMargin);

                double maxHeightByWidth = blockWidth * 0.84 / Math.Max(4.0, (double)maxChars * 0.62);
                double maxHeightByHeight = blockHeight * 0.8 / ((lineCount == 3) ? 3.85 : 1.35);

                // The smaller limit wins, kept between 0.14 and maxHeight.
                textHeight = Utilities.Clamp(Math.Min(maxHeight, Math.Min(maxHeightByWidth, maxHeightByHeight)), 0.14, maxHeight);
            }

            // \C1; is the MText inline code that applies ACI color 1 to the text after it, and
            // each \P starts a new paragraph for the next line.
            string contents = (showDetails ? ("{\\C1;" + name + "\\P" + areaText + "\\P" + perimeterText) : ("{\\C1;" + name));

            // A Width of 0 means no wrapping, so lines break only at \P.
            MText mText = new MText
            {
                Location = new Point3d(position.X, position.Y, 0.0),
                Attachment = AttachmentPoint.MiddleCenter,
                Rotation = rotation,
                Width = 0.0,
                TextStyleId = textStyleId,
                TextHeight = textHeight,
                Contents = contents
            };
            mText.Layer = "CYLAVEL_SUBLOTES_TEXTO";
            mText.ColorIndex = (int)color;

            ObjectId result = space.AppendEntity(mText);
            tr.AddNewlyCreatedDBObject(mText, true);
            return result;
        }

        /// <summary>
        /// Writes vertex names and optional circle markers for each lot's polyline, and stores the
        /// names in order in that lot's Tags. Each label is placed near its vertex along the corner
        /// bisector, pushed clear of the two adjacent edges and of labels already placed. All
        /// earlier vertex labels are erased first.
        /// </summary>
        private static void DrawVertexLabels(Database db, List<Annotation> lots, List<Vector2> vertices, ConfigLotizarDividir config)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                EraseLayerEntities(db, tr, "CYLAVEL_VERTICES_LD");
                EnsureLayer(db, tr, "CYLAVEL_VERTICES_LD", config.ColorVertice);
                LotSplitHelper.CreateTextStyles(db, tr, config);
                TextStyleTable textStyles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                ObjectId styleId = (textStyles.Has(config.EstiloTextoVertices) ? textStyles[config.EstiloTextoVertices] : db.Textstyle);
                BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // Sizes follow the same millimetre-to-units scale as SubdivideLot, each with a
                // minimum.
                double scale = Math.Max(0.05, config.EscalaReferencia / 1000.0);
                double textHeight = Math.Max(0.22, config.AlturaVerticeMm * scale);
                double minOffset = Math.Max(0.22, config.OffsetVerticeMm * scale * 1.15);
                double markRadius = Math.Max(0.08, config.RadioMarcaVerticeMm * scale);
                // markerPoints and placed span all lots. A vertex shared by two lots therefore
                // gets one marker, and labels from different lots avoid each other.
                List<Vector2> markerPoints = new List<Vector2>();
                List<(Vector2 Center, double Width, double Height)> placed = new List<(Vector2 Center, double Width, double Height)>();
                foreach (Annotation lot in lots)
                {
                    // Tags are rebuilt on every call, so they match the latest labels.
                    lot.Tags.Clear();
                    if (lot.TextStyleId.IsNull || lot.TextStyleId.IsErased)
                    {
                        continue;
                    }
                    Polyline polyline = tr.GetObject(lot.TextStyleId, OpenMode.ForRead) as Polyline;
                    if (polyline == null)
                    {
                        continue;
                    }
                    List<Vector2> points = GetVertices(polyline);
                    int count = points.Count;
                    if (count < 3)
                    {
                        continue;
                    }
                    // Vertices are put in clockwise order, the same order the vertex tables use,
                    // so the names written here match the table rows for the same polyline.
                    // Numbering restarts for each lot.
                    if (SignedArea(points) > 0.0)
                    {
                        points.Reverse();
                    }
                    Vector2 center = Centroid(points);
                    for (int i = 0; i < count; i++)
                    {
                        Vector2 previous = points[(i - 1 + count) % count];
                        Vector2 vertex = points[i];
                        Vector2 next = points[(i + 1) % count];
                        string label = LabelForVertex(i, config);
                        lot.Tags.Add(label);
                        // A marker is skipped when another lot has already put one within 0.005
                        // units.
                        if (config.DibujarMarcaVertice && !markerPoints.Any(p => (p - vertex).Length < 0.005))
                        {
                            markerPoints.Add(vertex);
                            Circle marker = new Circle(new Point3d(vertex.X, vertex.Y, 0.0), Vector3d.ZAxis, markRadius)
                            {
                                Layer = "CYLAVEL_VERTICES_LD",
                                ColorIndex = (int)config.ColorMarcaVertice
                            };
                            modelSpace.AppendEntity(marker);
                            tr.AddNewlyCreatedDBObject(marker, true);
                        }
                        Vector2 toPrevious = previous - vertex;
                        Vector2 toNext = next - vertex;
                        double previousLength = toPrevious.Length;
                        double nextLength = toNext.Length;
                        Vector2 previousUnit = toPrevious.Normalized();
                        Vector2 nextUnit = toNext.Normalized();
                        // The sum of the unit vectors toward both neighbours bisects the corner.
                        // For a straight run it is near zero, and the direction toward the
                        // centroid is used instead. The result is then flipped if needed so it
                        // points toward the centroid.
                        Vector2 bisector = previousUnit + nextUnit;
                        bisector = ((bisector.Length < 0.0001) ? (center - vertex).Normalized() : bisector.Normalized());
                        if (bisector.Dot(center - vertex) < 0.0)
                        {
                            bisector *= -1.0;
                        }
                        // With VerticesAfueraDelLote set, the label goes out along the reversed
                        // bisector.
                        Vector2 outward = (config.VerticesAfueraDelLote ? (bisector * -1.0) : bisector);
                        // Label box estimate: width is 0.45 text heights per character plus 0.16,
                        // and height is 0.62 text heights. For "A" at height 1 that gives 0.61 by
                        // 0.62.
                        double labelWidth = textHeight * (0.45 * Math.Max(1.0, (double)label.Length) + 0.16);
                        double labelHeight = textHeight * 0.62;
                        double padding = textHeight * 0.34;
                        Vector2 previousNormal = new Vector2(-previousUnit.Y, previousUnit.X);
                        Vector2 nextNormal = new Vector2(-nextUnit.Y, nextUnit.X);
                        // Each extent is the box's size measured along the normal of one adjacent
                        // edge.
                        double previousExtent = labelWidth * Math.Abs(previousNormal.X) + labelHeight * Math.Abs(previousNormal.Y);
                        double nextExtent = labelWidth * Math.Abs(nextNormal.X) + labelHeight * Math.Abs(nextNormal.Y);
                        // A clearance is how far along outward the label must move for its box to
                        // clear that edge's line. Dividing by the cosine term grows it when
                        // outward runs nearly along the edge; the 0.3 floor caps that growth at
                        // about 3.3 times.
                        double previousClearance = (previousExtent + padding) / Math.Max(0.3, Math.Abs(outward.Dot(previousNormal)));
                        double nextClearance = (nextExtent + padding) / Math.Max(0.3, Math.Abs(outward.Dot(nextNormal)));
                        // radialClearance keeps the box off the marker circle: the marker radius
                        // plus 80% of the box diagonal plus a small gap.
                        double radialClearance = markRadius + Math.Sqrt(labelWidth * labelWidth + labelHeight * labelHeight) * 0.8 + textHeight * 0.22;
                        double distance = Math.Max(minOffset, Math.Max(radialClearance, Math.Max(previousClearance, nextClearance)));
                        // The distance is capped. Inside the lot, the cap is 36% of the shorter
                        // adjacent edge, but never less than radialClearance. Outside, it is 2.2
                        // minimum offsets or 1.9 radial clearances, whichever is larger.
                        if (!config.VerticesAfueraDelLote)
                        {
                            double insideLimit = Math.Max(radialClearance, Math.Min(previousLength, nextLength) * 0.36);
                            distance = Math.Min(distance, insideLimit);
                        }
                        else
                        {
                            double outsideLimit = Math.Max(minOffset * 2.2, radialClearance * 1.9);
                            distance = Math.Min(distance, outsideLimit);
                        }

                        // Overlap test against placed labels as axis-aligned boxes, ignoring
                        // rotation. Two boxes count as overlapping when both centre gaps are under
                        // 94% of their summed widths and heights.
                        bool IsOccupied(Vector2 candidate)
                        {
                            return placed.Any(c => Math.Abs(candidate.X - c.Center.X) < (labelWidth + c.Width) * 0.94 && Math.Abs(candidate.Y - c.Center.Y) < (labelHeight + c.Height) * 0.94);
                        }

                        Vector2 textPoint = vertex + outward * distance;
                        // On overlap, the code first tries the inward bisector at the capped
                        // inside distance, then up to four steps of 1.15 text heights further
                        // along outward. If every candidate is taken, the first position is kept.
                        if (IsOccupied(textPoint))
                        {
                            Vector2 alternative = vertex + bisector * Math.Min(Math.Max(minOffset, Math.Max(radialClearance, Math.Max(previousClearance, nextClearance))), Math.Max(radialClearance, Math.Min(previousLength, nextLength) * 0.36));
                            if (!IsOccupied(alternative))
                            {
                                textPoint = alternative;
                            }
                            else
                            {
                                for (int step = 1; step <= 4; step++)
                                {
                                    Vector2 candidate = vertex + outward * (distance + step * (textHeight * 1.15));
                                    if (!IsOccupied(candidate))
                                    {
                                        textPoint = candidate;
                                        break;
                                    }
                                }
                            }
                        }
                        // Every placed label is recorded, even one that overlaps a label already
                        // placed.
                        placed.Add((textPoint, labelWidth, labelHeight));
                        DBText vertexText = new DBText
                        {
                            Position = new Point3d(textPoint.X, textPoint.Y, 0.0),
                            HorizontalMode = TextHorizontalMode.TextCenter,
                            VerticalMode = TextVerticalMode.TextVerticalMid,
                            AlignmentPoint = new Point3d(textPoint.X, textPoint.Y, 0.0),
                            TextStyleId = styleId,
                            Height = textHeight,
                            TextString = label
                        };
                        vertexText.Layer = "CYLAVEL_VERTICES_LD";
                        vertexText.ColorIndex = (int)config.ColorVertice;
                        modelSpace.AppendEntity(vertexText);
                        tr.AddNewlyCreatedDBObject(vertexText, true);
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Renames the lots in order of their centroids' position along a reference path and
        /// redraws all sublot labels. The path is a polyline picked after Enter, or points drawn by
        /// the user. Lots come from the given list or, when it holds no valid ids, from every
        /// polyline on CYLAVEL_SUBLOTES. The lots list is cleared and refilled in the new order.
        /// </summary>
        public static bool LabelSublots(List<Annotation> lots, string prefix, bool useLetters, bool descending, bool showDetails, out string message)
        {
            message = "";
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                message = "No hay documento activo.";
                return false;
            }
            Editor editor = doc.Editor;
            Database db = doc.Database;
            ConfigLotizarDividir config = LotSplitHelper.LoadConfig();
            try
            {
                LabelTools.FocusAutoCad();
                using (doc.LockDocument())
                {
                    LayoutManager layoutManager = LayoutManager.Current;
                    if (!layoutManager.CurrentLayout.Equals("Model", StringComparison.OrdinalIgnoreCase))
                    {
                        layoutManager.CurrentLayout = "Model";
                    }
                    List<Vector2> luceroPoints = new List<Vector2>();
                    PromptPointOptions baseOptions = new PromptPointOptions("Punto base del Lucero — haz clic para re-dibujar (Enter para omitir):")
                    {
                        AllowNone = true
                    };
                    PromptPointResult baseResult = editor.GetPoint(baseOptions);
                    // Enter leads to picking an existing polyline whose vertices form the path; a
                    // point starts drawing one; any other result fails.
                    if (baseResult.Status == PromptStatus.None)
                    {
                        PromptEntityOptions entityOptions = new PromptEntityOptions("Seleccione el polígono matriz REAL para vincular el Lucero:");
                        entityOptions.SetRejectMessage("Solo se acepta la entidad de tipo polilínea / calle.");
                        entityOptions.AddAllowedClass(typeof(Polyline), true);
                        PromptEntityResult entityResult = editor.GetEntity(entityOptions);
                        if (entityResult.Status != PromptStatus.OK)
                        {
                            message = "Selección de referencia del lucero cancelada.";
                            return false;
                        }
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            Polyline reference = tr.GetObject(entityResult.ObjectId, OpenMode.ForRead) as Polyline;
                            if (reference != null)
                            {
                                for (int i = 0; i < reference.NumberOfVertices; i++)
                                {
                                    Point2d vertex = reference.GetPoint2dAt(i);
                                    AddDistinct(luceroPoints, new Vector2(vertex.X, vertex.Y));
                                }
                            }
                            tr.Commit();
                        }
                    }
                    else if (baseResult.Status == PromptStatus.OK)
                    {
                        luceroPoints.Add(new Vector2(baseResult.Value.X, baseResult.Value.Y));
                        PromptPointResult nextResult;
                        while (true)
                        {
                            PromptPointOptions nextOptions = new PromptPointOptions("Siguiente vértice (Enter o ESC para cerrar polígono origen):")
                            {
                                BasePoint = new Point3d(luceroPoints[luceroPoints.Count - 1].X, luceroPoints[luceroPoints.Count - 1].Y, 0.0),
                                UseBasePoint = true,
                                UseDashedLine = true,
                                AllowNone = true
                            };
                            nextResult = editor.GetPoint(nextOptions);
                            if (nextResult.Status != PromptStatus.OK)
                            {
                                break;
                            }
                            AddDistinct(luceroPoints, new Vector2(nextResult.Value.X, nextResult.Value.Y));
                        }
                        // As in DivideLotWithStreet, drawing ends normally only with Enter and
                        // needs at least two distinct points.
                        if (nextResult.Status != PromptStatus.None || luceroPoints.Count < 2)
                        {
                            message = "Selección de referencia del lucero cancelada.";
                            return false;
                        }
                    }
                    else
                    {
                        message = "Selección de referencia del lucero cancelada.";
                        return false;
                    }
                    if (luceroPoints.Count < 2)
                    {
                        message = "No se puede re-dibujar el lucero.";
                        return false;
                    }
                    // TextStyleId holds each sublot polyline's id, as set by SubdivideLot.
                    List<ObjectId> lotIds = lots.Where(m => !m.TextStyleId.IsNull && !m.TextStyleId.IsErased).Select(m => m.TextStyleId).ToList();
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                        // Fallback when no valid ids were passed: every non-erased Polyline on
                        // CYLAVEL_SUBLOTES in model space.
                        if (lotIds.Count == 0)
                        {
                            foreach (ObjectId id in modelSpace)
                            {
                                if (tr.GetObject(id, OpenMode.ForRead) is Polyline candidate && !candidate.IsErased && candidate.Layer.Equals("CYLAVEL_SUBLOTES", StringComparison.OrdinalIgnoreCase))
                                {
                                    lotIds.Add(id);
                                }
                            }
                        }
                        if (lotIds.Count == 0)
                        {
                            message = "No se encontraron lados registrados para editar.";
                            return false;
                        }
                        List<(ObjectId Id, double Station, Vector2 Center, double Area, double Perimeter)> entries = new List<(ObjectId Id, double Station, Vector2 Center, double Area, double Perimeter)>();
                        foreach (ObjectId id in lotIds)
                        {
                            if (tr.GetObject(id, OpenMode.ForRead) is Polyline lotPolyline && !lotPolyline.IsErased)
                            {
                                List<Vector2> lotPoints = GetVertices(lotPolyline);
                                if (lotPoints.Count >= 3)
                                {
                                    Vector2 center = Centroid(lotPoints);
                                    // The station is the centroid's distance along the path,
                                    // measured at the path point nearest to it; lots are sorted by
                                    // this value.
                                    double station = StationAlong(luceroPoints, center);
                                    entries.Add((id, station, center, Math.Abs(SignedArea(lotPoints)), Perimeter(lotPoints)));
                                }
                            }
                        }
                        // descending reverses the order. Ties keep their relative order because
                        // LINQ ordering is stable.
                        var ordered = (descending ? entries.OrderByDescending(e => e.Station).ToList() : entries.OrderBy(e => e.Station).ToList());
                        // All existing sublot labels are erased before the new ones are drawn.
                        EraseLayerEntities(db, tr, "CYLAVEL_SUBLOTES_TEXTO");
                        EnsureLayer(db, tr, "CYLAVEL_SUBLOTES_TEXTO", config.ColorRotulo);
                        LotSplitHelper.CreateTextStyles(db, tr, config);
                        TextStyleTable textStyles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                        ObjectId labelStyleId = textStyles.Has(config.EstiloTextoRotulo) ? textStyles[config.EstiloTextoRotulo] : db.Textstyle;
                        double scale = Math.Max(0.05, config.EscalaReferencia / 1000.0);
                        double labelHeight = Math.Max(0.2, config.AlturaRotuloMm * scale);
                        string numberFormat = "0." + new string('0', config.DecimalesDistancia);
                        // Names are the prefix plus a suffix. With no prefix and letters, the
                        // first lot is "SA" and the 27th "SAA"; with numbers, they are "S1" and
                        // "S27".
                        string namePrefix = (string.IsNullOrEmpty(prefix) ? "S" : prefix);
                        List<Annotation> renamed = new List<Annotation>();
                        for (int i = 0; i < ordered.Count; i++)
                        {
                            var entry = ordered[i];
                            string suffix = (useLetters ? IndexToLetters(i) : (i + 1).ToString(CultureInfo.InvariantCulture));
                            string name = namePrefix + suffix;
                            Polyline entryPolyline = tr.GetObject(entry.Id, OpenMode.ForRead) as Polyline;
                            List<Vector2> entryPoints = entryPolyline != null ? GetVertices(entryPolyline) : new List<Vector2>();
                            double distanceHeight = Math.Max(0.18, config.AlturaDistanciaMm * scale);
                            double distanceOffset = Math.Max(0.15, config.OffsetDistanciaMm * scale);
                            ObjectId labelId = AddSublotLabel(modelSpace, tr, entryPoints, entry.Center, name, entry.Area, entry.Perimeter, showDetails, numberFormat, labelStyleId, labelHeight, distanceHeight, distanceOffset, config.ColorRotulo);
                            // Frontage (OffsetX) and percentage (Height) are copied from the old
                            // record of the same polyline; lots found by the layer fallback get 0.
                            // Area and perimeter are recomputed, and Tags are not carried over.
                            Annotation previous = lots.FirstOrDefault(m => m.TextStyleId == entry.Id);
                            Annotation lot = new Annotation();
                            lot.Text = name;
                            lot.OffsetX = previous?.OffsetX ?? 0.0;
                            lot.OffsetY = entry.Area;
                            lot.Scale = entry.Perimeter;
                            lot.Height = previous?.Height ?? 0.0;
                            lot.TextStyleId = entry.Id;
                            lot.LayerId = labelId;
                            renamed.Add(lot);
                        }
                        // The caller's list is changed in place.
                        lots.Clear();
                        lots.AddRange(renamed);
                        tr.Commit();
                        editor.Regen();
                    }
                    string orderText = descending ? "por área descendente" : "según coordenadas de croquis";
                    message = string.Format("Ordenación y etiquetados finalizado. Se re-ordenaron {0} lotes ({1}).", (object)lots.Count, (object)orderText);
                    return true;
                }
            }
            catch (Exception ex)
            {
                message = "Error al ordenar y nombrar: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the distance along an open path to the path point nearest to point. Each
        /// segment's projection is clamped to its ends, the closest segment wins and ties keep the
        /// earlier one. Example: for the path (0,0)→(10,0)→(10,10) and point (12,4), the nearest
        /// point is (10,4) at distance 2, giving station 10 + 4 = 14. Zero-length segments are
        /// skipped, and a path under two points gives 0.
        /// </summary>
        private static double StationAlong(List<Vector2> line, Vector2 point)
        {
            double bestDistance = double.MaxValue;
            double station = 0.0;
            double travelled = 0.0;
            for (int i = 0; i < line.Count - 1; i++)
            {
                Vector2 start = line[i];
                Vector2 segment = line[i + 1] - start;
                double length = segment.Length;
                if (length < 1E-09)
                {
                    continue;
                }
                double t = Utilities.Clamp((point - start).Dot(segment) / (length * length), 0.0, 1.0);
                Vector2 projection = start + segment * t;
                double distance = (point - projection).Length;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    station = travelled + length * t;
                }
                travelled += length;
            }
            return station;
        }

        /// <summary>
        /// Builds one vertex table per polyline in model space, stacked downward from an origin:
        /// the parent outline (titled "lucero") if asked for, then each lot. With no ids at all, it
        /// asks the user to select closed polylines. The whole CYLAVEL_TABLAS_LD layer is erased
        /// first, including any summary table that DrawPredioSummaryTable drew there.
        /// </summary>
        public static bool DrawSublotAreaTable(List<Annotation> lots, string tableStyleName, out string message, Boundary predioMatriz = null, bool includeMatrix = true, Point3d? insertionPoint = null)
        {
            message = "";
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                message = "No hay documento activo.";
                return false;
            }

            Editor editor = doc.Editor;
            Database db = doc.Database;
            ConfigLotizarDividir cfg = LotSplitHelper.LoadConfig();

            try
            {
                LabelTools.FocusAutoCad();
                using (doc.LockDocument())
                {
                    Point3d origin;
                    // With an explicit insertion point the layout is left as it is, but the tables
                    // still go into model space.
                    if (!insertionPoint.HasValue)
                    {
                        LayoutManager lm = LayoutManager.Current;
                        if (!lm.CurrentLayout.Equals("Model", StringComparison.OrdinalIgnoreCase))
                        {
                            lm.CurrentLayout = "Model";
                        }
                    }

                    List<(ObjectId Id, string Text)> tablesToUpdate = new List<(ObjectId Id, string Text)>();

                    // The parent is listed first, using ParentId when it is set and not erased,
                    // otherwise EntityId.
                    if (includeMatrix && predioMatriz != null)
                    {
                        ObjectId lmId = !predioMatriz.ParentId.IsNull && !predioMatriz.ParentId.IsErased
                                      ? predioMatriz.ParentId
                                      : predioMatriz.EntityId;
                        if (!lmId.IsNull && !lmId.IsErased)
                        {
                            tablesToUpdate.Add((lmId, "lucero"));
                        }
                    }

                    // Añadir los polígonos de los lotes válidos
                    foreach (var lt in lots.Where(m => !m.TextStyleId.IsNull && !m.TextStyleId.IsErased))
                    {
                        tablesToUpdate.Add((lt.TextStyleId, lt.Text));
                    }

                    // The fallback selection accepts only LWPOLYLINE entities, that is,
                    // lightweight polylines.
                    if (tablesToUpdate.Count == 0)
                    {
                        SelectionFilter filter = new SelectionFilter(new TypedValue[]
                        {
                            new TypedValue(0, (object)"LWPOLYLINE")
                        });
                        PromptSelectionOptions selOpts = new PromptSelectionOptions
                        {
                            MessageForAdding = "Seleccione las polilíneas cerradas (lotes) a actualizar en la tabla:"
                        };
                        PromptSelectionResult selRes = editor.GetSelection(selOpts, filter);
                        if (selRes.Status != PromptStatus.OK || selRes.Value == null || selRes.Value.Count == 0)
                        {
                            message = "Operación cancelada.";
                            return false;
                        }

                        using (Transaction t = db.TransactionManager.StartTransaction())
                        {
                            int i = 1;
                            foreach (ObjectId oid in selRes.Value.GetObjectIds())
                            {
                                if (t.GetObject(oid, OpenMode.ForRead) is Polyline poly && !poly.IsErased)
                                {
                                    // Only closed shapes (flag set or ends within 0.001) are kept,
                                    // named Manual_1, Manual_2 and so on in selection order.
                                    if (poly.Closed || (poly.StartPoint.DistanceTo(poly.EndPoint) < 0.001))
                                    {
                                        tablesToUpdate.Add((oid, string.Format("Manual_{0}", i)));
                                        i++;
                                    }
                                }
                            }
                            t.Commit();
                        }
                    }

                    if (tablesToUpdate.Count == 0)
                    {
                        message = "No se seleccionó ningún polígono válido.";
                        return false;
                    }

                    if (insertionPoint.HasValue)
                    {
                        origin = insertionPoint.Value;
                    }
                    else
                    {
                        PromptPointOptions ppo = new PromptPointOptions("Especifica punto para la tabla:");
                        PromptPointResult ppr = editor.GetPoint(ppo);
                        if (ppr.Status != PromptStatus.OK)
                        {
                            message = "Ubicación cancelada.";
                            return false;
                        }
                        origin = ppr.Value;
                    }
                    // Remembered for RefreshSubdivisionDrawing, which redraws at the same place.
                    lastVertexTableOrigin = origin;
                    lastIncludeMatrix = includeMatrix;

                    // Distances and coordinates have separate decimal settings.
                    string text = "0." + new string('0', cfg.DecimalesDistancia);
                    string coordTxt = "0." + new string('0', cfg.DecimalesCoordenadas);

                    // Text height comes from millimetres times the scale, with minimums. Each row
                    // is 2.55 text heights tall, and column widths are fixed multiples of the text
                    // height.
                    double scaleZoneTbl = Math.Max(0.05, cfg.EscalaReferencia / 1000.0);
                    double hTitle = Math.Max(0.3, cfg.AlturaTituloTablaMm * scaleZoneTbl);
                    double hText = Math.Max(0.25, cfg.AlturaTextoTablaMm * scaleZoneTbl);
                    double rowH = hText * 2.55;
                    double[] colW = new double[]
                    {
                        hText * 6.8,   // Vértice (2 Letras)
                        hText * 8.5,   // Vert. Prev.-Act. (3 Letras)
                        hText * 9.5,   // Distancia (Long.)
                        hText * 11.2,  // Angulo
                        hText * 12.0,  // Este
                        hText * 12.2   // Norte
                    };
                    double tableW = colW.Sum();

                    // Tables stack downward from the origin, each starting below the previous one.
                    double x = origin.X;
                    double y = origin.Y;
                    int maxCols = Math.Max(tablesToUpdate.Count + 1, 1000);
                    int colsOnCurCol = 0;

                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        EraseLayerEntities(db, tr, "CYLAVEL_TABLAS_LD");
                        EnsureLayer(db, tr, "CYLAVEL_TABLAS_LD", cfg.ColorBordeTabla);
                        LotSplitHelper.CreateTextStyles(db, tr, cfg);

                        // A null style id leaves the table on its default style, and the
                        // configured text style is then set on each cell instead.
                        ObjectId tableStyleId = GetTableStyleId(db, tr, tableStyleName);
                        TextStyleTable ttTable = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                        ObjectId textStyleId = ttTable.Has(cfg.EstiloTextoTabla) ? ttTable[cfg.EstiloTextoTabla] : db.Textstyle;
                        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                        foreach (var (tableId, labelName) in tablesToUpdate)
                        {
                            // Ids that are not polylines, or that have fewer than three vertices,
                            // are skipped without a message.
                            var tableObj = tr.GetObject(tableId, OpenMode.ForRead) as Polyline;
                            if (tableObj == null)
                            {
                                continue;
                            }

                            var tts = GetVertices(tableObj);
                            int nVerts = tts.Count;
                            if (nVerts < 3)
                            {
                                continue;
                            }

                            // Clockwise order, the same as DrawVertexLabels, so the row names
                            // match the drawn labels.
                            if (SignedArea(tts) > 0.0)
                            {
                                tts.Reverse();
                            }

                            double perimeter = Perimeter(tts);

                            if (colsOnCurCol >= maxCols)
                            {
                                colsOnCurCol = 0;
                                y = origin.Y;
                                x += tableW + hText * 4.5;
                            }

                            Table table = new Table
                            {
                                Position = new Point3d(x, y, 0.0)
                            };
                            table.Layer = "CYLAVEL_TABLAS_LD";
                            if (!tableStyleId.IsNull)
                            {
                                table.TableStyle = tableStyleId;
                            }

                            // Dibujar tabla: Título (Fila 0), Cabeceras (Fila 1), y Datos.
                            table.SetSize(nVerts + 3, 6);
                            // Rows are: title, header, one per vertex, and totals. A four-vertex
                            // lot has 7 rows.
                            for (int tCol = 0; tCol < 6; tCol++)
                            {
                                table.Columns[tCol].Width = colW[tCol];
                            }
                            table.Rows[0].Height = rowH * 1.25;
                            table.Rows[1].Height = rowH * 1.15;
                            for (int row = 2; row < nVerts + 3; row++)
                            {
                                table.Rows[row].Height = rowH;
                            }

                            table.Cells[0, 0].TextString = "TABLA DE VERTICES - LOTE " + labelName.ToUpperInvariant();
                            table.Cells[0, 0].TextHeight = hTitle;
                            table.Cells[0, 0].Alignment = CellAlignment.MiddleCenter;
                            if (tableStyleId.IsNull)
                            {
                                table.Cells[0, 0].TextStyleId = textStyleId;
                            }

                            // Cabeceras comunes
                            string[] headers = new string[] { "VERTICE", "LADO", "DISTANCIA", "ANGULO", "ESTE", "NORTE" };
                            for (int hCol = 0; hCol < 6; hCol++)
                            {
                                table.Cells[1, hCol].TextString = headers[hCol];
                                table.Cells[1, hCol].TextHeight = hText;
                                table.Cells[1, hCol].Alignment = CellAlignment.MiddleCenter;
                                if (tableStyleId.IsNull)
                                {
                                    table.Cells[1, hCol].TextStyleId = textStyleId;
                                }
                            }

                            // Row i+2 describes vertex i: its name, the side to the next vertex
                            // (wrapping to the first), that side's length, the angle at the
                            // vertex, and its coordinates.
                            for (int i = 0; i < nVerts; i++)
                            {
                                Vector2 prev = tts[(i - 1 + nVerts) % nVerts];
                                Vector2 curr = tts[i];
                                Vector2 next = tts[(i + 1) % nVerts];

                                string curNm = LabelForVertex(i, cfg);
                                string nextNm = LabelForVertex((i + 1) % nVerts, cfg);

                                double d = (next - curr).Length;
                                // InteriorAngle measures from the direction to the previous vertex
                                // round to the direction to the next one.
                                double angle = InteriorAngle(prev, curr, next);

                                int row = i + 2;
                                table.Cells[row, 0].TextString = curNm;
                                table.Cells[row, 1].TextString = curNm + "-" + nextNm;
                                table.Cells[row, 2].TextString = d.ToString(text, CultureInfo.InvariantCulture);
                                table.Cells[row, 3].TextString = FormatDms(angle);
                                table.Cells[row, 4].TextString = curr.X.ToString(coordTxt, CultureInfo.InvariantCulture);
                                table.Cells[row, 5].TextString = curr.Y.ToString(coordTxt, CultureInfo.InvariantCulture);

                                for (int col = 0; col < 6; col++)
                                {
                                    table.Cells[row, col].TextHeight = hText;
                                    table.Cells[row, col].Alignment = CellAlignment.MiddleCenter;
                                    if (tableStyleId.IsNull)
                                    {
                                        table.Cells[row, col].TextStyleId = textStyleId;
                                    }
                                }
                            }

                            // The totals row merges its first two cells and its last two cells.
                            int totalRowIdx = nVerts + 2;
                            table.Cells[totalRowIdx, 0].TextString = "TOTALES:";
                            table.MergeCells(CellRange.Create(table, totalRowIdx, 0, totalRowIdx, 1));
                            table.Cells[totalRowIdx, 2].TextString = perimeter.ToString(text, CultureInfo.InvariantCulture) + "m";
                            // (n − 2) × 180 degrees, computed from the vertex count alone; 5
                            // vertices show 540.
                            table.Cells[totalRowIdx, 3].TextString = string.Format("Sum.Ext:{0}°", (nVerts - 2) * 180);
                            // The area comes from the polyline itself, so arcs count exactly,
                            // while the perimeter above comes from the sampled vertex list.
                            table.Cells[totalRowIdx, 4].TextString = "Área:" + tableObj.Area.ToString("0.00", CultureInfo.InvariantCulture) + "m2";
                            table.MergeCells(CellRange.Create(table, totalRowIdx, 4, totalRowIdx, 5));

                            for (int col = 0; col < 6; col++)
                            {
                                table.Cells[totalRowIdx, col].TextHeight = hText;
                                table.Cells[totalRowIdx, col].Alignment = CellAlignment.MiddleCenter;
                                if (tableStyleId.IsNull)
                                {
                                    table.Cells[totalRowIdx, col].TextStyleId = textStyleId;
                                }
                            }

                            // The table is added to the database before FitTableRows, which calls
                            // GenerateLayout and measures the cells.
                            ms.AppendEntity(table);
                            tr.AddNewlyCreatedDBObject(table, true);
                            FitTableRows(table, rowH, hTitle, hText);

                            // Recalcular posicion Y dinamica por altura real de la tabla
                            double actualTableHeight = table.Height > 0.1
                                ? table.Height
                                : ((nVerts + 3) * rowH);
                            // The next table starts below this one by its height (or rows × rowH
                            // when Height is still near 0) plus 1.35 rows.
                            y -= actualTableHeight + rowH * 1.35;
                            colsOnCurCol++;
                        }

                        tr.Commit();
                        editor.Regen();
                    }

                    // The count in the message is the number of ids listed, including any skipped
                    // above.
                    message = string.Format("Tablas topográficas generadas para {0} lote(s) con éxito ({1}).", tablesToUpdate.Count, tableStyleName);
                    return true;
                }
            }
            catch (Exception ex)
            {
                message = "Error al generar tablas: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds one summary table at a point: a row per lot, a street row when the Boundary holds
        /// a street area, and a totals row. It does not erase earlier tables, so each call adds
        /// another one.
        /// </summary>
        public static bool DrawPredioSummaryTable(Boundary predio, List<Annotation> lots, string tableStyleName, out string message, Point3d? insertionPoint = null)
        {
            message = "";
            Document activeDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (activeDoc == null)
            {
                message = "No hay documento activo.";
                return false;
            }
            // An empty lot list fails before any prompt.
            if (lots == null || lots.Count == 0)
            {
                message = "No se proporcionaron lotes válidos para la tabla consolidada.";
                return false;
            }

            Editor ed = activeDoc.Editor;
            Database db = activeDoc.Database;
            ConfigLotizarDividir cfg = LotSplitHelper.LoadConfig();
            try
            {
                LabelTools.FocusAutoCad();
                using (activeDoc.LockDocument())
                {
                    Point3d origin;
                    if (insertionPoint.HasValue)
                    {
                        origin = insertionPoint.Value;
                    }
                    else
                    {
                        LayoutManager lm = LayoutManager.Current;
                        if (!lm.CurrentLayout.Equals("Model", StringComparison.OrdinalIgnoreCase))
                        {
                            lm.CurrentLayout = "Model";
                        }
                        PromptPointOptions ppo = new PromptPointOptions("Especifica punto de inserción para la tabla consolidada de lotes/superficies:");
                        PromptPointResult ppr = ed.GetPoint(ppo);
                        if (ppr.Status != PromptStatus.OK)
                        {
                            message = "Ubicación cancelada.";
                            return false;
                        }
                        origin = ppr.Value;
                    }
                    // Stored in the static field on every call.
                    lastSummaryTableOrigin = origin;
                    // Each lot's area is read from OffsetY.
                    double totalSuperficieFromLotes = lots.Sum(m => m.OffsetY);
                    double areaVia = predio?.Width ?? 0.0;
                    // The total surface is the parent's Length slot (the original area) when
                    // positive; otherwise it is the sum of lot areas plus the street area.
                    // Example: with no Boundary and lots of 400 and 600, the total is 1000.
                    double totalSuperficie = ((predio != null && predio.Length > 0.0) ? predio.Length : (totalSuperficieFromLotes + areaVia));
                    // areaRes is the Depth slot: the residual perimeter after a street cut, or the
                    // parent perimeter otherwise. It is printed in the totals row.
                    double areaRes = predio?.Depth ?? 0.0;
                    // A street row appears only when the Width slot (the street overlap area)
                    // exceeds 0.05; DefineLotFromPolyline leaves Width at 0.
                    bool hasStreet = areaVia > 0.05;
                    // Rows are: title, header, lots, an optional street row, and totals. Five lots
                    // with a street give 9 rows.
                    int nRows = lots.Count + (hasStreet ? 4 : 3);
                    string text = "0." + new string('0', cfg.DecimalesDistancia);
                    double scale = Math.Max(0.05, cfg.EscalaReferencia / 1000.0);
                    double hTitle = Math.Max(0.32, cfg.AlturaTituloTablaMm * scale);
                    double hText = Math.Max(0.25, cfg.AlturaTextoTablaMm * scale);
                    double rowH = hText * 2.6;
                    double[] colW = new double[]
                    {
                        hText * 6.2,   // N° LOTE
                        hText * 19.5,  // DESCRIPCIÓN DEL LOTE
                        hText * 10.0,  // FRENTE
                        hText * 11.0,  // AREA
                        hText * 11.8,  // PERIM.
                        hText * 9.2    // %
                    };
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        EnsureLayer(db, tr, "CYLAVEL_TABLAS_LD", cfg.ColorBordeTabla);
                        LotSplitHelper.CreateTextStyles(db, tr, cfg);
                        ObjectId tableStyleId = GetTableStyleId(db, tr, tableStyleName);
                        TextStyleTable ttTable = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                        ObjectId textStyleId = (ttTable.Has(cfg.EstiloTextoTabla) ? ttTable[cfg.EstiloTextoTabla] : db.Textstyle);
                        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                        Table consolidatedTable = new Table
                        {
                            Position = origin
                        };
                        consolidatedTable.Layer = "CYLAVEL_TABLAS_LD";
                        if (!tableStyleId.IsNull)
                        {
                            consolidatedTable.TableStyle = tableStyleId;
                        }
                        consolidatedTable.SetSize(nRows, 6);

                        for (int c = 0; c < 6; c++)
                        {
                            consolidatedTable.Columns[c].Width = colW[c];
                        }
                        consolidatedTable.Rows[0].Height = rowH * 1.3;
                        consolidatedTable.Rows[1].Height = rowH * 1.2;
                        for (int r = 2; r < nRows; r++)
                        {
                            consolidatedTable.Rows[r].Height = rowH;
                        }

                        consolidatedTable.Cells[0, 0].TextString = "TABLA DE LOTIFICACIÓN - RESUMEN SIMPLE";
                        consolidatedTable.Cells[0, 0].TextHeight = hTitle;
                        consolidatedTable.Cells[0, 0].Alignment = CellAlignment.MiddleCenter;
                        if (tableStyleId.IsNull)
                        {
                            consolidatedTable.Cells[0, 0].TextStyleId = textStyleId;
                        }

                        string[] headers = new string[] { "N° LOTE", "DESCRIPCIÓN DEL LOTE", "FRENTE", "AREA", "PERIM.", "%" };
                        for (int c = 0; c < 6; c++)
                        {
                            consolidatedTable.Cells[1, c].TextString = headers[c];
                            consolidatedTable.Cells[1, c].TextHeight = hText;
                            consolidatedTable.Cells[1, c].Alignment = CellAlignment.MiddleCenter;
                            if (tableStyleId.IsNull)
                            {
                                consolidatedTable.Cells[1, c].TextStyleId = textStyleId;
                            }
                        }

                        int currentRow = 2;
                        for (int i = 0; i < lots.Count; i++)
                        {
                            Annotation lote = lots[i];
                            // Percent of the total surface; for example, 250 of 1000 gives 25.00%.
                            // With a zero total, the stored Height is shown instead.
                            double percentage = ((totalSuperficie > 0.0) ? (lote.OffsetY / totalSuperficie * 100.0) : lote.Height);
                            consolidatedTable.Cells[currentRow, 0].TextString = (i + 1).ToString(CultureInfo.InvariantCulture);
                            consolidatedTable.Cells[currentRow, 1].TextString = lote.Text;
                            // Column 2 shows OffsetX (what SubdivideLot stores as frontage), or a
                            // dash when it is 0.01 or less. Column 3 shows OffsetY and column 4
                            // shows Scale.
                            consolidatedTable.Cells[currentRow, 2].TextString = ((lote.OffsetX > 0.01) ? lote.OffsetX.ToString(text, CultureInfo.InvariantCulture) : "—");
                            consolidatedTable.Cells[currentRow, 3].TextString = lote.OffsetY.ToString(text, CultureInfo.InvariantCulture);
                            consolidatedTable.Cells[currentRow, 4].TextString = lote.Scale.ToString(text, CultureInfo.InvariantCulture);
                            consolidatedTable.Cells[currentRow, 5].TextString = percentage.ToString("0.00", CultureInfo.InvariantCulture) + "%";
                            for (int c2 = 0; c2 < 6; c2++)
                            {
                                consolidatedTable.Cells[currentRow, c2].TextHeight = hText;
                                // The number and name columns are centred, and the numeric columns
                                // are right-aligned.
                                consolidatedTable.Cells[currentRow, c2].Alignment = ((c2 <= 1) ? CellAlignment.MiddleCenter : CellAlignment.MiddleRight);
                                if (tableStyleId.IsNull)
                                {
                                    consolidatedTable.Cells[currentRow, c2].TextStyleId = textStyleId;
                                }
                            }
                            currentRow++;
                        }
                        // The street row's percentage uses the same total, so lot and street
                        // percentages add up to 100 only when the total is their sum.
                        if (hasStreet)
                        {
                            double viaPercent = ((totalSuperficie > 0.0) ? (areaVia / totalSuperficie * 100.0) : 0.0);
                            consolidatedTable.Cells[currentRow, 0].TextString = "—";
                            consolidatedTable.Cells[currentRow, 1].TextString = "ÁREA DE VÍA";
                            consolidatedTable.Cells[currentRow, 2].TextString = "—";
                            consolidatedTable.Cells[currentRow, 3].TextString = areaVia.ToString(text, CultureInfo.InvariantCulture);
                            consolidatedTable.Cells[currentRow, 4].TextString = "—";
                            consolidatedTable.Cells[currentRow, 5].TextString = viaPercent.ToString("0.00", CultureInfo.InvariantCulture) + "%";
                            for (int c3 = 0; c3 < 6; c3++)
                            {
                                consolidatedTable.Cells[currentRow, c3].TextHeight = hText;
                                consolidatedTable.Cells[currentRow, c3].Alignment = ((c3 <= 1) ? CellAlignment.MiddleCenter : CellAlignment.MiddleRight);
                                if (tableStyleId.IsNull)
                                {
                                    consolidatedTable.Cells[currentRow, c3].TextStyleId = textStyleId;
                                }
                            }
                            currentRow++;
                        }
                        // The totals row always shows 100.00% alongside the total surface.
                        consolidatedTable.Cells[currentRow, 0].TextString = "TOTALES:";
                        consolidatedTable.Cells[currentRow, 1].TextString = string.Format("SUPERFICIE TOTAL ({0} LOTES)", lots.Count);
                        consolidatedTable.Cells[currentRow, 2].TextString = "—";
                        consolidatedTable.Cells[currentRow, 3].TextString = totalSuperficie.ToString(text, CultureInfo.InvariantCulture);
                        consolidatedTable.Cells[currentRow, 4].TextString = ((areaRes > 0.01) ? areaRes.ToString(text, CultureInfo.InvariantCulture) : "—");
                        consolidatedTable.Cells[currentRow, 5].TextString = "100.00%";
                        for (int c4 = 0; c4 < 6; c4++)
                        {
                            consolidatedTable.Cells[currentRow, c4].TextHeight = hText;
                            consolidatedTable.Cells[currentRow, c4].Alignment = ((c4 <= 1) ? CellAlignment.MiddleCenter : CellAlignment.MiddleRight);
                            if (tableStyleId.IsNull)
                            {
                                consolidatedTable.Cells[currentRow, c4].TextStyleId = textStyleId;
                            }
                        }
                        ms.AppendEntity(consolidatedTable);
                        tr.AddNewlyCreatedDBObject(consolidatedTable, true);
                        // Rows are grown after the table is appended, once the text sizes are set.
                        FitTableRows(consolidatedTable, rowH, hTitle, hText);
                        tr.Commit();
                        ed.Regen();
                    }

                    message = string.Format("Tabla amigable de lotización consolidada generada con superficie total de {0:0.##} m² ({1} lotes) y subgrupo: {2}.", totalSuperficie, lots.Count, tableStyleName);
                    return true;
                }
            }
            catch (Exception ex)
            {
                message = "Error al generar tabla amigable de lote interno: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Resolves a style id through DrawingTemplates.ImportTableStyle. A null id makes the
        /// callers fall back to per-cell text styles.
        /// </summary>
        private static ObjectId GetTableStyleId(Database db, Transaction tr, string styleName)
        {
            return DrawingTemplates.ImportTableStyle(db, tr, styleName);
        }

        /// <summary>
        /// Erases every model-space entity on the eight tool layers and makes the given parent
        /// entity visible. The layers themselves remain, and tables on layouts (layer TABLAS_LOTES)
        /// are not touched. It returns true even when nothing was erased.
        /// </summary>
        public static bool ClearLotGraphics(ObjectId matrixId, out string message)
        {
            message = "";
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                message = "No hay documento activo.";
                return false;
            }

            Editor editor = doc.Editor;
            Database db = doc.Database;

            try
            {
                using (doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        int erased = 0;
                        erased += EraseLayerEntities(db, tr, "CYLAVEL_SUBLOTES");
                        erased += EraseLayerEntities(db, tr, "CYLAVEL_SUBLOTES_TEXTO");
                        erased += EraseLayerEntities(db, tr, "CYLAVEL_DISTANCIAS_LD");
                        erased += EraseLayerEntities(db, tr, "CYLAVEL_VERTICES_LD");
                        erased += EraseLayerEntities(db, tr, "CYLAVEL_TABLAS_LD");
                        erased += EraseLayerEntities(db, tr, "CYLAVEL_LADO_REF_LD");
                        erased += EraseLayerEntities(db, tr, "CYLAVEL_SECTOR_RESIDUAL");
                        erased += EraseLayerEntities(db, tr, "CYLAVEL_CALLE_VIAL");

                        // A null or erased id skips the restore.
                        if (!matrixId.IsNull && !matrixId.IsErased)
                        {
                            Entity matrix = tr.GetObject(matrixId, OpenMode.ForWrite) as Entity;
                            if (matrix != null)
                            {
                                matrix.Visible = true;
                            }
                        }

                        tr.Commit();
                        editor.Regen();
                        message = ((erased > 0) ? string.Format("Dibujo eliminado. Se restauró el lucero/matriz original y el Norte Geométrico.", erased) : "No se encontraron polilíneas generadas por la herramienta Lotizar/Dividir.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                message = "Error al restaurar el dibujo: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Adds an associative hatch to a sublot using the config: the pattern (ANSI31 when blank),
        /// a scale of at least 0.05, and an angle converted from degrees to radians. Failures are
        /// swallowed, leaving the sublot unhatched.
        /// </summary>
        private static void AddSublotHatch(Database db, Transaction tr, BlockTableRecord space, ObjectId boundaryId, ConfigLotizarDividir config)
        {
            try
            {
                Hatch hatch = new Hatch
                {
                    Layer = "CYLAVEL_SUBLOTES",
                    ColorIndex = (int)config.ColorHatch,
                    PatternScale = Math.Max(0.05, config.EscalaHatch),
                    PatternAngle = config.AnguloHatchGrados * Math.PI / 180.0
                };
                string pattern = string.IsNullOrWhiteSpace(config.PatronHatch) ? "ANSI31" : config.PatronHatch;
                hatch.SetHatchPattern(HatchPatternType.PreDefined, pattern);
                // The transparency percent becomes an alpha value: 60% gives round(255 × 40 / 100)
                // = 102, and 100% gives 0, which is clamped up to 25. A value of zero or less
                // leaves the transparency unchanged.
                if (config.TransparenciaHatchPorc > 0)
                {
                    byte alpha = (byte)Utilities.Clamp((int)Math.Round(255.0 * (100 - config.TransparenciaHatchPorc) / 100.0), 25, 255);
                    hatch.Transparency = new Transparency(alpha);
                }
                space.AppendEntity(hatch);
                tr.AddNewlyCreatedDBObject(hatch, true);
                // Associative and the loop are set only after the hatch is in the database,
                // because the loop refers to the boundary's ObjectId.
                hatch.Associative = true;
                hatch.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { boundaryId });
                hatch.EvaluateHatch(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Erases every non-erased model-space entity on the named layer (matched
        /// case-insensitively) and returns how many were erased. Paper-space layouts are not
        /// scanned. It runs inside the caller's transaction, so the caller's Commit or rollback
        /// decides whether the erasures stay.
        /// </summary>
        private static int EraseLayerEntities(Database db, Transaction tr, string layerName)
        {
            int erased = 0;
            BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            foreach (ObjectId id in modelSpace)
            {
                Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (entity != null && !entity.IsErased && entity.Layer.Equals(layerName, StringComparison.OrdinalIgnoreCase))
                {
                    entity.UpgradeOpen();
                    entity.Erase();
                    erased++;
                }
            }
            return erased;
        }

        /// <summary>
        /// Creates the layer with the given ACI color only when it is missing; an existing layer
        /// keeps its color.
        /// </summary>
        private static void EnsureLayer(Database db, Transaction tr, string layerName, short colorIndex)
        {
            LayerTable layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!layers.Has(layerName))
            {
                if (!layers.IsWriteEnabled) layers.UpgradeOpen();
                LayerTableRecord layer = new LayerTableRecord
                {
                    Name = layerName,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex)
                };
                layers.Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
            }
        }

        /// <summary>
        /// Reads the polyline's vertices as points, replacing each arc segment with 15 extra points
        /// at sixteenths of its parameter span. Consecutive duplicates are dropped, as is a final
        /// point equal to the first. Example: a closed 4-vertex polyline with one arc gives 19
        /// points.
        /// </summary>
        private static List<Vector2> GetVertices(Polyline polyline)
        {
            List<Vector2> points = new List<Vector2>();
            int count = polyline.NumberOfVertices;
            for (int i = 0; i < count; i++)
            {
                Point2d vertex = polyline.GetPoint2dAt(i);
                AddDistinct(points, new Vector2(vertex.X, vertex.Y));
                // The bulge is read at every vertex. The last vertex's bulge counts only when the
                // polyline is closed, since it then belongs to the closing segment.
                if (Math.Abs(polyline.GetBulgeAt(i)) > 1e-06 && (i < count - 1 || polyline.Closed))
                {
                    int segments = 16;
                    for (int s = 1; s < segments; s++)
                    {
                        double parameter = i + (double)s / (double)segments;
                        // The parameter check keeps samples from running past the polyline's end.
                        if (parameter <= polyline.EndParam)
                        {
                            Point3d arcPoint = polyline.GetPointAtParameter(parameter);
                            AddDistinct(points, new Vector2(arcPoint.X, arcPoint.Y));
                        }
                    }
                }
            }
            if (points.Count >= 2 && (points[0] - points[points.Count - 1]).Length < 1e-06)
            {
                points.RemoveAt(points.Count - 1);
            }
            return points;
        }

        /// <summary>
        /// Adds the point unless it lies within 1e-6 of the last one; only the previous point is
        /// compared.
        /// </summary>
        private static void AddDistinct(List<Vector2> points, Vector2 point)
        {
            if (points.Count == 0 || (points[points.Count - 1] - point).Length > 1e-06)
            {
                points.Add(point);
            }
        }

        /// <summary>
        /// Returns i for the edge points[i]→points[i+1], wrapping at the end, with the lowest index
        /// winning ties. An empty list returns 0.
        /// </summary>
        private static int FindNearestSegment(List<Vector2> points, Vector2 pick)
        {
            int bestIndex = 0;
            double bestDistance = double.MaxValue;
            int count = points.Count;
            for (int i = 0; i < count; i++)
            {
                Vector2 start = points[i];
                Vector2 end = points[(i + 1) % count];
                double distance = DistanceToSegment(pick, start, end);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = i;
                }
            }
            return bestIndex;
        }

        /// <summary>
        /// Distance from point to the closest point of the segment, found by projecting and
        /// clamping to the ends. A segment of near-zero length is treated as its start point.
        /// </summary>
        private static double DistanceToSegment(Vector2 point, Vector2 start, Vector2 end)
        {
            Vector2 segment = end - start;
            double lengthSquared = segment.Dot(segment);
            if (lengthSquared < 1e-12)
            {
                return (point - start).Length;
            }
            double t = Utilities.Clamp((point - start).Dot(segment) / lengthSquared, 0.0, 1.0);
            Vector2 projection = start + segment * t;
            return (point - projection).Length;
        }

        /// <summary>
        /// Shoelace area: positive for counterclockwise order, negative for clockwise, and 0 for
        /// fewer than three points. Example: (0,0),(1,0),(1,1),(0,1) gives 1.
        /// </summary>
        private static double SignedArea(List<Vector2> points)
        {
            int count = points.Count;
            if (count < 3)
            {
                return 0.0;
            }
            double sum = 0.0;
            for (int i = 0; i < count; i++)
            {
                sum += points[i].Cross(points[(i + 1) % count]);
            }
            return 0.5 * sum;
        }

        /// <summary>
        /// Closed perimeter, including the edge from the last point back to the first; 0 for an
        /// empty or single-point list.
        /// </summary>
        private static double Perimeter(List<Vector2> points)
        {
            int count = points.Count;
            double perimeter = 0.0;
            for (int i = 0; i < count; i++)
            {
                perimeter += (points[(i + 1) % count] - points[i]).Length;
            }
            return perimeter;
        }

        /// <summary>
        /// Area centroid of a closed polygon, with fallbacks: (0,0) for no points; the average for
        /// one or two points or a near-zero area; and an inner anchor from
        /// ParcelImporter.ComputeLabelAnchor when the centroid lands outside the outline, as with a
        /// thin L shape.
        /// </summary>
        private static Vector2 Centroid(List<Vector2> points)
        {
            int count = points.Count;
            if (count == 0)
            {
                return new Vector2(0.0, 0.0);
            }
            if (count < 3)
            {
                return new Vector2(points.Average(p => p.X), points.Average(p => p.Y));
            }
            // Coordinates are shifted by the first point before multiplying, which keeps the
            // products small for large survey coordinates and limits rounding error.
            double originX = points[0].X;
            double originY = points[0].Y;
            double doubleArea = 0.0;
            double sumX = 0.0;
            double sumY = 0.0;
            for (int i = 0; i < count; i++)
            {
                double x0 = points[i].X - originX;
                double y0 = points[i].Y - originY;
                double x1 = points[(i + 1) % count].X - originX;
                double y1 = points[(i + 1) % count].Y - originY;
                double cross = x0 * y1 - x1 * y0;
                doubleArea += cross;
                sumX += (x0 + x1) * cross;
                sumY += (y0 + y1) * cross;
            }
            // A near-zero area, as with collinear points, cannot be divided by, so the average is
            // used.
            if (Math.Abs(doubleArea) < 1e-09)
            {
                return new Vector2(points.Average(p => p.X), points.Average(p => p.Y));
            }
            double centerX = originX + sumX / (3.0 * doubleArea);
            double centerY = originY + sumY / (3.0 * doubleArea);
            List<Point2d> outline = points.Select(p => new Point2d(p.X, p.Y)).ToList();
            if (!LotTools.IsPointInside(new Point2d(centerX, centerY), outline))
            {
                double minX = points.Min(p => p.X);
                double maxX = points.Max(p => p.X);
                double minY = points.Min(p => p.Y);
                double maxY = points.Max(p => p.Y);
                Point2d anchor = ParcelImporter.ComputeLabelAnchor(outline, new Extents3d(new Point3d(minX, minY, 0.0), new Point3d(maxX, maxY, 0.0))).Item1;
                return new Vector2(anchor.X, anchor.Y);
            }
            return new Vector2(centerX, centerY);
        }

        /// <summary>
        /// Angle in degrees, turning counterclockwise from the direction toward previous to the
        /// direction toward next, in the range [0, 360): the interior angle of a clockwise outline.
        /// Example: previous along +X and next along +Y gives 90.
        /// </summary>
        private static double InteriorAngle(Vector2 previous, Vector2 current, Vector2 next)
        {
            Vector2 toPrevious = (previous - current).Normalized();
            Vector2 toNext = (next - current).Normalized();
            double angle = Math.Atan2(toPrevious.Cross(toNext), toNext.Dot(toPrevious)) * 180.0 / Math.PI;
            if (angle < 0.0)
            {
                angle += 360.0;
            }
            return angle;
        }

        /// <summary>
        /// Formats degrees as d°mm'ss" text, rounding the seconds and carrying over. Example:
        /// 359.99999 gives 359° and 59.9994 minutes; the seconds round to 60 and carry twice,
        /// giving 360°00'00".
        /// </summary>
        private static string FormatDms(double angle)
        {
            int degrees = (int)Math.Floor(angle);
            double minutesRaw = (angle - degrees) * 60.0;
            int minutes = (int)Math.Floor(minutesRaw);
            int seconds = (int)Math.Round((minutesRaw - minutes) * 60.0);
            if (seconds >= 60)
            {
                seconds -= 60;
                minutes++;
            }
            if (minutes >= 60)
            {
                minutes -= 60;
                degrees++;
            }
            return string.Format("{0}°{1:00}'{2:00}\"", (object)degrees, (object)minutes, (object)seconds);
        }

        /// <summary>
        /// Total length of polygon edges lying on the line through start and end. Both ends of an
        /// edge must be within 0.03 units of the line, and each edge counts only over the part
        /// inside the segment. Example: for a side from (0,0) to (20,0), the edge (5,0)→(25,0.01)
        /// contributes 15.
        /// </summary>
        private static double SideLengthOnLine(List<Vector2> polygon, Vector2 start, Vector2 end)
        {
            Vector2 direction = (end - start).Normalized();
            Vector2 normal = new Vector2(-direction.Y, direction.X);
            double lineLength = (end - start).Length;
            double total = 0.0;
            int count = polygon.Count;
            for (int i = 0; i < count; i++)
            {
                Vector2 a = polygon[i];
                Vector2 b = polygon[(i + 1) % count];
                if (Math.Abs((a - start).Dot(normal)) < 0.03 && Math.Abs((b - start).Dot(normal)) < 0.03)
                {
                    double ta = Utilities.Clamp((a - start).Dot(direction), 0.0, lineLength);
                    double tb = Utilities.Clamp((b - start).Dot(direction), 0.0, lineLength);
                    total += Math.Abs(tb - ta);
                }
            }
            return total;
        }

        /// <summary>
        /// Keeps the part of a polygon on one side of the line where dot(point, direction) equals
        /// offset: keepBelow keeps values up to offset, otherwise values from offset upward. Each
        /// edge is walked once, adding the inside vertices plus a crossing point wherever an edge
        /// changes side. The result may be empty.
        /// </summary>
        private static List<Vector2> ClipByLine(List<Vector2> polygon, Vector2 direction, double offset, bool keepBelow)
        {
            double SignedDistance(Vector2 point)
            {
                if (!keepBelow)
                {
                    return offset - point.Dot(direction);
                }
                return point.Dot(direction) - offset;
            }

            List<Vector2> result = new List<Vector2>();
            int count = polygon.Count;
            if (count < 3)
            {
                return result;
            }
            Vector2 previous = polygon[polygon.Count - 1];
            double previousDistance = SignedDistance(previous);
            for (int i = 0; i < count; i++)
            {
                Vector2 current = polygon[i];
                double currentDistance = SignedDistance(current);
                // Points on the line (within 1e-9) count as inside.
                bool currentInside = currentDistance <= 1e-09;
                bool previousInside = previousDistance <= 1e-09;
                if (currentInside)
                {
                    if (!previousInside)
                    {
                        double denominator = previousDistance - currentDistance;
                        if (Math.Abs(denominator) > 1e-14)
                        {
                            // Crossing point by linear interpolation: signed distances of 2 and −1
                            // give t = 2/3 of the way from previous to current.
                            double t = previousDistance / denominator;
                            AddDistinct(result, previous + (current - previous) * t);
                        }
                    }
                    AddDistinct(result, current);
                }
                else if (previousInside)
                {
                    double denominator = previousDistance - currentDistance;
                    if (Math.Abs(denominator) > 1e-14)
                    {
                        double t = previousDistance / denominator;
                        AddDistinct(result, previous + (current - previous) * t);
                    }
                }
                previous = current;
                previousDistance = currentDistance;
            }
            // Drops a closing point that repeats the first.
            if (result.Count >= 2 && (result[0] - result[result.Count - 1]).Length < 1e-06)
            {
                result.RemoveAt(result.Count - 1);
            }
            return result;
        }

        /// <summary>
        /// Finds, by bisection, the cut across direction whose low side has targetArea, and returns
        /// that side and the rest. Example: a rectangle 10 long along direction and 20 wide, with a
        /// target of 50, is cut 2.5 from its low end. A target above the polygon's area gives the
        /// whole polygon and a rest of zero area.
        /// </summary>
        private static (List<Vector2> Part, List<Vector2> Remaining) SplitByArea(List<Vector2> polygon, Vector2 direction, double targetArea)
        {
            double low = double.MaxValue;
            double high = double.MinValue;
            foreach (Vector2 point in polygon)
            {
                double projection = point.Dot(direction);
                if (projection < low)
                {
                    low = projection;
                }
                if (projection > high)
                {
                    high = projection;
                }
            }
            double cut = (low + high) * 0.5;
            // 64 halvings of the projection span.
            for (int i = 0; i < 64; i++)
            {
                cut = (low + high) * 0.5;
                if (Math.Abs(SignedArea(ClipByLine(polygon, direction, cut, true))) < targetArea)
                {
                    low = cut;
                }
                else
                {
                    high = cut;
                }
            }
            cut = (low + high) * 0.5;
            List<Vector2> part = ClipByLine(polygon, direction, cut, true);
            List<Vector2> rest = ClipByLine(polygon, direction, cut, false);
            return (part, rest);
        }

        /// <summary>
        /// Converts a zero-based index to letters like spreadsheet columns: 0 → A, 25 → Z, 26 → AA,
        /// 27 → AB, 701 → ZZ, 702 → AAA. Each step takes the last letter from value % 26 and
        /// continues with value / 26 − 1.
        /// </summary>
        public static string IndexToLetters(int index)
        {
            string letters = "";
            int value = index;
            do
            {
                letters = ((char)(65 + value % 26)).ToString() + letters;
                value = value / 26 - 1;
            } while (value >= 0);
            return letters;
        }

        /// <summary>
        /// Draws one vertex table per lot into the current layout, inside a box given by an origin,
        /// width and height, on layer TABLAS_LOTES, and returns the height used. Sizes come from
        /// the box, not from the config scale. The arguments are saved in lastLayoutTables for
        /// later restyling and redrawing.
        /// </summary>
        public static double DrawSublotTables(Database db, List<Annotation> lots, string tableStyleName, string tableStyle, double originX, double originY, double areaWidth, double areaHeight)
        {
            List<Annotation> validLots = lots.Where(m => !m.TextStyleId.IsNull && !m.TextStyleId.IsErased).ToList();
            if (validLots.Count == 0)
            {
                return 0.0;
            }
            ConfigLotizarDividir config = LotSplitHelper.LoadConfig();
            string distanceFormat = "0." + new string('0', config.DecimalesDistancia);
            string coordinateFormat = "0." + new string('0', config.DecimalesCoordenadas);
            // The box is at least 48 by 30 units.
            double usableWidth = Math.Max(48.0, areaWidth);
            double usableHeight = Math.Max(30.0, areaHeight);
            int estimatedRows = validLots.Count * 7;
            // Two columns are used only when the box is at least 98 wide and about 7 rows per lot
            // at 2.15 units each would overflow it. Example: 10 lots in a 120 by 100 box need 70 ×
            // 2.15 = 150.5 > 100, so two columns of 59 each are used.
            int columns = (usableWidth >= 98.0 && estimatedRows * 2.15 > usableHeight) ? 2 : 1;
            double gap = 2.0;
            double columnWidth = columns == 2 ? (usableWidth - gap) * 0.5 : usableWidth;
            int tablesPerColumn = (int)Math.Ceiling((double)validLots.Count / (double)columns);
            double rowsPerColumn = Math.Max(6.0, tablesPerColumn * 7.4);
            // The row height divides the box among the rows of one column, clamped to 1.85..3.1,
            // and the text and title heights follow from it. Continuing the example: 5 tables per
            // column give 37 rows, a row height of 98 / 37 ≈ 2.65, text ≈ 1.19 and title ≈ 1.38.
            double rowHeight = Utilities.Clamp((usableHeight - 2.0) / rowsPerColumn, 1.85, 3.1);
            double textHeight = Utilities.Clamp(rowHeight * 0.45, 0.9, 1.35);
            double titleHeight = Utilities.Clamp(rowHeight * 0.52, 1.0, 1.5);
            double[] columnRatios = new double[] { 0.11, 0.13, 0.14, 0.18, 0.22, 0.22 };
            double usedHeight = 0.0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayoutManager layoutManager = LayoutManager.Current;
                Layout layout = (Layout)tr.GetObject(layoutManager.GetLayoutId(layoutManager.CurrentLayout), OpenMode.ForRead);
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
                lastLayoutTables = (layoutManager.CurrentLayout, originX, originY, areaWidth, areaHeight, tableStyle, tableStyleName);
                ObjectId textStyleId = LotTools.GetTextStyleId(db, tr, "TEXTO_TABLAS");
                ObjectId tableStyleId = TitleBlockDrawer.GetOrCreateTableStyle(db, tr, tableStyleName, false);
                double x = originX;
                double y = originY;
                int tablesInColumn = 0;
                foreach (Annotation lot in validLots)
                {
                    Polyline polyline = tr.GetObject(lot.TextStyleId, OpenMode.ForRead) as Polyline;
                    if (polyline == null)
                    {
                        continue;
                    }
                    List<Vector2> points = GetVertices(polyline);
                    int count = points.Count;
                    if (count < 3)
                    {
                        continue;
                    }
                    if (SignedArea(points) > 0.0)
                    {
                        points.Reverse();
                    }
                    double perimeter = Perimeter(points);
                    double estimatedHeight = (count + 3) * rowHeight;
                    // Moves to the second column once, when this table would run past the bottom
                    // of the box. After that, tables keep stacking in the second column.
                    if (tablesInColumn > 0 && columns == 2 && originY - (y - estimatedHeight) > usableHeight && x < originX + columnWidth * 0.5)
                    {
                        x = originX + columnWidth + gap;
                        y = originY;
                        tablesInColumn = 0;
                    }
                    Table table = new Table();
                    // Database defaults are applied before the style, layer and color are set.
                    table.SetDatabaseDefaults(db);
                    if (!tableStyleId.IsNull)
                    {
                        table.TableStyle = tableStyleId;
                    }
                    table.Position = new Point3d(x, y, 0.0);
                    table.Layer = "TABLAS_LOTES";
                    table.ColorIndex = 250;
                    space.AppendEntity(table);
                    tr.AddNewlyCreatedDBObject(table, true);
                    // Here the table is already in the database before SetSize; the row count is
                    // count + 3, as in DrawSublotAreaTable.
                    table.SetSize(count + 3, 6);
                    for (int c = 0; c < 6; c++)
                    {
                        // Column widths are fixed shares of the column width, and the shares sum
                        // to 1.
                        table.Columns[c].Width = columnWidth * columnRatios[c];
                    }
                    table.Cells[0, 0].TextString = "TABLA DE VERTICES - " + lot.Text.ToUpperInvariant();
                    string[] headers = new string[] { "VERT.", "LADO", "DIST.", "ANGULO", "ESTE", "NORTE" };
                    for (int c = 0; c < 6; c++)
                    {
                        table.Cells[1, c].TextString = headers[c];
                    }
                    for (int i = 0; i < count; i++)
                    {
                        Vector2 previous = points[(i - 1 + count) % count];
                        Vector2 current = points[i];
                        Vector2 next = points[(i + 1) % count];
                        string currentName = LabelForVertex(i, config);
                        string nextName = LabelForVertex((i + 1) % count, config);
                        double distance = (next - current).Length;
                        double angle = InteriorAngle(previous, current, next);
                        int row = i + 2;
                        table.Cells[row, 0].TextString = currentName;
                        table.Cells[row, 1].TextString = currentName + "—" + nextName;
                        table.Cells[row, 2].TextString = distance.ToString(distanceFormat, CultureInfo.InvariantCulture);
                        table.Cells[row, 3].TextString = FormatDms(angle);
                        table.Cells[row, 4].TextString = current.X.ToString(coordinateFormat, CultureInfo.InvariantCulture);
                        table.Cells[row, 5].TextString = current.Y.ToString(coordinateFormat, CultureInfo.InvariantCulture);
                    }
                    int totalRow = count + 2;
                    table.Cells[totalRow, 0].TextString = "TOTALES:";
                    table.MergeCells(CellRange.Create(table, totalRow, 0, totalRow, 1));
                    table.Cells[totalRow, 2].TextString = perimeter.ToString(distanceFormat, CultureInfo.InvariantCulture) + "m";
                    table.Cells[totalRow, 3].TextString = "Área:" + polyline.Area.ToString("0.00", CultureInfo.InvariantCulture) + "m2";
                    // This totals row merges columns 3 to 5 for the area.
                    table.MergeCells(CellRange.Create(table, totalRow, 3, totalRow, 5));
                    for (int r = 0; r < count + 3; r++)
                    {
                        // Every cell gets the row height, text style and text size; the title row
                        // is 18% taller.
                        table.Rows[r].Height = r == 0 ? rowHeight * 1.18 : rowHeight;
                        for (int c = 0; c < 6; c++)
                        {
                            if (!textStyleId.IsNull)
                            {
                                table.Cells[r, c].TextStyleId = textStyleId;
                            }
                            table.Cells[r, c].TextHeight = r == 0 ? titleHeight : textHeight;
                            table.Cells[r, c].Alignment = CellAlignment.MiddleCenter;
                        }
                    }
                    FitTableRows(table, rowHeight, titleHeight, textHeight);
                    double tableHeight = table.Height > 0.5 ? table.Height : estimatedHeight;
                    y -= tableHeight + 1.4;
                    tablesInColumn++;
                    // usedHeight is the deepest drop below originY across both columns.
                    usedHeight = Math.Max(usedHeight, originY - y);
                }
                tr.Commit();
            }
            return usedHeight;
        }

        /// <summary>
        /// Grows each row to fit its text, estimating wrapped lines from the text length:
        /// characters are taken as 0.7 heights wide and lines as 1.5 heights tall, plus padding.
        /// Missing sizes fall back to the table's own title and header heights. Any failure is
        /// swallowed and leaves the table as it was at that point.
        /// </summary>
        public static void FitTableRows(Table table, double rowHeight, double titleHeight, double textHeight)
        {
            if (table == null || table.IsErased)
            {
                return;
            }
            try
            {
                double titleSize = titleHeight > 0.01 ? titleHeight : (table.Rows.Count > 0 ? Math.Max(0.8, table.Cells[0, 0].TextHeight.GetValueOrDefault(2.0)) : 2.0);
                double textSize = textHeight > 0.01 ? textHeight : (table.Rows.Count > 1 ? Math.Max(0.7, table.Cells[1, 0].TextHeight.GetValueOrDefault(1.5)) : titleSize * 0.8);
                double baseRowHeight = rowHeight > 0.01 ? rowHeight : textSize * 2.4;
                double verticalPadding = Math.Max(0.18, textSize * 0.35);
                double horizontalPadding = Math.Max(0.24, textSize * 0.45);
                // GenerateLayout is called before measuring and again after the heights change.
                table.GenerateLayout();
                for (int row = 0; row < table.Rows.Count; row++)
                {
                    // The title row needs at least 1.18 base rows or 2.25 title heights.
                    double required = row == 0 ? Math.Max(baseRowHeight * 1.18, titleSize * 2.25) : baseRowHeight;
                    double defaultHeight = row == 0 ? titleSize : textSize;
                    for (int col = 0; col < table.Columns.Count; col++)
                    {
                        string cellText = table.Cells[row, col].TextString ?? "";
                        if (string.IsNullOrWhiteSpace(cellText))
                        {
                            continue;
                        }
                        double width = table.Columns[col].Width;
                        try
                        {
                            // In a merged range, only its top-left cell is measured, using the
                            // summed column width; the other cells are skipped.
                            CellRange merged = table.Cells[row, col].GetMergeRange();
                            if (merged != null)
                            {
                                if (row != merged.TopRow || col != merged.LeftColumn)
                                {
                                    continue;
                                }
                                width = 0.0;
                                for (int k = merged.LeftColumn; k <= merged.RightColumn && k < table.Columns.Count; k++)
                                {
                                    width += table.Columns[k].Width;
                                }
                            }
                        }
                        catch
                        {
                        }
                        double cellHeight = table.Cells[row, col].TextHeight.GetValueOrDefault(defaultHeight);
                        if (cellHeight <= 0.01)
                        {
                            cellHeight = defaultHeight;
                        }
                        // Worked case: 30 characters at height 1 in a width of 10, with horizontal
                        // padding 0.45, leave a usable width of 8.7. Then 30 × 0.7 / 8.7 ≈ 2.4
                        // rounds up to 3 lines, so the row needs 3 × 1.5 + 2 × 0.35 + 0.45 = 5.65.
                        double usableWidth = Math.Max(cellHeight * 2.0, width - 2.0 * horizontalPadding - cellHeight * 0.4);
                        double charWidth = cellHeight * 0.7;
                        double needed = Math.Max(1, (int)Math.Ceiling(cellText.Length * charWidth / usableWidth)) * (cellHeight * 1.5) + 2.0 * verticalPadding + cellHeight * 0.45;
                        if (needed > required)
                        {
                            required = needed;
                        }
                    }
                    try
                    {
                        // If the table reports a larger minimum height, that minimum plus half the
                        // vertical padding is used.
                        double minimum = table.Rows[row].MinimumHeight;
                        if (minimum > required)
                        {
                            required = minimum + verticalPadding * 0.5;
                        }
                    }
                    catch
                    {
                    }
                    table.Rows[row].Height = required;
                }
                table.GenerateLayout();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies a named table style while keeping the tables' text sizes. It covers every table
        /// in the current space, tool-layer tables in model space, and tool-layer tables on the
        /// layout last used by DrawSublotTables. It returns false when the style cannot be resolved
        /// or no table was changed.
        /// </summary>
        public static bool ApplyTableStyleByName(string styleName, out string message)
        {
            message = "";
            int updated = 0;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                message = "No hay documento activo.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(styleName))
            {
                message = "Indique el nombre del estilo de tabla.";
                return false;
            }
            Database db = doc.Database;
            Editor editor = doc.Editor;
            try
            {
                using (doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        ObjectId styleId = DrawingTemplates.ImportTableStyle(db, tr, styleName);
                        if (styleId.IsNull)
                        {
                            message = "No se encontró el estilo de tabla '" + styleName + "'.";
                            return false;
                        }
                        // visited keeps a table from being counted twice when two of the scanned
                        // spaces are the same.
                        HashSet<ObjectId> visited = new HashSet<ObjectId>();

                        void ApplyStyle(BlockTableRecord space, bool onlyToolLayers)
                        {
                            foreach (ObjectId id in space)
                            {
                                if (!visited.Add(id))
                                {
                                    continue;
                                }
                                Table table = tr.GetObject(id, OpenMode.ForRead) as Table;
                                if (table == null || table.IsErased)
                                {
                                    continue;
                                }
                                if (onlyToolLayers && !table.Layer.Equals("CYLAVEL_TABLAS_LD", StringComparison.OrdinalIgnoreCase) && !table.Layer.Equals("TABLAS_LOTES", StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }
                                // The title and header heights are read before the style change
                                // and written back afterwards; the header height goes onto every
                                // row from row 1 down.
                                double titleHeight = table.Rows.Count > 0 ? table.Cells[0, 0].TextHeight.GetValueOrDefault() : 0.0;
                                double textHeight = table.Rows.Count > 1 ? table.Cells[1, 0].TextHeight.GetValueOrDefault() : 0.0;
                                table.UpgradeOpen();
                                table.TableStyle = styleId;
                                if (titleHeight > 0.05)
                                {
                                    table.Cells[0, 0].TextHeight = titleHeight;
                                }
                                if (textHeight > 0.05)
                                {
                                    for (int row = 1; row < table.Rows.Count; row++)
                                    {
                                        for (int col = 0; col < table.Columns.Count; col++)
                                        {
                                            table.Cells[row, col].TextHeight = textHeight;
                                        }
                                    }
                                }
                                // Passing 0 as the row height makes FitTableRows derive the base
                                // height from the text size.
                                FitTableRows(table, 0.0, titleHeight, textHeight);
                                updated++;
                            }
                        }

                        // The current space is scanned without a layer filter; the other spaces
                        // only for tables on CYLAVEL_TABLAS_LD or TABLAS_LOTES.
                        ApplyStyle((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead), false);
                        ObjectId modelSpaceId = SymbolUtilityServices.GetBlockModelSpaceId(db);
                        if (db.CurrentSpaceId != modelSpaceId)
                        {
                            ApplyStyle((BlockTableRecord)tr.GetObject(modelSpaceId, OpenMode.ForRead), true);
                        }
                        if (lastLayoutTables.HasValue && LayoutManager.Current.LayoutExists(lastLayoutTables.Value.layoutLotes))
                        {
                            ObjectId layoutId = LayoutManager.Current.GetLayoutId(lastLayoutTables.Value.layoutLotes);
                            Layout layout = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
                            if (layout.BlockTableRecordId != db.CurrentSpaceId)
                            {
                                ApplyStyle((BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead), true);
                            }
                        }
                        tr.Commit();
                    }
                }
                editor.Regen();
                // Restyling zero tables is reported as a failure.
                if (updated == 0)
                {
                    message = "No se encontraron tablas para actualizar.";
                    return false;
                }
                message = string.Format("Estilo de tabla '{0}' aplicado a {1} tabla(s).", (object)styleName, (object)updated);
                return true;
            }
            catch (Exception ex)
            {
                message = "Error al aplicar el estilo de tabla: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Rebuilds tables after the lots change. Model-space vertex tables are redrawn at the last
        /// origin if any exist on CYLAVEL_TABLAS_LD, and layout tables are rebuilt from the last
        /// DrawSublotTables arguments. Errors in either part are swallowed.
        /// </summary>
        public static void RefreshSubdivisionDrawing(Boundary predio, List<Annotation> lots, string tableStyleName, string layoutLotesObj)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || lots == null || lots.Count == 0)
            {
                return;
            }
            if (lastVertexTableOrigin.HasValue)
            {
                try
                {
                    bool hasTables = false;
                    using (doc.LockDocument())
                    {
                        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                        {
                            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead))
                            {
                                Table table = tr.GetObject(id, OpenMode.ForRead) as Table;
                                if (table != null && !table.IsErased && table.Layer.Equals("CYLAVEL_TABLAS_LD", StringComparison.OrdinalIgnoreCase))
                                {
                                    hasTables = true;
                                    break;
                                }
                            }
                            tr.Commit();
                        }
                    }
                    if (hasTables)
                    {
                        // DrawSublotAreaTable itself erases the tables layer before redrawing.
                        DrawSublotAreaTable(lots, tableStyleName, out string ignored, predio, lastIncludeMatrix, lastVertexTableOrigin.Value);
                    }
                }
                catch
                {
                }
            }
            if (lastLayoutTables.HasValue)
            {
                var info = lastLayoutTables.Value;
                // The given layout name is used when that layout exists; otherwise the remembered
                // one is used.
                string layoutName = !string.IsNullOrWhiteSpace(layoutLotesObj) && LayoutManager.Current.LayoutExists(layoutLotesObj) ? layoutLotesObj : info.layoutLotes;
                if (!string.IsNullOrWhiteSpace(layoutName) && LayoutManager.Current.LayoutExists(layoutName))
                {
                    try
                    {
                        Database db = doc.Database;
                        using (doc.LockDocument())
                        {
                            using (Transaction tr = db.TransactionManager.StartTransaction())
                            {
                                ObjectId layoutId = LayoutManager.Current.GetLayoutId(layoutName);
                                Layout layout = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
                                // Old layout tables on TABLAS_LOTES are erased and committed
                                // before the redraw.
                                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite))
                                {
                                    Table table = tr.GetObject(id, OpenMode.ForRead) as Table;
                                    if (table != null && !table.IsErased && table.Layer.Equals("TABLAS_LOTES", StringComparison.OrdinalIgnoreCase))
                                    {
                                        table.UpgradeOpen();
                                        table.Erase();
                                    }
                                }
                                tr.Commit();
                            }
                            string previousLayout = LayoutManager.Current.CurrentLayout;
                            bool switchLayout = !previousLayout.Equals(layoutName, StringComparison.OrdinalIgnoreCase);
                            // DrawSublotTables draws into the current layout, so the target layout
                            // is made current for the call and the previous layout is restored
                            // afterwards, even on error.
                            if (switchLayout)
                            {
                                LayoutManager.Current.CurrentLayout = layoutName;
                            }
                            try
                            {
                                // A new style name wins; a blank one reuses the remembered name.
                                string styleName = string.IsNullOrWhiteSpace(tableStyleName) ? info.nombreEstiloTablaObj : tableStyleName;
                                DrawSublotTables(db, lots, styleName, info.estiloTablaObj, info.xObj, info.yObj, info.anchoPredio, info.altoPredio);
                            }
                            finally
                            {
                                if (switchLayout && LayoutManager.Current.LayoutExists(previousLayout))
                                {
                                    LayoutManager.Current.CurrentLayout = previousLayout;
                                }
                            }
                        }
                        doc.Editor.Regen();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Immutable 2D vector used by all the geometry in this class.
        /// </summary>
        private readonly struct Vector2
        {
            public readonly double X;

            public readonly double Y;

            public Vector2(double x, double y)
            {
                X = x;
                Y = y;
            }

            public static Vector2 operator +(Vector2 left, Vector2 right)
            {
                return new Vector2(left.X + right.X, left.Y + right.Y);
            }

            public static Vector2 operator -(Vector2 left, Vector2 right)
            {
                return new Vector2(left.X - right.X, left.Y - right.Y);
            }

            public static Vector2 operator *(Vector2 vector, double factor)
            {
                return new Vector2(vector.X * factor, vector.Y * factor);
            }

            public double Dot(Vector2 other)
            {
                return X * other.X + Y * other.Y;
            }

            /// <summary>
            /// Z component of the 3D cross product: positive when other lies counterclockwise from
            /// this vector.
            /// </summary>
            public double Cross(Vector2 other)
            {
                return X * other.Y - Y * other.X;
            }

            public double Length
            {
                get { return Math.Sqrt(X * X + Y * Y); }
            }

            /// <summary>
            /// Unit vector. A length of 1e-12 or less, or a NaN length, returns (1,0) instead of
            /// dividing.
            /// </summary>
            public Vector2 Normalized()
            {
                double length = Length;
                if (!(length > 1E-12))
                {
                    return new Vector2(1.0, 0.0);
                }
                return new Vector2(X / length, Y / length);
            }
        }
    }
}
