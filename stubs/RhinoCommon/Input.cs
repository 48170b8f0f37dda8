// Stand-in for Rhino (RhinoCommon): command-line prompts and the layer dialog. Each prints its prompt and
// reads the next line of Console.In: an empty line is Enter, the end of input is Escape.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;

namespace Rhino.Input
{
    public enum GetResult { Cancel, Nothing, Option, Point, String }

    public static class RhinoGet
    {
        public static Result GetBool(string prompt, bool acceptNothing, string offPrompt, string onPrompt, ref bool boolValue)
        {
            while (true)
            {
                var line = RhinoApp.ReadLine($"{prompt} <{(boolValue ? onPrompt : offPrompt)}> ( {offPrompt} {onPrompt} )");
                if (line == null || (line.Length == 0 && !acceptNothing)) return Result.Cancel;
                if (line.Length == 0) return Result.Nothing;
                if (string.Equals(line, offPrompt, StringComparison.OrdinalIgnoreCase) || string.Equals(line, onPrompt, StringComparison.OrdinalIgnoreCase))
                {
                    boolValue = string.Equals(line, onPrompt, StringComparison.OrdinalIgnoreCase);
                    return Result.Success;
                }
                RhinoApp.WriteLine("Unknown command option: " + line);
            }
        }
    }
}

namespace Rhino.Input.Custom
{
    public abstract class GetBaseClass
    {
        string prompt = "";
        bool acceptNothing;

        public void SetCommandPrompt(string prompt) => this.prompt = prompt;
        public void AcceptNothing(bool enable) => acceptNothing = enable;

        /// <summary>Reads until an answer that <paramref name="parse"/> takes; Enter is Nothing when accepted, else Cancel.</summary>
        protected GetResult Read(Func<string, GetResult?> parse, string options = "")
        {
            while (true)
            {
                var line = RhinoApp.ReadLine(prompt + options);
                if (line == null || (line.Length == 0 && !acceptNothing)) return GetResult.Cancel;
                if (line.Length == 0) return GetResult.Nothing;
                if (parse(line) is GetResult result) return result;
                RhinoApp.WriteLine("Unknown command option: " + line);
            }
        }
    }

    public class GetPoint : GetBaseClass
    {
        Point3d point;

        /// <summary>Reads a point typed as x,y,z (or x,y).</summary>
        public GetResult Get() => Read(line =>
        {
            var numbers = line.Split(',').Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : (double?)null).ToList();
            if (numbers.Count < 2 || numbers.Count > 3 || numbers.Contains(null)) return null;
            point = new Point3d(numbers[0].Value, numbers[1].Value, numbers.Count == 3 ? numbers[2].Value : 0);
            return GetResult.Point;
        });

        public Point3d Point() => point;
    }

    public class GetString : GetBaseClass
    {
        string result;

        public GetResult Get() => Read(line =>
        {
            result = line;
            return GetResult.String;
        });

        public string StringResult() => result;
    }

    public class OptionToggle
    {
        internal readonly string Off, On;

        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            Off = offValue;
            On = onValue;
        }

        public bool CurrentValue { get; set; }
    }

    public class GetOption : GetBaseClass
    {
        readonly List<(string Name, OptionToggle Toggle)> options = new List<(string, OptionToggle)>();

        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
        {
            options.Add((englishName, toggleValue));
            return options.Count;
        }

        /// <summary>Typing an option's name flips it.</summary>
        public GetResult Get() => Read(line =>
        {
            var option = options.FirstOrDefault(x => string.Equals(x.Name, line, StringComparison.OrdinalIgnoreCase));
            if (option.Toggle == null) return null;
            option.Toggle.CurrentValue = !option.Toggle.CurrentValue;
            return GetResult.Option;
        }, " ( " + string.Join(" ", options.Select(x => x.Name + "=" + (x.Toggle.CurrentValue ? x.Toggle.On : x.Toggle.Off))) + " )");
    }
}

namespace Rhino.UI
{
    public static class Dialogs
    {
        /// <summary>Reads a layer's full path (Parent::Child); Enter, Escape or an unknown layer cancels.</summary>
        public static bool ShowSelectLayerDialog(ref int layerIndex, string dialogTitle, bool showNewLayerButton, bool showSetCurrentButton, ref bool initialSetCurrentState)
        {
            // The two button flags are ignored and initialSetCurrentState is left as passed, while
            // RhinoCommon shows a dialog with those buttons and reports the set-current choice.
            var line = RhinoApp.ReadLine(dialogTitle);
            var index = string.IsNullOrEmpty(line) ? -1 : RhinoDoc.ActiveDoc.Layers.FindByFullPath(line, -1);
            if (index < 0) return false;
            layerIndex = index;
            return true;
        }
    }
}
