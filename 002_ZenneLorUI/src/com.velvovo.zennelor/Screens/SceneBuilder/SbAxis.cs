/*
 * Names the three axes, X, Y and Z, valued 0 to 2.
 */
namespace VelvoVo.ZenneLor.UI.Screens.SceneBuilder
{
    public enum SbAxis
    {
        X,
        Y,
        Z
    }
}
