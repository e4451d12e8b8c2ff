using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Core.AssetLibrary;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// Repacks the textures this item's materials use, as chosen.
///
/// The source is read again, with its texels, and the plan is worked out off the main
/// thread, to catch an asset reimported while the options were being chosen.
///
/// It refuses while the prefab has unsaved edits or is saving, while the materials are
/// still being read, or while another tool is running.
///
/// Applying refreshes the preview's materials and the library, and reads the textures
/// again so the choices offered match what was made.
/// </summary>
public sealed class ApplyTextureRepackUseCase
{
    private readonly ITextureRepacker _repacker;
    private readonly IItemPreviewer _itemPreviewer;
    private readonly TextureRepackStore _store;
    private readonly ItemReviewStore _itemReviewStore;
    private readonly PrefabEditStore _prefabEditStore;
    private readonly LoadTextureRepackUseCase _loadUseCase;
    private readonly ScanAssetLibraryUseCase _scanAssetLibraryUseCase;
    private readonly SessionStore _sessionStore;
    private readonly ILogger _logger;

    public ApplyTextureRepackUseCase(
        ITextureRepacker repacker, IItemPreviewer itemPreviewer,
        TextureRepackStore store, ItemReviewStore itemReviewStore, PrefabEditStore prefabEditStore,
        LoadTextureRepackUseCase loadUseCase, ScanAssetLibraryUseCase scanAssetLibraryUseCase,
        SessionStore sessionStore, ILogger logger)
    {
        _repacker = repacker;
        _itemPreviewer = itemPreviewer;
        _store = store;
        _itemReviewStore = itemReviewStore;
        _prefabEditStore = prefabEditStore;
        _loadUseCase = loadUseCase;
        _scanAssetLibraryUseCase = scanAssetLibraryUseCase;
        _sessionStore = sessionStore;
        _logger = logger;
    }

    /// <summary>Why <see cref="ExecuteAsync"/> would refuse, or null when it would run.</summary>
    public string? Refusal()
    {
        if (!_sessionStore.IsAdmin) return Localization.Localizable.Text("Editing items is for admins only.");
        if (_store.IsApplying) return Localization.Localizable.Text("It's being repacked.");

        if (_store.IsReading || _store.Analysis is null || _store.LoadedFor is null)
            return Localization.Localizable.Text("Its materials are being read.");

        if (_prefabEditStore.IsDirty || _prefabEditStore.IsSaving)
            return Localization.Localizable.Text("Save first: the repack saves the prefab.");

        if (_prefabEditStore.RunningTool is not null || _prefabEditStore.IsTinting)
            return Localization.Localizable.Text("Another tool is running.");

        if (!Changes()) return Localization.Localizable.Text("Nothing would change: choose less detail for a material, or one whose textures it uses only part of.");

        return null;
    }

    /// <summary>Whether the choices differ from the textures now: at least one map leaving at a lower resolution, or dropping its see-through layer.</summary>
    public bool Changes()
    {
        var analysis = _store.Analysis;
        return analysis is not null && _store.Layouts.Any(pair =>
        {
            // Resolution is only part of what a choice asks for: the see-through layer can
            // leave the colour map at full size, and dropping it is a difference too.
            var material = analysis.Find(pair.Key);
            return !pair.Value.Unchanged
                || (pair.Value.Choice.DropSeeThrough && material is { SeeThrough: > 0 });
        });
    }

    /// <summary>Repack with the chosen options, and preview the result. Success or a reason why this did not happen.</summary>
    public async Task<Result<RepackResultDto>> ExecuteAsync()
    {
        if (Refusal() is { } refusal) return Result<RepackResultDto>.Fail(refusal);

        var clone = _store.LoadedFor!;
        var choices = _store.Choices;

        // The texel counts before and after, from the analysis the options were chosen against.
        var before = TextureRepack.TexelsNow(_store.Analysis!);
        var after = TextureRepack.After(_store.Analysis!, _store.Layouts).Item2;

        _store.BeginApplying();

        try
        {
            // Again, and in full: the compressing needs the texels rather than the
            // summaries, and reading again admits textures reimported since the options
            // were chosen against them.
            var read = _repacker.Read(clone.PrefabPath, withTexels: true);
            if (!read.IsSuccess) return Fail(read.Error);

            var plan = await Task.Run(() =>
            {
                var analysis = TextureRepack.Analyse(read.Value);
                return TextureRepack.Plan(analysis, choices);
            });

            // An item shown while that ran is no longer being looked at.
            if (!ReferenceEquals(clone, _itemReviewStore.ShownClone))
                return Fail(Localization.Localizable.Text("Another item was shown, so nothing was repacked."));

            var result = _repacker.Apply(clone.PrefabPath, plan);
            if (!result.IsSuccess) return Fail(result.Error);

            _store.Applied(result.Value, before, after);

            // The preview's materials and the library are refreshed to match the repacked files.
            _itemReviewStore.MaterialsChanged(_itemPreviewer.DescribeMaterials());

            _logger.Log(
                $"[Repack] {clone.PrefabPath}: {result.Value.Materials} material(s), " +
                $"{result.Value.Textures} texture(s), {result.Value.Meshes} mesh(es) in {result.Value.Folder}; " +
                $"{before:N0} texels to {after:N0}.");

            await _scanAssetLibraryUseCase.ExecuteAsync();
            await _loadUseCase.ExecuteAsync();   // the detail is now what the textures are

            return result;
        }
        catch (System.Exception ex)
        {
            _logger.LogError($"[Repack] Repacking {clone.PrefabPath} failed: {ex}");
            return Fail("Repacking it failed: " + ex.Message);
        }
    }

    private Result<RepackResultDto> Fail(string error)
    {
        _store.ApplyFailed(error);
        return Result<RepackResultDto>.Fail(error);
    }
}
