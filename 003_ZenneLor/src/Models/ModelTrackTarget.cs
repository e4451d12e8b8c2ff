namespace VelvoVo.ZenneLor.Contracts.Models;

/// <summary>
/// What an animation track drives.
/// </summary>
public enum ModelTrackTarget
{
    Position,
    Rotation,
    Scale,
    BlendShape
}
