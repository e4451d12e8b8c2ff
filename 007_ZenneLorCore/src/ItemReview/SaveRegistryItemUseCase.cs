/*
 * Sends the open draft in one edit after three gates: admin, CanSave and Refusal. ExecuteAsync
 * marks the store as saving before its first await. If the tags changed, it reads the registry's
 * current workflow tags and merges the draft into them. It then sends only the changed fields,
 * reads the record back, fetches its icon through the load use case, and reloads the review list.
 * Every failure after the store is marked goes through Failed, which logs it and clears IsSaving.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.ItemReview
{
    /// <summary>
    /// Sends the open item's draft to the registry in one edit - only what
    /// differs from the record, plus any new icon. Its workflow tags are
    /// read first, since setting them replaces the whole set: the draft's
    /// additions and removals are applied to what the registry has now.
    /// On success the store is replaced by the registry's record and the
    /// review item list is reloaded.
    /// </summary>
    public sealed class SaveRegistryItemUseCase
    {
        private readonly IItemAdminRepository _itemAdminRepository;
        private readonly RegistryItemEditStore _store;
        /// <summary>
        /// Used here only for IconOf, so a saved record's icon is fetched and logged the same way
        /// as when the item was opened.
        /// </summary>
        private readonly LoadRegistryItemEditUseCase _loadUseCase;
        private readonly LoadItemReviewUseCase _loadItemReviewUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public SaveRegistryItemUseCase(IItemAdminRepository itemAdminRepository, RegistryItemEditStore store, LoadRegistryItemEditUseCase loadUseCase, LoadItemReviewUseCase loadItemReviewUseCase, SessionStore sessionStore, ILogger logger)
        { _itemAdminRepository = itemAdminRepository; _store = store; _loadUseCase = loadUseCase; _loadItemReviewUseCase = loadItemReviewUseCase; _sessionStore = sessionStore; _logger = logger; }

        /// <summary>True when there's a changed draft and nothing's busy.</summary>
        public bool CanSave => _sessionStore.IsAdmin && _store.IsDirty
            && !_store.IsSaving && !_store.IsLoading && !_store.IsMakingIcon;

        /// <summary>Why the registry can't be sent the draft as it stands
        /// (the reason, or null: can). Names are at most 64 characters after
        /// trimming, descriptions 256, credits 512, and it needs a slot.</summary>
        public string Refusal()
        {
            // Lengths are checked after trimming, so "  Hat  " counts as 3. A null name counts as
            // empty and is refused; a null description or credit counts as 0 and passes.
            var draft = _store.Draft;
            if (draft is null) return Localizable.Text("Nothing to save.");
            var name = draft.Name?.Trim() ?? string.Empty;
            if (name.Length == 0) return Localizable.Text("Give it a name.");
            if (name.Length > 64) return Localizable.Text("Names are 64 characters at most.");
            if ((draft.Description?.Trim().Length ?? 0) > 256) return Localizable.Text("Descriptions are 256 characters at most.");
            if ((draft.AttributionText?.Trim().Length ?? 0) > 512) return Localizable.Text("Credits are 512 characters at most.");
            // The slot check comes last, so an empty slot list is only reported once the text
            // fields pass.
            if (draft.SlotIds.Count != 0) return null;
            return Localizable.Text("Give it a slot at least: it's worn in one.");
        }

        /// <summary>The result; <see cref="Result{T}.Value"/> is the confirmation line.</summary>
        public async Task<Result<string>> ExecuteAsync()
        {
            // Neither of these first two refusals touches the store. A Refusal is also written to
            // the store through SaveFailed, so the pane shows it.
            if (!_sessionStore.IsAdmin) return Result<string>.Fail(Localizable.Text("Editing the registry is for admins only."));
            if (!CanSave) return Result<string>.Fail(Localizable.Text("Nothing to save."));
            var refusal = Refusal();
            if (refusal != null) { _store.SaveFailed(refusal); return Result<string>.Fail(refusal); }

            var itemId = _store.ItemId;
            var draft = _store.Draft;
            // This is the baseline for every Changed comparison below. CanSave's IsDirty check
            // guarantees that Record isn't null here.
            var saved = RegistryItemDraft.Of(_store.Record);
            // Saving() runs before any await and makes CanSave false, so a second call meanwhile
            // returns "Nothing to save."
            _store.Saving();

            // Left null, the edit doesn't touch workflow tags at all.
            int[] flags = null;
            if (draft.FlagsChanged(saved))
            {
                var current = await _itemAdminRepository.GetItemWorkflowFlagsAsync(itemId);
                if (!current.IsSuccess)
                    return Failed("Its workflow tags couldn't be read first: " + (current.ServerMessage ?? current.Error));
                // Example: the record had {1,2}, the draft has {2,3} and the registry now has
                // {1,2,4}. Then added is {3}, removed is {1}, and the result is {2,4,3}. Tags set
                // elsewhere since loading are kept, null entries are skipped, and Distinct drops
                // an added tag that is already there.
                var added = draft.FlagIds.Except(saved.FlagIds);
                var removed = new HashSet<int>(saved.FlagIds.Except(draft.FlagIds));
                flags = current.Value.Where(flag => flag is not null).Select(flag => flag.id).Where(id => !removed.Contains(id)).Concat(added).Distinct().ToArray();
            }

            // Null means "leave as is" for every field except the licence, which is sent with its
            // own SetsLicense flag and so goes as whatever LicenseId holds.
            var edit = new RegistryItemEditDto
            {
                Name = draft.NameChanged(saved) ? draft.Name.Trim() : null,
                Description = draft.DescriptionChanged(saved) ? draft.Description.Trim() : null,
                Icon = draft.NewIcon, IconType = draft.NewIconType,
                AttributionText = draft.AttributionChanged(saved) ? draft.AttributionText.Trim() : null,
                SetsLicense = draft.LicenseChanged(saved), LicenseId = draft.LicenseId,
                SlotIds = draft.SlotsChanged(saved) ? draft.SlotIds.ToArray() : null,
                CategoryIds = draft.CategoriesChanged(saved) ? draft.CategoryIds.ToArray() : null,
                WorkflowFlagIds = flags,
            };
            // The change list is taken from the draft before Saved replaces it with the record's
            // values.
            var changed = Changes(draft, saved);

            var result = await _itemAdminRepository.EditItemAsync(itemId, edit);
            if (!result.IsSuccess)
                return Failed("The registry didn't save it: " + (result.ServerMessage ?? result.Error));

            // Re-read so the store holds the registry's own values rather than the draft's.
            var record = await _itemAdminRepository.GetItemAsync(itemId);
            if (!record.IsSuccess)
                return Failed("Saved, but its record couldn't be read again: " + (record.ServerMessage ?? record.Error));

            var icon = await _loadUseCase.IconOf(record.Value);
            var message = "Saved " + string.Join(", ", changed) + " to the registry: players' apps pick it up at their next inventory load.";
            _logger.Log("[RegistryItem] " + record.Value.name + " (" + itemId + "): " + message);
            // If the editor was closed or switched to another item during the awaits, the store is
            // left alone, but the list still reloads and the result is still Ok.
            if (_store.ItemId == itemId) _store.Saved(record.Value, icon, message);
            await _loadItemReviewUseCase.ExecuteAsync();
            return Result<string>.Ok(message);
        }

        /// <summary>
        /// SaveFailed clears IsSaving, so CanSave can become true again.
        /// </summary>
        private Result<string> Failed(string error)
        { _logger.LogWarning("[RegistryItem] " + error); _store.SaveFailed(error); return Result<string>.Fail(error); }

        /// <summary>Names the bits that differ, for the confirmation.</summary>
        private static List<string> Changes(RegistryItemDraft draft, RegistryItemDraft saved)
        {
            var changes = new List<string>();
            // The icon counts as changed whenever a new one is set; it isn't compared with the
            // record's.
            if (draft.NewIcon != null) changes.Add("its icon");
            if (draft.NameChanged(saved)) changes.Add("its name");
            if (draft.DescriptionChanged(saved)) changes.Add("its description");
            if (draft.LicenseChanged(saved)) changes.Add("its licence");
            if (draft.AttributionChanged(saved)) changes.Add("its credits");
            if (draft.SlotsChanged(saved)) changes.Add("its slots");
            if (draft.CategoriesChanged(saved)) changes.Add("its categories");
            if (draft.FlagsChanged(saved)) changes.Add("its workflow tags");
            return changes;
        }
    }
}
