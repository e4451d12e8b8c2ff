using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Auth
{
    /// <summary>
    /// Reads the claims this app needs out of a JWT payload segment.
    /// Reads claims only — never verifies the signature.
    /// </summary>
    public interface IJwtClaimsReader
    {
        string ReadPermissions(string jwt);
        string ReadTier(string jwt);
        IReadOnlyDictionary<string, string> ReadAgreements(string jwt);

        /// Identifies the account a still-valid token belongs to, so auto-login
        /// can show the right name without a round-trip.
        string ReadEmail(string jwt);
        string ReadSubject(string jwt);

        /// Reads the token's exp claim as UTC — how long a still-valid session
        /// has left, for callers deciding whether to refresh. Null when the
        /// claim is absent or unreadable (the server stays the real authority).
        System.DateTime? ReadExpiry(string jwt);
    }
}
