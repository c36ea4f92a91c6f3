/*
 * Reads a plan curve, its start point, the closed curves of a flat pattern, the pattern's origin,
 * a sliver-area threshold and an optional pattern plane. It packs them into a TwistStairRequest
 * and passes it to TwistStairEngine.Run, which does the wrapping. The component then relays the
 * engine's messages and spreads the TwistStairOutcome over seven outputs. No state is kept between
 * solves. Any failure to read a required input, or any exception from the engine, ends the solve
 * with no outputs set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Utils;

namespace BelbeVan.GH
{
    public class TwistStair : LicensedGHComponent
    {
        public TwistStair() : base(
            "TwistStair",
            "ST",
            "Cuộn hình trải phẳng (tay vịn, má thang) lên mặt đứng dựng trên tuyến mặt bằng.\n" +
            "Ánh xạ CHÍNH XÁC: giữ đúng chiều dài từng cạnh, diện tích và cao độ; đoạn thẳng và cung dựng không xấp xỉ, đoạn tự do thay bằng chuỗi cung trong dung sai.\n" +
            "Phần hình dài hơn tuyến được kéo dài theo đoạn đầu/cuối kèm cảnh báo.",
            "ObnoRix",
            "Stairs")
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
                GH_ParamAccess.item, 1.0);
            pManager.AddPlaneParameter("Flat Plane", "FlatPl",
                "Hệ trục hình trải: X = chiều dài, Y = cao độ, nhìn từ phía pháp tuyến. Mặc định World XY; hình vẽ ở Front view thì nối XZ Plane.",
                GH_ParamAccess.item, Plane.WorldXY);
            // Only the Flat Plane input is optional, and it falls back to World XY when
            // unconnected. A missing value on any other input makes its GetData call fail, which
            // stops the solve.
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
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
            // Starts at 1.0 to match the input's registered default.
            double tol = 1.0;
            Plane flatPlane = Plane.WorldXY;

            if (!DA.GetData(0, ref topCurve) || topCurve == null) return;
            if (!DA.GetData(1, ref topStart)) return;
            if (!DA.GetDataList(2, flatCurves)) return;
            if (!DA.GetData(3, ref flatOrigin)) return;
            if (!DA.GetData(4, ref tol)) return;
            // The result is not checked because flatPlane already holds World XY, which stays in
            // place if nothing is supplied.
            DA.GetData(5, ref flatPlane);

            var doc = RhinoDoc.ActiveDoc;
            // Null entries are dropped from the flat curves before the engine sees them. The
            // tolerance comes from the active document's absolute tolerance, or 1e-3 when no
            // document is open.
            var request = new TwistStairRequest
            {
                TopCurve = topCurve,
                TopStart = topStart,
                FlatCurves = flatCurves.Where(c => c != null).ToList(),
                FlatOrigin = flatOrigin,
                FlatPlane = flatPlane,
                SliverArea = tol,
                Tolerance = doc?.ModelAbsoluteTolerance ?? 1e-3
            };
            // Tells the user that the 1e-3 fallback tolerance was used.
            if (doc == null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Không có tài liệu Rhino đang mở — dùng dung sai 0.001.");

            TwistStairOutcome outcome;
            // Any exception from the engine becomes an Error message and the "lỗi" label, and the
            // solve returns before any output is set.
            try
            {
                outcome = TwistStairEngine.Run(request);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Lỗi khi cuộn hình trải: " + ex.Message);
                Message = "lỗi";
                return;
            }

            foreach (var (level, text) in outcome.Messages)
            {
                // Engine Error and Warning map to their Grasshopper counterparts. Every other
                // level is shown as a Remark.
                GH_RuntimeMessageLevel l = level == FlattenMessageLevel.Error ? GH_RuntimeMessageLevel.Error
                    : level == FlattenMessageLevel.Warning ? GH_RuntimeMessageLevel.Warning
                    : GH_RuntimeMessageLevel.Remark;
                AddRuntimeMessage(l, text);
            }

            // Only pieces flagged Ok are output, so B can hold fewer items than outcome.Pieces.
            // The same filter gives the piece count shown in Message.
            DA.SetDataList(0, outcome.Pieces.Where(p => p.Ok).Select(p => p.Surface));
            // Each label shows at most two decimals in invariant culture. For example, 3.456
            // becomes "3.46", 2.5 becomes "2.5" and 3 becomes "3".
            DA.SetDataList(1, outcome.Joints.Select(j => new TextDot(j.TopZ.ToString("0.##", CultureInfo.InvariantCulture), j.Location)));
            DA.SetDataList(2, outcome.Segments.Select(s => s.ToCurve()));
            DA.SetDataList(3, outcome.SplitLines);
            DA.SetDataList(4, outcome.FlatSegmentLines);
            DA.SetDataList(5, outcome.Joined);
            DA.SetData(6, outcome.Report);

            // With 4 segments and 6 Ok pieces this reads "4 đoạn · 6 mảnh".
            Message = $"{outcome.Segments.Count} đoạn · {outcome.Pieces.Count(p => p.Ok)} mảnh";
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/TwistStair");

        /// <summary>
        /// Grasshopper uses this fixed id to match the component in saved definitions, so it must
        /// not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("473D4975-40F5-4078-B7BA-A7DE45EC672B");
    }
}
