using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Core.Legal
{
    /// <summary>
    /// The legal documents the app asks the player to accept and the version each has to be accepted at.
    /// </summary>
    public static class LegalDocuments
    {
        public const string Eula              = "eula";
        public const string EulaVersion       = "1.0.0";

        public const string BiometricConsent        = "biometric_consent";
        public const string BiometricConsentVersion = "1.0.0";

        /// <summary>The documents in the order they're shown.</summary>
        public static readonly IReadOnlyList<string> All = new[] { Eula, BiometricConsent };

        /// <summary>The version the given document has to be accepted at, or null when it isn't one of them.</summary>
        public static string VersionOf(string document)
        {
            switch (document)
            {
                case Eula:             return EulaVersion;
                case BiometricConsent: return BiometricConsentVersion;
                default:               return null;
            }
        }

        /// <summary>
        /// The documents the player hasn't accepted at a version this build covers — null values
        /// count as unaccepted. Empty when everything is accepted.
        /// </summary>
        public static IReadOnlyList<string> Unaccepted(IReadOnlyDictionary<string, string> accepted)
        {
            var missing = new List<string>();
            foreach (string document in All)
            {
                string version = null;
                if (accepted == null || !accepted.TryGetValue(document, out version) || !Covers(version, VersionOf(document)))
                    missing.Add(document);
            }
            return missing;
        }

        /// <summary>
        /// True when an acceptance of <paramref name="accepted"/> covers <paramref name="required"/> —
        /// a later major version, or the same major version at the same or a later minor version.
        /// A malformed version covers nothing.
        /// </summary>
        public static bool Covers(string accepted, string required)
        {
            if (!TryParse(accepted, out (int Major, int Minor, int Patch) acceptedParts) ||
                !TryParse(required, out (int Major, int Minor, int Patch) requiredParts)) return false;
            if (acceptedParts.Major != requiredParts.Major) return acceptedParts.Major > requiredParts.Major;
            return acceptedParts.Minor >= requiredParts.Minor;
        }

        private static bool TryParse(string version, out (int Major, int Minor, int Patch) parts)
        {
            parts = default((int, int, int));
            if (string.IsNullOrEmpty(version)) return false;
            string[] pieces = version.Split('.');
            if (pieces.Length != 3) return false;
            int[] numbers = new int[3];
            for (int i = 0; i < pieces.Length; i++)
            {
                if (!TryParseNumber(pieces[i], out numbers[i])) return false;
            }
            parts = (numbers[0], numbers[1], numbers[2]);
            return true;
        }

        private static bool TryParseNumber(string piece, out int number)
        {
            number = 0;
            if (piece.Length == 0 || piece.Length > 4) return false;
            foreach (char c in piece)
            {
                if (c < '0' || c > '9') return false;
                number = number * 10 + (c - '0');
            }
            return true;
        }
    }
}
