/*
 * Writes the distortion state to PostEffectsStore, which raises Changed, then passes it unchanged
 * to the service, in the same order as the other panel use cases.
 */
using VelvoVo.ZenneLor.Contracts.PostEffects;

namespace VelvoVo.ZenneLor.Core.PostEffects
{
    public sealed class SetDistortionUseCase
    {
        readonly PostEffectsStore _store;
        readonly IPostEffectsService _service;

        public SetDistortionUseCase(PostEffectsStore store, IPostEffectsService service)
        {
            _store = store;
            _service = service;
        }

        public void Execute(DistortionState state)
        {
            _store.SetDistortion(state);
            _service.ApplyDistortion(state);
        }
    }
}
