using System;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Equipment;

namespace VelvoVo.ZenneLor.Core.Scenes
{
    /// <summary>
    /// Unmounts everything currently worn and clears the draft identity. After this the user is
    /// back at a bare body.
    /// </summary>
    public sealed class StartNewCharacterUseCase
    {
        readonly IGearMounter _mounter;
        readonly EquipmentStore _equipmentStore;
        readonly DraftStore _draftStore;

        public StartNewCharacterUseCase(IGearMounter mounter, EquipmentStore equipmentStore, DraftStore draftStore)
        {
            _mounter = mounter;
            _equipmentStore = equipmentStore;
            _draftStore = draftStore;
        }

        public void Execute()
        {
            foreach (Slot slot in Enum.GetValues(typeof(Slot)))
            {
                var kebab = SlotRegistry.Kebab(slot);
                // Top-down, from the last mounted item in the slot to the first.
                for (int i = _equipmentStore.GetEquipped(kebab).Count - 1; i >= 0; i--)
                {
                    _mounter.UnmountAt(kebab, i);
                }
            }

            _equipmentStore.ClearAll();

            // No scene selected afterwards.
            _draftStore.SetScene(null, null);
            _draftStore.ClearDirty();
        }
    }
}
