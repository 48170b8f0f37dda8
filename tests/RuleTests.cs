/*
 * Checks the rules the exporter keeps by building small models inline or opening the house model.
 * Each model is saved through Host.SaveAs, and the glTF JSON and binary are inspected: node TRS
 * values, accessor min, max and count, index and UV data, image types and sizes, and materials.
 * Settings passed to Host.Open switch the options under test: ExplodeBlockInstances,
 * ReduceDrawCalls, MinVerticesForDraco, MaxImageDimension and ForcePowerOfTwoImages. Several tests
 * save the same model twice with different settings and compare the results.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Xunit;

namespace Bridavio.Publish.Rhino3d.Tests
{
    /// <summary>
    /// The rules the exports rest on: block placements, merging, Draco, units and axes, textures, visibility.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Builds a unit square quad at height z on the given layer. Text in extra is appended
        /// inside the object, for a material index or the hidden flag. Doubled braces are literal
        /// braces in the interpolated string.
        /// </summary>
        static string Mesh(string layer, double z, string extra = "") =>
            $@"{{ ""type"": ""mesh"", ""layer"": ""{layer}"", ""vertices"": [[0,0,{z}],[1,0,{z}],[1,1,{z}],[0,1,{z}]], ""faces"": [[0,1,2,3]]{extra} }}";

        static float[] Floats(JToken values) => values.Select(x => (float)x).ToArray();

        [Fact]
        public void BlockPlacementsAreTRSNodesOrExplodedGeometry()
        {
            Host.Open(Host.House);
            var gltf = Host.SaveAs("blocks.gltf", out _);
            var furniture = Host.Children(gltf, Host.Node(gltf, "Furniture"));
            var placed = furniture.Single(x => x["rotation"] != null);
            // The rotation quaternion (0, 0.7071, 0, 0.7071) is a 90° turn about the glTF Y axis:
            // half-angle 45°, where sine and cosine are both 0.70710677.
            Assert.Equal(new[] { 6f, 0f, -1f }, Floats(placed["translation"]));
            Assert.Equal(new[] { 0f, 0.70710677f, 0f, 0.70710677f }, Floats(placed["rotation"]));
            Assert.Equal(new[] { 2f, 2f, 2f }, Floats(placed["scale"]));
            // The mesh of a TRS placement stays in block space, so its bounds have no translation
            // or scale applied.
            Assert.Equal(new[] { 0.5f, 0.9f, 0f }, Floats(Host.Accessor(gltf, placed, "POSITION")["max"]));
            // A sheared placement can't be split into translation, rotation and scale, so it is
            // written as transformed geometry with no TRS.
            var sheared = furniture.Single(x => x["rotation"] == null);
            Assert.Null(sheared["translation"]);
            Assert.Equal(new[] { 8.75f, 0.9f, -1f }, Floats(Host.Accessor(gltf, sheared, "POSITION")["max"]));

            Host.Open(Host.House, new { ExplodeBlockInstances = true });
            gltf = Host.SaveAs("exploded.gltf", out _);
            Assert.DoesNotContain(gltf["nodes"], x => x["rotation"] != null || x["translation"] != null);
            // Once exploded, no node carries TRS, and Furniture's pieces hold 16 vertices in all.
            Assert.Equal(16, Host.Children(gltf, Host.Node(gltf, "Furniture")).Sum(x => (int)Host.Accessor(gltf, x, "POSITION")["count"]));

            // exploded pieces coloured by their parent take the colour of the placement
            Host.Open(@"{ ""layers"": [ { ""name"": ""L"" } ], ""blocks"": [ { ""name"": ""Mark"", ""objects"": [
                { ""type"": ""curve"", ""layer"": ""L"", ""color"": [0,255,0], ""colorFromParent"": true, ""points"": [[0,0,0],[1,0,0]] } ] } ],
                ""objects"": [ { ""type"": ""block"", ""layer"": ""L"", ""name"": ""Mark"", ""color"": [255,0,0], ""transform"": [1,0.5,0,0, 0,1,0,0, 0,0,1,0, 0,0,0,1] } ] }");
            // The 0.5 in the first row shears the placement, so, like the sheared furniture above,
            // it is written as geometry without the explode setting. The single material is red
            // (1,0,0,1), the placement's colour, not the curve's green.
            gltf = Host.SaveAs("parent.gltf", out _);
            Assert.Equal(new[] { 1f, 0f, 0f, 1f }, Floats(gltf["materials"].Single()["pbrMetallicRoughness"]["baseColorFactor"]));
        }

        [Fact]
        public void NestedBlockPlacementsComposeTheirTransforms()
        {
            var model = $@"{{ ""units"": ""Meters"", ""layers"": [ {{ ""name"": ""L"" }} ],
                ""blocks"": [ {{ ""name"": ""Seat"", ""objects"": [ {Mesh("L", 0)} ] }},
                             {{ ""name"": ""Bench"", ""objects"": [ {{ ""type"": ""block"", ""layer"": ""L"", ""name"": ""Seat"", ""transform"": [1,0,0,1, 0,1,0,0, 0,0,1,0, 0,0,0,1] }},
                                                                  {{ ""type"": ""block"", ""layer"": ""L"", ""name"": ""Seat"", ""transform"": [1,0,0,3, 0,1,0,0, 0,0,1,0, 0,0,0,1] }} ] }} ],
                ""objects"": [ {{ ""type"": ""block"", ""layer"": ""L"", ""name"": ""Bench"", ""transform"": [1,0,0,10, 0,1,0,20, 0,0,1,0, 0,0,0,1] }} ] }}";
            Host.Open(model);
            var gltf = Host.SaveAs("nested.gltf", out _);
            var seats = Host.Children(gltf, Host.Node(gltf, "L"));
            // Transforms compose from Bench at (10,20,0) and Seats at x 1 and 3, giving (11,20,0)
            // and (13,20,0). With Y up, the model's y of 20 becomes glTF z -20.
            Assert.Equal(new[] { new[] { 11f, 0f, -20f }, new[] { 13f, 0f, -20f } }, seats.Select(x => Floats(x["translation"])));
            // Both placements of Seat share one mesh index instead of duplicating it.
            Assert.All(seats, x => Assert.Equal(seats[0]["mesh"], x["mesh"]));

            Host.Open(model, new { ExplodeBlockInstances = true });
            gltf = Host.SaveAs("nested-exploded.gltf", out _);
            var position = Host.Accessor(gltf, Host.Children(gltf, Host.Node(gltf, "L")).Single(), "POSITION");
            // Exploded, the two quads merge into one node of 8 vertices. The seat at x 13 spans 13
            // to 14, so x runs from 11 to 14.
            Assert.Equal((8, 11f, 14f), ((int)position["count"], (float)position["min"][0], (float)position["max"][0]));

            // a sheared placement inside a placed block is written once, as the block's own geometry
            Host.Open(model.Replace(@"[1,0,0,3, 0,1,0,0,", @"[1,0.5,0,3, 0,1,0,0,"));
            gltf = Host.SaveAs("nested-sheared.gltf", out _);
            // Two meshes of four vertices each are written, and every node under L still has a
            // translation, so the outer Bench placement stays a TRS node.
            Assert.Equal(new[] { 4, 4 }, gltf["meshes"].Select(x => (int)gltf["accessors"][(int)x["primitives"][0]["attributes"]["POSITION"]]["count"]));
            Assert.All(Host.Children(gltf, Host.Node(gltf, "L")), x => Assert.NotNull(x["translation"]));
        }

        [Fact]
        public void ReduceDrawCallsMergesComparableMeshesOfALayer()
        {
            var model = $@"{{ ""layers"": [ {{ ""name"": ""L"" }} ], ""objects"": [ {Mesh("L", 0)}, {Mesh("L", 1)} ] }}";
            Host.Open(model);
            var merged = Host.SaveAs("merged.gltf", out _);
            // By default the two quads on L merge into one node of 8 vertices, which is 2 × 4.
            Assert.Equal(8, (int)Host.Accessor(merged, Host.Children(merged, Host.Node(merged, "L")).Single(), "POSITION")["count"]);

            Host.Open(model, new { ReduceDrawCalls = false });
            var apart = Host.SaveAs("apart.gltf", out _);
            // With merging off, each mesh keeps its own child node.
            Assert.Equal(2, Host.Children(apart, Host.Node(apart, "L")).Count);
        }

        [Fact]
        public void MeshesAndPointCloudsOverTheDracoThresholdWriteTheSameData()
        {
            Host.Open(Host.House);
            Host.SaveAs("plain.gltf", out _);
            // With a threshold of 0 every mesh and point cloud is over it, yet the text .gltf must
            // come out identical to the plain save.
            Host.Open(Host.House, new { MinVerticesForDraco = 0 });
            Host.SaveAs("draco.gltf", out _);
            Assert.Equal(File.ReadAllText(Path.Combine(Host.Folder, "plain.gltf")), File.ReadAllText(Path.Combine(Host.Folder, "draco.gltf")));
        }

        [Fact]
        public void PositionsAreInMetresWithYUpQuadsAreSplitAndTextureRowsFlipped()
        {
            // A 2×2 PNG is enough to make the material carry a texture, which brings out the
            // TEXCOORD_0 data.
            using (var bitmap = new SKBitmap(2, 2)) File.WriteAllBytes(Path.Combine(Host.Folder, "one.png"), bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            Host.Open($@"{{ ""units"": ""Centimeters"", ""materials"": [ {{ ""texture"": ""one.png"" }} ], ""layers"": [ {{ ""name"": ""L"" }} ], ""objects"": [
                {{ ""type"": ""mesh"", ""layer"": ""L"", ""material"": 0, ""vertices"": [[100,200,300],[200,200,300],[200,300,300],[100,300,300]],
                   ""faces"": [[0,1,2,3]], ""uvs"": [[0,0],[1,0],[1,0.25],[0,0.25]] }} ] }}");
            var gltf = Host.SaveAs("units.gltf", out var bin);
            var node = Host.Children(gltf, Host.Node(gltf, "L")).Single();
            // Centimetres become metres, and y and z are swapped with z negated. (100,200,300) cm
            // gives (1,3,-2), and y 300 gives the minimum z of -3.
            Assert.Equal(new[] { 1f, 3f, -3f }, Floats(Host.Accessor(gltf, node, "POSITION")["min"]));
            Assert.Equal(new[] { 2f, 3f, -2f }, Floats(Host.Accessor(gltf, node, "POSITION")["max"]));
            // The quad 0,1,2,3 is split into the triangles 0,1,2 and 0,2,3.
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, Host.Data<int>(gltf, bin, gltf["accessors"][(int)Host.Primitive(gltf, node)["indices"]]));
            // Texture rows are flipped by v' = 1 − v, so v 0 becomes 1 and v 0.25 becomes 0.75.
            Assert.Equal(new[] { 0f, 1f, 1f, 1f, 1f, 0.75f, 0f, 0.75f }, Host.Data<float>(gltf, bin, Host.Accessor(gltf, node, "TEXCOORD_0")));
        }

        [Fact]
        public void TexturesAreEncodedAsPngWhenTransparentElseJpegWithinTheMaximumSize()
        {
            using (var clear = new SKBitmap(4, 4)) File.WriteAllBytes(Path.Combine(Host.Folder, "clear.png"), clear.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            using (var solid = new SKBitmap(300, 200))
            {
                solid.Erase(SKColors.Red);
                File.WriteAllBytes(Path.Combine(Host.Folder, "solid.png"), solid.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            }
            var model = $@"{{ ""materials"": [ {{ ""name"": ""Clear"", ""texture"": ""clear.png"" }}, {{ ""name"": ""Solid"", ""texture"": ""solid.png"" }},
                {{ ""name"": ""Gone"", ""color"": [255,0,0], ""texture"": ""missing.png"" }} ], ""layers"": [ {{ ""name"": ""L"" }} ],
                ""objects"": [ {Mesh("L", 0, @", ""material"": 0")}, {Mesh("L", 1, @", ""material"": 1")}, {Mesh("L", 2, @", ""material"": 2")} ] }}";

            foreach (var (powerOfTwo, height) in new[] { (true, 64), (false, 85) })
            {
                // Only two images are written, because missing.png can't be read. Clear's image is
                // PNG with BLEND alpha, and Solid's is JPEG.
                Host.Open(model, new { MaxImageDimension = 128, ForcePowerOfTwoImages = powerOfTwo });
                var gltf = Host.SaveAs("textures.glb", out var bin);
                Assert.Equal(new[] { "image/png", "image/jpeg" }, gltf["images"].Select(x => (string)x["mimeType"]));
                Assert.Equal("BLEND", (string)gltf["materials"].Single(x => (string)x["name"] == "Clear")["alphaMode"]);
                using var image = SKBitmap.Decode(Host.View(gltf, bin, (int)gltf["images"][1]["bufferView"]));
                // 300×200 scaled to a width of 128 gives a height of 85.3, written as 85, or as
                // the power of two 64 when ForcePowerOfTwoImages is set.
                Assert.Equal((128, height), (image.Width, image.Height));
                // an image that can't be read gives no texture, and the material keeps its colour
                var gone = gltf["materials"].Single(x => (string)x["name"] == "Gone")["pbrMetallicRoughness"];
                Assert.Equal(((JToken)null, 1f, 0f), (gone["baseColorTexture"], (float)gone["baseColorFactor"][0], (float)gone["baseColorFactor"][1]));
            }
        }

        [Fact]
        public void HiddenObjectsAndObjectsOnLayersUnderAnOffLayerAreLeftOut()
        {
            // Layer C sits under the invisible P, and one of Q's meshes is hidden, so only Q's
            // quad at height 2 should be written.
            Host.Open($@"{{ ""units"": ""Meters"", ""layers"": [ {{ ""name"": ""P"", ""visible"": false }}, {{ ""name"": ""C"", ""parent"": ""P"" }}, {{ ""name"": ""Q"" }} ],
                ""objects"": [ {Mesh("P::C", 0)}, {Mesh("Q", 1, @", ""hidden"": true")}, {Mesh("Q", 2)} ] }}");
            var gltf = Host.SaveAs("visible.gltf", out _);
            Assert.Equal(new[] { "Q" }, Host.Names(gltf, gltf["scenes"][0]["nodes"]));
            // The quad at height 2 maps to y 2, and its model y range of 0 to 1 maps to z from -1
            // to 0, which gives a maximum of (1,2,0).
            Assert.Equal(new[] { 1f, 2f, 0f }, Floats(Host.Accessor(gltf, Host.Children(gltf, Host.Node(gltf, "Q")).Single(), "POSITION")["max"]));
        }
    }
}
