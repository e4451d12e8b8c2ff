/*
 * Updates the vignette in the store and then applies it through the service, with no range check,
 * so values pass through exactly as received.
 */
using VelvoVo.ZenneLor.Contracts.PostEffects;

namespace VelvoVo.ZenneLor.Core.PostEffects
{
    public sealed class SetVignetteUseCase
    {
        readonly PostEffectsStore _store;
        readonly IPostEffectsService _service;

        public SetVignetteUseCase(PostEffectsStore store, IPostEffectsService service)
        {
            _store = store;
            _service = service;
        }

        public void Execute(VignetteState state)
        {
            _store.SetVignette(state);
            _service.ApplyVignette(state);
        }
    }
}
