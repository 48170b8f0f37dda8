// Stand-in for Rhino (RhinoCommon): meshes, point clouds, points, dots and curves. Curves are polylines,
// and surfaces, breps and SubDs are given by their render mesh: there is no NURBS kernel here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        public abstract bool Transform(Transform xform);

        public virtual GeometryBase Duplicate() => (GeometryBase)MemberwiseClone();
    }

    public class MeshingParameters
    {
        /// <summary>
        /// Both presets return the same empty object. In RhinoCommon they hold different density
        /// settings, and the mesh creators here ignore them anyway.
        /// </summary>
        public static MeshingParameters QualityRenderMesh => new MeshingParameters();
        public static MeshingParameters FastRenderMesh => new MeshingParameters();
    }

    public struct MeshFace
    {
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }

        public int A, B, C, D;
        public bool IsQuad => C != D;
    }

    public class MeshVertexList : List<Point3f>
    {
        internal Mesh Mesh;

        /// <summary>Removes the vertices that no face uses, with their normals, colours and texture coordinates.</summary>
        public int CullUnused()
        {
            var used = Mesh.Faces.SelectMany(f => new[] { f.A, f.B, f.C, f.D }).Distinct().OrderBy(i => i).ToList();
            var map = new Dictionary<int, int>();
            foreach (var i in used) map[i] = map.Count;
            var removed = Count - used.Count;
            Mesh.Normals.Keep(used, Count);
            Mesh.VertexColors.Keep(used, Count);
            Mesh.TextureCoordinates.Keep(used, Count);
            this.Keep(used, Count);
            for (int i = 0; i < Mesh.Faces.Count; i++)
            {
                var f = Mesh.Faces[i];
                Mesh.Faces[i] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]);
            }
            return removed;
        }
    }

    public class MeshFaceList : List<MeshFace> { }
    public class MeshVertexNormalList : List<Vector3f> { }
    public class MeshVertexColorList : List<Color> { }
    public class MeshTextureCoordinateList : List<Point2f> { }

    internal static class ListExtensions
    {
        internal static void Keep<T>(this List<T> list, List<int> indices, int vertexCount)
        {
            if (list.Count != vertexCount) return;
            var kept = indices.Select(i => list[i]).ToList();
            list.Clear();
            list.AddRange(kept);
        }
    }

    public class Mesh : GeometryBase
    {
        public Mesh()
        {
            Vertices.Mesh = this;
        }

        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshFaceList Faces { get; } = new MeshFaceList();
        public MeshVertexNormalList Normals { get; } = new MeshVertexNormalList();
        public MeshVertexColorList VertexColors { get; } = new MeshVertexColorList();
        public MeshTextureCoordinateList TextureCoordinates { get; } = new MeshTextureCoordinateList();

        /// <summary>
        /// This copies the stored render mesh and ignores the parameters, whereas RhinoCommon
        /// meshes the brep according to them. The same holds for the surface and SubD creators
        /// below, including displayDensity.
        /// </summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) => new[] { brep.RenderMesh.DuplicateMesh() };
        public static Mesh CreateFromSurface(Surface surface, MeshingParameters parameters) => surface.RenderMesh.DuplicateMesh();
        public static Mesh CreateFromSubD(SubD subd, int displayDensity) => subd.RenderMesh.DuplicateMesh();

        public Mesh DuplicateMesh()
        {
            var copy = new Mesh();
            copy.Append(this);
            return copy;
        }

        public override GeometryBase Duplicate() => DuplicateMesh();

        public void Append(Mesh other)
        {
            var offset = Vertices.Count;
            Vertices.AddRange(other.Vertices);
            Faces.AddRange(other.Faces.Select(f => new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset)));
            Normals.AddRange(other.Normals);
            VertexColors.AddRange(other.VertexColors);
            TextureCoordinates.AddRange(other.TextureCoordinates);
        }

        public void Append(IEnumerable<Mesh> meshes)
        {
            foreach (var mesh in meshes) Append(mesh);
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++)
            {
                var p = xform.Apply(new Point3d(Vertices[i].X, Vertices[i].Y, Vertices[i].Z));
                Vertices[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z);
            }
            for (int i = 0; i < Normals.Count; i++)
            {
                var n = xform.ApplyToNormal(new Vector3d(Normals[i].X, Normals[i].Y, Normals[i].Z));
                Normals[i] = new Vector3f((float)n.X, (float)n.Y, (float)n.Z);
            }
            return true;
        }

        /// <summary>The stand-in has no texture mappings: render meshes carry their own texture coordinates.</summary>
        public bool SetTextureCoordinates(Rhino.DocObjects.TextureMapping tm, Transform xf, bool lazy) =>
            throw new NotSupportedException("The Rhino stand-in has no texture mappings.");
    }

    public class PointCloud : GeometryBase
    {
        List<Point3d> points;
        List<Color> colors;

        public PointCloud(IEnumerable<Point3d> points, IEnumerable<Color> colors = null)
        {
            this.points = points.ToList();
            this.colors = colors?.ToList() ?? new List<Color>();
        }

        public int Count => points.Count;
        public bool ContainsColors => colors.Count > 0 && colors.Count == points.Count;
        /// <summary>
        /// This is always false because the stub stores no normals, while RhinoCommon reports
        /// whether the cloud has them.
        /// </summary>
        public bool ContainsNormals => false;
        public Point3d[] GetPoints() => points.ToArray();
        public Color[] GetColors() => colors.ToArray();

        public override bool Transform(Transform xform)
        {
            points = points.Select(xform.Apply).ToList();
            return true;
        }

        public override GeometryBase Duplicate() => new PointCloud(points, colors);
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }

        public Point3d Location { get; set; }

        public override bool Transform(Transform xform)
        {
            Location = xform.Apply(Location);
            return true;
        }
    }

    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }

        public Point3d Point { get; set; }
        public string Text { get; set; }

        public override bool Transform(Transform xform)
        {
            Point = xform.Apply(Point);
            return true;
        }
    }

    /// <summary>Surfaces, breps and SubDs of the stand-in: only their render mesh.</summary>
    public abstract class RenderMeshGeometry : GeometryBase
    {
        internal Mesh RenderMesh;

        public override bool Transform(Transform xform) => RenderMesh.Transform(xform);

        public override GeometryBase Duplicate()
        {
            var copy = (RenderMeshGeometry)MemberwiseClone();
            copy.RenderMesh = RenderMesh.DuplicateMesh();
            return copy;
        }
    }

    public class Brep : RenderMeshGeometry { }
    public class Surface : RenderMeshGeometry { }
    public class SubD : RenderMeshGeometry { }

    public enum CurveEnd { None, Start, End, Both }
    public enum CurveExtensionStyle { Line, Arc, Smooth }

    /// <summary>Every curve of the stand-in is a polyline through its points.</summary>
    public class Curve : GeometryBase
    {
        internal Polyline Points;

        internal Curve(IEnumerable<Point3d> points) { Points = new Polyline(points); }

        /// <summary>
        /// The degree is ignored and the curve passes through every point, while RhinoCommon uses
        /// the points as control points of a curve of that degree.
        /// </summary>
        public static Curve CreateControlPointCurve(IEnumerable<Point3d> points, int degree) => new NurbsCurve(points);

        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(Points);
            return Points.Count >= 2;
        }

        public NurbsCurve ToNurbsCurve() => new NurbsCurve(Points);

        /// <summary>Adds straight pieces of the given length at the asked ends.</summary>
        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            // The style argument is ignored and the added pieces are always straight, unlike
            // RhinoCommon's Arc and Smooth styles.
            var points = new Polyline(Points);
            if (side == CurveEnd.Start || side == CurveEnd.Both) points.Insert(0, Beyond(points[0], points[1], length));
            if (side == CurveEnd.End || side == CurveEnd.Both) points.Add(Beyond(points[points.Count - 1], points[points.Count - 2], length));
            return new PolylineCurve(points);
        }

        static Point3d Beyond(Point3d end, Point3d inner, double length)
        {
            var direction = end - inner;
            direction.Unitize();
            return end + direction * length;
        }

        public override bool Transform(Transform xform) => Points.Transform(xform);

        public override GeometryBase Duplicate() => new Curve(Points);
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }
    }

    public class NurbsCurve : Curve
    {
        internal NurbsCurve(IEnumerable<Point3d> points) : base(points) { }

        /// <summary>
        /// The tolerances and lengths are ignored, and the same points come back unchanged.
        /// </summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength) => new PolylineCurve(Points);
    }

    public class ArcCurve : Curve
    {
        /// <summary>The arc through its three points, split every degree (Rhino's default angle tolerance).</summary>
        public ArcCurve(Arc arc) : base(Sample(arc, Math.PI / 180)) { }

        static IEnumerable<Point3d> Sample(Arc arc, double angleTolerance)
        {
            Vector3d u = arc.Mid - arc.Start, v = arc.End - arc.Start, w = Vector3d.CrossProduct(u, v);
            var center = arc.Start + (Vector3d.CrossProduct(v, w) * (u * u) + Vector3d.CrossProduct(w, u) * (v * v)) * (1 / (2 * (w * w)));
            Vector3d x = arc.Start - center, end = arc.End - center;
            var radius = x.Length;
            x.Unitize();
            w.Unitize();
            var y = Vector3d.CrossProduct(w, x);
            var angle = Math.Atan2(end * y, end * x);
            if (angle <= 0) angle += 2 * Math.PI;
            int count = Math.Max(1, (int)Math.Ceiling(angle / angleTolerance));
            return Enumerable.Range(0, count + 1).Select(i => center + (x * Math.Cos(angle * i / count) + y * Math.Sin(angle * i / count)) * radius);
        }
    }
}
