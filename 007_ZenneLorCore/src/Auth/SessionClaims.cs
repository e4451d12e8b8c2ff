using VelvoVo.ZenneLor.Contracts.Auth;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// The login state's read of one access token: what it grants, whose it is, and what its holder
/// has agreed to.
/// </summary>
/// <remarks>
/// Read together because they are only meaningful together — a permission and the tier behind it,
/// an agreement and the version it stands for.
/// </remarks>
public sealed class SessionClaims
{
    public string? Permissions { get; init; }

    public string? AccessTier { get; init; }

    public string? Email { get; init; }

    /// <remarks>
    /// Agreement name to version string. Empty when the token carries none.
    /// </remarks>
    public IReadOnlyDictionary<string, string> Agreements { get; init; } = NoAgreements;

    /// <summary>The empty reading.</summary>
    internal static IReadOnlyDictionary<string, string> None => NoAgreements;

    private static readonly IReadOnlyDictionary<string, string> NoAgreements =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public static SessionClaims Read(IJwtClaimsReader claimsReader, string accessToken) => new()
    {
        Permissions = claimsReader.ReadPermissions(accessToken),
        AccessTier = claimsReader.ReadTier(accessToken),
        Email = claimsReader.ReadEmail(accessToken),
        Agreements = claimsReader.ReadAgreements(accessToken) ?? NoAgreements,
    };
}
