// Stand-in for the Grasshopper SDK: parameters (IGH_Param, GH_Param<T>, GH_PersistentParam<T>, Param_Number, Param_Curve ...).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess
    {
        item,
        list,
        tree
    }

    public enum GH_GetterResult
    {
        success,
        cancel,
        accept
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
    }

    /// <summary>
    /// Grasshopper's IGH_Param has many more members, among them SourceCount, RemoveSource,
    /// DataMapping, Reverse and Simplify. This stub declares none of them, so no parameter here can
    /// be set to flatten, graft, reverse or simplify its data.
    /// </summary>
    public interface IGH_Param : IGH_ActiveObject
    {
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        Type Type { get; }
        string TypeName { get; }
        IGH_Structure VolatileData { get; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        void AddSource(IGH_Param source);
        void AddVolatileData(GH_Path path, int index, object data);
        void AddVolatileDataList(GH_Path path, IEnumerable list);
        void ClearData();
        void CollectData();
    }

    /// <summary>A parameter holding a tree of goo of type T. Volatile data set by a host is kept; otherwise it is collected from sources or persistent data.</summary>
    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param where T : class, IGH_Goo
    {
        protected GH_Structure<T> m_data = new();
        private readonly List<IGH_Param> _sources = new();
        private readonly List<IGH_Param> _recipients = new();
        // True while the volatile data came from CollectData (and may be collected again); false once a host put data in.
        private bool _collected = true;

        protected GH_Param(string name, string nickname, string description, string category, string subcategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subcategory)
        {
            Access = access;
        }

        public override void CreateAttributes() => m_attributes = new Grasshopper.Kernel.Attributes.GH_FloatingParamAttributes(this);

        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public Type Type => typeof(T);
        public virtual string TypeName =>
            !typeof(T).IsAbstract && !typeof(T).IsInterface && typeof(T).GetConstructor(Type.EmptyTypes) != null
                ? ((T)Activator.CreateInstance(typeof(T))).TypeName
                : typeof(T).Name;
        public GH_Structure<T> VolatileData => m_data;
        IGH_Structure IGH_Param.VolatileData => m_data;
        public IList<IGH_Param> Sources => _sources;
        public IList<IGH_Param> Recipients => _recipients;

        public void AddSource(IGH_Param source)
        {
            if (source == null || _sources.Contains(source)) return;
            _sources.Add(source);
            source.Recipients.Add(this);
        }

        /// <summary>Puts one item into the volatile data at path/index; raw values are cast into T.</summary>
        public void AddVolatileData(GH_Path path, int index, object data)
        {
            if (_collected)
            {
                m_data.Clear();
                _collected = false;
            }
            m_data.Insert(ConvertItem(data), path, index);
        }

        public void AddVolatileDataList(GH_Path path, IEnumerable list)
        {
            if (_collected)
            {
                m_data.Clear();
                _collected = false;
            }
            var branch = m_data.EnsurePath(path);
            if (list == null) return;
            foreach (var item in list) branch.Add(ConvertItem(item));
        }

        public void ClearData()
        {
            m_data.Clear();
            _collected = true;
        }

        /// <summary>Collects the data from sources, or else from persistent data, unless a host has put volatile data in.</summary>
        public virtual void CollectData()
        {
            if (!_collected) return;
            m_data.Clear();
            // Sources are merged branch by branch, in source order, exactly as they arrive.
            // Grasshopper's parameters apply their data mapping, reversal and simplification after
            // collecting; none of that happens here.
            if (_sources.Count > 0)
            {
                foreach (var source in _sources)
                {
                    var tree = source.VolatileData;
                    foreach (var path in tree.Paths)
                    {
                        var branch = m_data.EnsurePath(path);
                        foreach (var item in tree.get_Branch(path))
                            branch.Add(ConvertItem(item));
                    }
                }
                return;
            }
            var persistent = PersistentSource();
            if (persistent == null) return;
            foreach (var path in persistent.Paths)
                m_data.AppendRange(persistent.get_Branch(path).Select(v => v == null ? null : (T)v.Duplicate()), path);
        }

        private protected virtual GH_Structure<T> PersistentSource() => null;

        /// <summary>Turns a raw value or goo into T; a failed cast adds an error on this parameter and gives null.</summary>
        protected T ConvertItem(object data)
        {
            if (data == null) return null;
            if (data is T same) return same;
            if (typeof(T) == typeof(IGH_Goo)) return (T)GH_Convert.ToGoo(data);
            if (typeof(T) == typeof(IGH_GeometricGoo))
            {
                var geo = GH_Convert.ToGeometricGoo(data is GH_ObjectWrapper w ? w.Value : data);
                if (geo != null) return (T)geo;
            }
            else if (!typeof(T).IsAbstract && typeof(T).GetConstructor(Type.EmptyTypes) != null)
            {
                var goo = (T)Activator.CreateInstance(typeof(T));
                if (goo.CastFrom(data)) return goo;
                if (data is IGH_Goo g && goo.CastFrom(g.ScriptVariable())) return goo;
            }
            var from = data is IGH_Goo src ? src.TypeName : data.GetType().Name;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Data conversion failed from " + from + " to " + TypeName);
            return null;
        }
    }

    internal interface IGH_PersistentDataSetter
    {
        bool SetPersistentData(params object[] values);
    }

    public abstract class GH_PersistentParam<T> : GH_Param<T>, IGH_PersistentDataSetter where T : class, IGH_Goo
    {
        private readonly GH_Structure<T> _persistent = new();

        protected GH_PersistentParam(string name, string nickname, string description, string category, string subcategory)
            : base(name, nickname, description, category, subcategory, GH_ParamAccess.item) { }

        public GH_Structure<T> PersistentData => _persistent;

        private protected override GH_Structure<T> PersistentSource() => _persistent;

        /// <summary>Replaces the persistent data with the given values (each cast into T) on path {0}.</summary>
        public bool SetPersistentData(params object[] values)
        {
            _persistent.Clear();
            var branch = _persistent.EnsurePath(new GH_Path(0));
            foreach (var v in Flatten(values))
            {
                var item = ConvertItem(v);
                if (item != null) branch.Add(item);
            }
            return true;
        }

        public bool SetPersistentData(IEnumerable<T> values)
        {
            _persistent.Clear();
            _persistent.AppendRange(values, new GH_Path(0));
            return true;
        }

        private static IEnumerable<object> Flatten(object[] values)
        {
            foreach (var v in values ?? Array.Empty<object>())
            {
                if (v is IEnumerable e && v is not string && v is not IGH_Goo)
                    foreach (var x in e) yield return x;
                else
                    yield return v;
            }
        }

        protected abstract GH_GetterResult Prompt_Singular(ref T value);
        protected abstract GH_GetterResult Prompt_Plural(ref List<T> values);
    }

    /// <summary>A persistent parameter of geometry, which can be hidden from the preview.</summary>
    public abstract class GH_PersistentGeometryParam<T> : GH_PersistentParam<T>, IGH_PreviewObject where T : class, IGH_GeometricGoo
    {
        protected GH_PersistentGeometryParam(string name, string nickname, string description, string category, string subcategory)
            : base(name, nickname, description, category, subcategory) { }

        public bool Hidden { get; set; }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    /// <summary>The plain parameters have no prompts here; values come from wires, hosts or persistent data.</summary>
    public abstract class GH_StandardParam<T> : GH_PersistentParam<T> where T : class, IGH_Goo
    {
        protected GH_StandardParam(string name, string nickname, string description)
            : base(name, nickname, description, "Params", "Primitive") { }

        /// <summary>
        /// Both prompts return cancel without asking anything. Grasshopper's own parameters open a
        /// prompt in Rhino to set persistent values, so here persistent data can only come from
        /// SetPersistentData.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref T value) => GH_GetterResult.cancel;
        protected override GH_GetterResult Prompt_Plural(ref List<T> values) => GH_GetterResult.cancel;
    }

    public abstract class GH_StandardGeometryParam<T> : GH_PersistentGeometryParam<T> where T : class, IGH_GeometricGoo
    {
        protected GH_StandardGeometryParam(string name, string nickname, string description)
            : base(name, nickname, description, "Params", "Geometry") { }

        /// <summary>
        /// Geometry prompts also cancel, so no Rhino object can be picked into persistent data,
        /// which Grasshopper's geometry parameters allow.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref T value) => GH_GetterResult.cancel;
        protected override GH_GetterResult Prompt_Plural(ref List<T> values) => GH_GetterResult.cancel;
    }

    public class Param_Number : GH_StandardParam<GH_Number>
    {
        public Param_Number() : base("Number", "Num", "Contains a collection of floating point numbers") { }
        public override Guid ComponentGuid => new Guid("3e8ca6be-fda8-4aaf-b5c0-3c54c8bb7312");
    }

    public class Param_Integer : GH_StandardParam<GH_Integer>
    {
        private readonly List<KeyValuePair<string, int>> _namedValues = new();

        public Param_Integer() : base("Integer", "Int", "Contains a collection of integer numbers") { }
        public override Guid ComponentGuid => new Guid("2e3ab970-8545-46bb-836c-1c11e5610bce");

        /// <summary>
        /// Named values are only stored in this stub, and nothing in it reads them. Grasshopper
        /// lists them in the parameter's menu for picking a value.
        /// </summary>
        public void AddNamedValue(string name, int value) => _namedValues.Add(new KeyValuePair<string, int>(name, value));
    }

    public class Param_String : GH_StandardParam<GH_String>
    {
        public Param_String() : base("Text", "Txt", "Contains a collection of text fragments") { }
        public override Guid ComponentGuid => new Guid("3ede854e-c753-40eb-84cb-b48008f14fd4");
    }

    public class Param_Boolean : GH_StandardParam<GH_Boolean>
    {
        public Param_Boolean() : base("Boolean", "Bool", "Contains a collection of boolean values") { }
        public override Guid ComponentGuid => new Guid("cb95db89-6165-43b6-9c41-5702bc5bf137");
    }

    public class Param_Guid : GH_StandardParam<GH_Guid>
    {
        public Param_Guid() : base("Guid", "ID", "Contains a collection of Guids") { }
        public override Guid ComponentGuid => new Guid("faf6e3bb-4c84-4cbf-bd88-6d6a0db5667a");
    }

    public class Param_Colour : GH_StandardParam<GH_Colour>
    {
        public Param_Colour() : base("Colour", "Col", "Contains a collection of RGB colours") { }
        public override Guid ComponentGuid => new Guid("203a91c3-287a-43b6-a9c5-ebb96240a650");
    }

    public class Param_Transform : GH_StandardParam<GH_Transform>
    {
        public Param_Transform() : base("Transform", "X", "Contains a collection of transformations") { }
        public override Guid ComponentGuid => new Guid("ca0c4a2a-bc3c-4c28-88e1-91a8d8e3e2e2");
    }

    public class Param_GenericObject : GH_StandardParam<IGH_Goo>
    {
        public Param_GenericObject() : base("Data", "D", "Contains a collection of generic data") { }
        public override Guid ComponentGuid => new Guid("8ec86459-bf01-4409-baee-174d0d2b13d0");
    }

    public class Param_Geometry : GH_StandardGeometryParam<IGH_GeometricGoo>
    {
        public Param_Geometry() : base("Geometry", "Geo", "Contains a collection of generic geometry") { }
        public override Guid ComponentGuid => new Guid("ac2bc2cb-70fb-4dd5-9c78-7e1ea97fe278");
    }

    public class Param_Point : GH_StandardGeometryParam<GH_Point>
    {
        public Param_Point() : base("Point", "Pt", "Contains a collection of three-dimensional points") { }
        public override Guid ComponentGuid => new Guid("fbac3e32-f100-4292-8692-77240a42fd1a");
    }

    public class Param_Vector : GH_StandardGeometryParam<GH_Vector>
    {
        public Param_Vector() : base("Vector", "Vec", "Contains a collection of three-dimensional vectors") { }
        public override Guid ComponentGuid => new Guid("16ef3e75-e315-4899-b531-d3166b42dac9");
    }

    public class Param_Plane : GH_StandardGeometryParam<GH_Plane>
    {
        public Param_Plane() : base("Plane", "Pln", "Contains a collection of three-dimensional axis-systems") { }
        public override Guid ComponentGuid => new Guid("4f8984c4-7c7a-4d69-b0a2-183cbb330d20");
    }

    public class Param_Line : GH_StandardGeometryParam<GH_Line>
    {
        public Param_Line() : base("Line", "Ln", "Contains a collection of line segments") { }
        public override Guid ComponentGuid => new Guid("8529dbdf-9b6f-42e9-8e1f-c7a2bde56a70");
    }

    public class Param_Circle : GH_StandardGeometryParam<GH_Circle>
    {
        public Param_Circle() : base("Circle", "C", "Contains a collection of circles") { }
        public override Guid ComponentGuid => new Guid("d1028c72-ff86-4057-9eb0-36c687a4d98c");
    }

    public class Param_Arc : GH_StandardGeometryParam<GH_Arc>
    {
        public Param_Arc() : base("Arc", "Arc", "Contains a collection of arcs") { }
        public override Guid ComponentGuid => new Guid("04d3eace-deaa-475e-9e69-8f804d687998");
    }

    public class Param_Box : GH_StandardGeometryParam<GH_Box>
    {
        public Param_Box() : base("Box", "Box", "Contains a collection of boxes") { }
        public override Guid ComponentGuid => new Guid("c9482db6-bea9-448d-98ff-fed6d69a8efc");
    }

    public class Param_Rectangle : GH_StandardGeometryParam<GH_Rectangle>
    {
        public Param_Rectangle() : base("Rectangle", "Rec", "Contains a collection of rectangles") { }
        public override Guid ComponentGuid => new Guid("abf9c670-5462-4cd8-acb3-f1ab0256dbf3");
    }

    public class Param_Curve : GH_StandardGeometryParam<GH_Curve>
    {
        public Param_Curve() : base("Curve", "Crv", "Contains a collection of generic curves") { }
        public override Guid ComponentGuid => new Guid("d5967b9f-e8ee-436b-a8ad-29fdcecf32d5");
    }

    public class Param_Surface : GH_StandardGeometryParam<GH_Surface>
    {
        public Param_Surface() : base("Surface", "Srf", "Contains a collection of generic surfaces") { }
        public override Guid ComponentGuid => new Guid("deaf8653-5528-4286-807c-3de8b8dad781");
    }

    public class Param_Brep : GH_StandardGeometryParam<GH_Brep>
    {
        public Param_Brep() : base("Brep", "Brep", "Contains a collection of Breps (Boundary REPresentations)") { }
        public override Guid ComponentGuid => new Guid("919e146f-30ae-4aae-be34-4d72f555e7da");
    }

    public class Param_Mesh : GH_StandardGeometryParam<GH_Mesh>
    {
        public Param_Mesh() : base("Mesh", "Mesh", "Contains a collection of polygon meshes") { }
        public override Guid ComponentGuid => new Guid("1e936df3-0eea-4246-8549-514cb8862b7a");
    }
}
