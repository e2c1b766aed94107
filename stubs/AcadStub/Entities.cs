// Stand-in for the CAD host's entities (Autodesk.AutoCAD.DatabaseServices): plain in-memory objects
// with their geometry (lines, arcs, polylines with bulges, texts, blocks, hatches, tables, viewports,
// layouts). Curves are measured on their vertices and bulges; intersections use a fine tessellation
// of arcs. Not the host; written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Extents3d
    {
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }
        private bool set;
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; set = true; }
        public void AddPoint(Point3d p)
        {
            if (!set) { MinPoint = p; MaxPoint = p; set = true; return; }
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }
        public void AddExtents(Extents3d e) { if (!e.set) return; AddPoint(e.MinPoint); AddPoint(e.MaxPoint); }
        public void TransformBy(Matrix3d m) { var a = MinPoint.TransformBy(m); var b = MaxPoint.TransformBy(m); set = false; AddPoint(a); AddPoint(b); }
    }

    public struct Transparency
    {
        public byte Alpha { get; }
        public Transparency(byte alpha) { Alpha = alpha; }
        /// <summary>
        /// Always false in this stub, unlike AutoCAD, where a transparency set ByLayer reports
        /// true.
        /// </summary>
        public bool IsByLayer => false;
    }

    public enum Intersect { OnBothOperands = 0, ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }

    public abstract class Entity : DBObject
    {
        public Autodesk.AutoCAD.Runtime.RXClass GetRXClass() => Autodesk.AutoCAD.Runtime.RXClass.GetClass(GetType());
        private string layer = "0";
        public string Layer { get => layer; set { layer = value; } }
        public ObjectId LayerId
        {
            get => Db == null ? ObjectId.Null : (((LayerTable)Db.LayerTableId.Obj).Find(layer)?.ObjectId ?? ObjectId.Null);
            set { if (value.Obj is LayerTableRecord r) layer = r.Name; }
        }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public int ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        public string Linetype { get; set; } = "ByLayer";
        public ObjectId LinetypeId { get; set; }
        public double LinetypeScale { get; set; } = 1;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public Transparency Transparency { get; set; }
        public bool Visible { get; set; } = true;
        public ObjectId BlockId => OwnerIdValue;
        public string BlockName => (OwnerIdValue.Obj as BlockTableRecord)?.Name ?? "";
        public void SetDatabaseDefaults() => SetDatabaseDefaults(HostApplicationServices.WorkingDatabase);
        public void SetDatabaseDefaults(Database db)
        {
            if (db == null) return;
            if (db.Clayer.Obj is LayerTableRecord r) layer = r.Name;
        }
        /// <summary>
        /// Copies only the layer, color, linetype and lineweight in this stub. AutoCAD also copies
        /// linetype scale, transparency and visibility.
        /// </summary>
        public void SetPropertiesFrom(Entity e) { layer = e.layer; Color = e.Color; Linetype = e.Linetype; LineWeight = e.LineWeight; }
        internal virtual IEnumerable<Point3d> ExtentPoints() { yield break; }
        public Extents3d GeometricExtents
        {
            get
            {
                var pts = ExtentPoints().ToList();
                if (pts.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidExtents);
                var e = new Extents3d(); foreach (var p in pts) e.AddPoint(p); return e;
            }
        }
        public Extents3d? Bounds { get { try { return GeometricExtents; } catch { return null; } } }
        /// <summary>
        /// Empty in this stub, so any entity type that does not override it ignores the matrix.
        /// AutoCAD transforms every entity; here that includes solids, wipeouts, hatches, splines,
        /// ellipses, 2D and 3D polylines and viewports.
        /// </summary>
        public virtual void TransformBy(Matrix3d m) { }
        public Entity GetTransformedCopy(Matrix3d m) { var c = (Entity)Clone(); c.TransformBy(m); return c; }
        public virtual void Explode(DBObjectCollection result) { throw new Runtime.Exception(ErrorStatus.NotApplicable); }
        public void IntersectWith(Entity other, Intersect mode, Point3dCollection points, IntPtr a, IntPtr b) => IntersectWith(other, mode, points, 0L, 0L);
        /// <summary>
        /// Works in plan only, so every result has Z set to 0. Only a Line can be extended, and
        /// arcs are tested as 64 chords each. AutoCAD extends arcs and other curves too, and
        /// returns exact 3D points.
        /// </summary>
        public void IntersectWith(Entity other, Intersect mode, Point3dCollection points, long a, long b)
        {
            var s1 = Segments(this, mode == Intersect.ExtendThis || mode == Intersect.ExtendBoth);
            var s2 = Segments(other, mode == Intersect.ExtendArgument || mode == Intersect.ExtendBoth);
            foreach (var x in s1) foreach (var y in s2)
                    if (Geo.SegSeg(x.Item1, x.Item2, y.Item1, y.Item2, out Point2d p) && !points.Any(q => q.DistanceTo(new Point3d(p.X, p.Y, 0)) < 1e-8))
                        points.Add(new Point3d(p.X, p.Y, 0));
        }
        private static List<Tuple<Point2d, Point2d>> Segments(Entity e, bool extend)
        {
            var r = new List<Tuple<Point2d, Point2d>>();
            if (e is Line l && extend)
            {
                var d = (l.EndPoint - l.StartPoint).GetNormal() * 1e7;
                r.Add(Tuple.Create(new Point2d(l.StartPoint.X - d.X, l.StartPoint.Y - d.Y), new Point2d(l.EndPoint.X + d.X, l.EndPoint.Y + d.Y)));
                return r;
            }
            if (e is Curve c) { var pts = c.Tessellate(); for (int i = 0; i + 1 < pts.Count; i++) r.Add(Tuple.Create(pts[i], pts[i + 1])); }
            else if (e is Region g) foreach (var loop in g.Loops) for (int i = 0; i < loop.Count; i++) r.Add(Tuple.Create(loop[i], loop[(i + 1) % loop.Count]));
            return r;
        }
        internal static Point3d P3(Point2d p) => new Point3d(p.X, p.Y, 0);
    }

    internal static class Geo
    {
        public static bool SegSeg(Point2d a, Point2d b, Point2d c, Point2d d, out Point2d p)
        {
            p = default(Point2d);
            double rX = b.X - a.X, rY = b.Y - a.Y, sX = d.X - c.X, sY = d.Y - c.Y;
            double den = rX * sY - rY * sX;
            if (Math.Abs(den) < 1e-14) return false;
            double t = ((c.X - a.X) * sY - (c.Y - a.Y) * sX) / den, u = ((c.X - a.X) * rY - (c.Y - a.Y) * rX) / den;
            const double eps = 1e-9;
            if (t < -eps || t > 1 + eps || u < -eps || u > 1 + eps) return false;
            p = new Point2d(a.X + t * rX, a.Y + t * rY); return true;
        }
        /// <summary>Arc of a bulge segment: centre, radius, start angle, signed sweep.</summary>
        public static void Arc(Point2d a, Point2d b, double bulge, out Point2d c, out double r, out double a0, out double sweep)
        {
            sweep = 4 * Math.Atan(bulge);
            double chord = a.GetDistanceTo(b);
            r = chord / (2 * Math.Sin(Math.Abs(sweep) / 2));
            var mid = new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            double h = r * Math.Cos(Math.Abs(sweep) / 2);
            var dir = (b - a).GetNormal();
            var n = new Vector2d(-dir.Y, dir.X) * (bulge > 0 ? 1 : -1);
            if (Math.Abs(sweep) > Math.PI) h = -h;
            c = mid + n * h;
            a0 = Math.Atan2(a.Y - c.Y, a.X - c.X);
        }
        public static double SegLength(Point2d a, Point2d b, double bulge)
        {
            if (Math.Abs(bulge) < 1e-12) return a.GetDistanceTo(b);
            Arc(a, b, bulge, out _, out double r, out _, out double sw); return Math.Abs(r * sw);
        }
        public static Point2d SegPoint(Point2d a, Point2d b, double bulge, double t)
        {
            if (Math.Abs(bulge) < 1e-12) return new Point2d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
            Arc(a, b, bulge, out Point2d c, out double r, out double a0, out double sw);
            double ang = a0 + sw * t; return new Point2d(c.X + r * Math.Cos(ang), c.Y + r * Math.Sin(ang));
        }
        /// <summary>Signed area of the segment region between chord and arc (shoelace term plus arc cap).</summary>
        public static double SignedArea(IList<Point2d> pts, IList<double> bulges, bool closed)
        {
            double s = 0; int n = pts.Count; int segs = closed ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % n];
                s += (a.X * b.Y - b.X * a.Y) / 2;
                double bu = bulges == null ? 0 : bulges[i];
                if (Math.Abs(bu) > 1e-12) { Arc(a, b, bu, out _, out double r, out _, out double sw); double th = Math.Abs(sw); s += Math.Sign(bu) * r * r * (th - Math.Sin(th)) / 2; }
            }
            return s;
        }
    }

    public abstract class Curve : Entity
    {
        // Every curve is measured as a chain of vertices with bulges.
        internal abstract List<Point2d> Verts { get; }
        internal virtual List<double> Bulges => Enumerable.Repeat(0.0, Verts.Count).ToList();
        internal virtual bool IsClosedPath => false;
        internal int SegCount => IsClosedPath ? Verts.Count : Math.Max(0, Verts.Count - 1);
        internal virtual double Elev => 0;
        internal List<Point2d> Tessellate()
        {
            var v = Verts; var bl = Bulges; var r = new List<Point2d>();
            for (int i = 0; i < SegCount; i++)
            {
                var a = v[i]; var b = v[(i + 1) % v.Count];
                int n = Math.Abs(bl[i]) > 1e-12 ? 64 : 1;
                for (int k = 0; k < n; k++) r.Add(Geo.SegPoint(a, b, bl[i], (double)k / n));
            }
            if (v.Count > 0) r.Add(IsClosedPath ? v[0] : v[v.Count - 1]);
            return r;
        }
        internal override IEnumerable<Point3d> ExtentPoints() => Tessellate().Select(P3);
        public virtual bool Closed { get => IsClosedPath; set { } }
        public bool IsPeriodic => IsClosedPath;
        public virtual double Area => Math.Abs(Geo.SignedArea(Verts, Bulges, true));
        public Point3d StartPoint { get => P3z(Verts[0]); set => SetStart(value); }
        public Point3d EndPoint { get => P3z(IsClosedPath ? Verts[0] : Verts[Verts.Count - 1]); set => SetEnd(value); }
        protected virtual void SetStart(Point3d p) { }
        protected virtual void SetEnd(Point3d p) { }
        internal Point3d P3z(Point2d p) => new Point3d(p.X, p.Y, Elev);
        internal double SegLen(int i) => Geo.SegLength(Verts[i], Verts[(i + 1) % Verts.Count], Bulges[i]);
        public double TotalLength { get { double s = 0; for (int i = 0; i < SegCount; i++) s += SegLen(i); return s; } }
        public virtual double StartParam => 0;
        public virtual double EndParam => SegCount;
        // Parameter: vertex index plus fraction (the polyline convention); Line and Arc map theirs.
        internal virtual double ParamToIndex(double p) => p;
        internal virtual double IndexToParam(double i) => i;
        public Point3d GetPointAtParameter(double param)
        {
            double idx = ParamToIndex(param); int i = Math.Min((int)Math.Floor(idx), Math.Max(0, SegCount - 1));
            if (SegCount == 0) return P3z(Verts[0]);
            return P3z(Geo.SegPoint(Verts[i], Verts[(i + 1) % Verts.Count], Bulges[i], idx - i));
        }
        public double GetDistanceAtParameter(double param)
        {
            double idx = ParamToIndex(param); int i = Math.Min((int)Math.Floor(idx), Math.Max(0, SegCount - 1)); double s = 0;
            for (int k = 0; k < i; k++) s += SegLen(k);
            return SegCount == 0 ? 0 : s + SegLen(i) * (idx - i);
        }
        public double GetParameterAtDistance(double dist)
        {
            if (dist < -1e-9 || dist > TotalLength + 1e-9) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            double s = 0;
            for (int i = 0; i < SegCount; i++) { double l = SegLen(i); if (s + l >= dist - 1e-12) return IndexToParam(i + (l == 0 ? 0 : (dist - s) / l)); s += l; }
            return EndParam;
        }
        public Point3d GetPointAtDist(double dist) => GetPointAtParameter(GetParameterAtDistance(Math.Min(Math.Max(dist, 0), TotalLength)));
        public double GetParameterAtPoint(Point3d p)
        {
            var c = ClosestIndex(new Point2d(p.X, p.Y), out Point2d q);
            if (q.GetDistanceTo(new Point2d(p.X, p.Y)) > 1e-6) throw new Runtime.Exception(ErrorStatus.PointNotOnEntity);
            return IndexToParam(c);
        }
        public double GetDistAtPoint(Point3d p) => GetDistanceAtParameter(GetParameterAtPoint(p));
        /// <summary>
        /// The extend flag is ignored in this stub, so the result always lies on the curve as
        /// drawn. AutoCAD projects onto the extended curve when extend is true.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d p, bool extend) { ClosestIndex(new Point2d(p.X, p.Y), out Point2d q); return P3z(q); }
        public Point3d GetClosestPointTo(Point3d p, Vector3d dir, bool extend) => GetClosestPointTo(p, extend);
        private double ClosestIndex(Point2d p, out Point2d best)
        {
            best = Verts[0]; double bestD = double.MaxValue, bestIdx = 0;
            for (int i = 0; i < SegCount; i++)
            {
                var a = Verts[i]; var b = Verts[(i + 1) % Verts.Count]; int n = Math.Abs(Bulges[i]) > 1e-12 ? 256 : 1;
                for (int k = 0; k < n; k++)
                {
                    double t0 = (double)k / n, t1 = (double)(k + 1) / n;
                    var s0 = Geo.SegPoint(a, b, Bulges[i], t0); var s1 = Geo.SegPoint(a, b, Bulges[i], t1);
                    var d = s1 - s0; double len2 = d.X * d.X + d.Y * d.Y;
                    double u = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - s0.X) * d.X + (p.Y - s0.Y) * d.Y) / len2));
                    var q = s0 + d * u; double dist = q.GetDistanceTo(p);
                    if (dist < bestD) { bestD = dist; best = q; bestIdx = i + t0 + (t1 - t0) * u; }
                }
            }
            return bestIdx;
        }
        public Vector3d GetFirstDerivative(double param)
        {
            double idx = ParamToIndex(param); int i = Math.Min((int)Math.Floor(idx), Math.Max(0, SegCount - 1));
            var a = Geo.SegPoint(Verts[i], Verts[(i + 1) % Verts.Count], Bulges[i], Math.Max(0, idx - i - 1e-6));
            var b = Geo.SegPoint(Verts[i], Verts[(i + 1) % Verts.Count], Bulges[i], Math.Min(1, idx - i + 1e-6));
            var v = (b - a).GetNormal() * SegLen(i); return new Vector3d(v.X, v.Y, 0);
        }
        public Vector3d GetFirstDerivative(Point3d p) => GetFirstDerivative(GetParameterAtPoint(p));
        /// <summary>
        /// Bulges are ignored in this stub: each arc segment is offset as its straight chord, and
        /// the result is always one straight-segment Polyline. AutoCAD offsets arcs as arcs and
        /// keeps the source curve's type.
        /// </summary>
        public virtual DBObjectCollection GetOffsetCurves(double offset)
        {
            // Straight segments offset to the right of the direction and joined at their crossings.
            var v = Verts; int n = v.Count; var r = new DBObjectCollection();
            var lines = new List<Tuple<Point2d, Point2d>>();
            for (int i = 0; i < SegCount; i++)
            {
                var a = v[i]; var b = v[(i + 1) % n]; var d = (b - a).GetNormal(); var nr = new Vector2d(d.Y, -d.X) * offset;
                lines.Add(Tuple.Create(a + nr, b + nr));
            }
            var pts = new List<Point2d>();
            for (int i = 0; i < lines.Count; i++)
            {
                if (!IsClosedPath && i == 0) { pts.Add(lines[0].Item1); continue; }
                var prev = lines[(i - 1 + lines.Count) % lines.Count]; var cur = lines[i];
                pts.Add(LineLine(prev.Item1, prev.Item2, cur.Item1, cur.Item2) ?? cur.Item1);
            }
            if (!IsClosedPath && lines.Count > 0) pts.Add(lines[lines.Count - 1].Item2);
            var pl = new Polyline(); for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, pts[i], 0, 0, 0);
            pl.Closed = IsClosedPath; pl.SetPropertiesFrom(this); r.Add(pl); return r;
        }
        internal static Point2d? LineLine(Point2d a, Point2d b, Point2d c, Point2d d)
        {
            double rX = b.X - a.X, rY = b.Y - a.Y, sX = d.X - c.X, sY = d.Y - c.Y, den = rX * sY - rY * sX;
            if (Math.Abs(den) < 1e-12) return null;
            double t = ((c.X - a.X) * sY - (c.Y - a.Y) * sX) / den; return new Point2d(a.X + t * rX, a.Y + t * rY);
        }
        /// <summary>
        /// Always returns straight-segment Polylines in this stub, dropping every bulge. AutoCAD
        /// returns pieces of the source curve's own type, such as lines from a line and arcs from
        /// an arc or circle.
        /// </summary>
        public virtual DBObjectCollection GetSplitCurves(DoubleCollection parameters)
        {
            var r = new DBObjectCollection(); var ps = parameters.Select(ParamToIndex).Where(p => p > 1e-9 && p < SegCount - 1e-9).OrderBy(p => p).ToList();
            var cuts = new List<double> { 0 }; cuts.AddRange(ps); cuts.Add(SegCount);
            for (int k = 0; k + 1 < cuts.Count; k++) r.Add(SubPolyline(cuts[k], cuts[k + 1]));
            return r;
        }
        public DBObjectCollection GetSplitCurves(Point3dCollection points) => GetSplitCurves(new DoubleCollection(points.Cast<Point3d>().Select(GetParameterAtPoint).ToArray()));
        internal Polyline SubPolyline(double from, double to)
        {
            var pl = new Polyline(); int k = 0;
            pl.AddVertexAt(k++, PointAtIndex(from), 0, 0, 0);
            for (int i = (int)Math.Floor(from) + 1; i < to - 1e-12; i++) pl.AddVertexAt(k++, Verts[i % Verts.Count], 0, 0, 0);
            pl.AddVertexAt(k, PointAtIndex(to), 0, 0, 0); pl.SetPropertiesFrom(this); return pl;
        }
        internal Point2d PointAtIndex(double idx) { var p = GetPointAtParameter(IndexToParam(idx)); return new Point2d(p.X, p.Y); }
        /// <summary>
        /// Does nothing for Arc, Circle and the 2D and 3D polylines in this stub, unlike AutoCAD,
        /// which reverses their direction.
        /// </summary>
        public virtual void ReverseCurve() { }
        /// <summary>
        /// The holder carries no geometry in this stub, whereas AutoCAD returns a full Curve3d
        /// matching the entity.
        /// </summary>
        public Curve3dHolder GetGeCurve() => new Curve3dHolder(this);
    }

    public class Curve3dHolder { internal Curve3dHolder(Curve c) { } }

    public class Line : Curve
    {
        public Line() { }
        public Line(Point3d a, Point3d b) { Start = a; End = b; }
        internal Point3d Start, End;
        public new Point3d StartPoint { get => Start; set => Start = value; }
        public new Point3d EndPoint { get => End; set => End = value; }
        internal override List<Point2d> Verts => new List<Point2d> { new Point2d(Start.X, Start.Y), new Point2d(End.X, End.Y) };
        internal override double Elev => Start.Z;
        public double Length => Start.DistanceTo(End);
        public double Angle { get { var a = Math.Atan2(End.Y - Start.Y, End.X - Start.X); return a < 0 ? a + 2 * Math.PI : a; } }
        public Vector3d Delta => End - Start;
        public override double Area => 0;
        public override double EndParam => Length;
        internal override double ParamToIndex(double p) => Length == 0 ? 0 : p / Length;
        internal override double IndexToParam(double i) => i * Length;
        public double Thickness { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public override void TransformBy(Matrix3d m) { Start = Start.TransformBy(m); End = End.TransformBy(m); }
        public override void ReverseCurve() { var t = Start; Start = End; End = t; }
    }

    public class Polyline : Curve
    {
        internal List<Point2d> Pts = new List<Point2d>();
        internal List<double> Bul = new List<double>();
        internal List<double> W0 = new List<double>(), W1 = new List<double>();
        private bool closed;
        public Polyline() { }
        public Polyline(int n) { }
        internal override List<Point2d> Verts => Pts;
        internal override List<double> Bulges => Bul;
        /// <summary>
        /// A closed polyline with only two vertices gets no closing segment here. In AutoCAD it
        /// does, so two bulged vertices can form a full circle.
        /// </summary>
        internal override bool IsClosedPath => closed && Pts.Count > 2;
        public override bool Closed { get => closed; set => closed = value; }
        public int NumberOfVertices => Pts.Count;
        public double Elevation { get; set; }
        internal override double Elev => Elevation;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double ConstantWidth { get => W0.Count == 0 ? 0 : W0[0]; set { for (int i = 0; i < W0.Count; i++) { W0[i] = value; W1[i] = value; } } }
        public double Thickness { get; set; }
        public bool Plinegen { get; set; }
        public bool HasBulges => Bul.Any(b => Math.Abs(b) > 1e-12);
        public bool IsOnlyLines => !HasBulges;
        public double Length => TotalLength;
        public override double Area => Pts.Count < 3 ? 0 : Math.Abs(Geo.SignedArea(Pts, Bul, true));
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            Pts.Insert(index, pt); Bul.Insert(index, bulge); W0.Insert(index, startWidth); W1.Insert(index, endWidth);
        }
        public void RemoveVertexAt(int i) { Pts.RemoveAt(i); Bul.RemoveAt(i); W0.RemoveAt(i); W1.RemoveAt(i); }
        public Point2d GetPoint2dAt(int i) => i >= 0 && i < Pts.Count ? Pts[i] : throw new Runtime.Exception(ErrorStatus.InvalidIndex);
        public Point3d GetPoint3dAt(int i) => P3z(GetPoint2dAt(i));
        public void SetPointAt(int i, Point2d p) => Pts[i] = p;
        public double GetBulgeAt(int i) => Bul[i];
        public void SetBulgeAt(int i, double b) => Bul[i] = b;
        public double GetStartWidthAt(int i) => W0[i];
        public double GetEndWidthAt(int i) => W1[i];
        public void SetStartWidthAt(int i, double w) => W0[i] = w;
        public void SetEndWidthAt(int i, double w) => W1[i] = w;
        public SegmentType GetSegmentType(int i)
        {
            if (i >= SegCount) return SegmentType.Empty;
            if (Pts[i].GetDistanceTo(Pts[(i + 1) % Pts.Count]) < 1e-12) return SegmentType.Coincident;
            return Math.Abs(Bul[i]) > 1e-12 ? SegmentType.Arc : SegmentType.Line;
        }
        public LineSegment2d GetLineSegment2dAt(int i) => new LineSegment2d(Pts[i], Pts[(i + 1) % Pts.Count]);
        public LineSegment3d GetLineSegmentAt(int i) => new LineSegment3d(GetPoint3dAt(i), GetPoint3dAt((i + 1) % Pts.Count));
        public CircularArc2d GetArcSegment2dAt(int i)
        {
            Geo.Arc(Pts[i], Pts[(i + 1) % Pts.Count], Bul[i], out Point2d c, out double r, out _, out _);
            return new CircularArc2d(c, r, Pts[i], Pts[(i + 1) % Pts.Count]) { IsClockWise = Bul[i] < 0 };
        }
        public CircularArc3d GetArcSegmentAt(int i)
        {
            Geo.Arc(Pts[i], Pts[(i + 1) % Pts.Count], Bul[i], out Point2d c, out double r, out _, out _);
            return new CircularArc3d(P3z(c), r, GetPoint3dAt(i), GetPoint3dAt((i + 1) % Pts.Count));
        }
        protected override void SetStart(Point3d p) { if (Pts.Count > 0) Pts[0] = new Point2d(p.X, p.Y); }
        protected override void SetEnd(Point3d p) { if (Pts.Count > 0) Pts[Pts.Count - 1] = new Point2d(p.X, p.Y); }
        protected override void CloneParts() { Pts = Pts.ToList(); Bul = Bul.ToList(); W0 = W0.ToList(); W1 = W1.ToList(); }
        /// <summary>
        /// Neither Elevation nor Normal is updated in this stub, so a move along Z or out of plane
        /// is lost. AutoCAD carries the elevation and normal through the transform.
        /// </summary>
        public override void TransformBy(Matrix3d m)
        {
            bool mirror = m.ApplyVector(Vector3d.XAxis).CrossProduct(m.ApplyVector(Vector3d.YAxis)).Z < 0;
            for (int i = 0; i < Pts.Count; i++) { var p = new Point3d(Pts[i].X, Pts[i].Y, Elevation).TransformBy(m); Pts[i] = new Point2d(p.X, p.Y); if (mirror) Bul[i] = -Bul[i]; }
        }
        public override void ReverseCurve()
        {
            int n = Pts.Count; Pts.Reverse();
            var b = new List<double>(); for (int i = 0; i < n; i++) b.Add(-Bul[(closed ? (2 * n - 2 - i) : (n - 2 - i) + n) % n]);
            if (!closed && n > 0) b[n - 1] = 0;
            Bul = b; W0.Reverse(); W1.Reverse();
        }
        public override void Explode(DBObjectCollection result)
        {
            for (int i = 0; i < SegCount; i++)
            {
                var a = Pts[i]; var b = Pts[(i + 1) % Pts.Count];
                Entity e;
                if (Math.Abs(Bul[i]) > 1e-12)
                {
                    Geo.Arc(a, b, Bul[i], out Point2d c, out double r, out double a0, out double sw);
                    double s = sw > 0 ? a0 : a0 + sw, en = sw > 0 ? a0 + sw : a0;
                    e = new Arc(P3z(c), r, s, en);
                }
                else e = new Line(P3z(a), P3z(b));
                e.SetPropertiesFrom(this); result.Add(e);
            }
        }
        /// <summary>
        /// Empty in this stub, whereas AutoCAD converts the given old-style 2D polyline into this
        /// lightweight one.
        /// </summary>
        public void ConvertFrom(Entity e, bool transferId) { }
    }

    public enum SegmentType { Line = 0, Arc = 1, Coincident = 2, Point = 3, Empty = 4 }

    public class Polyline2d : Curve, System.Collections.IEnumerable
    {
        public double Elevation { get; set; }
        /// <summary>Enumerates the ids of the vertex objects, as the host does.</summary>
        public System.Collections.IEnumerator GetEnumerator() => Pts.Select(p => new ObjectId(new Vertex2d { Position = new Point3d(p.X, p.Y, Elevation) })).GetEnumerator();
        internal List<Point2d> Pts = new List<Point2d>();
        public Polyline2d() { }
        /// <summary>
        /// The type, elevation, widths and bulges are all ignored in this stub, so the result is a
        /// straight-segment path. AutoCAD builds its vertices from these arguments.
        /// </summary>
        public Polyline2d(Poly2dType type, Point3dCollection vertices, double elevation, bool closed, double startWidth, double endWidth, DoubleCollection bulges)
        { foreach (Point3d p in vertices) Pts.Add(new Point2d(p.X, p.Y)); IsClosed = closed; }
        internal bool IsClosed;
        internal override List<Point2d> Verts => Pts;
        internal override bool IsClosedPath => IsClosed && Pts.Count > 2;
        public override bool Closed { get => IsClosed; set => IsClosed = value; }
        public double Length => TotalLength;
        protected override void CloneParts() { Pts = Pts.ToList(); }
    }

    public enum Poly2dType { SimplePoly = 0, FitCurvePoly = 1, QuadSplinePoly = 2, CubicSplinePoly = 3 }
    public enum Poly3dType { SimplePoly = 0, QuadSplinePoly = 1, CubicSplinePoly = 2 }

    public class Polyline3d : Curve, System.Collections.IEnumerable
    {
        public System.Collections.IEnumerator GetEnumerator() => Pts.Select(p => new ObjectId(new PolylineVertex3d { Position = p })).GetEnumerator();
        internal List<Point3d> Pts = new List<Point3d>();
        public Polyline3d() { }
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed) { Pts.AddRange(vertices.Cast<Point3d>()); IsClosed = closed; }
        internal bool IsClosed;
        /// <summary>
        /// Z is dropped, so lengths, distances and closest points are measured in plan. AutoCAD
        /// measures a 3D polyline in space.
        /// </summary>
        internal override List<Point2d> Verts => Pts.Select(p => new Point2d(p.X, p.Y)).ToList();
        internal override bool IsClosedPath => IsClosed && Pts.Count > 2;
        public override bool Closed { get => IsClosed; set => IsClosed = value; }
        public double Length => TotalLength;
        protected override void CloneParts() { Pts = Pts.ToList(); }
    }

    public class Circle : Curve
    {
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double Diameter { get => 2 * Radius; set => Radius = value / 2; }
        public double Circumference => 2 * Math.PI * Radius;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        internal override List<Point2d> Verts => new List<Point2d> { new Point2d(Center.X + Radius, Center.Y), new Point2d(Center.X - Radius, Center.Y) };
        internal override List<double> Bulges => new List<double> { 1, 1 };
        internal override bool IsClosedPath => true;
        internal override double Elev => Center.Z;
        public override double Area => Math.PI * Radius * Radius;
        public override double EndParam => 2 * Math.PI;
        internal override double ParamToIndex(double p) => p / Math.PI;
        internal override double IndexToParam(double i) => i * Math.PI;
        public override void TransformBy(Matrix3d m) { Center = Center.TransformBy(m); Radius *= m.ScaleFactor; }
    }

    public class Arc : Curve
    {
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle) : this(center, radius, startAngle, endAngle) { }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double TotalAngle { get { double s = EndAngle - StartAngle; while (s <= 0) s += 2 * Math.PI; return s; } }
        public double Length => Radius * TotalAngle;
        internal override List<Point2d> Verts => new List<Point2d> { At(StartAngle), At(StartAngle + TotalAngle) };
        internal override List<double> Bulges => new List<double> { Math.Tan(TotalAngle / 4), 0 };
        internal override double Elev => Center.Z;
        private Point2d At(double a) => new Point2d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a));
        public override double StartParam => StartAngle;
        public override double EndParam => StartAngle + TotalAngle;
        internal override double ParamToIndex(double p) => (p - StartAngle) / TotalAngle;
        internal override double IndexToParam(double i) => StartAngle + i * TotalAngle;
        public override void TransformBy(Matrix3d m) { Center = Center.TransformBy(m); Radius *= m.ScaleFactor; StartAngle += m.RotationZ; EndAngle += m.RotationZ; }
    }

    public class Ellipse : Curve
    {
        public Point3d Center { get; set; }
        public Vector3d MajorAxis { get; set; }
        public double RadiusRatio { get; set; }
        /// <summary>
        /// Reduced to a single vertex in this stub, giving zero length and point-sized extents.
        /// AutoCAD treats it as a full or partial ellipse.
        /// </summary>
        internal override List<Point2d> Verts => new List<Point2d> { new Point2d(Center.X + MajorAxis.X, Center.Y + MajorAxis.Y) };
    }

    public class Spline : Curve
    {
        public Spline() { }
        /// <summary>
        /// The order and fit tolerance are ignored, and the fit points are joined by straight
        /// chords. AutoCAD builds a smooth spline through them.
        /// </summary>
        public Spline(Point3dCollection fitPoints, int order, double fitTolerance) { Fit.AddRange(fitPoints.Cast<Point3d>()); }
        internal List<Point3d> Fit = new List<Point3d>();
        internal override List<Point2d> Verts => Fit.Select(p => new Point2d(p.X, p.Y)).ToList();
    }

    public class DBPoint : Entity
    {
        public DBPoint() { }
        public DBPoint(Point3d p) { Position = p; }
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
        public override void TransformBy(Matrix3d m) { Position = Position.TransformBy(m); }
    }

    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum AttachmentPoint { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12, BaseAlign = 13, BottomAlign = 14, MiddleAlign = 15, TopAlign = 16, BaseFit = 17, BottomFit = 18, MiddleFit = 19, TopFit = 20, BaseMid = 21, BottomMid = 22, MiddleMid = 23, TopMid = 24 }

    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public double Oblique { get; set; }
        public ObjectId TextStyleId { get; set; }
        public string TextStyleName => (TextStyleId.Obj as TextStyleTableRecord)?.Name ?? "Standard";
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public AttachmentPoint Justify { get; set; } = AttachmentPoint.BaseLeft;
        public bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        /// <summary>
        /// This stub only copies Position into AlignmentPoint for default alignment. AutoCAD
        /// recomputes the position from the alignment point for the other justifications.
        /// </summary>
        public void AdjustAlignment(Database db) { if (IsDefaultAlignment) AlignmentPoint = Position; }
        /// <summary>
        /// Width is estimated as 0.8 × height × character count × width factor, with no font,
        /// oblique or glyph shapes. For example, "ABC" at height 2.5 spans 6 units. AutoCAD
        /// measures the actual glyphs.
        /// </summary>
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var p = IsDefaultAlignment ? Position : AlignmentPoint; double w = Height * 0.8 * (TextString?.Length ?? 0) * WidthFactor;
            yield return p; yield return new Point3d(p.X + w * Math.Cos(Rotation), p.Y + w * Math.Sin(Rotation) + Height, p.Z);
        }
        public override void TransformBy(Matrix3d m) { Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m); Height *= m.ScaleFactor; Rotation += m.RotationZ; }
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Invisible { get; set; }
        public bool Constant { get; set; }
        public bool Verifiable { get; set; }
        public bool Preset { get; set; }
        public bool LockPositionInBlock { get; set; }
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        public void SetAttributeFromBlock(AttributeDefinition def, Matrix3d m)
        {
            Tag = def.Tag; TextString = def.TextString; Height = def.Height * m.ScaleFactor; Layer = def.Layer; Invisible = def.Invisible;
            Position = def.Position.TransformBy(m); AlignmentPoint = def.AlignmentPoint.TransformBy(m); Rotation = def.Rotation + m.RotationZ;
            HorizontalMode = def.HorizontalMode; VerticalMode = def.VerticalMode; TextStyleId = def.TextStyleId;
        }
    }

    public class MText : Entity
    {
        public string Contents { get; set; } = "";
        public string Text => System.Text.RegularExpressions.Regex.Replace(Contents ?? "", @"\\[A-Za-z][^;\\]*;|[{}]|\\P", m => m.Value == "\\P" ? "\n" : "");
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Height { get; set; }
        public double Width { get; set; }
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public double LineSpacingFactor { get; set; } = 1;
        public LineSpacingStyle LineSpacingStyle { get; set; }
        public bool BackgroundFill { get; set; }
        public bool UseBackgroundColor { get; set; }
        public double BackgroundScaleFactor { get; set; } = 1.5;
        public Color BackgroundFillColor { get; set; }
        public FlowDirection FlowDirection { get; set; }
        public double ActualWidth => Width > 0 ? Width : TextHeight * 0.8 * (Text.Split('\n').Max(s => s.Length));
        public double ActualHeight => TextHeight * 1.6 * Text.Split('\n').Length;
        public Vector3d Direction { get; set; } = Vector3d.XAxis;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        /// <summary>
        /// The box is estimated from character counts and always hangs down-right from Location,
        /// ignoring Attachment and Rotation. AutoCAD measures the laid-out text.
        /// </summary>
        internal override IEnumerable<Point3d> ExtentPoints() { yield return Location; yield return new Point3d(Location.X + ActualWidth, Location.Y - ActualHeight, Location.Z); }
        public override void TransformBy(Matrix3d m) { Location = Location.TransformBy(m); TextHeight *= m.ScaleFactor; Rotation += m.RotationZ; }
        public static string BlockEnd => "}";
    }

    public enum LineSpacingStyle { AtLeast = 1, Exactly = 2 }
    public enum FlowDirection { LeftToRight = 1, RightToLeft = 2, TopToBottom = 3, BottomToTop = 4, ByStyle = 5, NotSet = 0 }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; set; }
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        public ObjectId AnonymousBlockTableRecord => ObjectId.Null;
        public string Name => (BlockTableRecord.Obj as BlockTableRecord)?.Name ?? "";
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        /// <summary>
        /// Always false here, and AnonymousBlockTableRecord is always null, even where AutoCAD
        /// would report a dynamic block.
        /// </summary>
        public bool IsDynamicBlock => false;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        internal readonly AttributeCollection Attrs = new AttributeCollection();
        public AttributeCollection AttributeCollection => Attrs;
        /// <summary>
        /// Only ScaleFactors.X is applied in this stub, so unequal X, Y and Z scales are lost.
        /// AutoCAD scales each axis separately.
        /// </summary>
        public Matrix3d BlockTransform => Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * Matrix3d.Scaling(ScaleFactors.X, Point3d.Origin);
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection { get; } = new DynamicBlockReferencePropertyCollection();
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var b = BlockTableRecord.Obj as BlockTableRecord; var m = BlockTransform; bool any = false;
            if (b != null) foreach (var id in b) foreach (var p in ((Entity)id.Obj).ExtentPoints()) { any = true; yield return p.TransformBy(m); }
            if (!any) yield return Position;
        }
        public override void TransformBy(Matrix3d m) { Position = Position.TransformBy(m); Rotation += m.RotationZ; ScaleFactors = new Scale3d(ScaleFactors.X * m.ScaleFactor); }
        public override void Explode(DBObjectCollection result)
        {
            var b = BlockTableRecord.Obj as BlockTableRecord; if (b == null) return;
            foreach (var id in b) if (!(id.Obj is AttributeDefinition)) result.Add(((Entity)id.Obj).GetTransformedCopy(BlockTransform));
        }
    }

    public struct Scale3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Scale3d(double f) { X = Y = Z = f; }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public class AttributeCollection : List<ObjectId>
    {
        public ObjectId AppendAttribute(AttributeReference a)
        {
            var db = HostApplicationServices.WorkingDatabase; db.Register(a); Add(a.ObjectId); return a.ObjectId;
        }
    }

    public class DynamicBlockReferencePropertyCollection : List<DynamicBlockReferenceProperty> { }
    public class DynamicBlockReferenceProperty
    {
        public string PropertyName { get; set; } = "";
        public object Value { get; set; }
        public bool ReadOnly { get; set; }
    }

    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }
    public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16 }
    public enum HatchStyle { Normal = 0, Outer = 1, Ignore = 2 }

    public class Hatch : Entity
    {
        internal readonly List<ObjectIdCollection> LoopIds = new List<ObjectIdCollection>();
        public string PatternName { get; private set; } = "SOLID";
        public HatchPatternType PatternType { get; private set; }
        public double PatternScale { get; set; } = 1;
        public double PatternAngle { get; set; }
        public double PatternSpace { get; set; } = 1;
        public bool PatternDouble { get; set; }
        public bool Associative { get; set; }
        public HatchStyle HatchStyle { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Elevation { get; set; }
        public int NumberOfLoops => LoopIds.Count;
        public bool IsSolidFill => PatternName == "SOLID";
        public void SetHatchPattern(HatchPatternType t, string name) { PatternType = t; PatternName = name; }
        public void AppendLoop(HatchLoopTypes t, ObjectIdCollection ids) => LoopIds.Add(ids);
        /// <summary>
        /// Empty in this stub, whereas AutoCAD computes the pattern lines or fill for the loops.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }
        public void SetGradient(GradientPatternType t, string name) { PatternName = name; }
        /// <summary>
        /// The areas of all loop curves are added, so an inner island adds to the total. AutoCAD
        /// takes islands out of the hatched area.
        /// </summary>
        public double Area => LoopIds.SelectMany(l => l).Select(i => i.Obj).OfType<Curve>().Sum(c => c.Area);
        internal override IEnumerable<Point3d> ExtentPoints() => LoopIds.SelectMany(l => l).Select(i => i.Obj).OfType<Entity>().SelectMany(e => e.ExtentPoints());
    }

    public enum GradientPatternType { PreDefinedGradient = 0, UserDefinedGradient = 1 }

    public enum BooleanOperationType { BoolUnite = 0, BoolIntersect = 1, BoolSubtract = 2 }

    /// <summary>Planar region kept as closed straight-edged loops (arcs tessellated).</summary>
    public class Region : Entity
    {
        internal List<List<Point2d>> Loops = new List<List<Point2d>>();
        public double Area => Loops.Sum(l => Geo.SignedArea(l, null, true) * (Geo.SignedArea(Loops[0], null, true) < 0 ? -1 : 1));
        public double Perimeter => Loops.Sum(l => Enumerable.Range(0, l.Count).Sum(i => l[i].GetDistanceTo(l[(i + 1) % l.Count])));
        /// <summary>
        /// Each closed curve becomes its own region. Open curves that meet end to end are skipped,
        /// whereas AutoCAD joins them into a region. Arcs become 64 chords each, so areas here are
        /// slightly short.
        /// </summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curves)
        {
            var r = new DBObjectCollection();
            foreach (var o in curves)
                if (o is Curve c && c.IsClosedPath) { var t = c.Tessellate(); t.RemoveAt(t.Count - 1); r.Add(new Region { Loops = { t } }); }
            return r;
        }
        protected override void CloneParts() { Loops = Loops.Select(l => l.ToList()).ToList(); }
        public void BooleanOperation(BooleanOperationType op, Region other)
        {
            Loops = PolygonClip.Run(Loops, other.Loops, op);
            other.Loops = new List<List<Point2d>>();
        }
        public bool IsNull => Loops.Count == 0;
        internal override IEnumerable<Point3d> ExtentPoints() => Loops.SelectMany(l => l).Select(P3);
        public override void TransformBy(Matrix3d m) { Loops = Loops.Select(l => l.Select(p => { var q = P3(p).TransformBy(m); return new Point2d(q.X, q.Y); }).ToList()).ToList(); }
        public override void Explode(DBObjectCollection result)
        {
            foreach (var l in Loops) for (int i = 0; i < l.Count; i++) result.Add(new Line(P3(l[i]), P3(l[(i + 1) % l.Count])));
        }
    }

    public class Solid : Entity
    {
        private readonly Point3d[] pts = new Point3d[4];
        public Solid() { }
        public Solid(Point3d a, Point3d b, Point3d c) { pts[0] = a; pts[1] = b; pts[2] = c; pts[3] = c; }
        public Solid(Point3d a, Point3d b, Point3d c, Point3d d) { pts[0] = a; pts[1] = b; pts[2] = c; pts[3] = d; }
        public Point3d GetPointAt(short i) => pts[i];
        public void SetPointAt(short i, Point3d p) => pts[i] = p;
        internal override IEnumerable<Point3d> ExtentPoints() => pts;
    }

    public class Wipeout : Entity
    {
        internal List<Point2d> Boundary = new List<Point2d>();
        public void SetFrom(Point2dCollection points, Vector3d normal) => Boundary = points.ToList();
        internal override IEnumerable<Point3d> ExtentPoints() => Boundary.Select(P3);
    }
    public class Vertex2d : Entity { public Point3d Position { get; set; } public double Bulge { get; set; } }
    public class PolylineVertex3d : Entity { public Point3d Position { get; set; } }
    public class RasterImageDef : DBObject
    {
        public string SourceFileName { get; set; } = "";
        public bool IsLoaded { get; private set; }
        public void Load() => IsLoaded = System.IO.File.Exists(SourceFileName);
        public static ObjectId GetImageDictionary(Database db) { var nod = (DBDictionary)db.NamedObjectsDictionaryId.Obj; return nod.Contains("ACAD_IMAGE_DICT") ? nod.GetAt("ACAD_IMAGE_DICT") : ObjectId.Null; }
        public static ObjectId CreateImageDictionary(Database db) => ((DBDictionary)db.NamedObjectsDictionaryId.Obj).SetAt("ACAD_IMAGE_DICT", new DBDictionary());
    }
    /// <summary>Base of the dimensions: the DIM* overrides the code sets.</summary>
    public abstract class Dimension : Entity
    {
        public string DimensionText { get; set; } = "";
        public ObjectId DimensionStyle { get; set; }
        public ObjectId TextStyleId { get; set; }
        public double Dimtxt { get; set; } = 2.5;
        public double Dimasz { get; set; } = 2.5;
        public double Dimgap { get; set; } = 0.625;
        public bool Dimse1 { get; set; }
        public bool Dimse2 { get; set; }
        public int Dimtad { get; set; }
        public bool Dimtih { get; set; }
        public bool Dimtix { get; set; }
        public int Dimaunit { get; set; }
        public int Dimadec { get; set; }
        public abstract double Measurement { get; }
    }
    /// <summary>Angle at CenterPoint between the lines to XLine1Point and XLine2Point, on the side of ArcPoint.</summary>
    public class Point3AngularDimension : Dimension
    {
        public Point3AngularDimension(Point3d center, Point3d p1, Point3d p2, Point3d arcPoint, string text, ObjectId style)
        { CenterPoint = center; XLine1Point = p1; XLine2Point = p2; ArcPoint = arcPoint; DimensionText = text; DimensionStyle = style; }
        public Point3d CenterPoint { get; set; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d ArcPoint { get; set; }
        public override double Measurement
        {
            get
            {
                double a1 = Math.Atan2(XLine1Point.Y - CenterPoint.Y, XLine1Point.X - CenterPoint.X), a2 = Math.Atan2(XLine2Point.Y - CenterPoint.Y, XLine2Point.X - CenterPoint.X);
                double aa = Math.Atan2(ArcPoint.Y - CenterPoint.Y, ArcPoint.X - CenterPoint.X);
                double Ccw(double from, double to) { double d = to - from; while (d < 0) d += 2 * Math.PI; return d; }
                double sweep = Ccw(a1, a2);
                return Ccw(a1, aa) <= sweep ? sweep : 2 * Math.PI - sweep;
            }
        }
        internal override IEnumerable<Point3d> ExtentPoints() { yield return CenterPoint; yield return XLine1Point; yield return XLine2Point; yield return ArcPoint; }
    }
    public class RasterImage : Entity
    {
        public CoordinateSystem3d Orientation { get; set; }
        public static void EnableReactors(bool enable) { }
        public void AssociateRasterDef(RasterImageDef def) => ImageDefId = def.ObjectId;
        public ObjectId ImageDefId { get; set; }
        public bool ShowImage { get; set; } = true;
    }

    public enum ViewMode { None = 0, ViewMode = 1 }
    public enum StandardScaleType { ScaleToFit = 0, CustomScale = 1 }

    public class Viewport : Entity
    {
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Point2d ViewCenter { get; set; }
        public double ViewHeight { get; set; } = 1;
        public Point3d ViewTarget { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double TwistAngle { get; set; }
        public double CustomScale { get => ViewHeight == 0 ? 1 : Height / ViewHeight; set => ViewHeight = value == 0 ? Height : Height / value; }
        public StandardScaleType StandardScale { get; set; } = StandardScaleType.CustomScale;
        public bool Locked { get; set; }
        public bool On { get; set; } = true;
        public int Number { get; set; } = -1;
        public bool NonRectClipOn { get; set; }
        public ObjectId NonRectClipEntityId { get; set; }
        public void UpdateDisplay() { }
        private readonly List<ObjectId> frozen = new List<ObjectId>();
        public void FreezeLayersInViewport(IEnumerator<ObjectId> ids) { while (ids.MoveNext()) if (!frozen.Contains(ids.Current)) frozen.Add(ids.Current); }
        public void ThawLayersInViewport(System.Collections.IEnumerator ids) { while (ids.MoveNext()) frozen.Remove((ObjectId)ids.Current); }
        public ObjectIdCollection GetFrozenLayers() { var c = new ObjectIdCollection(); foreach (var id in frozen) c.Add(id); return c; }
        public bool PerspectiveOn { get; set; }
        public bool FrontClipOn { get; set; }
        public bool BackClipOn { get; set; }
        public bool GridOn { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints() { yield return new Point3d(CenterPoint.X - Width / 2, CenterPoint.Y - Height / 2, 0); yield return new Point3d(CenterPoint.X + Width / 2, CenterPoint.Y + Height / 2, 0); }
    }

    public class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType) { ModelType = modelType; }
        public bool ModelType { get; }
        public string PlotSettingsName { get; set; } = "";
        public string PlotConfigurationName { get; internal set; } = "None";
        public string CanonicalMediaName { get; internal set; } = "";
        public string CurrentStyleSheet { get; internal set; } = "";
        /// <summary>
        /// Margins are always zero in this stub. The paper size stays at its default when the media
        /// changes, unlike AutoCAD, which takes both from the device and media.
        /// </summary>
        public Extents2d PlotPaperMargins => new Extents2d(0, 0, 0, 0);
        public Point2d PlotPaperSize { get; internal set; } = new Point2d(297, 210);
        public PlotRotation PlotRotation { get; internal set; }
        public PlotPaperUnit PlotPaperUnits { get; internal set; } = PlotPaperUnit.Millimeters;
        public bool PlotCentered { get; internal set; }
        public PlotType PlotType { get; internal set; } = PlotType.Layout;
        public Extents2d PlotWindowArea { get; internal set; }
        public void CopyFrom(PlotSettings o) { PlotConfigurationName = o.PlotConfigurationName; CanonicalMediaName = o.CanonicalMediaName; PlotPaperSize = o.PlotPaperSize; PlotRotation = o.PlotRotation; }
        public bool ScaleLineweights { get; set; }
        public bool PrintLineweights { get; set; }
        public bool ShowPlotStyles { get; set; }
    }

    public struct Extents2d
    {
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
        public Extents2d(double x0, double y0, double x1, double y1) { MinPoint = new Point2d(x0, y0); MaxPoint = new Point2d(x1, y1); }
        public Extents2d(Point2d a, Point2d b) { MinPoint = a; MaxPoint = b; }
    }

    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }
    public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }

    public class Layout : PlotSettings
    {
        public Layout() : base(false) { }
        public string LayoutName { get; set; } = "";
        public int TabOrder { get; set; }
        public bool TabSelected { get; set; }
        public ObjectId BlockTableRecordId { get; set; }
        public bool ModelSpace => LayoutName == "Model";
        public ObjectIdCollection GetViewports()
        {
            var c = new ObjectIdCollection();
            if (BlockTableRecordId.Obj is BlockTableRecord b) foreach (var id in b) if (id.Obj is Viewport) c.Add(id);
            return c;
        }
        public void Initialize() { }
        public Point2d Limits => PlotPaperSize;
        public Point2d LimitsMin => Point2d.Origin;
        public Point2d LimitsMax => PlotPaperSize;
    }

    public class PlotSettingsValidator
    {
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();
        public void SetPlotConfigurationName(PlotSettings ps, string device, string media) { ps.PlotConfigurationName = device; if (media != null) ps.CanonicalMediaName = media; }
        public void SetCanonicalMediaName(PlotSettings ps, string media) => ps.CanonicalMediaName = media;
        public void SetPlotRotation(PlotSettings ps, PlotRotation r) => ps.PlotRotation = r;
        public void SetPlotPaperUnits(PlotSettings ps, PlotPaperUnit u) => ps.PlotPaperUnits = u;
        public void SetPlotCentered(PlotSettings ps, bool c) => ps.PlotCentered = c;
        public void SetPlotType(PlotSettings ps, PlotType t) => ps.PlotType = t;
        public void SetPlotWindowArea(PlotSettings ps, Extents2d e) => ps.PlotWindowArea = e;
        /// <summary>
        /// This call and the next two ignore their arguments in this stub, so scale settings are
        /// never stored. AutoCAD applies them to the plot settings.
        /// </summary>
        public void SetStdScaleType(PlotSettings ps, StdScaleType t) { }
        public void SetUseStandardScale(PlotSettings ps, bool value) { }
        public void SetCustomPrintScale(PlotSettings ps, CustomScale s) { }
        public void SetCurrentStyleSheet(PlotSettings ps, string s) => ps.CurrentStyleSheet = s;
        public void RefreshLists(PlotSettings ps) { }
        /// <summary>
        /// A fixed list in this stub, and the media list below is fixed whatever the device.
        /// AutoCAD reads these from the installed plotters.
        /// </summary>
        public System.Collections.Specialized.StringCollection GetPlotDeviceList() => new System.Collections.Specialized.StringCollection { "None", "DWG To PDF.pc3" };
        public System.Collections.Specialized.StringCollection GetCanonicalMediaNameList(PlotSettings ps) => new System.Collections.Specialized.StringCollection { "ISO_full_bleed_A4_(297.00_x_210.00_MM)", "ISO_full_bleed_A3_(420.00_x_297.00_MM)", "ISO_full_bleed_A2_(594.00_x_420.00_MM)", "ISO_full_bleed_A1_(841.00_x_594.00_MM)" };
        /// <summary>
        /// Returns the canonical name unchanged in this stub, whereas AutoCAD gives the localized
        /// display name.
        /// </summary>
        public string GetLocaleMediaName(PlotSettings ps, string canonical) => canonical;
        public System.Collections.Specialized.StringCollection GetPlotStyleSheetList() => new System.Collections.Specialized.StringCollection { "monochrome.ctb", "acad.ctb" };
    }

    public struct CustomScale
    {
        public double Numerator { get; }
        public double Denominator { get; }
        public CustomScale(double n, double d) { Numerator = n; Denominator = d; }
    }

    public class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();
        private static Database Db => HostApplicationServices.WorkingDatabase;
        private static DBDictionary Dict => (DBDictionary)Db.LayoutDictionaryId.Obj;
        public string CurrentLayout
        {
            get => (Db.CurrentSpaceId.Obj as BlockTableRecord)?.LayoutId.Obj is Layout l ? l.LayoutName : "Model";
            set { var id = GetLayoutId(value); if (id.IsNull) throw new Runtime.Exception(ErrorStatus.InvalidInput, value); Db.CurrentSpaceId = ((Layout)id.Obj).BlockTableRecordId; Db.TileMode = value == "Model"; }
        }
        public int LayoutCount => Dict.Count;
        public ObjectId GetLayoutId(string name) => Dict.Contains(name) ? Dict[name] : ObjectId.Null;
        public bool LayoutExists(string name) => Dict.Contains(name);
        public ObjectId CreateLayout(string name)
        {
            if (Dict.Contains(name)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, name);
            var btr = new BlockTableRecord { Name = "*Paper_Space" + Dict.Count };
            ((BlockTable)Db.BlockTableId.Obj).Add(btr);
            var l = new Layout { LayoutName = name, TabOrder = Dict.Count };
            Dict.SetAt(name, l); l.BlockTableRecordId = btr.ObjectId; btr.LayoutId = l.ObjectId; return l.ObjectId;
        }
        public void DeleteLayout(string name)
        {
            if (!Dict.Contains(name) || name == "Model") throw new Runtime.Exception(ErrorStatus.InvalidInput, name);
            var l = (Layout)Dict[name].Obj; Dict.Remove(name); l.Erase(); l.BlockTableRecordId.Obj?.Erase();
        }
        public void RenameLayout(string oldName, string newName)
        {
            // No check here for an existing new name or for the Model layout, both of which
            // AutoCAD rejects.
            var id = Dict[oldName]; var l = (Layout)id.Obj; Dict.Remove(oldName); Dict.Map[newName] = id; l.LayoutName = newName;
        }
        /// <summary>
        /// Creates an empty layout and ignores the source layout and tab order, whereas AutoCAD
        /// copies the source layout's contents and settings.
        /// </summary>
        public ObjectId CloneLayout(string name, string newName, int tabOrder) => CreateLayout(newName);
        /// <summary>
        /// Always null in this stub, whereas AutoCAD returns the viewport that uses the given clip
        /// entity.
        /// </summary>
        public ObjectId GetNonRectangularViewportIdFromClipId(ObjectId id) => ObjectId.Null;
    }

    public class Group : DBObject
    {
        public Group() { }
        public Group(string description, bool selectable) { Description = description; Selectable = selectable; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public bool Selectable { get; set; } = true;
        internal readonly ObjectIdCollection Ids = new ObjectIdCollection();
        public void Append(ObjectIdCollection ids) => Ids.AddRange(ids);
        public void Append(ObjectId id) => Ids.Add(id);
        public ObjectId[] GetAllEntityIds() => Ids.ToArray();
        public int NumEntities => Ids.Count;
    }
}
