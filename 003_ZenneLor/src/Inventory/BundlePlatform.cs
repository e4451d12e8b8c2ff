namespace VelvoVo.ZenneLor.Contracts.Inventory;

/// <summary>
/// The platforms an asset bundle is built for.
/// </summary>
public enum BundlePlatform
{
    MacUniversal,
    Windows
}
