// Stand-in for Rhino (RhinoCommon): the geometry value types the plug-in calls, with real math.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Point3d point) : this(point.X, point.Y, point.Z) { }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Origin => new Point3d(0, 0, 0);

        public void Transform(Transform xform) => this = xform.Apply(this);

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Point3d p && p == this;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public bool Unitize()
        {
            var length = Length;
            if (length == 0) return false;
            this = this * (1 / length);
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Point3f
    {
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    public struct Vector3f
    {
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    public struct Point2f
    {
        public Point2f(float x, float y) { X = x; Y = y; }
        public float X { get; set; }
        public float Y { get; set; }
    }

    /// <summary>A 4x4 matrix, row by row: M(row)(column).</summary>
    public struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        public Transform(double diagonal) : this()
        {
            M00 = M11 = M22 = M33 = diagonal;
        }

        public static Transform Identity => new Transform(1);

        public static Transform Translation(Vector3d motion)
        {
            var t = Identity;
            t.M03 = motion.X; t.M13 = motion.Y; t.M23 = motion.Z;
            return t;
        }

        /// <summary>Maps plane0's frame onto plane1's (both orthonormal).</summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            Vector3d[] a = { plane0.XAxis, plane0.YAxis, plane0.ZAxis }, b = { plane1.XAxis, plane1.YAxis, plane1.ZAxis };
            var m = new double[16];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    m[r * 4 + c] = Enumerable.Range(0, 3).Sum(k => Get(b[k], r) * Get(a[k], c));
            m[15] = 1;
            var t = FromArray(m);
            var o = t.Apply(plane0.Origin);
            t.M03 = plane1.Origin.X - o.X; t.M13 = plane1.Origin.Y - o.Y; t.M23 = plane1.Origin.Z - o.Z;
            return t;
        }

        static double Get(Vector3d v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;

        internal double[] ToArray() => new[] { M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33 };

        internal static Transform FromArray(double[] m) => new Transform
        {
            M00 = m[0], M01 = m[1], M02 = m[2], M03 = m[3], M10 = m[4], M11 = m[5], M12 = m[6], M13 = m[7],
            M20 = m[8], M21 = m[9], M22 = m[10], M23 = m[11], M30 = m[12], M31 = m[13], M32 = m[14], M33 = m[15]
        };

        internal Point3d Apply(Point3d p)
        {
            var w = M30 * p.X + M31 * p.Y + M32 * p.Z + M33;
            return new Point3d((M00 * p.X + M01 * p.Y + M02 * p.Z + M03) / w, (M10 * p.X + M11 * p.Y + M12 * p.Z + M13) / w, (M20 * p.X + M21 * p.Y + M22 * p.Z + M23) / w);
        }

        internal Vector3d Apply(Vector3d v) => new Vector3d(M00 * v.X + M01 * v.Y + M02 * v.Z, M10 * v.X + M11 * v.Y + M12 * v.Z, M20 * v.X + M21 * v.Y + M22 * v.Z);

        /// <summary>Transforms a normal by the inverse transpose of the linear part, unitized.</summary>
        internal Vector3d ApplyToNormal(Vector3d n)
        {
            Vector3d r0 = new Vector3d(M00, M01, M02), r1 = new Vector3d(M10, M11, M12), r2 = new Vector3d(M20, M21, M22);
            Vector3d c0 = Vector3d.CrossProduct(r1, r2), c1 = Vector3d.CrossProduct(r2, r0), c2 = Vector3d.CrossProduct(r0, r1);
            var result = new Vector3d(c0 * n, c1 * n, c2 * n) * Math.Sign(r0 * c0);
            result.Unitize();
            return result;
        }

        public static Transform operator *(Transform a, Transform b)
        {
            double[] x = a.ToArray(), y = b.ToArray(), m = new double[16];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    for (int k = 0; k < 4; k++)
                        m[r * 4 + c] += x[r * 4 + k] * y[k * 4 + c];
            return FromArray(m);
        }

        public static bool operator ==(Transform a, Transform b) => a.ToArray().SequenceEqual(b.ToArray());
        public static bool operator !=(Transform a, Transform b) => !(a == b);
        public override bool Equals(object obj) => obj is Transform t && t == this;
        public override int GetHashCode() => ToArray().Aggregate(17, (h, v) => h * 31 + v.GetHashCode());
    }

    public struct Plane
    {
        /// <summary>
        /// The axes are stored as given, and ZAxis is their plain cross product. RhinoCommon
        /// unitizes the axes and makes them perpendicular, so here the caller must pass orthonormal
        /// axes for PlaneToPlane and Quaternion.Rotation to be correct.
        /// </summary>
        public Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Origin = origin;
            XAxis = xAxis;
            YAxis = yAxis;
            ZAxis = Vector3d.CrossProduct(xAxis, yAxis);
        }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public static Plane WorldXY => new Plane(Point3d.Origin, new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));

        public bool Transform(Transform xform)
        {
            Vector3d x = xform.Apply(XAxis), y = xform.Apply(YAxis), z = xform.Apply(ZAxis);
            if (!x.Unitize() || !y.Unitize() || !z.Unitize()) return false;
            Origin = xform.Apply(Origin);
            XAxis = x; YAxis = y; ZAxis = z;
            return true;
        }
    }

    public struct Quaternion
    {
        public double A, B, C, D;

        public bool IsScalar => B == 0 && C == 0 && D == 0;

        /// <summary>The rotation that turns plane0's axes into plane1's.</summary>
        public static Quaternion Rotation(Plane plane0, Plane plane1)
        {
            var m = Geometry.Transform.PlaneToPlane(plane0, plane1);
            var trace = m.M00 + m.M11 + m.M22;
            if (trace > 0)
            {
                var s = 0.5 / Math.Sqrt(trace + 1);
                return new Quaternion { A = 0.25 / s, B = (m.M21 - m.M12) * s, C = (m.M02 - m.M20) * s, D = (m.M10 - m.M01) * s };
            }
            if (m.M00 > m.M11 && m.M00 > m.M22)
            {
                var s = 2 * Math.Sqrt(1 + m.M00 - m.M11 - m.M22);
                return new Quaternion { A = (m.M21 - m.M12) / s, B = 0.25 * s, C = (m.M01 + m.M10) / s, D = (m.M02 + m.M20) / s };
            }
            if (m.M11 > m.M22)
            {
                var s = 2 * Math.Sqrt(1 + m.M11 - m.M00 - m.M22);
                return new Quaternion { A = (m.M02 - m.M20) / s, B = (m.M01 + m.M10) / s, C = 0.25 * s, D = (m.M12 + m.M21) / s };
            }
            var s2 = 2 * Math.Sqrt(1 + m.M22 - m.M00 - m.M11);
            return new Quaternion { A = (m.M10 - m.M01) / s2, B = (m.M02 + m.M20) / s2, C = (m.M12 + m.M21) / s2, D = 0.25 * s2 };
        }
    }

    public struct BoundingBox
    {
        public BoundingBox(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            Min = list.Count == 0 ? Point3d.Origin : new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z));
            Max = list.Count == 0 ? Point3d.Origin : new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z));
        }

        public Point3d Min { get; }
        public Point3d Max { get; }
        public Vector3d Diagonal => Max - Min;
    }

    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }

        public bool Transform(Transform xform)
        {
            for (int i = 0; i < Count; i++) this[i] = xform.Apply(this[i]);
            return true;
        }
    }

    /// <summary>The arc through three points.</summary>
    public struct Arc
    {
        internal readonly Point3d Start, Mid, End;

        /// <summary>
        /// Only the three points are kept here. RhinoCommon's Arc works out its circle, centre and
        /// angle when built, while this stub leaves that work to ArcCurve's sampling.
        /// </summary>
        public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
        {
            Start = startPoint;
            Mid = pointOnInterior;
            End = endPoint;
        }
    }
}
