using System.Text.RegularExpressions;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.AssetLibrary;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// Runs the prefab tools: Fit Textures, Make it colourable, Fix Normal, Make transparent,
/// Fix Metallic, Make a thumbnail. Each works on the working copy the editor has saved: it
/// reads the working folder and changes it in place.
///
/// Fix Metallic is the only one that can ask: where it can't tell what a material's metallic
/// map should be made from, the textures have to be chosen, and <see cref="AnswerMetallicAsync"/>
/// finishes the job with them once they are. The tool's own questions are handed to the
/// store after its work finishes.
/// </summary>
public sealed class RunPrefabToolUseCase
{
    /// <summary>The largest width and height Fit Textures builds a texture at.</summary>
    public const int TextureSize = 512;

    /// <summary>The edge of the thumbnail's picture, in pixels.</summary>
    public const int ThumbnailSize = 512;

    /// <summary>
    /// The height the shown item is rendered at for a thumbnail, so the picture stays sharp
    /// when it is shrunk.
    /// </summary>
    private const int RenderHeight = 2048;

    private readonly IPrefabEditor _prefabEditor;
    private readonly IMaterialRepairer _repairer;
    private readonly IItemPreviewer _itemPreviewer;
    private readonly MakeColourableUseCase _makeColourableUseCase;
    private readonly PrefabEditStore _store;
    private readonly ItemReviewStore _itemReviewStore;
    private readonly ScanAssetLibraryUseCase _scanAssetLibraryUseCase;
    private readonly SessionStore _sessionStore;
    private readonly ILogger _logger;

    /// <summary>
    /// What Undo needs: the prefab the record is for, what each material's Metallic, Smoothness
    /// and AO slots held before Fix Metallic changed it, and the maps the run made and took out
    /// of use.
    /// </summary>
    private string? _undoPrefab;
    private readonly List<MetallicQuestion> _asked = new();
    private readonly Dictionary<string, MaterialMapsDto> _changedBefore = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _madeForUndo = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _takenOutForUndo = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MetallicUndoDto?> _undoRecords = new(StringComparer.OrdinalIgnoreCase);

    // The maps made this run, by folder, size and content, and the maps it took out of use.
    private readonly Dictionary<string, string> _madeThisRun = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _takenOut = new(StringComparer.OrdinalIgnoreCase);

    public RunPrefabToolUseCase(
        IPrefabEditor prefabEditor,
        IMaterialRepairer repairer,
        IItemPreviewer itemPreviewer,
        MakeColourableUseCase makeColourableUseCase,
        PrefabEditStore store,
        ItemReviewStore itemReviewStore,
        ScanAssetLibraryUseCase scanAssetLibraryUseCase,
        SessionStore sessionStore,
        ILogger logger)
    {
        _prefabEditor = prefabEditor;
        _repairer = repairer;
        _itemPreviewer = itemPreviewer;
        _makeColourableUseCase = makeColourableUseCase;
        _store = store;
        _itemReviewStore = itemReviewStore;
        _scanAssetLibraryUseCase = scanAssetLibraryUseCase;
        _sessionStore = sessionStore;
        _logger = logger;
    }

    /// <summary>Why <paramref name="tool"/> can't run right now, or <c>null</c> when it can.</summary>
    public string? Refusal(PrefabTool tool)
    {
        if (!_sessionStore.IsAdmin)
        {
            return Localizable.Text("Editing prefabs is for admins only.");
        }

        if (_store.Saved == null)
        {
            return Localizable.Text("Show a prefab from the working folder first.");
        }

        if (_store.RunningTool != null || _store.IsTinting)
        {
            return Localizable.Text("Another tool is running.");
        }

        if (_store.IsSaving)
        {
            return Localizable.Text("The prefab is being saved.");
        }

        // A tool works on the saved working copy, so an edit the person hasn't saved yet would
        // be changed out from under the tool and then overwritten by the save. Make a thumbnail
        // is the exception: it renders the prefab as it is shown, edits and all.
        if (tool != PrefabTool.MakeThumbnail && _store.IsDirty)
        {
            return Localizable.Text("Save first: it works on the saved prefab.");
        }

        // A single map only makes sense as a choice of slot; it handles nothing without one.
        if (tool == PrefabTool.MakeTransparent && ChosenMaterial() == null)
        {
            return Localizable.Text("Choose a slot whose material is in the working folder.");
        }

        return null;
    }

    public bool CanRun(PrefabTool tool) => Refusal(tool) == null;

    /// <summary>Whether colour tinting has already been applied to this prefab's textures.</summary>
    public bool IsColourable
    {
        get
        {
            var materials = (_store.Saved?.Materials ?? Array.Empty<PrefabMaterialDto>())
                .Where(m => m.IsUsed && m.CanEdit && m.TexturePath != null).ToList();

            return materials.Count > 0 && materials.All(m => m.IsColourable);
        }
    }

    /// <summary>
    /// Whether Fix Metallic's changes to this prefab can still be taken back: it changed it in
    /// some way and what it changed it to still hangs there.
    /// </summary>
    public bool CanUndoFixMetallic
    {
        get
        {
            var undo = UndoOf(_store.PrefabPath);
            var materials = _store.Saved?.Materials;

            return undo?.Materials != null && materials != null && undo.Materials.Any(slots => materials
                .Any(material => SamePath(material.Path, slots.MaterialPath) && SameMap(MetallicMapOf(material), slots.GivenMap)));
        }
    }

    /// <summary>The chosen material when it belongs to the working folder, otherwise nothing.</summary>
    public PrefabMaterialDto? ChosenMaterial()
    {
        var node = _store.SelectedNode;
        var slot = _store.SelectedSlot;
        var path = node?.Materials != null && slot < node.Materials.Count ? node.Materials[slot] : null;
        var material = _store.MaterialAt(path);

        return material is { CanEdit: true } ? material : null;
    }

