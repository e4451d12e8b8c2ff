namespace VelvoVo.ZenneLor.Contracts.Slots;

/// <summary>
/// Every asset-carrier slot, in the order the avatar-side registry
/// enumerates them.
/// </summary>
public enum Slot
{
    Hair,
    Eyes,
    Features,
    Makeup,
    Ears,
    FacialHair,
    Mouth,
    Wings,
    Hat,
    Mask,
    Neck,
    Shoulders,
    Armor,
    HandR,
    HandL,
    BackLeft,
    BackLeftUp,
    Back,
    BackUp,
    BackRight,
    BackRightUp,
    Overcoat,
    Undershirt,
    Background,
    Furniture,
    Foreground,
    WallFixtures,
    Weather,
    Spells,
    Auras,
    Halo
}
