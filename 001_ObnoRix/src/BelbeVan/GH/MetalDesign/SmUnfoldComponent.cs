/*
 * Grasshopper component that flattens selected bends of a bent solid into a solid that is still
 * 3D, so cuts can be made across the bends before SM Fold bends them back. Candidate bends are
 * found on the brep first, and each Bends item is resolved against them into a point and an index.
 * The indices drive Show for display, while the points go to SmFoldEngine.UnfoldBends together
 * with the fixed point and the K-factor. The flat bends it returns are wrapped as fold data for SM
 * Fold, and the count of flattened versus candidate bends becomes the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>Unfold (SolidWorks) — trải phẳng chỗ gập đã chọn.</summary>
    public class SmUnfoldComponent : SmPickComponent
    {
        public SmUnfoldComponent()
            : base("SM Unfold", "SMUnbend",
                "Như Unfold của SolidWorks: trải PHẲNG các chỗ gập đã chọn (trống = tất cả) thành KHỐI 3D — để cắt lỗ/rãnh ngang chỗ gập,\nrồi SM Fold gập lại (phần cắt được uốn theo). Bends: số thứ tự (hiện trên viewport khi chọn component), hướng, điểm hoặc curve.",
                "ObnoRix", "SheetMetal") { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tôn đã gập (chỗ gập có bán kính).", GH_ParamAccess.item);
            pManager.AddGenericParameter("Bends", "Bd", "Chỗ gập cần trải: số thứ tự, hướng, điểm hoặc curve. Trống = tất cả.", GH_ParamAccess.list);
            pManager.AddPointParameter("Fixed point", "FP", "Điểm trên phần GIỮ yên. Trống = phần lớn nhất.", GH_ParamAccess.item);
            pManager.AddNumberParameter("K-factor", "K", "Lớp trung hoà — dải phẳng rộng BA = α(r + K·t). Trống = theo thông số tôn đi kèm khối (SM Sheet Metal), không có thì 0,5.", GH_ParamAccess.item);
            // Bends, Fixed point and K-factor are all optional; the order of these three lines has
            // no effect.
            pManager[1].Optional = true;
            pManager[3].Optional = true;
            pManager[2].Optional = true;
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Khối đã trải (vẫn là khối đặc 3D).", GH_ParamAccess.item);
            pManager.AddParameter(new SmFoldParam(), "Fold data", "FD", "Các chỗ gập đã trải — nối vào SM Fold.", GH_ParamAccess.item);
            pManager.AddLineParameter("Bend lines", "BL", "Đường gập (giữa dải, mặt trong) trên phần đã trải.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Tóm tắt.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep brep = null;
            var def = new List<IGH_Goo>();
            var fixedPt = Point3d.Unset;
            if (!DA.GetData(0, ref brep) || brep == null) return;

            // Candidates are collected before any Bends item is resolved, so they are ready both
            // for the lookups and for Show on the error path.
            var candidates = SmPick.Bends(brep, SmGh.DocTolerance);
            DA.GetDataList(1, def);
            DA.GetData(2, ref fixedPt);
            // K comes from input 3 when it is given. Otherwise the KFactor selector and then 0.5
            // are the fallbacks passed to FromSheet, matching the input help: sheet parameters
            // first, 0.5 last.
            double k = SmGh.FromSheet(DA, 3, brep, i => i.KFactor, 0.5);
            var picks = new List<Point3d>();
            var picked = new List<int>();
            // Null entries are skipped; each remaining item may be an index, direction, point or
            // curve, and is resolved to one candidate.
            foreach (var g in def.Where(g => g != null))
            {
                Point3d pt;
                int bi;
                string message;
                // One unresolved item aborts the whole solve: the bends picked so far are shown,
                // the message becomes the error, and no output is set.
                if (!SmPick.Resolve(g, candidates, "Bend", out pt, out bi, out message))
                {
                    Show(candidates, picked);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);
                    return;
                }
                // picks and picked grow together; the points go to the engine and the indices go
                // only to Show.
                picks.Add(pt);
                picked.Add(bi);
            }
            // With no picks, every candidate index from 0 to Count - 1 is shown, matching the rule
            // that an empty Bends input means all bends.
            Show(candidates, picked.Count > 0 ? picked : Enumerable.Range(0, candidates.Count));

            // flats receives the flattened bends that later become the fold data.
            var result = SmFoldEngine.UnfoldBends(brep, picks, fixedPt, k, SmGh.DocTolerance,
                out var flats);
            // 3 is the Report output's index; a false return ends the solve before the fold data,
            // bend lines and Message are set.
            if (!SmFeatureOutput.Put(this, DA, result, 3, brep)) return;

            // Wrapping flats in an SmFoldSet inside SmFoldGoo gives SM Fold exactly what it reads
            // back as fold.Value.Bends.
            DA.SetData(1, new SmFoldGoo(new SmFoldSet { Bends = flats }));
            DA.SetDataList(2, result.Bends.Select(b => b.Axis));
            // For example, two bends flattened out of five candidates show "2/5 đã trải".
            Message = flats.Count + "/" + candidates.Count + " đã trải";
        }

        public override Guid ComponentGuid { get { return new Guid("9A4E7C12-3B6D-4F8A-8C1E-5D2B9F0A7E36"); } }
        public override GH_Exposure Exposure { get { return GH_Exposure.tertiary; } }
        protected override System.Drawing.Bitmap Icon { get { return Helpers.BitmapFromResource("Icons/SmUnfoldComponent"); } }
    }
}
