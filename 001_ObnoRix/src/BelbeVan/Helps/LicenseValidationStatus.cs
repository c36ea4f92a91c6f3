/*
 * Six license check outcomes numbered 0 to 5, with Valid as zero.
 */
namespace BelbeVan.Helps
{
    internal enum LicenseValidationStatus
    {
        Valid = 0,
        ServerRejected = 1,
        ScopeMismatch = 2,
        OfflineGraceExpired = 3,
        ClockRollback = 4,
        EntitlementExpired = 5,
    }
}
