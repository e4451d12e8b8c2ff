/*
 * Stores the colour adjustments first, so Changed listeners see them before IPostEffectsService
 * applies the same state. The call is made even when nothing differs.
 */
using VelvoVo.ZenneLor.Contracts.PostEffects;

namespace VelvoVo.ZenneLor.Core.PostEffects
{
    public sealed class SetColorAdjustmentsUseCase
    {
        readonly PostEffectsStore _store;
        readonly IPostEffectsService _service;

        public SetColorAdjustmentsUseCase(PostEffectsStore store, IPostEffectsService service)
        {
            _store = store;
            _service = service;
        }

        public void Execute(ColorAdjustmentsState state)
        {
            _store.SetColor(state);
            _service.ApplyColorAdjustments(state);
        }
    }
}
