using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoRix.Utils.MetalDesign
{
  //----Bảng GROUP×LEVEL — nguồn duy nhất của mức nghiêm trọng. Rule KHÔNG tự
  //nâng/hạ mức — chỉ tra bảng group×level rồi phát issue đã resolve từ đây.
  public sealed class SmIssue
  {
    /// <summary>
    /// Severity is not derived here; it holds whatever the caller set.
    /// </summary>
    public SmSeverity Severity;
    public SmRuleGroup Group;                       // nhóm issue
    public string Code = "";
    public string Message = "";
    /// <summary>
    /// Value, Limit, Source and Action print only when non-empty, so the empty defaults keep them
    /// out of Line.
    /// </summary>
    public string Value = "";
    public string Limit = "";
    public string Source = "";
    public string Action = "";                      // hành động sửa cụ thể theo mã
    public string PartId = "";
    /// <summary>
    /// Unset is not valid, so an issue with no position prints no coordinates.
    /// </summary>
    public Point3d Location = Point3d.Unset;
    /// <summary>
    /// Example: PartId "P1", Severity Error, Code "SM-001", Message "m", Value "0" and the rest
    /// empty gives "[P1] ERROR · SM-001 · m · giá trị 0".
    /// </summary>
    public string Line(System.Globalization.CultureInfo ci)
    {
      var parts = new List<string> { SmIssueMatrix.Label(Severity), Code, Message };
      if (Value.Length > 0) parts.Add("giá trị " + Value);
      if (Limit.Length > 0) parts.Add("giới hạn " + Limit);
      if (Source.Length > 0) parts.Add("nguồn: " + Source);
      if (Action.Length > 0) parts.Add("→ " + Action);
      if (Location.IsValid)
        parts.Add(string.Format(ci, "tại X={0:0.##} Y={1:0.##}", Location.X, Location.Y));
      return (PartId.Length > 0 ? "[" + PartId + "] " : "") + string.Join(" · ", parts);
    }
  }

  /// <summary>GROUP×LEVEL lookup table and shared issue helpers. The rule packs
  /// resolve every issue through this table — no rule carries its own
  /// severity levels.</summary>
  public static class SmIssueMatrix
  {
    // Rows: CutGeometry · Structure · Process · BendZone · ProvenanceManual ·
    // ProvenanceStandard · DataIdentity · DataRevision · Advisory.
    // Columns: Design · Prototype · Production · Release.
    static readonly Dictionary<SmRuleGroup, SmSeverity[]> Matrix = new()
    {
      [SmRuleGroup.CutGeometry] = new[] { SmSeverity.Fatal, SmSeverity.Fatal, SmSeverity.Fatal, SmSeverity.Fatal },
      [SmRuleGroup.Structure] = new[] { SmSeverity.Error, SmSeverity.Error, SmSeverity.Error, SmSeverity.Fatal },
      [SmRuleGroup.Process] = new[] { SmSeverity.Warning, SmSeverity.Warning, SmSeverity.Error, SmSeverity.Error },
      [SmRuleGroup.BendZone] = new[] { SmSeverity.Error, SmSeverity.Error, SmSeverity.Error, SmSeverity.Fatal },
      [SmRuleGroup.ProvenanceManual] = new[] { SmSeverity.Info, SmSeverity.Warning, SmSeverity.Warning, SmSeverity.Error },
      [SmRuleGroup.ProvenanceStandard] = new[] { SmSeverity.Info, SmSeverity.Info, SmSeverity.Info, SmSeverity.Warning },
      [SmRuleGroup.DataIdentity] = new[] { SmSeverity.Warning, SmSeverity.Warning, SmSeverity.Error, SmSeverity.Error },
      [SmRuleGroup.DataRevision] = new[] { SmSeverity.Info, SmSeverity.Warning, SmSeverity.Warning, SmSeverity.Error },
      [SmRuleGroup.Advisory] = new[] { SmSeverity.Warning, SmSeverity.Warning, SmSeverity.Warning, SmSeverity.Warning },
    };

    /// <summary>Canonical single-line titles by rule code.</summary>
    public static readonly IReadOnlyDictionary<string, string> Titles = new Dictionary<string, string>
    {
      ["GEO-001"] = "hình học hợp lệ",
      ["GEO-002"] = "biên cắt kín",
      ["GEO-003"] = "biên cắt không tự cắt",
      ["GEO-004"] = "không có biên cắt trùng",
      ["GEO-005"] = "không có curve dài ≈ 0",
      ["GEO-006"] = "biên nằm trên mặt phẳng phôi",
      ["GEO-007"] = "lỗ nằm trong biên ngoài, không cắt nhau",
      ["SM-001"] = "có bề dày",
      ["SM-003"] = "bề dày có trong kho",
      ["SM-BEND-001"] = "bán kính trong nằm trong miền luật gập của hồ sơ",
      ["SM-BEND-002"] = "góc gập trong (0°; 360°) — ≥ 180° là mép gấp",
      ["SM-BEND-003"] = "mọi chỗ gập có luật bù gập",
      ["SM-BEND-004"] = "luật gập có nguồn gốc (không nhập tay)",
      ["SM-BEND-005"] = "lỗ đủ xa vùng gập",
      ["SM-BEND-007"] = "K-factor ≤ 0,5",
      ["SM-BEND-008"] = "đường gập chạy từ biên tới biên, không trùng biên cắt",
      ["SM-BEND-009"] = "luật gập đã hiệu chỉnh theo xưởng",
      ["SM-RELIEF-001"] = "đầu vùng gập có relief (không rách góc)",
      ["SM-HOLE-001"] = "lỗ/rãnh không nhỏ hơn giới hạn",
      ["SM-HOLE-002"] = "cầu vật liệu lỗ–mép",
      ["SM-HOLE-003"] = "cầu vật liệu lỗ–lỗ",
      ["SM-DATA-001"] = "có Part ID hợp lệ",
      ["SM-DATA-002"] = "có vật liệu",
      ["SM-DATA-003"] = "có revision",
      ["SM-DATA-004"] = "số lượng > 0",
      ["SM-DATA-005"] = "hồ sơ xưởng không phải bộ MẪU",
    };

    public static SmSeverity Resolve(SmRuleGroup group, SmCheckLevel level)
    {
      // The level is clamped into 0–3, so any code above 3 uses the last column. A group missing
      // from the table resolves to Error, which Blocks counts as blocking.
      return Matrix.TryGetValue(group, out var row)
        ? row[Math.Clamp((int)level, 0, 3)]
        : SmSeverity.Error;  // conservative fallback
    }

    /// <summary>
    /// Every value other than the first three prints FATAL.
    /// </summary>
    public static string Label(SmSeverity s) => s switch
    {
      SmSeverity.Info => "INFO",
      SmSeverity.Warning => "WARNING",
      SmSeverity.Error => "ERROR",
      _ => "FATAL"
    };

    /// <summary>Display name for a check level.</summary>
    public static string LevelName(SmCheckLevel level) => level switch
    {
      SmCheckLevel.Design => "Design",
      SmCheckLevel.Prototype => "Prototype",
      SmCheckLevel.Production => "Production",
      _ => "Release"
    };

    /// <summary>Parse a check-level code; out-of-range code → false, the level
    /// is clamped into range.</summary>
    public static bool TryLevel(int value, out SmCheckLevel level)
    {
      // The clamped level is written even when false is returned: 7 becomes 3 and -2 becomes 0.
      level = (SmCheckLevel)Math.Clamp(value, 0, 3);
      return value >= 0 && value <= 3;
    }

    /// <summary>Worst severity over the issue set.</summary>
    public static SmSeverity Worst(IEnumerable<SmIssue> issues)
      => issues.Select(i => i.Severity).DefaultIfEmpty(SmSeverity.Info).Max();

    /// <summary>Blocked when the set carries Error or Fatal.</summary>
    public static bool Blocks(SmSeverity s) => s >= SmSeverity.Error;
  }
}
