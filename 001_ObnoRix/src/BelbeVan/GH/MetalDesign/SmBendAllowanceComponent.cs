/*
 * Grasshopper component that computes bend allowance, bend deduction, outside setback and neutral
 * radius as numbers, without building geometry. It validates angle, thickness, radius and method,
 * replaces the input angle with 180 minus that value, and asks BendMath for either the K-factor or
 * the DIN 6935 result. The returned BendDeduction supplies the allowance, the deduction, the K
 * actually used and the leg datum. Outside setback and neutral radius are computed here, and every
 * value is also written into a multi-line text report.
 */
using System;
using System.Globalization;
using Grasshopper.Kernel;
using BelbeVan.Helps;
using ToolCore.SheetMetal;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>Bend allowance / deduction (SolidWorks) — tính bù gập, không dựng hình.</summary>
    public class SmBendAllowanceComponent : LicensedGHComponent
    {
        public SmBendAllowanceComponent()
            : base("SM Bend Allowance", "SMBA",
                "Tính bù gập: BA = α·(r + K·t), OSSB = (r + t)·tan(α/2), BD = 2·OSSB − BA; hoặc theo DIN 6935.\nGóc là góc GẬP (0 = phẳng). Cùng lõi BendMath với Sheet Metal Unfold, ITool, JaldaTec.",
                "ObnoRix", "SheetMetal")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Angle", "A", "Góc GẬP α (độ): 0 = phẳng, 90 = gập vuông.", GH_ParamAccess.item, 90.0);
            pManager.AddNumberParameter("Radius", "R", "Bán kính TRONG r (mm); 0 = góc sắc (không dùng được với DIN).", GH_ParamAccess.item, 3.0);
            pManager.AddNumberParameter("Thickness", "T", "Bề dày t (mm).", GH_ParamAccess.item, 2.0);
            // K is not range-checked in this component; only a value above 0.5 triggers a warning
            // after the calculation. With Method 1 this input is ignored and the K returned by
            // BendMath is used instead.
            pManager.AddNumberParameter("K-factor", "K", "K (lớp trung hoà ở r + K·t), dùng khi Method = 0. Vật lý: 0 < K ≤ 0,5.", GH_ParamAccess.item, 0.42);
            pManager.AddIntegerParameter("Method", "Me", "0 = K-factor · 1 = DIN 6935 (K suy từ r/t, cần r/t ≥ 0,1).", GH_ParamAccess.item, 0);
            // Labels the Method input just registered; it must stay right after it, with the
            // labels in 0, 1 order.
            SmGh.Named(pManager[pManager.ParamCount - 1], "K-factor", "DIN 6935");
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Bend Allowance", "BA", "Chiều dài cung lớp trung hoà (mm).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Bend Deduction", "BD", "Bù trừ (mm). Mốc: giao hai mặt ngoài (DIN nhọn α > 90° đổi mốc — xem Report).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Outside Setback", "OSSB", "(r + t)·tan(α/2) (mm).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Neutral Radius", "Rn", "Bán kính lớp trung hoà r + K·t (mm).", GH_ParamAccess.item);
            pManager.AddNumberParameter("K Used", "Ku", "K thực dùng (DIN: K = k/2).", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "Rep", "Công thức, số thay vào, mốc đo.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Each check below returns before any output is set, so invalid input leaves every output
        /// empty with a single error message.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            double angle = 0;
            double radius = 0;
            double t = 0;
            double k = 0;
            int method = 0;
            DA.GetData(0, ref angle);
            DA.GetData(1, ref radius);
            DA.GetData(2, ref t);
            DA.GetData(3, ref k);
            DA.GetData(4, ref method);

            // The negated range test makes NaN fail as well; both 0 and 180 are rejected.
            if (!(angle > 0.0 && angle < 180.0))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Angle (góc gập) phải trong (0°; 180°).");
                return;
            }
            // The negated comparison catches zero, negatives and NaN, while IsFinite catches
            // infinity.
            if (!(t > 0.0) || !double.IsFinite(t))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Thickness phải > 0.");
                return;
            }
            // Zero radius passes this check; any further limit from the chosen method comes back
            // through r.Known and r.Reason.
            if (!(radius >= 0.0) || !double.IsFinite(radius))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Radius phải ≥ 0.");
                return;
            }
            if (method != 0 && method != 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Method phải là 0 (K-factor) hoặc 1 (DIN 6935).");
                return;
            }

            // BendMath receives 180 − angle rather than the input itself: 90 stays 90, while an
            // input of 60 is passed as 120 and 150 as 30.
            double foldDeg = 180.0 - angle;
            // r holds the whole BendDeduction result, not a radius; the radius value lives in
            // radius.
            BendDeduction r = method == 0
                ? BendMath.FromKFactor(t, radius, foldDeg, k)
                : BendMath.Din6935(t, radius, foldDeg);

            // When BendMath cannot compute a result, the result carries its own explanation in
            // Reason, which is shown as the error.
            if (!r.Known)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, r.Reason);
                return;
            }
            // The 1e-9 margin stops K = 0.5, or a value rounded just above it, from warning. With
            // DIN, the K checked here is the one BendMath derived.
            if (r.NeutralFactorK > 0.5 + 1e-9)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "K > 0,5: lớp trung hoà vượt giữa tấm — phi vật lý với uốn, chỉ dùng nếu là số đo hiệu chỉnh.");

            // angle·π/360 is half the angle in radians; with the defaults 90°, r = 3 and t = 2
            // this gives (3 + 2)·tan 45° = 5.
            double osb = (radius + t) * Math.Tan(angle * Math.PI / 360.0);
            // Uses the K actually applied, so for DIN it reflects the derived value; the defaults
            // give 3 + 0.42·2 = 3.84.
            double neutralRadius = radius + r.NeutralFactorK * t;
            var ci = CultureInfo.CurrentCulture;
            // Only the DinAcute datum measures legs to a point (r + t) from the bend line; every
            // other datum is labelled as the intersection of the extended outer faces.
            string datumName = r.Datum == LegDatum.DinAcute
                ? "mốc DIN nhọn: cạnh đo tới điểm cách đường gập (r + t) — KHÔNG phải giao hai mặt ngoài"
                : "mốc giao hai mặt ngoài kéo dài";
            // The first report line names the method and, for DIN, shows the correction k next to
            // K = k/2; all numbers are formatted with the current culture.
            string report =
                (method == 0 ? "K-factor" : string.Format(ci, "DIN 6935: k = {0:0.####} → K = k/2", r.DinCorrectionK)) + "\n" +
                string.Format(ci, "BA = {0:0.##}° × π/180 × ({1:0.###} + {2:0.####} × {3:0.###}) = {4:0.######} mm\n",
                    angle, radius, r.NeutralFactorK, t, r.BendAllowanceMm) +
                string.Format(ci, "OSSB = ({0:0.###} + {1:0.###}) × tan({2:0.##}°/2) = {3:0.######} mm\n",
                    radius, t, angle, osb) +
                string.Format(ci, "BD = {0:0.######} mm ({1})\n", r.DeductionMm, datumName) +
                "Công thức là nền toán học; kích thước thật cần hiệu chỉnh theo máy/dao (01 Phụ lục D).";
            DA.SetData(0, r.BendAllowanceMm);
            DA.SetData(1, r.DeductionMm);
            DA.SetData(2, osb);
            DA.SetData(3, neutralRadius);
            DA.SetData(4, r.NeutralFactorK);
            DA.SetData(5, report);
            // Shows the allowance to at most three decimals, e.g. "BA 5.678".
            Message = "BA " + r.BendAllowanceMm.ToString("0.###", ci);
        }

        public override Guid ComponentGuid { get { return new Guid("5D2F8C19-3A7E-4B61-8E04-9C1A6F2B7D35"); } }
        public override GH_Exposure Exposure { get { return GH_Exposure.secondary; } }
        protected override System.Drawing.Bitmap Icon { get { return Helpers.BitmapFromResource("Icons/SmBendAllowanceComponent"); } }
    }
}
