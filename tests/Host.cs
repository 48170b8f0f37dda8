using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.PlugIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bridavio.Publish.Rhino3d.Tests
{
    /// <summary>
    /// Runs the plug-in the way Rhino does: opens a model, loads the plug-in, and answers prompts through the console.
    /// </summary>
    static class Host
    {
        /// <summary>
        /// Created once per test run and shared by every test, which run one at a time because
        /// parallelization is disabled.
        /// </summary>
        public static readonly string Folder = Directory.CreateTempSubdirectory("bridavio").FullName;
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        public static readonly string House = Path.Combine(Repo, "stubs/models/house.json");
        public static string Served => Path.Combine(BridavioSettings.WorkingDirectory, "temp.glb");

        [ModuleInitializer]
        internal static void Init()
        {
            // settings.json goes to a folder of the tests; the launched URL goes to a browser that does nothing
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Folder, "config")).FullName);
            Environment.SetEnvironmentVariable("BROWSER", "true");
        }

        /// <summary>
        /// Opens a model (a path or JSON text) with the given settings.json (none: the program makes it),
        /// loads the plug-in and returns what the command line prints from then on.
        /// </summary>
        public static StringWriter Open(string model, object settings = null, string input = "")
        {
            // Model text is told from a path by its leading brace and overwrites the model.json of
            // the previous test.
            if (model.StartsWith("{"))
            {
                File.WriteAllText(Path.Combine(Folder, "model.json"), model);
                model = Path.Combine(Folder, "model.json");
            }
            var settingsFile = Path.Combine(BridavioSettings.WorkingDirectory, "settings.json");
            Directory.CreateDirectory(BridavioSettings.WorkingDirectory);
            // Deleting the file matters because the settings of an earlier test would otherwise
            // still be read.
            if (settings == null) File.Delete(settingsFile);
            else File.WriteAllText(settingsFile, JsonConvert.SerializeObject(settings));
            var output = new StringWriter();
            // The console is redirected before the plug-in loads so that the version line it
            // prints on load is captured. Empty input makes every prompt read end of input, which
            // the command line takes as Escape.
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            RhinoDoc.Open(model);
            PlugIn.Load(typeof(BridavioForRhino).Assembly.Location);
            return output;
        }

        /// <summary>Runs "SaveAs" to a file of the tests and reads what was written.</summary>
        public static JObject SaveAs(string name, out byte[] bin)
        {
            var path = Path.Combine(Folder, name);
            Assert.True(RhinoApp.RunScript("SaveAs " + path, true));
            return Read(path, out bin);
        }

        /// <summary>The JSON of a .gltf or .glb file, and its binary buffer.</summary>
        public static JObject Read(string path, out byte[] bin)
        {
            var bytes = File.ReadAllBytes(path);
            // A GLB file has a 12-byte header and then an 8-byte chunk header, so the JSON starts
            // at byte 20. The binary chunk has its own 8-byte header after the JSON. With a JSON
            // length of 100, the binary data starts at byte 128.
            if (Encoding.ASCII.GetString(bytes, 0, 4) == "glTF")
            {
                var length = BitConverter.ToInt32(bytes, 12);
                bin = bytes.Skip(28 + length).ToArray();
                return JObject.Parse(Encoding.UTF8.GetString(bytes, 20, length));
            }
            var json = JObject.Parse(Encoding.UTF8.GetString(bytes));
            var uri = (string)json["buffers"]?[0]?["uri"];
            // A buffer held as a data URI has its base64 after the first comma. With no buffer,
            // the result is an empty array.
            bin = uri == null ? new byte[0] : Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1));
            return json;
        }

        /// <summary>Checks a file with the Khronos glTF validator.</summary>
        public static void Validate(string path)
        {
            // A non-zero exit fails the test and shows the validator's output as the message.
            var process = Process.Start(new ProcessStartInfo("bash", new[] { Path.Combine(Repo, "../shared/validate-gltf"), path }) { RedirectStandardOutput = true });
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, output);
        }

        /// <summary>
        /// Throws if no node has the name or if more than one does.
        /// </summary>
        public static JToken Node(JObject gltf, string name) => gltf["nodes"].Single(n => (string)n["name"] == name);

        public static List<JToken> Children(JObject gltf, JToken node) => (node["children"] ?? new JArray()).Select(i => gltf["nodes"][(int)i]).ToList();

        public static List<string> Names(JObject gltf, IEnumerable<JToken> indices) => indices.Select(i => (string)gltf["nodes"][(int)i]["name"]).ToList();

        /// <summary>
        /// Only the first primitive of the mesh is looked at.
        /// </summary>
        public static JToken Primitive(JObject gltf, JToken node) => gltf["meshes"][(int)node["mesh"]]["primitives"][0];

        public static JToken Accessor(JObject gltf, JToken node, string attribute) => gltf["accessors"][(int)Primitive(gltf, node)["attributes"][attribute]];

        public static byte[] View(JObject gltf, byte[] bin, int bufferView)
        {
            var view = gltf["bufferViews"][bufferView];
            // byteOffset may be absent in glTF, and it then counts as 0.
            return bin.Skip((int?)view["byteOffset"] ?? 0).Take((int)view["byteLength"]).ToArray();
        }

        /// <summary>
        /// The whole buffer view is reinterpreted in the machine's byte order.
        /// </summary>
        public static T[] Data<T>(JObject gltf, byte[] bin, JToken accessor) where T : struct =>
            MemoryMarshal.Cast<byte, T>(View(gltf, bin, (int)accessor["bufferView"])).ToArray();
    }
}
