/*
 * Wraps a Rhino object, its attributes and its scene names so that export objects can be grouped
 * by equality and their meshes merged. Equality ignores the geometry and the wrapped Rhino object.
 * It compares the scene names, the layer index and the instance definition owner id, and for
 * meshes also whether vertex colors, texture coordinates and normals are present and which render
 * material id applies. Callers set InstanceDefinitionOwnerId and Transform, call ExtractGeometry
 * to fill Geometry, then call Append to merge the geometry of equal wrappers into this one.
 * GetHashCode mixes the same keys as Equals, so equal wrappers hash alike.
 */
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bridavio.Publish.Rhino3d.GltfExport {

    internal abstract class ComparableObject<T> : IComparableRhinoObject, IEquatable<ComparableObject<T>> {

        /*************************************************************/

        protected abstract bool AppendGeometry(List<IComparableRhinoObject> others);

        public readonly ObjectAttributes Attributes;

        public T Geometry { get; protected set; }

        public RhinoObject Object { get; private set; }

        public int LayerIndex => Attributes.LayerIndex;

        /// <summary>
        /// Equals and GetHashCode join these names with commas in the set's enumeration order.
        /// </summary>
        public HashSet<string> Scenes { get; } = new HashSet<string>();

        /// <summary>
        /// When set, ExtractGeometry transforms a duplicate of the mesh rather than the mesh it was
        /// handed.
        /// </summary>
        public Guid? InstanceDefinitionOwnerId { get; set; } = null;

        /// <summary>
        /// Applied to the extracted mesh only when it differs from identity; only subclasses can
        /// read it.
        /// </summary>
        public Transform Transform { protected get; set; } = Transform.Identity;

        /*************************************************************/

        public ComparableObject(RhinoObject obj, ObjectAttributes attributes, params string[] scenes) {
            this.Object = obj;
            // Null scene names are dropped, so ("A", null) yields a set holding only "A".
            foreach (string scene in scenes.Where(x => x != null)) {
                Scenes.Add(scene);
            }
            this.Attributes = attributes;
        }

        public abstract bool ExtractGeometry(Settings settings);

        /// <summary>
        /// For ComparableMesh every entry in others must be a ComparableMesh whose Geometry is
        /// already extracted.
        /// </summary>
        public bool Append(List<IComparableRhinoObject> others) => AppendGeometry(others);

        /*************************************************************/

        public override bool Equals(object obj) {
            return obj is ComparableObject<T> other && Equals(other);
        }

        public bool Equals(ComparableObject<T> other) {
            // A null set counts as -1, so the counts can only match when both sides agree on null.
            int n = other.Scenes?.Count ?? -1;
            int m = Scenes?.Count ?? -1;
            if (n != m)
                return false;

            if (Scenes != null) {
                // For example, {"A","B"} gives "A,B", and both sides must produce the identical
                // string.
                string a = string.Join(",", Scenes);
                string b = string.Join(",", other.Scenes);
                if (a != b)
                    return false;
            }
            if (other.Attributes.LayerIndex != this.Attributes.LayerIndex)
                return false;
            // Two null owner ids compare equal, so objects outside any instance definition can
            // still group together.
            if (other.InstanceDefinitionOwnerId != this.InstanceDefinitionOwnerId)
                return false;
            return true;
        }

        public override int GetHashCode() {
            // Multiply-and-add combining over the same three keys that Equals compares.
            int hash = 2030775594;
            hash = hash * -1521134295 + (Scenes == null ? 0 : string.Join(",", this.Scenes).GetHashCode());
            hash = hash * -1521134295 + this.Attributes.LayerIndex.GetHashCode();
            hash = hash * -1521134295 + this.InstanceDefinitionOwnerId.GetHashCode();
            return hash;
        }

        /*************************************************************/

    }

    internal class ComparableMesh : ComparableObject<Mesh>, IEquatable<ComparableMesh> {

        /// <summary>
        /// With no Geometry both sides are null and compare equal, so this and the two flags below
        /// are true before extraction.
        /// </summary>
        public bool HasVertexColors => Geometry?.VertexColors.Count == Geometry?.Vertices.Count;

        public bool HasTextureCoordinates => Geometry?.TextureCoordinates.Count == Geometry?.Vertices.Count;

        /// <summary>
        /// Returns <see cref="true"/> if number of normals is equal to number of vertices.
        /// </summary>
        public bool HasNormals => Geometry?.Normals.Count == Geometry?.Vertices.Count;

        /// <summary>
        /// Looked up again on each access, from the layer or the document material table depending
        /// on MaterialSource.
        /// </summary>
        public RenderMaterial RenderMaterial => Extraction.GetObjectRenderMaterial(Attributes, Object.Document);

        /*************************************************************/

        public ComparableMesh(RhinoObject obj, ObjectAttributes attributes, params string[] scenes) : base(obj, attributes, scenes) { }

        public override bool ExtractGeometry(Settings settings) {
            // Settings.UseFineMesh picks quality render meshing over fast render meshing; returns
            // false when no mesh is produced.
            Mesh m = Extraction.ExtractMesh(Object, settings.UseFineMesh ? MeshingParameters.QualityRenderMesh : MeshingParameters.FastRenderMesh);
            if (m != null) {
                if (InstanceDefinitionOwnerId.HasValue) {
                    m = m.DuplicateMesh();
                }
                if (Transform != Transform.Identity) {
                    m.Transform(Transform);
                }
                // Removes vertices that no face references, after the transform, so merged meshes
                // carry no stray points.
                m.Vertices.CullUnused();
                Geometry = m;
                return true;
            }
            return false;
        }
        protected override bool AppendGeometry(List<IComparableRhinoObject> others) {
            // A non-mesh entry yields null from the cast, and reading Geometry then throws.
            IEnumerable<Mesh> meshes = others.Select(other => (other as ComparableMesh).Geometry);
            Geometry.Append(meshes);
            return true;
        }

        /*************************************************************/

        public override bool Equals(object obj) {
            return obj is ComparableMesh other && Equals(other);
        }

        public bool Equals(ComparableMesh other) {
            if (base.Equals(other)) {
                if (HasVertexColors != other.HasVertexColors) return false;
                if (HasTextureCoordinates != other.HasTextureCoordinates) return false;
                if (HasNormals != other.HasNormals) return false;
                Guid? a = RenderMaterial?.Id;
                Guid? b = other.RenderMaterial?.Id;
                if (a.HasValue != b.HasValue) return false;
                // Two objects that both lack a render material are equal on this key.
                if (!a.HasValue) return true;
                return a.Value == b.Value;
            }
            return false;
        }

        public override int GetHashCode() {
            int hash = 978214528;
            hash = hash * -1521134295 + base.GetHashCode();
            hash = hash * -1521134295 + this.HasVertexColors.GetHashCode();
            hash = hash * -1521134295 + this.HasTextureCoordinates.GetHashCode();
            hash = hash * -1521134295 + this.HasNormals.GetHashCode();
            // A missing render material contributes 0, matching Equals, which treats two missing
            // materials as equal.
            hash = hash * -1521134295 + (RenderMaterial == null ? 0 : RenderMaterial.Id.GetHashCode());
            return hash;
        }

        /*************************************************************/

    }

}
