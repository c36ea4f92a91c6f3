/*
 * Fits one input curve with a chain of tangent-continuous arcs and lines, and reports on the fit.
 * The solve reads nine inputs. Negative numbers are clamped to 0, which the input descriptions
 * treat as automatic or unconstrained. Rmin and Rmax are swapped when reversed, and Mode is
 * clamped to 0–2. The values are packed into ArcChainOptions, along with the document tolerance,
 * for ArcChainEngine.Fit. The returned ArcChainResult then drives the runtime messages and the
 * component's status text, and fills the seven outputs in registration order.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;

namespace ObnoRix.GH
{
    /// <summary>
    /// Nội suy một curve bất kỳ thành chuỗi cung tròn nối nhau TIẾP TUYẾN (G1) để bám sát hình thật.
    /// </summary>
    public class CurveToTangentArcChain : LicensedGHComponent
    {
        public CurveToTangentArcChain()
          : base("Curve → Tangent ArcChain",
                 "ArcChain",
                 "Nội suy curve bất kỳ thành chuỗi cung tròn tiếp tuyến (G1) bám sát hình thật.\n" +
                 "Dùng biarc (cặp cung khớp chính xác vị trí + tiếp tuyến hai đầu) nên chuỗi\n" +
                 "không bao giờ trôi khỏi curve gốc, cộng quy hoạch động để ra số cung ít nhất\n" +
                 "trong dung sai. Điểm nối biarc lấy trên chính curve (Šír–Feichtinger–Jüttler)\n" +
                 "nên bám sát hơn và tái tạo đúng curve vốn đã là cung tròn.\n" +
                 "Để mọi thông số = 0 để component tự chọn, rồi chỉnh sau.",
                 "ObnoRix", "Geometry")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curve", "C", "Curve cần nội suy (NURBS, polyline, polycurve, kín hay hở đều được).", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Max Arcs", "N", "Trần số phần tử. 0 = không giới hạn (dung sai quyết định).\nNếu kết quả vượt trần, dung sai sẽ tự nới ra cho tới khi đạt.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Min Radius", "Rmin", "Bán kính nhỏ nhất cho phép (ràng buộc cứng, ví dụ bán kính dao phay).\n0 = không ràng buộc. Xem R cong nhỏ nhất của curve trong output Info.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Max Radius", "Rmax", "Ngưỡng coi như thẳng: cung phẳng hơn Rmax sẽ bị đánh dấu trong Info.\n0 = tự động.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Tolerance", "Tol", "Độ lệch tối đa cho phép so với curve gốc (đơn vị model).\n0 = tự động (~1e-4 × chiều dài curve, không nhỏ hơn dung sai document).", GH_ParamAccess.item, 0.0);
            // Mode is registered as an integer, so the enum default is cast. The solve clamps any
            // wired value into 0–2 before casting it back.
            pManager.AddIntegerParameter("Mode", "M", "0 = Fast (tham lam) — nhanh nhất\n1 = Optimal (quy hoạch động, ít cung nhất; không bao giờ nhiều cung hơn Fast)\n2 = Optimal + Polish (thêm dò tỉ lệ biarc để hạ độ lệch / nâng R)\nThực tế Optimal thường chỉ bớt được 0–1 cung so với Fast.", GH_ParamAccess.item, (int)ArcChainMode.Optimal);
            pManager.AddNumberParameter("Angle Tol", "A", "Gãy tiếp tuyến tối đa chấp nhận (độ) khi thay biarc bằng 1 cung hoặc 1 đoạn thẳng.\n0 = tự động (0.05°). Đặt 0.001 để ép G1 gần như tuyệt đối — curve vốn là cung\ntròn hay đoạn thẳng vẫn được tái tạo đúng, vì hai cung đồng tâm luôn được gộp.", GH_ParamAccess.item, 0.0);
            pManager.AddBooleanParameter("Allow Lines", "L", "Cho phép xuất đoạn thẳng ở phần curve vốn đã thẳng.", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Split Inflection", "S", "Cắt tại điểm uốn (nơi đổi chiều cong). Nên bật: biarc bắc qua điểm uốn luôn xấu.", GH_ParamAccess.item, true);

            // Mọi thông số đều có mặc định (= 0 nghĩa là tự chọn) nên chuyển thành optional,
            // để chỉ cần nối Curve là dựng được ngay.
            for (int i = 1; i <= 8; i++) pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Arcs", "Arcs", "Danh sách cung (và đoạn thẳng) tiếp tuyến liên tiếp.", GH_ParamAccess.list);
            pManager.AddCurveParameter("ArcCurve", "Curve", "Cả chuỗi ghép thành một PolyCurve.", GH_ParamAccess.item);
            pManager.AddPointParameter("StationPts", "Pts", "Điểm đầu/cuối của từng phần tử.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Radii", "R", "Bán kính từng phần tử (0 = đoạn thẳng).", GH_ParamAccess.list);
            pManager.AddNumberParameter("Deviation", "Dev", "Độ lệch lớn nhất của từng nhịp so với curve gốc.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Max Deviation", "MaxDev", "Độ lệch lớn nhất trên toàn chuỗi.", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Báo cáo: thông số đã tự chọn, số cung, độ lệch, cảnh báo.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Each setting starts at the same value as its registered default. An unconnected optional
        /// input that leaves the variable untouched still yields a valid option.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Curve curve = null;
            int maxArcs = 0; double minRadius = 0; double maxRadius = 0; double tolerance = 0;
            int mode = (int)ArcChainMode.Optimal; double angleTol = 0;
            bool allowLines = true; bool splitInflection = true;

            // A missing curve returns silently with every output empty. An invalid curve gets an
            // error on the next check.
            if (!DA.GetData(0, ref curve) || curve == null) return;
            DA.GetData(1, ref maxArcs);
            DA.GetData(2, ref minRadius);
            DA.GetData(3, ref maxRadius);
            DA.GetData(4, ref tolerance);
            DA.GetData(5, ref mode);
            DA.GetData(6, ref angleTol);
            DA.GetData(7, ref allowLines);
            DA.GetData(8, ref splitInflection);

            if (curve == null || !curve.IsValid) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Curve rỗng hoặc không hợp lệ."); return; }

            if (maxArcs < 0) maxArcs = 0;
            if (minRadius < 0) minRadius = 0;
            if (maxRadius < 0) maxRadius = 0;
            if (tolerance < 0) tolerance = 0;
            if (angleTol < 0) angleTol = 0;

            // The swap happens only when both radii are set, since 0 means unconstrained. For
            // example, Rmin 5 and Rmax 2 become Rmin 2 and Rmax 5, with a warning.
            if (minRadius > 0 && maxRadius > 0 && minRadius > maxRadius)
            {
                (minRadius, maxRadius) = (maxRadius, minRadius);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Rmin > Rmax — đã hoán đổi.");
            }
            // Out-of-range modes are clamped rather than rejected. For example, -3 becomes 0 and 7
            // becomes 2.
            if (mode < 0) mode = 0; else if (mode > 2) mode = 2;

            var m = (ArcChainMode)mode;
            var rdoc = RhinoDoc.ActiveDoc;
            // With no active Rhino document, 1e-3 stands in as the document tolerance passed to
            // the engine.
            var docTol = rdoc != null ? rdoc.ModelAbsoluteTolerance : 1e-3;

            var opts = new ArcChainOptions
            {
                Tolerance = tolerance,
                MinRadius = minRadius,
                MaxRadius = maxRadius,
                G1AngleDeg = angleTol,
                MaxArcs = maxArcs,
                Mode = m,
                AllowLines = allowLines,
                SplitAtInflection = splitInflection,
                DocTolerance = docTol,
            };

            ArcChainResult r;
            try
            {
                // The using block disposes the watch as soon as Fit returns or throws, so it never
                // outlives the fit.
                using (new EscapeWatch())
                {
                    r = ArcChainEngine.Fit(curve, opts);
                }
            }
            catch (OperationCanceledException)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Đã huỷ (Esc) — không có kết quả.");
                Message = "đã huỷ";
                return;
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Lỗi khi nội suy: " + ex.Message);
                return;
            }

            // When no segment was produced, only Info (index 6) is set. The engine warnings are
            // joined into one remark here instead of being added one by one further down.
            if (r.Segments.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Không dựng được cung nào. " + string.Join(" ", r.Warnings));
                DA.SetData(6, r.Report);
                return;
            }

            // The 1.0001 factor keeps a deviation that equals the tolerance up to rounding from
            // being flagged. For example, with tolerance 0.01 only deviations above 0.010001
            // trigger the remark.
            if (r.MaxDeviation > r.UsedTolerance * 1.0001)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"Độ lệch {r.MaxDeviation:G4} vượt dung sai {r.UsedTolerance:G4} " +
                    "— hình học không cho phép bám sát hơn (Rmin quá lớn hoặc trần N quá thấp).");
            }
            if (r.BelowMinRadiusCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"{r.BelowMinRadiusCount} cung có R < Rmin. R cong nhỏ nhất của curve gốc là " +
                    (double.IsInfinity(r.CurveMinRadius) ? "∞" : r.CurveMinRadius.ToString("G4")) +
                    " — chia nhỏ thêm cũng không sửa được.");
            }
            // BudgetRelaxed and ToleranceRelaxed are tested independently, so both messages can
            // appear in one solve. The first is a remark and the second a warning.
            if (r.BudgetRelaxed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"Dung sai nhập quá nhỏ so với curve — đã tự nới lên {r.UsedTolerance:G4} " +
                    "để không vượt trần phần tử.");
            }
            if (r.ToleranceRelaxed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Đã nới dung sai lên {r.UsedTolerance:G4} để xuống dưới trần {maxArcs} phần tử.");
            }
            foreach (var w in r.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);

            // The status text under the component shows the mode and the element count, for
            // example "Optimal · 12".
            Message = $"{ShortMode(m)} · {r.Segments.Count}";

            // The output indices 0–6 follow the order in RegisterOutputParams, so reordering
            // either place breaks the wiring.
            DA.SetDataList(0, r.Segments);
            DA.SetData(1, r.Chain);
            DA.SetDataList(2, r.Stations);
            DA.SetDataList(3, r.Radii);
            DA.SetDataList(4, r.Deviations);
            DA.SetData(5, r.MaxDeviation);
            DA.SetData(6, r.Report);
        }

        /// <summary>
        /// Any mode other than Fast and OptimalPolish is shown as Optimal.
        /// </summary>
        private static string ShortMode(ArcChainMode m)
        {
            switch (m)
            {
                case ArcChainMode.Fast: return "Fast";
                case ArcChainMode.OptimalPolish: return "Polish";
                default: return "Optimal";
            }
        }

        /// <summary>
        /// Grasshopper matches components in saved definitions by this GUID, so changing it orphans
        /// existing instances.
        /// </summary>
        public override Guid ComponentGuid => new Guid("57FB0DFF-A9EA-4691-87F9-0E808101C602");
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/CurveToTangentArcChain");
    }
}
