/*
 * Unequips one subslot. The mounter unmounts it first, then the store drops its id along with its
 * parallel transform, colour and hair-occluder entries, and the unequip is logged.
 */
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Equipment
{
    /// <summary>Unmounts a single (slot, index)-tracked item: shell-side tear-down
    /// plus EquipmentStore update.</summary>
    public sealed class UnequipItemUseCase
    {
        private readonly IGearMounter _mounter;
        private readonly EquipmentStore _store;
        private readonly ILogger _logger;

        public UnequipItemUseCase(
            IGearMounter mounter,
            EquipmentStore store,
            ILogger logger)
        {
            _mounter = mounter;
            _store = store;
            _logger = logger;
        }

        public Result<bool> Execute(string slotKey, int subslotIndex)
        {
            if (string.IsNullOrEmpty(slotKey))
                return Result<bool>.Fail("slotKey is required.");

            // The index is not range-checked here. EquipmentStore.RemoveAt ignores an out-of-range
            // index, and this method returns success either way.
            _mounter.UnmountAt(slotKey, subslotIndex);
            _store.RemoveAt(slotKey, subslotIndex);
            _logger.Log($"Unequipped slot '{slotKey}'[{subslotIndex}].");

            return Result<bool>.Ok(true);
        }
    }
}
