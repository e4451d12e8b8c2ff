/*
 * Adds a factory for one Scene Builder variant under the given screen id, with the aspect argument
 * as that variant's default. Each run resolves a starting aspect, slot and subslot, builds the
 * view from the SceneBuilder template, and passes the resolved values to the presenter before
 * binding it. Entry intent from the builder entry takes priority. Without intent, the selection
 * store's last aspect and slot are reused only when they map to this screen.
 */
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.SceneBuilder;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>
    /// Registers a Scene Builder variant under its own screen identifier.
    /// A visit that arrives without intent shows the slot family it last
    /// worked in.
    /// </summary>
    public static class SceneBuilderScreenModule
    {
        public static void Register(GameContext ctx, ScreenId screenId, SlotAspect aspect)
        {
            ctx.Router.Register(screenId, () =>
            {
                // Both consume calls run before the branch, so they happen on every build whether
                // or not intent is present.
                var entered = ctx.BuilderEntry.Consume();
                bool everythingEquipped = ctx.BuilderEntry.ConsumeEverythingEquipped();
                SlotAspect resolvedAspect;
                Slot? resolvedSlot;
                int resolvedSubslot;
                if (entered.HasValue)
                {
                    resolvedAspect = entered.Value.Aspect;
                    resolvedSlot = entered.Value.Slot;
                    // A subslot is kept only alongside a slot; for example, intent with a null
                    // Slot and a Subslot of 2 yields a subslot of 0.
                    resolvedSubslot = resolvedSlot.HasValue ? entered.Value.Subslot : 0;
                }
                else
                {
                    // Only a selection that worked in this screen's family
                    // carries over; otherwise the screen's own aspect is used.
                    SlotAspect lastAspect = ctx.BuilderSelectionStore.LastAspect;
                    // For example, take a screen registered with aspect A while the store
                    // remembers aspect B: if ScreenForAspect(B) returns this screenId, B is used,
                    // and otherwise A is used.
                    resolvedAspect = BuilderRouting.ScreenForAspect(lastAspect) == screenId
                        ? lastAspect
                        : aspect;
                    // The slot is looked up for the resolved aspect, not for lastAspect, so a
                    // fallback to the screen's own aspect reads that aspect's remembered slot.
                    resolvedSlot = ctx.BuilderSelectionStore
                                      .TryGetLastSlot(resolvedAspect, out Slot remembered)
                        ? remembered
                        : (Slot?)null;
                    resolvedSubslot = 0;
                }
                // Every variant is built from the SceneBuilder template, and the variant is told
                // apart only by the screenId argument.
                var view = new SceneBuilderView(
                    ctx.Templates[ScreenId.SceneBuilder],
                    ctx.ImageLoader,
                    ctx.Chrome,
                    screenId,
                    // Drop support requires a mounted, supported drop source.
                    ctx.FileDropSource != null && ctx.FileDropSource.IsSupported);
                var presenter = new SceneBuilderPresenter(
                    view, ctx.Router, ctx.Logger,
                    ctx.LoadInventoryUseCase, ctx.InventoryStore, ctx.EquipmentStore,
                    ctx.EquipItemUseCase, ctx.EquipUploadedItemUseCase,
                    ctx.DeleteUploadedItemUseCase, ctx.UnequipItemUseCase,
                    ctx.SetSubslotTransformUseCase, ctx.SetSubslotColorUseCase,
                    ctx.UploadGearItemUseCase, ctx.SetItemFlagsUseCase,
                    ctx.AppendItemNoteUseCase, ctx.LoadItemWorkflowTagsUseCase,
                    ctx.SetItemWorkflowFlagsUseCase, ctx.SaveItemTransformUseCase,
                    ctx.SetColorableNamesUseCase, ctx.SaveItemDetailsUseCase,
                    ctx.FileBrowser, ctx.GearMounter, ctx.SessionStore, ctx.EditModeStore,
                    ctx.SaveSceneUseCase, ctx.SceneSnapshotBuilder, ctx.ThumbnailCapture,
                    ctx.ThumbnailStore, ctx.DraftStore, ctx.SetDraftNameUseCase,
                    ctx.StartNewCharacterUseCase, ctx.ResetPostEffectsUseCase,
                    ctx.PostEffectsStore, ctx.UserContentStore,
                    ctx.OutfitStore, ctx.LoadOutfitsUseCase,
                    ctx.ImportOutfitArchiveUseCase, ctx.FileDropSource,
                    ctx.BuilderSelectionStore, ctx.RecordBuilderSelectionUseCase,
                    ctx.CampaignBuildSession, ctx.CampaignEditUseCase,
                    ctx.NavigationGuard, ctx.BackNavigator,
                    resolvedAspect, resolvedSlot, resolvedSubslot,
                    everythingEquipped);
                view.AddBinding(presenter);
                return view;
            });
        }
    }
}
