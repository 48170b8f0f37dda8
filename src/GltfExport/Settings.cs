using Gltf.Net.Schema;
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;
using System;
using System.Linq;

namespace Bridavio.Publish.Rhino3d.GltfExport
{
    /// <summary>
    /// Represents load/save options for Rhino models exported to the glTF format.
    /// </summary>
    [Serializable]
    public class Settings
    {
        public bool Binary = true;
        /// <summary>
        /// Flag to export colour or texture information (when present). Colour and textures must be present to be exported.
        /// </summary>
        public bool VertexColors = true;
        /// <summary>
        /// Flag to export normal information (when present).
        /// </summary>
        public bool Normals = true;
        public bool TextureCoordinates = true;
        /// <summary>
        /// Meshes and point clouds with fewer vertices than this are written without Draco.
        /// </summary>
        public int MinVerticesForDraco = 64;
        public int JpgQuality = 70;
        public int MaxImageDimension = 1024;
        public int SettingsVersion;
        public bool UseInstanceDefinitionLayer;
        public bool ForcePowerOfTwoImages = true;
        /// <summary>
        /// A negative value turns Draco off in the writer. Otherwise the position and normal
        /// quantization is 10 minus this value; the default 7 gives 3.
        /// </summary>
        public int DracoCompression = 7;
        public bool PrettyPrint = true;
        public float CurveLinearTolerance = 1e-3f;
        public float CurveMinimumDistance = 1e-3f;
        public float CurveAngleTolerance = 1.0f;
        public bool ReduceDrawCalls = true;
        public bool UseFineMesh = false;
        public bool ExplodeBlockInstances = false;

        /// <summary>
        /// Load options from settings file at path.
        /// </summary>
        /// <param name="path">Path to settings file on disk.</param>
        /// <returns>New Settings instance with loaded settings.</returns>
        public static T Load<T>(string path, int version = 0) where T : Settings, new()
        {
            // A missing file is written with defaults first, so the file exists after the first
            // call and can be edited later.
            if (!System.IO.File.Exists(path))
                Save(new T(), path);

            try
            {
                T loadedSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(System.IO.File.ReadAllText(path));
                // A stored version older than the requested one discards every stored value.
                // Defaults stamped with the new version are written over the file and returned;
                // nothing is merged.
                if(loadedSettings.SettingsVersion < version)
                {
                    var newSettings = new T();
                    newSettings.SettingsVersion = version;
                    Save(newSettings, path);
                    return newSettings;
                }
                return loadedSettings;
            }
            catch
            {
                // Any read or parse failure returns defaults and leaves the file as it was.
                return new T();
            }
        }

        public static void OpenFile<T>(string path) where T : Settings, new()
        {
            if (!System.IO.File.Exists(path))
                Save(new T(), path);

            // UseShellExecute opens the file in whatever application is associated with its
            // extension.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Save options to settings file at path.
        /// </summary>
        /// <param name="settings">Settings to be saved.</param>
        /// <param name="path">Path where settings will be saved.</param>
        /// <returns>True on success; false on failure.</returns>
        public static bool Save<T>(T settings, string path) where T : Settings, new() 
        {
            var text = Newtonsoft.Json.JsonConvert.SerializeObject(settings, Newtonsoft.Json.Formatting.Indented);

            // This runs outside the try, so a failure to create the directory throws instead of
            // returning false.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));

            try
            {
                System.IO.File.WriteAllText(path, text);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

}
