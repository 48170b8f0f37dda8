// Stand-in for Rhino (RhinoCommon): text, leaders and dimensions. Text is drawn as the glyph outlines
// of the default font (SkiaSharp); dimensions and leaders hand back the points they were given.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using SkiaSharp;

namespace Rhino.DocObjects
{
    public enum TextVerticalAlignment { Top, MiddleOfTop, BottomOfTop, Middle, MiddleOfBottom, Bottom, BottomOfBoundingBox }
    public enum TextHorizontalAlignment { Left, Center, Right, Auto }

    /// <summary>Plain default values, in model units.</summary>
    public class DimensionStyle
    {
        public enum LeaderCurveStyle { None, Polyline, Spline }
        public enum CenterMarkStyle { None, Mark, MarkAndLines }

        public bool LeaderHasLanding { get; set; } = true;
        public double TextGap { get; set; } = 0.5;
        public double ExtensionLineExtension { get; set; } = 1;
        public double DimensionLineExtension { get; set; }
    }

    public class ViewportInfo
    {
        public ViewportInfo() { }
        /// <summary>
        /// The viewport is ignored here and the object holds nothing, whereas Rhino's constructor
        /// copies the viewport's camera and projection into the new ViewportInfo.
        /// </summary>
        public ViewportInfo(Rhino.Display.RhinoViewport rhinoViewport) { }
    }
}

namespace Rhino.Geometry
{
    public abstract class AnnotationBase : GeometryBase
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
        public string PlainText { get; set; } = "";
        /// <summary>
        /// This stub gives back the plain text, whereas Rhino's RichText holds the text as RTF
        /// together with its formatting.
        /// </summary>
        public string RichText => PlainText;
        public DimensionStyle DimensionStyle { get; set; } = new DimensionStyle();
        /// <summary>
        /// These four are fixed values in this stub; in Rhino they reflect each annotation's own
        /// wrapping, wrap width, text rotation and dimension scale.
        /// </summary>
        public bool TextIsWrapped => false;
        public double FormatWidth => 0;
        public double TextRotationRadians => 0;
        public double DimensionScale => 1;
        public double TextHeight { get; set; } = 1;

