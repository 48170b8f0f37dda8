/*
 * Converts a Rhino document into a glTF or GLB file in six reported stages: collecting objects
 * into scenes, resolving instances, extracting geometry, optional merging, building the glTF model
 * and writing it to disk. Scenes come either from the document as currently shown, or from one
 * scene per named layer state. In the layer-state mode, each layer's visibility and the current
 * layer are captured first and put back afterwards. The output format is chosen by
 * settings.Binary.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using System;
using System.IO;
using System.Collections.Generic;
using Rhino.DocObjects.Tables;
using System.Linq;
using Bridavio.Publish.Rhino3d.GltfExport;

namespace Bridavio.Publish.Rhino3d
{
    public class Exporter
    {
        /// <summary>
        /// Exports a RhinoDocument to a .gltf or .glb file (set by extension in path).
        /// </summary>
        /// <param name="rhinoDoc">Document to read geometry from.</param>
        /// <param name="path">Path to gltf or glb file.</param>
        /// <returns>False if export was cancelled, true otherwise.</returns>

        public static bool ExportDocument(
            RhinoDoc rhinoDoc,
            String path,
            BridavioSettings settings,
            bool selectedOnly = false,
            bool exportNamedLayerStates = false)
        {
            RhinoApp.SetCommandPrompt("[1/6] Collecting");
            var exporter = new GltfExport.Parser();
            if (exportNamedLayerStates)
            {
                AddDocumentNamedLayerStates(exporter, rhinoDoc);
            }
            else
            {
                exporter.AddDocument(rhinoDoc, "Rhino", selectedOnly);
            }

            // An empty collection is the only case that returns false, and callers treat it as a
            // cancelled export rather than an error.
            if (exporter.GeometryCount == 0)
            {
                RhinoApp.WriteLine("Export cancelled because no geometry was found.");
                return false;
            }

            RhinoApp.SetCommandPrompt("[2/6] Instancing");
            RhinoApp.Wait();
            exporter.ProcessInstances(out var rhinoObjects);

            RhinoApp.SetCommandPrompt("[3/6] Converting");
            RhinoApp.Wait();

            if (settings.ExplodeBlockInstances || exportNamedLayerStates)
            { // can't export named layer states without doing it instance geo individually
                Parser.ExplodeInstances(rhinoObjects);
            }

            Parser.ExtractGeometry(rhinoObjects, settings);

            if (settings.ReduceDrawCalls)
            {
                RhinoApp.SetCommandPrompt("[4/6] Merging");
                RhinoApp.Wait();
                Parser.MergeComparableGeometry(rhinoObjects);
            }

            RhinoApp.SetCommandPrompt("[5/6] Formatting");
            RhinoApp.Wait();
            // The same document transform is applied to marker positions by QRCommand.GetQRCodes,
            // so the viewer's markers and the exported geometry share one coordinate frame.
            var transform = Conversion.CoordinateTransform(rhinoDoc);

            var writer = GltfExport.Writer.CreateGltf(rhinoDoc, rhinoObjects, exporter.Scenes, settings, transform);

            RhinoApp.SetCommandPrompt("[6/6] Writing");
            RhinoApp.Wait();

            // Write gltf file
            if (settings.Binary)
            {
                File.WriteAllBytes(path, writer.ToBinary());
            }
            else
            {
                File.WriteAllText(path, writer.ToJson(settings.PrettyPrint));
            }

            return true;
        }

        private static void AddDocumentNamedLayerStates(GltfExport.Parser exporter, RhinoDoc doc)
        {
            // Redraw is suspended so that restoring each state does not repaint the views. The
            // previous flag is put back at the end.
            bool viewRedrawEnabled = doc.Views.RedrawEnabled;
            doc.Views.RedrawEnabled = false;

            // The snapshot is taken before any state is restored. For every layer it records
            // visibility, persistent visibility and whether the layer was current, keyed by the
            // Layer object.
            var layerMap = new Dictionary<Layer, LayerVisibility>();
            foreach (Layer layer in doc.Layers)
            {
                layerMap[layer] = new LayerVisibility()
                {
                    IsVisible = layer.IsVisible,
                    PersistentVisibility = layer.GetPersistentVisibility(),
                    IsDefault = layer.Id == doc.Layers.CurrentLayer.Id,
                    Index = layer.Index
                };
            }

            // States are visited in sorted name order, and each one becomes a scene named after
            // the state. Zero-padded names such as 01 and 10 from the sequence command therefore
            // keep their numeric order.
            foreach (var state in doc.NamedLayerStates.Names.OrderBy(x => x))
            {
                doc.NamedLayerStates.Restore(state, Rhino.DocObjects.Tables.RestoreLayerProperties.Current | Rhino.DocObjects.Tables.RestoreLayerProperties.Visibility);
                exporter.AddDocument(doc, state, false);
            }

            // Puts the snapshot back, and makes the layer that was current the current layer again
            // by its index.
            foreach (var kvp in layerMap)
            {
                kvp.Key.SetPersistentVisibility(kvp.Value.PersistentVisibility);
                kvp.Key.IsVisible = kvp.Value.IsVisible;
                if (kvp.Value.IsDefault) doc.Layers.SetCurrentLayerIndex(kvp.Value.Index, true);
            }

            doc.Views.RedrawEnabled = viewRedrawEnabled;
        }

        private struct LayerVisibility
        {
            public int Index;
            public bool IsVisible;
            public bool PersistentVisibility;
            public bool IsDefault;
        }
    }


}
