using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>
    /// Registers the Post Effects Builder shell screen: the
    /// Color-Adjustments / Bloom / Distortion / Vignette controls with slider + keypad +
    /// ±1 zero-reset on every parameter. Opens on the LAST SEEN effect per route: a main-menu
    /// tile opens on its own effect (colors→Color Adjustments, glow→Bloom, distortion→
    /// Distortion; Vignette follows the same last-seen rule). Effects apply live to the
    /// current character.
    /// </summary>
    public static class PostEffectsBuilderScreenModule
    {
        public static void Register(GameContext ctx)
        {
            ctx.Router.Register(ScreenId.PostEffectsBuilder, () =>
            {
                var entryEffect = ctx.BuilderEntry.ConsumeEffect();
                var view = new PostEffectsBuilderView(
                    ctx.Templates[ScreenId.PostEffectsBuilder],
                    ctx.Chrome);
                var presenter = new PostEffectsBuilderPresenter(
                    view,
                    ctx.LanguageStore,
                    ctx.Router,
                    ctx.Logger,
                    ctx.PostEffectsStore,
                    ctx.EquipmentStore,
                    ctx.SetColorAdjustmentsUseCase,
                    ctx.SetBloomUseCase,
                    ctx.SetDistortionUseCase,
                    ctx.SetVignetteUseCase,
                    ctx.SaveSceneUseCase,
                    ctx.SceneSnapshotBuilder,
                    ctx.ThumbnailCapture,
                    ctx.ThumbnailStore,
                    ctx.DraftStore,
                    ctx.SetDraftNameUseCase,
                    ctx.FileBrowser,
                    ctx.OutfitStore,
                    ctx.LoadOutfitsUseCase,
                    ctx.CampaignBuildSession,
                    ctx.CampaignEditUseCase,
                    ctx.NavigationGuard,
                    ctx.BackNavigator,
                    ctx.BuilderEntry,
                    ctx.BuilderSelectionStore,
                    entryEffect);
                view.AddBinding(presenter);
                return view;
            });
        }
    }
}
