/*
 * Writes or removes a neck bend on the prefab of the item currently shown, for an admin. Refusal
 * gathers every precondition into one message, and Execute and Remove both check it first. Execute
 * plans the bend from the store's model, ticked parts and band, while Remove builds an empty bend
 * with a zero pivot and no parts; both pass the result to Run. Run marks NeckBendStore as
 * applying, has INeckBender write the bend, reads the model back and reports the outcome to the
 * store. On failure, Fail records the error and asks PreviewNeckBendUseCase to resume the preview.
 */
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;
using System;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// Carries out the neck bend: writes the chosen bone weights for the ticked
    /// parts, then reads the model back. Removing a bend writes an empty one.
    /// </summary>
    public sealed class ApplyNeckBendUseCase
    {
        private readonly INeckBender _neckBender;
        private readonly NeckBendStore _store;
        private readonly PreviewNeckBendUseCase _previewNeckBendUseCase;
        private readonly ItemReviewStore _itemReviewStore;
        private readonly PrefabEditStore _prefabEditStore;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public ApplyNeckBendUseCase(INeckBender neckBender,
            NeckBendStore store,
            PreviewNeckBendUseCase previewNeckBendUseCase,
            ItemReviewStore itemReviewStore,
            PrefabEditStore prefabEditStore,
            SessionStore sessionStore,
            ILogger logger)
        {
            _neckBender = neckBender;
            _store = store;
            _previewNeckBendUseCase = previewNeckBendUseCase;
            _itemReviewStore = itemReviewStore;
            _prefabEditStore = prefabEditStore;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>Why bending can't run right now, or null when it can.</summary>
        public string Refusal()
        {
            // The checks run in this order, and the first one that fails decides the message; a
            // non-admin gets the admin message even when no model is loaded.
            if (!_sessionStore.IsAdmin)
            {
                return Localizable.Text("Editing items is for admins only.");
            }

            if (_store.IsApplying)
            {
                return Localizable.Text("The item is being bent.");
            }

            if (!_store.IsPreviewing || _store.Model == null || _store.LoadedFor == null)
            {
                return Localizable.Text("Show a working folder prefab to bend it.");
            }

            // Compared by reference: the loaded model must belong to the very clone object the
            // review step still shows, not merely an equal one.
            if (!ReferenceEquals(_store.LoadedFor, _itemReviewStore.ShownClone))
            {
                return Localizable.Text("Another item was shown, so nothing was bent.");
            }

            if (_prefabEditStore.IsDirty)
            {
                // Applying saves the prefab, so it would take unsaved prefab
                // edits with it.
                return Localizable.Text("Save first: bending saves the prefab.");
            }

            return null;
        }

        public Result<NeckBendResultDto> Execute()
        {
            string refusal = Refusal();
            if (refusal != null)
            {
                return Result<NeckBendResultDto>.Fail(refusal);
            }

            NeckBendDto bend = NeckBend.Plan(_store.Model, _store.Included, _store.Band);
            // An empty parts list is refused here, before Run, so the store is never marked as
            // applying for a write of nothing.
            if (bend.Parts.Count == 0)
            {
                return Result<NeckBendResultDto>.Fail(Localizable.Text("Tick a part to bend."));
            }

            return Run(bend, remove: false);
        }

        public Result<NeckBendResultDto> Remove()
        {
            string refusal = Refusal();
            if (refusal != null)
            {
                return Result<NeckBendResultDto>.Fail(refusal);
            }

            // Remove needs the store to report the item as bent; the removal itself is an ordinary
            // Apply with an empty bend.
            if (!_store.IsBent)
            {
                return Result<NeckBendResultDto>.Fail(Localizable.Text("The item isn't bent."));
            }

            return Run(new NeckBendDto { Pivot = AxisVec3.Zero, Parts = System.Array.Empty<NeckWeightsDto>() }, remove: true);
        }

        private Result<NeckBendResultDto> Run(NeckBendDto bend, bool remove)
        {
            // The clone is read before BeginApplying; its prefab path is the file written and the
            // one named in both log lines and the catch.
            ItemCloneDto clone = _store.LoadedFor;
            _store.BeginApplying();

            try
            {
                Result<NeckBendResultDto> applied = _neckBender.Apply(clone.PrefabPath, bend);
                if (!applied.IsSuccess)
                {
                    return Fail(applied.Error);
                }

                // The model is read again to describe what is now in the file.
                Result<NeckModelDto> model = _neckBender.Read();
                // A failed read-back doesn't fail the bend, because the write already succeeded;
                // null is passed in place of the model.
                _store.Applied(applied.Value, remove, model.IsSuccess ? model.Value : null);

                // The removal log gives only the unbent count. The bend log adds the pivot to
                // three decimals and the written mesh paths, and treats a null path list as empty.
                _logger.Log(remove
                    ? string.Format("[NeckBend] Took the bones off {0}: {1} renderer(s) plain.",
                        clone.PrefabPath, applied.Value.Unbent)
                    : string.Format("[NeckBend] Bent {0}: {1} renderer(s) at ({2:0.###}, {3:0.###}, {4:0.###}), {5} plain again; {6}.",
                        clone.PrefabPath, applied.Value.Bent, bend.Pivot.X, bend.Pivot.Y, bend.Pivot.Z, applied.Value.Unbent,
                        string.Join(", ", applied.Value.MeshPaths ?? System.Array.Empty<string>())));

                return applied;
            }
            catch (Exception exception)
            {
                // Exceptions from the write, the read-back, the store update or the logging are
                // caught here, logged with the prefab path and returned through Fail.
                _logger.LogError(string.Format("[NeckBend] Bending {0} failed: {1}", clone.PrefabPath, exception));
                return Fail("Bending it failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Records the failure and resumes the preview.
        /// </summary>
        private Result<NeckBendResultDto> Fail(string error)
        {
            // The error is recorded in the store before the preview is resumed.
            _store.ApplyFailed(error);
            _previewNeckBendUseCase.Resume();
            return Result<NeckBendResultDto>.Fail(error);
        }
    }
}
