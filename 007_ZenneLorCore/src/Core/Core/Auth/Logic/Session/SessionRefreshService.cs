/*
 * Declares three refresh outcomes, with Refreshed as the zero default.
 */
namespace VelvoVo.ZenneLor.Core.Auth;

public enum SessionRefreshOutcome
{
    Refreshed,
    Rejected,
    Unreachable
}
