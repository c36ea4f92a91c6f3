/*
 * Looks up one bend-compensation rule from a workshop profile for a material, thickness, inside
 * radius, bend angle and V opening. It outputs the rule's K, bend allowance and bend deduction,
 * plus its ID, method, provenance and an explanation. Inputs are checked first. Then SmGh.Profile
 * loads the profile, SmGh.Material resolves the material against it, and SmProfiles.ResolveBend
 * picks the rule. The bend deduction is computed here from the returned bend allowance, not read
 * from the rule. Warnings for a K above 0.5 or for a sample-profile rule do not stop the outputs.
 */
using System;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign;

/// <summary>
/// Luật bù gập tra đúng một bản renvabex trong hồ sơ xưởng (cùng bộ tra với
/// Sheet Metal Unfold). Xuất: K, BA, BD và,
/// quan trọng, lý do luật được chọn — để hồ sơ xưởng khác đi thì giải
/// thích được vì sao khác.
/// </summary>
public class SmBendRuleComponent : LicensedGHComponent
{
    public SmBendRuleComponent()
        : base("SM Bend Rule", "SMRule",
               "Luật bù gập hồ sơ xưởng chọn cho vật liệu + bề dày + bán kính + góc (+ khẩu độ cối): K, BA, BD,\n" +
               "luật nào, nguồn nào, và luật nào bị bỏ qua vì sao. Cùng bộ tra với Sheet Metal Unfold (Rule = 3).",
               "ObnoRix", "SheetMetal")
    { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("Material", "M", "SM Material, hoặc mã/tên vật liệu (chữ) tra trong hồ sơ.", GH_ParamAccess.item);
        pManager.AddNumberParameter("Thickness", "T", "Bề dày t (mm).", GH_ParamAccess.item, 2.0);
        pManager.AddNumberParameter("Radius", "R", "Bán kính TRONG r (mm); 0 = góc sắc.", GH_ParamAccess.item, 2.0);
        pManager.AddNumberParameter("Angle", "A", "Góc GẬP α (độ): 0 = phẳng, 90 = gập vuông. Không phải góc mở.", GH_ParamAccess.item, 90.0);
        pManager.AddNumberParameter("V opening", "V", "Khẩu độ cối V (mm) cho luật công thức cần V; 0 = chưa chọn dao.", GH_ParamAccess.item, 0.0);
        pManager.AddTextParameter("Profile", "Prof", "Đường dẫn hồ sơ xưởng JSON (ToolCore schema 1.2, dùng chung với ITool/JaldaTec). Trống = tìm mặc định: biến ITOOL_SHEET_METAL_PROFILE → %LocalAppData%\\ITool\\sheetmetal → cạnh Rhino; không có file nào thì dùng bộ MẪU chưa kiểm (có cảnh báo).", GH_ParamAccess.item);
        // Only the profile path may be left unconnected; an empty string then reaches SmGh.Profile
        // unchanged.
        pManager[5].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddNumberParameter("K-factor", "K", "K suy ra từ luật (lớp trung hoà ở r + K·t).", GH_ParamAccess.item);
        pManager.AddNumberParameter("Bend Allowance", "BA", "Chiều dài cung lớp trung hoà (mm).", GH_ParamAccess.item);
        pManager.AddNumberParameter("Bend Deduction", "BD", "Bù trừ theo mốc giao hai mặt ngoài (mm): L = Σ cạnh ngoài − Σ BD.", GH_ParamAccess.item);
        pManager.AddTextParameter("Rule ID", "ID", "Mã luật trong hồ sơ.", GH_ParamAccess.item);
        pManager.AddTextParameter("Method", "Me", "Din6935 · KFactor · Table · Formula.", GH_ParamAccess.item);
        pManager.AddTextParameter("Provenance", "Pv", "Nguồn gốc: hồ sơ xưởng / công thức chuẩn / hồ sơ MẪU.", GH_ParamAccess.item);
        pManager.AddTextParameter("Explain", "E", "Luật đã dùng và các luật bị bỏ qua kèm lý do.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        IGH_Goo? material = null;
        var thickness = 0.0;
        var radius = 0.0;
        var angle = 0.0;
        var vee = 0.0;
        var profilePath = "";
        DA.GetData(0, ref material);
        DA.GetData(1, ref thickness);
        DA.GetData(2, ref radius);
        DA.GetData(3, ref angle);
        DA.GetData(4, ref vee);
        DA.GetData(5, ref profilePath);

        // The negated comparison also rejects NaN, because NaN > 0 is false; zero, negative and
        // infinite thicknesses are rejected as well.
        if (!(thickness > 0) || !double.IsFinite(thickness))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Thickness phải > 0 (mm).");
            return;
        }
        if (!(radius >= 0) || !double.IsFinite(radius))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Radius phải ≥ 0 (mm).");
            return;
        }
        // No IsFinite call is needed here: the open range already fails for NaN and infinities,
        // and 0° and 180° are themselves excluded.
        if (!(angle > 0 && angle < 180))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Angle (góc gập) phải trong (0°; 180°).");
            return;
        }
        if (!(vee >= 0) || !double.IsFinite(vee))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "V opening phải ≥ 0.");
            return;
        }

        var profile = SmGh.Profile(this, profilePath);
        // A null profile ends the solve with no outputs set.
        if (profile is null) return;
        var resolvedMaterial = SmGh.Material(material, profile, out var unresolvedMaterial);
        if (resolvedMaterial is null)
        {
            // A non-empty unresolved name means text was given but not found in the profile; an
            // empty one means nothing usable was connected.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                unresolvedMaterial.Length > 0
                    ? $"Vật liệu '{unresolvedMaterial}' không có trong {profile.Describe()}."
                    : "Chưa nối Material.");
            return;
        }

        var bend = SmProfiles.ResolveBend(profile, resolvedMaterial.Id, thickness, radius, angle, vee);
        // Explain is written before the Known check, so the reason a lookup failed still reaches
        // the E output when the solve stops with SM-BEND-003.
        DA.SetData(6, bend.Explain);
        if (!bend.Known)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"SM-BEND-003: {bend.Explain}");
            return;
        }
        // The 1E-9 margin keeps a K of exactly 0.5 that carries floating-point noise from
        // triggering the warning.
        if (bend.Deduction.NeutralFactorK > 0.5 + 1E-9)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                "SM-BEND-007: K > 0,5 — chỉ hợp lệ nếu là số hiệu chỉnh đo được.");
        if (bend.Provenance == SmProvenance.SampleProfile)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                "SM-DATA-005: luật lấy từ hồ sơ MẪU chưa kiểm.");

        var alpha = angle * Math.PI / 180;
        // Outside setback sum minus bend allowance: for r = 2, t = 2 and α = 90°, 2·(2+2)·tan 45°
        // = 8, so BD = 8 − BA; this value is what the BD output receives.
        var blank = 2 * (radius + thickness) * Math.Tan(alpha / 2) - bend.Deduction.BendAllowanceMm;
        DA.SetData(0, bend.Deduction.NeutralFactorK);
        DA.SetData(1, bend.Deduction.BendAllowanceMm);
        DA.SetData(2, blank);
        DA.SetData(3, bend.RuleId);
        DA.SetData(4, bend.Method);
        // Joins the provenance text with the source and revision, dropping each empty part, e.g.
        // "<provenance> · <source> · rev <revision>".
        DA.SetData(5, $"{SmProfiles.ProvenanceText(bend.Provenance)}"
                    + (bend.Source.Length > 0 ? $" · {bend.Source}" : "")
                    + (bend.RuleRevision.Length > 0 ? $" · rev {bend.RuleRevision}" : ""));
        // Shows the chosen rule ID under the component on the canvas.
        Message = bend.RuleId;
    }

    public override Guid ComponentGuid => new("C7E41D2A-6B35-4E88-9D0F-2A7B3C5E1F64");
    public override GH_Exposure Exposure => GH_Exposure.secondary;
    protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmBendRuleComponent");
}
