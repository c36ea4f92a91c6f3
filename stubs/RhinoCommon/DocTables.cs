// Stand-in for the Rhino SDK (RhinoCommon): the document tables (objects, layers, groups, blocks, dimension styles, linetypes, views).
using System.Collections;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

/// <summary>A table of components kept by index; deleted entries keep their slot.</summary>
public abstract class CommonComponentTable<T> : IEnumerable<T> where T : ModelComponent
{
    internal readonly List<T> Items = new List<T>();

    public int Count => Items.Count;

    public T this[int index] => index >= 0 && index < Items.Count ? Items[index] : null;

    public T FindId(Guid id) => id == Guid.Empty ? null : Items.FirstOrDefault(c => c.Id == id);

    internal int Append(T component)
    {
        component.Index = Items.Count;
        if (component.Id == Guid.Empty) component.Id = Guid.NewGuid();
        Items.Add(component);
        return component.Index;
    }

    internal T FindLiveName(string name)
        => Items.FirstOrDefault(c => !c.IsDeleted && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class ObjectTable : IEnumerable<RhinoObject>
{
    private readonly RhinoDoc doc;
    private readonly List<RhinoObject> objects = new List<RhinoObject>();

    internal ObjectTable(RhinoDoc document) { doc = document; }

    /// <summary>Adds a copy of valid geometry with a copy of the attributes (the current layer when none).</summary>
    public Guid Add(GeometryBase geometry, ObjectAttributes attributes = null)
    {
        if (geometry == null || !geometry.IsValid) return Guid.Empty;
        RhinoObject obj;
        if (geometry is InstanceReferenceGeometry reference)
        {
            // A reference is placed only for a live definition of this document.
            var definition = doc.InstanceDefinitions.FindId(reference.ParentIdefId);
            if (definition == null || definition.IsDeleted) return Guid.Empty;
            obj = new InstanceObject(Guid.NewGuid(), (InstanceReferenceGeometry)reference.Duplicate(), Copy(attributes), definition);
        }
        else obj = new RhinoObject(Guid.NewGuid(), geometry.Duplicate(), Copy(attributes));
        objects.Add(obj);
        return obj.Id;
    }

    public Guid AddBrep(Brep brep, ObjectAttributes attributes = null) => Add(brep, attributes);
    public Guid AddCurve(Curve curve, ObjectAttributes attributes = null) => Add(curve, attributes);
    public Guid AddExtrusion(Extrusion extrusion, ObjectAttributes attributes = null) => Add(extrusion, attributes);
    public Guid AddMesh(Mesh mesh, ObjectAttributes attributes = null) => Add(mesh, attributes);
    public Guid AddSurface(Surface surface, ObjectAttributes attributes = null) => Add(surface, attributes);
    public Guid AddPoint(Point3d point, ObjectAttributes attributes = null) => point.IsValid ? Add(new Rhino.Geometry.Point(point), attributes) : Guid.Empty;
    public Guid AddText(TextEntity text, ObjectAttributes attributes = null) => Add(text, attributes);
    public Guid AddTextDot(TextDot dot, ObjectAttributes attributes = null) => Add(dot, attributes);
    public Guid AddLinearDimension(LinearDimension dimension, ObjectAttributes attributes = null) => Add(dimension, attributes);

    /// <summary>Places an instance of the block definition at the given index.</summary>
    public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes = null)
    {
        var definition = doc.InstanceDefinitions[instanceDefinitionIndex];
        if (definition == null || definition.IsDeleted || !instanceXform.IsValid) return Guid.Empty;
        return Add(new InstanceReferenceGeometry(definition.Id, instanceXform), attributes);
    }

    /// <summary>Deleted objects cannot be found by id.</summary>
    public RhinoObject FindId(Guid id) => objects.FirstOrDefault(o => o.Id == id);

    public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter)
        => objects.Where(o => (o.ObjectType & typeFilter) != 0).ToList();

    public bool Delete(Guid objectId, bool quiet)
    {
        var obj = FindId(objectId);
        if (obj == null) return false;
        objects.Remove(obj);
        obj.IsDeleted = true;
        obj.Selected = false;
        RhinoDoc.RaiseDeleteRhinoObject(doc, obj);
        return true;
    }

    /// <summary>Puts a deleted object back into the document.</summary>
    public bool Undelete(RhinoObject rhinoObject)
    {
        if (rhinoObject == null || !rhinoObject.IsDeleted) return false;
        rhinoObject.IsDeleted = false;
        objects.Add(rhinoObject);
        return true;
    }

    internal int DeleteReferencesTo(InstanceDefinition definition)
    {
        var references = objects.OfType<InstanceObject>().Where(o => o.InstanceDefinition == definition).ToList();
        foreach (var reference in references) Delete(reference.Id, true);
        return references.Count;
    }

