/*
 * Holds the state of one model upload and raises Changed whenever that state changes, so observers
 * can re-read it. Open clears everything and enters the Reading stage. SetModel stores the model,
 * copies its materials, picks the starting objects and moves to Choosing. Later setters adjust the
 * selection, materials, thumbnails, animation and flags. Refresh derives shown materials, blend
 * shape counts and the animation list from the model and the selected objects. Close returns
 * everything to the Closed defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Models;

namespace VelvoVo.ZenneLor.Core.Models;

public sealed class ModelUploadStore
{
    private readonly Dictionary<int, byte[]> _thumbnails = new();
    private HashSet<int> _objects = [];
    private ModelMaterialDto[] _materials = [];

    public event Action? Changed;

    public ModelUploadStage Stage { get; private set; }
    public string? SlotKey { get; private set; }
    public int SubslotIndex { get; private set; }
    public string? SourcePath { get; private set; }
    public string? Name { get; private set; }
    public ModelDto? Model { get; private set; }
    public IReadOnlyList<ModelPart> Parts { get; private set; } = Array.Empty<ModelPart>();
    public IReadOnlyCollection<int> Objects => _objects;
    public IReadOnlyList<int> ShownMaterials { get; private set; } = Array.Empty<int>();
    public IReadOnlyList<ModelMaterialDto> Materials => _materials;
    public IReadOnlyList<int> Animations { get; private set; } = Array.Empty<int>();
    public int Animation { get; private set; } = -1;
    public IReadOnlyDictionary<int, byte[]> Thumbnails => _thumbnails;
    public int BlendShapeCount { get; private set; }
    public int FaceShapeCount { get; private set; }
    public bool KeepsBlendShapes { get; private set; }
    public bool IsPreviewing { get; private set; }
    public string? Error { get; private set; }

    internal void Open(string slotKey, int subslotIndex, string sourcePath, string name)
    {
        Reset();
        Stage = ModelUploadStage.Reading;
        SlotKey = slotKey;
        SubslotIndex = subslotIndex;
        SourcePath = sourcePath;
        Name = name;
        Changed?.Invoke();
    }

    internal void SetModel(ModelDto model, IReadOnlyList<ModelMaterialDto> materials)
    {
        Model = model;
        // ToArray makes a private copy, so SetMaterial can replace entries without altering the
        // caller's list.
        _materials = materials.ToArray();
        Parts = ModelParts.Of(model);
        _objects = new HashSet<int>(ModelParts.ToStartWith(model));
        // A keeper draws with the anchor unless nothing is playing, so a model with blend
        // shapes starts draped on the face rather than on its own motion.
        KeepsBlendShapes = true;
        Stage = ModelUploadStage.Choosing;
        Refresh();
        // Refresh has already rebuilt the list, so the first listed animation becomes the default,
        // or -1 when there is none.
        Animation = Animations.Count > 0 ? Animations[0] : -1;
        Changed?.Invoke();
    }

    internal void SetObjects(IEnumerable<int> objects)
    {
        // Duplicate indices collapse in the set, and Refresh then recomputes everything that
        // depends on the selection.
        _objects = new HashSet<int>(objects);
        Refresh();
        Changed?.Invoke();
    }

    internal void SetMaterial(int index, ModelMaterialDto material)
    {
        // The index must fall within the array copied in SetModel, or an IndexOutOfRangeException
        // is thrown.
        _materials[index] = material;
        Changed?.Invoke();
    }

    internal void SetThumbnail(int texture, byte[] png)
    {
        // A second thumbnail for the same texture replaces the first.
        _thumbnails[texture] = png;
        Changed?.Invoke();
    }

    internal void SetKeepsBlendShapes(bool keeps)
    {
        KeepsBlendShapes = keeps;
        // The animation list depends on this flag, so it has to be rebuilt.
        Refresh();
        Changed?.Invoke();
    }

    internal void SetAnimation(int animation)
    {
        Animation = animation;
        Changed?.Invoke();
    }

    internal void SetPreviewing(bool isPreviewing)
    {
        // An unchanged value returns early, so observers are not notified needlessly.
        if (IsPreviewing == isPreviewing)
            return;
        IsPreviewing = isPreviewing;
        Changed?.Invoke();
    }

    internal void SetStage(ModelUploadStage stage)
    {
        Stage = stage;
        Changed?.Invoke();
    }

    internal void SetError(string? error)
    {
        if (Error == error)
            return;
        Error = error;
        Changed?.Invoke();
    }

    internal void Close()
    {
        // Closing twice is harmless: the second call returns early without raising Changed.
        if (Stage == ModelUploadStage.Closed)
            return;
        Reset();
        Changed?.Invoke();
    }

    private void Refresh()
    {
        // Requires a model from SetModel, since Model is dereferenced without a null check.
        var blendShapes = ModelParts.BlendShapesOf(Model!, _objects);
        ShownMaterials = ModelParts.MaterialsOf(Model!, _objects);
        BlendShapeCount = blendShapes.Count;
        // Only blend shapes that FaceShapes.Find recognises, meaning it returns non-null, count as
        // face shapes.
        FaceShapeCount = blendShapes.Count(shape => FaceShapes.Find(shape) != null);
        Animations = ModelParts.AnimationsOf(Model!, _objects, KeepsBlendShapes);
        // A chosen animation that vanished from the rebuilt list, for example after its object was
        // deselected, falls back to -1.
        if (!Animations.Contains(Animation))
            Animation = -1;
    }

    private void Reset()
    {
        Stage = ModelUploadStage.Closed;
        SlotKey = null;
        SubslotIndex = 0;
        SourcePath = null;
        Name = null;
        Model = null;
        Parts = Array.Empty<ModelPart>();
        _objects = new HashSet<int>();
        _materials = Array.Empty<ModelMaterialDto>();
        ShownMaterials = Array.Empty<int>();
        BlendShapeCount = 0;
        FaceShapeCount = 0;
        KeepsBlendShapes = false;
        Animations = Array.Empty<int>();
        Animation = -1;
        IsPreviewing = false;
        Error = null;
        // The dictionary field is readonly, so it is emptied in place rather than replaced.
        _thumbnails.Clear();
    }
}
