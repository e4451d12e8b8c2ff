using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.SceneBuilder;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>
    /// Registers the Scene Builder screen for one <see cref="SlotAspect"/> — Athletic and
    /// Showcase are the same screen with a different fixed aspect. The
    /// <see cref="BuilderScreenPolicy"/> mode-entry-only Upload gating
    /// (the in-session Camera-train Upload affordance) is preserved.
    /// </summary>
    public static class SceneBuilderScreenModule
    {
        public static void Register(GameContext ctx, ScreenId screenId, SlotAspect aspect)
        {
            ctx.Router.Register(screenId, () =>
            {
                // Single-consume: the intent serves exactly one builder
                // render, then goes back to neutral. Reads the addFlow flag
                // before its clear removes it. (Play mode has its own same-session
                // reentry-engine handling.)
                var entry = ctx.BuilderEntry.Consume();
                // The "EVERYTHING EQUIPPED" inventory click consumes this once and renders the
                // screen with everything equipped. Flag-neutral — the subject keeps its carried
                // flags + form-saved uploads; only the equipped SET changes.
                var allGear = ctx.BuilderEntry.ConsumeEverythingEquipped();
                SlotAspect entryAspect;
                Slot? entrySlot;
                int entrySubslot;
                if (entry.HasValue)
                {
                    entryAspect = entry.Value.Aspect;
                    entrySlot = entry.Value.Slot;
                    entrySubslot = entrySlot.HasValue ? entry.Value.Subslot : 0;
                }
                else
                {
                    var lastAspect = ctx.BuilderSelectionStore.LastAspect;
                    entryAspect = BuilderRouting.ScreenForAspect(lastAspect) == screenId
                        ? lastAspect
                        : aspect;
                    entrySlot = ctx.BuilderSelectionStore.TryGetLastSlot(entryAspect, out var lastSlot)
                        ? lastSlot
                        : (Slot?)null;
                    entrySubslot = 0;
                }

                var view = new SceneBuilderView(
                    ctx.Templates[ScreenId.SceneBuilder],
                    ctx.ImageLoader,
                    ctx.Chrome,
                    screenId,
                    // The mains wire the 2D file drop window-wide, so the
                    // in-builder controller must not also route drops.
                    ctx.FileDropSource != null && ctx.FileDropSource.IsSupported);
                var presenter = new SceneBuilderPresenter(
                    view,
                    ctx.LanguageStore,
                    ctx.Router,
                    ctx.Logger,
                    ctx.LoadInventoryUseCase,
                    ctx.InventoryStore,
                    ctx.EquipmentStore,
                    ctx.EquipItemUseCase,
                    ctx.EquipUploadedItemUseCase,
                    ctx.DeleteUploadedItemUseCase,
                    ctx.UnequipItemUseCase,
                    ctx.SetSubslotTransformUseCase,
                    ctx.SetSubslotColorUseCase,
                    ctx.SetSubslotHairOccluderUseCase,
                    ctx.SetExperimentalFeaturesUseCase,
                    ctx.UploadGearItemUseCase,
                    ctx.ModelUploadStore,
                    ctx.ModelUploadUseCase,
                    ctx.SetItemFlagsUseCase,
                    ctx.AppendItemNoteUseCase,
                    ctx.LoadItemWorkflowTagsUseCase,
                    ctx.SetItemWorkflowFlagsUseCase,
                    ctx.SaveItemTransformUseCase,
                    ctx.SetColorableNamesUseCase,
                    ctx.SaveItemDetailsUseCase,
                    ctx.FileBrowser,
                    ctx.GearMounter,
                    ctx.SessionStore,
                    ctx.EditModeStore,
                    ctx.SaveSceneUseCase,
                    ctx.SceneSnapshotBuilder,
                    ctx.ThumbnailCapture,
                    ctx.ThumbnailStore,
                    ctx.DraftStore,
                    ctx.SetDraftNameUseCase,
                    ctx.StartNewCharacterUseCase,
                    ctx.ResetPostEffectsUseCase,
                    ctx.PostEffectsStore,
                    ctx.UserContentStore,
                    ctx.OutfitStore,
                    ctx.LoadOutfitsUseCase,
                    ctx.ImportOutfitArchiveUseCase,
                    ctx.FileDropSource,
                    ctx.BuilderSelectionStore,
                    ctx.RecordBuilderSelectionUseCase,
                    ctx.CampaignBuildSession,
                    ctx.CampaignEditUseCase,
                    ctx.NavigationGuard,
                    ctx.BackNavigator,
                    entryAspect,
                    entrySlot,
                    entrySubslot,
                    allGear,
                    addFlow: entry?.Add ?? false);
                view.AddBinding(presenter);
                return view;
            });
        }
    }
}
