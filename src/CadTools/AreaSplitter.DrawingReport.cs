/*
 * Builds a text report of the active drawing for the assistant chat without writing to it, and
 * picks one plot outline to describe in detail. Under a document lock and one transaction, it
 * reads the current layer and any preselected objects, counts entities per layer over Model Space,
 * and keeps up to 12 closed polylines. The plot comes from the first suitable preselected
 * polyline, then from the points in the request, then from the first kept closed polyline. The
 * result is a new BoundaryInfo holding the report text, the plot points, its centre and its layer.
 * If there is no active document or anything throws, the request comes back unchanged.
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

namespace CadTools
{
    public static partial class AreaSplitter
    {
        /// <summary>
        /// Читает активный DWG без выполнения операций записи и возвращает сводку по слоям,
        /// закрытым полилиниям и выбранному участку.
        /// </summary>
        public static BoundaryInfo? BuildReport(BoundaryInfo? request)
        {
            // With no open drawing there is nothing to read, so the caller gets back exactly the
            // object it passed in, which may be null.
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null)
            {
                return request;
            }

            try
            {
                // The lock lets the drawing be read from outside a command context. All reads
                // share this one transaction, which is committed at the end even though nothing is
                // written.
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Database db = doc.Database;
                    // Falls back to "Model" when no layout name is reported, and to layer "0" when
                    // the current-layer id does not open as a layer record.
                    string layoutName = LayoutManager.Current.CurrentLayout ?? "Model";
                    string layerName = "0";
                    if (tr.GetObject(db.Clayer, OpenMode.ForRead) is LayerTableRecord currentLayer)
                    {
                        layerName = currentLayer.Name;
                    }

                    // The ids are copied out here and resolved later, after the Model Space scan.
                    // Their count goes into the report whatever object types they are.
                    List<ObjectId> impliedIds = new List<ObjectId>();
                    try
                    {
                        PromptSelectionResult implied = doc.Editor.SelectImplied();
                        if (implied.Status == PromptStatus.OK && implied.Value is object && implied.Value.Count > 0)
                        {
                            foreach (ObjectId id in implied.Value.GetObjectIds())
                            {
                                impliedIds.Add(id);
                            }
                        }
                    }
                    catch
                    {
                        // Некоторые хосты не дают implied selection; чтение продолжается по всему Model Space.
                    }

                    BlockTableRecord model = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    LayerTable layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    // Seeding every layer with a count of 0 and its own ACI colour lets layers
                    // without objects keep their colour. Keys ignore case, so an entity's layer
                    // name matches its table entry regardless of case.
                    Dictionary<string, (int Count, short Color)> usedLayers = new Dictionary<string, (int Count, short Color)>(StringComparer.OrdinalIgnoreCase);
                    foreach (ObjectId id in layers)
                    {
                        if (tr.GetObject(id, OpenMode.ForRead) is LayerTableRecord layer)
                        {
                            usedLayers[layer.Name] = (0, layer.Color.ColorIndex);
                        }
                    }

                    List<(string Handle, string Layer, List<Point2d> Points, double Area, double Length, Point3d Center)> closedPolylines = new List<(string Handle, string Layer, List<Point2d> Points, double Area, double Length, Point3d Center)>();
                    Dictionary<string, int> oksRules = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    int entityCount = 0;
                    int textCount = 0;
                    int blockCount = 0;

                    foreach (ObjectId id in model)
                    {
                        if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity)
                        {
                            continue;
                        }

                        entityCount++;
                        string entityLayer = entity.Layer ?? "0";
                        // A layer found only on entities and not in the table is added with the
                        // entity's own colour index instead of a layer colour.
                        if (usedLayers.TryGetValue(entityLayer, out (int Count, short Color) oldLayer))
                        {
                            usedLayers[entityLayer] = (oldLayer.Count + 1, oldLayer.Color);
                        }
                        else
                        {
                            usedLayers[entityLayer] = (1, (short)entity.ColorIndex);
                        }

                        string typeName = entity.GetRXClass()?.Name ?? entity.GetType().Name;
                        // Runtime class names starting with this prefix are tallied under the rest
                        // of the name. The bare prefix tallies under an empty key.
                        if (typeName.StartsWith("AcDbOksResident", StringComparison.OrdinalIgnoreCase))
                        {
                            string ruleSetId = typeName.Replace("AcDbOksResident", string.Empty);
                            oksRules[ruleSetId] = oksRules.TryGetValue(ruleSetId, out int ruleSetCount) ? ruleSetCount + 1 : 1;
                        }

                        if (entity is Polyline polyline)
                        {
                            List<Point2d> points = PolylineToPoints(polyline);
                            // A polyline also counts as closed when it is not flagged closed but
                            // its start and end lie within 0.001 drawing units and it has at least
                            // three points.
                            bool closed = polyline.Closed || (points.Count >= 3 && polyline.StartPoint.DistanceTo(polyline.EndPoint) <= 0.001);
                            // Only the first 12 closed polylines in Model Space order are kept.
                            // The closed-polyline count printed in the report therefore never goes
                            // above 12.
                            if (closed && points.Count >= 3 && closedPolylines.Count < 12)
                            {
                                closedPolylines.Add((polyline.Handle.ToString(), entityLayer, points, PolygonArea(points), polyline.Length, Centroid(points)));
                            }
                        }
                        else if (entity is DBText || entity is MText)
                        {
                            textCount++;
                        }
                        else if (entity is BlockReference)
                        {
                            blockCount++;
                        }
                    }

                    List<Point2d> selectedPoints = new List<Point2d>();
                    Point3d? centerForSelection = null;
                    string selectedLayer = string.Empty;
                    string selectionSource = string.Empty;
                    // The first preselected polyline with at least three points wins, and all
                    // other preselected objects are ignored. It does not have to be closed.
                    foreach (ObjectId id in impliedIds)
                    {
                        if (tr.GetObject(id, OpenMode.ForRead) is Polyline polyline)
                        {
                            List<Point2d> points = PolylineToPoints(polyline);
                            if (points.Count >= 3)
                            {
                                selectedPoints = points;
                                centerForSelection = Centroid(points);
                                selectedLayer = polyline.Layer ?? "0";
                                selectionSource = "implied selection";
                                break;
                            }
                        }
                    }

                    // The points are copied into a new list so the result does not share the
                    // request's list. The centre is reused from the request rather than
                    // recomputed.
                    if (selectedPoints.Count < 3 && request is not null && request.Points.Count >= 3)
                    {
                        selectedPoints = new List<Point2d>(request.Points);
                        centerForSelection = request.Center;
                        selectedLayer = request.Layer;
                        selectionSource = "selection already sent in chat";
                    }

                    // The last fallback takes the first kept closed polyline, so which one is
                    // chosen depends on Model Space iteration order.
                    if (selectedPoints.Count < 3 && closedPolylines.Count > 0)
                    {
                        (string Handle, string Layer, List<Point2d> Points, double Area, double Length, Point3d Center) firstClosed = closedPolylines[0];
                        selectedPoints = firstClosed.Points;
                        centerForSelection = firstClosed.Center;
                        selectedLayer = firstClosed.Layer;
                        selectionSource = closedPolylines.Count == 1 ? "first closed polyline in Model Space" : string.Format("first of {0} closed polylines in Model Space", closedPolylines.Count);
                    }

                    StringBuilder summary = new StringBuilder();
                    summary.AppendLine("CWCHATDWGREAD — фактическая геометрия активного DWG");
                    summary.AppendLine($"Документ: {Path.GetFileName(doc.Name)}; layout: {layoutName}; активный слой: {layerName}");
                    summary.AppendLine($"Объектов Model Space: {entityCount}; закрытых полилиний: {closedPolylines.Count}; текстов: {textCount}; блоков: {blockCount}; явных selection objects: {impliedIds.Count}.");
                    if (oksRules.Count > 0)
                    {
                        List<string> ruleParts = new List<string>();
                        foreach (KeyValuePair<string, int> rule in oksRules)
                        {
                            ruleParts.Add($"{rule.Key}={rule.Value}");
                        }
                        summary.AppendLine("Правила ОКС: " + string.Join(", ", ruleParts));
                    }

                    summary.AppendLine("Слои:");
                    int layerLineCount = 0;
                    // Layers print in insertion order: table layers first, then layers seen only
                    // on entities. Empty layers are skipped except "0", and output stops after 22
                    // lines.
                    foreach (KeyValuePair<string, (int Count, short Color)> layerInfo in usedLayers)
                    {
                        if (layerInfo.Value.Count == 0 && layerInfo.Key != "0")
                        {
                            continue;
                        }

                        summary.AppendLine($"- {layerInfo.Key}: объекты={layerInfo.Value.Count}, ACI цвет={layerInfo.Value.Color}");
                        layerLineCount++;
                        if (layerLineCount >= 22)
                        {
                            break;
                        }
                    }

                    if (closedPolylines.Count > 0)
                    {
                        summary.AppendLine("Закрытые полилинии:");
                        for (int j = 0; j < closedPolylines.Count; j++)
                        {
                            (string Handle, string Layer, List<Point2d> Points, double Area, double Length, Point3d Center) item = closedPolylines[j];
                            // Areas are reported in m² and divided by 10000 for hectares. For
                            // example, an area of 25000 gives ≈2.5 га. Invariant culture keeps the
                            // decimal point stable for the chat.
                            summary.AppendLine(string.Format(CultureInfo.InvariantCulture, "- #{0}: слой={1}, вершины={2}, площадь={3:0.###} м² (≈{4:0.####} га); длина={5:0.###} м; центр={6:0.###}, {7:0.###}", j + 1, item.Layer, item.Points.Count, item.Area, item.Area / 10000.0, item.Length, item.Center.X, item.Center.Y));
                        }
                    }

                    if (selectedPoints.Count >= 3)
                    {
                        // Area and length are recomputed from the point list because the request
                        // fallback has no polyline to ask.
                        double selectedArea = PolygonArea(selectedPoints);
                        double selectedLength = PerimeterLength(selectedPoints);
                        summary.AppendLine("ГЛАВНЫЙ УЧАСТОК для ответа (" + selectionSource + "): слой=" + selectedLayer + ".");
                        summary.AppendLine(string.Format(CultureInfo.InvariantCulture, "площадь={0:0.###} м², ≈{1:0.####} га, длина сегментов={2:0.###} м, вершин={3}", selectedArea, selectedArea / 10000.0, selectedLength, selectedPoints.Count));
                        // Each row pairs a point with the next and wraps to the first. For 4
                        // points the rows are 1→2, 2→3, 3→4 and 4→1. Above 80 points only the
                        // first 80 sides are listed.
                        int rowCount = Math.Min(selectedPoints.Count, 80);
                        for (int i = 0; i < rowCount; i++)
                        {
                            Point2d p1 = selectedPoints[i];
                            Point2d p2 = selectedPoints[(i + 1) % selectedPoints.Count];
                            summary.AppendLine(string.Format(CultureInfo.InvariantCulture, "- точка {0}: {1:0.###}, {2:0.###}; {0}→{3} длина≈{4:0.###} м, направление {5}", i + 1, p1.X, p1.Y, ((i + 1) % selectedPoints.Count) + 1, p1.GetDistanceTo(p2), FormatBearing(p1, p2)));
                        }
                    }

                    // An earlier stored selection is echoed only when the request has both a
                    // non-blank SelectionId and non-blank Details.
                    if (request is not null && !string.IsNullOrWhiteSpace(request.SelectionId) && !string.IsNullOrWhiteSpace(request.Details))
                    {
                        summary.AppendLine("Ранее записанный выделенный участок: " + request.Details);
                    }

                    // Committing ends the read-only transaction normally. Nothing was opened for
                    // write, so the drawing stays unchanged.
                    tr.Commit();

                    BoundaryInfo result = new BoundaryInfo();
                    // Summary is the one-line status, while Details carries the full multi-line
                    // report built above.
                    result.Summary = selectedPoints.Count >= 3
                        ? string.Format(CultureInfo.InvariantCulture, "DWG прочитан: {0}; выбранный контур={1:0.###} м², вершин={2}", Path.GetFileName(doc.Name), PolygonArea(selectedPoints), selectedPoints.Count)
                        : string.Format("DWG прочитан: {0}; объектов={1}; площадных контуров={2}; выбранный контур=не найден", Path.GetFileName(doc.Name), entityCount, closedPolylines.Count);
                    result.Details = summary.ToString();
                    // When no plot was found, the request's centre, if any, is kept rather than
                    // dropped.
                    result.Center = centerForSelection.HasValue ? centerForSelection : request?.Center;
                    result.EntityCount = entityCount;
                    result.Points = selectedPoints;
                    result.HasRegion = selectedPoints.Count >= 3;
                    // This parses as selectedLayer when it is non-blank, otherwise the request's
                    // layer, and "0" only when there is no request or its layer is null.
                    result.Layer = !string.IsNullOrWhiteSpace(selectedLayer) ? selectedLayer : request?.Layer ?? "0";
                    // The selection id is carried over from the request unchanged, so the caller's
                    // id survives a re-read.
                    result.SelectionId = request?.SelectionId ?? string.Empty;
                    return result;
                }
            }
            catch
            {
                // Any failure while reading throws away the partial report, and the caller
                // receives its own request object back.
                return request;
            }
        }
    }
}
