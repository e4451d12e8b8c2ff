/*
 * Numbers the three axes 0 to 2 in X, Y, Z order.
 */
namespace VelvoVo.ZenneLor.UI.Screens.SceneBuilder
{
    public enum SbAxis
    {
        X = 0,
        Y = 1,
        Z = 2,
    }
}
