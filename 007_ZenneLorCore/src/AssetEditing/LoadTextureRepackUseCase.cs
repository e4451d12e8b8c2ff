using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// Works out the choices to offer for the item the administrator is looking at.
///
/// The options are worked out rather than hard-coded: each item's materials use their
/// own textures.
/// </summary>
public sealed class LoadTextureRepackUseCase
{
    private readonly ITextureRepacker _repacker;
    private readonly TextureRepackStore _store;
    private readonly ItemReviewStore _itemReviewStore;
    private readonly SessionStore _sessionStore;
    private readonly ILogger _logger;

    public LoadTextureRepackUseCase(
        ITextureRepacker repacker, TextureRepackStore store,
        ItemReviewStore itemReviewStore, SessionStore sessionStore, ILogger logger)
    {
        _repacker = repacker;
        _store = store;
        _itemReviewStore = itemReviewStore;
        _sessionStore = sessionStore;
        _logger = logger;
    }

    public async Task ExecuteAsync()
    {
        if (!_sessionStore.IsAdmin || _store.IsApplying) return;

        var clone = _itemReviewStore.ShownClone;
        if (clone is null || clone.ShowsStandIn || string.IsNullOrEmpty(clone.PrefabPath))
        {
            _store.Cleared();
            return;
        }

        _store.BeginReading(clone);

        try
        {
            var read = _repacker.Read(clone.PrefabPath, false);
            if (!read.IsSuccess)
            {
                _store.ReadFailed(read.Error);
                return;
            }

            var (analysis, choices, layouts) = await Task.Run(() => Plan(read.Value));

            // An item shown while that ran is no longer being looked at.
            if (!ReferenceEquals(clone, _itemReviewStore.ShownClone)) return;

            _store.Read(analysis, choices, layouts);
        }
        catch (Exception ex)
        {
            _logger.LogError($"[Repack] Reading {clone.PrefabPath} failed: {ex}");
            _store.ReadFailed("Reading it failed: " + ex.Message);
        }
    }

    public void Clear()
    {
        if (!_store.IsApplying) _store.Cleared();
    }

    /// <summary>The analysis, each material's default choice, and the resizes those choices ask for.</summary>
    private static (RepackAnalysis, IReadOnlyDictionary<string, RepackChoice>, IReadOnlyDictionary<string, RepackLayout>) Plan(RepackSourceDto source)
    {
        var analysis = TextureRepack.Analyse(source);
        var choices = new Dictionary<string, RepackChoice>();
        var layouts = new Dictionary<string, RepackLayout>();

        foreach (var material in analysis.Materials)
        {
            // Full resolution, dropping the see-through layer where the material has one.
            var choice = new RepackChoice(1, dropSeeThrough: material.SeeThrough > 0);
            choices[material.Id] = choice;

            var layout = TextureRepack.Layout(analysis, material, choice);
            if (layout is not null) layouts[material.Id] = layout;
        }

        return (analysis, choices, layouts);
    }
}
