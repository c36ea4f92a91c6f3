/*
 * Grasshopper front end for ArcChainEngine.Fit, which fits one curve with a chain of tangent arcs
 * and lines. It reads the curve and eight optional settings, clamps them to valid ranges, and
 * packs them with the active document's absolute tolerance into ArcChainOptions. It then calls Fit
 * and turns the returned ArcChainResult into runtime messages and seven outputs. An exception from
 * the engine, or a result with no segments, ends the solve early. In the empty case only the Info
 * output is filled.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Utils;

namespace BelbeVan.GH
{
    /// <summary>
    /// Component nội suy một Curve bất kỳ (NURBS, polyline, polycurve…) thành
    /// chuỗi các cung tròn tiếp tuyến (G1) để bám sát hình dạng thật.
    /// </summary>
    public class CurveToTangentArcChain : LicensedGHComponent
    {
        public CurveToTangentArcChain()
          : base("Curve → Tangent ArcChain", "ArcChain",
                 "Nội suy curve bất kỳ thành chuỗi cung tròn tiếp tuyến (G1) bám sát hình thật.\n" +
                 "Dùng biarc (cặp cung khớp chính xác vị trí + tiếp tuyến hai đầu) nên chuỗi\n" +
                 "không bao giờ trôi khỏi curve gốc, cộng quy hoạch động để ra số cung ít nhất\n" +
                 "trong dung sai. Điểm nối biarc lấy trên chính curve (Šír–Feichtinger–Jüttler)\n" +
                 "nên bám sát hơn và tái tạo đúng curve vốn đã là cung tròn.\n" +
                 "Để mọi thông số = 0 để component tự chọn, rồi chỉnh sau.",
                 "ObnoRix", "Curves")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curve", "C",
                "Curve cần nội suy (NURBS, polyline, polycurve, kín hay hở đều được).", GH_ParamAccess.item);
            // A cap of 0 means no limit. Negative values are clamped to 0 during the solve.
            pManager.AddIntegerParameter("Max Arcs", "N",
                "Trần số phần tử. 0 = không giới hạn (dung sai quyết định).\n" +
                "Nếu kết quả vượt trần, dung sai sẽ tự nới ra cho tới khi đạt.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Min Radius", "Rmin",
                "Bán kính nhỏ nhất cho phép (ràng buộc cứng, ví dụ bán kính dao phay).\n" +
                "0 = không ràng buộc. Xem R cong nhỏ nhất của curve trong output Info.",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Max Radius", "Rmax",
                "Ngưỡng coi như thẳng: cung phẳng hơn Rmax sẽ bị đánh dấu trong Info.\n" +
                "0 = tự động.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Tolerance", "Tol",
                "Độ lệch tối đa cho phép so với curve gốc (đơn vị model).\n" +
                "0 = tự động (~1e-4 × chiều dài curve, không nhỏ hơn dung sai document).",
                GH_ParamAccess.item, 0.0);
            // Stored as an int. The solve clamps values outside 0..2 to the nearest end before
            // casting to ArcChainMode.
            pManager.AddIntegerParameter("Mode", "M",
                "0 = Fast (tham lam) — nhanh nhất\n" +
                "1 = Optimal (quy hoạch động, ít cung nhất; không bao giờ nhiều cung hơn Fast)\n" +
                "2 = Optimal + Polish (thêm dò tỉ lệ biarc để hạ độ lệch / nâng R)\n" +
                "Thực tế Optimal thường chỉ bớt được 0–1 cung so với Fast.",
                GH_ParamAccess.item, (int)ArcChainMode.Optimal);
            pManager.AddNumberParameter("Angle Tol", "A",
                "Gãy tiếp tuyến tối đa chấp nhận (độ) khi thay biarc bằng 1 cung hoặc 1 đoạn thẳng.\n" +
                "0 = tự động (0.05°). Đặt 0.001 để ép G1 gần như tuyệt đối — curve vốn là cung\n" +
                "tròn hay đoạn thẳng vẫn được tái tạo đúng, vì hai cung đồng tâm luôn được gộp.",
                GH_ParamAccess.item, 0.0);
            pManager.AddBooleanParameter("Allow Lines", "L",
                "Cho phép xuất đoạn thẳng ở phần curve vốn đã thẳng.", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Split Inflection", "S",
                "Cắt tại điểm uốn (nơi đổi chiều cong). Nên bật: biarc bắc qua điểm uốn luôn xấu.", GH_ParamAccess.item, true);

            // Indices 1 to 8 are all optional, so each keeps its registered default when
            // unconnected. Only the curve at index 0 is required.
            for (int i = 1; i <= 8; i++) pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Arcs", "Arcs",
                "Danh sách cung (và đoạn thẳng) tiếp tuyến liên tiếp.", GH_ParamAccess.list);
            pManager.AddCurveParameter("ArcCurve", "Curve",
                "Cả chuỗi ghép thành một PolyCurve.", GH_ParamAccess.item);
            pManager.AddPointParameter("StationPts", "Pts",
                "Điểm đầu/cuối của từng phần tử.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Radii", "R",
                "Bán kính từng phần tử (0 = đoạn thẳng).", GH_ParamAccess.list);
            pManager.AddNumberParameter("Deviation", "Dev",
                "Độ lệch lớn nhất của từng nhịp so với curve gốc.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Max Deviation", "MaxDev",
                "Độ lệch lớn nhất trên toàn chuỗi.", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info",
                "Báo cáo: thông số đã tự chọn, số cung, độ lệch, cảnh báo.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Curve curve = null;
            int maxArcs = 0;
            double minRadius = 0, maxRadius = 0, tolerance = 0, angleTol = 0;
            int modeIn = (int)ArcChainMode.Optimal;
            bool allowLines = true, splitInflection = true;

            // Without a curve the method returns before any message or output is set.
            if (!DA.GetData(0, ref curve) || curve == null)
                return;
            DA.GetData(1, ref maxArcs);
            DA.GetData(2, ref minRadius);
            DA.GetData(3, ref maxRadius);
            DA.GetData(4, ref tolerance);
            DA.GetData(5, ref modeIn);
            DA.GetData(6, ref angleTol);
            DA.GetData(7, ref allowLines);
            DA.GetData(8, ref splitInflection);

            // IsValid rejects broken geometry before it reaches the engine.
            if (curve == null || !curve.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Curve rỗng hoặc không hợp lệ.");
                return;
            }

            // Negative numbers are clamped to 0, and by the input descriptions 0 means either no
            // limit or choose automatically for each of these settings.
            if (maxArcs < 0) maxArcs = 0;
            if (minRadius < 0) minRadius = 0;
            if (maxRadius < 0) maxRadius = 0;
            if (tolerance < 0) tolerance = 0;
            if (angleTol < 0) angleTol = 0;
            // Only checked when both radii are set, since 0 means unset. For example, Rmin 5 with
            // Rmax 2 becomes Rmin 2 with Rmax 5.
            if (minRadius > 0 && maxRadius > 0 && minRadius > maxRadius)
            {
                // Swap silently would hide the intent, so report it instead.
                (minRadius, maxRadius) = (maxRadius, minRadius);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Rmin > Rmax — đã hoán đổi.");
            }

            if (modeIn < 0) modeIn = 0;
            if (modeIn > 2) modeIn = 2;
            var mode = (ArcChainMode)modeIn;

            // Without an open Rhino document, 1e-3 is passed as DocTolerance instead.
            double docTol = Rhino.RhinoDoc.ActiveDoc != null
                ? Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance
                : 1e-3;

            // Zeros meaning automatic are passed through unchanged. The engine resolves them and
            // reports the tolerance it actually applied as UsedTolerance, which the messages below
            // use.
            var options = new ArcChainOptions
            {
                Tolerance = tolerance,
                MinRadius = minRadius,
                MaxRadius = maxRadius,
                G1AngleDeg = angleTol,
                MaxArcs = maxArcs,
                Mode = mode,
                AllowLines = allowLines,
                SplitAtInflection = splitInflection,
                DocTolerance = docTol,
            };

            ArcChainResult res;
            try
            {
                // Any exception from the fit becomes an Error message and leaves every output
                // unset.
                res = ArcChainEngine.Fit(curve, options);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Lỗi khi nội suy: {ex.Message}");
                return;
            }

            // With no segments only the Info report is output, and the engine's warnings are
            // joined into this single Warning instead of separate Remarks.
            if (res.Segments.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Không dựng được cung nào. " +
                    string.Join(" ", res.Warnings));
                DA.SetData(6, res.Report);
                return;
            }

            // The factor 1.0001 ignores tiny numeric overshoot. With UsedTolerance 0.01, a
            // deviation of 0.0100005 passes while 0.0101 warns.
            if (res.MaxDeviation > res.UsedTolerance * 1.0001)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Độ lệch {res.MaxDeviation:G4} vượt dung sai {res.UsedTolerance:G4} " +
                    "— hình học không cho phép bám sát hơn (Rmin quá lớn hoặc trần N quá thấp).");
            }
            // CurveMinRadius may be infinite, and is then printed as ∞ rather than formatted as a
            // number.
            if (res.BelowMinRadiusCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{res.BelowMinRadiusCount} cung có R < Rmin. " +
                    $"R cong nhỏ nhất của curve gốc là {(double.IsInfinity(res.CurveMinRadius) ? "∞" : res.CurveMinRadius.ToString("G4"))} " +
                    "— chia nhỏ thêm cũng không sửa được.");
            }
            // BudgetRelaxed and ToleranceRelaxed are checked independently. Each sets its own
            // message, the first as a Warning and the second as a Remark naming the requested cap.
            if (res.BudgetRelaxed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Dung sai nhập quá nhỏ so với curve — đã tự nới lên {res.UsedTolerance:G4} " +
                    "để không vượt trần phần tử.");
            }
            if (res.ToleranceRelaxed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"Đã nới dung sai lên {res.UsedTolerance:G4} để xuống dưới trần {maxArcs} phần tử.");
            }
            // Engine warnings are added one by one as Remarks here, unlike the joined Warning in
            // the empty-result case.
            foreach (var w in res.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, w);

            // The label under the component shows the short mode name and the segment count, for
            // example "Optimal · 12".
            Message = $"{ShortMode(mode)} · {res.Segments.Count}";

            // Output indices follow the registration order in RegisterOutputParams.
            DA.SetDataList(0, res.Segments);
            DA.SetData(1, res.Chain);
            DA.SetDataList(2, res.Stations);
            DA.SetDataList(3, res.Radii);
            DA.SetDataList(4, res.Deviations);
            DA.SetData(5, res.MaxDeviation);
            DA.SetData(6, res.Report);
        }

        /// <summary>
        /// Optimal is the fallback arm, so any value other than Fast or OptimalPolish is labelled
        /// Optimal.
        /// </summary>
        private static string ShortMode(ArcChainMode m) => m switch
        {
            ArcChainMode.Fast => "Fast",
            ArcChainMode.OptimalPolish => "Polish",
            _ => "Optimal",
        };

        public override Guid ComponentGuid => new Guid("57FB0DFF-A9EA-4691-87F9-0E808101C602");

        protected override Bitmap Icon => Helps.Helpers.BitmapFromResource("Icons/CurveToTangentArcChain");
    }
}
