using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Campaign;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;

// The program's tests share the Unity stand-in's process-wide state (frame loop, data folder, PlayerPrefs): one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZenneLor.Tests;

// Test doubles for the Core's ports, where a rule is tested apart from the adapters.
sealed class FixedClock : IClock
{
    public DateTime UtcNow { get; set; }
}

sealed class NullLogger : ILogger
{
    public void Log(string message) { }
    public void LogWarning(string message) { }
    public void LogError(string message) { }
}

sealed class MemoryTokenStore : ISessionTokenStore
{
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public bool HasToken => !string.IsNullOrEmpty(AccessToken);
    public DateTime? RefreshExpiresAtUtc { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public void Save(string accessToken, string refreshToken, DateTime? refreshExpiresAtUtc) =>
        (AccessToken, RefreshToken, RefreshExpiresAtUtc) = (accessToken, refreshToken, refreshExpiresAtUtc);
    public void MarkSeen(DateTime utc) => LastSeenUtc = utc;
    public void Clear() => (AccessToken, RefreshToken, RefreshExpiresAtUtc, LastSeenUtc) = (null, null, null, null);
}

// Reads "sub|email" tokens: enough for rules that only need a subject.
sealed class PlainClaimsReader : IJwtClaimsReader
{
    public string ReadPermissions(string jwt) => null;
    public string ReadTier(string jwt) => null;
    public IReadOnlyDictionary<string, string> ReadAgreements(string jwt) => new Dictionary<string, string>();
    public string ReadEmail(string jwt) => jwt?.Split('|').ElementAtOrDefault(1);
    public string ReadSubject(string jwt) => jwt?.Split('|')[0];
    public DateTime? ReadExpiry(string jwt) => null;
}

sealed class MemoryCampaignPreferences : ICampaignPreferences
{
    public IReadOnlyList<CampaignSummaryDto> Saved { get; private set; }
    public IReadOnlyList<CampaignSummaryDto> GetCampaigns() => Saved;
    public void SaveCampaigns(IReadOnlyList<CampaignSummaryDto> campaigns) => Saved = campaigns;
}

static class TestData
{
    // The Unity stand-in keeps its data under ZENNELOR_DATA_DIR: one fresh folder for this test run.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseFreshDataFolder() => Environment.SetEnvironmentVariable("ZENNELOR_DATA_DIR",
        Directory.CreateTempSubdirectory("zennelor-tests-").FullName);

    // A JWT-shaped token (unsigned) carrying the given claims as its payload.
    public static string Jwt(string claimsJson) => "e30." + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(claimsJson))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";
}
