/*
 * Renames a material file used by the prefab being edited, for admins. CanRename and Refusal share
 * the same gates: admin, a material at the path that can be edited, no unsaved edits, and nothing
 * busy. Refusal adds checks on the name and on clashes. ExecuteAsync runs Refusal again and
 * renames through IPrefabEditor. It then re-reads the prefab into PrefabEditStore, refreshes the
 * preview and the review store's material list, and awaits a rescan of the asset library.
 */
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.AssetLibrary;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    public sealed class RenameMaterialUseCase
    {
        readonly IPrefabEditor _prefabEditor;
        readonly IItemPreviewer _itemPreviewer;
        readonly PrefabEditStore _store;
        readonly ItemReviewStore _itemReviewStore;
        readonly ScanAssetLibraryUseCase _scanAssetLibraryUseCase;
        readonly SessionStore _sessionStore;
        readonly ILogger _logger;

        public RenameMaterialUseCase(IPrefabEditor prefabEditor, IItemPreviewer itemPreviewer, PrefabEditStore store,
            ItemReviewStore itemReviewStore, ScanAssetLibraryUseCase scanAssetLibraryUseCase,
            SessionStore sessionStore, ILogger logger)
        {
            _prefabEditor = prefabEditor;
            _itemPreviewer = itemPreviewer;
            _store = store;
            _itemReviewStore = itemReviewStore;
            _scanAssetLibraryUseCase = scanAssetLibraryUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        public bool CanRename(string materialPath)
        {
            var material = _store.MaterialAt(materialPath);
            // This is Refusal without the name checks, so a button can be enabled before a name is
            // typed.
            return _sessionStore.IsAdmin && material != null && material.CanEdit && !_store.IsDirty && !Busy();
        }

        // Why the material can't be given this name, or null when it can: kept apart from the
        // change so the form can say it while the admin types.
        public string Refusal(string materialPath, string name)
        {
            if (!_sessionStore.IsAdmin)
                return Localizable.Text("Editing prefabs is for admins only.");
            var material = _store.MaterialAt(materialPath);
            if (material == null)
                return Localizable.Text("Choose a slot with a material.");
            if (!material.CanEdit)
                return Localizable.Text("Only materials in the working folder can be renamed: give the slot a copy first.");
            if (_store.IsDirty)
                return Localizable.Text("Save first: renaming changes the material's file.");
            if (Busy())
                return Localizable.Text("Another change is under way.");

            // Surrounding spaces are ignored, and a null name becomes null, so it falls into the
            // "Give it a name" branch.
            name = name?.Trim();
            if (string.IsNullOrEmpty(name))
                return Localizable.Text("Give it a name.");
            // Example: "Red/Blue" and ".hidden" are both refused. "Red.Blue" passes, since only a
            // leading dot is barred.
            if (name.IndexOfAny(Unsafe) >= 0 || name.StartsWith(".", StringComparison.Ordinal))
                return Localizable.Text("A name can't have / \\ : * ? \" < > | in it or start with a dot.");

            // Example: "Assets/Work\Mats\Old.mat" with name "Red" gives
            // "Assets/Work/Mats/Red.mat". The material's own path is skipped, so changing only the
            // case of its own name is not a clash. With no saved prefab, nothing can clash.
            var renamed = FolderOf(material.Path) + "/" + name + ".mat";
            var taken = (_store.Saved?.Materials ?? Array.Empty<PrefabMaterialDto>())
                .Any(other => other.Path != material.Path
                    && string.Equals(other.Path, renamed, StringComparison.OrdinalIgnoreCase));
            return taken ? Localizable.Text("There's a material of that name beside it already.") : null;
        }

        public async Task<Result<string>> ExecuteAsync(string materialPath, string name)
        {
            var refusal = Refusal(materialPath, name);
            if (refusal != null)
            {
                // The store records the refusal only for admins; others just get the failed
                // result.
                if (_sessionStore.IsAdmin) _store.EditFailed(refusal);
                return Result<string>.Fail(refusal);
            }

            var material = _store.MaterialAt(materialPath);
            name = name.Trim();
            // The same name after trimming succeeds without touching the file. The comparison is
            // case-sensitive, so a change of case alone goes on to rename.
            if (name == material.Name) return Result<string>.Ok(material.Path);

            // On success, result.Value is the new path, and this same result is what ExecuteAsync
            // returns.
            var result = _prefabEditor.RenameMaterial(material.Path, name);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"[PrefabEdit] Renaming {material.Path} to '{name}' failed: {result.Error}");
                _store.EditFailed(result.Error);
                return result;
            }
            _logger.Log($"[PrefabEdit] Renamed {material.Path} to {result.Value}.");

            // Read the prefab again so the saved state shows the renamed material, and say so.
            var read = _prefabEditor.Read(_store.PrefabPath);
            // If the re-read fails, the store keeps its old saved state, but the preview, material
            // list and rescan still run.
            if (read.IsSuccess)
                _store.SaveDone(read.Value, $"Renamed {material.Name} to {name}: a bundle built from it carries the new name.");

            // Previews _store.Saved, which is the re-read prefab only when the read above
            // succeeded.
            _prefabEditor.Preview(_store.Saved);
            _itemReviewStore.MaterialsChanged(_itemPreviewer.DescribeMaterials());

            // The rescan is awaited, so the library reflects the new file name before the caller
            // sees success.
            await _scanAssetLibraryUseCase.ExecuteAsync();
            return result;
        }

        bool Busy()
        {
            return _store.IsSaving || _store.IsTinting || _store.RunningTool.HasValue;
        }

        static string FolderOf(string path)
        {
            // Example: "Mats\Old.mat" gives "Mats". A path with no slash gives "", which makes the
            // renamed path "/Red.mat".
            var normal = (path ?? string.Empty).Replace('\\', '/');
            var slash = normal.LastIndexOf('/');
            return slash < 0 ? string.Empty : normal.Substring(0, slash);
        }

        static readonly char[] Unsafe = { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };
    }
}
