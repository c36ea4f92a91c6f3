/*
 * Fills corner gaps of a folded sheet with welds and reports the weld lines and their total
 * length. It reads the brep, one point per corner, the largest gap to treat as weldable and an
 * optional fillet radius. It drops invalid points and calls SmFormEngine.WeldCorner, which returns
 * the built geometry plus weld curves and total length through out parameters. SmFeatureOutput.Put
 * writes the brep and the report at index 3, also receiving the input brep. The weld lines and
 * length are written only when Put returns true.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>
    /// Welded Corner — như Welded Corner của SolidWorks: lấp khe góc (Closed Corner, góc vát
    /// Miter, khe Rip) bằng mối hàn đặc, tuỳ chọn bo góc ngoài. Ra đường hàn và tổng chiều dài
    /// (cho ký hiệu hàn / định mức). Không trải — phôi dùng khối trước khi hàn.
    /// </summary>
    public class SmWeldedCornerComponent : LicensedGHComponent
    {
        /// <summary>
        /// Passes the display name, nickname, long description and the ObnoRix / SheetMetal tab
        /// placement to the licensed base class.
        /// </summary>
        public SmWeldedCornerComponent()
            : base("SM Welded Corner", "SMWeld",
                   "Như Welded Corner của SolidWorks: lấp khe góc (Closed Corner, góc vát Miter, khe Rip) bằng mối hàn đặc, tuỳ chọn bo góc\n" +
                   "ngoài. Ra đường hàn và tổng chiều dài (cho ký hiệu hàn / định mức). Không trải — phôi dùng khối trước khi hàn.",
                   "ObnoRix", "SheetMetal") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tôn đã khép góc (còn khe).", GH_ParamAccess.item);
            pManager.AddPointParameter("Corners", "C", "Điểm gần khe cần hàn (một điểm mỗi góc).", GH_ParamAccess.list);
            // Zero is forwarded to the engine unchanged.
            pManager.AddNumberParameter("Max gap", "MG", "Khe lớn nhất coi là khe hàn (0 = 2t).", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Fillet radius", "FR", "Bo cạnh góc ngoài dọc mối hàn (0 = không bo).", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tôn đã hàn góc.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Weld lines", "WL", "Đường hàn (giữa khe).", GH_ParamAccess.list);
            pManager.AddNumberParameter("Length", "L", "Tổng chiều dài hàn.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "Tóm tắt.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep b = null;
            var corners = new List<Point3d>();
            double maxGap = 0, fillet = 0;
            if (!DA.GetData(0, ref b) || b == null) return;
            // A warning stops the solve only when reading the corner list itself fails. A list
            // that reads successfully goes on to filtering.
            if (!DA.GetDataList(1, corners)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa chỉ góc cần hàn."); return; }
            DA.GetData(2, ref maxGap);
            DA.GetData(3, ref fillet);

            // Invalid points are removed before the call, so the engine sees only usable corner
            // points; for example, four points with one Unset reach it as three.
            SmBuildResult r = SmFormEngine.WeldCorner(b, corners.Where(p => p.IsValid).ToList(), maxGap, fillet,
                SmGh.DocTolerance, out List<Curve> lines, out double length);
            // Report index 3 and the original brep go to Put. When Put returns false, the weld
            // lines and length stay unset.
            if (!SmFeatureOutput.Put(this, DA, r, 3, b)) return;
            DA.SetDataList(1, lines);
            DA.SetData(2, length);
            // Shows the total weld length with at most one decimal in the current culture; for
            // example, 152.34 shows as "152.3 hàn".
            Message = length.ToString("0.#", CultureInfo.CurrentCulture) + " hàn";
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("E2C8A4B6-1D7F-4E39-A5C0-9B3D6F1E2A84");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmWeldedCornerComponent");
    }
}
