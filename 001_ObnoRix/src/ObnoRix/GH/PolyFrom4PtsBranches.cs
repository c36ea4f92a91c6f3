/*
 * Pairs the branches of a point tree in path order (0 with 1, 2 with 3, and so on) and builds one
 * open four-point polyline per pair. Each polyline uses the first and last points of both branches
 * in the order C-A-B-D. A trailing unpaired branch, and any pair with an empty branch or null
 * endpoint, are dropped with warnings. Because of this, an output index does not necessarily match
 * its pair index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using ObnoRix.Helps;
using Rhino.Geometry;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace ObnoRix.GH
{
    public class PolyFrom4PtsBranches : LicensedGHComponent
    {
        public PolyFrom4PtsBranches()
            : base("Poly4Pts", "Poly4Pts",
                "Từ tree Points:\n" +
                "- Branch chẵn: lấy A = pt[0], B = pt[-1]\n" +
                "- Branch lẻ kế tiếp: lấy C = pt[0], D = pt[-1]\n" +
                "Tạo polyline C-A-B-D cho từng cặp branch.",
                "ObnoRix", "Geometry")
        { }

        public override Guid ComponentGuid => new Guid("AA6E6B0B-6D0E-4F2F-9C4B-8E3D0C5F1234");

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/PolyFrom4PtsBranches");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddPointParameter("Points", "P", "Tree các điểm. Mỗi 2 branch (chẵn, lẻ) ghép thành 1 polyline.", GH_ParamAccess.tree);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Polylines", "PL", "Các polyline tạo từ 4 điểm A,B,C,D.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_Point> tree;
            // A failed tree read returns silently, without any message or output.
            if (!DA.GetDataTree(0, out tree)) return;

            var polylines = new List<Polyline>();

            int pathCount = tree.PathCount;
            if (pathCount % 2 == 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Tree có {pathCount} nhánh (lẻ) — nhánh cuối {tree.Paths[pathCount - 1]} không có cặp nên bị bỏ.");
            }

            // duyệt theo cặp branch: (0,1), (2,3), (4,5) ...
            for (int i = 0; i + 1 < pathCount; i += 2)
            {
                GH_Path pathEvenOrFirst = tree.Paths[i];
                GH_Path pathOddOrSecond = tree.Paths[i + 1];

                var branchA = tree.get_Branch(pathEvenOrFirst); // chẵn/đầu tiên
                var branchB = tree.get_Branch(pathOddOrSecond); // kế tiếp

                // A branch that is not an IList<GH_Point> drops its pair without any warning.
                if (!(branchA is System.Collections.Generic.IList<GH_Point> listA)) continue;
                if (!(branchB is System.Collections.Generic.IList<GH_Point> listB)) continue;

                // A one-point branch passes this check. Its first and last points are the same, so
                // A equals B or C equals D and the polyline has a repeated vertex.
                if (listA.Count == 0 || listB.Count == 0
                    || listA[0] == null || listA[listA.Count - 1] == null
                    || listB[0] == null || listB[listB.Count - 1] == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Cặp nhánh {pathEvenOrFirst} / {pathOddOrSecond}: nhánh rỗng hoặc điểm đầu/cuối null — bỏ qua.");
                    continue;
                }

                var A = listA[0].Value;
                var B = listA[listA.Count - 1].Value;
                var C = listB[0].Value;
                var D = listB[listB.Count - 1].Value;

                // For example, A = (0,0), B = (10,0), C = (0,5) and D = (10,5) give
                // (0,5)→(0,0)→(10,0)→(10,5). That is a U shape, left open between C and D.
                var pl = new Polyline();
                pl.Add(C);
                pl.Add(A);
                pl.Add(B);
                pl.Add(D);

                polylines.Add(pl);
            }

            DA.SetDataList(0, polylines);
        }
    }
}
