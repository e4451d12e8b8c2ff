using VelvoVo.ZenneLor.Contracts.PostEffects;
namespace VelvoVo.ZenneLor.Core.PostEffects
{
    /// <summary>Applies a bloom / light-trail state — stores it and pushes it to the camera.</summary>
    public sealed class SetBloomUseCase
    {
        private readonly PostEffectsStore _store;
        private readonly IPostEffectsService _service;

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
