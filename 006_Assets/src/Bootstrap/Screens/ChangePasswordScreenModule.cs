/*
 * Registers a factory under the change-password key; each time the router runs it, a new view is
 * built from that key's template and a presenter is wired to it with the password use case,
 * session store, router and back navigator.
 */
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.ChangePassword;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>
    /// Registers the Change Password screen.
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
                // The presenter wires the view's viewer-model in its constructor.
                new ChangePasswordPresenter(
                    view,
                    ctx.LanguageStore,
                    ctx.ChangePasswordUseCase,
                    ctx.SessionStore,
                    ctx.Router,
                    ctx.BackNavigator,
                    ctx.Logger);
                // Only the view is handed back to the router; this factory keeps no reference to
                // the presenter.
                return view;
            });
        }
    }
}
