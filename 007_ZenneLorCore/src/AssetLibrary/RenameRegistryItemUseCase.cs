/*
 * Renames a registry item and keeps its description. ExecuteAsync checks admin access, then
 * CanRename and Refusal, and returns early when the trimmed name equals the current one. Otherwise
 * it puts the store into the renaming operation, reads the item's registry record to get its
 * description, and sends the new name with that description. A failed read or update is logged,
 * passed to the store's Failed and returned as a failure. On success the store gets Finished
 * before the item review load runs again. The row can call CanRename and Refusal on their own to
 * gate the pencil and check input before ExecuteAsync.
 */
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
    /// The Registry row's rename: the item takes a new name in the registry and keeps its
    /// description. Players' apps pick the name up at their next inventory load.
    /// </summary>
    public sealed class RenameRegistryItemUseCase
    {
        private readonly IItemAdminRepository _itemAdminRepository;
        private readonly AssetLibraryStore _store;
        private readonly ItemReviewStore _itemReviewStore;
        private readonly LoadItemReviewUseCase _loadItemReviewUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public RenameRegistryItemUseCase(
            IItemAdminRepository itemAdminRepository,
            AssetLibraryStore store,
            ItemReviewStore itemReviewStore,
            LoadItemReviewUseCase loadItemReviewUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _itemAdminRepository = itemAdminRepository;
            _store = store;
            _itemReviewStore = itemReviewStore;
            _loadItemReviewUseCase = loadItemReviewUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>The Registry row's pencil: only once the index has the registry's twin to name.</summary>
        public bool CanRename(AssetEntry entry)
            => _sessionStore.IsAdmin && !_store.IsBusy && _itemReviewStore.IsLoaded
                && entry?.Kind == AssetKind.Item && entry.Item != null;

        /// <summary>Why <paramref name="name"/> can't be this row's name, or null when it can.</summary>
        public string Refusal(string name)
        {
            // A null name trims to empty, so null and whitespace-only names get the first refusal.
            // The 64-character limit counts the trimmed text: "  abc  " is 3 characters.
            string trimmed = name?.Trim() ?? string.Empty;
            if (trimmed.Length == 0)
            {
                return Localizable.Text("Give it a name.");
            }
            if (trimmed.Length > 64)
            {
                return Localizable.Text("Names are 64 characters at most.");
            }
            return null;
        }

        public async Task<Result<string>> ExecuteAsync(AssetEntry entry, string name)
        {
            // This is checked before CanRename, so a non-admin gets the admin message rather than
            // the generic "choose an item" one.
            if (!_sessionStore.IsAdmin)
            {
                return Result<string>.Fail(Localizable.Text("The asset library is for admins only."));
            }
            if (!CanRename(entry))
            {
                return Result<string>.Fail(Localizable.Text("Choose a registry item to rename."));
            }
            string refusal = Refusal(name);
            if (refusal != null)
            {
                return Result<string>.Fail(refusal);
            }

            ReviewItem item = entry.Item;
            string newName = name.Trim();
            // The comparison is ordinal and case-sensitive, so a change of case alone still goes
            // to the registry. An unchanged name succeeds with a null message and never touches
            // the store.
            if (newName == item.Name)
            {
                return Result<string>.Ok(null); // The pencil still holds the item's own name: nothing to change.
            }

            // From here every path ends in either Failed or Finished, so the store's operation is
            // always closed.
            _store.Begin(AssetOperation.RenamingItem);

            // The update takes the description too: the registry's current one is read and sent back unchanged.
            Result<RegistryItemDto> details = await _itemAdminRepository.GetItemAsync(item.Id);
            if (!details.IsSuccess)
            {
                // The server's own message is preferred, and the local error is used only when the
                // server sent none.
                string couldntRead = "The registry's record of " + item.Name + " couldn't be read: "
                    + (details.ServerMessage ?? details.Error);
                _logger.LogWarning("[AssetLibrary] " + couldntRead);
                _store.Failed(couldntRead);
                return Result<string>.Fail(couldntRead);
            }

            Result<bool> renamed = await _itemAdminRepository.UpdateItemDetailsAsync(
                item.Id, newName, details.Value.description);
            if (!renamed.IsSuccess)
            {
                string failed = item.Name + " couldn't be renamed: "
                    + (renamed.ServerMessage ?? renamed.Error);
                _logger.LogWarning("[AssetLibrary] " + failed);
                _store.Failed(failed);
                return Result<string>.Fail(failed);
            }

            string message = item.Name + " is " + newName + " in the registry now: players' apps pick it up "
                + "at their next inventory load. Its translations keep their names.";
            _logger.Log("[AssetLibrary] " + message);
            _store.Finished(message);
            // The reload runs after Finished and its result isn't checked. The caller still gets
            // the rename message even if the reload fails.
            await _loadItemReviewUseCase.ExecuteAsync();
            return Result<string>.Ok(message);
        }
    }
}