    internal bool HasReferencesTo(InstanceDefinition definition)
        => objects.OfType<InstanceObject>().Any(o => o.InstanceDefinition == definition);

    public bool Select(Guid objectId)
    {
        var obj = FindId(objectId);
        if (obj == null) return false;
        obj.Selected = true;
        return true;
    }

    public int Select(IEnumerable<Guid> objectIds) => objectIds.Count(Select);

    public int UnselectAll()
    {
        int count = 0;
        foreach (var obj in objects.Where(o => o.Selected)) { obj.Selected = false; count++; }
        return count;
    }

    /// <summary>Replaces the geometry of an object; the old object is deleted and a new one keeps the id.</summary>
    public bool Replace(Guid objectId, Brep brep)
    {
        int i = objects.FindIndex(o => o.Id == objectId);
        if (i < 0 || brep == null || !brep.IsValid) return false;
        var old = objects[i];
        var replacement = new RhinoObject(old.Id, brep.Duplicate(), old.Attributes);
        old.IsDeleted = true;
        objects[i] = replacement;
        RhinoDoc.RaiseReplaceRhinoObject(doc, replacement);
        return true;
    }

    public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
    {
        var obj = FindId(objectId);
        if (obj == null || newAttributes == null) return false;
        obj.Attributes = newAttributes.Duplicate();
        RhinoDoc.RaiseModifyObjectAttributes(doc, obj);
        return true;
    }

    private ObjectAttributes Copy(ObjectAttributes attributes)
        => attributes?.Duplicate() ?? doc.CreateDefaultAttributes();

    public IEnumerator<RhinoObject> GetEnumerator() => objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class LayerTable : CommonComponentTable<Layer>
{
    private readonly RhinoDoc doc;

    internal LayerTable(RhinoDoc document)
    {
        doc = document;
        Add(new Layer { Name = "Default" });
    }

    public int CurrentLayerIndex { get; set; }

    /// <summary>Adds a copy of the layer; -1 for an invalid name, an unknown parent or a sibling of the same name.</summary>
    public int Add(Layer layer)
    {
        if (layer == null || !ModelComponent.IsValidComponentName(layer.Name)) return -1;
        Layer parent = null;
        if (layer.ParentLayerId != Guid.Empty)
        {
            parent = FindId(layer.ParentLayerId);
            if (parent == null || parent.IsDeleted) return -1;
        }
        string fullPath = parent == null ? layer.Name : parent.FullPath + "::" + layer.Name;
        if (FindByFullPath(fullPath, -1) >= 0) return -1;
        var copy = layer.Copy();
        copy.Id = Guid.Empty;
        copy.FullPath = fullPath;
        return Append(copy);
    }

    public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });

    public Layer FindName(string layerName) => FindLiveName(layerName);

    public int FindByFullPath(string layerPath, int notFoundReturnValue)
        => Items.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase))?.Index ?? notFoundReturnValue;

    /// <summary>The current layer and a layer with objects or sub-layers cannot be deleted.</summary>
    public bool Delete(int layerIndex, bool quiet)
    {
        var layer = this[layerIndex];
        if (layer == null || layer.IsDeleted || layerIndex == CurrentLayerIndex) return false;
        if (Items.Any(l => !l.IsDeleted && l.ParentLayerId == layer.Id)) return false;
        if (doc.Objects.Any(o => o.Attributes.LayerIndex == layerIndex)) return false;
        layer.IsDeleted = true;
        return true;
    }
}

public sealed class GroupTable : CommonComponentTable<Group>
{
    private readonly RhinoDoc doc;

    internal GroupTable(RhinoDoc document) { doc = document; }

    /// <summary>An unnamed group.</summary>
    public int Add() => Append(new Group());

    /// <summary>-1 when a group of that name exists.</summary>
    public int Add(string groupName)
    {
        if (!ModelComponent.IsValidComponentName(groupName) || FindLiveName(groupName) != null) return -1;
        return Append(new Group { Name = groupName });
    }

    public int Add(string groupName, IEnumerable<Guid> objectIds)
    {
        int index = Add(groupName);
        if (index >= 0) AddToGroup(index, objectIds);
        return index;
    }

    /// <summary>True when every object was found and added.</summary>
    public bool AddToGroup(int groupIndex, IEnumerable<Guid> objectIds)
    {
        var group = this[groupIndex];
        if (group == null || group.IsDeleted || objectIds == null) return false;
        bool all = true;
        foreach (var id in objectIds)
        {
            var obj = doc.Objects.FindId(id);
            if (obj == null) { all = false; continue; }
            obj.Attributes.AddToGroup(groupIndex);
        }
        return all;
    }

