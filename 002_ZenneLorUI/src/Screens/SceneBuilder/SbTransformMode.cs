/*
 * Lists five transform modes with explicit values 0 through 4.
 */
namespace VelvoVo.ZenneLor.UI.Screens.SceneBuilder
{
    public enum SbTransformMode
    {
        Scale     = 0,
        Position  = 1,
        Rotate    = 2,
        Shoulders = 3,
        HideHair  = 4,
    }
}
