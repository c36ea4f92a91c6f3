using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>
    /// Glue between the GH components and the geometry engine: unit conversion, profile
    /// resolution, material lookup, check levels and runtime messages.
    /// </summary>
    internal static class SmGh
    {
        public const string ProfileTip =
            "Đường dẫn hồ sơ xưởng JSON (ToolCore schema 1.2, dùng chung với ITool/JaldaTec). "
          + "Trống = tìm mặc định: biến ITOOL_SHEET_METAL_PROFILE → %LocalAppData%\\ITool\\sheetmetal "
          + "→ cạnh Rhino; không có file nào thì dùng bộ MẪU chưa kiểm (có cảnh báo).";
        public const string LevelTip =
            "Cấp kiểm: 0 Design · 1 Prototype · 2 Production · 3 Release. Càng cao, quy tắc công nghệ "
          + "và nguồn gốc dữ liệu càng bị nâng mức (Production: lỗ sát mép = ERROR, chặn xuất).";
        public const string SheetTip =
            " Trống = theo thông số tôn đi kèm khối (SM Sheet Metal), không có thì ";

        // Scale from the document unit to millimetres (1 when no document is open).
        public static double UnitToMm
        {
            get
            {
                var d = RhinoDoc.ActiveDoc;
                // UnitScale gives mm per document unit, e.g. 25.4 for an inch model.
                return d == null ? 1.0 : RhinoMath.UnitScale(d.ModelUnitSystem, UnitSystem.Millimeters);
            }
        }
        /// <summary>
        /// The 0.001 fallback applies only when no document is open and is then read in whatever
        /// unit the caller assumes.
        /// </summary>
        public static double DocTolerance => RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
        public static string UnitName => RhinoDoc.ActiveDoc?.GetUnitSystemName(true, false, false, true) ?? "mm";
        public static string Generator => "ObnoRix " + (typeof(SmGh).Assembly.GetName().Version?.ToString() ?? "?");

        /// <summary>Resolve the profile file. Returns null (and reports an error) when loading fails.</summary>
        public static SmProfileHandle Profile(GH_Component c, string path)
        {
            var p = SmProfiles.Load(path, out var note);
            if (p == null)
            {
                c.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, note);
                return null;
            }
            // A profile note takes precedence over the sample warning, so a sample profile that
            // also has a note shows only the note.
            if (p.Note.Length > 0)   c.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, p.Note);
            else if (p.IsSample)     c.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Hồ sơ là bộ MẪU chưa kiểm — số chưa phải của xưởng.");
            return p;
        }

        /// <summary>
        /// Source material. A part carries its own material; a free text is looked up in the
        /// active profile. Returns the material plus the text it came from.
        /// </summary>
        public static SmMaterial Material(IGH_Goo goo, SmProfileHandle profile, out string text)
        {
            text = "";
            if (goo == null) return null;
            // A material or part input returns a duplicate, so later edits never reach the
            // caller's object; text is empty in these cases.
            if (goo is SmMaterialGoo mg) return mg.Value?.Duplicate();
            if (goo is SmPartGoo pg) return pg.Value?.Material?.Duplicate();
            if (goo is GH_String gs) text = gs.Value ?? "";
            else if (!GH_Convert.ToString(goo, out text, GH_Conversion.Both)) text = goo.ToString() ?? "";
            text = text.Trim();
            // Blank text or a missing profile gives null without a lookup.
            return text.Length == 0 || profile == null ? null : SmProfiles.FindMaterial(profile, text);
        }

        /// <summary>Level input (0–3) → enum, with a clear error otherwise.</summary>
        public static bool Level(GH_Component c, int value, out SmCheckLevel level)
        {
            if (SmIssueMatrix.TryLevel(value, out level)) return true;
            c.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                "Level phải là 0 (Design), 1 (Prototype), 2 (Production) hoặc 3 (Release).");
            return false;
        }

        /// <summary>
        /// Highest severity first, so the max shown (default 6) are the most serious; the rest are
        /// only counted in one remark.
        /// </summary>
        public static void Messages(GH_Component c, IEnumerable<SmIssue> issues, int max = 6)
        {
            var ci = System.Globalization.CultureInfo.CurrentCulture;
            var list = issues.OrderByDescending(i => i.Severity).ToList();
            foreach (var i in list.Take(max))
                c.AddRuntimeMessage(i.Severity >= SmSeverity.Error ? GH_RuntimeMessageLevel.Error
                                  : i.Severity == SmSeverity.Warning ? GH_RuntimeMessageLevel.Warning
                                  : GH_RuntimeMessageLevel.Remark, i.Line(ci));
            if (list.Count > max)
                c.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "… và " + (list.Count - max) + " phát hiện nữa — xem Report.");
        }

        public static List<SmPart> Parts(IEnumerable<SmPartGoo> goos) =>
            goos.Where(g => g?.Value != null).Select(g => g.Value).ToList();

        /// <summary>True for a finite number (rejects NaN/Inf).</summary>
        public static bool Finite(double v) => double.IsFinite(v);

        /// <summary>
        /// Number input that, when not supplied, falls back to the sheet record carried by the
        /// brep, then to <paramref name="fallback"/> when the brep carries no record.
        /// </summary>
        public static double FromSheet(IGH_DataAccess DA, int index, Brep brep,
                                       Func<SmSheetInfo, double> pick, double fallback)
        {
            // NaN start value: if GetData fails or the wire carries NaN or infinity, the sheet
            // record or fallback is used instead.
            var direct = double.NaN;
            if (DA.GetData(index, ref direct) && double.IsFinite(direct)) return direct;
            var info = SmSheetInfo.Read(brep);
            // When a record exists its value is returned as is, even if pick yields a non-finite
            // number.
            return info == null ? fallback : pick(info);
        }

        /// <summary>Show integer-param value names on the canvas (no-op for non-Integer params).</summary>
        public static void Named(IGH_Param param, params string[] names)
        {
            // Names attach only to integer parameters; any other parameter kind is silently
            // skipped.
            if (!(param is Param_Integer integer)) return;
            // Names take values 0, 1, 2… in the order passed.
            for (var i = 0; i < names.Length; i++) integer.AddNamedValue(names[i], i);
        }

        /// <summary>
        /// A point hint for a chosen edge/face: the point itself, else the middle of a wired
        /// curve. Unset when neither.
        /// </summary>
        public static Point3d EdgeHint(IGH_Goo goo)
        {
            var p = Rhino.Geometry.Point3d.Unset;
            if (goo == null) return p;
            // A point wins over a curve when the goo converts to both.
            if (GH_Convert.ToPoint3d(goo, ref p, GH_Conversion.Both)) return p;
            var curve = (Rhino.Geometry.Curve)null;
            if (GH_Convert.ToCurve(goo, ref curve, GH_Conversion.Both) && curve != null)
                return curve.PointAt(curve.Domain.Mid);
            return Rhino.Geometry.Point3d.Unset;
        }
    }
}
