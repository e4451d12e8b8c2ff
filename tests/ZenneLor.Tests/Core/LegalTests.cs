/*
 * Tests the legal-document rules: whether an accepted agreement version covers a required one,
 * which documents still need accepting, and the biometric age check against a fixed clock.
 */
using VelvoVo.ZenneLor.Core.Legal;
using Xunit;

namespace ZenneLor.Tests.Core;

public class AgreementVersionTests
{
    [Theory]
    [InlineData("1.0.0", "1.0.0", true)]
    [InlineData("1.2.0", "1.1.5", true)]    // a later minor covers
    [InlineData("1.0.9", "1.1.0", false)]   // patch does not lift a minor
    [InlineData("2.0.0", "1.4.0", true)]
    [InlineData("0.9.0", "1.0.0", false)]
    [InlineData("1.0", "1.0.0", false)]     // malformed
    public void An_accepted_version_covers_the_same_major_and_a_later_minor(string accepted, string required, bool covers)
    {
        Assert.Equal(covers, LegalDocuments.Covers(accepted, required));
    }

    [Fact]
    public void Documents_not_accepted_at_their_current_version_are_asked_again()
    {
        var accepted = new Dictionary<string, string> { [LegalDocuments.Eula] = LegalDocuments.EulaVersion };

        // With only the EULA accepted at its current version, just biometric consent remains. A
        // null map counts as nothing accepted, so every document comes back.
        Assert.Equal(new[] { LegalDocuments.BiometricConsent }, LegalDocuments.Unaccepted(accepted));
        Assert.Equal(LegalDocuments.All, LegalDocuments.Unaccepted(null));
    }
}

public class BiometricAgeTests
{
    static readonly FixedClock Clock = new() { UtcNow = new DateTime(2026, 6, 15, 12, 0, 0, DateTimeKind.Utc) };

    [Fact]
    public void Fourteen_today_is_old_enough_and_a_day_short_is_not()
    {
        // Age is judged on the local calendar date of the clock's instant, so the cases are built
        // from that date. Someone born tomorrow fails as well.
        var today = Clock.UtcNow.ToLocalTime().Date;
        var check = new CheckBiometricAgeUseCase(Clock);

        Assert.True(check.Execute(today.AddYears(-14)).IsSuccess);
        Assert.False(check.Execute(today.AddYears(-14).AddDays(1)).IsSuccess);
        Assert.False(check.Execute(today.AddDays(1)).IsSuccess);
    }
}
