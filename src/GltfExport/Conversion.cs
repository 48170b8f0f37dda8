using Gltf.Net.Extensions;
using Gltf.Net.Schema;
using Rhino;
using Rhino.Geometry;
using Rhino.Render;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Material = Gltf.Net.Schema.Material;

namespace Bridavio.Publish.Rhino3d.GltfExport
{
    /// <summary>
    /// Conversions from Rhino's geometry, materials and textures to glTF's.
    /// </summary>
    public static class Conversion
    {
        /// <summary>
        /// Encoding chosen by EncodeImage.
        /// </summary>
        public enum TextureFormat { Png, Jpg }

        /// <summary>
        /// Rhino's Z-up model units to glTF's Y-up metres: (x, y, z) becomes (x, z, -y).
        /// </summary>
        public static Transform CoordinateTransform(RhinoDoc doc)
        {
            // Example: in millimetres the scale is 0.001, and (1000, 2000, 3000) becomes (1, 3,
            // -2).
            var scale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
            return new Transform { M00 = scale, M12 = scale, M21 = -scale, M33 = 1 };
        }

        public static float[] GetVertices(Polyline polyline) => Flatten(polyline);

        /// <summary>
        /// Mesh vertices are already single precision, so no cast is needed.
        /// </summary>
        public static float[] GetVertices(Mesh mesh) => mesh.Vertices.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray();

        public static float[] GetVertices(PointCloud pointCloud) => Flatten(pointCloud.GetPoints());

        static float[] Flatten(IEnumerable<Point3d> points) => points.SelectMany(p => new[] { (float)p.X, (float)p.Y, (float)p.Z }).ToArray();

        /// <summary>
        /// Triangles; a quad (A, B, C, D) becomes (A, B, C) and (A, C, D).
        /// </summary>
        public static int[] GetIndices(Mesh mesh) => mesh.Faces.SelectMany(f => f.IsQuad ? new[] { f.A, f.B, f.C, f.A, f.C, f.D } : new[] { f.A, f.B, f.C }).ToArray();

        /// <summary>
        /// Null unless there is one normal per vertex; callers must check.
        /// </summary>
        public static float[] GetNormals(Mesh mesh) =>
            mesh.Normals.Count != mesh.Vertices.Count ? null : mesh.Normals.SelectMany(n => new[] { n.X, n.Y, n.Z }).ToArray();

        public static float[] GetVertexColors(Mesh mesh) =>
            mesh.VertexColors.Count != mesh.Vertices.Count ? null : mesh.VertexColors.SelectMany(ToRGBA).ToArray();

        public static float[] GetVertexColors(PointCloud pointCloud) =>
            pointCloud.ContainsColors ? pointCloud.GetColors().SelectMany(ToRGBA).ToArray() : null;

        /// <summary>
        /// Example: (255, 128, 0, 255) becomes (1, about 0.502, 0, 1).
        /// </summary>
        static float[] ToRGBA(Color c) => new[] { c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f };

        /// <summary>
        /// glTF's texture coordinates start at the top of the image: v becomes 1 - v.
        /// </summary>
        public static float[] GetTextureCoordinates(Mesh mesh) =>
            mesh.TextureCoordinates.Count != mesh.Vertices.Count ? null : mesh.TextureCoordinates.SelectMany(t => new[] { t.X, 1 - t.Y }).ToArray();

        /// <summary>
        /// True when the transform is affine and its three axes are non-zero and at right angles,
        /// so that it can be written as a glTF node's translation, rotation and scale.
        /// </summary>
        public static bool IsTRS(Transform t)
        {
            // The bottom row must be (0, 0, 0, 1); anything else is a projection.
            if (t.M30 != 0 || t.M31 != 0 || t.M32 != 0 || t.M33 != 1) return false;
            var axes = Axes(t);
            const double tolerance = 1e-9;
            // A zero-length axis has no direction to test.
            if (axes.Any(a => a.Length < tolerance)) return false;
            var u = axes.Select(Unit).ToArray();
            // The pairwise dot products of the unit axes must be near zero, so shear fails.
            return Math.Abs(u[0] * u[1]) < tolerance && Math.Abs(u[1] * u[2]) < tolerance && Math.Abs(u[2] * u[0]) < tolerance;
        }

        /// <summary>
        /// The axes are the matrix columns.
        /// </summary>
        static Vector3d[] Axes(Transform t) => new[] { new Vector3d(t.M00, t.M10, t.M20), new Vector3d(t.M01, t.M11, t.M21), new Vector3d(t.M02, t.M12, t.M22) };

        static Vector3d Unit(Vector3d v)
        {
            v.Unitize();
            return v;
        }

        public static Point3d GetPosition(Transform t) => new Point3d(t.M03, t.M13, t.M23);

