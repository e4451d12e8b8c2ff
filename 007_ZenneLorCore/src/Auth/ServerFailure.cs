namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Whether a server response is a failure to reach the server at all, as opposed to a failure
/// the server reported about a specific request.
/// </summary>
/// <remarks>
/// The two need different copy. A username or password mismatch tells the user to recheck their
/// details; an unreachable server tells them their details were never examined.
///
/// Shared by every authentication flow that distinguishes the two — login, registration, key
/// redemption and password reset all make the same call and cannot be allowed to disagree, since
/// they face the same user.
/// </remarks>
public static class ServerFailure
{
    /// <summary>
    /// What a user sees when the server could not be reached.
    /// </summary>
    public const string UnreachableMessage =
        "Can't reach the ZenneLor servers. Check your internet connection and try again.";

    /// <param name="statusCode">
    /// Null when no usable HTTP response was received at all (connectivity, timeout). Server
    /// errors, request timeouts and rate limiting count as unreachable too.
    /// </param>
    public static bool IsUnreachable(int? statusCode) =>
        statusCode is null || statusCode >= 500 || statusCode == 408 || statusCode == 429;
}
