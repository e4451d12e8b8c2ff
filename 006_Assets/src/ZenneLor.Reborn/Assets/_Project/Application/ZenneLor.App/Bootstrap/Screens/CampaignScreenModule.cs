/*
 * Adds a factory for the Campaign screen to the router. Each time the factory runs, it builds a
 * CampaignView from the Campaign template, the chrome and the image loader. It then builds a
 * CampaignPresenter over that view and the context's stores and use cases, binds the presenter to
 * the view and returns the view.
 */
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.Campaign;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>Registers the Campaign screen factory.</summary>
    public static class CampaignScreenModule
    {
        public static void Register(GameContext ctx)
        {
            ctx.Router.Register(ScreenId.Campaign, () =>
            {
                CampaignView view = new(
                    ctx.Templates[ScreenId.Campaign],
                    ctx.Chrome,
                    ctx.ImageLoader);
                CampaignPresenter presenter = new(
                    view, ctx.Logger, ctx.CampaignStore, ctx.CampaignEditUseCase, ctx.ThumbnailCapture, ctx.FileBrowser, ctx.OutfitStore, ctx.LoadOutfitsUseCase, ctx.ImageLoader, ctx.Router, ctx.BuilderEntry, ctx.CampaignBuildSession,
                    ctx.LoadOutfitUseCase, ctx.EquipmentStore, ctx.ResetPostEffectsUseCase,
                    ctx.SelectDraftSceneUseCase, ctx.SceneGearUseCase,
                    ctx.BackNavigator,
                    ctx.InventoryStore, ctx.UserContentStore, ctx.LoadInventoryUseCase,
                    ctx.DraftStore,
                    ctx.StartNewCharacterUseCase, ctx.SaveSceneUseCase, ctx.SetDraftNameUseCase);
                // The presenter is attached only after both objects exist, because the presenter
                // already takes the view in its constructor.
                view.AddBinding(presenter);
                return view;
            });
        }
    }
}
