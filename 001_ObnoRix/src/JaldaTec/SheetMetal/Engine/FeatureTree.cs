using System.Reflection;
using System.Runtime.Serialization;
using RitFeature = JaldaTec.SheetMetal.Features.SmFeature;
using RitPart = JaldaTec.SheetMetal.Model.SmPart;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>
/// Cây FeatureManager của SmPart: phụ thuộc, rollback, chèn, xoá, đổi tên.
/// </summary>
public static class FeatureTree
{
    /// <summary>
    /// Tham số nội bộ mà lưới không hiện: Id không được đổi (mọi tham chiếu trỏ tới nó), Suppressed
    /// là thuộc tính của nút cây chứ không phải của hình học.
    /// </summary>
    private static readonly HashSet<string> Hidden = new() { "Id", "Suppressed" };

    /// <summary>Feature mà <paramref name="reference"/> trỏ tới (phần trước ":" hoặc ".").</summary>
    public static string OwnerOf(string reference)
    {
        if (string.IsNullOrEmpty(reference)) return "";
        int i = reference.IndexOfAny(new[] { ':', '.' });
        return i < 0 ? reference : reference.Substring(0, i);
    }

    /// <summary>Vị trí feature; ném ngoại lệ nếu không có.</summary>
    public static int IndexOf(RitPart part, string id)
    {
        int i = part.Features.FindIndex(f => f.Id == id);
        if (i < 0)
        {
            throw new ArgumentException($"Không có feature '{id}'.", nameof(id));
        }
        return i;
    }

    /// <summary>
    /// Feature cha: những feature mà nó tham chiếu tới.
    /// </summary>
    public static List<RitFeature> Parents(RitPart part, string id)
    {
        RitFeature f = part.Features[IndexOf(part, id)];
        // Self-references are excluded so a feature is never its own parent; empty references are
        // dropped.
        HashSet<string> owners = new HashSet<string>(f.References().Select(OwnerOf).Where(o => o.Length > 0 && o != id));
        return part.Features.Where(x => owners.Contains(x.Id)).ToList();
    }

    /// <summary>Feature con tham chiếu (trực tiếp hoặc gián tiếp) tới <paramref name="id"/>.</summary>
    public static List<RitFeature> Descendants(RitPart part, string id)
    {
        HashSet<string> set = new HashSet<string> { id };
        bool grew = true;
        // The loop repeats full passes until one adds nothing, which catches chains in any order.
        // Each pass is linear, so the worst case is quadratic in feature count.
        while (grew)
        {
            grew = false;
            foreach (RitFeature f in part.Features)
            {
                if (set.Contains(f.Id))
                {
                    continue;
                }
                // References are reduced to their owning feature, so "F3:edge" counts as pointing
                // at F3.
                if (f.References().Select(OwnerOf).Any(set.Contains))
                {
                    set.Add(f.Id);
                    grew = true;
                }
            }
        }
        // The starting id seeded the search and is not its own descendant, so it is dropped here.
        set.Remove(id);
        // The result keeps tree order, not discovery order.
        return part.Features.Where(f => set.Contains(f.Id)).ToList();
    }

    /// <summary>Feature cha (bắc cầu): những feature mà <paramref name="id"/> tham chiếu tới.</summary>
    public static List<RitFeature> Ancestors(RitPart part, string id)
    {
        List<RitFeature> result = new();
        Stack<string> stack = new Stack<string>();
        stack.Push(id);
        HashSet<string> seen = new HashSet<string>();
        while (stack.Count > 0)
        {
            foreach (RitFeature p in Parents(part, stack.Pop()))
            {
                // The seen set stops cycles and skips a shared ancestor the second time it is
                // reached.
                if (seen.Add(p.Id))
                {
                    result.Add(p);
                    stack.Push(p.Id);
                }
            }
        }
        return part.Features.Where(f => seen.Contains(f.Id)).ToList();
    }

