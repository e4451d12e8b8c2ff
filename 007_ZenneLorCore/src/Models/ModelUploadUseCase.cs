namespace VelvoVo.ZenneLor.Core.Models;

using System.IO;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Models;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Files;
using VelvoVo.ZenneLor.Core.Localization;

/// <summary>
/// Takes a 3D file someone picked and turns it into a new
/// equipment item of their own. The file is read, the choices
/// are previewed on the avatar, and Create makes the item, saves
/// it and wears it in the chosen slot.
/// </summary>
public sealed class ModelUploadUseCase
{
    private readonly ModelUploadStore _store;
    private readonly IModelFolders _folders;
    private readonly IModelTextures _textures;
    private readonly IModelPreviewer _previewer;
    private readonly IGearMounter _mounter;
    private readonly EquipmentStore _equipmentStore;
    private readonly GearLoadStore _gearLoadStore;
    private readonly IUserContentRepository _userContentRepository;
    private readonly UserContentStore _userContentStore;
    private readonly ILogger _logger;
    private int _opening;
    private string? _replacedItemId;
    private bool _isAbandoned;

    // What each of the materials in the file was as the file gave
    // it, so a choice can always be taken back to the file's own.
    private IReadOnlyList<ModelMaterialDto> _originals = Array.Empty<ModelMaterialDto>();

    // What's shown follows what's there. A change is noticed
    // rather than carried out; one that lands while the last one
    // is still being shown is noticed too, and the newer choices
    // are shown once the older one is out of the way.
    private bool _isPreviewStale;
    private Task _previewing = Task.CompletedTask;

    public ModelUploadUseCase(
        ModelUploadStore store,
        IModelFolders folders, IModelTextures textures,
        IModelPreviewer previewer, IGearMounter mounter,
        EquipmentStore equipmentStore, GearLoadStore gearLoadStore,
        IUserContentRepository userContentRepository, UserContentStore userContentStore,
        ILogger logger)
    {
        _store = store;
        _folders = folders;
        _textures = textures;
        _previewer = previewer;
        _mounter = mounter;
        _equipmentStore = equipmentStore;
        _gearLoadStore = gearLoadStore;
        _userContentRepository = userContentRepository;
        _userContentStore = userContentStore;
        _logger = logger;
    }

    /// <summary>
    /// Reads the file the player picked and commits to placing
    /// it in the given subslot of the slot.
    /// Any earlier upload is let go first.
    /// </summary>
    public async Task<Result<bool>> OpenAsync(string slotKey, int subslotIndex, string path)
    {
        if (string.IsNullOrEmpty(slotKey))
        {
            return Result<bool>.Fail("slotKey is required.");
        }
        if (UploadFormats.KindOf(path) != UploadKind.Model)
        {
            return Result<bool>.Fail("Not a 3D model: '" + Path.GetExtension(path) + "'.");
        }
        if (_store.Stage == ModelUploadStage.Creating)
        {
            return Result<bool>.Fail("Another model is being made into an item.");
        }

        Cancel();
        var opening = ++_opening;
        _store.Open(slotKey, subslotIndex, path, Path.GetFileNameWithoutExtension(path));

        try
        {
            (ModelDto model, IReadOnlyList<ModelMaterialDto> originals) = await Task.Run(() => Read(path));

            for (var index = 0; index < model.Materials.Count && opening == _opening; index++)
            {
                model.Materials[index].Alpha = await AlphaOfAsync(
                    model, index, model.Materials[index], originals[index], path);
            }
            if (opening != _opening)
            {
                return Result<bool>.Ok(false);
            }

            _originals = originals;
            _store.SetModel(model, model.Materials.Select(ModelMaps.Copy).ToList());
            HideReplaced();
            Preview();
            MakeThumbnails(opening);

            _logger.Log(
                $"Model '{path}' opened: {_store.Parts.Count} parts, " +
                $"{model.Materials.Count} materials, {model.Textures.Count} textures, " +
                $"{model.Animations.Count} animations; {model.MissingTextures.Count} textures not found.");
            return Result<bool>.Ok(true);
        }
        catch (Exception exception)
        {
            if (opening == _opening)
            {
                Cancel();
            }
            _logger.LogWarning("Model '" + path + "' couldn't be opened: " + exception.Message);
            return Result<bool>.Fail(exception.Message);
        }
    }

