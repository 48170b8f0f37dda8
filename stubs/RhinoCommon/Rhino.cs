// Stand-in for Rhino (RhinoCommon): the application, the document and the command line. The document is
// read from the stand-in's JSON model file (see README); the command line is standard input and output.
using System;
using System.Collections.Generic;
using Rhino.Commands;
using Rhino.DocObjects.Tables;
using Rhino.PlugIns;

namespace Rhino
{
    public enum UnitSystem { None, Microns, Millimeters, Centimeters, Meters, Kilometers, Inches, Feet }

    public static class RhinoMath
    {
        static readonly Dictionary<UnitSystem, double> Metres = new Dictionary<UnitSystem, double>
        {
            { UnitSystem.None, 1 }, { UnitSystem.Microns, 1e-6 }, { UnitSystem.Millimeters, 1e-3 }, { UnitSystem.Centimeters, 1e-2 },
            { UnitSystem.Meters, 1 }, { UnitSystem.Kilometers, 1e3 }, { UnitSystem.Inches, 0.0254 }, { UnitSystem.Feet, 0.3048 },
        };

        /// <summary>The factor that turns a length in one unit system into the other.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => Metres[from] / Metres[to];
    }

    public class RhinoDoc
    {
        internal RhinoDoc()
        {
            Objects = new ObjectTable(this);
            NamedLayerStates = new NamedLayerStateTable(this);
        }

        public static RhinoDoc ActiveDoc { get; private set; }

        public string Name { get; internal set; }
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; } = new LayerTable();
        public NamedLayerStateTable NamedLayerStates { get; }
        public ViewTable Views { get; } = new ViewTable();
        public LightTable Lights { get; } = new LightTable();
        public MaterialTable Materials { get; } = new MaterialTable();
        public UnitSystem ModelUnitSystem { get; internal set; } = UnitSystem.Millimeters;

        /// <summary>Opens a model file of the stand-in (JSON) and makes it the active document.</summary>
        public static RhinoDoc Open(string path) => ActiveDoc = ModelFile.Read(path);
    }

    public static class RhinoApp
    {
        /// <summary>
        /// Always 7 in this stub, whatever Rhino version would run the plug-in.
        /// </summary>
        public static int ExeVersion => 7;
        public static int ExeServiceRelease => 0;

        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void SetCommandPrompt(string prompt) => Console.WriteLine(prompt);
        /// <summary>
        /// Does nothing here, while in Rhino it lets the application process its pending window
        /// messages.
        /// </summary>
        public static void Wait() { }

        /// <summary>Shows a prompt and reads the answer: "" is Enter, null (end of input) is Escape.</summary>
        internal static string ReadLine(string prompt)
        {
            Console.WriteLine(prompt);
            return Console.ReadLine()?.Trim();
        }

        /// <summary>
        /// Runs one command line: a command's English name ("-" before it runs it scripted, "_" is ignored),
        /// or Rhino's own "Export PATH", "SaveAs PATH" and "SelNone". Prompts read the next lines of Console.In.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            var words = script.Trim().Split(' ', 2);
            if (words[0].Length == 0) return false;
            if (echo) WriteLine("Command: " + script.Trim());
            var name = words[0].TrimStart('_');
            var mode = name.StartsWith("-") ? RunMode.Scripted : RunMode.Interactive;
            name = name.TrimStart('-', '_');
            var argument = words.Length > 1 ? words[1].Trim().Trim('"') : "";
            try
            {
                switch (name.ToLowerInvariant())
                {
                    case "export": return FileExportPlugIn.Export(RhinoDoc.ActiveDoc, argument, true);
                    case "saveas": return FileExportPlugIn.Export(RhinoDoc.ActiveDoc, argument, false);
                    case "selnone": RhinoDoc.ActiveDoc.Objects.UnselectAll(); return true;
                    default: return Command.Run(name, RhinoDoc.ActiveDoc, mode) == Result.Success;
                }
            }
            catch (Exception e)
            {
                WriteLine(e.Message);
                return false;
            }
        }
    }
}
