using System;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// The chosen Source and where its Assets folder is, as the rest of the code reads it.
    /// </summary>
    public sealed class SourceFolderStore
    {
        /// <summary>The Assets folder as an absolute path, or <c>null</c> when there's no Source.</summary>
        public string Path { get; private set; }
        
        /// <summary>Whether that folder exists on disk.</summary>
        public bool Exists { get; private set; }
        
        /// <summary>Whether the folder is the editing folder inside the Repository's own Assets.</summary>
        public bool IsDefault { get; private set; }
        
        /// <summary>The Source's location as the registry words it — its repository and folder.</summary>
        public string AssetRepository { get; private set; }

        /// <summary>True while a Source folder is being chosen.</summary>
        public bool IsChoosing { get; private set; }

        public event Action Changed;
        
        internal void Loaded(string path, bool exists, bool isDefault, string assetRepository)
        {
            Path = path;
            Exists = exists;
            IsDefault = isDefault;
            AssetRepository = assetRepository;
            Changed?.Invoke();
        }

        internal void BeginChoosing()
        {
            IsChoosing = true;
            Changed?.Invoke();
        }

        internal void ChoosingEnded()
        {
            IsChoosing = false;
            Changed?.Invoke();
        }
    }
}
