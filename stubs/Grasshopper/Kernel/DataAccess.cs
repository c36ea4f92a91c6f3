// Stand-in for the Grasshopper SDK: data access (IGH_DataAccess and the component's per-iteration implementation).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Grasshopper's IGH_DataAccess also has overloads that take a parameter name instead of an
    /// index, plus members such as DisableGapLogic and AbortComponentSolution. This stub declares
    /// only the index-based members listed here.
    /// </summary>
    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int paramIndex, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_DataTree tree);
        bool SetDataTree(int paramIndex, IGH_Structure tree);
        GH_Path ParameterTargetPath(int paramIndex);
    }

    /// <summary>
    /// What SolveInstance sees in one iteration: branch b of each item/list input (or its last one), item k of each
    /// item input (or its last one). Item outputs go to the lead input's branch path at index k; list outputs go to
    /// that path, with k appended when the branch has several iterations.
    /// </summary>
    internal sealed class GH_ComponentDataAccess : IGH_DataAccess
    {
        private readonly GH_Component _component;
        private int _branch;
        private int _item;
        private int _itemCount;
        private GH_Path _path;

        internal GH_ComponentDataAccess(GH_Component component) { _component = component; }

        public int Iteration { get; private set; }

        internal void Begin(int iteration, int branch, int item, int itemCount, GH_Path path)
        {
            Iteration = iteration;
            _branch = branch;
            _item = item;
            _itemCount = itemCount;
            _path = path;
        }

        private IGH_Param Input(int index) => index >= 0 && index < _component.Params.Input.Count ? _component.Params.Input[index] : null;
        private IGH_Param Output(int index) => index >= 0 && index < _component.Params.Output.Count ? _component.Params.Output[index] : null;

        private void ReportEmpty(IGH_Param param)
        {
            if (!param.Optional)
                _component.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input parameter " + param.NickName + " failed to collect data");
        }

        /// <summary>Goo to T: the goo itself, its own cast, or a new goo of type T cast from it.</summary>
        private bool Cast<T>(IGH_Goo goo, out T result)
        {
            result = default;
            if (goo is T same)
            {
                result = same;
                return true;
            }
            if (goo.CastTo(out T cast))
            {
                result = cast;
                return true;
            }
            var t = typeof(T);
            if (typeof(IGH_Goo).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var target = (IGH_Goo)Activator.CreateInstance(t);
                if (target.CastFrom(goo) || target.CastFrom(goo.ScriptVariable()))
                {
                    result = (T)target;
                    return true;
                }
            }
            _component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Data conversion failed from " + goo.TypeName + " to " + t.Name);
            return false;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            var param = Input(index);
            if (param == null) return false;
            var branch = param.Access == GH_ParamAccess.tree
                ? (param.VolatileData.PathCount > 0 ? param.VolatileData.get_Branch(0) : null)
                : GH_Component.BranchOf(param, _branch);
            if (branch == null || branch.Count == 0)
            {
                ReportEmpty(param);
                return false;
            }
            int k = param.Access == GH_ParamAccess.item ? Math.Min(_item, branch.Count - 1) : 0;
            if (branch[k] is not IGH_Goo goo) return false;
            if (!Cast(goo, out T value)) return false;
            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var param = Input(index);
            if (param == null || list == null) return false;
            var branch = param.Access == GH_ParamAccess.tree
                ? (param.VolatileData.PathCount > 0 ? param.VolatileData.get_Branch(0) : null)
                : GH_Component.BranchOf(param, _branch);
            if (branch == null || branch.Count == 0)
            {
                ReportEmpty(param);
                return false;
            }
            list.Clear();
            foreach (var item in branch)
                if (item is IGH_Goo goo && Cast(goo, out T value))
                    list.Add(value);
            return true;
        }

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = null;
            var param = Input(index);
            if (param == null) return false;
            if (param.VolatileData.DataCount == 0) ReportEmpty(param);
            if (param.VolatileData is GH_Structure<T> same)
            {
                tree = same;
                return true;
            }
            tree = new GH_Structure<T>();
            var data = param.VolatileData;
            foreach (var path in data.Paths)
            {
                var branch = tree.EnsurePath(path);
                foreach (var item in data.get_Branch(path))
                {
                    if (item is IGH_Goo goo && Cast(goo, out T value)) branch.Add(value);
                    else if (item == null) branch.Add(default);
                }
            }
            return true;
        }

        public GH_Path ParameterTargetPath(int paramIndex)
        {
            var param = Output(paramIndex);
            if (param != null && param.Access != GH_ParamAccess.item && _itemCount > 1) return _path.AppendElement(_item);
            return _path;
        }

        public bool SetData(int paramIndex, object data)
        {
            var param = Output(paramIndex);
            if (param == null) return false;
            var path = ParameterTargetPath(paramIndex);
            int index = param.Access == GH_ParamAccess.item ? _item : param.VolatileData.get_Branch(path)?.Count ?? 0;
            param.AddVolatileData(path, index, data);
            return true;
        }

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            var param = Output(paramIndex);
            if (param == null) return false;
            var path = ParameterTargetPath(paramIndex);
            param.VolatileData.get_Branch(path)?.Clear();
            param.AddVolatileDataList(path, data ?? Array.Empty<object>());
            return true;
        }

        public bool SetDataTree(int paramIndex, IGH_DataTree tree)
        {
            var param = Output(paramIndex);
            if (param == null || tree == null) return false;
            foreach (var path in tree.Paths)
                param.AddVolatileDataList(path, tree.get_Branch(path));
            return true;
        }

        public bool SetDataTree(int paramIndex, IGH_Structure tree)
        {
            var param = Output(paramIndex);
            if (param == null || tree == null) return false;
            foreach (var path in tree.Paths)
                param.AddVolatileDataList(path, tree.get_Branch(path));
            return true;
        }
    }
}
