using System.Text;

namespace VelvoVo.ZenneLor.Core.Auth
{
    internal static class GroupedCode
    {
        public static string Normalize(string raw, int groups, int groupLength)
        {
            if (raw == null)
            {
                return null;
            }

            var total = groups * groupLength;
            var compact = new StringBuilder(total);

            foreach (char character in raw)
            {
                if (IsSeparator(character))
                {
                    continue;
                }

                if (!IsCodeCharacter(character))
                {
                    return null;
                }

                compact.Append(char.ToUpperInvariant(character));
            }

            if (compact.Length != total)
            {
                return null;
            }

            return Group(compact.ToString(), groupLength);
        }

        public static string FormatTyped(string typed, int groups, int groupLength)
        {
            if (string.IsNullOrEmpty(typed))
            {
                return string.Empty;
            }

            var total = groups * groupLength;
            var compact = new StringBuilder(total);

            foreach (char character in typed)
            {
                if (compact.Length == total)
                {
                    break;
                }

                // Forgives the user typing lowercase, spaces or dashes; anything else is dropped.
                if (IsCodeCharacter(character))
                {
                    compact.Append(char.ToUpperInvariant(character));
                }
            }

            return Group(compact.ToString(), groupLength);
        }

        private static string Group(string compact, int groupLength)
        {
            var builder = new StringBuilder(compact.Length * 2);
            for (var index = 0; index < compact.Length; index++)
            {
                if (index > 0 && index % groupLength == 0)
                {
                    builder.Append('-');
                }

                builder.Append(compact[index]);
            }

            return builder.ToString();
        }

        // Only ASCII letters (either case) and digits. No symbols like ¢ ¤ £ •,
        // and — crucially — no Cyrillic or other Unicode letter: char.IsLetter would accept those, but they aren't chars the server can match, so they're rejected outright
        // instead of slipping through and failing server-side as an opaque "invalid code" error.
        private static bool IsCodeCharacter(char character) =>
            (character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z') || (character >= '0' && character <= '9');

        // Whitespace plus the hyphen glyphs typed from autocorrect (ASCII, en dash, em dash).
        private static bool IsSeparator(char character) =>
            char.IsWhiteSpace(character) || character == '-' || (character >= '\u2010' && character <= '\u2015');
    }
}
