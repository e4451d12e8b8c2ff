using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.EnterKey;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>
    /// Registers the Enter Key screen: the product-key
    /// redempt-verify leg of the post-register gate. Solo — EM off, no key persisted; key
    /// expired → back to Login frame.
    /// </summary>
    public static class EnterKeyScreenModule
    {
        public static void Register(GameContext ctx)
        {
            ctx.Router.Register(ScreenId.EnterKey, () =>
            {
                var view = new EnterKeyView(
                    ctx.Templates[ScreenId.EnterKey],
                    ctx.LanguageStore);
                new EnterKeyPresenter(
                    view,
                    ctx.LanguageStore,
                    ctx.RedeemProductKeyUseCase,
                    ctx.RefreshSessionUseCase,
                    ctx.LogoutUseCase,
                    ctx.SessionStore,
                    ctx.Router);
                return view;
            });
        }
    }
}
