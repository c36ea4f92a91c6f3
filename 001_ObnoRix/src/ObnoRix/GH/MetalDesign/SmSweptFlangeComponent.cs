/*
 * Two Grasshopper components build sheet metal from curves: a flange swept along a planar path,
 * and a lofted bend between two open profiles on parallel planes. Each reads its curves and
 * numbers, returns early on a missing curve, and calls its engine with the document tolerance. The
 * engine hands back a result and, through an out parameter, a flat pattern. SmFeatureOutput.Put
 * writes the brep and the report (output 6), and only when it returns true are the flat pattern's
 * fields copied to outputs 1–5. Both are hidden, marked obsolete and name a replacement.
 */
using System;
using ObnoRix.Helps;
using ObnoRix.Utils.MetalDesign;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace ObnoRix.GH.MetalDesign
{
    /// <summary>Như Swept Flange của SolidWorks: quét profile HỞ (đoạn thẳng, góc tự bo bán kính trong R) dọc Path PHẲNG gồm đoạn thẳng
    /// và cung (góc nhọn của Path tự bo). Khối 3D chính xác. Hình trải tuyến tính như SolidWorks — chữ nhật, hoặc theo đường
    /// dẫn (Flatten along path) — kèm độ giãn/nén thật mà hình trải đòi hỏi (0 = trải chính xác).</summary>
    public class SmSweptFlangeComponent : LicensedGHComponent
    {
        public SmSweptFlangeComponent()
            : base("SM Swept Flange", "SMSwept",
                "Như Swept Flange của SolidWorks: quét profile HỞ (đoạn thẳng, góc tự bo bán kính trong R) dọc Path PHẲNG gồm đoạn thẳng\n" +
                "và cung (góc nhọn của Path tự bo). Khối 3D chính xác. Hình trải tuyến tính như SolidWorks — chữ nhật, hoặc theo đường\n" +
                "dẫn (Flatten along path) — kèm độ giãn/nén thật mà hình trải đòi hỏi (0 = trải chính xác).",
                "ObnoRix", "Legacy")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The profile must be open and lie in the plane normal to the path at its start. It is
            // passed unchanged to SweptFlange, which does the geometry work.
            pManager.AddCurveParameter("Profile", "P", "Profile HỞ (polyline) nằm trên mặt phẳng VUÔNG GÓC Path tại điểm đầu Path — là một mặt tấm.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Path", "Pa", "Đường dẫn PHẲNG: đoạn thẳng + cung tròn (curve tự do được xấp xỉ bằng cung). Góc nhọn giữa hai đoạn thẳng tự bo.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "T", "Bề dày tấm.", GH_ParamAccess.item, 2.0);
            pManager.AddNumberParameter("Radius", "R", "Bán kính TRONG ở góc profile và góc Path.", GH_ParamAccess.item, 2.0);
            // False keeps the material on the left of the profile direction; true moves it to the
            // right.
            pManager.AddBooleanParameter("Flip side", "F", "Vật liệu ở bên PHẢI hướng đi của profile (mặc định bên trái).", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Flatten along path", "Al", "True = hình trải bám theo đường dẫn (profile xoay nằm trong mặt phẳng Path); False = hình chữ nhật.", GH_ParamAccess.item, false);
            // The default 0.5 matches the local initial value of k in the solve.
            pManager.AddNumberParameter("K-factor", "K", "Lớp trung hoà cho chiều trải.", GH_ParamAccess.item, 0.5);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Khối tôn đã quét.", GH_ParamAccess.item);
            pManager.AddBrepParameter("Flat", "Fl", "Mặt trải (tuyến tính).", GH_ParamAccess.item);
            pManager.AddCurveParameter("Outline", "O", "Biên hình trải.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Bend lines", "BL", "Đường gập/cuốn trên hình trải.", GH_ParamAccess.list);
            pManager.AddTextParameter("Bend Info", "BI", "Từng đường gập/cuốn.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Strain", "S", "Độ giãn/nén lớn nhất (%) thớ trung hoà phải chịu nếu làm theo hình trải — 0 = chính xác.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "Tóm tắt.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Curve profile = null, path = null;
            // k starts at 0.5, the same as the registered default, and t and r start at 0; every
            // numeric input has a default, so these starting values are normally overwritten.
            double t = 0, r = 0, k = 0.5;
            bool flip = false, along = false;
            // Both curves are required. A missing one ends the solve silently, before any engine
            // call.
            if (!DA.GetData(0, ref profile) || profile == null) return;
            if (!DA.GetData(1, ref path) || path == null) return;
            DA.GetData(2, ref t);
            DA.GetData(3, ref r);
            DA.GetData(4, ref flip);
            DA.GetData(5, ref along);
            DA.GetData(6, ref k);

            // flat carries the flat pattern (surface, outline, bend lines, bend info, strain) that
            // is used only after Put succeeds.
            var res = SmSweepEngine.SweptFlange(profile, path, t, r, flip, along, k, SmGh.DocTolerance, out var flat);
            // Unlike the forming components, no source brep is passed to Put here.
            if (!SmFeatureOutput.Put(this, DA, res, 6)) return;

            DA.SetData(1, flat.Flat);
            DA.SetDataList(2, flat.Outline);
            DA.SetDataList(3, flat.BendLines);
            DA.SetDataList(4, flat.BendInfo);
            // MaxStrain is a ratio, so it is scaled to percent for the output; 0.012 becomes 1.2.
            DA.SetData(5, flat.MaxStrain * 100);
            // A strain at or below 1e-4 (0.01%) is labelled as an exact flat pattern. Above that,
            // 0.0123 is shown as "1.2% giãn".
            Message = flat.MaxStrain <= 1e-4 ? "trải chính xác" : ((flat.MaxStrain * 100).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + "% giãn");
        }

        /// <summary>
        /// This GUID identifies the component in saved definitions and must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3E7A1C95-2F4B-4D86-9A0E-5B8C1D7F2A49");
        // Legacy / Ẩn. Tham chiếu cũ vẫn tải; thay thế: Swept Flange
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        public override bool Obsolete => true;
        protected override string ReplacedBy => "Swept Flange";

        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/SmSweptFlangeComponent");
    }

    /// <summary>Như Lofted-Bend của SolidWorks: chuyển tiếp giữa hai profile HỞ trên hai mặt phẳng song song (vuông–tròn, tròn–tròn lệch…).
    /// Chia tam giác theo tiếp tuyến song song (phương pháp khai triển tam giác của xưởng) → trải CHÍNH XÁC từng mặt phẳng.
    /// Bent: nếp gập thật + góc cho máy chấn (cung chia theo Faceting). Formed: lăn/ép, chia mịn. Profile = đường TRUNG BÌNH.</summary>
    public class SmLoftedBendComponent : LicensedGHComponent
    {
        public SmLoftedBendComponent()
            : base("SM Lofted Bend", "SMLoft",
                "Như Lofted-Bend của SolidWorks: chuyển tiếp giữa hai profile HỞ trên hai mặt phẳng song song (vuông–tròn, tròn–tròn lệch…).\n" +
                "Chia tam giác theo tiếp tuyến song song (phương pháp khai triển tam giác của xưởng) → trải CHÍNH XÁC từng mặt phẳng.\n" +
                "Bent: nếp gập thật + góc cho máy chấn (cung chia theo Faceting). Formed: lăn/ép, chia mịn. Profile = đường TRUNG BÌNH.",
                "ObnoRix", "Legacy")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Profiles are the mid-thickness curves. Thickness is added evenly on both sides, as
            // the Thickness input describes.
            pManager.AddCurveParameter("Profile A", "A", "Profile hở thứ nhất (đường giữa bề dày), phẳng.", GH_ParamAccess.item);
            // The start-to-start pairing and any reversal of Profile B happen inside LoftedBend.
            pManager.AddCurveParameter("Profile B", "B", "Profile hở thứ hai trên mặt phẳng SONG SONG với A. Nối đầu–đầu (tự đảo chiều nếu cần).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "T", "Bề dày (đắp đều ±t/2 quanh profile).", GH_ParamAccess.item, 2.0);
            // The default 1 selects Bent, matching the local method value and the names at 311.
            pManager.AddIntegerParameter("Method", "Me", "0 = Formed (lăn/ép) · 1 = Bent (máy chấn, nếp gập thật).", GH_ParamAccess.item, 1);
            // Faceting applies only to Bent. Its default, 1 (Number of bends), with Facet value 4
            // requests four bends per transition.
            pManager.AddIntegerParameter("Faceting", "Fa", "Bent — cách chia cung: 0 Chord tolerance · 1 Number of bends (mỗi chuyển tiếp) · 2 Segment length · 3 Segment angle (độ).", GH_ParamAccess.item, 1);
            pManager.AddNumberParameter("Facet value", "FV", "Giá trị của Faceting (dung sai dây cung / số nếp / chiều dài đoạn / góc đoạn).", GH_ParamAccess.item, 4.0);
            // The name order must follow the integer values: Method is compared to 1, and Faceting
            // is cast to SmFaceting.
            SmGh.Named(pManager[3], "Formed", "Bent");
            SmGh.Named(pManager[4], "Chord tolerance", "Number of bends", "Segment length", "Segment angle");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Khối chuyển tiếp dày t.", GH_ParamAccess.item);
            pManager.AddBrepParameter("Flat", "Fl", "Mặt trải (mặt giữa).", GH_ParamAccess.item);
            pManager.AddCurveParameter("Outline", "O", "Biên hình trải.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Bend lines", "BL", "Nếp gập trên hình trải (Bent).", GH_ParamAccess.list);
            pManager.AddNumberParameter("Bend angles", "BA", "Góc gập từng nếp (độ): + LÊN, − XUỐNG (nhìn từ +Z hình trải).", GH_ParamAccess.list);
            pManager.AddBrepParameter("Mid surface", "M", "Mặt giữa 3D (các mặt phẳng tam giác/tứ giác) — mặt được khai triển.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "Tóm tắt, tự kiểm diện tích.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Curve pa = null, pb = null;
            double t = 0, fv = 0;
            // method and fac start at 1 to match the registered defaults.
            int method = 1, fac = 1;
            if (!DA.GetData(0, ref pa) || pa == null) return;
            if (!DA.GetData(1, ref pb) || pb == null) return;
            DA.GetData(2, ref t);
            DA.GetData(3, ref method);
            DA.GetData(4, ref fac);
            DA.GetData(5, ref fv);

            // Method is range-checked even though only the comparison with 1 is used below, so
            // values such as 2 are rejected instead of being treated as Formed.
            if (method is < 0 or > 1) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Method phải 0 (Formed) hoặc 1 (Bent)."); return; }
            // The range check keeps the SmFaceting cast within its four values.
            if (fac is < 0 or > 3) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Faceting phải 0..3."); return; }

            // Method becomes a bool here: true means Bent. fv is read according to the chosen
            // faceting.
            var res = SmLoftEngine.LoftedBend(pa, pb, t, method == 1, (SmFaceting)fac, fv, SmGh.DocTolerance, out var flat);
            // Report is output 6, the index passed to Put.
            if (!SmFeatureOutput.Put(this, DA, res, 6)) return;

            DA.SetData(1, flat.Flat);
            // Here Outline is a single curve set with SetData, while the swept flange outputs a
            // list.
            DA.SetData(2, flat.Outline);
            DA.SetDataList(3, flat.BendLines);
            DA.SetDataList(4, flat.BendAngles);
            DA.SetData(5, flat.MidSurface);
            // In Bent mode the label counts bend lines, for example "8 nếp gập"; Formed shows only
            // the method name.
            Message = method == 1 ? flat.BendLines.Count + " nếp gập" : "Formed";
        }

        /// <summary>
        /// The GUID ties saved definitions to this class and must stay as is.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8D2B6F17-4C9E-4A31-B5D0-7E1F3A9C6B28");
        // Legacy / Ẩn. Tham chiếu cũ vẫn tải; thay thế: Lofted Bend
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        /// <summary>
        /// With Obsolete set, ReplacedBy names "Lofted Bend" as the component to use instead.
        /// </summary>
        public override bool Obsolete => true;
        protected override string ReplacedBy => "Lofted Bend";

        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/SmLoftedBendComponent");
    }
}
