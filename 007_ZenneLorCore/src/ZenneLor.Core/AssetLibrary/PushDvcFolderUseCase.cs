/*
 * Runs DVC's add and push for the compared folder inside the repository through IDvcClient, then
 * links the folder's items in the registry and refreshes the views. ExecuteAsync checks Refusal,
 * looks up the program, marks both stores busy and runs PushAsync; whatever the outcome, the
 * library is rescanned and the folder compared again. _pushPending remembers a folder whose add
 * ran but whose push hasn't finished, so Refusal still allows a retry once ToPush is zero. DVC's
 * output lines reach the folder store as they arrive.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    // The DVC tab's pushing: `dvc add assets/<folder>` inside the checkout when there is something to
    // add, then `dvc push` of the folder's tracking file. Committing the tracking file to git is left to
    // the user. After a successful push the folder's items are linked in the registry.
    public sealed class PushDvcFolderUseCase
    {
        private readonly IDvcClient _dvcClient;
        private readonly AssetLibraryStore _libraryStore;
        private readonly DvcFolderStore _store;
        private readonly DvcStore _dvcStore;
        private readonly LoadDvcUseCase _loadDvcUseCase;
        private readonly ScanAssetLibraryUseCase _scanUseCase;
        private readonly CompareDvcFolderUseCase _compareUseCase;
        private readonly RegistryFolders _registryFolders;
        private readonly LoadItemReviewUseCase _loadItemReviewUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;
        /// <summary>
        /// The folder whose push is under way or unfinished: set just before the push and cleared
        /// only after it succeeds, so it stays set after a failure or an exception.
        /// </summary>
        private string _pushPending;

        public PushDvcFolderUseCase(
            IDvcClient dvcClient,
            AssetLibraryStore libraryStore,
            DvcFolderStore store,
            DvcStore dvcStore,
            LoadDvcUseCase loadDvcUseCase,
            ScanAssetLibraryUseCase scanUseCase,
            CompareDvcFolderUseCase compareUseCase,
            RegistryFolders registryFolders,
            LoadItemReviewUseCase loadItemReviewUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _dvcClient = dvcClient;
            _libraryStore = libraryStore;
            _store = store;
            _dvcStore = dvcStore;
            _loadDvcUseCase = loadDvcUseCase;
            _scanUseCase = scanUseCase;
            _compareUseCase = compareUseCase;
            _registryFolders = registryFolders;
            _loadItemReviewUseCase = loadItemReviewUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        // True when a push of the compared folder was started but didn't finish: it may be retried even
        // though the comparison has nothing left to push.
        public bool IsPushPending => _store.Comparison != null
            && string.Equals(_pushPending, _store.Comparison.Folder, System.StringComparison.OrdinalIgnoreCase);

        public string Refusal()
        {
            DvcFolderComparison comparison = _store.Comparison;
            if (!_sessionStore.IsAdmin)
            {
                return Localizable.Text("DVC is for admins only.");
            }

            // Unlike the copy refusals, this also waits for a running pull.
            if (_libraryStore.IsBusy || _dvcStore.IsPulling)
            {
                return Localizable.Text("Something else is under way.");
            }

            if (comparison == null || _store.IsComparing)
            {
                return Localizable.Text("It's being compared.");
            }

            if (!DvcFolders.HasCheckout(_libraryStore))
            {
                return Localizable.Text("Pushing to DVC needs the garvolin-asset-management checkout.");
            }

            string incomplete = DvcFolders.IncompleteRefusal(comparison);
            if (incomplete != null)
            {
                return incomplete;
            }

            // With nothing to push and no unfinished push, there is nothing to run.
            if (comparison.ToPush == 0 && !IsPushPending)
            {
                return Localizable.Text("The checkout's copy is as DVC has it: Save to DVC copies working copy files there first.");
            }

            return null;
        }

        public async Task<Result<string>> ExecuteAsync()
        {
            string refusal = Refusal();
            if (refusal != null)
            {
                return Result<string>.Fail(refusal);
            }

            // This loads DVC's location into _dvcStore before Program is read; null there means it
            // wasn't found.
            _loadDvcUseCase.Execute();
            string program = _dvcStore.Program;
            if (program == null)
            {
                return Result<string>.Fail(Localizable.Text(
                    "DVC wasn't found on this machine: locate it first."));
            }

            DvcFolderComparison comparison = _store.Comparison;
            string folder = comparison.Folder;
            string repository = _libraryStore.Repository;
            // Paths are relative to the repository: for folder "Props" the target is
            // "assets/Props", and the pointer file is "assets/Props.dvc" unless the comparison
            // names its own pointer file.
            string target = AssetPaths.Join("assets", folder);
            string pointerFile = AssetPaths.Join("assets", comparison.Pointer?.PointerFile ?? folder + ".dvc");
            // Read before the push, this decides whether add runs and how the message reads.
            int count = comparison.ToPush;
            _libraryStore.Begin(AssetOperation.PushingToDvc);
            _store.BeginAction();
            Result<string> outcome;
            try
            {
                outcome = await PushAsync(program, repository, folder, target, pointerFile, count);
            }
            catch (System.Exception error)
            {
                _logger.LogError(string.Format("[DVC] Pushing {0} failed: {1}", folder, error));
                outcome = Result<string>.Fail("Pushing failed: " + error.Message);
            }

            // On failure the busy state ends, and after the rescan and compare the method returns
            // without linking anything.
            if (!outcome.IsSuccess)
            {
                _libraryStore.Failed(outcome.Error);
                _store.Failed(outcome.Error);
                await _scanUseCase.ExecuteAsync();
                await _compareUseCase.ExecuteAsync(folder);
                return outcome;
            }

            await _scanUseCase.ExecuteAsync();

            // Link the pushed folder's items in the registry; notes and problems go into the message.
            List<string> notes = new();
            List<string> problems = new();
            bool linked = false;
            try
            {
                // Fills notes and problems as it goes; its result decides whether item review is
                // loaded again.
                linked = await _registryFolders.LinkItemsAsync(folder, notes, problems);
            }
            catch (System.Exception error)
            {
                _logger.LogError(string.Format("[DVC] Linking {0}'s items in the registry failed: {1}",
                    folder, error));
                problems.Add("its items couldn't be linked to it in the registry (" + error.Message + ")");
            }

            string message = outcome.Value;
            foreach (string note in notes)
            {
                message += " " + note;
            }

            // The push worked, but a link that didn't take is reported as a failure.
            if (problems.Count > 0)
            {
                message += " But " + string.Join("; ", problems) + ".";
                _logger.LogWarning("[DVC] " + message);
                _libraryStore.Failed(message);
                _store.Failed(message);
            }
            else
            {
                _libraryStore.Finished(message);
                _store.Done(message);
            }

            // Item review reloads only when something was linked.
            if (linked)
            {
                await _loadItemReviewUseCase.ExecuteAsync();
            }

            await _compareUseCase.ExecuteAsync(folder);
            // Returns success even when linking had problems; the push itself worked, and the
            // stores already show the failure.
            return Result<string>.Ok(message);
        }

        private async Task<Result<string>> PushAsync(
            string program,
            string repository,
            string folder,
            string target,
            string pointerFile,
            int count)
        {
            // When there is nothing to push, as on a retry of an unfinished push, only the push
            // runs.
            if (count > 0)
            {
                Result<IReadOnlyList<string>> added = await RunAsync(program, repository,
                    new[] { "add", target });
                if (!added.IsSuccess)
                {
                    return Result<string>.Fail(added.Error);
                }
            }

            // Set between add and push, so a push that fails after a successful add can still be
            // retried.
            _pushPending = folder;

            Result<IReadOnlyList<string>> pushed = await RunAsync(program, repository,
                new[] { "push", pointerFile });
            if (!pushed.IsSuccess)
            {
                return Result<string>.Fail(Localizable.Text(
                    "Added to DVC here, but the push failed: ") + pushed.Error);
            }

            _pushPending = null;
            // Example: count 1 and folder "Props" give "Pushed Props to DVC (1 file new or
            // changed). Commit assets/Props.dvc in git to share it."
            string message = count > 0
                ? "Pushed " + folder + " to DVC (" + (count == 1 ? "1 file" : string.Format("{0} files", count))
                    + " new or changed). Commit " + pointerFile + " in git to share it."
                : "Pushed " + folder + " to DVC. Commit " + pointerFile + " in git to share it.";
            _logger.Log("[DVC] " + message);
            return Result<string>.Ok(message);
        }

        private async Task<Result<IReadOnlyList<string>>> RunAsync(
            string program, string repository, IReadOnlyList<string> arguments)
        {
            // The command is logged and echoed to the folder store; _store.Line then receives each
            // output line, and the run can't be cancelled.
            _logger.Log("[DVC] dvc " + string.Join(" ", arguments) + " in " + repository);
            _store.Line("dvc " + string.Join(" ", arguments));
            Result<IReadOnlyList<string>> result = await _dvcClient.RunAsync(
                program, repository, arguments, _store.Line, CancellationToken.None);
            if (!result.IsSuccess)
            {
                // arguments[0] is the subcommand, add or push, which names the step that failed.
                _logger.LogWarning("[DVC] dvc " + arguments[0] + " failed: " + result.Error);
            }

            return result;
        }
    }
}
