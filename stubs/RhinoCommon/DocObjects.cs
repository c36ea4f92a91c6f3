// Stand-in for the Rhino SDK (RhinoCommon): document components and objects (ModelComponent, Layer, Group, ObjectAttributes, RhinoObject, InstanceDefinition, InstanceObject, event args).
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects;

/// <summary>Base of every named, indexed entry of a document table.</summary>
public abstract class ModelComponent : Rhino.Runtime.CommonObject
{
    public Guid Id { get; set; }
    public int Index { get; set; } = -1;
    public string Name { get; set; } = string.Empty;
    public bool IsDeleted { get; internal set; }
    public bool IsReference { get; internal set; }

    /// <summary>Rhino's rule for names: not empty, no leading/trailing blanks, no control characters and none of "{}[]()\"".</summary>
    public static bool IsValidComponentName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Trim() != name) return false;
        foreach (char c in name)
            if (char.IsControl(c) || "{}[]()\"".IndexOf(c) >= 0) return false;
        return true;
    }
}

public class Layer : ModelComponent
{
    public Color Color { get; set; } = Color.Black;
    public Guid ParentLayerId { get; set; }
    /// <summary>Set by the layer table: parent names joined with "::".</summary>
    public string FullPath { get; internal set; } = string.Empty;

    internal Layer Copy() => (Layer)MemberwiseClone();
}

public class Group : ModelComponent { }

public enum ObjectLinetypeSource { LinetypeFromLayer = 0, LinetypeFromObject = 1, LinetypeFromParent = 3 }
public enum ObjectPlotWeightSource { PlotWeightFromLayer = 0, PlotWeightFromObject = 1, PlotWeightFromParent = 3 }

public class ObjectAttributes : Rhino.Runtime.CommonObject
{
    private Dictionary<string, string> userStrings = new Dictionary<string, string>();
    private List<int> groups = new List<int>();

    public string Name { get; set; } = string.Empty;
    public int LayerIndex { get; set; }
    public int LinetypeIndex { get; set; } = -1;
    public ObjectLinetypeSource LinetypeSource { get; set; }
    public double PlotWeight { get; set; }
    public ObjectPlotWeightSource PlotWeightSource { get; set; }

    public ObjectAttributes Duplicate()
    {
        var copy = (ObjectAttributes)MemberwiseClone();
        copy.userStrings = new Dictionary<string, string>(userStrings);
        copy.groups = new List<int>(groups);
        copy.CopyUserDataFrom(this);
        return copy;
    }

    public void AddToGroup(int groupIndex)
    {
        if (groupIndex >= 0 && !groups.Contains(groupIndex)) groups.Add(groupIndex);
    }

    public bool SetUserString(string key, string value)
    {
        if (string.IsNullOrEmpty(key)) return false;
        if (value == null) userStrings.Remove(key); else userStrings[key] = value;
        return true;
    }

    public string GetUserString(string key) => key != null && userStrings.TryGetValue(key, out var v) ? v : null;

    public bool DeleteUserString(string key) => key != null && userStrings.Remove(key);
}

/// <summary>An object of a document: its geometry and attributes.</summary>
public class RhinoObject
{
    internal RhinoObject(Guid id, GeometryBase geometry, ObjectAttributes attributes)
    {
        Id = id;
        Geometry = geometry;
        Attributes = attributes;
    }

    public Guid Id { get; }
    public GeometryBase Geometry { get; }
    public ObjectAttributes Attributes { get; internal set; }
    public bool IsDeleted { get; internal set; }
    public ObjectType ObjectType => Geometry?.ObjectType ?? ObjectType.None;
    internal bool Selected { get; set; }
}

/// <summary>A block instance placed in the document.</summary>
public class InstanceObject : RhinoObject
{
    internal InstanceObject(Guid id, InstanceReferenceGeometry geometry, ObjectAttributes attributes, InstanceDefinition definition)
        : base(id, geometry, attributes)
    {
        InstanceDefinition = definition;
    }

    public InstanceDefinition InstanceDefinition { get; }
}

/// <summary>A block definition: its objects are kept outside the model space.</summary>
public class InstanceDefinition : ModelComponent
{
    internal List<RhinoObject> Objects = new List<RhinoObject>();

    public string Description { get; internal set; } = string.Empty;

    public RhinoObject[] GetObjects() => Objects.ToArray();
}

public class RhinoObjectEventArgs : EventArgs
{
    /// <summary>
    /// Carries only the object's id; RhinoCommon's RhinoObjectEventArgs also gives the RhinoObject
    /// itself.
    /// </summary>
    internal RhinoObjectEventArgs(Guid objectId) { ObjectId = objectId; }
    public Guid ObjectId { get; }
}

public class RhinoReplaceObjectEventArgs : EventArgs
{
    /// <summary>
    /// Carries only the id; RhinoCommon's RhinoReplaceObjectEventArgs also gives the old and the
    /// new RhinoObject and the document.
    /// </summary>
    internal RhinoReplaceObjectEventArgs(Guid objectId) { ObjectId = objectId; }
    public Guid ObjectId { get; }
}

public class RhinoModifyObjectAttributesEventArgs : EventArgs
{
    /// <summary>
    /// Carries only the object; RhinoCommon's RhinoModifyObjectAttributesEventArgs also gives the
    /// old and new attributes and the document.
    /// </summary>
    internal RhinoModifyObjectAttributesEventArgs(RhinoObject rhinoObject) { RhinoObject = rhinoObject; }
    public RhinoObject RhinoObject { get; }
}
