using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.Equipment
{
    /// <summary>User-driven per-subslot colour change. Records the colour in the store
    /// (within the (slot, index)'s colour list, growing the list with null padding if the
    /// index is past the current count) and pushes to the GearMounter so the renderer
    /// updates. Mirrors SetSubslotTransformUseCase. Session-only.</summary>
    public sealed class SetSubslotColorUseCase
    {
        private readonly IGearMounter _mounter;
        private readonly EquipmentStore _store;

        public SetSubslotColorUseCase(IGearMounter mounter, EquipmentStore store)
        {
            _mounter = mounter;
            _store = store;
        }

        public void Execute(string slotKey, int subslotIndex, int colorIndex, Rgba color)
        {
            _store.SetColor(slotKey, subslotIndex, colorIndex, color);
            _mounter.ApplyColor(slotKey, subslotIndex, colorIndex, color);
        }
    }
}
