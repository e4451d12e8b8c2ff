using System;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.ItemReview
{
    /// <summary>
    /// Shows an admin what the registry has, so they can decide what's right
    /// and what isn't. Everything on the registry's inventory, and the
    /// registry's own record behind each one — its workflow tags, its
    /// license and the rest:
    ///
    ///     1. The registry's inventory and the registry's own copy of its
    ///        items loaded together: what's live, and which categories,
    ///        workflow tags, licenses and slots each item really has.
    ///     2. This machine's saved copy of the same pair shown the same way
    ///        when there's one — the screen in the right state faster and
    ///        work to carry on while the registry answers, or if it can't.
    /// </summary>
    /// <remarks>
    /// The inventory says nothing of an item's workflow tags, so one is only
    /// ever read here off the registry's own copy of the same item. An item
    /// the inventory lists that the registry's copy doesn't know is shown
    /// with none.
    /// </remarks>
    public sealed class LoadItemReviewUseCase
    {
        private readonly IInventoryRepository   _inventoryRepository;
        private readonly IItemAdminRepository   _itemAdminRepository;
        private readonly IRegistryCache         _cache;
        private readonly ItemReviewStore        _store;
        private readonly SessionStore           _sessionStore;
        private readonly IClock                 _clock;
        private readonly ILogger                _logger;

        /// <summary>
        /// What's been on screen, as read off the registry, kept across
        /// loads: the folder names a reload couldn't read from the registry
        /// are still right, and they get shown rather than left out.
        /// Null until something has been read, off the registry or
        /// off the machine's own saved copy.
        /// </summary>
        private RegistrySnapshotDto _saved;

        public LoadItemReviewUseCase(IInventoryRepository inventoryRepository,
                                     IItemAdminRepository itemAdminRepository,
                                     IRegistryCache cache,
                                     ItemReviewStore store,
                                     SessionStore sessionStore,
                                     IClock clock,
                                     ILogger logger)
        {
            _inventoryRepository = inventoryRepository;
            _itemAdminRepository = itemAdminRepository;
            _cache               = cache;
            _store               = store;
            _sessionStore        = sessionStore;
            _clock               = clock;
            _logger              = logger;
        }

        public async Task<Result<bool>> ExecuteAsync()
        {
            // Behind the same admin check as every other admin screen.
            if (_sessionStore.IsAdmin == false)
                return Result<bool>.Fail(Localization.Localizable.Text("Reviewing items is for admins only."));

            if (_store.IsLoading)
                return Result<bool>.Ok(false);

            _store.BeginLoading();

            if (_store.IsLoaded == false)
                await ShowSavedAsync();

            if (_sessionStore.IsOffline)
            {
                // A screen already on show stays as it is: its copy may be
                // out of date, but it's what was on it before.
                if (_store.IsLoaded)
                {
                    _store.KeptSaved();
                    return Result<bool>.Ok(false);
                }

                return Fail(Localization.Localizable.Text("Offline: the registry's items can't be read until it's back, and none were saved on this machine."), "offline");
            }

            // The four at once — each its own read, none waiting on another.
            var itemsTask   = _inventoryRepository.LoadAsync();
            var catalogTask = _itemAdminRepository.GetWorkflowFlagCatalogAsync();
            var recordsTask = _itemAdminRepository.ListItemsAsync();
            var foldersTask = _itemAdminRepository.ListAssetFoldersAsync();

            await Task.WhenAll(itemsTask, catalogTask, recordsTask, foldersTask);

            var itemsResult   = itemsTask.Result;
            var catalogResult = catalogTask.Result;
            var recordsResult = recordsTask.Result;

            if (itemsResult.IsSuccess == false)
                return Failed(Localization.Localizable.Text("Couldn't load the inventory."), itemsResult.Error, itemsResult.StatusCode);

            if (catalogResult.IsSuccess == false)
                return Failed(Localization.Localizable.Text("Couldn't load the registry's workflow tags."), catalogResult.Error, catalogResult.StatusCode);

            if (recordsResult.IsSuccess == false)
                return Failed(Localization.Localizable.Text("Couldn't load the items' workflow tags."), recordsResult.Error, recordsResult.StatusCode);

            var snapshot = new RegistrySnapshotDto
            {
                read_utc      = _clock.UtcNow,
                inventory     = itemsResult.Value.ToArray(),
                workflow_flags = catalogResult.Value.ToArray(),
                items         = recordsResult.Value.ToArray(),
                asset_folders = FoldersOf(foldersTask.Result)
            };

            Publish(snapshot, savedAt: null);

            // Keep this to carry on from the next time it's offline. Off the
            // calling thread like every other touch of the cache.
            _saved = snapshot;

            _ = SaveAsync(snapshot);

            return Result<bool>.Ok(true);
        }

        /// <summary>
        /// The registry's record as an inventory item: its name, icon,
        /// description and slots, with no asset bundles.
        /// </summary>
        public static InventoryItemDto ItemOf(RegistryItemDto record) => new()
        {
            id            = record.id,
            name          = record.name,
            description   = record.description,
            icon_url      = record.icon_url,
            is_free       = record.is_free == true,
            is_published  = record.is_published == true,
            slots         = record.slots ?? Array.Empty<InventoryItemSlotDto>(),
            assetbundles  = Array.Empty<InventoryAssetBundleDto>()
        };

        /// <summary>
        /// The machine's own copy, shown while there's nothing to wait for.
        /// Read off the calling thread — it's a synchronous file read — and
        /// ignored when there's no copy or it won't read.
        /// </summary>
        private async Task ShowSavedAsync()
        {
            Result<RegistrySnapshotDto> result;

            try
            {
                result = await Task.Run(() => _cache.Load());
            }
            catch (Exception e)
            {
                _logger.LogWarning("[ItemReview] The registry's saved copy couldn't be read: " + e.Message);
                return;
            }

            if (result.IsSuccess == false || result.Value?.inventory == null)
            {
                _logger.Log("[ItemReview] No saved copy of the registry's items: " + result.Error);
                return;
            }

            _saved = result.Value;

            Publish(result.Value, result.Value.read_utc);

            _logger.Log($"[ItemReview] Showing the registry's items as of {result.Value.read_utc:u} ({result.Value.inventory.Length} in the inventory), saved on this machine.");
        }

        /// <summary>
        /// Off the calling thread — a synchronous file write — and ignored
        /// when it fails.
        /// </summary>
        private async Task SaveAsync(RegistrySnapshotDto snapshot)
        {
            try
            {
                await Task.Run(() => _cache.Save(snapshot));
            }
            catch (Exception e)
            {
                _logger.LogWarning("[ItemReview] The registry's items weren't saved on this machine: " + e.Message);
            }
        }

        /// <summary>
        /// Folder names from a folder load — or, when the registry can't be
        /// read, the machine's own copy's, or nothing at all.
        /// </summary>
        private AssetFolderDto[] FoldersOf(Result<System.Collections.Generic.IReadOnlyList<AssetFolderDto>> folders)
        {
            if (folders.IsSuccess)
                return folders.Value.ToArray();

            _logger.LogWarning("[ItemReview] Couldn't load the registry's asset folders: " + folders.Error);

            return _saved?.asset_folders ?? Array.Empty<AssetFolderDto>();
        }

        /// <summary>
        /// Lays a snapshot's records out the way the screen shows them: each
        /// item on the registry's inventory once and in name order — out of
        /// the inventory, with the record it has behind it supplying the tags
        /// the inventory never has — then the records the inventory doesn't
        /// list and that aren't marked inactive, in name order. A record with
        /// no folder, or one whose folder isn't known, reads as none.
        /// </summary>
        private void Publish(RegistrySnapshotDto snapshot, DateTime? savedAt)
        {
            var folders = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var folder in snapshot.asset_folders ?? Array.Empty<AssetFolderDto>())
                if (folder?.id != null && string.IsNullOrWhiteSpace(folder.path) == false)
                    folders[folder.id] = folder.path;

            var records = snapshot.items ?? Array.Empty<RegistryItemDto>();

            var flagsById      = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<WorkflowFlagDto>>();
            var folderPathsById = new System.Collections.Generic.Dictionary<string, string>();
            var recordsById    = new System.Collections.Generic.Dictionary<string, RegistryItemDto>();

            foreach (var record in records)
                if (record?.id != null)
                {
                    flagsById[record.id] = record.workflow_flags ?? Array.Empty<WorkflowFlagDto>();
                    recordsById[record.id] = record;

                    if (record.asset_folder_id != null && folders.TryGetValue(record.asset_folder_id, out var folderPath))
                        folderPathsById[record.id] = folderPath;
                }

            var onRegistry = (snapshot.inventory ?? Array.Empty<InventoryItemDto>())
                .Where(item => item != null && item.is_local_upload == false && string.IsNullOrEmpty(item.id) == false)
                .GroupBy(item => item.id)
                .Select(group => group.First())
                .OrderBy(item => item.name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(item => new ReviewItem(
                    item,
                    flagsById.TryGetValue(item.id, out var itemFlags) ? itemFlags : null,
                    folderPathsById.TryGetValue(item.id, out var path) ? path : null,
                    fields: ItemFields.Of(recordsById.TryGetValue(item.id, out var record) ? record : null, ItemFields.Of(item))))
                .ToList();

            // The registry's workflow tags, in code order.
            var flags = (snapshot.workflow_flags ?? Array.Empty<WorkflowFlagDto>())
                .Where(flag => flag != null)
                .OrderBy(flag => flag.code ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var inInventory = new System.Collections.Generic.HashSet<string>(onRegistry.Select(item => item.Id));

            var catalogue = records
                .Where(record => string.IsNullOrEmpty(record?.id) == false
                    && record.active != false
                    && inInventory.Contains(record.id) == false)
                .GroupBy(record => record.id)
                .Select(group => group.First())
                .OrderBy(record => record.name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(record => new ReviewItem(
                    ItemOf(record),
                    record.workflow_flags,
                    folderPathsById.TryGetValue(record.id, out var path) ? path : null,
                    fields: ItemFields.Of(record, new ItemFields(false, true, false))))
                .ToList();

            if (savedAt.HasValue)
                _store.ShowSaved(onRegistry, flags, catalogue, savedAt.Value);
            else
                _store.Loaded(onRegistry, flags, catalogue);
        }

        /// <summary>
        /// An unreachable registry with a saved copy already on show is not a
        /// failure: the saved copy stays, flagged as an old one — what's on
        /// it is what was there then, not necessarily what the registry has
        /// now.
        /// </summary>
        private Result<bool> Failed(string message, string error, int? statusCode)
        {
            if (ServerFailure.IsUnreachable(statusCode) && _store.SavedAt.HasValue)
            {
                _logger.LogWarning($"[ItemReview] The registry couldn't be reached ({error}): its items as of {_store.SavedAt:u}, saved on this machine, stay.");

                _store.KeptSaved();
                return Result<bool>.Ok(false);
            }

            return Fail(message, error);
        }

        private Result<bool> Fail(string message, string error)
        {
            _logger.LogWarning($"[ItemReview] {message} {error}");

            _store.LoadFailed(message);
            return Result<bool>.Fail(message);
        }
    }
}
