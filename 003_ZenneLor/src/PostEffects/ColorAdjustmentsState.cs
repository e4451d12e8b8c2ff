/*
 * Holds the color-adjustment post-processing settings as an immutable value, built either through
 * the positional constructor or with init-only properties, and carried in PostFxSettingsDto beside
 * the other effect blocks.
 */
using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Contracts.PostEffects
{
    public readonly struct ColorAdjustmentsState
    {
        public ColorAdjustmentsState(Rgba colorFilter, float intensity, float contrast, float exposure,
            float saturation, bool tonemapping)
        {
            ColorFilter = colorFilter;
            Intensity = intensity;
            Contrast = contrast;
            Exposure = exposure;
            Saturation = saturation;
            Tonemapping = tonemapping;
        }

        /// <summary>
        /// The object initializer bypasses the positional constructor. Unlike
        /// default(ColorAdjustmentsState), which leaves Tonemapping false and ColorFilter unset,
        /// this turns Tonemapping on and sets a white filter.
        /// </summary>
        public static ColorAdjustmentsState Default => new ColorAdjustmentsState
        {
            ColorFilter = Rgba.White,
            Intensity = 0f,
            Contrast = 0f,
            Exposure = 0f,
            Saturation = 0f,
            Tonemapping = true,
        };

        public Rgba ColorFilter { get; init; }
        public float Intensity { get; init; }
        public float Contrast { get; init; }
        public float Exposure { get; init; }
        public float Saturation { get; init; }
        public bool Tonemapping { get; init; }
    }
}
