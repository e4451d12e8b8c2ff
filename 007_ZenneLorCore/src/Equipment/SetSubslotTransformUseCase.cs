using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.Equipment
{
    /// <summary>User-driven per-subslot transform change. Records the delta in the store
    /// and pushes to the GearMounter so the renderer updates. Session-only.</summary>
    public sealed class SetSubslotTransformUseCase
    {
        private readonly IGearMounter _mounter;
        private readonly EquipmentStore _store;

        public SetSubslotTransformUseCase(IGearMounter mounter, EquipmentStore store)
        {
            _mounter = mounter;
            _store = store;
        }

        public void Execute(string slotKey, int subslotIndex, TransformDelta delta)
        {
            _store.SetTransform(slotKey, subslotIndex, delta);
            _mounter.ApplyTransform(slotKey, subslotIndex, delta);
        }
    }
}
