/*
 * Registers the Play main-menu factory. Each run builds a view from the Play template and a
 * presenter that shares the context's outfit, draft, equipment, inventory, hotkey, campaign and
 * post-effects state with the other screens. It also shares the BuilderEntry and PlayEntry intents
 * and the file browser and drop source. The view is bound to the presenter before it is returned.
 */
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.Play;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>
    /// Registers the Play main menu: the main-menu chrome
    /// tiles (OUTFITS browser / athletic builder / showcase / campaigns), OPEN SAVED FILE
    /// (JSON/7z/PNG/Character Card), and REFRESH.
    /// </summary>
    public static class PlayScreenModule
    {
        public static void Register(GameContext ctx)
        {
            ctx.Router.Register(ScreenId.Play, () =>
            {
                // The drop flag is false when no drop source is configured; otherwise it takes the
                // source's IsSupported value, so a null source never reaches that property read.
                var view = new PlayView(
                    ctx.Templates[ScreenId.Play],
                    ctx.ImageLoader,
                    ctx.Chrome,
                    ctx.FileDropSource != null && ctx.FileDropSource.IsSupported);
                // The presenter still receives FileDropSource itself, which may be null when the
                // view's drop flag is false.
                var presenter = new PlayPresenter(
                    view,
                    ctx.LanguageStore,
                    ctx.Router,
                    ctx.Logger,
                    ctx.OutfitStore,
                    ctx.LoadOutfitsUseCase,
                    ctx.LoadOutfitUseCase,
                    ctx.SelectDraftSceneUseCase,
                    ctx.BuilderEntry,
                    ctx.UnequipItemUseCase,
                    ctx.SaveSceneUseCase,
                    ctx.ThumbnailCapture,
                    ctx.FileBrowser,
                    ctx.DraftStore,
                    ctx.SetDraftNameUseCase,
                    ctx.DeleteOutfitUseCase,
                    ctx.EquipmentStore,
                    ctx.LoadInventoryUseCase,
                    ctx.ResetPostEffectsUseCase,
                    ctx.StartNewCharacterUseCase,
                    ctx.RenameOutfitUseCase,
                    ctx.ExportOutfitUseCase,
                    ctx.ImportOutfitFileUseCase,
                    ctx.FileDropSource,
                    ctx.BackNavigator,
                    ctx.PlayEntry,
                    ctx.BuilderSelectionStore,
                    ctx.HotkeyStore,
                    ctx.AssignHotkeyUseCase,
                    ctx.SelectHotbarUseCase,
                    ctx.InventoryStore,
                    ctx.UserContentStore,
                    ctx.PostEffectsStore,
                    ctx.CampaignStore,
                    ctx.ImageLoader);
                // Unlike the auth screens, this view is explicitly bound to its presenter, and
                // that binding happens before the router receives the view.
                view.AddBinding(presenter);
                return view;
            });
        }
    }
}
