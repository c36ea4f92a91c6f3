/*
 * Grasshopper component that computes a minimum-area bounding rectangle for flattened sheet
 * geometry. Each call receives one branch's items, so all curves and holes in that branch share a
 * single box. The items are validated, unwrapped to RhinoCommon geometry and handed to
 * FlatBoundingBoxEngine.Solve together with the optional plane and tolerance. The returned box,
 * transform, area bounds and counts fill all eight outputs and a text report. Argument and
 * invalid-operation exceptions become runtime error messages instead of outputs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using ObnoRix.Helps;
using ObnoRix.Utils;

namespace ObnoRix.GH;

public class FlatBoundingBox : LicensedGHComponent
{
    public FlatBoundingBox()
        : base("Flat Bounding Box", "FlatBBox",
            "Khung chữ nhật bao diện tích nhỏ nhất cho tấm đã trải phẳng.\n" +
            "Biên thẳng: convex hull + rotating calipers. Biên cong: bao kín Bezier có cận sai số.\n" +
            "Mỗi nhánh là một tấm; nhiều vòng biên/lỗ cùng nhánh dùng chung một khung.",
            "ObnoRix", "Fabrication")
    { }

    /// <summary>
    /// Grasshopper identifies saved instances of the component by this GUID, so changing it stops
    /// existing definitions from finding it.
    /// </summary>
    public override Guid ComponentGuid => new Guid("9A168823-F2C9-4E4F-A67B-6813E7C3435A");
    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        // List access makes each solve receive a whole branch, which is what lets several boundary
        // loops share one rectangle.
        p.AddGeometryParameter("Flat geometry", "G", "Curve, Mesh, Brep/Surface phẳng. Một nhánh = một tấm. Graft để tính từng tấm riêng.", GH_ParamAccess.list);
        p.AddPlaneParameter("Plane", "P", "Mặt phẳng tấm. Bỏ trống để tự nhận diện; không chiếu hình 3D chưa flatten.", GH_ParamAccess.item);
        p.AddNumberParameter("Tolerance", "Tol", "Sai số bao đường cong theo đơn vị tài liệu. 0 = tolerance của Rhino (fallback 0.001).", GH_ParamAccess.item, 0.0);
        // Indices follow registration order, so these are the plane and tolerance inputs.
        p[1].Optional = true; p[2].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddRectangleParameter("Bounding rectangle", "B", "Khung bao tại vị trí và mặt phẳng gốc, có preview trực tiếp.", GH_ParamAccess.item);
        p.AddNumberParameter("Length", "L", "Cạnh dài của khung theo đơn vị tài liệu.", GH_ParamAccess.item);
        p.AddNumberParameter("Width", "W", "Cạnh ngắn của khung theo đơn vị tài liệu.", GH_ParamAccess.item);
        p.AddNumberParameter("Area", "A", "Diện tích khung (L × W), không phải diện tích vật liệu trừ lỗ.", GH_ParamAccess.item);
        p.AddTransformParameter("To XY", "X", "Rigid transform đưa khung và tấm về World XY, góc khung tại (0,0), cạnh dài theo +X.", GH_ParamAccess.item);
        p.AddRectangleParameter("XY rectangle", "XY", "Khung tại gốc World XY; ẩn preview output này nếu chỉ muốn xem khung trên tấm.", GH_ParamAccess.item);
        p.AddNumberParameter("Area gap", "Gap", "Cận trên sai lệch diện tích so với tối ưu toàn cục (đơn vị²); biên thẳng chỉ còn sai số số học.", GH_ParamAccess.item);
        p.AddTextParameter("Report", "R", "Phương pháp, tolerance, khoảng diện tích tối ưu và thời gian tính.", GH_ParamAccess.item);
        // Index 5 is the XY rectangle output; hiding it means the default preview shows only the
        // box on the sheet.
        if (p[5] is IGH_PreviewObject xy) xy.Hidden = true;
    }

    protected override void SolveLicensedInstance(IGH_DataAccess da)
    {
        // Cleared first so a failing solve does not keep the previous run's label.
        Message = null;
        var goo = new List<IGH_GeometricGoo>();
        if (!da.GetDataList(0, goo)) return;

        Plane plane = Plane.Unset;
        // When no plane is supplied it stays Unset, and null is passed below so the engine detects
        // the plane itself.
        bool hasPlane = da.GetData(1, ref plane);
        double t = 0; da.GetData(2, ref t);
        // Only exactly zero is replaced: with a doc tolerance of 0.01, t becomes 0.01, and with no
        // active document it becomes 0.001; negative values pass through.
        if (t == 0) t = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

        var sw = Stopwatch.StartNew();
        try
        {
            var shapes = new List<GeometryBase>(goo.Count);
            foreach (var g in goo)
            {
                // One bad item rejects the whole branch; the ArgumentException is turned into an
                // error below.
                if (g == null || !g.IsValid) throw new ArgumentException("Input chứa hình học rỗng hoặc không hợp lệ.");
                // Anything whose unwrapped value is not a GeometryBase is rejected here.
                if (g.ScriptVariable() is not GeometryBase shape) throw new ArgumentException("Dùng Curve, Mesh, Brep hoặc Surface phẳng.");
                shapes.Add(shape);
            }
            var result = FlatBoundingBoxEngine.Solve(shapes, hasPlane ? plane : (Plane?)null, t, 0.0);
            var box = result.Box;
            string method = result.Curved ? "Bezier enclosure + rotating calipers" : "Convex hull + rotating calipers";
            Message = result.Curved ? "Bounded curves" : "Min area";
            da.SetData(0, box);
            da.SetData(1, box.Width);
            da.SetData(2, box.Height);
            da.SetData(3, box.Area);
            da.SetData(4, result.ToXY);
            // Same dimensions as the box, but placed at the World XY origin rather than derived
            // from the ToXY transform.
            da.SetData(5, new Rectangle3d(Plane.WorldXY, box.Width, box.Height));
            da.SetData(6, result.AreaGap);
            // The report states that the optimal area lies between the engine's lower bound and
            // the returned box area, with their difference reported as the gap.
            da.SetData(7, method + "\n" +
                $"L × W = {box.Width:G10} × {box.Height:G10}; A = {box.Area:G12}\n" +
                $"Optimal area in [{result.LowerArea:G12}, {box.Area:G12}]; gap ≤ {result.AreaGap:G6}\n" +
                $"Tolerance = {t:G6}; numerical padding/side = {result.NumericalPadding:G4}\n" +
                $"Points = {result.Points:N0}; hull = {result.HullPoints:N0}; {sw.Elapsed.TotalMilliseconds:F2} ms\n" +
                "Một nhánh = một khung chung. Đơn vị theo tài liệu Rhino; A và Gap theo đơn vị².");
        }
        catch (ArgumentException e) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e.Message); }
        catch (InvalidOperationException e) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không thể tạo khung: " + e.Message); }
    }

    protected override System.Drawing.Bitmap Icon =>
        Helps.Helpers.BitmapFromResource("Icons/FlatBoundingBox");
}
