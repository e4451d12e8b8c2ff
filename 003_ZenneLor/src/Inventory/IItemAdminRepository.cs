using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Inventory;

/// <summary>
/// Admin reads and edits against the registry's own tables - the item codes
/// and titles the inventory endpoints spell as uuids.
/// </summary>
public interface IItemAdminRepository
{
    Task<Result<bool>> UpdateItemAsync(string itemId, bool isPublished);

    /// <summary>One of the item's flags set on its own, with whatever else it carries left alone.</summary>
    Task<Result<RegistryItemDto>> SetItemFieldAsync(
        string itemId,
        RegistryItemField field,
        bool value);

    Task<Result<bool>> UpdateItemDetailsAsync(
        string itemId,
        string name,
        string description);

    /// <summary>The item's title and description written down in one language.</summary>
    Task<Result<bool>> UpdateItemTranslationAsync(
        string itemId,
        string language,
        string name,
        string description);

    /// <summary>Adds a note to the item's notes.</summary>
    Task<Result<bool>> AppendNoteAsync(string itemId, string note);

    /// <summary>Every workflow flag there is, and what it is named.</summary>
    Task<Result<IReadOnlyList<WorkflowFlagDto>>> GetWorkflowFlagCatalogAsync();

    /// <summary>A new workflow flag.</summary>
    Task<Result<WorkflowFlagDto>> CreateWorkflowFlagAsync(string code, string name);

    /// <summary>One item's rights notice, copyright line, contribution fee, extras and flags, for the admin editor.</summary>
    Task<Result<RegistryItemDto>> GetItemAsync(string itemId);

    /// <summary>Every item in the registry, published or not, with the fields the item list shows.</summary>
    Task<Result<IReadOnlyList<RegistryItemDto>>> ListItemsAsync();

    /// <summary>Every registered asset folder.</summary>
    Task<Result<IReadOnlyList<AssetFolderDto>>> ListAssetFoldersAsync();

    /// <summary>Every slot, with its shop category - the tag filter's choices.</summary>
    Task<Result<IReadOnlyList<RegistrySlotDto>>> ListSlotsAsync();

    /// <summary>Every slot category - the add form's choices.</summary>
    Task<Result<IReadOnlyList<InventoryCategoryDto>>> ListCategoriesAsync();

    /// <summary>A full edit, end to end, in one request.</summary>
    Task<Result<RegistryItemDto>> EditItemAsync(string itemId, RegistryItemEditDto edit);

    /// <summary>A new item - slot, carriers, folder, licensing.</summary>
    Task<Result<RegistryItemDto>> CreateItemAsync(NewRegistryItemDto item);

    /// <summary>One item pointed at an asset folder.</summary>
    Task<Result<bool>> AssignAssetFolderAsync(string itemId, string assetFolderId);

    /// <summary>A new asset folder.</summary>
    Task<Result<AssetFolderDto>> RegisterAssetFolderAsync(NewAssetFolderDto folder);

    /// <summary>
    /// Every license the registry has.
    /// </summary>
    Task<Result<IReadOnlyList<RegistryLicenseDto>>> ListLicensesAsync();

    /// <summary>One item's current workflow flags, as the toggles show them.</summary>
    Task<Result<IReadOnlyList<WorkflowFlagDto>>> GetItemWorkflowFlagsAsync(string itemId);

    /// <summary>
    /// Replaces the item's flag set with these flags.
    /// </summary>
    Task<Result<bool>> SetItemWorkflowFlagsAsync(string itemId, IReadOnlyList<int> flagIds);
}
