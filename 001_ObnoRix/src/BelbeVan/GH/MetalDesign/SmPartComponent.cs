/*
 * Builds a manufacturing part from either an unfolded flat pattern or a set of closed planar
 * curves, attaching id, revision, material, quantity, finish and grain direction. The solve first
 * checks that exactly one blank source is wired and that thickness is finite and not negative. It
 * then takes the pattern (from the input or built from the curves), resolves the material,
 * projects the grain onto the pattern plane and assembles an SmPart. A profile is loaded only when
 * Material arrives as something other than an SmMaterialGoo. An unknown material or an unusable
 * Part ID only produces a warning, so the part is still output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GHS = Grasshopper.Kernel.Parameters;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>
    /// Chi tiết sản xuất: Part ID, revision, vật liệu, số lượng, bề mặt, hướng vân cán.
    /// Phôi đầu vào là Flat Pattern (Sheet Metal Unfold) hoặc curve kín phẳng (tấm laser không gập:
    /// biên ngoài + các lỗ bên trong). Không tham chiếu file CES — Sheet Metal Unfold giữ việc unroll.
    /// </summary>
    public class SmPartComponent : LicensedGHComponent
    {
        public SmPartComponent()
            : base("SM Part", "SMPart",
                "Chi tiết sản xuất = phôi phẳng + Part ID, revision, vật liệu, số lượng, bề mặt, hướng vân.\n" +
                "Phôi từ Sheet Metal Unfold (output Pattern) hoặc từ curve kín phẳng (tấm laser không gập: biên ngoài + lỗ).",
                "ObnoRix", "SheetMetal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new SmPatternParam(), "Pattern", "FP",
                "Phôi từ Sheet Metal Unfold (output Pattern). Bỏ trống nếu dùng Curves.",
                GH_ParamAccess.item);
            pManager.AddCurveParameter("Curves", "C",
                "Tấm phẳng không gập: các curve kín cùng mặt phẳng — curve lớn nhất là biên ngoài, còn lại là lỗ.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Part ID", "ID",
                "Mã chi tiết ổn định, dùng làm tên file: chỉ A–Z a–z 0–9 . _ - (ví dụ BRACKET-001).",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Revision", "Rev",
                "Revision (1–8 ký tự chữ/số). Đổi hình thì tăng revision — không renvabex đè file đã phát hành.",
                GH_ParamAccess.item, "A");
            pManager.AddGenericParameter("Material", "M",
                "SM Material, hoặc mã/tên vật liệu (chữ) tra trong hồ sơ.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "T",
                "Bề dày (mm). Bắt buộc với Curves; với Pattern: 0 = lấy từ phôi, khác thì phải khớp.",
                GH_ParamAccess.item, 0.0);
            pManager.AddIntegerParameter("Quantity", "Q", "Số lượng cần sản xuất.", GH_ParamAccess.item, 1);
            pManager.AddTextParameter("Finish", "Fin", "Bề mặt (2B, HL, sơn tĩnh điện…) — đi vào BOM và JSON.",
                GH_ParamAccess.item);
            pManager.AddVectorParameter("Grain", "G",
                "Hướng vân/cán trên mặt phẳng phôi (đi vào JSON cho xếp phôi). Bỏ trống = không ràng buộc.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Profile", "Prof",
                SmProfileText.InputDescription + " Dùng để tra Material khi nhập bằng chữ.",
                GH_ParamAccess.item);
            // These indexes are Pattern, Curves, Part ID, Material, Finish, Grain and Profile;
            // Revision, Thickness and Quantity carry defaults instead.
            foreach (int i in new[] { 0, 1, 2, 4, 7, 8, 9 }) pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new SmPartParam(), "Part", "P",
                "Chi tiết sản xuất — nối vào SM Validate, SM DXF, SM BOM, SM Part Info.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "Tóm tắt chi tiết.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            SmPatternGoo patternGoo = null;
            List<Curve> curves = new List<Curve>();
            string partId = ""; string revision = ""; string finish = ""; string profile = "";
            IGH_Goo matGoo = null;
            double thickness = 0; int qty = 1;
            // Unset stays in place when Grain is not wired, and the grain step keeps Unset to mean
            // no constraint.
            Vector3d grain = Vector3d.Unset;
            DA.GetData(0, ref patternGoo);
            DA.GetDataList(1, curves);
            DA.GetData(2, ref partId);
            DA.GetData(3, ref revision);
            DA.GetData(4, ref matGoo);
            DA.GetData(5, ref thickness);
            DA.GetData(6, ref qty);
            DA.GetData(7, ref finish);
            DA.GetData(8, ref grain);
            DA.GetData(9, ref profile);

            var ci = System.Globalization.CultureInfo.CurrentCulture;
            // Null and invalid curves are dropped before counting, so a list containing only
            // invalid curves counts as no Curves.
            curves = curves.Where(c => c != null && c.IsValid).ToList();
            // An empty goo without a Value counts as no Pattern.
            bool hasPattern = patternGoo?.Value != null;
            if (hasPattern && curves.Count > 0)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Nối Pattern HOẶC Curves, không nối cả hai."); return; }
            if (!hasPattern && curves.Count == 0)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa nối phôi: Pattern (từ Sheet Metal Unfold) hoặc Curves (tấm phẳng)."); return; }
            if (!double.IsFinite(thickness) || thickness < 0)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Thickness phải ≥ 0 (mm)."); return; }

            // ---- phôi ---------------------------------------------------------------------
            SmFlatPattern pat;
            if (hasPattern)
            {
                pat = patternGoo.Value.Duplicate();
                // The tolerance is the larger of 0.1% of the declared value and 1e-6 mm. For
                // example, with T = 2 the tolerance is 0.002: a pattern of 2.0015 passes, while
                // 2.003 fails. T = 0 skips the check and adopts the pattern's thickness.
                if (thickness > 0 && Math.Abs(thickness - pat.ThicknessMm) > Math.Max(1e-3 * thickness, 1e-6))
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                      string.Format(ci, "Thickness khai {0:0.###} mm nhưng phôi dày {1:0.###} mm.", thickness, pat.ThicknessMm)); return; }
            }
            else
            {
                // The earlier check already guarantees a finite value of at least 0, so this
                // rejects exactly 0.
                if (!(thickness > 0)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tấm từ Curves cần Thickness > 0 (mm)."); return; }
                string why;
                // Curve sizes are converted to mm with the document's unit factor. When the result
                // is null, `why` carries the reason shown as the error.
                pat = SmFlatPattern.FromCurves(curves, thickness, SmGh.UnitToMm, SmGh.UnitName, SmGh.DocTolerance, out why);
                if (pat == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, why); return; }
            }

            // ---- vật liệu -----------------------------------------------------------------
            SmProfileHandle handle = null;
            // A typed material or an empty input leaves the handle null, so a profile that cannot
            // be loaded stops only text lookups.
            if (matGoo != null && !(matGoo is SmMaterialGoo))
            { handle = SmGh.Profile(this, profile); if (handle == null) return; }
            SmMaterial mat = SmGh.Material(matGoo, handle, out string matText);
            // A non-empty text that matched nothing gives a warning; empty text with no material
            // means none was given and raises no message.
            if (mat == null && matText.Length > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Vật liệu '" + matText + "' không có trong " + (handle?.Describe() ?? "hồ sơ") +
                    " — SM Validate sẽ báo SM-DATA-002.");
            // This is checked only for patterns from Sheet Metal Unfold where both profile ids are
            // non-empty, and it only warns.
            if (mat != null && pat.Source == "Sheet Metal Unfold" && pat.ProfileId.Length > 0 &&
                mat.ProfileId.Length > 0 && mat.ProfileId != pat.ProfileId)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Vật liệu lấy từ hồ sơ '" + mat.ProfileId + "' nhưng phôi trải theo hồ sơ '" + pat.ProfileId + "'.");

            // ---- grain --------------------------------------------------------------------
            if (grain.IsValid && !grain.IsZero)
            {
                // Removes the component along the plane normal: g = v − (v·z)z. On an XY plane,
                // (1,0,1) becomes (1,0,0). A vertical (0,0,3) becomes zero, so Unitize fails.
                Vector3d g = grain - grain * pat.Plane.ZAxis * pat.Plane.ZAxis;
                if (!g.Unitize())
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Grain vuông góc với mặt phẳng phôi."); return; }
                grain = g;
            }
            else grain = Vector3d.Unset;

            // ---- Part ----------------------------------------------------------------------
            var part = new SmPart
            {
                PartId = (partId ?? "").Trim(),
                Revision = (revision ?? "").Trim(),
                Quantity = qty,
                Finish = (finish ?? "").Trim(),
                Material = mat,
                MaterialText = mat == null ? matText : "",
                Grain = grain,
                Pattern = pat
            };
            // An empty Part ID is not warned about here; only a non-empty ID with other characters
            // is.
            if (part.PartId.Length > 0 && !SmValidation.IsValidPartId(part.PartId))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Part ID '" + part.PartId + "' không dùng được làm tên file (chỉ A–Z a–z 0–9 . _ -).");

            var (w, h) = pat.SizeMm();
            DA.SetData(0, new SmPartGoo(part));
            // Weight is printed only when finite, otherwise as not computable. The bend-rule
            // summary is appended only when non-empty.
            DA.SetData(1, part + "\n" + pat +
                string.Format(ci, "\nKhung {0:0.##} × {1:0.##} mm · diện tích phôi {2:0.##} mm² · khối lượng {3}",
                    w, h, pat.FlatAreaMm2,
                    double.IsFinite(part.WeightKg) ? part.WeightKg.ToString("0.###", ci) + " kg" : "chưa tính được") +
                "\nNguồn phôi: " + pat.Source + (pat.RuleSummary.Length > 0 ? " · bù gập: " + pat.RuleSummary : ""));
            // The label shows the Part ID, or a placeholder when it is empty.
            Message = part.PartId.Length > 0 ? part.PartId : "chưa có ID";
        }

        public override Guid ComponentGuid => new Guid("E91C4B27-0D6A-4F53-B8E2-7A4C9D1F3B82");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SmPartComponent");
    }
}
