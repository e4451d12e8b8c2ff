using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Core.Legal;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// In-memory session state. Changes are announced through <see cref="Changed"/>.
/// </summary>
public sealed class SessionStore
{
    public event Action? Changed;

    public bool IsLoggedIn { get; private set; }

    /// <summary>The value of the <c>permissions</c> claim from the last login or key redemption.</summary>
    public string? Permissions { get; private set; }

    /// <summary>
    /// Whether the signed-in holder may use the management surface: only the exact permission
    /// <c>admin</c> confers it.
    /// </summary>
    public bool IsAdmin =>
        string.Equals(Permissions, "admin", StringComparison.Ordinal);

    /// <summary>
    /// The value of the <c>tier</c> claim that gates scanning, read off the service's token.
    /// </summary>
    public string? AccessTier { get; private set; }

    /// <summary>
    /// Whether the signed-in holder has any access tier at all. It is no proof of admin rights,
    /// which is <see cref="IsAdmin"/>'s job.
    /// </summary>
    public bool HasAccess => !string.IsNullOrEmpty(AccessTier);

    /// <summary>
    /// Which documents the signed-in holder has accepted at which version, read off the token.
    /// Empty for anyone not signed in.
    /// </summary>
    public IReadOnlyDictionary<string, string> AcceptedAgreements { get; private set; } =
        SessionClaims.None;

    /// <summary>
    /// The documents the holder has not accepted at their latest version.
    /// </summary>
    public IReadOnlyList<string> UnacceptedDocuments => LegalDocuments.Unaccepted(AcceptedAgreements);

    public bool HasAcceptedAgreements => UnacceptedDocuments.Count == 0;

    /// <summary>The value of the <c>email</c> claim from the last login.</summary>
    public string? Email { get; private set; }

    /// <summary>
    /// True when the session is being carried on stored tokens because the server could not be
    /// reached.
    /// </summary>
    public bool IsOffline { get; private set; }

    /// <summary>The upper bound of an offline session, from the refresh token's own expiry. Null
    /// while the session is online.</summary>
    public DateTime? OfflineUntilUtc { get; private set; }

    /// <summary>Why the last session ended, when it ended on its own — so the sign-in screen can say
    /// something better than just sending the person back without explanation. Cleared by a sign-in.</summary>
    public SignOutReason SignOutReason { get; private set; }

    internal void SetLoggedIn(SessionClaims claims)
    {
        Apply(isLoggedIn: true, claims, isOffline: false);
    }

    /// <summary>
    /// Opens an offline session on tokens the device already holds, bounded by the refresh token's
    /// expiry.
    /// </summary>
    internal void SetOffline(SessionClaims claims, DateTime offlineUntilUtc)
    {
        Apply(isLoggedIn: true, claims, isOffline: true, offlineUntilUtc);
    }

    /// <param name="reason">
    /// Why the session ended; <see cref="SignOutReason.None"/> when the person chose to end it.
    /// </param>
    internal void SetLoggedOut(SignOutReason reason = SignOutReason.None)
    {
        Apply(isLoggedIn: false, claims: null, isOffline: false, reason: reason);
    }

    private void Apply(bool isLoggedIn, SessionClaims? claims, bool isOffline, DateTime? offlineUntilUtc = null,
        SignOutReason reason = SignOutReason.None)
    {
        string? permissions = claims?.Permissions;
        string? tier = claims?.AccessTier;
        string? email = claims?.Email;
        IReadOnlyDictionary<string, string> accepted = claims?.Agreements ?? SessionClaims.None;

        // Nothing changed for anyone watching, so nobody repaints.
        if (IsLoggedIn == isLoggedIn &&
            string.Equals(Permissions, permissions, StringComparison.Ordinal) &&
            string.Equals(AccessTier, tier, StringComparison.Ordinal) &&
            string.Equals(Email, email, StringComparison.Ordinal) &&
            SameAgreements(AcceptedAgreements, accepted) &&
            IsOffline == isOffline &&
            OfflineUntilUtc == offlineUntilUtc &&
            SignOutReason == reason)
            return;

        IsLoggedIn = isLoggedIn;
        Permissions = permissions;
        AccessTier = tier;
        Email = email;
        AcceptedAgreements = accepted;
        IsOffline = isOffline;
        OfflineUntilUtc = offlineUntilUtc;
        SignOutReason = reason;

        Changed?.Invoke();
    }

    private static bool SameAgreements(
        IReadOnlyDictionary<string, string> current, IReadOnlyDictionary<string, string> next)
    {
        if (current.Count != next.Count)
            return false;

        foreach (KeyValuePair<string, string> pair in current)
        {
            if (!next.TryGetValue(pair.Key, out string? other) || !string.Equals(other, pair.Value, StringComparison.Ordinal))
                return false;
        }

        return true;
    }
}
