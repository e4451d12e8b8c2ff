using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Contracts.PostEffects
{
    // The Bloom post-processing settings. Defaults collapse the bloom —
    // Intensity at zero — so a fresh (or reset) page behaves as though this
    // effect were never there.
    public readonly struct BloomState
    {
        public BloomState(float intensity, float threshold, Rgba tint, float scatter, float dirtIntensity)
        {
            Intensity = intensity;
            Threshold = threshold;
            Tint = tint;
            Scatter = scatter;
            DirtIntensity = dirtIntensity;
        }

        public static BloomState Default => new BloomState
        {
            Intensity = 0f,
            Threshold = 0.9f,
            Tint = Rgba.White,
            Scatter = 0.7f,
            DirtIntensity = 0f,
        };

        public float Intensity { get; init; }
        public float Threshold { get; init; }
        public Rgba Tint { get; init; }
        public float Scatter { get; init; }
        public float DirtIntensity { get; init; }
    }
}
