/*
 * Flattens chosen bends of a folded sheet-metal solid while keeping it a 3D solid, and outputs
 * fold data that lets the bends be folded again. Candidate bends are detected once from the solid.
 * Each Bends item is resolved against them to a reference point and an index, and the picked
 * candidates, or all of them, are shown in the viewport. SmFoldEngine.UnfoldBends then flattens at
 * those reference points with the chosen K-factor and returns the fold records through an out
 * parameter, which are wrapped for the Fold data output.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoRix.Utils.MetalDesign;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace ObnoRix.GH.MetalDesign;

/// <summary>Như Unfold của SolidWorks: trải phẳng các chỗ gập đã chọn thành khối 3D.
/// Nối Fold data + khối này vào SM Fold khi gập lại.</summary>
public class SmUnfoldComponent : SmPickComponent
{
    public SmUnfoldComponent() : base("SM Unfold", "SMUnbend",
        "Như Unfold của SolidWorks: trải PHẲNG các chỗ gập đã chọn (trống = tất cả) thành KHỐI 3D — để cắt lỗ/rãnh ngang chỗ gập,\nrồi SM Fold gập lại (phần cắt được uốn theo). Bends: số thứ tự (hiện trên viewport khi chọn component), hướng, điểm hoặc curve.",
        "ObnoRix", "Legacy")
    { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Tôn đã gập (chỗ gập có bán kính).", GH_ParamAccess.item);
        pManager.AddGenericParameter("Bends", "Bd", "Chỗ gập cần trải: số thứ tự, hướng, điểm hoặc curve. Trống = tất cả.", GH_ParamAccess.list);
        pManager.AddPointParameter("Fixed point", "FP", "Điểm trên phần GIỮ yên. Trống = phần lớn nhất.", GH_ParamAccess.item);
        pManager.AddNumberParameter("K-factor", "K", "Lớp trung hoà — dải phẳng rộng BA = α(r + K·t). Trống = theo thông số tôn đi kèm khối (SM Sheet Metal), không có thì 0,5.", GH_ParamAccess.item);
        // Bends, Fixed point and K-factor are optional; only the solid is required.
        pManager[1].Optional = pManager[3].Optional = pManager[2].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Khối đã trải (vẫn là khối đặc 3D).", GH_ParamAccess.item);
        pManager.AddParameter(new SmFoldParam(), "Fold data", "FD", "Các chỗ gập đã trải — nối vào SM Fold.", GH_ParamAccess.item);
        pManager.AddLineParameter("Bend lines", "BL", "Đường gập (giữa dải, mặt trong) trên phần đã trải.", GH_ParamAccess.list);
        pManager.AddTextParameter("Report", "R", "Tóm tắt.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        Brep solid = null;
        var sel = new List<IGH_Goo>();
        var fixedSeed = Point3d.Unset;
        // The 0.5 start value is overwritten by SmGh.FromSheet, which resolves input 3 with the
        // solid, a KFactor selector and a 0.5 fallback.
        double kFactor = 0.5;
        if (!DA.GetData(0, ref solid) || solid == null) return;
        // Candidates are detected before the selection is read, so resolving and viewport display
        // use the same indexed list.
        var cands = SmPick.Bends(solid, SmGh.DocTolerance);
        DA.GetDataList(1, sel);
        DA.GetData(2, ref fixedSeed);
        kFactor = SmGh.FromSheet(DA, 3, solid, i => i.KFactor, 0.5);

        var refs = new List<Point3d>();
        var usedIdx = new List<int>();
        // Null items are skipped. A repeated pick is not filtered out, so the same bend appears
        // twice in refs and usedIdx.
        foreach (var g in sel.Where(g => g != null))
        {
            // The first item that cannot be resolved aborts the solve. Show runs first, so the
            // viewport still marks the bends resolved so far beside the error.
            if (!SmPick.Resolve(g, cands, "Bend", out var r, out int i, out var err)) { Show(cands, usedIdx); AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err); return; }
            refs.Add(r);
            usedIdx.Add(i);
        }
        // With no valid pick, every candidate index is shown; for example, 4 candidates give
        // indexes 0 to 3.
        Show(cands, usedIdx.Count > 0 ? usedIdx : (IEnumerable<int>)Enumerable.Range(0, cands.Count));
        // refs is passed as built. With no valid pick it is empty, and the engine decides what an
        // empty list means.
        SmBuildResult res = SmFoldEngine.UnfoldBends(solid, refs, fixedSeed, kFactor, SmGh.DocTolerance, out var folds);
        // Put receives the report index 3 and the input solid. When it returns false, fold data,
        // bend lines and message are left unset.
        if (!SmFeatureOutput.Put(this, DA, res, 3, solid))
            return;
        DA.SetData(1, new SmFoldGoo(new SmFoldSet { Bends = folds }));
        DA.SetDataList(2, res.Bends.Select(b => b.Axis));
        // The message compares flattened bends with detected candidates; for example, 2 of 5 gives
        // "2/5 đã trải".
        Message = $"{folds.Count}/{cands.Count} đã trải";
    }

    public override Guid ComponentGuid => new("9a4e7c12-3b6d-4f8a-8c1e-5d2b9f0a7e36");
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    public override bool Obsolete => true;
    protected override string ReplacedBy => "Unfold";
    protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/SmUnfoldComponent");
}