        public override bool Transform(Transform xform)
        {
            var plane = Plane;
            var done = plane.Transform(xform);
            Plane = plane;
            return done;
        }
    }

    public class TextEntity : AnnotationBase
    {
        public TextHorizontalAlignment TextHorizontalAlignment { get; set; }

        /// <summary>
        /// The wrapped, rectWidth and rotationRadians arguments are ignored here, so the text is
        /// never wrapped or rotated, while Rhino's Create applies them to the new text.
        /// </summary>
        public static TextEntity Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians) =>
            new TextEntity { PlainText = text, Plane = plane, DimensionStyle = style };

        /// <summary>
        /// This stub stores the RTF string unparsed as plain text, whereas Rhino reads both the
        /// text and its formatting from it.
        /// </summary>
        public static TextEntity CreateWithRichText(string richTextString, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians) =>
            Create(richTextString, plane, style, wrapped, rectWidth, rotationRadians);

        /// <summary>The outlines of the glyphs, each contour sampled into a polyline, TextHeight high, in the text's plane.</summary>
        public Curve[] Explode()
        {
            using var font = new SKFont(SKTypeface.Default, (float)TextHeight);
            using var path = font.GetTextPath(PlainText, new SKPoint(0, 0));
            using var measure = new SKPathMeasure(path, false);
            var toPlane = Geometry.Transform.PlaneToPlane(Plane.WorldXY, Plane);
            var curves = new List<Curve>();
            do
            {
                var length = measure.Length;
                if (length <= 0) continue;
                var count = Math.Max(2, (int)Math.Ceiling(length / (TextHeight / 16)));
                curves.Add(new PolylineCurve(Enumerable.Range(0, count + 1).Select(i =>
                {
                    measure.GetPosition(length * i / count, out var p);
                    return toPlane.Apply(new Point3d(p.X, -p.Y, 0));
                })));
            }
            while (measure.NextContour());
            return curves.ToArray();
        }

        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Explode().SelectMany(c => c.Points));
    }

    public class Leader : AnnotationBase
    {
        public Point2d[] Points2D { get; set; } = new Point2d[0];
        public DimensionStyle.LeaderCurveStyle LeaderCurveStyle { get; set; } = DimensionStyle.LeaderCurveStyle.Polyline;
        public double LeaderLandingLength { get; set; } = 1;
        public TextVerticalAlignment LeaderTextVerticalAlignment { get; set; } = TextVerticalAlignment.Middle;
        public TextHorizontalAlignment LeaderTextHorizontalAlignment { get; set; }

        public override GeometryBase Duplicate()
        {
            var copy = (Leader)MemberwiseClone();
            copy.Points2D = (Point2d[])Points2D.Clone();
            return copy;
        }
    }

    /// <summary>A dimension of the stand-in holds its 3d points in the order Get3dPoints hands them out; the last is its text point.</summary>
    public abstract class Dimension : AnnotationBase
    {
        internal Point3d[] Points = new Point3d[0];

        internal Point3d TextPoint => Points[Points.Length - 1];

        /// <summary>Moves world XY to the dimension's plane at its text point.</summary>
        public Transform GetTextTransform(ViewportInfo viewport, DimensionStyle style, double textScale, bool drawForward) =>
            Geometry.Transform.PlaneToPlane(Plane.WorldXY, new Plane(TextPoint, Plane.XAxis, Plane.YAxis));

        public override bool Transform(Transform xform)
        {
            Points = Points.Select(xform.Apply).ToArray();
            return base.Transform(xform);
        }

        public override GeometryBase Duplicate()
        {
            var copy = (Dimension)MemberwiseClone();
            copy.Points = (Point3d[])Points.Clone();
            return copy;
        }
    }

    public class LinearDimension : Dimension
    {
        public bool Get3dPoints(out Point3d extensionLine1End, out Point3d extensionLine2End, out Point3d arrowhead1End, out Point3d arrowhead2End, out Point3d dimlinepoint, out Point3d textpoint)
        {
            extensionLine1End = Points[0]; extensionLine2End = Points[1]; arrowhead1End = Points[2];
            arrowhead2End = Points[3]; dimlinepoint = Points[4]; textpoint = Points[5];
            return true;
        }
    }

    public class AngularDimension : Dimension
    {
        public bool Get3dPoints(out Point3d centerpoint, out Point3d defpoint1, out Point3d defpoint2, out Point3d arrowpoint1, out Point3d arrowpoint2, out Point3d dimlinepoint, out Point3d textpoint)
        {
            centerpoint = Points[0]; defpoint1 = Points[1]; defpoint2 = Points[2]; arrowpoint1 = Points[3];
            arrowpoint2 = Points[4]; dimlinepoint = Points[5]; textpoint = Points[6];
            return true;
        }
    }

    public class RadialDimension : Dimension
    {
        public Point2d TextPosition
        {
            get
            {
                var v = TextPoint - Plane.Origin;
                return new Point2d(v * Plane.XAxis, v * Plane.YAxis);
            }
        }

        public DimensionStyle.CenterMarkStyle CentermarkStyle { get; set; } = DimensionStyle.CenterMarkStyle.Mark;
        public double CentermarkSize { get; set; } = 1;

        public bool Get3dPoints(out Point3d centerPoint, out Point3d radiusPoint, out Point3d dimlinePoint, out Point3d kneePoint)
        {
            centerPoint = Points[0]; radiusPoint = Points[1]; dimlinePoint = Points[2]; kneePoint = Points[3];
            return true;
        }
    }

    public class OrdinateDimension : Dimension
    {
        public bool Get3dPoints(out Point3d basepoint, out Point3d defpoint, out Point3d leaderpoint, out Point3d kinkpoint1, out Point3d kinkpoint2)
        {
            basepoint = Points[0]; defpoint = Points[1]; leaderpoint = Points[2]; kinkpoint1 = Points[3]; kinkpoint2 = Points[4];
            return true;
        }
    }
}
