/*
 * Adds a factory for the Enter Key screen to the router; each run builds the view from its
 * template, constructs a presenter over it with the key, session refresh and logout use cases, and
 * returns the view.
 */
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.EnterKey;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>Registers the Enter Key screen factory.</summary>
    public static class EnterKeyScreenModule
    {
        public static void Register(GameContext ctx)
        {
            ctx.Router.Register(ScreenId.EnterKey, () =>
            {
                var view = new EnterKeyView(ctx.Templates[ScreenId.EnterKey]);
                new EnterKeyPresenter(
                    view, ctx.RedeemProductKeyUseCase, ctx.RefreshSessionUseCase,
                    ctx.LogoutUseCase, ctx.SessionStore, ctx.Router);
                return view;
            });
        }
    }
}
