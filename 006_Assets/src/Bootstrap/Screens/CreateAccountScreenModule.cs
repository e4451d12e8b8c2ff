/*
 * Registers the Create Account factory: each build makes a new view from its template and a
 * presenter given the sign-up code, register and biometric-age use cases, the session store and
 * the agreement texts.
 */
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.CreateAccount;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>
    /// Registers the Create Account screen: the first-run
    /// confirmation tray + sign-up form.
    /// </summary>
    public static class CreateAccountScreenModule
    {
        public static void Register(GameContext ctx)
        {
            ctx.Router.Register(ScreenId.CreateAccount, () =>
            {
                var view = new CreateAccountView(
                    ctx.Templates[ScreenId.CreateAccount],
                    ctx.LanguageStore);
                // This gets the same AuthEntry instance that the Login factory reads, so whatever
                // this presenter writes there is visible to the next Login build.
                new CreateAccountPresenter(
                    view,
                    ctx.LanguageStore,
                    ctx.RequestSignUpCodeUseCase,
                    ctx.RegisterUseCase,
                    ctx.CheckBiometricAgeUseCase,
                    ctx.SessionStore,
                    ctx.AuthEntry,
                    ctx.Router,
                    ctx.AgreementTexts);
                return view;
            });
        }
    }
}
