/*
 * Registers a Rhino file-export plug-in that offers two glTF file types and passes each save to
 * the shared exporter. Rhino shows the types from AddFileTypes, then calls WriteFile with the
 * position of the chosen type in that list. That position picks text or binary output on freshly
 * loaded settings. The constructor stores the instance statically, so commands can read plug-in
 * data such as its version.
 */
using Rhino;
using Rhino.FileIO;
using Rhino.PlugIns;

namespace Bridavio.Publish.Rhino3d
{
    public class BridavioForRhino : FileExportPlugIn
    {
        /// <summary>
        /// Gets the only instance of the BridavioForRhino plug-in.
        /// </summary>
        public static BridavioForRhino Instance { get; private set; }

        /// <summary>
        /// Public constructor
        /// </summary>
        public BridavioForRhino()
        {
            Instance = this;
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            RhinoApp.WriteLine("Bridavio for Rhino " + Version);

            return base.OnLoad(ref errorMessage);
        }

        protected override FileTypeList AddFileTypes(FileWriteOptions options)
        {
            var fileTypes = new FileTypeList();
            fileTypes.AddFileType("Bridavio GL Transmission Format (*.gltf)", "gltf");
            fileTypes.AddFileType("Bridavio GL Transmission Format Binary (*.glb)", "glb");
            return fileTypes;
        }

        protected override WriteFileResult WriteFile(string filename, int index, RhinoDoc doc, FileWriteOptions options)
        {
            var settings = BridavioSettings.Load();
            // The index follows the order in AddFileTypes: 0 is .gltf and 1 is .glb, so choosing
            // the second entry sets binary output.
            settings.Binary = index == 1;

            try
            {
                var success = Exporter.ExportDocument(doc, filename, settings, options.WriteSelectedObjectsOnly);
                return success ? WriteFileResult.Success : WriteFileResult.Failure;
            }
            catch (System.Exception e)
            {
                RhinoApp.WriteLine("An error occurred while exporting the file. Please contact support@vendor.example with the following message: ");
                RhinoApp.WriteLine(e.ToString());
                return WriteFileResult.Failure;
            }
        }
    }

}
