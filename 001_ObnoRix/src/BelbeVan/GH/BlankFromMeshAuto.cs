/*
 * A Grasshopper component that needs only a final shape: it reads the shape, thickness, minimum
 * mesh size, mapping curves, press direction and sheet face, then hands them with fixed preset
 * values to the inherited SolveCore. Inputs are read by index, so the order set up in
 * RegisterInputParams and the indices used in SolveLicensedInstance must change together.
 * Direction is read at index 5, which assumes RegisterMappingInputs adds exactly two inputs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using BelbeVan.Helps;

namespace BelbeVan.GH
{
    /// <summary>
    /// "Zero-config" phiên bản của Get Blank từ Mesh. Chỉ cần 1 đầu vào — hình dáng cuối:
    /// preset SPCC được dùng mặc định, tự chọn lưới/hướng dập.
    /// </summary>
    public class BlankFromMeshAuto : BlankFromMesh
    {
        public BlankFromMeshAuto() : base("Blank From Mesh",
            "Blank",
            "AUTO: chỉ cần nối Shape. Dùng preset SPCC và tự chọn lưới/hướng dập.") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Shape", "S", "Hình dạng cuối: Mesh, Brep, Surface hoặc Extrusion.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "t", "Bề dày phôi ban đầu (mm). Mặc định 1 mm.", GH_ParamAccess.item, 1);
            pManager.AddNumberParameter("Mesh min", "h-min",
                "Cỡ cạnh lưới nhỏ nhất (mm). 0 = Auto = 0,3 mm với preset mặc định.\n" +
                "Giảm để bắt góc cong cực nhỏ; tăng thì chạy nhanh hơn nhưng giảm độ chính xác.\nĐể 0 cho hầu hết trường hợp.",
                GH_ParamAccess.item, 0.0);
            RegisterMappingInputs(pManager);
            pManager.AddVectorParameter("Direction", "D",
                "Chiều CHÀY ĐI. Bỏ trống thì đoán trục dập từ pháp tuyến trung bình (chỉ dùng cho lời giải đầu).\n" +
                "Bắt buộc khi Sheet face = Punch/Die.", GH_ParamAccess.item);
            RegisterSheetFaceInput(pManager);
            // Marks every input after Shape optional, indices 1 to 6, which includes the inputs
            // added by the two helper calls, so only Shape has to be connected.
            for (int i = 1; i <= 6; i++) pManager[i].Optional = true;
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            IGH_GeometricGoo shape = null;
            double thickness = 1.0, hMin = 0.0;
            // A missing or null shape ends the solve with no output; the other GetData calls
            // ignore failure and leave the defaults set above (thickness 1, hMin 0).
            if (!DA.GetData(0, ref shape) || shape == null) return;
            DA.GetData(1, ref thickness);
            DA.GetData(2, ref hMin);
            var contours = new List<Curve>(); var guide = new List<Curve>();
            DA.GetDataList(3, contours); DA.GetDataList(4, guide);
            var dir = Vector3d.Unset;                              // trống → đoán, không phải lỗi
            DA.GetData(5, ref dir);
            // When ReadSheetFace returns false the solve stops before SolveCore runs.
            if (!ReadSheetFace(DA, 6, out var stampingFace)) return;

            // preset mặc định
            var returnAngles = new List<double> { 1.8, 1.4, 2.0 };
            // The three return angles and three centre points are passed side by side, so each
            // angle sits at the same index as its centre point.
            var centers = new List<Point3d> { new Point3d(-0.30, 0.52, 0), new Point3d(0.0, 0.28, 0), new Point3d(0.30, 0.4, 0) };

            // Every SolveCore argument not read from an input is fixed here: the numeric
            // constants, the null lists, the default FlcEstimate, the false flag and the trailing
            // zeros. The result therefore depends only on the seven inputs read above.
            SolveCore(DA, shape, 3.0, 5.0, hMin, thickness, 550.0, 0.22,
                      returnAngles, centers, dir, contours, guide, null,
                      default(ToolCore.Blank.FlcEstimate), false, null, stampingFace, 0.0, 0.0, 0.0);
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/BlankFromMeshAuto");
        public override Guid ComponentGuid => new Guid("C5D3315A-3B5A-49B3-9CF0-4BF85135F22C");
        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
