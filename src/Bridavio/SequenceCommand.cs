/*
 * Builds a numbered series of named layer states from a chosen root layer, one state per selected
 * child layer, so they can later be exported as separate scenes. The user picks a visible root,
 * then sets two toggles: direct children only or every leaf beneath the root, and whether to
 * delete existing states first. For each selected layer, in SortIndex order, all descendants of
 * the root are hidden and that layer and its ancestors are shown. The visibility is then saved
 * under a zero-padded index followed by the layer path below the root.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System.Collections.Generic;
using System.Linq;
using Bridavio.Publish.Rhino3d.GltfExport;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Bridavio.Publish.Rhino3d
{
    public class SequenceCommand : Command
    {
        public SequenceCommand()
        {
            Instance = this;
        }
        public static SequenceCommand Instance { get; private set; }

        public override string EnglishName => "BridavioSequence";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            bool originalCurrentLayer = false; 
            int layerIndex = -1;
            if (!Dialogs.ShowSelectLayerDialog(ref layerIndex, "Select Sequence Root", false, false, ref originalCurrentLayer)) return Result.Cancel;
            var rootLayer = doc.Layers[layerIndex];
            if (!rootLayer.IsVisible) {
                RhinoApp.WriteLine("Root layer is not enabled");
                return Result.Failure;
            }

            OptionToggle recurseOptionToggle = new OptionToggle(true, "Shallow", "Deep");
            OptionToggle deleteOptionToggle = new OptionToggle(true, "No", "Yes");

            GetOption getOption = new GetOption();
            getOption.SetCommandPrompt("Sequence Options");
            getOption.AddOptionToggle("Recurse", ref recurseOptionToggle);
            getOption.AddOptionToggle("Clear", ref deleteOptionToggle);
            getOption.AcceptNothing(true);
            // Picking an option flips its toggle and asks again. Enter finishes and Escape
            // cancels, so both toggles hold their final values after the loop.
            while (true)
            {
                var result = getOption.Get();
                switch (result)
                {
                    case GetResult.Cancel: return Result.Cancel;
                    case GetResult.Nothing: break;
                    default: continue;
                }

                break;
            }


            bool viewRedrawEnabled = doc.Views.RedrawEnabled;
            try
            {
                doc.Views.RedrawEnabled = false;

                if (deleteOptionToggle.CurrentValue)
                {
                    foreach (var state in doc.NamedLayerStates.Names)
                    {
                        doc.NamedLayerStates.Delete(state);
                    }
                }

                // Shallow takes the root's direct children, including ones with children of their
                // own. Deep takes only the leaf layers found by RecurseLayers.
                var children = recurseOptionToggle.CurrentValue ? RecurseLayers(rootLayer) : (rootLayer.GetChildren() ?? new Layer[0]);
                var leaves = children.OrderBy(x => x.SortIndex)
                    .ToList();
                if (leaves.Count == 0)
                {
                    RhinoApp.WriteLine("No valid children found.");
                    return Result.Cancel;
                }

                // The padding width comes from the count plus one: 9 layers give 10, so two digits
                // and names 01 to 09; 99 layers give 100, so three digits.
                int numberOfDecimals = (leaves.Count + 1).ToString().Length;

                // The root and its ancestors are turned on once up front, so each leaf's
                // activation can stop when it reaches an ancestor that is already on.
                ActivateLayerRecursive(doc, rootLayer);
                for(int i = 0; i < leaves.Count; i++) {
                    CreateLayerState(doc, leaves[i], rootLayer, i + 1, numberOfDecimals);
                }
                return Result.Success;
            }
            finally
            {
                doc.Views.RedrawEnabled = viewRedrawEnabled;
            }
        }

        private void DeactivateChildrenRecursive(RhinoDoc doc, Layer root)
        {
            var children = root.GetChildren();
            if (children != null)
            {
                foreach(var child in children)
                {
                    // Layers already off in both senses are skipped along with their subtrees, so
                    // a hidden child's own children keep whatever visibility they had.
                    if(child.IsVisible || child.GetPersistentVisibility()) { 
                        child.IsVisible = false;
                        child.SetPersistentVisibility(false);
                        DeactivateChildrenRecursive(doc, child);
                    }
                }
            }
        }

        private void ActivateLayerRecursive(RhinoDoc doc, Layer layer) {
            // Stops at the first layer that already has both session and persistent visibility on,
            // leaving the rest of its ancestors unchanged.
            if(layer.IsVisible && layer.GetPersistentVisibility()) return;

            layer.IsVisible = true;
            layer.SetPersistentVisibility(true);

            var parentLayer = doc.Layers.FindId(layer.ParentLayerId);
            if (parentLayer != null)
            {
                ActivateLayerRecursive(doc, parentLayer);
            }

        }

        private void CreateLayerState(RhinoDoc doc, Layer current, Layer root, int index, int numberOfDecimals)
        {

            DeactivateChildrenRecursive(doc, root);

            ActivateLayerRecursive(doc, current);

            // Index 3 with width 2 gives 03, and the path appended below turns it into something
            // like 03 | Floors | Level2.
            var name = index.ToString(string.Format("D{0}", numberOfDecimals));

            // get hierarchical name
            GetHierarchicalName(doc, current, root, ref name);

            doc.NamedLayerStates.Save(name);
        }

        private void GetHierarchicalName(RhinoDoc doc, Layer current, Layer root, ref string cName)
        {
            var parentLayer = doc.Layers.FindId(current.ParentLayerId);
            // Recursing first appends the names from just below the root down to the current
            // layer. The root's own name is never added.
            if (parentLayer != null && parentLayer != root)
            {
                GetHierarchicalName(doc, parentLayer, root, ref cName);
            }

            cName += (" | " + current.Name);
        }

        private IEnumerable<Layer> RecurseLayers(Layer root)
        {
            var children = root.GetChildren();

            if (children is null) yield break;

            foreach (var child in children)
            {
                var grandChildren = child.GetChildren();
                if (grandChildren == null || grandChildren.Length == 0)
                {
                    yield return child;
                }
                else
                {
                    foreach (var grandChild in RecurseLayers(child))
                    {
                        yield return grandChild;
                    }
                }
            }
        }
    }
}
