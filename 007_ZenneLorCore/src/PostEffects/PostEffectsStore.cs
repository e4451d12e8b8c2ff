using System;
using VelvoVo.ZenneLor.Contracts.PostEffects;
namespace VelvoVo.ZenneLor.Core.PostEffects
{
    /// <summary>
    /// The post-processing the player has dialled in, held in memory so the panel and the
    /// camera controls share one source of truth without pulling on the service.
    /// </summary>
    public sealed class PostEffectsStore
    {
        /// <summary>How close to the standard a value must be before the effect is treated as idle.</summary>
        private const float Tolerance = 0.001f;

        public ColorAdjustmentsState Color { get; private set; } = ColorAdjustmentsState.Default;
        public BloomState Bloom { get; private set; } = BloomState.Default;
        public DistortionState Distortion { get; private set; } = DistortionState.Default;
        public VignetteState Vignette { get; private set; } = VignetteState.Default;

        /// <summary>Fires whenever any effect is set.</summary>
        public event Action? Changed;

        /// <summary>Whether <paramref name="color"/> differs from "no grade at all".</summary>
        public static bool IsActive(ColorAdjustmentsState color)
        {
            var standard = ColorAdjustmentsState.Default;
            return Differs(color.Intensity, standard.Intensity)
                   || Differs(color.Contrast, standard.Contrast)
                   || Differs(color.Exposure, standard.Exposure)
                   || Differs(color.Saturation, standard.Saturation)
                   || color.Tonemapping != standard.Tonemapping
                   || Differs(color.ColorFilter, standard.ColorFilter);
        }

        /// <summary>Whether <paramref name="bloom"/> still has any glow to show.</summary>
        public static bool IsActive(BloomState bloom) => bloom.Intensity > Tolerance;

        /// <summary>Whether <paramref name="distortion"/> warps or smears the picture.</summary>
        public static bool IsActive(DistortionState distortion)
            => Math.Abs(distortion.Intensity) > Tolerance
               || distortion.Blur - DistortionState.Default.Blur > Tolerance;

        /// <summary>Whether <paramref name="vignette"/> still darkens the corners.</summary>
        public static bool IsActive(VignetteState vignette) => vignette.Intensity > Tolerance;

        public bool IsColorActive => IsActive(Color);
        public bool IsBloomActive => IsActive(Bloom);
        public bool IsDistortionActive => IsActive(Distortion);
        public bool IsVignetteActive => IsActive(Vignette);

        /// <summary>How many effects are doing anything right now.</summary>
        public int ActiveEffectCount
            => (IsColorActive ? 1 : 0) + (IsBloomActive ? 1 : 0)
               + (IsDistortionActive ? 1 : 0) + (IsVignetteActive ? 1 : 0);

        internal void SetColor(ColorAdjustmentsState state)
        {
            Color = state;
            Changed?.Invoke();
        }

        internal void SetBloom(BloomState state)
        {
            Bloom = state;
            Changed?.Invoke();
        }

        internal void SetDistortion(DistortionState state)
        {
            Distortion = state;
            Changed?.Invoke();
        }

        internal void SetVignette(VignetteState state)
        {
            Vignette = state;
            Changed?.Invoke();
        }

        private static bool Differs(float value, float standard) => Math.Abs(value - standard) > Tolerance;

        private static bool Differs(Contracts.Equipment.Rgba value, Contracts.Equipment.Rgba standard)
            => Differs(value.R, standard.R) || Differs(value.G, standard.G)
                                            || Differs(value.B, standard.B) || Differs(value.A, standard.A);
    }
}
