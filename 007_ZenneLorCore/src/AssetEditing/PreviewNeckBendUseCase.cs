/*
 * Drives a live neck-bend preview of the shown working copy, with every choice kept in
 * NeckBendStore. Start checks the session and the shown clone, reads a model through the bender,
 * picks the included parts and a band, and records them with Started before the first Show. The
 * setters only act once Start has succeeded, because CanChange needs an active preview and a
 * model. Each setter updates one choice in the store and shows the preview again. SetTrial is the
 * exception: it only turns the preview that is already shown.
 */
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    public sealed class PreviewNeckBendUseCase
    {
        readonly INeckBender _neckBender;
        readonly NeckBendStore _store;
        readonly ItemReviewStore _itemReviewStore;
        readonly SessionStore _sessionStore;
        readonly ILogger _logger;

        public PreviewNeckBendUseCase(INeckBender neckBender, NeckBendStore store,
            ItemReviewStore itemReviewStore, SessionStore sessionStore, ILogger logger)
        {
            _neckBender = neckBender;
            _store = store;
            _itemReviewStore = itemReviewStore;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        public void Start()
        {
            // Non-admins and a running apply leave the store untouched. A preview that is already
            // running is ended before the copy is read again.
            if (!_sessionStore.IsAdmin || _store.IsApplying) return;
            if (_store.IsPreviewing) _neckBender.EndPreview();

            var clone = _itemReviewStore.ShownClone;
            if (clone == null)
            {
                _store.StartFailed(null, Localizable.Text("Show a working folder prefab to bend it."));
                return;
            }
            if (clone.ShowsStandIn)
            {
                _store.StartFailed(clone, Localizable.Text("Bending needs the copy as a Unity prefab, in the Unity Editor."));
                return;
            }

            var read = _neckBender.Read();
            if (!read.IsSuccess)
            {
                _store.StartFailed(clone, read.Error);
                return;
            }

            var model = read.Value;
            // A part with a Refusal can't be bent, so only the remaining parts count from here on.
            var bendable = model.Parts.Where(part => part.Refusal == null).ToList();
            if (bendable.Count == 0)
            {
                // When every part is refused, the first part's refusal becomes the error. For
                // example, with parts A and B both refused, A's refusal is shown. A model with no
                // parts gets the generic message instead.
                _store.StartFailed(clone, model.Parts.Count > 0
                    ? model.Parts[0].Refusal
                    : Localizable.Text("The copy has no mesh to bend."));
                return;
            }

            // Tick the meshes the copy had kept bent; without a pivot or any of those, start with them all.
            var kept = bendable.Where(part => part.IsBent).ToList();
            // Example: bendable A (bent) and B (not bent) with a pivot gives included [A]. Without
            // a pivot, or with neither part bent, the result is [A, B].
            var included = (model.Pivot != null && kept.Count > 0 ? kept : bendable)
                .Select(part => part.Id).ToList();

            // A band chosen before for this prefab wins; otherwise take it from the pivot, or guess one.
            var positions = bendable.Where(part => included.Contains(part.Id))
                .Select(part => part.Positions).ToList();
            // The positions come only from the included parts, so a guessed or pivot-based band
            // fits the meshes that will actually bend.
            var band = _store.BandFor(clone.PrefabPath)
                    ?? (model.Pivot == null ? NeckBend.Guess(positions) : NeckBend.FromPivot(positions, model.Pivot.Value));

            // Started has to come before Show, because Show reads Model, Included and Band back
            // from the store.
            _store.Started(clone, model, included, band);
            Show(true);
        }

        public void Stop()
        {
            _neckBender.EndPreview();
            // EndPreview always runs. The store is reset only when it has a preview or an error to
            // clear.
            if (_store.IsPreviewing || _store.Error != null) _store.Stopped();
        }

        public void SetBand(NeckBand band)
        {
            if (!CanChange() || band == null) return;
            _store.BandChosen(band);
            Show(true);
        }

        public void SetIncluded(string partId, bool included)
        {
            // An unchanged choice returns early. For example, asking to include a part that is
            // already included does nothing and skips the reshow.
            if (!CanChange() || partId == null || _store.Included.Contains(partId) == included) return;

            // The list is copied so that the store's list is replaced rather than changed in
            // place.
            var now = new List<string>(_store.Included);
            if (included) now.Add(partId); else now.Remove(partId);
            _store.IncludedChosen(now);
            Show(true);
        }

        public void SetShowWeights(bool show)
        {
            if (!CanChange() || show == _store.ShowWeights) return;
            _store.WeightsShown(show);
            Show(true);
        }

        // Only turns the shown preview; no new plan is made.
        public void SetTrial(AxisVec3 trial)
        {
            if (!CanChange()) return;
            _store.TrialChosen(trial);
            _neckBender.TurnPreview(trial);
        }

        internal void Resume()
        {
            // Passing false means a successful show doesn't call PreviewShown, so an error already
            // stored stays in place.
            if (_store.IsPreviewing && _store.Model != null) Show(false);
        }

        bool CanChange()
        {
            // All four conditions must hold. Without a model, Show would have nothing to plan
            // from.
            return _sessionStore.IsAdmin && _store.IsPreviewing && !_store.IsApplying && _store.Model != null;
        }

        void Show(bool clearError)
        {
            try
            {
                // The whole plan is rebuilt from the store on every change. A throw here is logged
                // and stored as PreviewFailed instead of reaching the caller.
                var plan = NeckBend.Plan(_store.Model, _store.Included, _store.Band);
                var shown = _neckBender.ShowPreview(plan, _store.Trial, _store.ShowWeights);
                if (!shown.IsSuccess) _store.PreviewFailed(shown.Error);
                else if (clearError) _store.PreviewShown();
            }
            catch (Exception e)
            {
                _logger.LogError($"[NeckBend] Showing the bend failed: {e}");
                _store.PreviewFailed("The bend couldn't be shown: " + e.Message);
            }
        }
    }
}
