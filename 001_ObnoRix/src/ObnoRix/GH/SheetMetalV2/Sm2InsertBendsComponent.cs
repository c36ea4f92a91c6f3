/*
 * Turns a closed, sharp-cornered brep into a sheet-metal part with one recognized feature. The
 * brep is converted to an RBody using the Sm2.ToMm factor. Recognition options are built from the
 * fixed-face point, forced thickness, a clamped tolerance, the radius, the rip gap, and rip edges
 * found by NearestSharpEdge. Recognizer.Run produces the feature. On success a new SmPart takes
 * its settings from input 6, overridden by the recognized thickness and radius, and is regenerated
 * so the folded brep can be output. Conversion notes and recognizer messages go into both the
 * Report list and the runtime messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using ObnoRix.Helps;
using Rhino.Geometry;
using JaldaTec.Kernel.Geometry;
using JaldaTec.Parametric.Geometry;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;
using JaldaTec.SheetMetal.Recognition;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>Khối shell (hộp hàn, vỏ tủ) → bend: mọi góc sắc thành bend bán kính trong r giữ nguyên kích thước ngoài, và (tùy chọn) rip tại góc cần xẻ.</summary>
    public sealed class Sm2InsertBendsComponent : Sm2Component
    {
        public Sm2InsertBendsComponent() : base("Insert Bends", "SM2InsB",
            "Khối shell góc sắc (hộp hàn, vỏ tủ) → chi tiết tấm: mọi góc sắc thành bend bán kính Radius (giữ kích thước ngoài); Rips = điểm gần các cạnh góc cần xẻ.",
            "ObnoRix", "Sheet Metal") { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBrepParameter("Brep", "B", "Khối tấm kín, góc sắc.", GH_ParamAccess.item);
            p.AddPointParameter("Fixed", "Fx", "Điểm trên mặt cố định (trống = mặt lớn nhất).", GH_ParamAccess.item);
            p.Param(1).Optional = true;
            p.AddNumberParameter("Thickness", "T", "Bề dày ép buộc (đơn vị tài liệu); 0 = tự đo.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Radius", "R", "Bán kính trong của bend chèn (đơn vị tài liệu); 0 = giữ góc sắc.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Rip gap", "G", "Khe rip (đơn vị tài liệu).", GH_ParamAccess.item, 0.1);
            p.AddPointParameter("Rips", "Rp", "Điểm gần các cạnh góc cần rip (≤ 5 mm).", GH_ParamAccess.list);
            p.Param(5).Optional = true;
            p.AddGenericParameter("Settings", "S", "Sheet Settings cho luật uốn.", GH_ParamAccess.item);
            p.Param(6).Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddBrepParameter("Brep", "B", "Hình gập.", GH_ParamAccess.item);
            p.AddTextParameter("Report", "R", "Số mặt, bend, t, r và thông báo.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            Brep brep = null;
            var fixedPt = Point3d.Unset;
            // These defaults match the input defaults.
            var t = 0.0; var r = 1.0; var rip = 0.1;
            var rips = new List<Point3d>();
            if (!da.GetData(0, ref brep) || brep == null) return;
            da.GetData(1, ref fixedPt);
            Sm2.GetLen(da, 2, ref t);
            Sm2.GetLen(da, 3, ref r);
            Sm2.GetLen(da, 4, ref rip);
            da.GetDataList(5, rips);
            // The !(x >= 0) form also rejects NaN, because every comparison with NaN is false.
            if (!(r >= 0) || !(rip >= 0)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Radius và Rip gap phải ≥ 0."); return; }

            // The same factor converts the brep and the rip points, so distances between them are
            // measured in one unit.
            var mm = Sm2.ToMm;
            var conv = BrepToRBody.Convert(brep, mm, Sm2.Tol);
            // FixedFace is -1 when Fixed is unset, and Thickness is NaN when T is 0 or less. The
            // tolerance is TolMm × 5 clamped to [0.001, 0.25]: TolMm 0.01 gives 0.05, 0.0001 gives
            // 0.001, and 0.1 gives 0.25.
            var opt = new RecognizeOptions
            {
                FixedFace = fixedPt.IsValid ? BrepToRBody.FaceAt(conv.Brep, fixedPt) : -1,
                Thickness = t > 0 ? t : double.NaN,
                Tolerance = Math.Max(0.001, Math.Min(Sm2.TolMm * 5.0, 0.25)),
                SharpRadius = r,
                RipGap = rip
            };
            // A point with no sharp edge within 5 is reported and skipped, and several points near
            // the same edge add that edge only once.
            foreach (var p in rips)
            {
                int edge = NearestSharpEdge(conv.Body, RhinoConvert.ToVec3(p, mm), 5.0);
                if (edge < 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Điểm rip " + p + " không gần cạnh sắc nào (≤ 5 mm) — bỏ qua.");
                else if (!opt.RipEdges.Contains(edge)) opt.RipEdges.Add(edge);
            }

            var res = Recognizer.Run(conv.Body, opt);
            // Stock snapping runs only when thickness was not forced; !(t > 0) also covers NaN.
            if (!(t > 0)) Recognizer.SnapToStock(res, Sm2.Profile, "");
            var report = conv.Notes.ToList();
            foreach (var m in res.Messages)
            { report.Add(m.ToString()); AddRuntimeMessage(Sm2.Level(m.Level), m.Code + ": " + m.Text); }
            // On failure the report is still output, but Part and Brep stay empty.
            if (!res.Ok || res.Feature == null) { da.SetDataList(2, report); return; }

            var part = new SmPart { Name = "Converted", Settings = Sm2SettingsComponent.Read(da, 6) };
            // The recognized thickness and radius replace whatever the input settings held.
            part.Settings.Thickness = res.Thickness;
            part.Settings.DefaultInnerRadius = res.DefaultRadius;
            part.Features.Add(res.Feature);
            var regen = Sm2.Regen(part);
            Sm2.Report(this, regen, 8);
            // The summary goes first in the report and uses invariant culture, so decimals always
            // print with a point.
            report.Insert(0, string.Format(CultureInfo.InvariantCulture, "{0} mặt, {1} bend, t = {2:0.###} mm, r = {3:0.###} mm, {4} rip",
                res.Feature.Panels.Count, res.Feature.Bends.Count, res.Thickness, res.DefaultRadius, opt.RipEdges.Count));
            da.SetData(0, new GH_Sm2Part(part));
            // The folded brep is set only when regeneration succeeded, while the part is output
            // either way.
            if (regen.Ok) da.SetData(1, Sm2.Folded(this, regen, part));
            da.SetDataList(2, report);
        }

        /// <summary>Cạnh sắc gần điểm nhất trong body (mm), hoặc −1 nếu không cạnh nào trong maxMm.</summary>
        private static int NearestSharpEdge(RBody body, Vec3 p, double maxMm)
        {
            // Each non-smooth edge is treated as a straight segment from Start to End.
            int best = -1;
            // The best distance starts at maxMm, so an edge exactly maxMm away is never chosen.
            double bd = maxMm;
            for (int i = 0; i < body.Edges.Count; i++)
            {
                var a = body.Edges[i];
                if (a.Smooth) continue;
                var ab = a.End - a.Start;
                double l2 = Vec3.Dot(ab, ab);
                // The projection parameter s is clamped to [0, 1], and a zero-length edge uses its
                // start point. For an edge from (0,0,0) to (10,0,0) and p = (12,3,0), s clamps
                // from 1.2 to 1, giving d = √13 ≈ 3.61.
                double s = l2 > 0 ? Math.Max(0.0, Math.Min(1.0, Vec3.Dot(p - a.Start, ab) / l2)) : 0.0;
                double d = (a.Start + ab * s - p).Length;
                // The strict comparison keeps the lower index when two edges are equally close.
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/Sm2InsertBendsComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100030");
    }
}
