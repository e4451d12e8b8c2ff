using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetLibrary;

/// <summary>
/// Makes a registry item out of the prefab that's in the working folder.
///
/// Making the item is a request to the registry. Afterwards the item is linked to its asset folder when
/// the registry knows one (recording the prefab's folder if it doesn't yet), the prefab gets a bundle name
/// of its own, and the link between that bundle and the item is recorded. Whatever couldn't be wired up is
/// said in the result's message rather than failing the call, because the item exists by then.
///
/// The form is filled from the registry record of the item whose folder the prefab is in: its credits,
/// licence and whether it is modified; the prefab's thumbnail becomes the item's icon.
/// </summary>
public sealed class CreateRegistryItemUseCase
{
    // The registry's field sizes; the refusals below quote them.
    public const int MaxNameLength = 64;
    public const int MaxDescriptionLength = 256;
    public const int MaxAttributionLength = 512;
    private readonly IItemAdminRepository _itemAdminRepository;
    private readonly IPrefabEditor _prefabEditor;
    private readonly RegistryFolders _registryFolders;
    private readonly AssetLibraryStore _store;
    private readonly ItemReviewStore _itemReviewStore;
    private readonly LinkPrefabToItemUseCase _linkPrefabToItemUseCase;
    private readonly ScanAssetLibraryUseCase _scanAssetLibraryUseCase;
    private readonly SessionStore _sessionStore;
    private readonly ILogger _logger;

    private IReadOnlyList<RegistrySlotDto> _slots;
    private IReadOnlyList<RegistryLicenseDto> _licenses;

    public CreateRegistryItemUseCase(
        IItemAdminRepository itemAdminRepository, IPrefabEditor prefabEditor, RegistryFolders registryFolders,
        AssetLibraryStore store, ItemReviewStore itemReviewStore, LinkPrefabToItemUseCase linkPrefabToItemUseCase,
        ScanAssetLibraryUseCase scanAssetLibraryUseCase,
        SessionStore sessionStore, ILogger logger)
    {
        _itemAdminRepository = itemAdminRepository;
        _prefabEditor = prefabEditor;
        _registryFolders = registryFolders;
        _store = store;
        _itemReviewStore = itemReviewStore;
        _linkPrefabToItemUseCase = linkPrefabToItemUseCase;
        _scanAssetLibraryUseCase = scanAssetLibraryUseCase;
        _sessionStore = sessionStore;
        _logger = logger;
    }

    /// <summary>The prefab that's chosen, or null. The form follows this, so it's in one place.</summary>
    public AssetEntry Prefab => _linkPrefabToItemUseCase.Prefab;

    /// <summary>True when there's a prefab to make an item for and nothing under way: the Create button.</summary>
    public bool CanCreate => _linkPrefabToItemUseCase.CanLink;

    /// <summary>
    /// The form: the registry's slots and licences and the prefab's credits, opening on the slot that
    /// fits what's shown.
    /// </summary>
    public async Task<Result<NewItemPlan>> PlanAsync()
    {
        AssetEntry prefab = Prefab;
        if (!_sessionStore.IsAdmin)
        {
            return Result<NewItemPlan>.Fail(Localizable.Text("The asset library is for admins only."));
        }

        if (prefab == null)
        {
            return Result<NewItemPlan>.Fail(Localizable.Text("Choose a prefab in the working folder."));
        }

        // Slots and licences are loaded once and kept; only slots the app knows are offered.
        IReadOnlyList<RegistrySlotDto> slots = _slots;
        if (slots == null)
        {
            Result<IReadOnlyList<RegistrySlotDto>> loaded = await _itemAdminRepository.ListSlotsAsync();
            if (!loaded.IsSuccess)
            {
                _logger.LogWarning($"[AssetLibrary] Couldn't load the registry's slots: {loaded.Error}");
                return Result<NewItemPlan>.Fail(Localizable.Text("Couldn't load the registry's slots."));
            }

            _slots = slots = loaded.Value
                .Where(slot => !string.IsNullOrEmpty(slot?.id) && SlotRegistry.FromDbId(slot.id).HasValue)
                .OrderBy(slot => slot.name ?? slot.id, StringComparer.OrdinalIgnoreCase).ToList();
        }

        IReadOnlyList<RegistryLicenseDto> licenses = _licenses;
        if (licenses == null)
        {
            Result<IReadOnlyList<RegistryLicenseDto>> loaded = await _itemAdminRepository.ListLicensesAsync();
            if (loaded.IsSuccess)
            {
                _licenses = licenses = loaded.Value.Where(license => !string.IsNullOrEmpty(license?.id))
                    .OrderBy(license => license.name ?? license.id, StringComparer.OrdinalIgnoreCase).ToList();
            }
            else
            {
                // Not fatal: the form opens when it can, and the licence can be asked for again next time.
                _logger.LogWarning($"[AssetLibrary] Couldn't load the registry's licences: {loaded.Error}");
            }
        }

        ReviewItem credits = CreditsFrom(prefab);
        RegistryItemDto recorded = await RecordOfAsync(credits);
        return Result<NewItemPlan>.Ok(new NewItemPlan
        {
            Name = prefab.Name,
            Slots = slots,
            SlotId = SuggestedSlot(slots, _itemReviewStore.ShownSlotKey, _itemReviewStore.AllItems),
            Licenses = licenses ?? Array.Empty<RegistryLicenseDto>(),
            Thumbnail = ReadThumbnail(),
            CreditsFrom = credits,
            AttributionText = recorded?.attribution_text,
            LicenseId = recorded?.license?.id,
            IsModified = recorded?.is_modified ?? false
        });
    }

