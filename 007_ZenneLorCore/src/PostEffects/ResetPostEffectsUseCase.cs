/*
 * Returns colour, bloom, distortion and vignette to their Default states, one effect at a time,
 * each written first to the shared PostEffectsStore and then to the camera service.
 */
using VelvoVo.ZenneLor.Contracts.PostEffects;
namespace VelvoVo.ZenneLor.Core.PostEffects
{
    /// <summary>Puts every effect back on its standard and undoes it on the camera.</summary>
    public sealed class ResetPostEffectsUseCase
    {
        private readonly PostEffectsStore _store;
        private readonly IPostEffectsService _service;

        public ResetPostEffectsUseCase(PostEffectsStore store, IPostEffectsService service)
        {
            _store = store;
            _service = service;
        }

        public void Execute()
        {
            // Each store setter raises Changed, so listeners get four separate notifications, and
            // the earlier ones arrive while later effects still hold their old values.
            _store.SetColor(ColorAdjustmentsState.Default);
            _service.ApplyColorAdjustments(ColorAdjustmentsState.Default);

            _store.SetBloom(BloomState.Default);
            _service.ApplyBloom(BloomState.Default);

            _store.SetDistortion(DistortionState.Default);
            _service.ApplyDistortion(DistortionState.Default);

            _store.SetVignette(VignetteState.Default);
            _service.ApplyVignette(VignetteState.Default);
        }
    }
}
