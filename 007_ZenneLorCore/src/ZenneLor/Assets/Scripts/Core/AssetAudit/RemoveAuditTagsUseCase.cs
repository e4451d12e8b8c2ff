using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.AssetAudit
{
    /// <summary>
    /// The second leg of the off-white re-check: take the AUD tag off the items
    /// the audit no longer finds at risk, leaving the rest.
    ///
    /// It works through a fetch-merge-write: start from the tags the item
    /// carries now, drop the re-checked-and-clear ones, write the list back.
    /// A tag the admin added to the item after the re-check survives it, since
    /// nothing removes it: only the item this pass actually re-checked can lose
    /// its tag.
    ///
    /// A failure to read or write is the item's alone: its entry says what
    /// happened to it, and the rest go on.
    /// </summary>
    public sealed class RemoveAuditTagsUseCase
    {
        private readonly IItemAdminRepository _itemAdminRepository;
        private readonly AuditTagRecheckStore _store;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public RemoveAuditTagsUseCase(IItemAdminRepository itemAdminRepository, AuditTagRecheckStore store, SessionStore sessionStore, ILogger logger)
        {
            _itemAdminRepository = itemAdminRepository;
            _store = store;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>
        /// Returns ok with true once every item has been worked through (false
        /// when the admin stopped it part-way, so the partial work still stands).
        /// </summary>
        public async Task<Result<bool>> ExecuteAsync(CancellationToken cancellationToken)
        {
            if (!_sessionStore.IsAdmin)
            {
                return Result<bool>.Fail(Localization.Localizable.Text("The asset audit is for admins only."));
            }

            if (_store.Phase != AuditTagRecheckPhase.Reviewing)
            {
                return Result<bool>.Fail(Localization.Localizable.Text("There are no audit tags to remove."));
            }

            var pendingTag = _store.PendingTag;
            var auditTagIds = _store.AuditTagIds;
            var items = _store.Items.ToArray();

            var toChange = Enumerable.Range(0, items.Length).Where(index => items[index].Changes).ToList();
            _store.BeginWriting(toChange.Count);

            var done = 0;
            while (done < toChange.Count)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.Log($"[AuditTags] Stopped after {done} of {toChange.Count} items.");
                    _store.Stop(resultMessage: null, items);
                    return Result<bool>.Ok(false);
                }

                var index = toChange[done];
                _store.SetProgress(done, toChange.Count, items[index].Name);
                items[index] = await WriteAsync(items[index], pendingTag, auditTagIds);
                if (items[index].WriteNote != null)
                {
                    _logger.LogWarning("[AuditTags] " + items[index].Name + ": " + items[index].WriteNote);
                }

                done++;
            }

            var taken = items.SelectMany(item => item.Removed).GroupBy(code => code).Select(group => $"{group.Key} from {group.Count()}");
            _logger.Log("[AuditTags] Took off " + string.Join(", ", taken) + "; "
                + $"{(pendingTag != null ? pendingTag.code : "AUD")} went on {items.Count(item => item.PendingAdded)}.");
            _store.Finish(items);
            return Result<bool>.Ok(true);
        }

        /// <summary>
        /// Back out without writing anything: the re-check's findings are dropped.
        /// </summary>
        public void Discard()
        {
            if (_store.Phase == AuditTagRecheckPhase.Reviewing)
            {
                _store.Reset();
            }
        }

        /// <summary>
        /// Reads the item's tags fresh — the ones it carries now, in case the
        /// admin changed them while this was open — and writes back the same
        /// list minus the cleared ones, plus AUD when something still risks the
        /// item. An item with nothing to remove is left exactly alone.
        /// </summary>
        private async Task<RecheckedItem> WriteAsync(RecheckedItem item, WorkflowFlagDto pendingTag, IReadOnlyCollection<int> auditTagIds)
        {
            var current = await _itemAdminRepository.GetItemWorkflowFlagsAsync(item.ItemId);
            if (!current.IsSuccess)
            {
                return item.WithWrite(null, false, "couldn't read its tags: " + current.Error);
            }

            var flags = current.Value.Where(entry => entry != null).ToList();
            if (RunAssetAuditUseCase.HasCode(flags, "CLR"))
            {
                // Cleared during the re-check: the admin said this item is fine,
                // so it is not the pass's to take the tag off.
                return item.WithWrite(null, false, "cleared (CLR) since the re-check, so left alone");
            }

            var removing = item.Tags.Where(tag => tag.ComesOff && flags.Any(entry => entry.id == tag.Tag.id)).Select(tag => tag.Tag).ToList();
            if (removing.Count == 0)
            {
                return item.WithWrite(null, false, "its tags changed since the re-check: nothing to take off");
            }

            var removedIds = removing.Select(tag => tag.id).ToList();
            var addsPending = RecheckAuditTagsUseCase.GetsPending(flags, removedIds, pendingTag, auditTagIds);
            var result = flags.Select(entry => entry.id)
                .Where(id => !removedIds.Contains(id))
                .Distinct()
                .ToList();
            if (addsPending)
            {
                result.Add(pendingTag.id);
            }

            // The whole resulting set goes in one call: the endpoint replaces the
            // list, and replacing it with less than the item had would quietly
            // clear a tag the pass never looked at. Sending this back leaves that
            // tag exactly where it was.
            var written = await _itemAdminRepository.SetItemWorkflowFlagsAsync(item.ItemId, result);
            if (!written.IsSuccess)
            {
                return item.WithWrite(null, false, "couldn't write its tags: " + written.Error);
            }

            return item.WithWrite(removing.Select(tag => tag.code).ToList(), addsPending, null);
        }
    }
}
