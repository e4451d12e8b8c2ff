namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// The grouped product-key code (API doc §13.4.6): <c>XXXX-XXXX-XXXX-XXXX-XXXX</c> —
/// 20 characters, uppercase, in 5 groups of 4.
/// </summary>
/// <remarks>
/// The group structure lets the client reject a mistyped key without asking the network.
/// </remarks>
public static class ProductKey
{
    public const int Groups = 5;

    public const int GroupLength = 4;

    public const int Length = Groups * GroupLength;

    /// <summary>
    /// Placeholder for the key entry. Shaped like a key — five groups of four —
    /// so the user learns what one looks like without being told.
    /// </summary>
    public const string Placeholder = "XXXX-XXXX-XXXX-XXXX-XXXX";

    public const string InvalidMessage = "That key isn't valid. Keys look like XXXX-XXXX-XXXX-XXXX-XXXX.";

    /// <summary>Normalises to the canonical wire form, or <see langword="null"/> when it is not a key.</summary>
    public static string? Normalize(string? raw) => GroupedCode.Normalize(raw, Groups, GroupLength);

    /// <summary>Dashes an in-progress entry; see <see cref="GroupedCode.FormatTyped"/>.</summary>
    public static string FormatTyped(string? typed) => GroupedCode.FormatTyped(typed, Groups, GroupLength);
}
