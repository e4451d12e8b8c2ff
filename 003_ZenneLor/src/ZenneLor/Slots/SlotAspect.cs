namespace VelvoVo.ZenneLor.Contracts.Slots;

/// <summary>
/// What a slot asks for out of the participant's equippables.
/// </summary>
public enum SlotAspect
{
    All,
    Person,
    Equipment,
    Location,
    Environment,
    Character,
    Set,
    Scene,
    PostFX
}
