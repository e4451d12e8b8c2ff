using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.PostEffects;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;
using ILogger = VelvoVo.ZenneLor.Contracts.Logging.ILogger;

namespace VelvoVo.ZenneLor.Runtime.Adapters.PostEffects
{
    /// <summary>
    /// Unity implementation of <see cref="IPostEffectsService"/>. Looks the
    /// overrides up on the Global Volume profile, applies state based on the
    /// DTO slider values, and exposes nothing else — slider panels are pure UI
    /// bound to this service's API.
    ///
    /// The overrides are resolved once in the constructor. If an override isn't
    /// present on the profile the corresponding field stays null and Apply for
    /// that effect is a silent no-op.
    /// </summary>
    public sealed class UnityPostEffectsService : IPostEffectsService
    {
        private readonly ILogger _logger;

        private readonly DepthOfField _dof;
        private readonly ColorAdjustments _colorAdj;
        private readonly Vignette _vignette;
        private readonly Bloom _bloom;
        private readonly Tonemapping _toneMap;
        private readonly LensDistortion _distortion;

        public UnityPostEffectsService(VolumeProfile profile, ILogger logger)
        {
            _logger = logger;

            if (profile == null)
            {
                _logger?.LogWarning("[PostEffects] No VolumeProfile — every post-effect Apply call "
                    + "will be a no-op.");
                return;
            }

            profile.TryGet(out _dof);
            profile.TryGet(out _colorAdj);
            profile.TryGet(out _vignette);
            profile.TryGet(out _bloom);
            profile.TryGet(out _toneMap);
            profile.TryGet(out _distortion);

            if (_dof == null || _colorAdj == null || _vignette == null ||
                _bloom == null || _toneMap == null || _distortion == null)
            {
                _logger?.LogWarning("[PostEffects] One or more URP overrides missing on the global "
                    + "volume profile — affected sliders will be no-ops.");
            }
        }

        public void ApplyColorAdjustments(ColorAdjustmentsState state)
        {
            if (_colorAdj != null)
            {
                var baseColor = ToColor(state.ColorFilter);
                // The filter colour is scaled by 2^intensity; alpha keeps the picked value.
                var scale = Mathf.Pow(2f, state.Intensity);
                var composed = baseColor * scale;
                composed.a = baseColor.a;
                _colorAdj.colorFilter.Override(composed);

                _colorAdj.contrast.Override(state.Contrast);

                _colorAdj.postExposure.Override(state.Exposure);

                _colorAdj.saturation.Override(state.Saturation);
            }

            if (_toneMap != null)
            {
                // DTO 'tonemapping' bool maps directly onto URP's TonemappingMode enum.
                _toneMap.mode.Override(state.Tonemapping ? TonemappingMode.Neutral : TonemappingMode.None);
            }
        }

        public void ApplyBloom(BloomState state)
        {
            if (_bloom == null) return;

            _bloom.intensity.Override(state.Intensity);
            _bloom.threshold.Override(state.Threshold);
            _bloom.tint.Override(ToColor(state.Tint));
            _bloom.scatter.Override(state.Scatter);
            _bloom.dirtIntensity.Override(state.DirtIntensity);
        }

        public void ApplyDistortion(DistortionState state)
        {
            if (_distortion != null)
            {
                _distortion.intensity.Override(state.Intensity);
                _distortion.center.Override(new Vector2(DistortionState.ViewportCenter + state.CenterOffsetX,
                                                        DistortionState.ViewportCenter + state.CenterOffsetY));
                _distortion.scale.Override(state.Scale);
                _distortion.xMultiplier.Override(1f);
                _distortion.yMultiplier.Override(1f);
            }

            // The DTO 'blur' float drops straight into DepthOfField.focalLength.
            if (_dof != null)
            {
                _dof.focalLength.Override(state.Blur);
            }
        }

        public void ApplyDistortionCenter(float centerX, float centerY)
        {
            if (_distortion == null)
                return;
            _distortion.center.Override(new Vector2(centerX, centerY));
        }

        public void ApplyVignette(VignetteState state)
        {
            if (_vignette == null) return;

            _vignette.intensity.Override(state.Intensity);
            _vignette.smoothness.Override(state.Smoothness);
            _vignette.rounded.Override(state.Rounded);
            _vignette.color.Override(ToColor(state.Color));
        }

        // ---- helpers ----

        private static Color ToColor(Rgba packed)
        {
            return new Color(packed.R, packed.G, packed.B, packed.A);
        }
    }
}
