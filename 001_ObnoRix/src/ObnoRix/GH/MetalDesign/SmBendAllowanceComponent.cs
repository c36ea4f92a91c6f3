/*
 * Computes bend allowance, outside setback, bend deduction, neutral radius and the K actually used
 * for a single bend, without any geometry. Inputs are checked first. The bend angle is then turned
 * into the interior angle that BendMath takes, and BendMath returns the allowance and K, using
 * either a given K-factor or DIN 6935. The setback and the deduction are recomputed here, so the
 * deduction output is always measured from the intersection of the extended outer faces. A
 * multi-line report shows each formula with the numbers substituted.
 */
#nullable disable
using System;
using System.Globalization;
using ObnoRix.Helps;
using Grasshopper.Kernel;
using ToolCore.SheetMetal;

namespace ObnoRix.GH.MetalDesign;

/// <summary>Calculator thuần: bù gập theo góc + bán kính + bề dày. Không cần vật thể (mốc gốc: giao diện ngoài,
/// xem nhãn Report). Cùng lõi BendMath với Sheet Metal Unfold / ITool.</summary>
public class SmBendAllowanceComponent : LicensedGHComponent
{
    public SmBendAllowanceComponent() : base("SM Bend Allowance", "SMBA",
        "Tính bù gập: BA = α·(r + K·t), OSSB = (r + t)·tan(α/2), BD = 2·OSSB − BA; hoặc theo DIN 6935.\nGóc là góc GẬP (0 = phẳng). Cùng lõi BendMath với Sheet Metal Unfold, ITool, JaldaTec.",
        "ObnoRix", "Legacy")
    { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddNumberParameter("Angle", "A", "Góc GẬP α (độ): 0 = phẳng, 90 = gập vuông.", GH_ParamAccess.item, 90.0);
        pManager.AddNumberParameter("Radius", "R", "Bán kính TRONG r (mm); 0 = góc sắc (không dùng được với DIN).", GH_ParamAccess.item, 3.0);
        pManager.AddNumberParameter("Thickness", "T", "Bề dày t (mm).", GH_ParamAccess.item, 2.0);
        // K is always read, but only the K-factor method passes it on; with DIN 6935 this input is
        // ignored.
        pManager.AddNumberParameter("K-factor", "K", "K (lớp trung hoà ở r + K·t), dùng khi Method = 0. Vật lý: 0 < K ≤ 0,5.", GH_ParamAccess.item, 0.42);
        pManager.AddIntegerParameter("Method", "Me", "0 = K-factor · 1 = DIN 6935 (K suy từ r/t, cần r/t ≥ 0,1).", GH_ParamAccess.item, 0);
        SmGh.Named(pManager[pManager.ParamCount - 1], new[] { "K-factor", "DIN 6935" });
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddNumberParameter("Bend Allowance", "BA", "Chiều dài cung lớp trung hoà (mm).", GH_ParamAccess.item);
        pManager.AddNumberParameter("Bend Deduction", "BD", "Bù trừ theo mốc giao hai mặt ngoài (mm): L = Σ cạnh ngoài − Σ BD. Cùng mốc với SM Bend Rule và Sheet Metal Unfold.", GH_ParamAccess.item);
        pManager.AddNumberParameter("Outside Setback", "OSSB", "(r + t)·tan(α/2) (mm).", GH_ParamAccess.item);
        pManager.AddNumberParameter("Neutral Radius", "Rn", "Bán kính lớp trung hoà r + K·t (mm).", GH_ParamAccess.item);
        pManager.AddNumberParameter("K Used", "Ku", "K thực dùng (DIN: K = k/2).", GH_ParamAccess.item);
        pManager.AddTextParameter("Report", "Rep", "Công thức, số thay vào, mốc đo.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        double angle = 0, radius = 0, t = 0, k = 0;
        int method = 0;
        DA.GetData(0, ref angle);
        DA.GetData(1, ref radius);
        DA.GetData(2, ref t);
        DA.GetData(3, ref k);
        DA.GetData(4, ref method);
        // The negated form also rejects NaN, because every comparison with NaN is false. Both 0
        // and 180 are rejected.
        if (!(angle > 0 && angle < 180))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Angle (góc gập) phải trong (0°; 180°).");
            return;
        }
        // Uses the same negated test, so NaN fails here, and IsFinite also rejects infinity.
        if (!(t > 0) || !double.IsFinite(t))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Thickness phải > 0.");
            return;
        }
        // A radius of 0 passes this check, but the DIN method can still refuse it through
        // calc.Known.
        if (!(radius >= 0) || !double.IsFinite(radius))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Radius phải ≥ 0.");
            return;
        }
        if (method != 0 && method != 1)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Method phải là 0 (K-factor) hoặc 1 (DIN 6935).");
            return;
        }

        // BendMath takes the angle between the legs, not the bend angle. A 90° bend stays 90°, and
        // a 30° bend becomes 150°.
        double interiorAngle = 180.0 - angle;
        BendDeduction calc = method == 0
            ? BendMath.FromKFactor(t, radius, interiorAngle, k)
            : BendMath.Din6935(t, radius, interiorAngle);
        // When BendMath cannot compute a result, its Reason becomes the error and no output is
        // set.
        if (!calc.Known)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, calc.Reason);
            return;
        }
        // The tiny margin above 0.5 keeps a K of exactly 0.5, plus floating-point noise, from
        // triggering the warning.
        if (calc.NeutralFactorK > 0.500000001) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
            "K > 0,5: lớp trung hoà vượt giữa tấm — phi vật lý với uốn, chỉ dùng nếu là số đo hiệu chỉnh.");

        // angle·π/360 is half the bend angle in radians. With r = 3, t = 2 and α = 90°, OSSB = 5 ×
        // tan 45° = 5.
        double setback = (radius + t) * Math.Tan(angle * Math.PI / 360.0);
        // With r = 3, K = 0.42 and t = 2, the neutral radius is 3 + 0.84 = 3.84.
        double neutral = radius + calc.NeutralFactorK * t;
        double ba = calc.BendAllowanceMm;
        var ci = CultureInfo.CurrentCulture;
        // Continuing the example, BA = π/2 × 3.84 ≈ 6.032, so BD = 2 × 5 − 6.032 ≈ 3.968. This
        // value, not calc.DeductionMm, goes to the deduction output.
        double bd2 = 2.0 * setback - ba;
        // For the DIN acute datum, the report also quotes calc.DeductionMm measured to points r +
        // t from the bend line, but output 1 still carries bd2.
        string datum = calc.Datum == LegDatum.DinAcute
            ? $"mốc giao hai mặt ngoài; theo mốc DIN nhọn (cạnh đo tới điểm cách đường gập r + t) thì BD = {calc.DeductionMm:0.######} mm"
            : "mốc giao hai mặt ngoài kéo dài";
        // The interpolated numbers are formatted with the current culture, the same culture the
        // message uses.
        string report = ""
            + (method == 0 ? "K-factor" : $"DIN 6935: k = {calc.DinCorrectionK:0.####} → K = k/2") + "\n"
            + $"BA = {angle:0.##}° × π/180 × ({radius:0.###} + {calc.NeutralFactorK:0.####} × {t:0.###}) = {calc.BendAllowanceMm:0.######} mm\n"
            + $"OSSB = ({radius:0.###} + {t:0.###}) × tan({angle:0.##}°/2) = {setback:0.######} mm\n"
            + $"BD = 2 × OSSB − BA = {bd2:0.######} mm ({datum})\n"
            + "Công thức là nền toán học; kích thước thật cần hiệu chỉnh theo máy/dao (01 Phụ lục D).";

        DA.SetData(0, ba);
        DA.SetData(1, bd2);
        DA.SetData(2, setback);
        DA.SetData(3, neutral);
        DA.SetData(4, calc.NeutralFactorK);
        DA.SetData(5, report);
        // The component message shows BA rounded to three decimals in the current culture.
        Message = $"BA {ba.ToString("0.###", ci)}";
    }

    public override Guid ComponentGuid => new("5d2f8c19-3a7e-4b61-8e04-9c1a6f2b7d35");
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    public override bool Obsolete => true;
    protected override string ReplacedBy => "Sheet Settings + Deconstruct";
    protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/SmBendAllowanceComponent");
}
