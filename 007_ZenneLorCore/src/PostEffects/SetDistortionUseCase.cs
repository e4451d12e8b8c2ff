/*
 * Records a distortion state in PostEffectsStore and then hands the same state to the camera
 * service, without checking or adjusting it.
 */
using VelvoVo.ZenneLor.Contracts.PostEffects;
namespace VelvoVo.ZenneLor.Core.PostEffects
{
    /// <summary>Applies a distortion state — stores it and pushes it to the camera.</summary>
    public sealed class SetDistortionUseCase
    {
        private readonly PostEffectsStore _store;
        private readonly IPostEffectsService _service;

        public SetDistortionUseCase(PostEffectsStore store, IPostEffectsService service)
        {
            _store = store;
            _service = service;
        }

        public void Execute(DistortionState state)
        {
            // The store treats distortion as active when intensity is beyond ±0.001 or blur is
            // more than 0.001 above its default.
            _store.SetDistortion(state);
            _service.ApplyDistortion(state);
        }
    }
}
