/*
 * Saves the live scene to the outfit repository and, by default, makes it the current draft. After
 * checking the name and refusing an empty scene, it builds a snapshot and either updates the
 * existing record or creates a new one and takes the id the repository returns. A non-empty
 * thumbnail is then uploaded, and a failed upload is only logged. On success the result carries
 * the scene id.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.Scenes;

namespace VelvoVo.ZenneLor.Core.Scenes
{
    public sealed class SaveSceneUseCase
    {
        readonly IOutfitRepository _outfits;
        readonly SceneSnapshotBuilder _snapshots;
        readonly DraftStore _draftStore;
        readonly IScenePreferences _preferences;
        readonly ILogger _logger;

        public SaveSceneUseCase(
            IOutfitRepository outfits,
            SceneSnapshotBuilder snapshots,
            DraftStore draftStore,
            IScenePreferences preferences,
            ILogger logger)
        {
            _outfits = outfits;
            _snapshots = snapshots;
            _draftStore = draftStore;
            _preferences = preferences;
            _logger = logger;
        }

        public async Task<Result<string>> ExecuteAsync(
            string name, byte[] thumbnailPng, string existingId = null,
            VelvoVo.ZenneLor.Contracts.Slots.SlotAspect aspect = VelvoVo.ZenneLor.Contracts.Slots.SlotAspect.Avatar,
            bool linkDraft = true)
        {
            if (string.IsNullOrEmpty(name))
            {
                return Result<string>.Fail("Scene name is required");
            }

            // IsEmpty checks only Scene-aspect slots and post-fx, whatever aspect is passed in.
            if (_snapshots.IsEmpty())
            {
                return Result<string>.Fail("Nothing to save — the scene is empty.");
            }

            // An empty existingId counts as no id, so the call creates a new record instead of
            // updating.
            var updating = !string.IsNullOrEmpty(existingId);
            _logger.Log($"[SaveScene] {(updating ? "Updating" : "Saving")} '{name}' as {aspect} ...");

            // For a new record existingId is null or empty, so the snapshot carries no id; the id
            // comes back from SaveOutfitsAsync.
            var snapshot = _snapshots.Build(name, existingId, aspect);

            string sceneId;
            if (updating)
            {
                var putResult = await _outfits.UpdateOutfitsAsync(existingId, snapshot);
                if (!putResult.IsSuccess)
                {
                    return Result<string>.Fail($"Outfit PUT failed: {putResult.Error}");
                }

                sceneId = existingId;
            }
            else
            {
                var postResult = await _outfits.SaveOutfitsAsync(snapshot);
                if (!postResult.IsSuccess)
                {
                    return Result<string>.Fail($"Outfit POST failed: {postResult.Error}");
                }

                sceneId = postResult.Value;
            }

            // Runs after the record exists so that sceneId is known. It is skipped when the bytes
            // are null or empty.
            if (thumbnailPng != null && thumbnailPng.Length > 0)
            {
                var thumbResult = await _outfits.UploadThumbnailAsync(sceneId, thumbnailPng);
                if (!thumbResult.IsSuccess)
                {
                    // Thumbnail is cosmetic; the group itself is already saved. Warn, don't fail.
                    _logger.LogWarning($"[SaveScene] Thumbnail upload failed: {thumbResult.Error}");
                }
            }

            // Links the draft to the saved scene and clears its dirty flag. The draft is then
            // rebuilt with the Avatar aspect and the saved id, matching what SaveDraftUseCase
            // writes, whatever aspect was saved.
            if (linkDraft)
            {
                _draftStore.SetScene(sceneId, name);
                _draftStore.ClearDirty();
                _preferences.SaveDraft(_snapshots.Build(name, sceneId, VelvoVo.ZenneLor.Contracts.Slots.SlotAspect.Avatar));
            }

            _logger.Log($"[SaveScene] '{name}' saved ({sceneId}).");
            return Result<string>.Ok(sceneId);
        }
    }
}
