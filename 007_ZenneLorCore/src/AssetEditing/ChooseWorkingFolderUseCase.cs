/*
 * Asks for a working folder, saves it to preferences unless it matches the default from
 * ILocalFolders, and reloads it through LoadWorkingFolderUseCase. WorkingFolderStore's choosing
 * flag blocks a second picker. That flag is ended right after the picker returns or throws, before
 * the result is looked at. The private IsSameFolder decides whether the pick is the default.
 */
using System;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Settings;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// Asks for a working folder, then keeps it for next time.
    /// Picking the shipped folder again clears the preference, so the default is
    /// never filed away as a choice.
    /// </summary>
    public sealed class ChooseWorkingFolderUseCase
    {
        private readonly IFileBrowser _fileBrowser;
        private readonly ILocalFolders _localFolders;
        private readonly IAssetFolderPreferences _preferences;
        private readonly WorkingFolderStore _store;
        private readonly LoadWorkingFolderUseCase _loadWorkingFolderUseCase;
        private readonly ILogger _logger;

        public ChooseWorkingFolderUseCase(IFileBrowser fileBrowser,
            ILocalFolders localFolders,
            IAssetFolderPreferences preferences,
            WorkingFolderStore store,
            LoadWorkingFolderUseCase loadWorkingFolderUseCase,
            ILogger logger)
        {
            _fileBrowser = fileBrowser;
            _localFolders = localFolders;
            _preferences = preferences;
            _store = store;
            _loadWorkingFolderUseCase = loadWorkingFolderUseCase;
            _logger = logger;
        }

        /// <returns>True when a folder was chosen; false when nothing was picked.</returns>
        public async Task<bool> ExecuteAsync(string title)
        {
            // A second call while the picker is open returns false at once, without touching the
            // store.
            if (_store.IsChoosing)
            {
                return false;
            }

            _store.BeginChoosing();

            string chosen;
            try
            {
                // The picker starts at the current folder only if the store reports that it
                // exists; otherwise no start folder is given.
                chosen = await _fileBrowser.OpenFolderAsync(title, _store.Exists ? _store.Path : null);
            }
            catch (Exception exception)
            {
                _logger.LogWarning("[WorkingFolder] The folder picker failed: " + exception.Message);
                chosen = null;
            }

            // Ended before the result is checked, so a cancel or a picker exception also leaves
            // the choosing state.
            _store.ChoosingEnded();

            if (string.IsNullOrWhiteSpace(chosen))
            {
                return false;
            }

            bool isTheDefault = IsSameFolder(chosen, _localFolders.DefaultWorkingFolder);
            _preferences.SetWorkingFolder(isTheDefault ? null : chosen);
            _logger.Log("[WorkingFolder] Chose " + chosen + (isTheDefault ? " (the default)" : string.Empty));

            // The folder is reloaded after the preference is written, even when the same folder is
            // chosen again.
            _loadWorkingFolderUseCase.Execute();
            return true;
        }

        private static bool IsSameFolder(string first, string second)
        {
            // A null on either side gives false, so a missing default never matches a pick.
            if (first == null || second == null)
            {
                return false;
            }

            // Only trailing slashes and backslashes are trimmed, and case is ignored: "C:\Items\"
            // equals "c:\items", but "C:/Items" doesn't equal "C:\Items".
            return string.Equals(first.TrimEnd('\\', '/'), second.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
