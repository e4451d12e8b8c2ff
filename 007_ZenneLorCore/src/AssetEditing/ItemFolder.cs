namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// Whether an item's folder has been filled in, and the registry's word for it.
    /// </summary>
    public sealed class ItemFolder
    {
        public ItemFolderState State { get; init; }
        
        /// <summary>The folder as the registry words it — dvc_packages/Walnut.</summary>
        public string RegistryPath { get; init; }
        
        /// <summary>The folder on disk; <c>null</c> when the checkout has no such folder.</summary>
        public string Folder { get; init; }
        
        /// <summary>The repository the folder belongs to; <c>null</c> when it has none.</summary>
        public string Repository { get; init; }
        
        /// <summary>The .dvc file that tracks the folder; <c>null</c> when there is none.</summary>
        public string DvcFile { get; init; }
    }
}
