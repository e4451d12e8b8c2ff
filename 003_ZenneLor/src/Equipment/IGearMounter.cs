/*
 * Attaches items to named slots, and each slot holds numbered subslots. Bundles and model, image
 * or video files are either mounted straight into a subslot, or staged first and later placed with
 * PlaceStaged. After mounting, the same slot key and subslot index address the mount for removal,
 * toggling, transform edits, colours, the shoulder check and hair occluder settings. Mount and
 * Stage calls are asynchronous and return Results, while the later per-mount edits are
 * synchronous.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

public interface IGearMounter {
    /// <summary>
    /// The colour overrides and the initial transform are optional and default to null.
    /// </summary>
    Task<Result<bool>> MountAsync(string slotKey, int subslotIndex, BundleRef bundle, IReadOnlyDictionary<string, string>? colorOverrides = null, TransformOverride? initialOverride = null);

    Task<Result<StagedMount>> StageAsync(string slotKey, BundleRef bundle, IReadOnlyDictionary<string, string>? colorOverrides = null, TransformOverride? initialOverride = null);

    Task<Result<bool>> MountModelFileAsync(string slotKey, int subslotIndex, string filePath);

    Task<Result<StagedMount>> StageModelFileAsync(string slotKey, string filePath);

    Task<Result<bool>> MountImageFileAsync(string slotKey, int subslotIndex, string filePath);

    Task<Result<StagedMount>> StageImageFileAsync(string slotKey, string filePath);

    Task<Result<bool>> MountVideoFileAsync(string slotKey, int subslotIndex, string filePath);

    Task<Result<StagedMount>> StageVideoFileAsync(string slotKey, string filePath);

    Result<bool> PlaceStaged(StagedMount staged, int subslotIndex);

    void UnmountAt(string slotKey, int subslotIndex);

    void SetMountActive(string slotKey, int subslotIndex, bool active);

    /// <summary>
    /// ApplyTransform takes a TransformDelta of percent, degree and factor steps. SetLiveTransform
    /// instead replaces the whole position, rotation and scale.
    /// </summary>
    void ApplyTransform(string slotKey, int subslotIndex, TransformDelta delta);

    TransformOverride? GetLiveTransform(string slotKey, int subslotIndex);

    void SetLiveTransform(string slotKey, int subslotIndex, TransformOverride transform);

    IReadOnlyList<ColorableDescriptor> GetColorables(string slotKey, int subslotIndex);

    bool HasShoulders(string slotKey, int subslotIndex);

    HairOccluderInfoDto GetHairOccluder(string slotKey, int subslotIndex);

    void ApplyHairOccluder(string slotKey, int subslotIndex, HairOccluderSettingsDto settings);

    void ShowHairOccluderRegion(string slotKey, int subslotIndex, bool show);

    void ApplyColor(string slotKey, int subslotIndex, int colorIndex, Rgba color);
}