    /// <summary>
    /// Where the prefab's item folder is and how it stands in DVC, so the form can say where the item
    /// will be. None when the prefab has no folder of its own.
    /// </summary>
    public NewItemFolder FolderOf()
    {
        string dvcFolder = Prefab?.DvcFolder;
        if (dvcFolder == null)
        {
            return new NewItemFolder { State = NewItemFolderState.None };
        }

        AssetFolder folder = _store.Index.FindFolder(dvcFolder);
        return folder?.Pointer == null
            ? new NewItemFolder { Path = dvcFolder, State = HasCheckout ? NewItemFolderState.NotInDvc : NewItemFolderState.None }
            : new NewItemFolder { Path = dvcFolder, State = folder.Divergence?.HasChanges == true ? NewItemFolderState.HasEdits : NewItemFolderState.InDvc };
    }

    /// <summary>The prefab's own thumbnail, as the PNG the registry's icon takes; null without one.</summary>
    public byte[] ReadThumbnail()
    {
        AssetEntry prefab = Prefab;
        if (prefab == null || _store.WorkingRoot == null)
        {
            return null;
        }

        Result<byte[]> read = _prefabEditor.ReadThumbnail(SourceAssets.Join(_store.WorkingRoot, prefab.Path));
        if (!read.IsSuccess)
        {
            _logger.LogWarning($"[AssetLibrary] Couldn't read {prefab.Name}'s thumbnail: {read.Error}");
        }

        return read.IsSuccess ? read.Value : null;
    }

    /// <summary>
    /// Why a request won't do anything, or null when it'll make the item.
    /// </summary>
    public string Refusal(NewItemRequest request)
    {
        if (!_sessionStore.IsAdmin)
        {
            return Localizable.Text("The asset library is for admins only.");
        }

        if (Prefab == null || _store.WorkingRoot == null)
        {
            return Localizable.Text("Choose a prefab in the working folder.");
        }

        if (_store.SyncPhase != AssetSyncPhase.Closed)
        {
            return Localizable.Text("Close Sync to DVC first.");
        }

        if (_store.IsBusy)
        {
            return Localizable.Text("Wait for what's under way to finish.");
        }

        string name = request?.Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            return Localizable.Text("Give it a name.");
        }

        if (name.Length > MaxNameLength)
        {
            return Localizable.Text("Names are 64 characters at most.");
        }

        if ((request.Description?.Trim().Length ?? 0) > MaxDescriptionLength)
        {
            return Localizable.Text("Descriptions are 256 characters at most.");
        }

        if ((request.AttributionText?.Trim().Length ?? 0) > MaxAttributionLength)
        {
            return Localizable.Text("Credits are 512 characters at most.");
        }

        if (string.IsNullOrEmpty(request.SlotId))
        {
            return Localizable.Text("Choose its slot.");
        }

