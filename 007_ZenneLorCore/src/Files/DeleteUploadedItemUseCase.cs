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
    /// Removes one of the caller's own uploads from the registry and from every
    /// subslot it is worn on, so the equipment panel never keeps a slot pointing
    /// at something that no longer exists.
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
                return Result<bool>.Fail("itemId is required.");

            var result = await _repository.RemoveAsync(itemId);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"DeleteUploadedItem failed for '{itemId}': {result.Error}");
                return Result<bool>.Fail(result.Error);
            }

            // Strip the deleted item out of every subslot, whatever positions it
            // occupied. Walk backwards so a removal never shifts the index of an
            // entry still waiting to be checked.
            var removed = 0;
            foreach (Slot slot in System.Enum.GetValues(typeof(Slot)))
            {
                var kebabSlot = SlotRegistry.Kebab(slot);
                var equipped = _equipmentStore.GetEquipped(kebabSlot);

                for (var i = equipped.Count - 1; i >= 0; i--)
                {
                    if (equipped[i] != itemId) continue;

                    _mounter.UnmountAt(kebabSlot, i);
                    _equipmentStore.RemoveAt(kebabSlot, i);
                    removed++;
                }
            }

            _userContentStore.Remove(itemId);

            _logger.Log($"Deleted upload '{itemId}' (taken off {removed} subslot(s)).");
            return Result<bool>.Ok(true);
        }
    }
}
