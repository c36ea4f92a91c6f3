/*
 * Wraps a half-lap engine for sheet panels as a Grasshopper component. It validates thickness,
 * gap, cut extension and tool radius, packs them with an optional reference direction into
 * WaffleSheetOptions, and hands the U and V brep lists to WaffleSheetEngine.Solve. The solve runs
 * inside an EscapeWatch scope and reuses a panel cache owned by this component instance. Results
 * feed six outputs, preview arrows, capped runtime warnings and a summary Message. A cancelled or
 * failed solve returns before any output or preview is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using ObnoRix.Helps;
using ObnoRix.Utils;

namespace ObnoRix.GH
{
    public sealed class WaffleforSheet : LicensedGHComponent
    {
        /// <summary>
        /// Arrows for U and V copied from the engine result and drawn aqua and coral.
        /// </summary>
        private readonly List<Line> _previewU = new List<Line>();
        private readonly List<Line> _previewV = new List<Line>();
        /// <summary>
        /// One cache per component instance, passed to every Solve call; what it holds is decided
        /// by the engine.
        /// </summary>
        private readonly WaffleSheetPanelCache _panelCache = new WaffleSheetPanelCache();

        public WaffleforSheet() : base(
            "Waffle for Sheet",
            "WaffleSheet",
            "Tạo panel dày và rãnh half-lap chính xác giữa hai nhóm sheet giao nhau, kể cả mặt cong và mối giao xéo.",
            "ObnoRix",
            "Fabrication")
        { }

        /// <summary>
        /// Inputs are read by index 0–7 in SolveLicensedInstance, so registration order must match
        /// those reads.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager parameters)
        {
            parameters.AddBrepParameter("Surface U", "U", "Nhóm mặt giữa của panel U.", GH_ParamAccess.list);
            parameters.AddBrepParameter("Surface V", "V", "Nhóm mặt giữa của panel V.", GH_ParamAccess.list);
            parameters.AddNumberParameter(
                "Thickness",
                "T",
                "Bề dày thành phẩm của cả hai nhóm panel.",
                GH_ParamAccess.item);
            // The slot-width formula in this description is computed by the engine; this component
            // only forwards Gap.
            parameters.AddNumberParameter(
                "Gap",
                "G",
                "Khe lắp, đo vuông góc mặt panel đối diện. " +
                "Bề rộng rãnh thật trong mặt panel là (T·cosθ + T + G)/sinθ, engine tự tính — xem output Report.",
                GH_ParamAccess.item,
                0.0);
            parameters.AddBooleanParameter(
                "Flip Cut",
                "F",
                "Đổi nửa rãnh giữa nhóm U và V, chỉ có tác dụng khi cả hai phía đều mở ra mép hở được.",
                GH_ParamAccess.item,
                false);
            parameters.AddNumberParameter(
                "Cut Extension",
                "E",
                "Phần cutter vượt thêm ra ngoài mép panel cho boolean chắc tay. " +
                "Rãnh vẫn tự chạy tới mép dù để 0.",
                GH_ParamAccess.item,
                5.0);
            parameters.AddLineParameter(
                "Reference Direction",
                "D",
                "Hướng chuẩn để rãnh không đổi phía khi đảo curve.",
                GH_ParamAccess.item);
            parameters.AddNumberParameter(
                "Tool Radius",
                "R",
                "Bán kính dao phay để sinh dogbone ở hai góc đáy rãnh. Để 0 cho laser/plasma/waterjet.",
                GH_ParamAccess.item,
                0.0);
            // Cut extension, reference direction and tool radius may stay unconnected; Gap and
            // Flip fall back to their registered defaults.
            parameters[5].Optional = true;
            parameters[6].Optional = true;
            parameters[7].Optional = true;
        }

        /// <summary>
        /// Output order matches the SetDataList indices at the end of SolveLicensedInstance.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager parameters)
        {
            parameters.AddBrepParameter("U Result", "U", "Panel U solid đã cắt rãnh.", GH_ParamAccess.list);
            parameters.AddBrepParameter("V Result", "V", "Panel V solid đã cắt rãnh.", GH_ParamAccess.list);
            parameters.AddBrepParameter("Cutters", "C", "Toàn bộ cutter để kiểm tra/chế tạo.", GH_ParamAccess.list);
            parameters.AddTextParameter("Log", "L", "Cảnh báo intersection và boolean fallback.", GH_ParamAccess.list);
            parameters.AddCurveParameter("Joints", "J", "Đường giao đã dùng để dựng rãnh.", GH_ParamAccess.list);
            parameters.AddTextParameter(
                "Report",
                "R",
                "Mỗi mối một dòng: góc giao, bề rộng rãnh thật, độ cong đường giao, có ráp được không.",
                GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess dataAccess)
        {
            List<Brep> uBreps = new List<Brep>();
            List<Brep> vBreps = new List<Brep>();
            double thickness = 0.0;
            double gap = 0.0;
            bool flip = false;
            double cutExtension = 5.0;
            Line sharedReference = Line.Unset;
            double toolRadius = 0.0;

            // An empty group is an error here, whereas Waffle returns silently in that case.
            if (!dataAccess.GetDataList(0, uBreps) || uBreps.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Surface U đang rỗng.");
                return;
            }
            if (!dataAccess.GetDataList(1, vBreps) || vBreps.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Surface V đang rỗng.");
                return;
            }
            // Thickness is the only scalar whose absence stops the solve.
            if (!dataAccess.GetData(2, ref thickness)) { return; }
            dataAccess.GetData(3, ref gap);
            dataAccess.GetData(4, ref flip);
            dataAccess.GetData(5, ref cutExtension);
            dataAccess.GetData(6, ref sharedReference);
            dataAccess.GetData(7, ref toolRadius);
            // Document tolerance serves as both the geometric tolerance and the smallest usable
            // length.
            double scale = Helpers.DocTolerance(this);
            // With tolerance 0.01, a thickness of 0.01 is rejected and 0.011 accepted; NaN and
            // infinity are rejected too.
            if (!double.IsFinite(thickness) || thickness <= scale)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Thickness phải lớn hơn document tolerance.");
                return;
            }

            // Zero gap and zero extension are allowed; only negative or non-finite values stop the
            // solve.
            if (!double.IsFinite(gap) || gap < 0 || !double.IsFinite(cutExtension) || cutExtension < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Gap và Cut Extension phải là số không âm.");
                return;
            }
            if (!double.IsFinite(toolRadius) || toolRadius < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Tool Radius phải là số không âm.");
                return;
            }
            // Only a warning: thickness 6 with radius 13 warns but still solves.
            if (toolRadius > thickness * 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Tool Radius lớn hơn hai lần bề dày; dogbone sẽ ăn sâu vào panel.");
            }

            // Reference stays Vector3d.Unset when the line is missing, invalid or no longer than
            // tolerance; otherwise its raw, non-unitized direction is passed.
            var options = new WaffleSheetOptions
            {
                Thickness = thickness,
                Gap = gap,
                Tolerance = scale,
                Flip = flip,
                CutExtension = cutExtension,
                ToolRadius = toolRadius,
                Reference = sharedReference.IsValid && sharedReference.Length > scale
                    ? sharedReference.Direction
                    : Vector3d.Unset
            };
            // Cleared before the try so a cancelled or failed solve leaves no stale arrows.
            _previewU.Clear();
            _previewV.Clear();

            WaffleSheetResult result;
            try
            {
                // The catch below expects an Esc cancel inside this scope to arrive as
                // OperationCanceledException.
                using (new EscapeWatch())
                {
                    result = WaffleSheetEngine.Solve(uBreps, vBreps, options, _panelCache);
                }
            }
            catch (OperationCanceledException)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Đã huỷ (Esc) — không có kết quả.");
                Message = "đã huỷ";
                return;
            }
            catch (Exception exception)
            {
                // Any other failure is reported with its message and leaves every output unset.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Lỗi hình học: {exception.Message}");
                Message = "lỗi";
                return;
            }
            _previewU.AddRange(result.ArrowsU);
            _previewV.AddRange(result.ArrowsV);
            dataAccess.SetDataList(0, result.ResultU);
            dataAccess.SetDataList(1, result.ResultV);
            dataAccess.SetDataList(2, result.Cutters);
            dataAccess.SetDataList(3, result.Log);
            dataAccess.SetDataList(4, result.Joints);
            // Report entries go out as text through each entry's ToString.
            dataAccess.SetDataList(5, result.Report.Select(info => info.ToString()));

            // Shows at most 20 distinct log lines as warnings, in first-seen order; the Log output
            // still carries every line, repeats included.
            var shown = new List<string>();
            var seenWarnings = new HashSet<string>();
            foreach (string warning in result.Log)
            {
                if (!seenWarnings.Add(warning)) continue;
                shown.Add(warning);
                if (shown.Count == 20) break;
            }
            foreach (string warning in shown)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
            }

            // Joints marked not assemblable are summed into one warning rather than one per joint.
            int nonAssemblable = result.Report.Count(info => !info.Assemblable);
            if (nonAssemblable > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{nonAssemblable} mối không ráp được; xem output Report.");
            }
            // Null entries are panels the engine could not build; they are counted here and
            // subtracted from the Message totals.
            int nullU = result.ResultU.Count(b => b == null);
            int nullV = result.ResultV.Count(b => b == null);
            if (nullU + nullV > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{nullU} surface U và {nullV} surface V không dựng được panel — " +
                    "output để null đúng vị trí; xem Log.");
            }
            // Example: 12 report lines, 10 U results with one null and 8 V with none show 12 / 9U
            // / 8V; an empty report shows only the zero-joint text.
            Message = result.Report.Count == 0
                ? "0 mối"
                : $"{result.Report.Count} mối / {result.ResultU.Count - nullU}U / {result.ResultV.Count - nullV}V";
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            foreach (Line line in _previewU)
            {
                args.Display.DrawArrow(line, Color.Aqua);
            }
            foreach (Line line in _previewV)
            {
                args.Display.DrawArrow(line, Color.Coral);
            }
        }

        protected override Bitmap Icon
        {
            get { return Helpers.BitmapFromResource("Icons/WaffleforSheet"); }
        }

        /// <summary>
        /// Saved definitions locate this component by the GUID, so it has to stay fixed.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("A1DC3AFA-9133-43EA-80C2-8C38133D81AC"); }
        }
    }
}
