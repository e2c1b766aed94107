/*
 * Draws coordinate grids of lines and DBText labels into layout space. A grid is either clipped to
 * a paper-space viewport, where it shows model coordinates for that viewport's current view, or
 * clipped to a circle whose size, centre, scale and model offset come from DrawingSettings. The
 * viewport path runs through DrawGrid, which erases the grid already linked to that viewport and
 * builds a model-to-paper matrix from the view. It then intersects probe lines at each spacing
 * multiple with the viewport outline in model space and maps the pieces back to paper. Each line
 * and label of that path carries XData under the application name from sP(), holding the
 * viewport's handle string, which EraseGridEntities matches later. ApplyGridToViewports grids the
 * current layout's viewports from largest to smallest and links each through VinculoNorteGrilla.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadTools;
using TORRINOR;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace App
{
    /// <summary>
    /// Holds no state; each entry point opens its own transaction on the active document's
    /// database, so callers need no transaction of their own.
    /// </summary>
    public static class GridDrawing
    {
        public static void DrawViewportGrid()
        {
            // The spacing factor times 1000 is roughly the paper distance between lines: 0.1 gives
            // about 100 units when ColorIndex() returns 1, otherwise 0.05 gives about 50.
            double spacingFactor = DrawingSettings.ColorIndex() == 1 ? 0.1 : 0.05;
            // The id from ThirdLayerId() is passed as the viewport to grid, Scale() as the text
            // height with 2.0 as fallback, and LineWeightIndex() as the text colour index with 250
            // as fallback; labels go inside the line ends (outsideLabels false) at both ends of vertical and
            // horizontal lines, and the viewport stays unlocked.
            DrawGrid(DrawingSettings.ThirdLayerId(), spacingFactor, DrawingSettings.Scale() > 0 ? DrawingSettings.Scale() : 2.0, DrawingSettings.LineWeightIndex() > 0 ? DrawingSettings.LineWeightIndex() : (short)250, false, true, true, true, true, false, 0, null, 0.0);
        }

        public static void DrawViewportGridPlain()
        {
            // Inside labels at fixed 50-unit spacing and 2.0 text height, but only the upper end
            // of vertical lines and the left end of horizontal lines are labelled, on the viewport
            // id from FourthLayerId().
            DrawGrid(DrawingSettings.FourthLayerId(), 0.05, 2.0, DrawingSettings.LineWeightIndex() > 0 ? DrawingSettings.LineWeightIndex() : (short)250, false, false, true, true, false, false, 0, null, 0.0);
        }

        public static void DrawLayoutGrid()
        {
            // Same arguments as DrawViewportGridPlain except the viewport id, which comes from
            // FifthLayerId().
            DrawGrid(DrawingSettings.FifthLayerId(), 0.05, 2.0, DrawingSettings.LineWeightIndex() > 0 ? DrawingSettings.LineWeightIndex() : (short)250, false, false, true, true, false, false, 0, null, 0.0);
        }

        public static void DrawViewportGridLabeled()
        {
            // Same spacing rule as DrawViewportGrid, but outsideLabels is true, so labels are placed beyond
            // the line ends rather than inside them.
            double spacingFactor = DrawingSettings.ColorIndex() == 1 ? 0.1 : 0.05;
            DrawGrid(DrawingSettings.ThirdLayerId(), spacingFactor, DrawingSettings.Scale() > 0 ? DrawingSettings.Scale() : 2.0, DrawingSettings.LineWeightIndex() > 0 ? DrawingSettings.LineWeightIndex() : (short)250, true, true, true, true, true, false, 0, null, 0.0);
        }

        public static void DrawViewportGridNarrow()
        {
            // Outside labels at 50-unit spacing with a 1.8 fallback text height; DrawGrid resets
            // any height at or below 0.1 to 2.0, so a Scale() between 0 and 0.1 still ends up at
            // 2.0.
            DrawGrid(DrawingSettings.FourthLayerId(), 0.05, DrawingSettings.Scale() > 0 ? DrawingSettings.Scale() : 1.8, DrawingSettings.LineWeightIndex() > 0 ? DrawingSettings.LineWeightIndex() : (short)250, true, true, true, true, true, false, 0, null, 0.0);
        }

        /// <summary>
        /// Draws a grid clipped to a circle on the current layout: Padding() is the circle radius
        /// in paper units, (Spacing(), Margin()) its centre, MinLength() the scale and (OffsetX(),
        /// OffsetY()) the model point at the centre; its entities get no viewport link.
        /// </summary>
        public static void DrawGridLines()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Returns without drawing when there is no document or the scale or radius is not
            // positive, since both size every value below.
            if (doc == null || DrawingSettings.MinLength() <= 0 || DrawingSettings.Padding() <= 0) { return; }

            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord space = GetCurrentLayoutSpace(db, tr);
                // A missing text style yields ObjectId.Null and labels keep the default style; the
                // HC() linetype is used only if already in the table, otherwise AddGridLine gets
                // sp().
                ObjectId styleId = GetTextStyleId(db, tr, global::Resources.ResourceStrings.GN());
                bool dashed = HasLinetype(db, tr, global::Resources.ResourceStrings.HC());

                double radius = DrawingSettings.Padding();
                double centerX = DrawingSettings.Spacing();
                double centerY = DrawingSettings.Margin();
                double scale = DrawingSettings.MinLength();
                // Model spacing is scale/20, which is always 50 paper units: step / scale * 1000 =
                // 50, matching the fixed 50.0 paper step in the loops below.
                double step = scale / 20.0;
                // Model half-width of the circle; e.g. radius 100 at scale 1000 gives halfSpan 100
                // and step 50.
                double halfSpan = radius / 1000.0 * scale;

                double left = DrawingSettings.OffsetX() - halfSpan;
                double top = DrawingSettings.OffsetY() + halfSpan;
                double right = DrawingSettings.OffsetX() + halfSpan;
                double bottom = DrawingSettings.OffsetY() - halfSpan;

                // firstX is the smallest multiple of step not left of the window; e.g. left 1134
                // with step 50 rounds 22.68 to 23, so 1150, and shiftX is 16 paper units in from
                // the circle's left edge.
                double firstX = Math.Round(left / step) * step;
                if (firstX < left) { firstX += step; }
                double shiftX = (firstX - left) / scale * 1000.0;

                // Rows run top-down, so firstY is the largest multiple of step not above top and
                // shiftY is its paper gap below the circle's top.
                double firstY = Math.Round(top / step) * step;
                if (firstY > top) { firstY -= step; }
                double shiftY = (top - firstY) / scale * 1000.0;

                // lastX is the largest multiple strictly left of right: with right 1334, rounding
                // gives 1350, which is pulled back to 1300.
                double lastX = Math.Round(right / step) * step;
                if (lastX >= right) { lastX -= step; }

                // lastY is the smallest multiple not below bottom.
                double lastY = Math.Round(bottom / step) * step;
                if (lastY < bottom) { lastY += step; }

                // The 0.0001 absorbs floating error so an exact multiple is not floored one short;
                // with firstX 1150 and lastX 1300 this gives 3, and the inclusive loop draws 4
                // lines.
                int columns = (int)Math.Floor((lastX - firstX) / step + 0.0001);
                int rows = (int)Math.Floor((firstY - lastY) / step + 0.0001);

                // Paper bounding square of the circle, used as the extent of each probe line.
                double minX = centerX - radius;
                double maxX = centerX + radius;
                double maxY = centerY + radius;
                double minY = centerY - radius;

                // The circle is temporary, never added to the database, and disposed by its using
                // block; it only serves for intersections.
                using (Circle frame = new Circle(new Point3d(centerX, centerY, 0), Vector3d.ZAxis, radius))
                {
                    for (int col = 0; col <= columns; col++)
                    {
                        // Columns are 50 paper units apart starting shiftX in from the square's
                        // edge, so column col sits at model x firstX + step*col.
                        double x = minX + shiftX + 50.0 * col;
                        using (Line probe = new Line(new Point3d(x, maxY, 0), new Point3d(x, minY, 0)))
                        {
                            Point3dCollection hits = new Point3dCollection();
                            frame.IntersectWith(probe, Intersect.OnBothOperands, hits, IntPtr.Zero, IntPtr.Zero);
                            // A probe tangent to or missing the circle yields fewer than two hits,
                            // so both the line and its label are skipped.
                            if (hits.Count < 2) { continue; }

                            Point3d start = hits[0];
                            Point3d end = hits[1];
                            AddGridLine(space, tr, start, end, dashed, null);

                            double upperY = Math.Max(start.Y, end.Y);
                            double value = firstX + step * col;
                            // The label is rotated 90 degrees and right/bottom aligned 2 units
                            // below the chord's upper end, so it reads upward and ends just inside
                            // the circle.
                            Point3d labelPos = new Point3d(x, upperY - 2.0, 0);
                            // LineWeightIndex() is passed straight as the text colour here,
                            // without the 250 fallback the other entry points apply.
                            AddGridText(space, tr, db, string.Format(global::Resources.ResourceStrings.sn(), value), labelPos, 2.0, Math.PI / 2, DrawingSettings.LineWeightIndex(), styleId, TextHorizontalMode.TextRight, TextVerticalMode.TextBottom, null);
                        }
                    }

                    for (int row = 0; row <= rows; row++)
                    {
                        // Rows step downward from the top edge, matching value = firstY -
                        // step*row.
                        double y = maxY - shiftY - 50.0 * row;
                        using (Line probe = new Line(new Point3d(minX, y, 0), new Point3d(maxX, y, 0)))
                        {
                            Point3dCollection hits = new Point3dCollection();
                            frame.IntersectWith(probe, Intersect.OnBothOperands, hits, IntPtr.Zero, IntPtr.Zero);
                            if (hits.Count < 2) { continue; }

                            Point3d start = hits[0];
                            Point3d end = hits[1];
                            AddGridLine(space, tr, start, end, dashed, null);

                            double leftX = Math.Min(start.X, end.X);
                            double value = firstY - step * row;
                            // Horizontal labels sit 1 unit right of the chord's left end and 2
                            // units above the line, left/baseline aligned.
                            Point3d labelPos = new Point3d(leftX + 1.0, y + 2.0, 0);
                            AddGridText(space, tr, db, string.Format(global::Resources.ResourceStrings.sO(), value), labelPos, 2.0, 0.0, DrawingSettings.LineWeightIndex(), styleId, TextHorizontalMode.TextLeft, TextVerticalMode.TextBase, null);
                        }
                    }

                    // The commit happens inside the frame's using block, and the regen after it
                    // makes the new entities visible.
                    tr.Commit();
                    doc.Editor.Regen();
                }
            }
        }

        /// <summary>
        /// Public entry for one viewport with the given spacing factor, text height and colour, line
        /// colour, linetype name and linetype scale; outsideLabels selects outside labels, all four
        /// line ends are labelled and the viewport is not locked.
        /// </summary>
        public static void RenderViewportGrid(ObjectId viewportId, double spacingFactor = 0.1, double textHeight = 2.0, short textColor = 250, bool outsideLabels = true, short lineColor = 0, string linetype = null, double linetypeScale = 0)
        {
            // Null or erased ids return before the document is touched.
            if (viewportId.IsNull || viewportId.IsErased) { return; }

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }

            Database db = doc.Database;
            DrawGrid(viewportId, spacingFactor, textHeight, textColor, outsideLabels, true, true, true, true, false, lineColor, linetype, linetypeScale);
            // In a layout with the system variable named by so() above 1, UpdateScreen is used
            // instead of a full Regen.
            if (!db.TileMode && Convert.ToInt32(Application.GetSystemVariable(global::Resources.ResourceStrings.so())) > 1)
            {
                doc.Editor.UpdateScreen();
                return;
            }

            doc.Editor.Regen();
        }

        /// <summary>
        /// Elimina grillas + texto externo ligadas a uno o todos los viewports.
        /// </summary>
        public static void EraseGridEntities(Database db, string vpHandle, ObjectId blockId = default, Point3d? center = default, double width = 0, double height = 0)
        {
            // Wraps the worker in its own transaction and commits it; vpHandle is the viewport
            // handle to match, blockId the block to search (Null means current layout), and
            // center, width and height describe the viewport for the proximity sweep.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                EraseGridEntities(db, tr, vpHandle, blockId, center, width, height);
                tr.Commit();
            }
        }

        private static void EraseGridEntities(Database db, Transaction tr, string vpHandle, ObjectId blockId, Point3d? center, double width, double height)
        {
            // The owner block is opened for write because matching entities are erased from it.
            BlockTableRecord space = blockId.IsNull
                ? GetCurrentLayoutSpace(db, tr)
                : (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForWrite);

            double minX = 0, maxX = 0, minY = 0, maxY = 0;
            // The proximity sweep runs only when a centre is given and both sizes exceed 1; its
            // box is the viewport rectangle grown by 20 units on every side, e.g. centre
            // (200,150), 100 by 80 gives x 130..270 and y 90..210.
            bool sweep = center.HasValue && width > 1.0 && height > 1.0;
            if (sweep)
            {
                minX = center.Value.X - width / 2.0 - 20.0;
                maxX = center.Value.X + width / 2.0 + 20.0;
                minY = center.Value.Y - height / 2.0 - 20.0;
                maxY = center.Value.Y + height / 2.0 + 20.0;
            }

            foreach (ObjectId id in space)
            {
                Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (entity == null || entity.IsErased) { continue; }

                // Entities carrying the grid application's XData are judged only by that tag:
                // index 0 is the application name and index 1 the viewport handle, compared
                // case-insensitively.
                using (ResultBuffer xdata = entity.GetXDataForApplication(global::Resources.ResourceStrings.sP()))
                {
                    if (xdata != null)
                    {
                        TypedValue[] values = xdata.AsArray();
                        if (values.Length >= 2 && string.Equals(values[1].Value?.ToString(), vpHandle, StringComparison.OrdinalIgnoreCase))
                        {
                            entity.UpgradeOpen();
                            entity.Erase();
                        }
                        // Tagged entities linked to another viewport are kept and never reach the
                        // proximity test below.
                        continue;
                    }

                    // Untagged entities are erased only in sweep mode, only when they are a Line
                    // or DBText on the grid layer from Pr(), and only when their reference point
                    // lies in the box.
                    if (!sweep) { continue; }
                    if (!(entity is Line || entity is DBText)) { continue; }
                    if (!entity.Layer.Equals(global::Resources.ResourceStrings.Pr(), StringComparison.OrdinalIgnoreCase)) { continue; }

                    Point3d point = Point3d.Origin;
                    Line line = entity as Line;
                    if (line != null)
                    {
                        point = new Point3d((line.StartPoint.X + line.EndPoint.X) / 2.0, (line.StartPoint.Y + line.EndPoint.Y) / 2.0, 0);
                    }
                    else
                    {
                        DBText text = entity as DBText;
                        if (text != null)
                        {
                            // Text justified other than left/baseline is placed by its alignment
                            // point, so that point is tested; otherwise Position is.
                            point = text.HorizontalMode != TextHorizontalMode.TextLeft || text.VerticalMode != TextVerticalMode.TextBase
                                ? text.AlignmentPoint
                                : text.Position;
                        }
                    }

                    if (point.X >= minX && point.X <= maxX && point.Y >= minY && point.Y <= maxY)
                    {
                        entity.UpgradeOpen();
                        entity.Erase();
                    }
                }
            }
        }

        /// <summary>
        /// outsideLabels selects outside labels; labelLowerEnds/labelUpperEnds label the ends of
        /// vertical lines, labelLeftEnds/labelRightEnds the ends of horizontal lines; lockViewport
        /// locks the viewport and regenerates; lineColor, linetype and linetypeScale each fall back
        /// to the loaded config when unset.
        /// </summary>
        private static void DrawGrid(ObjectId viewportId, double spacingFactor, double textHeight, short textColor, bool outsideLabels, bool labelLowerEnds, bool labelUpperEnds, bool labelLeftEnds, bool labelRightEnds, bool lockViewport, short lineColor = 0, string linetype = null, double linetypeScale = 0)
        {
            if (viewportId.IsNull || viewportId.IsErased) { return; }

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }

            Database db = doc.Database;
            Editor editor = doc.Editor;
            // Text height at or below 0.1 becomes 2.0 and a non-positive colour becomes 250.
            if (textHeight <= 0.1) { textHeight = 2.0; }
            if (textColor <= 0) { textColor = 250; }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Viewport viewport = tr.GetObject(viewportId, OpenMode.ForRead) as Viewport;
                // Returning here leaves the transaction uncommitted, so it is rolled back on
                // dispose; ids that are not viewports draw nothing.
                if (viewport == null || viewport.IsErased) { return; }

                // A switched-off viewport is turned on so its grid is visible; any later commit
                // keeps this change.
                if (!viewport.On)
                {
                    viewport.UpgradeOpen();
                    viewport.On = true;
                }

                // The handle string is the link key written into each new entity's XData and
                // matched by EraseGridEntities.
                string vpHandle = viewport.Handle.ToString();
                ObjectId ownerId = viewport.OwnerId;
                // Old grid entities are erased first, in the same transaction, so a redraw
                // replaces rather than stacks grids; the application name is then registered,
                // which XData needs before it can be attached.
                EraseGridEntities(db, tr, vpHandle, ownerId, viewport.CenterPoint, viewport.Width, viewport.Height);
                VinculoNorteGrilla.AsegurarRegApp(db, tr, global::Resources.ResourceStrings.sP());

                Point2d viewCenter; double viewHeight; Point3d viewTarget; double viewTwist; Vector3d viewDirection;
                // When the layout is active, the system variable from so() exceeds 1 and this
                // viewport is the editor's current one, the view comes from the editor so the grid
                // matches what is shown; otherwise the viewport's stored view is used.
                if (!db.TileMode && Convert.ToInt32(Application.GetSystemVariable(global::Resources.ResourceStrings.so())) > 1 && editor.CurrentViewportObjectId == viewportId)
                {
                    using (ViewTableRecord view = editor.GetCurrentView())
                    {
                        viewCenter = view.CenterPoint; viewHeight = view.Height; viewTarget = view.Target; viewTwist = view.ViewTwist; viewDirection = view.ViewDirection;
                    }
                }
                else
                {
                    viewCenter = viewport.ViewCenter; viewHeight = viewport.ViewHeight; viewTarget = viewport.ViewTarget; viewTwist = viewport.TwistAngle; viewDirection = viewport.ViewDirection;
                }

                // Degenerate heights stop here but still commit, keeping the erase and any On
                // change.
                if (viewHeight <= 1.0e-09 || viewport.Height <= 1.0e-09) { tr.Commit(); return; }
                // paperPerModel is paper units per model unit; e.g. viewport height 200 showing 1000
                // model units gives 0.2, a scaleDenominator of 5000 and, with a spacing factor of
                // 0.1, a modelSpacing of 500, which is 100 paper units.
                double paperPerModel = viewport.Height / viewHeight;
                double scaleDenominator = Math.Round(1000 / paperPerModel, 1);
                double modelSpacing = spacingFactor * scaleDenominator;
                // A tiny or non-positive spacing would be divided by below, so drawing stops with
                // a commit.
                if (modelSpacing <= 1.0e-06) { tr.Commit(); return; }

                // modelToPaper maps model points into the viewport's paper rectangle; its inverse maps the
                // rectangle's corners (top-left, top-right, bottom-right, bottom-left) into model
                // space, where a twisted view yields a rotated outline.
                Matrix3d modelToPaper = ModelToPaperTransform(viewport.CenterPoint, viewport.Height, viewCenter, viewHeight, viewTarget, viewTwist, viewDirection);
                Matrix3d paperToModel = modelToPaper.Inverse();
                double vpWidth = viewport.Width, vpHeight = viewport.Height;
                Point3d vpCenter = viewport.CenterPoint;
                Point3d topLeft = new Point3d(vpCenter.X - vpWidth / 2.0, vpCenter.Y + vpHeight / 2.0, 0).TransformBy(paperToModel);
                Point3d topRight = new Point3d(vpCenter.X + vpWidth / 2.0, vpCenter.Y + vpHeight / 2.0, 0).TransformBy(paperToModel);
                Point3d bottomRight = new Point3d(vpCenter.X + vpWidth / 2.0, vpCenter.Y - vpHeight / 2.0, 0).TransformBy(paperToModel);
                Point3d bottomLeft = new Point3d(vpCenter.X - vpWidth / 2.0, vpCenter.Y - vpHeight / 2.0, 0).TransformBy(paperToModel);

                // The outline polyline stays outside the database and is disposed in the finally
                // block; only its extents and intersections are used.
                Polyline outline = new Polyline(4);
                try
                {
                    outline.AddVertexAt(0, new Point2d(topLeft.X, topLeft.Y), 0, 0, 0);
                    outline.AddVertexAt(1, new Point2d(topRight.X, topRight.Y), 0, 0, 0);
                    outline.AddVertexAt(2, new Point2d(bottomRight.X, bottomRight.Y), 0, 0, 0);
                    outline.AddVertexAt(3, new Point2d(bottomLeft.X, bottomLeft.Y), 0, 0, 0);
                    outline.Closed = true;

                    Extents3d extents = outline.GeometricExtents;
                    double minX = extents.MinPoint.X, minY = extents.MinPoint.Y, maxX = extents.MaxPoint.X, maxY = extents.MaxPoint.Y;

                    // Each bound is rounded to the nearest spacing multiple, then stepped inward
                    // when rounding fell outside the extents, so firstX..lastX and firstY..lastY are the first
                    // and last multiples inside the outline's box.
                    double roundedMinX = Math.Round(minX / modelSpacing) * modelSpacing, roundedMaxX = Math.Round(maxX / modelSpacing) * modelSpacing;
                    double roundedMinY = Math.Round(minY / modelSpacing) * modelSpacing, roundedMaxY = Math.Round(maxY / modelSpacing) * modelSpacing;
                    double firstX = roundedMinX < minX ? roundedMinX + modelSpacing : roundedMinX;
                    double lastX = roundedMaxX > maxX ? roundedMaxX - modelSpacing : roundedMaxX;
                    double firstY = roundedMinY < minY ? roundedMinY + modelSpacing : roundedMinY;
                    double lastY = roundedMaxY > maxY ? roundedMaxY - modelSpacing : roundedMaxY;

                    // More than 300 lines per direction, or a negative count from an outline
                    // narrower than one spacing, abandons drawing but still commits the erase.
                    int columnCount = (int)Math.Round((lastX - firstX) / modelSpacing);
                    int rowCount = (int)Math.Round((lastY - firstY) / modelSpacing);
                    if (columnCount < 0 || columnCount > 300 || rowCount < 0 || rowCount > 300) { tr.Commit(); return; }

                    // New entities go into the block that owns the viewport, falling back to the
                    // current layout space.
                    BlockTableRecord space = !ownerId.IsNull
                        ? (BlockTableRecord)tr.GetObject(ownerId, OpenMode.ForWrite)
                        : GetCurrentLayoutSpace(db, tr);
                    ObjectId textStyleId = GetTextStyleId(db, tr, global::Resources.ResourceStrings.GN());
                    ConfigSflp config = StandardsManager.LoadConfig(null);
                    // An explicit linetype, a colour in 1..255 and a positive scale take
                    // precedence over the values in the loaded config.
                    string linetypeName = !string.IsNullOrWhiteSpace(linetype) ? linetype : config.TipoLineaGrilla;
                    string resolvedLinetype = ResolveLinetype(db, tr, linetypeName);
                    short lineColorIndex = lineColor >= 1 && lineColor <= 255 ? lineColor : config.ColorLineaGrilla;
                    double lineScale = linetypeScale > 0 ? linetypeScale : config.EscalaLineaGrilla;

                    // outsideGap is the gap beyond a line end for outside labels, at least 1.4 or three
                    // quarters of the text height; insideInset is the 2-unit inset for inside labels.
                    double outsideGap = Math.Max(1.4, textHeight * 0.75);
                    double insideInset = 2.0;

                    for (int column = 0; column <= columnCount; column++)
                    {
                        double lineX = firstX + modelSpacing * column;
                        // The probe spans the outline's box plus 1 unit on each side so it crosses
                        // the outline completely.
                        using (Line probe = new Line(new Point3d(lineX, maxY + 1.0, 0), new Point3d(lineX, minY - 1.0, 0)))
                        {
                            Point3dCollection hits = new Point3dCollection();
                            outline.IntersectWith(probe, Intersect.OnBothOperands, hits, IntPtr.Zero, IntPtr.Zero);
                            if (hits.Count < 2) { continue; }

                            // Hits are mapped back to paper; chords shorter than 14 paper units
                            // get neither a line nor labels.
                            Point3d hitStart = hits[0].TransformBy(modelToPaper);
                            Point3d hitEnd = hits[1].TransformBy(modelToPaper);
                            double chord = hitStart.DistanceTo(hitEnd);
                            if (chord < 14.0) { continue; }

                            AddGridLine(space, tr, hitStart, hitEnd, resolvedLinetype, lineColorIndex, lineScale, vpHandle);

                            // direction points from the lower end to the upper end; the label angle
                            // is folded into the readable range, and alongDirection tells whether
                            // the text runs with direction or against it.
                            Point3d lowerEnd = hitStart.Y <= hitEnd.Y ? hitStart : hitEnd;
                            Point3d upperEnd = hitStart.Y <= hitEnd.Y ? hitEnd : hitStart;
                            Vector3d direction = (upperEnd - lowerEnd).GetNormal();
                            double angle = NormalizeTextAngle(Math.Atan2(direction.Y, direction.X));
                            bool alongDirection = Math.Cos(angle) * direction.X + Math.Sin(angle) * direction.Y >= 0.0;
                            string label = string.Format(global::Resources.ResourceStrings.sn(), Math.Round(lineX, 2));

                            // Outside labels sit outsideGap beyond the lower end and are justified so
                            // the text extends away from the line; inside labels sit insideInset inward,
                            // extend along the line and have their bottom at it.
                            if (labelLowerEnds)
                            {
                                Point3d lowerLabelPoint = outsideLabels ? lowerEnd - direction * outsideGap : lowerEnd + direction * insideInset;
                                TextHorizontalMode lowerHorizontalMode = outsideLabels
                                    ? alongDirection ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft
                                    : alongDirection ? TextHorizontalMode.TextLeft : TextHorizontalMode.TextRight;
                                TextVerticalMode lowerVerticalMode = outsideLabels ? TextVerticalMode.TextVerticalMid : TextVerticalMode.TextBottom;
                                AddGridText(space, tr, db, label, lowerLabelPoint, textHeight, angle, textColor, textStyleId, lowerHorizontalMode, lowerVerticalMode, vpHandle);
                            }

                            // The second label needs a chord of at least 28 paper units, twice the
                            // minimum, so both ends have room.
                            if (labelUpperEnds && chord >= 28.0)
                            {
                                Point3d upperLabelPoint = outsideLabels ? upperEnd + direction * outsideGap : upperEnd - direction * insideInset;
                                TextHorizontalMode upperHorizontalMode = outsideLabels
                                    ? alongDirection ? TextHorizontalMode.TextLeft : TextHorizontalMode.TextRight
                                    : alongDirection ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft;
                                TextVerticalMode upperVerticalMode = outsideLabels ? TextVerticalMode.TextVerticalMid : TextVerticalMode.TextBottom;
                                AddGridText(space, tr, db, label, upperLabelPoint, textHeight, angle, textColor, textStyleId, upperHorizontalMode, upperVerticalMode, vpHandle);
                            }
                        }
                    }

                    for (int row = 0; row <= rowCount; row++)
                    {
                        // Horizontal lines run from the top multiple downward; direction points from
                        // leftEnd to the right, mirroring the vertical case.
                        double lineY = lastY - modelSpacing * row;
                        using (Line probe = new Line(new Point3d(minX - 1.0, lineY, 0), new Point3d(maxX + 1.0, lineY, 0)))
                        {
                            Point3dCollection hits = new Point3dCollection();
                            outline.IntersectWith(probe, Intersect.OnBothOperands, hits, IntPtr.Zero, IntPtr.Zero);
                            if (hits.Count < 2) { continue; }

                            Point3d hitStart = hits[0].TransformBy(modelToPaper);
                            Point3d hitEnd = hits[1].TransformBy(modelToPaper);
                            double chord = hitStart.DistanceTo(hitEnd);
                            if (chord < 14.0) { continue; }

                            AddGridLine(space, tr, hitStart, hitEnd, resolvedLinetype, lineColorIndex, lineScale, vpHandle);

                            Point3d leftEnd = hitStart.X <= hitEnd.X ? hitStart : hitEnd;
                            Point3d rightEnd = hitStart.X <= hitEnd.X ? hitEnd : hitStart;
                            Vector3d direction = (rightEnd - leftEnd).GetNormal();
                            double angle = NormalizeTextAngle(Math.Atan2(direction.Y, direction.X));
                            bool alongDirection = Math.Cos(angle) * direction.X + Math.Sin(angle) * direction.Y >= 0.0;
                            string label = string.Format(global::Resources.ResourceStrings.sO(), Math.Round(lineY, 2));

                            if (labelLeftEnds)
                            {
                                Point3d leftLabelPoint = outsideLabels ? leftEnd - direction * outsideGap : leftEnd + direction * insideInset;
                                TextHorizontalMode leftHorizontalMode = outsideLabels
                                    ? alongDirection ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft
                                    : alongDirection ? TextHorizontalMode.TextLeft : TextHorizontalMode.TextRight;
                                TextVerticalMode leftVerticalMode = outsideLabels ? TextVerticalMode.TextVerticalMid : TextVerticalMode.TextBottom;
                                AddGridText(space, tr, db, label, leftLabelPoint, textHeight, angle, textColor, textStyleId, leftHorizontalMode, leftVerticalMode, vpHandle);
                            }

                            if (labelRightEnds && chord >= 28.0)
                            {
                                Point3d rightLabelPoint = outsideLabels ? rightEnd + direction * outsideGap : rightEnd - direction * insideInset;
                                TextHorizontalMode rightHorizontalMode = outsideLabels
                                    ? alongDirection ? TextHorizontalMode.TextLeft : TextHorizontalMode.TextRight
                                    : alongDirection ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft;
                                TextVerticalMode rightVerticalMode = outsideLabels ? TextVerticalMode.TextVerticalMid : TextVerticalMode.TextBottom;
                                AddGridText(space, tr, db, label, rightLabelPoint, textHeight, angle, textColor, textStyleId, rightHorizontalMode, rightVerticalMode, vpHandle);
                            }
                        }
                    }

                    // The viewport is locked only when lockViewport is set, and the regen then follows the
                    // commit so it shows the committed entities.
                    if (lockViewport)
                    {
                        viewport.UpgradeOpen();
                        viewport.Locked = true;
                    }

                    tr.Commit();
                    if (lockViewport) { doc.Editor.Regen(); }
                }
                finally
                {
                    outline?.Dispose();
                }
            }
        }

        /// <summary>
        /// Folds an angle into (-90°, 90°] so labels never read upside down: e.g. 200° becomes 20°
        /// and 300° becomes -60°, and the 1E-06 margin maps an exact 90° or 270° to 90°.
        /// </summary>
        private static double NormalizeTextAngle(double angle)
        {
            double folded = angle % (2 * Math.PI);
            if (folded < 0) { folded += 2 * Math.PI; }

            if (folded > Math.PI / 2 + 1E-06 && folded <= 3 * Math.PI / 2 + 1E-06) { folded -= Math.PI; }
            else if (folded > 3 * Math.PI / 2 + 1E-06) { folded -= 2 * Math.PI; }
            return folded;
        }

        /// <summary>
        /// Moves the view target to the origin, projects onto the plane normal to the view
        /// direction, rotates by the twist, subtracts the view centre, scales by paper height over
        /// view height, then moves to the viewport centre; the matrices apply right to left.
        /// </summary>
        private static Matrix3d ModelToPaperTransform(Point3d paperCenter, double paperHeight, Point2d viewCenter, double viewHeight, Point3d viewTarget, double viewTwist, Vector3d viewDirection)
        {
            double scale = paperHeight / viewHeight;
            Matrix3d modelToView = Matrix3d.Rotation(viewTwist, Vector3d.ZAxis, Point3d.Origin)
                        * Matrix3d.WorldToPlane(viewDirection)
                        * Matrix3d.Displacement(Point3d.Origin - viewTarget);
            return Matrix3d.Displacement(paperCenter.GetAsVector()) * Matrix3d.Scaling(scale, Point3d.Origin) * Matrix3d.Displacement(new Vector3d(-viewCenter.X, -viewCenter.Y, 0.0)) * modelToView;
        }

        /// <summary>
        /// Shortcut used by the circular grid: linetype HC() or sp(), colour 8 and linetype scale
        /// 10.
        /// </summary>
        private static void AddGridLine(BlockTableRecord space, Transaction tr, Point3d start, Point3d end, bool dashed, string vpHandle)
        {
            AddGridLine(space, tr, start, end, dashed ? global::Resources.ResourceStrings.HC() : global::Resources.ResourceStrings.sp(), (short)8, 10.0, vpHandle);
        }

        private static void AddGridLine(BlockTableRecord space, Transaction tr, Point3d start, Point3d end, string linetype, short colorIndex, double linetypeScale, string vpHandle)
        {
            // Colours outside 1..255 fall back to 8.
            short color = (colorIndex >= 1 && colorIndex <= 255) ? colorIndex : (short)8;
            Line line = new Line(start, end);
            line.Layer = global::Resources.ResourceStrings.Pr();
            line.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, color);
            line.ColorIndex = color;
            line.LinetypeScale = linetypeScale > 0 ? linetypeScale : 10.0;
            // A blank name or the sQ() name leaves the default linetype, and a name the line
            // rejects is ignored.
            if (!string.IsNullOrWhiteSpace(linetype) && !linetype.Equals(global::Resources.ResourceStrings.sQ(), StringComparison.OrdinalIgnoreCase))
            {
                try { line.Linetype = linetype; }
                catch { }
            }

            // The line is appended and handed to the transaction before XData is set; a null or
            // blank handle leaves it unlinked, as in DrawGridLines.
            space.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
            if (string.IsNullOrWhiteSpace(vpHandle)) { return; }

            // Group 1001 holds the application name and group 1000 the viewport handle, the pair
            // EraseGridEntities reads back.
            line.XData = new ResultBuffer(new TypedValue[]
            {
                new TypedValue(1001, global::Resources.ResourceStrings.sP()),
                new TypedValue(1000, vpHandle)
            });
        }

        /// <summary>
        /// A blank name means HC() and sQ() maps to sp(); a name already loaded is returned,
        /// otherwise loading from the files named by sq() and then Py() is tried with errors
        /// ignored, and the last fallback is HC() if present, else sp().
        /// </summary>
        private static string ResolveLinetype(Database db, Transaction tr, string nombre)
        {
            string name = string.IsNullOrWhiteSpace(nombre) ? global::Resources.ResourceStrings.HC() : nombre.Trim();
            if (name.Equals(global::Resources.ResourceStrings.sQ(), StringComparison.OrdinalIgnoreCase)) { return global::Resources.ResourceStrings.sp(); }

            LinetypeTable linetypes = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            if (linetypes.Has(name)) { return name; }

            try
            {
                db.LoadLineTypeFile(name, global::Resources.ResourceStrings.sq());
                if (linetypes.Has(name)) { return name; }
            }
            catch
            {
            }

            try
            {
                db.LoadLineTypeFile(name, global::Resources.ResourceStrings.Py());
                if (linetypes.Has(name)) { return name; }
            }
            catch
            {
            }

            return linetypes.Has(global::Resources.ResourceStrings.HC()) ? global::Resources.ResourceStrings.HC() : global::Resources.ResourceStrings.sp();
        }

        /// <summary>
        /// Genera grillas en todos los viewport del layout actual.
        /// </summary>
        /// <param name="config">Configuración SFLP a usar.</param>
        /// <param name="message">Mensaje de resultado de salida.</param>
        /// <returns>Cantidad de viewports procesados.</returns>
        public static int ApplyGridToViewports(ConfigSflp config, out string message)
        {
            // Starts with the message from C(); without a document, or when the layout is tiled or
            // named ak(), it returns 0 with another message.
            message = global::Resources.ResourceStrings.C();

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                message = global::Resources.ResourceStrings.GU();
                return 0;
            }

            Database db = doc.Database;
            if (db.TileMode || LayoutManager.Current.CurrentLayout.Equals(global::Resources.ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase))
            {
                message = global::Resources.ResourceStrings.sR();
                return 0;
            }

            List<(ObjectId vp, double area)> viewports = new List<(ObjectId, double)>();

            // The document lock covers both the collecting transaction and the per-viewport
            // drawing, since RenderViewportGrid opens its own transactions.
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    LayoutManager layoutManager = LayoutManager.Current;
                    ObjectId layoutId = layoutManager.GetLayoutId(layoutManager.CurrentLayout);
                    Layout layout = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);

                    ObjectId paperViewportId = ObjectId.Null;
                    try
                    {
                        // The first id from GetViewports is excluded below; if the list cannot be
                        // read, only Number 1 excludes a viewport.
                        ObjectIdCollection viewportIds = layout.GetViewports();
                        if (viewportIds != null && viewportIds.Count > 0) { paperViewportId = viewportIds[0]; }
                    }
                    catch { }

                    // Viewports whose width or height reaches 94% of the larger paper side are
                    // skipped; e.g. a 420 by 297 sheet gives a limit of 394.8, and paper whose
                    // larger side is below about 160 uses a limit of 280.
                    double sizeLimit = Math.Max(layout.PlotPaperSize.X, layout.PlotPaperSize.Y) * 0.94;
                    if (sizeLimit < 150.0) { sizeLimit = 280.0; }

                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                    foreach (ObjectId id in space)
                    {
                        Viewport viewport = tr.GetObject(id, OpenMode.ForRead) as Viewport;
                        if (viewport == null || viewport.IsErased) { continue; }
                        // In AutoCAD, viewport number 1 is the layout's paper-space viewport, so
                        // it gets no grid.
                        if (id == paperViewportId || viewport.Number == 1) { continue; }
                        if (viewport.Width >= sizeLimit || viewport.Height >= sizeLimit) { continue; }

                        viewports.Add((id, viewport.Width * viewport.Height));
                    }

                    tr.Commit();
                }

                // Largest area first: index 0 gets FactorEspaciadoGrillaPeri and
                // TamanoTextoGrillaPeriMm, all others the Ubi values.
                viewports.Sort((a, b) => b.area.CompareTo(a.area));

                for (int index = 0; index < viewports.Count; index++)
                {
                    bool first = index == 0;
                    double spacingFactor = index == 0 ? config.FactorEspaciadoGrillaPeri : config.FactorEspaciadoGrillaUbi;
                    double textHeight = first ? config.TamanoTextoGrillaPeriMm : config.TamanoTextoGrillaUbiMm;
                    // Each viewport is gridded in its own transaction, then linked through
                    // VinculoNorteGrilla with the same settings.
                    RenderViewportGrid(viewports[index].vp, spacingFactor, textHeight, config.ColorTextoGrilla, config.GrillaTextosExternos, config.ColorLineaGrilla, config.TipoLineaGrilla, config.EscalaLineaGrilla);
                    VinculoNorteGrilla.VincularNorteYViewport(db, viewports[index].vp, ObjectId.Null, spacingFactor, textHeight,
                        config.ColorTextoGrilla, config.GrillaTextosExternos, false,
                        config.ColorLineaGrilla, config.TipoLineaGrilla, config.EscalaLineaGrilla);
                }
            }

            // The returned count equals the number of viewports gridded, and it chooses between
            // the sr() and sS() messages.
            if (viewports.Count == 0)
            {
                message = global::Resources.ResourceStrings.sr();
            }
            else
            {
                message = string.Format(global::Resources.ResourceStrings.sS(), viewports.Count, LayoutManager.Current.CurrentLayout);
            }
            return viewports.Count;
        }

        /// <summary>
        /// Creates one label on the grid layer; text justified other than left/baseline is placed
        /// by its alignment point, so the insertion point is copied there.
        /// </summary>
        private static void AddGridText(BlockTableRecord space, Transaction tr, Database db, string text, Point3d position, double height, double rotation, short colorIndex, ObjectId styleId, TextHorizontalMode horizontalMode, TextVerticalMode verticalMode, string vpHandle)
        {
            DBText label = new DBText
            {
                TextString = text,
                Height = height,
                Rotation = rotation,
                ColorIndex = colorIndex,
                Layer = global::Resources.ResourceStrings.Pr(),
                Position = position,
                HorizontalMode = horizontalMode,
                VerticalMode = verticalMode
            };

            if (!styleId.IsNull) { label.TextStyleId = styleId; }
            if (horizontalMode != TextHorizontalMode.TextLeft || verticalMode != TextVerticalMode.TextBase) { label.AlignmentPoint = position; }

            space.AppendEntity(label);
            tr.AddNewlyCreatedDBObject(label, true);
            // AdjustAlignment recomputes Position from the alignment point against the given
            // database, and its errors are ignored.
            try { label.AdjustAlignment(db); }
            catch { }

            // When a handle is given, the label is tagged the same way as grid lines.
            if (string.IsNullOrWhiteSpace(vpHandle)) { return; }
            label.XData = new ResultBuffer(new TypedValue[]
            {
                new TypedValue(1001, global::Resources.ResourceStrings.sP()),
                new TypedValue(1000, vpHandle)
            });
        }

        /// <summary>
        /// Opens the current layout's block for write, since callers append or erase entities in
        /// it.
        /// </summary>
        private static BlockTableRecord GetCurrentLayoutSpace(Database db, Transaction tr)
        {
            LayoutManager layoutManager = LayoutManager.Current;
            ObjectId layoutId = layoutManager.GetLayoutId(layoutManager.CurrentLayout);
            Layout layout = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
            return (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
        }

        private static ObjectId GetTextStyleId(Database db, Transaction tr, string name)
        {
            TextStyleTable styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            // Returns ObjectId.Null when the style is missing, which AddGridText treats as keeping
            // the default style.
            return !styles.Has(name) ? ObjectId.Null : styles[name];
        }

        private static bool HasLinetype(Database db, Transaction tr, string name)
        {
            // Only checks the table; nothing is loaded.
            LinetypeTable linetypes = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            return linetypes.Has(name);
        }
    }
}
