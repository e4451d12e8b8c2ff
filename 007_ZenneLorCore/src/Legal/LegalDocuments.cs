using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Core.Legal
{
    /// <summary>
    /// The legal documents the account is asked to agree to, with the version this build shows.
    /// </summary>
    public static class LegalDocuments
    {
        public const string Eula = "eula";

        public const string EulaVersion = "1.0.0";

        public const string BiometricConsent = "biometric_consent";

        public const string BiometricConsentVersion = "1.0.0";

        /// <summary>
        /// The version this build shows for a document, or null for one it doesn't ship.
        /// </summary>
        public static string VersionOf(string document)
        {
            switch (document)
            {
                case Eula: return EulaVersion;
                case BiometricConsent: return BiometricConsentVersion;
                default: return null;
            }
        }

        /// <summary>
        /// The shipped documents an account hasn't accepted at this build's version, in display order:
        /// missing from the set, or accepted at a version that doesn't cover it.
        /// </summary>
        public static IReadOnlyList<string> Unaccepted(IReadOnlyDictionary<string, string> accepted)
        {
            var pending = new List<string>();
            foreach (string document in All)
            {
                if (accepted == null || !accepted.TryGetValue(document, out string version) || !Covers(version, VersionOf(document)))
                {
                    pending.Add(document);
                }
            }

            return pending;
        }

        /// <summary>
        /// True when an accepted version satisfies what this build requires: a newer MAJOR, or the same
        /// MAJOR and at least the required MINOR. PATCH changes never need re-accepting. Not a string
        /// compare: 1.10.0 is newer than 1.9.0.
        /// </summary>
        public static bool Covers(string accepted, string required)
        {
            if (!TryParse(accepted, out (int major, int minor, int patch) have)
                || !TryParse(required, out (int major, int minor, int patch) need))
            {
                return false;
            }

            if (have.major != need.major)
            {
                return have.major > need.major;
            }

            return have.minor >= need.minor;
        }

        private static bool TryParse(string version, out (int major, int minor, int patch) parts)
        {
            parts = default;
            if (string.IsNullOrEmpty(version))
            {
                return false;
            }

            string[] pieces = version.Split('.');
            if (pieces.Length != 3)
            {
                return false;
            }

            var numbers = new int[3];
            for (int i = 0; i < pieces.Length; i++)
            {
                if (!TryParseNumber(pieces[i], out numbers[i]))
                {
                    return false;
                }
            }

            parts = (numbers[0], numbers[1], numbers[2]);
            return true;
        }

        // Digits only, at most four: no sign, whitespace or culture handling.
        private static bool TryParseNumber(string piece, out int number)
        {
            number = 0;
            if (piece.Length == 0 || piece.Length > 4)
            {
                return false;
            }

            foreach (char c in piece)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }

                number = number * 10 + (c - '0');
            }

            return true;
        }

        /// <summary>
        /// The documents enforcement is built for, in the order they're shown.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            Eula,
            BiometricConsent,
        };
    }
}
