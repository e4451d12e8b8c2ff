using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// The administrator has chosen how far to compress a material and what to leave out.
///
/// The see-through layer can only be dropped from a material that has one.
/// </summary>
public sealed class ChooseTextureRepackUseCase
{
    private readonly TextureRepackStore _store;
    private readonly SessionStore _sessionStore;

    public ChooseTextureRepackUseCase(TextureRepackStore store, SessionStore sessionStore)
    {
        _store = store;
        _sessionStore = sessionStore;
    }

    public void Execute(string materialId, int divisor, bool dropSeeThrough)
    {
        if (!_sessionStore.IsAdmin || _store.IsBusy || _store.Analysis is null) return;

        var material = _store.Analysis.Find(materialId);
        if (material is null || material.Refusal is not null) return;

        // Only values that are offered: this argument reaches a disk write.
        var choice = new RepackChoice(
            divisor > 0 && System.Array.IndexOf(TextureRepack.Divisors, divisor) < 0 ? 1 : divisor,
            dropSeeThrough && material.SeeThrough > 0);

        _store.Chosen(materialId, choice, TextureRepack.Layout(_store.Analysis, material, choice));
    }
}
