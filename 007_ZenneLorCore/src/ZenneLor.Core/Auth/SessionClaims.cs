using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Auth;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// What a session says about the holder, read once from the token that opened it so the rest of
/// the app can branch on it without decoding anything.
/// </summary>
public sealed class SessionClaims
{
    public string? Permissions { get; init; }
    public string? AccessTier { get; init; }

    public string? Email { get; init; }

    /// <summary>
    /// Which legal documents the holder has accepted, and at which version. Feeds
    /// <see cref="SessionStore.UnacceptedDocuments"/>.
    /// </summary>
    public IReadOnlyDictionary<string, string> Agreements { get; init; } = NoAgreements;

    public static SessionClaims Read(IJwtClaimsReader claimsReader, string accessToken) => new()
    {
        Permissions = claimsReader.ReadPermissions(accessToken),
        AccessTier = claimsReader.ReadTier(accessToken),
        Email = claimsReader.ReadEmail(accessToken),
        Agreements = claimsReader.ReadAgreements(accessToken) ?? NoAgreements,
    };

    internal static IReadOnlyDictionary<string, string> None => NoAgreements;

    private static readonly IReadOnlyDictionary<string, string> NoAgreements =
        new Dictionary<string, string>(System.StringComparer.Ordinal);
}
