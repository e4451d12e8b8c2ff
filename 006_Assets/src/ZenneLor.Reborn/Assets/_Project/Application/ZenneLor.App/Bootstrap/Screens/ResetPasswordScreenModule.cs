/*
 * Adds a factory for the Reset Password screen to the router; each run builds the view, constructs
 * a presenter with the request and reset use cases and the PasswordReset object also given to
 * Login, and returns the view.
 */
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.ResetPassword;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>Registers the Reset Password screen factory.</summary>
    public static class ResetPasswordScreenModule
    {
        public static void Register(GameContext ctx)
        {
            ctx.Router.Register(ScreenId.ResetPassword, () =>
            {
                var view = new ResetPasswordView(ctx.Templates[ScreenId.ResetPassword]);
                new ResetPasswordPresenter(
                    view, ctx.RequestPasswordResetUseCase, ctx.ResetPasswordUseCase,
                    ctx.Router, ctx.PasswordReset);
                return view;
            });
        }
    }
}
