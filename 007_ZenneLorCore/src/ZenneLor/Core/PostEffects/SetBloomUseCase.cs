/*
 * Records a new bloom state in PostEffectsStore, which raises Changed, and then hands the same
 * state to the effects service, with no validation or comparison.
 */
using VelvoVo.ZenneLor.Contracts.PostEffects;

namespace VelvoVo.ZenneLor.Core.PostEffects
{
    public sealed class SetBloomUseCase
    {
        readonly PostEffectsStore _store;
        readonly IPostEffectsService _service;

        public SetBloomUseCase(PostEffectsStore store, IPostEffectsService service)
        {
            _store = store;
            _service = service;
        }

        public void Execute(BloomState state)
        {
            _store.SetBloom(state);
            _service.ApplyBloom(state);
        }
    }
}
