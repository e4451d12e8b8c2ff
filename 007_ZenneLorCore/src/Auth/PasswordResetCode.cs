namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// The emailed credential that re-enters an account when its password is forgotten:
/// <c>XXXX-XXXX</c>, not a product key.
/// </summary>
/// <remarks>
/// Its group structure lets the screen reject a mistyped code without asking the network, and
/// lets the server compare it without guessing where the dash belongs.
/// </remarks>
public static class PasswordResetCode
{
    public const int Groups = 2;

    public const int GroupLength = 4;

    /// <summary>
    /// Placeholder for the code entry. Shaped like the code itself, which is how the user learns
    /// the structure rather than being told about it.
    /// </summary>
    public const string Placeholder = "XXXX-XXXX";

    public const string InvalidMessage = "That code isn't valid. Codes look like XXXX-XXXX.";

    /// <summary>Normalises to the canonical form, or <see langword="null"/> when it is not a code.</summary>
    public static string? Normalize(string? raw) => GroupedCode.Normalize(raw, Groups, GroupLength);

    /// <summary>Dashes an in-progress entry; see <see cref="GroupedCode.FormatTyped"/>.</summary>
    public static string FormatTyped(string? typed) => GroupedCode.FormatTyped(typed, Groups, GroupLength);
}