    /// <summary>
    /// Runs one tool against the working copy, then reads it back and puts the fresh structure
    /// on the store. What it finds or leaves alone comes back line by line: a line starting with
    /// "⚠" is a warning, "✗" an error, "✓" something it did, anything else plain information.
    /// Fix Metallic may stop at a question instead, which arrives on the store.
    /// </summary>
    public async Task<Result<string>> RunAsync(PrefabTool tool)
    {
        var refusal = Refusal(tool);
        if (refusal != null)
        {
            return Result<string>.Fail(refusal);
        }

        var prefab = _store.PrefabPath;

        // A second Fix Metallic on a prefab it has already changed is what Undo is for: instead
        // of working the textures all over again it deletes what the run made, puts them back as
        // they were and clears the answers, so the person can try again. A prefab it has never
        // changed has nothing to take back and gets the normal run.
        var undo = tool == PrefabTool.FixMetallic && CanUndoFixMetallic ? UndoOf(prefab) : null;

        if (tool == PrefabTool.FixMetallic)
        {
            _store.MetallicAnswered();

            StartUndoRecord(prefab);
        }

        return await RunToolAsync(tool, prefab, async lines =>
        {
            switch (tool)
            {
                case PrefabTool.FitTextures:
                    FitTextures(prefab, lines);
                    break;
                case PrefabTool.MakeColourable:
                    await MakeColourableAsync(lines);
                    break;
                case PrefabTool.FixNormal:
                    foreach (var material in UsedMaterials(lines))
                    {
                        FixNormal(material, lines);
                    }

                    break;
                case PrefabTool.MakeTransparent:
                    ToggleTransparent(ChosenMaterial()!, lines);
                    break;
                case PrefabTool.FixMetallic:
                    if (undo != null)
                    {
                        UndoFixMetallic(undo, lines);
                    }
                    else
                    {
                        foreach (var material in UsedMaterials(lines))
                        {
                            FixMetallic(material, lines);
                        }

                        FinishFixMetallic(lines);
                    }

                    break;
                case PrefabTool.MakeThumbnail:
                    await MakeThumbnailAsync(prefab, lines);
                    break;
            }
        });
    }

    /// <summary>
    /// Chooses what the person picked for one of the current questions: its metal map, its
    /// roughness (or smoothness) map, or its occlusion map. A person who isn't an admin, and a
    /// question that is no longer there, choose nothing.
    /// </summary>
    public void PickMetallicTexture(int question, MetallicPick pick, string? texturePath)
    {
        var questions = _store.MetallicQuestions;

        if (!_sessionStore.IsAdmin || question < 0 || question >= questions.Count)
        {
            return;
        }

        // An occlusion map is packed into the map a pair of channels makes: it has no channel of
        // its own to be handed on, so a material without an AO slot gets no choice for it.
        if (pick == MetallicPick.Occlusion && !questions[question].CanPackOcclusion)
        {
            return;
        }

        _store.MetallicPicked(question, questions[question].With(pick, texturePath));
    }

    /// <summary>
    /// Answers the current Fix Metallic questions with what was picked, and finishes the job:
    /// each material's map is made from its chosen textures and the material is pointed at it.
    /// </summary>
    public async Task<Result<string>> AnswerMetallicAsync()
    {
        var refusal = Refusal(PrefabTool.FixMetallic);
        if (refusal != null)
        {
            return Result<string>.Fail(refusal);
        }

        var questions = _store.MetallicQuestions;
        if (questions.Count == 0)
        {
            return Result<string>.Fail(Localizable.Text("Fix Metallic isn't asking about anything."));
        }

        _store.MetallicAnswered();

        // A run whose record isn't for this prefab: start its record now, with what the
        // materials hold.
        if (!SamePath(_undoPrefab, _store.PrefabPath))
        {
            StartUndoRecord(_store.PrefabPath);
        }

        return await RunToolAsync(PrefabTool.FixMetallic, _store.PrefabPath, lines =>
        {
            foreach (var question in questions)
            {
                FixMetallicFrom(question, lines);
            }

            FinishFixMetallic(lines);
            return Task.CompletedTask;
        });
    }

    /// <summary>Abandons the Fix Metallic questions: nothing is changed, and the tool can be run again.</summary>
    public void CancelMetallic() => _store.MetallicAnswered();

    // The run shared by every tool. The questions Fix Metallic raises are gathered in the use
    // case's own list; everything else settles in the returned lines.
    private async Task<Result<string>> RunToolAsync(PrefabTool tool, string prefab, Func<List<string>, Task> work)
    {
        var lines = new List<string>();
        var changedFiles = tool != PrefabTool.MakeThumbnail && tool != PrefabTool.MakeColourable;

        _asked.Clear();
        _madeThisRun.Clear();
        _takenOut.Clear();
        _store.ToolStarted(tool);

        try
        {
            await work(lines);
        }
        catch (Exception ex)
        {
            _logger.LogError($"[PrefabTool] {tool} on {prefab} failed: {ex}");
            lines.Add($"✗ It stopped: {ex.Message}");
        }

        var outcome = Outcome(lines);

        // What the working copy became on disk, read back so the structure shows the new names
        // and textures; Make a thumbnail leaves it alone, and Make it colourable already showed
        // its own outcome.
        PrefabSnapshotDto? snapshot = null;
        if (changedFiles)
        {
            var read = _prefabEditor.Read(prefab);
            snapshot = read.IsSuccess ? read.Value : null;
        }

        _store.ToolFinished(tool, outcome, snapshot);
        _logger.Log($"[PrefabTool] {tool} on {prefab}: {outcome.Message.Replace("\n", " | ")}");

        // Handed to the store only now: ToolFinished clears the previous round of questions.
        if (_asked.Count > 0)
        {
            _store.MetallicAsked(_asked.ToList());
        }

        // A placed copy shows the prefab as it was saved; show it again so the change is seen.
        if (snapshot != null)
        {
            _prefabEditor.Preview(_store.Saved!);
            _itemReviewStore.MaterialsChanged(_itemPreviewer.DescribeMaterials());
        }

        if (tool != PrefabTool.MakeColourable)
        {
            await _scanAssetLibraryUseCase.ExecuteAsync();
        }

        return outcome.Kind == PrefabToolOutcomeKind.Error
            ? Result<string>.Fail(outcome.Message)
            : Result<string>.Ok(outcome.Message);
    }

    // ---- Fit Textures -----------------------------------------------------

    private void FitTextures(string prefab, List<string> lines)
    {
        var fitted = _prefabEditor.FitTextures(prefab, TextureSize);
        if (!fitted.IsSuccess)
        {
            lines.Add($"✗ {fitted.Error}");
            return;
        }

        var done = fitted.Value.Fitted ?? Array.Empty<string>();
        lines.Add(done.Count == 0
            ? $"Every texture it uses builds at {TextureSize} or smaller already."
            : $"✓ {Count(done.Count, "texture", "textures")} now built at {TextureSize} at most: {string.Join("; ", done)}");
        lines.AddRange((fitted.Value.Warnings ?? Array.Empty<string>()).Select(warning => $"⚠ {warning}"));
    }

    // ---- Make it colourable -----------------------------------------------

    private async Task MakeColourableAsync(List<string> lines)
    {
        var materials = _makeColourableUseCase.PrefabMaterials();
        var result = IsColourable
            ? await _makeColourableUseCase.UndoAsync(materials)
            : await _makeColourableUseCase.ExecuteAsync(materials);

        if (!result.IsSuccess)
        {
            lines.Add($"✗ {result.Error}");
            return;
        }

        if (_store.Message != null)
        {
            lines.Add(_store.Message);
        }

        lines.AddRange(_store.TintReport);
    }

    // ---- Fix Normal -------------------------------------------------------

