/*
 * Declares three sign-out reasons, with None as the zero default.
 */
namespace VelvoVo.ZenneLor.Core.Auth;

public enum SignOutReason
{
    None,
    SessionEnded,
    OfflineTooLong
}
