/*
 * Builds a manufacturing part from exactly one flat-blank source: either an upstream flat pattern,
 * or planar closed curves with an explicit thickness. The inputs are checked in order: source
 * exclusivity, then thickness, then material resolution, then grain projection. Each hard failure
 * posts a message and returns before any output is set. The workshop profile is opened only when
 * the material comes in as something other than a typed material, so a missing profile cannot
 * block parts built from typed materials. Material and Part ID problems only raise warnings, and
 * the part is still produced.
 */
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using ObnoRix.Helps;
using ObnoRix.Utils.MetalDesign;

namespace ObnoRix.GH.MetalDesign;

/// <summary>Tạo chi tiết sản xuất: phôi phẳng + mã, revision, vật liệu, số lượng, bề mặt, hướng vân.
/// Phôi đến từ đâu cũng được — trải từ hình 3D (Unfold) hoặc tách bằng tay khỏi hình phẳng.</summary>
public class SmPartComponent : LicensedGHComponent
{
    public override Guid ComponentGuid => new Guid("E91C4B27-0D6A-4F53-B8E2-7A4C9D1F3B82");
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    /// <summary>
    /// Hidden and obsolete, so the component stays loadable in older definitions without appearing
    /// on the toolbar.
    /// </summary>
    public override bool Obsolete => true; // hợp nhất vào Flatten — xem khối Flatten (SM Part ID/Rev/Qty/Finish)

    protected override string ReplacedBy => "Flatten";

