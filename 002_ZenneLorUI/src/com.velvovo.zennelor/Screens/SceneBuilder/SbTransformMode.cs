/*
 * Names three transform modes, Scale, Position and Rotate, valued 0 to 2.
 */
namespace VelvoVo.ZenneLor.UI.Screens.SceneBuilder
{
    public enum SbTransformMode
    {
        Scale,
        Position,
        Rotate
    }
}
