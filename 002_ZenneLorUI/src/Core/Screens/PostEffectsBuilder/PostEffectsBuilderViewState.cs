/*
 * Holds one snapshot of the post-effects builder screen: the selected effect, the settings for
 * each effect, the feature-bar counts and the set of active effects, each set once through init
 * and falling back to its preset when omitted.
 */
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.PostEffects;
using VelvoVo.ZenneLor.UI.Components;

namespace VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder
{
    public sealed class PostEffectsBuilderViewState
    {
        /// <summary>
        /// This has no initializer, so it keeps PeEffect's default value unless a caller sets it.
        /// </summary>
        public PeEffect ActiveEffect { get; init; }
        public ColorAdjustmentsState Color { get; init; } = ColorAdjustmentsState.Default;
        public BloomState Bloom { get; init; } = BloomState.Default;
        public DistortionState Distortion { get; init; } = DistortionState.Default;
        public VignetteState Vignette { get; init; } = VignetteState.Default;
        public FeatureBarCounts FeatureCounts { get; init; } = FeatureBarCounts.None;
        // Active effects get their own PostFX card under the Library collapse toggle (DESIGN_01_SPEC §8.6 / DD-069).
        public IReadOnlyCollection<PeEffect> ActiveEffects { get; init; } = System.Array.Empty<PeEffect>();
    }
}
