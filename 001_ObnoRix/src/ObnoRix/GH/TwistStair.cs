/*
 * Builds a Grasshopper component that wraps a flattened elevation around a plan-view route. It
 * gathers the route curve, its start point, the closed flattened outlines with their origin and
 * plane, and a sliver-area threshold. These go into a TwistStairRequest that is handed to
 * TwistStairEngine.Run. If the run is cancelled or throws, the solve ends with one message and no
 * outputs. Otherwise the engine's messages are mapped to Grasshopper levels, and its pieces,
 * joints, segments, split lines and joined breps are written to the outputs in registration order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Rhino;
using Rhino.Geometry;

namespace ObnoRix.GH
{
    /// <summary>
    /// Cuộn hình trải phẳng (mặt đứng) lên một tuyến mặt bằng để dựng tay vịn / má thang.
    /// Giữ đúng chiều dài từng cạnh, diện tích và cao độ; đoạn thẳng và cung không xấp xỉ.
    /// </summary>
    public class TwistStair : LicensedGHComponent
    {
        public TwistStair()
            : base(
                "TwistStair",
                "ST",
                "Cuộn hình trải phẳng (tay vịn, má thang) lên mặt đứng dựng trên tuyến mặt bằng.\n" +
                "Ánh xạ CHÍNH XÁC: giữ đúng chiều dài từng cạnh, diện tích và cao độ; đoạn thẳng và cung dựng không xấp xỉ, đoạn tự do thay bằng chuỗi cung trong dung sai.\n" +
                "Phần hình dài hơn tuyến được kéo dài theo đoạn đầu/cuối kèm cảnh báo.",
                "ObnoRix",
                "Architecture")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("TopView Curve", "TopCrv",
                "Tuyến mặt bằng (thẳng, cung, polyline, polycurve hoặc spline). Không nằm ngang thì được chiếu về mặt bằng.",
                GH_ParamAccess.item);
            pManager.AddPointParameter("Original Point Top", "PtTop",
                "Điểm đầu tuyến. Tuyến bắt đầu từ đầu gần điểm này nhất; tuyến kín thì bắt đầu tại điểm này.",
                GH_ParamAccess.item);
            pManager.AddCurveParameter("Flatten View", "FlatCrv",
                "Các đường kín của hình trải: X = chiều dài dọc tuyến, Y = cao độ. Nhiều vùng và lỗ đều được xử lý.",
                GH_ParamAccess.list);
            pManager.AddPointParameter("Original Point Flatten", "PtFlat",
                "Gốc hình trải: ứng với PtTop (chiều dài 0) và cao độ Z của tuyến (cao độ 0).",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("tol", "t",
                "Ngưỡng diện tích (đơn vị tài liệu²) để BÁO mảnh vụn. Mảnh vụn vẫn được giữ, không xoá.",
                GH_ParamAccess.item, 0.001);
            pManager.AddPlaneParameter("Flat Plane", "FlatPl",
                "Hệ trục hình trải: X = chiều dài, Y = cao độ, nhìn từ phía pháp tuyến. Mặc định World XY; hình vẽ ở Front view thì nối XZ Plane.",
                GH_ParamAccess.item, Plane.WorldXY);
            // Only the plane input (index 5) may be left unconnected, and it then falls back to
            // the WorldXY default registered with it.
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The order of these outputs fixes indices 0 to 6, which SolveLicensedInstance uses in
            // SetDataList/SetData, so reordering them means changing both places.
            pManager.AddBrepParameter("Breps", "B", "Các mảnh đã cuộn lên tuyến, theo thứ tự đoạn.", GH_ParamAccess.list);
            pManager.AddGenericParameter("TextDots", "D", "Cao độ đỉnh của hình tại từng mối nối của tuyến (kể cả hai đầu).", GH_ParamAccess.list);
            pManager.AddCurveParameter("Segments", "Db", "Các đoạn tuyến đã sắp theo chiều đi (cung > 180° chia đôi).", GH_ParamAccess.list);
            pManager.AddCurveParameter("SplitLines", "L", "Đường cắt trên hình trải tại các mốc chiều dài.", GH_ParamAccess.list);
            pManager.AddCurveParameter("flatSegLines", "f", "Chiều dài từng đoạn tuyến đặt trên hình trải.", GH_ParamAccess.list);
            pManager.AddBrepParameter("Joined", "J", "Các mảnh đã nối sẵn (mỗi vùng hình trải một Brep).", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Tóm tắt tuyến, mảnh, mảnh vụn, phần kéo dài, cao độ mối nối và cảnh báo.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Curve topCurve = null;
            Point3d topStart = Point3d.Unset;
            var flatCurves = new List<Curve>();
            Point3d flatOrigin = Point3d.Unset;
            double tol = 0.001;
            var flatPlane = Plane.WorldXY;

            // A missing required input ends the solve without outputs or a message; index 5 is not
            // checked, so flatPlane keeps WorldXY when nothing is supplied.
            if (!DA.GetData(0, ref topCurve) || topCurve == null) return;
            if (!DA.GetData(1, ref topStart)) return;
            if (!DA.GetDataList(2, flatCurves)) return;
            if (!DA.GetData(3, ref flatOrigin)) return;
            if (!DA.GetData(4, ref tol)) return;
            DA.GetData(5, ref flatPlane);

            var doc = RhinoDoc.ActiveDoc;

            var req = new TwistStairRequest
            {
                TopCurve = topCurve,
                TopStart = topStart,
                FlatCurves = flatCurves.Where(c => c != null).ToList(),
                FlatOrigin = flatOrigin,
                FlatPlane = flatPlane,
                SliverArea = tol,
                Tolerance = doc != null ? doc.ModelAbsoluteTolerance : 0.001
            };
            if (doc == null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Không có tài liệu Rhino đang mở — dùng dung sai 0.001.");

            TwistStairOutcome outcome;
            try
            {
                using (new EscapeWatch())
                {
                    // The engine call sits inside the using scope, so the EscapeWatch is disposed
                    // whether Run returns or throws.
                    outcome = TwistStairEngine.Run(req);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled run sets no outputs at all, so downstream components receive no data
                // from this solve.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Đã huỷ (Esc) — không có kết quả.");
                Message = "đã huỷ";
                return;
            }
            catch (Exception ex)
            {
                // Any other exception is reported as an error with its message, and the component
                // again produces no outputs.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Lỗi khi cuộn hình trải: " + ex.Message);
                Message = "lỗi";
                return;
            }

            foreach (var (level, text) in outcome.Messages)
            {
                // Engine levels map directly for Error and Warning, and every other level becomes
                // a Remark.
                GH_RuntimeMessageLevel rl = level == FlattenMessageLevel.Error ? GH_RuntimeMessageLevel.Error
                    : level == FlattenMessageLevel.Warning ? GH_RuntimeMessageLevel.Warning
                    : GH_RuntimeMessageLevel.Remark;
                AddRuntimeMessage(rl, text);
            }

            // Only pieces flagged Ok reach the Breps output, so this list can be shorter than
            // outcome.Pieces; the status text below counts with the same filter.
            DA.SetDataList(0, outcome.Pieces.Where(p => p.Ok).Select(p => p.Surface));
            // Each joint becomes a dot at its location labelled with TopZ to at most two decimals
            // in invariant culture, so 3.456 gives "3.46" and 3.0 gives "3".
            DA.SetDataList(1, outcome.Joints.Select(j => new TextDot(
                j.TopZ.ToString("0.##", CultureInfo.InvariantCulture), j.Location)));
            DA.SetDataList(2, outcome.Segments.Select(s => s.ToCurve()));
            DA.SetDataList(3, outcome.SplitLines);
            DA.SetDataList(4, outcome.FlatSegmentLines);
            DA.SetDataList(5, outcome.Joined);
            DA.SetData(6, outcome.Report);

            // The status bar shows the segment count and the Ok-piece count, for example "4 đoạn ·
            // 6 mảnh".
            Message = $"{outcome.Segments.Count} đoạn · {outcome.Pieces.Count(p => p.Ok)} mảnh";
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/TwistStair");

        /// <summary>
        /// This fixed GUID is what saved definitions store to identify the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("473D4975-40F5-4078-B7BA-A7DE45EC672B");
    }
}
