// Stand-in for Rhino: reads the stand-in's model file (JSON, in place of a .3dm; see README) into a document.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino
{
    internal static class ModelFile
    {
        class Model
        {
            public string Name;
            public UnitSystem Units = UnitSystem.Millimeters;
            public SunData Sun;
            public List<MaterialData> Materials = new List<MaterialData>();
            public List<LayerData> Layers = new List<LayerData>();
            public List<BlockData> Blocks = new List<BlockData>();
            public List<ObjectData> Objects = new List<ObjectData>();
            public List<LayerStateData> LayerStates = new List<LayerStateData>();
        }

        class SunData { public bool Enabled; public double Azimuth, Altitude, North = 90; }
        class MaterialData { public string Name, Texture; public int[] Color = { 255, 255, 255 }; public double Transparency, Reflectivity, Shine, Rotation; public double[] Repeat = { 1, 1 }, Offset = { 0, 0 }; }
        class LayerData { public string Name, Parent; public bool Visible = true; public int[] Color; public int Material = -1; }
        class BlockData { public string Name; public List<ObjectData> Objects = new List<ObjectData>(); }
        class LayerStateData { public string Name; public List<string> Visible = new List<string>(); }

        class ObjectData
        {
            public string Type, Layer, Text, Name;
            public int[] Color;
            public int? Material;
            public bool Selected, Hidden, ColorFromParent;
            public double? Height;
            public Dictionary<string, string> UserStrings = new Dictionary<string, string>();
            public double[][] Vertices, Normals, Uvs, Points;
            public int[][] Faces, Colors;
            public double[] Transform;
        }

        internal static RhinoDoc Read(string path)
        {
            var model = JsonConvert.DeserializeObject<Model>(File.ReadAllText(path));
            var doc = new RhinoDoc { Name = model.Name, ModelUnitSystem = model.Units };
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));

            if (model.Sun != null)
            {
                var sun = doc.Lights.Sun;
                (sun.Enabled, sun.Azimuth, sun.Altitude, sun.North) = (model.Sun.Enabled, model.Sun.Azimuth, model.Sun.Altitude, model.Sun.North);
            }

            foreach (var m in model.Materials)
            {
                doc.Materials.Items.Add(new Material
                {
                    Name = m.Name, DiffuseColor = ToColor(m.Color), Transparency = m.Transparency, Reflectivity = m.Reflectivity, Shine = m.Shine,
                    Bitmap = m.Texture == null ? null : new Texture { FileName = Path.Combine(folder, m.Texture), OriginalFileName = m.Texture, Repeat = m.Repeat, Offset = m.Offset, Rotation = m.Rotation }
                });
            }

            if (model.Layers.Count == 0) model.Layers.Add(new LayerData { Name = "Default" });
            foreach (var l in model.Layers)
            {
                var parent = l.Parent == null ? null : doc.Layers.Items.Single(x => x.FullPath == l.Parent);
                doc.Layers.Items.Add(new Layer
                {
                    Document = doc, Index = doc.Layers.Items.Count, Name = l.Name, FullPath = parent == null ? l.Name : parent.FullPath + "::" + l.Name,
                    ParentLayerId = parent?.Id ?? Guid.Empty, IsVisible = l.Visible, Color = ToColor(l.Color), MaterialIndex = l.Material
                });
                doc.Layers.Items.Last().SetPersistentVisibility(l.Visible);
            }

            var blocks = new Dictionary<string, InstanceDefinition>();
            foreach (var b in model.Blocks)
            {
                blocks[b.Name] = new InstanceDefinition();
                blocks[b.Name].Objects.AddRange(b.Objects.Select(o => ToObject(o, doc, blocks)));
            }
            doc.Objects.Items.AddRange(model.Objects.Select(o => ToObject(o, doc, blocks)));

            foreach (var s in model.LayerStates)
            {
                var current = doc.Layers.Select(x => x.IsVisible).ToList();
                foreach (var layer in doc.Layers) layer.IsVisible = s.Visible.Contains(layer.FullPath);
                doc.NamedLayerStates.Save(s.Name);
                foreach (var layer in doc.Layers) layer.IsVisible = current[layer.Index];
            }
            return doc;
        }

        static Color ToColor(int[] c) => c == null ? Color.Black : Color.FromArgb(c[0], c[1], c[2]);

        static Point3d ToPoint(double[] p) => new Point3d(p[0], p[1], p.Length > 2 ? p[2] : 0);

        static RhinoObject ToObject(ObjectData o, RhinoDoc doc, Dictionary<string, InstanceDefinition> blocks)
        {
            RhinoObject obj;
            var points = o.Points?.Select(ToPoint).ToArray();
            switch (o.Type)
            {
                case "mesh": obj = new MeshObject { geometry = ToMesh(o), objectType = ObjectType.Mesh }; break;
                case "brep": obj = new BrepObject { geometry = new Brep { RenderMesh = ToMesh(o) }, objectType = ObjectType.Brep }; break;
                case "surface": obj = new SurfaceObject { geometry = new Surface { RenderMesh = ToMesh(o) }, objectType = ObjectType.Surface }; break;
                // The geometry is a Surface here, whereas Rhino gives an ExtrusionObject an
                // Extrusion.
                case "extrusion": obj = new ExtrusionObject { geometry = new Surface { RenderMesh = ToMesh(o) }, objectType = ObjectType.Extrusion }; break;
                case "subd": obj = new SubDObject { geometry = new SubD { RenderMesh = ToMesh(o) }, objectType = ObjectType.SubD }; break;
                case "curve": obj = new CurveObject { geometry = new PolylineCurve(points), objectType = ObjectType.Curve }; break;
                case "point": obj = new PointObject { geometry = new Geometry.Point(points[0]), objectType = ObjectType.Point }; break;
                case "pointcloud": obj = new PointCloudObject { geometry = new PointCloud(points, o.Colors?.Select(ToColor)), objectType = ObjectType.PointSet }; break;
                case "dot": obj = new TextDotObject { geometry = new TextDot(o.Text, points[0]), objectType = ObjectType.TextDot }; break;
                case "text": obj = Annotation(new TextEntity { PlainText = o.Text, Plane = new Plane(points[0], new Vector3d(1, 0, 0), new Vector3d(0, 1, 0)), TextHeight = o.Height ?? 1 }); break;
                case "leader": obj = Annotation(new Leader { PlainText = o.Text, Points2D = points.Select(p => new Point2d(p.X, p.Y)).ToArray() }); break;
                case "linear": obj = Annotation(new LinearDimension { PlainText = o.Text, Points = points }); break;
                case "angular": obj = Annotation(new AngularDimension { PlainText = o.Text, Points = points }); break;
                case "radial": obj = Annotation(new RadialDimension { PlainText = o.Text, Points = points }); break;
                case "ordinate": obj = Annotation(new OrdinateDimension { PlainText = o.Text, Points = points }); break;
                case "block":
                    obj = new InstanceObject { InstanceDefinition = blocks[o.Name], InstanceXform = o.Transform == null ? Transform.Identity : Transform.FromArray(o.Transform), objectType = ObjectType.InstanceReference };
                    break;
                default: throw new InvalidDataException("Unknown object type: " + o.Type);
            }

            obj.Document = doc;
            obj.selected = o.Selected;
            obj.hidden = o.Hidden;
            var attributes = obj.Attributes;
            attributes.LayerIndex = o.Layer == null ? 0 : doc.Layers.FindByFullPath(o.Layer, -1);
            if (attributes.LayerIndex < 0) throw new InvalidDataException("Unknown layer: " + o.Layer);
            if (o.Color != null) (attributes.ColorSource, attributes.ObjectColor) = (ObjectColorSource.ColorFromObject, ToColor(o.Color));
            if (o.ColorFromParent) attributes.ColorSource = ObjectColorSource.ColorFromParent;
            if (o.Material != null) (attributes.MaterialSource, attributes.MaterialIndex) = (ObjectMaterialSource.MaterialFromObject, o.Material.Value);
            foreach (var kv in o.UserStrings) attributes.SetUserString(kv.Key, kv.Value);
            return obj;
        }

        static RhinoObject Annotation(AnnotationBase annotation) => new AnnotationObjectBase { geometry = annotation, objectType = ObjectType.Annotation };

        static Mesh ToMesh(ObjectData o)
        {
            var mesh = new Mesh();
            mesh.Vertices.AddRange(o.Vertices.Select(v => new Point3f((float)v[0], (float)v[1], (float)v[2])));
            mesh.Faces.AddRange(o.Faces.Select(f => new MeshFace(f[0], f[1], f[2], f.Length > 3 ? f[3] : f[2])));
            mesh.Normals.AddRange((o.Normals ?? new double[0][]).Select(n => new Vector3f((float)n[0], (float)n[1], (float)n[2])));
            mesh.VertexColors.AddRange((o.Colors ?? new int[0][]).Select(ToColor));
            mesh.TextureCoordinates.AddRange((o.Uvs ?? new double[0][]).Select(t => new Point2f((float)t[0], (float)t[1])));
            return mesh;
        }
    }
}