    /// <summary>
    /// Describes every used material of the prefab that can be edited; why the others were
    /// skipped is added to the lines.
    /// </summary>
    private IEnumerable<MaterialMapsDto> UsedMaterials(List<string> lines)
    {
        var materials = (_store.Saved?.Materials ?? Array.Empty<PrefabMaterialDto>()).Where(material => material.IsUsed).ToList();

        foreach (var material in materials)
        {
            var described = Editable(material.Path, material.Name, lines);
            if (described != null)
            {
                yield return described;
            }
        }
    }

    private MaterialMapsDto? Editable(string path, string name, List<string> lines)
    {
        var described = _repairer.Describe(path);
        if (!described.IsSuccess)
        {
            lines.Add($"✗ {name}: {described.Error}");
            return null;
        }

        if (!described.Value.CanEdit)
        {
            lines.Add($"⚠ {name}: not a material file in the working folder, skipped. Give its slot a copy first");
            return null;
        }

        if (!described.Value.IsLit)
        {
            lines.Add($"⚠ {name}: its shader hasn't URP Lit's Normal Map and Metallic slots, skipped");
            return null;
        }

        return described.Value;
    }

    private void FixNormal(MaterialMapsDto material, List<string> lines)
    {
        var normal = material.NormalMap;

        // A normal map filed in the Metallic slot. Taken out of it first: while it stayed there
        // it read too dark, and when it became the Normal Map the slot was left pointing at what
        // is no longer there. A map already given its own Normal Map slot is left where it is.
        var metallic = material.MetallicMap;
        if (metallic != null && IsNormalMap(metallic))
        {
            Must(_repairer.SetMetallicMap(material.Path, null));

            if (normal == null)
            {
                normal = metallic;
                Must(_repairer.SetNormalMap(material.Path, normal.Path));
                lines.Add($"✓ {material.Name}: moved {normal.Name} from its Metallic slot to its Normal Map slot");
                WarnIfOdd(material, normal, lines);
                return;
            }

            lines.Add($"✓ {material.Name}: took the normal map {metallic.Name} out of its Metallic slot");
        }

        if (normal == null)
        {
            // Exactly one normal map in its own folder is used; several with none of its own
            // name to stand the choice are left for the Model Inspector to ask about.
            var group = TextureRoles.OwnOf(material.BaseMap, material.Path, material.Folder);
            var found = TextureRoles.Find(TextureRole.Normal, material.BaseMap, material.Name, group, out var ambiguous);
            if (found == null)
            {
                lines.Add(ambiguous
                    ? $"⚠ {material.Name}: several normal maps in its folder and none clearly its own, so none was given (choose one in the Material column)"
                    : $"{material.Name}: no normal map for it in its folder");
                return;
            }

            Must(_repairer.SetNormalMap(material.Path, found.Path));
            lines.Add($"✓ {material.Name}: gave it {found.Name}");
            WarnIfOdd(material, found, lines);
            return;
        }

        Must(_repairer.SetNormalMap(material.Path, normal.Path));
        lines.Add(normal.ImportedAsNormalMap
            ? $"{material.Name}: {normal.Name} is a normal map already (switched on)"
            : $"✓ {material.Name}: {normal.Name} imported as a normal map");
        WarnIfOdd(material, normal, lines);
    }

    private void WarnIfOdd(MaterialMapsDto material, MapTextureDto normal, List<string> lines)
    {
        if (TextureRoles.IsDirectX(normal.Name))
        {
            lines.Add($"⚠ {material.Name}: {normal.Name} is named for DirectX, whose green channel is the other way up from Unity's: if the lighting looks inside out, use its OpenGL version");
        }

        var read = _repairer.ReadTexture(normal.Path);
        if (read.IsSuccess && !LooksLikeNormalMap(read.Value.Pixels))
        {
            lines.Add($"⚠ {material.Name}: {normal.Name} doesn't look like a normal map (mostly blue-violet): check it's the right texture");
        }
    }

    // ---- Make transparent -------------------------------------------------

    private void ToggleTransparent(PrefabMaterialDto chosen, List<string> lines)
    {
        var described = _repairer.Describe(chosen.Path);
        if (!described.IsSuccess)
        {
            lines.Add($"✗ {chosen.Name}: {described.Error}");
            return;
        }

        var material = described.Value;
        if (!material.IsLit)
        {
            lines.Add($"⚠ {material.Name}: its shader hasn't URP Lit's surface types, so it wasn't changed");
            return;
        }

        var makeTransparent = !material.IsTransparent;
        Must(_repairer.SetTransparent(material.Path, makeTransparent));

        lines.Add(makeTransparent
            ? $"✓ {material.Name} is transparent: see-through where its base map's alpha is low"
            : $"✓ {material.Name} is opaque again");

        if (makeTransparent && material.BaseMap != null)
        {
            var baseMap = _repairer.ReadTexture(material.BaseMap.Path);
            if (baseMap.IsSuccess && !HasAlpha(baseMap.Value.Pixels))
            {
                lines.Add($"⚠ {material.Name}: its base map {material.BaseMap.Name} has no see-through parts, so it looks the same (its colour's alpha still applies)");
            }
        }
    }

    // ---- Fix Metallic -----------------------------------------------------

