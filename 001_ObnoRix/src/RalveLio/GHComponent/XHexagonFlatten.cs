/*
 * Splits each input brep into its faces and does no unfolding: for brep i, branch {i} holds its
 * largest face followed by each other face whose intersection with that face yields at least one
 * curve. A warning pointing to the replacement components is raised on every solve, before any
 * input is read. Breps that are null, invalid or without faces get a per-brep warning and an empty
 * branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ObnoRix.Helps;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;

using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalveLio.GHComponent
{
    public class XHexagonFlatten : LicensedGHComponent
    {
        internal const string Replacement =
            "XHexagonFlatten đã ngừng phát triển và KHÔNG trải phẳng — nó chỉ tách mặt lớn nhất và các mặt chạm nó. Dùng Recognize → Flatten trong nhóm Sheet Metal (tôn gập) hoặc Flatten Surface trong nhóm Fabrication (mặt cong).";

        public XHexagonFlatten()
            : base(nameof(XHexagonFlatten), "FH",
                "[Ngừng phát triển] " + Replacement,
                "ObnoRix", "Legacy")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        public override bool Obsolete => true;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Breps", "FB", "Các tấm (polysurface).", GH_ParamAccess.list);
            pManager.AddBooleanParameter("CSV Export", "CE",
                "Không dùng (bản gốc cũng chưa từng dùng).", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddSurfaceParameter("Flattened Breps", "FB",
                "Nhánh {i}: mặt lớn nhất của tấm i rồi các mặt chạm nó — như bản gốc, KHÔNG phải hình trải.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Flatten Info", "fI", "Không dùng.", GH_ParamAccess.tree);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Replacement);

            // 1. Khai báo biến
            List<Brep> fp = new List<Brep>();
            if (!DA.GetDataList(0, fp)) return;

            // 2. Khung sườn
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            // The negated comparison also replaces a zero, negative or NaN tolerance with 0.01.
            if (!(tolerance > 0)) tolerance = 0.01;

            DataTree<Brep> selectedTree = new DataTree<Brep>();

            for (int i = 0; i < fp.Count; i++)
            {
                GH_Path currentPath = new GH_Path(i);
                // The branch is created before validation, so a skipped brep still leaves an empty
                // branch {i} and later parts keep their indices.
                selectedTree.EnsurePath(currentPath);

                Brep originalBrep = fp[i];
                if (originalBrep == null || !originalBrep.IsValid || originalBrep.Faces.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Brep {i}: null, không hợp lệ hoặc không có mặt.");
                    continue;// bỏ qua Brep lỗi, không thêm Brep nào vào cây.
                }
                // Faces whose duplication returns null are dropped; if none remain, the branch
                // stays empty.
                List<Brep> duplicatedFaces = originalBrep.Faces
                    .Select(face => face.DuplicateFace(false))
                    .Where(face => face != null)
                .ToList();
                if (duplicatedFaces.Count == 0)
                {
                    continue;
                }
                // Sắp area lớn nhất
                var sorted = duplicatedFaces.OrderByDescending(face => face.GetArea()).ToList();
                Brep baseFace = sorted[0];
                selectedTree.Add(baseFace, currentPath);
                foreach (var otherFace in sorted.Skip(1))
                {
                    Curve[] intersectionCurves = Array.Empty<Curve>();
                    Point3d[] intersectionPoints = Array.Empty<Point3d>();

                    // A face is kept only when BrepBrep succeeds and returns at least one curve,
                    // so contact found only as points does not count.
                    if (Rhino.Geometry.Intersect.Intersection.BrepBrep(
                            baseFace, otherFace, tolerance,
                            out intersectionCurves, out intersectionPoints))
                    {
                        if (intersectionCurves != null && intersectionCurves.Length >= 1)
                            selectedTree.Add(otherFace, currentPath);
                    }
                }
            }
            DA.SetDataTree(0, selectedTree);
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return ObnoRix.Helps.Helpers.BitmapFromResource("Icons/XHexagonFlatten");
            }
        }

        public override Guid ComponentGuid => new Guid("763404A9-683F-424D-A0D2-68910426ECBB");
    }
}
