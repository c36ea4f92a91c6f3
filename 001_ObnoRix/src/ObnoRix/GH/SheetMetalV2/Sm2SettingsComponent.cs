using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Profiles;
using JaldaTec.SheetMetal.Model;
using ToolCore.SheetMetal;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>Thiết lập tấm (Sheet Settings) — t, r, luật uốn (vật liệu/K), relief tự động.</summary>
    public sealed class Sm2SettingsComponent : Sm2Component
    {
        /// <summary>
        /// Input order is fixed: the solver reads inputs by index and Named targets p[4], so
        /// inserting a parameter shifts both.
        /// </summary>
        public Sm2SettingsComponent()
            : base("Sheet Settings", "SM2Set", "Thiết lập tấm cho chi tiết tham số: bề dày, bán kính trong, luật uốn (vật liệu của profile xưởng — Id hoặc tên như SUS304, SPCC — hoặc K-factor), relief.",
                "ObnoRix", "Sheet Metal") { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddNumberParameter("Thickness", "T", "Bề dày t (đơn vị tài liệu).", GH_ParamAccess.item, 1.5);
            p.AddNumberParameter("Radius", "R", "Bán kính trong mặc định (đơn vị tài liệu); 0 = gập sắc.", GH_ParamAccess.item, 1.5);
            // Material: text — nhận Id profile (AL, ST, SUS, CuBs) hoặc bí danh tên phổ biến (SUS304, SPCC, …)
            // → nhất quán với Bend Table / Bend Allowance Table / Sheet Flatten; unit-aware qua Sm2.Profile.
            // Tùy chọn cho phép để trống → fallback dùng K-factor.
            p.AddTextParameter("Material", "M", "Vật liệu: Id profile (AL, ST, SUS, CuBs) hoặc tên có trong bảng bí danh (SUS304, SPCC, A5052…) — để trống = dùng K-factor.", GH_ParamAccess.item, "");
            p.AddNumberParameter("K-factor", "K", "K khi không chọn vật liệu (0 < K < 1).", GH_ParamAccess.item, 0.5);
            p.AddIntegerParameter("Relief", "Rl", "Relief tự động: 0 Rectangular · 1 Obround · 2 Tear · 3 None.", GH_ParamAccess.item, 0);
            // Index 4 is the Relief input; the labels follow the ReliefType cast order 0..3.
            Sm2.Named(p[4], "Rectangular", "Obround", "Tear", "None");
            // The ratio is clamped to 0.05–2 below; with the defaults the relief size is 0.5 × 1.5
            // = 0.75.
            p.AddNumberParameter("Relief ratio", "Rr", "Bề rộng/sâu relief = ratio × t (0.05–2).", GH_ParamAccess.item, 0.5);
            p.AddBooleanParameter("Quick K", "QK", "Bật = tính gập bằng K-factor (chế độ nhanh) dù có vật liệu (vật liệu vẫn dùng cho BOM / khối lượng). Tắt = tra bảng gập của profile xưởng.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Settings", "S", "Thiết lập tấm (nối vào Base Flange / Recognize).", GH_ParamAccess.item);
        }

        /// <summary>
        /// Thickness and radius go through Sm2.GetLen so they follow the document unit; the other
        /// inputs are read as given.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            double t = 0, r = 0, kFactor = 0.5, ratio = 0.5;
            string matName = "";
            int rel = 0;
            bool quickK = false;
            Sm2.GetLen(da, 0, ref t);            // Toolkit unit-aware (Sm2.Profile)
            Sm2.GetLen(da, 1, ref r);
            da.GetData(2, ref matName);
            da.GetData(3, ref kFactor);
            da.GetData(4, ref rel);
            da.GetData(5, ref ratio);
            // Backward-compat: nhiều definition v2 cũ trước field 6 → nếu không còn input, default = false
            // (mode profile-aware đầy đủ).
            if (Params.Input.Count > 6) da.GetData(6, ref quickK);

            // The negated comparison also rejects NaN, which a plain t <= 0 test would let
            // through.
            if (!(t > 0)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Thickness phải > 0."); return; }
            if (!(r >= 0)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Radius phải ≥ 0."); return; }
            if (rel < 0 || rel > 3) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Relief phải 0..3."); return; }

            var cfg = new SmSettings { Thickness = t, DefaultInnerRadius = r };
            // Out-of-range ratios are clamped rather than rejected, e.g. 3 becomes 2.0 and 0.01
            // becomes 0.05.
            cfg.AutoRelief = new ReliefSpec { Type = (ReliefType)rel, Ratio = Math.Max(0.05, Math.Min(2.0, ratio)) };
            matName = (matName ?? "").Trim();

            // Resolve vật liệu (đơn giá / BOM / luật gập khi Quick K tắt). Id profile OR bí danh tên phổ biến
            // (SUS304 / A5052 / SPCC) → canonical Id. Để trống → fallback (K-factor / profile default).
            string resolvedMaterialId = null;
            if (matName.Length > 0)
            {
                // A null result means neither a profile Id nor an alias matched; an empty name
                // never reaches this call.
                resolvedMaterialId = ProfileMaterials.Resolve(Sm2.Profile, matName);
                if (resolvedMaterialId == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Vật liệu '" + matName + "' không có trong profile xưởng (Id hoặc bí danh). Id có: "
                        + string.Join(", ", System.Linq.Enumerable.Select(Sm2.Profile.Materials, m => m.Id)) + ".");
                    return;
                }
                // The name as typed is kept for display and BOM; the canonical Id lives in
                // Allowance.MaterialId.
                cfg.MaterialName = matName;
            }

            // Mode gập: phụ thuộc Quick K — default OFF (profile-aware), nếu vật liệu được chọn; ngược lại dùng KFactor
            //   - QK on hoặc không có vật liệu → KFactor theo kFactor
            //   - Ngược lại → FromProfile(materialId) dùng profile pad-specific table/autoEstimate
            if (resolvedMaterialId == null || quickK)
            {
                // K is checked only on the K-factor path, so an out-of-range K is ignored while a
                // material drives the bend table.
                if (!(kFactor > 0 && kFactor < 1)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "K-factor phải trong (0; 1)."); return; }
                cfg.Allowance = BendAllowanceSpec.KFactor(kFactor);
                // Nếu có material nhưng không chọn luật gập → set MaterialId vẫn cho Sm2.Folded/CostCalculator dùng
                // (mass, vật liệu) — chỉ không dùng override gập.
                if (resolvedMaterialId != null) cfg.Allowance.MaterialId = resolvedMaterialId;
            }
            else
            {
                // Profile mode carries the resolved Id, not the typed alias.
                cfg.Allowance = BendAllowanceSpec.FromProfile(resolvedMaterialId);
            }

            da.SetData(0, new GH_ObjectWrapper(cfg));
            // Message ngắn: ưu tiên material name khi profile-aware, fallback K-factor value.
            string thickStr = " t" + t.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            // Profile mode shows "material tN"; K mode shows "K value", then the material if one
            // was given, then the thickness.
            Message = resolvedMaterialId != null && !quickK
                ? cfg.MaterialName + thickStr
                : "K " + kFactor.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                       + (resolvedMaterialId != null ? " " + cfg.MaterialName : "") + thickStr;
        }

        /// <summary>Đọc SmSettings từ wrapper input — fallback mặc định nếu trống.</summary>
        internal static SmSettings Read(IGH_DataAccess da, int index)
        {
            IGH_Goo g = null;
            // A clone is returned so a feature changing its own settings cannot alter the object
            // held by the upstream Settings component. A missing or foreign input falls back to
            // default settings.
            if (da.GetData(index, ref g) && g is GH_ObjectWrapper w && w.Value is SmSettings s) return s.Clone();
            return new SmSettings();
        }

        protected override Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2SettingsComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100001");
    }
}
