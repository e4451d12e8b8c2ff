/*
 * Works out the working folder from the saved preference, or the default when none is set, asks
 * ILocalFolders to create it, and hands the store the folder, whether it was the default, whether
 * it succeeded, and any error.
 */
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Settings;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// Loads the chosen (or default) working folder, and makes sure it exists.
/// </summary>
public sealed class LoadWorkingFolderUseCase
{
    private readonly ILocalFolders _localFolders;
    private readonly IAssetFolderPreferences _preferences;
    private readonly WorkingFolderStore _store;
    private readonly ILogger _logger;

    public LoadWorkingFolderUseCase(
        ILocalFolders localFolders,
        IAssetFolderPreferences preferences,
        WorkingFolderStore store,
        ILogger logger)
    {
        this._localFolders = localFolders;
        this._preferences = preferences;
        this._store = store;
        this._logger = logger;
    }

    public void Execute()
    {
        string? chosen = this._preferences.GetWorkingFolder();
        // A whitespace-only preference counts as unset.
        bool fallback = string.IsNullOrWhiteSpace(chosen);
        string folder = fallback ? this._localFolders.DefaultWorkingFolder : chosen!;

        Result<bool> created = this._localFolders.Create(folder);
        if (!created.IsSuccess)
        {
            this._logger.LogWarning($"[WorkingFolder] Couldn't make {folder}: {created.Error}");
            // On failure the store still gets the folder and fallback flag, with the error, so
            // both paths report the same details.
            this._store.Loaded(folder, fallback, false, created.Error);
            return;
        }

        // Only a true Value is logged; success with false logs nothing.
        if (created.Value)
        {
            this._logger.Log($"[WorkingFolder] Made {folder}");
        }

        this._store.Loaded(folder, fallback, true, null);
    }
}
