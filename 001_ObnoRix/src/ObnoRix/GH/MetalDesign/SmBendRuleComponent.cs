/*
 * Looks up the bend-compensation rule that a shop profile picks for one material, thickness,
 * inside radius, bend angle and optional die opening, and reports its K-factor, bend allowance,
 * outside-mold-line deduction, rule id, method, provenance and explanation. Inputs are
 * range-checked first. The profile is then resolved from the path, and the material is resolved
 * against that profile. SmProfiles.ResolveBend makes the rule choice, and the component derives BD
 * itself from the returned BA. The component is marked obsolete and hidden.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using ObnoRix.Helps;
using ObnoRix.Utils.MetalDesign;

namespace ObnoRix.GH.MetalDesign
{
    /// <summary>
    /// Luật gập hồ sơ xưởng chọn cho vật liệu + bề dày + bán kính + góc.
    ///
    /// Unfold dùng đúng luật này để dẹt phôi.
    /// </summary>
    public class SmBendRuleComponent : LicensedGHComponent
    {
        public SmBendRuleComponent()
            : base(
                "SM Bend Rule",
                "SMRule",
                "Luật bù gập hồ sơ xưởng chọn cho vật liệu + bề dày + bán kính + góc (+ khẩu độ cối): K, BA, BD,\n" +
                "luật nào, nguồn nào, và luật nào bị bỏ qua vì sao. Cùng bộ tra với Sheet Metal Unfold (Rule = 3).",
                "ObnoRix",
                "Legacy")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Generic rather than typed, so either an SM Material object or a text code or name
            // can be wired in; SmGh.Material sorts out which it is.
            pManager.AddGenericParameter("Material", "M", "SM Material, hoặc mã/tên vật liệu (chữ) tra trong hồ sơ.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "T", "Bề dày t (mm).", GH_ParamAccess.item, 2.0);
            pManager.AddNumberParameter("Radius", "R", "Bán kính TRONG r (mm); 0 = góc sắc.", GH_ParamAccess.item, 2.0);
            // Bend angle, not the included angle: 0 means flat, so a 90° bend and a 90° opening
            // coincide but a 30° bend is a 150° opening.
            pManager.AddNumberParameter("Angle", "A", "Góc GẬP α (độ): 0 = phẳng, 90 = gập vuông. Không phải góc mở.", GH_ParamAccess.item, 90.0);
            pManager.AddNumberParameter("V opening", "V", "Khẩu độ cối V (mm) cho luật công thức cần V; 0 = chưa chọn dao.", GH_ParamAccess.item, 0.0);
            pManager.AddTextParameter(
                "Profile", "Prof",
                "Đường dẫn hồ sơ xưởng JSON (ToolCore schema 1.2, dùng chung với ITool/JaldaTec). " +
                "Trống = tìm mặc định: biến ITOOL_SHEET_METAL_PROFILE → %LocalAppData%\\ITool\\sheetmetal → " +
                "cạnh Rhino; không có file nào thì dùng bộ MẪU chưa kiểm (có cảnh báo).",
                GH_ParamAccess.item);
            // Only Profile is optional; when it is left unconnected, path stays "" and is passed
            // on as is.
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
            IGH_Goo materialInput = null;
            double t = 0.0, r = 0.0, alphaDeg = 0.0, v = 0.0;
            string path = "";
            DA.GetData(0, ref materialInput);
            DA.GetData(1, ref t);
            DA.GetData(2, ref r);
            DA.GetData(3, ref alphaDeg);
            DA.GetData(4, ref v);
            DA.GetData(5, ref path);

            // The negated comparisons also reject NaN, since every comparison with NaN is false.
            if (!(t > 0.0) || !double.IsFinite(t)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Thickness phải > 0 (mm)."); return; }
            if (!(r >= 0.0) || !double.IsFinite(r)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Radius phải ≥ 0 (mm)."); return; }
            // The open upper bound matters for the BD formula below: at 180° tan(α/2) is infinite.
            // NaN is also rejected here.
            if (!(alphaDeg > 0.0) || !(alphaDeg < 180.0)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Angle (góc gập) phải trong (0°; 180°)."); return; }
            if (!(v >= 0.0) || !double.IsFinite(v)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "V opening phải ≥ 0."); return; }

            // A null handle ends the solve with no outputs set.
            SmProfileHandle profile = SmGh.Profile(this, path);
            if (profile == null) return;

            // The out text is what was read from the input; the message below treats empty text as
            // nothing connected and non-empty text as a name missing from the profile.
            SmMaterial mat = SmGh.Material(materialInput, profile, out string materialErrorText);
            if (mat == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, materialErrorText.Length > 0
                    ? $"Vật liệu '{materialErrorText}' không có trong {profile.Describe()}."
                    : "Chưa nối Material.");
                return;
            }

            // Rule choice, K and BA all come from ResolveBend; this component only formats and
            // checks what it returns.
            SmBendResolution rr = SmProfiles.ResolveBend(profile, mat.Id, t, r, alphaDeg, v);
            // Explain is set before the Known check, so the user still sees why every rule was
            // skipped when no rule matches.
            DA.SetData(6, rr.Explain);
            if (!rr.Known)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"SM-BEND-003: {rr.Explain}");
                return;
            }
            // The 1e-9 margin keeps a K that is 0.5 up to rounding from raising the warning.
            if (rr.Deduction.NeutralFactorK > 0.5 + 1e-9)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "SM-BEND-007: K > 0,5 — chỉ hợp lệ nếu là số hiệu chỉnh đo được.");
            // Sample-profile results are still output; the warning only flags them.
            if (rr.Provenance == SmProvenance.SampleProfile)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "SM-DATA-005: luật lấy từ hồ sơ MẪU chưa kiểm.");

            // BD theo mốc giao hai mặt ngoài:
            //   BD = 2·(r+t)·tan(α/2) − BA.
            double alphaRad = alphaDeg * Math.PI / 180.0;
            // Outside setback on both legs minus the arc. Example: r = 2, t = 2, α = 90° gives
            // 2·4·tan 45° = 8 mm; if the rule returns BA = 4 mm, BD = 4 mm.
            double bdOutside = 2.0 * (r + t) * Math.Tan(alphaRad / 2.0) - rr.Deduction.BendAllowanceMm;

            DA.SetData(0, rr.Deduction.NeutralFactorK);
            DA.SetData(1, rr.Deduction.BendAllowanceMm);
            DA.SetData(2, bdOutside);
            DA.SetData(3, rr.RuleId);
            DA.SetData(4, rr.Method);
            // Source and revision are appended with " · " only when non-empty, giving for example
            // "<provenance> · <source> · rev <revision>".
            DA.SetData(5, $"{SmProfiles.ProvenanceText(rr.Provenance)}{(rr.Source.Length > 0 ? " · " + rr.Source : "")}{(rr.RuleRevision.Length > 0 ? " · rev " + rr.RuleRevision : "")}");
            // Shows the chosen rule id under the node.
            Message = rr.RuleId;
        }

        /// <summary>
        /// Grasshopper identifies saved instances by this GUID, so changing it orphans existing
        /// definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("C7E41D2A-6B35-4E88-9D0F-2A7B3C5E1F64");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        /// <summary>
        /// Obsolete together with hidden keeps old definitions loading, while ReplacedBy names the
        /// successor shown to the user.
        /// </summary>
        public override bool Obsolete => true;
        protected override string ReplacedBy => "Shop Profile + Sheet Settings";
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmBendRuleComponent");
    }
}
