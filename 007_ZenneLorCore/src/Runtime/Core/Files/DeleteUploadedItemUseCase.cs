/*
 * Removes an uploaded item by first deleting its repository record, then unmounting and dropping
 * every equipped subslot, across all slots, that holds the item id, and finally removing it from
 * the user content store. The repository removal is the gate: if it fails, nothing local is
 * touched and its error is returned. On success it logs how many subslots were cleared and returns
 * Ok(true).
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Equipment;

namespace VelvoVo.ZenneLor.Core.Files
{
    /// <summary>
    /// Delete an upload everywhere: the registry row (frees its name), the local store, and any local
    /// equipment that still points at it — an upload that's taken down disappears from your tree.
    /// </summary>
    public sealed class DeleteUploadedItemUseCase
    {
        private readonly IUserContentRepository _repository;
        private readonly UserContentStore _userContentStore;
        private readonly IGearMounter _mounter;
        private readonly EquipmentStore _equipmentStore;
        private readonly ILogger _logger;

        public DeleteUploadedItemUseCase(
            IUserContentRepository repository,
            UserContentStore userContentStore,
            IGearMounter mounter,
            EquipmentStore equipmentStore,
            ILogger logger)
        {
            _repository = repository;
            _userContentStore = userContentStore;
            _mounter = mounter;
            _equipmentStore = equipmentStore;
            _logger = logger;
        }

        public async Task<Result<bool>> ExecuteAsync(string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return Result<bool>.Fail("itemId is required.");
            }

            // Registry removal comes first, and equipment and the content store are touched only
            // after it succeeds, so a failed delete leaves local state as it was.
            var result = await _repository.RemoveAsync(itemId);
            if (!result.IsSuccess)
            {
                _logger.LogWarning("DeleteUploadedItem failed for '" + itemId + "': " + result.Error);
                return Result<bool>.Fail(result.Error);
            }

            var removed = 0;
            // Every Slot enum value is visited, and each is turned into its kebab key for the
            // equipment store lookups below.
            foreach (var slot in System.Enum.GetValues(typeof(Slot)))
            {
                var key = SlotRegistry.Kebab((Slot)slot);
                var equipped = _equipmentStore.GetEquipped(key);

                // Walk backwards so taking one subslot off doesn't shift the ones still to check.
                for (var subIndex = equipped.Count - 1; subIndex >= 0; subIndex--)
                {
                    if (equipped[subIndex] != itemId)
                    {
                        continue;
                    }

                    // Unmounting and removing at the same subIndex keeps the mounter and the
                    // equipment store in step for that entry. If the item sits at subslots 1 and
                    // 3, index 3 is cleared first, so index 1 still names the same entry when it
                    // is reached.
                    _mounter.UnmountAt(key, subIndex);
                    _equipmentStore.RemoveAt(key, subIndex);
                    removed++;
                }
            }

            // The content store entry goes last, once every equipment reference to the id has been
            // taken off.
            _userContentStore.Remove(itemId);
            _logger.Log("Deleted upload '" + itemId + "' (taken off " + removed + " subslot(s)).");
            return Result<bool>.Ok(true);
        }
    }
}
