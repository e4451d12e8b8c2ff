/*
 * Token for a staged mount: an id plus the slot it was staged for.
 */
namespace VelvoVo.ZenneLor.Contracts.Equipment;

public readonly struct StagedMount {
    public readonly int Id;
    public readonly string SlotKey;

    public StagedMount(int id, string slotKey) {
        Id = id;
        SlotKey = slotKey;
    }
}
