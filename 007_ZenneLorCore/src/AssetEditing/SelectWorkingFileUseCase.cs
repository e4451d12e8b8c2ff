using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// Asks the Editor to highlight a file of the working folder in the Project window.
    /// It's a convenience, not part of the file work, so failing to do it is a warning
    /// rather than an error.
    /// </summary>
    public sealed class SelectWorkingFileUseCase
    {
        private readonly IEditorAssetSelection _editorAssetSelection;
        private readonly WorkingFolderStore _store;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;
        
        /// <param name="editorAssetSelection">Selects assets in the Editor.</param>
        /// <param name="store">Supplies the working folder.</param>
        /// <param name="sessionStore">Supplies the admin access gate.</param>
        /// <param name="logger">Writes the failure warnings.</param>
        public SelectWorkingFileUseCase(
            IEditorAssetSelection editorAssetSelection,
            WorkingFolderStore store,
            SessionStore sessionStore,
            ILogger logger)
        {
            _editorAssetSelection = editorAssetSelection;
            _store = store;
            _sessionStore = sessionStore;
            _logger = logger;
        }
        
        /// <summary>True when a working folder exists and locating a file there is allowed.</summary>
        public bool CanSelect =>
            _sessionStore.IsAdmin && _store.Exists && _store.Path != null &&
            _editorAssetSelection.CanSelectIn(_store.Path);
        
        /// <summary>
        /// Selects the file, when its folder allows. Returns whether the Editor highlighted
        /// it; a rejected path or a refusing Editor logs a warning and returns false.
        /// </summary>
        /// <param name="path">An absolute path to the file.</param>
        public bool Execute(string path)
        {
            if (!CanSelect || string.IsNullOrEmpty(path)) return false;
            
            string assetPath = SourceAssets.InFolder(_store.Path, path);
            if (assetPath == null) return false;
            
            if (_editorAssetSelection.Select(assetPath)) return true;
            
            _logger.LogWarning("[WorkingFolder] The Editor couldn't select " + assetPath + ".");
            return false;
        }
    }
}
