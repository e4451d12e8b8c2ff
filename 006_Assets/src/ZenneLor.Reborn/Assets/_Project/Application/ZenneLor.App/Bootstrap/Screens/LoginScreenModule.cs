/*
 * Adds a factory for the Login screen to the router; each run builds the view, constructs a
 * presenter over it and returns the view.
 */
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.Login;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>Registers the Login screen factory.</summary>
    public static class LoginScreenModule
    {
        public static void Register(GameContext ctx)
        {
            ctx.Router.Register(ScreenId.Login, () =>
            {
                var view = new LoginView(ctx.Templates[ScreenId.Login]);
                // This runs inside the factory, so it happens once per Login build rather than at
                // registration, and the result becomes the presenter's last argument.
                bool liftStuck = ctx.AuthEntry.Consume();
                new LoginPresenter(
                    view, ctx.LoginUseCase, ctx.SessionStore, ctx.Router, ctx.Logger,
                    ctx.CheckBiometricAgeUseCase, ctx.AcceptAgreementUseCase, ctx.LogoutUseCase,
                    ctx.PasswordReset, ctx.AgreementTexts, liftStuck);
                return view;
            });
        }
    }
}
