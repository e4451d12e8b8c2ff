using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// The registry's folders of the item assets: finding the one behind a DVC-backed folder, registering it from its DVC pointer, and linking items to it.
    public sealed class RegistryFolders
    {
        private readonly IItemAdminRepository _itemAdminRepository;
        private readonly ISourceFiles _sourceFiles;
        private readonly AssetLibraryStore _store;
        private readonly ILogger _logger;

        public RegistryFolders(IItemAdminRepository itemAdminRepository, ISourceFiles sourceFiles, AssetLibraryStore store, ILogger logger)
        {
            _itemAdminRepository = itemAdminRepository;
            _sourceFiles = sourceFiles;
            _store = store;
            _logger = logger;
        }

        /// The id of the registry folder for a repository-relative path, and the folder as the registry wrote it (which can differ by leading or trailing slashes).
        public async Task<(string folderId, string storedPath)> FindAsync(string dvcFolder)
        {
            if (string.IsNullOrEmpty(dvcFolder)) return (null, null);
            var folders = await _itemAdminRepository.ListAssetFoldersAsync();
            if (!folders.IsSuccess) { _logger.LogWarning("[AssetLibrary] Couldn't load the registry's asset folders: " + folders.Error); return (null, null); }
            var folder = folders.Value.FirstOrDefault(folder =>
                folder?.id != null && !string.IsNullOrWhiteSpace(folder.path)
                && string.Equals(AssetIndex.NormalFolder(folder.path), dvcFolder, StringComparison.OrdinalIgnoreCase));
            return folder != null ? (folder.id, folder.path) : (null, null);
        }

        /// Registers a DVC-backed folder in the registry from the pointer DVC wrote: its content hash, and the S3 key built from the remote the repository's DVC config names.
        public async Task<Result<AssetFolderDto>> RecordAsync(DvcPointer pointer)
        {
            var configPath = DvcFiles.ConfigPath(_store.Repository); // The repository's DVC config names where the pointers' S3 keys are read from ('.dvc/config').
            var remoteUrl = configPath != null ? DvcFiles.RemoteUrlOf(_sourceFiles.ReadText(configPath)) : null;
            var contentHash = DvcFiles.ContentHashOf(pointer?.Md5);
            var s3Key = DvcFiles.S3KeyOf(remoteUrl, pointer?.Md5);
            if (pointer == null || contentHash == null || s3Key == null) return Result<AssetFolderDto>.Fail("its pointer has no folder hash (" + (pointer?.Md5 ?? "none") + ")");
            if (remoteUrl == null) _logger.LogWarning("[AssetLibrary] No DVC remote found in " + configPath + ": " + pointer.Folder + "'s S3 key is " + s3Key + ", without the remote's path.");

            var recorded = await _itemAdminRepository.RegisterAssetFolderAsync(new NewAssetFolderDto { Path = pointer.Folder, ContentHash = contentHash, S3Key = s3Key, FileCount = pointer.Files });
            if (!recorded.IsSuccess) return Result<AssetFolderDto>.Fail(recorded.ServerMessage ?? recorded.Error);
            _logger.Log("[AssetLibrary] Recorded the DVC folder " + pointer.Folder + " in the registry (" + recorded.Value.id + ", " + s3Key + ").");
            return recorded;
        }

        /// The id of the folder — the registry's one, or, if DVC has a pointer for it that the registry doesn't know, whatever RecordAsync registers it with.
        /// Fails when the library knows no pointer for the folder (it isn't DVC's) or the registry will have no record of it.
        public async Task<(string folderId, string storedPath, bool recorded, string problem)> FindOrRecordAsync(string dvcFolder)
        {
            var known = await FindAsync(dvcFolder);
            if (known.folderId != null) return (known.folderId, known.storedPath, false, null);
            var pointer = dvcFolder != null ? _store.Index.FindFolder(dvcFolder)?.Pointer : null;
            if (pointer == null) return (null, null, false, null);
            var recorded = await RecordAsync(pointer);
            return recorded.IsSuccess ? (recorded.Value.id, recorded.Value.path ?? pointer.Folder, true, null) : (null, null, false, recorded.Error);
        }

        /// Links the unchanged assets' items under a DVC folder that have no folder yet to it in the registry, recording the folder first if DVC is the only place it's
        /// recorded.
        public async Task<bool> LinkItemsAsync(string dvcFolder, List<string> notes, List<string> problems)
        {
            var items = _store.Index.Entries.Where(entry =>
                entry.Kind == AssetChangeKind.Unchanged && entry.Item is { } && AssetPaths.IsAtOrUnder(entry.Path, dvcFolder))
                .Select(entry => entry.Item).Where(item => item.AssetFolderPath == null).GroupBy(item => item.Id).Select(group => group.First()).ToList();
            if (items.Count == 0) return false;
            var folder = await FindOrRecordAsync(dvcFolder);
            if (folder.folderId == null) { problems.Add(string.Join(", ", items.Select(item => item.Name)) + " couldn't be linked to the folder in the registry (" + (folder.problem ?? "DVC has no pointer for it") + ")"); return false; }
            if (folder.recorded) notes.Add("The registry has a record of the folder now: push its pointer to main, or dvc-sync takes the record off again.");

            var linked = new List<string>();
            foreach (var item in items)
            {
                var done = await _itemAdminRepository.AssignAssetFolderAsync(item.Id, folder.folderId);
                if (done.IsSuccess) linked.Add(item.Name);
                else problems.Add(item.Name + " couldn't be linked to the folder in the registry (" + (done.ServerMessage ?? done.Error) + ")");
            }
            if (linked.Count > 0)
            {
                notes.Add("Linked " + string.Join(", ", linked) + " to it in the registry.");
                _logger.Log("[AssetLibrary] Linked " + string.Join(", ", linked) + " to the DVC folder " + dvcFolder + " in the registry.");
            }
            return linked.Count > 0;
        }
    }
}
