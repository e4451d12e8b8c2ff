/*
 * Unit tests for Core auth rules that need no process or server: password strength, normalising of
 * grouped codes that users type, and resuming a session offline from stored tokens. The offline
 * tests wire ResumeOfflineSessionUseCase to the in-memory fakes and a fixed clock. That leaves the
 * refresh-token expiry, the current time and the last-seen time as the only inputs that decide the
 * outcome.
 */
using VelvoVo.ZenneLor.Core.Auth;
using Xunit;

namespace ZenneLor.Tests.Core;

public class PasswordRulesTests
{
    [Theory]
    [InlineData("Abcdefg1", true)]     // upper, lower, digit
    [InlineData("abcdef1!", true)]     // lower, digit, special
    [InlineData("abcdefgh1", false)]   // two categories
    [InlineData("Ab1!", false)]        // four categories, too short
    [InlineData(null, false)]
    public void A_password_needs_eight_characters_from_three_categories(string password, bool acceptable)
    {
        Assert.Equal(acceptable, PasswordRules.IsAcceptable(password));
    }

    [Fact]
    public void Passed_checks_count_the_length_and_each_category()
    {
        Assert.Equal(0, PasswordRules.PassedChecks(""));
        Assert.Equal(2, PasswordRules.PassedChecks("abcdefgh"));
        // Worked counts: an empty string passes nothing, "abcdefgh" passes length and lowercase
        // for 2, and "Abcdef1!" passes length plus all four categories for 5.
        Assert.Equal(5, PasswordRules.PassedChecks("Abcdef1!"));
    }
}

public class GroupedCodeTests
{
    /// <summary>
    /// The second case shows how loose the input may be: spaces and an en dash between characters
    /// are accepted, outer spaces are trimmed, and lowercase is raised before regrouping.
    /// </summary>
    [Theory]
    [InlineData("abcd-efgh-ijkl-mnop-qrst", "ABCD-EFGH-IJKL-MNOP-QRST")]
    [InlineData(" abcd efgh\u2013ijkl mnopqrst ", "ABCD-EFGH-IJKL-MNOP-QRST")]
    [InlineData("ABCD-EFGH-IJKL-MNOP", null)]          // too short
    [InlineData("ABCD-EFGH-IJKL-MNOP-QRS!", null)]     // not a code character
    [InlineData(null, null)]
    public void Product_keys_are_normalised_to_five_groups_of_four(string typed, string expected)
    {
        Assert.Equal(expected, ProductKey.Normalize(typed));
    }

    [Theory]
    [InlineData("ab12cd34", "AB12-CD34")]
    [InlineData("AB12-CD3", null)]
    public void Email_codes_are_normalised_to_two_groups_of_four(string typed, string expected)
    {
        Assert.Equal(expected, EmailConfirmationCode.Normalize(typed));
    }

    [Fact]
    public void Typing_formats_as_it_goes_and_stops_at_the_full_length()
    {
        Assert.Equal("ABCD-E", ProductKey.FormatTyped("abcde"));
        // An email code is two groups of four, so the extra "ef" is dropped once eight characters
        // are formatted. A key gets its dash as soon as a fifth character starts a new group.
        Assert.Equal("AB12-CD34", EmailConfirmationCode.FormatTyped("ab12cd34ef"));
    }
}

public class ResumeOfflineSessionTests
{
    static readonly DateTime Expiry = new(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);

    static (ResumeOfflineSessionUseCase, SessionStore, MemoryTokenStore, FixedClock) Make(DateTime now, DateTime? lastSeen)
    {
        var tokens = new MemoryTokenStore { AccessToken = "user-1|a@b.c", RefreshToken = "r", RefreshExpiresAtUtc = Expiry, LastSeenUtc = lastSeen };
        var session = new SessionStore();
        var clock = new FixedClock { UtcNow = now };
        return (new ResumeOfflineSessionUseCase(tokens, session, new PlainClaimsReader(), clock, new NullLogger()), session, tokens, clock);
    }

    [Fact]
    public void Within_the_refresh_tokens_lifetime_the_session_resumes_offline()
    {
        var (useCase, session, tokens, clock) = Make(Expiry.AddDays(-1), null);

        Assert.True(useCase.Execute());
        Assert.True(session.IsOffline);
        Assert.Equal(Expiry, session.OfflineUntilUtc);
        Assert.Equal(clock.UtcNow, tokens.LastSeenUtc);
    }

    [Fact]
    public void Past_the_refresh_tokens_lifetime_it_is_refused()
    {
        var (useCase, session, _, _) = Make(Expiry.AddMinutes(1), null);

        Assert.False(useCase.Execute());
        Assert.False(session.IsLoggedIn);
        Assert.Equal(SignOutReason.OfflineTooLong, session.SignOutReason);
    }

    [Fact]
    public void Setting_the_clock_back_does_not_reopen_a_closed_window()
    {
        // Last used after the window closed; the wall clock now claims an earlier time.
        var (useCase, session, _, _) = Make(Expiry.AddDays(-10), Expiry.AddDays(1));

        Assert.False(useCase.Execute());
        Assert.Equal(SignOutReason.OfflineTooLong, session.SignOutReason);
    }
}
