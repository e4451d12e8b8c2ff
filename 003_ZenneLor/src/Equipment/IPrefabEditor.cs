using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

public interface IPrefabEditor
{
    Result<PrefabSnapshotDto> Read(string prefabFile);

    Result<bool> Preview(PrefabSnapshotDto draft);

    Result<PrefabSaveDto> Save(PrefabSnapshotDto draft);

    /// <summary>
    /// Saves a copy of an imported material as a new asset the prefab can use.
    /// Refuses when the material is already a copy; returns the new asset path.
    /// </summary>
    Result<string> CopyMaterial(string materialPath, string prefabFile);

    /// <summary>
    /// Rewrites an imported material's shader as Lit: keeps its name and maps,
    /// repoints the prefab at the new asset. Refuses when it already is one.
    /// </summary>
    Result<LitConversionDto> ConvertToLit(string materialPath, string prefabFile);

    /// <summary>
    /// Makes a prefab from an imported model and files it in the working folder
    /// under a fresh name. Every part of the model is included unless a list is
    /// given. With a slot and a bundle it is also listed in that bundle.
    /// </summary>
    Result<PrefabMadeDto> MakePrefab(
        string modelFile,
        string? prefabName,
        string? bundleName,
        string? slotKey,
        IReadOnlyCollection<string>? included);

    /// <summary>
    /// The hierarchy of a model, so the editor can tick off what it should
    /// leave out.
    /// </summary>
    Result<ModelTreeDto> ReadModel(string modelFile);

    /// <summary>
    /// Drops the kept part of a model onto the avatar in the scene, in the
    /// slot's preview position, without making any files.
    /// </summary>
    Result<bool> PreviewModel(string modelFile, string slotKey, IReadOnlyCollection<string> included);

    void EndModelPreview();

    /// <summary>
    /// Writes a variant of a prefab under a new name, with its own identity,
    /// and returns it. With a bundle it is also listed in that bundle.
    /// </summary>
    Result<string> MakeVariant(string prefabFile, string name, string? bundleName);

    /// <summary>
    /// Sets the asset bundle a prefab is listed in.
    /// </summary>
    Result<BundleAssignmentDto> AssignBundle(string prefabFile, string? bundleName);

    /// <summary>
    /// Shrinks the prefab's imported textures for the publish: any longer side
    /// over the limit, to that size.
    /// </summary>
    Result<TextureFitDto> FitTextures(string prefabFile, int maxSize);

    /// <summary>
    /// Writes an RGBA preview next to a prefab and points its settings block
    /// at it.
    /// </summary>
    Result<string> SaveThumbnail(string prefabFile, byte[] rgba, int width, int height);

    bool HasThumbnail(string prefabFile);

    /// <summary>
    /// The saved preview.
    /// </summary>
    Result<byte[]> ReadThumbnail(string prefabFile);

    /// <summary>
    /// Renames the material's file and returns its new path.
    /// </summary>
    Result<string> RenameMaterial(string materialPath, string name);

    /// <summary>
    /// Renames the prefab's file, and, beside it, any preview and settings
    /// named for it.
    /// </summary>
    Result<string> RenamePrefab(string prefabFile, string name);
}
