/*
 * Collects scenes, nodes, meshes, materials, textures and images in index-addressed lists, and
 * appends every vertex, index and image payload to one in-memory binary buffer. Each Add method
 * returns the new item's position in its list, and later calls pass that index back in as a
 * reference: a scene, a parent node, a mesh or an image. Mesh data flows from AddPrimitive to
 * AddAccessor to AddView, so each attribute becomes an accessor over its own 4-byte aligned buffer
 * view. ToJson embeds the buffer as a base64 data URI, while ToBinary packs the JSON and the
 * buffer into GLB chunks. Both read the current state, so everything must be added before either
 * is called.
 */
using Gltf.Net.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Gltf.Net
{
    // Builds a glTF 2.0 asset with a single binary buffer; written as .gltf (embedded buffer) or .glb.
    public class Writer
    {
        /// <summary>
        /// These are glTF enum codes: the first two are accessor component types and the last two
        /// are buffer-view targets for vertex and index data.
        /// </summary>
        const int FloatType = 5126, UIntType = 5125, ArrayBuffer = 34962, ElementArrayBuffer = 34963;

        /// <summary>
        /// Because nulls are omitted, NullIfEmpty and null Buffers, Indices or Target values drop
        /// those keys entirely instead of writing empty arrays or nulls. Camel case turns names
        /// such as BufferViews into glTF keys such as bufferViews.
        /// </summary>
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() }
        };

        readonly string generator;
        readonly List<string> extensionsUsed = new List<string>();
        readonly List<GltfScene> scenes = new List<GltfScene>();
        readonly List<Node> nodes = new List<Node>();
        readonly List<GltfMesh> meshes = new List<GltfMesh>();
        readonly List<Material> materials = new List<Material>();
        readonly List<GltfTexture> textures = new List<GltfTexture>();
        readonly List<Image> images = new List<Image>();
        readonly List<GltfAccessor> accessors = new List<GltfAccessor>();
        readonly List<GltfBufferView> bufferViews = new List<GltfBufferView>();
        /// <summary>
        /// This is the single buffer that every buffer view points into. GetBuffer may return an
        /// array longer than Length, so readers copy only the first Length bytes.
        /// </summary>
        readonly MemoryStream bin = new MemoryStream();

        public Writer(string generator)
        {
            this.generator = generator;
        }

        public int AddScene(string name) => Add(scenes, new GltfScene { Name = name });

        /// <summary>
        /// The scene index must already exist. The node is created first, and then its index is
        /// appended to that scene's root list, which is made on first use.
        /// </summary>
        public int AddNodeToScene(int scene, string name)
        {
            var index = Add(nodes, new Node { Name = name });
            (scenes[scene].Nodes ??= new List<int>()).Add(index);
            return index;
        }

        public int AddNodeChild(int parent, string name) => AddNodeChild(parent, new Node { Name = name });

        /// <summary>
        /// The parent must already exist. The child index goes into the parent's Children list,
        /// which is created on first use.
        /// </summary>
        public int AddNodeChild(int parent, Node node)
        {
            var index = Add(nodes, node);
            (nodes[parent].Children ??= new List<int>()).Add(index);
            return index;
        }

        public int AddMeshNode(int parent, int mesh) => AddNodeChild(parent, new Node { Mesh = mesh });

        /// <summary>
        /// Mode 4 is glTF TRIANGLES, 1 is LINES and 0 is POINTS. Point clouds pass null indices, so
        /// their primitive has no index accessor and draws every vertex in order.
        /// </summary>
        public int AddMesh(int[] indices, float[] vertices, int materialIndex, float[] normals, float[] colors, float[] uvs) =>
            AddPrimitive(4, indices, vertices, materialIndex, normals, colors, uvs);

        public int AddLinesMesh(float[] vertices, int[] indices, int materialIndex) =>
            AddPrimitive(1, indices, vertices, materialIndex, null, null, null);

        public int AddPointCloudMesh(float[] vertices, int materialIndex, float[] colors) =>
            AddPrimitive(0, null, vertices, materialIndex, null, colors, null);

        // Draco stand-in: no Draco encoder exists for .NET here, so these write the same uncompressed
        // primitives as AddMesh / AddPointCloudMesh and ignore the quantization settings.
        public int AddDracoMesh(int[] indices, float[] vertices, int materialIndex, float[] normals, float[] colors, float[] uvs,
            int vertQuant, int normQuant, int colorQuant, int coordQuant, int texQuant, int edgeQuant, int triangleQuant) =>
            AddPrimitive(4, indices, vertices, materialIndex, normals, colors, uvs);

        /// <summary>
        /// Unlike AddPointCloudMesh, this writes normals and uvs as attributes when they are given.
        /// </summary>
        public int AddDracoPointCloud(float[] vertices, int materialIndex, float[] normals, float[] uvs, float[] colors,
            int vertQuant, int normQuant, int colorQuant, int coordQuant, int texQuant, int edgeQuant, int triangleQuant) =>
            AddPrimitive(0, null, vertices, materialIndex, normals, colors, uvs);

        /// <summary>
        /// Duplicates are skipped by exact, case-sensitive string match.
        /// </summary>
        public void AddExtensionUsed(string name)
        {
            if (!extensionsUsed.Contains(name))
            {
                extensionsUsed.Add(name);
            }
        }

        public int AddMaterial(Material material) => Add(materials, material);

        /// <summary>
        /// The image bytes become a buffer view with no target. Any mime type other than PNG is
        /// written as image/jpeg.
        /// </summary>
        public int AddImage(byte[] data, Image.ImageMimeType mimeType, string name) => Add(images, new Image
        {
            Name = name,
            BufferView = AddView(data, null),
            MimeType = mimeType == Image.ImageMimeType.PNG ? "image/png" : "image/jpeg"
        });

        public int AddTexture(int image) => Add(textures, new GltfTexture { Source = image });

        public string ToJson(bool pretty)
        {
            // GetBuffer avoids a copy, and the count limits the encoding to the bytes actually
            // written.
            var uri = "data:application/octet-stream;base64," + Convert.ToBase64String(bin.GetBuffer(), 0, (int)bin.Length);
            return Json(uri, pretty ? Formatting.Indented : Formatting.None);
        }

        public byte[] ToBinary()
        {
            // No URI is passed, because in GLB the first buffer refers to the BIN chunk.
            var json = Json(null, Formatting.None);
            // The JSON chunk must end on a 4-byte boundary and is padded with spaces. The pad is
            // counted in UTF-8 bytes, not chars, so 101 bytes get 3 spaces.
            json += new string(' ', Pad(Encoding.UTF8.GetByteCount(json)));
            var jsonBytes = Encoding.UTF8.GetBytes(json);
            var binPad = Pad((int)bin.Length);
            // The 12-byte file header plus the 8-byte JSON chunk header make 20. The BIN chunk is
            // present only when the buffer has data, and it adds its own 8-byte header and padded
            // payload. For example, 104 JSON bytes and a 30-byte buffer give 20 + 104 + 8 + 30 + 2
            // = 164.
            var total = 20 + jsonBytes.Length + (bin.Length > 0 ? 8 + (int)bin.Length + binPad : 0);

            var output = new MemoryStream(total);
            var w = new BinaryWriter(output);
            w.Write(0x46546C67); // "glTF"
            w.Write(2);
            w.Write(total);
            w.Write(jsonBytes.Length);
            w.Write(0x4E4F534A); // "JSON"
            w.Write(jsonBytes);
            if (bin.Length > 0)
            {
                // The chunk length includes the zero padding, while the buffer's byteLength in the
                // JSON stays the unpadded bin.Length.
                w.Write((int)bin.Length + binPad);
                w.Write(0x004E4942); // "BIN"
                w.Write(bin.GetBuffer(), 0, (int)bin.Length);
                w.Write(new byte[binPad]);
            }
            return output.ToArray();
        }

        string Json(string uri, Formatting formatting)
        {
            // The first scene added is always the default scene.
            var root = new GltfRoot
            {
                Asset = new GltfAsset { Generator = generator },
                ExtensionsUsed = NullIfEmpty(extensionsUsed),
                Scene = scenes.Count > 0 ? 0 : null,
                Scenes = NullIfEmpty(scenes),
                Nodes = NullIfEmpty(nodes),
                Meshes = NullIfEmpty(meshes),
                Materials = NullIfEmpty(materials),
                Textures = NullIfEmpty(textures),
                Images = NullIfEmpty(images),
                Accessors = NullIfEmpty(accessors),
                BufferViews = NullIfEmpty(bufferViews),
                Buffers = bin.Length > 0 ? new List<GltfBuffer> { new GltfBuffer { Uri = uri, ByteLength = (int)bin.Length } } : null
            };
            return JsonConvert.SerializeObject(root, formatting, settings);
        }

        /// <summary>
        /// Attributes with null or empty arrays are left out. The vertices array must hold at least
        /// three values, because the POSITION lookup and the bounds seeding read its first point.
        /// </summary>
        int AddPrimitive(int mode, int[] indices, float[] vertices, int material, float[] normals, float[] colors, float[] uvs)
        {
            var attributes = new Dictionary<string, int>();
            void Attribute(string name, float[] data, string type)
            {
                if (data != null && data.Length > 0)
                {
                    attributes[name] = AddAccessor(data, type, FloatType, ArrayBuffer);
                }
            }

            Attribute("POSITION", vertices, "VEC3");
            Attribute("NORMAL", normals, "VEC3");
            Attribute("COLOR_0", colors, "VEC4");
            Attribute("TEXCOORD_0", uvs, "VEC2");

            // POSITION requires min and max
            var position = accessors[attributes["POSITION"]];
            // The bounds are seeded from the first point, and each later value is then folded in
            // by its axis, i % 3. For example, vertices {0,0,0, 2,-1,5} give Min {0,-1,0} and Max
            // {2,0,5}.
            position.Min = new[] { vertices[0], vertices[1], vertices[2] };
            position.Max = new[] { vertices[0], vertices[1], vertices[2] };
            for (var i = 3; i < vertices.Length; i++)
            {
                position.Min[i % 3] = Math.Min(position.Min[i % 3], vertices[i]);
                position.Max[i % 3] = Math.Max(position.Max[i % 3], vertices[i]);
            }

            // Index values are stored as UNSIGNED_INT from the raw bytes of the int array.
            var primitive = new GltfPrimitive
            {
                Attributes = attributes,
                Indices = indices == null ? null : AddAccessor(indices, "SCALAR", UIntType, ElementArrayBuffer),
                Material = material,
                Mode = mode
            };
            return Add(meshes, new GltfMesh { Primitives = new[] { primitive } });
        }

        /// <summary>
        /// The array's memory is viewed as bytes with no per-element conversion. Count is in
        /// elements, not numbers: the digit in VEC2, VEC3 or VEC4 divides the length, so 12 floats
        /// as VEC3 give 4, and SCALAR gives one per value.
        /// </summary>
        int AddAccessor<T>(T[] data, string type, int componentType, int target) where T : unmanaged => Add(accessors, new GltfAccessor
        {
            BufferView = AddView(MemoryMarshal.AsBytes(data.AsSpan()), target),
            ComponentType = componentType,
            Count = data.Length / (type == "SCALAR" ? 1 : type[3] - '0'),
            Type = type
        });

        // Appends data to the binary buffer at a 4-byte aligned offset.
        int AddView(ReadOnlySpan<byte> data, int? target)
        {
            // The buffer is zero-filled to the next multiple of 4 before writing, so every view's
            // ByteOffset is aligned. For example, a length of 10 gets 2 bytes and the view starts
            // at 12. The end of the buffer itself may stay unaligned.
            bin.Write(new byte[Pad((int)bin.Length)]);
            var view = new GltfBufferView { ByteOffset = (int)bin.Length, ByteLength = data.Length, Target = target };
            bin.Write(data);
            return Add(bufferViews, view);
        }

        /// <summary>
        /// This gives the bytes needed to reach the next multiple of 4: 0 for 12, 3 for 13 and 1
        /// for 15.
        /// </summary>
        static int Pad(int length) => (4 - length % 4) % 4;

        static List<T> NullIfEmpty<T>(List<T> list) => list.Count > 0 ? list : null;

        /// <summary>
        /// The returned index is what glTF uses for every cross-reference between objects.
        /// </summary>
        static int Add<T>(List<T> list, T item)
        {
            list.Add(item);
            return list.Count - 1;
        }
    }
}
