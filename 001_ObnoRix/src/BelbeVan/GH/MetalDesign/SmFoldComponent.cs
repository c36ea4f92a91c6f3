/*
 * Grasshopper component that refolds bends previously flattened by SM Unfold, taking the flattened
 * solid and the fold data that SM Unfold emitted. The bend list from that fold data and an
 * optional fixed point go to SmFoldEngine.FoldBends. SmFeatureOutput.Put then receives the result,
 * and only when it returns true are the bend axes and the message set.
 */
using System;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>Fold (SolidWorks) — gập lại chỗ gập đã trải.</summary>
    public class SmFoldComponent : LicensedGHComponent
    {
        public SmFoldComponent()
            : base("SM Fold", "SMFold",
                "Như Fold của SolidWorks: gập lại các chỗ gập đã trải bằng SM Unfold — kể cả khi đã cắt lỗ/rãnh ngang dải gập (phần cắt uốn\ntheo, mặt gập vẫn là mặt trụ thật). Trải lại bằng cùng K cho đúng lỗ trên phôi.",
                "ObnoRix", "SheetMetal") { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Khối đã trải (có thể đã cắt thêm).", GH_ParamAccess.item);
            // Fold data arrives as SmFoldGoo through SmFoldParam, the same parameter type SM
            // Unfold uses for its output, so the two wire together directly.
            pManager.AddParameter(new SmFoldParam(), "Fold data", "FD", "Fold data từ SM Unfold.", GH_ParamAccess.item);
            pManager.AddPointParameter("Fixed point", "FP", "Điểm trên phần GIỮ yên. Trống = phần đứng yên lúc trải.", GH_ParamAccess.item);
            pManager[2].Optional = true;
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Khối đã gập lại.", GH_ParamAccess.item);
            pManager.AddLineParameter("Bend Axes", "Ax", "Trục các chỗ gập.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Tóm tắt.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep brep = null;
            SmFoldGoo fold = null;
            var fixedPt = Point3d.Unset;
            // With no brep the component returns silently and sets nothing.
            if (!DA.GetData(0, ref brep) || brep == null) return;
            // The null-conditional covers both a missing goo and a goo whose Value is null; either
            // case adds a warning, not an error.
            if (!DA.GetData(1, ref fold) || fold?.Value == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa có Fold data (từ SM Unfold).");
                return;
            }
            // If the optional point is absent, fixedPt stays Point3d.Unset and is passed on
            // unchanged, leaving the choice of the fixed part to the engine.
            DA.GetData(2, ref fixedPt);

            var result = SmFoldEngine.FoldBends(brep, fold.Value.Bends, fixedPt, SmGh.DocTolerance);
            // 2 is the Report output's index, and the input brep is passed alongside the result. A
            // false return ends the solve before the axes and Message are written.
            if (!SmFeatureOutput.Put(this, DA, result, 2, brep)) return;

            DA.SetDataList(1, result.Bends.Select(b => b.Axis));
            // For example, three refolded bends give "3 chỗ gập".
            Message = result.Bends.Count + " chỗ gập";
        }

        public override Guid ComponentGuid { get { return new Guid("6F1D8B34-2E9A-4C57-B0D3-8A5C1E7F4B92"); } }
        public override GH_Exposure Exposure { get { return GH_Exposure.tertiary; } }
        protected override System.Drawing.Bitmap Icon { get { return Helpers.BitmapFromResource("Icons/SmFoldComponent"); } }
    }
}
