/*
 * Lets the user pick the DVC program file and keeps it only after asking IDvcClient for its
 * version succeeds. BeginChoosing marks DvcStore, and the choice then ends in Chosen or
 * ChooseFailed. ChooseFailed gets null when nothing was picked and a message when the program
 * wouldn't run. The path is saved to preferences only on success.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Settings;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// Points the app at a <c>dvc.exe</c>, checked to actually run before the
    /// app keeps it.
    /// </summary>
    public sealed class ChooseDvcUseCase
    {
        private readonly IFileBrowser _fileBrowser;
        private readonly IDvcClient _dvcClient;
        private readonly IAssetFolderPreferences _preferences;
        private readonly DvcStore _store;
        private readonly ILogger _logger;

        public ChooseDvcUseCase(IFileBrowser fileBrowser,
            IDvcClient dvcClient,
            IAssetFolderPreferences preferences,
            DvcStore store,
            ILogger logger)
        {
            _fileBrowser = fileBrowser;
            _dvcClient = dvcClient;
            _preferences = preferences;
            _store = store;
            _logger = logger;
        }

        public async Task<bool> ExecuteAsync(string title)
        {
            // Refused while a choice or a pull is running, so a second picker can't open and the
            // program can't change during a pull.
            if (_store.IsChoosing || _store.IsPulling)
            {
                return false;
            }

            _store.BeginChoosing();

            string chosen;
            try
            {
                // No starting folder is given to the picker.
                chosen = await _fileBrowser.OpenSingleFileAsync(title, null);
            }
            catch (System.Exception exception)
            {
                // A picker exception is logged and then treated like a cancel, so it also ends in
                // ChooseFailed(null).
                _logger.LogWarning("[DVC] The file picker failed: " + exception.Message);
                chosen = null;
            }

            if (string.IsNullOrWhiteSpace(chosen))
            {
                _store.ChooseFailed(null);
                return false;
            }

            // Running the chosen file for its version is the check; its error goes only to the
            // log, and the store gets a plain message.
            Result<string> version = await _dvcClient.VersionAsync(chosen);
            if (!version.IsSuccess)
            {
                _logger.LogWarning("[DVC] " + chosen + " doesn't run as DVC: " + version.Error);
                _store.ChooseFailed(Localizable.Text("That program doesn't run as DVC."));
                return false;
            }

            _preferences.SetDvcProgram(chosen);
            _logger.Log("[DVC] Located " + chosen + " (DVC " + version.Value + ")");
            _store.Chosen(chosen);
            return true;
        }
    }
}
