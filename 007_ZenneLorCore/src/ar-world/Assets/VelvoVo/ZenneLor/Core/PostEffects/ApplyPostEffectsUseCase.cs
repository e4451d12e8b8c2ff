/*
 * Sets four post-effect states in a fixed order: color adjustments, bloom, distortion, then
 * vignette. For each effect it first records the state in PostEffectsStore and then applies it
 * through IPostEffectsService.
 */
using VelvoVo.ZenneLor.Contracts.PostEffects;

namespace VelvoVo.ZenneLor.Core.PostEffects
{
    public sealed class ApplyPostEffectsUseCase
    {
        readonly PostEffectsStore _store;
        readonly IPostEffectsService _service;

        public ApplyPostEffectsUseCase(PostEffectsStore store, IPostEffectsService service)
        {
            _store = store;
            _service = service;
        }

        public void Execute(
            ColorAdjustmentsState color,
            BloomState bloom,
            DistortionState distortion,
            VignetteState vignette)
        {
            // The store is set before the service call. If an Apply call throws, the store already
            // holds that effect's state, and the later effects are neither stored nor applied.
            _store.SetColor(color);
            _service.ApplyColorAdjustments(color);

            _store.SetBloom(bloom);
            _service.ApplyBloom(bloom);

            _store.SetDistortion(distortion);
            _service.ApplyDistortion(distortion);

            _store.SetVignette(vignette);
            _service.ApplyVignette(vignette);
        }
    }
}
