/*
 * Adds a factory for the Change Password screen to the router; each run builds the view from its
 * template and a presenter over it, then returns only the view.
 */
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.ChangePassword;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>Registers the Change Password screen factory.</summary>
    public static class ChangePasswordScreenModule
    {
        public static void Register(GameContext ctx)
        {
            ctx.Router.Register(ScreenId.ChangePassword, () =>
            {
                var view = new ChangePasswordView(ctx.Templates[ScreenId.ChangePassword]);
                // The presenter reference is not kept or bound to the view here.
                new ChangePasswordPresenter(
                    view, ctx.ChangePasswordUseCase, ctx.SessionStore,
                    ctx.Router, ctx.BackNavigator, ctx.Logger);
                return view;
            });
        }
    }
}
