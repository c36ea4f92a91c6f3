/*
 * Refolds a flattened solid using fold data. The solid, the fold data and an optional fixed point
 * are passed to SmFoldEngine.FoldBends with the document tolerance. The fold data's bend list, not
 * the solid, decides which bends are folded. SmFeatureOutput.Put writes the shared outputs, and
 * one axis line per resulting bend follows only when it succeeds.
 */
#nullable disable
using System;
using System.Linq;
using ObnoRix.Helps;
using ObnoRix.Utils.MetalDesign;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace ObnoRix.GH.MetalDesign;

/// <summary>Như Fold của SolidWorks: gập lại Fold data từ SM Unfold — kể cả khi đã cắt thêm lỗ/rãnh ngang dải gập
/// (phần cắt uốn theo, mặt gập vẫn là mặt trụ thật). Trải lại bằng cùng K cho đúng lỗ trên phôi.</summary>
public class SmFoldComponent : LicensedGHComponent
{
    public SmFoldComponent() : base("SM Fold", "SMFold",
        "Như Fold của SolidWorks: gập lại các chỗ gập đã trải bằng SM Unfold — kể cả khi đã cắt lỗ/rãnh ngang dải gập (phần cắt uốn\ntheo, mặt gập vẫn là mặt trụ thật). Trải lại bằng cùng K cho đúng lỗ trên phôi.",
        "ObnoRix", "Legacy")
    { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Khối đã trải (có thể đã cắt thêm).", GH_ParamAccess.item);
        pManager.AddParameter(new SmFoldParam(), "Fold data", "FD", "Fold data từ SM Unfold.", GH_ParamAccess.item);
        // The fixed point is optional; when it is absent, Point3d.Unset is passed on to the engine
        // unchanged.
        pManager.AddPointParameter("Fixed point", "FP", "Điểm trên phần GIỮ yên. Trống = phần đứng yên lúc trải.", GH_ParamAccess.item);
        pManager[2].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Khối đã gập lại.", GH_ParamAccess.item);
        pManager.AddLineParameter("Bend Axes", "Ax", "Trục các chỗ gập.", GH_ParamAccess.list);
        pManager.AddTextParameter("Report", "R", "Tóm tắt.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        Brep solid = null;
        SmFoldGoo foldGoo = null;
        var fixedSeed = Point3d.Unset;
        if (!DA.GetData(0, ref solid) || solid == null) return;
        // Missing fold data, or a wrapper with a null value, gives a warning rather than an error
        // and leaves the outputs empty.
        if (!DA.GetData(1, ref foldGoo) || foldGoo?.Value == null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa có Fold data (từ SM Unfold).");
            return;
        }
        // If no point is connected, fixedSeed keeps its Point3d.Unset start value.
        DA.GetData(2, ref fixedSeed);

        SmBuildResult res = SmFoldEngine.FoldBends(solid, foldGoo.Value.Bends, fixedSeed, SmGh.DocTolerance);
        // Put receives the report index 2 and the input solid and writes the shared outputs. When
        // it returns false, the axes and message are skipped.
        if (!SmFeatureOutput.Put(this, DA, res, 2, solid))
            return;
        // Axis lines follow the order of res.Bends, which is also the count shown in the message.
        DA.SetDataList(1, res.Bends.Select(b => b.Axis));
        Message = $"{res.Bends.Count} chỗ gập";
    }

    public override Guid ComponentGuid => new("6f1d8b34-2e9a-4c57-b0d3-8a5c1e7f4b92");
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    public override bool Obsolete => true;
    protected override string ReplacedBy => "Fold";
    protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/SmFoldComponent");
}
