/*
 * Records a colour-adjustment state in the shared PostEffectsStore, which raises Changed, then
 * passes the same state to the camera service.
 */
using VelvoVo.ZenneLor.Contracts.PostEffects;
namespace VelvoVo.ZenneLor.Core.PostEffects
{
    /// <summary>Applies a colour-adjustment state — stores it and pushes it to the camera.</summary>
    public sealed class SetColorAdjustmentsUseCase
    {
        private readonly PostEffectsStore _store;
        private readonly IPostEffectsService _service;

        public SetColorAdjustmentsUseCase(PostEffectsStore store, IPostEffectsService service)
        {
            _store = store;
            _service = service;
        }

        public void Execute(ColorAdjustmentsState state)
        {
            // The store is set first, so IsColorActive already reflects the new grade when the
            // camera applies it.
            _store.SetColor(state);
            _service.ApplyColorAdjustments(state);
        }
    }
}
