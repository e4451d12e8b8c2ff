/*
 * Turns the chosen model in the working folder into a prefab, or the chosen prefab into a named
 * variant, through the prefab editor, then rescans the library and selects what was made. A model
 * with more than one mesh goes through a parts choice first. StartPrefabAsync opens the parts
 * store with every mesh ticked and previews it, SetIncluded changes the ticks and previews again,
 * and MakeFromPartsAsync closes the choice and makes the prefab from the ticked meshes. The
 * library store's selected entry and busy state, and the parts store's open state, ticked set and
 * model key, are shared by all of these steps. Each make calls Begin on the store, and FinishAsync
 * then ends it with Finished or, through Fail, Failed.
 */
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static VelvoVo.ZenneLor.Core.AssetLibrary.AssetPaths;
using static VelvoVo.ZenneLor.Core.AssetLibrary.ModelTrees;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// <summary>
    /// Makes a prefab of the chosen model, or a variant of the chosen prefab.
    /// </summary>
    public sealed class MakePrefabUseCase
    {
        private readonly IPrefabEditor _prefabEditor;
        private readonly AssetLibraryStore _store;
        /// <summary>
        /// Holds the open parts choice: the model's key and name, its mesh tree and the ticked mesh
        /// paths. IsOpen gates SetIncluded, MakeFromPartsAsync and ClosePartsChoice.
        /// </summary>
        private readonly ModelPartsStore _partsStore;
        /// <summary>
        /// The scan runs after a make so that the new prefab is in the index before the select use
        /// case picks it.
        /// </summary>
        private readonly ScanAssetLibraryUseCase _scanAssetLibraryUseCase;
        private readonly SelectAssetUseCase _selectAssetUseCase;
        private readonly ShowWorkspacePrefabUseCase _showWorkspacePrefabUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public MakePrefabUseCase(IPrefabEditor prefabEditor,
                                 AssetLibraryStore store,
                                 ModelPartsStore partsStore,
                                 ScanAssetLibraryUseCase scanAssetLibraryUseCase,
                                 SelectAssetUseCase selectAssetUseCase,
                                 ShowWorkspacePrefabUseCase showWorkspacePrefabUseCase,
                                 SessionStore sessionStore,
                                 ILogger logger)
        {
            _prefabEditor = prefabEditor;
            _store = store;
            _partsStore = partsStore;
            _scanAssetLibraryUseCase = scanAssetLibraryUseCase;
            _selectAssetUseCase = selectAssetUseCase;
            _showWorkspacePrefabUseCase = showWorkspacePrefabUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>
        /// True only for an admin session with the store not busy, a model chosen inside the
        /// working folder and a working root set; see Can.
        /// </summary>
        public bool CanMakePrefab => Can(AssetKind.Model);

        /// <summary>
        /// Whether starting a prefab would be acted on. False while the choice of meshes is
        /// already open.
        /// </summary>
        public bool CanStartPrefab => CanMakePrefab && !_partsStore.IsOpen;
        /// <summary>
        /// Does the same check as CanMakePrefab, but for a chosen prefab.
        /// </summary>
        public bool CanMakeVariant => Can(AssetKind.Prefab);

        /// <summary>The chosen model, in the working folder; null unless there is one.</summary>
        public AssetEntry? ChosenModel
        {
            get
            {
                AssetEntry? entry = _store.SelectedEntry;
                // Unlike CanMakePrefab, this does not look at admin rights or whether the store is
                // busy.
                return entry != null && entry.Kind == AssetKind.Model && entry.InWorkspace ? entry : null;
            }
        }

        /// <summary>The first free name counting on from the chosen prefab, or null.</summary>
        public string? SuggestedVariantName()
        {
            AssetEntry? original = _store.SelectedEntry;
            if (original == null || original.Kind != AssetKind.Prefab) return null;
            // The loop starts at 2, so for a prefab named Chair the first suggestion is "Chair 2",
            // then "Chair 3" if that exists in the same folder. It stops at the first name with no
            // index entry.
            for (int number = 2;; number++)
            {
                string candidate = $"{original.Name} {number}";
                if (!PrefabExists(original.Folder, candidate)) return candidate;
            }
        }

        /// <summary>Why no variant can take this name, or null when it can.</summary>
        public string? NameRefusal(string? name)
        {
            AssetEntry? original = _store.SelectedEntry;
            // Trimming first means a name of only spaces counts as empty, and the name is checked
            // in the same form that MakeVariantAsync trims it to.
            name = name?.Trim();
            if (string.IsNullOrEmpty(name)) return Localizable.Text("Give it a name.");
            if (name.IndexOfAny(Unsafe) >= 0 || name.StartsWith(".", StringComparison.Ordinal))
            {
                return Localizable.Text("A name can't have / \\ : * ? \" < > | in it or start with a dot.");
            }
            // Only the chosen entry's folder is searched for a clash. The check is skipped when
            // nothing is selected.
            if (original != null && PrefabExists(original.Folder, name)) return Localizable.Text("There's a prefab of that name beside it already.");
            return null;
        }

        /// <summary>
        /// Makes a prefab of the chosen model. With one mesh that's the whole model already;
        /// with more the view opens first, so their picking has something to show.
        /// </summary>
        public async Task<Result<string>> StartPrefabAsync()
        {
            // CanStartPrefab also refuses while the parts choice is already open, so a second
            // start fails here with the no-model message.
            if (!CanStartPrefab) return Result<string>.Fail(Localizable.Text("Choose a model in the working folder."));
            AssetEntry model = _store.SelectedEntry!;

            // The model's tree is read from its full path under the working root. A failure is
            // recorded on the store through Fail.
            Result<ModelTreeDto> tree = _prefabEditor.ReadModel(SourceAssets.Join(_store.WorkingRoot!, model.Path));
            if (!tree.IsSuccess) return Fail(tree.Error!);

            // A tree with the meshes Body and Wheel gives two paths and opens the choice. A single
            // mesh goes straight to MakePrefabAsync with null, which means all meshes.
            IReadOnlyList<string> meshes = MeshPaths(tree.Value);
            if (meshes.Count == 0) return Fail(Localizable.Text("It has no meshes."));
            if (meshes.Count == 1) return await MakePrefabAsync(null);

            // The choice opens with every mesh ticked, in an ordinal set like the one SetIncluded
            // builds.
            _partsStore.Opened(model.Key, model.Name, tree.Value, new HashSet<string>(meshes, StringComparer.Ordinal));
            Preview();
            // A success with a null path means the parts choice opened and no prefab was made yet.
            return Result<string>.Ok(null);
        }

        /// <summary>Ticks a mesh, or one whole branch of the tree, in or out.</summary>
        public void SetIncluded(string? path, bool include)
        {
            if (!_partsStore.IsOpen || path == null) return;
            // A new set is built and handed over through IncludedChanged instead of editing the
            // store's set.
            HashSet<string> included = new HashSet<string>(_partsStore.Included, StringComparer.Ordinal);
            // This yields the mesh itself or every mesh in a branch. Adding a present path or
            // removing an absent one does nothing, so ticking a half-ticked branch ticks all of
            // it.
            foreach (string each in MeshPathsUnder(_partsStore.Tree!, path))
            {
                if (include) included.Add(each);
                else included.Remove(each);
            }
            _partsStore.IncludedChanged(included);
            Preview();
        }

        /// <summary>Makes a prefab of the ticked meshes, and hands the view back.</summary>
        public async Task<Result<string>> MakeFromPartsAsync()
        {
            if (!_partsStore.IsOpen) return Result<string>.Fail(Localizable.Text("Choose a model in the working folder."));
            if (_partsStore.Included.Count == 0) return Result<string>.Fail(Localizable.Text("Tick a mesh to make a prefab of."));

            IReadOnlyCollection<string> included = _partsStore.Included;
            // The selection may have moved to another asset while picking. The view is handed back
            // before that is refused.
            bool chosen = _store.SelectedEntry?.Key == _partsStore.ModelKey;
            ClosePartsChoice();
            if (!chosen) return Result<string>.Fail(Localizable.Text("Choose a model in the working folder."));

            // MakePrefabAsync checks CanMakePrefab again against the selected entry, which here is
            // the model whose key matched.
            return await MakePrefabAsync(included);
        }

        /// <summary>Hands the view back, and tidies up what the preview made along the way.</summary>
        public void ClosePartsChoice()
        {
            // This does nothing when no choice is open, so it can be called again after
            // MakeFromPartsAsync has already closed the choice.
            if (!_partsStore.IsOpen) return;
            _prefabEditor.EndModelPreview();
            _partsStore.Closed();
        }

        /// <summary>Shows what's picked in the model's own slot; says when it can't.</summary>
        private void Preview()
        {
            // The model is looked up again by its key, so a model missing from the index just
            // skips the preview.
            AssetEntry? model = _store.Index.FindEntry(_partsStore.ModelKey!);
            if (model == null || _store.WorkingRoot == null) return;

            Result<bool> preview = _prefabEditor.PreviewModel(SourceAssets.Join(_store.WorkingRoot, model.Path),
                                                              _showWorkspacePrefabUseCase.SlotFor(model.Path),
                                                              _partsStore.Included);
            // A failed preview is logged and its error stored through Previewed, while a success
            // passes null. The choice stays open either way.
            if (!preview.IsSuccess) _logger.LogWarning($"[AssetLibrary] Couldn't show {model.Path} in the AR view: {preview.Error}");
            _partsStore.Previewed(preview.IsSuccess ? null : preview.Error);
        }

        /// <summary>
        /// Makes the prefab of the chosen model, of all its meshes or only the ones given; the
        /// original is untouched.
        /// </summary>
        public async Task<Result<string>> MakePrefabAsync(IReadOnlyCollection<string>? included)
        {
            if (!CanMakePrefab) return Result<string>.Fail(Localizable.Text("Choose a model in the working folder."));
            AssetEntry entry = _store.SelectedEntry!;

            // The name comes from the model's file stem, passed to NumberedName with a test for a
            // prefab of that name already in the model's folder.
            string name = AssetPaths.NumberedName(StemOf(entry.Path),
                                                  candidate => PrefabExists(entry.Folder, candidate));
            // Begin comes after the checks, so early refusals don't mark an operation as started.
            // Every path from here ends in FinishAsync.
            _store.Begin(AssetOperation.MakingPrefab);

            string slot = _showWorkspacePrefabUseCase.SlotFor(entry.Path);
            // Null for included makes the prefab of all the model's meshes. The bundle name is
            // checked against every bundle name in the index.
            Result<PrefabMadeDto> made = _prefabEditor.MakePrefab(SourceAssets.Join(_store.WorkingRoot!, entry.Path),
                                                                  name,
                                                                  UniqueBundleName(name),
                                                                  slot,
                                                                  included);
            if (!made.IsSuccess)
            {
                return await FinishAsync(Result<string>.Fail(made.Error!), entry.Path, "prefab", null);
            }

            // Warnings may be null. Each one is logged, but none of them stops the make.
            foreach (string warning in made.Value.Warnings ?? Array.Empty<string>())
            {
                _logger.LogWarning($"[AssetLibrary] {entry.Path}: {warning}");
            }
            return await FinishAsync(Result<string>.Ok(made.Value.PrefabPath), entry.Path, "prefab", Summary(made.Value));
        }

        /// <summary>Makes a prefab that takes its model from the chosen one, under a new name.</summary>
        public async Task<Result<string>> MakeVariantAsync(string? name)
        {
            if (!CanMakeVariant) return Result<string>.Fail(Localizable.Text("Choose a prefab in the working folder."));
            string? refusal = NameRefusal(name);
            // The refusal goes through Fail, so the store records it as well.
            if (refusal != null) return Fail(refusal);

            AssetEntry prefab = _store.SelectedEntry!;
            // The name is trimmed the same way NameRefusal trimmed it before checking.
            name = name!.Trim();
            _store.Begin(AssetOperation.MakingPrefab);

            Result<string> variant = _prefabEditor.MakeVariant(SourceAssets.Join(_store.WorkingRoot!, prefab.Path),
                                                               name,
                                                               UniqueBundleName(name));
            return await FinishAsync(variant, prefab.Path, "variant", Localizable.Text("Made the variant: a new asset, in no registry item yet."));
        }

        /// <summary>
        /// Says a make-a-prefab went through, or what didn't, and shows the result in the
        /// working folder. Both carry the same, so they're said the same way.
        /// </summary>
        private async Task<Result<string>> FinishAsync(Result<string> made, string from, string what, string? message)
        {
            if (!made.IsSuccess)
            {
                _logger.LogWarning($"[AssetLibrary] Couldn't make a {what} of {from}: {made.Error}");
                return Fail(made.Error!);
            }

            // When the made path can't be put relative to the working root, the log shows the full
            // path and nothing is selected.
            string? path = SourceAssets.RelativeFolder(made.Value, _store.WorkingRoot);
            _logger.Log($"[AssetLibrary] Made the {what} {path ?? made.Value} from {from}.");

            _store.Finished(message);
            await _scanAssetLibraryUseCase.ExecuteAsync();
            // The rescan comes first so that the new entry can be found. It is selected only if it
            // is indexed under its "p:" key.
            if (path != null && _store.Index.FindEntry("p:" + path) != null) await _selectAssetUseCase.ExecuteAsync("p:" + path);
            return made;
        }

        private bool Can(AssetKind kind)
        {
            AssetEntry? entry = _store.SelectedEntry;
            // All five conditions must hold, with the entry's kind matching the one asked for.
            return _sessionStore.IsAdmin && !_store.IsBusy
                && entry != null && entry.Kind == kind && entry.InWorkspace
                && _store.WorkingRoot != null;
        }

        private bool PrefabExists(string folder, string name)
        {
            // Prefabs are indexed as "p:" plus their path, the same key that FinishAsync selects
            // by.
            string path = AssetPaths.Join(folder, name + ".prefab");
            return _store.Index.FindEntry("p:" + path) != null;
        }

        /// <summary>An addressable name no other asset uses.</summary>
        private string UniqueBundleName(string name)
        {
            // Taken names are gathered from every entry's own bundle name and from the bundle
            // names of the items that entries link to. Nulls are dropped, and the comparison
            // ignores case.
            HashSet<string> taken = new HashSet<string>(_store.Index.Entries.Select(entry => entry.BundleName)
                                                            .Concat(_store.Index.Entries.Where(entry => entry.Item != null)
                                                                          .SelectMany(entry => AssetLinks.BundleNamesOf(entry.Item!.Item)))
                                                            .Where(bundle => bundle != null)!,
                                                        StringComparer.OrdinalIgnoreCase);

            string candidate = AssetLinks.NewBundleName(name);
            // For the name Chair, if the bundle name made from "Chair" is taken, the names from
            // "Chair 2", "Chair 3" and so on are tried until one is free.
            for (int number = 2; taken.Contains(candidate); number++)
            {
                candidate = AssetLinks.NewBundleName($"{name} {number}");
            }
            return candidate;
        }

        /// <summary>
        /// The failure is recorded on the store before it is returned, so the store shows the same
        /// error the caller gets.
        /// </summary>
        private Result<string> Fail(string error)
        {
            _store.Failed(error);
            return Result<string>.Fail(error);
        }

        private static string Summary(PrefabMadeDto made)
        {
            List<string> things = new List<string>();
            // Three meshes combined with one material give "3 meshes combined into one with 1
            // material". A single mesh adds nothing here.
            if (made.Combined > 1) things.Add($"{made.Combined} meshes combined into one with {Count(made.CombinedMaterials, "material", "materials")}");
            if (made.Skinned > 0) things.Add($"{Count(made.Skinned, "skinned mesh", "skinned meshes")} kept with blend shapes and bones");
            string copied = Count(made.Materials, "URP Lit material", "URP Lit materials");
            // Two materials and one texture give "2 URP Lit materials and 1 texture copied out to
            // edit". This part is always added, even with zero materials.
            if (made.Textures > 0) copied += $" and {Count(made.Textures, "texture", "textures")}";
            things.Add($"{copied} copied out to edit");

            string message = $"Made a prefab of it: {string.Join("; ", things)}.";
            // When the prefab is not centred, a note is appended saying it sits at its slot's
            // anchor.
            return made.IsCentred ? message : message + " It's at its slot's anchor: the AR view's centre wasn't found.";
        }

        /// <summary>
        /// A count of exactly 1 uses the singular form, and any other count, 0 included, uses the
        /// plural.
        /// </summary>
        private static string Count(int count, string one, string many) => count == 1 ? $"1 {one}" : $"{count} {many}";

        /// <summary>
        /// These characters are refused anywhere in a variant name by NameRefusal, together with a
        /// leading dot.
        /// </summary>
        private static readonly char[] Unsafe = ['/', '\\', ':', '*', '?', '"', '<', '>', '|'];
    }
}
