using System.Globalization;

namespace VelvoVo.ZenneLor.Core.Updates
{
    /// <summary>
    /// Compares two ZenneLor versions the way a person reads them -- "0.10.0" is newer than "0.9.9" --
    /// where comparing the strings would get it exactly backwards.
    ///
    /// A version is up to four dot-separated numbers, read in order. Missing trailing parts count as
    /// zero, so "1" and "1.2" are short for "1.0.0.0" and "1.2.0.0".
    ///
    /// Anything that isn't dotted numbers -- a letter, a minus, an empty piece, more than four parts --
    /// gets NO answer rather than a guessed one.
    /// </summary>
    public static class AppVersion
    {
        const int MaxParts = 4;

        /// <summary>True only when both sides are comparable and <paramref name="candidate"/> is newer.</summary>
        public static bool IsNewer(string candidate, string current)
        {
            return TryParse(candidate, out var candidateParts)
                && TryParse(current, out var currentParts)
                && Compare(candidateParts, currentParts) > 0;
        }

        /// <summary>
        /// Read a version into four numbers, or say no.
        /// </summary>
        public static bool TryParse(string text, out int[] parts)
        {
            parts = null;
            if (string.IsNullOrEmpty(text)) return false;

            var pieces = text.Split('.');
            if (pieces.Length > MaxParts) return false;

            var numbers = new int[MaxParts];
            for (int i = 0; i < pieces.Length; i++)
            {
                if (!IsAsciiDigits(pieces[i])) return false;
                if (!int.TryParse(pieces[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return false;
            }

            parts = numbers;
            return true;
        }

        /// <summary>Comparing parts as strings would call "10" smaller than "9", which is exactly the bug
        /// this whole module exists to avoid.</summary>
        static int Compare(int[] left, int[] right)
        {
            for (int i = 0; i < MaxParts; i++)
            {
                if (left[i] != right[i]) return left[i].CompareTo(right[i]);
            }

            return 0;
        }

        /// <summary>
        /// Only the ASCII digits 0-9. <see cref="System.Char.IsDigit(char)"/> would accept other scripts'
        /// digits as well; a version is read by people who type ASCII.
        /// </summary>
        static bool IsAsciiDigits(string piece)
        {
            if (piece.Length == 0) return false;

            foreach (var character in piece)
            {
                if (character < '0' || character > '9') return false;
            }

            return true;
        }
    }
}
