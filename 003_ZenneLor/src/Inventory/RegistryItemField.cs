namespace VelvoVo.ZenneLor.Contracts.Inventory;

/// <summary>
/// The item flags that can be set on their own.
/// </summary>
public enum RegistryItemField
{
    Published,
    Active,
    Free
}
