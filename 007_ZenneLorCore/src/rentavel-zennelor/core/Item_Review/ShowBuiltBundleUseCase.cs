/*
 * Shows a freshly built bundle in the item previewer and records what is shown in ItemReviewStore.
 * The slot is the one the caller passes; otherwise the review item's own slot if the view can show
 * it; otherwise the result of ShowWorkspacePrefabUseCase.SlotFor from the library path and the
 * last shown slot. BeginShowing comes before the previewer call. On failure the store is cleared
 * and given the error. On success, ShownBuilt records the bundle along with the transform and
 * materials read from the previewer right after showing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Inventory;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.ItemReview
{
    // Shows whatever the build produced, at the item's own slot when the view can show it,
    // with no registry offset.
    public sealed class ShowBuiltBundleUseCase
    {
        private readonly IItemPreviewer _itemPreviewer;
        private readonly ItemReviewStore _store;
        private readonly ShowReviewItemUseCase _showReviewItemUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public ShowBuiltBundleUseCase(
            IItemPreviewer itemPreviewer,
            ItemReviewStore store,
            ShowReviewItemUseCase showReviewItemUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _itemPreviewer = itemPreviewer;
            _store = store;
            _showReviewItemUseCase = showReviewItemUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        public async Task<Result<bool>> ExecuteAsync(BuiltBundleDto bundle, string itemId, string libraryPath, string slotKey = null)
        {
            if (!_sessionStore.IsAdmin)
            {
                return Result<bool>.Fail(Localizable.Text("Reviewing items is for admins only."));
            }

            // While another show is in progress, the call does nothing and returns Ok(false).
            if (_store.IsShowing)
            {
                return Result<bool>.Ok(false);
            }

            if (bundle == null)
            {
                return Result<bool>.Fail(Localizable.Text("No new bundle is built."));
            }

            // The item id may match nothing in the list. The bundle is still shown, just without
            // the item's own slot or name.
            ReviewItem item = _store.Find(itemId);
            IReadOnlyList<string> showable = _showReviewItemUseCase.ShowableSlotKeys();
            string built = item != null ? InventoryItems.SlotKeyOf(item.Item) : null;

            if (slotKey == null)
            {
                // A review item whose slot is in the showable list uses that slot. An unknown
                // item, or a slot the view lacks, falls through to the library-path rule.
                slotKey = built != null && System.Linq.Enumerable.Contains(showable, built)
                    ? built
                    : ShowWorkspacePrefabUseCase.SlotFor(libraryPath, showable, _store.ShownSlotKey);
            }

            // Null here means no slot was passed and none is showable, because SlotFor otherwise
            // falls back to the first showable key.
            if (slotKey == null)
            {
                string failure = Localizable.Text("The AR view has no slot to show it at.");
                _store.ShowFailed(failure);
                return Result<bool>.Fail(failure);
            }

            // With no item id, BeginShowing is keyed by the bundle name.
            _store.BeginShowing(itemId ?? bundle.BundleName);
            Result<bool> shown = await _itemPreviewer.ShowBuiltAsync(slotKey, bundle);
            if (!shown.IsSuccess)
            {
                _logger.LogWarning("[ItemReview] Couldn't show the new bundle " + bundle.BundleName + " at '"
                    + slotKey + "': " + shown.Error);
                // ClearShown runs before ShowFailed, so the previous preview state is dropped
                // before the error is recorded.
                _store.ClearShown();
                _store.ShowFailed(shown.Error);
                return shown;
            }

            // When the id matched no item, the name falls back to the bundle name and itemId is
            // recorded as null. The transform read here is recorded as the registry transform.
            _store.ShownBuilt(
                itemId: item?.Id,
                name: item?.Name ?? bundle.BundleName,
                bundleName: bundle.BundleName,
                slotKey: slotKey,
                showableSlotKeys: showable,
                registryTransform: _itemPreviewer.GetTransform(),
                appliedMaterials: _itemPreviewer.DescribeMaterials());
            return Result<bool>.Ok(true);
        }
    }
}
