namespace VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder
{
    /// <summary>
    /// Identifies which post-FX the two-column layout is currently editing.
    /// The integer value doubles as the active-effect Toggle index (Color =
    /// 0, Bloom = 1, Distortion = 2, Vignette = 3).
    /// </summary>
    public enum PeEffect
    {
        Color     = 0,
        Bloom     = 1,
        Distortion = 2,
        Vignette  = 3,
    }
}
