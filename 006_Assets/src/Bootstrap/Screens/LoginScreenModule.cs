/*
 * Registers the Login factory, which builds a new view and presenter on every run, giving the
 * presenter the login, agreement, biometric-age and logout use cases, the password-reset handoff
 * and the legal texts.
 */
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.Login;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>
    /// Registers the Login screen. Launch enters here;
    /// successful login → Agreements gate (re-ask) → main menu.
    /// </summary>
    public static class LoginScreenModule
    {
        public static void Register(GameContext ctx)
        {
            ctx.Router.Register(ScreenId.Login, () =>
            {
                var view = new LoginView(
                    ctx.Templates[ScreenId.Login],
                    ctx.LanguageStore);
                // Both AuthEntry reads run inside the factory, so they see what was written just
                // before this build rather than at registration time. The presenter receives the
                // returned values, not the intent itself, and AuthEntry must already be set on the
                // context.
                new LoginPresenter(
                    view,
                    ctx.LanguageStore,
                    ctx.LoginUseCase,
                    ctx.SessionStore,
                    ctx.Router,
                    ctx.Logger,
                    ctx.CheckBiometricAgeUseCase,
                    ctx.AcceptAgreementUseCase,
                    ctx.LogoutUseCase,
                    ctx.PasswordReset,
                    ctx.AgreementTexts,
                    ctx.AuthEntry.Consume(),
                    ctx.AuthEntry.ConsumeLauncherRefusal());
                return view;
            });
        }
    }
}
