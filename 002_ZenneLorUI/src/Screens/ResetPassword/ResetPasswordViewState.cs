/*
 * Holds the reset-password screen's step, busy flag and messages; init-only properties fix them at
 * construction.
 */
namespace VelvoVo.ZenneLor.UI.Screens.ResetPassword
{
    public sealed class ResetPasswordViewState
    {
        public ResetPasswordStep Step { get; init; }
        public bool IsBusy { get; init; }
        public string ErrorMessage { get; init; }
        public string NoticeMessage { get; init; }
    }
}
