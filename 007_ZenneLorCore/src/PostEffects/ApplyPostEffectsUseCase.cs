using VelvoVo.ZenneLor.Contracts.PostEffects;

namespace VelvoVo.ZenneLor.Core.PostEffects;

/// <summary>
/// Applies a chosen set of post effects: updates the store + pushes to the engine
/// service. Used by the boot lifecycle (restore from disk) and by the
/// UI when the user changes a value.
/// </summary>
public sealed class ApplyPostEffectsUseCase
{
    private readonly PostEffectsStore _store;
    private readonly IPostEffectsService _service;

    public ApplyPostEffectsUseCase(PostEffectsStore store, IPostEffectsService service)
    {
        _store = store;
        _service = service;
    }

    public void Execute(
        ColorAdjustmentsState color,
        BloomState            bloom,
        DistortionState       distortion,
        VignetteState         vignette)
    {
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
