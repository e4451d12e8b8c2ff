using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// Shows Hide Hair's cutouts for the model being reviewed, and fits them to the choices made in the dialog.
    /// </summary>
    public sealed class PreviewBodyOccluderUseCase
    {
        private readonly IBodyOccluderEditor _editor;
        private readonly BodyOccluderStore _store;
        private readonly ItemReviewStore _itemReviewStore;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public PreviewBodyOccluderUseCase(IBodyOccluderEditor editor, BodyOccluderStore store,
            ItemReviewStore itemReviewStore, SessionStore sessionStore, ILogger logger)
        {
            _editor = editor;
            _store = store;
            _itemReviewStore = itemReviewStore;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>
        /// Reads what the shown copy's mesh offers to hide, fits a shape to it and starts showing it.
        /// </summary>
        public void Start()
        {
            if (!_sessionStore.IsAdmin || _store.IsApplying) return;

            // A previous preview left running is ended before the new one starts.
            if (_store.IsPreviewing) _editor.EndPreview();

            var clone = _itemReviewStore.ShownClone;
            if (clone == null)
            {
                _store.StartFailed(null, Localizable.Text("Show a working folder prefab to hide the hair around it."));
                return;
            }

            // A stand-in has no mesh to read.
            if (clone.ShowsStandIn)
            {
                _store.StartFailed(clone, Localizable.Text("Hiding hair needs the copy as a Unity prefab, in the Unity Editor."));
                return;
            }

            var read = _editor.Read();
            if (!read.IsSuccess)
            {
                _store.StartFailed(clone, read.Error);
                return;
            }

            var model = read.Value;
            if (model.OnBody)
            {
                // Nothing over the head for an occluder to hide anything of on the body.
                _store.StartFailed(clone, Localizable.Text("Hide Hair is for items worn on the head (hats, wigs): on the body it would hide nothing."));
                return;
            }

            var parts = model.Parts.Where(part => part.Refusal == null).ToList();
            if (parts.Count == 0)
            {
                _store.StartFailed(clone, model.Parts.Count > 0 ? model.Parts[0].Refusal : Localizable.Text("The copy has no mesh to find its bottom edge from."));
                return;
            }

            // What was last kept off stays off; if that would leave nothing, every part is included again.
            var excluded = model.Saved?.Excluded ?? System.Array.Empty<string>();
            var included = parts.Select(part => part.Id).Where(id => !excluded.Contains(id)).ToList();
            if (included.Count == 0) included = parts.Select(part => part.Id).ToList();

            // The shape last chosen for this prefab comes first, then the one saved with the model, then a guess.
            var shape = _store.ShapeFor(clone.PrefabPath) ?? model.Saved?.Shape ?? HairOccluderShape.Guess();

            _store.Started(clone, model, included, HairOccluderShape.With(shape));
            Show(true);
        }

        /// <summary>Stops showing the cutouts.</summary>
        public void Stop()
        {
            _editor.EndPreview();

            if (_store.IsPreviewing || _store.Error != null) _store.Stopped();
        }

        /// <param name="shape">The newly chosen shape.</param>
        public void SetShape(OccluderShapeDto shape)
        {
            if (!CanChange() || shape == null) return;

            _store.ShapeChosen(HairOccluderShape.With(shape));
            Show(true);
        }

        public void SetIncluded(string partId, bool included)
        {
            if (!CanChange() || partId == null || _store.Included.Contains(partId) == included) return;

            var selection = new List<string>(_store.Included);
            if (included) selection.Add(partId);
            else selection.Remove(partId);

            _store.IncludedChosen(selection);
            Show(true);
        }

        public void SetShowRegion(bool show)
        {
            if (!CanChange() || show == _store.ShowRegion) return;

            _store.RegionShown(show);
            Show(true);
        }

        /// <summary>The mesh the current choices make.</summary>
        public static OccluderMeshDto Plan(BodyOccluderStore store)
        {
            var parts = store.Model?.Parts ?? System.Array.Empty<OccluderPartDto>();
            return HairOccluderShape.Build(parts.Where(part => part.Refusal == null && store.Included.Contains(part.Id)), store.Shape);
        }

        /// <summary>Shows the cutouts again if a preview was running, without clearing an error.</summary>
        internal void Resume()
        {
            if (_store.IsPreviewing && _store.Model != null) Show(false);
        }

        private bool CanChange()
        {
            return _sessionStore.IsAdmin && _store.IsPreviewing && !_store.IsApplying && _store.Model != null;
        }

        private void Show(bool clearError)
        {
            try
            {
                var mesh = Plan(_store);
                _store.Built(mesh);

                var result = _editor.ShowPreview(mesh, _store.ShowRegion);
                if (!result.IsSuccess) _store.PreviewFailed(result.Error);
                else if (clearError) _store.PreviewShown();
            }
            catch (System.Exception ex)
            {
                _logger.LogError($"[HairOccluder] Showing the cutouts failed: {ex}");
                _store.PreviewFailed("The cutouts couldn't be shown: " + ex.Message);
            }
        }
    }
}