    private (ModelDto, IReadOnlyList<ModelMaterialDto>) Read(string path)
    {
        IModelFolder folder = _folders.Open(path);
        byte[] bytes = folder.Read(path);
        var baseName = Path.GetFileNameWithoutExtension(path);
        ModelDto model = UploadFormats.IsFbx(path)
            ? FbxReader.Read(bytes, baseName, folder)
            : GltfReader.Read(bytes, baseName, folder);

        if (!model.Objects.Any(item => item.Mesh >= 0))
        {
            throw new ModelFormatException("It has no meshes.");
        }

        AddImages(model, folder.Images);

        // The originals are copied before any suggestions are
        // made, so they stay as the file gave them.
        var originals = model.Materials.Select(ModelMaps.Copy).ToList();
        ModelMaps.Suggest(model);
        return (model, originals);
    }

    /// <summary>
    /// Lists the pictures the file shipped unused, so the
    /// player can choose them too - after the pictures it did use.
    /// </summary>
    private static void AddImages(ModelDto model, IEnumerable<string> images)
    {
        var used = new HashSet<string>(
            model.Textures.Where(texture => texture.Path != null).Select(texture => texture.Path!),
            StringComparer.OrdinalIgnoreCase);

        // A picture that will stand in for one the file uses -
        // in a container, where its bytes aren't a file of
        // their own to list here - isn't a second entry for
        // itself too.
        var embeddedNames = new HashSet<string>(
            model.Textures.Where(texture => texture.Path == null).Select(texture => texture.Name),
            StringComparer.OrdinalIgnoreCase);

        foreach (var image in images)
        {
            var name = ModelImages.NameOf(image);
            if (!embeddedNames.Contains(name) && used.Add(image))
            {
                model.Textures.Add(new ModelTextureDto { Name = name, Path = image });
            }
        }
    }

    /// <summary>
    /// Whether the material is see-through is only known from its
    /// albedo picture, so that picture is read. A material without
    /// an albedo map, or one that still has the file's own (other
    /// than in FBX files), keeps what the file said.
    /// </summary>
    private async Task<ModelAlpha> AlphaOfAsync(
        ModelDto model, int index, ModelMaterialDto material, ModelMaterialDto original,
        string path)
    {
        if (!material.Maps.TryGetValue(ModelMapKind.Colour, out ModelMapDto? map))
        {
            return original.Alpha;
        }
        if (!UploadFormats.IsFbx(path) &&
            original.Maps.TryGetValue(ModelMapKind.Colour, out ModelMapDto? gave) &&
            gave.Texture == map.Texture)
        {
            return original.Alpha;
        }
        ModelAlphaGridDto alphas = await _textures.AlphaAsync(model.Textures[map.Texture]);
        return await Task.Run(() => ModelAlphas.Of(model, index, material, alphas));
    }

