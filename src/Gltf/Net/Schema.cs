/*
 * Defines the object model that Newtonsoft.Json writes out as glTF 2.0 JSON: public node, material
 * and image types that callers fill in, plus internal root, mesh, accessor, buffer-view, buffer
 * and texture classes. Objects refer to each other by integer indices into the root's lists, as
 * glTF requires. Vec3, Vec4 and Unknown carry an attribute that sends them through ValueConverter,
 * which writes vectors as JSON number arrays and an Unknown as the object it wraps. Reading this
 * model back is not supported.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace Gltf.Net.Schema
{
    public class Node
    {
        public string Name { get; set; }
        public int? Mesh { get; set; }
        public List<int> Children { get; set; }
        public Vec3 Translation { get; set; }
        public Vec4 Rotation { get; set; }
        public Vec3 Scale { get; set; }
    }

    public class Material
    {
        public enum MaterialAlphaMode { OPAQUE, MASK, BLEND }

        public string Name { get; set; }
        public MaterialPBRMetallicRoughness PBRMetallicRoughness { get; set; }
        public bool DoubleSided { get; set; }
        /// <summary>
        /// StringEnumConverter writes the member name, so the JSON holds "OPAQUE", "MASK" or
        /// "BLEND" rather than 0, 1 or 2.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public MaterialAlphaMode? AlphaMode { get; set; }
        public Dictionary<string, Unknown> Extensions { get; set; }

        public class MaterialPBRMetallicRoughness
        {
            public Vec4 BaseColorFactor { get; set; }
            public TextureInfo BaseColorTexture { get; set; }
            // glTF defaults, written explicitly
            public float MetallicFactor { get; set; } = 1f;
            public float RoughnessFactor { get; set; } = 1f;
        }

        public class TextureInfo
        {
            public int Index { get; set; }
            public Dictionary<string, Unknown> Extensions { get; set; }
        }
    }

    /// <summary>
    /// Fields mode makes Json.NET write every field, including the internal Name, BufferView and
    /// MimeType that default serialization would skip.
    /// </summary>
    [JsonObject(MemberSerialization.Fields)]
    public class Image
    {
        public enum ImageMimeType { JPEG, PNG }

        internal string Name;
        internal int BufferView;
        internal string MimeType;

        /// <summary>
        /// The internal constructor limits creation of images to this assembly.
        /// </summary>
        internal Image()
        {
        }
    }

    [JsonConverter(typeof(ValueConverter))]
    public class Vec3
    {
        public float x, y, z;

        public Vec3(float x, float y, float z)
        {
            this.x = x; this.y = y; this.z = z;
        }
    }

    [JsonConverter(typeof(ValueConverter))]
    public class Vec4
    {
        public float x, y, z, w;

        public Vec4(float x, float y, float z, float w)
        {
            this.x = x; this.y = y; this.z = z; this.w = w;
        }
    }

    // Any object (e.g. a JToken or an extension class), written as that object.
    [JsonConverter(typeof(ValueConverter))]
    public class Unknown
    {
        internal readonly object Value;

        /// <summary>
        /// The constructor is private, so FromObject is the only way to wrap a value.
        /// </summary>
        Unknown(object value)
        {
            Value = value;
        }

        public static Unknown FromObject(object o) => new Unknown(o);
    }

    class ValueConverter : JsonConverter
    {
        public override bool CanRead => false;
        /// <summary>
        /// Returning true for every type works because the converter is attached only through
        /// attributes on Vec3, Vec4 and Unknown.
        /// </summary>
        public override bool CanConvert(Type t) => true;
        public override object ReadJson(JsonReader r, Type t, object v, JsonSerializer s) => throw new NotSupportedException();
        /// <summary>
        /// The converter serializes a substitute instead of v itself, so it is not re-entered. For
        /// example, new Vec3(1, 2, 3) is written as [1.0,2.0,3.0]. Any other type reaches the
        /// Unknown cast and throws InvalidCastException.
        /// </summary>
        public override void WriteJson(JsonWriter w, object v, JsonSerializer s) => s.Serialize(w, v switch
        {
            Vec3 a => new[] { a.x, a.y, a.z },
            Vec4 a => new[] { a.x, a.y, a.z, a.w },
            _ => ((Unknown)v).Value
        });
    }

    // Plain JSON classes used by the writer only; empty lists are set to null before writing.
    class GltfRoot
    {
        public GltfAsset Asset;
        public List<string> ExtensionsUsed;
        public int? Scene;
        public List<GltfScene> Scenes;
        public List<Node> Nodes;
        public List<GltfMesh> Meshes;
        public List<Material> Materials;
        public List<GltfTexture> Textures;
        public List<Image> Images;
        public List<GltfAccessor> Accessors;
        public List<GltfBufferView> BufferViews;
        public List<GltfBuffer> Buffers;
    }

    class GltfAsset
    {
        public string Generator;
        /// <summary>
        /// Preset to the glTF version string, so callers only set Generator.
        /// </summary>
        public string Version = "2.0";
    }

    class GltfScene
    {
        public string Name;
        public List<int> Nodes;
    }

    class GltfMesh
    {
        public GltfPrimitive[] Primitives;
    }

    class GltfPrimitive
    {
        public Dictionary<string, int> Attributes;
        public int? Indices;
        /// <summary>
        /// Being a non-nullable int, a material index is always written, and it is 0 when never
        /// set.
        /// </summary>
        public int Material;
        public int Mode;
    }

    class GltfAccessor
    {
        public int BufferView;
        public int ComponentType;
        public int Count;
        public string Type;
        public float[] Min, Max;
    }

    class GltfBufferView
    {
        /// <summary>
        /// This get-only property always returns 0, so every buffer view points at the first entry
        /// in Buffers.
        /// </summary>
        public int Buffer => 0;
        public int ByteOffset;
        public int ByteLength;
        /// <summary>
        /// Nullable so that a view with no target can be left null.
        /// </summary>
        public int? Target;
    }

    class GltfBuffer
    {
        public string Uri;
        public int ByteLength;
    }

    class GltfTexture
    {
        public int Source;
    }
}
