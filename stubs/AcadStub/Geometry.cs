// Stand-in for the CAD host's geometry API (Autodesk.AutoCAD.Geometry): plain value types doing the
// real vector math that the plug-in calls. Not the host's library; written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Tolerance
    {
        public double EqualPoint { get; }
        public double EqualVector { get; }
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public static Tolerance Global => new Tolerance(1e-10, 1e-10);
    }

    public struct Point2d
    {
        public double X { get; }
        public double Y { get; }
        public Point2d(double x, double y) { X = x; Y = y; }
        public static Point2d Origin => new Point2d(0, 0);
        public double GetDistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
        public Vector2d GetVectorTo(Point2d p) => new Vector2d(p.X - X, p.Y - Y);
        public Vector2d GetAsVector() => new Vector2d(X, Y);
        public Point2d Add(Vector2d v) => this + v;
        public Point2d Subtract(Vector2d v) => this - v;
        public Point3d Convert3d() => new Point3d(X, Y, 0);
        /// <summary>
        /// Convert3d(Plane) ignores the plane in this stub and puts the point at Z zero in world
        /// coordinates, unlike the host API, which maps the 2D point into the given plane's
        /// coordinate system.
        /// </summary>
        public Point3d Convert3d(Plane plane) => new Point3d(X, Y, 0);
        public bool IsEqualTo(Point2d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point2d p, Tolerance t) => GetDistanceTo(p) <= t.EqualPoint;
        public Point2d TransformBy(Matrix2d m) => m.Apply(this);
        public Point2d RotateBy(double angle, Point2d center)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle), dx = X - center.X, dy = Y - center.Y;
            return new Point2d(center.X + dx * c - dy * s, center.Y + dx * s + dy * c);
        }
        public double this[int i] => i == 0 ? X : Y;
        public double[] ToArray() => new[] { X, Y };
        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
        public static Point2d operator -(Point2d p, Vector2d v) => new Point2d(p.X - v.X, p.Y - v.Y);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public override bool Equals(object o) => o is Point2d p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => "(" + X.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
    }

    public struct Vector2d
    {
        public double X { get; }
        public double Y { get; }
        public Vector2d(double x, double y) { X = x; Y = y; }
        public static Vector2d XAxis => new Vector2d(1, 0);
        public static Vector2d YAxis => new Vector2d(0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y);
        public double Angle { get { double a = Math.Atan2(Y, X); return a < 0 ? a + 2 * Math.PI : a; } }
        public Vector2d GetNormal() { double l = Length; return l == 0 ? this : new Vector2d(X / l, Y / l); }
        public Vector2d GetPerpendicularVector() => new Vector2d(-Y, X);
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        public double CrossProduct(Vector2d v) => X * v.Y - Y * v.X;
        public double GetAngleTo(Vector2d v) { double c = DotProduct(v) / (Length * v.Length); return Math.Acos(Math.Max(-1, Math.Min(1, c))); }
        public Vector2d Negate() => new Vector2d(-X, -Y);
        public Vector2d MultiplyBy(double f) => new Vector2d(X * f, Y * f);
        public Vector2d DivideBy(double f) => new Vector2d(X / f, Y / f);
        public Vector2d RotateBy(double a) => new Vector2d(X * Math.Cos(a) - Y * Math.Sin(a), X * Math.Sin(a) + Y * Math.Cos(a));
        public Vector2d TransformBy(Matrix2d m) => m.ApplyVector(this);
        public bool IsZeroLength() => Length <= 1e-12;
        public bool IsParallelTo(Vector2d v) => Math.Abs(GetNormal().CrossProduct(v.GetNormal())) < 1e-9;
        public bool IsParallelTo(Vector2d v, Tolerance t) => Math.Abs(GetNormal().CrossProduct(v.GetNormal())) < Math.Max(t.EqualVector, 1e-12);
        public bool IsEqualTo(Vector2d v) => Math.Abs(X - v.X) < 1e-10 && Math.Abs(Y - v.Y) < 1e-10;
        public Vector3d Convert3d() => new Vector3d(X, Y, 0);
        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d a) => new Vector2d(-a.X, -a.Y);
        public static Vector2d operator *(Vector2d a, double f) => new Vector2d(a.X * f, a.Y * f);
        public static Vector2d operator *(double f, Vector2d a) => new Vector2d(a.X * f, a.Y * f);
        public static Vector2d operator /(Vector2d a, double f) => new Vector2d(a.X / f, a.Y / f);
        public override string ToString() => "(" + X + "," + Y + ")";
    }

    public struct Point3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(double[] xyz) { X = xyz[0]; Y = xyz[1]; Z = xyz.Length > 2 ? xyz[2] : 0; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y) + (Z - p.Z) * (Z - p.Z));
        public Vector3d GetVectorTo(Point3d p) => new Vector3d(p.X - X, p.Y - Y, p.Z - Z);
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        /// <summary>
        /// The plane is ignored and Z is dropped in this stub, whereas the host API returns the
        /// point's coordinates within the given plane, so the two agree only for the world XY
        /// plane.
        /// </summary>
        public Point2d Convert2d(Plane plane) => new Point2d(X, Y);
        public Point3d Add(Vector3d v) => this + v;
        public Point3d Subtract(Vector3d v) => this - v;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public Point3d RotateBy(double angle, Vector3d axis, Point3d center) => TransformBy(Matrix3d.Rotation(angle, axis, center));
        public Point3d ScaleBy(double f, Point3d c) => new Point3d(c.X + (X - c.X) * f, c.Y + (Y - c.Y) * f, c.Z + (Z - c.Z) * f);
        public bool IsEqualTo(Point3d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point3d p, Tolerance t) => DistanceTo(p) <= t.EqualPoint;
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public double[] ToArray() => new[] { X, Y, Z };
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object o) => o is Point3d p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => "(" + X.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + Z.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
    }

    public struct Vector3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() { double l = Length; return l == 0 ? this : new Vector3d(X / l, Y / l, Z / l); }
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double GetAngleTo(Vector3d v) { double c = DotProduct(v) / (Length * v.Length); return Math.Acos(Math.Max(-1, Math.Min(1, c))); }
        public double GetAngleTo(Vector3d v, Vector3d reference)
        {
            double a = GetAngleTo(v);
            return CrossProduct(v).DotProduct(reference) < 0 ? 2 * Math.PI - a : a;
        }
        /// <summary>
        /// For a vector along the Z axis this stub yields a zero vector, whereas the host API
        /// returns a nonzero perpendicular vector for any nonzero input.
        /// </summary>
        public Vector3d GetPerpendicularVector() => new Vector3d(-Y, X, 0);
        public Vector3d Negate() => new Vector3d(-X, -Y, -Z);
        public Vector3d MultiplyBy(double f) => this * f;
        public Vector3d DivideBy(double f) => this / f;
        public Vector3d RotateBy(double a, Vector3d axis) => TransformBy(Matrix3d.Rotation(a, axis, Point3d.Origin));
        public Vector3d TransformBy(Matrix3d m) => m.ApplyVector(this);
        public bool IsZeroLength() => Length <= 1e-12;
        public bool IsParallelTo(Vector3d v) => GetNormal().CrossProduct(v.GetNormal()).Length < 1e-9;
        public bool IsEqualTo(Vector3d v) => (this - v).Length < 1e-10;
        public Vector2d Convert2d() => new Vector2d(X, Y);
        /// <summary>
        /// As with the point conversion, the plane is ignored here and only X and Y are kept, while
        /// the host API expresses the vector in the given plane's axes.
        /// </summary>
        public Vector2d Convert2d(Plane p) => new Vector2d(X, Y);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double f) => new Vector3d(a.X * f, a.Y * f, a.Z * f);
        public static Vector3d operator *(double f, Vector3d a) => a * f;
        public static Vector3d operator /(Vector3d a, double f) => new Vector3d(a.X / f, a.Y / f, a.Z / f);
        public override string ToString() => "(" + X + "," + Y + "," + Z + ")";
    }

    public class Plane
    {
        public Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }
        public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }
        public Plane(Point3d origin, Vector3d normal) { PointOnPlane = origin; Normal = normal; }
    }

    /// <summary>2D affine matrix (row-major 3x3).</summary>
    public struct Matrix2d
    {
        private readonly double a, b, c, d, tx, ty;
        private Matrix2d(double a, double b, double c, double d, double tx, double ty) { this.a = a; this.b = b; this.c = c; this.d = d; this.tx = tx; this.ty = ty; }
        public static Matrix2d Identity => new Matrix2d(1, 0, 0, 1, 0, 0);
        public static Matrix2d Displacement(Vector2d v) => new Matrix2d(1, 0, 0, 1, v.X, v.Y);
        public static Matrix2d Rotation(double ang, Point2d c)
        {
            double cs = Math.Cos(ang), sn = Math.Sin(ang);
            return new Matrix2d(cs, -sn, sn, cs, c.X - cs * c.X + sn * c.Y, c.Y - sn * c.X - cs * c.Y);
        }
        public static Matrix2d Scaling(double f, Point2d c) => new Matrix2d(f, 0, 0, f, c.X * (1 - f), c.Y * (1 - f));
        internal Point2d Apply(Point2d p) => new Point2d(a * p.X + b * p.Y + tx, c * p.X + d * p.Y + ty);
        internal Vector2d ApplyVector(Vector2d v) => new Vector2d(a * v.X + b * v.Y, c * v.X + d * v.Y);
    }

    /// <summary>3D affine matrix (row-major 4x4).</summary>
    public struct Matrix3d
    {
        private readonly double[] m;
        internal Matrix3d(double[] values) { m = values; }
        private double[] M => m ?? IdentityArray();
        private static double[] IdentityArray() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public static Matrix3d Identity => new Matrix3d(IdentityArray());
        public double this[int row, int col] => M[row * 4 + col];
        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        public static Matrix3d Scaling(double f, Point3d c) => new Matrix3d(new double[] { f, 0, 0, c.X * (1 - f), 0, f, 0, c.Y * (1 - f), 0, 0, f, c.Z * (1 - f), 0, 0, 0, 1 });
        public static Matrix3d Rotation(double ang, Vector3d axis, Point3d c)
        {
            var u = axis.GetNormal();
            double cs = Math.Cos(ang), sn = Math.Sin(ang), t = 1 - cs;
            double r00 = t * u.X * u.X + cs, r01 = t * u.X * u.Y - sn * u.Z, r02 = t * u.X * u.Z + sn * u.Y;
            double r10 = t * u.X * u.Y + sn * u.Z, r11 = t * u.Y * u.Y + cs, r12 = t * u.Y * u.Z - sn * u.X;
            double r20 = t * u.X * u.Z - sn * u.Y, r21 = t * u.Y * u.Z + sn * u.X, r22 = t * u.Z * u.Z + cs;
            return new Matrix3d(new double[] {
                r00, r01, r02, c.X - (r00 * c.X + r01 * c.Y + r02 * c.Z),
                r10, r11, r12, c.Y - (r10 * c.X + r11 * c.Y + r12 * c.Z),
                r20, r21, r22, c.Z - (r20 * c.X + r21 * c.Y + r22 * c.Z),
                0, 0, 0, 1 });
        }
        public static Matrix3d Mirroring(Line3d line)
        {
            var p = line.StartPoint; var d = (line.EndPoint - p).GetNormal();
            double cs = d.X * d.X - d.Y * d.Y, sn = 2 * d.X * d.Y;
            return new Matrix3d(new double[] { cs, sn, 0, p.X - cs * p.X - sn * p.Y, sn, -cs, 0, p.Y - sn * p.X + cs * p.Y, 0, 0, 1, 0, 0, 0, 0, 1 });
        }
        /// <summary>
        /// Both conversions return the identity in this stub, whereas the host API builds the
        /// transform between world coordinates and the plane given by the normal; results match
        /// only for a normal along +Z.
        /// </summary>
        public static Matrix3d PlaneToWorld(Vector3d normal) => Identity;
        public static Matrix3d WorldToPlane(Vector3d normal) => Identity;
        /// <summary>
        /// This stub applies only the move between origins and a rotation about Z by the angle
        /// between the two X axes in the XY plane, ignoring the Y and Z axes, unlike the host API,
        /// which maps the whole source coordinate system onto the target one.
        /// </summary>
        public static Matrix3d AlignCoordinateSystem(Point3d f0, Vector3d fx, Vector3d fy, Vector3d fz, Point3d t0, Vector3d tx, Vector3d ty, Vector3d tz)
        {
            double ang = Math.Atan2(tx.Y, tx.X) - Math.Atan2(fx.Y, fx.X);
            return Displacement(t0 - f0) * Rotation(ang, Vector3d.ZAxis, f0);
        }
        public Matrix3d Inverse()
        {
            var a = M; // affine inverse
            double det = a[0] * (a[5] * a[10] - a[6] * a[9]) - a[1] * (a[4] * a[10] - a[6] * a[8]) + a[2] * (a[4] * a[9] - a[5] * a[8]);
            var r = new double[16];
            r[0] = (a[5] * a[10] - a[6] * a[9]) / det; r[1] = (a[2] * a[9] - a[1] * a[10]) / det; r[2] = (a[1] * a[6] - a[2] * a[5]) / det;
            r[4] = (a[6] * a[8] - a[4] * a[10]) / det; r[5] = (a[0] * a[10] - a[2] * a[8]) / det; r[6] = (a[2] * a[4] - a[0] * a[6]) / det;
            r[8] = (a[4] * a[9] - a[5] * a[8]) / det; r[9] = (a[1] * a[8] - a[0] * a[9]) / det; r[10] = (a[0] * a[5] - a[1] * a[4]) / det;
            r[3] = -(r[0] * a[3] + r[1] * a[7] + r[2] * a[11]);
            r[7] = -(r[4] * a[3] + r[5] * a[7] + r[6] * a[11]);
            r[11] = -(r[8] * a[3] + r[9] * a[7] + r[10] * a[11]);
            r[15] = 1;
            return new Matrix3d(r);
        }
        public Matrix3d PostMultiplyBy(Matrix3d o) => this * o;
        public Matrix3d PreMultiplyBy(Matrix3d o) => o * this;
        public static Matrix3d operator *(Matrix3d x, Matrix3d y)
        {
            var a = x.M; var b = y.M; var r = new double[16];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { double s = 0; for (int k = 0; k < 4; k++) s += a[i * 4 + k] * b[k * 4 + j]; r[i * 4 + j] = s; }
            return new Matrix3d(r);
        }
        internal Point3d Apply(Point3d p) { var a = M; return new Point3d(a[0] * p.X + a[1] * p.Y + a[2] * p.Z + a[3], a[4] * p.X + a[5] * p.Y + a[6] * p.Z + a[7], a[8] * p.X + a[9] * p.Y + a[10] * p.Z + a[11]); }
        internal Vector3d ApplyVector(Vector3d v) { var a = M; return new Vector3d(a[0] * v.X + a[1] * v.Y + a[2] * v.Z, a[4] * v.X + a[5] * v.Y + a[6] * v.Z, a[8] * v.X + a[9] * v.Y + a[10] * v.Z); }
        /// <summary>Uniform scale factor of the matrix.</summary>
        internal double ScaleFactor => ApplyVector(Vector3d.XAxis).Length;
        internal double RotationZ { get { var v = ApplyVector(Vector3d.XAxis); return Math.Atan2(v.Y, v.X); } }
        public CoordinateSystem3d CoordinateSystem3d => new CoordinateSystem3d(Apply(Point3d.Origin), ApplyVector(Vector3d.XAxis), ApplyVector(Vector3d.YAxis));
    }

    public struct CoordinateSystem3d
    {
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis => Xaxis.CrossProduct(Yaxis);
        public CoordinateSystem3d(Point3d o, Vector3d x, Vector3d y) { Origin = o; Xaxis = x; Yaxis = y; }
    }

    public class Point3dCollection : List<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] pts) : base(pts) { }
        public new int Add(Point3d p) { base.Add(p); return Count - 1; }
    }

    public class Point2dCollection : List<Point2d>
    {
        public Point2dCollection() { }
        public Point2dCollection(Point2d[] pts) : base(pts) { }
        public new int Add(Point2d p) { base.Add(p); return Count - 1; }
    }

    public class DoubleCollection : List<double>
    {
        public DoubleCollection() { }
        public DoubleCollection(double[] v) : base(v) { }
    }

    public class IntegerCollection : List<int> { }

    public class Line3d
    {
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
        public Line3d(Point3d a, Point3d b) { StartPoint = a; EndPoint = b; }
    }

    public class LineSegment2d
    {
        public Point2d StartPoint { get; }
        public Point2d EndPoint { get; }
        public LineSegment2d(Point2d a, Point2d b) { StartPoint = a; EndPoint = b; }
        public double Length => StartPoint.GetDistanceTo(EndPoint);
        public Point2d MidPoint => new Point2d((StartPoint.X + EndPoint.X) / 2, (StartPoint.Y + EndPoint.Y) / 2);
        public Vector2d Direction => (EndPoint - StartPoint).GetNormal();
    }

    public class LineSegment3d
    {
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
        public LineSegment3d(Point3d a, Point3d b) { StartPoint = a; EndPoint = b; }
        public double Length => StartPoint.DistanceTo(EndPoint);
        public Point3d MidPoint => new Point3d((StartPoint.X + EndPoint.X) / 2, (StartPoint.Y + EndPoint.Y) / 2, (StartPoint.Z + EndPoint.Z) / 2);
        public Vector3d Direction => (EndPoint - StartPoint).GetNormal();
    }

    public class CircularArc2d
    {
        public Point2d Center { get; }
        public double Radius { get; }
        public Point2d StartPoint { get; }
        public Point2d EndPoint { get; }
        /// <summary>
        /// In this stub, StartPoint and EndPoint stay at (0,0), so StartAngle, EndAngle and
        /// EvaluatePoint depend on that point rather than describing a full circle as the host API
        /// does.
        /// </summary>
        public CircularArc2d(Point2d center, double radius) { Center = center; Radius = radius; }
        internal CircularArc2d(Point2d c, double r, Point2d s, Point2d e) { Center = c; Radius = r; StartPoint = s; EndPoint = e; }
        public bool IsClockWise { get; internal set; }
        public double StartAngle => Math.Atan2(StartPoint.Y - Center.Y, StartPoint.X - Center.X);
        public double EndAngle => Math.Atan2(EndPoint.Y - Center.Y, EndPoint.X - Center.X);
        private double Sweep { get { double d = IsClockWise ? StartAngle - EndAngle : EndAngle - StartAngle; while (d <= 0) d += 2 * Math.PI; return d; } }
        /// <summary>The parameter runs over the swept angle, from 0 at the start point.</summary>
        public Interval GetInterval() => new Interval(0, Sweep, 1e-9);
        public Point2d EvaluatePoint(double t) { double a = StartAngle + (IsClockWise ? -t : t); return new Point2d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a)); }
    }

    public class Interval
    {
        /// <summary>
        /// The tolerance argument is ignored and not stored in this stub, whereas the host Interval
        /// keeps it.
        /// </summary>
        public Interval(double lower, double upper, double tolerance) { LowerBound = lower; UpperBound = upper; }
        public double LowerBound { get; }
        public double UpperBound { get; }
    }

    public class CircularArc3d
    {
        public Point3d Center { get; }
        public double Radius { get; }
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
        internal CircularArc3d(Point3d c, double r, Point3d s, Point3d e) { Center = c; Radius = r; StartPoint = s; EndPoint = e; }
    }
}
