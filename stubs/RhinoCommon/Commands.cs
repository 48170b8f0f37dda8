// Stand-in for Rhino (RhinoCommon): commands, plug-ins and file export, and the loading of a plug-in
// assembly the way Rhino loads a .rhp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.FileIO;

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }
    public enum RunMode { Interactive, Scripted }
    public enum Style { None, Hidden, ScriptRunner, Transparent }

    [AttributeUsage(AttributeTargets.Class)]
    public class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles) { Styles = styles; }
        public Style Styles { get; }
    }

    public abstract class Command
    {
        static readonly Dictionary<string, Command> Loaded = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal static void Register(Command command) => Loaded[command.EnglishName] = command;

        internal static Result Run(string name, RhinoDoc doc, RunMode mode)
        {
            if (Loaded.TryGetValue(name, out var command)) return command.RunCommand(doc, mode);
            RhinoApp.WriteLine("Unknown command: " + name);
            return Result.Nothing;
        }
    }
}

namespace Rhino.FileIO
{
    public class FileWriteOptions
    {
        public bool WriteSelectedObjectsOnly { get; set; }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }
    public enum WriteFileResult { Cancel, Failure, Success }

    public abstract class PlugIn
    {
        public string Version => GetType().Assembly.GetName().Version.ToString();

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>
        /// Loads a plug-in assembly as Rhino does: creates its PlugIn subclass and one instance of each
        /// Command subclass, then calls OnLoad.
        /// </summary>
        public static PlugIn Load(string path)
        {
            var types = Assembly.LoadFrom(Path.GetFullPath(path)).GetTypes().Where(t => !t.IsAbstract).ToList();
            var plugIn = (PlugIn)Activator.CreateInstance(types.Single(t => t.IsSubclassOf(typeof(PlugIn))));
            foreach (var type in types.Where(t => t.IsSubclassOf(typeof(Command))))
                Command.Register((Command)Activator.CreateInstance(type));
            string message = null;
            // Any result but Success throws here, whereas Rhino reports the failure to the user
            // and shows errorMessage in a dialog for ErrorShowDialog.
            if (plugIn.OnLoad(ref message) != LoadReturnCode.Success)
                throw new InvalidOperationException("Unable to load " + path + ": " + message);
            FileExportPlugIn.Loaded.RemoveAll(x => x.GetType().FullName == plugIn.GetType().FullName);
            if (plugIn is FileExportPlugIn exporter) FileExportPlugIn.Loaded.Add(exporter);
            return plugIn;
        }
    }

    public abstract class FileExportPlugIn : PlugIn
    {
        internal static readonly List<FileExportPlugIn> Loaded = new List<FileExportPlugIn>();

        protected abstract FileTypeList AddFileTypes(FileWriteOptions options);

        protected abstract WriteFileResult WriteFile(string filename, int index, RhinoDoc doc, FileWriteOptions options);

        /// <summary>Rhino's Export (selected objects) and SaveAs: the plug-in whose file type has the path's extension writes it.</summary>
        internal static bool Export(RhinoDoc doc, string path, bool selectedOnly)
        {
            var options = new FileWriteOptions { WriteSelectedObjectsOnly = selectedOnly };
            var extension = Path.GetExtension(path).TrimStart('.');
            foreach (var plugIn in Loaded)
            {
                var index = plugIn.AddFileTypes(options).Extensions.FindIndex(x => string.Equals(x, extension, StringComparison.OrdinalIgnoreCase));
                if (index >= 0) return plugIn.WriteFile(path, index, doc, options) == WriteFileResult.Success;
            }
            RhinoApp.WriteLine("No file type writes ." + extension + " files.");
            return false;
        }
    }

    public class FileTypeList
    {
        internal readonly List<string> Extensions = new List<string>();

        /// <summary>
        /// The description is ignored and only the extension is kept, whereas Rhino shows the
        /// description in the file type list of its export and save dialogs.
        /// </summary>
        public int AddFileType(string description, string extension)
        {
            Extensions.Add(extension);
            return Extensions.Count - 1;
        }
    }
}
