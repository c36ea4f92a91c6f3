using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Profiles;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>
/// Đệm profile vào phần thuộc: chi tiết bend + item dây chuyền — trừ khi CHÍNH bạn đã
/// đặt bù/ĐBB riêng (explicit). Đây là đường tam từ dưới lên duy nhất cắm profile vào
/// event lưới; gồm cả at-creation (lúc thiết kế) — "profile tại lúc tạo".
/// </summary>
public static class ProfileStamp
{
    /// <summary>
    /// Only parts without a quick allowance type follow a profile; a null part or null settings
    /// count as not using one.
    /// </summary>
    public static bool UsesProfile(SmPart part)
        => part?.Settings?.Allowance != null
           && part.Settings.Allowance.Quick == QuickAllowanceType.None;

    /// <summary>Stamp (có lưu thay đổi).</summary>
    public static bool Apply(SmPart part, ToolCore.SheetMetal.ManufacturingProfileDocument profile, bool force)
    {
        if (part?.Settings == null)
            return false;
        var s = part.Settings;
        // Clearing the stamp reports a change only if something was stored before.
        if (profile == null || !UsesProfile(part))
        {
            var had = s.ProfileId != null || s.ProfileSignature != null;
            s.ProfileId = null;
            s.ProfileSignature = null;
            return had;
        }
        // Without force, an existing signature is kept, so the part holds the profile it was
        // created with.
        if (!force && !string.IsNullOrEmpty(s.ProfileSignature))
            return false; // đã đệm (dashboard báo khi profile ĐỔI chữ ký)
        var sig = ShopProfile.ShortSignature(profile);
        // Returns false when nothing changed, so callers save only on real changes.
        if (s.ProfileSignature == sig && s.ProfileId == profile.ProfileId)
            return false;
        s.ProfileId = profile.ProfileId;
        s.ProfileSignature = sig;
        return true;
    }

    /// <summary>Cảnh báo lệch profile: chi tiết đã mang chữ ký profile khác profile
    /// hiện hành ⇒ phôi khác; không tự đổi phôi.</summary>
    internal static void Check(RegenContext ctx, ToolCore.SheetMetal.ManufacturingProfileDocument profile)
    {
        var s = ctx.Part.Settings;
        // A part never stamped, or one not using a profile, produces no warning.
        if (profile == null || string.IsNullOrEmpty(s.ProfileSignature) || !UsesProfile(ctx.Part))
            return;
        var cur = ShopProfile.ShortSignature(profile);
        if (cur == s.ProfileSignature)
            return;
        // Only a warning is logged; the blank is not rebuilt automatically.
        ctx.Log(MessageLevel.Warning, "SM-W027", "",
            $"Chi tiết dựng lần trước bằng profile {s.ProfileId} [{s.ProfileSignature}]; profile hiện hành {profile.ProfileId} [{cur}] — phôi có thể khác. RIRegen để nhận profile mới.");
    }
}
