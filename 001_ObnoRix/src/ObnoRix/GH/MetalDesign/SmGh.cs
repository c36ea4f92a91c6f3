using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using ObnoRix.Utils.MetalDesign;

namespace ObnoRix.GH.MetalDesign;

/// <summary>Dùng chung cho component Thép tấm: đổi đơn vị, đường dẫn hồ sơ, bồi message.</summary>
internal static class SmGh
{
    public const string ProfileTip =
        "Đường dẫn hồ sơ xưởng JSON (ToolCore schema 1.2, dùng chung với ITool/JaldaTec). Trống = tìm mặc định: "
        + "biến ITOOL_SHEET_METAL_PROFILE → %LocalAppData%\\ITool\\sheetmetal → cạnh Rhino; không có file nào thì dùng bộ "
        + "MẪU chưa kiểm (có cảnh báo).";
    public const string LevelTip =
        "Cấp kiểm: 0 Design · 1 Prototype · 2 Production · 3 Release. Càng cao, quy tắc công nghệ và nguồn gốc dữ liệu "
        + "càng bị nâng mức (Production: lỗ sát mép = ERROR, chặn xuất).";
    public const string SheetTip =
        " Trống = theo thông số tôn đi kèm khối (SM Sheet Metal), không có thì ";

    /// <summary>Hệ số quy về MILIMÉT — hồ sơ và ToolCore luôn tính mm (profile.usesMillimeters).</summary>
    public static double UnitToMm
    {
        get
        {
            var doc = RhinoDoc.ActiveDoc;
            // With no active document, values are assumed to already be in millimetres (factor 1).
            return doc is null ? 1.0 : RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);
        }
    }

    /// <summary>Dung sai tài liệu — nới ra khi mô hình ở inch/feet, tối đa 0,05 mm.</summary>
    public static double DocTolerance => Math.Min(RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001, 0.05 / UnitToMm);

    /// <summary>Tên đơn vị tài liệu hiện hành (hiển thị bảng thông số).</summary>
    public static string UnitName => RhinoDoc.ActiveDoc?.GetUnitSystemName(true, false, false, true) ?? "mm";

    /// <summary>Sinh bởi ObnoRix — renvabex vào export ToolCore.</summary>
    public static string Generator => "ObnoRix " + (typeof(SmGh).Assembly.GetName().Version?.ToString() ?? "?");

    /// <summary>Hồ sơ xưởng: lỗi → message (DocError) và null.</summary>
    public static SmProfileHandle? Profile(GH_Component c, string? path)
    {
        var h = SmProfiles.Load(path, out string? error);
        if (h is null) { c.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error!); return null; }
        // A profile note replaces the sample-profile warning, so a profile produces at most one
        // warning here.
        if (h.Note.Length > 0) c.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, h.Note);
        else if (h.IsSample) c.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
            "Hồ sơ là bộ MẪU chưa kiểm — số chưa phải của xưởng.");
        return h;
    }

    /// <summary>Vật liệu: SmMaterialGoo, SmPartGoo (Part In) hoặc mã tra trong hồ sơ. null khi trống.</summary>
    public static SmMaterial? Material(IGH_Goo? goo, SmProfileHandle? profile, out string text)
    {
        text = "";
        if (goo is null) return null;
        // Goo values are duplicated, so callers can edit the result without changing the upstream
        // value.
        if (goo is SmMaterialGoo vg) return vg.Value?.Duplicate();
        if (goo is SmPartGoo pg) return pg.Value?.Material?.Duplicate();
        if (goo is GH_String gs) text = gs.Value ?? "";
        else if (!GH_Convert.ToString(goo, out text!, GH_Conversion.Both)) text = goo.ToString() ?? "";
        text = text.Trim();
        // With no profile, a text material code cannot be looked up and yields null. The trimmed
        // code is still returned through the text out-parameter.
        if (text.Length == 0 || profile is null) return null;
        return SmProfiles.FindMaterial(profile, text);
    }

    /// <summary>0 Design · 1 Prototype · 2 Production · 3 Release. false + cảnh báo nếu sai.</summary>
    public static bool Level(GH_Component c, int value, out SmCheckLevel level)
    {
        if (SmIssueMatrix.TryLevel(value, out level)) return true;
        c.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Level phải là 0 (Design), 1 (Prototype), 2 (Production) hoặc 3 (Release).");
        return false;
    }

    public static void Messages(GH_Component c, IEnumerable<SmIssue> issues, int max = 6)
    {
        var span = CultureInfo.CurrentCulture;
        // Issues are sorted by severity, highest first, so when the list is capped at max the most
        // serious findings are the ones shown.
        var ranked = issues.OrderByDescending(i => (int)i.Severity).ToList();
        foreach (var i in ranked.Take(max))
            c.AddRuntimeMessage((int)i.Severity >= (int)SmSeverity.Error ? GH_RuntimeMessageLevel.Error
                : i.Severity == SmSeverity.Warning ? GH_RuntimeMessageLevel.Warning : GH_RuntimeMessageLevel.Remark,
                i.Line(span));
        // Only the overflow count is reported; for example, 9 issues with max 6 gives "… and 3
        // more".
        if (ranked.Count > max) c.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"… và {ranked.Count - max} phát hiện nữa — xem Report.");
    }

    public static List<SmPart> Parts(IEnumerable<SmPartGoo> goos) => goos.Where(g => g?.Value != null).Select(g => g!.Value!).ToList();

    public static bool Finite(double v) => double.IsFinite(v);

    /// <summary>Gán tên cho từng giá trị 0, 1, … của Param_Integer.</summary>
    public static void Named(IGH_Param param, params string[] names)
    {
        // Only Param_Integer takes named values; any other parameter type is silently left as it
        // is.
        if (param is not Grasshopper.Kernel.Parameters.Param_Integer p) return;
        // Names map to 0, 1, … in the order given, so the order must match how the enum or index
        // is read.
        for (int i = 0; i < names.Length; i++) p.AddNamedValue(names[i], i);
    }

    /// <summary>Tham số tùy chọn: có giá trị thì dùng, không thì lấy từ thông số tôn đi kèm khối, không có nữa thì fallback.</summary>
    public static double FromSheet(IGH_DataAccess DA, int index, Brep brep, Func<SmSheetInfo, double> pick, double fallback)
    {
        double v = double.NaN;
        // An input that is present but non-finite (NaN, ∞) is treated as empty.
        if (DA.GetData(index, ref v) && double.IsFinite(v)) return v;
        var info = SmSheetInfo.Read(brep);
        return info is null ? fallback : pick(info);
    }

    /// <summary>Điểm gợi ý chọn cạnh: điểm, hoặc trung điểm curve. Unset khi không đổi được.</summary>
    public static Point3d EdgeHint(IGH_Goo? goo)
    {
        Point3d point = Point3d.Unset;
        if (goo is null) return point;
        // Point conversion is tried first, so goo that converts to both a point and a curve is
        // read as a point.
        if (GH_Convert.ToPoint3d(goo, ref point, GH_Conversion.Both)) return point;
        Curve? curve = null;
        if (GH_Convert.ToCurve(goo, ref curve, GH_Conversion.Both) && curve is not null)
            return curve.PointAt(curve.Domain.Mid);
        return Point3d.Unset;
    }

}
