// Stand-in for the Rhino SDK (RhinoCommon): RhinoDoc, an in-memory document with its tables, units and tolerances.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino;

public sealed class RhinoDoc : IDisposable
{
    private static RhinoDoc activeDoc;
    private uint undoSerial;
    private uint openUndoRecord;

    private RhinoDoc()
    {
        Objects = new ObjectTable(this);
        Layers = new LayerTable(this);
        Groups = new GroupTable(this);
        InstanceDefinitions = new InstanceDefinitionTable(this);
    }

    /// <summary>The document the host works on: one in-memory document, made on first use.</summary>
    public static RhinoDoc ActiveDoc => activeDoc ??= new RhinoDoc();

    /// <summary>A new empty document (the template is not read here).</summary>
    public static RhinoDoc CreateHeadless(string file3dmTemplatePath) => new RhinoDoc();

    public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
    public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
    public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;

    internal static void RaiseReplaceRhinoObject(RhinoDoc doc, RhinoObject newObject)
        => ReplaceRhinoObject?.Invoke(doc, new RhinoReplaceObjectEventArgs(newObject.Id));
    internal static void RaiseModifyObjectAttributes(RhinoDoc doc, RhinoObject obj)
        => ModifyObjectAttributes?.Invoke(doc, new RhinoModifyObjectAttributesEventArgs(obj));
    internal static void RaiseDeleteRhinoObject(RhinoDoc doc, RhinoObject obj)
        => DeleteRhinoObject?.Invoke(doc, new RhinoObjectEventArgs(obj.Id));

    public ObjectTable Objects { get; }
    public LayerTable Layers { get; }
    public GroupTable Groups { get; }
    public InstanceDefinitionTable InstanceDefinitions { get; }
    public DimStyleTable DimStyles { get; } = new DimStyleTable();
    public LinetypeTable Linetypes { get; } = new LinetypeTable();
    public ViewTable Views { get; } = new ViewTable();

    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    public double ModelAbsoluteTolerance { get; set; } = 0.01;
    public double ModelRelativeTolerance { get; set; } = 0.01;
    public double ModelAngleToleranceRadians { get; set; } = RhinoMath.DefaultAngleTolerance;

    /// <summary>Changes the model units; with scale, the objects are scaled to keep their size.</summary>
    public void AdjustModelUnitSystem(UnitSystem newUnitSystem, bool scale)
    {
        if (scale && newUnitSystem != ModelUnitSystem)
        {
            var xform = Rhino.Geometry.Transform.Scale(Rhino.Geometry.Point3d.Origin, RhinoMath.UnitScale(ModelUnitSystem, newUnitSystem));
            foreach (var obj in Objects) obj.Geometry.Transform(xform);
        }
        ModelUnitSystem = newUnitSystem;
    }

    /// <summary>The name of the model units, e.g. "millimeters", or "mm" abbreviated.</summary>
    public string GetUnitSystemName(bool modelUnits, bool capitalize, bool singular, bool abbreviate)
    {
        string name = ModelUnitSystem switch
        {
            UnitSystem.Millimeters => abbreviate ? "mm" : singular ? "millimeter" : "millimeters",
            UnitSystem.Meters => abbreviate ? "m" : singular ? "meter" : "meters",
            _ => abbreviate ? "" : "none",
        };
        return capitalize && name.Length > 0 ? char.ToUpperInvariant(name[0]) + name.Substring(1) : name;
    }

    public ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes { LayerIndex = Layers.CurrentLayerIndex };

    public bool UndoRecordingIsActive => openUndoRecord != 0;

    /// <summary>Opens an undo record (its serial number); 0 when one is already open.</summary>
    public uint BeginUndoRecord(string description)
    {
        if (openUndoRecord != 0) return 0;
        openUndoRecord = ++undoSerial;
        return openUndoRecord;
    }

    public bool EndUndoRecord(uint undoRecordSerialNumber)
    {
        if (undoRecordSerialNumber == 0 || undoRecordSerialNumber != openUndoRecord) return false;
        openUndoRecord = 0;
        return true;
    }

    /// <summary>No file exporters (DXF, STEP, ...) are loaded here: the export fails.</summary>
    public bool Export(string filePath) => false;

    public void Dispose() { }
}