    public SmPartComponent()
        : base("SM Part", "SMPart",
               "Chi tiết sản xuất = phôi phẳng + Part ID, revision, vật liệu, số lượng, bề mặt, hướng vân.\n"
                 + "Phôi từ Sheet Metal Unfold (output Pattern) hoặc từ curve kín phẳng (tấm laser không gập: biên ngoài + lỗ).",
               "ObnoRix", "Legacy")
    { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(new SmPatternParam(), "Pattern", "FP",
            "Phôi từ Sheet Metal Unfold (output Pattern). Bỏ trống nếu dùng Curves.", GH_ParamAccess.item);
        pManager.AddCurveParameter("Curves", "C",
            "Tấm phẳng không gập: các curve kín cùng mặt phẳng — curve lớn nhất là biên ngoài, còn lại là lỗ.",
            GH_ParamAccess.list);
        pManager.AddTextParameter("Part ID", "ID",
            "Mã chi tiết ổn định, dùng làm tên file: chỉ A–Z a–z 0–9 . _ - (ví dụ BRACKET-001).", GH_ParamAccess.item);
        pManager.AddTextParameter("Revision", "Rev",
            "Revision (1–8 ký tự chữ/số). Đổi hình thì tăng revision — không renvabex đè file đã phát hành.",
            GH_ParamAccess.item, SmConstants.PartRevisionDefault);
        pManager.AddGenericParameter("Material", "M",
            "SM Material, hoặc mã/tên vật liệu (chữ) tra trong hồ sơ.", GH_ParamAccess.item);
        pManager.AddNumberParameter("Thickness", "T",
            "Bề dày (mm). Bắt buộc với Curves; với Pattern: 0 = lấy từ phôi, khác thì phải khớp.",
            GH_ParamAccess.item, 0);
        pManager.AddIntegerParameter("Quantity", "Q", "Số lượng cần sản xuất.", GH_ParamAccess.item, SmConstants.PartQuantityDefault);
        pManager.AddTextParameter("Finish", "Fin",
            "Bề mặt (2B, HL, sơn tĩnh điện…) — đi vào BOM và JSON.", GH_ParamAccess.item);
        pManager.AddVectorParameter("Grain", "G",
            "Hướng vân/cán trên mặt phẳng phôi (đi vào JSON cho xếp phôi). Bỏ trống = không ràng buộc.",
            GH_ParamAccess.item);
        pManager.AddTextParameter("Profile", "Prof",
            "Đường dẫn hồ sơ xưởng JSON (ToolCore schema 1.2, dùng chung với ITool/JaldaTec). "
            + "Trống = tìm mặc định: biến ITOOL_SHEET_METAL_PROFILE → %LocalAppData%\\ITool\\sheetmetal → cạnh Rhino; "
            + "không có file nào thì dùng bộ MẪU chưa kiểm (có cảnh báo). Dùng để tra Material khi nhập bằng chữ.",
            GH_ParamAccess.item);
        // The unlisted inputs are Revision (3), Thickness (5) and Quantity (6), which are required
        // but carry registered defaults.
        foreach (int optional in new[] { 0, 1, 2, 4, 7, 8, 9 })
            pManager[optional].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new SmPartParam(), "Part", "P",
            "Chi tiết sản xuất — nối vào SM Validate, SM DXF, SM BOM, SM Part Info.", GH_ParamAccess.item);
        pManager.AddTextParameter("Report", "R", "Tóm tắt chi tiết.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        SmPatternGoo patternIn = null;
        List<Curve> curves = new List<Curve>();
        string partId = "", revision = "", finish = "", profilePath = "";
        IGH_Goo matGoo = null;
        // The initial values only survive when GetData supplies nothing for that input.
        double thicknessIn = SmConstants.PartThicknessUnsetMm;
        int quantity = SmConstants.PartQuantityDefault;
        Vector3d grain = Vector3d.Unset;

        DA.GetData(0, ref patternIn);
        DA.GetDataList(1, curves);
        DA.GetData(2, ref partId);
        DA.GetData(3, ref revision);
        DA.GetData(4, ref matGoo);
        DA.GetData(5, ref thicknessIn);
        DA.GetData(6, ref quantity);
        DA.GetData(7, ref finish);
        DA.GetData(8, ref grain);
        DA.GetData(9, ref profilePath);

        CultureInfo ci = CultureInfo.CurrentCulture;
        // Null and invalid curves are dropped before counting, so a list containing only bad
        // curves is treated as no curves and gets the "not connected" remark.
        curves = curves.Where(c => c is not null && c.IsValid).ToList();
        // A pattern counts as present only when both the goo and its value are non-null.
        bool fromPattern = patternIn?.Value is not null;
        if (fromPattern && curves.Count > 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Nối Pattern HOẶC Curves, không nối cả hai.");
            return;
        }
        if (!fromPattern && curves.Count == 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                "Chưa nối phôi: Pattern (từ Sheet Metal Unfold) hoặc Curves (tấm phẳng).");
            return;
        }
        // NaN, infinity and negative values are rejected here. Zero passes because for a Pattern
        // it means "take the thickness from the pattern".
        if (!double.IsFinite(thicknessIn) || thicknessIn < 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Thickness phải ≥ 0 (mm).");
            return;
        }

