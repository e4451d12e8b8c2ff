namespace VelvoVo.ZenneLor.UI.Screens.SceneBuilder
{
    /// <summary>
    /// Identifies each semantic hair-shape slider.
    /// </summary>
    public enum SbHairShape
    {
        Edge   = 0,
        Radius = 1,
        Tilt   = 2,
        Head   = 3,
        Lift   = 4,
        Height = 5,
    }
}
