using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.AssetLibrary;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.ItemReview
{
    /// <summary>
    /// Changes the open registry item's draft: its name, description,
    /// licence, credits and choices in full, and its icon
    /// (set to <see cref="EditRegistryItemUseCase.ChooseIconFileAsync"/>'s
    /// file, or to the selected prefab's own working-copy thumbnail via
    /// <see cref="UsePrefabThumbnailAsync"/>). Nothing is
    /// written until <see cref="SaveRegistryItemUseCase"/>; reverting puts
    /// the draft back to the record's own values.
    /// </summary>
    public sealed class EditRegistryItemUseCase
    {
        /// <summary>The largest icon file accepted.</summary>
        public const int MaxIconBytes = 8 * 1024 * 1024;
        private readonly IFileBrowser _fileBrowser;
        private readonly ISourceFiles _sourceFiles;
        private readonly IPrefabEditor _prefabEditor;
        private readonly RunPrefabToolUseCase _runToolUseCase;
        private readonly RegistryItemEditStore _store;
        private readonly AssetLibraryStore _libraryStore;
        private readonly SessionStore _sessionStore;

        public EditRegistryItemUseCase(IFileBrowser fileBrowser, ISourceFiles sourceFiles, IPrefabEditor prefabEditor, RunPrefabToolUseCase runToolUseCase, RegistryItemEditStore store, AssetLibraryStore libraryStore, SessionStore sessionStore)
        { _fileBrowser = fileBrowser; _sourceFiles = sourceFiles; _prefabEditor = prefabEditor; _runToolUseCase = runToolUseCase; _store = store; _libraryStore = libraryStore; _sessionStore = sessionStore; }

        public bool CanEdit => _sessionStore.IsAdmin && _store.Draft != null
            && !_store.IsSaving && !_store.IsLoading;

        // ---- the draft's controls ---------------------------------------

        public void SetName(string name) => Change(draft => draft.Name = name ?? string.Empty);
        public void SetDescription(string description) => Change(draft => draft.Description = description ?? string.Empty);
        public void SetLicense(string licenseId) => Change(draft => draft.LicenseId = string.IsNullOrEmpty(licenseId) ? null : licenseId);
        public void SetAttribution(string text) => Change(draft => draft.AttributionText = text ?? string.Empty);

        /// <summary>One slot's entry, has it or not.</summary>
        public void SetSlot(string slotId, bool has) => Change(draft => draft.SlotIds = Toggled(draft.SlotIds, slotId, has));
        /// <summary>One category's entry, has it or not.</summary>
        public void SetCategory(int categoryId, bool has) => Change(draft => draft.CategoryIds = Toggled(draft.CategoryIds, categoryId, has));
        /// <summary>One workflow tag's entry, applied or not.</summary>
        public void SetFlag(int flagId, bool has) => Change(draft => draft.FlagIds = Toggled(draft.FlagIds, flagId, has));

        /// <summary>Puts the draft back to the record's own values.</summary>
        public void Revert() { if (CanEdit && _store.Record != null) _store.Edited(RegistryItemDraft.Of(_store.Record)); }

        // ---- the icon: a file, or a prefab's own thumbnail --------------

        /// <summary>Asks for an image and, if one's picked, sets it as the
        /// item's icon for its next save.</summary>
        public async Task ChooseIconFileAsync(string title)
        {
            if (!CanEdit || _store.IsMakingIcon) return;
            var path = await _fileBrowser.OpenSingleFileAsync(title, new[] { "png", "jpg", "jpeg" });
            if (string.IsNullOrEmpty(path) || !CanEdit) return;

            var bytes = _sourceFiles.ReadBytes(path);
            if (bytes == null || bytes.Length == 0)
            { _store.EditFailed(Path.GetFileName(path) + " couldn't be read."); return; }
            if (bytes.Length > MaxIconBytes)
            { _store.EditFailed(Localizable.Text("That image is over 8 MB: choose a smaller one.")); return; }

            var jpeg = path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase);
            SetIcon(bytes, jpeg ? "image/jpeg" : "image/png", Path.GetFileName(path));
        }

        /// <summary>Why a prefab can't be the item's icon, or null: it has no
        /// prefab here, or none of its thumbnail and nothing to make one of.</summary>
        public string PrefabThumbnailRefusal(AssetEntry prefab)
        {
            if (prefab is null || prefab.Kind != AssetKind.Prefab || prefab.Path is null)
                return Localizable.Text("It has no prefab here.");
            if (HasThumbnail(prefab) || CanMakeThumbnail(prefab)) return null;
            return Localizable.Text("Its prefab has no thumbnail: show its working copy (W) to make one.");
        }

        /// <summary>Makes the selected prefab's own working-copy thumbnail
        /// (Make Thumbnail) if it has none, and sets it as the item's
        /// icon for its next save.</summary>
        public async Task UsePrefabThumbnailAsync(AssetEntry prefab)
        {
            if (!CanEdit || _store.IsMakingIcon || PrefabThumbnailRefusal(prefab) != null) return;

            if (!HasThumbnail(prefab))
            {
                _store.MakingIcon(true);
                var made = await _runToolUseCase.RunAsync(PrefabTool.MakeThumbnail);
                _store.MakingIcon(false);
                if (!made.IsSuccess || !HasThumbnail(prefab))
                { _store.EditFailed(made.IsSuccess ? Localizable.Text("Its thumbnail wasn't made.") : made.Error); return; }
            }

            var png = _prefabEditor.ReadThumbnail(FileOf(prefab));
            if (!png.IsSuccess || png.Value is null)
            { _store.EditFailed(png.Error ?? Localizable.Text("Its thumbnail couldn't be read.")); return; }

            SetIcon(png.Value, "image/png", prefab.Name + "'s thumbnail");
        }

        private bool HasThumbnail(AssetEntry prefab) => FileOf(prefab) is not null
            && _prefabEditor.HasThumbnail(FileOf(prefab));

        private bool CanMakeThumbnail(AssetEntry prefab) =>
            prefab.InWorkspace && _runToolUseCase.CanRun(PrefabTool.MakeThumbnail);

        private string FileOf(AssetEntry prefab)
        {
            var root = prefab.InWorkspace ? _libraryStore.WorkingRoot : _libraryStore.AssetsRoot;
            return root is null ? null : SourceAssets.Join(root, prefab.Path);
        }

        private void SetIcon(byte[] bytes, string type, string source)
        {
            Change(draft => { draft.NewIcon = bytes; draft.NewIconType = type; draft.NewIconSource = source; });
        }

        // ---- plumbing ----------------------------------------------------

        private void Change(Action<RegistryItemDraft> change)
        {
            if (!CanEdit) return;
            var draft = _store.Draft.Copy();
            change(draft);
            _store.Edited(draft);
        }

        private static IReadOnlyList<T> Toggled<T>(IReadOnlyList<T> list, T value, bool has)
        {
            var result = (list ?? System.Array.Empty<T>()).Where(each => !EqualityComparer<T>.Default.Equals(each, value)).ToList();
            if (has) result.Add(value);
            return result;
        }
    }
}