    private void FixMetallic(MaterialMapsDto material, List<string> lines)
    {
        // A normal map sitting in the Metallic slot would be processed as the metal map by
        // everything below, so it is taken out of the slot first and the Metallic slot is
        // filled in properly afterwards.
        var metallicSlot = material.MetallicMap;
        if (metallicSlot != null && IsNormalMap(metallicSlot))
        {
            RememberBefore(material);
            Must(_repairer.SetMetallicMap(material.Path, null));
            lines.Add($"✓ {material.Name}: took the normal map {metallicSlot.Name} out of its Metallic slot");

            metallicSlot = null;
        }

        if (metallicSlot == null)
        {
            Ask(material, null, null, $"{material.Name}: no metallic map: choose the textures to make one from", lines);
            return;
        }

        var given = Read(metallicSlot, lines, material);
        if (given == null)
        {
            return;
        }

        var kind = MetallicSources.Judge(metallicSlot, given.Rgba, material);

        MapPlan? plan;
        OcclusionSource? occlusion;

        switch (kind)
        {
            case MetallicSlotKind.Unity:
                // Already Unity's convention: kept as it stands, and the material's own
                // Smoothness is what applies.
                plan = Kept(metallicSlot, given, null);
                break;

            case MetallicSlotKind.Gltf:
            {
                // glTF's own convention: metal in blue, roughness in green.
                var made = MetallicMaps.FromMetallicRoughness(given.Rgba);
                plan = Made(metallicSlot, metallicSlot.Name + "_MetallicSmooth_gltf", made, given, $"converted from the glTF map {metallicSlot.Name} (metal in blue, roughness in green)");
                break;
            }

            case MetallicSlotKind.RoughnessInAlpha:
            {
                // Roughness rides in the map's alpha.
                var made = MetallicMaps.FromRoughnessInAlpha(given.Rgba);
                plan = Made(metallicSlot, metallicSlot.Name + "_MetallicSmooth", made, given, $"converted from {metallicSlot.Name} (roughness in alpha)");
                break;
            }

            case MetallicSlotKind.Metallic:
            {
                // Only metal where it is filed: the roughness map that belongs with it, or else
                // its smoothness map, is packed beside it, and if there is none the material's
                // Smoothness value applies.
                var roughnessSlot = MetallicSources.Partner(metallicSlot, TextureRole.Roughness, material.Folder)
                                    ?? MetallicSources.Partner(metallicSlot, TextureRole.Smoothness, material.Folder);
                var roughnessMap = roughnessSlot != null ? Read(roughnessSlot, lines, material) : null;
                if (roughnessSlot != null && roughnessMap == null)
                {
                    return;
                }

                plan = Packed(material,
                    (metallicSlot, given),
                    roughnessSlot != null && TextureRoles.RoleOf(roughnessSlot.Name) != TextureRole.Smoothness && roughnessMap != null ? (roughnessSlot, roughnessMap) : null,
                    roughnessSlot != null && TextureRoles.RoleOf(roughnessSlot.Name) == TextureRole.Smoothness && roughnessMap != null ? (roughnessSlot, roughnessMap) : null,
                    material.Metallic);
                break;
            }

            case MetallicSlotKind.Roughness:
            case MetallicSlotKind.Smoothness:
            {
                // Only roughness or smoothness where it is filed: the metal map that belongs with
                // it in its folder is packed beside it, and if there is none metal is black (none).
                var metalSlot = MetallicSources.Partner(metallicSlot, TextureRole.Metallic, material.Folder);
                var metal = metalSlot != null ? Read(metalSlot, lines, material) : null;
                if (metalSlot != null && metal == null)
                {
                    return;
                }

                var roughness = kind == MetallicSlotKind.Roughness;
                plan = Packed(material,
                    metalSlot != null ? (metalSlot, metal!) : null,
                    roughness ? (metallicSlot, given) : null,
                    roughness ? null : (metallicSlot, given),
                    roughness ? 0f : material.Metallic);
                break;
            }

            case MetallicSlotKind.Foreign:
                Ask(material, kind, metallicSlot, $"⚠ {material.Name}: {metallicSlot.Name} in its Metallic slot is another item's (in {FolderOf(metallicSlot.Path)}), not its own: choose its textures", lines);
                return;

            case MetallicSlotKind.Colour:
                Ask(material, kind, metallicSlot, $"⚠ {material.Name}: its Metallic slot holds {metallicSlot.Name}, a colour map: choose the textures to make its map from", lines);
                return;

            default:
                Ask(material, kind, metallicSlot, $"{material.Name}: {metallicSlot.Name}'s name doesn't say what it holds: choose the textures to make its map from", lines);
                return;
        }

        // A glTF map that is also the material's occlusion map is its own occlusion source;
        // otherwise the material's loose occlusion map, if any, is packed into the map.
        OcclusionSource? Alone()
        {
            if (kind == MetallicSlotKind.Gltf && material.HasOcclusionSlot &&
                SamePath(material.OcclusionMap?.Path, metallicSlot.Path))
            {
                return new OcclusionSource(metallicSlot, given, 0);
            }

            return OcclusionOf(MetallicSources.OcclusionToPack(material), material, lines);
        }

        occlusion = Alone();

        Finish(material, plan, occlusion,
            plan.Existing != null && material.HasOcclusionSlot && SamePath(material.OcclusionMap?.Path, plan.Existing.Path),
            lines);
    }

    /// <summary>
    /// Adds a question about one material to those handed to the store once the work stops,
    /// with the textures suggested for it.
    /// </summary>
    private void Ask(MaterialMapsDto material, MetallicSlotKind? kind, MapTextureDto? slot, string line, List<string> lines)
    {
        var (metal, rough, occlusion) = MetallicSources.Suggest(material);
        _asked.Add(new MetallicQuestion
        {
            MaterialPath = material.Path,
            MaterialName = material.Name,
            SlotKind = kind,
            Slot = slot,
            MetalPath = metal?.Path,
            RoughnessPath = rough?.Path,
            OcclusionPath = occlusion?.Path,
            CanPackOcclusion = material.HasOcclusionSlot,

            // Stays in front of the person: without a roughness (or smoothness) map the
            // material's own Smoothness value is what the map's smoothness comes from, so it
            // has to be seen before the choice, not discovered afterwards in the result.
            Smoothness = material.Smoothness,

            // The material's own textures, so choosing needs no hunting.
            OwnTextures = TextureRoles.OwnOf(material.BaseMap, material.Path, material.Folder).Select(texture => texture.Path).ToList(),
        });
        lines.Add(line);
    }

