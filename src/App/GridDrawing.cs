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
            double aa = DrawingSettings.ColorIndex() == 1 ? 0.1 : 0.05;
            // The id from ThirdLayerId() is passed as the viewport to grid, Scale() as the text
            // height with 2.0 as fallback, and LineWeightIndex() as the text colour index with 250
            // as fallback; labels go inside the line ends (ae false) at both ends of vertical and
            // horizontal lines, and the viewport stays unlocked.
            DrawGrid(DrawingSettings.ThirdLayerId(), aa, DrawingSettings.Scale() > 0 ? DrawingSettings.Scale() : 2.0, DrawingSettings.LineWeightIndex() > 0 ? DrawingSettings.LineWeightIndex() : (short)250, false, true, true, true, true, false, 0, null, 0.0);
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
            // Same spacing rule as DrawViewportGrid, but ae is true, so labels are placed beyond
            // the line ends rather than inside them.
            double aa = DrawingSettings.ColorIndex() == 1 ? 0.1 : 0.05;
            DrawGrid(DrawingSettings.ThirdLayerId(), aa, DrawingSettings.Scale() > 0 ? DrawingSettings.Scale() : 2.0, DrawingSettings.LineWeightIndex() > 0 ? DrawingSettings.LineWeightIndex() : (short)250, true, true, true, true, true, false, 0, null, 0.0);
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
        /// Public entry for one viewport: ab is the spacing factor, ac the text height, ad the text
        /// colour, ae selects outside labels, af the line colour, ag the linetype name and ah the
        /// linetype scale; all four line ends are labelled and the viewport is not locked.
        /// </summary>
        public static void RenderViewportGrid(ObjectId aa, double ab = 0.1, double ac = 2.0, short ad = 250, bool ae = true, short af = 0, string ag = null, double ah = 0)
        {
            // Null or erased ids return before the document is touched.
            if (aa.IsNull || aa.IsErased) { return; }

            Document ai = Application.DocumentManager.MdiActiveDocument;
            if (ai == null) { return; }

            Database aj = ai.Database;
            DrawGrid(aa, ab, ac, ad, ae, true, true, true, true, false, af, ag, ah);
            // In a layout with the system variable named by so() above 1, UpdateScreen is used
            // instead of a full Regen.
            if (!aj.TileMode && Convert.ToInt32(Application.GetSystemVariable(global::Resources.ResourceStrings.so())) > 1)
            {
                ai.Editor.UpdateScreen();
                return;
            }

            ai.Editor.Regen();
        }

        /// <summary>
        /// Elimina grillas + texto externo ligadas a uno o todos los viewports.
        /// </summary>
        public static void EraseGridEntities(Database aa, string ab, ObjectId ac = default, Point3d? ad = default, double ae = 0, double af = 0)
        {
            // Wraps the worker in its own transaction and commits it; ab is the viewport handle to
            // match, ac the block to search (Null means current layout), and ad, ae, af the
            // viewport centre, width and height for the proximity sweep.
            using (var ag = aa.TransactionManager.StartTransaction())
            {
                EraseGridEntities(aa, ag, ab, ac, ad, ae, af);
                ag.Commit();
            }
        }

        private static void EraseGridEntities(Database aa, Transaction ab, string ac, ObjectId ad, Point3d? ae, double af, double ag)
        {
            // The owner block is opened for write because matching entities are erased from it.
            BlockTableRecord av = ad.IsNull
                ? GetCurrentLayoutSpace(aa, ab)
                : (BlockTableRecord)ab.GetObject(ad, OpenMode.ForWrite);

            double ah = 0, ai = 0, aj = 0, ak = 0;
            // The proximity sweep runs only when a centre is given and both sizes exceed 1; its
            // box is the viewport rectangle grown by 20 units on every side, e.g. centre
            // (200,150), 100 by 80 gives x 130..270 and y 90..210.
            bool al = ae.HasValue && af > 1.0 && ag > 1.0;
            if (al)
            {
                ah = ae.Value.X - af / 2.0 - 20.0;
                ai = ae.Value.X + af / 2.0 + 20.0;
                aj = ae.Value.Y - ag / 2.0 - 20.0;
                ak = ae.Value.Y + ag / 2.0 + 20.0;
            }

            foreach (ObjectId ao in av)
            {
                Entity ap = ab.GetObject(ao, OpenMode.ForRead) as Entity;
                if (ap == null || ap.IsErased) { continue; }

                // Entities carrying the grid application's XData are judged only by that tag:
                // index 0 is the application name and index 1 the viewport handle, compared
                // case-insensitively.
                using (ResultBuffer aq = ap.GetXDataForApplication(global::Resources.ResourceStrings.sP()))
                {
                    if (aq != null)
                    {
                        TypedValue[] ar = aq.AsArray();
                        if (ar.Length >= 2 && string.Equals(ar[1].Value?.ToString(), ac, StringComparison.OrdinalIgnoreCase))
                        {
                            ap.UpgradeOpen();
                            ap.Erase();
                        }
                        // Tagged entities linked to another viewport are kept and never reach the
                        // proximity test below.
                        continue;
                    }

                    // Untagged entities are erased only in sweep mode, only when they are a Line
                    // or DBText on the grid layer from Pr(), and only when their reference point
                    // lies in the box.
                    if (!al) { continue; }
                    if (!(ap is Line || ap is DBText)) { continue; }
                    if (!ap.Layer.Equals(global::Resources.ResourceStrings.Pr(), StringComparison.OrdinalIgnoreCase)) { continue; }

                    Point3d @as = Point3d.Origin;
                    Line at = ap as Line;
                    if (at != null)
                    {
                        @as = new Point3d((at.StartPoint.X + at.EndPoint.X) / 2.0, (at.StartPoint.Y + at.EndPoint.Y) / 2.0, 0);
                    }
                    else
                    {
                        DBText au = ap as DBText;
                        if (au != null)
                        {
                            // Text justified other than left/baseline is placed by its alignment
                            // point, so that point is tested; otherwise Position is.
                            @as = au.HorizontalMode != TextHorizontalMode.TextLeft || au.VerticalMode != TextVerticalMode.TextBase
                                ? au.AlignmentPoint
                                : au.Position;
                        }
                    }

                    if (@as.X >= ah && @as.X <= ai && @as.Y >= aj && @as.Y <= ak)
                    {
                        ap.UpgradeOpen();
                        ap.Erase();
                    }
                }
            }
        }

        /// <summary>
        /// aa is the viewport id, ab the spacing factor, ac the text height, ad the text colour, ae
        /// selects outside labels; af/ag label the lower/upper ends of vertical lines, ah/ai the
        /// left/right ends of horizontal lines; aj locks the viewport and regenerates; ak, al, am
        /// are line colour, linetype and linetype scale, each falling back to the loaded config
        /// when unset.
        /// </summary>
        private static void DrawGrid(ObjectId aa, double ab, double ac, short ad, bool ae, bool af, bool ag, bool ah, bool ai, bool aj, short ak = 0, string al = null, double am = 0)
        {
            if (aa.IsNull || aa.IsErased) { return; }

            Document an = Application.DocumentManager.MdiActiveDocument;
            if (an == null) { return; }

            Database ao = an.Database;
            Editor ap = an.Editor;
            // Text height at or below 0.1 becomes 2.0 and a non-positive colour becomes 250.
            if (ac <= 0.1) { ac = 2.0; }
            if (ad <= 0) { ad = 250; }

            using (Transaction aq = ao.TransactionManager.StartTransaction())
            {
                Viewport ar = aq.GetObject(aa, OpenMode.ForRead) as Viewport;
                // Returning here leaves the transaction uncommitted, so it is rolled back on
                // dispose; ids that are not viewports draw nothing.
                if (ar == null || ar.IsErased) { return; }

                // A switched-off viewport is turned on so its grid is visible; any later commit
                // keeps this change.
                if (!ar.On)
                {
                    ar.UpgradeOpen();
                    ar.On = true;
                }

                // The handle string is the link key written into each new entity's XData and
                // matched by EraseGridEntities.
                string @as = ar.Handle.ToString();
                ObjectId at = ar.OwnerId;
                // Old grid entities are erased first, in the same transaction, so a redraw
                // replaces rather than stacks grids; the application name is then registered,
                // which XData needs before it can be attached.
                EraseGridEntities(ao, aq, @as, at, ar.CenterPoint, ar.Width, ar.Height);
                VinculoNorteGrilla.AsegurarRegApp(ao, aq, global::Resources.ResourceStrings.sP());

                Point2d au; double av; Point3d aw; double ax; Vector3d ay;
                // When the layout is active, the system variable from so() exceeds 1 and this
                // viewport is the editor's current one, the view comes from the editor so the grid
                // matches what is shown; otherwise the viewport's stored view is used.
                if (!ao.TileMode && Convert.ToInt32(Application.GetSystemVariable(global::Resources.ResourceStrings.so())) > 1 && ap.CurrentViewportObjectId == aa)
                {
                    using (ViewTableRecord cl = ap.GetCurrentView())
                    {
                        au = cl.CenterPoint; av = cl.Height; aw = cl.Target; ax = cl.ViewTwist; ay = cl.ViewDirection;
                    }
                }
                else
                {
                    au = ar.ViewCenter; av = ar.ViewHeight; aw = ar.ViewTarget; ax = ar.TwistAngle; ay = ar.ViewDirection;
                }

                // Degenerate heights stop here but still commit, keeping the erase and any On
                // change.
                if (av <= 1.0e-09 || ar.Height <= 1.0e-09) { aq.Commit(); return; }
                // az is paper units per model unit; e.g. viewport height 200 showing 1000 model
                // units gives az 0.2, ba 5000 and, with ab 0.1, a model spacing bb of 500, which
                // is 100 paper units.
                double az = ar.Height / av;
                double ba = Math.Round(1000 / az, 1);
                double bb = ab * ba;
                // A tiny or non-positive spacing would be divided by below, so drawing stops with
                // a commit.
                if (bb <= 1.0e-06) { aq.Commit(); return; }

                // bc maps model points into the viewport's paper rectangle; its inverse maps the
                // rectangle's corners (top-left, top-right, bottom-right, bottom-left) into model
                // space, where a twisted view yields a rotated outline.
                Matrix3d bc = ModelToPaperTransform(ar.CenterPoint, ar.Height, au, av, aw, ax, ay);
                Matrix3d bd = bc.Inverse();
                double be = ar.Width, bf = ar.Height;
                Point3d bg = ar.CenterPoint;
                Point3d bh = new Point3d(bg.X - be / 2.0, bg.Y + bf / 2.0, 0).TransformBy(bd);
                Point3d bi = new Point3d(bg.X + be / 2.0, bg.Y + bf / 2.0, 0).TransformBy(bd);
                Point3d bj = new Point3d(bg.X + be / 2.0, bg.Y - bf / 2.0, 0).TransformBy(bd);
                Point3d bk = new Point3d(bg.X - be / 2.0, bg.Y - bf / 2.0, 0).TransformBy(bd);

                // The outline polyline stays outside the database and is disposed in the finally
                // block; only its extents and intersections are used.
                Polyline bl = new Polyline(4);
                try
                {
                    bl.AddVertexAt(0, new Point2d(bh.X, bh.Y), 0, 0, 0);
                    bl.AddVertexAt(1, new Point2d(bi.X, bi.Y), 0, 0, 0);
                    bl.AddVertexAt(2, new Point2d(bj.X, bj.Y), 0, 0, 0);
                    bl.AddVertexAt(3, new Point2d(bk.X, bk.Y), 0, 0, 0);
                    bl.Closed = true;

                    Extents3d bm = bl.GeometricExtents;
                    double bn = bm.MinPoint.X, bo = bm.MinPoint.Y, bp = bm.MaxPoint.X, bq = bm.MaxPoint.Y;

                    // Each bound is rounded to the nearest spacing multiple, then stepped inward
                    // when rounding fell outside the extents, so bv..bw and bx..by are the first
                    // and last multiples inside the outline's box.
                    double br = Math.Round(bn / bb) * bb, bs = Math.Round(bp / bb) * bb;
                    double bt = Math.Round(bo / bb) * bb, bu = Math.Round(bq / bb) * bb;
                    double bv = br < bn ? br + bb : br;
                    double bw = bs > bp ? bs - bb : bs;
                    double bx = bt < bo ? bt + bb : bt;
                    double by = bu > bq ? bu - bb : bu;

                    // More than 300 lines per direction, or a negative count from an outline
                    // narrower than one spacing, abandons drawing but still commits the erase.
                    int bz = (int)Math.Round((bw - bv) / bb);
                    int ca = (int)Math.Round((by - bx) / bb);
                    if (bz < 0 || bz > 300 || ca < 0 || ca > 300) { aq.Commit(); return; }

                    // New entities go into the block that owns the viewport, falling back to the
                    // current layout space.
                    BlockTableRecord cb = !at.IsNull
                        ? (BlockTableRecord)aq.GetObject(at, OpenMode.ForWrite)
                        : GetCurrentLayoutSpace(ao, aq);
                    ObjectId cc = GetTextStyleId(ao, aq, global::Resources.ResourceStrings.GN());
                    ConfigSflp cd = StandardsManager.LoadConfig(null);
                    // An explicit linetype, a colour in 1..255 and a positive scale take
                    // precedence over the values in the loaded config.
                    string ce = !string.IsNullOrWhiteSpace(al) ? al : cd.TipoLineaGrilla;
                    string cf = ResolveLinetype(ao, aq, ce);
                    short cg = ak >= 1 && ak <= 255 ? ak : cd.ColorLineaGrilla;
                    double ch = am > 0 ? am : cd.EscalaLineaGrilla;

                    // ci is the gap beyond a line end for outside labels, at least 1.4 or three
                    // quarters of the text height; cj is the 2-unit inset for inside labels.
                    double ci = Math.Max(1.4, ac * 0.75);
                    double cj = 2.0;

                    for (int co = 0; co <= bz; co++)
                    {
                        double cp = bv + bb * co;
                        // The probe spans the outline's box plus 1 unit on each side so it crosses
                        // the outline completely.
                        using (Line cq = new Line(new Point3d(cp, bq + 1.0, 0), new Point3d(cp, bo - 1.0, 0)))
                        {
                            Point3dCollection cr = new Point3dCollection();
                            bl.IntersectWith(cq, Intersect.OnBothOperands, cr, IntPtr.Zero, IntPtr.Zero);
                            if (cr.Count < 2) { continue; }

                            // Hits are mapped back to paper; chords shorter than 14 paper units
                            // get neither a line nor labels.
                            Point3d cs = cr[0].TransformBy(bc);
                            Point3d ct = cr[1].TransformBy(bc);
                            double cu = cs.DistanceTo(ct);
                            if (cu < 14.0) { continue; }

                            AddGridLine(cb, aq, cs, ct, cf, cg, ch, @as);

                            // cv is the lower end and cx points from it to the upper end; the
                            // label angle is folded into the readable range, and cz tells whether
                            // the text runs with cx or against it.
                            Point3d cv = cs.Y <= ct.Y ? cs : ct;
                            Point3d cw = cs.Y <= ct.Y ? ct : cs;
                            Vector3d cx = (cw - cv).GetNormal();
                            double cy = NormalizeTextAngle(Math.Atan2(cx.Y, cx.X));
                            bool cz = Math.Cos(cy) * cx.X + Math.Sin(cy) * cx.Y >= 0.0;
                            string da = string.Format(global::Resources.ResourceStrings.sn(), Math.Round(cp, 2));

                            // Outside labels sit ci beyond the lower end and are justified so the
                            // text extends away from the line; inside labels sit cj inward, extend
                            // along the line and have their bottom at it.
                            if (af)
                            {
                                Point3d dc = ae ? cv - cx * ci : cv + cx * cj;
                                TextHorizontalMode dd = ae
                                    ? cz ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft
                                    : cz ? TextHorizontalMode.TextLeft : TextHorizontalMode.TextRight;
                                TextVerticalMode de = ae ? TextVerticalMode.TextVerticalMid : TextVerticalMode.TextBottom;
                                AddGridText(cb, aq, ao, da, dc, ac, cy, ad, cc, dd, de, @as);
                            }

                            // The second label needs a chord of at least 28 paper units, twice the
                            // minimum, so both ends have room.
                            if (ag && cu >= 28.0)
                            {
                                Point3d df = ae ? cw + cx * ci : cw - cx * cj;
                                TextHorizontalMode dg = ae
                                    ? cz ? TextHorizontalMode.TextLeft : TextHorizontalMode.TextRight
                                    : cz ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft;
                                TextVerticalMode dh = ae ? TextVerticalMode.TextVerticalMid : TextVerticalMode.TextBottom;
                                AddGridText(cb, aq, ao, da, df, ac, cy, ad, cc, dg, dh, @as);
                            }
                        }
                    }

                    for (int di = 0; di <= ca; di++)
                    {
                        // Horizontal lines run from the top multiple downward; dp is the left end
                        // and dr points right, mirroring the vertical case.
                        double dj = by - bb * di;
                        using (Line dk = new Line(new Point3d(bn - 1.0, dj, 0), new Point3d(bp + 1.0, dj, 0)))
                        {
                            Point3dCollection dl = new Point3dCollection();
                            bl.IntersectWith(dk, Intersect.OnBothOperands, dl, IntPtr.Zero, IntPtr.Zero);
                            if (dl.Count < 2) { continue; }

                            Point3d dm = dl[0].TransformBy(bc);
                            Point3d dn = dl[1].TransformBy(bc);
                            double @do = dm.DistanceTo(dn);
                            if (@do < 14.0) { continue; }

                            AddGridLine(cb, aq, dm, dn, cf, cg, ch, @as);

                            Point3d dp = dm.X <= dn.X ? dm : dn;
                            Point3d dq = dm.X <= dn.X ? dn : dm;
                            Vector3d dr = (dq - dp).GetNormal();
                            double ds = NormalizeTextAngle(Math.Atan2(dr.Y, dr.X));
                            bool dt = Math.Cos(ds) * dr.X + Math.Sin(ds) * dr.Y >= 0.0;
                            string du = string.Format(global::Resources.ResourceStrings.sO(), Math.Round(dj, 2));

                            if (ah)
                            {
                                Point3d dv = ae ? dp - dr * ci : dp + dr * cj;
                                TextHorizontalMode dw = ae
                                    ? dt ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft
                                    : dt ? TextHorizontalMode.TextLeft : TextHorizontalMode.TextRight;
                                TextVerticalMode dx = ae ? TextVerticalMode.TextVerticalMid : TextVerticalMode.TextBottom;
                                AddGridText(cb, aq, ao, du, dv, ac, ds, ad, cc, dw, dx, @as);
                            }

                            if (ai && @do >= 28.0)
                            {
                                Point3d dy = ae ? dq + dr * ci : dq - dr * cj;
                                TextHorizontalMode dz = ae
                                    ? dt ? TextHorizontalMode.TextLeft : TextHorizontalMode.TextRight
                                    : dt ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft;
                                TextVerticalMode ea = ae ? TextVerticalMode.TextVerticalMid : TextVerticalMode.TextBottom;
                                AddGridText(cb, aq, ao, du, dy, ac, ds, ad, cc, dz, ea, @as);
                            }
                        }
                    }

                    // The viewport is locked only when aj is set, and the regen then follows the
                    // commit so it shows the committed entities.
                    if (aj)
                    {
                        ar.UpgradeOpen();
                        ar.Locked = true;
                    }

                    aq.Commit();
                    if (aj) { an.Editor.Regen(); }
                }
                finally
                {
                    bl?.Dispose();
                }
            }
        }

        /// <summary>
        /// Folds an angle into (-90°, 90°] so labels never read upside down: e.g. 200° becomes 20°
        /// and 300° becomes -60°, and the 1E-06 margin maps an exact 90° or 270° to 90°.
        /// </summary>
        private static double NormalizeTextAngle(double aa)
        {
            double ab = aa % (2 * Math.PI);
            if (ab < 0) { ab += 2 * Math.PI; }

            if (ab > Math.PI / 2 + 1E-06 && ab <= 3 * Math.PI / 2 + 1E-06) { ab -= Math.PI; }
            else if (ab > 3 * Math.PI / 2 + 1E-06) { ab -= 2 * Math.PI; }
            return ab;
        }

        /// <summary>
        /// Moves the view target to the origin, projects onto the plane normal to the view
        /// direction, rotates by the twist, subtracts the view centre, scales by paper height over
        /// view height, then moves to the viewport centre; the matrices apply right to left.
        /// </summary>
        private static Matrix3d ModelToPaperTransform(Point3d aa, double ab, Point2d ac, double ad, Point3d ae, double af, Vector3d ag)
        {
            double ah = ab / ad;
            Matrix3d ai = Matrix3d.Rotation(af, Vector3d.ZAxis, Point3d.Origin)
                        * Matrix3d.WorldToPlane(ag)
                        * Matrix3d.Displacement(Point3d.Origin - ae);
            return Matrix3d.Displacement(aa.GetAsVector()) * Matrix3d.Scaling(ah, Point3d.Origin) * Matrix3d.Displacement(new Vector3d(-ac.X, -ac.Y, 0.0)) * ai;
        }

        /// <summary>
        /// Shortcut used by the circular grid: linetype HC() or sp(), colour 8 and linetype scale
        /// 10.
        /// </summary>
        private static void AddGridLine(BlockTableRecord aa, Transaction ab, Point3d ac, Point3d ad, bool ae, string vpHandle)
        {
            AddGridLine(aa, ab, ac, ad, ae ? global::Resources.ResourceStrings.HC() : global::Resources.ResourceStrings.sp(), (short)8, 10.0, vpHandle);
        }

        private static void AddGridLine(BlockTableRecord aa, Transaction ab, Point3d ac, Point3d ad, string ae, short af, double ag, string vpHandle)
        {
            // Colours outside 1..255 fall back to 8.
            short ah = (af >= 1 && af <= 255) ? af : (short)8;
            Line ai = new Line(ac, ad);
            ai.Layer = global::Resources.ResourceStrings.Pr();
            ai.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, ah);
            ai.ColorIndex = ah;
            ai.LinetypeScale = ag > 0 ? ag : 10.0;
            // A blank name or the sQ() name leaves the default linetype, and a name the line
            // rejects is ignored.
            if (!string.IsNullOrWhiteSpace(ae) && !ae.Equals(global::Resources.ResourceStrings.sQ(), StringComparison.OrdinalIgnoreCase))
            {
                try { ai.Linetype = ae; }
                catch { }
            }

            // The line is appended and handed to the transaction before XData is set; a null or
            // blank handle leaves it unlinked, as in DrawGridLines.
            aa.AppendEntity(ai);
            ab.AddNewlyCreatedDBObject(ai, true);
            if (string.IsNullOrWhiteSpace(vpHandle)) { return; }

            // Group 1001 holds the application name and group 1000 the viewport handle, the pair
            // EraseGridEntities reads back.
            ai.XData = new ResultBuffer(new TypedValue[]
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
        private static string ResolveLinetype(Database aa, Transaction ab, string nombre)
        {
            string ac = string.IsNullOrWhiteSpace(nombre) ? global::Resources.ResourceStrings.HC() : nombre.Trim();
            if (ac.Equals(global::Resources.ResourceStrings.sQ(), StringComparison.OrdinalIgnoreCase)) { return global::Resources.ResourceStrings.sp(); }

            LinetypeTable ad = (LinetypeTable)ab.GetObject(aa.LinetypeTableId, OpenMode.ForRead);
            if (ad.Has(ac)) { return ac; }

            try
            {
                aa.LoadLineTypeFile(ac, global::Resources.ResourceStrings.sq());
                if (ad.Has(ac)) { return ac; }
            }
            catch
            {
            }

            try
            {
                aa.LoadLineTypeFile(ac, global::Resources.ResourceStrings.Py());
                if (ad.Has(ac)) { return ac; }
            }
            catch
            {
            }

            return ad.Has(global::Resources.ResourceStrings.HC()) ? global::Resources.ResourceStrings.HC() : global::Resources.ResourceStrings.sp();
        }

        /// <summary>
        /// Genera grillas en todos los viewport del layout actual.
        /// </summary>
        /// <param name="aa">Configuración SFLP a usar.</param>
        /// <param name="ab">Mensaje de resultado de salida.</param>
        /// <returns>Cantidad de viewports procesados.</returns>
        public static int ApplyGridToViewports(ConfigSflp aa, out string ab)
        {
            // Starts with the message from C(); without a document, or when the layout is tiled or
            // named ak(), it returns 0 with another message.
            ab = global::Resources.ResourceStrings.C();

            Document ac = Application.DocumentManager.MdiActiveDocument;
            if (ac == null)
            {
                ab = global::Resources.ResourceStrings.GU();
                return 0;
            }

            Database ad = ac.Database;
            if (ad.TileMode || LayoutManager.Current.CurrentLayout.Equals(global::Resources.ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase))
            {
                ab = global::Resources.ResourceStrings.sR();
                return 0;
            }

            List<(ObjectId vp, double area)> ae = new List<(ObjectId, double)>();

            // The document lock covers both the collecting transaction and the per-viewport
            // drawing, since RenderViewportGrid opens its own transactions.
            using (ac.LockDocument())
            {
                using (Transaction ag = ad.TransactionManager.StartTransaction())
                {
                    LayoutManager at = LayoutManager.Current;
                    ObjectId ah = at.GetLayoutId(at.CurrentLayout);
                    Layout ai = (Layout)ag.GetObject(ah, OpenMode.ForRead);

                    ObjectId aj = ObjectId.Null;
                    try
                    {
                        // The first id from GetViewports is excluded below; if the list cannot be
                        // read, only Number 1 excludes a viewport.
                        ObjectIdCollection al = ai.GetViewports();
                        if (al != null && al.Count > 0) { aj = al[0]; }
                    }
                    catch { }

                    // Viewports whose width or height reaches 94% of the larger paper side are
                    // skipped; e.g. a 420 by 297 sheet gives a limit of 394.8, and paper whose
                    // larger side is below about 160 uses a limit of 280.
                    double ak = Math.Max(ai.PlotPaperSize.X, ai.PlotPaperSize.Y) * 0.94;
                    if (ak < 150.0) { ak = 280.0; }

                    BlockTableRecord am = (BlockTableRecord)ag.GetObject(ai.BlockTableRecordId, OpenMode.ForRead);
                    foreach (ObjectId ao in am)
                    {
                        Viewport ap = ag.GetObject(ao, OpenMode.ForRead) as Viewport;
                        if (ap == null || ap.IsErased) { continue; }
                        // In AutoCAD, viewport number 1 is the layout's paper-space viewport, so
                        // it gets no grid.
                        if (ao == aj || ap.Number == 1) { continue; }
                        if (ap.Width >= ak || ap.Height >= ak) { continue; }

                        ae.Add((ao, ap.Width * ap.Height));
                    }

                    ag.Commit();
                }

                // Largest area first: index 0 gets FactorEspaciadoGrillaPeri and
                // TamanoTextoGrillaPeriMm, all others the Ubi values.
                ae.Sort((a, b) => b.area.CompareTo(a.area));

                for (int af = 0; af < ae.Count; af++)
                {
                    bool ay = af == 0;
                    double ar = af == 0 ? aa.FactorEspaciadoGrillaPeri : aa.FactorEspaciadoGrillaUbi;
                    double @as = ay ? aa.TamanoTextoGrillaPeriMm : aa.TamanoTextoGrillaUbiMm;
                    // Each viewport is gridded in its own transaction, then linked through
                    // VinculoNorteGrilla with the same settings.
                    RenderViewportGrid(ae[af].vp, ar, @as, aa.ColorTextoGrilla, aa.GrillaTextosExternos, aa.ColorLineaGrilla, aa.TipoLineaGrilla, aa.EscalaLineaGrilla);
                    VinculoNorteGrilla.VincularNorteYViewport(ad, ae[af].vp, ObjectId.Null, ar, @as,
                        aa.ColorTextoGrilla, aa.GrillaTextosExternos, false,
                        aa.ColorLineaGrilla, aa.TipoLineaGrilla, aa.EscalaLineaGrilla);
                }
            }

            // The returned count equals the number of viewports gridded, and it chooses between
            // the sr() and sS() messages.
            if (ae.Count == 0)
            {
                ab = global::Resources.ResourceStrings.sr();
            }
            else
            {
                ab = string.Format(global::Resources.ResourceStrings.sS(), ae.Count, LayoutManager.Current.CurrentLayout);
            }
            return ae.Count;
        }

        /// <summary>
        /// Creates one label on the grid layer; text justified other than left/baseline is placed
        /// by its alignment point, so the insertion point is copied there.
        /// </summary>
        private static void AddGridText(BlockTableRecord aa, Transaction ab, Database ac, string ad, Point3d ae, double af, double ag, short ah, ObjectId ai, TextHorizontalMode aj, TextVerticalMode ak, string vpHandle)
        {
            DBText am = new DBText
            {
                TextString = ad,
                Height = af,
                Rotation = ag,
                ColorIndex = ah,
                Layer = global::Resources.ResourceStrings.Pr(),
                Position = ae,
                HorizontalMode = aj,
                VerticalMode = ak
            };
            DBText al = am;

            if (!ai.IsNull) { al.TextStyleId = ai; }
            if (aj != TextHorizontalMode.TextLeft || ak != TextVerticalMode.TextBase) { al.AlignmentPoint = ae; }

            aa.AppendEntity(al);
            ab.AddNewlyCreatedDBObject(al, true);
            // AdjustAlignment recomputes Position from the alignment point against the given
            // database, and its errors are ignored.
            try { al.AdjustAlignment(ac); }
            catch { }

            // When a handle is given, the label is tagged the same way as grid lines.
            if (string.IsNullOrWhiteSpace(vpHandle)) { return; }
            al.XData = new ResultBuffer(new TypedValue[]
            {
                new TypedValue(1001, global::Resources.ResourceStrings.sP()),
                new TypedValue(1000, vpHandle)
            });
        }

        /// <summary>
        /// Opens the current layout's block for write, since callers append or erase entities in
        /// it.
        /// </summary>
        private static BlockTableRecord GetCurrentLayoutSpace(Database aa, Transaction ab)
        {
            LayoutManager ae = LayoutManager.Current;
            ObjectId ac = ae.GetLayoutId(ae.CurrentLayout);
            Layout ad = (Layout)ab.GetObject(ac, OpenMode.ForRead);
            return (BlockTableRecord)ab.GetObject(ad.BlockTableRecordId, OpenMode.ForWrite);
        }

        private static ObjectId GetTextStyleId(Database aa, Transaction ab, string ac)
        {
            TextStyleTable ad = (TextStyleTable)ab.GetObject(aa.TextStyleTableId, OpenMode.ForRead);
            // Returns ObjectId.Null when the style is missing, which AddGridText treats as keeping
            // the default style.
            return !ad.Has(ac) ? ObjectId.Null : ad[ac];
        }

        private static bool HasLinetype(Database aa, Transaction ab, string ac)
        {
            // Only checks the table; nothing is loaded.
            LinetypeTable ad = (LinetypeTable)ab.GetObject(aa.LinetypeTableId, OpenMode.ForRead);
            return ad.Has(ac);
        }
    }
}
