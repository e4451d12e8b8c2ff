/*
 * Resets the app to a blank character: each equipped item in every Slot enum value is unmounted
 * through the gear mounter, then the equipment store is cleared and the draft loses its scene
 * binding and dirty flag.
 */
using System;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Equipment;

namespace VelvoVo.ZenneLor.Core.Scenes;

/// <summary>
/// Explicit new character: unmounts every equipped item through
/// <see cref="IGearMounter.UnmountAt"/>, clears the equipment store, and
/// resets the draft + scene binding.
/// </summary>
public sealed class StartNewCharacterUseCase
{
    private readonly IGearMounter _mounter;
    private readonly EquipmentStore _equipmentStore;
    private readonly DraftStore _draftStore;

    public StartNewCharacterUseCase(
        IGearMounter mounter,
        EquipmentStore equipmentStore,
        DraftStore draftStore)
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
            // The counts come from the store, so unmounting must happen before ClearAll; walking
            // the indices downward keeps the ones still to visit valid if each unmount shrinks the
            // list.
            for (var i = _equipmentStore.GetEquipped(kebab).Count - 1; i >= 0; i--)
            {
                _mounter.UnmountAt(kebab, i);
            }
        }

        _equipmentStore.ClearAll();
        _draftStore.SetScene(null, null);
        _draftStore.ClearDirty();
    }
}
