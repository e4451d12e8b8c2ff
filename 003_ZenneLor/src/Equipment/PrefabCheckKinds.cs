namespace VelvoVo.ZenneLor.Contracts.Equipment;

/// <summary>
/// What can be wrong with a prefab.
/// </summary>
public enum PrefabWarningKind
{
    MissingMesh,
    UncleanRoot,
    ModelAssets,
    TurnedOff
}

/// <summary>
/// The kinds of asset a model brings with it.
/// </summary>
public enum ModelAssetKind
{
    Mesh,
    Material,
    Texture
}
