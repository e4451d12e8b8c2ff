/*
 * Writes an asset audit's outcome back to items as workflow tags, after an admin has reviewed the
 * proposals held in the shared AssetAuditStore. ExecuteAsync first resolves each proposed tag to
 * an id, either reusing one the admin picked or creating it. Only then does it walk the passed and
 * flagged results and build, per item, a set of tag ids to add and a set to remove. WriteAsync
 * reads that item's current tags, applies the change and saves the resulting full set, recording
 * the outcome on the result. The store must be in the Reviewing phase to start, and progress,
 * final results and the Finish or Stop transition all go through the store.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetAudit;

public sealed class ApplyAssetAuditFlagsUseCase
{
    private readonly IItemAdminRepository _itemAdminRepository;
    private readonly AssetAuditStore _store;
    private readonly SessionStore _sessionStore;
    private readonly ILogger _logger;

    public ApplyAssetAuditFlagsUseCase(
        IItemAdminRepository itemAdminRepository,
        AssetAuditStore store,
        SessionStore sessionStore,
        ILogger logger)
    {
        _itemAdminRepository = itemAdminRepository;
        _store = store;
        _sessionStore = sessionStore;
        _logger = logger;
    }

    // The admin's decision for each audit tag. Missing tags are created before any item is written. Passed items get 'audit-pending'; flagged items get every tag they warrant and lose 'audit-pending'. Items that were neither passed nor flagged are left as they were.
    public async Task<Result<bool>> ExecuteAsync(
        IReadOnlyDictionary<AuditFlag, AuditFlagChoice> choices,
        CancellationToken cancellationToken)
    {
        if (!_sessionStore.IsAdmin)
            return Result<bool>.Fail(Localizable.Text("The asset audit is for admins only."));
        if (_store.Phase != AssetAuditPhase.Reviewing)
            return Result<bool>.Fail(Localizable.Text("There are no audit results to write."));

        // This is a working copy with nulls dropped. Tags created below are appended to it so the
        // code lookup and the audit-pending match can see them.
        var catalog = _store.Catalog.Where(entry => entry != null).ToList();
        var flagIds = new Dictionary<AuditFlag, int>();

        foreach (var proposal in _store.Proposals)
        {
            // A null dictionary, or a flag with no entry, counts as Skip. That flag then gets no
            // id, so it is never added to or removed from any item.
            var choice = choices?.TryGetValue(proposal.Flag, out var picked) == true ? picked : AuditFlagChoice.Skip;
            if (choice.ExistingFlagId is int id)
                flagIds[proposal.Flag] = id;
            else if (choice.CreatesFlag)
            {
                var code = AuditFlags.DefaultCode(proposal.Flag);
                var created = await _itemAdminRepository.CreateWorkflowFlagAsync(code, AuditFlags.DefaultName(proposal.Flag));
                if (!created.IsSuccess)
                {
                    _logger.LogWarning($"[AssetAudit] Couldn't create the workflow tag {code}: {created.Error}");
                    // Stop before touching any item, so nothing is written half-done.
                    return Result<bool>.Fail(created.ServerMessage ?? created.Error);
                }
                _logger.Log($"[AssetAudit] Created the workflow tag {created.Value.code} ({created.Value.name}).");
                catalog.Add(created.Value);
                flagIds[proposal.Flag] = created.Value.id;
            }
        }

        // When the admin gave no choice for audit-pending, its id is still looked up in the
        // catalog so flagged items can lose it. Passed items gain it only when it is in flagIds.
        int? pendingId = flagIds.TryGetValue(AuditFlag.AuditPending, out var given)
            ? given
            : RunAssetAuditUseCase.Match(catalog, AuditFlag.AuditPending)?.id;
        // This maps tag id to code for the written list. GroupBy keeps the first code when the
        // catalog holds duplicate ids, where ToDictionary alone would throw.
        var codes = catalog.GroupBy(entry => entry.id).ToDictionary(group => group.Key, group => group.First().code);
        // The copy lets results be replaced by index and handed back through SetResults. For
        // example, 10 results with 4 passed and 3 flagged give 7 indices to write.
        var results = _store.Results.ToArray();
        var toWrite = Enumerable.Range(0, results.Length)
            .Where(index => results[index].Outcome is AssetAuditOutcome.Passed or AssetAuditOutcome.Flagged)
            .ToList();

        _store.BeginWriting(toWrite.Count);
        var written = 0;

        for (var done = 0; done < toWrite.Count; done++)
        {
            // On cancellation, the results updated so far are stored before Stop. Ok(false) tells
            // the caller the run was cut short rather than failed.
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.Log($"[AssetAudit] Stopped by the admin after writing to {written} items.");
                _store.SetResults(results);
                _store.Stop();
                return Result<bool>.Ok(false);
            }

            var index = toWrite[done];
            var result = results[index];
            // Progress counts the items finished before this one, so the first item reports 0 of
            // n.
            _store.SetProgress(done, toWrite.Count, result.Name);

            var add = new HashSet<int>();
            var remove = new HashSet<int>();
            if (result.Outcome == AssetAuditOutcome.Passed)
            {
                if (flagIds.TryGetValue(AuditFlag.AuditPending, out var pending))
                    add.Add(pending);
            }
            else
            {
                foreach (var issue in result.Issues)
                    if (flagIds.TryGetValue(issue.Flag, out var issueId))
                        add.Add(issueId);
                if (pendingId is int stamp)
                    remove.Add(stamp);
            }

            if (add.Count == 0 && remove.Count == 0)
                continue;   // No chosen tag touches this item. Nothing to write for it.

            results[index] = await WriteAsync(result, add, remove, codes);
            if (results[index].FlagsWritten.Count > 0)
                written++;
        }

        _logger.Log($"[AssetAudit] Wrote workflow tags to {written} items.");
        _store.SetResults(results);
        _store.Finish();
        return Result<bool>.Ok(true);
    }

    // Walks away without writing a thing.
    public void Discard()
    {
        if (_store.Phase == AssetAuditPhase.Reviewing)
            _store.Finish();
    }

    /// <summary>
    /// Reads the item's tags fresh instead of using the sweep's snapshot, then sends the whole
    /// resulting set rather than only the changes.
    /// </summary>
    private async Task<AssetAuditItemResult> WriteAsync(
        AssetAuditItemResult result,
        HashSet<int> add,
        HashSet<int> remove,
        IReadOnlyDictionary<int, string> codes)
    {
        var fetched = await _itemAdminRepository.GetItemWorkflowFlagsAsync(result.ItemId);
        if (!fetched.IsSuccess)
            return result.WithWrite(null, $"couldn't read its tags: {fetched.Error}");

        // Cleared since the sweep. Writing the set that was displayed then would undo that.
        if (RunAssetAuditUseCase.HasCode(fetched.Value, "CLR"))
            return result.WithWrite(null, null, "cleared (CLR) during the audit, so left alone");

        // Example: before {3, 7}, add {9} and remove {7} give after {3, 9}. Only the code for 9 is
        // reported as written.
        var before = new HashSet<int>(fetched.Value.Where(entry => entry != null).Select(entry => entry.id));
        var after = new HashSet<int>(before);
        after.UnionWith(add);
        after.ExceptWith(remove);

        // What is wanted already matches what is there, so nothing is sent for it.
        if (after.SetEquals(before))
            return result.WithWrite(null, null);

        var saved = await _itemAdminRepository.SetItemWorkflowFlagsAsync(result.ItemId, after.ToList());
        if (!saved.IsSuccess)
            return result.WithWrite(null, $"couldn't write its tags: {saved.Error}");

        // Ids not found in the catalog, such as ones already on the item, fall back to the number
        // as text.
        var written = after.Except(before).Select(id => codes.TryGetValue(id, out var code) ? code : id.ToString()).ToList();
        return result.WithWrite(written, null);
    }
}
