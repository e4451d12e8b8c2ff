/*
 * Holds the last state set for each panel and raises Changed on every setter call, even when the
 * value has not changed. The active checks compare the current state against defaults or zero
 * using a 0.001 tolerance, and ActiveEffectCount adds them into a number from 0 to 4.
 */
using System;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.PostEffects;

namespace VelvoVo.ZenneLor.Core.PostEffects
{
    // The current state of the four post-effect panels.
    public sealed class PostEffectsStore
    {
        /// <summary>
        /// Differs treats values within this margin as equal, so Differs(1.0005, 1.0) is false.
        /// </summary>
        const float Tolerance = 0.001f;

        public ColorAdjustmentsState Color { get; private set; } = ColorAdjustmentsState.Default;
        public BloomState Bloom { get; private set; } = BloomState.Default;
        public DistortionState Distortion { get; private set; } = DistortionState.Default;
        public VignetteState Vignette { get; private set; } = VignetteState.Default;

        public event Action Changed;

        // Per-panel active states. A changed blur counts toward the distortion panel's active
        // state even at zero intensity.
        public bool IsColorActive
        {
            get
            {
                // A difference in any scalar field or colour-filter channel makes the panel
                // active. Tonemapping is compared exactly.
                var standard = ColorAdjustmentsState.Default;
                return Differs(Color.Intensity, standard.Intensity)
                       || Differs(Color.Contrast, standard.Contrast)
                       || Differs(Color.Exposure, standard.Exposure)
                       || Differs(Color.Saturation, standard.Saturation)
                       || Color.Tonemapping != standard.Tonemapping
                       || Differs(Color.ColorFilter, standard.ColorFilter);
            }
        }

        /// <summary>
        /// Bloom and vignette test intensity against zero, so a negative intensity counts as
        /// inactive.
        /// </summary>
        public bool IsBloomActive => Bloom.Intensity > Tolerance;

        /// <summary>
        /// Uses the absolute value, so a distortion intensity of -0.5 counts as active.
        /// </summary>
        public bool IsDistortionActive =>
            Math.Abs(Distortion.Intensity) > Tolerance
            || Differs(Distortion.Blur, DistortionState.Default.Blur);

        public bool IsVignetteActive => Vignette.Intensity > Tolerance;

        public int ActiveEffectCount =>
            (IsColorActive ? 1 : 0) + (IsBloomActive ? 1 : 0)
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

        static bool Differs(float value, float standard) => Math.Abs(value - standard) > Tolerance;

        static bool Differs(Rgba value, Rgba standard) =>
            Differs(value.R, standard.R) || Differs(value.G, standard.G)
            || Differs(value.B, standard.B) || Differs(value.A, standard.A);
    }
}
