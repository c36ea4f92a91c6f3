/*
 * A Grasshopper component that turns each branch of a geometry tree into a block definition in the
 * active Rhino document and outputs one instance per branch. Each solve reads the inputs and asks
 * a latch whether to act on the Create value. If it fires, the branch geometry is prepared for
 * baking, passed to BranchBlockEngine.Build together with the _owned map, and the returned
 * definition ids and anchors are written back into _owned. Emit then builds the outputs from
 * _owned, whether or not anything was built. Write and Read persist _owned with the component so
 * later runs can find the same definitions again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Utils;
using GH_IO.Serialization;

using static BelbeVan.Rhino.Xbake;

namespace BelbeVan.GH
{
    public sealed class XBlock : LicensedGHComponent
    {
        /// <summary>
        /// Created lazily on the first solve and then reused, so the latch keeps its state across
        /// solves.
        /// </summary>
        private ActionLatch _createLatch;

        private static RhinoDoc ActiveDocument => RhinoDoc.ActiveDoc;

        /// <summary>Block đã tạo, theo path của nhánh. Giữ đúng Guid đã tạo.</summary>
        private Dictionary<string, BranchBlockEngine.Owned> _owned = new Dictionary<string, BranchBlockEngine.Owned>();

        public XBlock()
            : base("XBlock", "XBL",
                "Gom mỗi nhánh của tree thành một block definition, tên <Name>_001, _002… " +
                "không trùng với block nào đã có. Bật Create để renvabex vào tài liệu; " +
                "bấm lại thì cập nhật đúng các block đó, không đẻ thêm.",
                "ObnoRix", "Outputs")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGeometryParameter("Geometry", "G", "Đối tượng cần gom. Mỗi nhánh thành một block.",
                GH_ParamAccess.tree);
            p.AddTextParameter("Name", "N", "Tiền tố tên block: <Name>_001, _002… Tự nhảy số để không trùng.",
                GH_ParamAccess.item, "BLOCK");
            p.AddPointParameter("Base Point", "BP", "Điểm gốc chung của mọi block. Trống = tâm khung bao của từng nhánh.",
                GH_ParamAccess.item);
            p.AddBooleanParameter("Create", "C", "Bật để tạo/cập nhật block trong tài liệu. Tắt rồi bật lại để chạy lượt kế tiếp.",
                GH_ParamAccess.item, false);

            p[1].Optional = true;
            p[2].Optional = true;
            p[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGeometryParameter("Blocks", "B", "Block instance của từng nhánh, đặt đúng vị trí gốc của nhánh.",
                GH_ParamAccess.tree);
            p.AddTextParameter("Names", "N", "Tên block definition của từng nhánh.", GH_ParamAccess.tree);
            p.AddParameter(new Param_Guid(), "Definition IDs", "ID", "ID block definition trong tài liệu.",
                GH_ParamAccess.tree);
            p.AddTextParameter("Info", "I", "Nhật ký.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            // The first log line always holds the assembly version, even on runs that stop early.
            var info = new List<string> { $"ObnoRix {typeof(XBlock).Assembly.GetName().Version}" };

            if (!da.GetDataTree(0, out GH_Structure<IGH_GeometricGoo> tree))
            {
                // The outputs stay unset when the tree can't be read, so Info is empty on this
                // path.
                return;
            }

            string name = "BLOCK";
            var basePoint = Point3d.Unset;
            bool create = false;

            da.GetData(1, ref name);
            // When Base Point is empty, hasBase is false and Build later gets null instead of
            // Point3d.Unset.
            var hasBase = da.GetData(2, ref basePoint);
            da.GetData(3, ref create);

            var doc = ActiveDocument;
            var latch = _createLatch ?? (_createLatch = CreateLatch());
            // The latch is called before the document check, so it sees every solve, including
            // ones that end with the missing-document error.
            var fire = latch.Fire(da.Iteration, create);

            if (doc is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không tìm thấy Rhino document đang hoạt động.");
                da.SetDataList(3, info);
                return;
            }

            if (fire)
            {
                try
                {
                    // The geometry is prepared before Build is called, so an exception in Build
                    // leaves _owned exactly as it was before this run.
                    var branches = CollectBranches(tree, doc, info);

                    var results = BranchBlockEngine.Build(
                        doc,
                        branches,
                        name,
                        _owned,
                        hasBase ? basePoint : (Point3d?)null);

                    foreach (var result in results)
                    {
                        _owned[result.Path] = new BranchBlockEngine.Owned(result.DefinitionId, result.Anchor);
                    }

                    // Renamed results count as updates here. For example, 5 results with 2 created
                    // log "5 block: 2 new, 3 updated".
                    var creates = results.Count(r => r.Created);
                    info.Add($"{results.Count} block: tạo mới {creates}, cập nhật {results.Count - creates}.");
                    foreach (var result in results)
                    {
                        info.Add(result.Path + " → " + result.Name + (result.Created ? " (mới)" : result.Renamed ? " (đổi tên)" : " (cập nhật)"));
                    }
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                    info.Add("LỖI: " + ex.Message);
                }
            }
            else
            {
                // Create being true here means the latch did not fire for it, so the log tells the
                // user to toggle Create rather than reporting that nothing was requested.
                info.Add(create ? "Đã tạo lượt này. Tắt rồi bật Create để chạy lại." : "Chưa tạo (Create = false).");
            }

            // Runs on every solve, so blocks built on earlier runs, or restored by Read, still
            // appear in the outputs.
            Emit(da, tree, doc);
            da.SetDataList(3, info);
        }

        /// <summary>
        /// Gom hình học của từng nhánh; bỏ qua đối tượng không hỗ trợ/không hợp lệ.
        /// </summary>
        private static List<BranchBlockEngine.Branch> CollectBranches(GH_Structure<IGH_GeometricGoo> tree,
            RhinoDoc doc, List<string> info)
        {
            var branches = new List<BranchBlockEngine.Branch>();
            var skipped = 0;

            for (var i = 0; i < tree.PathCount; i++)
            {
                var path = tree.Paths[i];
                var geometry = new List<GeometryBase>();

                // A null item and a null result from PrepareForBake are both counted as skipped.
                foreach (var goo in tree.Branches[i])
                {
                    var clone = goo is null ? null : PrepareForBake(goo, doc);

                    if (clone is null)
                    {
                        skipped++;
                        continue;
                    }

                    geometry.Add(clone);
                }

                // A branch that is empty or whose items were all skipped is left out, so Build
                // gets nothing for its path.
                if (geometry.Count > 0)
                {
                    branches.Add(new BranchBlockEngine.Branch(path.ToString(), geometry));
                }
            }

            if (skipped > 0)
            {
                info.Add($"Bỏ qua {skipped} đối tượng không hỗ trợ/không hợp lệ.");
            }

            return branches;
        }

        /// <summary>
        /// Một block instance tại gốc của từng nhánh.
        /// </summary>
        private void Emit(IGH_DataAccess da, GH_Structure<IGH_GeometricGoo> tree, RhinoDoc doc)
        {
            var instances = new GH_Structure<GH_InstanceReference>();
            var names = new GH_Structure<GH_String>();
            var ids = new GH_Structure<GH_Guid>();

            foreach (var path in tree.Paths)
            {
                // Every input path is created in all three outputs first, so their tree structure
                // mirrors the input even where a branch ends up empty.
                instances.EnsurePath(path);
                names.EnsurePath(path);
                ids.EnsurePath(path);

                if (!_owned.TryGetValue(path.ToString(), out var owned))
                {
                    continue;
                }

                var definition = doc.InstanceDefinitions.FindId(owned.DefinitionId);

                // A definition that was deleted or can't be found leaves an empty branch; its
                // stale _owned entry is kept.
                if (definition is null || definition.IsDeleted)
                {
                    continue;
                }

                // The instance is moved from the world origin to the stored anchor. For example,
                // an anchor of (10,5,0) gives a translation by the vector (10,5,0).
                var instance = new InstanceReferenceGeometry(
                    definition.Id,
                    Transform.Translation(owned.Anchor - Point3d.Origin));

                instances.Append(new GH_InstanceReference(instance), path);
                names.Append(new GH_String(definition.Name), path);
                ids.Append(new GH_Guid(definition.Id), path);
            }

            da.SetDataTree(0, instances);
            da.SetDataTree(1, names);
            da.SetDataTree(2, ids);
        }

        public override bool Write(GH_IWriter writer)
        {
            // Entries are stored under indexed keys and preceded by their count, which Read uses
            // to know how many indices to look up.
            writer.SetInt32("XBlockCount", _owned.Count);

            var i = 0;

            foreach (var pair in _owned)
            {
                writer.SetString("XBlockPath", i, pair.Key);
                writer.SetGuid("XBlockDefinition", i, pair.Value.DefinitionId);
                // Rhino's Point3d is copied into GH_IO's own point type because the writer stores
                // that type.
                writer.SetPoint3D("XBlockAnchor", i, new GH_IO.Types.GH_Point3D(
                    pair.Value.Anchor.X, pair.Value.Anchor.Y, pair.Value.Anchor.Z));
                i++;
            }

            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            // The map is replaced, not merged, so entries held before loading are discarded.
            _owned = new Dictionary<string, BranchBlockEngine.Owned>();

            var count = 0;

            if (reader.TryGetInt32("XBlockCount", ref count))
            {
                for (var i = 0; i < count; i++)
                {
                    var path = string.Empty;
                    var definition = Guid.Empty;
                    var anchor = new GH_IO.Types.GH_Point3D();

                    // An entry is restored only when all three values are present at its index; a
                    // partial entry is dropped without a message.
                    if (reader.TryGetString("XBlockPath", i, ref path) &&
                        reader.TryGetGuid("XBlockDefinition", i, ref definition) &&
                        reader.TryGetPoint3D("XBlockAnchor", i, ref anchor))
                    {
                        _owned[path] = new BranchBlockEngine.Owned(definition,
                            new Point3d(anchor.x, anchor.y, anchor.z));
                    }
                }
            }

            return base.Read(reader);
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/XBlock");

        /// <summary>
        /// This fixed id ties saved definitions back to this component, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B6D1E0A4-5C3F-4E7A-8F2D-1A9C4B7E3D56");
    }
}
