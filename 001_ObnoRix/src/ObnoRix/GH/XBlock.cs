/*
 * Turns each branch of a Grasshopper geometry tree into a Rhino block definition in the active
 * document, and outputs an instance reference, a name and a definition id for each branch.
 * SolveLicensedInstance reads the inputs and asks a latch whether Create should act on this solve.
 * When it should, CollectBranches converts each branch to native geometry, and
 * BranchBlockEngine.Build runs inside one undo record. The _owned map, from branch path string to
 * definition id and anchor, is passed into Build and refreshed from its results, so later runs
 * target the same definitions. Emit reads that map on every solve, and Write and Read save it with
 * the component.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_IO.Serialization;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace ObnoRix.GH
{
    public sealed class XBlock : LicensedGHComponent
    {
        private static RhinoDoc ActiveDocument => RhinoDoc.ActiveDoc;
        /// <summary>
        /// Created lazily on the first solve. Its Fire result, given the iteration and the Create
        /// value, decides whether this solve builds; when Create is true but Fire returns false,
        /// the log asks the user to toggle Create off and on.
        /// </summary>
        private ActionLatch _createLatch;

        /// <summary>
        /// Keyed by GH_Path.ToString(), so Emit finds an entry only when the input tree keeps the
        /// same path strings. Entries are only added or overwritten here, never removed.
        /// </summary>
        private Dictionary<string, BranchBlockEngine.Owned> _owned = new();

        public XBlock()
            : base(
                "XBlock",
                "XBL",
                "Gom mỗi nhánh của tree thành một block definition, tên "
                + "<Name>_001, _002… không trùng với block nào đã có. Bật "
                + "Create để renvabex vào tài liệu; bấm lại thì cập nhật đúng các "
                + "block đó, không đẻ thêm.",
                "ObnoRix",
                "Fabrication"
            ) { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGeometryParameter("Geometry", "G",
                "Đối tượng cần gom. Mỗi nhánh thành một block.",
                GH_ParamAccess.tree);
            p.AddTextParameter("Name", "N",
                "Tiền tố tên block: <Name>_001, _002… Tự nhảy số để không trùng.",
                GH_ParamAccess.item, "BLOCK");
            p.AddPointParameter("Base Point", "BP",
                "Điểm gốc chung của mọi block. Trống = tâm khung bao của từng nhánh.",
                GH_ParamAccess.item);
            p.AddBooleanParameter("Create", "C",
                "Bật để tạo/cập nhật block trong tài liệu. Tắt rồi bật lại để chạy lượt kế tiếp.",
                GH_ParamAccess.item, false);

            // Indices 1 to 3 make Name, Base Point and Create optional; Geometry at index 0 stays
            // required.
            for (int i = 1; i <= 3; i++) p[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGeometryParameter("Blocks", "B",
                "Block instance của từng nhánh, đặt đúng vị trí gốc của nhánh.",
                GH_ParamAccess.tree);
            p.AddTextParameter("Names", "N",
                "Tên block definition của từng nhánh.",
                GH_ParamAccess.tree);
            p.AddParameter(new Param_Guid(), "Definition IDs", "ID",
                "ID block definition trong tài liệu.",
                GH_ParamAccess.tree);
            p.AddTextParameter("Info", "I", "Nhật ký.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            List<string> info =
            [
                "ObnoRix " + typeof(XBlock).Assembly.GetName().Version,
            ];

            // Without a geometry tree the solve returns before setting any output, Info included.
            if (!da.GetDataTree(0, out GH_Structure<IGH_GeometricGoo> tree))
                return;

            string prefix = "BLOCK";
            Point3d basePoint = Point3d.Unset;
            bool run = false;

            // An absent input leaves the defaults in place, so prefix stays "BLOCK" and run stays
            // false.
            da.GetData(1, ref prefix);
            // hasBase records whether a point was supplied, so Build receives null rather than
            // Point3d.Unset when Base Point is empty.
            bool hasBase = da.GetData(2, ref basePoint);
            da.GetData(3, ref run);

            RhinoDoc doc = ActiveDocument;
            // The latch is consulted before the null-document check, so it sees this solve's
            // Create value even when no document is active.
            bool fire = (_createLatch ??= CreateLatch()).Fire(da.Iteration, run);

            if (doc == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Không tìm thấy Rhino document đang hoạt động.");
                // On this path only Info is set; the three tree outputs stay empty.
                da.SetDataList(3, info);
                return;
            }

            // Create is grouped into a single undo record.
            if (fire)
            {
                try
                {
                    // Branches are collected before the undo record opens, so only Build's
                    // document changes fall inside it.
                    var branches = CollectBranches(tree, doc, info);

                    List<BranchBlockEngine.Result> results;
                    uint record = doc.BeginUndoRecord("ObnoRix XBlock Create");
                    try
                    {
                        results = BranchBlockEngine.Build(
                            doc, branches, prefix, _owned,
                            hasBase ? basePoint : null);
                    }
                    finally
                    {
                        // A record id of 0 is treated as no record opened. The finally block
                        // closes the record even when Build throws.
                        if (record != 0) doc.EndUndoRecord(record);
                    }

                    // Ownership is updated only after Build returns; if Build throws, _owned keeps
                    // its previous entries unchanged.
                    foreach (var r in results)
                        _owned[r.Path] = new BranchBlockEngine.Owned(
                            r.DefinitionId, r.Anchor);

                    // Counts how many results were new; the rest are reported as updates. For
                    // example, 5 results with 3 Created log 3 new and 2 updated.
                    int created = results.Count(r => r.Created);
                    info.Add(
                        $"{results.Count} block: tạo mới {created}, " +
                        $"cập nhật {results.Count - created}.");
                    // The per-branch label gives Created priority over Renamed, and Renamed
                    // priority over a plain update.
                    foreach (var r in results)
                        info.Add(r.Path + " → " + r.Name +
                            (r.Created ? " (mới)"
                                : r.Renamed ? " (đổi tên)" : " (cập nhật)"));
                }
                catch (Exception ex) when (
                    ex is ArgumentException or InvalidOperationException)
                {
                    // Only ArgumentException and InvalidOperationException reach here, as a
                    // component error and a log line; other exceptions propagate.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                    info.Add("LỖI: " + ex.Message);
                }
            }
            else
                info.Add(run
                    ? "Đã tạo lượt này. Tắt rồi bật Create để chạy lại."
                    : "Chưa tạo (Create = false).");

            // Always show the blocks already owned.
            Emit(da, tree, doc);
            da.SetDataList(3, info);
        }

        private static List<BranchBlockEngine.Branch> CollectBranches(
            GH_Structure<IGH_GeometricGoo> tree, RhinoDoc doc, List<string> info)
        {
            var branches = new List<BranchBlockEngine.Branch>();
            // Counts null items and items that PrepareForBake rejects, summed across all branches.
            int skipped = 0;

            for (int i = 0; i < tree.PathCount; i++)
            {
                var path = tree.Paths[i];
                var bodies = new List<GeometryBase>();
                foreach (var goo in tree.Branches[i])
                {
                    var native = goo == null ? null : Xbake.PrepareForBake(goo, doc);
                    if (native == null) { skipped++; continue; }
                    bodies.Add(native);
                }
                // A branch left with no usable geometry is dropped, so Build gets no entry for it
                // and returns no result for it.
                if (bodies.Count > 0)
                    branches.Add(new BranchBlockEngine.Branch(path.ToString(), bodies));
            }

            if (skipped > 0)
                info.Add($"Bỏ qua {skipped} đối tượng không hỗ trợ/không hợp lệ.");
            return branches;
        }

        private void Emit(IGH_DataAccess da,
            GH_Structure<IGH_GeometricGoo> tree, RhinoDoc doc)
        {
            // Every input path gets a branch in all three outputs, empty if the path has no live
            // owned definition, so the output trees mirror the input's structure.
            var blocks = new GH_Structure<GH_InstanceReference>();
            var names = new GH_Structure<GH_String>();
            var ids = new GH_Structure<GH_Guid>();

            foreach (var path in tree.Paths)
            {
                blocks.EnsurePath(path);
                names.EnsurePath(path);
                ids.EnsurePath(path);

                if (!_owned.TryGetValue(path.ToString(), out var own))
                    continue;

                // A definition that is missing or deleted since the last build leaves the branch
                // empty, but its _owned entry is kept.
                var def = doc.InstanceDefinitions.FindId(own.DefinitionId);
                if (def == null || def.IsDeleted) continue;

                // The instance is placed by translating from the origin to the stored anchor; an
                // anchor at (10,5,0) gives a translation of (10,5,0).
                var reference = new InstanceReferenceGeometry(
                    def.Id,
                    Transform.Translation(own.Anchor - Point3d.Origin));

                blocks.Append(new GH_InstanceReference(reference), path);
                names.Append(new GH_String(def.Name), path);
                ids.Append(new GH_Guid(def.Id), path);
            }

            da.SetDataTree(0, blocks);
            da.SetDataTree(1, names);
            da.SetDataTree(2, ids);
        }

        // Ownership is (branch path, definition id) plus the anchor it was
        // emitted at.
        public override bool Write(GH_IWriter writer)
        {
            // The count is written first, then each entry under index k with three fixed keys;
            // Read depends on these same keys.
            writer.SetInt32("XBlockCount", _owned.Count);
            int k = 0;
            foreach (var kvp in _owned)
            {
                writer.SetString("XBlockPath", k, kvp.Key);
                writer.SetGuid("XBlockDefinition", k, kvp.Value.DefinitionId);
                writer.SetPoint3D("XBlockAnchor", k,
                    new GH_IO.Types.GH_Point3D(
                        kvp.Value.Anchor.X, kvp.Value.Anchor.Y, kvp.Value.Anchor.Z));
                k++;
            }
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            // The map is replaced before reading, so no entries from before the load survive. An
            // entry missing any of its three fields is skipped, and a repeated path keeps the
            // later value.
            _owned = new Dictionary<string, BranchBlockEngine.Owned>();
            int count = 0;
            if (reader.TryGetInt32("XBlockCount", ref count))
            {
                for (int k = 0; k < count; k++)
                {
                    string path = string.Empty;
                    var id = Guid.Empty;
                    GH_IO.Types.GH_Point3D p = default;
                    if (reader.TryGetString("XBlockPath", k, ref path)
                        && reader.TryGetGuid("XBlockDefinition", k, ref id)
                        && reader.TryGetPoint3D("XBlockAnchor", k, ref p))
                    {
                        _owned[path] = new BranchBlockEngine.Owned(
                            id, new Point3d(p.x, p.y, p.z));
                    }
                }
            }
            // Component state is restored by the base class after the ownership entries are read.
            return base.Read(reader);
        }

        protected override Bitmap Icon
        {
            get
            {
                return Helpers.BitmapFromResource("Icons/XBlock");
            }
        }

        public override Guid ComponentGuid
        {
            // Grasshopper uses this fixed id to match saved components to this class, so changing
            // it stops existing files from loading this component.
            get { return new Guid("B6D1E0A4-5C3F-4E7A-8F2D-1A9C4B7E3D56"); }
        }
    }
}
