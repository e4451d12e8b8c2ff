/*
 * Uploads a locally built bundle's per-platform files to a registry item, then retires the older
 * active bundles they replace. ExecuteAsync reads the item's active bundles, uploads each built
 * file in platform order with the overrides it picked, and on the first failure hands the files
 * already accepted to RollBackAsync. On success it deactivates stale bundles chosen by Covers,
 * marks the build uploaded, clears its item link and refreshes. Progress goes through the shared
 * AssetLibraryStore: Begin first, then Failed or Finished.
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
    /// <remarks>
    /// The upload has four steps: upload each platform's bundle, deactivate the
    /// old active bundles covering the uploaded platforms, mark the files
    /// uploaded, and refresh. When an upload fails, the bundles that already went
    /// up are deactivated again and the old bundles stay active; uploading again
    /// is the recovery. The new bundles take over the color overrides of the
    /// item's URP bundle.
    /// </remarks>
    public sealed class UploadBundleUseCase
    {
        private readonly IBundleBuilds _builds;
        private readonly IAssetBundleRepository _bundleRepository;
        private readonly IItemAdminRepository _itemAdminRepository;
        private readonly AssetLibraryStore _store;
        private readonly LoadBundlesUseCase _loadBundlesUseCase;
        private readonly LoadItemReviewUseCase _loadItemReviewUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public UploadBundleUseCase(IBundleBuilds builds, IAssetBundleRepository bundleRepository, IItemAdminRepository itemAdminRepository, AssetLibraryStore store, LoadBundlesUseCase loadBundlesUseCase, LoadItemReviewUseCase loadItemReviewUseCase, SessionStore sessionStore, ILogger logger)
        {
            _builds = builds;
            _bundleRepository = bundleRepository;
            _itemAdminRepository = itemAdminRepository;
            _store = store;
            _loadBundlesUseCase = loadBundlesUseCase;
            _loadItemReviewUseCase = loadItemReviewUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>
        /// Returns null when the entry or its bundle name is null, or when the store holds no build
        /// under that name.
        /// </summary>
        public BuiltBundleDto BuiltFor(AssetEntry entry) => entry?.BundleName != null && _store.BuiltBundles.TryGetValue(entry.BundleName, out var built)
            ? built
            : null;

        /// <summary>
        /// Requires an admin session, a build for the entry and an idle store, so ExecuteAsync can
        /// rely on a non-null build once this check passes.
        /// </summary>
        public bool CanUpload(AssetEntry entry) => _sessionStore.IsAdmin && BuiltFor(entry) != null && !_store.IsBusy;

        public async Task<Result<string>> ExecuteAsync(AssetEntry entry, ReviewItem target)
        {
            var built = BuiltFor(entry);
            // An explicit target wins over the entry's own item.
            var item = target ?? entry?.Item;
            if (!CanUpload(entry))
            {
                return Result<string>.Fail(Localizable.Text("Build its bundles first."));
            }

            if (item == null)
            {
                return Result<string>.Fail(Localizable.Text("Choose the registry item to upload it to."));
            }

            // Every return after this point reports to the store through Failed or Finished.
            _store.Begin(AssetOperation.Uploading);

            // The item is read before anything goes up, so a failed read means nothing was
            // uploaded and the item is left as it was.
            var current = await _itemAdminRepository.GetItemAsync(item.Id);
            if (!current.IsSuccess)
            {
                var refusal = $"Couldn't read {item.Name}'s bundles from the registry, so nothing was uploaded: {current.ServerMessage ?? current.Error}";
                _logger.LogWarning($"[Bundles] {refusal}");
                _store.Failed(refusal);
                return Result<string>.Fail(refusal);
            }

            var existing = ActiveOf(current.Value).ToList();
            var urp = existing.Where(bundle => bundle.is_urp).ToList();
            // Prefers a URP bundle whose overrides are non-empty, then any URP bundle, then any
            // active bundle. Example: a builtin bundle with overrides plus a URP bundle without
            // them picks the URP one, so overrides ends up null.
            var reference = urp.FirstOrDefault(bundle => bundle.color_overrides?.Count > 0)
                ?? urp.FirstOrDefault() ?? existing.FirstOrDefault();
            var overrides = reference?.color_overrides;

            // Nothing is uploaded unless every file goes up; the old bundles are
            // deactivated only once the new ones said yes.
            var uploaded = new List<(BundlePlatform platform, InventoryAssetBundleDto bundle)>();
            // A null file list counts as empty, and files go up in enum order of their platform.
            foreach (var file in (built.Files ?? Array.Empty<BuiltBundleFileDto>()).OrderBy(file => file.Platform))
            {
                var bytes = _builds.ReadFile(file.Path);
                // A failed file read is turned into a failed upload result, so it takes the same
                // rollback path as a rejected upload.
                var result = bytes.IsSuccess
                    ? await _bundleRepository.UploadAsync(new AssetBundleUploadDto
                    {
                        ItemId = item.Id,
                        FileName = built.BundleName,
                        File = bytes.Value,
                        IsMac = file.Platform == BundlePlatform.MacUniversal,
                        IsWin = file.Platform == BundlePlatform.Windows,
                        IsUrp = true,
                        IsBuiltin = false,
                        ColorOverrides = overrides,
                    })
                    : Result<InventoryAssetBundleDto>.Fail(bytes.Error);
                if (!result.IsSuccess)
                {
                    var bundleName = built.BundleName;
                    var platformName = PlatformName(file.Platform);
                    var failure = result.Error;
                    // Only the earlier, accepted files are rolled back, because the current one
                    // never went up.
                    var rollback = await RollBackAsync(uploaded);
                    var mixed = $"Uploading {bundleName} for {platformName} failed: {failure}. The old bundles are still active; upload again.{rollback}";
                    _logger.LogWarning($"[Bundles] {mixed}");
                    _store.Failed(mixed);
                    // The item review is reloaded only when at least one file reached the registry
                    // before the failure.
                    await RefreshAsync(uploaded.Count > 0);
                    return Result<string>.Fail(mixed);
                }

                _logger.Log($"[Bundles] Uploaded {built.BundleName} for {PlatformName(file.Platform)} to {item.Name} ({result.Value?.id}).");
                uploaded.Add((file.Platform, result.Value));
            }

            // Reached only when there were no files, since any failed file has already returned.
            if (uploaded.Count == 0)
            {
                _store.Failed(Localizable.Text("There was no bundle file to upload."));
                return Result<string>.Fail("There was no bundle file to upload.");
            }

            var platforms = new HashSet<BundlePlatform>(uploaded.Select(each => each.platform));
            var newIds = new HashSet<string>(uploaded.Select(each => each.bundle?.id).Where(id => id != null));
            // Re-reading catches bundles the first read did not list; the new uploads are kept out
            // through newIds. If this read fails, the list from before the upload is used instead.
            var afterUpload = await _itemAdminRepository.GetItemAsync(item.Id);
            if (!afterUpload.IsSuccess)
            {
                _logger.LogWarning($"[Bundles] Couldn't read {item.Name}'s bundles again after uploading ({afterUpload.Error}): deactivating those read before.");
            }

            // A bundle is stale when it has an id, is not one just uploaded, is not builtin, and
            // Covers says every platform it targets was uploaded.
            var stale = (afterUpload.IsSuccess ? ActiveOf(afterUpload.Value) : existing)
                .Where(bundle => bundle.id != null && !newIds.Contains(bundle.id) && !bundle.is_builtin && Covers(bundle, platforms))
                .ToList();
            var problems = new List<string>();
            // A failed deactivation is recorded and the loop goes on, so one refusal does not
            // leave the rest active.
            foreach (var old in stale)
            {
                var deactivated = await _bundleRepository.DeactivateAsync(old.id);
                if (!deactivated.IsSuccess)
                {
                    problems.Add($"couldn't deactivate the old {old.bundle_id} ({old.id}): {deactivated.Error}");
                }
            }

            var marked = _builds.MarkUploaded(built.BundleName);
            if (!marked.IsSuccess)
            {
                problems.Add($"couldn't move the files aside: {marked.Error}");
            }

            // A failed unlink is only logged and does not appear in the summary.
            var unlinked = _builds.SetItemLink(built.BundleName, null);
            if (!unlinked.IsSuccess)
            {
                _logger.LogWarning($"[Bundles] Couldn't forget the item {built.BundleName} was to be uploaded to: {unlinked.Error}");
            }

            // Example: Mac and Windows uploaded with two stale bundles gives "Uploaded X for Mac
            // and Windows to Y; 2 old bundles deactivated." The count includes deactivations that
            // failed, which are listed after "But".
            var summary = $"Uploaded {built.BundleName} for {string.Join(" and ", platforms.OrderBy(platform => platform).Select(PlatformName))} to {item.Name}; {(existing.Count == 0 ? "its first bundles." : stale.Count == 1 ? "1 old bundle deactivated." : $"{stale.Count} old bundles deactivated.")}{(problems.Count > 0 ? $" But {string.Join("; ", problems)}." : string.Empty)}";
            _logger.Log($"[Bundles] {summary}");
            // Problems make the store report a failure, yet the result is still Ok because the new
            // bundles are live.
            if (problems.Count > 0)
            {
                _store.Failed(summary);
            }
            else
            {
                _store.Finished(summary);
            }

            await RefreshAsync(true);
            return Result<string>.Ok(summary);
        }

        /// <summary>
        /// Deactivates each accepted upload; a bundle without an id, or whose deactivation fails,
        /// is named in kept. The returned text is appended to the failure message.
        /// </summary>
        private async Task<string> RollBackAsync(IReadOnlyList<(BundlePlatform platform, InventoryAssetBundleDto bundle)> uploaded)
        {
            var kept = new List<string>();
            foreach (var (platform, bundle) in uploaded)
            {
                if (bundle?.id == null)
                {
                    kept.Add(PlatformName(platform));
                    continue;
                }

                var deactivated = await _bundleRepository.DeactivateAsync(bundle.id);
                if (!deactivated.IsSuccess)
                {
                    kept.Add($"{PlatformName(platform)} ({bundle.id}: {deactivated.Error})");
                }
            }

            // Example: Mac went up and was deactivated, then Windows failed, giving " The Mac
            // bundle that went up was deactivated again."
            return uploaded.Count == 0
                ? string.Empty
                : kept.Count == 0
                    ? $" The {string.Join(" and ", uploaded.Select(each => PlatformName(each.platform)))} bundle that went up was deactivated again."
                    : $" The new bundle for {string.Join(" and ", kept)} went up and couldn't be deactivated again: deactivate it in the registry.";
        }

        /// <summary>
        /// A null record or bundle list yields an empty list; null and inactive entries are
        /// skipped.
        /// </summary>
        private static List<InventoryAssetBundleDto> ActiveOf(RegistryItemDto record) => (record?.assetbundles ?? Array.Empty<InventoryAssetBundleDto>())
            .Where(bundle => bundle != null && bundle.active)
            .ToList();

        /// <summary>
        /// A bundle targeting neither platform never counts. Example: a Mac-and-Windows bundle with
        /// only Mac uploaded returns false and stays active.
        /// </summary>
        private static bool Covers(InventoryAssetBundleDto bundle, HashSet<BundlePlatform> platforms)
        {
            if (!bundle.is_mac && !bundle.is_win)
            {
                return false;
            }

            return (!bundle.is_mac || platforms.Contains(BundlePlatform.MacUniversal))
                && (!bundle.is_win || platforms.Contains(BundlePlatform.Windows));
        }

        /// <summary>
        /// The bundle list is always reloaded; the item review only when the registry may have
        /// changed.
        /// </summary>
        private async Task RefreshAsync(bool registryChanged)
        {
            _loadBundlesUseCase.Execute();
            if (registryChanged)
            {
                await _loadItemReviewUseCase.ExecuteAsync();
            }
        }

        /// <summary>
        /// Every platform other than MacUniversal is named Windows.
        /// </summary>
        private static string PlatformName(BundlePlatform platform) => platform == BundlePlatform.MacUniversal ? "Mac" : "Windows";
    }
}
