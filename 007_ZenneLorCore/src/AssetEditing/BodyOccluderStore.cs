/*
 * Holds the state of the body-occluder step for the item on screen and raises Changed after each
 * mutation that changes something. Started and StartFailed load an item, and they clear the last
 * result only when the clone object differs from the one already loaded. The preview then moves
 * through choosing the shape, bones and region, building a volume, and Stopped, while
 * BeginApplying, Applied and ApplyFailed track a write. Shape choices are kept per prefab path, so
 * ShapeFor can give one back when that item is loaded again. All setters are internal.
 */
using VelvoVo.ZenneLor.Contracts.Equipment;
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// The state of the body-occluder step. The shape chosen for each item is
    /// remembered by its prefab path for as long as this store lives.
    /// </summary>
    public sealed class BodyOccluderStore
    {
        /// <summary>
        /// Keyed by exact prefab path, so paths that differ only in case count as different items;
        /// entries are only added or replaced, never removed.
        /// </summary>
        private readonly Dictionary<string, OccluderShapeDto> _shapes = new Dictionary<string, OccluderShapeDto>(System.StringComparer.Ordinal);

        public event System.Action Changed;

        public ItemCloneDto LoadedFor { get; private set; }

        /// <summary>
        /// The bones to choose from. Null while nothing is shown or loading failed.
        /// </summary>
        public OccluderModelDto Model { get; private set; }

        public IReadOnlyCollection<string> Included { get; private set; } = System.Array.Empty<string>();

        /// <summary>
        /// What the occluder is built from.
        /// </summary>
        public OccluderShapeDto Shape { get; private set; } = HairOccluderShape.Guess();

        public bool ShowRegion { get; private set; } = true;

        /// <summary>
        /// The volume last built for the preview, while it is on screen.
        /// </summary>
        public OccluderMeshDto Volume { get; private set; }

        public bool IsPreviewing { get; private set; }

        public bool IsApplying { get; private set; }

        public string Error { get; private set; }

        public OccluderResultDto Result { get; private set; }

        public bool ResultRemoved { get; private set; }

        /// <summary>
        /// Both read false when no model is held, as after StartFailed or before the first start.
        /// </summary>
        public bool HasOccluder => Model?.HasOccluder ?? false;

        public bool HasOldOccluder => Model?.HasOldOccluder ?? false;

        /// <summary>
        /// The shape last chosen for that item, or null when none was.
        /// </summary>
        public OccluderShapeDto ShapeFor(string prefabPath)
        {
            // A null path and a path with no remembered choice both give null; the null check
            // comes first because a null key would make TryGetValue throw.
            return prefabPath != null && _shapes.TryGetValue(prefabPath, out OccluderShapeDto shape) ? shape : null;
        }

        internal void Started(ItemCloneDto clone, OccluderModelDto model, IReadOnlyCollection<string> included, OccluderShapeDto shape)
        {
            // A new clone object drops the previous item's result, while starting again with the
            // same clone keeps it.
            if (!ReferenceEquals(clone, LoadedFor))
            {
                Result = null;
                ResultRemoved = false;
            }

            LoadedFor = clone;
            Model = model;
            Included = included ?? System.Array.Empty<string>();
            // The shape passed in is used as is and isn't stored in _shapes; only ShapeChosen
            // records a shape for a path.
            Shape = shape;
            Volume = null;
            IsPreviewing = true;
            Error = null;
            Changed?.Invoke();
        }

        internal void StartFailed(ItemCloneDto clone, string error)
        {
            if (!ReferenceEquals(clone, LoadedFor))
            {
                Result = null;
                ResultRemoved = false;
            }

            LoadedFor = clone;
            // Shape and ShowRegion are kept; only the model, bones and volume are cleared, and the
            // error is set.
            Model = null;
            Included = System.Array.Empty<string>();
            Volume = null;
            IsPreviewing = false;
            Error = error;
            Changed?.Invoke();
        }

        internal void ShapeChosen(OccluderShapeDto shape)
        {
            Shape = shape;
            // With no item loaded, the choice still becomes Shape but isn't remembered for any
            // path.
            if (LoadedFor?.PrefabPath != null)
            {
                _shapes[LoadedFor.PrefabPath] = shape;
            }

            Changed?.Invoke();
        }

        internal void IncludedChosen(IReadOnlyCollection<string> included)
        {
            Included = included ?? System.Array.Empty<string>();
            Changed?.Invoke();
        }

        internal void RegionShown(bool show)
        {
            ShowRegion = show;
            Changed?.Invoke();
        }

        internal void Built(OccluderMeshDto volume)
        {
            Volume = volume;
            Changed?.Invoke();
        }

        internal void PreviewShown()
        {
            // This only clears an error; when there is none it returns without raising Changed, so
            // a steady preview doesn't notify on each show.
            if (Error == null)
            {
                return;
            }

            Error = null;
            Changed?.Invoke();
        }

        internal void PreviewFailed(string error)
        {
            Error = error;
            Changed?.Invoke();
        }

        internal void Stopped()
        {
            // LoadedFor, Model, Included, Shape and the last Result are kept; only the preview
            // flag, volume and error are reset.
            IsPreviewing = false;
            Volume = null;
            Error = null;
            Changed?.Invoke();
        }

        internal void BeginApplying()
        {
            IsApplying = true;
            Error = null;
            Changed?.Invoke();
        }

        internal void Applied(OccluderResultDto result, bool removed, OccluderModelDto model)
        {
            IsApplying = false;
            IsPreviewing = false;
            Volume = null;
            Result = result;
            ResultRemoved = removed;
            // Both applying and previewing end here. A null model keeps the one already held, so
            // HasOccluder and HasOldOccluder don't fall to false just because the read-back
            // failed.
            Model = model ?? Model;
            Error = null;
            Changed?.Invoke();
        }

        internal void ApplyFailed(string error)
        {
            // IsPreviewing and Volume are left as they were, so after a failed write the preview
            // state is unchanged.
            IsApplying = false;
            Error = error;
            Changed?.Invoke();
        }
    }
}
