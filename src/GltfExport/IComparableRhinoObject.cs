/*
 * Contract for the wrapped Rhino objects the glTF writer consumes: geometry extraction, layer,
 * scene membership and instance-definition ownership.
 */
using Rhino.DocObjects;
using System;
using System.Collections.Generic;

namespace Bridavio.Publish.Rhino3d.GltfExport
{
    public interface IComparableRhinoObject
    {
        RhinoObject Object { get; }

        bool Append(List<IComparableRhinoObject> others);

        bool ExtractGeometry(Settings settings);
        int LayerIndex { get; }
        HashSet<string> Scenes { get; }
        Guid? InstanceDefinitionOwnerId { get; set; }
    }
}
