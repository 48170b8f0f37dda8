// Stand-in for Rhino (RhinoCommon): the document's tables and its views (no display: nothing is drawn).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    /// <summary>
    /// Keeps the document's objects, layers, materials and saved layer states in plain lists that
    /// each lookup scans; a named layer state records every layer's visibility and the current
    /// layer index, and restoring writes them back to layers that still exist, as its flags ask.
    /// </summary>
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc doc;
        internal readonly List<RhinoObject> Items = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

        /// <summary>The stand-in has no lights or grips, so only the hidden and selected filters take objects out.</summary>
        public RhinoObject[] FindByFilter(ObjectEnumeratorSettings filter) =>
            Items.Where(x => (filter.HiddenObjects || x.Visible) && (!filter.SelectedObjectsFilter || x.selected)).ToArray();

        /// <summary>
        /// Both arguments are ignored here and every selected object is returned, unlike
        /// RhinoCommon, which leaves lights and grips out when their flags are false.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => Items.Where(x => x.selected).ToList();

        public int Select(IEnumerable<Guid> objectIds)
        {
            var ids = new HashSet<Guid>(objectIds);
            var found = Items.Where(x => ids.Contains(x.Id)).ToList();
            found.ForEach(x => x.selected = true);
            return found.Count;
        }

        public int UnselectAll()
        {
            var found = Items.Where(x => x.selected).ToList();
            found.ForEach(x => x.selected = false);
            return found.Count;
        }

        public Guid AddTextDot(string text, Point3d location, ObjectAttributes attributes)
        {
            var dot = new TextDotObject { geometry = new TextDot(text, location), objectType = ObjectType.TextDot, Attributes = attributes, Document = doc };
            Items.Add(dot);
            return dot.Id;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable : IEnumerable<Layer>
    {
        internal readonly List<Layer> Items = new List<Layer>();

        public Layer this[int index] => Items[index];
        public int CurrentLayerIndex { get; private set; }
        public Layer CurrentLayer => Items[CurrentLayerIndex];

        public Layer FindId(Guid id) => Items.FirstOrDefault(x => x.Id == id);

        public int FindByFullPath(string layerPath, int notFoundReturnValue) =>
            Items.FirstOrDefault(x => x.FullPath == layerPath)?.Index ?? notFoundReturnValue;

        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (layerIndex < 0 || layerIndex >= Items.Count) return false;
            CurrentLayerIndex = layerIndex;
            return true;
        }

        public IEnumerator<Layer> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [Flags]
    public enum RestoreLayerProperties { None = 0, Current = 1, Visibility = 2 }

    public class NamedLayerStateTable
    {
        readonly RhinoDoc doc;
        readonly List<(string Name, Dictionary<Guid, bool> Visible, int Current)> states = new List<(string, Dictionary<Guid, bool>, int)>();

        internal NamedLayerStateTable(RhinoDoc doc) { this.doc = doc; }

        public int Count => states.Count;
        public string[] Names => states.Select(x => x.Name).ToArray();

        /// <summary>Stores each layer's visibility and the current layer under the name.</summary>
        public int Save(string name)
        {
            Delete(name);
            states.Add((name, doc.Layers.ToDictionary(x => x.Id, x => x.IsVisible), doc.Layers.CurrentLayerIndex));
            return states.Count - 1;
        }

        public bool Restore(string name, RestoreLayerProperties properties)
        {
            var index = states.FindIndex(x => x.Name == name);
            if (index < 0) return false;
            var state = states[index];
            if (properties.HasFlag(RestoreLayerProperties.Visibility))
            {
                foreach (var layer in doc.Layers.Where(x => state.Visible.ContainsKey(x.Id)))
                {
                    layer.IsVisible = state.Visible[layer.Id];
                    layer.SetPersistentVisibility(layer.IsVisible);
                }
            }
            if (properties.HasFlag(RestoreLayerProperties.Current)) doc.Layers.SetCurrentLayerIndex(state.Current, true);
            return true;
        }

        public bool Delete(string name) => states.RemoveAll(x => x.Name == name) > 0;
    }

    public class MaterialTable
    {
        internal readonly List<Material> Items = new List<Material>();

        public Material this[int index] => Items[index];
    }

    public class LightTable
    {
        public Rhino.Render.Sun Sun { get; } = new Rhino.Render.Sun();
    }

    public class ViewTable
    {
        public bool RedrawEnabled { get; set; } = true;
        /// <summary>
        /// Always gives a view here, while in Rhino ActiveView can be null when no view is open.
        /// </summary>
        public Rhino.Display.RhinoView ActiveView { get; } = new Rhino.Display.RhinoView();
    }
}

namespace Rhino.Display
{
    public class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
    }

    public class RhinoViewport { }
}
