/*
 * Stores a vignette state in PostEffectsStore, raising Changed, and pushes it to the camera
 * service.
 */
using VelvoVo.ZenneLor.Contracts.PostEffects;
namespace VelvoVo.ZenneLor.Core.PostEffects
{
    /// <summary>Applies a vignette state — stores it and pushes it to the camera.</summary>
    public sealed class SetVignetteUseCase
    {
        private readonly PostEffectsStore _store;
        private readonly IPostEffectsService _service;

        public SetVignetteUseCase(PostEffectsStore store, IPostEffectsService service)
        {
            _store = store;
            _service = service;
        }

        public void Execute(VignetteState state)
        {
            // After this, IsVignetteActive is true only if intensity exceeds 0.001; an intensity
            // of 0.0005 counts as idle.
            _store.SetVignette(state);
            _service.ApplyVignette(state);
        }
    }
}
