// Part of the CAD host stand-in: boolean operations of Region loops (simple polygons), Greiner-Hormann
// clipping, used by Region.BooleanOperation. Degenerate touching cases are not handled.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class PolygonClip
    {
        class Node { public Point2d P; public Node Next, Prev, Neighbor; public bool Inter, Entry, Visited; public double Alpha; }

        /// <summary>
        /// Loops are point lists joined by straight edges only, while the host's Region booleans
        /// also keep arc and other curved edges.
        /// </summary>
        public static List<List<Point2d>> Run(List<List<Point2d>> a, List<List<Point2d>> b, BooleanOperationType op)
        {
            if (a.Count == 0) return op == BooleanOperationType.BoolUnite ? b.Select(l => l.ToList()).ToList() : new List<List<Point2d>>();
            if (b.Count == 0) return op == BooleanOperationType.BoolIntersect ? new List<List<Point2d>>() : a;
            var result = new List<List<Point2d>>();
            foreach (var pa in a) foreach (var pb in b) result.AddRange(Clip(pa, pb, op));
            return result;
        }

        static Node Ring(List<Point2d> pts)
        {
            Node first = null, last = null;
            foreach (var p in pts)
            {
                var n = new Node { P = p };
                if (first == null) first = n; else { last.Next = n; n.Prev = last; }
                last = n;
            }
            last.Next = first; first.Prev = last;
            return first;
        }

        static IEnumerable<Node> Originals(Node start) { var n = start; do { if (!n.Inter) yield return n; n = n.Next; } while (n != start); }

        static void Insert(Node after, Node ins)
        {
            var n = after.Next;
            while (n.Inter && n.Alpha < ins.Alpha) n = n.Next;
            ins.Next = n; ins.Prev = n.Prev; n.Prev.Next = ins; n.Prev = ins;
        }

        internal static bool Inside(Point2d p, List<Point2d> poly)
        {
            bool c = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                    p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) c = !c;
            return c;
        }

        static List<List<Point2d>> Clip(List<Point2d> pa, List<Point2d> pb, BooleanOperationType op)
        {
            var sa = Ring(pa); var sb = Ring(pb);
            var oa = Originals(sa).ToList(); var ob = Originals(sb).ToList();
            bool any = false;
            foreach (var a1 in oa)
            {
                var a2 = oa[(oa.IndexOf(a1) + 1) % oa.Count];
                foreach (var b1 in ob)
                {
                    var b2 = ob[(ob.IndexOf(b1) + 1) % ob.Count];
                    var d = (a2.P - a1.P); var e = (b2.P - b1.P);
                    double den = d.X * e.Y - d.Y * e.X;
                    if (System.Math.Abs(den) < 1e-12) continue;
                    var f = b1.P - a1.P;
                    double t = (f.X * e.Y - f.Y * e.X) / den, u = (f.X * d.Y - f.Y * d.X) / den;
                    if (t <= 0 || t >= 1 || u <= 0 || u >= 1) continue;
                    var p = a1.P + d * t;
                    var na = new Node { P = p, Inter = true, Alpha = t };
                    var nb = new Node { P = p, Inter = true, Alpha = u, Neighbor = na };
                    na.Neighbor = nb;
                    Insert(a1, na); Insert(b1, nb);
                    any = true;
                }
            }
            if (!any)
            {
                bool aInB = Inside(pa[0], pb), bInA = Inside(pb[0], pa);
                switch (op)
                {
                    case BooleanOperationType.BoolIntersect: return aInB ? new List<List<Point2d>> { pa } : bInA ? new List<List<Point2d>> { pb } : new List<List<Point2d>>();
                    case BooleanOperationType.BoolUnite: return aInB ? new List<List<Point2d>> { pb } : bInA ? new List<List<Point2d>> { pa } : new List<List<Point2d>> { pa, pb };
                    default: return aInB ? new List<List<Point2d>>() : bInA ? new List<List<Point2d>> { pa, pb.AsEnumerable().Reverse().ToList() } : new List<List<Point2d>> { pa };
                }
            }
            // Entry/exit flags; the operation decides which side of each polygon is kept.
            bool startA = !Inside(pa[0], pb), startB = !Inside(pb[0], pa);
            if (op == BooleanOperationType.BoolUnite) { startA = !startA; startB = !startB; }
            if (op == BooleanOperationType.BoolSubtract) startA = !startA;
            Mark(sa, startA); Mark(sb, startB);
            var result = new List<List<Point2d>>();
            while (true)
            {
                Node cur = sa; Node first = null;
                do { if (cur.Inter && !cur.Visited) { first = cur; break; } cur = cur.Next; } while (cur != sa);
                if (first == null) break;
                var loop = new List<Point2d>();
                cur = first;
                do
                {
                    cur.Visited = true; if (cur.Neighbor != null) cur.Neighbor.Visited = true;
                    bool forward = cur.Entry;
                    do { loop.Add(cur.P); cur = forward ? cur.Next : cur.Prev; } while (!cur.Inter);
                    cur.Visited = true;
                    cur = cur.Neighbor;
                } while (cur != null && !cur.Visited);
                result.Add(loop);
            }
            return result;
        }

        static void Mark(Node start, bool entry)
        {
            var n = start;
            do { if (n.Inter) { n.Entry = entry; entry = !entry; } n = n.Next; } while (n != start);
        }
    }
}
