/*
 * Validates a flattened sheet-metal part and turns the findings into a text report. Validate makes
 * millimetre XY copies of the cut contours, the form contours and the bend lines. It then runs the
 * data checks, the cut-geometry checks and the bend-data checks. The hole and hole-to-bend checks
 * run only when the geometry and thickness are sound, and the stock, radius and relief checks run
 * after them. Every check writes into one shared Ctx, which collects issues, checked codes and
 * skipped notes into a single SmValidationResult. Issue locations are measured in mm and mapped
 * back to document space through the pattern's FromMmXY transform. The first cut contour must be
 * the outer boundary, and every later one is treated as an inner contour.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace ObnoRix.Utils.MetalDesign;

/// <summary>
/// Bộ kiểm SM_CheckDesign cho chi tiết tấm kim loại đã trải phẳng.
///
///  • MỌI hàm đều NHẬN SỐ LIỆU TƯỜNG MINH (SmLimits, vật liệu, hồ sơ xưởng).
///  • Kiểm trên HÌNH (biên cắt, lỗ, cầu vật liệu, lỗ–vùng gập) và trên SỐ (góc gập, luật bù gập,
///    K-factor, bán kính trong, bề dày kho).
///  • Mỗi issue trong báo cáo renvabex: mã + mức + giá trị đo + ngưỡng + CĂN CỨ.
///
/// SM-BEND-006 (cánh tối thiểu) chưa kiểm — report renvabex RÕ ở mục Skipped.
/// </summary>
public static class SmValidation
{
    /// <summary>Part ID: A–Z a–z 0–9 . _ -, tối đa 64 ký tự, không dấu cách.</summary>
    private static readonly Regex PartIdPattern =
        new Regex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$", RegexOptions.CultureInvariant);

    /// <summary>Revision: A–Z a–z 0–9, tối đa 8.</summary>
    private static readonly Regex RevisionPattern =
        new Regex(@"^[A-Za-z0-9]{1,8}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Null is matched as an empty string, which fails the pattern, so null and "" both return
    /// false. A valid ID starts with a letter or digit and has 1 to 64 characters in total.
    /// </summary>
    public static bool IsValidPartId(string? id)
        => PartIdPattern.IsMatch(id ?? "");

    /// <summary>
    /// Null, empty, longer than 8 characters, or any character that is not a letter or digit all
    /// return false.
    /// </summary>
    public static bool IsValidRevision(string? rev)
        => RevisionPattern.IsMatch(rev ?? "");

    /// <param name="part">Chi tiết (Pattern, PartId/Material/Revision/...).</param>
    /// <param name="level">Cấp kiểm BROKER_CHECK.</param>
    /// <param name="limits">Giới hạn lỗ–cầu–gập tường minh (nhập tay hoặc từ hồ sơ).</param>
    /// <param name="profile">Hồ sơ xưởng — null thì bỏ qua SM-BEND-001 (renvabex Skipped).</param>
    public static SmValidationResult Validate(SmPart part, SmCheckLevel level,
        SmLimits limits, SmProfileHandle? profile)
    {
        // Ctx binds the part and the mm-to-document transform, so every Add call can report its
        // location in the document's own units.
        var x = new Ctx { Part = part, Back = part.Pattern.FromMmXY };
        x.R.Level = level;

        SmFlatPattern p = part.Pattern;
        double t = p.ThicknessMm;
        // The tolerance is floored at 1e-6 so that a zero or negative document tolerance still
        // gives a positive bound for the length, flatness and gap tests.
        double tol = Math.Max(p.DocToleranceMm, 1e-6);
        Transform toMm = p.ToMmXY;

        // Identity and material checks do not depend on geometry, so their issues appear even when
        // the geometry is broken.
        CheckData(x, profile);

        // ── trên HÌNH ───────────────────────────────────────────────────────────────────────
        x.Check("SM-001");
        // The negated finite test together with t > 0 rejects NaN, infinity, zero and negative
        // values. The result also gates the hole checks further down.
        bool thicknessOk = double.IsFinite(t) && t > 0;
        if (!thicknessOk)
        {
            // The severity is fixed at Fatal here, so the check level cannot soften it.
            x.Add("SM-001", SmRuleGroup.Fixed, "Thiếu bề dày.", Point3d.Unset,
                Fmt(t, x.Ci), "> 0", "", "nhập Thickness (mm)", SmSeverity.Fatal);
        }

        var cuts = new List<(SmContour C, Curve Curve, BoundingBox Bb)>();
        // Form contours are checked separately. The remaining contours keep their source order, so
        // cuts[0] is simply the first non-form contour, and CheckCutGeometry rejects the part
        // unless that contour has the Outer role.
        foreach (SmContour c in p.Contours.Where(c => c.Role != SmContourRole.Form))
        {
            // The curve is duplicated before the transform, so the pattern's own geometry stays in
            // document units.
            Curve cv = c.Curve.DuplicateCurve();
            cv.Transform(toMm);
            // The mm bounding box is computed once and reused for sweep pruning, gap prefilters
            // and issue locations.
            cuts.Add((c, cv, cv.GetBoundingBox(true)));
        }

        // This is false when there is no outer boundary first, or when a blocking issue outside
        // the Structure group was raised. Containment problems alone keep it true.
        bool structureOk = CheckCutGeometry(x, cuts, tol);

        // Form contours are only tested for validity, closure and flatness. They never enter the
        // cut list, so duplicate, hole and bend-zone tests skip them.
        foreach (SmContour form in p.Forms)
        {
            Curve? fv = form.Curve.DuplicateCurve();
            fv.Transform(toMm);
            Point3d mid = fv.GetBoundingBox(true).Center;
            if (!fv.IsValid || !fv.IsClosed)
            {
                x.Add("GEO-002", SmRuleGroup.CutGeometry, "Biên hình dập hở hoặc hỏng.", mid, "", "", "",
                    "trải lại khối (SM Flat Pattern)");
            }
            else if (MaxAbsZ(fv) > tol)
            {
                // Flatness is measured only for valid closed form contours, in mm against the
                // tolerance.
                x.Add("GEO-006", SmRuleGroup.CutGeometry,
                    "Biên hình dập không nằm trên mặt phẳng phôi.", mid,
                    "lệch " + Fmt(MaxAbsZ(fv), x.Ci) + " mm", "≤ " + Fmt(tol, x.Ci) + " mm", "", "");
            }
        }

        // A bend entry is kept even when its line is null, so the data checks run for every bend
        // mark while the on-geometry tests skip it.
        var bends = new List<(SmBendMark M, Curve? Ln)>();
        foreach (SmBendMark bm in p.Bends)
        {
            Curve? l = bm.Line?.DuplicateCurve();
            l?.Transform(toMm);
            bends.Add((bm, l));
        }
        // Bend data is always checked. structureOk only switches off the tests that measure bend
        // lines against the outer boundary.
        CheckBendData(x, bends, cuts, tol, structureOk);

        // A broken boundary or a missing thickness would make distance and size limits
        // meaningless, so those rules are recorded as skipped instead.
        if (!structureOk || !thicknessOk)
        {
            // Hình hỏng → bỏ qua kiểm lỗ/cầu/lỗ–gập.
            x.R.Skipped.Add("Quy tắc lỗ / cầu vật liệu / lỗ–gập: bỏ qua vì biên cắt hoặc bề dày hỏng — sửa lỗi hình học trước.");
        }
        else
        {
            CheckHoles(x, cuts, t, tol, limits);
            CheckHoleToBend(x, cuts, bends, t, tol, limits);
        }
        // The stock and radius checks need only the material, the thickness and the bend data, so
        // they run even when the geometry failed.
        CheckStockAndRadius(x, bends, t, profile);
        CheckRelief(x, bends);
        x.R.Skipped.Add("SM-BEND-006 cánh tối thiểu — cần dữ liệu máy/dao (Đợt 5).");

        // The report is built last because it counts the issues and lists the skipped notes
        // gathered by every earlier step.
        x.R.Report = BuildReport(x, limits);
        return x.R;
    }

    /// <summary>Dữ liệu + căn cứ: định danh, kho vật liệu, nhãn MẪU.</summary>
    private static void CheckData(Ctx x, SmProfileHandle? profile)
    {
        SmPart part = x.Part;
        // All five codes are recorded as checked up front, whether or not any issue follows.
        x.Check("SM-DATA-001", "SM-DATA-002", "SM-DATA-003", "SM-DATA-004", "SM-DATA-005");

        // An empty ID and a malformed ID give different messages under the same code.
        if (part.PartId.Length == 0)
        {
            x.Add("SM-DATA-001", SmRuleGroup.DataIdentity, "Thiếu Part ID.", Point3d.Unset,
                "", "", "", "đặt Part ID ổn định, ví dụ BRACKET-001");
        }
        else if (!IsValidPartId(part.PartId))
        {
            x.Add("SM-DATA-001", SmRuleGroup.DataIdentity,
                "Part ID '" + part.PartId + "' có ký tự không dùng được làm tên file.", Point3d.Unset,
                "", "A–Z a–z 0–9 . _ - (tối đa 64)", "", "đổi Part ID");
        }

        // A null Material means none was resolved. The message tells apart typed text that was not
        // found from nothing typed at all.
        if (part.Material is null)
        {
            x.Add("SM-DATA-002", SmRuleGroup.DataIdentity,
                part.MaterialText.Length > 0
                    ? "Vật liệu '" + part.MaterialText + "' không có trong hồ sơ xưởng."
                    : "Thiếu vật liệu.",
                Point3d.Unset, "", "", "", "nối SM Material hoặc nhập mã có trong hồ sơ");
        }

        if (part.Revision.Length == 0)
        {
            x.Add("SM-DATA-003", SmRuleGroup.DataRevision, "Thiếu revision.", Point3d.Unset,
                "", "", "", "đặt Revision, ví dụ A");
        }
        else if (!IsValidRevision(part.Revision))
        {
            x.Add("SM-DATA-003", SmRuleGroup.DataRevision,
                "Revision '" + part.Revision + "' không hợp lệ.", Point3d.Unset,
                "", "1–8 ký tự A–Z 0–9", "", "");
        }

        // Zero and negative quantities are both reported.
        if (part.Quantity <= 0)
        {
            x.Add("SM-DATA-004", SmRuleGroup.DataIdentity, "Số lượng phải > 0.", Point3d.Unset,
                part.Quantity.ToString(x.Ci), "> 0", "", "");
        }

        // Any one of the three sample flags raises a single SM-DATA-005 issue. A null material or
        // null profile counts as not sample.
        bool sample = part.Material?.FromSample == true
            || part.Pattern.ProfileIsSample
            || profile?.IsSample == true;
        if (sample)
        {
            x.Add("SM-DATA-005", SmRuleGroup.ProvenanceManual,
                "Dữ liệu lấy từ hồ sơ MẪU chưa kiểm.", Point3d.Unset,
                "", "", "SampleProfile 'MAU-CHUA-KIEM'",
                "đặt hồ sơ xưởng thật ở %LocalAppData%\\ITool\\sheetmetal hoặc nối input Profile");
        }
    }

    /// <summary>
    /// SM-GEO-001..005,007: từng biên cắt + đối chiếu cặp + biên chứa/chứa trong.
    /// Trả true nếu không có lỗi chặn ngoài nhóm Structure (điều kiện cho kiểm lỗ và đường gập).
    /// </summary>
    private static bool CheckCutGeometry(Ctx x, List<(SmContour C, Curve Curve, BoundingBox Bb)> cuts, double tol)
    {
        // All seven geometry codes are marked as checked even if the method returns at the next
        // test.
        x.Check("GEO-001", "GEO-002", "GEO-003", "GEO-004", "GEO-005", "GEO-006", "GEO-007");
        // The issue count is taken here so that the later blocking tests look only at issues this
        // method added, not at earlier data issues.
        int before = x.R.Issues.Count;

        // With no cuts, or a non-outer contour first, the per-contour, duplicate and containment
        // tests are all skipped and false is returned.
        if (cuts.Count == 0 || cuts[0].C.Role != SmContourRole.Outer)
        {
            x.Add("GEO-002", SmRuleGroup.CutGeometry, "Không có biên ngoài.",
                Point3d.Unset, "", "", "", "");
            return false;
        }

        // ── từng biên ───────────────────────────────────────────────────────────────────────
        foreach ((SmContour c, Curve cv, BoundingBox bb) in cuts)
        {
            string word = RoleName(c.Role);
            Point3d mid = bb.IsValid ? bb.Center : Point3d.Unset;

            // An invalid curve skips its remaining tests. The duplicate sweep also ignores it
            // through its IsValid check.
            if (!cv.IsValid)
            {
                x.Add("GEO-001", SmRuleGroup.CutGeometry, word + " không hợp lệ.", mid, "",
                    "", "", "sửa curve trong Rhino (_Check)");
                continue;
            }

            double len = cv.GetLength();
            // A near-zero length gets a fixed Error severity and skips the closure, flatness and
            // self-intersection tests.
            if (len <= tol)
            {
                x.Add("GEO-005", SmRuleGroup.Fixed, word + " dài ≈ 0.", mid,
                    Fmt(len, x.Ci) + " mm", "> " + Fmt(tol, x.Ci) + " mm", "", "", SmSeverity.Error);
                continue;
            }

            if (!cv.IsClosed)
            {
                // The gap reported is the straight distance between the start and end points, and
                // the issue is placed at the end point.
                double gap = cv.PointAtStart.DistanceTo(cv.PointAtEnd);
                x.Add("GEO-002", SmRuleGroup.CutGeometry,
                    word + " HỞ — máy cắt không khép được đường cắt.", cv.PointAtEnd,
                    "hở " + Fmt(gap, x.Ci) + " mm", "", "", "nối kín (_Join / _CloseCrv)");
            }

            // The curves are already in mm XY, so any |z| above the tolerance means the contour
            // has left the blank's plane.
            double z = MaxAbsZ(cv);
            if (z > tol)
            {
                x.Add("GEO-006", SmRuleGroup.CutGeometry,
                    word + " không nằm trên mặt phẳng phôi.", mid,
                    "lệch " + Fmt(z, x.Ci) + " mm", "≤ " + Fmt(tol, x.Ci) + " mm", "",
                    "chiếu về mặt phẳng (_Project)");
            }

            // The first intersection event's point is used as the issue location, and the total
            // event count goes into the message.
            var self = Intersection.CurveSelf(cv, tol);
            if (self is not null && self.Count > 0)
            {
                x.Add("GEO-003", SmRuleGroup.CutGeometry,
                    word + " TỰ CẮT (" + self.Count + " điểm).", self[0].PointA, "", "", "",
                    "sửa biên để không tự cắt");
            }
        }

        // ── cặp trùng (sweep theo MinX) ─────────────────────────────────────────────────────
        double pairTol = 10 * tol;
        // Two contours count as duplicates only if all of these hold within pairTol (ten times
        // tol, e.g. 0.01 mm for tol 0.001): their box gap, their length difference and the
        // Hausdorff distance in both directions.
        var pairs = new List<(int I, int J)>();
        // The sweep order covers every cut, the outer contour included, sorted by bounding-box
        // MinX.
        List<int> order = SweepOrder(cuts, 0);
        for (int a = 0; a < order.Count; a++)
        {
            for (int b2 = a + 1; b2 < order.Count; b2++)
            {
                // Normalising to i < j makes each pair come out with the lower index first,
                // whatever the sweep order.
                int i = Math.Min(order[a], order[b2]);
                int j = Math.Max(order[a], order[b2]);
                (_, Curve ci, BoundingBox bi) = cuts[i];
                (_, Curve cj, BoundingBox bj) = cuts[j];
                // Later entries start at an equal or greater MinX. Once one starts beyond this
                // contour's MaxX plus pairTol, no later one can be close, so the inner loop stops.
                if (cuts[order[b2]].Bb.Min.X > cuts[order[a]].Bb.Max.X + pairTol) break;
                if (!ci.IsValid || !cj.IsValid || Gap(bi, bj) > pairTol) continue;

                double li = ci.GetLength(), lj = cj.GetLength();
                // This is a cheap rejection before sampling. For example, with li = 100 and
                // pairTol = 0.01, the allowed difference is max(0.01, 0.0001) = 0.01 mm.
                if (Math.Abs(li - lj) > Math.Max(pairTol, 1e-6 * li)) continue;
                // Both directions are needed because a short curve lying along part of a longer
                // one has a small distance one way but a large one the other way.
                if (Hausdorff(ci, cj, 24) > pairTol || Hausdorff(cj, ci, 24) > pairTol) continue;
                pairs.Add((i, j));
            }
        }
        // Sorting the pairs makes the report order independent of the MinX sweep.
        foreach ((int i, int j) in pairs.OrderBy(d => d.I).ThenBy(d => d.J))
        {
            x.Add("GEO-004", SmRuleGroup.CutGeometry,
                RoleName(cuts[i].C.Role) + " và " + RoleName(cuts[j].C.Role)
                + " TRÙNG nhau — máy sẽ cắt hai lần.", cuts[i].Bb.Center, "", "", "",
                "xoá một trong hai (_SelDup)");
        }

        // Có LỖI CHẶN → không quét quan hệ bao/chứa (GEO-007): lỗi tầng hai chỉ hiện khi tầng một sạch.
        if (x.R.Issues.Skip(before).Any(i => SmIssueMatrix.Blocks(i.Severity)))
        {
            // Blocking geometry issues end the method here, so GEO-007 is reported only once the
            // per-contour and duplicate tests are clean.
            return false;
        }

        // ── GEO-007 quan hệ bao/chứa (biên ngoài phải bao mọi biên trong) ───────────────────
        Curve outer = cuts[0].Curve;
        // Each inner contour must be AInsideB relative to the outer one. Any other result, whether
        // crossing, outside or something else, is reported in the Structure group.
        for (int i = 1; i < cuts.Count; i++)
        {
            (SmContour ci, Curve cv, BoundingBox bv) = cuts[i];
            // WorldXY is the right plane because all curves were moved to the mm XY plane.
            RegionContainment rc = Curve.PlanarClosedCurveRelationship(cv, outer, Plane.WorldXY, tol);
            if (rc != RegionContainment.AInsideB)
            {
                x.Add("GEO-007", SmRuleGroup.Structure,
                    RoleName(ci.Role) + (rc == RegionContainment.MutualIntersection
                       ? " CẮT biên ngoài."
                       : " nằm NGOÀI biên ngoài (đảo rời?)."),
                    bv.Center, "", "", "",
                    "mỗi chi tiết một biên ngoài; lỗ phải nằm hẳn bên trong");
            }
        }
        // Only the inner contours, from index 1 on, are paired. Any relation other than Disjoint,
        // meaning nesting or crossing, is reported.
        List<int> inner = SweepOrder(cuts, 1);
        for (int a = 0; a < inner.Count; a++)
        {
            for (int b2 = a + 1; b2 < inner.Count; b2++)
            {
                (SmContour ca, Curve cva, BoundingBox bva) = cuts[inner[a]];
                (SmContour cb2, Curve cvb, BoundingBox bvb) = cuts[inner[b2]];
                // Same MinX early stop as the duplicate sweep, but with reach tol instead of
                // pairTol.
                if (bvb.Min.X > bva.Max.X + tol) break;
                if (Gap(bva, bvb) > tol) continue;
                RegionContainment rc = Curve.PlanarClosedCurveRelationship(cva, cvb, Plane.WorldXY, tol);
                if (rc != RegionContainment.Disjoint)
                {
                    x.Add("GEO-007", SmRuleGroup.Structure,
                        RoleName(ca.Role) + (rc == RegionContainment.MutualIntersection ? " CẮT " : " lồng trong/chứa ")
                        + RoleName(cb2.Role) + ".", bva.Center, "", "", "",
                        "tách hoặc gộp hai biên trong");
                }
            }
        }
        // Structure issues are excluded on purpose, so containment problems do not stop the hole
        // checks. Whether an issue blocks depends on its severity through SmIssueMatrix.Blocks.
        return !x.R.Issues.Skip(before).Any(i => SmIssueMatrix.Blocks(i.Severity) && i.Group != SmRuleGroup.Structure);
    }

    /// <summary>
    /// SM-BEND-002/003/004/007/008/009. Dữ liệu thiếu LUÔN là lỗi — không có khái niệm pass im lặng.
    /// <paramref name="geometryOk"/>: không kiểm đường gập trên hình nếu biên cắt đã hỏng.
    /// </summary>
    private static void CheckBendData(Ctx x,
        List<(SmBendMark M, Curve? Ln)> bends, List<(SmContour C, Curve Curve, BoundingBox Bb)> cuts,
        double tol, bool geometryOk)
    {
        // With no bends, none of the bend codes is recorded as checked.
        if (bends.Count == 0) return;
        x.Check("SM-BEND-002", "SM-BEND-003", "SM-BEND-004", "SM-BEND-007", "SM-BEND-008", "SM-BEND-009");

        var manual = new List<string>();
        var standard = new List<string>();

        foreach ((SmBendMark m, Curve? ln) in bends)
        {
            // Without a line, the location stays Unset and the issue carries no point.
            Point3d mid = ln is not null ? ln.PointAt(ln.Domain.Mid) : Point3d.Unset;

            // The comparisons are negated so that NaN fails too. Angles of 0 or 360 are reported,
            // while 90 passes.
            if (!(m.AngleDeg > 0) || !(m.AngleDeg < 360))
            {
                x.Add("SM-BEND-002", SmRuleGroup.Fixed, m.Id + ": góc gập ngoài (0°; 360°).", mid,
                    Fmt(m.AngleDeg, x.Ci) + "°", "0° < α < 360°", "", "", SmSeverity.Error);
            }

            // A bend without a rule gets a fixed Fatal severity, whatever the check level.
            if (m.Provenance == SmProvenance.Unknown || !double.IsFinite(m.AllowanceMm))
            {
                x.Add("SM-BEND-003", SmRuleGroup.Fixed, m.Id + ": không có luật bù gập.", mid,
                    "", "", "", "", SmSeverity.Fatal);
            }

            // A NaN K-factor is skipped. The 1e-9 margin lets exactly 0.5 pass.
            if (double.IsFinite(m.KFactor) && m.KFactor > 0.5 + 1e-9)
            {
                x.Add("SM-BEND-007", SmRuleGroup.Advisory,
                    m.Id + ": K > 0,5 — lớp trung hoà vượt giữa tấm (phi vật lý với uốn).", mid,
                    Fmt(m.KFactor, x.Ci), "≤ 0,5", "", "chỉ dùng nếu là số hiệu chỉnh đo được");
            }

            // Bend IDs are collected so that each provenance kind gets one summary issue after the
            // loop, not one issue per bend.
            if (m.Provenance == SmProvenance.Manual) manual.Add(m.Id);
            else if (m.Provenance is SmProvenance.StandardFormula or SmProvenance.BuiltInTable)
                standard.Add(m.Id + " (" + m.Rule + ")");

            // The on-geometry tests need a bend line and sound cut geometry, because cuts[0] is
            // then known to be a valid outer boundary.
            if (ln is null || !geometryOk) continue;
            if (ln.GetLength() <= tol)
            {
                x.Add("SM-BEND-008", SmRuleGroup.Advisory, m.Id + ": đường gập dài ≈ 0.", mid, "", "", "");
                continue;
            }
            (_, Curve outer, _) = cuts[0];
            // The endpoint reach has a 0.05 mm floor. For tol 0.001 it is max(0.05, 0.01) = 0.05
            // mm.
            double edgeTol = Math.Max(0.05, 10 * tol);
            double ds = Distance(outer, ln.PointAtStart), de = Distance(outer, ln.PointAtEnd);
            // A midpoint lying on the outer boundary means the bend line coincides with the cut.
            // Otherwise each endpoint must lie within edgeTol of the boundary. The larger
            // shortfall is reported, at the start point when the start fails.
            if (Distance(outer, mid) <= tol)
            {
                x.Add("SM-BEND-008", SmRuleGroup.Advisory, m.Id + ": đường gập TRÙNG biên cắt.", mid, "", "", "",
                    "đường gập phải nằm trong phôi, trên layer gập");
            }
            else if (ds > edgeTol || de > edgeTol)
            {
                x.Add("SM-BEND-008", SmRuleGroup.Advisory, m.Id + ": đường gập không chạy từ biên tới biên.",
                    ds > edgeTol ? ln.PointAtStart : ln.PointAtEnd,
                    "hụt " + Fmt(Math.Max(ds, de), x.Ci) + " mm", "≤ " + Fmt(edgeTol, x.Ci) + " mm", "");
            }
        }

        // All manual-rule bends are listed in a single issue.
        if (manual.Count > 0)
        {
            x.Add("SM-BEND-004", SmRuleGroup.ProvenanceManual,
                "Luật gập nhập tay: " + string.Join(", ", manual) + ".", Point3d.Unset, "", "",
                "K-factor gõ ở component", "dùng Rule = 3 (hồ sơ xưởng) cho sản xuất");
        }
        if (standard.Count > 0)
        {
            x.Add("SM-BEND-009", SmRuleGroup.ProvenanceStandard,
                "Bù gập theo công thức/bảng chuẩn, chưa hiệu chỉnh theo máy: " + string.Join(", ", standard) + ".",
                Point3d.Unset, "", "", "", "hiệu chỉnh bằng chi tiết thử, khai vào hồ sơ xưởng");
        }
    }

    /// <summary>
    /// SM-RELIEF-001: đầu vùng gập nằm trong vật liệu phẳng (không thoát ra biên phôi) cần relief,
    /// nếu không gập sẽ rách góc. Phôi không mang vùng gập → renvabex Skipped.
    /// </summary>
    private static void CheckRelief(Ctx x, List<(SmBendMark M, Curve? Ln)> bends)
    {
        // With no bends, relief is neither checked nor noted as skipped.
        if (bends.Count == 0) return;
        // The rule is skipped only when every bend lacks a region. If even one has a region, all
        // bends are judged by their missing-relief flags.
        if (bends.All(b => b.M.Region is null))
        {
            // Phôi cũ / nhập tay không mang vùng gập — bỏ qua (renvabex Skipped) thay vì coi
            // "không có dữ liệu" là "thiếu relief".
            x.R.Skipped.Add("SM-RELIEF-001: phôi không mang vùng gập (phôi cũ / nhập tay) — trải lại bằng SM Flat Pattern để kiểm relief.");
            return;
        }
        x.Check("SM-RELIEF-001");
        foreach ((SmBendMark m, Curve? ln) in bends)
        {
            // When both ends lack relief, the issue is placed at the line's start point.
            if (!m.MissingReliefAtStart && !m.MissingReliefAtEnd) continue;   // không đầu nào thiếu relief
            x.Add("SM-RELIEF-001", SmRuleGroup.BendZone,
                m.Id + ": đầu vùng gập nằm trong vật liệu phẳng"
                + (m.MissingReliefAtStart && m.MissingReliefAtEnd ? " (cả hai đầu)" : "")
                + " — thiếu relief, gập sẽ rách góc.",
                ln is null ? Point3d.Unset : m.MissingReliefAtStart ? ln.PointAtStart : ln.PointAtEnd,
                "", "", "", "thêm relief (SM Corner Relief / Auto relief của SM Edge Flange) hoặc cho cánh chạy hết cạnh");
        }
    }

    /// <summary>
    /// SM-BEND-005 (lỗ–vùng gập). Nửa vùng gập = AllowanceMm / 2 quanh đường gập.
    ///   Biên cắt vào vùng gập → BendZone; mép cách vùng gập dưới HoleBendFactor·t + r → Process.
    /// </summary>
    private static void CheckHoleToBend(Ctx x,
        List<(SmContour C, Curve Curve, BoundingBox Bb)> cuts, List<(SmBendMark M, Curve? Ln)> bends,
        double t, double tol, SmLimits limits)
    {
        // At least one inner contour is needed, because index 0 is the outer boundary.
        if (bends.Count == 0 || cuts.Count < 2) return;
        x.Check("SM-BEND-005");

        foreach ((SmBendMark m, Curve? ln) in bends)
        {
            if (ln is null) continue;
            // A negative allowance is clamped to 0, so the zone has zero width.
            double half = Math.Max(m.AllowanceMm, 0) / 2;
            // The clearance is the factor times thickness plus inside radius. For example, 2 · 1.5
            // + 1 = 4 mm.
            double safe = limits.HoleBendFactor * t + m.InsideRadiusMm;
            BoundingBox bl = ln.GetBoundingBox(true);

            for (int i = 1; i < cuts.Count; i++)
            {
                (SmContour c, Curve cv, BoundingBox bb) = cuts[i];
                // The box prefilter skips contours that cannot come within half + safe + tol of
                // the bend line.
                if (Gap(bl, bb) > half + safe + tol) continue;
                // dist is the shortest distance from the contour to the bend centre line. If
                // ClosestPoints fails, the contour is skipped.
                if (!cv.ClosestPoints(ln, out Point3d ch, out Point3d cl)) continue;
                double dist = ch.DistanceTo(cl);
                Point3d mid = 0.5 * (ch + cl);
                // Example with half 1.5 and safe 4: dist 1.0 is inside the zone (BendZone), dist
                // 4.0 leaves 2.5 mm of edge clearance (Process), and dist 6.0 passes.
                if (dist < half - tol)
                {
                    x.Add("SM-BEND-005", SmRuleGroup.BendZone,
                        RoleName(c.Role) + " cắt VÀO vùng gập " + m.Id + " — biên sẽ méo khi gập.", mid,
                        "cách tâm gập " + Fmt(dist, x.Ci) + " mm",
                        "≥ nửa vùng gập " + Fmt(half, x.Ci) + " mm + " + Fmt(safe, x.Ci) + " mm",
                        limits.SourceText, "dời lỗ ra khỏi vùng gập hoặc cắt sau khi gập");
                }
                else if (dist - half < safe - 1e-9)
                {
                    x.Add("SM-BEND-005", SmRuleGroup.Process, RoleName(c.Role) + " gần vùng gập " + m.Id + ".", mid,
                        "mép lỗ → mép vùng gập " + Fmt(dist - half, x.Ci) + " mm",
                        Fmt(limits.HoleBendFactor, x.Ci) + "·t + r = " + Fmt(safe, x.Ci) + " mm",
                        limits.SourceText, "dời lỗ xa hơn hoặc thêm rãnh thoát");
                }
            }
        }
    }

    /// <summary>SM-003 (bề dày kho) + SM-BEND-001 (bán kính trong theo luật gập của hồ sơ).</summary>
    private static void CheckStockAndRadius(Ctx x,
        List<(SmBendMark M, Curve? Ln)> bends, double t, SmProfileHandle? profile)
    {
        SmMaterial? mat = x.Part.Material;
        // NaN thickness fails !(t > 0). Both SM-003 and SM-BEND-001 are then noted as skipped.
        if (mat is null || !(t > 0)) { x.R.Skipped.Add("SM-003 / SM-BEND-001: chưa có vật liệu hoặc bề dày."); return; }
        x.Check("SM-003");

        // The result has three states: false means not in stock, null means no stock list is
        // declared, and true passes silently.
        bool? inStock = SmProfiles.IsStockThickness(mat, t);
        if (inStock == false)
        {
            x.Add("SM-003", SmRuleGroup.Process, "Bề dày " + Fmt(t, x.Ci) + " mm không có trong kho " + mat.Id + ".", Point3d.Unset,
                Fmt(t, x.Ci) + " mm",
                string.Join(" / ", mat.StockThicknessMm.Select(v => Fmt(v, x.Ci))) + " mm",
                "hồ sơ " + (mat.FromSample ? "MẪU" : mat.ProfileId), "chọn bề dày có trong kho hoặc khai thêm vào hồ sơ");
        }
        else if (inStock is null) x.R.Skipped.Add("SM-003: hồ sơ không khai bề dày kho cho " + mat.Id + ".");

        if (bends.Count == 0) return;
        // Without a profile, bends are never checked against radius rules.
        if (profile is null) { x.R.Skipped.Add("SM-BEND-001: không có hồ sơ xưởng."); return; }
        // When every bend is sharp, SM-BEND-001 is neither checked nor noted as skipped.
        if (bends.All(b => b.M.Sharp)) return;   // bẻ gấp — không dùng bảng gập
        if (!SmProfiles.TryRadiusRange(profile, mat.Id, t, out double rmin, out double rmax, out string? ruleCtx))
        { x.R.Skipped.Add("SM-BEND-001: hồ sơ không có luật gập (BendRules) cho " + mat.Id + " dày " + Fmt(t, x.Ci) + " mm."); return; }
        x.Check("SM-BEND-001");

        // Non-sharp bends outside [rmin, rmax], with 1e-6 slack, are reported. An infinite rmax is
        // printed as ∞.
        foreach ((SmBendMark m, Curve? ln) in bends.Where(e => !e.M.Sharp && (e.M.InsideRadiusMm < rmin - 1e-6
                || e.M.InsideRadiusMm > rmax + 1e-6)))
        {
            x.Add("SM-BEND-001", SmRuleGroup.Process,
                m.Id + ": bán kính trong nằm ngoài miền luật gập của hồ sơ.", ln?.PointAt(ln.Domain.Mid) ?? Point3d.Unset,
                "R " + Fmt(m.InsideRadiusMm, x.Ci) + " mm",
                Fmt(rmin, x.Ci) + " ≤ R ≤ " + (double.IsInfinity(rmax) ? "∞" : Fmt(rmax, x.Ci)) + " mm",
                "hồ sơ " + profile.Id + " / luật " + ruleCtx, "đổi bán kính hoặc chọn dao/quy trình đã duyệt");
        }
    }

    private static void CheckHoles(Ctx x,
        List<(SmContour C, Curve Curve, BoundingBox Bb)> cuts, double t, double tol, SmLimits limits)
    {
        // Only inner contours are tested, so a part with just the outer boundary returns at once.
        if (cuts.Count < 2) return;
        x.Check("SM-HOLE-001", "SM-HOLE-002", "SM-HOLE-003");

        // All three limits scale with thickness. For example, a factor of 1.5 with t = 2 gives 3
        // mm.
        double minHole = limits.MinHoleFactor * t;
        double edgeWeb = limits.EdgeWebFactor * t;
        double holeWeb = limits.HoleWebFactor * t;
        Curve outer = cuts[0].Curve;

        for (int i = 1; i < cuts.Count; i++)
        {
            (SmContour c, Curve cv, BoundingBox bb) = cuts[i];
            // A NaN size skips the size test. Hole contours are worded as a diameter, and other
            // roles as a width.
            if (double.IsFinite(c.SizeMm) && c.SizeMm < minHole - 1e-9)
            {
                x.Add("SM-HOLE-001", SmRuleGroup.Process,
                    (c.Role == SmContourRole.Hole ? "Lỗ Ø" : "Rãnh rộng ")
                    + Fmt(c.SizeMm, x.Ci) + " mm nhỏ hơn giới hạn.", bb.Center,
                    Fmt(c.SizeMm, x.Ci) + " mm",
                    Fmt(limits.MinHoleFactor, x.Ci) + "·t = " + Fmt(minHole, x.Ci) + " mm",
                    limits.SourceText, "tăng kích thước hoặc khoan/đột sau");
            }

            // The edge web is the shortest distance from the contour to the outer boundary. If
            // ClosestPoints fails, the test is skipped.
            if (cv.ClosestPoints(outer, out Point3d ch, out Point3d op))
            {
                double d = ch.DistanceTo(op);
                if (d < edgeWeb - 1e-9)
                {
                    x.Add("SM-HOLE-002", SmRuleGroup.Process, RoleName(c.Role) + " sát mép.",
                        0.5 * (ch + op), "cầu " + Fmt(d, x.Ci) + " mm",
                        Fmt(limits.EdgeWebFactor, x.Ci) + "·t = " + Fmt(edgeWeb, x.Ci) + " mm",
                        limits.SourceText, "dời lỗ vào trong");
                }
            }
        }

        // A box gap of at least holeWeb is a lower bound on the curve gap, so those pairs are
        // skipped before computing closest points.
        List<int> order = SweepOrder(cuts, 1);
        for (int a = 0; a < order.Count; a++)
        {
            for (int b2 = a + 1; b2 < order.Count; b2++)
            {
                (SmContour ca, Curve cva, BoundingBox bva) = cuts[order[a]];
                (SmContour cb2, Curve cvb, BoundingBox bvb) = cuts[order[b2]];
                if (bvb.Min.X > bva.Max.X + holeWeb) break;
                if (Gap(bva, bvb) >= holeWeb) continue;
                if (!cva.ClosestPoints(cvb, out Point3d ca0, out Point3d cb0)) continue;
                double d = ca0.DistanceTo(cb0);
                if (d < holeWeb - 1e-9)
                {
                    x.Add("SM-HOLE-003", SmRuleGroup.Process,
                        RoleName(ca.Role) + " và " + RoleName(cb2.Role) + " sát nhau.", 0.5 * (ca0 + cb0),
                        "cầu " + Fmt(d, x.Ci) + " mm",
                        Fmt(limits.HoleWebFactor, x.Ci) + "·t = " + Fmt(holeWeb, x.Ci) + " mm",
                        limits.SourceText, "giãn khoảng cách lỗ");
                }
            }
        }
    }

    private static string BuildReport(Ctx x, SmLimits limits)
    {
        var r = x.R; var p = x.Part; var ci = x.Ci;
        var sb = new StringBuilder();
        // A missing ID or material is shown as a placeholder, so the header line is always
        // present.
        sb.AppendLine("PART: " + (p.PartId.Length > 0 ? p.PartId : "(chưa có)")
            + (p.Revision.Length > 0 ? "  REV " + p.Revision : "")
            + " · " + (p.MaterialId.Length > 0 ? p.MaterialId : "?")
            + " · t " + Fmt(p.Pattern.ThicknessMm, ci) + " mm"
            + " · cấp kiểm " + SmIssueMatrix.LevelName(r.Level));
        // The status text comes from the result, and the counts are made per severity value.
        sb.AppendLine(string.Format(ci, "TRẠNG THÁI: {0} — {1} FATAL, {2} ERROR, {3} WARNING, {4} INFO",
            r.Status,
            r.Issues.Count(i => i.Severity == SmSeverity.Fatal), r.Issues.Count(i => i.Severity == SmSeverity.Error),
            r.Issues.Count(i => i.Severity == SmSeverity.Warning), r.Issues.Count(i => i.Severity == SmSeverity.Info)));
        // Khai căn cứ số: giới hạn Process phải nói rõ là lấy từ đâu.
        sb.AppendLine(string.Format(ci, "Giới hạn: lỗ ≥ {0}·t · cầu lỗ–mép ≥ {1}·t · cầu lỗ–lỗ ≥ {2}·t · mép lỗ → vùng gập ≥ {3}·t + r ({4})",
            Fmt(limits.MinHoleFactor, ci), Fmt(limits.EdgeWebFactor, ci), Fmt(limits.HoleWebFactor, ci),
            Fmt(limits.HoleBendFactor, ci), limits.SourceText));
        if (p.Pattern.RuleSummary.Length > 0) sb.AppendLine("Bù gập: " + p.Pattern.RuleSummary);

        // Issues are sorted by descending severity value, then ordinally by code, so the output
        // order is stable.
        foreach (SmIssue i in r.Issues.OrderByDescending(i => i.Severity).ThenBy(i => i.Code, StringComparer.Ordinal))
            sb.AppendLine(i.Line(ci));

        // Each passed code gets its title when SmIssueMatrix has one.
        List<string> passed = r.PassedCodes.ToList();
        if (passed.Count > 0)
        {
            sb.AppendLine("ĐẠT: " + string.Join(" · ",
                passed.Select(c => c + (SmIssueMatrix.Titles.TryGetValue(c, out string? t) ? " " + t : ""))));
        }
        foreach (string s in r.Skipped) sb.AppendLine("BỎ QUA: " + s);
        // TrimEnd removes the final line break left by AppendLine.
        return sb.ToString().TrimEnd();
    }

    // ─────────────────────────────────────────────────────────────────────────────────────────
    private static string RoleName(SmContourRole role) => role switch
    {
        SmContourRole.Outer => "Biên ngoài",
        SmContourRole.Hole => "Lỗ tròn",
        SmContourRole.Slot => "Rãnh",
        _ => "Lỗ khoét",
    };

    /// <summary>
    /// Prints at most three decimals with trailing zeros dropped, using the culture's separator.
    /// For example, 1.5 prints as "1,5" under a comma culture. NaN and infinity print "?".
    /// </summary>
    internal static string Fmt(double v, CultureInfo ci)
        => double.IsFinite(v) ? v.ToString("0.###", ci) : "?";

    /// <summary>Max |z| trên biên: lấy mẫu 64 điểm theo tham số + điểm kiểm soát NURBS.</summary>
    private static double MaxAbsZ(Curve c)
    {
        // The two endpoints and 63 interior samples at 1/64 to 63/64 of the domain are taken. For
        // a NURBS curve, the control points are added as well, and their |z| bounds the curve's
        // |z|.
        double m = Math.Max(Math.Abs(c.PointAtStart.Z), Math.Abs(c.PointAtEnd.Z));
        for (int i = 1; i < 64; i++)
            m = Math.Max(m, Math.Abs(c.PointAt(c.Domain.ParameterAt(i / 64.0)).Z));
        if (c is NurbsCurve nc)
            foreach (Rhino.Geometry.ControlPoint cp in nc.Points)
                m = Math.Max(m, Math.Abs(cp.Location.Z));
        return m;
    }

    private static double Gap(BoundingBox a, BoundingBox b)
    {
        // This is the XY distance between two boxes, and 0 when they overlap. Z is ignored. For
        // example, x ranges [0,1] and [3,4] with overlapping y give 2.
        double dx = Math.Max(0, Math.Max(a.Min.X - b.Max.X, b.Min.X - a.Max.X));
        double dy = Math.Max(0, Math.Max(a.Min.Y - b.Max.Y, b.Min.Y - a.Max.Y));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Chỉ số cut từ start trở đi, xếp tăng theo MinX (early-stop cho sweep).</summary>
    private static List<int> SweepOrder(List<(SmContour C, Curve Curve, BoundingBox Bb)> cuts, int start)
        => Enumerable.Range(start, Math.Max(0, cuts.Count - start)).OrderBy(i => cuts[i].Bb.Min.X).ToList();

    /// <summary>Khoảng cách Hausdorff một chiều from→to (lấy mẫu trên from).</summary>
    private static double Hausdorff(Curve from, Curve to, int samples)
    {
        // samples + 1 points, both ends included, are taken on from. A failed closest point yields
        // infinity, so that pair is never treated as a duplicate.
        double h = 0;
        for (int i = 0; i <= samples; i++)
        {
            Point3d p = from.PointAt(from.Domain.ParameterAt(i / (double)samples));
            h = Math.Max(h, Distance(to, p)) ;
        }
        return h;
    }

    private static double Distance(Curve c, Point3d p)
    {
        // Infinity on failure makes every threshold test treat the point as far away.
        if (!c.ClosestPoint(p, out double t)) return double.PositiveInfinity;
        return c.PointAt(t).DistanceTo(p);
    }

    /// <summary>
    /// Holds the mutable state for one Validate call. Every check appends to the same result
    /// through it.
    /// </summary>
    private sealed class Ctx
    {
        /// <summary>
        /// Maps mm XY points back to document coordinates for issue locations.
        /// </summary>
        public Transform Back;
        public SmValidationResult R = new SmValidationResult();
        public SmPart Part = new SmPart();
        /// <summary>
        /// Uses the current culture, so numbers in messages and the report follow the user's
        /// locale.
        /// </summary>
        public CultureInfo Ci = CultureInfo.CurrentCulture;

        public void Add(string code, SmRuleGroup group, string message, Point3d atMm,
            string value = "", string limit = "", string source = "", string action = "",
            SmSeverity? fixedSeverity = null)
        {
            // Unset locations are left untouched. Valid mm points are moved back into document
            // space.
            Point3d at = atMm;
            if (at.IsValid) at.Transform(Back);
            R.Issues.Add(new SmIssue
            {
                Code = code,
                Group = group,
                Severity = fixedSeverity ?? SmIssueMatrix.Resolve(group, R.Level),
                Message = message,
                Value = value,
                Limit = limit,
                Source = source,
                Action = action,
                PartId = Part.PartId,
                Location = at,
            });
        }

        public void Check(params string[] codes)
        {
            // Codes are recorded without regard to whether any issue was added.
            foreach (string c in codes) R.Checked.Add(c);
        }
    }
}
