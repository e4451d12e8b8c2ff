using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Contracts.PostEffects
{
    // The Vignette post-processing settings. Defaults collapse the frame-edge
    // darkening — Intensity at zero — so a fresh (or reset) page behaves as
    // though the Vignette weren't there at all, matching the collapsed Bloom
    // defaults.
    public readonly struct VignetteState
    {
        public VignetteState(float intensity, float smoothness, bool rounded, Rgba color)
        {
            Intensity = intensity;
            Smoothness = smoothness;
            Rounded = rounded;
            Color = color;
        }

        public static VignetteState Default => new VignetteState
        {
            Intensity = 0f,
            Smoothness = 0.2f,
            Rounded = false,
            Color = new Rgba(0f, 0f, 0f, 1f),
        };

        public float Intensity { get; init; }
        public float Smoothness { get; init; }
        public bool Rounded { get; init; }
        public Rgba Color { get; init; }
    }
}
