/*
 * Provides four commands that read closed polylines and single-line texts from model space and
 * draw result tables or report a scale. CalculateScale turns a picked polyline's extents into a
 * standard scale and stores it in a shared field that GetScaleValue exposes. The three table
 * commands prompt for input, open one transaction, and gather data with CollectTableRows and/or
 * CollectAreas. They then pass that data to DrawRowTables and/or DrawAreaTables, which append
 * Table entities to model space or a paper layout and commit once at the end. Polylines are
 * grouped by layer name, and a polyline belongs to a lot or boundary when its centroid lies inside
 * that shape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadTools;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ResourceStrings = global::Resources.ResourceStrings;

namespace App
{
    public static class TableCommands
    {
        /// <summary>
        /// Shared scale that starts at 1000 and changes only when CalculateScale reaches a
        /// polyline; the early returns of 1000 leave it untouched.
        /// </summary>
        private static double scaleValue = 1000;

        public static double GetScaleValue() => scaleValue;

        private static void SetScaleValue(double value) => scaleValue = value;

        /// <summary>
        /// Lets the user pick one polyline and prints its suggested scale; cancelling the pick ends
        /// the command silently. Calling it also updates the stored scale as a side effect of
        /// CalculateScale.
        /// </summary>
        public static void ReportPolylineScale()
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            var editor = document.Editor;
            var entityOptions = new PromptEntityOptions(ResourceStrings.aeH());
            entityOptions.SetRejectMessage(ResourceStrings.JY());
            // With exactMatch true only lightweight Polyline objects pass, not Polyline2d or
            // Polyline3d, and other picks show the reject message.
            entityOptions.AddAllowedClass(typeof(Polyline), true);
            var entityResult = editor.GetEntity(entityOptions);
            if (entityResult.Status != PromptStatus.OK) return;
            var scale = CalculateScale(entityResult.ObjectId);
            editor.WriteMessage(string.Format(ResourceStrings.aeh(), scale));
        }

        /// <summary>
        /// Returns 1000 for a null id, no active document, or an id that is not a Polyline.
        /// Otherwise the extents are read inside a read-only transaction.
        /// </summary>
        public static double CalculateScale(ObjectId polylineId)
        {
            if (polylineId.IsNull) return 1000;
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return 1000;
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                if (!(transaction.GetObject(polylineId, OpenMode.ForRead) is Polyline polyline)) return 1000;
                var extents = polyline.GeometricExtents;
                var height = extents.MaxPoint.Y - extents.MinPoint.Y;
                // The larger extent side is divided by .24 to get the needed scale denominator, so
                // a 120 by 80 outline gives 120 / .24 = 500.
                var required = Math.Max(extents.MaxPoint.X - extents.MinPoint.X, height) / .24;
                // Math.Round uses banker's rounding by default, so the next line raises any result
                // that rounded down. Together they act as a ceiling to a multiple of 50: 541.67
                // rounds to 550 and stays, while 520.83 rounds to 500 and is raised to 550.
                var rounded = Math.Round(required / 50) * 50;
                var target = rounded < required ? rounded + 50 : rounded;
                var standardScales = new[] { 100.0, 150, 200, 250, 400, 500, 750, 1000, 1250, 1500, 2000, 2500, 4000, 5000, 7500, 10000, 15000, 20000, 25000 };
                // Defaults to the largest scale so a target above 25000 still gets 25000 rather
                // than falling through.
                var scale = standardScales[standardScales.Length - 1];
                // The list is ascending, so the first candidate at or above the target is the
                // smallest fitting scale; a target of 550 picks 750, and a target of 500 picks
                // 500.
                foreach (var candidate in standardScales)
                    if (candidate >= target)
                    {
                        scale = candidate;
                        break;
                    }
                SetScaleValue(scale);
                transaction.Commit();
                return scale;
            }
        }

        /// <summary>
        /// Draws one table per selected lot plus a summary table, all in model space at a picked
        /// point. Both the per-lot and the summary tables get the same table style.
        /// </summary>
        public static void BuildBomTables()
        {
            TextAndTableSetup.BuildDrawingStandards();
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            var editor = document.Editor;
            var database = document.Database;
            var pointResult = editor.GetPoint(new PromptPointOptions(ResourceStrings.aeI()));
            if (pointResult.Status != PromptStatus.OK)
            {
                LotTools.ShowError(ResourceStrings.of());
                return;
            }
            // Z is dropped so the tables sit on the XY plane whatever elevation the picked point
            // had.
            var insertPoint = new Point3d(pointResult.Value.X, pointResult.Value.Y, 0);
            // Only entities whose DXF type name and layer both match the resource values can be
            // selected. The layer is the same one CollectTableRows searches for lot number texts
            // and CollectAreas uses for lots.
            var filter = new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, ResourceStrings.kY()),
                new TypedValue((int)DxfCode.LayerName, ResourceStrings.PU())
            });
            var selectionOptions = new PromptSelectionOptions { MessageForAdding = ResourceStrings.aei() };
            var selectionResult = editor.GetSelection(selectionOptions, filter);
            if (selectionResult.Status != PromptStatus.OK || selectionResult.Value.Count == 0)
            {
                LotTools.ShowError(ResourceStrings.aeJ());
                return;
            }
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
                var textStyleId = LotTools.GetTextStyleId(database, transaction, ResourceStrings.GN());
                var tableStyleId = GetTableStyleId(database, transaction, ResourceStrings.Oy());
                // Lot data comes from the selected ids, but number texts, code texts and sub-areas
                // are searched across all of model space.
                var rows = CollectTableRows(modelSpace, transaction, selectionResult.Value.GetObjectIds());
                // Returning inside the using block disposes the transaction uncommitted, so no
                // tables are added.
                if (rows.Count == 0) return;
                DrawRowTables(modelSpace, transaction, insertPoint, rows, tableStyleId, tableStyleId, textStyleId);
                transaction.Commit();
                editor.Regen();
            }
        }

        /// <summary>
        /// Sums land-use areas inside a picked outline and draws the two area tables at a picked
        /// point. Unlike BuildSummaryTables, it draws no per-lot tables.
        /// </summary>
        public static void BuildPolylineTables()
        {
            TextAndTableSetup.BuildDrawingStandards();
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            var editor = document.Editor;
            var database = document.Database;
            var entityOptions = new PromptEntityOptions(ResourceStrings.ux());
            entityOptions.SetRejectMessage(ResourceStrings.JY());
            entityOptions.AddAllowedClass(typeof(Polyline), true);
            var entityResult = editor.GetEntity(entityOptions);
            if (entityResult.Status != PromptStatus.OK)
            {
                LotTools.ShowError(ResourceStrings.Jy());
                return;
            }
            var pointResult = editor.GetPoint(new PromptPointOptions(ResourceStrings.aej()));
            if (pointResult.Status != PromptStatus.OK)
            {
                LotTools.ShowError(ResourceStrings.of());
                return;
            }
            var insertPoint = new Point3d(pointResult.Value.X, pointResult.Value.Y, 0);
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                // Opened for write only so its elevation can be reset below; the cast assumes the
                // pick filter already guaranteed a Polyline.
                var boundary = (Polyline)transaction.GetObject(entityResult.ObjectId, OpenMode.ForWrite);
                // Elevations within 1e-9 of zero are treated as zero and left unchanged.
                if (Math.Abs(boundary.Elevation) > 1e-9)
                    boundary.Elevation = 0;
                var modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
                var textStyleId = LotTools.GetTextStyleId(database, transaction, ResourceStrings.GN());
                var tableStyleId = GetTableStyleId(database, transaction, ResourceStrings.Oy());
                var areas = CollectAreas(modelSpace, transaction, boundary);
                // Returning here leaves the transaction uncommitted, so nothing is saved,
                // including the elevation reset.
                if (areas.count == 0)
                {
                    LotTools.ShowError(ResourceStrings.uY());
                    return;
                }
                // boundary.Area is the total that every percentage in DrawAreaTables is measured
                // against.
                DrawAreaTables(modelSpace, transaction, insertPoint, boundary.Area, areas.recNAreaCimiento, areas.recAreaPro, areas.recAreaDescanso, areas.recAreaAra, areas.recAreaOtros, tableStyleId, textStyleId);
                transaction.Commit();
                editor.Regen();
            }
        }

        /// <summary>
        /// Draws the per-lot tables, the lot summary and both area tables together, in the current
        /// layout or model space. The outline can come from DrawingSettings.FirstLayerId(), so the
        /// user may not need to pick anything.
        /// </summary>
        public static void BuildSummaryTables()
        {
            TextAndTableSetup.BuildDrawingStandards();
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            var editor = document.Editor;
            var database = document.Database;
            var layoutManager = LayoutManager.Current;
            var currentLayout = layoutManager.CurrentLayout;
            // Any layout whose name differs, ignoring case, from the resource layout name counts
            // as paper space, and the tables are then placed in that layout.
            var inPaperSpace = !currentLayout.Equals(ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase);
            Point3d insertPoint;
            // In paper space, a nonzero DrawingSettings.Width() or Radius (beyond 1e-6) is used as
            // the insertion point and the prompt is skipped. Only when both are near zero, or in
            // model space, is the user asked for a point.
            if (inPaperSpace && (Math.Abs(DrawingSettings.Width()) > 1e-6 || Math.Abs(DrawingSettings.Radius()) > 1e-6)) insertPoint = new Point3d(DrawingSettings.Width(), DrawingSettings.Radius(), 0);
            else
            {
                var pointResult = editor.GetPoint(new PromptPointOptions(ResourceStrings.aeK()));
                if (pointResult.Status != PromptStatus.OK) return;
                insertPoint = new Point3d(pointResult.Value.X, pointResult.Value.Y, 0);
            }
            var boundaryId = DrawingSettings.FirstLayerId();
            // A stored outline id that is null or erased falls back to an interactive pick.
            if (boundaryId.IsNull || boundaryId.IsErased)
            {
                // Switches to the resource layout so the user picks the outline there, since it
                // lives in model space.
                if (inPaperSpace) layoutManager.CurrentLayout = ResourceStrings.ak();
                try
                {
                    var entityOptions = new PromptEntityOptions(ResourceStrings.ux());
                    entityOptions.SetRejectMessage(ResourceStrings.JY());
                    entityOptions.AddAllowedClass(typeof(Polyline), true);
                    var entityResult = editor.GetEntity(entityOptions);
                    if (entityResult.Status != PromptStatus.OK) return;
                    boundaryId = entityResult.ObjectId;
                }
                finally
                {
                    // The finally block restores the original layout even when the pick is
                    // cancelled. It only switches when the current layout actually changed.
                    if (inPaperSpace && !layoutManager.CurrentLayout.Equals(currentLayout, StringComparison.OrdinalIgnoreCase)) layoutManager.CurrentLayout = currentLayout;
                }
            }
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                // Returns uncommitted if the id no longer refers to a Polyline, for example a
                // stored id of another entity type.
                if (!(transaction.GetObject(boundaryId, OpenMode.ForRead) is Polyline boundary)) return;
                // Read-only here because model space is only scanned; new tables go to
                // targetSpace, which is opened for write.
                var modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
                var targetSpace = GetTargetSpace(database, transaction, inPaperSpace, currentLayout);
                var textStyleId = LotTools.GetTextStyleId(database, transaction, ResourceStrings.GN());
                var rowTableStyleId = GetTableStyleId(database, transaction, ResourceStrings.JZ());
                var summaryTableStyleId = GetTableStyleId(database, transaction, ResourceStrings.pA());
                var areas = CollectAreas(modelSpace, transaction, boundary);
                if (areas.ids.Count == 0)
                {
                    LotTools.ShowError(ResourceStrings.uY());
                    return;
                }
                // Only lots whose centroid lies inside the outline are tabulated, unlike
                // BuildBomTables, which uses a selection.
                var rows = CollectTableRows(modelSpace, transaction, areas.ids);
                DrawRowTables(targetSpace, transaction, insertPoint, rows, rowTableStyleId, summaryTableStyleId, textStyleId);
                // The summary has n + 3 rows of height 3, so offsetting by n + 4 rows leaves one
                // row height of space below it. With 5 lots the area tables start 27 units down,
                // under a 24-unit summary.
                var rowCount = rows.Count + 4;
                // The same 43-unit X offset as the summary table, so the area tables line up under
                // it.
                var areaTablePoint = new Point3d(insertPoint.X + 43, insertPoint.Y - 3 * rowCount, 0);
                DrawAreaTables(targetSpace, transaction, areaTablePoint,
                    boundary.Area, areas.recNAreaCimiento, areas.recAreaPro, areas.recAreaDescanso, areas.recAreaAra, areas.recAreaOtros, summaryTableStyleId, textStyleId);
                transaction.Commit();
                editor.Regen();
            }
        }

        /// <summary>
        /// Builds one TableRow per closed lot polyline in lotIds, listing the sub-areas whose
        /// centroids fall inside it. It uses two passes over the given space: the first gathers
        /// texts and the second gathers sub-area polylines.
        /// </summary>
        private static List<TableRow> CollectTableRows(BlockTableRecord space, Transaction transaction, IEnumerable<ObjectId> lotIds)
        {
            var numberTexts = new List<(string num, Point2d pt)>();
            var codeTexts = new List<(string code, Point2d pt)>();
            var subAreas = new List<(Polyline pl, Point2d c, List<Point2d> v)>();
            foreach (var entityId in space)
            {
                if (!(transaction.GetObject(entityId, OpenMode.ForRead) is DBText text)) continue;
                // Justified text keeps its real insertion point in AlignmentPoint, while
                // left/baseline text uses Position. Picking the right one keeps point-in-polygon
                // tests accurate.
                var position = text.HorizontalMode != TextHorizontalMode.TextLeft ||
                         text.VerticalMode != TextVerticalMode.TextBase
                    ? text.AlignmentPoint
                    : text.Position;
                var point = new Point2d(position.X, position.Y);
                // Texts on the lot layer supply lot names, and texts on the second layer supply
                // sub-area numbers; text on other layers is ignored.
                if (text.Layer.Equals(ResourceStrings.PU(), StringComparison.OrdinalIgnoreCase)) numberTexts.Add((text.TextString.Trim(), point));
                else if (text.Layer.Equals(ResourceStrings.PV(), StringComparison.OrdinalIgnoreCase))
                    codeTexts.Add((text.TextString.Trim(), point));
            }
            foreach (var entityId in space)
            {
                if (!(transaction.GetObject(entityId, OpenMode.ForRead) is Polyline subArea)) continue;
                // Open polylines are skipped because their area and inside tests would not
                // describe a region.
                if (!subArea.Closed || !subArea.Layer.Equals(ResourceStrings.Pt(), StringComparison.OrdinalIgnoreCase)) continue;
                var centroid = LotTools.GetPolygonCentroid(subArea);
                // Centroid and vertex list are computed once here and reused for every lot and
                // code-text test below.
                subAreas.Add((subArea, new Point2d(centroid.X, centroid.Y), LotTools.GetPolylineVertices(subArea, 8)));
            }
            var rows = new List<TableRow>();
            var lotCounter = 1;
            foreach (var lotId in lotIds)
            {
                if (!(transaction.GetObject(lotId, OpenMode.ForRead) is Polyline lot) || !lot.Closed) continue;
                var lotVertices = LotTools.GetPolylineVertices(lot, 8);
                // When no text lies inside, FirstOrDefault returns a default tuple whose num is
                // null, which triggers the fallback name.
                var numberText = numberTexts.FirstOrDefault(t => LotTools.IsPointInside(t.pt, lotVertices));
                // The counter advances for every closed lot, named or not. If the first two lots
                // have texts and the third has none, the third gets the formatted name with 3.
                var lotName = string.IsNullOrEmpty(numberText.num) ? string.Format(ResourceStrings.aek(), lotCounter) : numberText.num;
                lotCounter++;
                var segments = new List<(int num, double area, double length)>();
                var segmentCounter = 1;
                foreach (var subArea in subAreas)
                {
                    // A sub-area is assigned by its centroid alone, so a sub-area whose centroid
                    // lies in two overlapping lots appears in both.
                    if (!LotTools.IsPointInside(subArea.c, lotVertices)) continue;
                    // segmentCounter++ runs as an argument even when a code text is found, so
                    // fallback numbers count every sub-area in the lot. The second sub-area
                    // without a code gets 2 if the first had one.
                    var segmentNumber = LotTools.ParseInt(codeTexts.FirstOrDefault(t => LotTools.IsPointInside(t.pt, subArea.v)).code, segmentCounter++);
                    segments.Add((segmentNumber, subArea.pl.Area, subArea.pl.Length));
                }
                // Segments are ordered numerically by their number, not by drawing order.
                segments = segments.OrderBy(s => s.num).ToList();
                rows.Add(new TableRow
                {
                    Name = lotName,
                    Area = lot.Area,
                    Length = lot.Length,
                    Segments = segments
                });
            }
            // Names sort as strings ignoring case, so lot "10" comes before lot "2".
            return rows.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Sums the areas of closed polylines whose centroid lies inside the boundary, by layer,
        /// and returns the lot ids. The count field always equals ids.Count.
        /// </summary>
        private static (List<ObjectId> ids, int count, double recNAreaCimiento, double recAreaPro, double recAreaDescanso,
            double recAreaAra, double recAreaOtros) CollectAreas(BlockTableRecord space, Transaction transaction, Polyline boundary)
        {
            var boundaryVertices = LotTools.GetPolylineVertices(boundary, 8);
            var lotIds = new List<ObjectId>();
            double lotArea = 0, proArea = 0, restArea = 0, araArea = 0, otherArea = 0;
            foreach (var entityId in space)
            {
                // The boundary itself is skipped so its own area is never added to a category.
                if (entityId == boundary.ObjectId) continue;
                if (!(transaction.GetObject(entityId, OpenMode.ForRead) is Polyline polyline) || !polyline.Closed) continue;
                var centroid = LotTools.GetPolygonCentroid(polyline);
                if (!LotTools.IsPointInside(new Point2d(centroid.X, centroid.Y), boundaryVertices)) continue;

                // The layer checks run in order and each polyline adds to at most one sum;
                // polylines on any other layer are not counted anywhere.
                if (polyline.Layer.Equals(ResourceStrings.PU(), StringComparison.OrdinalIgnoreCase))
                {
                    lotIds.Add(entityId);
                    lotArea += polyline.Area;
                }
                else if (polyline.Layer.Equals(ResourceStrings.PW(), StringComparison.OrdinalIgnoreCase))
                    proArea += polyline.Area;
                else if (polyline.Layer.Equals(ResourceStrings.Pw(), StringComparison.OrdinalIgnoreCase))
                    restArea += polyline.Area;
                else if (polyline.Layer.Equals(ResourceStrings.PX(), StringComparison.OrdinalIgnoreCase))
                    araArea += polyline.Area;
                else if (polyline.Layer.Equals(ResourceStrings.Px(), StringComparison.OrdinalIgnoreCase)) otherArea += polyline.Area;
            }
            return (lotIds, lotIds.Count, lotArea, proArea, restArea, araArea, otherArea);
        }

        /// <summary>
        /// Stacks one three-column table per lot downward from origin and places a four-column
        /// summary 43 units to the right. The 43 units are the lot tables' 40-unit width plus a
        /// 3-unit gap.
        /// </summary>
        private static void DrawRowTables(BlockTableRecord space, Transaction transaction, Point3d origin, List<TableRow> rows, ObjectId rowTableStyleId,
            ObjectId summaryTableStyleId, ObjectId textStyleId)
        {
            double offsetRows = 0;
            foreach (var row in rows)
            {
                var segmentCount = row.Segments.Count;
                var table = new Table();
                if (!rowTableStyleId.IsNull) table.TableStyle = rowTableStyleId;
                // Each lot table has a title row, a header row and one row per segment, so a lot
                // with 2 segments gets 4 rows.
                table.SetSize(segmentCount + 2, 3);
                // offsetRows counts rows already used, and each row is 3 units high, which turns
                // it into a Y drop.
                table.Position = new Point3d(origin.X, origin.Y - offsetRows * 3, 0);
                table.Layer = ResourceStrings.GQ();
                table.ColorIndex = 7;
                table.Cells[0, 0].TextString = ResourceStrings.aeL() + row.Name;
                table.Cells[1, 0].TextString = ResourceStrings.Jg();
                table.Cells[1, 1].TextString = ResourceStrings.jd();
                table.Cells[1, 2].TextString = ResourceStrings.ael();
                for (var i = 0; i < segmentCount; i++)
                {
                    var cellRow = i + 2;
                    table.Cells[cellRow, 0].TextString = row.Segments[i].num.ToString(CultureInfo.InvariantCulture);
                    table.Cells[cellRow, 1].TextString = row.Segments[i].area.ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture);
                    table.Cells[cellRow, 2].TextString = row.Segments[i].length.ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture);
                }
                var columnWidths = new[] { 10.0, 15, 15 };
                for (var column = 0; column < columnWidths.Length; column++) table.Columns[column].Width = columnWidths[column];
                for (var r = 0; r < segmentCount + 2; r++)
                {
                    table.Rows[r].Height = 3;
                    for (var c = 0; c < 3; c++)
                    {
                        if (!textStyleId.IsNull) table.Cells[r, c].TextStyleId = textStyleId;
                        table.Cells[r, c].TextHeight = 1.5;
                        table.Cells[r, c].Alignment = CellAlignment.MiddleCenter;
                    }
                }
                table.GenerateLayout();
                space.AppendEntity(table);
                transaction.AddNewlyCreatedDBObject(table, true);
                // The extra 1 beyond the table's segmentCount + 2 rows leaves a blank row height
                // between tables. With 2 segments the next table starts 15 units lower, below a
                // 12-unit table.
                offsetRows += segmentCount + 3;
            }
            var n = rows.Count;
            var summary = new Table();
            if (!summaryTableStyleId.IsNull) summary.TableStyle = summaryTableStyleId;
            // Rows are title, header, one per lot and a final totals row.
            summary.SetSize(n + 3, 4);
            summary.Position = new Point3d(origin.X + 43, origin.Y, 0);
            summary.Layer = ResourceStrings.GQ();
            summary.ColorIndex = 7;
            summary.Cells[0, 0].TextString = ResourceStrings.aeM();
            summary.Cells[1, 0].TextString = ResourceStrings.ps();
            summary.Cells[1, 1].TextString = ResourceStrings.aem();
            summary.Cells[1, 2].TextString = ResourceStrings.jd();
            summary.Cells[1, 3].TextString = ResourceStrings.UZ();
            var totalSegments = 0;
            double totalArea = 0;
            for (var i = 0; i < n; i++)
            {
                var cellRow = i + 2;
                summary.Cells[cellRow, 0].TextString = rows[i].Name;
                summary.Cells[cellRow, 1].TextString = rows[i].Segments.Count.ToString(CultureInfo.InvariantCulture);
                summary.Cells[cellRow, 2].TextString = rows[i].Area.ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture);
                summary.Cells[cellRow, 3].TextString = rows[i].Length.ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture);
                totalSegments += rows[i].Segments.Count;
                totalArea += rows[i].Area;
            }
            var totalRow = n + 2;
            // The totals row shows the number of lots, total segments and summed area; its length
            // cell is left empty.
            summary.Cells[totalRow, 0].TextString = n.ToString(CultureInfo.InvariantCulture);
            summary.Cells[totalRow, 1].TextString = totalSegments.ToString(CultureInfo.InvariantCulture);
            summary.Cells[totalRow, 2].TextString = totalArea.ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture);
            var summaryWidths = new[] { 15.0, 15, 15, 20 };
            for (var column = 0; column < summaryWidths.Length; column++) summary.Columns[column].Width = summaryWidths[column];
            for (var r = 0; r < n + 3; r++)
            {
                summary.Rows[r].Height = 3;
                for (var c = 0; c < 4; c++)
                {
                    if (!textStyleId.IsNull) summary.Cells[r, c].TextStyleId = textStyleId;
                    summary.Cells[r, c].TextHeight = 1.5;
                    summary.Cells[r, c].Alignment = CellAlignment.MiddleCenter;
                }
            }
            // Only the three filled totals cells get the color with index 102.
            var totalColor = Color.FromColorIndex(ColorMethod.ByAci, 102);
            summary.Cells[totalRow, 0].ContentColor = totalColor;
            summary.Cells[totalRow, 1].ContentColor = totalColor;
            summary.Cells[totalRow, 2].ContentColor = totalColor;
            summary.GenerateLayout();
            space.AppendEntity(summary);
            transaction.AddNewlyCreatedDBObject(summary, true);
        }

        /// <summary>
        /// Draws a general table comparing lots, shared uses and the remainder to the total, and a
        /// second table breaking down the shared uses.
        /// </summary>
        private static void DrawAreaTables(BlockTableRecord space, Transaction transaction, Point3d origin,
            double totalArea, double lotArea, double proArea, double restArea, double araArea, double otherArea,
            ObjectId tableStyleId, ObjectId textStyleId)
        {
            var sharedArea = proArea + restArea + araArea + otherArea;
            // The remainder is whatever the outline's area leaves after lots and shared uses, and
            // it goes negative if the counted polylines overlap. With a total of 10000, lots of
            // 6000 and shared uses of 2000, the remainder is 2000 and the shares are 60, 20 and 20
            // percent.
            var remainingArea = totalArea - lotArea - sharedArea;
            // For a zero or near-zero total, percentages are computed against 1, which avoids
            // dividing by zero.
            var divisor = totalArea > 1e-9 ? totalArea : 1;
            var totalColor = Color.FromColorIndex(ColorMethod.ByAci, 1);
            var generalTable = new Table();
            if (!tableStyleId.IsNull) generalTable.TableStyle = tableStyleId;
            // Six rows: title, header, lots, shared uses, remainder and total. Only the header row
            // fills the fourth column.
            generalTable.SetSize(6, 4);
            generalTable.Position = origin;
            generalTable.Layer = ResourceStrings.GQ();
            generalTable.ColorIndex = 7;
            generalTable.Cells[0, 0].TextString = ResourceStrings.jc();
            generalTable.Cells[1, 0].TextString = ResourceStrings.aeN();
            generalTable.Cells[1, 1].TextString = ResourceStrings.aen();
            generalTable.Cells[1, 2].TextString = ResourceStrings.je();
            generalTable.Cells[1, 3].TextString = ResourceStrings.aeO();
            generalTable.Cells[2, 0].TextString = ResourceStrings.aeo();
            generalTable.Cells[3, 0].TextString = ResourceStrings.aeP();
            generalTable.Cells[4, 0].TextString = ResourceStrings.aep();
            generalTable.Cells[5, 0].TextString = ResourceStrings.aeQ();
            generalTable.Cells[2, 1].TextString = lotArea.ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture);
            generalTable.Cells[3, 1].TextString = sharedArea.ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture);
            generalTable.Cells[4, 1].TextString = remainingArea.ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture);
            generalTable.Cells[5, 1].TextString = totalArea.ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture);
            generalTable.Cells[2, 2].TextString = (lotArea * 100.0 / divisor).ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture);
            generalTable.Cells[3, 2].TextString = (sharedArea * 100.0 / divisor).ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture);
            generalTable.Cells[4, 2].TextString = (remainingArea * 100.0 / divisor).ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture);
            // The total row shows fixed resource text instead of a computed percentage.
            generalTable.Cells[5, 2].TextString = ResourceStrings.aeq();

            var columnWidths = new[] { 30.0, 15, 11, 9 };
            for (var column = 0; column < columnWidths.Length; column++) generalTable.Columns[column].Width = columnWidths[column];
            for (var r = 0; r < 6; r++)
            {
                generalTable.Rows[r].Height = 3;
                for (var c = 0; c < 4; c++)
                {
                    if (!textStyleId.IsNull) generalTable.Cells[r, c].TextStyleId = textStyleId;
                    generalTable.Cells[r, c].TextHeight = 1.5;
                    generalTable.Cells[r, c].Alignment =
                        (r >= 2 && c == 0) ? CellAlignment.MiddleLeft : CellAlignment.MiddleCenter;
                    if (r == 5) generalTable.Cells[r, c].ContentColor = totalColor;
                }
            }
            generalTable.GenerateLayout();
            space.AppendEntity(generalTable);
            transaction.AddNewlyCreatedDBObject(generalTable, true);

            var sharedTable = new Table();
            if (!tableStyleId.IsNull) sharedTable.TableStyle = tableStyleId;
            sharedTable.SetSize(7, 4);
            // The general table is 6 rows of 3 units, or 18 units tall, so 21 units down leaves a
            // 3-unit gap before this table.
            sharedTable.Position = new Point3d(origin.X, origin.Y - 21, 0);
            sharedTable.Layer = ResourceStrings.GQ();
            sharedTable.ColorIndex = 7;
            sharedTable.Cells[0, 0].TextString = ResourceStrings.aeR();
            sharedTable.Cells[1, 0].TextString = ResourceStrings.aeN();
            sharedTable.Cells[1, 1].TextString = ResourceStrings.aer();
            sharedTable.Cells[1, 2].TextString = ResourceStrings.aeS();
            sharedTable.Cells[1, 3].TextString = ResourceStrings.je();
            // Each entry holds a label, a second descriptive text and the area. The last entry
            // repeats sharedArea as the total, so the five rows plus title and header fill the 7
            // rows sized above.
            var sharedRows = new[]
            {
                (ResourceStrings.Vh(), ResourceStrings.aes(), proArea),
                (ResourceStrings.aeT(), ResourceStrings.aet(), restArea),
                (ResourceStrings.aeU(), ResourceStrings.aeu(), araArea),
                (ResourceStrings.Vg(), ResourceStrings.aet(), otherArea),
                (ResourceStrings.aeV(), ResourceStrings.aev(), sharedArea)
            };
            for (var i = 0; i < sharedRows.Length; i++)
            {
                var cellRow = i + 2;
                sharedTable.Cells[cellRow, 0].TextString = sharedRows[i].Item1;
                sharedTable.Cells[cellRow, 1].TextString = sharedRows[i].Item2;
                sharedTable.Cells[cellRow, 2].TextString = sharedRows[i].Item3.ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture);
                // Shared-use percentages also use the outline's total as divisor, not the shared
                // sum, so they add up to the shared-use share of the general table.
                sharedTable.Cells[cellRow, 3].TextString = (sharedRows[i].Item3 * 100.0 / divisor).ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture);
            }
            // Reuses the general table's widths so both tables are 65 units wide and line up.
            for (var column = 0; column < columnWidths.Length; column++) sharedTable.Columns[column].Width = columnWidths[column];
            for (var r = 0; r < 7; r++)
            {
                sharedTable.Rows[r].Height = 3;
                for (var c = 0; c < 4; c++)
                {
                    if (!textStyleId.IsNull) sharedTable.Cells[r, c].TextStyleId = textStyleId;
                    sharedTable.Cells[r, c].TextHeight = 1.5;
                    sharedTable.Cells[r, c].Alignment = (r >= 2 && c == 0)
                        ? CellAlignment.MiddleLeft
                        : CellAlignment.MiddleCenter;
                    // Only the last row, the shared-use total, is colored with index 1.
                    if (r == 6) sharedTable.Cells[r, c].ContentColor = totalColor;
                }
            }
            sharedTable.GenerateLayout();
            space.AppendEntity(sharedTable);
            transaction.AddNewlyCreatedDBObject(sharedTable, true);
        }

        /// <summary>
        /// Returns model space opened for write, or the block record of the named layout when in
        /// paper space, so tables land on the sheet the user is viewing.
        /// </summary>
        private static BlockTableRecord GetTargetSpace(Database database, Transaction transaction, bool inPaperSpace, string layoutName)
        {
            if (!inPaperSpace)
                return (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
            var layoutId = LayoutManager.Current.GetLayoutId(layoutName);
            var layout = (Layout)transaction.GetObject(layoutId, OpenMode.ForRead);
            return (BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
        }

        /// <summary>
        /// Returns ObjectId.Null when the style is missing. Callers then skip setting TableStyle,
        /// and the table keeps the style a new Table gets by default.
        /// </summary>
        private static ObjectId GetTableStyleId(Database database, Transaction transaction, string styleName)
        {
            var styles = (DBDictionary)transaction.GetObject(database.TableStyleDictionaryId, OpenMode.ForRead);
            if (!styles.Contains(styleName)) return ObjectId.Null;
            return styles.GetAt(styleName);
        }

        /// <summary>
        /// Holds one lot's table data. Segments hold number, area and perimeter per sub-area,
        /// already sorted by number.
        /// </summary>
        private sealed class TableRow
        {
            public string Name { get; set; } = ResourceStrings.C();

            public double Area { get; set; }

            public double Length { get; set; }

            public List<(int num, double area, double length)> Segments { get; init; } = new List<(int num, double area, double length)>();
        }
    }
}
