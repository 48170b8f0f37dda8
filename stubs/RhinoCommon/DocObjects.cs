// Stand-in for Rhino (RhinoCommon): the document's objects, attributes, layers and materials.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects
{
    public enum ObjectType { None, Point, PointSet, Curve, Surface, Brep, Mesh, Annotation, InstanceReference, TextDot, SubD, Extrusion }
    public enum ObjectColorSource { ColorFromLayer, ColorFromObject, ColorFromMaterial, ColorFromParent }
    public enum ObjectMaterialSource { MaterialFromLayer, MaterialFromObject, MaterialFromParent }
    public enum MeshType { Default, Render, Analysis, Preview, Any }
    public enum TextureType { None, Bitmap }

    public class RhinoObject
    {
        internal GeometryBase geometry;
        internal ObjectType objectType;
        internal bool hidden, selected;

        public Guid Id { get; } = Guid.NewGuid();
        public ObjectAttributes Attributes { get; internal set; } = new ObjectAttributes();
        public RhinoDoc Document { get; internal set; }
        public ObjectType ObjectType => objectType;
        /// <summary>
        /// A fixed true in this stub, whereas Rhino's IsValid checks the object's geometry.
        /// </summary>
        public bool IsValid => true;

        /// <summary>Not hidden, and its layer and all that layer's parents are on.</summary>
        public bool Visible
        {
            get
            {
                if (hidden) return false;
                for (var layer = Document.Layers[Attributes.LayerIndex]; layer != null; layer = Document.Layers.FindId(layer.ParentLayerId))
                    if (!layer.IsVisible) return false;
                return true;
            }
        }

        /// <summary>A copy: the document's own geometry is never changed by a caller.</summary>
        public GeometryBase Geometry => geometry?.Duplicate();

        /// <summary>The stand-in keeps the render mesh the model gives.</summary>
        public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters) => geometry is RenderMeshGeometry ? 1 : 0;

        /// <summary>
        /// meshType is ignored here and the stored render mesh is given for any type, whereas Rhino
        /// gives only the meshes of the type asked, such as render or analysis meshes.
        /// </summary>
        public Mesh[] GetMeshes(MeshType meshType) =>
            geometry is RenderMeshGeometry g ? new[] { g.RenderMesh.DuplicateMesh() } : new Mesh[0];

        /// <summary>
        /// frontMaterial is ignored here and any source but MaterialFromLayer reads the object's
        /// own index, whereas Rhino picks the front or back material with that argument.
        /// </summary>
        public Material GetMaterial(bool frontMaterial) =>
            Attributes.MaterialSource == ObjectMaterialSource.MaterialFromLayer ? Document.Layers[Attributes.LayerIndex].Material : Document.Materials[Attributes.MaterialIndex];

        /// <summary>The stand-in has no texture mapping channels.</summary>
        public int[] GetTextureChannels() => new int[0];

        /// <summary>
        /// This stub always throws, whereas Rhino gives the texture mapping on the channel together
        /// with its object transform.
        /// </summary>
        public TextureMapping GetTextureMapping(int channel, out Transform objectTransform) =>
            throw new NotSupportedException("The Rhino stand-in has no texture mappings.");
    }

    public class PointObject : RhinoObject
    {
        public Geometry.Point PointGeometry => (Geometry.Point)Geometry;
    }

    public class CurveObject : RhinoObject
    {
        public Curve CurveGeometry => (Curve)Geometry;
    }

    public class PointCloudObject : RhinoObject
    {
        public PointCloud PointCloudGeometry => (PointCloud)Geometry;
    }

    public class TextDotObject : RhinoObject { }
    public class SurfaceObject : RhinoObject { }
    public class BrepObject : RhinoObject { }
    public class ExtrusionObject : RhinoObject { }
    public class SubDObject : RhinoObject { }
    public class MeshObject : RhinoObject { }
    public class AnnotationObjectBase : RhinoObject { }

    public class InstanceObject : RhinoObject
    {
        public InstanceDefinition InstanceDefinition { get; internal set; }
        public Transform InstanceXform { get; internal set; }

        /// <summary>
        /// The definition's objects, nested blocks expanded when asked, each with its composed transform
        /// and its attributes, a colour from the parent being that of the placement it comes from.
        /// </summary>
        public void Explode(bool explodeNestedInstances, out RhinoObject[] pieces, out ObjectAttributes[] pieceAttributes, out Transform[] pieceTransforms)
        {
            var found = new List<(RhinoObject, ObjectAttributes, Transform)>();
            Collect(this, Attributes, InstanceXform, explodeNestedInstances, found);
            pieces = found.Select(x => x.Item1).ToArray();
            pieceAttributes = found.Select(x => x.Item2).ToArray();
            pieceTransforms = found.Select(x => x.Item3).ToArray();
        }

        static void Collect(InstanceObject instance, ObjectAttributes parent, Transform xform, bool nested, List<(RhinoObject, ObjectAttributes, Transform)> found)
        {
            foreach (var obj in instance.InstanceDefinition.GetObjects())
            {
                var attributes = obj.Attributes;
                if (attributes.ColorSource == ObjectColorSource.ColorFromParent)
                {
                    attributes = attributes.Clone();
                    attributes.ColorSource = ObjectColorSource.ColorFromObject;
                    attributes.ObjectColor = parent.ColorSource == ObjectColorSource.ColorFromLayer ? instance.Document.Layers[parent.LayerIndex].Color : parent.ObjectColor;
                }
                if (nested && obj is InstanceObject inner) Collect(inner, attributes, xform * inner.InstanceXform, nested, found);
                else found.Add((obj, attributes, xform));
            }
        }
    }

    public class InstanceDefinition
    {
        internal readonly List<RhinoObject> Objects = new List<RhinoObject>();

        public Guid Id { get; } = Guid.NewGuid();

        public RhinoObject[] GetObjects() => Objects.ToArray();
    }

    public class ObjectAttributes
    {
        readonly Dictionary<string, string> userStrings = new Dictionary<string, string>();

        public int LayerIndex { get; set; }
        public int MaterialIndex { get; set; } = -1;
        public ObjectMaterialSource MaterialSource { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;

        /// <summary>
        /// This stub always stores the value and returns true, even for a null value, whereas Rhino
        /// removes the key when the value is null.
        /// </summary>
        public bool SetUserString(string key, string value)
        {
            userStrings[key] = value;
            return true;
        }

        public string GetUserString(string key) => userStrings.TryGetValue(key, out var value) ? value : null;

        internal ObjectAttributes Clone() => (ObjectAttributes)MemberwiseClone();
    }

    public class ObjectEnumeratorSettings
    {
        public bool HiddenObjects { get; set; }
        public bool SelectedObjectsFilter { get; set; }
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
    }

    public class Layer
    {
        internal RhinoDoc Document;
        internal int MaterialIndex = -1;
        bool persistentVisibility = true;

        public int Index { get; internal set; }
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; internal set; }
        public string FullPath { get; internal set; }
        public Guid ParentLayerId { get; internal set; }
        public bool IsVisible { get; set; } = true;
        /// <summary>
        /// This stub ties the sort order to the layer's index, whereas in Rhino the sort index is
        /// set separately and can differ from the index.
        /// </summary>
        public int SortIndex => Index;
        public Color Color { get; set; } = Color.Black;
        internal Material Material => MaterialIndex < 0 ? null : Document.Materials[MaterialIndex];
        public RenderMaterial RenderMaterial => Material?.RenderMaterial;

        public bool GetPersistentVisibility() => persistentVisibility;
        public void SetPersistentVisibility(bool persistentVisibility) => this.persistentVisibility = persistentVisibility;

        /// <summary>The layers right below this one, or null when there are none.</summary>
        public Layer[] GetChildren()
        {
            var children = Document.Layers.Where(x => x.ParentLayerId == Id).ToArray();
            return children.Length == 0 ? null : children;
        }
    }

    public class Material
    {
        internal Texture Bitmap;

        public Material() { RenderMaterial = new RenderMaterial(this); }

        public const double MaxShine = 255;
        public string Name { get; set; }
        public Color DiffuseColor { get; set; } = Color.White;
        public double Transparency { get; set; }
        public double Reflectivity { get; set; }
        public double Shine { get; set; }
        public RenderMaterial RenderMaterial { get; }

        public Texture GetTexture(TextureType which) => which == TextureType.Bitmap ? Bitmap : null;
    }

    public class Texture
    {
        internal double[] Repeat = { 1, 1 }, Offset = { 0, 0 };
        internal double Rotation;

        public string FileName { get; internal set; }
        internal string OriginalFileName;
        /// <summary>
        /// A fixed true in this stub, whereas Rhino's Enabled reflects whether the texture is
        /// turned on in the material.
        /// </summary>
        public bool Enabled => true;
        public int MappingChannelId => 1;
    }

    /// <summary>The stand-in has no texture mappings.</summary>
    public class TextureMapping { }
}

