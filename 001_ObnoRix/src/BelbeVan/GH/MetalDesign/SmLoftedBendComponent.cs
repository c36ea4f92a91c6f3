/*
 * Builds a thick transition between two open profiles, together with its flat pattern, through one
 * call to SmLoftEngine.LoftedBend. That call receives both curves, the thickness, the method as a
 * bent/formed flag, the faceting mode and its value. The solid and the report come back in an
 * SmBuildResult, which SmFeatureOutput.Put writes with the report at index 6. The flat pattern
 * data comes back in an SmLoftFlat, which fills outputs 1 to 5 only when Put returns true. Put is
 * called here without a brep argument.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>
    /// Lofted-Bend — chuyển tiếp giữa hai profile HỞ trên hai mặt phẳng song song (vuông–tròn, tròn–tròn lệch…).
    /// Chia tam giác theo tiếp tuyến song song (phương pháp khai triển tam giác của xưởng) → trải CHÍNH XÁC
    /// từng mặt phẳng. Bent = nếp gập thật + góc cho máy chấn; Formed = lăn/ép, chia mịn.
    /// Profile nhập = đường TRUNG BÌNH (mid-line) như SolidWorks.
    /// </summary>
    public class SmLoftedBendComponent : LicensedGHComponent
    {
        /// <summary>
        /// Passes the display name, nickname, long description and the ObnoRix / SheetMetal tab
        /// placement to the licensed base class.
        /// </summary>
        public SmLoftedBendComponent()
            : base("SM Lofted Bend", "SMLoft",
                   "Như Lofted-Bend của SolidWorks: chuyển tiếp giữa hai profile HỞ trên hai mặt phẳng song song (vuông–tròn, tròn–tròn lệch…).\n" +
                   "Chia tam giác theo tiếp tuyến song song (phương pháp khai triển tam giác của xưởng) → trải CHÍNH XÁC từng mặt phẳng.\n" +
                   "Bent: nếp gập thật + góc cho máy chấn (cung chia theo Faceting). Formed: lăn/ép, chia mịn. Profile = đường TRUNG BÌNH.",
                   "ObnoRix", "SheetMetal") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Profile A", "A", "Profile hở thứ nhất (đường giữa bề dày), phẳng.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Profile B", "B", "Profile hở thứ hai trên mặt phẳng SONG SONG với A. Nối đầu–đầu (tự đảo chiều nếu cần).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "T", "Bề dày (đắp đều ±t/2 quanh profile).", GH_ParamAccess.item, 2.0);
            // Only 0 and 1 are accepted. The solve passes the boolean method == 1, so 1 selects
            // Bent.
            pManager.AddIntegerParameter("Method", "Me", "0 = Formed (lăn/ép) · 1 = Bent (máy chấn, nếp gập thật).", GH_ParamAccess.item, 1);
            // The integer is cast to SmFaceting by numeric value, so the 0 to 3 numbering must
            // match that enum. It is forwarded for both methods.
            pManager.AddIntegerParameter("Faceting", "Fa", "Bent — cách chia cung: 0 Chord tolerance · 1 Number of bends (mỗi chuyển tiếp) · 2 Segment length · 3 Segment angle (độ).", GH_ParamAccess.item, 1);
            // One number whose unit depends on Faceting; for example, Faceting 1 with the default
            // 4.0 asks for four bends per transition.
            pManager.AddNumberParameter("Facet value", "FV", "Giá trị của Faceting (dung sai dây cung / số nếp / chiều dài đoạn / góc đoạn).", GH_ParamAccess.item, 4.0);
            // Labels both integer inputs with names in the same order as their accepted numeric
            // values.
            SmGh.Named(pManager[3], "Formed", "Bent");
            SmGh.Named(pManager[4], "Chord tolerance", "Number of bends", "Segment length", "Segment angle");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Khối chuyển tiếp dày t.", GH_ParamAccess.item);
            pManager.AddBrepParameter("Flat", "Fl", "Mặt trải (mặt giữa).", GH_ParamAccess.item);
            pManager.AddCurveParameter("Outline", "O", "Biên hình trải.", GH_ParamAccess.item);
            // Only filled with bend lines by the engine in Bent mode; the Message line relies on
            // its count for that mode.
            pManager.AddCurveParameter("Bend lines", "BL", "Nếp gập trên hình trải (Bent).", GH_ParamAccess.list);
            pManager.AddNumberParameter("Bend angles", "BA", "Góc gập từng nếp (độ): + LÊN, − XUỐNG (nhìn từ +Z hình trải).", GH_ParamAccess.list);
            pManager.AddBrepParameter("Mid surface", "M", "Mặt giữa 3D (các mặt phẳng tam giác/tứ giác) — mặt được khai triển.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "Tóm tắt, tự kiểm diện tích.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Curve a = null, b = null;
            // facetValue, method and faceting start at their input defaults, so a failed read
            // behaves the same as an untouched input.
            double thickness = 0, facetValue = 4;
            int method = 1, faceting = 1;
            // Both profiles are required. A missing one ends the solve with no message.
            if (!DA.GetData(0, ref a) || a == null) return;
            if (!DA.GetData(1, ref b) || b == null) return;
            // Thickness is not range-checked here; it is forwarded to the engine as read.
            DA.GetData(2, ref thickness);
            DA.GetData(3, ref method);
            DA.GetData(4, ref faceting);
            DA.GetData(5, ref facetValue);
            // Both enum-like inputs are range-checked before any geometry work, so an invalid cast
            // never reaches the engine.
            if (method < 0 || method > 1) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Method phải 0 (Formed) hoặc 1 (Bent)."); return; }
            if (faceting < 0 || faceting > 3) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Faceting phải 0..3."); return; }

            SmBuildResult r = SmLoftEngine.LoftedBend(a, b, thickness, method == 1, (SmFaceting)faceting, facetValue,
                SmGh.DocTolerance, out SmLoftFlat flat);
            // Report index 6 goes to Put. When Put returns false, the flat pattern outputs stay
            // unset.
            if (!SmFeatureOutput.Put(this, DA, r, 6)) return;
            DA.SetData(1, flat.Flat);
            DA.SetData(2, flat.Outline);
            DA.SetDataList(3, flat.BendLines);
            DA.SetDataList(4, flat.BendAngles);
            DA.SetData(5, flat.MidSurface);
            // In Bent mode, Message shows the number of bend lines, for example "12 nếp gập" for
            // twelve lines. In Formed mode it shows only the method name.
            Message = method == 1 ? flat.BendLines.Count + " nếp gập" : "Formed";
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8D2B6F17-4C9E-4A31-B5D0-7E1F3A9C6B28");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmLoftedBendComponent");
    }
}
