/*
 * Links a registry item that has no DVC folder to an existing folder that DVC tracks. ExecuteAsync
 * gates on admin, CanSet and a pointer-bearing folder from the store's index, then opens an
 * AssetLibraryStore operation. LinkAsync does the registry work. It asks RegistryFolders for the
 * folder's key, which finds an existing record or records a new one, and then assigns that key to
 * the item. LinkAsync never touches the store, so ExecuteAsync is the one that reports Failed or
 * Finished and reloads the item review.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// <summary>
    /// Gives a registry item a DVC folder that already exists: pick the item, pick the folder.
    /// The registry's record of the folder is found, or made from its pointer when there is
    /// none, and the item is then assigned to it.
    /// </summary>
    public sealed class SetItemAssetFolderUseCase
    {
        private readonly IItemAdminRepository _itemAdminRepository;
        private readonly RegistryFolders _registryFolders;
        private readonly AssetLibraryStore _store;
        private readonly ItemReviewStore _itemReviewStore;
        private readonly LoadItemReviewUseCase _loadItemReviewUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public SetItemAssetFolderUseCase(
            IItemAdminRepository itemAdminRepository,
            RegistryFolders registryFolders,
            AssetLibraryStore store,
            ItemReviewStore itemReviewStore,
            LoadItemReviewUseCase loadItemReviewUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _itemAdminRepository = itemAdminRepository;
            _registryFolders = registryFolders;
            _store = store;
            _itemReviewStore = itemReviewStore;
            _loadItemReviewUseCase = loadItemReviewUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>The Registry row's pencil: only an item with no DVC folder at all.</summary>
        public bool CanSet(AssetEntry entry)
        {
            // Items that already have a DVC folder are excluded, so this path can only link a
            // folder, never change one.
            return _sessionStore.IsAdmin && !_store.IsBusy && _itemReviewStore.IsLoaded
                && entry?.Kind == AssetKind.Item && entry.Item != null && entry.DvcFolder == null;
        }

        /// <summary>Every folder of the library DVC tracks.</summary>
        public IReadOnlyList<AssetFolder> Folders() => TrackedFolders(_store.Index);

        /// <summary>
        /// The item's asset folder as AssetIndex.NormalFolder writes it, or null when the item
        /// has no folder.
        /// </summary>
        public static string RegistryFolderOf(ReviewItem item)
            => item?.AssetFolderPath == null ? null : AssetIndex.NormalFolder(item.AssetFolderPath);

        public static IReadOnlyList<AssetFolder> TrackedFolders(AssetLibraryIndex index)
        {
            // A null index or null top level gives an empty list, not an error.
            var tracked = new List<AssetFolder>();
            Collect(index?.Top, tracked);
            // Sorted case-insensitively by path, so "art/B" comes between "art/a" and "art/c".
            return tracked.OrderBy(folder => folder.Path, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public async Task<Result<string>> ExecuteAsync(AssetEntry entry, string folderPath)
        {
            // Checked ahead of CanSet, which also tests IsAdmin, so a non-admin gets the admin
            // message.
            if (!_sessionStore.IsAdmin)
            {
                return Result<string>.Fail(Localizable.Text("The asset library is for admins only."));
            }

            if (!CanSet(entry))
            {
                return Result<string>.Fail(Localizable.Text(
                    "Choose a registry item with no DVC folder."));
            }

            // A folder found in the index without a pointer is refused, the same as a path that
            // isn't found at all.
            AssetFolder folder = _store.Index.FindFolder(folderPath);
            if (folder?.Pointer == null)
            {
                return Result<string>.Fail(Localizable.Text("That isn't a folder DVC tracks."));
            }

            _store.Begin(AssetOperation.LinkingFolder);

            // The failure message returned by LinkAsync is passed straight to the store and back
            // to the caller.
            Result<string> linked = await LinkAsync(entry.Item, folder);
            if (!linked.IsSuccess)
            {
                _store.Failed(linked.Error);
                return linked;
            }

            _store.Finished(linked.Value);
            // The reload runs after Finished and is awaited before the result returns.
            await _loadItemReviewUseCase.ExecuteAsync();
            return linked;
        }

        /// <summary>
        /// The shared half of the operation: finds or records the folder at the registry, then
        /// assigns it to the item.
        /// </summary>
        internal async Task<Result<string>> LinkAsync(ReviewItem item, AssetFolder folder)
        {
            (string key, string removal, bool recorded, string recordError) =
                await _registryFolders.FindOrRecordAsync(folder.Path);
            // A null key means the folder was neither found nor recorded. When recordError is
            // null, the message just ends after the folder path.
            if (key == null)
            {
                string refused = "The registry has no record of " + folder.Path
                    + (recordError != null ? ", and one couldn't be made: " + recordError + "." : ".");
                _logger.LogWarning("[AssetLibrary] " + refused);
                return Result<string>.Fail(refused);
            }

            // Only the key goes to the registry. The folder's path appears only in the messages.
            Result<bool> assigned = await _itemAdminRepository.AssignAssetFolderAsync(item.Id, key);
            if (!assigned.IsSuccess)
            {
                string failed = item.Name + " couldn't be linked to " + folder.Path + ": "
                    + (assigned.ServerMessage ?? assigned.Error);
                _logger.LogWarning("[AssetLibrary] " + failed);
                return Result<string>.Fail(failed);
            }

            // recorded is true when the registry record was made just now, and it adds a sentence
            // to the message, for example "... in the registry now. The registry had no record of
            // the folder: one was made from its pointer."
            string message = item.Name + "'s DVC folder is " + folder.Path + " in the registry now."
                + (recorded ? " The registry had no record of the folder: one was made from its pointer." : string.Empty);
            _logger.Log("[AssetLibrary] " + message);
            return Result<string>.Ok(message);
        }

        /// <summary>
        /// Walks the folder tree depth-first and adds each folder that has a pointer. The output is
        /// re-sorted afterwards, so this order does not matter.
        /// </summary>
        private static void Collect(IReadOnlyList<AssetFolder> folders, List<AssetFolder> tracked)
        {
            // A null child list counts as empty, which ends the recursion at a leaf.
            foreach (AssetFolder folder in folders ?? System.Array.Empty<AssetFolder>())
            {
                if (folder.Pointer != null)
                {
                    tracked.Add(folder);
                }
                // Recurses even when the parent has no pointer, so tracked folders inside
                // untracked ones are still collected.
                Collect(folder.Folders, tracked);
            }
        }
    }
}
