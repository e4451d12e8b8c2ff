/*
 * Pulls the DVC-tracked item folder that the review reports as missing, then clones the item
 * again. ExecuteAsync works through a chain of checks: admin session, no pull running, a NotPulled
 * folder with a pointer and a repository, and a known DVC program. Once the pull starts, its
 * progress goes to DvcStore through BeginPulling, OutputLine, and then PullDone or PullFailed.
 * Stop shares the _cancellation field with the running pull and cancels through it. A successful
 * pull triggers CloneReviewItemUseCase only when the missing sources still belong to the same
 * item.
 */
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    public sealed class PullItemFolderUseCase
    {
        readonly IDvcClient _dvcClient;
        readonly DvcStore _store;
        readonly ItemReviewStore _itemReviewStore;
        readonly CloneReviewItemUseCase _cloneReviewItemUseCase;
        readonly SessionStore _sessionStore;
        readonly ILogger _logger;
        /// <summary>
        /// This is set only while a pull is awaited and is null otherwise, so Stop does nothing
        /// when no pull is running.
        /// </summary>
        CancellationTokenSource _cancellation;

        public PullItemFolderUseCase(IDvcClient dvcClient, DvcStore store, ItemReviewStore itemReviewStore,
            CloneReviewItemUseCase cloneReviewItemUseCase, SessionStore sessionStore, ILogger logger)
        {
            _dvcClient = dvcClient;
            _store = store;
            _itemReviewStore = itemReviewStore;
            _cloneReviewItemUseCase = cloneReviewItemUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        public async Task<Result<bool>> ExecuteAsync()
        {
            if (!_sessionStore.IsAdmin)
                return Result<bool>.Fail(Localizable.Text("Pulling from DVC is for admins only."));
            // These two returns skip Fail, so a pull that is already running doesn't have its
            // store state overwritten with an error.
            if (_store.IsPulling || _store.IsChoosing)
                return Result<bool>.Fail(Localizable.Text("A pull is running."));

            var missing = _itemReviewStore.MissingSources;
            var folder = missing?.ItemFolder;
            // The pull needs all four conditions. Any other folder state, or a missing pointer or
            // repository, is recorded as a failure through Fail.
            if (folder == null
                || folder.State != ItemFolderState.NotPulled
                || folder.DvcFile == null
                || folder.Repository == null)
                return Fail(Localizable.Text("There's no DVC pointer to pull for it."));

            var program = _store.Program;
            if (program == null)
                return Fail(Localizable.Text("DVC wasn't found on this machine."));

            // The item id is captured before the await so it can be compared with the missing
            // sources after the pull.
            var itemId = missing.ItemId;
            _store.BeginPulling(folder.DvcFile);
            _logger.Log($"[DVC] Pulling {folder.DvcFile} in {folder.Repository} for item {itemId}");

            // A token of its own for this pull, so Stop can cancel it.
            _cancellation = new CancellationTokenSource();
            // A local copy is kept because finally sets the field to null. The local still lets
            // the code check for cancellation afterwards.
            var cancellation = _cancellation;
            Result<bool> result;
            try
            {
                result = await _dvcClient.PullAsync(program, folder.Repository, new[] { folder.DvcFile },
                    _store.OutputLine, cancellation.Token);
            }
            catch (Exception e)
            {
                _logger.LogError($"[DVC] Pulling {folder.DvcFile} failed: {e}");
                result = Result<bool>.Fail($"The pull failed: {e.Message}");
            }
            finally
            {
                _cancellation = null;
                cancellation.Dispose();
            }

            // Cancellation is checked before the result, so a stopped pull reports "stopped"
            // whatever the client returned.
            if (cancellation.IsCancellationRequested)
            {
                _logger.Log($"[DVC] Stopped pulling {folder.DvcFile}.");
                _store.PullFailed(Localizable.Text("The pull was stopped."));
                return Result<bool>.Fail(Localizable.Text("The pull was stopped."));
            }

            if (!result.IsSuccess)
            {
                _logger.LogWarning($"[DVC] Couldn't pull {folder.DvcFile}: {result.Error}");
                _store.PullFailed(result.Error);
                return Result<bool>.Fail(result.Error);
            }

            _logger.Log($"[DVC] Pulled {folder.DvcFile}.");
            _store.PullDone();

            // Clone again only while the missing sources still belong to the pulled item.
            if (_itemReviewStore.MissingSources?.ItemId == itemId)
                await _cloneReviewItemUseCase.ExecuteAsync();

            return Result<bool>.Ok(true);
        }

        public void Stop()
        {
            _cancellation?.Cancel();
        }

        /// <summary>
        /// Records the error in the store and returns the same error, so the store and the caller
        /// see one message.
        /// </summary>
        Result<bool> Fail(string error)
        {
            _store.PullFailed(error);
            return Result<bool>.Fail(error);
        }
    }
}
