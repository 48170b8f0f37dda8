/*
 * Turns a list of wrapped Rhino objects into a glTF document through a Gltf.Net writer. CreateGltf
 * builds a Writer and runs two passes in a fixed order. First, every scene and the layer tree each
 * scene needs become glTF nodes. Then each object's geometry is written and hung as a mesh node
 * under its scene-layer node. Objects owned by an instance definition are held back, written once
 * per definition and placed by nodes carrying each instance's transform, while materials, colour
 * materials and textures are cached by key so repeated uses share one glTF index.
 */
using Gltf.Net;
using Gltf.Net.Extensions;
using Gltf.Net.Schema;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Bridavio.Publish.Rhino3d;
using Material = Gltf.Net.Schema.Material;

namespace Bridavio.Publish.Rhino3d.GltfExport
{
    class Writer
    {
        /// <summary>
        /// Input objects, including members of instance definitions; those members are grouped into
        /// instanceCache and skipped by the direct write.
        /// </summary>
        readonly List<IComparableRhinoObject> objects;
        /// <summary>
        /// Maps an instance definition id to the objects whose InstanceDefinitionOwnerId equals it.
        /// It is filled in WriteObjects before any object is written, so WriteInstance can find a
        /// definition's contents whatever order the list has.
        /// </summary>
        readonly Dictionary<Guid, List<IComparableRhinoObject>> instanceCache = new Dictionary<Guid, List<IComparableRhinoObject>>();
        readonly Settings settings;
        /// <summary>
        /// Export transform applied to every written geometry and used when converting instance
        /// translations.
        /// </summary>
        readonly Transform transform;

        // Layers in the GLTF are a tuple of (scene, obj.LayerIndex).
        // This allows different objects to be attached to the same layers across different scenes.
        // This structure holds the resulting node index.
        readonly Dictionary<SceneLayer, int> gltfLayerIndices = new Dictionary<SceneLayer, int>();

        /// <summary>
        /// Per definition id, the glTF mesh indices and layers already written, so a definition
        /// used by many instances has its geometry written only once.
        /// </summary>
        readonly Dictionary<Guid, List<GltfInstanceReference>> instanceGeometry = new Dictionary<Guid, List<GltfInstanceReference>>();

        /// <summary>
        /// Caches unlit colour materials by colour; polylines and point clouds use these.
        /// </summary>
        readonly Dictionary<Color, int> materialColorMap = new Dictionary<Color, int>();
        /// <summary>
        /// Caches written glTF materials by render material id.
        /// </summary>
        readonly Dictionary<Guid, MaterialData> materialMap = new Dictionary<Guid, MaterialData>();
        /// <summary>
        /// Caches textures by render texture id, including ones whose image failed to encode
        /// (GltfIndex -1), so a failed encode is not retried.
        /// </summary>
        readonly Dictionary<Guid, TextureData> textureMap = new Dictionary<Guid, TextureData>();
        readonly Gltf.Net.Writer writer;
        readonly List<string> scenes;
        readonly RhinoDoc doc;
        /// <summary>
        /// Index of the shared fallback material for objects without a render material; null until
        /// first needed.
        /// </summary>
        int? defaultMaterialIndex;

        /// <summary>
        /// Each call builds a fresh Writer, so no cache carries over between exports.
        /// </summary>
        internal static Gltf.Net.Writer CreateGltf(RhinoDoc doc, List<IComparableRhinoObject> objs, List<string> scenes, Settings settings, Transform transform)
        {
            return new Writer(doc, objs, scenes, settings, transform).Process();
        }

        private Writer(RhinoDoc doc, List<IComparableRhinoObject> objects, List<string> scenes, Settings settings, Transform transform)
        {
            this.objects = objects;
            this.scenes = scenes;
            this.settings = settings;
            this.transform = transform;
            this.doc = doc;
            var platform = "win";
            // The generator string records the plugin and Rhino versions; the platform part is
            // fixed to "win".
            var generator = $"Bridavio/{BridavioForRhino.Instance.Version}/Rhino/{RhinoApp.ExeVersion}.{RhinoApp.ExeServiceRelease}/{platform}";
            this.writer = new Gltf.Net.Writer(generator);
        }

