/*
 * Turns Rhino document objects into comparable export units, resolves block placements, extracts
 * geometry and merges equal units. Parser.AddDocument collects visible objects (no lights or
 * grips) per scene, keyed by object id, so an object seen under several scene names keeps one unit
 * carrying all of them. ProcessInstances converts each placed block definition once and caches its
 * content by definition id. It also pushes scene names from placements down into that content and
 * explodes placements whose combined transform fails Conversion.IsTRS. The static ExtractGeometry,
 * MergeComparableGeometry and ExplodeInstances then work on the resulting flat list. Extraction
 * has to come before merging, because point cloud equality reads the extracted cloud.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Bridavio.Publish.Rhino3d.GltfExport
{
    /// <summary>
    /// Wraps a curve or an annotation as a list of polylines. Units that compare equal (same base
    /// comparison, same colour) can be merged into one unit holding all of their polylines.
    /// </summary>
    internal class ComparablePolyline : ComparableObject<List<Rhino.Geometry.Polyline>>, IEquatable<ComparablePolyline>
    {
        /// <summary>
        /// Resolved from the attributes and the owning document on every access. It is part of
        /// equality, so two curves that differ only in colour stay separate.
        /// </summary>
        public Color Color => Extraction.GetObjectColor(Attributes, Object.Document);

        public ComparablePolyline(Rhino.DocObjects.CurveObject obj, Rhino.DocObjects.ObjectAttributes attributes, params string[] scenes) : base(obj, attributes, scenes)
        {
        }
        public ComparablePolyline(Rhino.DocObjects.AnnotationObjectBase obj, Rhino.DocObjects.ObjectAttributes attributes, params string[] scenes) : base(obj, attributes, scenes)
        {
        }

        /// <summary>
        /// Converts the wrapped object to polylines and returns false when Extraction yields
        /// nothing, which makes the static ExtractGeometry drop the unit. An annotation can give
        /// several polylines; a curve gives one, wrapped in a list so both cases share the same
        /// Geometry shape.
        /// </summary>
        public override bool ExtractGeometry(Settings settings)
        {
            switch (Object)
            {
                case Rhino.DocObjects.AnnotationObjectBase a:
                    {
                        if (Extraction.ExtractPolylines(a, settings) is List<Rhino.Geometry.Polyline> polys)
                        {
                            // Pieces built by ParseExplodedRhinoObject carry their placement here;
                            // the identity check skips a pass that would change nothing.
                            if (Transform != Rhino.Geometry.Transform.Identity)
                            {
                                foreach (var p in polys)
                                    p.Transform(Transform);
                            }
                            Geometry = polys;
                            return true;
                        }
                        break;
                    }
                case Rhino.DocObjects.CurveObject c:
                    {
                        if (Extraction.ExtractPolyline(c, settings) is Rhino.Geometry.Polyline poly)
                        {
                            if (Transform != Rhino.Geometry.Transform.Identity)
                                poly.Transform(Transform);
                            Geometry = new List<Rhino.Geometry.Polyline> { poly };
                            return true;
                        }
                        break;
                    }
            }
            return false;
        }

        /// <summary>
        /// Called with the rest of an equal group. The cast holds because Equals only matches
        /// ComparablePolyline, so every member is one; their polylines are appended so this unit
        /// carries the whole group.
        /// </summary>
        protected override bool AppendGeometry(List<IComparableRhinoObject> others)
        {
            foreach (var o in others)
                Geometry.AddRange(((ComparablePolyline)o).Geometry);
            return true;
        }

        public override bool Equals(object obj)
        {
            return obj is ComparablePolyline mo && Equals(mo);
        }

        /// <summary>
        /// Mixes the base hash and the colour with a multiply-and-add pattern; int arithmetic wraps
        /// on overflow in the default unchecked context. Any field added to Equals must be mixed in
        /// here too, so equal units keep equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 572645240;
            hashCode = hashCode * -1521134295 + base.GetHashCode();
            hashCode = hashCode * -1521134295 + Color.GetHashCode();
            return hashCode;
        }

        public bool Equals(ComparablePolyline other)
        {
            return base.Equals(other) && Color == other.Color;
        }
    }

    /// <summary>
    /// Point cloud unit. Clouds are never combined: AppendGeometry returns false, so
    /// MergeComparableGeometry keeps each member of an equal group as its own unit.
    /// </summary>
    internal class ComparablePointCloud : ComparableObject<Rhino.Geometry.PointCloud>, IEquatable<ComparablePointCloud>
    {
        /// <summary>
        /// HasColors and HasNormals read the extracted cloud, so they, Equals and GetHashCode must
        /// not be used before ExtractGeometry has set Geometry.
        /// </summary>
        public bool HasColors => Geometry.ContainsColors;

        public bool HasNormals => Geometry.ContainsNormals;

        public ComparablePointCloud(Rhino.DocObjects.PointCloudObject obj, Rhino.DocObjects.ObjectAttributes attributes, params string[] scenes) : base(obj, attributes, scenes)
        {
        }

        /// <summary>
        /// Returns false when Extraction gives no cloud, so the caller drops the unit; otherwise
        /// the cloud is moved into place by a non-identity Transform.
        /// </summary>
        public override bool ExtractGeometry(Settings settings)
        {
            if (Extraction.ExtractPointCloud(Object as Rhino.DocObjects.PointCloudObject) is Rhino.Geometry.PointCloud m)
            {
                if (Transform != Rhino.Geometry.Transform.Identity)
                    m.Transform(Transform);
                Geometry = m;
                return true;
            }
            return false;
        }

        protected override bool AppendGeometry(List<IComparableRhinoObject> other)
        {
            return false;
        }

        public override bool Equals(object obj)
        {
            return obj is ComparablePointCloud mo && Equals(mo);
        }

        public override int GetHashCode()
        {
            int hashCode = 978214528;
            hashCode = hashCode * -1521134295 + base.GetHashCode();
            hashCode = hashCode * -1521134295 + HasColors.GetHashCode();
            hashCode = hashCode * -1521134295 + HasNormals.GetHashCode();
            return hashCode;
        }

        /// <summary>
        /// Clouds that share the base comparison but differ in whether they have colours or normals
        /// never end up in the same group.
        /// </summary>
        public bool Equals(ComparablePointCloud other)
        {
            return base.Equals(other) && HasNormals == other.HasNormals && HasColors == other.HasColors;
        }
    }

    /// <summary>
    /// Block placement with no geometry of its own: ExtractGeometry just reports success. The
    /// definition's content is handled through Parser's instance cache or by exploding the
    /// placement.
    /// </summary>
    internal class ComparableInstanceReference : ComparableObject<Rhino.DocObjects.InstanceObject>, IEquatable<ComparableInstanceReference>
    {
        public Rhino.DocObjects.InstanceObject InstanceObject => Object as Rhino.DocObjects.InstanceObject;
        public Rhino.Geometry.Transform InstanceTransform => InstanceObject.InstanceXform;
        /// <summary>
        /// Read once at construction from the placed definition. ProcessInstances keys both its
        /// definition lookup and the instance cache with it.
        /// </summary>
        public readonly Guid DefinitionId;

        public ComparableInstanceReference(Rhino.DocObjects.InstanceObject obj, Rhino.DocObjects.ObjectAttributes attributes, params string[] scenes) : base(obj, attributes, scenes)
        {
            DefinitionId = obj.InstanceDefinition.Id;
        }

        public override bool ExtractGeometry(Settings settings)
        {
            return true;
        }

        protected override bool AppendGeometry(List<IComparableRhinoObject> other)
        {
            return false;
        }

        public override bool Equals(object obj)
        {
            return obj is ComparableInstanceReference mo && Equals(mo);
        }

        /// <summary>
        /// Mixes in the placement's own object id, so two different placements are never equal even
        /// with identical transform and definition, and merging never groups them.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = -1721824189;
            hashCode = hashCode * -1521134295 + base.GetHashCode();
            hashCode = hashCode * -1521134295 + InstanceTransform.GetHashCode();
            hashCode = hashCode * -1521134295 + DefinitionId.GetHashCode();
            hashCode = hashCode * -1521134295 + InstanceObject.Id.GetHashCode();
            return hashCode;
        }

        public bool Equals(ComparableInstanceReference other)
        {
            return base.Equals(other) && InstanceTransform == other.InstanceTransform && DefinitionId == other.DefinitionId && other.InstanceObject.Id == InstanceObject.Id;
        }
    }

    /// <summary>
    /// Collects objects from one or more AddDocument calls and turns block structures into one flat
    /// list of comparable units.
    /// </summary>
    internal class Parser
    {
        /// <summary>
        /// One entry per AddDocument call, in call order, even when a name repeats.
        /// </summary>
        public readonly List<string> Scenes = new List<string>();
        /// <summary>
        /// One unit per top-level object id.
        /// </summary>
        private readonly Dictionary<Guid, IComparableRhinoObject> collectedObjects = new Dictionary<Guid, IComparableRhinoObject>();
        /// <summary>
        /// Maps a definition id to the units converted from that definition's visible content, plus
        /// the pieces of its exploded nested placements. PrepareInstanceReferences reads it to push
        /// scene names into definition content.
        /// </summary>
        private readonly Dictionary<Guid, List<IComparableRhinoObject>> instanceCache = new Dictionary<Guid, List<IComparableRhinoObject>>();

        /// <summary>
        /// Counts top-level units only; content converted from definitions is not included.
        /// </summary>
        public int GeometryCount => collectedObjects.Count;

        /// <summary>
        /// Call once per scene; the scene name is stored on each new unit and added to units that
        /// already exist.
        /// </summary>
        public void AddDocument(Rhino.RhinoDoc doc, string sceneName, bool selectedOnly = false)
        {
            Scenes.Add(sceneName);

            // Hidden objects, lights and grips are left out; with selectedOnly set, only selected
            // objects are returned.
            var filter = new Rhino.DocObjects.ObjectEnumeratorSettings()
            {
                HiddenObjects = false,
                SelectedObjectsFilter = selectedOnly,
                IncludeLights = false,
                IncludeGrips = false
            };

            var objects = doc.Objects.FindByFilter(filter);

            foreach (var c in objects)
            {
                // Object id already collected by an earlier call: only the new scene name is
                // recorded on the existing unit.
                if (collectedObjects.TryGetValue(c.Id, out var existing))
                    existing.Scenes.Add(sceneName);
                else
                {
                    var comparable = ParseRhinoObject(c, sceneName);

                    // Object types that ParseRhinoObject doesn't handle come back null and are
                    // skipped.
                    if (comparable != null)
                        collectedObjects.Add(c.Id, comparable);
                }
            }
        }
        /// <summary>
        /// Picks the wrapper by runtime type, testing InstanceObject first; surface, brep, mesh,
        /// extrusion and SubD objects all become ComparableMesh. For definition content it is
        /// called with a null scene name; PrepareInstanceReferences adds scenes to that content
        /// later.
        /// </summary>
        static IComparableRhinoObject ParseRhinoObject(Rhino.DocObjects.RhinoObject obj, string sceneName)
        {
            switch (obj)
            {
                case Rhino.DocObjects.InstanceObject inst:
                    return new ComparableInstanceReference(inst, obj.Attributes, sceneName);
                case Rhino.DocObjects.SurfaceObject:
                case Rhino.DocObjects.BrepObject:
                case Rhino.DocObjects.MeshObject:
                case Rhino.DocObjects.ExtrusionObject:
                case Rhino.DocObjects.SubDObject:
                    return new ComparableMesh(obj, obj.Attributes, sceneName);
                case Rhino.DocObjects.PointCloudObject pcd:
                    return new ComparablePointCloud(pcd, obj.Attributes, sceneName);
                case Rhino.DocObjects.CurveObject curve:
                    return new ComparablePolyline(curve, obj.Attributes, sceneName);
                case Rhino.DocObjects.AnnotationObjectBase annotation:
                    return new ComparablePolyline(annotation, obj.Attributes, sceneName);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Variant for exploded pieces. It uses the attributes and transform that Explode returned,
        /// gives every result the caller's scenes, and has no instance case, so any instance object
        /// among the pieces returns null and is skipped.
        /// </summary>
        internal static IComparableRhinoObject ParseExplodedRhinoObject(Rhino.DocObjects.RhinoObject obj, Rhino.DocObjects.ObjectAttributes attributes,
            Rhino.Geometry.Transform transform, HashSet<string> scenes)
        {
            switch (obj)
            {
                case Rhino.DocObjects.SurfaceObject:
                case Rhino.DocObjects.BrepObject:
                case Rhino.DocObjects.MeshObject:
                case Rhino.DocObjects.ExtrusionObject:
                case Rhino.DocObjects.SubDObject:
                    return new ComparableMesh(obj, attributes, scenes.ToArray()) { Transform = transform };
                case Rhino.DocObjects.PointCloudObject pcd:
                    return new ComparablePointCloud(pcd, attributes, scenes.ToArray()) { Transform = transform };
                case Rhino.DocObjects.CurveObject curve:
                    return new ComparablePolyline(curve, attributes, scenes.ToArray()) { Transform = transform };
                case Rhino.DocObjects.AnnotationObjectBase annotation:
                    return new ComparablePolyline(annotation, attributes, scenes.ToArray()) { Transform = transform };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Call after all AddDocument calls. Returns the collected units together with converted
        /// definition content and explode pieces, all in one list.
        /// </summary>
        public void ProcessInstances(out List<IComparableRhinoObject> objects)
        {
            objects = collectedObjects.Values.ToList();

            // Writing by key keeps each definition once, so a definition with many top-level
            // placements is prepared once.
            Dictionary<Guid, Rhino.DocObjects.InstanceDefinition> lookup = new Dictionary<Guid, Rhino.DocObjects.InstanceDefinition>();

            foreach (var instance in objects.OfType<ComparableInstanceReference>())
            {
                lookup[instance.DefinitionId] = instance.InstanceObject.InstanceDefinition;
                // Starts each top-level definition with an empty cache entry, which
                // PrepareInstanceDefinitions then fills.
                instanceCache[instance.DefinitionId] = new List<IComparableRhinoObject>();
            }

            // Shared across the loop, so a definition reached through several placements or
            // several definitions is converted only once.
            HashSet<Guid> processedDefinitions = new HashSet<Guid>();
            foreach (var instDef in lookup.Values.ToArray())
                PrepareInstanceDefinitions(instDef, processedDefinitions, objects, Rhino.Geometry.Transform.Identity);
            // Runs over the now larger list with identity as the compound. It gives scene names to
            // definition content reached through TRS placements and explodes placements that fail
            // Conversion.IsTRS.
            PrepareInstanceReferences(objects, Rhino.Geometry.Transform.Identity, objects);

            // Definition-owned units that ended with no scene are removed from the export list.
            foreach (var obj in objects.Where(x => x.Scenes.Count == 0 && x.InstanceDefinitionOwnerId.HasValue).ToArray())
                objects.Remove(obj);
        }

        /// <summary>
        /// compound is the product of the enclosing placements' transforms. The references are
        /// snapshotted with ToArray because fullObjList can be the same list being read, and it
        /// receives explode pieces during the loop.
        /// </summary>
        private void PrepareInstanceReferences(List<IComparableRhinoObject> objsToParse, Rhino.Geometry.Transform compound,
            List<IComparableRhinoObject> fullObjList)
        {
            foreach (var c in objsToParse.OfType<ComparableInstanceReference>().ToArray())
            {
                // Only the combined transform is tested, so a placement that would pass on its own
                // can still be exploded once the outer placements' transforms are included.
                var full = compound * c.InstanceTransform;

                if (!Conversion.IsTRS(full))
                {
                    // Each piece's transform is prefixed with compound so it lands where the outer
                    // placements put it. Hidden pieces are skipped.
                    c.InstanceObject.Explode(true, out var exploded, out var attribs, out var transforms);
                    for (int i = 0; i < exploded.Length; i++)
                    {
                        if (!exploded[i].Visible) continue;

                        if (ParseExplodedRhinoObject(exploded[i], attribs[i], compound * transforms[i], c.Scenes) is IComparableRhinoObject converted)
                            fullObjList.Add(converted);
                    }
                }
                else if (instanceCache.TryGetValue(c.DefinitionId, out var cached))
                {
                    // The placement's scenes flow into every unit of its definition. They then
                    // pass on to nested placements through the recursive call with the full
                    // transform.
                    foreach (var obj in cached)
                        foreach (var scene in c.Scenes)
                            obj.Scenes.Add(scene);

                    PrepareInstanceReferences(cached, full, fullObjList);
                }
            }
        }

        /// <summary>
        /// Converts a definition's visible content, tags it with the owner id and records it in
        /// instanceCache and fullObjList. Nested placements whose full transform fails
        /// Conversion.IsTRS are replaced by their pieces; the others recurse into their own
        /// definition.
        /// </summary>
        private void PrepareInstanceDefinitions(Rhino.DocObjects.InstanceDefinition definition, HashSet<Guid> processedDefinitions,
            List<IComparableRhinoObject> fullObjList, Rhino.Geometry.Transform compound)
        {
            // Whichever path reaches a definition first fixes its compound, and with it which of
            // that definition's nested placements get exploded.
            if (!processedDefinitions.Contains(definition.Id))
            {
                processedDefinitions.Add(definition.Id);

                var converted = definition.GetObjects().Where(x => x.Visible)
                    .Select(x => ParseRhinoObject(x, null)).Where(x => x != null).ToList();

                foreach (var obj in converted)
                {
                    obj.InstanceDefinitionOwnerId = definition.Id;

                    // Nested definitions get no entry from ProcessInstances, so one is created on
                    // first use.
                    if (!instanceCache.TryGetValue(definition.Id, out var list))
                    {
                        list = new List<IComparableRhinoObject>();
                        instanceCache[definition.Id] = list;
                    }

                    list.Add(obj);
                }

                fullObjList.AddRange(converted);

                // converted is a separate list, so removing an exploded placement from fullObjList
                // and from the cache below doesn't disturb this loop.
                foreach (var instance in converted.OfType<ComparableInstanceReference>())
                {
                    var full = compound * instance.InstanceTransform;

                    if (!Conversion.IsTRS(full))
                    {
                        instance.InstanceObject.Explode(true, out var exploded, out var attribs, out var transforms);

                        for (int i = 0; i < exploded.Length; i++)
                        {
                            if (!exploded[i].Visible) continue;

                            // Unlike the explode in PrepareInstanceReferences, transforms[i] is
                            // used without compound, so pieces stay relative to this definition
                            // and are tagged with its id like the rest of its content.
                            if (ParseExplodedRhinoObject(exploded[i], attribs[i], transforms[i], instance.Scenes) is IComparableRhinoObject converted2)
                            {
                                converted2.InstanceDefinitionOwnerId = definition.Id;
                                instanceCache[definition.Id].Add(converted2);
                                fullObjList.Add(converted2);
                            }
                        }

                        // The placement is replaced by its pieces in both lists, so later steps
                        // see only the pieces.
                        fullObjList.Remove(instance);
                        instanceCache[definition.Id].Remove(instance);
                    }
                    else
                    {
                        PrepareInstanceDefinitions(instance.InstanceObject.InstanceDefinition, processedDefinitions, fullObjList, full);
                    }
                }
            }
        }

        /// <summary>
        /// Groups units by Equals and GetHashCode and rebuilds objs from the groups. In each group
        /// the first unit stays and is asked to Append the rest. If that returns false, as point
        /// clouds and placements do, the rest are added back one by one.
        /// </summary>
        public static void MergeComparableGeometry(List<IComparableRhinoObject> objs)
        {
            Dictionary<IComparableRhinoObject, List<IComparableRhinoObject>> lookup = new Dictionary<IComparableRhinoObject, List<IComparableRhinoObject>>();

            foreach (var o in objs)
            {
                if (!lookup.TryGetValue(o, out var list))
                {
                    list = new List<IComparableRhinoObject>() { o };
                    lookup.Add(o, list);
                }
                else
                    list.Add(o);
            }

            // Every unit is held in lookup at this point and is put back into objs below.
            objs.Clear();

            foreach (var l in lookup.Values)
            {
                if (l.Count == 1)
                    objs.Add(l[0]);
                else
                {
                    var first = l[0];
                    l.RemoveAt(0);
                    objs.Add(first);
                    if (!first.Append(l))
                        objs.AddRange(l);
                }
            }
        }

        /// <summary>
        /// Runs from the end so RemoveAt never shifts an index still to be visited. A unit is
        /// dropped when extraction returns false or throws; the log message tells whether the
        /// object itself was invalid.
        /// </summary>
        internal static void ExtractGeometry(List<IComparableRhinoObject> objs, Settings settings)
        {
            for (int i = objs.Count - 1; i >= 0; i--)
            {
                try
                {
                    if (!objs[i].ExtractGeometry(settings))
                        objs.RemoveAt(i);
                }
                catch (Exception e)
                {
                    if (!objs[i].Object.IsValid)
                    {
                        Rhino.RhinoApp.WriteLine($"Skipped bad object {objs[i].Object.Id}");
                        objs.RemoveAt(i);
                    }
                    else
                    {
                        Rhino.RhinoApp.WriteLine($"Exception while extracting geometry from object {objs[i].Object.Id}:" + e.Message);
                        objs.RemoveAt(i);
                    }
                }
            }
        }

        internal static void ExplodeInstances(List<IComparableRhinoObject> objs)
        {
            List<IComparableRhinoObject> resultList = new List<IComparableRhinoObject>();

            // Walks backwards for the same index reason as ExtractGeometry. Pieces go to
            // resultList and are appended after the loop, so they are never revisited.
            for (int i = objs.Count - 1; i >= 0; i--)
            {
                // nested placements come with their top-level one, and non-TRS ones were exploded when instancing
                if (objs[i] is ComparableInstanceReference instance && !instance.InstanceDefinitionOwnerId.HasValue && Conversion.IsTRS(instance.InstanceTransform))
                {
                    // Pieces keep the transforms Explode returned and take the placement's scenes;
                    // the placement itself is then removed from the list.
                    instance.InstanceObject.Explode(true, out var exploded, out var attribs, out var transforms);
                    for (int j = 0; j < exploded.Length; j++)
                    {
                        if (ParseExplodedRhinoObject(exploded[j], attribs[j], transforms[j], instance.Scenes) is IComparableRhinoObject converted)
                            resultList.Add(converted);
                    }
                    objs.RemoveAt(i);
                }
            }
            objs.AddRange(resultList);
        }
    }
}
