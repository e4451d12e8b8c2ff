using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.ResetPassword;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>
    /// Registers the Reset Password screen: the code + new
    /// password form (Request Code calls /auth/password-request); back → Login frame.
    /// </summary>
    public static class ResetPasswordScreenModule
    {
        public static void Register(GameContext ctx)
        {
            ctx.Router.Register(ScreenId.ResetPassword, () =>
            {
                var view = new ResetPasswordView(
                    ctx.Templates[ScreenId.ResetPassword],
                    ctx.LanguageStore);
                new ResetPasswordPresenter(
                    view,
                    ctx.LanguageStore,
                    ctx.RequestPasswordResetUseCase,
                    ctx.ResetPasswordUseCase,
                    ctx.Router,
                    ctx.PasswordReset);
                return view;
            });
        }
    }
}