        SmFlatPattern pattern;
        if (fromPattern)
        {
            pattern = patternIn.Value.Duplicate();
            // The tolerance is the larger of 0.1% of the declared value and an absolute floor. For
            // example, with T = 1.5 the relative part is 0.0015 mm, so the pattern is rejected
            // only if it differs by more than the larger of 0.0015 mm and
            // PartThicknessMismatchAbsoluteMm.
            if (thicknessIn > 0 && Math.Abs(thicknessIn - pattern.ThicknessMm)
                > Math.Max(1e-3 * thicknessIn, SmConstants.PartThicknessMismatchAbsoluteMm))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    string.Format(ci, "Thickness khai {0:0.###} mm nhưng phôi dày {1:0.###} mm.", thicknessIn, pattern.ThicknessMm));
                return;
            }
        }
        else
        {
            // A zero thickness, which was allowed above for patterns, is rejected here because
            // curves carry no thickness of their own.
            if (!(thicknessIn > 0))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Tấm từ Curves cần Thickness > 0 (mm).");
                return;
            }
            // The curves are converted using the document unit factor, unit name and tolerance. A
            // null result comes with a failure text, which is shown as the warning.
            SmFlatPattern fp = SmFlatPattern.FromCurves(curves, thicknessIn, SmGh.UnitToMm, SmGh.UnitName,
                SmGh.DocTolerance, out string fail);
            if (fp is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, fail);
                return;
            }
            pattern = fp;
        }

        SmProfileHandle handle = null;
        // With no material, or a typed SmMaterialGoo, the handle stays null and no profile is
        // read. Only other inputs, such as text, need the profile for the lookup.
        if (matGoo is not null && matGoo is not SmMaterialGoo)
        {
            handle = SmGh.Profile(this, profilePath);
            if (handle is null) return;
        }
        // A null material with an empty unknownMaterial gets no warning, so an unconnected
        // Material input passes silently.
        SmMaterial mat = SmGh.Material(matGoo, handle, out string unknownMaterial);
        if (mat is null && unknownMaterial.Length > 0)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"Vật liệu '{unknownMaterial}' không có trong {handle?.Describe() ?? "hồ sơ"}"
                + " — SM Validate sẽ báo SM-DATA-002.");
        // The cross-check applies only to unfold-sourced patterns where both profile ids are
        // non-empty. A mismatch warns but does not stop the part.
        if (mat is not null && pattern.Source == SmConstants.UnfoldPatternSource
            && pattern.ProfileId.Length > 0 && mat.ProfileId.Length > 0 && mat.ProfileId != pattern.ProfileId)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"Vật liệu lấy từ hồ sơ '{mat.ProfileId}' nhưng phôi trải theo hồ sơ '{pattern.ProfileId}'.");

        if (grain.IsValid && !grain.IsZero)
        {
            // Removes the component along the plane normal. For example, with normal (0,0,1), a
            // grain of (1,0,1) becomes (1,0,0), and a grain of (0,0,2) becomes zero, so Unitize
            // fails.
            var flat = grain - grain * pattern.Plane.ZAxis * pattern.Plane.ZAxis;
            if (!flat.Unitize())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Grain vuông góc với mặt phẳng phôi.");
                return;
            }
            grain = flat;
        }
        else grain = Vector3d.Unset;

        // Null text inputs become trimmed empty strings. MaterialText keeps the unresolved
        // material text only when no material was found.
        var part = new SmPart
        {
            PartId = (partId ?? "").Trim(),
            Revision = (revision ?? "").Trim(),
            Quantity = quantity,
            Finish = (finish ?? "").Trim(),
            Material = mat,
            MaterialText = mat is null ? unknownMaterial : "",
            Grain = grain,
            Pattern = pattern
        };
        // An empty ID is accepted without a message. An invalid ID only warns, and the part is
        // still output with that ID.
        if (part.PartId.Length > 0 && !SmValidation.IsValidPartId(part.PartId))
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"Part ID '{part.PartId}' không dùng được làm tên file (chỉ A–Z a–z 0–9 . _ -).");

        var (wMm, hMm) = pattern.SizeMm();
        DA.SetData(0, new SmPartGoo(part));
        // The weight is shown only when WeightKg is finite. Otherwise the report states that it
        // could not be computed.
        DA.SetData(1, $"{part}\n{pattern}\nKhung {wMm:0.##} × {hMm:0.##} mm · diện tích phôi {pattern.FlatAreaMm2:0.##} mm² · khối lượng {(double.IsFinite(part.WeightKg) ? part.WeightKg.ToString("0.###", ci) + " kg" : "chưa tính được")}"
            + $"\nNguồn phôi: {pattern.Source}" + (pattern.RuleSummary.Length > 0 ? $" · bù gập: {pattern.RuleSummary}" : ""));
        // The canvas label falls back to "chưa có ID" when the part has no ID.
        Message = part.PartId.Length > 0 ? part.PartId : "chưa có ID";
    }

    protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmPartComponent");
}
