/*
 * Decides whether a cached license snapshot may be used right now, from the snapshot, the expected
 * product and machine ids and the current time alone. Evaluate runs its checks in a fixed order
 * and returns the first failure with its reason, or Valid.
 */
namespace ObnoRix.Helps;

internal enum LicenseValidationStatus
{
    Valid,
    ServerRejected,
    ScopeMismatch,
    OfflineGraceExpired,
    ClockRollback,
    EntitlementExpired
}

internal readonly record struct LicenseValidationResult(LicenseValidationStatus Status, string Reason)
{
    public bool IsValid => Status == LicenseValidationStatus.Valid;
}

internal readonly record struct LicenseValidationSnapshot(
    bool ServerValid,
    string ProductId,
    string MachineId,
    DateTimeOffset LastVerifiedUtc,
    DateTimeOffset LastObservedUtc,
    DateTimeOffset? ExpiresAtUtc);

internal static class LicenseValidationPolicy
{
    /// <summary>
    /// Seven days is the longest gap allowed since the last server check; ten minutes is how far a
    /// stored time may lie ahead of now before it counts as the clock going back.
    /// </summary>
    internal static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromDays(7);
    internal static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(10);

    internal static LicenseValidationResult Evaluate(
        LicenseValidationSnapshot snapshot,
        string expectedProductId,
        string expectedMachineId,
        DateTimeOffset now)
    {
        if (!snapshot.ServerValid)
            return new(LicenseValidationStatus.ServerRejected, "Chưa có bản quyền hợp lệ trên máy này.");

        if (!string.Equals(snapshot.ProductId, expectedProductId, StringComparison.Ordinal)
            || !string.Equals(snapshot.MachineId, expectedMachineId, StringComparison.Ordinal))
            return new(LicenseValidationStatus.ScopeMismatch, "Cache bản quyền không thuộc sản phẩm hoặc máy này.");

        // MinValue means never verified. Example: last verified 8 days before now gives 8 days,
        // above 7, so OfflineGraceExpired.
        if (snapshot.LastVerifiedUtc == DateTimeOffset.MinValue
            || now - snapshot.LastVerifiedUtc > OfflineGracePeriod)
            return new(LicenseValidationStatus.OfflineGraceExpired,
                "Đã quá 7 ngày chưa xác minh với server. Hãy kết nối Internet.");

        // A stored time ahead of now means the clock went back; this runs after the grace check,
        // which a negative elapsed time always passes. Example: LastObservedUtc 15 minutes after
        // now exceeds 10, so ClockRollback.
        if (snapshot.LastVerifiedUtc - now > ClockRollbackTolerance
            || snapshot.LastObservedUtc - now > ClockRollbackTolerance)
            return new(LicenseValidationStatus.ClockRollback,
                "Đồng hồ hệ thống bị lùi. Hãy chỉnh đúng ngày giờ và xác minh lại.");

        // A null expiry never expires; the date in the message is shown in local time.
        if (snapshot.ExpiresAtUtc is { } expiresAt && now > expiresAt)
            return new(LicenseValidationStatus.EntitlementExpired,
                $"Bản quyền đã hết hạn ngày {expiresAt.ToLocalTime():yyyy-MM-dd}.");

        return new(LicenseValidationStatus.Valid, "OK");
    }
}
