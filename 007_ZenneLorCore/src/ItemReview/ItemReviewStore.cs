using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Core.AssetAudit;

namespace VelvoVo.ZenneLor.Core.ItemReview;

/// <summary>
/// The Item Review window's state: every registry item, each one's slots
/// and material diagnostics, the flag the tag bar is filtering by, and
/// the item whose meshes are standing in the preview scene. Kept in Core
/// so the tag filter, the next/previous order, and the preview rules are
/// testable without a scene or a running window.
/// </summary>
public sealed class ItemReviewStore
{
    /// <summary>Raised whenever any of the state below changes.</summary>
    public event Action? Changed;

    /// <summary>True once a registry has been loaded or shown from disk.</summary>
    public bool IsLoaded { get; private set; }

    /// <summary>True while a registry load is in flight.</summary>
    public bool IsLoading { get; private set; }

    /// <summary>When the shown saved registry was read off disk, or <see langword="null"/> for a fresh load.</summary>
    public DateTime? SavedAt { get; private set; }

    /// <summary>
    /// The tag catalog - the same flags the editor window offers, so a
    /// leftover earns the same tags whichever window is open. The last
    /// catalog the store was told about, for repainting once a saved tag
    /// lands.
    /// </summary>
    public IReadOnlyList<WorkflowFlagDto> Catalog { get; private set; } = Array.Empty<WorkflowFlagDto>();

    /// <summary>Every registry item with its tags.</summary>
    public IReadOnlyList<ReviewItem> AllItems { get; private set; } = Array.Empty<ReviewItem>();

    /// <summary>Items the last asset audit found that the registry has no row
    /// for yet - shown as a star section above the registry list.</summary>
    public IReadOnlyList<ReviewItem> NewItems { get; private set; } = Array.Empty<ReviewItem>();

    /// <summary>
    /// The items behind the list right now, already filtered by
    /// <see cref="FlagFilter"/>.
    /// </summary>
    public IReadOnlyList<ReviewItem> Items { get; private set; } = Array.Empty<ReviewItem>();

    /// <summary>
    /// The catalog id the list is filtered to, or <see langword="null"/> -
    /// every item, the default.
    /// </summary>
    public int? FlagFilter { get; private set; }

    /// <summary>
    /// The item whose meshes are standing in the preview scene, or
    /// <see langword="null"/> when nothing is shown.
    /// </summary>
    public string? ShownItemId { get; private set; }

    /// <summary>
    /// True while the hand-placed workspace model is what stands on
    /// screen. The shown name is the asset's own file name, not a
    /// registry row's.
    /// </summary>
    public bool ShowsWorkspaceOnly { get; private set; }

    /// <summary>
    /// The bundle a Create has already built, or <see langword="null"/>.
    /// Outranks the registry row's own bundle reference, which can also
    /// be empty with none filled in yet - the bundle field shows what was
    /// built, not the blank row under it.
    /// </summary>
    public string? ShownBuiltBundle { get; private set; }

    /// <summary>
    /// True when something - an item, the workspace model, or a built
    /// bundle - is standing in the preview scene.
    /// </summary>
    public bool HasShown => ShownItemId is not null || ShowsWorkspaceOnly || ShownBuiltBundle is not null;

    /// <summary>
    /// The shown model's name, or <see langword="null"/> when nothing is
    /// shown.
    /// </summary>
    public string? ShownName { get; private set; }

    /// <summary>The item whose meshes are loading right now, if any.</summary>
    public string? LoadingItemId { get; private set; }

    /// <summary>True while an item's meshes are loading.</summary>
    public bool IsShowing => LoadingItemId is not null;

    /// <summary>A load or show failed, with a message for the window.</summary>
    public string? Error { get; private set; }

    /// <summary>The slot applying the shown transform, or <see langword="null"/> when none applies.</summary>
    public string? ShownSlotKey { get; private set; }

    /// <summary>Slots the showing item may wear - the popup's entries.</summary>
    public IReadOnlyList<string> ShowableSlotKeys { get; private set; } = Array.Empty<string>();

    /// <summary>The transform the registry row carries, if any.</summary>
    public TransformOverride? ShownRegistryTransform { get; private set; }
    /// <summary>True when the registry row's transform applies.</summary>
    public bool ShownRegistryTransformApplies { get; private set; }

    /// <summary>True while the registry row's transform owns the slot by default.</summary>
    public bool UsesRegistryTransform { get; private set; }

    /// <summary>The transform before the hand pose, if any.</summary>
    public TransformOverride? ShownTransform { get; private set; }

