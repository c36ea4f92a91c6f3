using ObnoRix.Helps;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ObnoRix.GH
{
    /// <summary>
    /// Grasshopper component that classifies a list of geometries by shape similarity.
    /// Geometries whose shape signatures match within a tolerance are placed into the
    /// same group, regardless of where they sit in the document or how they are rotated
    /// (mirrored copies are grouped together unless Distinguish Mirror is set).
    /// </summary>
    public class ShapeClassifierComponent : LicensedGHComponent
    {
        // Shared, thread-safe cache of discovered "Value" properties, one per goo type,
        // so the per-item reflection is not repeated.
        private static readonly ConcurrentDictionary<Type, PropertyInfo> ValueProperties = new ConcurrentDictionary<Type, PropertyInfo>();

        /// <summary>
        /// Groups the input geometries by shape signature. Items with the same primary key whose
        /// feature distance is within the relative tolerance go into one branch.
        /// </summary>
        public ShapeClassifierComponent()
          : base("ShapeClassifier", "ShapeClass",
                "Phân loại hình giống nhau: bất biến xoay bằng PCA + histogram voxel/hướng pháp tuyến + các đặc trưng không thứ nguyên (diện tích/đường chéo², thể tích/đường chéo³, tỷ lệ hộp bao). Không phụ thuộc đơn vị tài liệu.",
                  "ObnoRix", "Utilities")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "G", "Danh sách hình học cần phân loại", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Scale Invariant", "SI", "Nếu True: bỏ qua khác biệt về tỷ lệ kích thước (chỉ so hình dạng). False: kích thước (đường chéo hộp bao) cũng phải khớp trong Tol tương đối.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Distinguish Mirror", "DM", "Nếu True: phân biệt hình dạng với ảnh gương thành nhóm khác (dựa trên hướng trục PCA).", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Tolerance", "Tol",
                "Sai khác tương đối tối đa của mỗi đặc trưng (0.05 = 5%). Số mặt/cạnh/đỉnh phải khớp đúng.\n" +
                "Gợi ý: 0.02–0.1 tuỳ dữ liệu. Không phụ thuộc đơn vị tài liệu.",
                GH_ParamAccess.item, 0.05);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("Grouped Geometry", "Gr", "Các đối tượng đã được nhóm theo hình dạng (mỗi nhánh là một nhóm).", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Indices", "I", "Chỉ số trong list Geometry của từng phần tử, cùng vị trí với Grouped Geometry. Nhóm xếp theo chỉ số nhỏ nhất.", GH_ParamAccess.tree);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var gooInputs = new List<IGH_GeometricGoo>();
            bool scaleInvariant = false;
            bool distinguishMirror = false;
            double tolerance = 0.05;

            if (!DA.GetDataList(0, gooInputs)) return;
            DA.GetData(1, ref scaleInvariant);
            DA.GetData(2, ref distinguishMirror);
            DA.GetData(3, ref tolerance);
            // A NaN or negative tolerance becomes 0, so only identical feature vectors group
            // together.
            if (double.IsNaN(tolerance) || tolerance < 0.0) tolerance = 0.0;

            int n = gooInputs.Count;
            if (n == 0) return;

            var signatures = new ShapeSignature[n];

            // Compute signatures sequentially.
            for (int i = 0; i < n; i++)
            {
                // Pressing Esc stops the solve with no output, not with partial groups.
                if (GH_Document.IsEscapeKeyDown())
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Đã huỷ bằng phím Esc sau {i}/{n} phần tử — chưa có kết quả.");
                    return;
                }
                // Items that are null, unsupported, or whose signature throws keep a null
                // signature and are counted later as not classified.
                GeometryBase geom = ToClassifiable(GooToGeometryBase(gooInputs[i]));
                if (geom == null) continue;
                try { signatures[i] = ShapeSignature.Compute(geom, distinguishMirror); }
                catch { signatures[i] = null; }
            }

            // Sort ordinally by (primary key, feature vector ascending, index ascending) and then
            // assign each item in a single pass to the nearest group with the same primary key:
            // an item joins that group only if its distance to the group's representative
            // (signature of the group's first member) is within tolerance; otherwise it starts
            // a new group.
            var ordered = Enumerable.Range(0, n)
                .Where(k => signatures[k] != null)
                .Select(k => new { Index = k, Sig = signatures[k], Vec = signatures[k].OrderVector(scaleInvariant) })
                .OrderBy(t => t.Sig.Key, StringComparer.Ordinal)
                .ThenBy(t => t.Vec, FeatureOrder.Instance)
                .ThenBy(t => t.Index)
                .ToList();

            var groupRepSigs = new List<ShapeSignature>();
            var groupMembers = new List<List<int>>();

            foreach (var item in ordered)
            {
                int idx = item.Index;
                ShapeSignature sig = item.Sig;

                int groupIndex = -1;
                double groupBestDist = double.MaxValue;
                for (int g = 0; g < groupRepSigs.Count; g++)
                {
                    if (!string.Equals(groupRepSigs[g].Key, sig.Key, StringComparison.Ordinal)) continue;
                    double d = ShapeSignature.Distance(sig, groupRepSigs[g], scaleInvariant);
                    if (d < groupBestDist) { groupBestDist = d; groupIndex = g; }
                }

                // Each item is compared only with the group's first member, not with every member,
                // so a chain of close items can split into several groups. The sort order before
                // this loop makes the result deterministic.
                if (groupIndex >= 0 && groupBestDist <= tolerance)
                {
                    groupMembers[groupIndex].Add(idx);
                }
                else
                {
                    groupRepSigs.Add(sig);
                    groupMembers.Add(new List<int> { idx });
                }
            }

            // Order groups by their smallest member index, and sort members within each group ascending.
            var orderedGroups = groupMembers
                .Select(m => new List<int>(m.OrderBy(k => k)))
                .OrderBy(m => m[0])
                .ToList();

            // Counts inputs left out of any group; their indices do not appear in either output.
            int badCount = n - ordered.Count;
            if (badCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{badCount} phần tử null hoặc không phải Brep/Mesh/Surface/Curve — không được phân loại.");
            }

            var outTree = new GH_Structure<IGH_Goo>();
            var idxTree = new GH_Structure<GH_Integer>();
            for (int g = 0; g < orderedGroups.Count; g++)
            {
                // Branch {g} is the g-th group, ordered by its smallest input index.
                var path = new GH_Path(g);
                foreach (int i in orderedGroups[g])
                {
                    idxTree.Append(new GH_Integer(i), path);
                    IGH_GeometricGoo goo = gooInputs[i];
                    // The index is added even when the goo is null, so the two trees could differ
                    // in length within a branch.
                    if (goo != null) outTree.Append(goo, path);
                }
            }

            DA.SetDataTree(0, outTree);
            DA.SetDataTree(1, idxTree);
        }

        /// <summary>
        /// Returns the underlying geometry of a <see cref="IGH_GeometricGoo"/> wrapper,
        /// or null if input is null or unsupported. Reads the wrapper's "Value" property by reflection.
        /// </summary>
        private GeometryBase GooToGeometryBase(IGH_GeometricGoo goo)
        {
            if (goo == null) return null;
            try
            {
                // Looks up the "Value" property once per goo type and caches it. A type without
                // one caches null and always yields null.
                PropertyInfo prop = ValueProperties.GetOrAdd(goo.GetType(), type => type.GetProperty("Value"));
                if (prop != null)
                {
                    if (prop.GetValue(goo) is GeometryBase geom) return geom;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Converts extrusions, surfaces and SubDs to Breps so they are classified like other Breps;
        /// other geometry is returned unchanged.
        /// </summary>
        private static GeometryBase ToClassifiable(GeometryBase geom)
        {
            try
            {
                switch (geom)
                {
                    case null:
                        return null;
                    case Brep brep:
                        return brep;
                    case Mesh mesh:
                        return mesh;
                    case Extrusion extrusion:
                        // If conversion returns null, the original object is returned unchanged.
                        return (GeometryBase)extrusion.ToBrep(true) ?? extrusion;
                    case Surface surface:
                        return (GeometryBase)surface.ToBrep() ?? surface;
                    case SubD subD:
                        return (GeometryBase)subD.ToBrep(SubDToBrepOptions.Default) ?? subD;
                    default:
                        return geom;
                }
            }
            catch
            {
                return geom;
            }
        }


        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/ShapeClassifierComponent");
        public override Guid ComponentGuid => new Guid("FBEBB7A8-36E4-4801-983D-721559C0FACD");
    }
}
