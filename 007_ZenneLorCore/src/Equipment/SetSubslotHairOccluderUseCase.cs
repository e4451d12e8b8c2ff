using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.Equipment
{
    /// <summary>User-driven per-subslot occluder change. Records the normalised settings in
    /// the store and pushes them to the GearMounter so the mounted occluder follows.
    /// Mirrors SetSubslotColorUseCase. Session-only.</summary>
    public sealed class SetSubslotHairOccluderUseCase
    {
        private readonly IGearMounter _mounter;
        private readonly EquipmentStore _store;

        public SetSubslotHairOccluderUseCase(IGearMounter mounter, EquipmentStore store)
        {
            _mounter = mounter;
            _store = store;
        }

        public void Execute(string slotKey, int subslotIndex, HairOccluderSettingsDto? settings)
        {
            var normalised = HairOccluderSettings.Normalised(settings);
            _store.SetHairOccluder(slotKey, subslotIndex, normalised);
            _mounter.ApplyHairOccluder(slotKey, subslotIndex, normalised);
        }

        /// <summary>Shows or hides the subslot's occluder region, so the wearer can see the
        /// region the control edits.</summary>
        public void ShowRegion(string slotKey, int subslotIndex, bool show) =>
            _mounter.ShowHairOccluderRegion(slotKey, subslotIndex, show);
    }
}
