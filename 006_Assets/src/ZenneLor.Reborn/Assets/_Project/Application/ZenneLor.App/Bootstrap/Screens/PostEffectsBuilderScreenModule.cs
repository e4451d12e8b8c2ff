/*
 * Adds a factory for the Post Effects Builder screen to the router. Each run first takes an
 * optional effect from the builder entry. It then builds the view and a presenter that receives
 * that effect as its last argument, binds the presenter to the view and returns the view.
 */
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>Registers the Post Effects Builder screen factory.</summary>
    public static class PostEffectsBuilderScreenModule
    {
        public static void Register(GameContext ctx)
        {
            ctx.Router.Register(ScreenId.PostEffectsBuilder, () =>
            {
                // This is taken inside the factory, so each build reads the builder entry again,
                // and a null result is passed through unchanged to the presenter.
                PeEffect? effect = ctx.BuilderEntry.ConsumeEffect();
                var view = new PostEffectsBuilderView(
                    ctx.Templates[ScreenId.PostEffectsBuilder], ctx.Chrome);
                var presenter = new PostEffectsBuilderPresenter(
                    view, ctx.Router, ctx.Logger, ctx.PostEffectsStore, ctx.EquipmentStore,
                    ctx.SetColorAdjustmentsUseCase, ctx.SetBloomUseCase,
                    ctx.SetDistortionUseCase, ctx.SetVignetteUseCase,
                    ctx.SaveSceneUseCase, ctx.SceneSnapshotBuilder, ctx.ThumbnailCapture,
                    ctx.ThumbnailStore, ctx.DraftStore, ctx.SetDraftNameUseCase,
                    ctx.FileBrowser, ctx.OutfitStore, ctx.LoadOutfitsUseCase,
                    ctx.CampaignBuildSession, ctx.CampaignEditUseCase,
                    ctx.NavigationGuard, ctx.BackNavigator, ctx.BuilderEntry,
                    ctx.BuilderSelectionStore, effect);
                view.AddBinding(presenter);
                return view;
            });
        }
    }
}
