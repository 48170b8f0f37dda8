/*
 * Registers a command that opens the plug-in's settings file through BridavioSettings.OpenFile.
 * Any exception's message is written to the command line and the command returns failure instead
 * of letting the exception propagate.
 */
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.PlugIns;
using System;

namespace Bridavio.Publish.Rhino3d
{
    public class SettingsCommand : Command
    {
        public SettingsCommand()
        {
            Instance = this;
        }
        public static SettingsCommand Instance { get; private set; }

        public override string EnglishName => "BridavioSettings";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                BridavioSettings.OpenFile();
                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Unable to open settings file. " + ex.Message);
                return Result.Failure;
            }
        }
    }
}
