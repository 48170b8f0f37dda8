/*
 * Plug-in settings are stored as settings.json under the user's application-data folder. That
 * folder is also the working directory for temporary exports.
 */
using System;
using System.IO;
using Bridavio.Publish.Rhino3d.GltfExport;

namespace Bridavio.Publish.Rhino3d
{
    [Serializable]
    public class BridavioSettings : Settings
    {
        private static readonly string SettingsFile = Path.Combine(WorkingDirectory, "settings.json");
        public string ServeAddress = "http://app.vendor.example/preview";
        public int ServePort = 9099;
        /// <summary>
        /// Milliseconds the local file server waits for a browser request before it stops.
        /// </summary>
        public int ServeTimeout = 10000;

        public static string WorkingDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bridavio", "Rhino");

        public static BridavioSettings Load() => Settings.Load<BridavioSettings>(SettingsFile);
        public static void OpenFile() => Settings.OpenFile<BridavioSettings>(SettingsFile);
    }

}
