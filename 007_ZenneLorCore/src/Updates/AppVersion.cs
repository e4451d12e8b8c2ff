using System;
using System.Globalization;

namespace VelvoVo.ZenneLor.Core.Updates;

/// <summary>
/// Reads this app's own version labels, the dotted text the backend
/// publishes in <c>AppReleaseDto.version</c>. Pure parsing and comparison, so
/// <see cref="CheckForUpdateUseCase"/> can ask "is the release on offer newer
/// than this copy?" without knowing any networking.
///
/// A label is up to four dot-separated ASCII-decimal fields; fields that are
/// left out count as zero.
/// </summary>
public static class AppVersion
{
    /// <summary>Four dot-separated fields at most.</summary>
    private const int MaxParts = 4;

    /// <summary>
    /// True when <paramref name="candidate"/> names a higher version than
    /// <paramref name="current"/>. A blank, unreadable, or empty-version label
    /// on either side is simply not newer — never an error.
    /// </summary>
    public static bool IsNewer(string candidate, string current) =>
        TryParse(candidate, out var candidateParts)
        && TryParse(current, out var currentParts)
        && Compare(candidateParts, currentParts) > 0;

    public static bool TryParse(string text, out int[] parts)
    {
        parts = null;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var pieces = text.Split('.');
        if (pieces.Length > MaxParts)
        {
            return false;
        }

        // Each field must be pure ASCII digits, never a negative number or
        // localized digits, or the same label would be read differently on a
        // device whose culture differs from the one that published it.
        var parsed = new int[MaxParts];
        for (var i = 0; i < pieces.Length; i++)
        {
            if (!IsAsciiDigits(pieces[i]))
            {
                return false;
            }

            if (!int.TryParse(
                    pieces[i],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out parsed[i]))
            {
                return false; // overflowed int — unreadable, not newer
            }
        }

        parts = parsed;
        return true;
    }

    /// <returns>
    /// Positive when <paramref name="left"/> is newer, zero when equal,
    /// negative when older.
    /// </returns>
    private static int Compare(int[] left, int[] right)
    {
        for (var i = 0; i < MaxParts; i++)
        {
            if (left[i] != right[i])
            {
                return left[i].CompareTo(right[i]);
            }
        }

        return 0;
    }

    private static bool IsAsciiDigits(string piece)
    {
        if (piece.Length == 0)
        {
            return false;
        }

        foreach (var c in piece)
        {
            if (c is < '0' or > '9')
            {
                return false;
            }
        }

        return true;
    }
}
