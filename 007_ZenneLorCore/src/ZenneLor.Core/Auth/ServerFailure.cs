using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Decides when a failed response means the service itself could not be reached.
/// </summary>
public static class ServerFailure
{
    /// <summary>
    /// What to say when the service could not be reached.
    /// </summary>
    public static readonly string UnreachableMessage = Localizable.Text(
        "Can't reach the ZenneLor servers. Check your internet connection and try again.");

    /// <summary>
    /// True when there was no response at all, a server error, a timeout or too many requests.
    /// </summary>
    public static bool IsUnreachable(int? statusCode) =>
        statusCode is null ||
        statusCode >= 500 ||
        statusCode == 408 ||
        statusCode == 429;
}
