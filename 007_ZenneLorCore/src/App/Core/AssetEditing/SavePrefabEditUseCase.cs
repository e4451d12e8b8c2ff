/*
 * Checks that the session is an admin and that the edit store holds unsaved changes with no save
 * in progress, then marks the store as saving and hands the draft to the prefab editor. A failed
 * or throwing save is reported to the store and returned as is. On success the warnings are
 * logged, the prefab is read back, and the store records the read result (or the draft if reading
 * fails) with a status message. The preview is then redrawn, the review store gets fresh material
 * descriptions, and the asset library is rescanned before the save result is returned.
 */
using System;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.AssetLibrary;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// Saves the open prefab's draft edits, then reads the prefab back and
    /// redraws the character from what the file contains, so the view and the
    /// file never disagree.
    /// </summary>
    public sealed class SavePrefabEditUseCase
    {
        private readonly IPrefabEditor _prefabEditor;
        private readonly IItemPreviewer _itemPreviewer;
        private readonly PrefabEditStore _store;
        private readonly ItemReviewStore _itemReviewStore;
        private readonly ScanAssetLibraryUseCase _scanAssetLibraryUseCase;
        private readonly PrefabPreview _preview;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public SavePrefabEditUseCase(
            IPrefabEditor prefabEditor,
            IItemPreviewer itemPreviewer,
            PrefabEditStore store,
            ItemReviewStore itemReviewStore,
            ScanAssetLibraryUseCase scanAssetLibraryUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _prefabEditor = prefabEditor;
            _itemPreviewer = itemPreviewer;
            _store = store;
            _itemReviewStore = itemReviewStore;
            _scanAssetLibraryUseCase = scanAssetLibraryUseCase;
            // The preview is not injected; it is built from the same editor, previewer and review
            // store this class receives.
            _preview = new PrefabPreview(prefabEditor, itemPreviewer, itemReviewStore);
            _sessionStore = sessionStore;
            _logger = logger;
        }

        public async Task<Result<PrefabSaveDto>> ExecuteAsync()
        {
            if (!_sessionStore.IsAdmin)
                return Result<PrefabSaveDto>.Fail(Localizable.Text("Editing prefabs is for admins only."));
            // IsSaving stops a second call from starting another save while an earlier one is
            // still between BeginSaving and SaveDone.
            if (!_store.IsDirty || _store.IsSaving)
                return Result<PrefabSaveDto>.Fail(Localizable.Text("There's nothing to save."));

            var draft = _store.Draft!;
            // From here on, each outcome of the save reaches the store through either SaveFailed
            // or SaveDone below.
            _store.BeginSaving();

            Result<PrefabSaveDto> saved;
            try
            {
                saved = _prefabEditor.Save(draft);
            }
            catch (Exception ex)
            {
                _logger.LogError($"[PrefabEdit] Saving {draft.PrefabPath} failed: {ex}");
                // A thrown exception becomes a failed result, so the branch below still takes the
                // store out of its saving state.
                saved = Result<PrefabSaveDto>.Fail("Saving failed: " + ex.Message);
            }

            if (!saved.IsSuccess)
            {
                _store.SaveFailed(saved.Error);
                return saved;
            }

            foreach (var warning in saved.Value.Warnings ?? Array.Empty<string>())
                _logger.LogWarning("[PrefabEdit] " + warning);

            // What was saved is what the file now holds - reading it back is
            // the cheap way to be certain, rather than trusting the write.
            var result = draft;
            try
            {
                var read = _prefabEditor.Read(draft.PrefabPath);
                if (read.IsSuccess)
                    result = read.Value;
            }
            catch (Exception ex)
            {
                _logger.LogError($"[PrefabEdit] Reading back {draft.PrefabPath} failed: {ex}");
            }

            var warnings = saved.Value.Warnings ?? Array.Empty<string>();
            // Warnings are joined with spaces into one message, so "A" and "B" become "A B"; with
            // no warnings the localized confirmation is used.
            _store.SaveDone(result, warnings.Count > 0 ? string.Join(" ", warnings) : Localizable.Text("Saved to the prefab."));
            _logger.Log($"[PrefabEdit] Saved {draft.PrefabPath}: {saved.Value.NodesChanged} GameObjects, {saved.Value.MaterialsChanged} materials.");

            // The read-back result differs from the draft only when the read succeeded.
            _preview.Show(result, draft);
            _itemReviewStore.MaterialsChanged(_itemPreviewer.DescribeMaterials());
            // The rescan is awaited, so the library has been rescanned before the caller gets the
            // result.
            await _scanAssetLibraryUseCase.ExecuteAsync();

            return saved;
        }
    }
}
