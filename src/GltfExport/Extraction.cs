/*
 * Converts Rhino document objects into geometry for glTF export: meshes from surfaces, breps,
 * extrusions, SubDs and mesh objects, polylines from curves, and polyline outlines for dimensions,
 * leaders and text. It also resolves an object's render material and display color from either its
 * layer or its own attributes. Curve tessellation tolerances in Settings are given in meters and
 * are scaled into the document's model units before use. The annotation handlers build a
 * TextEntity from the annotation's text on the world XY plane, shift it using offsets derived from
 * the dimension style and the text's bounding box, map it into place, then explode it into curves
 * and tessellate them.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Bridavio.Publish.Rhino3d.GltfExport {

    internal static class Extraction {

        /*************************************************************/

        internal static bool RequiresTextureCoordinates(ObjectAttributes attribute, RhinoDoc doc) {
            // True only when the resolved render material exists and has its diffuse texture
            // switched on; a null material gives false.
            return GetObjectRenderMaterial(attribute, doc)?.GetTextureOnFromUsage(RenderMaterial.StandardChildSlots.Diffuse) ?? false;
        }

        internal static RenderMaterial GetObjectRenderMaterial(ObjectAttributes attribute, RhinoDoc doc) {
            switch
            (attribute.MaterialSource) {
                case ObjectMaterialSource.MaterialFromLayer:
                    // Uses the layer's material; every other source, including parent and any
                    // unlisted value, falls through to the document material table.
                    return doc.Layers[attribute.LayerIndex].RenderMaterial;
                case ObjectMaterialSource.MaterialFromObject:
                case ObjectMaterialSource.MaterialFromParent:
                default:
                    return doc.Materials[attribute.MaterialIndex].RenderMaterial;
            }
        }

        internal static Color GetObjectColor(ObjectAttributes attribute, RhinoDoc doc) {
            switch (attribute.ColorSource) {
                case ObjectColorSource.ColorFromLayer:
                    // Color sources not listed here fall back to white.
                    return doc.Layers[attribute.LayerIndex].Color;
                case ObjectColorSource.ColorFromObject:
                case ObjectColorSource.ColorFromParent:
                    return attribute.ObjectColor;
                default:
                    return Color.White;
            }
        }

        /***************************************************************/

        internal static void EnsureTextureMapping(RhinoObject source, Mesh target) {
            // Only the enabled bitmap texture of the object's material drives mapping, and only
            // when the object actually has that texture's mapping channel.
            Texture colorTexture = source.GetMaterial(true)?.GetTexture(TextureType.Bitmap);
            if (colorTexture != null && colorTexture.Enabled) {

                int[] channels = source.GetTextureChannels();
                if (channels != null && channels.Length > 0 && channels.Contains(colorTexture.MappingChannelId)) {
                    TextureMapping mapping = source.GetTextureMapping(colorTexture.MappingChannelId, out Transform textureTransform);
                    if (mapping != null) {
                        target.SetTextureCoordinates(mapping, textureTransform, false);
                    }
                }
            }
        }

        internal static Mesh ExtractMesh(RhinoObject obj, MeshingParameters meshingParameters) {
            switch (obj) {
                case SurfaceObject _:
                case BrepObject _:
                case ExtrusionObject _:
                case SubDObject _:
                    // Preview meshes must be created with the requested parameters before
                    // GetMeshes reads them back.
                    obj.CreateMeshes(MeshType.Preview, meshingParameters, false);
                    Mesh[] meshes = obj.GetMeshes(MeshType.Preview);
                    if (meshes != null && meshes.Length >= 1) {
                        // The first entry may be null; for example, [null, m1] creates a new empty
                        // mesh and appends m1, while an array of all nulls returns null.
                        Mesh mesh = meshes[0];
                        for (int i = 1; i < meshes.Length; i++) {
                            Mesh next = meshes[i];
                            if (next != null) {
                                if (mesh == null) {
                                    mesh = new Mesh();
                                }
                                mesh.Append(next);
                            }
                        }

                        // Only extrusions and SubDs get the object's texture mapping applied here.
                        if ((obj.ObjectType == ObjectType.Extrusion || obj.ObjectType == ObjectType.SubD) && mesh != null) {
                            EnsureTextureMapping(obj, mesh);
                        }

                        return mesh;
                    }
                    // No meshes at all falls through to the final null return.
                    break;
                case MeshObject meshObject:
                    // Returned as the object's own mesh, so callers that change it should work on
                    // a duplicate.
                    return meshObject.Geometry as Mesh;
            }
            return null;
        }

        /// <summary>
        /// Brep faces come back as several meshes, which are appended into the first; a SubD is
        /// meshed at subDisplayDensity (default 2); any other geometry type gives null.
        /// </summary>
        internal static Mesh ExtractMesh(GeometryBase obj, MeshingParameters meshingParameters, int subDisplayDensity = 2) {
            switch (obj) {
                case Brep brep:
                    Mesh[] meshes = Mesh.CreateFromBrep(brep, meshingParameters);
                    if (meshes == null || meshes.Length == 0) return null;
                    Mesh mesh = meshes[0];
                    for (int i = 1; i < meshes.Length; i++) {
                        mesh.Append(meshes[i]);
                    }
                    return mesh;
                case SubD subD:
                    return Mesh.CreateFromSubD(subD, subDisplayDensity);
                case Surface surface:
                    return Mesh.CreateFromSurface(surface, meshingParameters);
                case Mesh m:
                    return m;
            }
            return null;
        }

        internal static Polyline ExtractPolyline(CurveObject obj, Settings settings) {
            // Factor that converts meters to model units; in a millimeter model it is 1000, so a
            // 0.01 m tolerance becomes 10.
            double unitScale = RhinoMath.UnitScale(UnitSystem.Meters, obj.Document.ModelUnitSystem);
            return GetPolylineFromCurve(obj.CurveGeometry, settings, unitScale);
        }

        private static Polyline GetPolylineFromCurve(Curve curve, Settings settings, double scalar) {
            // Curves that already are polylines are returned as they are, without any tolerance
            // applied.
            if (curve.TryGetPolyline(out Polyline polyline)) {
                return polyline;
            }
            else if (curve.ToNurbsCurve().ToPolyline(settings.CurveLinearTolerance * scalar, settings.CurveAngleTolerance, settings.CurveMinimumDistance * scalar, 0).TryGetPolyline(out Polyline polyline2)) {
                return polyline2;
            }
            return null;
        }

        internal static PointCloud ExtractPointCloud(PointCloudObject obj) {
            return obj.PointCloudGeometry;
        }

        internal static List<Polyline> ExtractPolylines(AnnotationObjectBase annotationObj, Settings settings) {

            double unitScale = RhinoMath.UnitScale(UnitSystem.Meters, annotationObj.Document.ModelUnitSystem);

            // Annotation types other than these three give null.
            switch (annotationObj.Geometry) {
                case Dimension dimension:
                    return GetPolylinesFromDimension(dimension, settings, unitScale, annotationObj.Document);
                case Leader leader:
                    return GetPolylinesFromLeader(leader, settings, unitScale);
                case TextEntity textEntity:
                    return GetPolylinesFromTextEntity(textEntity, settings, unitScale);
                default:
                    return null;
            }
        }

        private static List<Polyline> GetPolylinesFromTextEntity(TextEntity textEntity, Settings settings, double unitScale) {
            List<Polyline> polylines = new List<Polyline>();
            // Each exploded text outline curve is tessellated, and curves that cannot become
            // polylines are skipped.
            foreach (var curve in textEntity.Explode()) {
                Polyline polyline = GetPolylineFromCurve(curve, settings, unitScale);
                if (polyline != null) {
                    polylines.Add(polyline);
                }
            }
            return polylines;
        }

        /// <summary>
        /// Rich text is tried first and plain text is the fallback; the text starts on world XY at
        /// the origin and is moved into place by the callers.
        /// </summary>
        private static TextEntity GetTextEntityFromAnnotation(AnnotationBase annotation) => TextEntity.CreateWithRichText(annotation.RichText, Plane.WorldXY, annotation.DimensionStyle, annotation.TextIsWrapped, annotation.FormatWidth, annotation.TextRotationRadians)
        ?? TextEntity.Create(annotation.PlainText, Plane.WorldXY, annotation.DimensionStyle, annotation.TextIsWrapped, annotation.FormatWidth, annotation.TextRotationRadians);

        private static List<Polyline> GetPolylinesFromLeader(Leader leader, Settings settings, double unitScale) {
            var textEntity = GetTextEntityFromAnnotation(leader);
            textEntity.TextHorizontalAlignment = leader.LeaderTextHorizontalAlignment;

            // Leader points are 2D coordinates in the leader's plane. The spline style runs a
            // degree-2 control point curve through them and tessellates it; other styles join the
            // points straight.
            Polyline leaderPolyline =
                (leader.LeaderCurveStyle == DimensionStyle.LeaderCurveStyle.Spline) ?
                    GetPolylineFromCurve(Curve.CreateControlPointCurve(leader.Points2D.Select(x => new Point3d(x.X, x.Y, 0)), 2), settings, unitScale) :
                    new Polyline(leader.Points2D.Select(x => new Point3d(x.X, x.Y, 0)));

            if (leader.DimensionStyle.LeaderHasLanding) {
                // The landing extends horizontally from the last point; for example, a landing
                // length of 2 at scale 10 adds a point 20 units further along X.
                Point3d lastPoint = leaderPolyline[leaderPolyline.Count - 1];
                leaderPolyline.Add(new Point3d(lastPoint.X + (leader.LeaderLandingLength * leader.DimensionScale), lastPoint.Y, 0));
            }

            // Text is anchored at the end of the leader or landing and pushed right by the text
            // gap times the dimension scale.
            Point3d textLocation = leaderPolyline[leaderPolyline.Count - 1];
            textLocation.X += leader.DimensionStyle.TextGap * leader.DimensionScale;

            // The text origin is raised by the full box height, half of it, or a text-height
            // measure depending on alignment; Top leaves it where it is.
            switch (leader.LeaderTextVerticalAlignment) {
                case TextVerticalAlignment.Bottom:
                    textLocation.Y += textEntity.GetBoundingBox(false).Diagonal.Y * textEntity.DimensionScale;
                    break;
                case TextVerticalAlignment.Middle:
                    textLocation.Y += textEntity.GetBoundingBox(false).Diagonal.Y / 2 * textEntity.DimensionScale;
                    break;
                case TextVerticalAlignment.BottomOfBoundingBox:
                    textLocation.Y += textEntity.GetBoundingBox(false).Diagonal.Y * textEntity.DimensionScale;
                    break;
                case TextVerticalAlignment.BottomOfTop:
                    textLocation.Y += textEntity.TextHeight * textEntity.DimensionScale;
                    break;
                case TextVerticalAlignment.MiddleOfBottom:
                    textLocation.Y += (textEntity.GetBoundingBox(false).Diagonal.Y - textEntity.TextHeight / 2) * textEntity.DimensionScale;
                    break;
                case TextVerticalAlignment.MiddleOfTop:
                    textLocation.Y += textEntity.TextHeight / 2 * textEntity.DimensionScale;
                    break;
                case TextVerticalAlignment.Top:
                    break;
                default:
                    break;
            }

            // Offsets are applied on world XY first, then one plane-to-plane transform carries the
            // text and the leader line into the leader's plane together.
            textEntity.Transform(Transform.Translation(new Vector3d(textLocation.X, textLocation.Y, 0)));

            Transform WorldToAnnotation = Transform.PlaneToPlane(Plane.WorldXY, leader.Plane);
            textEntity.Transform(WorldToAnnotation);
            leaderPolyline.Transform(WorldToAnnotation);

            // The text outlines come first and the leader line last.
            List<Polyline> polylines = GetPolylinesFromTextEntity(textEntity, settings, unitScale);
            polylines.Add(leaderPolyline);
            return polylines;
        }

        private static List<Polyline> GetPolylinesFromDimension(Dimension dimension, Settings settings, double unitScale, RhinoDoc doc) {
            var textEntity = GetTextEntityFromAnnotation(dimension);

            List<Polyline> dimPolys = new List<Polyline>();

            double x = 0;
            double y = 0;

            // The text's untransformed bounding box sets the offsets; Diagonal.X is its width and
            // Diagonal.Y its height.
            var bbox = textEntity.GetBoundingBox(false);

            switch (dimension) {
                case LinearDimension linearDimension: {
                        linearDimension.Get3dPoints(out var ps, out var pd, out var pl, out var pe1, out var pe2, out var pt);
                        // The first extension line runs from ps past pl by ExtensionLineExtension
                        // times scale; the second does the same from pd past pe1.
                        var v1 = ps - pl;
                        v1.Unitize();
                        dimPolys.Add(new Polyline(new List<Point3d>() { ps, pl - v1 * dimension.DimensionStyle.ExtensionLineExtension * dimension.DimensionScale }));
                        var v2 = pd - pe1;
                        v2.Unitize();
                        dimPolys.Add(new Polyline(new List<Point3d>() { pd, pe1 - v2 * dimension.DimensionStyle.ExtensionLineExtension * dimension.DimensionScale }));
                        var v3 = pl - pe1;
                        v3.Unitize();
                        // The dimension line between pl and pe1 is lengthened at both ends by
                        // DimensionLineExtension times scale.
                        dimPolys.Add(new Polyline(new List<Point3d>() { pl + v3 * dimension.DimensionStyle.DimensionLineExtension * dimension.DimensionScale, pe1 - v3 * dimension.DimensionStyle.DimensionLineExtension * dimension.DimensionScale }));

                        // Text is centered and lifted above the line; for a box 4 wide and 1 high
                        // at scale 2 with gap 0.5, x = -4 and y = 2 + 1 = 3.
                        x -= bbox.Diagonal.X / 2 * dimension.DimensionScale;
                        y += bbox.Diagonal.Y * dimension.DimensionScale;
                        y += dimension.DimensionStyle.TextGap * dimension.DimensionScale;
                        break;
                    }
                case AngularDimension angularDimension: {
                        angularDimension.Get3dPoints(out var pr, out var pd1, out var pd2, out var pe1, out var pe2, out var pt, out var pc);
                        // Extension lines run from each definition point out past its arc end
                        // point.
                        var v1 = pe1 - pd1;
                        v1.Unitize();
                        dimPolys.Add(new Polyline(new List<Point3d>() { pd1, pe1 + v1 * dimension.DimensionStyle.ExtensionLineExtension * dimension.DimensionScale }));
                        var v2 = pe2 - pd2;
                        v2.Unitize();
                        dimPolys.Add(new Polyline(new List<Point3d>() { pd2, pe2 + v2 * dimension.DimensionStyle.ExtensionLineExtension * dimension.DimensionScale }));
                        // The dimension arc passes through pe1, pt and pe2 and is lengthened at
                        // both ends by straight segments.
                        Curve arc = new ArcCurve(new Arc(pe1, pt, pe2)).Extend(CurveEnd.Both, dimension.DimensionStyle.DimensionLineExtension * dimension.DimensionScale, CurveExtensionStyle.Line);
                        dimPolys.Add(GetPolylineFromCurve(arc, settings, unitScale));

                        x -= bbox.Diagonal.X / 2 * dimension.DimensionScale;
                        y += bbox.Diagonal.Y * dimension.DimensionScale;
                        y += dimension.DimensionStyle.TextGap * dimension.DimensionScale;
                        break;
                    }
                case RadialDimension radialDimension: {


                        radialDimension.Get3dPoints(out var ps, out var pe, out var pr, out var pc);
                        // TextPosition is in plane coordinates, so it is mapped from world XY into
                        // the dimension's plane.
                        Transform WorldToAnnotation = Transform.PlaneToPlane(Plane.WorldXY, radialDimension.Plane);
                        var tp = new Point3d(radialDimension.TextPosition.X, radialDimension.TextPosition.Y, 0);
                        tp.Transform(WorldToAnnotation);

                        // One line runs from the arc point to the center, and a second from the
                        // center to the text.
                        dimPolys.Add(new Polyline(new List<Point3d>() { pe, pc }));
                        dimPolys.Add(new Polyline(new List<Point3d>() { pc, tp }));

                        if (radialDimension.CentermarkStyle != DimensionStyle.CenterMarkStyle.None) {
                            // The center mark is a cross whose arms reach CentermarkSize times
                            // scale on each side of the plane origin.
                            var centerPolyX = new Polyline(new List<Point3d>() { new Point3d(-radialDimension.CentermarkSize * dimension.DimensionScale, 0, 0), new Point3d(radialDimension.CentermarkSize * dimension.DimensionScale, 0, 0) });
                            var centerPolyY = new Polyline(new List<Point3d>() { new Point3d(0, -radialDimension.CentermarkSize * dimension.DimensionScale, 0), new Point3d(0, radialDimension.CentermarkSize * dimension.DimensionScale, 0) });
                            centerPolyX.Transform(WorldToAnnotation);
                            centerPolyY.Transform(WorldToAnnotation);
                            dimPolys.Add(centerPolyX);
                            dimPolys.Add(centerPolyY);
                        }


                        // Radial text is raised by half its height and moved right by the text
                        // gap.
                        y += bbox.Diagonal.Y / 2 * dimension.DimensionScale;
                        x += dimension.DimensionStyle.TextGap * dimension.DimensionScale;
                        break;
                    }
                case OrdinateDimension ordinateDimension: {
                        ordinateDimension.Get3dPoints(out var ps, out var pd, out var pl, out var pe, out var pt);
                        // The path continues past pl away from pt by the text width plus two gaps,
                        // times scale, so the line runs beneath the text.
                        var v1 = pl - pt;
                        v1.Unitize();
                        v1 *= (bbox.Diagonal.X + dimension.DimensionStyle.TextGap * 2) * dimension.DimensionScale;
                        var pl2 = pl + v1;
                        dimPolys.Add(new Polyline(new List<Point3d>() { pd, pe, pt, pl, pl2 }));

                        y += bbox.Diagonal.Y * dimension.DimensionScale;
                        y += dimension.DimensionStyle.TextGap * dimension.DimensionScale;
                        x += dimension.DimensionStyle.TextGap * dimension.DimensionScale;
                        break;
                    }
            }

            // Uses the active view's viewport when there is one, otherwise a default viewport. The
            // translation sits on the right of the product, so the x/y offset is applied before
            // the dimension's own text transform.
            var dTransform = dimension.GetTextTransform(doc.Views.ActiveView is Rhino.Display.RhinoView view ? new ViewportInfo(view.ActiveViewport) : new ViewportInfo(), textEntity.DimensionStyle, 1, false) * Transform.Translation(new Vector3d(x, y, 0));
            textEntity.Transform(dTransform);
            // Text outlines are added after the dimension lines.
            dimPolys.AddRange(GetPolylinesFromTextEntity(textEntity, settings, unitScale));
            return dimPolys;
        }
    }
}
