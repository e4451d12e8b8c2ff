using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.Scenes;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.Core.Outfits;
using System.Threading.Tasks;

namespace VelvoVo.ZenneLor.Core.Scenes;

/// <summary>
/// Explicit save action, the same shape for any aspect — overwrites
/// <c>existingId</c> when given, otherwise creates a new scene. Gated on
/// <see cref="SceneSnapshotBuilder.IsEmpty"/> (nothing equipped anywhere, no
/// post effect on) unless <c>allowEmpty</c> is <see langword="true"/>.
/// </summary>
public sealed class SaveSceneUseCase
{
    private readonly IOutfitRepository _outfits;
    private readonly SceneSnapshotBuilder _snapshots;
    private readonly DraftStore _draftStore;
    private readonly IScenePreferences _preferences;
    private readonly ILogger _logger;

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

    /// <param name="linkDraft">
    /// Whether to also rebind and persist this as the live draft. Forced to
    /// <see langword="true"/> when <paramref name="existingId"/> is exactly the
    /// scene <see cref="DraftStore"/> is already tracking.
    /// </param>
    public async Task<Result<string>> ExecuteAsync(
        string name,
        byte[] thumbnailPng,
        string existingId = null,
        SlotAspect aspect = SlotAspect.All,
        bool linkDraft = true,
        bool allowEmpty = false)
    {
        if (string.IsNullOrEmpty(name))
        {
            return Result<string>.Fail(Localizable.Text("Scene name is required"));
        }

        // Post-FX alone counts as content; callers that pass allowEmpty skip
        // this gate entirely.
        if (!allowEmpty && _snapshots.IsEmpty())
        {
            return Result<string>.Fail(Localizable.Text("Nothing to save — the scene is empty."));
        }

        var updating = !string.IsNullOrEmpty(existingId);
        if (updating && existingId == _draftStore.SceneId)
        {
            // Overwriting the scene the live draft is already bound to keeps
            // the draft bound to it.
            linkDraft = true;
        }

        _logger.Log($"[SaveScene] {(updating ? "Updating" : "Saving")} '{name}' as {aspect} ...");

        var snapshot = _snapshots.Build(name, existingId, aspect);

        string sceneId;
        if (updating)
        {
            // Update the existing outfit (PUT).
            var updated = await _outfits.UpdateOutfitsAsync(existingId, snapshot);
            if (!updated.IsSuccess)
            {
                return Result<string>.Fail($"Outfit PUT failed: {updated.Error}");
            }

            sceneId = existingId;
        }
        else
        {
            // Create a new outfit (POST).
            var posted = await _outfits.SaveOutfitsAsync(snapshot);
            if (!posted.IsSuccess)
            {
                return Result<string>.Fail($"Outfit POST failed: {posted.Error}");
            }

            sceneId = posted.Value;
        }

        if (thumbnailPng != null && thumbnailPng.Length > 0)
        {
            var uploaded = await _outfits.UploadThumbnailAsync(sceneId, thumbnailPng);
            if (!uploaded.IsSuccess)
            {
                _logger.LogWarning($"[SaveScene] Thumbnail upload failed: {uploaded.Error}");
                // Non-blocking: the scene itself is already saved.
            }
        }

        if (linkDraft)
        {
            _draftStore.SetScene(sceneId, name);
            _draftStore.ClearDirty();
            _preferences.SaveDraft(_snapshots.Build(name, sceneId, SlotAspect.All));
        }

        _logger.Log($"[SaveScene] '{name}' saved ({sceneId}).");
        return Result<string>.Ok(sceneId);
    }
}
