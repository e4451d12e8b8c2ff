/*
 * Finds the folder that holds the shown review item's source assets and reports it to
 * SourceFolderStore. A configured preference wins; otherwise the default is the item's folder when
 * it is on disk, or else the repository's assets folder. FindItemFolder sorts the item's folder
 * into one state: not linked, no checkout, pulled, not pulled or missing.
 */
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Settings;
using VelvoVo.ZenneLor.Core.ItemReview;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>Loads the open source asset's folder, and whether this machine still has the working copy.</summary>
public sealed class LoadSourceFolderUseCase
{
    private readonly ILocalFolders _localFolders;
    private readonly IAssetFolderPreferences _preferences;
    private readonly SourceFolderStore _store;
    private readonly ItemReviewStore _itemReviewStore;

    public LoadSourceFolderUseCase(
        ILocalFolders localFolders,
        IAssetFolderPreferences preferences,
        SourceFolderStore store,
        ItemReviewStore itemReviewStore)
    {
        this._localFolders = localFolders;
        this._preferences = preferences;
        this._store = store;
        this._itemReviewStore = itemReviewStore;
    }

    public void Execute()
    {
        string? repository = this._localFolders.FindAssetRepository();
        string? configured = this._preferences.GetSourceFolder();
        string? folder = configured ?? this.DefaultFolder(repository);
        // The folder is null only when no preference is set and no repository is found. The third
        // argument is true when the folder is a computed default rather than a configured one.
        this._store.Loaded(
            folder,
            folder != null && this._localFolders.Exists(folder),
            configured == null,
            repository);
    }

    public string? DefaultFolder()
        => this.DefaultFolder(this._localFolders.FindAssetRepository());

    public ItemFolder FindItemFolder()
        => this.FindItemFolder(this._localFolders.FindAssetRepository());

    private string? DefaultFolder(string? repository)
    {
        if (repository == null)
        {
            return null;
        }

        ItemFolder itemFolder = this.FindItemFolder(repository);
        // Only a Pulled item folder is used; in every other state the default falls back to the
        // repository's assets folder.
        return itemFolder.State == ItemFolderState.Pulled
            ? itemFolder.Folder
            : SourceAssets.InFolder(repository, SourceAssets.RepositoryAssetsFolder);
    }

    private ItemFolder FindItemFolder(string? repository)
    {
        // Null when the shown item is not found or has no asset folder path, which gives
        // NotLinked.
        string? registryPath = this._itemReviewStore.Find(this._itemReviewStore.ShownItemId)?.AssetFolderPath;
        if (registryPath == null)
        {
            return new ItemFolder
            {
                State = ItemFolderState.NotLinked,
                Repository = repository,
            };
        }

        if (repository == null)
        {
            return new ItemFolder
            {
                State = ItemFolderState.NoCheckout,
                RegistryPath = registryPath,
            };
        }

        string holdingFolder = SourceAssets.InFolder(repository, SourceAssets.RepositoryAssetsFolder);

        // The path under the assets folder comes first, so it wins when both exist; candidates
        // that InFolder gives as null are dropped.
        var candidates = new[]
        {
            SourceAssets.InFolder(holdingFolder, registryPath),
            SourceAssets.InFolder(repository, registryPath),
        }.Where(folder => folder != null).ToList();

        string? folderOnDisk = candidates.FirstOrDefault(folder => this._localFolders.Exists(folder));
        if (folderOnDisk != null)
        {
            return new ItemFolder
            {
                State = ItemFolderState.Pulled,
                RegistryPath = registryPath,
                Folder = folderOnDisk,
                Repository = repository,
            };
        }

        // The folder is absent, but a sibling "<folder>.dvc" file exists. For example, assets/x is
        // missing while assets/x.dvc is present, so the state is NotPulled and DvcFile is that
        // path relative to the repository.
        string? missingFolder = candidates.FirstOrDefault(folder => this._localFolders.FileExists(folder + ".dvc"));
        if (missingFolder != null)
        {
            return new ItemFolder
            {
                State = ItemFolderState.NotPulled,
                RegistryPath = registryPath,
                Folder = missingFolder,
                Repository = repository,
                DvcFile = SourceAssets.RelativeFolder(missingFolder, repository) + ".dvc",
            };
        }

        // Reached when neither candidate folder nor its .dvc file is found.
        return new ItemFolder
        {
            State = ItemFolderState.Missing,
            RegistryPath = registryPath,
            Repository = repository,
        };
    }
}