    /// <summary>The hand pose over that transform.</summary>
    public TransformDelta ShownDelta { get; private set; } = TransformDelta.Identity;

    /// <summary>The shown item's materials with their property.cfg numbers.</summary>
    public IReadOnlyList<MaterialPreviewDto> ShownMaterials { get; private set; } = Array.Empty<MaterialPreviewDto>();

    /// <summary>True while a tag save is in flight.</summary>
    public bool IsSavingTags { get; private set; }

    /// <summary>The failure from the last tag save.</summary>
    public string? TagError { get; private set; }

    /// <summary>The editable field a save is in flight for, if any.</summary>
    public RegistryItemField? SavingField { get; private set; }

    /// <summary>The failure from the last name/slot save.</summary>
    public string? FieldError { get; private set; }

    /// <summary>
    /// True when the shown registry item has a bundle ready to copy -
    /// turns the copy affordance on, where without it the label is the
    /// placeholder telling the modder there is nothing there yet. False
    /// while <see cref="ShownBuiltBundle"/> is what is on display, which
    /// outranks the registry row the bundle came from - an empty row and
    /// a brand-new bundle are not the same thing to copy.
    /// </summary>
    public bool ShowsRegistryBundle =>
        ShownItemId is not null
        && ShownBuiltBundle is null
        && !ShowsWorkspaceOnly
        && ShownClone is null
        && !IsShowing
        && !IsCloning
        && (Find(ShownItemId)?.HasBundle ?? false);

    /// <summary>
    /// The last model cloned under the scene assets - the buttons' path
    /// swap runs against this, and its lists are what the badges read.
    /// Survives a path swap, so the new header already shows.
    /// </summary>
    public ItemCloneDto? ShownClone { get; private set; }

    /// <summary>True while a clone call is waiting on the server.</summary>
    public bool IsCloning { get; private set; }

    /// <summary>The clone's failure.</summary>
    public string? CloneError { get; private set; }

    /// <summary>
    /// The check raised when the pasted path's files could not be found
    /// on this machine: the source-code fetch the clone box could not
    /// guess, and the bundle prefabs the build log listed for those same
    /// files. Null until that happens, then standing until the modder
    /// closes it.
    /// </summary>
    public MissingSources? MissingSources { get; private set; }

    /// <summary>
    /// The shown item's place in the filtered list, or -1 when nothing
    /// the list is about is showing (a built prefab, or the workspace
    /// model) - next and previous then start anew.
    /// </summary>
    public int ShownIndex => IndexOf(ShownItemId);

    /// <summary>
    /// The index next and previous step from. Normally the current
    /// item's own index; while an item outside the filtered list is what
    /// shows (just tagged Cleared, or a built prefab), or nothing is,
    /// the step resumes from the last index a shown item had - so the
    /// modder's place in the list survives the change instead of snapping
    /// back to the top.
    /// </summary>
    public int NextIndex
    {
        get
        {
            var at = ShownIndex;
            if (at >= 0) return at + 1;
            return _lastShownIndex < 0 ? 0 : _lastShownIndex;
        }
    }

    /// <summary>Like <see cref="NextIndex"/>, from the resume point backwards.</summary>
    public int PreviousIndex
    {
        get
        {
            var at = ShownIndex;
            if (at >= 0) return at - 1;
            return _lastShownIndex < 0 ? Items.Count - 1 : _lastShownIndex - 1;
        }
    }

    /// <summary>
    /// The index of an item in the filtered list, or -1 when it is not
    /// there.
    /// </summary>
    public int IndexOf(string? itemId)
    {
        if (itemId is null) return -1;
        for (var i = 0; i < Items.Count; i++)
            if (Items[i].Id == itemId) return i;
        return -1;
    }

    /// <summary>
    /// The registry row named by the id, or else the star list's item of
    /// that id - both hold tags, fields, and a bundle reference.
    /// </summary>
    public ReviewItem? Find(string? itemId) =>
        itemId is null
            ? null
            : AllItems.FirstOrDefault(item => item.Id == itemId)
              ?? NewItems.FirstOrDefault(item => item.Id == itemId);

    /// <summary>
    /// How many items a flag filter would show - 0 meaning it would clear
    /// the list.
    /// </summary>
    public int CountFor(int? flagId) => Filter(AllItems, flagId).Count;

