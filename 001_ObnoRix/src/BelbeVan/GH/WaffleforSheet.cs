/*
 * Reads two lists of panel mid-surfaces and the fabrication settings, checks them, packs them into
 * WaffleSheetOptions and passes everything to WaffleSheetEngine.Solve. The engine result is
 * written to six outputs, and summed up in runtime remarks and the component message. The result's
 * arrow lines are copied into two preview lists, which DrawViewportWires draws until the next
 * solve replaces them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Utils;

namespace BelbeVan.GH
{
    public sealed class WaffleforSheet : LicensedGHComponent
    {
        #region Data Members

        /// <summary>
        /// Arrows from the latest solve, cleared and refilled in SolveLicensedInstance. U arrows
        /// are drawn in aqua and V arrows in coral.
        /// </summary>
        private readonly List<Line> _previewU = new();
        private readonly List<Line> _previewV = new();

        #endregion

        #region Constructors

        public WaffleforSheet()
            : base("Waffle for Sheet", "WaffleSheet", "Tạo panel dày và rãnh half-lap chính xác giữa hai nhóm sheet giao nhau, kể cả mặt cong và mối giao xéo.", "ObnoRix", "Fabrication")
        {
        }

        #endregion

        #region Grasshopper parameters

        /// <summary>
        /// Inputs 0–7 are read back by position in SolveLicensedInstance, so adding or reordering
        /// inputs here means changing those indices too.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager parameters)
        {
            parameters.AddBrepParameter("Surface U", "U", "Nhóm mặt giữa của panel U.", GH_ParamAccess.list);
            parameters.AddBrepParameter("Surface V", "V", "Nhóm mặt giữa của panel V.", GH_ParamAccess.list);
            parameters.AddNumberParameter("Thickness", "T", "Bề dày thành phẩm của cả hai nhóm panel.", GH_ParamAccess.item);
            parameters.AddNumberParameter("Gap", "G", "Khe lắp, đo vuông góc mặt panel đối diện. Bề rộng rãnh thật trong mặt panel là (T·cosθ + T + G)/sinθ, engine tự tính — xem output Report.", GH_ParamAccess.item, 0.0);
            parameters.AddBooleanParameter("Flip Cut", "F", "Đổi nửa rãnh giữa nhóm U và V, chỉ có tác dụng khi cả hai phía đều mở ra mép hở được.", GH_ParamAccess.item, false);
            parameters.AddNumberParameter("Cut Extension", "E", "Phần cutter vượt thêm ra ngoài mép panel cho boolean chắc tay. Rãnh vẫn tự chạy tới mép dù để 0.", GH_ParamAccess.item, 5.0);
            parameters.AddLineParameter("Reference Direction", "D", "Hướng chuẩn để rãnh không đổi phía khi đảo curve.", GH_ParamAccess.item);
            parameters.AddNumberParameter("Tool Radius", "R", "Bán kính dao phay để sinh dogbone ở hai góc đáy rãnh. Để 0 cho laser/plasma/waterjet.", GH_ParamAccess.item, 0.0);
            // Indices 5–7 are Cut Extension, Reference Direction and Tool Radius. Reference
            // Direction has no default, so it must be optional or the component would not solve
            // without it.
            parameters[5].Optional = true;
            parameters[6].Optional = true;
            parameters[7].Optional = true;
        }

        /// <summary>
        /// Outputs 0–5 are filled by position through the SetDataList calls in
        /// SolveLicensedInstance.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager parameters)
        {
            parameters.AddBrepParameter("U Result", "U", "Panel U solid đã cắt rãnh.", GH_ParamAccess.list);
            parameters.AddBrepParameter("V Result", "V", "Panel V solid đã cắt rãnh.", GH_ParamAccess.list);
            parameters.AddBrepParameter("Cutters", "C", "Toàn bộ cutter để kiểm tra/chế tạo.", GH_ParamAccess.list);
            parameters.AddTextParameter("Log", "L", "Cảnh báo intersection và boolean fallback.", GH_ParamAccess.list);
            parameters.AddCurveParameter("Joints", "J", "Đường giao đã dùng để dựng rãnh.", GH_ParamAccess.list);
            parameters.AddTextParameter("Report", "R", "Mỗi mối một dòng: góc giao, bề rộng rãnh thật, độ cong đường giao, có ráp được không.", GH_ParamAccess.list);
        }

        #endregion

        #region Solve

        protected override void SolveLicensedInstance(IGH_DataAccess dataAccess)
        {
            // These starting values stay in place whenever an optional input gives no data.
            // overCut starts at 5.0, the same as the registered default.
            var setU = new List<Brep>();
            var setV = new List<Brep>();
            var thickness = 0.0;
            var gap = 0.0;
            var flip = false;
            var overCut = 5.0;
            var reference = Line.Unset;
            var toolRadius = 0.0;

            // An empty U or V list stops the solve with an error before any other input is read.
            if (!dataAccess.GetDataList(0, setU) || setU.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Surface U đang rỗng."); return; }
            if (!dataAccess.GetDataList(1, setV) || setV.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Surface V đang rỗng."); return; }
            // Thickness has no default, so the solve stops when it cannot be read.
            if (!dataAccess.GetData(2, ref thickness)) return;
            dataAccess.GetData(3, ref gap);
            dataAccess.GetData(4, ref flip);
            dataAccess.GetData(5, ref overCut);
            dataAccess.GetData(6, ref reference);
            dataAccess.GetData(7, ref toolRadius);

            // Without an active Rhino document, the tolerance falls back to 1e-3.
            var tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-3;
            // The comparison is strict. With a tolerance of 0.001, a thickness of exactly 0.001 is
            // rejected.
            if (!double.IsFinite(thickness) || thickness <= tolerance)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Thickness phải lớn hơn document tolerance.");
                return;
            }
            if (!double.IsFinite(gap) || gap < 0.0 || !double.IsFinite(overCut) || overCut < 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Gap và Cut Extension phải là số không âm.");
                return;
            }
            if (!double.IsFinite(toolRadius) || toolRadius < 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool Radius phải là số không âm.");
                return;
            }
            // This only adds a remark and the solve goes on. For example, T = 3 with R = 7
            // triggers it, because 7 > 6.
            if (toolRadius > thickness * 2.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Tool Radius lớn hơn hai lần bề dày; dogbone sẽ ăn sâu vào panel.");
            }

            var options = new WaffleSheetOptions
            {
                Thickness = thickness,
                Gap = gap,
                Tolerance = tolerance,
                Flip = flip,
                CutExtension = overCut,
                ToolRadius = toolRadius,
                Reference = reference.IsValid && reference.Length > tolerance ? reference.Direction : Vector3d.Unset,
            };

            var result = WaffleSheetEngine.Solve(setU, setV, options);
            // Clearing before AddRange keeps arrows from earlier solves from piling up.
            _previewU.Clear();
            _previewV.Clear();
            _previewU.AddRange(result.ArrowsU);
            _previewV.AddRange(result.ArrowsV);

            dataAccess.SetDataList(0, result.ResultU);
            dataAccess.SetDataList(1, result.ResultV);
            dataAccess.SetDataList(2, result.Cutters);
            dataAccess.SetDataList(3, result.Log);
            dataAccess.SetDataList(4, result.Joints);
            // Each report entry becomes one text line through its ToString.
            dataAccess.SetDataList(5, result.Report.Select(info => info.ToString()));

            // Repeated log lines are merged, and at most 20 become remarks so the canvas is not
            // flooded. The full log is still sent to output 3.
            foreach (string line in result.Log.Distinct().Take(20))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, line);
            // Counts the report entries whose Assemblable flag is false.
            int unassemblable = result.Report.Count(info => !info.Assemblable);
            if (unassemblable > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"{unassemblable} mối không ráp được; xem output Report.");

            // With 4 joints, 3 U results and 2 V results, the message reads "4 mối / 3U / 2V".
            Message = result.Report.Count == 0
                ? "0 mối"
                : $"{result.Report.Count} mối / {result.ResultU.Count}U / {result.ResultV.Count}V";
        }

        #endregion

        #region Preview and icon

        /// <summary>
        /// The base preview is drawn first, and the arrows are drawn over it.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            foreach (Line arrow in _previewU) args.Display.DrawArrow(arrow, System.Drawing.Color.Aqua);
            foreach (Line arrow in _previewV) args.Display.DrawArrow(arrow, System.Drawing.Color.Coral);
        }

        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/WaffleforSheet");
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must not
        /// change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A1DC3AFA-9133-43EA-80C2-8C38133D81AC");

        #endregion
    }
}
