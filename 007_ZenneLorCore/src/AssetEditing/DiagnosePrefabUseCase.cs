/*
 * Checks a prefab's saved snapshot for an admin session and works out which prefab tools it would
 * benefit from, with a reason for each, plus notes about colours that a single tint would flatten.
 * ExecuteAsync reads the snapshot and the prefab path from the store. It walks each used, editable
 * material through the repairer's map descriptions and texture reads and through the tinter's UV
 * coverage, and hands every finding to Add under a PrefabTool. Normals and Metallic add the
 * slot-specific findings, and Read caches texture reads for one run. A request counter drops any
 * run that a newer one overtook while pixel work was awaited, and the result goes back to the
 * store through Diagnosed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    public sealed class DiagnosePrefabUseCase
    {
        private readonly IPrefabEditor _prefabEditor;
        private readonly IMaterialRepairer _repairer;
        private readonly IMaterialTinter _tinter;
        private readonly PrefabEditStore _store;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public DiagnosePrefabUseCase(
            IPrefabEditor prefabEditor,
            IMaterialRepairer repairer,
            IMaterialTinter tinter,
            PrefabEditStore store,
            SessionStore sessionStore,
            ILogger logger)
        {
            _prefabEditor = prefabEditor;
            _repairer = repairer;
            _tinter = tinter;
            _store = store;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>
        /// Snapshot instance and ToolRuns count of the last run that got past both guards; the
        /// snapshot is compared by reference, so a new snapshot object starts a new run even if its
        /// content is equal.
        /// </summary>
        private (PrefabSnapshotDto Snapshot, int Runs) _done;
        /// <summary>
        /// Bumped once per started run; each run keeps its own value and drops its result if the
        /// field has moved on by the time it finishes.
        /// </summary>
        private int _request;

        public async Task ExecuteAsync()
        {
            PrefabSnapshotDto snapshot = _store.Saved;
            string prefab = _store.PrefabPath;
            // Because && binds tighter than ||, this returns for non-admins, for no snapshot, or
            // when both the snapshot instance and ToolRuns match the last started run.
            if (!_sessionStore.IsAdmin || snapshot == null
                || ReferenceEquals(_done.Snapshot, snapshot) && _done.Runs == _store.ToolRuns)
            {
                return;
            }
            // _done is only set after this busy check, so a call skipped while a tool, tint or
            // save is running still diagnoses on a later call.
            if (_store.RunningTool != null || _store.IsTinting || _store.IsSaving)
            {
                return;
            }
            _done = (snapshot, _store.ToolRuns);
            int request = ++_request;

            // Per-tool reasons become one newline-joined string each; split notes are not tied to
            // a tool and are reported separately.
            Dictionary<PrefabTool, List<string>> tools = new();
            List<string> split = new();
            try
            {
                // A null material list counts as empty, and only materials flagged IsUsed are
                // looked at.
                List<PrefabMaterialDto> used = (snapshot.Materials ?? Array.Empty<PrefabMaterialDto>())
                    .Where(material => material.IsUsed).ToList();
                // Only exactly one used material gives this note; zero used materials gives none.
                if (used.Count == 1)
                {
                    split.Add("It uses only one material: players colour each material on its own, and the standard wants two to four.");
                }

                // sized holds oversized texture paths already reported, case-insensitively, so a
                // texture shared by several materials gives one reason; readTextures is the
                // per-run cache used by Read.
                HashSet<string> sized = new(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, MeshTextureDto> readTextures = new(StringComparer.OrdinalIgnoreCase);
                foreach (PrefabMaterialDto material in used.Where(material => material.CanEdit))
                {
                    // A material whose maps can't be described is skipped with no reason recorded.
                    Result<MaterialMapsDto> described = _repairer.Describe(material.Path);
                    if (!described.IsSuccess)
                    {
                        continue;
                    }
                    MaterialMapsDto maps = described.Value;
                    foreach (MapTextureDto map in maps.Used ?? Array.Empty<MapTextureDto>())
                    {
                        // The longer side decides: 1024x256 gives 1024, which is over 512 and is
                        // reported, while 512x512 is not.
                        int size = Math.Max(map.Width, map.Height);
                        if (size > 512 && sized.Add(map.Path))
                        {
                            Add(tools, PrefabTool.FitTextures, $"{map.Name} builds at {size}.");
                        }
                    }
                    // Unlit materials get only the texture size check above.
                    if (!maps.IsLit)
                    {
                        continue;
                    }

                    Normals(maps, tools);
                    Metallic(maps, tools, readTextures);

                    if (maps.BaseMap == null)
                    {
                        continue;
                    }
                    MeshTextureDto baseMap = Read(maps.BaseMap.Path, readTextures);
                    if (baseMap == null)
                    {
                        continue;
                    }
                    // Coverage is read on the calling thread; rasterising it and measuring the
                    // pixels run on the thread pool.
                    Result<MaterialCoverageDto> coverage = _tinter.ReadCoverage(prefab, maps.Path);
                    (TextureFacts Facts, bool Split) measured = await Task.Run(() =>
                    {
                        // If coverage can't be read, covered is null and Measure looks at the
                        // whole base map; Split records whether only the material's own UV area
                        // was measured, which changes the wording below.
                        bool[] covered = coverage.IsSuccess
                            ? UvCoverage.Rasterise(coverage.Value, baseMap.Width, baseMap.Height)
                            : null;
                        return (TextureFacts.Measure(baseMap.Pixels, covered), covered != null);
                    });
                    // After the await, a newer run or a different prefab makes this one stale;
                    // returning here keeps it from reporting needs for the wrong state.
                    if (request != _request || _store.PrefabPath != prefab)
                    {
                        return;
                    }
                    string place = measured.Split ? "its part of its texture" : "its texture";

                    // A material that isn't colourable yet but whose base map isn't greyscale is a
                    // candidate for MakeColourable.
                    if (!maps.IsColourable && !measured.Facts.IsGreyscale)
                    {
                        Add(tools, PrefabTool.MakeColourable,
                            maps.Name + ": " + maps.BaseMap.Name + " has colour in it, which a colour picked"
                                + " in the app would muddy.");
                    }
                    if (measured.Facts.HasDistinctColours)
                    {
                        split.Add($"{maps.Name}: {place} has two distinct colours ({measured.Facts.ColourDistance:0} apart),"
                            + " which one tint flattens.");
                    }
                    // When the base map's alpha holds smoothness, it isn't see-through data, so
                    // both transparency checks are skipped.
                    if (!maps.SmoothnessFromBaseAlpha)
                    {
                        // The threshold is 2%; the 0% format multiplies by 100, so a share of 0.05
                        // prints as "5%".
                        if (!maps.IsTransparent && !maps.IsAlphaClipped && measured.Facts.SeeThroughShare >= 0.02)
                        {
                            Add(tools, PrefabTool.MakeTransparent,
                                $"{maps.Name} is opaque, but {measured.Facts.SeeThroughShare:0%} of {place} is see-through.");
                        }
                        else if (maps.IsTransparent && measured.Facts.SeeThroughShare <= 0)
                        {
                            Add(tools, PrefabTool.MakeTransparent,
                                maps.Name + " is transparent, but nothing in " + place + " is see-through.");
                        }
                    }
                }

                if (!_prefabEditor.HasThumbnail(prefab))
                {
                    Add(tools, PrefabTool.MakeThumbnail, "It has no thumbnail yet.");
                }
            }
            catch (Exception error)
            {
                _logger.LogWarning($"[PrefabTool] Working out what {prefab} needs failed: {error}");
            }
            // Checked again because the catch path can also be reached after a newer run started.
            if (request != _request)
            {
                return;
            }
            // An empty split list becomes null rather than an empty string.
            PrefabNeeds needs = new(
                tools.ToDictionary(pair => pair.Key, pair => string.Join("\n", pair.Value)),
                split.Count > 0 ? string.Join("\n", split) : null);
            _store.Diagnosed(prefab, needs);
        }

        /// <summary>
        /// Adds FixNormal reasons for three cases: a normal map sitting in the Metallic slot, a
        /// normal map not imported as one, or no normal map while a matching one lies among the
        /// material's own textures.
        /// </summary>
        private static void Normals(MaterialMapsDto maps, Dictionary<PrefabTool, List<string>> tools)
        {
            MapTextureDto metallic = maps.MetallicMap;
            MapTextureDto normal = maps.NormalMap;
            if (metallic != null && IsNormalMap(metallic))
            {
                Add(tools, PrefabTool.FixNormal, maps.Name + ": its Metallic slot holds the normal map " + metallic.Name + ".");
            }
            if (normal != null && !normal.ImportedAsNormalMap)
            {
                Add(tools, PrefabTool.FixNormal, maps.Name + ": " + normal.Name + " isn't imported as a normal map.");
            }
            // The search only runs when no normal is assigned and the metallic slot isn't already
            // flagged as holding one, so a single material doesn't get both suggestions.
            if (normal == null && (metallic == null || !IsNormalMap(metallic)))
            {
                IReadOnlyList<MapTextureDto> own = TextureRoles.OwnOf(maps.BaseMap, maps.Path, maps.Folder);
                MapTextureDto found = TextureRoles.Find(TextureRole.Normal, maps.BaseMap, maps.Name, own, out _);
                if (found != null)
                {
                    Add(tools, PrefabTool.FixNormal, maps.Name + ": no normal map, but " + found.Name + " beside it is one for it.");
                }
            }
        }

        private void Metallic(MaterialMapsDto maps, Dictionary<PrefabTool, List<string>> tools,
            Dictionary<string, MeshTextureDto> readTextures)
        {
            MapTextureDto metallic = maps.MetallicMap;
            // A normal map in the Metallic slot is left to Normals.
            if (metallic != null && !IsNormalMap(metallic))
            {
                MeshTextureDto read = Read(metallic.Path, readTextures);
                // An unreadable metallic texture yields no metallic reasons at all, the occlusion
                // suggestion included.
                if (read == null)
                {
                    return;
                }
                MetallicSlotKind kind = MetallicSources.Judge(metallic, read.Pixels, maps);
                switch (kind)
                {
                    case MetallicSlotKind.Unity:
                        byte? flat = MetallicMaps.FlatAlpha(read.Pixels);
                        // A null or fully opaque 255 alpha doesn't match; a flat 128 matches and
                        // prints as 128 / 255 = 0.5.
                        if (flat is < 255)
                        {
                            Add(tools, PrefabTool.FixMetallic,
                                $"{maps.Name}: {metallic.Name} holds one smoothness everywhere ({flat.Value / 255f:0.##}),"
                                + " which its Smoothness slider can hold instead,"
                                + " so materials with the same metal share one map.");
                        }
                        break;
                    case MetallicSlotKind.Gltf:
                        Add(tools, PrefabTool.FixMetallic,
                            maps.Name + ": " + metallic.Name + " holds glTF's channels (metal in blue, roughness in green),"
                            + " which Unity reads as metal in red and smoothness in alpha.");
                        break;
                    case MetallicSlotKind.RoughnessInAlpha:
                        Add(tools, PrefabTool.FixMetallic,
                            maps.Name + ": " + metallic.Name + " holds roughness in its alpha, which Unity reads as smoothness.");
                        break;
                    case MetallicSlotKind.Metallic:
                    case MetallicSlotKind.Roughness:
                    case MetallicSlotKind.Smoothness:
                        Add(tools, PrefabTool.FixMetallic,
                            maps.Name + ": " + metallic.Name + " is a lone greyscale " + kind.ToString().ToLowerInvariant()
                            + " map, not Unity's metallic smoothness map.");
                        break;
                    case MetallicSlotKind.Foreign:
                        Add(tools, PrefabTool.FixMetallic,
                            maps.Name + ": " + metallic.Name + " in its Metallic slot is another item's, not its own.");
                        break;
                    case MetallicSlotKind.Colour:
                        Add(tools, PrefabTool.FixMetallic, maps.Name + ": its Metallic slot holds " + metallic.Name + ", a colour map.");
                        break;
                    case MetallicSlotKind.Unknown:
                        Add(tools, PrefabTool.FixMetallic,
                            maps.Name + ": " + metallic.Name + "'s name doesn't say what it holds, so its Metallic slot may not be right.");
                        break;
                }
                // Packing occlusion into green is not suggested when the slot belongs to another
                // item, holds colour or can't be identified.
                MapTextureDto occlusion = kind is MetallicSlotKind.Foreign or MetallicSlotKind.Colour or MetallicSlotKind.Unknown
                    ? null : MetallicSources.OcclusionToPack(maps);
                if (occlusion != null)
                {
                    Add(tools, PrefabTool.FixMetallic,
                        maps.Name + ": its ambient occlusion map " + occlusion.Name + " can go in its metallic map's green,"
                        + " which its Occlusion slot reads: one texture fewer.");
                }
            }
            else if (metallic == null)
            {
                (MapTextureDto MetallicMap, MapTextureDto SmoothnessMap, MapTextureDto OcclusionMap) found =
                    MetallicSources.Suggest(maps);
                // Only the metallic and smoothness candidates from Suggest are named; its
                // occlusion candidate isn't used here.
                List<string> names = new[] { found.MetallicMap, found.SmoothnessMap }
                    .Where(texture => texture != null).Select(texture => texture.Name).ToList();
                if (names.Count > 0)
                {
                    Add(tools, PrefabTool.FixMetallic,
                        maps.Name + ": no metallic map, but " + string.Join(" and ", names) + " beside it could make one.");
                }
            }
        }

        /// <summary>
        /// Failed reads are cached as null too, so each path is attempted at most once per run, and
        /// Metallic and the base-map check share reads.
        /// </summary>
        private MeshTextureDto Read(string path, Dictionary<string, MeshTextureDto> readTextures)
        {
            if (readTextures.TryGetValue(path, out MeshTextureDto texture))
            {
                return texture;
            }
            Result<MeshTextureDto> read = _repairer.ReadTexture(path);
            texture = read.IsSuccess ? read.Value : null;
            readTextures[path] = texture;
            return texture;
        }

        private static bool IsNormalMap(MapTextureDto texture)
        {
            // A texture counts as a normal map if it is imported as one or if its name maps to the
            // Normal role.
            return texture.ImportedAsNormalMap || TextureRoles.RoleOf(texture.Name) == TextureRole.Normal;
        }

        /// <summary>
        /// Creates a tool's reason list on first use, so only tools with at least one reason appear
        /// in the result.
        /// </summary>
        private static void Add(Dictionary<PrefabTool, List<string>> tools, PrefabTool tool, string reason)
        {
            if (!tools.TryGetValue(tool, out List<string> reasons))
            {
                tools[tool] = reasons = new List<string>();
            }
            reasons.Add(reason);
        }
    }
}
