/*
 * Selects asset library entries and shows one version of each in the item review, for admins only.
 * An entry can have up to three versions, called preview sources: a newly built bundle, the
 * working-folder copy of a source item, and the registry item. Has reports which of them exist and
 * SourceFor picks the one to show. ShowAsync and ShowVersionAsync route that choice to the bundle,
 * workspace prefab or review item use cases, and ShowCopy then lays the working copy over a shown
 * registry item. Because shows are awaited, several paths recheck the store's selected key and
 * return Ok(false) once the selection has moved.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.ItemReview;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    public sealed class SelectAssetUseCase
    {
        private readonly AssetLibraryStore _store;
        private readonly ItemReviewStore _itemReviewStore;
        private readonly IItemPreviewer _itemPreviewer;
        private readonly ShowReviewItemUseCase _showReviewItemUseCase;
        private readonly ShowWorkspacePrefabUseCase _showWorkspacePrefabUseCase;
        private readonly ShowBuiltBundleUseCase _showBuiltBundleUseCase;
        private readonly ClearReviewItemUseCase _clearReviewItemUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public SelectAssetUseCase(
            AssetLibraryStore store,
            ItemReviewStore itemReviewStore,
            IItemPreviewer itemPreviewer,
            ShowReviewItemUseCase showReviewItemUseCase,
            ShowWorkspacePrefabUseCase showWorkspacePrefabUseCase,
            ShowBuiltBundleUseCase showBuiltBundleUseCase,
            ClearReviewItemUseCase clearReviewItemUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _store = store;
            _itemReviewStore = itemReviewStore;
            _itemPreviewer = itemPreviewer;
            _showReviewItemUseCase = showReviewItemUseCase;
            _showWorkspacePrefabUseCase = showWorkspacePrefabUseCase;
            _showBuiltBundleUseCase = showBuiltBundleUseCase;
            _clearReviewItemUseCase = clearReviewItemUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>
        /// Reselecting the current key (case-insensitively) only calls Selected and keeps the
        /// stored preview source, while any other key calls Chosen with the newest source the entry
        /// has. An unknown key still updates the selection but returns Ok(false).
        /// </summary>
        public async Task<Result<bool>> ExecuteAsync(string key)
        {
            if (!_sessionStore.IsAdmin)
            {
                return Result<bool>.Fail(Localization.Localizable.Text("The asset library is for admins only."));
            }
            var entry = _store.Index.FindEntry(key);
            if (string.Equals(key, _store.SelectedKey, StringComparison.OrdinalIgnoreCase))
            {
                _store.Selected(key);
            }
            else
            {
                _store.Chosen(key, NewestOf(entry));
            }
            return entry == null ? Result<bool>.Ok(false) : await ShowAsync(entry, false);
        }

        public async Task<Result<bool>> SetPreviewSourceAsync(PreviewSource source)
        {
            if (!_sessionStore.IsAdmin)
            {
                return Result<bool>.Fail(Localization.Localizable.Text("The asset library is for admins only."));
            }
            _store.PreviewSourceChosen(source);
            var entry = _store.SelectedEntry;
            return entry == null ? Result<bool>.Ok(false) : await ShowAsync(entry, true);
        }

        public async Task<Result<bool>> ShowAtSlotAsync(string slotKey)
        {
            // Non-admins and empty slot keys get Ok(false) rather than an error.
            if (!_sessionStore.IsAdmin || string.IsNullOrEmpty(slotKey))
            {
                return Result<bool>.Ok(false);
            }
            var entry = _store.SelectedEntry;
            var shownItemId = _itemReviewStore.ShownItemId;
            // If the review shows the selected entry's registry item, or shows only a workspace or
            // built bundle with no item id, the selected entry is reshown at the slot; otherwise
            // whatever item is shown moves to the slot.
            if (entry != null
                && (shownItemId == entry.Item?.Id
                    || (shownItemId == null && (_itemReviewStore.ShowsWorkspaceOnly || _itemReviewStore.ShownBuiltBundle != null))))
            {
                return await ShowAsync(entry, true, slotKey);
            }
            return shownItemId == null
                ? Result<bool>.Ok(false)
                : await _showReviewItemUseCase.ExecuteAsync(shownItemId, slotKey);
        }

        public async Task<Result<bool>> RefreshAsync()
        {
            var entry = _store.SelectedEntry;
            return entry == null || !_sessionStore.IsAdmin ? Result<bool>.Ok(false) : await ShowAsync(entry, true);
        }

        public async Task<Result<bool>> ShowWorkingCopyAgainAsync()
        {
            var entry = _store.SelectedEntry;
            var shown = _itemReviewStore.ShownClone;
            var workspaceFile = WorkspaceFileOf(entry);
            if (!_sessionStore.IsAdmin || entry == null || shown == null || shown.ShowsStandIn || workspaceFile == null)
            {
                return Result<bool>.Ok(false);
            }
            if (_itemReviewStore.IsShowing || _itemReviewStore.IsCloning)
            {
                return Result<bool>.Ok(false);
            }
            var slotKey = _itemReviewStore.ShownSlotKey;
            // When the selected registry item is already shown with a clone, it is redeployed at
            // the same slot and the copy is laid over it again, but only if the selection has not
            // changed during the await.
            if (entry.Item != null && entry.Item.CanShow
                && _itemReviewStore.ShownItemId == entry.Item.Id && !_itemReviewStore.ShowsWorkspaceOnly)
            {
                var deployed = await _showReviewItemUseCase.ExecuteAsync(entry.Item.Id, slotKey);
                return !deployed.IsSuccess || !deployed.Value
                    ? deployed
                    : _store.SelectedEntry?.Key == entry.Key
                        ? ShowCopy(entry, workspaceFile)
                        : Result<bool>.Ok(false);
            }
            // Otherwise the workspace prefab is reshown directly from the file.
            var shown_ = _showWorkspacePrefabUseCase.Execute(workspaceFile, entry.Path, slotKey);
            return shown_.IsSuccess ? Result<bool>.Ok(true) : Result<bool>.Fail(shown_.Error);
        }

        public BuiltBundleDto BuiltFor(AssetEntry entry) => entry?.BundleName != null && _store.BuiltBundles.TryGetValue(entry.BundleName, out var built) ? built : null;

        public bool Has(AssetEntry entry, PreviewSource source) => source switch
        {
            PreviewSource.Registry => entry?.Item != null && entry.Item.CanShow,
            PreviewSource.WorkingCopy => WorkspaceFileOf(entry) != null,
            _ => BuiltFor(entry) != null
        };

        /// <summary>
        /// Prefers the newest version, so an entry with both a built bundle and a registry item
        /// yields NewBundle.
        /// </summary>
        public PreviewSource? NewestOf(AssetEntry entry)
        {
            if (entry == null)
            {
                return null;
            }
            foreach (var source in new[] { PreviewSource.NewBundle, PreviewSource.WorkingCopy, PreviewSource.Registry })
            {
                if (Has(entry, source))
                {
                    return source;
                }
            }
            return null;
        }

        /// <summary>
        /// Derives the shown version from review state: a built bundle wins, then no clone means
        /// Registry and a clone means WorkingCopy, while nothing shown gives null.
        /// </summary>
        public PreviewSource? ShownVersion() => !_itemReviewStore.HasShown
            ? (PreviewSource?)null
            : _itemReviewStore.ShownBuiltBundle != null ? PreviewSource.NewBundle
                : _itemReviewStore.ShownClone is null ? PreviewSource.Registry : PreviewSource.WorkingCopy;

        public PreviewSource? SourceFor(AssetEntry entry)
        {
            if (entry == null)
            {
                return null;
            }
            // The store's preferred source is tried first, then fixed fallbacks; with preference
            // NewBundle and no built bundle, an entry with a working copy yields WorkingCopy.
            foreach (var source in new[] { _store.PreviewSource, PreviewSource.WorkingCopy, PreviewSource.Registry, PreviewSource.NewBundle })
            {
                if (Has(entry, source))
                {
                    return source;
                }
            }
            return null;
        }

        /// <summary>
        /// Only source items in the workspace get a file path, and only once a working root is
        /// known.
        /// </summary>
        public string WorkspaceFileOf(AssetEntry entry) => entry is { Kind: AssetKind.SourceItem, InWorkspace: true } && _store.WorkingRoot != null
            ? SourceAssets.Join(_store.WorkingRoot, entry.Path)
            : null;

        private async Task<Result<bool>> ShowAsync(AssetEntry entry, bool keepSlot, string slotKey = null)
        {
            // A show or clone in progress makes the call return Ok(false) instead of overlapping
            // it.
            if (_itemReviewStore.IsShowing || _itemReviewStore.IsCloning)
            {
                return Result<bool>.Ok(false);
            }
            var workspaceFile = WorkspaceFileOf(entry);
            // An explicit slot wins; otherwise keepSlot reuses the review's current slot, and the
            // slot is null in any other case.
            var slot = slotKey ?? (keepSlot ? _itemReviewStore.ShownSlotKey : null);
            var source = SourceFor(entry);
            if (source == PreviewSource.NewBundle)
            {
                var built = BuiltFor(entry);
                // The same bundle name after normalising, at the same or an unspecified slot,
                // counts as already shown.
                if (_itemReviewStore.ShownBuiltBundle != null
                    && AssetLinks.NormalBundleName(_itemReviewStore.ShownBuiltBundle) == AssetLinks.NormalBundleName(built.BundleName)
                    && (slot == null || slot == _itemReviewStore.ShownSlotKey))
                {
                    return Result<bool>.Ok(true);
                }
                var shownNew = await _showBuiltBundleUseCase.ExecuteAsync(built, entry.Item?.Id, entry.Path, slot);
                // A successful show, or a failure after the selection moved away, is returned as
                // is; only a failure for the still-selected entry tries a fallback.
                if (shownNew.IsSuccess || _store.SelectedEntry?.Key != entry.Key)
                {
                    return shownNew;
                }
                if (!Has(entry, PreviewSource.WorkingCopy) && !Has(entry, PreviewSource.Registry))
                {
                    return shownNew;
                }
                // The review store's error from the failed bundle show is kept and reapplied after
                // the fallback call, and the method still reports the bundle failure when the
                // fallback succeeds.
                var error = _itemReviewStore.Error;
                var fellBack = await ShowVersionAsync(entry, workspaceFile, slot, Has(entry, PreviewSource.WorkingCopy) ? PreviewSource.WorkingCopy : PreviewSource.Registry);
                if (error != null)
                {
                    _itemReviewStore.ShowFailed(error);
                }
                return fellBack.IsSuccess ? Result<bool>.Fail(shownNew.Error) : fellBack;
            }
            return await ShowVersionAsync(entry, workspaceFile, slot, source);
        }

        private async Task<Result<bool>> ShowVersionAsync(AssetEntry entry, string workspaceFile, string slot, PreviewSource? source)
        {
            if (entry.Item != null && entry.Item.CanShow)
            {
                var wantWorkspace = source == PreviewSource.WorkingCopy;
                // If the registry item is already shown at the wanted slot with no bundle, nothing
                // happens when its clone state matches the wanted source, and a wanted but absent
                // working copy is laid over without redeploying; otherwise the item is redeployed.
                if (_itemReviewStore.ShownItemId == entry.Item.Id && _itemReviewStore.ShownBuiltBundle == null && (slot == null || slot == _itemReviewStore.ShownSlotKey))
                {
                    if ((_itemReviewStore.ShownClone != null) == wantWorkspace)
                    {
                        return Result<bool>.Ok(true);
                    }
                    if (wantWorkspace)
                    {
                        return ShowCopy(entry, workspaceFile);
                    }
                }
                var shown = await _showReviewItemUseCase.ExecuteAsync(entry.Item.Id, slot);
                if (!shown.IsSuccess || !shown.Value)
                {
                    return shown;
                }
                // The selection may change while the item deploys, so a stale entry gets Ok(false)
                // and no copy.
                if (_store.SelectedEntry?.Key != entry.Key)
                {
                    return Result<bool>.Ok(false);
                }
                return wantWorkspace ? ShowCopy(entry, workspaceFile) : Result<bool>.Ok(true);
            }
            if (workspaceFile != null)
            {
                var slotKey = entry.Item != null ? Inventory.InventoryItems.SlotKeyOf(entry.Item.Item) : null;
                // Without a requested slot, the item's own slot key is used if the review use case
                // lists it as showable.
                if (slot == null && slotKey != null && _showReviewItemUseCase.ShowableSlotKeys().Contains(slotKey))
                {
                    slot = slotKey;
                }
                var shown = _showWorkspacePrefabUseCase.Execute(workspaceFile, entry.Path, slot);
                return shown.IsSuccess ? Result<bool>.Ok(true) : Result<bool>.Fail(shown.Error);
            }
            // With no showable item and no workspace file, the review is cleared.
            _clearReviewItemUseCase.Execute();
            return Result<bool>.Ok(false);
        }

        /// <summary>
        /// Loads the working-folder file as a copy over the shown item. On failure it logs and
        /// records the error in the review store; on success it stores the clone, its materials
        /// description and the previewer's transform with the flag false.
        /// </summary>
        private Result<bool> ShowCopy(AssetEntry entry, string workspaceFile)
        {
            var shown = _itemPreviewer.ShowSourceCopy(workspaceFile);
            if (!shown.IsSuccess)
            {
                _logger.LogWarning("[AssetLibrary] Couldn't show the working folder's " + entry.Path + ": " + shown.Error);
                _itemReviewStore.CloneFailed(shown.Error);
                return Result<bool>.Fail(shown.Error);
            }
            _itemReviewStore.Cloned(shown.Value, _itemPreviewer.DescribeMaterials());
            _itemReviewStore.DefaultTransformChosen(false, _itemPreviewer.GetTransform());
            return Result<bool>.Ok(true);
        }
    }
}
