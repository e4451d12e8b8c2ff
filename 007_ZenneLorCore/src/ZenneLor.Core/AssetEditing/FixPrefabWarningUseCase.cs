using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Core.AssetLibrary;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>The story around the Fix buttons' changes to the shown prefab — check, run the change, show the
    /// prefab again, read what's missing again and rescan: the changes for mesh, clean root, turning on, and
    /// writing the embedded assets out as new files. The store's one-line notes carry the outcomes. One bracket
    /// at a time: refused while a Save, a tool, a tint or another warning change is under way — and while the
    /// panel has unsaved edits (a change rewrites the prefab file on disk, which the memory copy would
    /// overwrite when the edits are saved).</summary>
    public sealed class FixPrefabWarningUseCase
    {
        private readonly IPrefabChecker _checker;
        private readonly PrefabChanges _changes;

        public FixPrefabWarningUseCase(
            IPrefabChecker checker,
            PrefabWarningsStore store,
            PrefabEditStore prefabEditStore,
            ItemReviewStore itemReviewStore,
            SelectAssetUseCase selectAssetUseCase,
            LoadPrefabEditUseCase loadPrefabEditUseCase,
            CheckPrefabUseCase checkUseCase,
            ScanAssetLibraryUseCase scanAssetLibraryUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _checker = checker;
            _changes = new PrefabChanges(checker, store, prefabEditStore, itemReviewStore, selectAssetUseCase,
                loadPrefabEditUseCase, checkUseCase, scanAssetLibraryUseCase, sessionStore, logger);
        }

        /// <summary>The one-line up-front refusal for a change (and why the panel disables the Fix buttons), or
        /// null when a change could run now.</summary>
        public string Refusal() => _changes.Refusal();
        public bool CanFix => Refusal() == null;

        /// <summary>The mesh picker's choices and default, or a one-line failure note — the use case holds the
        /// refusal, as for the rest.</summary>
        public Result<IReadOnlyList<MeshChoiceDto>> ListMeshes() => _changes.ListMeshes();

        public Task<Result<string>> SetMeshAsync(string nodePath, string meshId) => _changes.RunAsync(
            PrefabChange.GiveMissingMesh,
            prefab => _checker.SetMesh(prefab, nodePath, meshId),
            _ => nodePath); // back on the node that was missing it
        public Task<Result<string>> AddCleanRootAsync() => _changes.RunAsync(
            PrefabChange.AddCleanRoot,
            prefab => _checker.AddCleanRoot(prefab),
            chosen => string.IsNullOrEmpty(chosen) ? "0" : "0/" + chosen); // the node that took the renderers' place
        /// <summary>Extracting the shown prefab's embedded materials, meshes and textures into real asset files.
        /// Both options are asked up front: the backend has to know before it touches anything whether to keep
        /// the blend shapes and the animations.</summary>
        public Task<Result<string>> ExtractModelAssetsAsync(bool keepBlendShapes, bool keepAnimations) => _changes.RunAsync(
            PrefabChange.ExtractModelAssets,
            prefab => _checker.ExtractModelAssets(prefab, keepBlendShapes, keepAnimations),
            chosen => chosen); // the picked node stays as it was
        public Task<Result<string>> TurnOnAllAsync() => _changes.RunAsync(
            PrefabChange.TurnOnAll,
            prefab => _checker.TurnOnAll(prefab),
            chosen => chosen); // the panel's path is unchanged — nothing moves on disk
    }

    /// <summary>The change machinery itself: <see cref="RunAsync"/> runs one prefab change; the Fix buttons
    /// name their own.</summary>
    internal sealed class PrefabChanges
    {
        private readonly IPrefabChecker _checker;
        private readonly PrefabWarningsStore _store;
        private readonly PrefabEditStore _prefabEditStore;
        private readonly ItemReviewStore _itemReviewStore;
        private readonly SelectAssetUseCase _selectAssetUseCase;
        private readonly LoadPrefabEditUseCase _loadPrefabEditUseCase;
        private readonly CheckPrefabUseCase _checkUseCase;
        private readonly ScanAssetLibraryUseCase _scanAssetLibraryUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public PrefabChanges(
            IPrefabChecker checker,
            PrefabWarningsStore store,
            PrefabEditStore prefabEditStore,
            ItemReviewStore itemReviewStore,
            SelectAssetUseCase selectAssetUseCase,
            LoadPrefabEditUseCase loadPrefabEditUseCase,
            CheckPrefabUseCase checkUseCase,
            ScanAssetLibraryUseCase scanAssetLibraryUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _checker = checker;
            _store = store;
            _prefabEditStore = prefabEditStore;
            _itemReviewStore = itemReviewStore;
            _selectAssetUseCase = selectAssetUseCase;
            _loadPrefabEditUseCase = loadPrefabEditUseCase;
            _checkUseCase = checkUseCase;
            _scanAssetLibraryUseCase = scanAssetLibraryUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        public string Refusal()
        {
            if (!_sessionStore.IsAdmin) return Localization.Localizable.Text("Editing prefabs is for admins only.");
            if (_prefabEditStore.Saved == null) return Localization.Localizable.Text("Show a prefab from the working folder first.");
            if (_store.IsChanging) return Localization.Localizable.Text("A change is under way.");
            // Each menu's own tool has its button's spinner up, and nothing else may run on the shown prefab
            // until it says. (The shown prefab's own tinting is covered by the tinting being one of them.)
            if (_prefabEditStore.RunningTool != null || _prefabEditStore.IsTinting) return Localization.Localizable.Text("Another tool is running.");
            // A save in hand is pending work on the same file — a fix would interleave with its rewrite, so it
            // waits instead.
            if (_prefabEditStore.IsSaving) return Localization.Localizable.Text("The prefab is being saved.");
            // Shown-and-edited: the user's edits live only in the memory copy, and changes rewrite the prefab
            // file on disk beneath it — a save afterwards would overwrite that. Save first.
            if (_prefabEditStore.IsDirty) return Localization.Localizable.Text("Save first: this changes the prefab as saved.");
            return null;
        }

        /// <summary>The mesh picker's choices for the shown prefab, or the refusal.</summary>
        public Result<IReadOnlyList<MeshChoiceDto>> ListMeshes()
        {
            var refusal = Refusal();
            return refusal == null ? _checker.ListMeshes(_prefabEditStore.PrefabPath) : Result<IReadOnlyList<MeshChoiceDto>>.Fail(refusal);
        }

        /// <summary>The prefab's change end to end: the change as its fix, showing the prefab again, then the
        /// read of what's missing again and the rescan of the library. Returns the store's finished note on
        /// success; on refusal or a failed change its note carries why.</summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "the message is the whole report")]
        public async Task<Result<string>> RunAsync(
            PrefabChange change,
            Func<string, Result<PrefabFixDto>> fix,
            Func<string, string> chosenAfter)
        {
            var refusal = Refusal();
            if (refusal != null) return Result<string>.Fail(refusal);
            var prefab = _prefabEditStore.PrefabPath;
            var chosenBefore = _prefabEditStore.SelectedNodePath;
            _store.Began(change);
            Result<PrefabFixDto> result;
            try
            {
                result = fix(prefab);
            }
            catch (Exception e)
            {
                _logger.LogError($"[Warnings] {change} on {prefab} failed: {e}");
                result = Result<PrefabFixDto>.Fail("It stopped: " + e.Message);
            }
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"[Warnings] Couldn't make the change {change} to {prefab}: {result.Error}");
                _store.Finished(result.Error, failed: true);
                _checkUseCase.Recheck(); // the reading on disk is unchanged — what's missing is what it was
                return Result<string>.Fail(result.Error); // the store carries the words; the tool returns the story
            }
            // The one-line outcomes: every change's done lines first, then what it could not.
            var done = (result.Value.Done ?? Array.Empty<string>()).Select(line => "✓ " + line)
                .Concat((result.Value.Warnings ?? Array.Empty<string>()).Select(line => "⚠ " + line))
                .ToList();
            var note = done.Count > 0 ? string.Join("\n", done) : Localization.Localizable.Text("Done.");
            // The working copy's own fix history, written before the prefab is shown again.
            _logger.Log($"[Warnings] {change} on {prefab}: {note.Replace("\n", " | ")}");
            // The prefab is on disk as the fix left it (no save): fold the showing back to it first, so the
            // change the admin sees is the file, not a copy of what it was.
            try
            {
                var shownBefore = _itemReviewStore.ShownClone;
                var shown = await _selectAssetUseCase.ShowWorkingCopyAgainAsync();
                if (!shown.IsSuccess) _logger.LogWarning($"[Warnings] Couldn't show {prefab} again: {shown.Error}");
                // A show of another asset while the fix ran wins: that one's own load arrives (or arrived),
                // and clobbering it with this load would strand the showing on this prefab.
                if (ReferenceEquals(shownBefore, _itemReviewStore.ShownClone))
                    _loadPrefabEditUseCase.Reload();
            }
            catch (Exception e)
            {
                _logger.LogError($"[Warnings] Showing {prefab} again failed: {e}");
            }
            // After the change, not before — the fix may move the node that was picked.
            string after = chosenAfter(chosenBefore);
            // Pick the node back only in the prefab it was picked in — the user is free while the show awaits.
            if (after != null && _prefabEditStore.PrefabPath == prefab
                && (_prefabEditStore.Draft?.Nodes?.Any(node => node.Path == after) ?? false))
                _prefabEditStore.NodeSelected(after);
            _store.Finished(note, failed: false);
            _checkUseCase.Recheck(); // the snapshot's report of what's missing — what the bracket's end just lifted
            // What just changed on disk is what this catalog was read from; rescan — the new file swatches and
            // per-node groups want to show without the admin pressing Scan themselves.
            await _scanAssetLibraryUseCase.ExecuteAsync();
            return Result<string>.Ok(note);
        }
    }
}
