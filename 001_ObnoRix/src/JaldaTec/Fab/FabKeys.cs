/*
 * Holds the string keys of a neutral part-property dictionary, grouped into general, flat-pattern,
 * bend, laser-cut, DXF-file and drawing-ledger records. It also has a helper that stamps the local
 * time in the DXF time format, and a table pairing external property names with neutral keys. The
 * class is static and the keys are constants, so callers read them directly without shared state.
 * In PropertyMap the first item of each pair holds the external name and the second the neutral
 * key; its ten pairs repeat no name and no key.
 */
using System;

namespace JaldaTec.Fab;

/// <summary>
/// 中性属性字典 key。
/// </summary>
public static class FabKeys
{
    /// <summary>
    /// Every key shares the "JaldaTec." prefix, so the values must stay unchanged for stored parts to
    /// keep matching.
    /// </summary>
    public const string Part        = "JaldaTec.Part";
    public const string Material    = "JaldaTec.Material";
    public const string Thickness   = "JaldaTec.Thickness";
    public const string Qty         = "JaldaTec.Qty";
    public const string Finish      = "JaldaTec.Finish";
    public const string Note        = "JaldaTec.Note";
    public const string MassKg      = "JaldaTec.MassKg";
    /// <summary>
    /// Distinct from FlatL below: the PropertyMap entry for the external "Length" resolves to
    /// FlatL, not to this key.
    /// </summary>
    public const string FlatLength  = "JaldaTec.FlatLength";

    // 展开派生记录
    public const string FlatL       = "JaldaTec.Flat.L";
    public const string FlatW       = "JaldaTec.Flat.W";
    public const string BalloonNo   = "JaldaTec.No";
    public const string AsmComponent = "JaldaTec.AsmComponentId";
    public const string CoG         = "JaldaTec.CoG";
    public const string Dfm         = "JaldaTec.DFM";
    public const string Unit        = "JaldaTec.Unit";
    /// <summary>
    /// Unlike the other entries, this ends with a dot and is a prefix rather than a whole key; no
    /// member here builds on it.
    /// </summary>
    public const string ExtraPrefix = "JaldaTec.X.";

    // ---------- 折弯派生记录 ----------
    public const string BendDirection = "JaldaTec.Bend.Direction";
    public const string BendAngle     = "JaldaTec.Bend.Angle";
    public const string BendRadius    = "JaldaTec.Bend.Radius";
    public const string BendSeq       = "JaldaTec.Bend.Seq";
    public const string BendDeduction = "JaldaTec.Bend.Deduction";
    public const string BendRule      = "JaldaTec.Bend.Rule";

    // ---------- 激光切割派生记录 ----------
    public const string CutOrder  = "JaldaTec.Cut.Order";
    public const string CutTabs   = "JaldaTec.Cut.Tabs";
    public const string CutRole   = "JaldaTec.Cut.Role";  // "ETCH"/"REF"
    /// <summary>
    /// These are values stored under CutRole rather than keys, so they carry no "JaldaTec." prefix.
    /// </summary>
    public const string RoleEtch  = "ETCH";
    public const string RoleReference = "REF";

    // ---------- 派生文件记录 ----------
    public const string DxfFile = "JaldaTec.Dxf.File";
    /// <summary>
    /// DxfTimeNow writes this pattern with InvariantCulture, so digits and separators ignore the
    /// thread culture. The quoted 'T' is literal, and zzz appends the local UTC offset as sign,
    /// hours and minutes.
    /// </summary>
    public const string DxfTime = "JaldaTec.Dxf.Time"; // yyyy-MM-ddTHH:mm:sszzz

    /// <summary>当前本地时间，格式同 DxfTime。</summary>
    public static string DxfTimeNow()
        => DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);

    // ---------- 图纸台账派生记录 ----------
    public const string Lead     = "JaldaTec.Lead";
    public const string BomTable = "JaldaTec.BOM";
    public const string Check    = "JaldaTec.Check";

    /// <summary>外部属性名到中性 key 的映射表。</summary>
    public static readonly (string NeutralKey, string UpperCandidate)[] PropertyMap =
    {
        ("PartNumber",  Part),
        ("Material",    Material),
        ("Thickness",   Thickness),
        ("Qty",         Qty),
        ("Finished",    Finish),
        ("Description", Note),
        ("Mass",        MassKg),
        ("Length",      FlatL),
        ("Width",       FlatW),
        ("Unit",        Unit),
    };
}
