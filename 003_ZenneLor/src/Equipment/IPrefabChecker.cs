using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

public interface IPrefabChecker
{
    /// <summary>
    /// Checks a prefab asset against what avatar equipment should be: a mesh
    /// of its own, a clean root, nothing left switched off, and a settings
    /// block of its own.
    /// </summary>
    Result<PrefabCheckDto> Check(string prefabFile);

    /// <summary>
    /// The meshes a model brings, so the choice of what a prefab shows lists
    /// all of them. Empty when the asset brings no model at all.
    /// </summary>
    Result<IReadOnlyList<MeshChoiceDto>> ListMeshes(string prefabFile);

    Result<PrefabNodeMeshDto> DescribeNode(string prefabFile, string nodePath);

    Result<PrefabFixDto> SetMesh(string prefabFile, string nodePath, string meshId);

    Result<PrefabFixDto> RemoveObject(string prefabFile, string nodePath);

    Result<PrefabFixDto> TurnOnAll(string prefabFile);

    Result<PrefabFixDto> AddCleanRoot(string prefabFile);

    /// <summary>
    /// Moves the textures, materials and animations a prefab points at out
    /// of its model, into their own folders called for what each of them is,
    /// and repoints the prefab at them. Nothing is overwritten: where its
    /// folder already holds one of the name it gets a number on the front.
    /// </summary>
    /// <param name="keepBlendShapes">Whether to leave the mesh's own blendshape
    /// values alone instead of sitting them all at zero.</param>
    Result<PrefabFixDto> ExtractModelAssets(string prefabFile, bool keepBlendShapes, bool keepAnimations);
}
