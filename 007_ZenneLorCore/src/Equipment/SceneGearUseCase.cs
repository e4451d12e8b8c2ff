using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Slots;
using System;

namespace VelvoVo.ZenneLor.Core.Equipment
{
    /// <summary>Visibility / wipe operations on already-mounted scene gear, kept apart from
    /// mount orchestration.
    /// Fan-out across per-(slot, index) takes an itemId because callers key visibility by item
    /// identity, not by subslot — the EquipmentStore's index arithmetic is an internal detail
    /// that callers shouldn't have to thread.</summary>
    public sealed class SceneGearUseCase
    {
        private readonly EquipmentStore _store;
        private readonly IGearMounter _mounter;

        public SceneGearUseCase(EquipmentStore store, IGearMounter mounter)
        {
            _store = store;
            _mounter = mounter;
        }

        /// <summary>Sets the active state of every mounted item currently holding the given
        /// itemId. Walks the store's slot × index map, since only the itemId is given.</summary>
        public void SetItemVisible(string itemId, bool visible)
        {
            if (string.IsNullOrEmpty(itemId)) return;
            foreach (Slot slot in Enum.GetValues(typeof(Slot)))
            {
                var slotKey = SlotRegistry.Kebab(slot);
                var ids = _store.GetEquipped(slotKey);
                for (int i = 0; i < ids.Count; i++)
                    if (ids[i] == itemId) _mounter.SetMountActive(slotKey, i, visible);
            }
        }

        /// <summary>Clear every mounted gear in the given aspect category (unmounts and updates
        /// the store). Walks each slot in the category from end-of-array to start so UnmountAt
        /// indices stay stable.</summary>
        public void ClearCategory(SlotAspect category)
        {
            foreach (var slot in SlotRegistry.SlotsFor(category))
            {
                var key = SlotRegistry.Kebab(slot);
                for (int i = _store.GetEquipped(key).Count - 1; i >= 0; i--)
                {
                    _mounter.UnmountAt(key, i);
                    _store.RemoveAt(key, i);
                }
            }
        }
    }
}