    /// <summary>Call when a registry load begins - clears any error the last attempt left behind.</summary>
    internal void BeginLoading()
    {
        IsLoading = true;
        Error = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// The loaded items, filtered by the flag the modder last picked.
    /// <paramref name="newItems"/> is the latest audit's star section.
    /// A filter naming a flag the fresh catalog no longer holds is
    /// dropped rather than left pointing at nothing.
    /// </summary>
    internal void Loaded(
        IReadOnlyList<ReviewItem> items,
        IReadOnlyList<WorkflowFlagDto> catalog,
        IReadOnlyList<ReviewItem>? newItems = null)
    {
        IsLoading = false;
        SavedAt = null;
        Set(items, catalog, newItems);
    }

    /// <summary>
    /// A saved registry shown right away, stamped with when it was read
    /// off disk.
    /// </summary>
    internal void ShowSaved(
        IReadOnlyList<ReviewItem> items,
        IReadOnlyList<WorkflowFlagDto> catalog,
        IReadOnlyList<ReviewItem> newItems,
        DateTime savedAt)
    {
        SavedAt = savedAt;
        Set(items, catalog, newItems);
    }

    /// <summary>
    /// A fetch failed, but a saved registry is already in place - keep
    /// showing that one rather than replacing it with an error page.
    /// </summary>
    internal void KeptSaved()
    {
        IsLoading = false;
        Error = null;
        Changed?.Invoke();
    }

    private void Set(
        IReadOnlyList<ReviewItem>? items,
        IReadOnlyList<WorkflowFlagDto>? catalog,
        IReadOnlyList<ReviewItem>? newItems)
    {
        IsLoaded = true;
        AllItems = items ?? Array.Empty<ReviewItem>();
        NewItems = newItems ?? Array.Empty<ReviewItem>();
        Catalog = catalog ?? Array.Empty<WorkflowFlagDto>();
        if (FlagFilter is { } filtered && Catalog.All(flag => flag.id != filtered))
            FlagFilter = null;
        Items = Filter(AllItems, FlagFilter);
        _lastShownIndex = ShownIndex;
        Changed?.Invoke();
    }

    /// <summary>
    /// A record an Add just took - the star list gains it straight away,
    /// replacing any item of the same id and kept in name order.
    /// </summary>
    internal void NewItemAdded(ReviewItem item)
    {
        NewItems = NewItems
            .Where(each => each.Id != item.Id)
            .Append(item)
            .OrderBy(each => each.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToList();
        Changed?.Invoke();
    }

    /// <summary>A fetch failed.</summary>
    internal void LoadFailed(string error)
    {
        IsLoading = false;
        Error = error;
        Changed?.Invoke();
    }

    /// <summary>Filter the list to one flag - null showing everything.</summary>
    internal void SetFilter(int? flagId)
    {
        FlagFilter = flagId;
        Items = Filter(AllItems, flagId);
        _lastShownIndex = ShownIndex;
        Changed?.Invoke();
    }

    /// <summary>A show click began loading this item's meshes.</summary>
    internal void BeginShowing(string itemId)
    {
        LoadingItemId = itemId;
        Error = null;
        Changed?.Invoke();
    }

    /// <summary>The meshes are standing in the preview along with their diagnostics.</summary>
    internal void Shown(
        string itemId,
        string? slotKey,
        IReadOnlyList<string> showableSlotKeys,
        TransformOverride? registryTransform,
        bool registryTransformApplies,
        TransformOverride? transform,
        IReadOnlyList<MaterialPreviewDto> materials)
    {
        ShownRegistryTransform = registryTransform;
        ShownRegistryTransformApplies = registryTransformApplies;
        UsesRegistryTransform = registryTransformApplies && registryTransform is not null;
        LoadingItemId = null;
        ShownItemId = itemId;
        ShowsWorkspaceOnly = false;
        ShownBuiltBundle = null;
        ShownName = Find(itemId)?.Name;
        ShownSlotKey = slotKey;
        ShowableSlotKeys = showableSlotKeys ?? Array.Empty<string>();
        ShownTransform = transform;
        ShownDelta = TransformDelta.Identity;
        ShownMaterials = materials ?? Array.Empty<MaterialPreviewDto>();
        TagError = null;
        FieldError = null;
        ShownClone = null;
        CloneError = null;
        MissingSources = null;
        _lastShownIndex = ShownIndex;
        Changed?.Invoke();
    }

    /// <summary>
    /// The workspace model is standing on its own - no registry item
    /// backs it.
    /// </summary>
    internal void ShownWorkspacePrefab(
        string name,
        string? slotKey,
        IReadOnlyList<string> showableSlotKeys,
        TransformOverride? transform,
        IReadOnlyList<MaterialPreviewDto> materials,
        ItemCloneDto? clone)
    {
        ShownRegistryTransform = null;
        ShownRegistryTransformApplies = false;
        UsesRegistryTransform = false;
        LoadingItemId = null;
        ShownItemId = null;
        ShowsWorkspaceOnly = true;
        ShownBuiltBundle = null;
        ShownName = name;
        ShownSlotKey = slotKey;
        ShowableSlotKeys = showableSlotKeys ?? Array.Empty<string>();
        ShownTransform = transform;
        ShownDelta = TransformDelta.Identity;
        ShownMaterials = materials ?? Array.Empty<MaterialPreviewDto>();
        TagError = null;
        FieldError = null;
        Error = null;
        ShownClone = clone;
        CloneError = null;
        MissingSources = null;
        IsCloning = false;
        _lastShownIndex = -1;
        Changed?.Invoke();
    }

    /// <summary>
    /// A Create built the shown item's bundle.
    /// </summary>
    internal void ShownBuilt(
        string? itemId,
        string name,
        string bundleName,
        string? slotKey,
        IReadOnlyList<string> showableSlotKeys,
        TransformOverride? transform,
        IReadOnlyList<MaterialPreviewDto> materials)
    {
        ShownRegistryTransform = null;
        ShownRegistryTransformApplies = false;
        UsesRegistryTransform = false;
        LoadingItemId = null;
        ShownItemId = itemId;
        ShowsWorkspaceOnly = false;
        ShownBuiltBundle = bundleName;
        ShownName = name;
        ShownSlotKey = slotKey;
        ShowableSlotKeys = showableSlotKeys ?? Array.Empty<string>();
        ShownTransform = transform;
        ShownDelta = TransformDelta.Identity;
        ShownMaterials = materials ?? Array.Empty<MaterialPreviewDto>();
        TagError = null;
        FieldError = null;
        Error = null;
        ShownClone = null;
        CloneError = null;
        MissingSources = null;
        IsCloning = false;
        _lastShownIndex = ShownIndex;
        Changed?.Invoke();
    }

    /// <summary>A clone call began.</summary>
    internal void BeginCloning()
    {
        IsCloning = true;
        CloneError = null;
        MissingSources = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// The clone ran but the pasted path's files are not on this
    /// machine: the window shows a check naming what was missing rather
    /// than surfacing the refusal as an error.
    /// </summary>
    internal void SourcesNotFound(MissingSources missing)
    {
        IsCloning = false;
        CloneError = null;
        MissingSources = missing;
        Changed?.Invoke();
    }

    /// <summary>The modder closed the check.</summary>
    internal void MissingSourcesClosed()
    {
        MissingSources = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Per-material edits from the window's editor fields, shown at
    /// once.
    /// </summary>
    internal void MaterialsChanged(IReadOnlyList<MaterialPreviewDto>? materials)
    {
        ShownMaterials = materials ?? Array.Empty<MaterialPreviewDto>();
        Changed?.Invoke();
    }

    /// <summary>
    /// The clone is done - the header shows it. The materials list is
    /// replaced too, so what is shown is what the tints are.
    /// </summary>
    internal void Cloned(ItemCloneDto clone, IReadOnlyList<MaterialPreviewDto>? materials)
    {
        IsCloning = false;
        ShownClone = clone;
        CloneError = null;
        MissingSources = null;
        ShownMaterials = materials ?? Array.Empty<MaterialPreviewDto>();
        Changed?.Invoke();
    }

    /// <summary>
    /// The shown clone's prefab path changed. The header keeps the rest
    /// of the summary; <see cref="CloneError"/> is left as it is.
    /// </summary>
    internal void ClonePathChanged(string prefabPath)
    {
        var clone = ShownClone;
        if (clone is null) return;
        ShownClone = new ItemCloneDto
        {
            PrefabPath = prefabPath,
            SourcePath = clone.SourcePath,
            SourceNotFound = clone.SourceNotFound,
            ShowsStandIn = clone.ShowsStandIn,
            FilesCopied = clone.FilesCopied,
            FilesKept = clone.FilesKept,
            FilesInProject = clone.FilesInProject,
            CodeLeftOut = clone.CodeLeftOut,
            Meshes = clone.Meshes,
            Materials = clone.Materials,
            Textures = clone.Textures,
            Warnings = clone.Warnings,
        };
        Changed?.Invoke();
    }

    /// <summary>The clone refused or could not reach the server.</summary>
    internal void CloneFailed(string error)
    {
        IsCloning = false;
        CloneError = error;
        MissingSources = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// The modder chose whether the shown item starts on its registry
    /// transform or the slot's default one - the hand pose starts over.
    /// </summary>
    internal void DefaultTransformChosen(bool usesRegistry, TransformOverride? transform)
    {
        UsesRegistryTransform = usesRegistry;
        ShownDelta = TransformDelta.Identity;
        ShownTransform = transform;
        Changed?.Invoke();
    }

    /// <summary>A hand pose moved - the rebuilt transform replaces the shown one.</summary>
    internal void Posed(TransformDelta delta, TransformOverride? transform)
    {
        ShownDelta = delta;
        ShownTransform = transform;
        Changed?.Invoke();
    }

    /// <summary>A tag save began.</summary>
    internal void BeginSavingTags()
    {
        IsSavingTags = true;
        TagError = null;
        Changed?.Invoke();
    }

    /// <summary>An item's tags were saved - of the registry list or the star
    /// list, since a new item can be tagged just as well.</summary>
    internal void TagsSaved(string itemId, IReadOnlyList<WorkflowFlagDto> flags)
    {
        IsSavingTags = false;
        AllItems = AllItems.Select(
            item => item.Id == itemId ? new ReviewItem(item.Item, flags, item.AssetFolderPath, item.Fields) : item).ToList();
        NewItems = NewItems.Select(
            item => item.Id == itemId ? new ReviewItem(item.Item, flags, item.AssetFolderPath, item.Fields) : item).ToList();
        Items = Filter(AllItems, FlagFilter);
        if (ShownIndex >= 0) _lastShownIndex = ShownIndex;
        Changed?.Invoke();
    }

    /// <summary>A tag save failed.</summary>
    internal void TagsFailed(string error)
    {
        IsSavingTags = false;
        TagError = error;
        Changed?.Invoke();
    }

    /// <summary>A name/slot save began.</summary>
    internal void BeginSavingField(RegistryItemField field)
    {
        SavingField = field;
        FieldError = null;
        Changed?.Invoke();
    }

    /// <summary>A field was saved - the list row, and the header while it shows that item.</summary>
    internal void FieldSaved(string itemId, ItemFields fields)
    {
        SavingField = null;
        AllItems = AllItems.Select(item => item.Id == itemId
            ? new ReviewItem(item.Item, item.Flags, item.AssetFolderPath, fields)
            : item).ToList();
        NewItems = NewItems.Select(item => item.Id == itemId
            ? new ReviewItem(item.Item, item.Flags, item.AssetFolderPath, fields)
            : item).ToList();
        Items = Filter(AllItems, FlagFilter);
        if (ShownIndex >= 0) _lastShownIndex = ShownIndex;
        Changed?.Invoke();
    }

    /// <summary>A name/slot save failed.</summary>
    internal void FieldFailed(string error)
    {
        SavingField = null;
        FieldError = error;
        Changed?.Invoke();
    }

    /// <summary>A show failed.</summary>
    internal void ShowFailed(string error)
    {
        LoadingItemId = null;
        Error = error;
        Changed?.Invoke();
    }

    /// <summary>Clear the preview scene.</summary>
    internal void ClearShown()
    {
        ShownItemId = null;
        ShowsWorkspaceOnly = false;
        ShownBuiltBundle = null;
        ShownName = null;
        ShownSlotKey = null;
        ShownRegistryTransform = null;
        ShownRegistryTransformApplies = false;
        UsesRegistryTransform = false;
        ShownTransform = null;
        ShownDelta = TransformDelta.Identity;
        ShownMaterials = Array.Empty<MaterialPreviewDto>();
        TagError = null;
        FieldError = null;
        ShownClone = null;
        CloneError = null;
        MissingSources = null;
        _lastShownIndex = -1;
        Changed?.Invoke();
    }

    private IReadOnlyList<ReviewItem> Filter(IReadOnlyList<ReviewItem> items, int? flagId)
    {
        if (flagId is { } id && IsClearedTag(id))
            return items.Where(item => item.HasFlag(id)).ToList();
        return items.Where(item => !item.IsCleared && (flagId is not { } each || item.HasFlag(each))).ToList();
    }

    private bool IsClearedTag(int flagId) =>
        Catalog.Any(flag => flag is not null && flag.id == flagId && string.Equals(flag.code?.Trim(), AuditFlags.ClearedCode, StringComparison.OrdinalIgnoreCase));

    private int _lastShownIndex = -1;
}
