/*
 * Lets an admin pick the local checkout the asset library reads from, then rescans the library.
 * The store's choosing flag is raised before the folder picker opens and cleared once it returns,
 * so a second call made meanwhile is refused. A picker failure is logged and counts as a cancel. A
 * folder that matches the default checkout is saved as a null preference rather than as a path.
 */
using System;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Settings;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// <summary>
    /// Points the library manager at the local checkout it reads from.
    /// </summary>
    public sealed class ChooseAssetRepositoryUseCase
    {
        private readonly IFileBrowser _fileBrowser;
        private readonly IAssetFolderPreferences _preferences;
        private readonly AssetLibraryStore _store;
        private readonly ScanAssetLibraryUseCase _scanAssetLibraryUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public ChooseAssetRepositoryUseCase(
            IFileBrowser fileBrowser,
            IAssetFolderPreferences preferences,
            AssetLibraryStore store,
            ScanAssetLibraryUseCase scanAssetLibraryUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _fileBrowser = fileBrowser;
            _preferences = preferences;
            _store = store;
            _scanAssetLibraryUseCase = scanAssetLibraryUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        public async Task<bool> ExecuteAsync(string title)
        {
            // Refuses non-admins, a second picker while one is open, and any choice while the
            // store is busy.
            if (!_sessionStore.IsAdmin || _store.IsChoosingRepository || _store.IsBusy) return false;

            _store.BeginChoosingRepository();
            string? chosen;
            // The picker opens at the current repository folder.
            try { chosen = await _fileBrowser.OpenFolderAsync(title, _store.Repository); }
            catch (Exception exception)
            {
                _logger.LogWarning("[AssetLibrary] The folder picker failed: " + exception.Message);
                chosen = null;
            }
            // Reached whether the picker returned or threw, so the choosing flag is always cleared
            // before any early return.
            _store.RepositoryChoiceEnded();
            if (string.IsNullOrWhiteSpace(chosen)) return false;

            //  Choosing the default checkout clears the stored preference.
            var theDefault = SourceAssets.IsSameFolder(chosen, _scanAssetLibraryUseCase.DefaultRepository());
            _preferences.SetModelRoot(theDefault ? null : chosen);
            _logger.Log($"[AssetLibrary] Chose {chosen} as the checkout{(theDefault ? " (the one found)" : string.Empty)}");

            // Rescans only after the preference is saved, so the scan uses the new checkout.
            await _scanAssetLibraryUseCase.ExecuteAsync();
            return true;
        }
    }
}
