namespace VelvoVo.ZenneLor.Contracts.Slots
{
    /// <summary>
    /// Which part of the AR view an operation such as a capture covers.
    /// </summary>
    public enum SlotAspect
    {
        All = 0,
        Person,
        Equipment,
        Location,
        Environment,
        Character,
        Set,
        Scene,
        PostFX,
    }
}
