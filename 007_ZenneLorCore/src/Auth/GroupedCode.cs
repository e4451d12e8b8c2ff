using System.Text;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// The wire-format convention behind both product keys and password reset codes: an uppercase
/// alphanumeric string broken into fixed-width groups with dashes, e.g. <c>XXXX-XXXX-XXXX-XXXX-XXXX</c>.
/// </summary>
/// <remarks>
/// The group structure lets the client reject a mistyped code before anything goes over the
/// network, and lets the server compare it without guessing where the dashes belong.
///
/// Kept internal and shared by both code types so that the two cannot drift apart; this is the
/// single place to change the convention.
/// </remarks>
internal static class GroupedCode
{
    /// <summary>
    /// Normalises <paramref name="raw"/> to its canonical grouped form — uppercase, grouped, no
    /// loose separators — or <see langword="null"/> when it has the wrong length or contains
    /// anything other than letters, digits and separators.
    /// </summary>
    /// <remarks>
    /// Round-trips: normalising an already-canonical string returns it unchanged.
    /// </remarks>
    public static string? Normalize(string? raw, int groups, int groupLength)
    {
        if (raw is null) return null;

        var length = groups * groupLength;
        var compact = new StringBuilder(length);
        foreach (var character in raw)
        {
            if (IsSeparator(character))
                continue;
            if (!IsCodeCharacter(character))
                return null;
            compact.Append(char.ToUpperInvariant(character));
        }

        return compact.Length == length ? Group(compact.ToString(), groupLength) : null;
    }

    /// <summary>
    /// Live-typing form: keeps what is there, drops anything that cannot belong to a code, and
    /// dashes up to as many groups as the code has.
    /// </summary>
    /// <remarks>
    /// Deliberately asks nothing about length, so a half-typed entry is never thrown away; the
    /// finished string is judged by <see cref="Normalize"/>.
    /// </remarks>
    public static string FormatTyped(string? typed, int groups, int groupLength)
    {
        if (string.IsNullOrEmpty(typed)) return string.Empty;

        var length = groups * groupLength;
        var compact = new StringBuilder(length);
        foreach (var character in typed)
        {
            if (compact.Length == length) break;
            if (IsCodeCharacter(character))
                compact.Append(char.ToUpperInvariant(character));
        }

        return Group(compact.ToString(), groupLength);
    }

    private static string Group(string compact, int groupLength)
    {
        var grouped = new StringBuilder(compact.Length * 2);
        for (var i = 0; i < compact.Length; i++)
        {
            if (i > 0 && i % groupLength == 0)
                grouped.Append('-');
            grouped.Append(compact[i]);
        }

        return grouped.ToString();
    }

    /// <remarks>
    /// ASCII ranges only, and deliberately not <c>char.IsLetterOrDigit</c>, so a paste cannot
    /// carry a character the code format has no use for.
    /// </remarks>
    private static bool IsCodeCharacter(char character) =>
        character is >= 'A' and <= 'Z'
                  or >= 'a' and <= 'z'
                  or >= '0' and <= '9';

    /// <remarks>
    /// Whitespace plus dash-like joiners, so text copied out of a password manager, a support
    /// email or a message thread lands as the same code the user originally typed.
    /// </remarks>
    private static bool IsSeparator(char character) =>
        char.IsWhiteSpace(character) || character is '-' or >= '\u2010' and <= '\u2015';
}
