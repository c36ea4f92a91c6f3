/*
 * Registers a Grasshopper component that needs only a shape and hands all other settings to the
 * base class's SolveCore as fixed values. Inputs are read by index in the order
 * RegisterInputParams adds them: shape, thickness, h-min, two mapping curve lists, direction and
 * sheet face. The solver returns before any core work when no shape arrives or the sheet face
 * cannot be read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ObnoRix.Helps;
using ObnoRix.Utils;
using ToolCore.Blank;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace ObnoRix.GH
{
    /// <summary>
    /// Blank From Mesh (AUTO): chỉ cần nối Shape. Dùng preset mặc định SPCC, không có dropdown;
    /// lưới theo h-min (0 = Auto) và hướng dập theo Direction hoặc tự đoán.
    /// </summary>
    public class BlankFromMeshAuto : BlankFromMesh
    {
        public BlankFromMeshAuto()
            : base("Blank From Mesh", "Blank", "AUTO: chỉ cần nối Shape. Dùng preset SPCC và tự chọn lưới/hướng dập.")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Shape", "S", "Hình dạng cuối: Mesh, Brep, Surface hoặc Extrusion.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "t", "Bề dày phôi ban đầu (mm). Mặc định 1 mm.", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Mesh min", "h-min", "Cỡ cạnh lưới nhỏ nhất (mm). 0 = Auto = 0,3 mm với preset mặc định." +
                "\nGiảm để bắt góc cong cực nhỏ; tăng thì chạy nhanh hơn nhưng giảm độ chính xác." +
                "\nĐể 0 cho hầu hết trường hợp.", GH_ParamAccess.item, 0.0);
            RegisterMappingInputs(pManager);
            pManager.AddVectorParameter("Direction", "D", "Chiều CHÀY ĐI. Bỏ trống thì đoán trục dập từ pháp tuyến trung bình (chỉ dùng cho lời giải đầu)." +
                "\nBắt buộc khi Sheet face = Punch/Die.", GH_ParamAccess.item);
            RegisterSheetFaceInput(pManager);
            // Every input after Shape (indexes 1 to 6) becomes optional. The reads below expect
            // RegisterMappingInputs to add exactly two inputs (3 and 4) and RegisterSheetFaceInput
            // one (6), so any change to those helpers shifts these indexes.
            for (int i = 1; i <= 6; i++) pManager[i].Optional = true;
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            // Shape + thickness + h-min
            IGH_GeometricGoo shapeGoo = null;
            double thickness = 1.0;
            double meshMin = 0.0;
            // With no shape nothing is solved and all outputs stay empty.
            if (!DA.GetData(0, ref shapeGoo) || shapeGoo == null)
                return;
            // GetData leaves the variable unchanged when the input is empty, so thickness stays
            // 1.0 and h-min stays 0, the Auto setting.
            DA.GetData(1, ref thickness);
            DA.GetData(2, ref meshMin);

            // Mapping curves
            var holes = new List<Curve>(); var exclude = new List<Curve>();
            DA.GetDataList(3, holes);
            DA.GetDataList(4, exclude);

            // Direction (die travel axis)
            var userDir = Vector3d.Unset;
            // When Direction is empty, userDir stays Vector3d.Unset and is passed to SolveCore as
            // is.
            DA.GetData(5, ref userDir);

            // Sheet face
            if (!ReadSheetFace(DA, 6, out var face)) return;

            // These start values and points, together with the literals 3, 5, 550 and 0.22 below,
            // go to SolveCore unchanged. This component has no inputs that override them.
            var initial = new List<double> { 1.8, 1.4, 2 };
            var mathPoints = new List<Point3d>
            {
                new Point3d(-0.3, 0.52, 0d),
                new Point3d(0.0, 0.28, 0d),
                new Point3d(0.3, 0.40, 0d)
            };
            // The trailing null, default FlcEstimate, false, default V3? and three zeros fill
            // SolveCore's remaining parameters with empty or default values.
            SolveCore(DA, shapeGoo, 3, 5,
                      meshMin, thickness, 550, 0.22,
                      initial, mathPoints,
                      userDir, holes, exclude,
                      null,
                      default(FlcEstimate),
                      false,
                      default(V3?),
                      face,
                      0d, 0d, 0d);
        }

        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/BlankFromMeshAuto");
        public override Guid ComponentGuid => new Guid("C5D3315A-3B5A-49B3-9CF0-4BF85135F22C");
        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
