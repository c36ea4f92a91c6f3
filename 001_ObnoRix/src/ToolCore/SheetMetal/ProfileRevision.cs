using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ToolCore.SheetMetal;

/// <summary>
/// Phiên bản hồ sơ chế tạo, và phép so sánh hai hồ sơ kiểu "diff".
///
/// <para>Dùng một dấu vân tay thay vì một con số phiên bản, vì hai hồ sơ trên hai máy khác nhau có thể
/// bị gán cùng "phiên bản 7" mà thực ra khác nhau — và ngược lại. Bằng chứng cần là: dấu vân tay của
/// hồ sơ đang chạy trong lệnh này, đối chiếu với dấu vân tay renvabex trên cấu kiện, để biết cấu kiện đang
/// được đánh giá bởi hồ sơ nào.</para>
///
/// <para>Vân tay tính trên một dạng CHUẨN: mỗi giá trị một dòng, xếp theo khóa, bất kể thứ tự các hàng.</para>
/// </summary>
public static class ProfileRevision
{
    /// <summary>Dấu vân tay SHA256 (toàn bộ chuỗi hex) của hồ sơ.</summary>
    public static string Signature(ManufacturingProfileDocument profile)
    {
        // The hash covers exactly the Canonical text, so any change to key names, separators or
        // number formatting in Flatten changes every stored signature even when no profile value
        // changed.
        string canonical = Canonical(profile);
        using var sha = SHA256.Create();
        // UTF-8 is fixed so the same profile yields the same bytes, and hence the same hash, on
        // every machine regardless of its default code page.
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(canonical));
        var sb = new StringBuilder(hash.Length * 2);
        foreach (byte b in hash)
        {
            // Lowercase hex, two digits per byte, gives a 64-character string; an uppercase or
            // unpadded form would not compare equal to a stored signature.
            sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }

