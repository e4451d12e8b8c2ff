using System;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// Previews a part split apart along the groups of most similar colour.
    /// </summary>
    /// <remarks>
    /// Reading the part's surface is kept and reused while the part, the copy and its parts stay the same, so
    /// only the grouping and the cut run again when the choices change. The heavy work runs off the main thread,
    /// and a result that is overtaken by a later request or by Stop is thrown away.
    /// </remarks>
    public sealed class PreviewColourSplitUseCase
    {
        private readonly IMeshSplitter _meshSplitter;
        private readonly ColourSplitStore _store;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        // The surface last read, and the part, copy and parts list it was read for.
        private SplitSurface _surface;
        private string _surfacePartId;
        private ItemCloneDto _surfaceClone;
        private object _surfaceParts;
        private int _request;

        public PreviewColourSplitUseCase(IMeshSplitter meshSplitter, ColourSplitStore store, SessionStore sessionStore, ILogger logger)
        {
            _meshSplitter = meshSplitter;
            _store = store;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        public async Task<Result<bool>> ExecuteAsync()
        {
            if (!_sessionStore.IsAdmin) return Result<bool>.Fail(Localizable.Text("Editing items is for admins only."));
            if (_store.IsApplying) return Result<bool>.Fail(Localizable.Text("The part is being split."));

            if (_store.LoadedFor == null || _store.PartId == null)
                return Fail(Localizable.Text("Edit an item first."));

            var request = ++_request;
            var clone = _store.LoadedFor;
            var partId = _store.PartId;
            int colours = _store.Colours, smoothing = _store.Smoothing;
            var parts = _store.Parts;

            _store.BeginGrouping();
            try
            {
                // The surface is read again only when the part, the copy or its parts have changed.
                if (_surface == null || _surfacePartId != partId || !ReferenceEquals(_surfaceClone, clone) ||
                    !ReferenceEquals(_surfaceParts, parts))
                {
                    var read = _meshSplitter.ReadSurface(partId, false);
                    if (!read.IsSuccess) return Superseded(request) ? Result<bool>.Ok(false) : Fail(read.Error);

                    var surface = await Task.Run(() => SplitSurface.Read(read.Value));
                    if (Superseded(request) || !ReferenceEquals(clone, _store.LoadedFor))
                        return Result<bool>.Ok(false);

                    _surface = surface;
                    _surfacePartId = partId;
                    _surfaceClone = clone;
                    _surfaceParts = parts;
                }
                var cachedSurface = _surface;

                if (!cachedSurface.HasColourSource)
                    return Fail(Localizable.Text("Its material has no texture or vertex colours to split by."));

                var (grouping, preview) = await Task.Run(() =>
                {
                    var groups = ColourGroups.Group(cachedSurface, colours, smoothing);
                    return (groups, groups.Groups.Count < ColourGroups.MinGroups ? null : PreviewOf(cachedSurface, groups, smoothing));
                });
                if (Superseded(request) || !ReferenceEquals(clone, _store.LoadedFor))
                    return Result<bool>.Ok(false);

                // A part that comes out as a single group has nothing to split: the previous preview is ended.
                if (preview == null)
                    return Fail(Localizable.Text("It's all one colour."));

                var show = _meshSplitter.ShowSplit(partId, preview, grouping.Groups.Select(group => group.PreviewColour).ToList());
                if (!show.IsSuccess) return Fail(show.Error);

                _store.Grouped(partId, grouping);

                _logger.Log($"[ColourSplit] Previewing part {partId}: {grouping.Groups.Count} groups of {grouping.GroupOfTriangle.Length} triangles, {Cuts(preview)}.");
                return Result<bool>.Ok(true);
            }
            catch (Exception ex)
            {
                _logger.LogError($"[ColourSplit] Grouping part {partId} failed: {ex}");
                return Superseded(request) ? Result<bool>.Ok(false) : Fail("Grouping its colours failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Switches the selection and colour count to preview.
        /// </summary>
        /// <remarks>
        /// A change made while nothing is being shown is only recorded; one made while a split is shown or being
        /// grouped groups the part again.
        /// </remarks>
        public Task<Result<bool>> ChooseAsync(string partId, int colours, int smoothing)
        {
            if (!_sessionStore.IsAdmin || _store.IsApplying) return Task.FromResult(Result<bool>.Ok(false));

            if (partId == null || !_store.Parts.Any(part => part.Id == partId)) partId = _store.PartId;

            // Values outside the slider's limits are clamped to the nearest choice rather than refused.
            colours = Math.Max(ColourGroups.MinGroups, Math.Min(ColourGroups.MaxGroups, colours));
            smoothing = Math.Max(0, Math.Min(ColourGroups.MaxSmoothing, smoothing));

            if (partId == _store.PartId && colours == _store.Colours && smoothing == _store.Smoothing)
                return Task.FromResult(Result<bool>.Ok(false));

            bool built = _store.IsPreviewing || _store.IsGrouping;

            _store.Chosen(partId, colours, smoothing);
            return built ? ExecuteAsync() : Task.FromResult(Result<bool>.Ok(true));
        }

        /// <summary>
        /// Makes the dialog follow the part currently selected in the viewer.
        /// </summary>
        /// <remarks>
        /// A grouping only applies to the part it was worked out for, so following another part stops the
        /// preview when there is no part, and groups the new part again when a preview was up.
        /// </remarks>
        public Task<Result<bool>> FollowAsync(string partId)
        {
            if (!_sessionStore.IsAdmin || _store.IsApplying) return Task.FromResult(Result<bool>.Ok(false));

            // A part that is not one of the known parts counts as none.
            if (partId != null && !_store.Parts.Any(part => part.Id == partId)) partId = null;

            if (partId == _store.PartId) return Task.FromResult(Result<bool>.Ok(false));

            bool built = _store.IsPreviewing || _store.IsGrouping;

            if (partId == null && built) Stop();

            _store.Chosen(partId, _store.Colours, _store.Smoothing);
            return built && partId != null ? ExecuteAsync() : Task.FromResult(Result<bool>.Ok(true));
        }

        /// <summary>
        /// Joins one colour group into another, and previews that instead.
        /// </summary>
        public async Task<Result<bool>> JoinAsync(int group)
        {
            if (!_sessionStore.IsAdmin || _store.IsBusy || !_store.IsPreviewing || _store.Grouping == null)
                return Result<bool>.Fail(Localizable.Text("Preview the groups first."));

            if (_store.Grouping.Groups.Count <= ColourGroups.MinGroups) return Result<bool>.Fail(Localizable.Text("A split needs at least two groups."));

            if (_surface == null || _surfacePartId != _store.GroupedPartId || !ReferenceEquals(_surfaceClone, _store.LoadedFor))
                return Result<bool>.Fail(Localizable.Text("Preview the groups first."));

            var request = ++_request;
            var partId = _store.GroupedPartId;
            var clone = _store.LoadedFor;
            var surface = _surface;
            int smoothing = _store.Smoothing;

            var joined = ColourGroups.Join(surface, _store.Grouping, group);

            _store.BeginGrouping();
            try
            {
                var preview = await Task.Run(() => PreviewOf(surface, joined, smoothing));
                if (Superseded(request) || !ReferenceEquals(clone, _store.LoadedFor))
                    return Result<bool>.Ok(false);

                var show = _meshSplitter.ShowSplit(partId, preview, joined.Groups.Select(each => each.PreviewColour).ToList());
                if (!show.IsSuccess) return Fail(show.Error);

                _store.Grouped(partId, joined);
                return Result<bool>.Ok(true);
            }
            catch (Exception ex)
            {
                _logger.LogError($"[ColourSplit] Joining group {group} of part {partId} failed: {ex}");
                return Superseded(request) ? Result<bool>.Ok(false) : Fail("Joining the groups failed: " + ex.Message);
            }
        }

        /// <summary>The cut along these groups, planned as a preview.</summary>
        public static MeshSplitDto PreviewOf(SplitSurface surface, ColourGrouping grouping, int smoothing)
        {
            return MeshSplitPlanner.Plan(ColourCut.Cut(surface, grouping, smoothing), false, "Preview");
        }

        /// <summary>How many vertices the cut blended along the groups' edges, for the log.</summary>
        internal static string Cuts(MeshSplitDto split)
        {
            if (split.BlendSources == null) return "nothing cut";

            int blended = 0;
            for (int vertex = 0; vertex < split.VertexSources.Length; vertex++)
            {
                if (split.BlendSources[vertex * 3 + 1] >= 0) blended++;
            }

            return $"{blended} vertices made cutting along the groups' edges";
        }

        /// <summary>Stops the preview, if anything is being shown.</summary>
        public void Stop()
        {
            _request++; // a preview still in flight must not build once it is no longer wanted
            _meshSplitter.EndPreview();
            _store.PreviewEnded();
        }

        private bool Superseded(int request)
        {
            return request != _request;
        }

        private Result<bool> Fail(string error)
        {
            _meshSplitter.EndPreview();
            _store.GroupingFailed(error);
            return Result<bool>.Fail(error);
        }
    }
}