namespace Rhino.Render
{
    using Rhino.DocObjects;

    public class RenderMaterial
    {
        public enum StandardChildSlots { None, Diffuse }

        readonly Material material;
        RenderTexture diffuse;

        internal RenderMaterial(Material material) { this.material = material; }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name => material.Name;

        public bool GetTextureOnFromUsage(StandardChildSlots slot) => slot == StandardChildSlots.Diffuse && material.Bitmap != null;

        public RenderTexture GetTextureFromUsage(StandardChildSlots slot) =>
            GetTextureOnFromUsage(slot) ? diffuse ??= new RenderTexture(material.Bitmap) : null;

        /// <summary>
        /// tg is ignored here and the wrapped Material object itself is returned, whereas Rhino
        /// builds a simulated Material from the render material's content.
        /// </summary>
        public Material SimulatedMaterial(RenderTexture.TextureGeneration tg) => material;
    }

    public class RenderTexture
    {
        public enum TextureGeneration { Allow, Disallow, Skip }

        readonly Texture texture;

        internal RenderTexture(Texture texture) { this.texture = texture; }

        public Guid Id { get; } = Guid.NewGuid();
        public Vector3d GetRepeat() => new Vector3d(texture.Repeat[0], texture.Repeat[1], 1);
        public Vector3d GetOffset() => new Vector3d(texture.Offset[0], texture.Offset[1], 0);

        /// <summary>In degrees, about each axis.</summary>
        public Vector3d GetRotation() => new Vector3d(0, 0, texture.Rotation);

        public SimulatedTexture SimulatedTexture(TextureGeneration tg) => new SimulatedTexture(texture.FileName, texture.OriginalFileName);
    }

    public class SimulatedTexture
    {
        internal SimulatedTexture(string filename, string originalFilename)
        {
            Filename = filename;
            OriginalFilename = originalFilename;
        }

        public string Filename { get; }
        public string OriginalFilename { get; }
    }

    public class Sun
    {
        public bool Enabled { get; set; }
        public double Azimuth { get; set; }
        public double Altitude { get; set; }
        public double North { get; set; } = 90;
    }
}