    /// <summary>
    /// Suppress feature và mọi feature con. Trả về những feature vừa bị đổi trạng thái.
    /// </summary>
    public static List<RitFeature> Suppress(RitPart part, string id)
    {
        List<RitFeature> affected = new() { part.Features[IndexOf(part, id)] };
        affected.AddRange(Descendants(part, id));
        // Features that were already suppressed are filtered out, so the result holds only the
        // ones whose state changed.
        affected = affected.Where(f => !f.Suppressed).ToList();
        foreach (RitFeature f in affected)
        {
            f.Suppressed = true;
        }
        return affected;
    }

    /// <summary>
    /// Unsuppress feature và mọi feature cha (không thì flatten chẳng đi đến đâu). Có thể mở
    /// luôn feature con để làm lại cả một nhánh.
    /// </summary>
    public static List<RitFeature> Unsuppress(RitPart part, string id, bool withChildren = false)
    {
        List<RitFeature> affected = new() { part.Features[IndexOf(part, id)] };
        affected.AddRange(Ancestors(part, id));
        if (withChildren)
        {
            affected.AddRange(Descendants(part, id));
        }
        // Distinct is needed because withChildren can add a feature that Ancestors also returned.
        affected = affected.Where(f => f.Suppressed).Distinct().ToList();
        foreach (RitFeature f in affected)
        {
            f.Suppressed = false;
        }
        return affected;
    }

    /// <summary>
    /// Xoá feature. Nếu có feature con thì chỉ xoá khi được phép xoá cả nhánh; nếu không,
    /// báo danh sách feature con để sửa tham chiếu trước.
    /// </summary>
    public static List<RitFeature> Delete(RitPart part, string id, bool withChildren)
    {
        List<RitFeature> childs = Descendants(part, id);
        if (childs.Count > 0 && !withChildren)
        {
            throw new InvalidOperationException(
                $"Feature '{Label(part.Features[IndexOf(part, id)])}' có feature con: {string.Join(", ", childs.Select(Label))}. " +
                "Xoá cả con hoặc sửa tham chiếu trước.");
        }

        List<RitFeature> removed = new() { part.Features[IndexOf(part, id)] };
        removed.AddRange(childs);

        // Mỗi feature bị xoá nằm trước rollback bar thì dời bar lên một bậc.
        foreach (RitFeature f in removed)
        {
            // The index is looked up again for each feature because every earlier RemoveAt shifts
            // the positions.
            int i = part.Features.IndexOf(f);
            // Removing above the bar moves the bar up by one so it stays in front of the same
            // feature.
            if (part.RollbackBefore is int rb && i < rb)
            {
                part.RollbackBefore--;
            }
            part.Features.RemoveAt(i);
        }

        // If the fixed panel belonged to a removed feature, it is cleared so it does not point at
        // a missing feature.
        if (removed.Any(f => f.Id == OwnerOf(part.FlatPattern.FixedPanelId)))
        {
            part.FlatPattern.FixedPanelId = "";
        }
        // A bar at or past the end now means "no rollback", so it is reset to null.
        if (part.RollbackBefore is int b && b >= part.Features.Count)
        {
            part.RollbackBefore = null;
        }
        return removed;
    }

    /// <summary>
    /// Dời feature tới vị trí mới. Từ chối nếu làm gãy phụ thuộc: feature chỉ được ở sau những
    /// feature nó tham chiếu.
    /// </summary>
    public static void Move(RitPart part, string id, int newIndex)
    {
        // The range is checked here as well as in CanMove, so a bad index throws
        // ArgumentOutOfRangeException instead of InvalidOperationException.
        if (newIndex < 0 || newIndex >= part.Features.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(newIndex));
        }
        if (!CanMove(part, id, newIndex, out string why))
        {
            throw new InvalidOperationException(why);
        }

