// Stand-in for the Grasshopper SDK: kernel objects (GH_DocumentObject, GH_ActiveObject, GH_Component with ComputeData) and the input/output parameter managers.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_RuntimeMessageLevel
    {
        Blank = 0,
        Remark = 1,
        Warning = 2,
        Error = 3
    }

    [Flags]
    public enum GH_Exposure
    {
        hidden = -1,
        primary = 2,
        secondary = 4,
        tertiary = 8,
        quarternary = 16,
        quinary = 32,
        senary = 64,
        septenary = 128,
        obscure = 65536
    }

    public enum GH_SolutionPhase
    {
        Blank,
        Collecting,
        Collected,
        Computing,
        Computed,
        Failed
    }

    public interface IGH_PreviewArgs
    {
        Rhino.Display.DisplayPipeline Display { get; }
        Color WireColour { get; }
        Color WireColour_Selected { get; }
    }

    public interface IGH_DocumentObject : GH_IO.GH_ISerializable
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        Guid InstanceGuid { get; }
        Guid ComponentGuid { get; }
        GH_Exposure Exposure { get; }
        bool Obsolete { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
        void ExpireSolution(bool recompute);
        void AddedToDocument(GH_Document document);
        void RemovedFromDocument(GH_Document document);
        void DocumentContextChanged(GH_Document document, GH_DocumentContext context);
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
        GH_SolutionPhase Phase { get; set; }
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void ClearRuntimeMessages();
        void CollectData();
        void ComputeData();
        void ClearData();
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
        string Message { get; set; }
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        internal GH_Document Document;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subcategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subcategory;
        }

        public virtual string Name { get; set; }
        public virtual string NickName { get; set; }
        public virtual string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Guid InstanceGuid { get; internal set; } = Guid.NewGuid();
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        public virtual bool Obsolete => false;
        protected virtual Bitmap Icon => null;

        public IGH_Attributes Attributes
        {
            get
            {
                if (m_attributes == null) CreateAttributes();
                return m_attributes;
            }
            set => m_attributes = value;
        }

        public abstract void CreateAttributes();

        public GH_Document OnPingDocument() => Document;

        public virtual void ExpireSolution(bool recompute) { }

        public virtual void AddedToDocument(GH_Document document) { }
        public virtual void RemovedFromDocument(GH_Document document) { }
        public virtual void DocumentContextChanged(GH_Document document, GH_DocumentContext context) { }

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetGuid("InstanceGuid", InstanceGuid);
            writer.SetString("Name", Name ?? "");
            writer.SetString("NickName", NickName ?? "");
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            var id = InstanceGuid;
            if (reader.TryGetGuid("InstanceGuid", ref id)) InstanceGuid = id;
            var name = Name;
            if (reader.TryGetString("Name", ref name)) Name = name;
            var nick = NickName;
            if (reader.TryGetString("NickName", ref nick)) NickName = nick;
            return true;
        }

        public override string ToString() => Name;
    }

    /// <summary>An object with runtime messages and a solution phase.</summary>
    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new();

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subcategory)
            : base(name, nickname, description, category, subcategory) { }

        public bool Locked { get; set; }
        public GH_SolutionPhase Phase { get; set; }

        public GH_RuntimeMessageLevel RuntimeMessageLevel
        {
            get
            {
                lock (_messages)
                    return _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Level);
            }
        }

        /// <summary>Adds a message; the same text at the same level is kept once.</summary>
        public virtual void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            lock (_messages)
                if (!_messages.Contains((level, text))) _messages.Add((level, text));
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            lock (_messages)
                return _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();
        }

        public virtual void ClearRuntimeMessages()
        {
            lock (_messages)
                _messages.Clear();
        }

        public virtual void CollectData() { }
        public virtual void ComputeData() { }
        public virtual void ClearData() { }

        public override void ExpireSolution(bool recompute)
        {
            Phase = GH_SolutionPhase.Blank;
            if (recompute) Document?.NewSolution(false);
        }
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new();
        public List<IGH_Param> Output { get; } = new();
    }

    /// <summary>
    /// A component: its parameters are registered at construction (as Grasshopper's post-constructor does), and
    /// <see cref="ComputeData"/> runs SolveInstance once per data iteration.
    /// </summary>
    public abstract class GH_Component : GH_ActiveObject, IGH_Component, IGH_PreviewObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subcategory)
            : base(name, nickname, description, category, subcategory)
        {
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; } = new();
        public string Message { get; set; }
        public bool Hidden { get; set; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }

        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        public override void CollectData()
        {
            foreach (var p in Params.Input) p.CollectData();
        }

        public override void ClearData()
        {
            foreach (var p in Params.Output) p.ClearData();
        }

        public override void ExpireSolution(bool recompute)
        {
            ClearData();
            base.ExpireSolution(recompute);
        }

        /// <summary>
        /// Clears messages and outputs, collects the inputs, then runs BeforeSolveInstance, SolveInstance once per
        /// iteration and AfterSolveInstance. Iterations go over the branches of the input with most branches (item and
        /// list inputs; a shorter input repeats its last branch), and inside a branch over the items of the longest
        /// item input (a shorter one repeats its last item). List inputs give their whole branch, tree inputs the tree.
        /// </summary>
        public override void ComputeData() => SolveWith(SolveInstance);

        /// <summary>
        /// Runs a solution as <see cref="ComputeData"/> does, calling <paramref name="solve"/> in each iteration in place of
        /// SolveInstance (not part of Grasshopper: lets a host or test run another solve method with the same data matching).
        /// </summary>
        public void SolveWith(Action<IGH_DataAccess> solve)
        {
            var doc = Document;
            if (doc != null)
                lock (doc.SolutionLock) Solve(solve);
            else
                Solve(solve);
        }

        private void Solve(Action<IGH_DataAccess> solve)
        {
            ClearRuntimeMessages();
            ClearData();
            Phase = GH_SolutionPhase.Collecting;
            CollectData();
            Phase = GH_SolutionPhase.Computing;
            var access = new GH_ComponentDataAccess(this);
            try
            {
                BeforeSolveInstance();
                var grouped = Params.Input.Where(p => p.Access != GH_ParamAccess.tree).ToList();
                var lead = grouped.OrderByDescending(p => p.VolatileData.PathCount).FirstOrDefault();
                int branchCount = Math.Max(1, lead?.VolatileData.PathCount ?? 0);
                int iteration = 0;
                for (int b = 0; b < branchCount; b++)
                {
                    var path = lead != null && lead.VolatileData.PathCount > 0 ? lead.VolatileData.Paths[Math.Min(b, lead.VolatileData.PathCount - 1)] : new GH_Path(0);
                    int itemCount = 1;
                    foreach (var p in grouped.Where(p => p.Access == GH_ParamAccess.item))
                        itemCount = Math.Max(itemCount, BranchOf(p, b)?.Count ?? 0);
                    for (int k = 0; k < itemCount; k++)
                    {
                        access.Begin(iteration++, b, k, itemCount, path);
                        solve(access);
                    }
                }
                AfterSolveInstance();
                Phase = GH_SolutionPhase.Computed;
            }
            catch (Exception ex)
            {
                var inner = ex is System.Reflection.TargetInvocationException { InnerException: not null } tie ? tie.InnerException : ex;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + inner.Message);
                Phase = GH_SolutionPhase.Failed;
            }
        }

        /// <summary>The branch an item or list input gives in branch iteration b (its last branch when it has fewer).</summary>
        internal static System.Collections.IList BranchOf(IGH_Param param, int b)
        {
            var data = param.VolatileData;
            if (data.PathCount == 0) return null;
            return data.get_Branch(Math.Min(b, data.PathCount - 1));
        }

        public virtual BoundingBox ClippingBox
        {
            get
            {
                var box = BoundingBox.Empty;
                foreach (var p in Params.Output)
                {
                    if (p is IGH_PreviewObject pre && pre.Hidden) continue;
                    foreach (var goo in p.VolatileData.AllData(true))
                    {
                        if (goo is not IGH_GeometricGoo) continue;
                        switch (goo.ScriptVariable())
                        {
                            case GeometryBase g: box.Union(g.GetBoundingBox(true)); break;
                            case Point3d pt: box.Union(pt); break;
                        }
                    }
                }
                return box;
            }
        }

        /// <summary>
        /// Both preview methods are empty in this stub, so nothing is drawn, unlike Grasshopper,
        /// whose component draws its geometric outputs in the viewport by default.
        /// </summary>
        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args) { }

        /// <summary>Adds every geometric output item to the Rhino document with the given attributes.</summary>
        public virtual void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
        {
            if (doc == null) return;
            foreach (var p in Params.Output)
            {
                foreach (var goo in p.VolatileData.AllData(true))
                {
                    if (goo is not IGH_GeometricGoo) continue;
                    var geometry = GH_Convert.ToGeometryBase(goo);
                    if (geometry == null) continue;
                    var id = doc.Objects.Add(geometry, att);
                    if (id != Guid.Empty) obj_ids?.Add(id);
                }
            }
        }

        /// <summary>Fills a component context menu; the component's own items come from AppendAdditionalComponentMenuItems.</summary>
        public virtual bool AppendMenuItems(ToolStripDropDown menu)
        {
            // Only the component's own items are added here. Grasshopper's AppendMenuItems also
            // adds its standard component items, such as preview, enable and bake, around them.
            AppendAdditionalComponentMenuItems(menu);
            return true;
        }

        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        /// <summary>Registers input parameters of a component; every Add…Parameter returns the new index.</summary>
        public class GH_InputParamManager
        {
            private readonly GH_Component _owner;

            internal GH_InputParamManager(GH_Component owner) { _owner = owner; }

            public int ParamCount => _owner.Params.Input.Count;
            public IGH_Param this[int index] => _owner.Params.Input[index];
            public IGH_Param Param(int index) => _owner.Params.Input[index];
            public IGH_Param GetParam(int index) => _owner.Params.Input[index];

            public void HideParameter(int index)
            {
                if (_owner.Params.Input[index] is IGH_PreviewObject preview) preview.Hidden = true;
            }

            public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item)
            {
                parameter.Name = name;
                parameter.NickName = nickname;
                parameter.Description = description;
                parameter.Access = access;
                _owner.Params.Input.Add(parameter);
                return _owner.Params.Input.Count - 1;
            }

            private int Add<TParam>(TParam p, string name, string nickname, string description, GH_ParamAccess access, params object[] defaults)
                where TParam : IGH_Param
            {
                int index = AddParameter(p, name, nickname, description, access);
                if (defaults.Length > 0) ((IGH_PersistentDataSetter)p).SetPersistentData(defaults);
                return index;
            }

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Number(), name, nickname, description, access);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(new Param_Number(), name, nickname, description, access, @default);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, IEnumerable<double> @default) => Add(new Param_Number(), name, nickname, description, access, @default.Cast<object>().ToArray());
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Integer(), name, nickname, description, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add(new Param_Integer(), name, nickname, description, access, @default);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, IEnumerable<int> @default) => Add(new Param_Integer(), name, nickname, description, access, @default.Cast<object>().ToArray());
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_String(), name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => Add(new Param_String(), name, nickname, description, access, @default);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, IEnumerable<string> @default) => Add(new Param_String(), name, nickname, description, access, @default.Cast<object>().ToArray());
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Boolean(), name, nickname, description, access);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add(new Param_Boolean(), name, nickname, description, access, @default);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Colour(), name, nickname, description, access);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access, Color @default) => Add(new Param_Colour(), name, nickname, description, access, @default);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Point(), name, nickname, description, access);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access, Point3d @default) => Add(new Param_Point(), name, nickname, description, access, @default);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Vector(), name, nickname, description, access);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Vector3d @default) => Add(new Param_Vector(), name, nickname, description, access, @default);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Plane(), name, nickname, description, access);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane @default) => Add(new Param_Plane(), name, nickname, description, access, @default);
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Line(), name, nickname, description, access);
            public int AddCircleParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Circle(), name, nickname, description, access);
            public int AddArcParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Arc(), name, nickname, description, access);
            public int AddRectangleParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Rectangle(), name, nickname, description, access);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Curve(), name, nickname, description, access);
            public int AddSurfaceParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Surface(), name, nickname, description, access);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Brep(), name, nickname, description, access);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Mesh(), name, nickname, description, access);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Geometry(), name, nickname, description, access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_GenericObject(), name, nickname, description, access);
            public int AddTransformParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Transform(), name, nickname, description, access);
        }

        /// <summary>Registers output parameters of a component; every Add…Parameter returns the new index.</summary>
        public class GH_OutputParamManager
        {
            private readonly GH_Component _owner;

            internal GH_OutputParamManager(GH_Component owner) { _owner = owner; }

            public int ParamCount => _owner.Params.Output.Count;
            public IGH_Param this[int index] => _owner.Params.Output[index];
            public IGH_Param Param(int index) => _owner.Params.Output[index];
            public IGH_Param GetParam(int index) => _owner.Params.Output[index];

            public void HideParameter(int index)
            {
                if (_owner.Params.Output[index] is IGH_PreviewObject preview) preview.Hidden = true;
            }

            public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item)
            {
                parameter.Name = name;
                parameter.NickName = nickname;
                parameter.Description = description;
                parameter.Access = access;
                _owner.Params.Output.Add(parameter);
                return _owner.Params.Output.Count - 1;
            }

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => AddParameter(new Param_Number(), name, nickname, description, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => AddParameter(new Param_Integer(), name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => AddParameter(new Param_String(), name, nickname, description, access);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => AddParameter(new Param_Boolean(), name, nickname, description, access);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => AddParameter(new Param_Colour(), name, nickname, description, access);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => AddParameter(new Param_Point(), name, nickname, description, access);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => AddParameter(new Param_Vector(), name, nickname, description, access);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => AddParameter(new Param_Plane(), name, nickname, description, access);
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => AddParameter(new Param_Line(), name, nickname, description, access);
            public int AddCircleParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => AddParameter(new Param_Circle(), name, nickname, description, access);
            public int AddArcParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => AddParameter(new Param_Arc(), name, nickname, description, access);
            public int AddRectangleParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => AddParameter(new Param_Rectangle(), name, nickname, description, access);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => AddParameter(new Param_Curve(), name, nickname, description, access);
            public int AddSurfaceParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => AddParameter(new Param_Surface(), name, nickname, description, access);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => AddParameter(new Param_Brep(), name, nickname, description, access);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => AddParameter(new Param_Mesh(), name, nickname, description, access);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => AddParameter(new Param_Geometry(), name, nickname, description, access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => AddParameter(new Param_GenericObject(), name, nickname, description, access);
            public int AddTransformParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => AddParameter(new Param_Transform(), name, nickname, description, access);
        }
    }
}
