namespace VelvoVo.ZenneLor.Contracts.Equipment
{
    // A staged item, carrying its origin slot so it can be moved back under its own row.
    public readonly struct StagedMount
    {
        public readonly int Id;
        public readonly string SlotKey;

        public StagedMount(int id, string slotKey)
        {
            Id = id;
            SlotKey = slotKey;
        }
    }
}
