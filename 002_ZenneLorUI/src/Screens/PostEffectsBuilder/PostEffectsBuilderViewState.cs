using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.PostEffects;
using VelvoVo.ZenneLor.UI.Components;

namespace VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder
{
    // The whole PostFX builder's projected state — which effect is being edited, each
    // effect's current values, and the Feature bar's summary counts. Rebuilt by the
    // presenter on every change, applied in one place by the view.
    public sealed class PostEffectsBuilderViewState
    {
        public PeEffect ActiveEffect { get; init; }
        public ColorAdjustmentsState Color { get; init; } = ColorAdjustmentsState.Default;
        public BloomState Bloom { get; init; } = BloomState.Default;
        public DistortionState Distortion { get; init; } = DistortionState.Default;
        public VignetteState Vignette { get; init; } = VignetteState.Default;
        public FeatureBarCounts FeatureCounts { get; init; } = FeatureBarCounts.None;

        /// The effects toggled on — the rail greys the tabs that aren't in this list.
        public IReadOnlyCollection<PeEffect> ActiveEffects { get; init; } = System.Array.Empty<PeEffect>();
    }
}