    /// <summary>
    /// Writes one answered material's map as the person chose it. A choice that doesn't fit
    /// what is given to read is refused with a reason; after that the choice is trusted.
    /// </summary>
    private void FixMetallicFrom(MetallicQuestion question, List<string> lines)
    {
        if (!question.HasChoice)
        {
            lines.Add($"{question.MaterialName}: no textures chosen, so it was left as it was");
            return;
        }

        var material = Editable(question.MaterialPath, question.MaterialName, lines);
        if (material == null)
        {
            return;
        }

        var metalTexture = TextureAt(question.MetalPath, material);
        var roughnessTexture = TextureAt(question.RoughnessPath, material);

        // Ignored when the material has no AO slot.
        var occlusionTexture = material.HasOcclusionSlot ? TextureAt(question.OcclusionPath, material) : null;

        MapPlan? plan = null;
        MetallicMaps.Map? metalMap = null;
        (MapTextureDto Texture, MetallicMaps.Map Map)? metal = null;

        if (metalTexture != null)
        {
            metalMap = Read(metalTexture, lines, material);
            if (metalMap == null)
            {
                return;
            }

            var asNamed = TextureRoles.RoleOf(metalTexture.Name);
            var kind = asNamed == TextureRole.MetallicSmoothness
                ? MetallicMapKind.MetallicSmoothness
                : MetallicMaps.Classify(metalMap.Rgba, asNamed);

            switch (kind)
            {
                case MetallicMapKind.MetallicSmoothness:
                    plan = Kept(metalTexture, metalMap, "a Unity metallic smoothness map");
                    WarnUnused(material, metalTexture, roughnessTexture, lines);
                    break;
                case MetallicMapKind.MetallicRoughness:
                    plan = Made(metalTexture, metalTexture.Name + "_MetallicSmooth_gltf",
                        MetallicMaps.FromMetallicRoughness(metalMap.Rgba), metalMap,
                        $"converted from the glTF map {metalTexture.Name} (metal in blue, roughness in green)");
                    WarnUnused(material, metalTexture, roughnessTexture, lines);
                    break;
                case MetallicMapKind.RoughnessInAlpha:
                    plan = Made(metalTexture, metalTexture.Name + "_MetallicSmooth",
                        MetallicMaps.FromRoughnessInAlpha(metalMap.Rgba), metalMap,
                        $"converted from {metalTexture.Name} (roughness in alpha)");
                    WarnUnused(material, metalTexture, roughnessTexture, lines);
                    break;
                default:
                    if (asNamed == TextureRole.Roughness || asNamed == TextureRole.Smoothness)
                    {
                        lines.Add($"⚠ {material.Name}: {metalTexture.Name} is named as a {asNamed.ToString().ToLowerInvariant()} map, but was used as its metallic map, as chosen");
                    }

                    metal = (metalTexture, metalMap);
                    break;
            }
        }

        if (plan == null)
        {
            (MapTextureDto Texture, MetallicMaps.Map Map)? rough = null;
            (MapTextureDto Texture, MetallicMaps.Map Map)? smooth = null;

            if (roughnessTexture != null)
            {
                var roughnessMap = Read(roughnessTexture, lines, material);
                if (roughnessMap == null)
                {
                    return;
                }

                var asNamed = TextureRoles.RoleOf(roughnessTexture.Name);
                int channel;
                bool isSmoothness;

                // A metallic smoothness map gives its alpha, the smoothness.
                if (asNamed == TextureRole.MetallicSmoothness)
                {
                    channel = 3;
                    isSmoothness = true;
                }
                else
                {
                    var smoothness = MetallicMaps.Classify(roughnessMap.Rgba,
                        asNamed == TextureRole.Smoothness ? TextureRole.Smoothness : TextureRole.Roughness);
                    channel = smoothness == MetallicMapKind.MetallicRoughness ? 1 :
                        smoothness == MetallicMapKind.RoughnessInAlpha ? 3 : 0;
                    isSmoothness = asNamed == TextureRole.Smoothness && channel == 0;
                }

                if (asNamed == TextureRole.Metallic)
                {
                    lines.Add($"⚠ {material.Name}: {roughnessTexture.Name} is named as a metallic map, but was used as its roughness map, as chosen");
                }

                var map = MetallicMaps.Channel(roughnessMap, channel);
                if (isSmoothness)
                {
                    smooth = (roughnessTexture, map);
                }
                else
                {
                    rough = (roughnessTexture, map);
                }
            }

            plan = Packed(material, metal, rough, smooth, 0f);
        }

        // The chosen occlusion map is packed into the map, unless it is the finished map itself
        // (then the slot is pointed at it) or the chosen metal map (then its pixels as read are
        // used).
        OcclusionSource? occlusion = null;
        var occlusionInMap = false;

        if (occlusionTexture != null)
        {
            if (plan?.Existing != null && SamePath(occlusionTexture.Path, plan.Existing.Path))
            {
                occlusionInMap = true;
            }
            else if (occlusionTexture != null && metalMap != null && SamePath(occlusionTexture.Path, metalTexture!.Path))
            {
                occlusion = new OcclusionSource(occlusionTexture, metalMap, MetallicSources.OcclusionChannelOf(occlusionTexture));
            }
            else
            {
                occlusion = OcclusionOf(occlusionTexture, material, lines);
            }
        }

        // A chosen occlusion map that couldn't be read leaves the material as it was.
        if (occlusionTexture != null && occlusion == null && !occlusionInMap)
        {
            return;
        }

        if (plan == null)
        {
            // A choice of occlusion alone still writes a map: its occlusion packed into it, with
            // nothing else known (the metal and smoothness defaults).
            if (occlusion == null)
            {
                return; // nothing usable was chosen
            }

            var source = occlusion.Map;
            plan = new MapPlan
            {
                Rgba = MetallicMaps.Pack(source.Width, source.Height, null, null, null, 0f, 1f),
                Width = source.Width, Height = source.Height,
                NamedAfter = occlusion.Texture,
                Holding = [occlusion.Texture.Path],
                FileName = occlusion.Texture.Name + "_MetallicSmooth_packed",
                How = $"made to hold its ambient occlusion: no metal, smoothness {material.Smoothness:0.##} (its Smoothness slider's)",
            };
        }

        occlusionInMap |= plan.Existing != null && SamePath(material.OcclusionMap?.Path, plan.Existing.Path);

        Finish(material, plan, occlusion, occlusionInMap, lines);
    }

    /// <summary>
    /// Notes a chosen roughness map left unused because the metal map holds the smoothness too.
    /// </summary>
    private static void WarnUnused(MaterialMapsDto material, MapTextureDto used, MapTextureDto? unused, List<string> lines)
    {
        if (unused != null)
        {
            lines.Add($"⚠ {material.Name}: {unused.Name} wasn't used: {used.Name} holds its smoothness too");
        }
    }

    // ---- Map plans --------------------------------------------------------

    /// <summary>How a material's metallic smoothness map is to be made.</summary>
    private sealed class MapPlan
    {
        public byte[]? Rgba { get; init; }

        public int Width { get; init; }

        public int Height { get; init; }

        /// <summary>The texture the made map is named after and saved beside.</summary>
        public MapTextureDto? NamedAfter { get; init; }

        public IReadOnlyList<string>? Holding { get; init; }

        public string? FileName { get; init; }

        public string? How { get; init; }

        /// <summary>The Smoothness value written onto the material, or null to keep its own.</summary>
        public float? Smoothness { get; init; }

        /// <summary>A texture that already is the finished map: nothing is written for it unless
        /// something is packed into it.</summary>
        public MapTextureDto? Existing { get; init; }
    }

    private static MapPlan Kept(MapTextureDto texture, MetallicMaps.Map map, string how) =>
        new()
        {
            Rgba = map.Rgba,
            Width = map.Width,
            Height = map.Height,
            NamedAfter = texture,
            Holding = [texture.Path],

            // A map this tool made before is saved again under its name without the copy number.
            FileName = MadeMapName.IsMatch(texture.Name) ? Regex.Replace(texture.Name, @"_\d+$", string.Empty) : $"{texture.Name}_packed",
            How = how,
            Existing = texture,
        };

    private static MapPlan Made(MapTextureDto source, string fileName, byte[] rgba, MetallicMaps.Map size, string how) =>
        new()
        {
            Rgba = rgba,
            Width = size.Width,
            Height = size.Height,
            NamedAfter = source,
            Holding = [source.Path],
            FileName = fileName,
            How = how,

            // The converted map carries the smoothness, so the material's own value goes to full.
            Smoothness = 1f,
        };

