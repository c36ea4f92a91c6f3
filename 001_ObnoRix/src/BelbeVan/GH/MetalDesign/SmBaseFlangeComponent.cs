/*
 * Grasshopper component that turns a 2D sketch into a closed sheet-metal solid. An open profile
 * becomes a bent plate extruded by Depth, with a bend of inner Radius at each corner; a closed
 * profile plus optional holes becomes a flat tab of the given Thickness. Inputs are read by
 * position, and the plane is passed on only when it is supplied and valid.
 * SmFlangeEngine.BaseFlange builds the geometry, and its result fills the report, error, warnings,
 * solid, bend axes and per-bend labels written to the four outputs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>Base Flange / Tab (SolidWorks) — tấm gập từ profile 2D / tấm phẳng dày.</summary>
    public class SmBaseFlangeComponent : LicensedGHComponent
    {
        public SmBaseFlangeComponent()
            : base("SM Base Flange", "SMBase",
                "Như Base Flange/Tab của SolidWorks. Profile HỞ (polyline) → tấm tôn gập: đường phác là một mặt tấm, mỗi góc\nthành chỗ gập bán kính trong Radius, đùn theo Depth. Profile KÍN (+ Holes) → tấm phẳng (Tab) dày Thickness.\nRa Brep đặc kín — nối thẳng vào SM Edge Flange hoặc Sheet Metal Unfold.",
                "ObnoRix", "SheetMetal") { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Profile", "Pr", "Đường phác: polyline HỞ (tôn gập) hoặc curve KÍN phẳng (tấm Tab).", GH_ParamAccess.item);
            pManager.AddCurveParameter("Holes", "H", "Lỗ cho Tab (curve kín cùng mặt phẳng). Bỏ qua với profile hở.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Thickness", "T", "Bề dày t (đơn vị tài liệu).", GH_ParamAccess.item, 2.0);
            pManager.AddNumberParameter("Radius", "R", "Bán kính TRONG r ở mọi chỗ gập (đơn vị tài liệu); 0 = góc sắc.", GH_ParamAccess.item, 2.0);
            pManager.AddNumberParameter("Depth", "D", "Chiều đùn của tôn gập (bề rộng tấm), đơn vị tài liệu.", GH_ParamAccess.item, 100.0);
            pManager.AddBooleanParameter("Flip side", "Fs", "Đổi phía vật liệu so với đường phác (mặc định: bên TRÁI hướng đi, nhìn từ pháp tuyến mặt phẳng phác).", GH_ParamAccess.item, false);
            pManager.AddIntegerParameter("Direction", "Dir", "Hướng đùn: 0 = theo pháp tuyến mặt phẳng phác · 1 = ngược lại · 2 = đối xứng hai phía.", GH_ParamAccess.item, 0);
            // Attaches the three option labels to the Direction input. ParamCount - 1 addresses
            // the parameter registered just before, so this call must stay directly after the
            // Direction AddIntegerParameter, and the labels follow its 0, 1, 2 order.
            SmGh.Named(pManager[pManager.ParamCount - 1], "Theo pháp tuyến", "Ngược lại", "Đối xứng");
            pManager.AddPlaneParameter("Plane", "Pl", "Mặt phẳng phác — chỉ cần khi profile là MỘT đoạn thẳng (không tự suy ra được).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Start offset", "SO", "(SolidWorks 2026 \"From: Offset\") Khối bắt đầu cách mặt phẳng phác một khoảng theo hướng đùn; 0 = ngay mặt phác.", GH_ParamAccess.item, 0.0);
            // Apart from Profile, these are the only inputs without a default value. The solve
            // reads every input by these same indices, so reordering the registrations means
            // updating both places.
            pManager[1].Optional = true;
            pManager[7].Optional = true;
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Khối tôn đặc kín.", GH_ParamAccess.item);
            pManager.AddLineParameter("Bend Axes", "Ax", "Trục các chỗ gập (tâm cung trong).", GH_ParamAccess.list);
            pManager.AddTextParameter("Bend Info", "BI", "Từng chỗ gập: góc, bán kính trong.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Tóm tắt dựng hình.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Reads the nine inputs and hands them to the engine. Report is written first so it is
        /// visible even when the build fails; the solid, axes and labels are set only on success.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Curve profile = null;
            var holeCurves = new List<Curve>();
            double t = 0, r = 0, depth = 0;
            bool flipSide = false;
            int dirMode = 0;
            var plane = Plane.Unset;
            // Without a profile nothing is computed and no message is added, so the component
            // stays empty.
            if (!DA.GetData(0, ref profile) || profile == null) return;
            DA.GetDataList(1, holeCurves);
            DA.GetData(2, ref t);
            DA.GetData(3, ref r);
            DA.GetData(4, ref depth);
            DA.GetData(5, ref flipSide);
            DA.GetData(6, ref dirMode);
            // A missing plane and an invalid plane both count as unset, and null is then passed so
            // the engine works out the plane from the profile itself.
            var planeSet = DA.GetData(7, ref plane) && plane.IsValid;
            double startOffset = 0;
            DA.GetData(8, ref startOffset);

            // The nullable plane is the only way the engine learns whether the user supplied one;
            // tolerance comes from the document through SmGh.DocTolerance.
            var result = SmFlangeEngine.BaseFlange(profile, holeCurves,
                planeSet ? (Plane?)plane : null,
                t, r, depth, flipSide, dirMode, startOffset, SmGh.DocTolerance);

            DA.SetData(3, result.Report);
            if (!result.Ok)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error);
                return;
            }
            // Warnings are raised only after the error check, so a failed build shows just its
            // error.
            foreach (var w in result.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);

            // Bend labels use the current culture, so decimal separators in them follow the user's
            // settings.
            var ci = CultureInfo.CurrentCulture;
            DA.SetData(0, result.Solid);
            DA.SetDataList(1, result.Bends.Select(b => b.Axis));
            // Each label also receives its zero-based position i, so the list lines up one-to-one
            // with the Bend Axes output.
            DA.SetDataList(2, result.Bends.Select((b, i) => b.Label(ci, i)));
            // Closed profiles always show "Tab"; open ones show the bend count, e.g. three entries
            // in result.Bends give "3 gập".
            Message = profile.IsClosed ? "Tab" : result.Bends.Count + " gập";
        }

        /// <summary>
        /// The GUID identifies the component in saved definitions, so changing it breaks existing
        /// files that use it.
        /// </summary>
        public override Guid ComponentGuid { get { return new Guid("B6F1A2C3-8D4E-4F5A-9B0C-1D2E3F4A5B67"); } }
        public override GH_Exposure Exposure { get { return GH_Exposure.primary; } }
        protected override System.Drawing.Bitmap Icon { get { return Helpers.BitmapFromResource("Icons/SmBaseFlangeComponent"); } }
    }
}
