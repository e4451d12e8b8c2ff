/*
 * Runs a previewed colour split of a mesh part to disk for an admin. ExecuteAsync checks the
 * session and ColourSplitStore, then snapshots the previewed clone, part, grouping, unwrap flag
 * and smoothing, and marks the store as applying. It reads the part's surface through
 * IMeshSplitter, plans the cut on a worker thread, and confirms that the same clone is still shown
 * in ItemReviewStore. It then writes the plan and reports the new parts and materials back to the
 * stores. Each failure after the applying mark goes through Fail, which ends the splitter's
 * preview and hands the error to ApplyFailed.
 */
using System;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// Carries out the colour split: re-reads the part, cuts it into its groups
    /// and writes one cloned mesh file per group.
    /// </summary>
    public sealed class ApplyColourSplitUseCase
    {
        private readonly IMeshSplitter _meshSplitter;
        private readonly IItemPreviewer _itemPreviewer;
        private readonly ColourSplitStore _store;
        private readonly ItemReviewStore _itemReviewStore;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public ApplyColourSplitUseCase(IMeshSplitter meshSplitter,
            IItemPreviewer itemPreviewer,
            ColourSplitStore store,
            ItemReviewStore itemReviewStore,
            SessionStore sessionStore,
            ILogger logger)
        {
            _meshSplitter = meshSplitter;
            _itemPreviewer = itemPreviewer;
            _store = store;
            _itemReviewStore = itemReviewStore;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        public void SetUnwrap(bool unwrap)
        {
            // Ignored for non-admins, while a split is being written, or when the value is
            // unchanged, so UnwrapChosen is called only for a real change.
            if (!_sessionStore.IsAdmin || _store.IsApplying || unwrap == _store.Unwrap)
            {
                return;
            }

            _store.UnwrapChosen(unwrap);
        }

        public async Task<Result<MeshSplitResultDto>> ExecuteAsync()
        {
            if (!_sessionStore.IsAdmin)
            {
                return Result<MeshSplitResultDto>.Fail(Localizable.Text("Editing items is for admins only."));
            }

            if (_store.IsApplying)
            {
                return Result<MeshSplitResultDto>.Fail(Localizable.Text("The part is being split."));
            }

            // All four must hold: a preview is on screen, the grouping isn't still being computed,
            // and both the grouping and the clone it was computed for are present; otherwise there
            // is nothing settled to write.
            if (!_store.IsPreviewing || _store.IsGrouping || _store.Grouping == null || _store.LoadedFor == null)
            {
                return Result<MeshSplitResultDto>.Fail(Localizable.Text("Preview the groups first."));
            }

            // Everything that decides what gets written is captured before any
            // await, so nothing else can change it while the work is running.
            ItemCloneDto clone = _store.LoadedFor;
            string partId = _store.GroupedPartId;
            ColourGrouping grouping = _store.Grouping;
            bool unwrap = _store.Unwrap;
            int smoothing = _store.Smoothing;

            // After this call, every return ends either in Fail or in Applied, including the
            // exception path, so the store is always told how the split ended.
            _store.BeginApplying();

            try
            {
                // The surface is read again for the captured part, with the captured unwrap
                // choice, rather than reused from the preview.
                Result<MeshSurfaceDto> surfaceResult = _meshSplitter.ReadSurface(partId, unwrap);
                if (!surfaceResult.IsSuccess)
                {
                    return Fail(surfaceResult.Error);
                }

                MeshSurfaceDto surface = surfaceResult.Value;
                // Base name handed to the planner: the material name if it has text, else the mesh
                // name, else "Part"; a blank material name with mesh "Helmet" gives "Helmet".
                string baseName = !string.IsNullOrWhiteSpace(surface.MaterialName) ? surface.MaterialName
                    : !string.IsNullOrWhiteSpace(surface.MeshName) ? surface.MeshName
                    : "Part";

                // Reading the surface into split form, cutting it by grouping and smoothing, and
                // planning the output all run through Task.Run, off the calling thread.
                MeshSplitDto plan = await Task.Run(() =>
                {
                    return MeshSplitPlanner.Plan(ColourCut.Cut(SplitSurface.Read(surface), grouping, smoothing), unwrap, baseName);
                });

                // During the await another item may have been shown; comparing by reference with
                // the clone captured beforehand stops the plan being written into a prefab that is
                // no longer on screen.
                if (!ReferenceEquals(clone, _itemReviewStore.ShownClone))
                {
                    return Fail(Localizable.Text("Another item was shown, so nothing was split."));
                }

                Result<MeshSplitResultDto> written = _meshSplitter.Apply(partId, clone.PrefabPath, plan);
                if (!written.IsSuccess)
                {
                    return Fail(written.Error);
                }

                // The part list and material description are read fresh after the write, so the
                // stores describe the files as they now are, and the largest part is picked from
                // that new list.
                System.Collections.Generic.IReadOnlyList<MeshPartDto> parts = _meshSplitter.ListParts();
                _itemReviewStore.MaterialsChanged(_itemPreviewer.DescribeMaterials());

                _store.Applied(written.Value, plan.Groups.Count, plan.Unwrapped, parts, LoadMeshPartsUseCase.LargestPart(parts));

                _logger.Log(string.Format("[ColourSplit] Split part {0} into {1} ({2}, {3}): {4}.",
                    partId, plan.Groups.Count, plan.Unwrapped ? "unwrapped" : "sharing its textures",
                    PreviewColourSplitUseCase.Cuts(plan), written.Value.MeshPath));
                return written;
            }
            catch (Exception exception)
            {
                // Any exception, including one thrown inside the Task.Run planning, is logged in
                // full and turned into a failed result through Fail instead of escaping; partId
                // was captured before the try, so it is available here.
                _logger.LogError(string.Format("[ColourSplit] Splitting part {0} failed: {1}", partId, exception));
                return Fail("Splitting it failed: " + exception.Message);
            }
        }

        private Result<MeshSplitResultDto> Fail(string error)
        {
            _meshSplitter.EndPreview();
            _store.ApplyFailed(error);
            return Result<MeshSplitResultDto>.Fail(error);
        }
    }
}
