/*
 * Places viewer markers as text dots tagged with a user string, and collects them again for
 * publishing. RunCommand uses the selected point objects as locations, or asks for one point when
 * none are selected. It adds one coloured dot per location on the current layer and leaves only
 * the new dots selected. GetQRCodes returns every visible tagged dot, with its position moved by
 * the export coordinate transform. A legacy command name prints a deprecation notice and forwards
 * to the same logic.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using Bridavio.Publish.Rhino3d.GltfExport;

namespace Bridavio.Publish.Rhino3d
{
    public class QRCommand : Command
    {
        public struct QRCode
        {
            public Point3d Point;
            public string Label;
        }

        /// <summary>
        /// Only the presence of this key is checked when markers are collected; the stored value is
        /// not read.
        /// </summary>
        public const string USER_STRING_KEY = "IS_QR_CODE";
        public static System.Drawing.Color CODE_COLOR => System.Drawing.Color.FromArgb(17, 0, 102);

        public QRCommand()
        {
            Instance = this;
        }
        public static QRCommand Instance { get; private set; }

        public override string EnglishName => "BridavioMarker";

        /// <summary>
        /// RunCommand is protected, so this internal entry point lets the legacy command reuse it.
        /// It depends on QRCommand having been constructed, so that Instance is set.
        /// </summary>
        internal static Result RunCommandProxy(RhinoDoc doc, RunMode mode)
        {
            return Instance.RunCommand(doc, mode);
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // try get selected points
            List<Point3d> locations = doc.Objects.GetSelectedObjects(false, false)
                .Where(x => x.ObjectType == ObjectType.Point)
                .Select(x => (x as PointObject).PointGeometry.Location).ToList();
            if (locations.Count() == 0)
            {
                GetPoint point = new GetPoint();
                point.SetCommandPrompt("Select marker location");
                if (point.Get() != GetResult.Point) return Result.Cancel;
                locations = new List<Point3d>() { point.Point() };
            }

            List<Guid> guidsToSelect = new List<Guid>();
            foreach (var loc in locations)
            {
                // The default label is the first four hex characters of a new GUID. When there are
                // several locations, every marker keeps such a generated label.
                string markerLabel = Guid.NewGuid().ToString().Substring(0, 4);
                if (locations.Count == 1)
                {
                    GetString getString = new GetString();
                    getString.SetCommandPrompt("Enter marker label (or skip to generate)");
                    getString.AcceptNothing(true);
                    if (getString.Get() == GetResult.String)
                    {
                        var result = getString.StringResult();
                        // Pressing Enter with no text keeps the generated label.
                        if (result != null && !string.IsNullOrEmpty(result))
                        {
                            markerLabel = result;
                        }
                    }
                }
                
                ObjectAttributes attrs = new ObjectAttributes();
                attrs.SetUserString(USER_STRING_KEY, "1");
                attrs.ColorSource = ObjectColorSource.ColorFromObject;
                attrs.ObjectColor = CODE_COLOR;
                attrs.LayerIndex = doc.Layers.CurrentLayerIndex;

                var guid = doc.Objects.AddTextDot(markerLabel, loc, attrs);
                guidsToSelect.Add(guid);
            }

            // Clearing the selection first means the selection afterwards holds only the markers
            // just added.
            doc.Objects.UnselectAll();
            doc.Objects.Select(guidsToSelect);
            return Result.Success;
        }

        public static List<QRCode> GetQRCodes(RhinoDoc doc)
        {
            var transform = Conversion.CoordinateTransform(doc);
            List<QRCode> qrCodes = new List<QRCode>();
            foreach (var obj in doc.Objects)
            {
                var dotObj = obj as TextDotObject;
                if (dotObj != null)
                {
                    var dot = dotObj.Geometry as TextDot;
                    // Dots that are not visible are left out of the published list.
                    if (dot != null && dotObj.Visible)
                    {
                        if (dotObj.Attributes.GetUserString(USER_STRING_KEY) != null)
                        {
                            // Transforming a copy leaves the dot itself unchanged.
                            var loc = new Point3d(dot.Point);
                            loc.Transform(transform);

                            qrCodes.Add(new QRCode()
                            {
                                Point = loc,
                                Label = dot.Text
                            });
                        }
                    }
                }
            }

            return qrCodes;
        }
    }


    public class LegacyQRCommand : Command
    {

        public LegacyQRCommand()
        {
            Instance = this;
        }
        public static LegacyQRCommand Instance { get; private set; }

        public override string EnglishName => "BridavioQR";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine(EnglishName + " is deprecated and will be removed in a later version. Please use BridavioMarker instead.");
            return QRCommand.RunCommandProxy(doc, mode);
        }
    }
}
