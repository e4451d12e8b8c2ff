/*
 * Toggles one workflow tag on one item of the review list for admin sessions. ExecuteAsync checks
 * the session, an in-flight save, the item and the tag's catalog entry, then marks the store as
 * saving and reads the item's current tags from the repository. It drops duplicate ids, adds or
 * removes the tag, and writes the full id list back. A failed read or write goes through Fail,
 * which calls TagsFailed; success ends with TagsSaved.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.ItemReview
{
    // Ticking or unticking one tag of the Review Items list's Item Review panel:
    // reads the item's CURRENT tags, adds or drops this one, and writes the whole set back.
    public sealed class SetReviewItemTagUseCase
    {
        private readonly IItemAdminRepository _itemAdminRepository;
        private readonly ItemReviewStore _store;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public SetReviewItemTagUseCase(
            IItemAdminRepository itemAdminRepository,
            ItemReviewStore store,
            SessionStore sessionStore,
            ILogger logger)
        {
            _itemAdminRepository = itemAdminRepository;
            _store = store;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        public async Task<Result<bool>> ExecuteAsync(string itemId, int flagId, bool tagged)
        {
            if (!_sessionStore.IsAdmin)
            {
                return Result<bool>.Fail(Localizable.Text("Reviewing items is for admins only."));
            }

            // A save already running makes this return Ok(false) rather than a failure, so a
            // repeated click is ignored without an error message.
            if (_store.IsSavingTags)
            {
                return Result<bool>.Ok(false);
            }

            ReviewItem item = _store.Find(itemId);
            if (item == null)
            {
                return Result<bool>.Fail(Localizable.Text("That item isn't in the list."));
            }

            WorkflowFlagDto tag = _store.Catalog.FirstOrDefault(entry => entry != null && entry.id == flagId);
            // Unticking needs no catalog entry, since removal matches by id only; ticking does,
            // because the entry itself is added to the list.
            if (tagged && tag == null)
            {
                return Result<bool>.Fail(Localizable.Text("That tag isn't in the registry."));
            }

            _store.BeginSavingTags();

            Result<System.Collections.Generic.IReadOnlyList<WorkflowFlagDto>> read = await _itemAdminRepository.GetItemWorkflowFlagsAsync(itemId);
            if (!read.IsSuccess)
            {
                return Fail(item, Localizable.Text("Couldn't read its tags from the registry."), read.Error);
            }

            // Entries sharing an id collapse to the first, so ids [5, 5, 7] become [5, 7] before
            // the check and the write.
            System.Collections.Generic.List<WorkflowFlagDto> flags = read.Value.Where(entry => entry != null).GroupBy(entry => entry.id).Select(group => group.First()).ToList();
            bool alreadyTagged = flags.Any(entry => entry.id == flagId);
            // If the item already has the wanted state, nothing is written, but the store still
            // gets the freshly read tags through TagsSaved.
            if (alreadyTagged != tagged)
            {
                if (tagged)
                {
                    flags.Add(tag);
                }
                else
                {
                    flags.RemoveAll(entry => entry.id == flagId);
                }

                Result<bool> written = await _itemAdminRepository.SetItemWorkflowFlagsAsync(itemId, flags.Select(entry => entry.id).ToList());
                if (!written.IsSuccess)
                {
                    return Fail(item, Localizable.Text("Couldn't write its tags to the registry."), written.Error);
                }

                // Unticking a tag missing from the catalog logs its numeric id instead of a code.
                string code = tag?.code ?? flagId.ToString();
                _logger.Log("[ItemReview] " + (tagged ? "Tagged" : "Untagged") + " '" + item.Name + "' " + code + ".");
            }

            // Null codes sort as empty strings, so those tags come first.
            _store.TagsSaved(itemId, flags.OrderBy(entry => entry.code ?? string.Empty).ToList());
            return Result<bool>.Ok(true);
        }

        /// <summary>
        /// Logs the repository error with the item's name and id, hands the message to the store,
        /// and returns it as the failure.
        /// </summary>
        private Result<bool> Fail(ReviewItem item, string message, string error)
        {
            _logger.LogWarning("[ItemReview] " + message + " '" + item.Name + "' (" + item.Id + "): " + error);
            _store.TagsFailed(message);
            return Result<bool>.Fail(message);
        }
    }
}