        /// <summary>
        /// The lengths of the three axes; in glTF's Y-up frame Y and Z swap.
        /// </summary>
        public static Vector3d GetScale(Transform t, bool yUp)
        {
            var axes = Axes(t);
            // Example: axis lengths (2, 3, 4) give (2, 4, 3) when yUp is set.
            return yUp ? new Vector3d(axes[0].Length, axes[2].Length, axes[1].Length) : new Vector3d(axes[0].Length, axes[1].Length, axes[2].Length);
        }

        public static Vec3 ToVec3(Point3d point, Transform transform)
        {
            point.Transform(transform);
            return new Vec3((float)point.X, (float)point.Y, (float)point.Z);
        }

        /// <summary>
        /// A rotation in glTF's frame: x, y, z, w.
        /// </summary>
        public static Vec4 ToVec4(Quaternion q) => new Vec4((float)q.B, (float)q.D, (float)-q.C, (float)q.A);

        public static Vec4 ToVec4(Color color, float alpha) => new Vec4(color.R / 255f, color.G / 255f, color.B / 255f, alpha);

        public static Material DefaultMaterial => new Material
        {
            DoubleSided = true,
            PBRMetallicRoughness = new Material.MaterialPBRMetallicRoughness
            {
                BaseColorFactor = new Vec4(1f, 1f, 1f, 1f),
                MetallicFactor = 0f,
                RoughnessFactor = 1f
            }
        };

        public static Material.MaterialPBRMetallicRoughness GetPBRMaterial(RenderMaterial renderMaterial)
        {
            var material = renderMaterial.SimulatedMaterial(RenderTexture.TextureGeneration.Disallow);
            return new Material.MaterialPBRMetallicRoughness
            {
                BaseColorFactor = ToVec4(material.DiffuseColor, (float)(1 - material.Transparency)),
                MetallicFactor = (float)material.Reflectivity,
                RoughnessFactor = (float)(1 - material.Shine / Rhino.DocObjects.Material.MaxShine)
            };
        }

        /// <summary>
        /// Loads an image, scales it down so that neither side passes maxDimension (to powers of two when asked)
        /// and encodes it: PNG when it has transparency, else JPEG. False when the file can't be read.
        /// </summary>
        public static bool EncodeImage(string file, int maxDimension, bool powerOfTwo, out TextureFormat format, out byte[] data, int jpgQuality)
        {
            format = TextureFormat.Jpg;
            data = null;
            // A missing file and an undecodable one both end in false.
            using var bitmap = File.Exists(file) ? SKBitmap.Decode(file) : null;
            if (bitmap == null) return false;

            // The scale never exceeds 1. Example: 4000×3000 with a limit of 2048 gives 0.512, so
            // 2048×1536. With powerOfTwo, Log2 rounds down to 2048×1024. Max(1, …) keeps Log2 away
            // from zero.
            var scale = Math.Min(1.0, (double)maxDimension / Math.Max(bitmap.Width, bitmap.Height));
            int width = Math.Max(1, (int)Math.Round(bitmap.Width * scale)), height = Math.Max(1, (int)Math.Round(bitmap.Height * scale));
            if (powerOfTwo)
            {
                width = 1 << System.Numerics.BitOperations.Log2((uint)width);
                height = 1 << System.Numerics.BitOperations.Log2((uint)height);
            }

            // Copied when the size is unchanged, so resized is always its own bitmap to dispose.
            using var resized = width == bitmap.Width && height == bitmap.Height ? bitmap.Copy() : bitmap.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKFilterMode.Linear));
            // Any pixel below full alpha selects PNG, because JPEG stores no alpha.
            if (resized.Pixels.Any(p => p.Alpha < 255)) format = TextureFormat.Png;
            using var image = SKImage.FromBitmap(resized);
            using var encoded = image.Encode(format == TextureFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, jpgQuality);
            data = encoded.ToArray();
            return true;
        }

        /// <summary>
        /// The texture's repeat, offset and rotation; null when they leave it as it is.
        /// </summary>
        public static KHR_texture_transform GetTextureTransform(RenderTexture texture)
        {
            Vector3d repeat = texture.GetRepeat(), offset = texture.GetOffset();
            // Only the rotation about Z is used.
            var rotation = texture.GetRotation().Z;
            // Exact comparisons; null stands for the identity mapping.
            if (repeat.X == 1 && repeat.Y == 1 && offset.X == 0 && offset.Y == 0 && rotation == 0) return null;
            return new KHR_texture_transform
            {
                Scale = new[] { (float)repeat.X, (float)repeat.Y },
                Offset = new[] { (float)offset.X, (float)offset.Y },
                Rotation = (float)(rotation * Math.PI / 180)
            };
        }
    }
}