        return null;
    }

    /// <summary>
    /// Makes the item, or returns the reason it made nothing. The refusal is checked first; once it
    /// passes, the store is marked busy until the operation has finished or failed.
    /// </summary>
    public async Task<Result<NewItemMade>> ExecuteAsync(NewItemRequest request)
    {
        string refusal = Refusal(request);
        if (refusal != null)
        {
            return Result<NewItemMade>.Fail(refusal);
        }

        AssetEntry prefab = Prefab;
        string name = request.Name.Trim();
        _store.Begin(AssetOperation.CreatingItem);

        // The record of the item whose folder the prefab is in: its folder is the fallback for the new
        // item's, and its free flag is carried over. Null when there's none.
        ReviewItem creditsFrom = CreditsFrom(prefab);
        RegistryItemDto creditsItem = await RecordOfAsync(creditsFrom);
        byte[] thumbnail = ReadThumbnail();

        string attribution = string.IsNullOrWhiteSpace(request.AttributionText) ? null : request.AttributionText.Trim();
        Result<RegistryItemDto> created = await _itemAdminRepository.CreateItemAsync(new NewRegistryItemDto
        {
            Name = name,
            Description = request.Description?.Trim() ?? string.Empty,
            SlotId = request.SlotId,
            IconPng = thumbnail,
            AttributionText = attribution,
            LicenseId = string.IsNullOrEmpty(request.LicenseId) ? null : request.LicenseId,
            IsModified = request.IsModified,
            // Free unless the credits item says otherwise.
            IsFree = creditsItem?.is_free ?? true,
            IsPublished = request.IsPublished,
            Notes = $"Made in Workshop from {prefab.Path}."
        });
        if (!created.IsSuccess)
        {
            string refused = $"The registry didn't make {name}: {created.ServerMessage ?? created.Error}";
            _logger.LogWarning($"[AssetLibrary] {refused}");
            _store.Failed(refused);
            return Result<NewItemMade>.Fail(refused);
        }

        string itemId = created.Value.id;
        _logger.Log($"[AssetLibrary] Made the registry item {name} ({itemId}) for {prefab.Path}.");

        // The folder, then the link: anything that doesn't take is said in the message rather than
        // failed over, because the item exists by now.
        var notes = new List<string>();
        var problems = new List<string>();
        (string AssetFolderId, string AssetFolderPath) folder = await FolderForAsync(prefab, creditsFrom, creditsItem, problems, notes);
        if (folder.AssetFolderId != null)
        {
            Result<bool> assigned = await _itemAdminRepository.AssignAssetFolderAsync(itemId, folder.AssetFolderId);
            if (!assigned.IsSuccess)
            {
                problems.Add($"it couldn't be linked to its folder ({assigned.ServerMessage ?? assigned.Error})");
                folder = (null, null);
            }
        }

        _itemReviewStore.NewItemAdded(new ReviewItem(new InventoryItemDto
        {
            id = itemId,
            name = created.Value.name ?? name,
            description = created.Value.description ?? request.Description,
            icon_url = created.Value.icon_url,
            is_free = creditsItem?.is_free ?? true,
            is_published = request.IsPublished,
            slots = new[] { new InventoryItemSlotDto { item_id = itemId, slot_id = request.SlotId } },
            assetbundles = Array.Empty<InventoryAssetBundleDto>()
        }, Array.Empty<WorkflowFlagDto>(), folder.AssetFolderPath));

        // The prefab's own bundle name, and the record of which item that bundle goes to. A failure
        // here is a problem in the message, like the folder's: the item's made either way.
        Result<string> bundle = _linkPrefabToItemUseCase.GiveOwnBundleName(prefab, itemId);
        string bundleName = null;
        if (!bundle.IsSuccess)
        {
            problems.Add($"{prefab.Name} couldn't be given a bundle name of its own ({bundle.Error}): set its registry item to {name} again");
        }
        else
        {
            Result<bool> linked = _linkPrefabToItemUseCase.RecordLink(bundle.Value, itemId);
            if (linked.IsSuccess)
            {
                bundleName = bundle.Value;
            }
            else
            {
                problems.Add($"which bundle goes to it couldn't be recorded ({linked.Error}): set {prefab.Name}'s registry item to {name} again");
            }
        }

        string message = Summary(prefab, name, request, attribution, folder.AssetFolderPath, FolderOf(), bundleName, thumbnail != null, notes);
        if (problems.Count > 0)
        {
            message += $" But {string.Join("; ", problems)}.";
            _store.Failed(message);
        }
        else
        {
            _store.Finished(message);
        }

        _logger.Log($"[AssetLibrary] {message}");

        // The rescan's result is ignored.
        await _scanAssetLibraryUseCase.ExecuteAsync();
        return Result<NewItemMade>.Ok(new NewItemMade { ItemId = itemId, Message = message, IsComplete = problems.Count == 0 });
    }

    private string Summary(AssetEntry prefab, string name, NewItemRequest request, string attribution,
        string folder, NewItemFolder dvcFolder, string bundleName, bool hasIcon, IReadOnlyList<string> notes)
    {
        string slot = _slots?.FirstOrDefault(each => each.id == request.SlotId)?.name ?? request.SlotId;
        string message = request.IsPublished
            ? $"Made {name} in the registry ({slot})."
            : $"Made {name} in the registry ({slot}, not published).";
        if (bundleName != null)
        {
            message += $" It's {prefab.Name}'s item, and the bundle built from it, {bundleName}, will be its first: Make Bundle, then Upload to Registry.";
        }

        bool folderIsOnTheWay = folder == null && dvcFolder.State == NewItemFolderState.NotInDvc;
        if (folder != null)
        {
            message += $" Its folder is {folder}.";
        }
        else if (folderIsOnTheWay)
        {
            message += $" Its folder, {dvcFolder.Path}, isn't in DVC yet: Sync to DVC adds it and links the item to it (the last step, once its bundle is up: it deletes the working copy).";
        }

        foreach (string note in notes)
        {
            message += $" {note}";
        }

        var short_ = new List<string>();
        if (attribution == null)
        {
            short_.Add("credits");
        }

        if (string.IsNullOrEmpty(request.LicenseId))
        {
            short_.Add("licence");
        }

        if (!hasIcon)
        {
            short_.Add("icon");
        }

        // A folder that's on its way into DVC was already mentioned above.
        if (folder == null && !folderIsOnTheWay)
        {
            short_.Add("folder");
        }

        if (short_.Count > 0)
        {
            message += $" It has no {string.Join(", ", short_)}: add them on the admin site.";
        }

        return message;
    }

    /// <summary>
    /// The registry folder for the new item: the prefab's own folder, recorded in the registry if it
    /// wasn't yet, else the folder of the credits item. Both null when there's neither.
    /// </summary>
    private async Task<(string AssetFolderId, string AssetFolderPath)> FolderForAsync(
        AssetEntry prefab, ReviewItem creditsFrom, RegistryItemDto credits, List<string> problems, List<string> notes)
    {
        string dvcFolder = prefab.DvcFolder;
        if (dvcFolder != null)
        {
            (string Id, string Path, bool Created, string Problem) region = await _registryFolders.FindOrRecordAsync(dvcFolder);
            if (region.Id != null)
            {
                if (region.Created)
                {
                    string metaFile = AssetPaths.Join("assets", _store.Index.FindFolder(dvcFolder)?.Pointer?.PointerFile ?? dvcFolder + ".dvc");
                    var next = $"The registry had no record of that folder, so it has one now: commit {metaFile} in git and push it to main, " +
                        $"or dvc-sync takes the record off again.";
                    notes.Add(next);
                }

                return (region.Id, region.Path);
            }

            if (region.Problem != null)
            {
                problems.Add($"its folder {dvcFolder} couldn't be recorded in the registry ({region.Problem})");
            }
        }

        return credits?.asset_folder_id != null ? (credits.asset_folder_id, creditsFrom?.AssetFolderPath) : (null, null);
    }

    /// <summary>
    /// The item whose folder the prefab's in, one with a bundle first. Null is the common case here,
    /// not an error.
    /// </summary>
    private ReviewItem CreditsFrom(AssetEntry prefab)
    {
        if (prefab == null)
        {
            return null;
        }

        return _linkPrefabToItemUseCase.Candidates()
            .Where(_linkPrefabToItemUseCase.IsInItemFolder)
            .OrderByDescending(item => item.HasBundle).FirstOrDefault();
    }

    /// <summary>
    /// The registry's record of an item, or null when there's no item or the read failed. A failure is
    /// logged, never shown: the fields are the user's to fill in either way.
    /// </summary>
    private async Task<RegistryItemDto> RecordOfAsync(ReviewItem item)
    {
        if (item == null)
        {
            return null;
        }

        Result<RegistryItemDto> read = await _itemAdminRepository.GetItemAsync(item.Id);
        if (!read.IsSuccess)
        {
            _logger.LogWarning($"[AssetLibrary] Couldn't read {item.Name}'s credits: {read.Error}");
        }

        return read.IsSuccess ? read.Value : null;
    }

    private bool HasCheckout => _store.Repository != null && _store.AssetsRoot != null;

    /// <summary>
    /// Among the registry's slots that match the shown slot key, the one most items already wear; null
    /// when none matches.
    /// </summary>
    public static string SuggestedSlot(IReadOnlyList<RegistrySlotDto> slots, string shownSlotKey,
        IReadOnlyList<ReviewItem> items)
    {
        if (slots == null || shownSlotKey == null)
        {
            return null;
        }

        List<RegistrySlotDto> known = slots.Where(slot => SlotRegistry.FromDbId(slot.id)?.Kebab() == shownSlotKey).ToList();
        if (known.Count == 0)
        {
            return null;
        }

        IReadOnlyList<ReviewItem> allItems = items ?? Array.Empty<ReviewItem>();
        var usage = allItems.SelectMany(item => item.Item?.slots ?? Array.Empty<InventoryItemSlotDto>())
            .Where(itemSlot => itemSlot?.slot_id != null).GroupBy(itemSlot => itemSlot.slot_id)
            .ToDictionary(group => group.Key, group => group.Count());

        return known.OrderByDescending(slot => usage.TryGetValue(slot.id, out int count) ? count : 0).First().id;
    }
}