    public bool Delete(int groupIndex)
    {
        var group = this[groupIndex];
        if (group == null || group.IsDeleted) return false;
        group.IsDeleted = true;
        return true;
    }
}

public sealed class InstanceDefinitionTable : CommonComponentTable<InstanceDefinition>
{
    private readonly RhinoDoc doc;

    internal InstanceDefinitionTable(RhinoDoc document) { doc = document; }

    /// <summary>The live definition of that name, or null.</summary>
    public InstanceDefinition Find(string instanceDefinitionName) => FindLiveName(instanceDefinitionName);

    /// <summary>Makes a definition from copies of the geometry, moved so the base point is the origin; -1 on failure.</summary>
    public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
    {
        if (!ModelComponent.IsValidComponentName(name) || Find(name) != null) return -1;
        var objects = MakeObjects(basePoint, geometry, attributes);
        if (objects == null) return -1;
        var definition = new InstanceDefinition { Name = name, Description = description ?? string.Empty };
        definition.Objects = objects;
        return Append(definition);
    }

    public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
    {
        var definition = this[idefIndex];
        if (definition == null || definition.IsDeleted) return false;
        var objects = MakeObjects(Point3d.Origin, newGeometry, newAttributes);
        if (objects == null) return false;
        definition.Objects = objects;
        return true;
    }

    public bool Modify(int idefIndex, string newName, string newDescription, bool quiet)
    {
        var definition = this[idefIndex];
        if (definition == null || definition.IsDeleted || !ModelComponent.IsValidComponentName(newName)) return false;
        var other = Find(newName);
        if (other != null && other != definition) return false;
        definition.Name = newName;
        definition.Description = newDescription ?? string.Empty;
        return true;
    }

    /// <summary>A definition still placed in the model is deleted only together with its references.</summary>
    public bool Delete(int idefIndex, bool deleteReferences, bool quiet)
    {
        var definition = this[idefIndex];
        if (definition == null || definition.IsDeleted) return false;
        if (doc.Objects.HasReferencesTo(definition))
        {
            if (!deleteReferences) return false;
            doc.Objects.DeleteReferencesTo(definition);
        }
        definition.IsDeleted = true;
        return true;
    }

    private List<RhinoObject> MakeObjects(Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
    {
        if (geometry == null) return null;
        var attributeList = attributes?.ToList() ?? new List<ObjectAttributes>();
        var toOrigin = Transform.Translation(Point3d.Origin - basePoint);
        var objects = new List<RhinoObject>();
        int i = 0;
        foreach (var item in geometry)
        {
            if (item == null || !item.IsValid) return null;
            var copy = item.Duplicate();
            if (basePoint != Point3d.Origin && !copy.Transform(toOrigin)) return null;
            var attr = i < attributeList.Count && attributeList[i] != null ? attributeList[i].Duplicate() : doc.CreateDefaultAttributes();
            objects.Add(new RhinoObject(Guid.NewGuid(), copy, attr));
            i++;
        }
        return objects.Count == 0 ? null : objects;
    }
}

public sealed class DimStyleTable : CommonComponentTable<DimensionStyle>
{
    internal DimStyleTable() { Append(new DimensionStyle { Name = "Default" }); }

    public int CurrentIndex { get; private set; }

    public DimensionStyle Current => this[CurrentIndex];

    public DimensionStyle FindName(string name) => FindLiveName(name);

    /// <summary>Adds a copy of the style; -1 for an invalid or used name.</summary>
    public int Add(DimensionStyle dimstyle, bool reference)
    {
        if (dimstyle == null || !ModelComponent.IsValidComponentName(dimstyle.Name) || FindName(dimstyle.Name) != null) return -1;
        var copy = dimstyle.Duplicate();
        copy.Id = Guid.Empty;
        copy.IsReference = reference;
        return Append(copy);
    }

    /// <summary>The current style cannot be deleted.</summary>
    public bool Delete(int index, bool quiet)
    {
        var style = this[index];
        if (style == null || style.IsDeleted || index == CurrentIndex) return false;
        style.IsDeleted = true;
        return true;
    }
}

/// <summary>No linetypes are defined in a stand-in document.</summary>
public sealed class LinetypeTable
{
    /// <summary>
    /// The name is ignored and -1 always comes back, so no linetype is ever found; Rhino's
    /// LinetypeTable.Find looks the name up among the document's linetypes and gives its index.
    /// </summary>
    public int Find(string name) => -1;
}

/// <summary>No views here: redrawing does nothing.</summary>
public sealed class ViewTable
{
    /// <summary>
    /// The body is empty, so nothing happens; Rhino's ViewTable.Redraw redraws the document's
    /// views.
    /// </summary>
    public void Redraw() { }
}
