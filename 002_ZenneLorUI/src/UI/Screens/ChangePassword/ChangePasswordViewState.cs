/*
 * Immutable snapshot of the change-password screen, rebuilt for each render.
 */
namespace VelvoVo.ZenneLor.UI.Screens.ChangePassword
{
    public sealed class ChangePasswordViewState
    {
        public bool IsBusy { get; init; }
        public string ErrorMessage { get; init; }
        public bool HideUsernameField { get; init; }
    }
}
