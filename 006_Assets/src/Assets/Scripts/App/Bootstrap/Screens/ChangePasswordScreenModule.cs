using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.ChangePassword;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>
    /// Registers the Change Password screen (Management-1, ADR-027 Tier 5.2).
    /// </summary>
    public static class ChangePasswordScreenModule
    {
        public static void Register(GameContext ctx)
        {
            ctx.Router.Register(ScreenId.ChangePassword, () =>
            {
                var view = new ChangePasswordView(
                    ctx.Templates[ScreenId.ChangePassword],
                    ctx.LanguageStore);
                // The presenter wires the view's viewer-model in its constructor (ADR-018).
                new ChangePasswordPresenter(
                    view,
                    ctx.LanguageStore,
                    ctx.ChangePasswordUseCase,
                    ctx.SessionStore,
                    ctx.Router,
                    ctx.BackNavigator,
                    ctx.Logger);
                return view;
            });
        }
    }
}
