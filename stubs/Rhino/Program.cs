// Stand-in for the Rhino program: opens a model file of the stand-in as the document, loads a plug-in
// assembly as Rhino loads a .rhp, then runs the command lines typed on standard input until its end or "Exit".
using System;
using Rhino;
using Rhino.PlugIns;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: Rhino PLUGIN.dll MODEL.json");
    return 2;
}

RhinoDoc.Open(args[1]);
PlugIn.Load(args[0]);
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "Exit")
    RhinoApp.RunScript(line, true);
return 0;