        // The new order is built in a copy and then swapped in, so Features is never left
        // half-moved.
        List<RitFeature> all = part.Features.ToList();
        RitFeature f = all[IndexOf(part, id)];
        all.Remove(f);
        all.Insert(newIndex, f);
        part.Features.Clear();
        part.Features.AddRange(all);
    }

    /// <summary>Dời được không, và nếu không thì chỗ nào gãy phụ thuộc (cha ở sau nó hoặc con ở trước nó).</summary>
    public static bool CanMove(RitPart part, string id, int newIndex, out string reason)
    {
        reason = "";
        int from = IndexOf(part, id);
        if (newIndex < 0 || newIndex >= part.Features.Count)
        {
            reason = "Vị trí ngoài cây.";
            return false;
        }

        // The move is simulated on a copy. Example: moving index 4 to 1 puts f at index 1, and
        // then every parent must sit before 1 and every child after it.
        List<RitFeature> order = part.Features.ToList();
        RitFeature f = order[from];
        order.RemoveAt(from);
        order.Insert(newIndex, f);
        int fi = order.IndexOf(f);

        foreach (RitFeature p in Parents(part, id))
        {
            if (order.IndexOf(p) > fi)
            {
                reason = $"Không thể đặt '{Label(f)}' trước feature cha '{Label(p)}'.";
                return false;
            }
        }
        // Children are only the direct ones found through Parents; indirect children sit after
        // their own parent, and that parent sits after f.
        foreach (RitFeature c in part.Features.Where(x => Parents(part, x.Id).Contains(f)))
        {
            if (order.IndexOf(c) < fi)
            {
                reason = $"Không thể đặt '{Label(f)}' sau feature con '{Label(c)}'.";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Đặt rollback bar: flatten chỉ chạy tới feature <paramref name="beforeIndex"/>, các
    /// feature phía dưới tạm vắng. null là về cuối cùng.
    /// </summary>
    public static void Rollback(RitPart part, int? beforeIndex)
    {
        // Index 0 is the base feature, so the bar can sit no earlier than before feature 1.
        if (beforeIndex is int i && i < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(beforeIndex), "Phải giữ ít nhất feature gốc.");
        }
        // A bar at or past Count would cut nothing, so it is stored as null.
        part.RollbackBefore = beforeIndex is int j && j < part.Features.Count ? j : null;
    }

    /// <summary>Đổi tên feature. Tên là nhãn cho người đọc cây.</summary>
    public static void Rename(RitPart part, string id, string name)
    {
        part.Features[IndexOf(part, id)].Name = (name ?? "").Trim();
    }

    /// <summary>Nhãn feature trong cây.</summary>
    public static string Label(RitFeature f)
    {
        return string.IsNullOrEmpty(f.Name) ? $"{f.TypeName} {f.Id}" : f.Name;
    }

    /// <summary>
    /// Tham số của một feature, theo thứ tự khai báo — nguồn sự thật duy nhất là thuộc tính
    /// [DataMember] trên chính feature đó, nên thêm tham số mới hiện ngay, không phải viết thêm
    /// danh sách ô ở đâu.
    /// </summary>
    public static List<Parameter> Parameters(RitFeature f)
    {
        List<Parameter> ps = new();
        // Only writable [DataMember] properties are listed, sorted by Order; Id and Suppressed are
        // always left out.
        foreach (PropertyInfo p in f.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                     .Where(p => p.CanWrite && p.GetCustomAttribute<DataMemberAttribute>() != null && !Hidden.Contains(p.Name))
                                     .OrderBy(p => p.GetCustomAttribute<DataMemberAttribute>()!.Order))
        {
            Type t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            // Properties of any other type are skipped and never reach the form.
            bool supported = t == typeof(double) || t == typeof(int) || t == typeof(bool) || t == typeof(string) || t.IsEnum;
            if (supported)
            {
                ps.Add(new Parameter(f, p));
            }
        }
        return ps;
    }

    /// <summary>Một tham số của feature: tên, kiểu, giá trị hiện tại và cách đặt lại.</summary>
    public sealed class Parameter
    {
        private readonly PropertyInfo _p;
        private readonly object _owner;

        internal Parameter(object owner, PropertyInfo p)
        {
            _owner = owner;
            _p = p;
        }

        /// <summary>Tên tham số.</summary>
        public string Name { get { return _p.Name; } }

        /// <summary>Kiểu (bỏ Nullable).</summary>
        public Type Type { get { return Nullable.GetUnderlyingType(_p.PropertyType) ?? _p.PropertyType; } }

        /// <summary>Cho phép để trống (null = mặc định ngữ cảnh).</summary>
        public bool IsNullable { get { return Nullable.GetUnderlyingType(_p.PropertyType) != null; } }

        /// <summary>Giá trị hiện tại.</summary>
        public object? Value { get { return _p.GetValue(_owner); } }

        /// <summary>Giá trị dưới dạng chuỗi, "Default" nếu chưa đặt.</summary>
        public string Text { get { return Format(Value); } }

        /// <summary>Đặt giá trị (thô, không kiểm).</summary>
        public void Set(object? value) { _p.SetValue(_owner, value); }

        /// <summary>Có phải kích thước chiều dài: số thực, trừ góc (Deg) và số vô hướng (Ratio, Factor, Percent).</summary>
        public bool IsLength
        {
            get
            {
                return Type == typeof(double) &&
                       !_p.Name.EndsWith("Deg", StringComparison.Ordinal) &&
                       _p.Name.IndexOf("Ratio", StringComparison.Ordinal) < 0 &&
                       _p.Name.IndexOf("Factor", StringComparison.Ordinal) < 0 &&
                       _p.Name.IndexOf("Percent", StringComparison.Ordinal) < 0;
            }
        }

        /// <summary>Đặt từ chuỗi người dùng nhập. Ném ngoại lệ nếu không đổi được sang kiểu — GUI và tool đi cùng đường kiểm.</summary>
        public void SetText(string text)
        {
            string t = (text ?? "").Trim();
            // Both an empty string and "Default" (any case) mean null, which matches what Format
            // shows for null.
            if (IsNullable && (t.Length == 0 || t.Equals("Default", StringComparison.OrdinalIgnoreCase)))
            {
                Set(null);
                return;
            }
            if (Type == typeof(double)) { Set(double.Parse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture)); return; }
            if (Type == typeof(int)) { Set(int.Parse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture)); return; }
            // Any text other than "1", "true" or "yes" sets false; it does not throw.
            if (Type == typeof(bool)) { Set(t == "1" || t.Equals("true", StringComparison.OrdinalIgnoreCase) || t.Equals("yes", StringComparison.OrdinalIgnoreCase)); return; }
            if (Type.IsEnum) { Set(Enum.Parse(Type, t, ignoreCase: true)); return; }
            Set(t);
        }

        private static string Format(object? v)
        {
            return v switch
            {
                null => "Default",
                double d => d.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture),
                IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                _ => v.ToString() ?? ""
            };
        }
    }

    /// <summary>
    /// Dựng mô tả cây để in ra: số thứ tự, loại, tên, trạng thái, tham chiếu.
    /// </summary>
    public static List<string> Describe(RitPart part, RegenResult? res)
    {
        List<string> ln = new();
        for (int i = 0; i < part.Features.Count; i++)
        {
            // The rollback marker is drawn above the first feature that is rolled back.
            if (part.RollbackBefore == i)
            {
                ln.Add("  ──── rollback ────");
            }
            RitFeature f = part.Features[i];
            string st = f.Suppressed ? "suppressed"
                      : res != null && res.FeatureStatus.TryGetValue(f.Id, out FeatureStatus v) ? v.ToString() : "";
            string rf = string.Join(",", Parents(part, f.Id).Select(p => p.Id));
            ln.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0,3}  {1,-10} {2,-24} {3,-10} {4}", i + 1, f.TypeName, Label(f), st,
                rf.Length > 0 ? "← " + rf : ""));
        }
        return ln;
    }
}
