/*
 * Drives the plug-in end to end through Host. Each test opens a model (the house file or inline
 * JSON), may write a settings.json, and queues console lines that answer the command prompts. It
 * then runs commands with RhinoApp.RunScript and checks the printed output, the written glTF or
 * GLB, the document's text dots and its named layer states. All tests share RhinoDoc.ActiveDoc,
 * the redirected console and the settings folder, which is why Host turns off test
 * parallelization. Every Host.Open replaces the document, reloads the plug-in and resets console
 * input, so a second Open in a test starts over.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Bridavio.Publish.Rhino3d.Tests
{
    /// <summary>
    /// One test for each command and file type of the plug-in, run as Rhino runs it.
    /// </summary>
    public class PlugInTests
    {
        /// <summary>
        /// The JSON is left without its closing brace, so callers append either a layerStates array
        /// and "}" or just "}". It holds two one-triangle meshes, on layers A and B, at heights 0
        /// and 5 metres.
        /// </summary>
        const string TwoLayers = @"{ ""units"": ""Meters"", ""layers"": [ { ""name"": ""A"" }, { ""name"": ""B"" } ],
            ""objects"": [ { ""type"": ""mesh"", ""layer"": ""A"", ""vertices"": [[0,0,0],[1,0,0],[0,1,0]], ""faces"": [[0,1,2]] },
                           { ""type"": ""mesh"", ""layer"": ""B"", ""vertices"": [[0,0,5],[1,0,5],[0,1,5]], ""faces"": [[0,1,2]] } ]";

        /// <summary>
        /// Index 0 and 1 are used later, so the order is the object table's order.
        /// </summary>
        static TextDot[] Markers() => RhinoDoc.ActiveDoc.Objects.OfType<TextDotObject>().Select(x => (TextDot)x.Geometry).ToArray();

        [Fact]
        public void LoadingThePlugInPrintsItsVersionAndAddsTheGltfAndGlbFileTypes()
        {
            // The returned writer holds everything printed from loading onward, which includes the
            // version line written during PlugIn.Load.
            var output = Host.Open(Host.House);
            Assert.Contains("Bridavio for Rhino " + typeof(BridavioForRhino).Assembly.GetName().Version, output.ToString());
            // The file extension alone picks the format: ".gltf" must write JSON text, and ".glb"
            // must write a binary that starts with the "glTF" magic.
            Host.SaveAs("types.gltf", out _);
            Host.SaveAs("types.glb", out _);
            Assert.StartsWith("{", File.ReadAllText(Path.Combine(Host.Folder, "types.gltf")));
            Assert.Equal("glTF", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(Host.Folder, "types.glb")), 0, 4));
        }

        [Fact]
        public void SaveAsGltfWritesTheVisibleLayersWithTheirMeshesLinesAndPoints()
        {
            Host.Open(Host.House);
            var gltf = Host.SaveAs("house.gltf", out _);
            // The external validator script must exit with 0, and its output becomes the failure
            // message.
            Host.Validate(Path.Combine(Host.Folder, "house.gltf"));

            // Scene roots are the top-level layers in this order, and the house's Scaffold node
            // must not appear anywhere.
            Assert.Equal(new[] { "Site", "Annotations", "Furniture" }, Host.Names(gltf, gltf["scenes"][0]["nodes"]));
            var site = Host.Children(gltf, Host.Node(gltf, "Site"));
            Assert.Equal(new[] { "Walls", "Roof" }, site.Where(x => x["name"] != null).Select(x => (string)x["name"]));
            // glTF primitive modes are 0 for POINTS, 1 for LINES and 4 for TRIANGLES, so Site's
            // unnamed nodes hold lines and then points, and Walls holds triangles.
            Assert.Equal(new[] { 1, 0 }, site.Where(x => x["mesh"] != null).Select(x => (int)Host.Primitive(gltf, x)["mode"]));
            Assert.Equal(4, (int)Host.Primitive(gltf, Host.Children(gltf, Host.Node(gltf, "Walls")).Single())["mode"]);
            Assert.DoesNotContain(gltf["nodes"], x => (string)x["name"] == "Scaffold");
        }

        [Fact]
        public void ExportGlbWritesOnlyTheSelectedObjects()
        {
            Host.Open(Host.House);
            var path = Path.Combine(Host.Folder, "selected.glb");
            // "Export" writes only the selection as loaded from the house model, which gives a
            // single mesh: Roof under Site.
            Assert.True(RhinoApp.RunScript("Export " + path, true));
            Host.Validate(path);

            var gltf = Host.Read(path, out _);
            Assert.Single(gltf["meshes"]);
            Assert.Equal(new[] { "Site" }, Host.Names(gltf, gltf["scenes"][0]["nodes"]));
            Assert.Equal("Roof", (string)Host.Children(gltf, Host.Node(gltf, "Site")).Single()["name"]);
        }

        [Fact]
        public async Task BridavioServesTheModelAndLaunchesTheViewerWithItsAddressNameSunAndMarkers()
        {
            // No console input is queued, so BridavioMarker places its markers at the house's
            // selected points. SelNone then clears the selection so that Bridavio serves the whole
            // model.
            var output = Host.Open(Host.House, new { ServeAddress = "http://localhost/viewer", ServePort = 9231, ServeTimeout = 5000 });
            Assert.True(RhinoApp.RunScript("BridavioMarker", true));
            Assert.True(RhinoApp.RunScript("SelNone", true));
            Assert.True(RhinoApp.RunScript("Bridavio", true));

            using (var client = new HttpClient())
            {
                // Port 9231 comes from ServePort. The response must carry a wildcard CORS header
                // and must be the same bytes as the temp.glb in the working directory.
                var response = await client.GetAsync("http://localhost:9231/");
                Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
                Assert.Equal(File.ReadAllBytes(Host.Served), await response.Content.ReadAsByteArrayAsync());
            }

            var launch = output.ToString().Split('\n').Single(x => x.StartsWith("Launching ")).Trim();
            var markers = Markers();
            // The marker points, in millimetres, become metres with Y up. (2000,-200,1500) gives x
            // 2.000, y = z 1.500 and z = -y 0.200. (4200,1500,1500) gives 4.200, 1.500, -1.500.
            var qrcodes = Uri.EscapeDataString($"{markers[0].Text}=2.000,1.500,0.200&{markers[1].Text}=4.200,1.500,-1.500");
            // The launch URL is only printed, because Host points BROWSER at a command that does
            // nothing.
            Assert.StartsWith("Launching http://localhost/viewer?file=http%3A%2F%2Flocalhost%3A9231%2F&source=rhino&", launch);
            Assert.EndsWith("&name=house&sun_azimuth=45.000&sun_altitude=40.000&qrcodes=" + qrcodes, launch);
        }

        [Fact]
        public void BridavioWithLayerStatesWritesOneSceneAStateOrFailsWithoutStates()
        {
            var withStates = TwoLayers + @", ""layerStates"": [ { ""name"": ""Only B"", ""visible"": [""B""] }, { ""name"": ""Only A"", ""visible"": [""A""] } ] }";
            // The queued "LayerStates" answers the scripted -Bridavio prompt, so the model is
            // written with one scene per named layer state.
            Host.Open(withStates, new { ServePort = 9232, ServeTimeout = 1000 }, "LayerStates\n");
            Assert.True(RhinoApp.RunScript("-Bridavio", true));

            var gltf = Host.Read(Host.Served, out _);
            // The scenes come out as Only A, then Only B, although the model lists Only B first.
            // The layer visibility is back to all on after the export.
            Assert.Equal(new[] { "Only A", "Only B" }, gltf["scenes"].Select(x => (string)x["name"]));
            Assert.Equal(new[] { "A" }, Host.Names(gltf, gltf["scenes"][0]["nodes"]));
            Assert.Equal(new[] { "B" }, Host.Names(gltf, gltf["scenes"][1]["nodes"]));
            Assert.All(RhinoDoc.ActiveDoc.Layers, x => Assert.True(x.IsVisible));

            // The same answer against a model with no layer states must make the command fail with
            // this message.
            var output = Host.Open(TwoLayers + "}", new { ServePort = 9233 }, "LayerStates\n");
            Assert.False(RhinoApp.RunScript("-Bridavio", true));
            Assert.Contains("Export cancelled as no layer states were present in the document.", output.ToString());
        }

        [Fact]
        public void BridavioMarkerPlacesMarkedDotsAtATypedPointOrAtTheSelectedPoints()
        {
            // The first run reads the typed point and the name "Door". The second reads "5,5,5"
            // and Enter, which leaves the name to the command.
            Host.Open(Host.House, null, "1000,2000,300\nDoor\n5,5,5\n\n");
            // Clearing the selection makes the command prompt for a point instead of using
            // selected points.
            RhinoApp.RunScript("SelNone", true);
            Assert.True(RhinoApp.RunScript("BridavioMarker", true));
            var dot = RhinoDoc.ActiveDoc.Objects.OfType<TextDotObject>().Single();
            Assert.Equal("Door", ((TextDot)dot.Geometry).Text);
            Assert.Equal(new Point3d(1000, 2000, 300), ((TextDot)dot.Geometry).Point);
            // A new dot carries user string "1" under the marker key, the marker colour, and ends
            // up as the only selected object.
            Assert.Equal("1", dot.Attributes.GetUserString(QRCommand.USER_STRING_KEY));
            Assert.Equal(QRCommand.CODE_COLOR, dot.Attributes.ObjectColor);
            Assert.Equal(new[] { dot }, RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false));

            RhinoApp.RunScript("SelNone", true);
            Assert.True(RhinoApp.RunScript("BridavioMarker", true));
            Assert.Equal(4, Markers()[1].Text.Length);

            // This opens afresh with no input and the house's own selection, so one marker is
            // placed at each selected point.
            Host.Open(Host.House);
            Assert.True(RhinoApp.RunScript("BridavioMarker", true));
            Assert.Equal(new[] { new Point3d(2000, -200, 1500), new Point3d(4200, 1500, 1500) }, Markers().Select(x => x.Point));
        }

        [Fact]
        public void BridavioQRSaysItIsDeprecatedAndPlacesAMarker()
        {
            var output = Host.Open(Host.House, null, "1,2,3\nGate\n");
            RhinoApp.RunScript("SelNone", true);
            // The deprecated command prints its notice and then places a marker from the same
            // "point, name" answers.
            Assert.True(RhinoApp.RunScript("BridavioQR", true));
            Assert.Contains("BridavioQR is deprecated and will be removed in a later version. Please use BridavioMarker instead.", output.ToString());
            Assert.Equal("Gate", Markers().Single().Text);
        }

        [Fact]
        public void BridavioSequenceMakesANamedLayerStateForEachChildLayer()
        {
            const string model = @"{ ""layers"": [ { ""name"": ""Root"" }, { ""name"": ""A"", ""parent"": ""Root"" }, { ""name"": ""A1"", ""parent"": ""Root::A"" },
                { ""name"": ""A2"", ""parent"": ""Root::A"" }, { ""name"": ""B"", ""parent"": ""Root"" }, { ""name"": ""Off"", ""visible"": false } ] }";
            // Answers per run: "Root" then Enter; "Root", "Recurse" then Enter; "Off". Layer Off
            // is created invisible.
            var output = Host.Open(model, null, "Root\n\nRoot\nRecurse\n\nOff\n");
            var doc = RhinoDoc.ActiveDoc;

            // Answering only Root gives one state per leaf below it, named by a running number and
            // the layer path.
            Assert.True(RhinoApp.RunScript("BridavioSequence", true));
            Assert.Equal(new[] { "1 | A | A1", "2 | A | A2", "3 | B" }, doc.NamedLayerStates.Names);
            doc.NamedLayerStates.Restore("1 | A | A1", Rhino.DocObjects.Tables.RestoreLayerProperties.Visibility);
            // Restoring "1 | A | A1" shows only the chain Root, A, A1; A2 and B are off.
            Assert.Equal(new[] { true, true, true, false, false }, doc.Layers.Take(5).Select(x => x.IsVisible));

            Assert.True(RhinoApp.RunScript("BridavioSequence", true));
            // After "Recurse" the states stop at Root's direct children, and they replace the
            // earlier three.
            Assert.Equal(new[] { "1 | A", "2 | B" }, doc.NamedLayerStates.Names);

            // Choosing the invisible layer Off makes the command fail with this message.
            Assert.False(RhinoApp.RunScript("BridavioSequence", true));
            Assert.Contains("Root layer is not enabled", output.ToString());
        }

        [Fact]
        public void BridavioSettingsMakesTheSettingsFileWithDefaultsAndAMalformedOneLoadsAsDefaults()
        {
            Host.Open(Host.House);
            Assert.True(RhinoApp.RunScript("BridavioSettings", true));
            var file = Path.Combine(BridavioSettings.WorkingDirectory, "settings.json");
            var saved = JObject.Parse(File.ReadAllText(file));
            Assert.Equal(9099, (int)saved["ServePort"]);
            Assert.Equal(1024, (int)saved["MaxImageDimension"]);

            // A truncated file must not throw; Load falls back to the default port 9099.
            File.WriteAllText(file, "{ \"ServePort\": ");
            Assert.Equal(9099, BridavioSettings.Load().ServePort);
        }
    }
}
