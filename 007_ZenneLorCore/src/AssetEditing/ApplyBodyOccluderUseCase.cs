/*
 * Checks the session and the occluder store, then has the editor either write an occluder volume
 * and record onto the prefab of the loaded item or take the occluder off, and records the result
 * in the store. Execute builds the volume through PreviewBodyOccluderUseCase.Plan and a record of
 * the shape and the unticked parts, while Remove passes nulls. Both go through Refusal first and
 * then Run. Run marks the store as applying, and every failure goes through Fail, which tells the
 * store and resumes the preview.
 */
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// saves or removes the shown prefab's hair occluder through the editor and records the
    /// result in the store
    /// </summary>
    public sealed class ApplyBodyOccluderUseCase
    {
        private readonly IBodyOccluderEditor _editor;
        private readonly BodyOccluderStore _store;
        private readonly PreviewBodyOccluderUseCase _previewBodyOccluderUseCase;
        private readonly ItemReviewStore _itemReviewStore;
        private readonly PrefabEditStore _prefabEditStore;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public ApplyBodyOccluderUseCase(
            IBodyOccluderEditor editor,
            BodyOccluderStore store,
            PreviewBodyOccluderUseCase previewBodyOccluderUseCase,
            ItemReviewStore itemReviewStore,
            PrefabEditStore prefabEditStore,
            SessionStore sessionStore,
            ILogger logger)
        {
            _editor = editor;
            _store = store;
            _previewBodyOccluderUseCase = previewBodyOccluderUseCase;
            _itemReviewStore = itemReviewStore;
            _prefabEditStore = prefabEditStore;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>
        /// Returns null when a save may go ahead, otherwise the first reason in this order: not
        /// admin, a save in progress, no preview loaded, a model loaded for another item, or
        /// unsaved prefab edits. ReferenceEquals compares identity, so a different clone object is
        /// refused even if it shows the same prefab.
        /// </summary>
        public string Refusal()
        {
            if (!_sessionStore.IsAdmin)
                return Localizable.Text("Editing items is for admins only.");

            if (_store.IsApplying)
                return Localizable.Text("The cutouts are being saved.");

            if (!_store.IsPreviewing || _store.Model == null || _store.LoadedFor == null)
                return Localizable.Text("Show a working folder prefab to hide the hair around it.");

            // the model was loaded for another item: do not save it onto this one
            if (!ReferenceEquals(_store.LoadedFor, _itemReviewStore.ShownClone))
                return Localizable.Text("Another item was shown, so nothing was saved.");

            // the occluder is saved with the prefab, so its unsaved edits would go with it
            if (_prefabEditStore.IsDirty)
                return Localizable.Text("Save first: the cutouts are saved with the prefab.");

            return null;
        }

        public Result<OccluderResultDto> Execute()
        {
            var refusal = Refusal();
            if (refusal != null)
                return Result<OccluderResultDto>.Fail(refusal);

            var volume = PreviewBodyOccluderUseCase.Plan(_store);
            // A null plan is refused before any record is built.
            if (volume == null)
                return Result<OccluderResultDto>.Fail(Localizable.Text("Nothing to find the item's bottom edge from: tick a part."));

            // the parts that could be ticked but aren't are recorded with the shape
            var excluded = (_store.Model.Parts ?? System.Array.Empty<OccluderPartDto>())
                .Where(part => part.Refusal == null && !_store.Included.Contains(part.Id))
                .Select(part => part.Id)
                .ToList();

            // Excluded takes only parts without a refusal that are not ticked. For example, part A
            // ticked, part B unticked and part C with a refusal give Excluded [B]. Null Parts give
            // an empty list.
            var record = new OccluderRecordDto { Shape = _store.Shape, Excluded = excluded };
            return Run(volume, record);
        }

        public Result<OccluderResultDto> Remove()
        {
            var refusal = Refusal();
            if (refusal != null)
                return Result<OccluderResultDto>.Fail(refusal);

            // an old occluder can be taken off too
            if (!_store.HasOccluder && !_store.HasOldOccluder)
                return Result<OccluderResultDto>.Fail(Localizable.Text("The item doesn't hide hair."));

            // A null volume and a null record are what Run reads as a removal.
            return Run(null, null);
        }

        private Result<OccluderResultDto> Run(OccluderMeshDto volume, OccluderRecordDto record)
        {
            var item = _store.LoadedFor;
            // Removal is decided by the volume alone, so Execute must always pass a non-null
            // volume with its record.
            var removing = volume == null;

            // The store is marked as applying before the editor runs. Success then calls Applied,
            // and every failure or exception calls ApplyFailed through Fail.
            _store.BeginApplying();
            try
            {
                var applied = _editor.Apply(item.PrefabPath, volume, record);
                if (!applied.IsSuccess)
                    return Fail(applied.Error);

                // read back from disk, so the store holds what was saved
                var read = _editor.Read();
                // A failed read is passed on as null rather than failing the whole call, because
                // the write itself already succeeded.
                _store.Applied(applied.Value, removing, read.IsSuccess ? read.Value : null);

                // The record is dereferenced only on the saving branch, where Execute always
                // passes one, so a removal never touches the null record.
                _logger.Log(removing
                    ? $"[HairOccluder] Took the occluder off {item.PrefabPath}."
                    : $"[HairOccluder] {item.PrefabPath} hides the hair around it: edge {record.Shape.Edge:0.###}, radius {record.Shape.Radius:0.###}, tilt {record.Shape.Tilt:0.#}°, head {record.Shape.Head:0.###}, height {record.Shape.Height:0.###}, lift {record.Shape.Lift:0.##} cm;{applied.Value.MeshPath}.");

                return applied;
            }
            catch (System.Exception exception)
            {
                _logger.LogError($"[HairOccluder] Saving the occluder of {item.PrefabPath} failed: {exception}");
                // The exception message goes to the store and the caller as it is, not through
                // Localizable.
                return Fail("Saving it failed: " + exception.Message);
            }
        }

        private Result<OccluderResultDto> Fail(string error)
        {
            _store.ApplyFailed(error);
            // Resuming the preview after a failure keeps the prefab showing its unsaved occluder
            // shape.
            _previewBodyOccluderUseCase.Resume();
            return Result<OccluderResultDto>.Fail(error);
        }
    }
}
