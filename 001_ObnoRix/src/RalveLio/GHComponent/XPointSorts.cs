/*
 * Splits a point list into rows using PointOrderEngine and re-emits the points, their companion
 * data, original indices and plane-local coordinates as parallel trees with one branch per row.
 * SolveLicensedInstance reads and checks the inputs, then passes the reading options to the
 * engine. It walks the returned rows of original indices and copies each item into the same branch
 * and position of every output tree. Engine argument errors and warnings become runtime messages,
 * and a report line summarises the point count, the row count and the Deff used.
 */
using System.Collections.Generic;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RalveLio.ClassUseful;

namespace RalveLio.GHComponent
{
    /// <summary>
    /// Xếp điểm thành hàng theo MẶT PHẲNG: hàng chạy theo trục X của plane, các hàng chồng nhau theo trục
    /// Y. Gọi thuật toán chung <see cref="PointOrderEngine"/>. Plane mặc định là
    /// WorldXY. Khoảng chia hàng Deff nhập tay hoặc 0 = tự tìm theo khe hở lớn nhất trên trục chồng hàng.
    /// </summary>
    public class XPointSorts : LicensedGHComponent
    {
        public XPointSorts()
            : base(
                "XPointSorts",
                "PS",
                "Xếp điểm thành hàng theo mặt phẳng: hàng chạy theo trục X, các hàng chồng nhau theo trục Y. Kéo theo dữ liệu đi kèm và chỉ số gốc.",
                "ObnoRix",
                "Utilities")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Points", "pts", "Điểm cần sắp.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Data", "geo", "Dữ liệu đi kèm từng điểm (hình học, số, chữ…), cùng số phần tử với Points. Để trống nếu chỉ sắp điểm.", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Plane", "p", "Mặt phẳng đọc: hàng chạy theo trục X, các hàng chồng nhau theo trục Y.", GH_ParamAccess.item, Plane.WorldXY);
            pManager.AddNumberParameter("Deff", "d", "Khoảng chia hàng: hai điểm liên tiếp cách nhau hơn mức này theo trục chồng hàng thì sang hàng mới. 0 = tự tìm theo khe hở lớn nhất.", GH_ParamAccess.item, 0.0);
            pManager.AddBooleanParameter("Flip", "f", "Đổi vai trò hai trục: hàng chạy theo trục Y, chồng nhau theo trục X.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Reverse Rows", "rr", "Đảo thứ tự hàng (hàng xa gốc đọc trước).", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Reverse In Row", "ri", "Đảo thứ tự trong từng hàng.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Zigzag", "z", "Đọc ngoằn ngoèo: hàng kế tiếp đi ngược chiều — đường đi ngắn nhất khi lắp đặt/chạy máy.", GH_ParamAccess.item, false);

            // Inputs 1 through 7 are optional, leaving only Points required; missing ones keep the
            // defaults registered above.
            for (var index = 1; index < 8; index++)
            {
                pManager[index].Optional = true;
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("SortedPoints", "spts", "Điểm đã sắp: mỗi nhánh một hàng.", GH_ParamAccess.tree);
            pManager.AddGenericParameter("SortedData", "geo", "Dữ liệu đi kèm, cùng vị trí với SortedPoints.", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("SortedIndex", "idx", "Chỉ số gốc của từng điểm, cùng vị trí với SortedPoints.", GH_ParamAccess.tree);
            pManager.AddPointParameter("Local", "loc", "Toạ độ trong mặt phẳng (X dọc hàng, Y giữa các hàng), cùng vị trí với SortedPoints.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Report", "Rp", "Số điểm, số hàng, Deff đã dùng và cảnh báo.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var points = new List<Point3d>();
            var data = new List<IGH_Goo>();
            var plane = Plane.WorldXY;
            var deff = 0.0;
            var flip = false;
            var reverseRows = false;
            var reverseInRow = false;
            var zigzag = false;

            // No points means a warning and no outputs for this iteration.
            if (!DA.GetDataList(0, points) || points.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa có Points.");
                return;
            }

            // Return values are ignored because each optional input has a default, and the locals
            // keep their initial values if a read fails.
            DA.GetDataList(1, data);
            DA.GetData(2, ref plane);
            DA.GetData(3, ref deff);
            DA.GetData(4, ref flip);
            DA.GetData(5, ref reverseRows);
            DA.GetData(6, ref reverseInRow);
            DA.GetData(7, ref zigzag);

            // Empty Data is allowed for sorting points alone; otherwise it must pair one-to-one
            // with Points, because it is indexed by original point index below.
            if (data.Count > 0 && data.Count != points.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Points và Data phải cùng số phần tử ({points.Count} và {data.Count}).");
                return;
            }

            PointOrderEngine.PointOrderResult result;
            try
            {
                // Argument errors raised by the engine are shown as an error and stop the
                // iteration without outputs.
                result = PointOrderEngine.Order(points, new PointOrderEngine.PointOrderOptions(plane, deff, flip, reverseRows, reverseInRow, zigzag));
            }
            catch (System.ArgumentException exception)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, exception.Message);
                return;
            }

            var sortedPoints = new DataTree<Point3d>();
            var sortedData = new DataTree<IGH_Goo>();
            var sortedIndex = new DataTree<int>();
            var sortedLocal = new DataTree<Point3d>();
            // Indexed rows: mỗi hàng ở ...{k} dưới nhánh gốc trong DA.
            var basePath = UsefulFunctions.IterationBasePath(this, DA, 0);

            for (var index = 0; index < result.Rows.Count; index++)
            {
                // Row k goes to a branch derived from the base path and k, so rows keep their
                // order as branches.
                var path = UsefulFunctions.BranchPath(basePath, index);
                // Creating the branch before filling gives every tree the same branch layout, even
                // for a row without items.
                sortedPoints.EnsurePath(path);
                sortedIndex.EnsurePath(path);
                sortedLocal.EnsurePath(path);
                // Without Data, the SortedData tree stays empty rather than holding empty
                // branches.
                if (data.Count > 0)
                {
                    sortedData.EnsurePath(path);
                }
                // Each row lists original indices, and the same index picks the point, the data
                // item and result.Local, so all trees line up; for example, Rows [[2,0],[1]] put
                // points 2 then 0 in branch 0 and point 1 in branch 1, with idx holding 2,0 and 1.
                foreach (var rowIndex in result.Rows[index])
                {
                    sortedPoints.Add(points[rowIndex], path);
                    sortedIndex.Add(rowIndex, path);
                    sortedLocal.Add(result.Local[rowIndex], path);
                    if (data.Count > 0)
                    {
                        sortedData.Add(data[rowIndex], path);
                    }
                }
            }

            // Deff is the value the engine actually used, marked as automatic when it was found
            // rather than given.
            var report = new List<string>
            {
                $"{points.Count} điểm → {result.Rows.Count} hàng, Deff = {PointOrderEngine.Text(result.Deff)}{(result.DeffAutomatic ? " (tự tìm)" : string.Empty)}."
            };
            // Each warning is both listed in Report and raised on the component.
            foreach (var warning in result.Warnings)
            {
                report.Add("Cảnh báo: " + warning);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
            }

            // Output slots follow registration order: points, data, index, local, report.
            DA.SetDataTree(0, sortedPoints);
            DA.SetDataTree(1, sortedData);
            DA.SetDataTree(2, sortedIndex);
            DA.SetDataTree(3, sortedLocal);
            DA.SetDataList(4, report);
        }

        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/XPointSorts");

        public override System.Guid ComponentGuid => new System.Guid("2B75A8E0-EAC4-4BB6-A9B0-E34F5CD7AE43");
    }
}
