/*
 * Names four post-effect categories: color, bloom, distortion and vignette.
 */
namespace VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder
{
    public enum PeEffect
    {
        Color,
        Bloom,
        Distortion,
        Vignette
    }
}
