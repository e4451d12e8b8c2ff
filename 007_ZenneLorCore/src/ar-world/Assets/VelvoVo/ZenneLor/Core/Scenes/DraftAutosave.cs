/*
 * Debounces draft saves. Any Changed event from the equipment or post-effects store marks the
 * scene dirty and restarts the timer, and Tick saves once two seconds pass with no further change.
 * Nothing is saved until Resume is called. FlushPending saves at once if changes are pending. The
 * caller must drive Tick with elapsed time.
 */
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.PostEffects;

namespace VelvoVo.ZenneLor.Core.Scenes
{
    public sealed class DraftAutosave
    {
        const float DebounceSeconds = 2f;

        readonly SaveDraftUseCase _saveDraft;

        bool _dirty;
        float _secondsSinceChange;
        /// <summary>
        /// Starts true. Changes raised before Resume set _dirty, but Resume clears it, so those
        /// changes are not saved.
        /// </summary>
        bool _suspended = true;

        public DraftAutosave(EquipmentStore equipment, PostEffectsStore postEffects, SaveDraftUseCase saveDraft)
        {
            _saveDraft = saveDraft;
            equipment.Changed += OnSceneChanged;
            postEffects.Changed += OnSceneChanged;
        }

        public void Resume()
        {
            if (!_suspended) return;
            _suspended = false;
            _dirty = false;
            _secondsSinceChange = 0f;
        }

        void OnSceneChanged()
        {
            _dirty = true;
            // Resetting the timer here is what debounces. For example, changes at 0s and 1.5s are
            // saved at about 3.5s, not at 2s.
            _secondsSinceChange = 0f;
        }

        public void Tick(float deltaSeconds)
        {
            if (_suspended || !_dirty) return;

            _secondsSinceChange += deltaSeconds;
            if (_secondsSinceChange < DebounceSeconds) return;

            Persist();
        }

        public void FlushPending()
        {
            if (_suspended || !_dirty) return;
            Persist();
        }

        void Persist()
        {
            // Cleared before the save runs, so a change raised during Execute marks the scene
            // dirty again and is saved later.
            _dirty = false;
            _secondsSinceChange = 0f;
            _saveDraft.Execute();
        }
    }
}
