/*
 * Exercises the licence singleton against the local licence server that the test assembly starts,
 * then tests the offline policy on its own. The two facts share LicenseCenter.Instance: activation
 * is refused with the server's text, and a forced refresh gets an answer yet leaves the licence
 * invalid. The theory feeds LicenseValidationPolicy.Evaluate cached snapshots that each break a
 * local rule.
 */
using LicenseServer;
using ObnoRix.Helps;
using Xunit;

namespace ObnoRix.Tests.Licence;

public class LicenceTests
{
    [Fact]
    public async Task ActivationIsRefusedWithTheServersReason()
    {
        var (ok, error) = await LicenseCenter.Instance.ActivateAsync("abcd-efgh-1234");

        Assert.False(ok);
        Assert.Equal(StandInServer.ActivateRefusal, error);
        Assert.False(LicenseCenter.Instance.IsValid);
    }

    [Fact]
    public async Task ValidationWithTheServerKeepsTheLicenceInvalid()
    {
        var licence = LicenseCenter.Instance;
        // This holds only because the module initializer set OBNORIX_LICENSE_SERVER_URL before
        // Instance was first made.
        Assert.Equal(StandIn.Server.Address, licence.ServerUri);

        Assert.True(await licence.RefreshFromServerAsync(force: true)); // the server answered: not a network failure
        licence.Validate();

        Assert.False(licence.IsValid);
        Assert.Equal("Chưa có bản quyền hợp lệ trên máy này.", licence.Reason);
        // A verification time is recorded even though the server's answer left the licence
        // invalid.
        Assert.NotNull(licence.LastVerifiedUtc);
        Assert.Equal("Bản quyền: chưa kích hoạt", licence.StatusText());
        Assert.Matches("^XTP-[0-9A-F]{64}$", licence.MachineId);
    }

    // Each cache below fails one local rule; a cache confirmed by the server a day ago is changed in one field.
    [Theory]
    [InlineData("rejected by the server, other product", "ServerRejected")]
    [InlineData("other product", "ScopeMismatch")]
    [InlineData("other machine", "ScopeMismatch")]
    [InlineData("never verified", "OfflineGraceExpired")]
    [InlineData("verified 7 days and 1 second ago", "OfflineGraceExpired")]
    [InlineData("verified 11 minutes ahead of the clock", "ClockRollback")]
    [InlineData("observed 11 minutes ahead of the clock", "ClockRollback")]
    [InlineData("expired 1 second ago", "EntitlementExpired")]
    public void LocalRuleRefusesTheCache(string fault, string status)
    {
        var now = new DateTimeOffset(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
        // The baseline is server-valid, for the right product and machine XTP-1, verified a day
        // ago, observed now and expiring in 30 days; each case alters one or two of its fields.
        var confirmed = new LicenseValidationSnapshot(true, LicenseCenter.ProductId, "XTP-1", now.AddDays(-1), now, now.AddDays(30));
        // The first case breaks two rules at once and expects ServerRejected, so a server
        // rejection is reported ahead of a product mismatch.
        var cache = fault switch
        {
            "rejected by the server, other product" => confirmed with { ServerValid = false, ProductId = "OTHER" },
            "other product" => confirmed with { ProductId = LicenseCenter.TrialProductId },
            "other machine" => confirmed with { MachineId = "XTP-2" },
            "never verified" => confirmed with { LastVerifiedUtc = DateTimeOffset.MinValue },
            "verified 7 days and 1 second ago" => confirmed with { LastVerifiedUtc = now.AddDays(-7).AddSeconds(-1) },
            "verified 11 minutes ahead of the clock" => confirmed with { LastVerifiedUtc = now.AddMinutes(11) },
            "observed 11 minutes ahead of the clock" => confirmed with { LastObservedUtc = now.AddMinutes(11) },
            "expired 1 second ago" => confirmed with { ExpiresAtUtc = now.AddSeconds(-1) },
            _ => throw new ArgumentOutOfRangeException(nameof(fault))
        };

        // A fixed now keeps each case's margin, such as one second past expiry, independent of the
        // real clock.
        var result = LicenseValidationPolicy.Evaluate(cache, LicenseCenter.ProductId, "XTP-1", now);

        Assert.False(result.IsValid);
        Assert.Equal(status, result.Status.ToString());
    }
}