        private Gltf.Net.Writer Process()
        {
            // Must run first: WriteObjects looks up layer nodes in gltfLayerIndices and throws if
            // a scene-layer pair was not created here.
            WriteSceneAndLayers();
            WriteObjects();
            return writer;
        }

        private void WriteSceneAndLayers()
        {
            // Scene name to glTF scene index. Every scene named by an object must be in the scenes
            // list, or the lookup when adding layer nodes throws.
            var gltfScenes = new Dictionary<string, int>();
            foreach (var sc in scenes)
            {
                gltfScenes[sc] = writer.AddScene(sc);
            }

            // For each scene, the layer indices used by its objects; for instance references these
            // are the layers of the definition's objects rather than the reference's own layer.
            var sceneLayers = new Dictionary<string, HashSet<int>>();

            foreach (var obj in objects)
            {
                foreach (var scene in obj.Scenes)
                {
                    if (!sceneLayers.TryGetValue(scene, out var sceneObjects))
                    {
                        sceneObjects = new HashSet<int>();
                        sceneLayers.Add(scene, sceneObjects);
                    }

                    foreach (var layerIndex in GetLayerIndices(obj))
                    {
                        sceneObjects.Add(layerIndex);
                    }
                }
            }

            // Structure layers in glTF to match Rhino
            foreach (var sceneAndLayers in sceneLayers)
            {
                // Collects each used layer plus all its ancestors, walking ParentLayerId up to
                // Guid.Empty, so the full path down to every used layer exists as nodes. For
                // example, layer C under B under A adds C, B and A even if only C holds objects.
                var layerSet = new HashSet<Layer>();
                foreach (var layerIndex in sceneAndLayers.Value)
                {
                    var lay = doc.Layers[layerIndex];
                    layerSet.Add(lay);
                    var parentLayerId = lay.ParentLayerId;
                    while (parentLayerId != Guid.Empty)
                    {
                        var parentLayer = doc.Layers.FindId(parentLayerId);
                        layerSet.Add(parentLayer);
                        parentLayerId = parentLayer.ParentLayerId;
                    }
                }

                // Sorting by SortIndex relies on each parent coming before its children, because a
                // child looks up its parent's node index, which must already be in
                // gltfLayerIndices.
                foreach (var lay in layerSet.OrderBy(x => x.SortIndex))
                {
                    // Top-level layers become root nodes of the scene; the others become children
                    // of their parent layer's node in the same scene.
                    if (lay.ParentLayerId == Guid.Empty)
                    {
                        gltfLayerIndices[new SceneLayer(sceneAndLayers.Key, lay.Index)] = writer.AddNodeToScene(gltfScenes[sceneAndLayers.Key], lay.Name);
                    }
                    else
                    {
                        var parent = doc.Layers.FindId(lay.ParentLayerId);
                        var parentIndex = gltfLayerIndices[new SceneLayer(sceneAndLayers.Key, parent.Index)];
                        gltfLayerIndices[new SceneLayer(sceneAndLayers.Key, lay.Index)] = writer.AddNodeChild(parentIndex, lay.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Yields the layers an object needs nodes for. An instance reference yields the layer of
        /// each object directly in its definition, because WriteInstance attaches the definition's
        /// meshes under those layers rather than the reference's own.
        /// </summary>
        private IEnumerable<int> GetLayerIndices(IComparableRhinoObject obj)
        {
            if (obj is ComparableInstanceReference instanceObj)
            {
                var instDef = instanceObj.InstanceObject.InstanceDefinition;
                foreach (var rhObj in instDef.GetObjects())
                {
                    yield return rhObj.Attributes.LayerIndex;
                }
            }
            else
            {
                yield return obj.LayerIndex;
            }
        }

        private void WriteObjects()
        {
            // Find instance definitions
            foreach (var obj in objects)
            {
                // Group definition members first so the second pass can reach any definition's
                // contents regardless of list order.
                if (obj.InstanceDefinitionOwnerId.HasValue)
                {
                    if (!instanceCache.TryGetValue(obj.InstanceDefinitionOwnerId.Value, out var instDefObjects))
                    {
                        instDefObjects = new List<IComparableRhinoObject>();
                        instanceCache[obj.InstanceDefinitionOwnerId.Value] = instDefObjects;
                    }
                    instDefObjects.Add(obj);
                }
            }
            foreach (var obj in objects)
            {
                WriteObject(obj);
            }
        }

        /// <summary>
        /// Writes one top-level object. Definition members return at once because they are only
        /// written through an instance that uses them.
        /// </summary>
        private void WriteObject(IComparableRhinoObject obj)
        {
            if (obj.InstanceDefinitionOwnerId.HasValue)
            {
                return;
            }

            if (obj is ComparableInstanceReference instance)
            {
                // A top-level instance starts with the identity as its compound transform; nested
                // instances get their parents' product in WriteInstance.
                WriteInstance(instance, Transform.Identity);
                return;
            }

            var gltfGeometryIndex = WriteGeometry(obj);

            // The same glTF mesh is shared by one node per scene the object belongs to, each under
            // that scene's node for the object's layer.
            foreach (var scene in obj.Scenes)
            {
                var gltfLayer = gltfLayerIndices[new SceneLayer(scene, obj.LayerIndex)];
                writer.AddMeshNode(gltfLayer, gltfGeometryIndex);
            }
        }

        /// <summary>
        /// Dispatches on the wrapper type and returns the glTF mesh index; any other type, instance
        /// references included, throws ArgumentException.
        /// </summary>
        private int WriteGeometry(IComparableRhinoObject obj)
        {
            switch (obj)
            {
                case ComparablePolyline pl:
                    return WritePolyline(pl);
                case ComparablePointCloud pc:
                    return WritePointCloud(pc);
                case ComparableMesh m:
                    return WriteMesh(m);
                default:
                    throw new ArgumentException("Can not write object of type " + obj.GetType());
            }
        }

        /// <summary>
        /// All polylines of the object go into one line mesh with one colour material; each
        /// polyline is moved by the export transform before its vertices are read.
        /// </summary>
        private int WritePolyline(ComparablePolyline polyline)
        {
            var geometry = polyline.Geometry.ToList();
            foreach (var polyline2 in geometry)
            {
                polyline2.Transform(transform);
            }

            var gltfMaterialIndex = WriteMaterial(polyline.Color);

            var indices = new List<int>();
            var vertices = new List<float>();

            foreach (var poly in geometry)
            {
                // Offset of this polyline's first point in the combined buffer, which holds three
                // floats per point.
                var firstVertex = vertices.Count / 3;
                var v = Conversion.GetVertices(poly);
                vertices.AddRange(v);
                // One segment per consecutive point pair. For example, a 3-point polyline gives 9
                // floats, so (9 - 3) / 3 = 2 segments with indices (f, f+1) and (f+1, f+2), where
                // f is the offset above.
                for (var j = 0; j < (v.Length - 3) / 3; j++)
                {
                    indices.Add(firstVertex + j);
                    indices.Add(firstVertex + j + 1);
                }
            }

            return writer.AddLinesMesh(vertices.ToArray(), indices.ToArray(), gltfMaterialIndex);
        }

        /// <summary>
        /// Writes a triangle mesh, plain or Draco compressed, with normals, vertex colours and
        /// texture coordinates each included depending on settings.
        /// </summary>
        private int WriteMesh(ComparableMesh mesh)
        {
            var geo = mesh.Geometry;
            geo.Transform(transform);

            // Texture coordinates are written only when the material actually got a texture, which
            // this call reports through HasTexture.
            var materialData = WriteMaterial(mesh.RenderMaterial);

            // A negative DracoCompression turns compression off; meshes with fewer than
            // MinVerticesForDraco vertices are also written uncompressed.
            if (settings.DracoCompression < 0 ||
                geo.Vertices.Count < settings.MinVerticesForDraco)
            {
                return writer.AddMesh(
                    indices: Conversion.GetIndices(geo),
                    vertices: Conversion.GetVertices(geo),
                    materialIndex: materialData.GltfIndex,
                    normals: settings.Normals ? Conversion.GetNormals(geo) : null,
                    colors: settings.VertexColors ? Conversion.GetVertexColors(geo) : null,
                    uvs: settings.TextureCoordinates && materialData.HasTexture ? Conversion.GetTextureCoordinates(geo) : null);
            }

            // A higher compression level means fewer quantization bits for positions and normals;
            // for example, DracoCompression 3 gives 10 - 3 = 7 bits.
            var quantization = 10 - settings.DracoCompression;
            return writer.AddDracoMesh(
                indices: Conversion.GetIndices(geo),
                vertices: Conversion.GetVertices(geo),
                materialIndex: materialData.GltfIndex,
                normals: settings.Normals ? Conversion.GetNormals(geo) : null,
                colors: settings.VertexColors ? Conversion.GetVertexColors(geo) : null,
                uvs: settings.TextureCoordinates && materialData.HasTexture ? Conversion.GetTextureCoordinates(geo) : null,
                vertQuant: quantization,
                normQuant: quantization,
                colorQuant: 14, // Just always use 14, gives best compression.
                coordQuant: 10, // Fewer than 10 bits will give a visible location error for non-normalized MAX coords (4096x4096).
                texQuant: (!settings.TextureCoordinates || settings.MaxImageDimension <= 1024) ? 10 : 16, // Similar to above, but for texcoords
                edgeQuant: 8, // Just always use 8, gives best compression.
                triangleQuant: 12); // Just always use 12, gives best compression.
        }

        /// <summary>
        /// Point clouds use a white unlit material and carry their own vertex colours. The Draco
        /// choice follows the same rules as meshes, using the point count.
        /// </summary>
        private int WritePointCloud(ComparablePointCloud pc)
        {
            var geo = pc.Geometry;
            geo.Transform(transform);

            var material = WriteMaterial(Color.White);

            if (settings.DracoCompression < 0 ||
                geo.Count < settings.MinVerticesForDraco)
            {
                return writer.AddPointCloudMesh(
                    vertices: Conversion.GetVertices(geo),
                    materialIndex: material,
                    colors: Conversion.GetVertexColors(geo));
            }

            // Same level-to-bits rule as for meshes; the remaining arguments are passed
            // positionally in the writer's parameter order.
            var quantization = 10 - settings.DracoCompression;
            return writer.AddDracoPointCloud(
                Conversion.GetVertices(geo),
                material,
                null,
                null,
                Conversion.GetVertexColors(geo),
                quantization,
                quantization,
                14,
                10,
                12,
                8,
                12);
        }

        /// <summary>
        /// Places one instance. The definition's geometry is written once and reused, and a node
        /// with this instance's translation, rotation and scale is added for each definition mesh
        /// in each scene. compound is the product of the enclosing instance transforms, the
        /// identity at top level.
        /// </summary>
        private void WriteInstance(ComparableInstanceReference instance, Transform compound)
        {
            // The parent transform is multiplied on the left, so the instance's own transform acts
            // first in the definition's space and the parent's acts after it.
            var transform = compound == Transform.Identity ?
                instance.InstanceTransform :
                compound * instance.InstanceTransform;
            // Only transforms that IsTRS accepts can become glTF translation, rotation and scale;
            // for any other, this instance and everything nested in it is not written.
            if (!Conversion.IsTRS(transform)) { return; }

            // A definition with no members in the object list has no cache entry, so nothing is
            // written for such an instance.
            if (instanceCache.TryGetValue(instance.DefinitionId, out var cachedInstanceDefinitionGeometry))
            {
                if (!instanceGeometry.TryGetValue(instance.DefinitionId, out var finalInstanceMeshes))
                {
                    // Write the instance definition geometry to the file once
                    finalInstanceMeshes = new List<GltfInstanceReference>();
                    instanceGeometry.Add(instance.DefinitionId, finalInstanceMeshes);
                    foreach (var obj in cachedInstanceDefinitionGeometry)
                    {
                        // Nested instance references have no geometry of their own; the recursion
                        // below handles them.
                        if (!(obj is ComparableInstanceReference))
                        {
                            finalInstanceMeshes.Add(new GltfInstanceReference
                            {
                                GltfGeometryIndex = WriteGeometry(obj),
                                LayerIndex = obj.LayerIndex
                            });
                        }
                    }
                }

                foreach (var gltfInstanceReference in finalInstanceMeshes)
                {
                    foreach (var scene in instance.Scenes)
                    {
                        // The node goes under the layer of the definition member, not the
                        // instance, which is why GetLayerIndices registers those layers.
                        var gltfLayer = gltfLayerIndices[new SceneLayer(scene, gltfInstanceReference.LayerIndex)];
                        // The rotation is found by moving the world XY plane with the transform
                        // and taking the quaternion from the original plane to the moved one.
                        var plane = Plane.WorldXY;
                        plane.Transform(transform);
                        var rotation = Quaternion.Rotation(Plane.WorldXY, plane);

                        // Create the node with the transform
                        var pos = Conversion.GetPosition(transform);
                        var scale = Conversion.GetScale(transform, true);
                        // Components equal to the glTF defaults (origin position, scalar rotation,
                        // unit scale) are left null. The translation is converted with the export
                        // transform field, not the local transform that shadows it.
                        writer.AddNodeChild(gltfLayer, new Node
                        {
                            Mesh = gltfInstanceReference.GltfGeometryIndex,
                            Translation = pos == Point3d.Origin ? null : Conversion.ToVec3(pos, this.transform),
                            Rotation = rotation.IsScalar ? null : Conversion.ToVec4(rotation),
                            Scale = scale.X == 1.0 && scale.Y == 1.0 && scale.Z == 1.0 ? null : new Vec3((float)scale.X, (float)scale.Y, (float)scale.Z)
                        });
                    }
                }

                // Handle any nested instances.
                foreach (var otherInstance in cachedInstanceDefinitionGeometry.OfType<ComparableInstanceReference>())
                {
                    // Nested instances get this instance's full transform as their compound, so
                    // their placement stacks with every enclosing instance.
                    WriteInstance(otherInstance, transform);
                }
            }
        }

        /// <summary>
        /// Returns one unlit material per distinct colour; KHR_materials_unlit makes viewers show
        /// the flat colour without lighting.
        /// </summary>
        private int WriteMaterial(Color color)
        {
            if (materialColorMap.TryGetValue(color, out int materialIndex))
            {
                return materialIndex;
            }

            var material = new Material
            {
                PBRMetallicRoughness = new Material.MaterialPBRMetallicRoughness
                {
                    BaseColorFactor = Conversion.ToVec4(color, 1f),
                },
                Extensions = new Dictionary<string, Unknown>
                {
                    {
                        "KHR_materials_unlit",
                        Unknown.FromObject(new KHR_materials_unlit())
                    }
                }
            };
            writer.AddExtensionUsed("KHR_materials_unlit");

            materialIndex = writer.AddMaterial(material);
            materialColorMap[color] = materialIndex;
            return materialIndex;
        }

        /// <summary>
        /// Converts a render material to a PBR glTF material, adding the diffuse texture when it is
        /// on and encodes. The result is cached by material id so shared materials are written
        /// once.
        /// </summary>
        private MaterialData WriteMaterial(RenderMaterial renderMat)
        {
            // Objects without a render material share one default material, written the first time
            // it is needed.
            if (renderMat == null)
            {
                // We cache the default material since it will often be the same
                if (!defaultMaterialIndex.HasValue)
                {
                    defaultMaterialIndex = writer.AddMaterial(Conversion.DefaultMaterial);
                }
                return new MaterialData
                {
                    GltfIndex = defaultMaterialIndex.Value,
                    HasTexture = false
                };
            }

            if (materialMap.TryGetValue(renderMat.Id, out var matData))
            {
                return matData;
            }

            var pbrMat = Conversion.GetPBRMaterial(renderMat);
            var gltfMat = new Material()
            {
                DoubleSided = true,
                Name = renderMat.Name,
                PBRMetallicRoughness = pbrMat
            };
            // An alpha below 1 in the base colour switches the material to blending so the
            // transparency shows.
            if (pbrMat.BaseColorFactor.w < 1f)
            {
                gltfMat.AlphaMode = Material.MaterialAlphaMode.BLEND;
            }

            bool hasTexture = false;
            // Only the diffuse slot is exported, and only when its texture is switched on.
            if (renderMat.GetTextureOnFromUsage(RenderMaterial.StandardChildSlots.Diffuse))
            {
                var tex = renderMat.GetTextureFromUsage(RenderMaterial.StandardChildSlots.Diffuse);
                if (!textureMap.TryGetValue(tex.Id, out var textureData))
                {
                    var simTex = tex.SimulatedTexture(RenderTexture.TextureGeneration.Disallow);
                    // textureData is a default struct here because the lookup failed, so only
                    // GltfIndex needs setting and HasTransparency stays false.
                    textureData.GltfIndex = -1; // no image: the material keeps its colour
                    // Encoding uses the maximum size, power-of-two and JPEG quality settings and
                    // reports which format it produced.
                    if (Conversion.EncodeImage(simTex.Filename, settings.MaxImageDimension, settings.ForcePowerOfTwoImages, out var format, out var data, settings.JpgQuality))
                    {
                        var mime = (format == Conversion.TextureFormat.Png) ? Gltf.Net.Schema.Image.ImageMimeType.PNG : Gltf.Net.Schema.Image.ImageMimeType.JPEG;
                        var imageIndex = writer.AddImage(data, mime, simTex.OriginalFilename);

                        // PNG output counts as possibly transparent, which later turns on
                        // blending; JPEG output never does.
                        textureData = new TextureData
                        {
                            GltfIndex = writer.AddTexture(imageIndex),
                            HasTransparency = format == Conversion.TextureFormat.Png
                        };
                    }
                    // The result is cached even on failure, so other materials using the same
                    // texture skip it without another encode.
                    textureMap.Add(tex.Id, textureData);
                }

                // A negative index means no image was written; the material then keeps its plain
                // colour and hasTexture stays false.
                if (textureData.GltfIndex >= 0)
                {
                    if (textureData.HasTransparency)
                    {
                        gltfMat.AlphaMode = Material.MaterialAlphaMode.BLEND;
                    }

                    Dictionary<string, Unknown> extensions = null;
                    // A texture transform is attached only when GetTextureTransform returns one,
                    // and the extension is then declared as used.
                    var transform = Conversion.GetTextureTransform(tex);
                    if (transform != null)
                    {
                        writer.AddExtensionUsed("KHR_texture_transform");
                        extensions = new Dictionary<string, Unknown>() { { "KHR_texture_transform", Unknown.FromObject(transform) } };
                    }

                    pbrMat.BaseColorTexture = new Material.TextureInfo() { Index = textureData.GltfIndex, Extensions = extensions };
                    // If we're using a texture, the base has to be white to produce correct results
                    pbrMat.BaseColorFactor = new Vec4(1f, 1f, 1f, pbrMat.BaseColorFactor.w);
                    hasTexture = true;
                }
            }

            var materialIndex = writer.AddMaterial(gltfMat);
            matData = new MaterialData()
            {
                GltfIndex = materialIndex,
                HasTexture = hasTexture
            };
            // Cached after adding, so later objects with this material reuse both the index and
            // the texture flag.
            materialMap.Add(renderMat.Id, matData);

            return matData;
        }

        // Key for a layer within a scene
        private struct SceneLayer
        {
            /// <summary>
            /// As a struct with no custom equality, the key compares by scene name and layer index,
            /// so equal pairs find the same dictionary entry.
            /// </summary>
            public readonly string SceneName;
            public readonly int LayerIndex;
            public SceneLayer(string scene, int layerIndex)
            {
                SceneName = scene;
                LayerIndex = layerIndex;
            }
        }

        /// <summary>
        /// One mesh written for a definition member, plus the layer its instance nodes go under.
        /// </summary>
        private struct GltfInstanceReference
        {
            public int LayerIndex;
            public int GltfGeometryIndex;
        }

        /// <summary>
        /// Material lookup result: the glTF index and whether texture coordinates are worth
        /// writing.
        /// </summary>
        private struct MaterialData
        {
            public bool HasTexture;
            public int GltfIndex;
        }

        /// <summary>
        /// Cached texture result; a GltfIndex of -1 means the image could not be encoded.
        /// </summary>
        private struct TextureData
        {
            public bool HasTransparency;
            public int GltfIndex;
        }
    }
}
