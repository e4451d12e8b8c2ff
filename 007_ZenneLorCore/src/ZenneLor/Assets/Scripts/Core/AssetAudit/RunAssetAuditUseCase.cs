/*
 * Runs one asset audit from start to review. ExecuteAsync checks for admin rights and an idle
 * AssetAuditStore, then moves the store into inspecting. AuditAsync loads the inventory and the
 * registry's workflow flag catalog, then reads and measures each item in name order. It hands the
 * collected subjects to AssetAuditRules in one batch, merges the verdicts back, turns the flag
 * counts into proposals and moves the store into review. Once inspection has begun, every return
 * leaves the store either stopped or in review.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.AssetAudit;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Inventory;

namespace VelvoVo.ZenneLor.Core.AssetAudit
{
    /// <summary>
    /// Audits every item in the registry against the audit rules, and proposes
    /// the off-white flags the results call for — to be written only once the
    /// admin has looked them over.
    ///
    /// Nothing is written here. The run ends in the review screen with its
    /// proposals: which flag goes on how many items, each matched to the
    /// registry's own entry for it where there is one.
    /// </summary>
    public sealed class RunAssetAuditUseCase
    {
        private readonly IInventoryRepository _inventoryRepository;
        private readonly IItemAdminRepository _itemAdminRepository;
        private readonly IAssetInspector _assetInspector;
        private readonly AssetAuditStore _store;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public RunAssetAuditUseCase(
            IInventoryRepository inventoryRepository,
            IItemAdminRepository itemAdminRepository,
            IAssetInspector assetInspector,
            AssetAuditStore store,
            SessionStore sessionStore,
            ILogger logger)
        {
            _inventoryRepository = inventoryRepository;
            _itemAdminRepository = itemAdminRepository;
            _assetInspector = assetInspector;
            _store = store;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        public async Task<Result<bool>> ExecuteAsync(CancellationToken cancellationToken)
        {
            if (!_sessionStore.IsAdmin)
            {
                return Result<bool>.Fail(Localization.Localizable.Text("The asset audit is for admins only."));
            }

            // A run is refused while one is in progress or while a previous run's proposals still
            // await review, so those results are not overwritten.
            if (_store.IsBusy || _store.Phase == AssetAuditPhase.Reviewing)
            {
                return Result<bool>.Fail(Localization.Localizable.Text("An asset audit is already running."));
            }

            _store.BeginInspecting();

            try
            {
                return await AuditAsync(cancellationToken);
            }
            catch (Exception error)
            {
                _logger.LogError($"[AssetAudit] Stopped by an error: {error}");
                _store.Stop(Localization.Localizable.Text("The audit stopped because of an error. See the log for details."));
                return Result<bool>.Fail(error.Message);
            }
        }

        private async Task<Result<bool>> AuditAsync(CancellationToken cancellationToken)
        {
            var inventory = await _inventoryRepository.LoadAsync();
            if (!inventory.IsSuccess)
            {
                return Stop(Localization.Localizable.Text("Couldn't load the inventory."), inventory.Error);
            }

            var catalog = await _itemAdminRepository.GetWorkflowFlagCatalogAsync();
            if (!catalog.IsSuccess)
            {
                return Stop(Localization.Localizable.Text("Couldn't load the registry's workflow tags."), catalog.Error);
            }

            // Local uploads, null entries and items without an id are dropped entirely and appear
            // in no result. Sorting by name, case-insensitive with a null name treated as empty,
            // fixes the order of both progress and results.
            var items = inventory.Value
                .Where(item => item != null && !item.is_local_upload && !string.IsNullOrEmpty(item.id))
                .OrderBy(item => item.name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // There is one slot per entry of items, in the same order. Skipped and not-audited
            // items fill their slots in the loop, and the rest are filled from the verdicts below.
            var results = new AssetAuditItemResult[items.Count];
            var subjects = new List<AuditSubject>();
            // Indexes rather than the subjects themselves, because the rules'
            // verdicts come back for all of them at once at the end.
            var subjectIndexes = new List<int>();

            _logger.Log($"[AssetAudit] Auditing {items.Count} items.");

            for (var index = 0; index < items.Count; index++)
            {
                // Cancellation is checked only between items, so an inspection already in flight
                // finishes first. A cancelled run returns Ok(false) rather than a failure, and
                // everything gathered so far is dropped.
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.Log("[AssetAudit] Stopped by the admin; nothing written.");
                    _store.Stop(resultMessage: null);
                    return Result<bool>.Ok(false);
                }

                var item = items[index];
                // Progress is reported before the item is read, so the index counts items already
                // done; for example, 0 of 40 is shown while the first item is inspected.
                _store.SetProgress(index, items.Count, item.name);

                var record = await _itemAdminRepository.GetItemAsync(item.id);
                if (!record.IsSuccess)
                {
                    // Failures for a single item only mark that item NotAudited with a note, and
                    // the loop moves on. Only a failed inventory or catalog load ends the whole
                    // run.
                    results[index] = NotAudited(item, "couldn't read it from the registry: " + record.Error);
                    continue;
                }

                // An item someone has already cleared (CLR) is not judged again.
                if (HasCode(record.Value.workflow_flags, "CLR"))
                {
                    results[index] = new AssetAuditItemResult(
                        item.id, item.name, AssetAuditOutcome.Skipped, null, null, null, "cleared (CLR)", null, null);
                    continue;
                }

                var bundle = InventoryItems.BundleOf(item);
                if (bundle == null)
                {
                    results[index] = NotAudited(item, "it has no URP bundle for this platform");
                    continue;
                }

                var measurement = await _assetInspector.InspectBundleAsync(bundle);
                if (!measurement.IsSuccess)
                {
                    results[index] = NotAudited(item, "its bundle " + measurement.Error);
                    continue;
                }

                // The icon is optional. Without an icon_url, Icon stays null, and a failed
                // measurement is kept as a failed Result instead of ending the item, which leaves
                // the judgment to the rules.
                Result<ImageSizeDto> icon = null;
                if (!string.IsNullOrWhiteSpace(item.icon_url))
                {
                    icon = await _assetInspector.MeasureImageAsync(item.icon_url);
                }

                subjects.Add(new AuditSubject { Item = item, Record = record.Value, Measurement = measurement.Value, Icon = icon });
                subjectIndexes.Add(index);
            }

            // Progress is set to all items done before the rules run, since they are evaluated in
            // one synchronous batch.
            _store.SetProgress(items.Count, items.Count, null);
            var verdicts = AssetAuditRules.Evaluate(subjects);
            for (var index = 0; index < verdicts.Count; index++)
            {
                // verdicts[i] belongs to subjects[i], and subjectIndexes maps it back to the
                // item's slot. For example, if items 0 and 2 were not audited, subject 0 is item
                // 1.
                results[subjectIndexes[index]] = verdicts[index];
            }

            var proposals = Propose(results, catalog.Value);
            _logger.Log($"[AssetAudit] {Count(results, AssetAuditOutcome.Flagged)} flagged, {Count(results, AssetAuditOutcome.Passed)} passed, "
                + $"{Count(results, AssetAuditOutcome.Skipped)} skipped, {Count(results, AssetAuditOutcome.NotAudited)} not audited.");

            _store.BeginReview(results, proposals, catalog.Value);
            return Result<bool>.Ok(true);
        }

        private static IReadOnlyList<AuditFlagProposal> Propose(IReadOnlyList<AssetAuditItemResult> results, IReadOnlyList<WorkflowFlagDto> catalog)
        {
            // Every issue of every result is counted under its flag. For example, issues A and B
            // on one item plus A on another give A 2 and B 1. The proposals then come out in the
            // flags' enum order.
            var counts = new Dictionary<AuditFlag, int>();
            foreach (var result in results)
            {
                foreach (var flag in result.Issues.Select(issue => issue.Flag))
                {
                    Increment(counts, flag);
                }
            }

            return counts.Keys.OrderBy(flag => flag)
                .Select(flag => new AuditFlagProposal(flag, counts[flag], Match(catalog, flag)))
                .ToList();
        }

        /// <summary>
        /// The registry's own entry for this flag, if it has one. The code is
        /// the one to match on; the name only catches an entry where the two
        /// disagree.
        /// </summary>
        public static WorkflowFlagDto Match(IEnumerable<WorkflowFlagDto> catalog, AuditFlag flag)
        {
            // A null catalog and null entries are tolerated. A code match anywhere in the catalog
            // wins over any name match, and the comparison trims and ignores case.
            var entries = (catalog ?? Enumerable.Empty<WorkflowFlagDto>()).Where(entry => entry != null).ToList();
            var code = AuditFlags.DefaultCode(flag);
            var name = AuditFlags.DefaultName(flag);
            return entries.FirstOrDefault(entry => Same(entry.code, code)) ?? entries.FirstOrDefault(entry => Same(entry.name, name));
        }

        /// <summary>
        /// Returns false for a null list; null entries are ignored.
        /// </summary>
        public static bool HasCode(IEnumerable<WorkflowFlagDto> flags, string code) =>
            flags != null && flags.Any(entry => entry != null && Same(entry.code, code));

        /// <summary>
        /// Used when the inventory or the catalog fails to load. It logs the raw error as a
        /// warning, stops the store with the localized message and returns that same message as the
        /// failure.
        /// </summary>
        private Result<bool> Stop(string message, string error)
        {
            _logger.LogWarning("[AssetAudit] " + message + " " + error);
            _store.Stop(message);
            return Result<bool>.Fail(message);
        }

        private static AssetAuditItemResult NotAudited(InventoryItemDto item, string note) =>
            new AssetAuditItemResult(item.id, item.name, AssetAuditOutcome.NotAudited, null, null, null, note, null, null);

        private static void Increment(Dictionary<AuditFlag, int> counts, AuditFlag flag)
        {
            counts[flag] = counts.TryGetValue(flag, out var current) ? current + 1 : 1;
        }

        private static int Count(IEnumerable<AssetAuditItemResult> results, AssetAuditOutcome outcome) =>
            results.Count(result => result.Outcome == outcome);

        /// <summary>
        /// Both sides are trimmed and compared ignoring case, so " clr " matches "CLR"; two null
        /// values count as equal.
        /// </summary>
        private static bool Same(string left, string right) =>
            string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
