using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Equipment
{
    /// <summary>Mounts a LOCAL user upload from its cached on-disk file (no bundle
    ///  download, no cache, no catalogue asset). Tracked in EquipmentStore at the given
    ///  slot/subslot; unequipped via the shared UnequipItemUseCase.</summary>
    public sealed class EquipUploadedItemUseCase
    {
        private readonly IGearMounter _mounter;
        private readonly EquipmentStore _store;
        private readonly GearLoadStore _gearLoadStore;
        private readonly ILogger _logger;

        public EquipUploadedItemUseCase(
            IGearMounter mounter,
            EquipmentStore store,
            GearLoadStore gearLoadStore,
            ILogger logger)
        {
            _mounter = mounter;
            _store = store;
            _gearLoadStore = gearLoadStore;
            _logger = logger;
        }

        public async Task<Result<bool>> ExecuteAsync(string slotKey, int subslotIndex, InventoryItemDto item)
        {
            if (string.IsNullOrEmpty(slotKey)) return Result<bool>.Fail("slotKey is required.");
            if (item == null || !item.is_local_upload) return Result<bool>.Fail("an uploaded item is required.");

            // Spinner while the upload mounts.
            int loadTicket = _gearLoadStore.Begin(item.name);
            Result<bool> mounted;
            try
            {
                mounted = await MountAsync(_mounter, slotKey, subslotIndex, item);
            }
            finally
            {
                _gearLoadStore.End(loadTicket);
            }
            if (!mounted.IsSuccess)
            {
                _logger.LogWarning(
                    $"EquipUploadedItem failed for slot '{slotKey}'[{subslotIndex}] / item '{item.id}': {mounted.Error}");
                return mounted;
            }

            _store.SetAt(slotKey, subslotIndex, item.id);
            _logger.Log($"Equipped upload '{item.id}' to slot '{slotKey}'[{subslotIndex}].");
            return Result<bool>.Ok(true);
        }

        // Routes by upload kind: a model file first, then a video file, otherwise the image file.
        internal static Task<Result<bool>> MountAsync(
            IGearMounter mounter, string slotKey, int subslotIndex, InventoryItemDto item)
        {
            if (!string.IsNullOrEmpty(item.local_model_path))
                return mounter.MountModelFileAsync(slotKey, subslotIndex, item.local_model_path);
            if (!string.IsNullOrEmpty(item.local_video_path))
                return mounter.MountVideoFileAsync(slotKey, subslotIndex, item.local_video_path);
            return mounter.MountImageFileAsync(slotKey, subslotIndex, item.local_image_path);
        }

        /// <summary>The preview stage: the same source, staged in the given slot rather than
        /// tracked in the store. Routes by upload kind like <see cref="MountAsync"/>.</summary>
        internal static Task<Result<StagedMount>> StageAsync(
            IGearMounter mounter, string slotKey, InventoryItemDto item)
        {
            if (!string.IsNullOrEmpty(item.local_model_path))
                return mounter.StageModelFileAsync(slotKey, item.local_model_path);
            if (!string.IsNullOrEmpty(item.local_video_path))
                return mounter.StageVideoFileAsync(slotKey, item.local_video_path);
            return mounter.StageImageFileAsync(slotKey, item.local_image_path);
        }
    }
}
