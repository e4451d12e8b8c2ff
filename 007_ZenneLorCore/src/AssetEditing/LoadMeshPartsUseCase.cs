using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>Loads the meshes the model is made of, and offers up the one to load.</summary>
public sealed class LoadMeshPartsUseCase
{
    private readonly IMeshSplitter _meshSplitter;
    private readonly ColourSplitStore _store;
    private readonly ItemReviewStore _itemReviewStore;
    private readonly SessionStore _sessionStore;

    public LoadMeshPartsUseCase(IMeshSplitter meshSplitter, ColourSplitStore store, ItemReviewStore itemReviewStore, SessionStore sessionStore)
    {
        this._meshSplitter = meshSplitter;
        this._store = store;
        this._itemReviewStore = itemReviewStore;
        this._sessionStore = sessionStore;
    }

    public void Execute()
    {
        // Admin-only.
        if (!this._sessionStore.IsAdmin)
        {
            return;
        }

        // The scene is only ever loaded for the model on screen, and reloaded when that changes.
        ItemCloneDto? clone = this._itemReviewStore.ShownClone is { ShowsStandIn: false } loaded ? loaded : null;
        if (ReferenceEquals(clone, this._store.LoadedFor))
        {
            return;
        }

        // A preview is of parts that are about to go.
        if (this._store.IsPreviewing || this._store.IsGrouping)
        {
            this._meshSplitter.EndPreview();
        }

        var parts = clone == null
            ? []
            : this._meshSplitter.ListParts();
        this._store.PartsLoaded(clone, parts, LargestPart(parts));
    }

    /// <summary>
    /// Offered up rather than forced on — a mesh's importance isn't something this app can
    /// know, but the biggest is the one to reach for.
    /// </summary>
    public static string? LargestPart(IReadOnlyList<MeshPartDto>? parts)
        => parts?.OrderByDescending(part => part.Triangles).FirstOrDefault()?.Id;
}
