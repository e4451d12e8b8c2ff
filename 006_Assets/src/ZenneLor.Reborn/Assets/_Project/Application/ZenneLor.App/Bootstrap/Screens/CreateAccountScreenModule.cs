/*
 * Adds a factory for the Create Account screen to the router; each run builds the view from its
 * template, constructs a presenter over it with the registration, age check, session and agreement
 * dependencies, and returns the view.
 */
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.CreateAccount;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>Registers the Create Account screen factory.</summary>
    public static class CreateAccountScreenModule
    {
        public static void Register(GameContext ctx)
        {
            ctx.Router.Register(ScreenId.CreateAccount, () =>
            {
                var view = new CreateAccountView(ctx.Templates[ScreenId.CreateAccount]);
                new CreateAccountPresenter(
                    view, ctx.RegisterUseCase, ctx.CheckBiometricAgeUseCase, ctx.SessionStore,
                    ctx.AuthEntry, ctx.Router, ctx.AgreementTexts);
                return view;
            });
        }
    }
}