    private static MapPlan Packed(
        MaterialMapsDto material,
        (MapTextureDto Texture, MetallicMaps.Map Map)? metal,
        (MapTextureDto Texture, MetallicMaps.Map Map)? rough,
        (MapTextureDto Texture, MetallicMaps.Map Map)? smooth,
        float metallicValue)
    {
        // The map is as wide and as high as the largest map given.
        var given = new[] { metal, rough, smooth }.Where(source => source.HasValue).Select(source => source!.Value).ToList();
        if (given.Count == 0)
        {
            return null!;
        }

        var width = given.Max(source => source.Map.Width);
        var height = given.Max(source => source.Map.Height);
        var noSmoothness = rough == null && smooth == null;

        var rgba = MetallicMaps.Pack(
            width, height,
            metal?.Map,
            smooth == null ? rough?.Map : null,
            smooth?.Map,
            metallicValue,
            1f);

        // Named after the first map given.
        var namedAfter = given[0].Texture;
        return new MapPlan
        {
            Rgba = rgba,
            Width = width,
            Height = height,
            NamedAfter = namedAfter,
            Holding = given.Select(source => source.Texture.Path).ToList(),
            FileName = $"{namedAfter.Name}_MetallicSmooth_packed",

            // With a roughness (or smoothness) map the map carries the smoothness, so the
            // material's value goes to full; without one the material's own Smoothness is kept.
            Smoothness = noSmoothness ? null : 1f,
            How = $"packed from {string.Join(" and ", given.Select(source => source.Texture.Name))}{(metal == null ? (metallicValue <= 0f ? ", metallic black (no metal)" : $", metallic {metallicValue:0.##}") : string.Empty)}{(noSmoothness ? $", smoothness {material.Smoothness:0.##} from its Smoothness slider" : string.Empty)}",
        };
    }

    // ---- Applying a plan --------------------------------------------------

    /// <summary>
    /// Reads an occlusion map to pack, with the channel its occlusion is in.
    /// </summary>
    private OcclusionSource? OcclusionOf(MapTextureDto? texture, MaterialMapsDto material, List<string> lines)
    {
        if (texture == null)
        {
            return null;
        }

        var read = Read(texture, lines, material);
        if (read == null)
        {
            return null;
        }

        return new OcclusionSource(texture, read, MetallicSources.OcclusionChannelOf(texture));
    }

    private sealed class OcclusionSource(MapTextureDto texture, MetallicMaps.Map map, int channel)
    {
        public MapTextureDto Texture { get; } = texture;

        public MetallicMaps.Map Map { get; } = map;

        public int Channel { get; } = channel;
    }

    /// <param name="occlusionInMap">
    /// The material's occlusion is in the plan's map: the AO slot is pointed at it, or left
    /// where it is when it is there already.
    /// </param>
    private void Finish(MaterialMapsDto material, MapPlan plan, OcclusionSource? occlusion, bool occlusionInMap, List<string> lines)
    {
        var rgba = plan.Rgba;
        var smoothness = plan.Smoothness;
        var holding = plan.Holding?.ToList() ?? [];
        var notes = new List<string>();

        RememberBefore(material);

        // The occlusion map is packed into the finished map, and the AO slot is pointed at it.
        if (occlusion != null && material.HasOcclusionSlot)
        {
            rgba = MetallicMaps.WithOcclusion(rgba, plan.Width, plan.Height, occlusion.Map, occlusion.Channel, occlusion.Texture.ImportedAsColour);
            occlusionInMap = true;
            holding.Add(occlusion.Texture.Path);
            notes.Add($"AO from {occlusion.Texture.Name} in its green");
        }

        // An alpha that is the same everywhere below white holds no detail: the map is written
        // opaque and the value is multiplied into the material's Smoothness instead. A white
        // alpha (255) changes nothing.
        var flat = MetallicMaps.FlatAlpha(rgba);
        if (flat is < 255)
        {
            smoothness = (smoothness ?? material.Smoothness) * flat.Value / 255f;
            rgba = MetallicMaps.Opaque(rgba);
            notes.Add($"smoothness {smoothness:0.##} on its slider, not in the map");
        }

        var existing = plan.Existing;
        var notesText = notes.Count > 0 ? "; " + string.Join("; ", notes) : string.Empty;

        if (existing != null && rgba == plan.Rgba)
        {
            // The material already has exactly this map: point it at it without writing a
            // copy of a file that is already there.
            Must(_repairer.SetMetallicMap(material.Path, existing.Path, smoothness));
            if (occlusionInMap && !SamePath(material.OcclusionMap?.Path, existing.Path))
            {
                TakenOut(material.OcclusionMap, existing.Path);
                Must(_repairer.SetOcclusionMap(material.Path, existing.Path));
            }

            lines.Add(SamePath(material.MetallicMap?.Path, existing.Path)
                ? $"{material.Name}: {existing.Name} is a Unity metallic smoothness map already"
                : $"✓ {material.Name}: gave it {existing.Name}, {plan.How ?? "a Unity metallic smoothness map"}");
            return;
        }

        var saved = Save(plan.NamedAfter, plan.FileName, rgba, plan.Width, plan.Height, holding, material, lines);
        if (saved == null)
        {
            return;
        }

        TakenOut(material.MetallicMap, saved);
        Must(_repairer.SetMetallicMap(material.Path, saved, smoothness));
        if (occlusionInMap)
        {
            TakenOut(material.OcclusionMap, saved);
            Must(_repairer.SetOcclusionMap(material.Path, saved));
        }

        lines.Add($"✓ {material.Name}: gave it {NameOf(saved)}, {plan.How ?? $"made from {existing?.Name}"}{notesText}");
    }

    /// <summary>
    /// Saves a map beside the texture it is named after. A map with the same content at the
    /// same size in the same folder is saved once a run and every place it is wanted shares it.
    /// </summary>
    private string? Save(MapTextureDto namedAfter, string fileName, byte[] rgba, int width, int height, IReadOnlyCollection<string> holding, MaterialMapsDto material, List<string> lines)
    {
        // What was made already is used again, not written as a second copy (a map of a
        // different size with the same content is not one).
        var key = $"{FolderOf(namedAfter.Path)}|{width}x{height}|{Fingerprint(rgba)}";
        if (_madeThisRun.TryGetValue(key, out var already))
        {
            return already;
        }

        var saved = _repairer.SaveMap(namedAfter.Path, fileName, rgba, width, height, holding);
        if (!saved.IsSuccess)
        {
            lines.Add($"✗ {material.Name}: couldn't save {fileName} ({saved.Error})");
            return null;
        }

        _madeThisRun[key] = saved.Value;
        _madeForUndo.Add(saved.Value);
        return saved.Value;
    }

    /// <summary>
    /// Records a map of the material's being taken out of use (its slot pointed at another map),
    /// so that it can be cleaned up once the work is done.
    /// </summary>
    private void TakenOut(MapTextureDto? texture, string replacedBy)
    {
        if (texture != null && !SamePath(texture.Path, replacedBy))
        {
            _takenOut.Add(texture.Path);
        }
    }

    /// <summary>
    /// Finishes a Fix Metallic run: what the run changed is kept for its Undo, and maps this
    /// tool made that the run took out of use and nothing uses any more are deleted, unless
    /// that deletion can't be taken back, in which case they are kept.
    /// </summary>
    private void FinishFixMetallic(List<string> lines)
    {
        var used = new HashSet<string>(_madeThisRun.Values, StringComparer.OrdinalIgnoreCase);
        var candidates = _takenOut.Where(path => !used.Contains(path) && MadeMapName.IsMatch(NameOf(path))).ToList();

        _takenOutForUndo.UnionWith(candidates);

        if (KeepUndo(lines))
        {
            DeleteUnusedMaps(candidates, lines);
        }
    }

    private void StartUndoRecord(string prefab)
    {
        _undoPrefab = prefab;
        _changedBefore.Clear();
        _madeForUndo.Clear();
        _takenOutForUndo.Clear();
    }

    /// <summary>
    /// Remembers what a material's Metallic, Smoothness and AO slots held when this round started
    /// changing them: once per material, before any assignment overwrote what Undo restores.
    /// </summary>
    private void RememberBefore(MaterialMapsDto material)
    {
        if (!_changedBefore.ContainsKey(material.Path))
        {
            _changedBefore[material.Path] = material;
        }
    }

    /// <summary>
    /// Hands the run's undo record to the repair tool, which keeps it and reports back whether
    /// it could (<paramref name="lines"/> says why when it can't).
    /// </summary>
    /// <returns>Whether deleting what the run replaced is safe to do now, i.e. undoable later.</returns>
    private bool KeepUndo(List<string> lines)
    {
        var entries = new List<MetallicSlotsDto>();

        foreach (var before in _changedBefore.Values)
        {
            var after = _repairer.Describe(before.Path);
            if (after.IsSuccess && !SameSlots(before, after.Value))
            {
                entries.Add(new MetallicSlotsDto
                {
                    MaterialPath = before.Path,
                    MetallicMap = before.MetallicMap?.Path,
                    OcclusionMap = before.OcclusionMap?.Path,
                    Metallic = before.Metallic,
                    Smoothness = before.Smoothness,
                    SmoothnessFromBaseAlpha = before.SmoothnessFromBaseAlpha,
                    GivenMap = after.Value.MetallicMap?.Path,
                });
            }
        }

        if (entries.Count == 0 || _undoPrefab == null)
        {
            return true;
        }

        var undo = new MetallicUndoDto
        {
            PrefabPath = _undoPrefab,
            Materials = entries,
            Made = _madeForUndo.ToList(),
            Deleted = _takenOutForUndo.ToList(),
        };
        var result = _repairer.KeepMetallicUndo(undo);

        if (!result.IsSuccess)
        {
            lines.Add($"⚠ It can't be undone ({result.Error}), so the maps it no longer uses were kept");
            return false;
        }

        _undoRecords[_undoPrefab] = undo;
        return true;
    }

    private void UndoFixMetallic(MetallicUndoDto undo, List<string> lines)
    {
        var restored = _repairer.PutBackDeletedMaps(undo.PrefabPath);
        if (!restored.IsSuccess)
        {
            lines.Add($"✗ Nothing was undone: {restored.Error}");
            return;
        }

        var undone = 0;
        var skipped = new List<string>();

        foreach (var entry in undo.Materials ?? Array.Empty<MetallicSlotsDto>())
        {
            var name = NameOf(entry.MaterialPath);
            var current = _repairer.Describe(entry.MaterialPath);
            if (!current.IsSuccess)
            {
                skipped.Add($"⚠ {name}: {current.Error}, so it wasn't put back");
            }
            else if (!SameMap(current.Value.MetallicMap?.Path, entry.GivenMap))
            {
                skipped.Add($"⚠ {name}: its Metallic slot has changed since (it holds {current.Value.MetallicMap?.Name ?? "nothing"}), so it was left as it is");
            }
            else
            {
                Must(_repairer.RestoreMetallic(entry));
                undone++;
                skipped.Add($"↺ {name}: back to {Described(entry)}");
            }
        }

        lines.Add(undone == 1
            ? "Fix Metallic undone: 1 material put back as it was."
            : $"Fix Metallic undone: {undone} materials put back as they were.");
        lines.AddRange(skipped);

        if (restored.Value.Count > 0)
        {
            lines.Add("✓ Put back " + string.Join(", ", restored.Value.Select(NameOf)) + ", which it had deleted");
        }

        // The maps the run made for this prefab are removed again now that the slots point at
        // the originals.
        DeleteUnusedMaps((undo.Made ?? Array.Empty<string>()).Where(path => MadeMapName.IsMatch(NameOf(path))).ToList(), lines);

        // The record is forgotten: another round of Fix Metallic may follow.
        var forgotten = _repairer.ForgetMetallicUndo(undo.PrefabPath);
        if (!forgotten.IsSuccess)
        {
            _logger.LogWarning($"[PrefabTool] Fix Metallic's record for {undo.PrefabPath} wasn't forgotten: {forgotten.Error}");
        }

        _undoRecords[undo.PrefabPath] = null;
    }

    /// <summary>What a material's slots were put back to, for the line that says so.</summary>
    private static string Described(MetallicSlotsDto slots)
    {
        var metallic = slots.MetallicMap != null ? NameOf(slots.MetallicMap) : "no metallic map";
        var occlusion = slots.OcclusionMap != null ? $", occlusion {NameOf(slots.OcclusionMap)}" : string.Empty;

        return $"{metallic}{occlusion}, smoothness {slots.Smoothness:0.##}";
    }

    /// <summary>
    /// The Fix Metallic undo record kept for a prefab, or null: asked of the repair tool once
    /// and remembered.
    /// </summary>
    private MetallicUndoDto? UndoOf(string? prefab)
    {
        if (prefab == null)
        {
            return null;
        }

        if (_undoRecords.TryGetValue(prefab, out var undo))
        {
            return undo;
        }

        var kept = _repairer.MetallicUndoOf(prefab);
        undo = kept.IsSuccess ? kept.Value : null;
        _undoRecords[prefab] = undo;
        return undo;
    }

    /// <summary>
    /// The material describes exactly as it did before Fix Metallic changed it: both
    /// metallic-related textures point where they did and the Metallic and Smoothness values
    /// and their source match, so nothing needs writing back.
    /// </summary>
    private static bool SameSlots(MaterialMapsDto before, MaterialMapsDto after) =>
        SameMap(before.MetallicMap?.Path, after.MetallicMap?.Path) &&
        SameMap(before.OcclusionMap?.Path, after.OcclusionMap?.Path) &&
        Math.Abs(before.Metallic - after.Metallic) < 0.0001f &&
        Math.Abs(before.Smoothness - after.Smoothness) < 0.0001f &&
        before.SmoothnessFromBaseAlpha == after.SmoothnessFromBaseAlpha;

    /// <summary>Same texture or both empty.</summary>
    private static bool SameMap(string? first, string? second) =>
        (first == null && second == null) || SamePath(first, second);

    /// <summary>
    /// A prefab material's metallic map as it belongs in the Fix Metallic undo record:
    /// matched by the texture's property name.
    /// </summary>
    private static string? MetallicMapOf(PrefabMaterialDto material)
    {
        var map = material.Textures?.FirstOrDefault(texture => texture.Property == "_MetallicGlossMap");

        return map?.TexturePath;
    }

    /// <summary>
    /// Deletes maps the run made and stopped pointing at, as far as nothing refers to them any
    /// more; what is still used is kept.
    /// </summary>
    private void DeleteUnusedMaps(IReadOnlyCollection<string> candidates, List<string> lines)
    {
        if (candidates.Count == 0)
        {
            return;
        }

        var deleted = _repairer.DeleteUnused(candidates);
        if (!deleted.IsSuccess)
        {
            lines.Add($"⚠ The maps it no longer uses weren't deleted: {deleted.Error}");
        }
        else if (deleted.Value.Count > 0)
        {
            lines.Add($"✓ Deleted {string.Join(", ", deleted.Value.Select(NameOf))}, which nothing uses now (in the system's trash)");
        }
    }

    /// <summary>A given texture by its working-folder path, named by its file the same as the structure names it.</summary>
    private static MapTextureDto? TextureAt(string? path, MaterialMapsDto material) =>
        path == null
            ? null
            : material.Folder?.FirstOrDefault(texture => string.Equals(texture.Path, path, StringComparison.OrdinalIgnoreCase))
              ?? new MapTextureDto { Path = path, Name = NameOf(path) };

    private static bool SamePath(string? first, string? second) =>
        first != null && second != null &&
        string.Equals(first.Replace('\\', '/'), second.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>A content fingerprint of the map as it is about to be written: two maps with the same one are the same map.</summary>
    private static string Fingerprint(byte[] bytes)
    {
        const ulong offset = 14695981039346656037UL;
        const ulong prime = 1099511628211UL;

        var hash = offset;
        foreach (var value in bytes)
        {
            hash = (hash ^ value) * prime;
        }

        return hash.ToString("x16");
    }

    private static string FolderOf(string path)
    {
        var candidate = (path ?? string.Empty).Replace('\\', '/');
        var cut = candidate.LastIndexOf('/');
        return cut < 0 ? string.Empty : candidate[..cut];
    }

    private static string NameOf(string path)
    {
        var name = (path ?? string.Empty).Replace('\\', '/');
        name = name[(name.LastIndexOf('/') + 1)..];
        var cut = name.LastIndexOf('.');
        return cut <= 0 ? name : name[..cut];
    }

    /// <summary>Reads a map's pixels, or notes why not (returning null).</summary>
    private MetallicMaps.Map? Read(MapTextureDto texture, List<string> lines, MaterialMapsDto material)
    {
        var read = _repairer.ReadTexture(texture.Path);
        if (read.IsSuccess)
        {
            return new MetallicMaps.Map(read.Value.Pixels, read.Value.Width, read.Value.Height);
        }

        lines.Add($"✗ {material.Name}: couldn't read {texture.Name} ({read.Error})");
        return null;
    }

    // ---- Make a thumbnail -------------------------------------------------

    private async Task MakeThumbnailAsync(string prefab, List<string> lines)
    {
        var rendered = _itemPreviewer.RenderShown(RenderHeight);
        if (!rendered.IsSuccess)
        {
            lines.Add($"✗ {rendered.Error}");
            return;
        }

        var shown = rendered.Value;
        var picture = await Task.Run(() => Thumbnails.Compose(shown.OnBlack, shown.OnWhite, shown.Width, shown.Height, ThumbnailSize));
        if (picture == null)
        {
            lines.Add("✗ Nothing of the item shows in the AR view: move it into view and try again.");
            return;
        }

        var saved = _prefabEditor.SaveThumbnail(prefab, picture, ThumbnailSize, ThumbnailSize);
        lines.Add(saved.IsSuccess ? $"✓ Saved {saved.Value}" : $"✗ {saved.Error}");
    }

    // ---- Classifying maps -------------------------------------------------

    private static bool IsNormalMap(MapTextureDto texture) =>
        texture.ImportedAsNormalMap || TextureRoles.RoleOf(texture.Name) == TextureRole.Normal;

    /// <summary>
    /// A normal map leans to blue-violet across the whole image; an ordinary map doesn't. Judged
    /// by the average colour, which survives the differences between programs' own normal maps.
    /// </summary>
    private static bool LooksLikeNormalMap(byte[] rgba)
    {
        var pixels = rgba.Length / 4;
        var step = Math.Max(1, pixels / 65536);

        double red = 0, green = 0, blue = 0;
        int counted = 0;
        for (var index = 0; index < pixels; index += step)
        {
            red += rgba[index * 4] / 255.0;
            green += rgba[index * 4 + 1] / 255.0;
            blue += rgba[index * 4 + 2] / 255.0;
            counted++;
        }

        red /= counted;
        green /= counted;
        blue /= counted;

        return blue > 0.6 && Math.Abs(red - 0.5) < 0.25 && Math.Abs(green - 0.5) < 0.25;
    }

    private static bool HasAlpha(byte[] rgba)
    {
        for (var index = 3; index < rgba.Length; index += 4)
        {
            if (rgba[index] < 250)
            {
                return true;
            }
        }

        return false;
    }

    private static void Must(Result<bool> result)
    {
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(result.Error);
        }
    }

    // ---- Outcome helpers --------------------------------------------------

    private static PrefabToolOutcome Outcome(List<string> lines)
    {
        var kind = lines.Any(line => line.StartsWith("✗", StringComparison.Ordinal)) ? PrefabToolOutcomeKind.Error :
            lines.Any(line => line.StartsWith("⚠", StringComparison.Ordinal)) ? PrefabToolOutcomeKind.Warning : PrefabToolOutcomeKind.Done;

        return new PrefabToolOutcome
        {
            Kind = kind,
            Message = lines.Count > 0 ? string.Join("\n", lines) : "Nothing to change.",
        };
    }

    private static string Count(int count, string one, string many) => count == 1 ? $"1 {one}" : $"{count} {many}";

    /// <summary>
    /// The names this tool gives the maps it makes, with or without a copy number; only maps
    /// named so are ever deleted by it.
    /// </summary>
    private static readonly Regex MadeMapName = new(@"_MetallicSmooth(_packed|_gltf)?(_\d+)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
