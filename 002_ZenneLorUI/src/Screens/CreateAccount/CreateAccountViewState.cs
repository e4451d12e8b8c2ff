/*
 * Holds one snapshot of the screen's step, busy flag, error and notice for Render.
 */
namespace VelvoVo.ZenneLor.UI.Screens.CreateAccount
{
    public sealed class CreateAccountViewState
    {
        public CreateAccountStep Step { get; init; }
        public bool IsBusy { get; init; }
        public string ErrorMessage { get; init; }
        public string NoticeMessage { get; init; }
    }
}
