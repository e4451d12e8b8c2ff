/*
 * Holds who is signed in and on what terms, filled from SessionClaims through three internal entry
 * points that all go through Apply. Apply takes every property from the claims, using null fields
 * and an empty agreement set when claims is null. It raises Changed only when at least one stored
 * value differs, so repeated identical calls stay silent. IsAdmin, HasAccess and
 * UnacceptedDocuments are recomputed from the stored values on every read.
 */
using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Core.Legal;

namespace VelvoVo.ZenneLor.Core.Auth
{
    /// <summary>
    /// 現在のセッション状態を保持する。イベントで状態変化を通知する。
    /// </summary>
    public sealed class SessionStore
    {
        public event Action Changed;

        public bool IsLoggedIn { get; private set; }

        public string Permissions { get; private set; }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "Admin" does not count and a null
        /// Permissions gives false.
        /// </summary>
        public bool IsAdmin => string.Equals(Permissions, "admin", StringComparison.Ordinal);

        /// <summary>Which documents were on record when the session was issued.</summary>
        public IReadOnlyDictionary<string, string> AcceptedAgreements { get; private set; } = SessionClaims.None;

        public string AccessTier { get; private set; }

        public bool HasAccess => !string.IsNullOrEmpty(AccessTier);

        /// <summary>
        /// The documents the session must still be shown before anything else.
        /// </summary>
        public IReadOnlyList<string> UnacceptedDocuments => LegalDocuments.Unaccepted(AcceptedAgreements);

        /// <summary>
        /// Each read calls LegalDocuments.Unaccepted again through UnacceptedDocuments.
        /// </summary>
        public bool HasAcceptedAgreements => UnacceptedDocuments.Count == 0;

        public string Email { get; private set; }

        /// <summary>
        /// The backend could not be reached on a request that asked to stay signed in.
        /// </summary>
        public bool IsOffline { get; private set; }

        /// <summary>
        /// When the offline grace ends. Unset while the session is online.
        /// </summary>
        public DateTime? OfflineUntilUtc { get; private set; }

        /// <summary>Why the session ended, where that mattered to say. Unset while signed in.</summary>
        public SignOutReason SignOutReason { get; private set; }

        internal void SetLoggedIn(SessionClaims claims)
        {
            Apply(true, claims, false, null, SignOutReason.None);
        }

        internal void SetOffline(SessionClaims claims, DateTime offlineUntilUtc)
        {
            Apply(true, claims, true, offlineUntilUtc, SignOutReason.None);
        }

        /// <summary>
        /// Clears every claim-derived value and the offline state but keeps the given reason, which
        /// defaults to None.
        /// </summary>
        internal void SetLoggedOut(SignOutReason reason = SignOutReason.None)
        {
            Apply(false, null, false, null, reason);
        }

        private void Apply(
            bool isLoggedIn, SessionClaims claims, bool isOffline, DateTime? offlineUntilUtc, SignOutReason reason)
        {
            var permissions = claims?.Permissions;
            var accessTier = claims?.AccessTier;
            var email = claims?.Email;
            var agreements = claims?.Agreements ?? SessionClaims.None;
            // Every stored field is compared, SignOutReason included. For example, two
            // SetLoggedOut calls with the same reason raise Changed once, but a second call with a
            // different reason raises it again.
            if (IsLoggedIn == isLoggedIn &&
                string.Equals(Permissions, permissions, StringComparison.Ordinal) &&
                string.Equals(AccessTier, accessTier, StringComparison.Ordinal) &&
                string.Equals(Email, email, StringComparison.Ordinal) &&
                SameAgreements(AcceptedAgreements, agreements) &&
                IsOffline == isOffline &&
                OfflineUntilUtc == offlineUntilUtc &&
                SignOutReason == reason)
            {
                return;
            }

            IsLoggedIn = isLoggedIn;
            Permissions = permissions;
            AccessTier = accessTier;
            Email = email;
            AcceptedAgreements = agreements;
            IsOffline = isOffline;
            OfflineUntilUtc = offlineUntilUtc;
            SignOutReason = reason;
            Changed?.Invoke();
        }

        /// <summary>
        /// Order does not matter: {a:1, b:2} matches {b:2, a:1}, and {a:1} against {a:2} fails on
        /// the ordinal value check. Keys are looked up with next's own comparer, and a count
        /// mismatch returns false at once.
        /// </summary>
        private static bool SameAgreements(
            IReadOnlyDictionary<string, string> current, IReadOnlyDictionary<string, string> next)
        {
            if (current.Count != next.Count)
            {
                return false;
            }

            foreach (var pair in current)
            {
                if (!next.TryGetValue(pair.Key, out var value) ||
                    !string.Equals(value, pair.Value, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
