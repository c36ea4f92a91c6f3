/*
 * Sweeps an open sheet profile along a planar path and produces the solid together with a linear
 * flat pattern, through one call to SmSweepEngine.SweptFlange. That call gets the curves,
 * thickness, inner radius, side flip, flatten mode and K-factor. The solid and the report come
 * back in an SmBuildResult, written by SmFeatureOutput.Put with the report at index 6. The flat
 * brep, outline, bend lines, bend info and maximum strain come back in an SmSweptFlat and fill
 * outputs 1 to 5 only when Put returns true. Strain is held as a fraction and turned into a
 * percentage for the output and the message.
 */
using System;
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>
    /// Swept Flange — profile HỞ (đoạn thẳng + góc tự bo) quét dọc Path phẳng (đoạn thẳng + cung).
    /// Khối 3D chính xác. Hình trải TUYẾN TÍNH (không bù trừ, không w(r)) — nén/giãn ở cung theo
    /// độ lệch giữa thớ trung hoà và đường tâm, xuất ra Strain. Flatten along path = trải bám Path.
    /// </summary>
    public class SmSweptFlangeComponent : LicensedGHComponent
    {
        /// <summary>
        /// Passes the display name, nickname, long description and the ObnoRix / SheetMetal tab
        /// placement to the licensed base class.
        /// </summary>
        public SmSweptFlangeComponent()
            : base("SM Swept Flange", "SMSwept",
                   "Như Swept Flange của SolidWorks: quét profile HỞ (đoạn thẳng, góc tự bo bán kính trong R) dọc Path PHẲNG gồm đoạn thẳng\n" +
                   "và cung (góc nhọn của Path tự bo). Khối 3D chính xác. Hình trải tuyến tính như SolidWorks — chữ nhật, hoặc theo đường\n" +
                   "dẫn (Flatten along path) — kèm độ giãn/nén thật mà hình trải đòi hỏi (0 = trải chính xác).",
                   "ObnoRix", "SheetMetal") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // This component does not check that the profile is open or that it sits on the plane
            // at the start of the path; the curve is forwarded as given.
            pManager.AddCurveParameter("Profile", "P", "Profile HỞ (polyline) nằm trên mặt phẳng VUÔNG GÓC Path tại điểm đầu Path — là một mặt tấm.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Path", "Pa", "Đường dẫn PHẲNG: đoạn thẳng + cung tròn (curve tự do được xấp xỉ bằng cung). Góc nhọn giữa hai đoạn thẳng tự bo.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "T", "Bề dày tấm.", GH_ParamAccess.item, 2.0);
            pManager.AddNumberParameter("Radius", "R", "Bán kính TRONG ở góc profile và góc Path.", GH_ParamAccess.item, 2.0);
            pManager.AddBooleanParameter("Flip side", "F", "Vật liệu ở bên PHẢI hướng đi của profile (mặc định bên trái).", GH_ParamAccess.item, false);
            // Switches the flat layout between a path-following shape and a rectangle. The value
            // is forwarded as a boolean.
            pManager.AddBooleanParameter("Flatten along path", "Al", "True = hình trải bám theo đường dẫn (profile xoay nằm trong mặt phẳng Path); False = hình chữ nhật.", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("K-factor", "K", "Lớp trung hoà cho chiều trải.", GH_ParamAccess.item, 0.5);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Khối tôn đã quét.", GH_ParamAccess.item);
            pManager.AddBrepParameter("Flat", "Fl", "Mặt trải (tuyến tính).", GH_ParamAccess.item);
            pManager.AddCurveParameter("Outline", "O", "Biên hình trải.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Bend lines", "BL", "Đường gập/cuốn trên hình trải.", GH_ParamAccess.list);
            pManager.AddTextParameter("Bend Info", "BI", "Từng đường gập/cuốn.", GH_ParamAccess.list);
            // The engine's MaxStrain is multiplied by 100 before it is written here, so a value of
            // 0.012 appears as 1.2.
            pManager.AddNumberParameter("Strain", "S", "Độ giãn/nén lớn nhất (%) thớ trung hoà phải chịu nếu làm theo hình trải — 0 = chính xác.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "Tóm tắt.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Curve profile = null, path = null;
            double thickness = 0;
            double radius = 0;
            // Starts at the K-factor input default of 0.5, so a failed read leaves the same value
            // as an unconnected input.
            double kf = 0.5;
            bool flip = false, flatten = false;
            // Profile and path are both required. A missing one ends the solve with no message.
            if (!DA.GetData(0, ref profile) || profile == null) return;
            if (!DA.GetData(1, ref path) || path == null) return;
            // Thickness, radius and K-factor are not range-checked here; the engine receives them
            // as read.
            DA.GetData(2, ref thickness);
            DA.GetData(3, ref radius);
            DA.GetData(4, ref flip);
            DA.GetData(5, ref flatten);
            DA.GetData(6, ref kf);

            SmBuildResult r = SmSweepEngine.SweptFlange(profile, path, thickness, radius, flip, flatten, kf,
                SmGh.DocTolerance, out SmSweptFlat flat);
            // Report index 6 goes to Put, with no brep argument. On false, none of the flat
            // outputs are written.
            if (!SmFeatureOutput.Put(this, DA, r, 6)) return;
            DA.SetData(1, flat.Flat);
            DA.SetDataList(2, flat.Outline);
            DA.SetDataList(3, flat.BendLines);
            DA.SetDataList(4, flat.BendInfo);
            DA.SetData(5, flat.MaxStrain * 100.0);
            // Strain up to 1e-4, which is 0.01 percent, counts as an exact flat. Above that, the
            // percentage is shown with at most one decimal in the current culture, so 0.012 shows
            // as "1.2% giãn", or with a comma as the separator in cultures that use one.
            Message = flat.MaxStrain <= 1e-4 ? "trải chính xác" : (flat.MaxStrain * 100.0).ToString("0.#",
                System.Globalization.CultureInfo.CurrentCulture) + "% giãn";
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3E7A1C95-2F4B-4D86-9A0E-5B8C1D7F2A49");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmSweptFlangeComponent");
    }
}
