namespace Gltf.Net.Extensions
{
    // Written as {}.
    public class KHR_materials_unlit
    {
    }

    // Property names become "offset", "rotation", "scale" through the writer's camel-case naming; nulls are omitted.
    public class KHR_texture_transform
    {
        public float[] Offset { get; set; }
        public float Rotation { get; set; }
        public float[] Scale { get; set; }
    }
}
