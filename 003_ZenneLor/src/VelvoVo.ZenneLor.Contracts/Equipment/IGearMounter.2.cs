using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Equipment
{
    public interface IGearMounter
    {
        /// <param name="initialOverride">Stored transform applied as the
        /// mount is established, so it is created straight at its final seat.
        /// Null leaves the automatic placement. Only wired for the 3D bundle
        /// path.</param>
        Task<Result<bool>> MountAsync(string slotKey, int subslotIndex, BundleRef bundle,
            IReadOnlyDictionary<string, string> colorOverrides = null,
            TransformOverride? initialOverride = default);

        /// <param name="initialOverride">Transform override applied during staging (before
        /// renderers are enabled), so placement is stable from the object's first visible
        /// frame. Null keeps the bundle's natural placement.</param>
        Task<Result<StagedMount>> StageAsync(string slotKey, BundleRef bundle,
            IReadOnlyDictionary<string, string> colorOverrides = null,
            TransformOverride? initialOverride = default);

        /// Same contract as MountAsync / StageAsync except from a .glb/.gltf on
        /// disk rather than a delivered bundle.
        Task<Result<bool>> MountGltfFileAsync(string slotKey, int subslotIndex, string filePath);
        Task<Result<StagedMount>> StageGltfFileAsync(string slotKey, string filePath);

        /// An image piece — a PNG/JPG file — mounted the same way as the model
        /// path.
        Task<Result<bool>> MountImageFileAsync(string slotKey, int subslotIndex, string filePath);
        Task<Result<StagedMount>> StageImageFileAsync(string slotKey, string filePath);

        /// Seats a staged mount into the subslot, overwriting whatever is there.
        /// When Result.Value is false the mount reports restart-to-apply; the
        /// staged object remains caller-owned for lifecycle cleanup.
        Result<bool> PlaceStaged(StagedMount staged, int subslotIndex);
        void UnmountAt(string slotKey, int subslotIndex);

        /// active == false suspends the mount's renderers without unmounting.
        void SetMountActive(string slotKey, int subslotIndex, bool active);

        /// Applies a transform-override delta to the whole mounted set at once —
        /// single targets and multi-root groups alike.
        void ApplyTransform(string slotKey, int subslotIndex, TransformDelta delta);

        /// Reads the placement currently live in the scene for a mounted target
        /// (rotation, position, and scale). Null when the target is not active
        /// and mounted.
        TransformOverride? GetLiveTransform(string slotKey, int subslotIndex);

        /// Forces a live target to an authored placement (rotation + position + scale),
        /// overwriting whatever is there. Unlike ApplyTransform, which adds a delta onto
        /// the mount-time placement, this sets the placement outright.
        void SetLiveTransform(string slotKey, int subslotIndex, TransformOverride transform);

        /// Settable color surfaces on a mounted subslot piece, for the in-AR
        /// color panel. Empty list for an unknown or empty target.
        IReadOnlyList<ColorableDescriptor> GetColorables(string slotKey, int subslotIndex);

        /// Applies one color to a surface obtained from GetColorables.
        /// No-op for an unknown target.
        void ApplyColor(string slotKey, int subslotIndex, int colorIndex, Rgba color);
    }
}
