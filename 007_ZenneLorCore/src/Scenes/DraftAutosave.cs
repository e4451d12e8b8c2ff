using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.PostEffects;

namespace VelvoVo.ZenneLor.Core.Scenes;

/// <summary>
/// Silent draft autosave: watches equipment and post-FX changes, and writes
/// the draft to disk after a short debounce through
/// <see cref="SaveDraftUseCase"/>. Starts suspended and stays so until
/// <see cref="Resume"/> is called, so nothing is written while the live
/// Builder isn't running yet.
/// </summary>
public sealed class DraftAutosave
{
    private const float DebounceSeconds = 2f;

    private readonly SaveDraftUseCase _saveDraft;

    private bool _dirty;
    private float _secondsSinceChange;
    private bool _suspended = true;

    public DraftAutosave(
        EquipmentStore equipment,
        PostEffectsStore postEffects,
        SaveDraftUseCase saveDraft)
    {
        _saveDraft = saveDraft;
        equipment.Changed += OnSceneChanged;
        postEffects.Changed += OnSceneChanged;
    }

    /// <summary>
    /// Called once the live Builder takes over: from here on, changes are
    /// persisted. Anything changed before this point is discarded.
    /// </summary>
    public void Resume()
    {
        if (!_suspended)
        {
            return;
        }

        _suspended = false;
        _dirty = false;
        _secondsSinceChange = 0f;
    }

    private void OnSceneChanged()
    {
        _dirty = true;
        _secondsSinceChange = 0f;
    }

    /// <summary>
    /// Per-frame: once the scene has been quiet for the debounce window, save.
    /// </summary>
    public void Tick(float deltaSeconds)
    {
        if (_suspended || !_dirty)
        {
            return;
        }

        _secondsSinceChange += deltaSeconds;
        if (_secondsSinceChange < DebounceSeconds)
        {
            return;
        }

        Persist();
    }

    /// <summary>
    /// Immediate flush for app-pause paths, where the OS may kill the process
    /// before the debounce elapses.
    /// </summary>
    public void FlushPending()
    {
        if (_suspended || !_dirty)
        {
            return;
        }

        Persist();
    }

    private void Persist()
    {
        _dirty = false;
        _secondsSinceChange = 0f;
        _saveDraft.Execute();
    }
}
