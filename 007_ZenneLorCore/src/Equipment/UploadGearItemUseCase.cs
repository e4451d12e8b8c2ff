using System.IO;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Files;

namespace VelvoVo.ZenneLor.Core.Equipment
{
    /// <summary>
    /// Saves a user-chosen image or video as user content and puts it on the slot.
    /// If mounting fails, the saved content is removed again.
    /// </summary>
    public sealed class UploadGearItemUseCase
    {
        private readonly IGearMounter _mounter;
        private readonly EquipmentStore _store;
        private readonly GearLoadStore _gearLoadStore;
        private readonly IUserContentRepository _userContentRepository;
        private readonly UserContentStore _userContentStore;
        private readonly ILogger _logger;

        public UploadGearItemUseCase(
            IGearMounter mounter,
            EquipmentStore store,
            GearLoadStore gearLoadStore,
            IUserContentRepository userContentRepository,
            UserContentStore userContentStore,
            ILogger logger)
        {
            _mounter = mounter;
            _store = store;
            _gearLoadStore = gearLoadStore;
            _userContentRepository = userContentRepository;
            _userContentStore = userContentStore;
            _logger = logger;
        }

        /// <param name="slotKey">The host slot key, e.g. "gear_head".</param>
        /// <param name="subslotIndex">The subslot index within the slot.</param>
        /// <param name="itemId">The gear item's id.</param>
        /// <param name="sourcePath">Path of the image or video to mount.</param>
        /// <returns><c>Ok(true)</c> when the upload succeeded; a failed result otherwise.</returns>
        public async Task<Result<bool>> ExecuteAsync(string slotKey, int subslotIndex, string itemId, string sourcePath)
        {
            if (string.IsNullOrEmpty(slotKey)) return Result<bool>.Fail("slotKey is required.");
            if (string.IsNullOrEmpty(itemId)) return Result<bool>.Fail("itemId is required.");
            if (string.IsNullOrEmpty(sourcePath)) return Result<bool>.Fail("sourcePath is required.");

            var kind = UploadFormats.KindOf(sourcePath);
            if (kind != UploadKind.Image && kind != UploadKind.Video)
                return Result<bool>.Fail("Unsupported upload type: '" + Path.GetExtension(sourcePath) + "'.");

            // Report the upload as a gear load in progress until it is done.
            int loadTicket = _gearLoadStore.Begin(Path.GetFileNameWithoutExtension(sourcePath));
            try
            {
                // 1. Save the picked file as user content.
                Result<InventoryItemDto> savedResult = kind == UploadKind.Video
                    ? await _userContentRepository.SaveVideoAsync(itemId, slotKey, sourcePath)
                    : await _userContentRepository.SaveImageAsync(itemId, slotKey, sourcePath);

                if (!savedResult.IsSuccess) return Result<bool>.Fail(savedResult.Error);

                InventoryItemDto item = savedResult.Value;

                // 2. Put the saved file on the slot.
                Result<bool> result = await EquipUploadedItemUseCase.MountAsync(_mounter, slotKey, subslotIndex, item);

                if (!result.IsSuccess)
                {
                    _logger.LogWarning(string.Format(
                        "UploadGearItem failed for slot '{0}'[{1}]: {2}", slotKey, subslotIndex, result.Error));
                    // Do not leave an orphaned copy behind.
                    await _userContentRepository.RemoveAsync(itemId);
                    return result;
                }

                // 3. Remember the upload, and equip it so the outfit reflects the mounted item.
                _userContentStore.Add(item);
                _store.SetAt(slotKey, subslotIndex, itemId);
                _logger.Log(string.Format(
                    "Uploaded '{0}' to slot '{1}'[{2}] (saved at '{3}').",
                    itemId, slotKey, subslotIndex, item.local_video_path ?? item.local_image_path));
                return Result<bool>.Ok(true);
            }
            finally
            {
                _gearLoadStore.End(loadTicket);
            }
        }
    }
}
