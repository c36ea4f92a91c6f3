/*
 * Turns closed planar curves into cut features on an SM2 part. The part is regenerated, each curve
 * is matched to a folded panel whose plane it lies in, and the curve is converted to a 2D loop in
 * that panel's plane. The loops are grouped so that each panel gets one CutFeature. The part is
 * then regenerated a second time with the new cuts, reported and output, and the folded brep is
 * set only when that regeneration succeeds.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using JaldaTec.Kernel.Geometry;
using JaldaTec.Parametric.Geometry;
using JaldaTec.Parametric.Services;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Features;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>
    /// Normal cut: curve phẳng trên bất kỳ mặt nào của chi tiết, xuyên lớp dày →
    /// CutFeature per-panel. Mark = chỉ khắc (layer ETCH), không cắt.
    /// ParallelFaces cắt mọi tấm song song (lỗ xuyên hai vách).
    /// </summary>
    public sealed class Sm2CutComponent : Sm2Component
    {
        public Sm2CutComponent()
            : base("Cut", "SM2Cut", "Normal cut: curve kín phẳng song song một mặt của chi tiết (ở trạng thái gập). Mark = khắc, không cắt.", "ObnoRix", "Sheet Metal") { }
        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2CutComponent");
        public override Guid ComponentGuid => new("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100005");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddCurveParameter("Curves", "C", "Curve kín phẳng.", GH_ParamAccess.list);
            p.AddBooleanParameter("Mark", "Mk", "Chỉ khắc (layer ETCH), không cắt vật liệu.", GH_ParamAccess.item, false);
            p.AddBooleanParameter("Parallel faces", "Par", "Cắt xuyên mọi mặt song song (lỗ xuyên hai vách).", GH_ParamAccess.item, false);
            p.AddBooleanParameter("Projected", "Prj",
                "Chiếu thẳng theo pháp tuyến mặt neo qua vùng uốn/flange xiên (lỗ kéo dài trên flat). False = trải theo flat.",
                GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddBrepParameter("Brep", "B", "Hình gập.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out var part)) return;
            var curves = new List<Rhino.Geometry.Curve>();
            var mark = false;
            var parallel = false;
            var projected = false;
            // Without curves the solve stops and no part is output.
            if (!da.GetDataList(1, curves)) return;
            da.GetData(2, ref mark);
            da.GetData(3, ref parallel);
            da.GetData(4, ref projected);

            // This regeneration happens before the new cuts are added. Curves are located against
            // the current folded panels, which is why showFlat is false.
            var view = Sm2.Regen(part);
            var byPanel = new Dictionary<string, List<Loop2>>();
            // Null curves are skipped silently.
            foreach (var raw in curves.Where(c => c != null))
            {
                var hit = FaceLocator.ForPlanarCurve(view, showFlat: false, raw, Sm2.ToMm, Sm2.Tol);
                // A curve that matches no panel produces a warning but does not stop the solve;
                // the remaining curves are still processed.
                if (hit == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Bỏ qua curve không phẳng/không song song mặt nào.");
                    continue;
                }
                // The curve is expressed in mm in the 2D coordinates of the hit plane. Null loops
                // and loops with an area below 1e-9 are dropped without a message.
                var loop = RhinoConvert.ToLoop(raw, hit.Plane, Sm2.ToMm, Sm2.Tol);
                if (loop == null || loop.Area < 1e-9) continue;
                if (!byPanel.TryGetValue(hit.PanelId, out var list)) byPanel[hit.PanelId] = list = new List<Loop2>();
                list.Add(loop);
            }

            // One CutFeature is created per panel, holding all of that panel's loops. If every
            // curve was skipped, no feature is added, but the part is still regenerated and
            // output. Projected is kept only for through cuts, so a Mark cut always gets Projected
            // false.
            foreach (var (panelId, loops) in byPanel)
                part.Features.Add(new CutFeature
                {
                    PanelId = panelId,
                    Profiles = loops,
                    Depth = mark ? CutDepth.Mark : CutDepth.ThroughMaterial,
                    ParallelFaces = parallel,
                    Projected = projected && !mark
                });

            var result = Sm2.Regen(part);
            Sm2.Report(this, result, 8);
            da.SetData(0, new GH_Sm2Part(part));
            // The part output is set whether or not regeneration succeeded; the brep output stays
            // empty when it fails.
            if (result.Ok) da.SetData(1, Sm2.Folded(this, result, part));
        }
    }
}
