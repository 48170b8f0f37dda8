/*
 * Exports the active document to a temporary glTF/GLB file, serves it from a local HTTP listener
 * that stops after one file request or a timeout, and opens the web viewer in the default browser.
 * The viewer's query string describes the file, the Rhino version, the document name, the sun
 * position and the marker points. Interactive runs always export the current view, while scripted
 * runs may export named layer states instead, which needs at least one saved state. If the server
 * cannot start, that is reported, but the command still returns success.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;

namespace Bridavio.Publish.Rhino3d
{
    [CommandStyle(Style.ScriptRunner)]
    public class PublishCommand : Command
    {
        static readonly CultureInfo culture = new CultureInfo("en-US");

        public PublishCommand()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a refence in a static property.
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static PublishCommand Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "Bridavio";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var settings = BridavioSettings.Load();
            bool exportNamedLayerStates = false;
            // Only scripted runs are asked; an interactive run keeps the false default and exports
            // the current view.
            if (mode == RunMode.Scripted)
            {
                if (RhinoGet.GetBool("Export type", true, "CurrentView", "LayerStates", ref exportNamedLayerStates) == Result.Cancel) return Result.Cancel;
            }

            if (exportNamedLayerStates)
            {
                // Quick escape to check layer states as the layer visibility and parent visibility logic gets messy
                if (doc.NamedLayerStates.Count == 0)
                {
                    RhinoApp.WriteLine($"Export cancelled as no layer states were present in the document. Use the _LayerStateManager to save and edit layer states.");
                    return Result.Failure;
                }
            }

            string dir = BridavioSettings.WorkingDirectory;
            // The extension follows settings.Binary, which also decides the format written, so the
            // content type chosen later from the extension matches the file.
            string path = Path.Combine(dir, $"temp{(settings.Binary ? ".glb" : ".gltf")}");

            // deletion of file needed so old files don't get served
            if (File.Exists(path)) File.Delete(path);
            Directory.CreateDirectory(dir);

            try
            {
                // Selected-only export is switched on whenever at least one object is selected. A
                // false result means no geometry was found.
                if (!Exporter.ExportDocument(doc, path, settings, doc.Objects.GetSelectedObjects(false, false).Count() > 0, exportNamedLayerStates))
                {
                    RhinoApp.WriteLine("Gltf export cancelled.");
                    return Result.Failure;
                }
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("An exception occurred while writing the gltf/glb file. Please contact support@vendor.example with the following message: ");
                RhinoApp.WriteLine(e.ToString());
                return Result.Failure;
            }

            FileInfo fileInfo = new FileInfo(path);
            // Decimal megabytes: 2,500,000 bytes gives 2.5 and prints as 2.5 MB.
            double megabytes = fileInfo.Length / 1000.0 / 1000.0;
            RhinoApp.WriteLine(string.Format("Exported file is {0:#.###} MB", megabytes));

            var urlToBrowse = $"http://localhost:{settings.ServePort}/";

            // BeginServe returns as soon as the listener starts and sends the file on a background
            // task. The browser can therefore be launched before the request arrives. The server
            // stops after serving once or after ServeTimeout milliseconds.
            if (LocalFileServer.BeginServe(path,
                path.ToLower().EndsWith("glb") ? "model/gltf-binary" : "model/gltf+json",
                urlToBrowse,
                settings.ServeTimeout,
                str =>
                {
                    RhinoApp.WriteLine(str);
                }))
            {
                // The local address is URL-encoded because it is itself passed as the value of the
                // file parameter.
                var escapedUrl = WebUtility.UrlEncode(urlToBrowse ?? "");
                var os = "windows";

                var queryValues = new Dictionary<string, string>
                {
                    { "file", escapedUrl },
                    { "source", "rhino" },
                    { "rhino_version", RhinoApp.ExeVersion.ToString() },
                    { "rhino_service_release", RhinoApp.ExeServiceRelease.ToString() },
                    { "plugin_version", BridavioForRhino.Instance.Version },
                    { "os", os }
                };

                if (doc.Name != null)
                {
                    queryValues["name"] = doc.Name.Replace(".3dm", ""); // remove the .3dm file extension
                }

                if (doc.Lights.Sun.Enabled)
                {
                    // Worked example: an azimuth of 180 with north at 90 gives 180 - 90 + 0 =
                    // 90.000. Values use a fixed en-US culture, so the decimal separator is always
                    // a dot.
                    queryValues["sun_azimuth"] = (doc.Lights.Sun.Azimuth - 90 + (doc.Lights.Sun.North - 90)).ToString("0.000", culture); // Rhino uses an azimuth from north, so we need to convert to east instead by subtracting another 90 degrees,
                    queryValues["sun_altitude"] = doc.Lights.Sun.Altitude.ToString("0.000", culture);
                }

                var qrCodes = QRCommand.GetQRCodes(doc);
                if (qrCodes.Count > 0)
                {
                    List<string> qrStrings = new List<string>();
                    foreach (var qr in qrCodes)
                    {
                        qrStrings.Add($"{qr.Label}={String.Join(",", qr.Point.X.ToString("0.000", culture), qr.Point.Y.ToString("0.000", culture), qr.Point.Z.ToString("0.000", culture))}");
                    }

                    // Each marker becomes label=x,y,z, for example A=1.000,2.000,3.000. The
                    // entries are joined with & and the whole string is escaped, so those
                    // separators stay inside the qrcodes value.
                    queryValues["qrcodes"] = Uri.EscapeDataString(String.Join("&", qrStrings));
                }

                var query = String.Join("&", queryValues.Select(kvp => kvp.Key + "=" + kvp.Value)); // ensure this isn't escaped
                var fullServerUrl = settings.ServeAddress + "?" + query;
                RhinoApp.WriteLine("Launching " + fullServerUrl);

                Process.Start(new ProcessStartInfo()
                {
                    FileName = fullServerUrl,
                    UseShellExecute = true, // Rider refuses to open a browser unless this is set
                });
            }
            else
            {
                RhinoApp.WriteLine("Unable to serve file to web browser.");
            }

            return Result.Success;
        }
    }
}
