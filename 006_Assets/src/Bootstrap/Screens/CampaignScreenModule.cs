using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.Campaign;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>
    /// Registers the Campaign screen: the campaign browser +
    /// editor. Collapsible panel editing (the builder's editing model), max 6 collapsed, view
    /// switching on full Save / Load / Create, blank minis from Settings → Slots → Campaigns.
    /// Edit lands the builder on the ⚙️ panel via <see cref="BuilderEntryIntent.TabActive"/>
    /// (the campaign-edit model stays the cross-screen state carrier).
    /// </summary>
    public static class CampaignScreenModule
    {
        public static void Register(GameContext ctx)
        {
            ctx.Router.Register(ScreenId.Campaign, () =>
            {
                var view = new CampaignView(
                    ctx.Templates[ScreenId.Campaign],
                    ctx.Chrome,
                    ctx.ImageLoader);
                var presenter = new CampaignPresenter(
                    view,
                    ctx.LanguageStore,
                    ctx.Logger,
                    ctx.CampaignStore,
                    ctx.CampaignEditUseCase,
                    ctx.ThumbnailCapture,
                    ctx.FileBrowser,
                    ctx.OutfitStore,
                    ctx.LoadOutfitsUseCase,
                    ctx.ImageLoader,
                    ctx.Router,
                    ctx.BuilderEntry,
                    ctx.CampaignBuildSession,
                    ctx.LoadOutfitUseCase,
                    ctx.EquipmentStore,
                    ctx.PostEffectsStore,
                    ctx.ResetPostEffectsUseCase,
                    ctx.SelectDraftSceneUseCase,
                    ctx.SceneGearUseCase,
                    ctx.BackNavigator,
                    ctx.InventoryStore,
                    ctx.UserContentStore,
                    ctx.LoadInventoryUseCase,
                    ctx.DraftStore,
                    ctx.StartNewCharacterUseCase,
                    ctx.SaveSceneUseCase,
                    ctx.SetDraftNameUseCase);
                view.AddBinding(presenter);
                return view;
            });
        }
    }
}
