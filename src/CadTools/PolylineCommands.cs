/*
 * Splits a closed parcel outline into a user-chosen number of equal-area pieces, draws each piece
 * as a new closed polyline on the parcel's layer and erases the original. DivideEntityCommand
 * makes straight cuts parallel to a picked line and finds each cut's offset by bisection on the
 * area of the clipped polygon. SplitPolygonCommand has the user pick boundary edges and spaces cut
 * points evenly along their combined length. At each of those points it bisects a cut angle until
 * the piece cut from the shrinking remainder reaches the target area. Both commands share
 * ClipByLine for half-plane clipping and PolygonArea for the shoelace area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTools
{
    /// <summary>
    /// Stateless command holder: every method works only on its arguments and on the active
    /// document's database.
    /// </summary>
    public static class PolylineCommands
    {
        private const string CommandName = "CYLAVEL_LINEABORDE";

        public static void DivideEntityCommand()
        {
            TextAndTableSetup.BuildDrawingStandards();

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            PromptEntityOptions peoParcel = new PromptEntityOptions(Resources.ResourceStrings.SelectClosedParcelPrompt());
            peoParcel.SetRejectMessage(Resources.ResourceStrings.ParcelOrCircleRejectMessage());
            peoParcel.AddAllowedClass(typeof(Polyline), true);
            peoParcel.AddAllowedClass(typeof(Circle), true);

            PromptEntityResult perParcel = ed.GetEntity(peoParcel);
            if (perParcel.Status != PromptStatus.OK)
            {
                LotTools.ShowError(Resources.ResourceStrings.NoParcelSelected());
                return;
            }

            PromptEntityOptions peoLine = new PromptEntityOptions(Resources.ResourceStrings.SelectDirectionLinePrompt());
            peoLine.SetRejectMessage(Resources.ResourceStrings.DirectionLineRejectMessage());
            peoLine.AddAllowedClass(typeof(Line), true);
            peoLine.AddAllowedClass(typeof(Polyline), true);

            PromptEntityResult perLine = ed.GetEntity(peoLine);
            if (perLine.Status != PromptStatus.OK)
            {
                LotTools.ShowError(Resources.ResourceStrings.NoDirectionLineSelected());
                return;
            }

            PromptResult prCount = ed.GetString(new PromptStringOptions(Resources.ResourceStrings.NumberOfPartsPrompt())
            {
                AllowSpaces = false
            });
            if (prCount.Status == PromptStatus.Cancel) return;
            // An unparsable entry falls back to 2, and anything below 2 is raised to 2, so at
            // least one cut is always made.
            int parts = Math.Max(2, LotTools.ParseInt(prCount.StringResult, 2));

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The parcel is opened for write so it can be erased at the end; the early returns
                // below leave the transaction uncommitted, so it is discarded on dispose and
                // nothing changes.
                Entity parcel = (Entity)tr.GetObject(perParcel.ObjectId, OpenMode.ForWrite);
                Entity dirLine = (Entity)tr.GetObject(perLine.ObjectId, OpenMode.ForRead);

                List<Point2d> pts = GetParcelPoints(parcel);
                if (pts.Count < 3)
                {
                    LotTools.ShowError(Resources.ResourceStrings.UnsupportedParcelGeometry());
                    return;
                }

                if (!TryGetDirection(dirLine, out var d))
                {
                    LotTools.ShowError(Resources.ResourceStrings.UnsupportedDirectionLineGeometry());
                    return;
                }

                // The left perpendicular of the direction; every line p·n = c is parallel to the
                // direction line, so c alone picks a cut position.
                Vector2d n = new Vector2d(-d.Y, d.X);

                double totalArea = PolygonArea(pts);
                double targetArea = totalArea / parts;

                // The parcel's extent along n bounds the bisection: a cut at minC keeps no area on
                // the lower side, and a cut at maxC keeps all of it.
                double minC = pts.Min(p => p.X * n.X + p.Y * n.Y);
                double maxC = pts.Max(p => p.X * n.X + p.Y * n.Y);

                List<double> cuts = new List<double>();

                for (int i = 1; i < parts; i++)
                {
                    // Cuts are cumulative: cut i must leave i target areas on the lower side, so
                    // the cut offsets come out in increasing order.
                    double targetPartArea = targetArea * i;
                    double low = minC, high = maxC;

                    // Sixty halvings shrink the search interval by a factor of about 1.15e18, far
                    // below drawing precision. For example, a 10x10 square with a direction along
                    // X gives n = (0,1), c equal to the Y coordinate, and for 2 parts the search
                    // settles at c = 5.
                    for (int iter = 0; iter < 60; iter++)
                    {
                        double mid = 0.5 * (low + high);
                        double a = PolygonArea(ClipByLine(pts, n, mid, true));
                        // The lower-side area grows as c grows, so a short area moves the low
                        // bound up.
                        if (a < targetPartArea) low = mid; else high = mid;
                    }
                    cuts.Add(0.5 * (low + high));
                }

                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                string parentLayer = parcel.Layer;

                // Because the cuts ascend, each pass peels off the strip between the previous cut
                // and this one, and the upper side becomes the new remainder.
                List<Point2d> remainder = pts;
                for (int i = 0; i < cuts.Count; i++)
                {
                    double cOut = cuts[i];
                    List<Point2d> part = ClipByLine(remainder, n, cOut, true);
                    remainder = ClipByLine(remainder, n, cOut, false);
                    // Colours cycle through indices 1 to 6, so neighbouring pieces differ and a
                    // seventh piece reuses colour 1.
                    AddClosedPolyline(btr, tr, part, parentLayer, (short)((i % 6) + 1));
                }
                AddClosedPolyline(btr, tr, remainder, parentLayer, (short)((cuts.Count % 6) + 1));

                parcel.Erase();

                tr.Commit();
                ed.Regen();
                LotTools.ShowInfo(string.Format(Resources.ResourceStrings.ParcelDividedMessage(), parts));
            }
        }

        public static void SplitPolygonCommand()
        {
            TextAndTableSetup.BuildDrawingStandards();

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            PromptEntityOptions peoParcel = new PromptEntityOptions(Resources.ResourceStrings.SelectParcelPolylinePrompt());
            peoParcel.SetRejectMessage(Resources.ResourceStrings.ClosedPolylineRejectMessage());
            peoParcel.AddAllowedClass(typeof(Polyline), true);

            PromptEntityResult perParcel = ed.GetEntity(peoParcel);
            if (perParcel.Status != PromptStatus.OK)
            {
                LotTools.ShowError(Resources.ResourceStrings.NoParcelSelected());
                return;
            }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Polyline parcel = (Polyline)tr.GetObject(perParcel.ObjectId, OpenMode.ForWrite);

                // The elevation is flattened before validation; if validation fails, the
                // uncommitted transaction discards this change too.
                if (Math.Abs(parcel.Elevation) > 1e-9)
                {
                    parcel.Elevation = 0.0;
                }

                if (!LotTools.IsValidLot(parcel, Resources.ResourceStrings.SelectedParcelName()))
                {
                    return;
                }

                tr.Commit();
            }

            // Runs after the commit above, so the vertices read next follow the counter-clockwise
            // order this call sets.
            TextAndTableSetup.OrientPolylineCounterClockwise(perParcel.ObjectId);

            List<ObjectId> tempParcelIds = new List<ObjectId>();
            List<ObjectId> tempResultIds = new List<ObjectId>();
            List<(Point2d Start, Point2d End, double Length)> controlSegments = new List<(Point2d Start, Point2d End, double Length)>();

            try
            {
                List<Point2d> pts;
                string parentLayer;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Polyline parcel = (Polyline)tr.GetObject(perParcel.ObjectId, OpenMode.ForRead);
                    parentLayer = parcel.Layer;
                    pts = GetParcelPoints(parcel);

                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                    // One temporary line per edge, including the closing edge from the last vertex
                    // back to the first; the user picks control edges from these.
                    for (int i = 0; i < pts.Count; i++)
                    {
                        Point2d a = pts[i];
                        Point2d b = pts[(i + 1) % pts.Count];

                        Line seg = new Line(new Point3d(a.X, a.Y, 0.0), new Point3d(b.X, b.Y, 0.0));

                        seg.ColorIndex = 5;
                        seg.Layer = Resources.ResourceStrings.TemporaryLayerName();

                        btr.AppendEntity(seg);
                        tr.AddNewlyCreatedDBObject(seg, true);
                        tempParcelIds.Add(seg.ObjectId);
                    }

                    tr.Commit();
                }

                // Up to 12 control edges may be picked; cancelling the first pick exits, and a
                // later cancel ends picking and keeps what was chosen.
                for (int i = 0; i < 12; i++)
                {
                    PromptEntityOptions peoCtl = new PromptEntityOptions(Resources.ResourceStrings.SelectControlLinePrompt());
                    peoCtl.SetRejectMessage(Resources.ResourceStrings.LineRejectMessage());
                    peoCtl.AddAllowedClass(typeof(Line), true);

                    PromptEntityResult perCtl = ed.GetEntity(peoCtl);
                    if (perCtl.Status != PromptStatus.OK)
                    {
                        if (i == 0) return;
                        break;
                    }

                    // Only the temporary edge lines are accepted; a rejected pick is not counted
                    // because i is stepped back.
                    if (!tempParcelIds.Contains(perCtl.ObjectId))
                    {
                        ed.WriteMessage(Resources.ResourceStrings.ControlLineNotOnParcel());
                        i--;
                        continue;
                    }

                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        Line ctl = (Line)tr.GetObject(perCtl.ObjectId, OpenMode.ForWrite);
                        ctl.ColorIndex = 3;

                        Point2d p1 = new Point2d(ctl.StartPoint.X, ctl.StartPoint.Y);
                        Point2d p2 = new Point2d(ctl.EndPoint.X, ctl.EndPoint.Y);
                        double len = p1.GetDistanceTo(p2);
                        // Pick order fixes the walking order of the edges used to space the cut
                        // points below.
                        controlSegments.Add((p1, p2, len));

                        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                        Polyline marker = new Polyline(2);
                        marker.ColorIndex = 41;
                        marker.ConstantWidth = 0.5;
                        marker.Layer = Resources.ResourceStrings.TemporaryLayerName();
                        marker.AddVertexAt(0, p1, 0.0, 0.0, 0.0);
                        marker.AddVertexAt(1, p2, 0.0, 0.0, 0.0);

                        btr.AppendEntity(marker);
                        tr.AddNewlyCreatedDBObject(marker, true);
                        tempResultIds.Add(marker.ObjectId);

                        tr.Commit();
                        ed.UpdateScreen();
                    }
                }

                if (controlSegments.Count == 0) return;

                PromptResult prCount = ed.GetString(new PromptStringOptions(Resources.ResourceStrings.NumberOfPartsPrompt())
                {
                    AllowSpaces = false
                });
                if (prCount.Status == PromptStatus.Cancel) return;
                int parts = Math.Max(2, LotTools.ParseInt(prCount.StringResult, 2));

                // Cut points sit at equal distances along the picked edges joined end to end in
                // pick order. For example, edges of 30 and 10 with 4 parts give a step of 10, so
                // the cut points land at 10 and 20 on the first edge and at its end point for 30.
                // They are taken from the far end back, because each piece is the part of the
                // remainder ahead of its cut point.
                double step = controlSegments.Sum(s => s.Length) / parts;

                List<(Point2d Point, Vector2d Direction)> cutPoints = new List<(Point2d Point, Vector2d Direction)>();
                for (int i = parts - 1; i >= 1; i--)
                {
                    double target = step * i;
                    double walked = 0.0;

                    foreach (var seg in controlSegments)
                    {
                        // The 1e-6 slack lets a target that falls on a segment end match that
                        // segment; Clamp keeps t within the segment when rounding pushes it
                        // slightly outside.
                        if (walked + seg.Length >= target - 1e-6)
                        {
                            double t = Utilities.Clamp((target - walked) / seg.Length, 0.0, 1.0);
                            Point2d cutPoint = new Point2d(
                                seg.Start.X + (seg.End.X - seg.Start.X) * t,
                                seg.Start.Y + (seg.End.Y - seg.Start.Y) * t
                            );
                            // Each cut is oriented from the direction of the edge its point lies
                            // on.
                            Vector2d dir = (seg.End - seg.Start).GetNormal();
                            cutPoints.Add((cutPoint, dir));
                            break;
                        }

                        walked += seg.Length;
                    }
                }

                // Every piece aims at an equal share of the whole parcel's area, even though each
                // cut is applied to the remainder left by earlier cuts.
                double targetArea = PolygonArea(pts) / parts;

                List<List<Point2d>> resultParcels = new List<List<Point2d>>();
                List<Point2d> remainder = pts;

                for (int i = 0; i < cutPoints.Count; i++)
                {
                    Point2d basePoint = cutPoints[i].Point;
                    Vector2d baseDir = cutPoints[i].Direction;
                    double baseAngle = Math.Atan2(baseDir.Y, baseDir.X);

                    // The angle offset stays strictly between -π and 0, so the cut line always
                    // turns clockwise from the edge direction and never lies along the edge
                    // itself.
                    double low = -3.141492653589793;
                    double high = -0.0001;

                    for (int iter = 0; iter < 60; iter++)
                    {
                        double mid = 0.5 * (low + high);
                        double angle = baseAngle + mid;
                        Vector2d v = new Vector2d(Math.Cos(angle), Math.Sin(angle));
                        Vector2d normal = new Vector2d(-v.Y, v.X);
                        // The line passes through the cut point with direction v; c is the cut
                        // point's own offset along the normal, so the point lies on the line
                        // whatever the angle.
                        double c = basePoint.X * normal.X + basePoint.Y * normal.Y;

                        // The piece tested is the side where p·n ≥ c. Its area grows as the offset
                        // moves from near -π toward 0, so a short area raises the low bound.
                        if (PolygonArea(ClipByLine(remainder, normal, c, false)) < targetArea) low = mid; else high = mid;
                    }

                    double cutAngle = baseAngle + 0.5 * (low + high);
                    Vector2d cutDir = new Vector2d(Math.Cos(cutAngle), Math.Sin(cutAngle));
                    Vector2d cutNormal = new Vector2d(-cutDir.Y, cutDir.X);
                    double cutC = basePoint.X * cutNormal.X + basePoint.Y * cutNormal.Y;

                    // The piece and the new remainder share the cut line, because points on the
                    // line count as inside for both sides of ClipByLine.
                    List<Point2d> part = ClipByLine(remainder, cutNormal, cutC, false);
                    remainder = ClipByLine(remainder, cutNormal, cutC, true);
                    resultParcels.Add(part);
                }

                // The leftover after the last cut is the final piece, so cutPoints.Count cuts give
                // one more piece.
                resultParcels.Add(remainder);

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    for (int i = 0; i < resultParcels.Count; i++)
                    {
                        AddClosedPolyline(btr, tr, resultParcels[i], parentLayer, (short)((i % 6) + 1));
                    }

                    Entity originalParcel = tr.GetObject(perParcel.ObjectId, OpenMode.ForWrite) as Entity;
                    // Guarded so an already-erased original does not get a second Erase.
                    if (!(originalParcel is null) && !originalParcel.IsErased)
                    {
                        originalParcel.Erase();
                    }

                    tr.Commit();
                }

                ed.Regen();
                LotTools.ShowInfo(string.Format(Resources.ResourceStrings.ParcelSplitMessage(), parts));
            }
            finally
            {
                // Runs on every exit from the try block, including the early returns, so the
                // temporary edge lines and markers never stay in the drawing.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    IEnumerable<ObjectId> all = tempParcelIds.Concat(tempResultIds);
                    foreach (ObjectId id in all)
                    {
                        if (id.IsNull || id.IsErased) continue;
                        Entity e = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                        if (!(e is null))
                        {
                            e.Erase();
                        }
                    }

                    tr.Commit();
                }
            }
        }

        private static List<Point2d> GetParcelPoints(Entity e)
        {
            if (e is Polyline pl)
            {
                // An open polyline yields no points, which the caller rejects because it has fewer
                // than 3.
                return pl.Closed ? LotTools.GetPolylineVertices(pl, 12) : new List<Point2d>();
            }

            if (e is Circle c)
            {
                // A circle is approximated by 72 vertices, one every 5 degrees, counter-clockwise
                // from angle 0.
                List<Point2d> pts = new List<Point2d>(72);
                for (int i = 0; i < 72; i++)
                {
                    double a = 2.0 * Math.PI * i / 72.0;
                    pts.Add(new Point2d(c.Center.X + c.Radius * Math.Cos(a), c.Center.Y + c.Radius * Math.Sin(a)));
                }

                return pts;
            }

            return new List<Point2d>();
        }

        /// <summary>
        /// Returns a unit vector from the first two points of a line or polyline; it fails when
        /// fewer than two vertices exist or the two points coincide within 1e-9.
        /// </summary>
        private static bool TryGetDirection(Entity e, out Vector2d dir)
        {
            dir = Vector2d.XAxis;
            Point2d p1, p2;

            if (e is Line ln)
            {
                p1 = new Point2d(ln.StartPoint.X, ln.StartPoint.Y);
                p2 = new Point2d(ln.EndPoint.X, ln.EndPoint.Y);
            }
            else if (e is Polyline pl && pl.NumberOfVertices >= 2)
            {
                p1 = pl.GetPoint2dAt(0);
                p2 = pl.GetPoint2dAt(1);
            }
            else
            {
                return false;
            }

            var d = p2 - p1;
            if (d.Length < 1e-9) return false;
            dir = d.GetNormal();
            return true;
        }

        /// <summary>
        /// Clips a polygon to one half-plane, p·n ≤ c or p·n ≥ c, by walking each edge and keeping
        /// inside end points and crossing points. For example, the square (0,0),(2,0),(2,2),(0,2)
        /// with n = (1,0), c = 1 and keepLessOrEqual set gives (1,0),(1,2),(0,2),(0,0), with area
        /// 2. Fewer than 3 input points give an empty result.
        /// </summary>
        private static List<Point2d> ClipByLine(List<Point2d> poly, Vector2d n, double c, bool keepLessOrEqual)
        {
            List<Point2d> output = new List<Point2d>();
            int count = poly.Count;
            if (count < 3) return output;

            for (int i = 0; i < count; i++)
            {
                Point2d a = poly[i];
                Point2d b = poly[(i + 1) % count];

                double da = a.X * n.X + a.Y * n.Y - c;
                double db = b.X * n.X + b.Y * n.Y - c;

                // A 1e-9 tolerance counts points on the cut line as inside for both sides, so
                // neighbouring pieces share the cut vertices.
                bool aInside = keepLessOrEqual ? (da <= 1e-9) : (da >= -1e-9);
                bool bInside = keepLessOrEqual ? (db <= 1e-9) : (db >= -1e-9);

                if (aInside && bInside)
                {
                    AddDistinct(output, b);
                    continue;
                }

                if (aInside && !bInside)
                {
                    Point2d ip = Intersect(a, b, da, db);
                    AddDistinct(output, ip);
                    continue;
                }

                if (!aInside && bInside)
                {
                    Point2d ip = Intersect(a, b, da, db);
                    AddDistinct(output, ip);
                    AddDistinct(output, b);
                }
            }

            // The walk can end on the point it started with, so a closing duplicate within 1e-6 is
            // dropped.
            if (output.Count > 1)
            {
                if (output[0].GetDistanceTo(output[output.Count - 1]) < 1e-6)
                    output.RemoveAt(output.Count - 1);
            }

            return output;
        }

        /// <summary>
        /// da and db are the signed distances of a and b from the line, so t = da/(da - db) is
        /// where the signed distance reaches zero. For example, da = -1 and db = 1 give t = 0.5,
        /// the midpoint. When the two distances are almost equal, a is returned to avoid dividing
        /// by near zero.
        /// </summary>
        private static Point2d Intersect(Point2d a, Point2d b, double da, double db)
        {
            double den = da - db;
            if (Math.Abs(den) < 1e-12) return a;

            double t = Utilities.Clamp(da / den, 0.0, 1.0);
            return new Point2d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        }

        private static void AddDistinct(List<Point2d> pts, Point2d p)
        {
            // Skips a point within 1e-6 of the last one added; only consecutive duplicates are
            // removed.
            if (pts.Count == 0 || pts[pts.Count - 1].GetDistanceTo(p) > 1e-6) pts.Add(p);
        }

        /// <summary>
        /// Shoelace formula; the absolute value makes the result independent of vertex order. For
        /// the square (0,0),(2,0),(2,2),(0,2) the sum is 0+4+4+0 = 8, giving area 4. Fewer than 3
        /// points give 0.
        /// </summary>
        private static double PolygonArea(List<Point2d> pts)
        {
            int n = pts.Count;
            if (n < 3) return 0.0;

            double sum = 0.0;
            for (int i = 0; i < n; i++)
            {
                Point2d p = pts[i];
                Point2d q = pts[(i + 1) % n];
                sum += p.X * q.Y - q.X * p.Y;
            }

            return Math.Abs(sum) * 0.5;
        }

        private static void AddClosedPolyline(BlockTableRecord btr, Transaction tr, List<Point2d> pts, string layer, short color)
        {
            // Degenerate pieces with fewer than 3 points are skipped rather than drawn.
            if (pts.Count < 3) return;

            Polyline pl = new Polyline(pts.Count) { Closed = true };
            pl.Layer = layer;
            pl.ColorIndex = color;

            for (int i = 0; i < pts.Count; i++)
            {
                pl.AddVertexAt(i, pts[i], 0.0, 0.0, 0.0);
            }

            btr.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
        }
    }
}