    /// <summary>
    /// Works out what each texture in the file looks like.
    /// Pictures the model uses are worked out first, the rest
    /// after them.
    /// </summary>
    private async void MakeThumbnails(int opening)
    {
        try
        {
            var used = _store.Materials
                .SelectMany(material => material.Maps.Values)
                .Select(map => map.Texture).ToHashSet();
            var textures = _store.Model!.Textures;
            foreach (var index in Enumerable.Range(0, textures.Count)
                .OrderBy(index => used.Contains(index) ? 0 : 1).ToList())
            {
                var thumbnail = await _textures.ThumbnailAsync(textures[index]);
                if (opening != _opening)
                {
                    return;
                }
                _store.SetThumbnail(index, thumbnail);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning("The textures' pictures couldn't be made: " + exception.Message);
        }
    }

    /// <summary>
    /// Chooses, or undoes the choice of, pieces of the model.
    /// </summary>
    public void SetObjects(IReadOnlyCollection<int> objects, bool isIn)
    {
        if (_store.Stage != ModelUploadStage.Choosing)
        {
            return;
        }
        _store.SetObjects(isIn ? _store.Objects.Union(objects) : _store.Objects.Except(objects));
        Preview();
    }

    /// <summary>
    /// Puts what one of a material's maps is drawn from to another
    /// picture (or undoes the choice of one).
    /// </summary>
    public async Task SetMapAsync(int material, ModelMapKind kind, int texture)
    {
        if (_store.Stage != ModelUploadStage.Choosing)
        {
            return;
        }
        var opening = _opening;
        ModelDto model = _store.Model!;
        ModelMaterialDto original = _originals[material];
        ModelMaterialDto copy = ModelMaps.Copy(_store.Materials[material]);
        ModelMaps.Set(
            copy, original, kind, texture,
            texture >= 0 ? model.Textures[texture].Name : null);
        _store.SetMaterial(material, copy);

        // Whether the material is see-through is worked out from
        // what the albedo now shows, so a change to it has to be
        // waited out; the preview then shows the answer rather
        // than what was just pressed.
        if (kind == ModelMapKind.Colour)
        {
            ModelAlpha alpha = await AlphaOfAsync(model, material, copy, original, _store.SourcePath);
            if (opening != _opening || _store.Stage != ModelUploadStage.Choosing ||
                TextureIn(_store.Materials[material], kind) != texture)
            {
                return;
            }
            copy = ModelMaps.Copy(_store.Materials[material]);
            copy.Alpha = alpha;
            _store.SetMaterial(material, copy);
        }

        Preview();
    }

    private static int TextureIn(ModelMaterialDto material, ModelMapKind kind)
    {
        return material.Maps.TryGetValue(kind, out ModelMapDto? map) ? map.Texture : -1;
    }

    /// <summary>
    /// Reads one of the player's own pictures in, so it can stand
    /// in for one of the file's textures.
    /// </summary>
    public async Task<int> AddTextureAsync(string path)
    {
        if (_store.Stage != ModelUploadStage.Choosing)
        {
            return -1;
        }
        var opening = _opening;

        // The same picture twice - pressed for twice, the way a
        // double-click goes - is the one that's there already.
        var existed = _store.Model!.Textures.FindIndex(each => string.Equals(each.Path, path, StringComparison.OrdinalIgnoreCase));
        if (existed >= 0)
        {
            return existed;
        }
        var texture = new ModelTextureDto { Name = ModelImages.NameOf(path), Path = path };
        byte[]? thumbnail = ModelImages.IsReadable(path) ? await _textures.ThumbnailAsync(texture) : null;
        if (opening != _opening)
        {
            return -1;
        }
        if (thumbnail == null)
        {
            _logger.LogWarning("Texture '" + path + "' couldn't be read.");
            _store.SetError(Localizable.Text("That picture couldn't be read. Textures can be PNG, JPEG or TGA files."));
            return -1;
        }

        var index = _store.Model.Textures.Count;

        _store.Model.Textures = new(_store.Model.Textures) { texture };
        _store.SetError(null);
        _store.SetThumbnail(index, thumbnail);
        return index;
    }

    /// <summary>
    /// Keeps, or lets go of, the file's own blend shapes.
    /// </summary>
    public void SetKeepsBlendShapes(bool keeps)
    {
        if (_store.Stage != ModelUploadStage.Choosing)
        {
            return;
        }
        _store.SetKeepsBlendShapes(keeps);
        Preview();
    }

    public void SetAnimation(int animation)
    {
        if (_store.Stage != ModelUploadStage.Choosing)
        {
            return;
        }
        _store.SetAnimation(animation);
        Preview();
    }

    // The latest choices are shown after any change; the task
    // covers whatever is being shown when one comes, and the
    // newer choices are shown once it is done.

    private void Preview()
    {
        _isPreviewStale = true;
        if (_previewing.IsCompleted)
        {
            _previewing = PreviewAsync();
        }
    }

    private async Task PreviewAsync()
    {
        _store.SetPreviewing(true);
        while (_isPreviewStale && _store.Model != null)
        {
            _isPreviewStale = false;
            var opening = _opening;
            try
            {
                ModelDto model = _store.Model;
                ModelItemOptions options = OptionsNow();

                // Made the same way the item itself will be made.
                ModelDto? item = await Task.Run(() => ModelItems.Make(model, options));
                if (opening != _opening || _isPreviewStale)
                {
                    continue;
                }
                if (item == null)
                {
                    _previewer.Clear();
                    continue;
                }

                Result<bool> shown = await _previewer.ShowAsync(options.SlotKey, item);
                if (!shown.IsSuccess && opening == _opening)
                {
                    ShowError(shown.Error);
                }
            }
            catch (Exception exception)
            {
                if (opening == _opening)
                {
                    ShowError(exception.Message);
                }
            }
        }
        _store.SetPreviewing(false);
    }

    private ModelItemOptions OptionsNow()
    {
        return new ModelItemOptions
        {
            Objects = _store.Objects.ToList(),
            Materials = _store.Materials.Select(ModelMaps.Copy).ToList(),
            KeepsBlendShapes = _store.KeepsBlendShapes,
            Animation = _store.Animation,
            SlotKey = _store.SlotKey,
        };
    }

    /// <summary>
    /// Makes the item exactly as the pieces and maps shown would
    /// have it, saves it to the user folder and wears it in the
    /// subslot.
    /// </summary>
    public async Task<Result<bool>> CreateAsync(string itemId)
    {
        if (string.IsNullOrEmpty(itemId))
        {
            return Result<bool>.Fail("itemId is required.");
        }
        if (_store.Stage != ModelUploadStage.Choosing || _store.Objects.Count == 0)
        {
            return Result<bool>.Fail("There's nothing to make an item of.");
        }

        _isAbandoned = false;
        _store.SetError(null);
        _store.SetStage(ModelUploadStage.Creating);

        // Making the item is a waiting step the screen says it is
        // busy for, so the Create button can't be pressed again
        // while it is still being made.
        var loadTicket = _gearLoadStore.Begin(_store.Name);
        try
        {
            Result<bool> result = await MakeAsync(itemId);
            if (result.IsSuccess)
            {
                _opening++;
                _replacedItemId = null;
                _previewer.Clear();
                _store.Close();
                return result;
            }
            _logger.LogWarning("Model '" + _store.SourcePath + "' couldn't be made into an item: " + result.Error);
        }
        catch (Exception exception)
        {
            _logger.LogError($"Model '{_store.SourcePath}' couldn't be made into an item: {exception}");
        }
        finally
        {
            _gearLoadStore.End(loadTicket);
        }

        _store.SetStage(ModelUploadStage.Choosing);
        _store.SetError(Localizable.Text("The item couldn't be made. Check that there's room on the disk, then try again."));
        if (_isAbandoned)
        {
            // The player went back while it was being made; now
            // that making it has failed, the upload is given up.
            Cancel();
        }
        return Result<bool>.Fail("The item couldn't be made.");
    }

    private async Task<Result<bool>> MakeAsync(string itemId)
    {
        // Whatever is still being shown is the picture the
        // icon is to be taken of.
        await _previewing;
        byte[] icon = _previewer.RenderIcon();

        ModelDto model = _store.Model!;
        ModelItemOptions options = OptionsNow();
        ModelDto? made = await Task.Run(() => ModelItems.Make(model, options));
        if (made == null)
        {
            return Result<bool>.Fail("Nothing chosen has anything to show.");
        }

        await PackTexturesAsync(made);
        byte[] glb = await Task.Run(() => GltfWriter.Write(made));

        var slotKey = _store.SlotKey;
        Result<InventoryItemDto> saved = await _userContentRepository.SaveModelAsync(
            itemId, slotKey, _store.SourcePath, glb, icon);
        if (!saved.IsSuccess)
        {
            return Result<bool>.Fail(saved.Error);
        }

        var index = Math.Min(_store.SubslotIndex, _equipmentStore.GetEquipped(slotKey).Count);
        Result<bool> mounted = await EquipUploadedItemUseCase.MountAsync(
            _mounter, slotKey, index, saved.Value);
        if (!mounted.IsSuccess)
        {
            await _userContentRepository.RemoveAsync(itemId);
            return mounted;
        }
        _userContentStore.Add(saved.Value);
        _equipmentStore.SetAt(slotKey, index, itemId);

        _logger.Log(
            $"Model '{_store.SourcePath}' made into '{itemId}' in slot '{slotKey}'[{index}]: " +
            $"{made.Meshes.Count} meshes, {made.Materials.Count} materials, " +
            $"{made.Textures.Count} textures, {glb.Length / 1024} KB.");
        return Result<bool>.Ok(true);
    }

    /// <summary>
    /// Gives the item only the pictures that could be packed; a
    /// map whose picture couldn't be packed is dropped.
    /// </summary>
    private async Task PackTexturesAsync(ModelDto item)
    {
        var packed = new List<ModelTextureDto>();
        var places = new int[item.Textures.Count];
        for (var index = 0; index < places.Length; index++)
        {
            byte[]? bytes = await _textures.PackAsync(item.Textures[index]);
            places[index] = bytes == null ? -1 : packed.Count;
            if (bytes != null)
            {
                packed.Add(new() { Name = item.Textures[index].Name, Bytes = bytes });
            }
        }
        foreach (var material in item.Materials)
        {
            foreach (ModelMapKind kind in material.Maps.Keys.ToList())
            {
                var place = places[material.Maps[kind].Texture];
                if (place >= 0)
                {
                    material.Maps[kind].Texture = place;
                }
                else
                {
                    material.Maps.Remove(kind);
                }
            }
        }
        item.Textures = packed;
    }

    public void Cancel()
    {
        if (_store.Stage == ModelUploadStage.Creating)
        {
            // The item is being made; the upload is given up only
            // if making it fails.
            _isAbandoned = true;
        }
        if (_store.Stage == ModelUploadStage.Closed || _store.Stage == ModelUploadStage.Creating)
        {
            return;
        }
        _opening++;
        _isPreviewStale = false;
        _previewer.Clear();
        ShowReplaced();
        _store.Close();
    }

    /// <summary>
    /// Hides the item that was being worn in the subslot while the
    /// upload is being chosen, so the upload is shown in its
    /// place. The item is shown again only if it is still
    /// equipped there when this is undone.
    /// </summary>
    private void HideReplaced()
    {
        IReadOnlyList<string> equipped = _equipmentStore.GetEquipped(_store.SlotKey);
        if (_store.SubslotIndex >= equipped.Count)
        {
            return;
        }
        _replacedItemId = equipped[_store.SubslotIndex];
        _mounter.SetMountActive(_store.SlotKey, _store.SubslotIndex, false);
    }

    private void ShowReplaced()
    {
        IReadOnlyList<string> equipped = _equipmentStore.GetEquipped(_store.SlotKey);
        if (_replacedItemId != null &&
            _store.SubslotIndex < equipped.Count &&
            equipped[_store.SubslotIndex] == _replacedItemId)
        {
            _mounter.SetMountActive(_store.SlotKey, _store.SubslotIndex, true);
        }
        _replacedItemId = null;
    }

    private void ShowError(string error)
    {
        _logger.LogWarning("The model couldn't be shown: " + error);
        _store.SetError(Localizable.Text("The model couldn't be shown."));
    }
}
