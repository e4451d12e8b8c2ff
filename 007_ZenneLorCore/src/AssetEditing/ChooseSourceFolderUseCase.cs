/*
 * Asks for the source folder, saves it to preferences, and reloads it through
 * LoadSourceFolderUseCase. The choosing flag in SourceFolderStore brackets only the picker, so it
 * is ended whether a folder came back, nothing was picked, or the picker threw. A pick that
 * SourceAssets.IsSameFolder finds equal to the default folder is saved as null instead of as the
 * path.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Settings;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// Asks which folder the source files live in. Once told, the app
    /// remembers and lists that folder.
    /// </summary>
    public sealed class ChooseSourceFolderUseCase
    {
        private readonly IFileBrowser _fileBrowser;
        private readonly IAssetFolderPreferences _preferences;
        private readonly SourceFolderStore _store;
        private readonly LoadSourceFolderUseCase _loadSourceFolderUseCase;
        private readonly ILogger _logger;

        public ChooseSourceFolderUseCase(IFileBrowser fileBrowser,
            IAssetFolderPreferences preferences,
            SourceFolderStore store,
            LoadSourceFolderUseCase loadSourceFolderUseCase,
            ILogger logger)
        {
            _fileBrowser = fileBrowser;
            _preferences = preferences;
            _store = store;
            _loadSourceFolderUseCase = loadSourceFolderUseCase;
            _logger = logger;
        }

        public async Task<bool> ExecuteAsync(string title)
        {
            if (_store.IsChoosing)
            {
                return false;
            }

            _store.BeginChoosing();

            string chosen;
            try
            {
                // The picker opens at the current folder only when the store says that folder
                // exists; otherwise no start folder is given.
                chosen = await _fileBrowser.OpenFolderAsync(title, _store.Exists ? _store.Path : null);
            }
            catch (System.Exception exception)
            {
                _logger.LogWarning("[SourceFolder] The folder picker failed: " + exception.Message);
                chosen = null;
            }

            // Called before the empty check, so a cancel or a picker failure also ends the
            // choosing state.
            _store.ChoosingEnded();

            if (string.IsNullOrWhiteSpace(chosen))
            {
                return false;
            }

            bool isTheDefault = SourceAssets.IsSameFolder(chosen, _loadSourceFolderUseCase.DefaultFolder());
            _preferences.SetSourceFolder(isTheDefault ? null : chosen);
            _logger.Log("[SourceFolder] Chose " + chosen + (isTheDefault ? " (the default)" : string.Empty));

            // The load runs after the preference is written, including when the folder already
            // shown is chosen again.
            _loadSourceFolderUseCase.Execute();
            return true;
        }
    }
}
