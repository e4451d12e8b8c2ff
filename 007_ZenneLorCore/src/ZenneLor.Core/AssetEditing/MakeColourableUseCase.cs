/*
 * Turns the chosen materials of the prefab being edited into a greyscale base map plus a tint on
 * the base colour, and undoes that conversion. ExecuteAsync and UndoAsync each check Refusal first
 * and mark the edit store as tinting. They then collect one status line per material and finish in
 * FinishAsync, which rereads the prefab into the store, refreshes the preview and review
 * materials, and rescans the asset library. For each material, ExecuteAsync reverts any earlier
 * conversion, filters with Ready, reads each base map once and greys it through MakeGreyAsync. It
 * then points the material at the grey file with the derived tint. Revert restores a material's
 * original texture and colour for both paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Core.AssetLibrary;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    public sealed class MakeColourableUseCase
    {
        private readonly IMaterialTinter _tinter;
        private readonly IPrefabEditor _prefabEditor;
        private readonly IItemPreviewer _itemPreviewer;
        private readonly PrefabEditStore _store;
        private readonly ItemReviewStore _itemReviewStore;
        private readonly ScanAssetLibraryUseCase _scanAssetLibraryUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public MakeColourableUseCase(
            IMaterialTinter tinter,
            IPrefabEditor prefabEditor,
            IItemPreviewer itemPreviewer,
            PrefabEditStore store,
            ItemReviewStore itemReviewStore,
            ScanAssetLibraryUseCase scanAssetLibraryUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _tinter = tinter;
            _prefabEditor = prefabEditor;
            _itemPreviewer = itemPreviewer;
            _store = store;
            _itemReviewStore = itemReviewStore;
            _scanAssetLibraryUseCase = scanAssetLibraryUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>
        /// Requires an admin session, a saved prefab, no unsaved edits, and no save or tint in
        /// progress; Refusal turns the first failing condition into a message.
        /// </summary>
        public bool CanRun => _sessionStore.IsAdmin && _store.Saved != null
                              && !_store.IsDirty && !_store.IsSaving && !_store.IsTinting;

        public IReadOnlyList<string> PrefabMaterials()
        {
            // Yields an empty list when no prefab is saved; only materials that are both used and
            // editable are offered.
            return (_store.Saved?.Materials ?? Array.Empty<PrefabMaterialDto>())
                   .Where(material => material.IsUsed && material.CanEdit)
                   .Select(material => material.Path)
                   .ToList();
        }

        /// <summary>
        /// Only a refusal yields Fail; per-material problems become status lines, and the result is
        /// Ok with the number converted, which may be zero.
        /// </summary>
        public async System.Threading.Tasks.Task<Result<int>> ExecuteAsync(IReadOnlyList<string> materialPaths)
        {
            string refusal = Refusal(materialPaths);
            if (refusal != null) return Result<int>.Fail(refusal);
            _store.BeginTinting();
            var lines = new List<string>();
            var done = 0;
            try
            {
                // Duplicates are removed so no material is reverted or greyed twice; the summary's
                // total recounts the same distinct paths.
                var paths = materialPaths.Distinct().ToList();

                // A material that already has an OriginalPath is restored first, so a rerun greys
                // the original texture; Ready then describes it afresh.
                foreach (var path in paths)
                {
                    var current = _tinter.Describe(path);
                    if (current.IsSuccess && current.Value.CanEdit && current.Value.OriginalPath != null) Revert(current.Value);
                }

                var prepared = new List<TintableMaterialDto>();
                foreach (var path in paths)
                {
                    var material = Ready(path, lines);
                    if (material != null) prepared.Add(material);
                }

                // Counts prepared materials per base map, ignoring case; if two materials both use
                // Rock.png, its count is 2 and both are treated as shared.
                var sharers = prepared.GroupBy(material => material.BaseMapPath, StringComparer.OrdinalIgnoreCase)
                                      .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
                // Cache so a texture used by several materials is read only once; a failed read is
                // not cached, so each sharer retries and reports its own skip.
                var textures = new Dictionary<string, MeshTextureDto>(StringComparer.OrdinalIgnoreCase);

                foreach (var material in prepared)
                {
                    if (!textures.TryGetValue(material.BaseMapPath, out var texture))
                    {
                        var read = _tinter.ReadTexture(material.BaseMapPath);
                        if (!read.IsSuccess)
                        {
                            lines.Add("⚠ " + material.Name + ": couldn't read its texture (" + read.Error + "), skipped");
                            continue;
                        }
                        texture = read.Value;
                        textures[material.BaseMapPath] = texture;
                    }

                    // The key is always present because sharers was built from the same prepared
                    // list.
                    var shared = sharers[material.BaseMapPath] > 1;
                    var grey = await MakeGreyAsync(material, texture, shared, lines);
                    if (!grey.IsSuccess)
                    {
                        lines.Add("⚠ " + material.Name + ": " + grey.Error + ", skipped");
                        continue;
                    }

                    // Combines the material's current base colour with the tint the conversion
                    // derived from the texture.
                    var tint = Tinting.Tinted(material.BaseColour, grey.Value.Item2.Tint);
                    var applied = _tinter.SetBaseMap(material.Path, grey.Value.Item1, tint);
                    if (!applied.IsSuccess)
                    {
                        lines.Add("⚠ " + material.Name + ": " + applied.Error);
                        continue;
                    }

                    done++;
                    var conversion = grey.Value.Item2;
                    // ByRegion says whether the covered UV region, rather than the whole texture,
                    // decided the tint.
                    var judged = conversion.ByRegion ? "the part of its texture it shows" : "its texture";
                    if (conversion.IsMultiColour)
                    {
                        _logger.LogWarning($"[Colourable] {material.Name} made colourable, but {judged} has several distinct colours " +
                                           $"(spread {conversion.Spread:0.00}): one tint flattens them.");
                        lines.Add("⚠ " + material.Name + ": tint " + Tinting.Hex(tint) + ", but " + judged + " has several distinct colours: " +
                                  "check it, and split it by colour if it looks wrong");
                    }
                    else
                    {
                        _logger.Log("[Colourable] " + material.Name + ": " + grey.Value.Item1 + ", tint " + Tinting.Hex(tint) + ", judged by " + judged + ".");
                        lines.Add("✓ " + material.Name + ": tint " + Tinting.Hex(tint));
                    }
                }
            }
            catch (Exception exception)
            {
                // An exception ends the loop; materials already converted stay converted and
                // remain in done.
                _logger.LogError($"[Colourable] Making materials colourable failed: {exception}");
                lines.Add("⚠ It stopped: " + exception.Message);
            }

            // With three paths, one of them a duplicate, and two converted, the message reads "2
            // of 2 materials made colourable."; the total counts distinct paths.
            await FinishAsync(lines, done == 1
                ? Localizable.Text("1 material made colourable.")
                : $"{done} of {materialPaths.Distinct().Count()} materials made colourable.");
            return Result<int>.Ok(done);
        }

        /// <summary>
        /// Touches only materials that are editable and grey; any other material is skipped
        /// silently and not counted.
        /// </summary>
        public async System.Threading.Tasks.Task<Result<int>> UndoAsync(IReadOnlyList<string> materialPaths)
        {
            string refusal = Refusal(materialPaths);
            if (refusal != null) return Result<int>.Fail(refusal);
            _store.BeginTinting();
            var lines = new List<string>();
            var done = 0;
            try
            {
                foreach (var path in materialPaths.Distinct())
                {
                    var read = _tinter.Describe(path);
                    if (!read.IsSuccess)
                    {
                        lines.Add("⚠ " + NameOf(path) + ": " + read.Error);
                        continue;
                    }

                    var material = read.Value;
                    if (!material.CanEdit || !material.IsGrey) continue;

                    // Without a recorded original there is nothing to point the material back to.
                    if (material.OriginalPath == null)
                    {
                        lines.Add("⚠ " + material.Name + ": its original texture is missing, so it stays colourable");
                        continue;
                    }

                    if (!Revert(material))
                    {
                        lines.Add("⚠ " + material.Name + ": couldn't be put back");
                        continue;
                    }

                    done++;
                    // Reports the colour that Untinted gives back from the stored grey tint.
                    lines.Add("↺ " + material.Name + ": back to " + NameOf(material.OriginalPath) + ", colour " +
                              Tinting.Hex(Tinting.Untinted(material.BaseColour, material.GreyTint)));
                }
            }
            catch (Exception exception)
            {
                _logger.LogError($"[Colourable] Putting materials back failed: {exception}");
                lines.Add("⚠ It stopped: " + exception.Message);
            }

            await FinishAsync(lines, done == 1
                ? Localizable.Text("1 material put back as it was.")
                : $"{done} materials put back as they were.");
            return Result<int>.Ok(done);
        }

        /// <summary>
        /// Checks run in order and the first failure wins; a null or empty list is refused last.
        /// Returns null when the run may proceed.
        /// </summary>
        private string Refusal(IReadOnlyList<string> materialPaths)
        {
            if (!_sessionStore.IsAdmin) return Localizable.Text("Editing prefabs is for admins only.");
            if (_store.IsDirty) return Localizable.Text("Save or revert the edits first.");
            if (!CanRun) return Localizable.Text("Show a prefab from the working folder first.");
            return materialPaths != null && materialPaths.Count > 0 ? null : Localizable.Text("Choose a material.");
        }

        // A material file in the working folder, not yet grey, with a base colour and a base map.
        private TintableMaterialDto Ready(string path, List<string> lines)
        {
            // Each rejection adds its reason to lines and returns null, which ExecuteAsync drops.
            var read = _tinter.Describe(path);
            if (!read.IsSuccess)
            {
                lines.Add("⚠ " + NameOf(path) + ": " + read.Error);
                return null;
            }

            var material = read.Value;
            if (!material.CanEdit)
            {
                lines.Add("⚠ " + material.Name + ": not a material file in the working folder (one inside a model, or elsewhere in the project), skipped. Give it a copy of its own first");
                return null;
            }

            if (material.IsGrey)
            {
                lines.Add("⚠ " + material.Name + ": its original texture is missing, skipped");
                return null;
            }

            if (!material.HasBaseColour)
            {
                lines.Add("⚠ " + material.Name + ": its shader has no _BaseColor for the app to recolour, skipped");
                return null;
            }

            if (material.BaseMapPath == null)
            {
                lines.Add("⚠ " + material.Name + ": no Base Map, skipped");
                return null;
            }

            return material;
        }

        private async System.Threading.Tasks.Task<Result<(string, TintConversion)>> MakeGreyAsync(
            TintableMaterialDto material, MeshTextureDto texture, bool shared, List<string> lines)
        {
            // The part of the texture the mesh uses decides which colours the tint is worked
            // out from. When that part can't be read the whole texture is judged.
            var coverage = _tinter.ReadCoverage(_store.PrefabPath, material.Path);
            if (!coverage.IsSuccess)
                lines.Add("⚠ " + material.Name + ": couldn't tell which part of its texture it shows (" + coverage.Error + "), so the whole texture was judged");
            // The pixel conversion runs on a thread-pool task, so rasterising and analysing a
            // large texture stays off the caller's thread.
            var conversion = await System.Threading.Tasks.Task.Run(() =>
            {
                var region = coverage.IsSuccess
                    ? UvCoverage.Rasterise(coverage.Value, texture.Width, texture.Height)
                    : null;
                return Tinting.Convert(texture.Pixels, texture.Width, texture.Height, region, shared);
            });
            // A shared texture gets a grey file keyed by the material's file name, for example
            // Rock for Mats/Rock.mat, so sharers don't overwrite one grey; otherwise null is
            // passed.
            var stem = shared ? FileNameOf(material.Path) : null;
            var saved = _tinter.SaveGrey(material.BaseMapPath, stem, conversion.Grey, conversion.Width, conversion.Height, conversion.Tint);
            // On success the tuple carries the saved grey's path and the conversion, whose Tint
            // and flags the caller uses.
            return saved.IsSuccess
                ? Result<(string, TintConversion)>.Ok((saved.Value, conversion))
                : Result<(string, TintConversion)>.Fail("couldn't save its grey (" + saved.Error + ")");
        }

        private bool Revert(TintableMaterialDto material)
        {
            // Points the base map back at OriginalPath and undoes the tint with Untinted on the
            // stored GreyTint; the outcome is logged and returned.
            var put = _tinter.SetBaseMap(material.Path, material.OriginalPath, Tinting.Untinted(material.BaseColour, material.GreyTint));
            if (put.IsSuccess) _logger.Log("[Colourable] " + material.Name + " back to " + material.OriginalPath);
            else _logger.LogWarning("[Colourable] Couldn't put " + material.Name + " back to " + material.OriginalPath + ": " + put.Error);
            return put.IsSuccess;
        }

        private async System.Threading.Tasks.Task FinishAsync(IReadOnlyList<string> lines, string message)
        {
            // If rereading the prefab fails, the store receives its previous Saved snapshot along
            // with the lines and message.
            var fresh = _prefabEditor.Read(_store.PrefabPath);
            _store.Tinted(fresh.IsSuccess ? fresh.Value : _store.Saved, lines, message);

            // Previews the store's Saved after Tinted has updated it, then passes the previewer's
            // fresh material list to item review.
            _prefabEditor.Preview(_store.Saved);
            _itemReviewStore.MaterialsChanged(_itemPreviewer.DescribeMaterials());

            // Rescans so the asset library picks up grey textures written or abandoned by this
            // run.
            await _scanAssetLibraryUseCase.ExecuteAsync();
        }

        private static string NameOf(string path)
        {
            // Backslashes become slashes, so "Art\\Rock.png" gives "Rock.png"; with no slash
            // LastIndexOf is -1 and the whole name is kept; null gives an empty string.
            var clean = (path ?? string.Empty).Replace('\\', '/');
            return clean.Substring(clean.LastIndexOf('/') + 1);
        }

        private static string FileNameOf(string path)
        {
            var name = NameOf(path);
            var dot = name.LastIndexOf('.');
            // Requiring dot > 0 keeps a name such as ".mat" whole; "Rock.old.mat" gives
            // "Rock.old".
            return dot > 0 ? name.Substring(0, dot) : name;
        }
    }
}
