/*
 * Deletes the bundle built for an entry when an administrator asks and nothing else is running,
 * reporting the outcome in the library store's status line and the log. It asks SelectAssetUseCase
 * which build belongs to the entry and notes whether the item review page shows that build. It
 * then deletes the build and reloads the bundle list whether or not the delete worked. The
 * selection is refreshed only when the deleted build was on screen.
 */
using System;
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
    /// Deletes the bundle built for the selected entry, then reloads the list of bundles.
    /// </summary>
    public sealed class DeleteBuiltBundleUseCase
    {
        /// <summary>
        /// Deletes builds by bundle name; on success its value is the number of files removed.
        /// </summary>
        private readonly IBundleBuilds _builds;
        private readonly AssetLibraryStore _store;
        private readonly ItemReviewStore _itemReviewStore;
        private readonly LoadBundlesUseCase _loadBundlesUseCase;
        private readonly SelectAssetUseCase _selectAssetUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        /// <summary>
        /// All collaborators are taken as given; the use case keeps no state of its own between
        /// calls.
        /// </summary>
        public DeleteBuiltBundleUseCase(IBundleBuilds builds, AssetLibraryStore store, ItemReviewStore itemReviewStore,
            LoadBundlesUseCase loadBundlesUseCase, SelectAssetUseCase selectAssetUseCase,
            SessionStore sessionStore, ILogger logger)
        {
            _builds = builds;
            _store = store;
            _itemReviewStore = itemReviewStore;
            _loadBundlesUseCase = loadBundlesUseCase;
            _selectAssetUseCase = selectAssetUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>Possible for an administrator with something built for the selection and nothing else going on.</summary>
        public bool CanDelete(AssetEntry entry)
            => _sessionStore.IsAdmin && _selectAssetUseCase.BuiltFor(entry) != null && !_store.IsBusy;

        public async Task<Result<string>> ExecuteAsync(AssetEntry entry)
        {
            // CanDelete repeats this lookup, so an entry with nothing built is turned away before
            // built is used.
            var built = _selectAssetUseCase.BuiltFor(entry);
            if (!CanDelete(entry)) return Result<string>.Fail(Localizable.Text("No new bundle is built for it."));

            // Whether the page shows this build, so it can be refreshed afterwards.
            var onScreen = _itemReviewStore.ShownBuiltBundle != null
                && AssetLinks.NormalBundleName(_itemReviewStore.ShownBuiltBundle) == AssetLinks.NormalBundleName(built.BundleName);

            // A failed delete still leaves the store marked failed and the list reloaded before
            // returning.
            var deleted = _builds.Delete(built.BundleName);
            if (!deleted.IsSuccess)
            {
                // Reload so the list shows what's there now, not what was listed before the attempt.
                var deleteError = "Couldn't delete the new bundle " + built.BundleName + ": " + deleted.Error;
                _logger.LogWarning("[Bundles] " + deleteError);
                _store.Failed(deleteError);
                _loadBundlesUseCase.Execute();
                return Result<string>.Fail(deleteError);
            }

            // The count picks singular or plural: 1 gives "(1 file)", 3 gives "(3 files)".
            var message = "Deleted the new bundle " + built.BundleName + " (" + (deleted.Value == 1 ? "1 file" : $"{deleted.Value} files") + ").";
            _logger.Log("[Bundles] " + message);
            _store.Finished(message);
            _loadBundlesUseCase.Execute();
            // A build that isn't the one on the page leaves the selection as it is.
            if (onScreen)
                await _selectAssetUseCase.RefreshAsync();
            return Result<string>.Ok(message);
        }
    }
}
