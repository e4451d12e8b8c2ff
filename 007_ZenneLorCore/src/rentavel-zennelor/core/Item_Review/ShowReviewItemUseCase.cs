/*
 * Loads a review item's bundle into the item previewer, at the slot the item declares or one the
 * caller names. It checks the admin session and that no show is running, resolves the item, its
 * bundle and its slot, and marks the store as showing before the asynchronous load. Two transform
 * values come from the bundle: a registry transform kept for display, and an override actually
 * passed to the previewer. On success the store receives both, plus the live transform and the
 * materials read after loading.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Inventory;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.ItemReview
{
    // Shows a Review Items list entry's own bundle in the AR preview, at the slot the item
    // declares.
    public sealed partial class ShowReviewItemUseCase
    {
        private readonly IItemPreviewer _itemPreviewer;
        private readonly ItemReviewStore _store;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        private IReadOnlyList<string> _showableSlotKeys;

        public ShowReviewItemUseCase(
            IItemPreviewer itemPreviewer,
            ItemReviewStore store,
            SessionStore sessionStore,
            ILogger logger)
        {
            _itemPreviewer = itemPreviewer;
            _store = store;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        public async Task<Result<bool>> ExecuteAsync(string itemId, string slotKey = null)
        {
            if (!_sessionStore.IsAdmin)
            {
                return Result<bool>.Fail(Localizable.Text("Reviewing items is for admins only."));
            }

            // A concurrent show is refused with Ok(false) rather than a failure, which leaves the
            // store's current state untouched.
            if (_store.IsShowing)
            {
                return Result<bool>.Ok(false);
            }

            ReviewItem item = _store.Find(itemId);
            if (item == null)
            {
                return Result<bool>.Fail(Localizable.Text("That item isn't in the list."));
            }

            InventoryAssetBundleDto bundle = InventoryItems.BundleOf(item.Item);
            if (slotKey == null)
            {
                // A slot key supplied by the caller wins. Only a null key falls back to the item's
                // declared slot.
                slotKey = InventoryItems.SlotKeyOf(item.Item);
            }

            // A key that SlotRegistry can't resolve is treated like a missing one, so caller-given
            // keys are checked too. When both bundle and slot are missing, the bundle message is
            // the one shown.
            if (bundle == null || slotKey == null || SlotRegistry.FromKebab(slotKey) == null)
            {
                string failure = bundle == null
                    ? Localizable.Text("It has no URP bundle for this platform.")
                    : Localizable.Text("It has no slot the app knows.");
                _store.ShowFailed(failure);
                return Result<bool>.Fail(failure);
            }

            _store.BeginShowing(itemId);

            // Registry and From are read separately. Only From's value goes to the previewer, and
            // transformInEffect records whether it had a value.
            TransformOverride? registryTransform = BundleTransformOverride.Registry(bundle);
            TransformOverride? applied = BundleTransformOverride.From(bundle);

            Result<bool> shown = await _itemPreviewer.ShowAsync(slotKey, bundle, applied);
            if (!shown.IsSuccess)
            {
                _logger.LogWarning("[ItemReview] Couldn't show '" + item.Name + "' (" + itemId + ") at '" + slotKey + "': " + shown.Error);
                // The user sees a generic message while the detailed error goes to the log. The
                // previewer's own failed result is what the caller gets back.
                _store.ShowFailed(Localizable.Text("Couldn't load it. See the log for details."));
                return shown;
            }

            // itemId is stored as passed in, and the live transform and materials are read only
            // after the load has succeeded.
            _store.Shown(
                itemId: itemId,
                slotKey: slotKey,
                showableSlotKeys: ShowableSlotKeys(),
                registryTransform: registryTransform,
                transformInEffect: applied.HasValue,
                liveTransform: _itemPreviewer.GetTransform(),
                appliedMaterials: _itemPreviewer.DescribeMaterials());
            return Result<bool>.Ok(true);
        }
    }
}