    /// <summary>Dạng chuẩn của hồ sơ: "đường-dẫn=giá-trị", mỗi dòng một giá trị đơn, đã sắp thứ tự.</summary>
    public static string Canonical(ManufacturingProfileDocument profile)
    {
        // Keys come back in ordinal order, so the text does not depend on the order rows were
        // added or loaded.
        SortedDictionary<string, string> flat = Flatten(profile);
        var sb = new StringBuilder();
        foreach (KeyValuePair<string, string> kv in flat)
        {
            // A '\n' ends every line, including the last; a null profile gives an empty string,
            // which still hashes to a fixed value.
            sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>
    /// So sánh hai hồ sơ, từng trường một. Danh sách rỗng => bằng nhau.
    /// Thêm/xóa một dòng được nêu rõ là "thêm"/"xóa", không để lộ thành vài dòng thay đổi rời rạc.
    /// </summary>
    public static List<ProfileChange> Compare(ManufacturingProfileDocument before, ManufacturingProfileDocument after)
    {
        // Rows are matched by path, which comes from the row Id, so moving a row within its list
        // produces no change, while renaming an Id shows as one removal plus one addition.
        SortedDictionary<string, string> a = Flatten(before);
        SortedDictionary<string, string> b = Flatten(after);

        var changes = new List<ProfileChange>();
        foreach (KeyValuePair<string, string> kv in a)
        {
            if (!b.TryGetValue(kv.Key, out string value))
            {
                // A removed key is reported with an empty "after" value, and an added key with an
                // empty "before", so a key whose value is empty on one side is told apart only by
                // Kind.
                changes.Add(new ProfileChange(ProfileChangeKind.Removed, kv.Key, kv.Value, ""));
            }
            else if (!string.Equals(kv.Value, value, StringComparison.Ordinal))
            {
                changes.Add(new ProfileChange(ProfileChangeKind.Changed, kv.Key, kv.Value, value));
            }
        }

        foreach (KeyValuePair<string, string> kv in b)
        {
            if (!a.ContainsKey(kv.Key))
            {
                changes.Add(new ProfileChange(ProfileChangeKind.Added, kv.Key, "", kv.Value));
            }
        }

        // Sorting by path interleaves removals, changes and additions of the same row, so the
        // output reads row by row rather than by kind.
        return changes.OrderBy(x => x.Path, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Trải hồ sơ thành cặp khóa/giá trị. Danh sách lồng nhau (tên gọi khác, điểm FLC, khổ tấm) được
    /// nối thành một giá trị; riêng lưới trị của bảng trải phẳng được trải thành một khóa cho mỗi ô.
    /// </summary>
    public static SortedDictionary<string, string> Flatten(ManufacturingProfileDocument profile)
    {
        var map = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // A null profile flattens to an empty map, so comparing it with a real profile reports
        // every key as Added or Removed.
        if (profile == null)
        {
            return map;
        }

        Put(map, "SchemaVersion", profile.SchemaVersion);
        Put(map, "ProfileId", profile.ProfileId);
        Put(map, "Revision", profile.Revision);
        Put(map, "EffectiveUtc", profile.EffectiveUtc);

        foreach ((string path, MaterialProfile m) in Keyed(profile.Materials, x => x.Id, "Materials"))
        {
            Put(map, path + ".CanonicalName", m.CanonicalName);
            Put(map, path + ".Aliases", Join(m.Aliases));
            Put(map, path + ".DensityKgM3", m.DensityKgM3);
            Put(map, path + ".TensileMpa", m.TensileMpa);
            Put(map, path + ".YieldMpa", m.YieldMpa);
        }

        foreach ((string path, BendProfileRow r) in Keyed(profile.BendRules, x => x.Id, "BendRules"))
        {
            Put(map, path + ".Priority", r.Priority);
            Put(map, path + ".Enabled", r.Enabled);
            Put(map, path + ".MaterialId", r.MaterialId);
            // Range pairs are stored as one "min..max" key, so a change to either bound shows as a
            // single change.
            Put(map, path + ".Thickness", r.MinimumThicknessMm, r.MaximumThicknessMm);
            Put(map, path + ".InsideRadius", r.MinimumInsideRadiusMm, r.MaximumInsideRadiusMm);
            Put(map, path + ".AllowedSources", Join(r.AllowedSources));
            Put(map, path + ".TableFileName", r.TableFileName);
            Put(map, path + ".TableRevision", r.TableRevision);
            Put(map, path + ".TablePath", r.TablePath);
            Put(map, path + ".KFactor", r.MinimumKFactor, r.MaximumKFactor);
        }

        foreach ((string path, MachineCapabilityRow r) in Keyed(profile.Machines, x => x.Id, "Machines"))
        {
            Put(map, path + ".MachineId", r.MachineId);
            Put(map, path + ".ToolingId", r.ToolingId);
            Put(map, path + ".MaterialId", r.MaterialId);
            Put(map, path + ".Thickness", r.MinimumThicknessMm, r.MaximumThicknessMm);
            Put(map, path + ".VOpeningMm", r.VOpeningMm);
            Put(map, path + ".MaximumTonnageKn", r.MaximumTonnageKn);
            Put(map, path + ".TonnageFormulaId", r.TonnageFormulaId);
            Put(map, path + ".Priority", r.Priority);
            Put(map, path + ".Enabled", r.Enabled);
            Put(map, path + ".InsideRadius", r.MinimumInsideRadiusMm, r.MaximumInsideRadiusMm);
            Put(map, path + ".MaximumBendLengthMm", r.MaximumBendLengthMm);
            Put(map, path + ".MinimumFlangeMm", r.MinimumFlangeMm);
            Put(map, path + ".Angle", r.MinimumAngleDeg, r.MaximumAngleDeg);
            Put(map, path + ".MinimumRelief", r.MinimumReliefWidthMm, r.MinimumReliefDepthMm);
            Put(map, path + ".Gap", r.MinimumGapMm, r.MaximumGapMm);
        }

        foreach ((string path, TonnageFormulaRow r) in Keyed(profile.TonnageFormulas, x => x.Id, "TonnageFormulas"))
        {
            Put(map, path + ".MaterialId", r.MaterialId);
            Put(map, path + ".Coefficient", r.CoefficientKnPerSquareMm);
            Put(map, path + ".SafetyFactor", r.SafetyFactor);
            Put(map, path + ".SourceReference", r.SourceReference);
            Put(map, path + ".Enabled", r.Enabled);
            Put(map, path + ".Thickness", r.MinimumThicknessMm, r.MaximumThicknessMm);
            Put(map, path + ".VOpening", r.MinimumVOpeningMm, r.MaximumVOpeningMm);
        }

        foreach ((string path, FormingPropertiesRow r) in Keyed(profile.FormingProperties, x => x.Id, "FormingProperties"))
        {
            Put(map, path + ".MaterialId", r.MaterialId);
            Put(map, path + ".ThicknessMm", r.ThicknessMm);
            Put(map, path + ".K", r.StrengthCoefficientMpa);
            Put(map, path + ".n", r.HardeningExponent);
            Put(map, path + ".e0", r.PreStrain);
            Put(map, path + ".r", r.R0, r.R45, r.R90);
            // The point count is kept beside the joined curve so that dropping a null point still
            // shows up: the count includes nulls while the curve text skips them.
            Put(map, path + ".FlcPoints", r.FlcCurve?.Count ?? 0);
            Put(
                map,
                path + ".FlcCurve",
                string.Join(
                    ";",
                    (r.FlcCurve ?? new List<FlcPoint>())
                        .Where(x => x != null)
                        .Select(x => Num(x.Minor) + "," + Num(x.Major)))
            );
            Put(map, path + ".Enabled", r.Enabled);
            Put(map, path + ".YoungModulusMpa", r.YoungModulusMpa);
            Put(map, path + ".PoissonRatio", r.PoissonRatio);
            Put(map, path + ".Source", r.Source);
            Put(map, path + ".Revision", r.Revision);
        }

        foreach ((string path, ThicknessRow t) in Keyed(profile.Thicknesses, x => x.Id, "Thicknesses"))
        {
            Put(map, path + ".MaterialId", t.MaterialId);
            Put(map, path + ".ThicknessMm", t.ThicknessMm);
            Put(map, path + ".ToleranceMm", t.ToleranceMm);
            Put(
                map,
                path + ".SheetSizes",
                string.Join(
                    ";",
                    (t.SheetSizes ?? new List<SheetSize>())
                        .Where(x => x != null)
                        .Select(x => Num(x.WidthMm) + "x" + Num(x.LengthMm)
                                     + (string.IsNullOrEmpty(x.Label) ? "" : " " + x.Label)))
            );
            Put(map, path + ".Enabled", t.Enabled);
        }

        foreach ((string path, PunchRow p) in Keyed(profile.Punches, x => x.Id, "Punches"))
        {
            Put(map, path + ".Type", p.Type);
            Put(map, path + ".TipRadiusMm", p.TipRadiusMm);
            Put(map, path + ".AngleDeg", p.AngleDeg);
            Put(map, path + ".HeightMm", p.HeightMm);
            Put(map, path + ".MaxLoadKnPerM", p.MaxLoadKnPerM);
            Put(map, path + ".Enabled", p.Enabled);
            Put(map, path + ".Source", p.Source);
        }

        foreach ((string path, DieRow d) in Keyed(profile.Dies, x => x.Id, "Dies"))
        {
            Put(map, path + ".VOpeningMm", d.VOpeningMm);
            Put(map, path + ".AngleDeg", d.AngleDeg);
            Put(map, path + ".ShoulderRadiusMm", d.ShoulderRadiusMm);
            Put(map, path + ".MaxLoadKnPerM", d.MaxLoadKnPerM);
            Put(map, path + ".Enabled", d.Enabled);
            Put(map, path + ".Source", d.Source);
        }

        foreach ((string path, MachineToolingRow t) in Keyed(profile.MachineTooling, x => x.Id, "MachineTooling"))
        {
            Put(map, path + ".MachineId", t.MachineId);
            Put(map, path + ".PunchIds", Join(t.PunchIds));
            Put(map, path + ".DieIds", Join(t.DieIds));
            Put(map, path + ".Enabled", t.Enabled);
        }

        foreach ((string path, UnfoldRuleRow r) in Keyed(profile.UnfoldRules, x => x.Id, "UnfoldRules"))
        {
            Put(map, path + ".Priority", r.Priority);
            Put(map, path + ".Enabled", r.Enabled);
            Put(map, path + ".MaterialId", r.MaterialId);
            Put(map, path + ".Thickness", r.MinimumThicknessMm, r.MaximumThicknessMm);
            Put(map, path + ".InsideRadius", r.MinimumInsideRadiusMm, r.MaximumInsideRadiusMm);
            Put(map, path + ".OpeningAngle", r.MinimumOpeningAngleDeg, r.MaximumOpeningAngleDeg);
            Put(map, path + ".Method", r.Method);
            Put(map, path + ".KFactor", r.KFactor);
            Put(map, path + ".TableId", r.TableId);
            Put(map, path + ".FormulaExpr", r.FormulaExpr);
            Put(map, path + ".FormulaResult", r.FormulaResult);
            Put(map, path + ".Source", r.Source);
            Put(map, path + ".Revision", r.Revision);
        }

        foreach ((string path, UnfoldTableRow t) in Keyed(profile.UnfoldTables, x => x.Id, "UnfoldTables"))
        {
            Put(map, path + ".ValueKind", t.ValueKind);
            Put(map, path + ".Enabled", t.Enabled);
            Put(map, path + ".Source", t.Source);
            Put(map, path + ".Revision", t.Revision);
            Put(map, path + ".Interpolation", t.Interpolation);
            Put(map, path + ".AngleConvention", t.AngleConvention);
            Put(map, path + ".ThicknessAxis", JoinNumbers(t.ThicknessAxisMm));
            Put(map, path + ".InsideRadiusAxis", JoinNumbers(t.InsideRadiusAxisMm));
            Put(map, path + ".AngleAxis", JoinNumbers(t.AngleAxisDeg));
            // Each grid cell gets its own key so that Compare reports exactly which cell changed;
            // a missing cell is written as "(trống)" so that it differs from any number.
            List<double?> grid = t.Values ?? new List<double?>();
            for (int i = 0; i < grid.Count; i++)
            {
                // Cell keys use the plain index, so inserting a value shifts every later key and
                // shows as many changes.
                Put(map, path + ".Values[" + i.ToString(CultureInfo.InvariantCulture) + "]",
                    grid[i] is double v ? Num(v) : "(trống)");
            }
        }

        foreach ((string path, AchievableRadiusRow r) in Keyed(profile.AchievableRadius, x => x.Id, "AchievableRadius"))
        {
            Put(map, path + ".MaterialId", r.MaterialId);
            Put(map, path + ".Thickness", r.MinimumThicknessMm, r.MaximumThicknessMm);
            Put(map, path + ".VOpeningMm", r.VOpeningMm);
            Put(map, path + ".InsideRadiusMm", r.InsideRadiusMm);
            Put(map, path + ".Enabled", r.Enabled);
            Put(map, path + ".Source", r.Source);
        }

        return map;
    }

    /// <summary>
    /// Trải một danh sách các hàng thành cặp (đường-dẫn, hàng). Đường dẫn tính theo giá trị nhận
    /// dạng (<paramref name="id"/>) khi có, còn để so sánh được giữa hai phiên bản; nếu không có thì
    /// theo chỉ số.
    /// </summary>
    private static IEnumerable<(string path, T row)> Keyed<T>(List<T> rows, Func<T, string> id, string group)
        where T : class
    {
        if (rows == null)
        {
            yield break;
        }

        for (int i = 0; i < rows.Count; i++)
        {
            T row = rows[i];
            if (row == null)
            {
                continue;
            }

            // If two rows share an Id they map to the same path, and the later row's values
            // overwrite the earlier one's in the map.
            string key = id(row);
            if (string.IsNullOrWhiteSpace(key))
            {
                // Rows without an Id fall back to their index, e.g. "Materials[#2]", so their path
                // changes if earlier rows are inserted or removed.
                key = "#" + i.ToString(CultureInfo.InvariantCulture);
            }

            yield return (group + "[" + key + "]", row);
        }
    }

    private static void Put(SortedDictionary<string, string> map, string key, string value)
    {
        // A null string is stored as empty, so null and "" give the same signature.
        map[key] = value ?? "";
    }

    private static void Put(SortedDictionary<string, string> map, string key, bool value)
    {
        map[key] = value ? "true" : "false";
    }

    private static void Put(SortedDictionary<string, string> map, string key, int value)
    {
        map[key] = value.ToString(CultureInfo.InvariantCulture);
    }

    private static void Put(SortedDictionary<string, string> map, string key, double value)
    {
        map[key] = Num(value);
    }

    private static void Put(SortedDictionary<string, string> map, string key, double a, double b)
    {
        map[key] = Num(a) + ".." + Num(b);
    }

    private static void Put(SortedDictionary<string, string> map, string key, double a, double b, double c)
    {
        map[key] = Num(a) + "/" + Num(b) + "/" + Num(c);
    }

    private static string Num(double value)
    {
        // "R" cho số ngắn nhất trả lại đúng giá trị; dùng bất biến văn hóa.
        return value.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null entries are skipped and the order is kept, so reordering aliases or IDs counts as a
    /// change.
    /// </summary>
    private static string Join(List<string> values) =>
        values == null ? "" : string.Join(",", values.Where(x => x != null));

    private static string JoinNumbers(List<double> values) =>
        values == null ? "" : string.Join(",", values.Select(Num));
}
