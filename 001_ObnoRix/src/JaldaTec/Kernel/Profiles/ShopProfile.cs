using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using ToolCore.SheetMetal;

namespace JaldaTec.Kernel.Profiles;

// Hồ sơ gia công dùng chung. Đọc một lần khi cần, nạp lại bằng Reload();
// lỗi thì rơi về hồ sơ cứng, không để file hỏng cấm tool.
// 'Source' nói cho thợ biết đang chạy số của ai, và 'Diagnostics' giữ các
// cảnh báo khi đọc hồ sơ.
public static class ShopProfile
{
    public const string BuiltInSource = "built-in";
    static readonly object Gate = new object();
    static ManufacturingProfileDocument? _current;
    static string _source = BuiltInSource;
    static IReadOnlyList<string> _diagnostics = Array.Empty<string>();

    public static ManufacturingProfileDocument Current
    {
        // Lazy first load happens under the same lock as Reload, so readers never see a
        // half-swapped profile.
        get { lock (Gate) { if (_current == null) LoadLocked(); return _current!; } }
    }

    public static string Source
    {
        get { lock (Gate) { if (_current == null) LoadLocked(); return _source; } }
    }

    public static IReadOnlyList<string> Diagnostics
    {
        get { lock (Gate) { if (_current == null) LoadLocked(); return _diagnostics; } }
    }

    /// <summary>
    /// Goes through Source, so checking this can also trigger the first load.
    /// </summary>
    public static bool IsBuiltIn => Source == BuiltInSource;

    public static void Reload()
    {
        lock (Gate) LoadLocked();
    }

    static void LoadLocked()
    {
        var r = ManufacturingProfileLoader.LoadReleaseDefault();
        // Any loader diagnostic, even with a profile returned, drops to the built-in profile
        // rather than running partial numbers.
        if (r.Profile != null && r.Diagnostics.Count == 0 && !SampleProfile.IsSample(r.Profile))
        {
            _current = r.Profile;
            // Reports the first existing search path as the source; "shared" only when none of
            // them exists on disk.
            _source = ManufacturingProfileLoader.SearchPaths().FirstOrDefault(File.Exists) ?? "shared";
        }
        else
        {
            // Hồ sơ mẫu không được dùng cho xưởng: rơi về hồ sơ cứng.
            _current = SoltavanProfile.Create();
            _source = BuiltInSource;
        }
        // Diagnostics are kept in both branches so the reason for a fallback stays visible.
        _diagnostics = r.Diagnostics.ToList();
    }

    // Chữ ký hồ sơ đang dùng. Tính MỘT lần theo instance (ConditionalWeakTable).
    static readonly ConditionalWeakTable<ManufacturingProfileDocument, string> Signatures = new();

    public static string SignatureOf(ManufacturingProfileDocument? profile)
    {
        if (profile == null) return "";
        // The table itself is not locked by TryGetValue/Add pairs, so the lock stops two threads
        // computing and adding the same key twice, which would make Add throw.
        lock (Signatures)
        {
            if (Signatures.TryGetValue(profile, out var c)) return c;
            var s = ProfileRevision.Signature(profile);
            Signatures.Add(profile, s);
            return s;
        }
    }

    public static string ShortSignature(ManufacturingProfileDocument? profile)
    {
        var s = SignatureOf(profile);
        // Display form: first 12 characters, or the whole signature when shorter.
        return s.Length > 12 ? s.Substring(0, 12) : s;
    }
}
