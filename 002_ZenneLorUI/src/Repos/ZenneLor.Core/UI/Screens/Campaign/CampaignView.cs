/*
 * Builds and drives the campaign screen with UI Toolkit: a side tree of campaigns, chapters,
 * encounters and library sections, and a content area whose page depends on the current selection.
 * The controller pushes a CampaignViewState through Render, which first flushes pending text
 * edits, then opens the tree toward the selection, rebuilds the tree and refreshes or rebuilds the
 * content. Local state that must survive renders lives in fields: expanded node keys, eye-hidden
 * item ids, the open encounter or chapter panel, the playing encounter and the notes being edited.
 * Nested helpers turn pointer drags on tree rows and roster slots into move requests, and
 * DetailField tracks saved versus draft text.
 */
using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Campaign;
using VelvoVo.ZenneLor.Contracts.Media;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Core.Campaign;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.Campaign;

/// <summary>
///     The campaign screen. Owns the visual tree and the local view state only:
///     every mutation is raised as an event for the controller to act on.
/// </summary>
public sealed class CampaignView : VisualElement, IDisposable
{
    /// <summary>
    /// Raised with the campaign id when a campaign root row is clicked in the tree.
    /// </summary>
    public event Action<string> CampaignActivated;

    /// <summary>
    /// Raised by the ".." up button, which only replaces the chevron on the row of the active
    /// campaign, to go back to the full campaign list.
    /// </summary>
    public event Action CampaignListRequested;

    /// <summary>
    /// Carries the id of the campaign whose row delete button was pressed; the view itself asks for
    /// no confirmation.
    /// </summary>
    public event Action<string> CampaignDeleteRequested;

    /// <summary>
    /// Campaign id first, then the trimmed new name from the inline rename; only raised when that
    /// name is non-empty and differs from the old one.
    /// </summary>
    public event Action<string, string> CampaignRenameRequested;

    /// <summary>
    /// A whole campaign copy from a campaign row (EncounterId unset), or a single encounter copy
    /// from an encounter row.
    /// </summary>
    public event Action<CampaignCopyRequest> CopyRequested;

    /// <summary>
    /// Raised for every tree or thumbnail click that picks a node; the view does not move its own
    /// highlight but waits for a Render whose state carries the new Selection.
    /// </summary>
    public event Action<CampaignSelection> NodeSelected;

    /// <summary>
    /// Raised on every keystroke in the search box with the full current text, untrimmed; trimming
    /// happens later in MatchesSearch.
    /// </summary>
    public event Action<string> SearchChanged;

    /// <summary>
    /// Asks for a new encounter or chapter from the "+ New" rows that end each tree list while no
    /// search is active.
    /// </summary>
    public event Action<CampaignAddRequest> AddRequested;

    /// <summary>
    /// Opens an editor: with CampaignId only from a section's new-item icon, or with TargetId and
    /// TargetName for an encounter item or the Edit tile of the current asset.
    /// </summary>
    public event Action<CampaignEditRequest> EditRequested;

    /// <summary>
    /// Asks for an import picker for the given entity; a set EncounterId adds into that encounter,
    /// a null one into the campaign library.
    /// </summary>
    public event Action<CampaignAddRequest> ImportRequested;

    /// <summary>
    /// Raised by tree delete buttons and thumbnail remove buttons; EncounterId or ParentId, when
    /// set, name the container the item is taken out of.
    /// </summary>
    public event Action<CampaignRemoveRequest> RemoveRequested;

    /// <summary>
    /// Rename of a library item, encounter or chapter, carrying the entity, its campaign, the item
    /// id and the trimmed new name.
    /// </summary>
    public event Action<CampaignRenameRequest> RenameRequested;

    /// <summary>
    /// Sends the campaign's full notes text when the notes editor closes, whether or not the text
    /// changed.
    /// </summary>
    public event Action<CampaignNotesRequest> NotesSaved;

    /// <summary>
    /// Carries only the encounter detail fields that changed; each unchanged one is null.
    /// </summary>
    public event Action<EncounterDetailsRequest> EncounterDetailsSaved;

    /// <summary>
    /// Reorder inside one encounter roster: From and To are slot indexes in that roster, where a
    /// clear marker counts as a slot like any item.
    /// </summary>
    public event Action<EncounterMoveRequest> EncounterItemMoved;

    /// <summary>
    /// Chapter counterpart of EncounterDetailsSaved, again with null for each unchanged field.
    /// </summary>
    public event Action<ChapterDetailsRequest> ChapterDetailsSaved;

    /// <summary>
    /// Tree drag result, raised by OnTreeDrop after it has opened the destination chapter.
    /// </summary>
    public event Action<TreeMoveRequest> TreeItemMoved;

    public event Action ScreenshotRequested;

    public event Action BackRequested;

    public event Action NewSceneRequested;

    /// <summary>
    /// Raised with a character, stage set or post-FX preset to equip; any eye-hidden sub-items the
    /// preset puts back are unhidden in the view first.
    /// </summary>
    public event Action<EquippableGroupDto> PresetLoadRequested;

    /// <summary>
    /// Asks to clear one category; the kind passed is always a flat section kind (AllCharacters,
    /// AllLocations or AllPostFx).
    /// </summary>
    public event Action<CampaignNodeKind> ClearCategoryRequested;

    /// <summary>
    /// Carries the scene item id (the entry's item_id, not its own id) and true to hide it, false
    /// to show it again.
    /// </summary>
    public event Action<string, bool> ItemVisibilityToggled;

    public event Action FilterRequested;

    public event Action AddCampaignRequested;

    /// <summary>
    /// Content container of the tree ScrollView; RebuildTree clears and refills it on every render
    /// and every expand toggle.
    /// </summary>
    readonly VisualElement _treeContent;
    /// <summary>
    /// Right-hand content area; RebuildContent clears it unless an open encounter or chapter page
    /// can be refreshed in place.
    /// </summary>
    readonly VisualElement _contentBody;

    /// <summary>The side panel holding the tree; sidebar overlays are added to it.</summary>
    readonly VisualElement _sidePanel;

    /// <summary>
    /// Page title and subtitle above the content area, set by RebuildContent and by the in-place
    /// panel refreshes.
    /// </summary>
    readonly Label _title;
    readonly Label _subtitle;
    /// <summary>
    /// Search box; its value is only reported through SearchChanged, while all filtering reads the
    /// query that comes back in the state.
    /// </summary>
    readonly TextField _searchInput;
    /// <summary>
    /// Applies images from icon URLs to thumbnails and roster glyphs; disposed together with the
    /// view.
    /// </summary>
    readonly ThumbnailLoader _thumbnails;
    /// <summary>
    /// One tooltip helper shared by every button, slot and row the view builds.
    /// </summary>
    readonly HoverTooltip _tooltip;

    /// <summary>Tree node keys that are currently expanded.</summary>
    readonly HashSet<string> _expanded = new();

    /// <summary>Item ids hidden with the eye toggle.</summary>
    readonly HashSet<string> _hiddenItems = new();

    /// <summary>Hidden sub-item ids mapped to the scene item id they hid.</summary>
    readonly Dictionary<string, string> _hiddenSubItemItemId = new();

    /// <summary>Selection the tree was last auto-expanded toward.</summary>
    string _expandedForSelection;

    /// <summary>Campaign whose notes are being edited, or null when read-only.</summary>
    string _notesEditCampaignId;

    /// <summary>
    /// The multiline field of the open campaign notes editor, null while notes are read-only;
    /// SaveNotesEdit treats null as nothing to save.
    /// </summary>
    TextField _notesEditField;

    /// <summary>Live panel for the encounter shown in the content area.</summary>
    EncounterPanel _encounterPanel;

    /// <summary>Live panel for the chapter shown in the content area.</summary>
    ChapterPanel _chapterPanel;

    /// <summary>Tracks the pointer drag that moves a tree node to another branch.</summary>
    readonly TreeRowDrag _treeDrag;

    /// <summary>Drop points of the visible tree, rebuilt with it.</summary>
    readonly List<TreeDropTarget> _treeDropTargets = new();

    /// <summary>Encounter currently being played, "campaignId/encounterId", if any.</summary>
    string _playingEncounterKey;

    /// <summary>True while the pointer is held on the screen.</summary>
    bool _pointerDown;

    /// <summary>A detail field lost focus during a press and awaits the release.</summary>
    bool _detailCommitPending;

    /// <summary>
    /// Last state passed to Render, never null; it starts empty so lookups work before the first
    /// Render arrives.
    /// </summary>
    CampaignViewState _state = new();

    /// <summary>
    ///     Bumped by every render. A nested render (a detail commit rebuilding the tree mid-render) cannot
    ///     unwind the outer rebuild's Clear/Add pairs, so a stale outer render compares its token and stops.
    /// </summary>
    int _renderCount;

    /// <summary>Overlay currently shown in the side panel in place of the tree.</summary>
    VisualElement _sidebarOverlay;

    /// <summary>Subscriptions disposed together with the view.</summary>
    readonly List<IDisposable> _bindings = new();

    /// <summary>
    /// Wait after a single click on a renameable thumbnail before selecting it, so a double-click
    /// on the caption can cancel the select and rename instead.
    /// </summary>
    const long SingleClickDelayMs = 220L;

    /// <summary>
    /// Second tooltip line on every roster slot, under the item name or the clear label.
    /// </summary>
    const string ReorderHint = "Drag to reorder";

    /// <summary>
    /// Builds the static chrome once and wires buttons to events; the tree and content stay empty
    /// until the first Render.
    /// </summary>
    public CampaignView(VisualTreeAsset template, ScreenChromeContext chrome, IImageLoader imageLoader)
    {
        template.CloneTree(this);
        style.flexGrow = 1;

        // Shared by thumbnails and encounter roster glyphs, and released in Dispose.
        _thumbnails = new ThumbnailLoader(imageLoader);
        // The returned objects are discarded; these helpers are only handed the view and the
        // stores they need.
        _ = new ScreenChrome(this, ScreenId.Campaign, chrome, true);
        _tooltip = new HoverTooltip(this);
        // The drag helper holds _treeDropTargets by reference, so the targets RebuildTree refills
        // are exactly what it resolves drops against.
        _treeDrag = new TreeRowDrag(this, _treeDropTargets, OnTreeDrop);
        _ = new OfflineIndicator(this, chrome.SessionStore, _tooltip);
        _ = new GearLoadIndicator(this, chrome.GearLoadStore);

        // Q returns null for a name that is not in the template, so a template lacking any of
        // these elements throws during construction.
        _treeContent = this.Q<ScrollView>("campaign-tree").contentContainer;
        _contentBody = this.Q<VisualElement>("campaign-content-body");
        _sidePanel = this.Q<VisualElement>("campaign-side-panel");
        _title = this.Q<Label>("campaign-section-title");
        _subtitle = this.Q<Label>("campaign-section-type");

        var searchBox = this.Q<VisualElement>("campaign-search");
        // The active class follows focus entering and leaving anywhere inside the search box.
        searchBox.RegisterCallback<FocusInEvent>(_ => searchBox.AddToClassList("campaign-search--active"));
        searchBox.RegisterCallback<FocusOutEvent>(_ => searchBox.RemoveFromClassList("campaign-search--active"));

        _searchInput = this.Q<TextField>("campaign-search-input");
        _searchInput.RegisterValueChangedCallback(evt => SearchChanged?.Invoke(evt.newValue));
        this.Q<Button>("campaign-filter-btn").clicked += () => FilterRequested?.Invoke();
        var addButton = this.Q<Button>("campaign-add-btn");
        addButton.clicked += () => AddCampaignRequested?.Invoke();
        _tooltip.Attach(addButton, "Add new campaign");
        var backButton = this.Q<Button>("campaign-back-btn");
        backButton.clicked += () => BackRequested?.Invoke();
        _tooltip.Attach(backButton, "Back");
        var newSceneButton = this.Q<Button>("campaign-new-scene-btn");
        newSceneButton.clicked += () => NewSceneRequested?.Invoke();
        _tooltip.Attach(newSceneButton, "New Scene");
        var previewButton = this.Q<Button>("campaign-preview-screenshot");
        previewButton.clicked += () => ScreenshotRequested?.Invoke();
        _tooltip.Attach(previewButton, "Screenshot");

        // One gradient background shared by both side borders.
        var border = new StyleBackground(PanelGradient.FeatureBarBorder());
        this.Q<VisualElement>("campaign-side-border-left").style.backgroundImage = border;
        this.Q<VisualElement>("campaign-side-border-right").style.backgroundImage = border;

        // Runs before any child, so a fresh press means the earlier screen tap already ended.
        RegisterCallback<PointerDownEvent>(_ =>
        {
            // _pointerDown lets OnDetailFieldBlur hold a commit until the release; ResetClick
            // drops a click suppression left over from an earlier tree drag.
            _pointerDown = true;
            _treeDrag.ResetClick();
        }, TrickleDown.TrickleDown);

        // Also trickle-down, so the release is seen here even when a child stops propagation of
        // the event.
        RegisterCallback<PointerUpEvent>(_ => OnPointerReleased(), TrickleDown.TrickleDown);
    }

    /// <summary>
    /// Entry point for every state from the controller. Pending notes and detail edits are flushed
    /// first because the rebuild below can replace the fields that hold typed text.
    /// </summary>
    public void Render(CampaignViewState state)
    {
        // Example: this call takes token 5; committing a detail field raises
        // EncounterDetailsSaved, the handler calls Render again with token 6, so 5 != 6 and this
        // outer call stops instead of drawing the older state over the newer one.
        var token = ++_renderCount;
        SaveNotesEdit(false);
        CommitDetailFields();
        if (token != _renderCount)
        {
            return;
        }

        // A null state is treated as empty, which draws the "No campaigns" placeholder and the
        // choose-a-campaign hint.
        _state = state ?? new CampaignViewState();
        // Expansion has to be updated before RebuildTree reads _expanded.
        ExpandToSelection();
        RebuildTree();
        RebuildContent();
    }

    /// <summary>
    ///     Opens the subtree holding the selection, once per selection, so a row the user opened or
    ///     closed stays put while the sidebar keeps syncing the same map node.
    /// </summary>
    void ExpandToSelection()
    {
        var selection = _state.Selection;
        if (selection == null || string.IsNullOrEmpty(selection.CampaignId))
        {
            return;
        }

        // Example key "Encounter/c1/e7"; a null ItemId leaves the last part empty, as for a
        // campaign selection.
        var key = $"{selection.Kind}/{selection.CampaignId}/{selection.ItemId}";
        if (key == _expandedForSelection)
        {
            return;
        }

        // Recorded for non-leaf kinds too, so coming back to the same chapter or section selection
        // later does not run this again.
        _expandedForSelection = key;
        // Only leaf kinds open anything; a campaign, chapter or section selection adds nothing to
        // _expanded.
        if (!IsLeafKind(selection.Kind))
        {
            return;
        }

        // The campaign id on its own is the expansion key of the campaign root row.
        _expanded.Add(selection.CampaignId);
        if (selection.Kind == CampaignNodeKind.Encounter)
        {
            // Encounters sit under their chapter, so open that too.
            var campaign = FindById(_state.Campaigns, selection.CampaignId, c => c.id);
            // FindById and ChapterIdOf accept nulls, so a campaign or encounter absent from the
            // state just skips opening a chapter.
            var encounter = FindById(campaign?.encounters, selection.ItemId, e => e.id);
            var chapterId = ChapterIdOf(campaign, encounter);
            if (chapterId != null)
            {
                _expanded.Add(ChapterKey(selection.CampaignId, chapterId));
            }
        }
        else
        {
            // Library leaves sit two levels below the campaign: under the Libraries node, then
            // under the section for this kind (chars, locs or postfx).
            _expanded.Add(LibrariesKey(selection.CampaignId));
            _expanded.Add(SectionKey(selection.CampaignId, selection.Kind));
        }
    }

    /// <summary>
    /// Kinds whose rows sit under another node; section kinds such as AllCharacters are not
    /// included.
    /// </summary>
    static bool IsLeafKind(CampaignNodeKind kind) =>
        kind is CampaignNodeKind.Character or CampaignNodeKind.Location or CampaignNodeKind.PostFx or
            CampaignNodeKind.Encounter;

    /// <summary>
    /// Rebuilds the whole tree from _state and _expanded. Under each campaign come its
    /// campaign-level encounters, then its chapters, then Libraries; drop targets are collected
    /// again along the way.
    /// </summary>
    void RebuildTree()
    {
        _treeContent.Clear();
        // Targets point at elements of the previous tree, so they are discarded with it.
        _treeDropTargets.Clear();
        var campaigns = VisibleCampaigns();
        if (campaigns.Count == 0)
        {
            // With a query, an empty list means nothing matched; without one the state holds no
            // campaigns, or the active id names none of them.
            var placeholder = new Label(string.IsNullOrEmpty(_state.SearchQuery) ? "No campaigns" : "No matching campaigns");
            placeholder.AddToClassList("tree-placeholder");
            _treeContent.Add(placeholder);
            return;
        }

        for (var index = 0; index < campaigns.Count; index++)
        {
            var campaign = campaigns[index];
            // Id of the following campaign, null for the last; a drop on the lower half of this
            // row lands before it.
            var nextId = index + 1 < campaigns.Count ? campaigns[index + 1].id : null;
            var isActive = campaign.id == _state.ActiveCampaignId;
            // The active campaign is always open and gets no toggle (onToggle is null), while a
            // search opens every visible campaign.
            var expanded = isActive || IsSearching() || _expanded.Contains(campaign.id);
            // rowToggles is false, so clicking a campaign row activates it without expanding; only
            // the chevron toggles, and the active row shows the up button instead.
            var root = CreateNode(campaign.name, false, expanded,
                IsSelected(CampaignNodeKind.Campaign, campaign.id, null),
                () => CampaignActivated?.Invoke(campaign.id),
                isActive ? null : () => ToggleExpanded(campaign.id),
                () => CampaignDeleteRequested?.Invoke(campaign.id),
                onRename: newName => CampaignRenameRequested?.Invoke(campaign.id, newName),
                rowToggles: false,
                onUp: isActive ? () => CampaignListRequested?.Invoke() : null,
                onCopy: () => CopyRequested?.Invoke(new CampaignCopyRequest { CampaignId = campaign.id, Name = campaign.name }));
            root.AddToClassList("campaign-root-node");

            // ReSharper disable once PossibleNullReferenceException -- CreateNode built this exact tree
            var rootRow = root.Q(null, "tree-node__row");
            // For a campaign drag the campaign id serves as both campaign and item id, with no
            // chapter.
            _treeDrag.Attach(root, CampaignNodeKind.Campaign, campaign.id, campaign.id, null, nextId, campaign.name);
            // Sibling target over the whole node, children included; Resolve compares the pointer
            // with the row's centre to choose above or below.
            _treeDropTargets.Add(new TreeDropTarget
            {
                Accepts = CampaignNodeKind.Campaign, Mode = TreeDropMode.Sibling,
                HitArea = root, Row = rootRow, CampaignId = campaign.id, ItemId = campaign.id, NextItemId = nextId,
            });
            // Dropping an encounter onto the campaign row moves it to the end of the campaign level.
            _treeDropTargets.Add(new TreeDropTarget
            {
                Accepts = CampaignNodeKind.Encounter, Mode = TreeDropMode.Into,
                HitArea = rootRow, Row = rootRow, CampaignId = campaign.id,
            });

            // Children are built for collapsed nodes too and are only hidden through a class.
            var children = CreateChildren(expanded);
            foreach (var encounter in BuildEncounterLeaves(campaign, null))
            {
                children.Add(encounter);
            }

            foreach (var chapter in BuildChapters(campaign))
            {
                children.Add(chapter);
            }

            // Null while searching when all three sections were filtered out.
            var libraries = BuildLibraries(campaign);
            if (libraries != null)
            {
                children.Add(libraries);
            }

            root.Add(children);
            _treeContent.Add(root);
        }
    }

    /// <summary>Roster companion nodes, hidden behind the synthetic Libraries node.</summary>
    VisualElement BuildLibraries(CampaignSummaryDto campaign)
    {
        var sections = new List<VisualElement>();
        var campaignId = campaign.id;

        void Section(string label, CampaignNodeKind kind, List<VisualElement> leaves)
        {
            // A search only reveals the sections it matches.
            if (IsSearching() && leaves.Count == 0)
            {
                return;
            }

            sections.Add(BuildSection(campaignId, label, kind, SectionKey(campaignId, kind), leaves));
        }

        Section("All Characters", CampaignNodeKind.AllCharacters, BuildCharacterLeaves(campaign));
        Section("All StageSets", CampaignNodeKind.AllLocations, BuildLocationLeaves(campaign));
        Section("All PostFX", CampaignNodeKind.AllPostFx, BuildPostFxLeaves(campaign));
        // Only reachable while searching, because without a query all three sections are added,
        // even empty ones.
        if (sections.Count == 0)
        {
            return null;
        }

        // Key "<campaignId>/libs".
        var key = LibrariesKey(campaignId);
        var expanded = IsSearching() || _expanded.Contains(key);
        // The Libraries row has no label action; a click on it only toggles, since rowToggles
        // keeps its default of true.
        var libraries = CreateNode("Libraries", false, expanded, false, null, () => ToggleExpanded(key));
        var children = CreateChildren(expanded);
        foreach (var section in sections)
        {
            children.Add(section);
        }

        libraries.Add(children);
        return libraries;
    }

    /// <summary>First tree row while drilled into one campaign: backs out to the campaign list.</summary>
    VisualElement CreateUpButton(Action onUp)
    {
        var hit = new VisualElement();
        hit.AddToClassList("tree-node__toggle");
        hit.AddToClassList("campaign-node__up");

        var arrow = new VisualElement { pickingMode = PickingMode.Ignore };
        arrow.AddToClassList("tree-node__chevron");
        arrow.AddToClassList("campaign-node__up-arrow");
        hit.Add(arrow);

        var label = new Label("..") { pickingMode = PickingMode.Ignore };
        label.AddToClassList("tree-node__label");
        hit.Add(label);

        // Stopping propagation keeps the row's own click, which would activate the campaign again,
        // from running as well.
        hit.RegisterCallback<ClickEvent>(evt =>
        {
            evt.StopPropagation();
            onUp();
        });
        _tooltip.Attach(hit, "Back to all campaigns");
        return hit;
    }

    /// <summary>
    /// A section row selects its flat library page on click and also toggles when it has leaves; a
    /// childless section shows no toggle but stays selectable.
    /// </summary>
    VisualElement BuildSection(string campaignId, string label, CampaignNodeKind kind, string key,
        List<VisualElement> leaves)
    {
        var childless = leaves.Count == 0;
        var expanded = IsSearching() || _expanded.Contains(key);
        var node = CreateNode(label, childless, expanded, IsSelected(kind, campaignId, null),
            () => Select(kind, campaignId, null),
            childless ? null : () => ToggleExpanded(key),
            rowIcons: SectionRowIcons(campaignId, kind));

        if (!childless)
        {
            var children = CreateChildren(expanded);
            foreach (var leaf in leaves)
            {
                children.Add(leaf);
            }

            node.Add(children);
        }

        return node;
    }

    /// <summary>Quick import and new-item buttons for one flat section, or null when it is not one.</summary>
    (string modifier, string tooltip, Action onClick)[] SectionRowIcons(string campaignId, CampaignNodeKind kind)
    {
        // Non-roster kinds get no icons.
        var roster = RosterSection(kind);
        if (!roster.entity.HasValue)
        {
            return null;
        }

        var entity = roster.entity.Value;
        // Import asks for the picker into the campaign library (no encounter); New opens an editor
        // with no target.
        return new (string modifier, string tooltip, Action onClick)[]
        {
            ("campaign-node__icon--import", $"Import {roster.noun}",
                () => ImportRequested?.Invoke(new CampaignAddRequest
                {
                    Entity = entity,
                    CampaignId = campaignId,
                    EncounterId = null,
                })),
            ("campaign-node__icon--add", $"New {roster.noun}",
                () => EditRequested?.Invoke(new CampaignEditRequest
                {
                    Entity = entity,
                    CampaignId = campaignId,
                })),
        };
    }

    /// <summary>The roster entity a flat library section serves; Entity is null outside them.</summary>
    static (CampaignEntity? entity, string noun) RosterSection(CampaignNodeKind kind) => kind switch
    {
        CampaignNodeKind.AllCharacters => (CampaignEntity.Character, "Character"),
        CampaignNodeKind.AllLocations => (CampaignEntity.Location, "Stage Set"),
        CampaignNodeKind.AllPostFx => (CampaignEntity.PostFx, "PostFX"),
        _ => (null, null),
    };

    /// <summary>The flat library section a roster entity seeds its Clear slot with.</summary>
    static CampaignNodeKind SectionKindFor(CampaignEntity entity) => entity switch
    {
        CampaignEntity.Character => CampaignNodeKind.AllCharacters,
        CampaignEntity.Location => CampaignNodeKind.AllLocations,
        CampaignEntity.PostFx => CampaignNodeKind.AllPostFx,
        _ => CampaignNodeKind.None,
    };

    /// <summary>
    /// Tooltip shared by the clear slot in encounter rosters and the clear tile of the flat library
    /// pages.
    /// </summary>
    static string ClearTooltip(CampaignNodeKind kind) => kind switch
    {
        CampaignNodeKind.AllCharacters => "Clear Character",
        CampaignNodeKind.AllLocations => "Clear Stage Set",
        CampaignNodeKind.AllPostFx => "Clear PostFX",
        _ => "Clear",
    };

    /// <summary>
    /// Each of the three leaf builders works the same way: items filtered by search, a click that
    /// selects and equips the preset, and delete and rename actions keyed on the item id.
    /// </summary>
    List<VisualElement> BuildPostFxLeaves(CampaignSummaryDto campaign)
    {
        var leaves = new List<VisualElement>();
        if (campaign.post_fx != null)
        {
            foreach (var postFx in campaign.post_fx)
            {
                // ItemMatchesSearch also lets every item through when the campaign's own name
                // matches the query.
                if (!ItemMatchesSearch(campaign, postFx.name))
                {
                    continue;
                }

                // isLeaf true and no toggle, so the row click only runs the select-and-load
                // action.
                leaves.Add(CreateNode(postFx.name, true,
                    false, IsSelected(CampaignNodeKind.PostFx, campaign.id, postFx.id),
                    SelectAndLoad(CampaignNodeKind.PostFx, campaign.id, postFx),
                    null, RemoveFromTree(CampaignEntity.PostFx, campaign.id, postFx.id, postFx.name),
                    actionNoun: "PostFX", onRename: RenameFromTree(CampaignEntity.PostFx, campaign.id, postFx.id)));
            }
        }

        return leaves;
    }

    /// <summary>
    /// Character leaves, built like the PostFX ones with "character" as the action noun.
    /// </summary>
    List<VisualElement> BuildCharacterLeaves(CampaignSummaryDto campaign)
    {
        var leaves = new List<VisualElement>();
        if (campaign.characters != null)
        {
            foreach (var character in campaign.characters)
            {
                if (!ItemMatchesSearch(campaign, character.name))
                {
                    continue;
                }

                leaves.Add(CreateNode(character.name, true,
                    false, IsSelected(CampaignNodeKind.Character, campaign.id, character.id),
                    SelectAndLoad(CampaignNodeKind.Character, campaign.id, character),
                    null, RemoveFromTree(CampaignEntity.Character, campaign.id, character.id, character.name),
                    actionNoun: "character", onRename: RenameFromTree(CampaignEntity.Character, campaign.id, character.id)));
            }
        }

        return leaves;
    }

    /// <summary>
    /// Stage set leaves, backed by the campaign's locations list.
    /// </summary>
    List<VisualElement> BuildLocationLeaves(CampaignSummaryDto campaign)
    {
        var leaves = new List<VisualElement>();
        if (campaign.locations != null)
        {
            foreach (var location in campaign.locations)
            {
                if (!ItemMatchesSearch(campaign, location.name))
                {
                    continue;
                }

                leaves.Add(CreateNode(location.name, true,
                    false, IsSelected(CampaignNodeKind.Location, campaign.id, location.id),
                    SelectAndLoad(CampaignNodeKind.Location, campaign.id, location),
                    null, RemoveFromTree(CampaignEntity.Location, campaign.id, location.id, location.name),
                    actionNoun: "stage set", onRename: RenameFromTree(CampaignEntity.Location, campaign.id, location.id)));
            }
        }

        return leaves;
    }

    /// <summary>
    /// Selecting a library item also equips its preset at once, unless it is hidden with the eye
    /// toggle; an item without a preset only selects.
    /// </summary>
    Action SelectAndLoad(CampaignNodeKind kind, string campaignId, ICampaignItem item) =>
        () =>
        {
            Select(kind, campaignId, item.id);
            if (PresetOf(item) is { } file && !_hiddenItems.Contains(item.id))
            {
                LoadPreset(file);
            }
        };

    /// <summary>
    /// Returns a closure so each row keeps its own ids.
    /// </summary>
    Action RemoveFromTree(CampaignEntity entity, string campaignId, string itemId, string itemName) =>
        () => RemoveRequested?.Invoke(new CampaignRemoveRequest
        {
            Entity = entity,
            CampaignId = campaignId,
            ItemId = itemId,
            ItemName = itemName,
        });

    Action<string> RenameFromTree(CampaignEntity entity, string campaignId, string itemId) =>
        newName => RenameRequested?.Invoke(new CampaignRenameRequest
        {
            Entity = entity,
            CampaignId = campaignId,
            ItemId = itemId,
            NewName = newName,
        });

    /// <summary>
    ///     The encounters of one chapter (or of the campaign level when chapterId is null), followed by
    ///     a "New Encounter" row while not searching.
    /// </summary>
    List<VisualElement> BuildEncounterLeaves(CampaignSummaryDto campaign, string chapterId, bool showAll = false)
    {
        var leaves = new List<VisualElement>();
        var campaignId = campaign.id;
        // Encounters are collected first so each one can know the id of the next visible encounter
        // for drop placement.
        var encounters = new List<EncounterDto>();
        if (campaign.encounters != null)
        {
            foreach (var encounter in campaign.encounters)
            {
                // Membership goes through ChapterIdOf, so an encounter whose chapter no longer
                // exists shows at campaign level (chapterId null).
                if (ChapterIdOf(campaign, encounter) != chapterId)
                {
                    continue;
                }

                // showAll is passed when the chapter's own name matches, so all of that chapter's
                // encounters show.
                if (showAll || ItemMatchesSearch(campaign, encounter.name))
                {
                    encounters.Add(encounter);
                }
            }
        }

        for (var index = 0; index < encounters.Count; index++)
        {
            var encounter = encounters[index];
            var encounterId = encounter.id;
            var nextId = index + 1 < encounters.Count ? encounters[index + 1].id : null;
            var key = EncounterKey(campaignId, encounterId);
            // Encounter expansion is never forced by a search; only the user's toggle opens it.
            var expanded = _expanded.Contains(key);
            // rowToggles is false: a row click selects the encounter, and only the chevron reveals
            // its characters, stage sets and post effects.
            var node = CreateNode(encounter.name, false, expanded,
                IsSelected(CampaignNodeKind.Encounter, campaignId, encounterId),
                () => Select(CampaignNodeKind.Encounter, campaignId, encounterId),
                () => ToggleExpanded(key),
                RemoveFromTree(CampaignEntity.Encounter, campaignId, encounterId, encounter.name),
                onRename: RenameFromTree(CampaignEntity.Encounter, campaignId, encounterId),
                rowToggles: false,
                actionNoun: "encounter",
                onCopy: () => CopyRequested?.Invoke(new CampaignCopyRequest
                {
                    CampaignId = campaignId,
                    EncounterId = encounterId,
                    Name = encounter.name,
                }));
            // Built whatever the expansion, so every encounter's item rows exist in the tree even
            // while collapsed.
            node.Add(BuildEncounterChildren(campaignId, encounter, expanded));
            // The drag carries the current chapter and next id so Resolve can recognise a drop
            // that changes nothing.
            _treeDrag.Attach(node, CampaignNodeKind.Encounter, campaignId, encounterId, chapterId, nextId, encounter.name);
            // Example: encounters e1, e2, e3 in one chapter; dragging e1 to the upper half of e2
            // gives beforeId e2, which equals e1's next id, so nothing moves; the lower half of e2
            // gives beforeId e3 and a real move.
            _treeDropTargets.Add(new TreeDropTarget
            {
                Accepts = CampaignNodeKind.Encounter, Mode = TreeDropMode.Sibling,
                HitArea = node, Row = node.Q(null, "tree-node__row"), CampaignId = campaignId, ChapterId = chapterId,
                ItemId = encounterId, NextItemId = nextId,
            });
            leaves.Add(node);
        }

        // While searching, neither the New row nor its End drop target is added.
        if (IsSearching())
        {
            return leaves;
        }

        var newRow = NewItemRow("+ New Encounter", () => AddRequested?.Invoke(new CampaignAddRequest
        {
            Entity = CampaignEntity.Encounter,
            CampaignId = campaignId,
            ChapterId = chapterId,
        }));
        // The End target sits on the New row: dropping there puts the encounter last in this
        // chapter, or last at campaign level when chapterId is null.
        _treeDropTargets.Add(new TreeDropTarget
        {
            Accepts = CampaignNodeKind.Encounter, Mode = TreeDropMode.End,
            HitArea = newRow, CampaignId = campaignId, ChapterId = chapterId,
        });
        leaves.Add(newRow);
        return leaves;
    }

    /// <summary>Chapter nodes with their encounters, followed by a "New Chapter" row while not searching.</summary>
    List<VisualElement> BuildChapters(CampaignSummaryDto campaign)
    {
        var nodes = new List<VisualElement>();
        var campaignId = campaign.id;
        var chapters = new List<(ChapterDto chapter, List<VisualElement> encounters)>();
        if (campaign.chapters != null)
        {
            foreach (var chapter in campaign.chapters)
            {
                // A chapter whose name matches shows all its encounters.
                var nameMatches = ItemMatchesSearch(campaign, chapter.name);
                // Leaves of a chapter that is then skipped still register drop targets, but their
                // elements never join the tree, so Resolve skips them by their null panel.
                var encounters = BuildEncounterLeaves(campaign, chapter.id, nameMatches);
                if (nameMatches || encounters.Count > 0)
                {
                    chapters.Add((chapter, encounters));
                }
            }
        }

        for (var index = 0; index < chapters.Count; index++)
        {
            var (chapter, encounters) = chapters[index];
            var chapterId = chapter.id;
            var nextId = index + 1 < chapters.Count ? chapters[index + 1].chapter.id : null;
            var key = ChapterKey(campaignId, chapterId);
            // A search forces chapters open so their matching encounters are visible.
            var expanded = IsSearching() || _expanded.Contains(key);
            // Chapter rows keep rowToggles true, so one click both toggles the chapter and selects
            // it.
            var node = CreateNode(chapter.name, false, expanded,
                IsSelected(CampaignNodeKind.Chapter, campaignId, chapterId),
                () => Select(CampaignNodeKind.Chapter, campaignId, chapterId),
                () => ToggleExpanded(key),
                RemoveFromTree(CampaignEntity.Chapter, campaignId, chapterId, chapter.name),
                onRename: RenameFromTree(CampaignEntity.Chapter, campaignId, chapterId),
                actionNoun: "chapter");
            var children = CreateChildren(expanded);
            foreach (var encounter in encounters)
            {
                children.Add(encounter);
            }

            node.Add(children);
            // Q searches in tree order, and the row was added before the children, so this finds
            // the chapter's own row rather than a child's.
            var row = node.Q(null, "tree-node__row");
            _treeDrag.Attach(node, CampaignNodeKind.Chapter, campaignId, chapterId, null, nextId, chapter.name);
            _treeDropTargets.Add(new TreeDropTarget
            {
                Accepts = CampaignNodeKind.Chapter, Mode = TreeDropMode.Sibling,
                HitArea = node, Row = row, CampaignId = campaignId, ItemId = chapterId, NextItemId = nextId,
            });
            // Dropping an encounter onto the chapter row moves it to the end of that chapter.
            _treeDropTargets.Add(new TreeDropTarget
            {
                Accepts = CampaignNodeKind.Encounter, Mode = TreeDropMode.Into,
                HitArea = row, Row = row, CampaignId = campaignId, ChapterId = chapterId,
            });
            nodes.Add(node);
        }

        if (IsSearching())
        {
            return nodes;
        }

        var newRow = NewItemRow("+ New Chapter", () => AddRequested?.Invoke(new CampaignAddRequest
        {
            Entity = CampaignEntity.Chapter,
            CampaignId = campaignId,
        }));
        _treeDropTargets.Add(new TreeDropTarget
        {
            Accepts = CampaignNodeKind.Chapter, Mode = TreeDropMode.End,
            HitArea = newRow, CampaignId = campaignId,
        });
        nodes.Add(newRow);
        return nodes;
    }

    /// <summary>
    ///     One point the pointer can drop a tree node onto.
    /// </summary>
    sealed class TreeDropTarget
    {
        /// <summary>Node kinds this point accepts.</summary>
        public CampaignNodeKind Accepts { get; init; }

        /// <summary>
        /// How the drop is placed relative to the target; see TreeDropMode.
        /// </summary>
        public TreeDropMode Mode { get; init; }

        /// <summary>Pointer must be inside this element for the drop to resolve here.</summary>
        public VisualElement HitArea { get; init; }

        /// <summary>Highlighted when the drop resolves here.</summary>
        public VisualElement Row { get; init; }

        /// <summary>
        /// Campaign the drop lands in; drags of anything but a campaign only resolve against
        /// targets of their own campaign.
        /// </summary>
        public string CampaignId { get; init; }

        /// <summary>Destination chapter; null is campaign level.</summary>
        public string ChapterId { get; init; }

        /// <summary>Node a Sibling drop lands next to.</summary>
        public string ItemId { get; init; }

        /// <summary>Who follows ItemId in draw order; the drop lands just before them.</summary>
        public string NextItemId { get; init; }
    }

    /// <summary>
    ///     Points a vertical tree drag can drop onto.
    /// </summary>
    enum TreeDropMode
    {
        /// <summary>Before/after the node under the pointer.</summary>
        Sibling,

        /// <summary>The end of the node under the pointer.</summary>
        Into,

        /// <summary>The end of the list; nothing to land on.</summary>
        End,
    }

    /// <summary>Opens the destination chapter of a dropped encounter, then forwards the move.</summary>
    void OnTreeDrop(TreeMoveRequest move)
    {
        // A campaign-level drop (ChapterId null) has no chapter to open.
        if (move.Kind == CampaignNodeKind.Encounter && move.ChapterId != null)
        {
            _expanded.Add(ChapterKey(move.CampaignId, move.ChapterId));
        }

        TreeItemMoved?.Invoke(move);
    }

    /// <summary>
    /// Three lists per encounter, each followed by its add row while no search is active.
    /// </summary>
    VisualElement BuildEncounterChildren(string campaignId, EncounterDto encounter, bool expanded)
    {
        var children = CreateChildren(expanded);
        AddEncounterChildren(children, campaignId, encounter.id, CampaignEntity.Character, "character",
            "+ Add Character", encounter.characters);
        AddEncounterChildren(children, campaignId, encounter.id, CampaignEntity.Location, "stage set", "+ Add Location",
            encounter.stage_set);
        AddEncounterChildren(children, campaignId, encounter.id, CampaignEntity.PostFx, "post effect", "+ Add Post Effects",
            encounter.post_fx);
        return children;
    }

    /// <summary>
    /// These rows have no selection of their own: clicking one selects the parent encounter. Delete
    /// takes the item out of the encounter and edit opens its editor.
    /// </summary>
    void AddEncounterChildren(VisualElement children, string campaignId, string encounterId, CampaignEntity entity,
        string noun, string addLabel, IReadOnlyList<ICampaignItem> items)
    {
        if (items != null)
        {
            foreach (var item in items)
            {
                var itemId = item.id;
                var itemName = item.name;
                children.Add(CreateNode(itemName, true, false, false,
                    () => Select(CampaignNodeKind.Encounter, campaignId, encounterId),
                    null,
                    onDelete: () => RemoveRequested?.Invoke(new CampaignRemoveRequest
                    {
                        Entity = entity,
                        CampaignId = campaignId,
                        EncounterId = encounterId,
                        ItemId = itemId,
                        ItemName = itemName,
                    }),
                    actionNoun: noun,
                    onEdit: () => EditRequested?.Invoke(new CampaignEditRequest
                    {
                        Entity = entity,
                        CampaignId = campaignId,
                        TargetId = itemId,
                        TargetName = itemName,
                    }),
                    deleteTooltip: $"Remove {noun} from the encounter"));
            }
        }

        if (IsSearching())
        {
            return;
        }

        // The add row asks for an import into this encounter.
        children.Add(NewItemRow(addLabel, () => ImportRequested?.Invoke(new CampaignAddRequest
        {
            Entity = entity,
            CampaignId = campaignId,
            EncounterId = encounterId,
        })));
    }

    /// <summary>Stand-in row for an item that can be added; clicking it runs onClick.</summary>
    VisualElement NewItemRow(string label, Action onClick)
    {
        // A leaf with no toggle, so a click only runs onClick.
        var row = CreateNode(label, true, false, false, onClick, null);
        row.AddToClassList("campaign-node--new");
        return row;
    }

    /// <summary>
    ///     The encounter's chapter when it names one that still exists; otherwise null, a campaign-level
    ///     encounter. An id that no longer resolves is treated as none, matching the campaign store.
    /// </summary>
    static string ChapterIdOf(CampaignSummaryDto campaign, EncounterDto encounter)
    {
        var chapterId = encounter?.chapter_id;
        // Example: chapter_id "ch9" with no chapter ch9 left in the campaign gives null; a null
        // chapter_id stays null.
        return chapterId != null && FindById(campaign?.chapters, chapterId, c => c.id) == null
            ? null
            : chapterId;
    }

    /// <summary>
    /// Builds one tree node: a row of up button or chevron, label, action buttons and row icons,
    /// with children appended later by the caller. Classes carry leaf, collapsed and selected
    /// state; a row click runs the toggle and label action, while every inner button stops
    /// propagation so it never also triggers the row.
    /// </summary>
    VisualElement CreateNode(string label, bool isLeaf, bool expanded, bool selected,
        Action onLabelClick, Action onToggle, Action onDelete = null,
        (string modifier, string tooltip, Action onClick)[] rowIcons = null, Action<string> onRename = null,
        bool rowToggles = true, Action onUp = null, string actionNoun = "campaign", Action onCopy = null,
        Action onEdit = null, string deleteTooltip = null)
    {
        var node = new VisualElement();
        node.AddToClassList("tree-node");
        if (isLeaf)
        {
            node.AddToClassList("tree-node--leaf");
        }

        // Leaves never get the collapsed class, whatever expanded says.
        if (!isLeaf && !expanded)
        {
            node.AddToClassList("tree-node--collapsed");
        }

        if (selected)
        {
            node.AddToClassList("tree-node--selected");
        }

        var row = new VisualElement();
        row.AddToClassList("tree-node__row");

        // A node can expand only when it is not a leaf and has a toggle action.
        var canExpand = !isLeaf && onToggle != null;
        // The up button takes the chevron's place, so such a row cannot be collapsed from it.
        if (onUp != null)
        {
            row.Add(CreateUpButton(onUp));
        }
        else
        {
            var toggle = new VisualElement();
            toggle.AddToClassList("tree-node__toggle");
            var chevron = new VisualElement { pickingMode = PickingMode.Ignore };
            chevron.AddToClassList("tree-node__chevron");
            toggle.Add(chevron);
            // Without a toggle the chevron stays in the row but has no handler or tooltip.
            if (canExpand)
            {
                toggle.tooltip = expanded ? "Collapse" : "Expand";
                toggle.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    onToggle();
                });
            }

            row.Add(toggle);
        }

        var labelElement = new Label(label);
        labelElement.AddToClassList("tree-node__label");
        row.Add(labelElement);

        // A tap on the row toggles a parent node (when allowed) and runs the label click.
        var toggleOnClick = canExpand && rowToggles;
        if (toggleOnClick || onLabelClick != null)
        {
            row.RegisterCallback<ClickEvent>(_ =>
            {
                // A drag that just finished ends on its own; it is not a tap.
                if (_treeDrag.ConsumeClick())
                {
                    return;
                }

                if (toggleOnClick)
                {
                    onToggle();
                }

                onLabelClick?.Invoke();
            });
        }

        // The actions strip is only added when at least one of copy, rename, edit or delete is
        // given.
        var hasActions = onCopy != null || onRename != null || onEdit != null || onDelete != null;
        if (hasActions)
        {
            var actions = new VisualElement();
            actions.AddToClassList("campaign-node__actions");
            if (onCopy != null)
            {
                var copyButton = new Button();
                copyButton.AddToClassList("campaign-node__action");
                copyButton.AddToClassList("campaign-node__copy");
                copyButton.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    onCopy();
                });
                _tooltip.Attach(copyButton, $"Copy {actionNoun}");
                actions.Add(copyButton);
            }

            if (onRename != null)
            {
                var editButton = new Button();
                editButton.AddToClassList("campaign-node__action");
                editButton.AddToClassList("campaign-node__edit");
                editButton.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    // Renames inline inside the row, starting from the label text captured when
                    // the row was built.
                    BeginInlineRename(row, labelElement, label, "campaign-node__rename", onRename);
                });
                _tooltip.Attach(editButton, $"Rename {actionNoun}");
                actions.Add(editButton);
            }

            if (onEdit != null)
            {
                var editItemButton = new Button();
                editItemButton.AddToClassList("campaign-node__action");
                editItemButton.AddToClassList("campaign-node__edit");
                editItemButton.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    onEdit();
                });
                _tooltip.Attach(editItemButton, $"Edit {actionNoun}");
                actions.Add(editItemButton);
            }

            if (onDelete != null)
            {
                var deleteButton = new Button { text = "x" };
                deleteButton.AddToClassList("campaign-node__action");
                deleteButton.AddToClassList("campaign-node__delete");
                deleteButton.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    onDelete();
                });
                // Caller-supplied copy: the generic fallback misled for detach actions that keep the item.
                _tooltip.Attach(deleteButton, deleteTooltip ?? $"Delete {actionNoun}");
                actions.Add(deleteButton);
            }

            row.Add(actions);
        }

        // Row icons sit after the action buttons; the trailing class marks rows that have both.
        if (rowIcons is { Length: > 0 })
        {
            var icons = new VisualElement();
            icons.AddToClassList("campaign-node__icons");
            if (hasActions)
            {
                icons.AddToClassList("campaign-node__icons--trailing");
            }

            foreach (var (modifier, tooltip, onClick) in rowIcons)
            {
                var icon = new Button();
                icon.AddToClassList("campaign-node__icon");
                icon.AddToClassList(modifier);
                icon.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    onClick();
                });
                _tooltip.Attach(icon, tooltip);
                icons.Add(icon);
            }

            row.Add(icons);
        }

        node.Add(row);
        return node;
    }

    /// <summary>
    /// Collapsed children stay in the tree and are only hidden through a class.
    /// </summary>
    static VisualElement CreateChildren(bool expanded)
    {
        var children = new VisualElement();
        children.AddToClassList("tree-node__children");
        if (!expanded)
        {
            children.AddToClassList("tree-node__children--collapsed");
        }

        return children;
    }

    /// <summary>
    /// HashSet.Add returns false when the key is present, which makes this a toggle. Only the tree
    /// is rebuilt, since the content does not depend on expansion.
    /// </summary>
    void ToggleExpanded(string key)
    {
        if (!_expanded.Add(key))
        {
            _expanded.Remove(key);
        }

        RebuildTree();
    }

    /// <summary>Flips an item's hidden state and redraws the content.</summary>
    void ToggleHidden(string itemId)
    {
        if (string.IsNullOrEmpty(itemId))
        {
            return;
        }

        // Same add-or-remove toggle as ToggleExpanded; hidden state only reorders and dims
        // thumbnails and blocks preset loading, all within the view.
        if (!_hiddenItems.Add(itemId))
        {
            _hiddenItems.Remove(itemId);
        }

        RebuildContent();
    }

    /// <summary>Toggles eye-open and forwards the hide to the sub-item's real aura in AR when it has one, so the card and the in-scene item agree. Person/Equipment/LocationPiece/Effect only; stage set and chapters stay view-side.</summary>
    void ToggleItemVisibility(ICampaignItem item, CampaignEntity entity)
    {
        if (IsSceneSubItem(entity))
        {
            // Only entries tied to a scene item (non-empty item_id) are forwarded; name-only
            // entries just toggle in the view.
            if (item is CampaignItemDto clip && !string.IsNullOrEmpty(clip.item_id))
            {
                // Read before ToggleHidden flips the state: not hidden yet means this click hides.
                var hide = !_hiddenItems.Contains(item.id);
                ItemVisibilityToggled?.Invoke(clip.item_id, hide);
                if (hide)
                {
                    // Remembered so that loading a preset which brings this scene item back can
                    // unhide the entry.
                    _hiddenSubItemItemId[item.id] = clip.item_id;
                }
                else
                {
                    _hiddenSubItemItemId.Remove(item.id);
                }
            }
        }

        ToggleHidden(item.id);
    }

    /// <summary>Un-hides the items the preset puts back into the scene, then asks for the preset to be loaded.</summary>
    void LoadPreset(EquippableGroupDto preset)
    {
        // Content is redrawn before the event, so the unhidden thumbnails show even if the handler
        // does not render.
        if (UnhideItemsInPreset(preset))
        {
            RebuildContent();
        }

        PresetLoadRequested?.Invoke(preset);
    }

    /// <summary>Eye-open hides live on the campaign item, not the loaded gear; un-hide any still hidden item this equip just put back.</summary>
    bool UnhideItemsInPreset(EquippableGroupDto preset)
    {
        // Nothing to do when the preset has no saved_auras or no entry is hidden through the
        // scene-item mapping.
        if (preset?.saved_auras == null || _hiddenSubItemItemId.Count == 0)
        {
            return false;
        }

        // Gathers every scene item id from every aura list in the preset.
        var itemIds = new HashSet<string>();
        foreach (var clips in preset.saved_auras.Values)
        {
            if (clips == null)
            {
                continue;
            }

            foreach (var clip in clips)
            {
                if (!string.IsNullOrEmpty(clip?.item_id))
                {
                    itemIds.Add(clip.item_id);
                }
            }
        }

        if (itemIds.Count == 0)
        {
            return false;
        }

        var changed = false;
        // Iterates a copy of the keys because entries are removed inside the loop. Example: entry
        // p1 hid scene item s5; a preset whose auras list s5 removes p1 from both collections and
        // returns true.
        foreach (var hiddenId in new List<string>(_hiddenSubItemItemId.Keys))
        {
            if (!itemIds.Contains(_hiddenSubItemItemId[hiddenId]))
            {
                continue;
            }

            _hiddenItems.Remove(hiddenId);
            _hiddenSubItemItemId.Remove(hiddenId);
            changed = true;
        }

        return changed;
    }

    /// <summary>Types whose viewer-controlled hide is forwarded to the real in-scene item.</summary>
    static bool IsSceneSubItem(CampaignEntity entity) =>
        entity is CampaignEntity.Person or CampaignEntity.Equipment or CampaignEntity.LocationPiece
            or CampaignEntity.Effect;

    /// <summary>
    /// Raises the selection only; the highlight moves once the controller renders a state with this
    /// Selection.
    /// </summary>
    void Select(CampaignNodeKind kind, string campaignId, string itemId) =>
        NodeSelected?.Invoke(new CampaignSelection { Kind = kind, CampaignId = campaignId, ItemId = itemId });

    /// <summary>
    /// ItemId has to match as well, so campaigns and sections are compared with a null ItemId.
    /// </summary>
    bool IsSelected(CampaignNodeKind kind, string campaignId, string itemId) =>
        _state.Selection is { } s && s.Kind == kind && s.CampaignId == campaignId && s.ItemId == itemId;

    /// <summary>
    /// Expansion keys: the campaign id alone for a campaign row, then "c1/libs", "c1/chapter/ch2",
    /// "c1/encounter/e7", and "c1/chars", "c1/locs" or "c1/postfx"; the playing encounter uses the
    /// same "campaignId/encounterId" shape.
    /// </summary>
    static string NodeKey(string campaignId, string section) => campaignId + "/" + section;

    static string LibrariesKey(string campaignId) => NodeKey(campaignId, "libs");

    static string ChapterKey(string campaignId, string chapterId) => NodeKey(campaignId, $"chapter/{chapterId}");

    static string EncounterKey(string campaignId, string encounterId) => NodeKey(campaignId, $"encounter/{encounterId}");

    /// <summary>
    /// Leaf kinds map to the same key as their section so ExpandToSelection can open it; any other
    /// kind gives null.
    /// </summary>
    static string SectionKey(string campaignId, CampaignNodeKind kind)
    {
        var section = kind switch
        {
            CampaignNodeKind.AllCharacters or CampaignNodeKind.Character => "chars",
            CampaignNodeKind.AllLocations or CampaignNodeKind.Location => "locs",
            CampaignNodeKind.AllPostFx or CampaignNodeKind.PostFx => "postfx",
            _ => null,
        };

        return section == null ? null : NodeKey(campaignId, section);
    }

    List<CampaignSummaryDto> VisibleCampaigns()
    {
        var visible = new List<CampaignSummaryDto>();
        // A drilled-in campaign shows alone, whatever the search.
        if (!string.IsNullOrEmpty(_state.ActiveCampaignId))
        {
            // Matched by id; an active id absent from the list leaves the tree empty.
            foreach (var campaign in _state.Campaigns)
            {
                if (campaign.id == _state.ActiveCampaignId)
                {
                    visible.Add(campaign);
                }
            }

            return visible;
        }

        foreach (var campaign in _state.Campaigns)
        {
            if (CampaignMatchesSearch(campaign))
            {
                visible.Add(campaign);
            }
        }

        return visible;
    }

    /// <summary>A campaign shows when its name or any of its sub-items matches the query.</summary>
    bool CampaignMatchesSearch(CampaignSummaryDto campaign)
    {
        if (string.IsNullOrWhiteSpace(_state.SearchQuery))
        {
            return true;
        }

        // Checks the campaign name, then each list in turn, stopping at the first match.
        return MatchesSearch(campaign.name)
               || AnyNameMatches(campaign.characters, c => c.name)
               || AnyNameMatches(campaign.locations, l => l.name)
               || AnyNameMatches(campaign.post_fx, p => p.name)
               || AnyNameMatches(campaign.encounters, e => e.name)
               || AnyNameMatches(campaign.chapters, c => c.name);
    }

    bool AnyNameMatches<T>(IReadOnlyList<T> items, Func<T, string> nameOf)
    {
        if (items == null)
        {
            return false;
        }

        foreach (var item in items)
        {
            if (MatchesSearch(nameOf(item)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A whitespace-only query counts as no search.
    /// </summary>
    bool IsSearching() => !string.IsNullOrWhiteSpace(_state.SearchQuery);

    /// <summary>
    /// Case-insensitive substring match on the trimmed query. Example: query " gob " matches
    /// "Goblin Cave". Once a query is set, a null name never matches.
    /// </summary>
    bool MatchesSearch(string name)
    {
        var query = _state.SearchQuery?.Trim();
        return string.IsNullOrEmpty(query) || (name != null && name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>While searching, an item shows when its own name or its campaign's name matches.</summary>
    bool ItemMatchesSearch(CampaignSummaryDto campaign, string itemName)
    {
        if (!IsSearching())
        {
            return true;
        }

        return (campaign != null && MatchesSearch(campaign.name)) || MatchesSearch(itemName);
    }

    /// <summary>
    /// Same rule as the tree leaves, applied to the thumbnails of the flat library pages; a null
    /// list gives an empty one.
    /// </summary>
    List<T> FilterBySearch<T>(CampaignSummaryDto campaign, IReadOnlyList<T> items, Func<T, string> nameOf)
    {
        var visible = new List<T>();
        if (items == null)
        {
            return visible;
        }

        foreach (var item in items)
        {
            if (ItemMatchesSearch(campaign, nameOf(item)))
            {
                visible.Add(item);
            }
        }

        return visible;
    }

    /// <summary>
    /// An open encounter or chapter page for the same selection is refreshed in place; otherwise
    /// the content is rebuilt from the selection kind, and both panel references are dropped so
    /// later commits cannot reach fields that were removed.
    /// </summary>
    void RebuildContent()
    {
        // || short-circuits, so the chapter refresh only runs when the encounter refresh declined.
        if (TryRefreshEncounterPanel() || TryRefreshChapterPanel())
        {
            return;
        }

        _contentBody.Clear();
        _encounterPanel = null;
        _chapterPanel = null;
        _subtitle.text = string.Empty;
        // No selection behaves like Kind None.
        var selection = _state.Selection ?? new CampaignSelection();
        var campaign = FindById(_state.Campaigns, selection.CampaignId, c => c.id);
        // Also covers a selection whose campaign is no longer in the state.
        if (selection.Kind == CampaignNodeKind.None || campaign == null)
        {
            _title.text = "Campaign";
            AddHint("Choose a campaign to manage its characters, stage sets, and encounters.");
            return;
        }

        // Default subtitle for every page; the Campaign case overrides it.
        _subtitle.text = $"  - {campaign.name}";
        switch (selection.Kind)
        {
            case CampaignNodeKind.Campaign:
                _title.text = campaign.name;
                _subtitle.text = "  - Campaign";
                AddNotesSection(campaign);
                break;
            case CampaignNodeKind.AllCharacters:
                _title.text = "All Characters";
                // Library page: a clear tile first, then one thumbnail per item matching the
                // search, hidden items last; clicking a thumbnail equips its preset and its
                // caption can be double-clicked to rename.
                AddSingleBoxCluster("Characters", "campaign-cluster-icon--characters", new CampaignAddRequest
                {
                    Entity = CampaignEntity.Character,
                    CampaignId = campaign.id,
                    EncounterId = null,
                }, BuildItemThumbs(FilterBySearch(campaign, campaign.characters, c => c.name),
                    CampaignEntity.Character, "Character", campaign.id, null, detailKind: CampaignNodeKind.Character, renameable: true),
                    addMode: ClusterAdd.Clear);
                break;
            case CampaignNodeKind.Character:
            {
                // Each item page falls back to a hint when the selected id has vanished from the
                // state.
                var character = FindById(campaign.characters, selection.ItemId, c => c.id);
                if (character == null)
                {
                    _title.text = campaign.name;
                    AddHint("This character no longer exists.");
                    break;
                }

                _title.text = character.name;
                AddCharacterCluster(campaign, character);
                break;
            }
            case CampaignNodeKind.AllLocations:
                _title.text = "All StageSets";
                AddSingleBoxCluster("Stage Set", "campaign-cluster-icon--stage-set", new CampaignAddRequest
                {
                    Entity = CampaignEntity.Location,
                    CampaignId = campaign.id,
                    EncounterId = null,
                }, BuildItemThumbs(FilterBySearch(campaign, campaign.locations, l => l.name),
                    CampaignEntity.Location, "Stage Set", campaign.id, null, detailKind: CampaignNodeKind.Location, renameable: true),
                    addMode: ClusterAdd.Clear);
                break;
            case CampaignNodeKind.Location:
            {
                var location = FindById(campaign.locations, selection.ItemId, l => l.id);
                if (location == null)
                {
                    _title.text = campaign.name;
                    AddHint("This stage set no longer exists.");
                    break;
                }

                _title.text = location.name;
                AddStageSetCluster(campaign, location);
                break;
            }
            case CampaignNodeKind.AllPostFx:
                _title.text = "All PostFX";
                AddSingleBoxCluster("PostFX", "campaign-cluster-icon--postfx", new CampaignAddRequest
                {
                    Entity = CampaignEntity.PostFx,
                    CampaignId = campaign.id,
                    EncounterId = null,
                }, BuildItemThumbs(FilterBySearch(campaign, campaign.post_fx, p => p.name),
                    CampaignEntity.PostFx, "PostFX", campaign.id, null, detailKind: CampaignNodeKind.PostFx, renameable: true),
                    addMode: ClusterAdd.Clear);
                break;
            case CampaignNodeKind.PostFx:
            {
                var postFx = FindById(campaign.post_fx, selection.ItemId, p => p.id);
                if (postFx == null)
                {
                    _title.text = campaign.name;
                    AddHint("This post-FX preset no longer exists.");
                    break;
                }

                _title.text = postFx.name;
                AddPostFxCluster(campaign, postFx);
                break;
            }
            case CampaignNodeKind.Encounter:
            {
                var encounter = FindById(campaign.encounters, selection.ItemId, e => e.id);
                if (encounter == null)
                {
                    _title.text = campaign.name;
                    AddHint("This encounter no longer exists.");
                    break;
                }

                _title.text = encounter.name;
                AddEncounterPanel(campaign, encounter);
                break;
            }
            case CampaignNodeKind.Chapter:
            {
                var chapter = FindById(campaign.chapters, selection.ItemId, c => c.id);
                if (chapter == null)
                {
                    _title.text = campaign.name;
                    AddHint("This chapter no longer exists.");
                    break;
                }

                _title.text = chapter.name;
                AddChapterPanel(campaign, chapter);
                break;
            }
        }
    }

    /// <summary>Grid of boxes with real rows/cols; one box stretches the full content area.</summary>
    void AddCluster(params VisualElement[] boxes)
    {
        var row = new VisualElement();
        row.AddToClassList("campaign-cluster");
        var grid = new VisualElement();
        grid.AddToClassList("campaign-cluster-grid");
        foreach (var box in boxes)
        {
            grid.Add(box);
        }

        row.Add(grid);
        _contentBody.Add(row);
    }

    /// <summary>
    /// A single box with 4 columns and no row count, so its tiles come out square.
    /// </summary>
    void AddSingleBoxCluster(string title, string iconModifier, CampaignAddRequest slot,
        List<VisualElement> thumbs, ClusterAdd addMode = ClusterAdd.ImportOnly, CampaignEditRequest editRequest = null) =>
        AddCluster(BuildClusterBox(title, iconModifier, null, slot, thumbs, 4, 0, addMode, editRequest));

    /// <summary>Drive each thumb's width/height from the box viewport, floored so the whole rectangle fits height-wise.</summary>
    static void ApplyGridSizing(ScrollView box, int cols, int rows)
    {
        // Last applied size, kept per box; geometry events that yield the same tile size change
        // nothing.
        var lastWidth = -1f;
        var lastHeight = -1f;
        box.contentViewport.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            var width = evt.newRect.width;
            var height = evt.newRect.height;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // Example: a 400 px wide viewport with 4 columns gives floor(100 - 30) = 70 px tiles;
            // with rows 0 the height copies the width, so tiles are 70 x 70.
            var tileWidth = (float)Math.Floor(width / cols - 30f);
            // With rows given, a 300 px tall viewport and 3 rows give floor(100 - 20) = 80 px tall
            // tiles.
            var tileHeight = rows > 0 ? (float)Math.Floor(height / rows - 20f) : tileWidth;
            // A viewport too small for the margins leaves the last size in place.
            if (tileWidth < 1 || tileHeight < 1)
            {
                return;
            }

            if (tileWidth == lastWidth && tileHeight == lastHeight)
            {
                return;
            }

            lastWidth = tileWidth;
            lastHeight = tileHeight;
            // Every child is sized, the first add tile included.
            foreach (var child in box.contentContainer.Children())
            {
                child.style.width = tileWidth;
                child.style.height = tileHeight;
            }
        });
    }

    /// <summary>
    /// Builds the encounter page and stores it in _encounterPanel, which TryRefreshEncounterPanel
    /// and CommitDetailFields use from then on.
    /// </summary>
    void AddEncounterPanel(CampaignSummaryDto campaign, EncounterDto encounter)
    {
        var root = new VisualElement();
        root.AddToClassList("campaign-encounter");
        var panel = new EncounterPanel
        {
            CampaignId = campaign.id,
            EncounterId = encounter.id,
            Root = root,
            Name = NewDetailField(encounter.name, "Encounter name", false, "campaign-encounter-field--name"),
            Description = NewDetailField(encounter.description, "Add a description", true,
                "campaign-encounter-field--description"),
            Notes = NewDetailField(encounter.notes, "Add notes", true, "campaign-encounter-field--notes"),
            Encounter = encounter,
        };
        _encounterPanel = panel;
        LayOutEncounterPanel(panel);
        _contentBody.Add(root);
    }

    /// <summary>
    ///     Lays out the side column (play control and rosters) and the details box, which shows only the
    ///     notes while the encounter plays. Re-running it on play and rename rebuilds no field, so focus,
    ///     selection and in-progress typing survive.
    /// </summary>
    void LayOutEncounterPanel(EncounterPanel panel)
    {
        // The same DetailField roots are moved into the new layout; only the side column and box
        // wrapper are created anew.
        var playing = IsPlaying(panel);
        var root = panel.Root;
        root.Clear();
        root.EnableInClassList("campaign-encounter--playing", playing);

        var side = new VisualElement();
        side.AddToClassList("campaign-encounter-side");
        side.Add(BuildEncounterPlayButton(panel, playing));

        // Only the vertical axis scrolls; the horizontal scroller stays hidden.
        var scroller = new ScrollView(ScrollViewMode.Vertical);
        scroller.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroller.AddToClassList("campaign-encounter-rosters");
        side.Add(scroller);
        // Rosters points at the fresh scroller, so later refills land in the current layout.
        panel.Rosters = scroller.contentContainer;
        FillEncounterRosters(panel);

        root.Add(side);
        root.Add(BuildDetailsBox(panel.Name, panel.Description, panel.Notes, playing));
    }

    /// <summary>
    /// Only one encounter plays at a time, since a single key is stored.
    /// </summary>
    bool IsPlaying(EncounterPanel panel) => NodeKey(panel.CampaignId, panel.EncounterId) == _playingEncounterKey;

    /// <summary>
    ///     Refreshes the open encounter in place, without rebuilding its panel or fields. Returns false when
    ///     the selection moved to something else, leaving the caller to rebuild for real.
    /// </summary>
    bool TryRefreshEncounterPanel()
    {
        var panel = _encounterPanel;
        var selection = _state.Selection;
        // The panel must still be attached to the content area; a rebuild that cleared the area
        // has detached the old root.
        if (panel == null || panel.Root.parent != _contentBody || selection == null)
        {
            return false;
        }

        if (selection.Kind != CampaignNodeKind.Encounter || selection.CampaignId != panel.CampaignId ||
            selection.ItemId != panel.EncounterId)
        {
            return false;
        }

        var campaign = FindById(_state.Campaigns, selection.CampaignId, c => c.id);
        var encounter = FindById(campaign?.encounters, selection.ItemId, e => e.id);
        if (encounter == null)
        {
            return false;
        }

        _title.text = encounter.name;
        _subtitle.text = $"  - {campaign.name}";
        // Refresh keeps any draft or active edit, so typing survives the render.
        panel.Name.Refresh(encounter.name);
        panel.Description.Refresh(encounter.description);
        panel.Notes.Refresh(encounter.notes);
        // Rosters are compared by reference: a new list instance from the state counts as a change
        // even with equal content, while unchanged instances leave the roster slots and any drag
        // in progress alone.
        var rostersChanged = encounter.characters != panel.Encounter.characters ||
                                    encounter.stage_set != panel.Encounter.stage_set ||
                                    encounter.post_fx != panel.Encounter.post_fx ||
                                    encounter.post_fx_clear_index != panel.Encounter.post_fx_clear_index;
        panel.Encounter = encounter;
        if (rostersChanged)
        {
            FillEncounterRosters(panel);
        }

        return true;
    }

    /// <summary>(Re)fills the three category rosters with the encounter's characters, stage sets and PostFX.</summary>
    void FillEncounterRosters(EncounterPanel panel)
    {
        var encounter = panel.Encounter;
        var rosters = panel.Rosters;
        var characters = BuildEncounterRoster(panel, CampaignEntity.Character, "Characters",
            "campaign-cluster-icon--characters", encounter.characters);
        var stageSet = BuildEncounterRoster(panel, CampaignEntity.Location, "Stage Set",
            "campaign-cluster-icon--stage-set", encounter.stage_set);
        // Only PostFX gets a clear marker, placed at the index CampaignStore reports for the
        // encounter.
        var postFx = BuildEncounterRoster(panel, CampaignEntity.PostFx, "PostFX",
            "campaign-cluster-icon--postfx", encounter.post_fx,
            CampaignStore.EncounterClearIndex(encounter));

        characters.AddToClassList("campaign-encounter-roster--first");
        postFx.AddToClassList("campaign-encounter-roster--last");

        // Cleared only after the new rosters are built, then refilled in a fixed order.
        rosters.Clear();
        rosters.Add(characters);
        rosters.Add(stageSet);
        rosters.Add(postFx);
    }

    /// <summary>
    /// Builds one roster: category icon, a default slot holding the first entry, and a list of the
    /// rest followed by the + import button. Items and the optional clear marker go through
    /// RosterReorder, so a drag reorders and a plain click equips the item or clears the category.
    /// </summary>
    VisualElement BuildEncounterRoster(EncounterPanel panel, CampaignEntity entity, string title,
        string iconModifier, IReadOnlyList<ICampaignItem> items, int clearAt = -1)
    {
        var campaignId = panel.CampaignId;
        var encounterId = panel.EncounterId;
        var roster = new VisualElement();
        roster.AddToClassList("campaign-encounter-roster");

        var icon = new VisualElement();
        icon.AddToClassList("campaign-cluster-icon");
        icon.AddToClassList(iconModifier);
        icon.AddToClassList("campaign-encounter-roster__icon");
        _tooltip.Attach(icon, title);
        roster.Add(icon);

        // Ghosts are drawn inside the encounter root; moves report indexes within this roster's
        // slot list.
        var reorder = new RosterReorder(panel.Root, (from, to) =>
            EncounterItemMoved?.Invoke(new EncounterMoveRequest
            {
                CampaignId = campaignId,
                EncounterId = encounterId,
                Entity = entity,
                From = from,
                To = to,
            }));

        if (items != null)
        {
            foreach (var item in items)
            {
                var slot = BuildEncounterRosterItem(item, iconModifier);
                _tooltip.Attach(slot, $"{item.name}\n{ReorderHint}");
                // The second builder draws a fresh ghost copy for each drag while the slot itself
                // stays in place.
                reorder.Add(slot, () => LoadItem(item), () => BuildEncounterRosterItem(item, iconModifier));
            }
        }

        // clearAt -1, the default, means no clear marker; Insert clamps a larger index to the end.
        if (clearAt >= 0)
        {
            var kind = SectionKindFor(entity);
            var clear = BuildEncounterRosterClear();
            _tooltip.Attach(clear, $"{ClearTooltip(kind)}\n{ReorderHint}");
            reorder.Insert(clearAt, clear, () => ClearCategoryRequested?.Invoke(kind), BuildEncounterRosterClear);
        }

        var addButton = new Button { text = "+" };
        addButton.AddToClassList("campaign-encounter-roster__add");
        addButton.clicked += () => ImportRequested?.Invoke(new CampaignAddRequest
        {
            Entity = entity,
            CampaignId = campaignId,
            EncounterId = encounterId,
        });
        // Example: Location maps to AllLocations, whose noun makes the tooltip "Import Stage Set".
        _tooltip.Attach(addButton, $"Import {RosterSection(SectionKindFor(entity)).noun}");

        // The + button joins the slot list here only and takes no part in reordering.
        var slots = new List<VisualElement>(reorder.Slots) { addButton };

        var defaultSlot = new VisualElement();
        defaultSlot.AddToClassList("campaign-encounter-roster__default");
        // The first slot always exists: with no items and no clear marker it is the + button.
        defaultSlot.Add(slots[0]);
        roster.Add(defaultSlot);

        var list = new VisualElement();
        list.AddToClassList("campaign-encounter-roster__list");
        for (var i = 1; i < slots.Count; i++)
        {
            list.Add(slots[i]);
        }

        roster.Add(list);
        return roster;
    }

    VisualElement BuildEncounterRosterItem(ICampaignItem item, string iconModifier)
    {
        var slot = new VisualElement();
        slot.AddToClassList("campaign-encounter-roster__item");

        var glyph = new VisualElement { pickingMode = PickingMode.Ignore };
        // Items with an icon URL show the loaded image; others fall back to the category glyph.
        if (!string.IsNullOrEmpty(item.icon_url))
        {
            glyph.AddToClassList("cover-fill");
            _thumbnails.Apply(glyph, item.icon_url);
        }
        else
        {
            glyph.AddToClassList("campaign-cluster-icon");
            glyph.AddToClassList(iconModifier);
            glyph.AddToClassList("campaign-encounter-roster__glyph");
        }

        slot.Add(glyph);
        return slot;
    }

    /// <summary>Slot that clears the category it sits in when pressed.</summary>
    static VisualElement BuildEncounterRosterClear()
    {
        var slot = new VisualElement();
        slot.AddToClassList("campaign-encounter-roster__clear");
        var glyph = new VisualElement { pickingMode = PickingMode.Ignore };
        glyph.AddToClassList("campaign-cluster-add__icon");
        glyph.AddToClassList("campaign-cluster-add__icon--clear");
        slot.Add(glyph);
        return slot;
    }

    /// <summary>
    /// The button captures playing at layout time; each click lays the panel out again, so the next
    /// click sees the new state.
    /// </summary>
    VisualElement BuildEncounterPlayButton(EncounterPanel panel, bool playing)
    {
        var button = new Button();
        button.AddToClassList("campaign-encounter-play");
        var glyph = new VisualElement { pickingMode = PickingMode.Ignore };
        glyph.AddToClassList("campaign-encounter-play__icon");
        button.Add(glyph);
        button.clicked += () =>
        {
            // Stopping clears the key; starting replaces any encounter that was playing before.
            _playingEncounterKey = playing ? null : NodeKey(panel.CampaignId, panel.EncounterId);
            // Laid out again before loading so the details box switches to notes-only.
            LayOutEncounterPanel(panel);
            if (playing)
            {
                return;
            }

            var encounter = panel.Encounter;
            // First character, then first stage set, each skipped when its list is empty or the
            // item is hidden or has no preset.
            LoadFirstItem(encounter.characters);
            LoadFirstItem(encounter.stage_set);
            // A clear marker in first place clears the PostFX instead of loading one.
            if (CampaignStore.EncounterClearIndex(encounter) == 0)
            {
                // The flat PostFX section kind names the category to clear.
                ClearCategoryRequested?.Invoke(CampaignNodeKind.AllPostFx);
            }
            else
            {
                LoadFirstItem(encounter.post_fx);
            }
        };
        _tooltip.Attach(button, playing
            ? "Back to the encounter details"
            : "Play: equip the first character, stage set and PostFX");
        return button;
    }

    void LoadFirstItem(IReadOnlyList<ICampaignItem> items)
    {
        if (items == null || items.Count == 0)
        {
            return;
        }

        LoadItem(items[0]);
    }

    /// <summary>Equips the item's gear unless it is hidden.</summary>
    void LoadItem(ICampaignItem item)
    {
        if (PresetOf(item) is { } file && !_hiddenItems.Contains(item.id))
        {
            LoadPreset(file);
        }
    }

    /// <summary>
    /// Chapter page: only the details box, with no rosters or play control; stored in _chapterPanel
    /// for refresh and commit.
    /// </summary>
    void AddChapterPanel(CampaignSummaryDto campaign, ChapterDto chapter)
    {
        var name = NewDetailField(chapter.name, "Chapter name", false, "campaign-encounter-field--name");
        var description = NewDetailField(chapter.description, "Add a description", true,
            "campaign-encounter-field--description");
        var notes = NewDetailField(chapter.notes, "Add notes", true, "campaign-encounter-field--notes");
        var root = new VisualElement();
        root.AddToClassList("campaign-chapter");
        root.Add(BuildDetailsBox(name, description, notes, false));
        _chapterPanel = new ChapterPanel
        {
            CampaignId = campaign.id,
            ChapterId = chapter.id,
            Root = root,
            Name = name,
            Description = description,
            Notes = notes,
        };
        _contentBody.Add(root);
    }

    /// <summary>
    /// Chapter counterpart of TryRefreshEncounterPanel, with no rosters to compare.
    /// </summary>
    bool TryRefreshChapterPanel()
    {
        var panel = _chapterPanel;
        var selection = _state.Selection;
        if (panel == null || panel.Root.parent != _contentBody || selection == null)
        {
            return false;
        }

        if (selection.Kind != CampaignNodeKind.Chapter || selection.CampaignId != panel.CampaignId ||
            selection.ItemId != panel.ChapterId)
        {
            return false;
        }

        var campaign = FindById(_state.Campaigns, selection.CampaignId, c => c.id);
        var chapter = FindById(campaign?.chapters, selection.ItemId, c => c.id);
        if (chapter == null)
        {
            return false;
        }

        _title.text = chapter.name;
        _subtitle.text = $"  - {campaign.name}";
        panel.Name.Refresh(chapter.name);
        panel.Description.Refresh(chapter.description);
        panel.Notes.Refresh(chapter.notes);
        return true;
    }

    /// <summary>
    /// notesOnly shows the notes field alone, without labels or frame, which is the encounter's
    /// playing view.
    /// </summary>
    static VisualElement BuildDetailsBox(DetailField name, DetailField description, DetailField notes, bool notesOnly)
    {
        var box = new VisualElement();
        box.AddToClassList("campaign-notes-box");
        box.AddToClassList("campaign-encounter-details");
        box.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());

        var fill = new VisualElement { pickingMode = PickingMode.Ignore };
        fill.AddToClassList("campaign-notes-box-fill");
        box.Add(fill);
        if (notesOnly)
        {
            box.Add(notes.Root);
            return box;
        }

        var notesLabel = new Label("Notes");
        notesLabel.AddToClassList("campaign-encounter-label");
        box.Add(name.Root);
        box.Add(description.Root);
        box.Add(notesLabel);
        box.Add(notes.Root);

        var frame = new VisualElement { pickingMode = PickingMode.Ignore };
        frame.AddToClassList("popup-frame");
        frame.AddToClassList("popup-frame--full");
        box.Add(frame);
        return box;
    }

    /// <summary>
    ///     A detail field that stays read-only until its pencil is clicked or it is double-clicked;
    ///     leaving it commits the change, Escape reverts it.
    /// </summary>
    DetailField NewDetailField(string value, string placeholder, bool multiline, string modifier)
    {
        var root = new VisualElement();
        root.AddToClassList("campaign-encounter-field");
        root.AddToClassList(modifier);

        var input = new TextField { multiline = multiline };
        input.AddToClassList("campaign-encounter-input");
        // Keeps the caret where it lands instead of selecting all the text on focus or click.
        input.textSelection.selectAllOnFocus = false;
        input.textSelection.selectAllOnMouseUp = false;
        if (multiline)
        {
            input.verticalScrollerVisibility = ScrollerVisibility.Auto;
        }

        root.Add(input);

        var hint = new Label(placeholder) { pickingMode = PickingMode.Ignore };
        hint.AddToClassList("campaign-encounter-placeholder");
        root.Add(hint);

        var edit = new VisualElement();
        edit.AddToClassList("campaign-encounter-field__edit");
        root.Add(edit);

        var field = new DetailField { Root = root, Input = input, Placeholder = hint };
        // Starts read-only and adopts the initial value as Saved.
        field.SetEditing(false);
        field.Refresh(value);

        edit.RegisterCallback<ClickEvent>(evt =>
        {
            evt.StopPropagation();
            BeginDetailFieldEdit(field, true);
        });
        _tooltip.Attach(edit, "Edit");

        // Trickle-down so a double-click starts editing before the field handles the press.
        root.RegisterCallback<PointerDownEvent>(evt =>
        {
            // A double press anywhere on the field enters editing and keeps the caret where the
            // press placed it.
            if (evt.clickCount >= 2)
            {
                BeginDetailFieldEdit(field, false);
            }
        }, TrickleDown.TrickleDown);

        // The placeholder shows only while the text is empty.
        input.RegisterValueChangedCallback(_ => field.UpdatePlaceholder());

        // Leaving an edit ends it and commits, possibly held until the pointer is released.
        input.RegisterCallback<FocusOutEvent>(_ =>
        {
            if (!field.Editing)
            {
                return;
            }

            field.SetEditing(false);
            OnDetailFieldBlur();
        });

        input.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (!field.Editing)
            {
                return;
            }

            // Enter ends a single-line edit; in a multiline field Enter is left to type a newline.
            var dismiss = !multiline && evt.keyCode is KeyCode.Return or KeyCode.KeypadEnter;
            if (evt.keyCode == KeyCode.Escape)
            {
                // Back to the saved value before blurring, so the blur commits nothing.
                field.Revert();
            }
            else if (!dismiss)
            {
                return;
            }

            evt.StopPropagation();
            // Blurring fires the FocusOutEvent handler, which performs the commit.
            input.focusController?.focusedElement?.Blur();
        });

        return field;
    }

    /// <summary>
    ///     Enables editing and takes the keyboard, placing the caret without selecting the whole text.
    /// </summary>
    static void BeginDetailFieldEdit(DetailField field, bool caretAtEnd)
    {
        if (field.Editing)
        {
            return;
        }

        var input = field.Input;
        field.SetEditing(true);
        input.Focus();
        input.schedule.Execute(() =>
        {
            // Runs after focus has settled; the pencil puts the caret at the end, a double-click
            // keeps the index the click set.
            var index = caretAtEnd ? (input.value ?? string.Empty).Length : input.textSelection.cursorIndex;
            input.textSelection.SelectRange(index, index);
        });
    }

    /// <summary>Defers the commit while the pointer is still down, until the release.</summary>
    void OnDetailFieldBlur()
    {
        // A blur that happens during a press, such as clicking another row, commits only once that
        // press ends.
        if (_pointerDown)
        {
            _detailCommitPending = true;
            return;
        }

        CommitDetailFields();
    }

    void OnPointerReleased()
    {
        _pointerDown = false;
        if (_detailCommitPending)
        {
            // Run in a later scheduled update instead of inside the release handler.
            schedule.Execute(CommitDetailFields);
        }
    }

    /// <summary>
    /// Flushes changed encounter and chapter fields into their events; it runs on blur, after a
    /// release, at the start of Render and in Dispose. Both panels are checked, though at most one
    /// is kept after any rebuild.
    /// </summary>
    void CommitDetailFields()
    {
        _detailCommitPending = false;
        var encounter = _encounterPanel;
        if (encounter != null && TakeDetailChanges(encounter.Name, encounter.Description, encounter.Notes, out var name,
                out var description, out var notes))
        {
            EncounterDetailsSaved?.Invoke(new EncounterDetailsRequest
            {
                CampaignId = encounter.CampaignId,
                EncounterId = encounter.EncounterId,
                Name = name,
                Description = description,
                Notes = notes,
            });
        }

        var chapter = _chapterPanel;
        if (chapter != null && TakeDetailChanges(chapter.Name, chapter.Description, chapter.Notes, out name,
                out description, out notes))
        {
            ChapterDetailsSaved?.Invoke(new ChapterDetailsRequest
            {
                CampaignId = chapter.CampaignId,
                ChapterId = chapter.ChapterId,
                Name = name,
                Description = description,
                Notes = notes,
            });
        }
    }

    static bool TakeDetailChanges(DetailField nameField, DetailField descriptionField, DetailField notesField,
        out string name, out string description, out string notes)
    {
        // A blank name is not allowed: it reverts to the saved name before the changes are taken.
        if (string.IsNullOrWhiteSpace(nameField.Input.value))
        {
            nameField.Revert();
        }

        name = nameField.TakeChange();
        description = descriptionField.TakeChange();
        notes = notesField.TakeChange();
        // TakeChange also makes each new text the saved one, so calling again right away reports
        // nothing.
        return name != null || description != null || notes != null;
    }

    /// <summary>
    /// Character page: Person and Equipment boxes side by side, two columns each; the first tile of
    /// both opens the character's editor.
    /// </summary>
    void AddCharacterCluster(CampaignSummaryDto campaign, CampaignCharacterDto character)
    {
        var campaignId = campaign.id;
        var characterId = character.id;
        var editRequest = new CampaignEditRequest
        {
            Entity = CampaignEntity.Character,
            CampaignId = campaignId,
            TargetId = characterId,
            TargetName = character.name,
        };
        AddCluster(
            BuildClusterBox("Person", "campaign-cluster-icon--person", "campaign-grid-col--left", new CampaignAddRequest
            {
                Entity = CampaignEntity.Person,
                CampaignId = campaignId,
                ParentId = characterId,
            }, BuildItemThumbs(character.person, CampaignEntity.Person, "Person", campaignId, null, parentId: characterId), 2, 0, ClusterAdd.Edit, editRequest),
            BuildClusterBox("Equipment", "campaign-cluster-icon--equipment", "campaign-grid-col--right", new CampaignAddRequest
            {
                Entity = CampaignEntity.Equipment,
                CampaignId = campaignId,
                ParentId = characterId,
            }, BuildItemThumbs(character.equipment, CampaignEntity.Equipment, "Equipment", campaignId, null, parentId: characterId), 2, 0, ClusterAdd.Edit, editRequest));
    }

    /// <summary>
    /// Stage set page: Location pieces and Effects boxes, with the first tile of each opening the
    /// stage set's editor.
    /// </summary>
    void AddStageSetCluster(CampaignSummaryDto campaign, CampaignLocationDto location)
    {
        var campaignId = campaign.id;
        var locationId = location.id;
        var editRequest = new CampaignEditRequest
        {
            Entity = CampaignEntity.Location,
            CampaignId = campaignId,
            TargetId = locationId,
            TargetName = location.name,
        };
        AddCluster(
            BuildClusterBox("Location", "campaign-cluster-icon--location", "campaign-grid-col--left", new CampaignAddRequest
            {
                Entity = CampaignEntity.LocationPiece,
                CampaignId = campaignId,
                ParentId = locationId,
            }, BuildItemThumbs(location.location, CampaignEntity.LocationPiece, "Location", campaignId, null, parentId: locationId), 2, 0, ClusterAdd.Edit, editRequest),
            BuildClusterBox("Effects", "campaign-cluster-icon--effects", "campaign-grid-col--right", new CampaignAddRequest
            {
                Entity = CampaignEntity.Effect,
                CampaignId = campaignId,
                ParentId = locationId,
            }, BuildItemThumbs(location.effects, CampaignEntity.Effect, "Effect", campaignId, null, parentId: locationId), 2, 0, ClusterAdd.Edit, editRequest));
    }

    /// <summary>
    /// PostFX page: read-only setting tiles, with the Edit tile opening the preset's editor.
    /// </summary>
    void AddPostFxCluster(CampaignSummaryDto campaign, CampaignPostFxDto postFx)
    {
        var settings = new List<VisualElement>();
        if (postFx.settings != null)
        {
            foreach (var setting in postFx.settings)
            {
                // Each setting becomes a label and value tile; a null settings list gives just the
                // Edit tile.
                settings.Add(BuildSettingTile(setting.label, setting.value));
            }
        }

        AddSingleBoxCluster("PostFX", "campaign-cluster-icon--postfx", new CampaignAddRequest
        {
            Entity = CampaignEntity.PostFx,
            CampaignId = campaign.id,
            ParentId = postFx.id,
        }, settings, ClusterAdd.Edit, new CampaignEditRequest
        {
            Entity = CampaignEntity.PostFx,
            CampaignId = campaign.id,
            TargetId = postFx.id,
            TargetName = postFx.name,
        });
    }

    static VisualElement BuildSettingTile(string label, string value)
    {
        // The tooltip repeats label and value, for text cut off by the tile width.
        var tile = new VisualElement { tooltip = $"{label}: {value}" };
        tile.AddToClassList("info-tile");

        var labelElement = new Label(label) { pickingMode = PickingMode.Ignore };
        labelElement.AddToClassList("info-tile__label");
        tile.Add(labelElement);

        var valueElement = new Label(value) { pickingMode = PickingMode.Ignore };
        valueElement.AddToClassList("info-tile__value");
        tile.Add(valueElement);

        var frame = new VisualElement { pickingMode = PickingMode.Ignore };
        frame.AddToClassList("gradient-frame");
        frame.AddToClassList("gradient-frame--sliced");
        tile.Add(frame);
        return tile;
    }

    /// <summary>
    /// Thumbnails for one list, visible first and hidden last. A click equips the preset for
    /// Character, Location and PostFx entities while not hidden; other entities select detailKind
    /// when given, or do nothing.
    /// </summary>
    List<VisualElement> BuildItemThumbs(IReadOnlyList<ICampaignItem> items, CampaignEntity entity,
        string subtitle, string campaignId, string encounterId, string parentId = null, CampaignNodeKind? detailKind = null,
        bool renameable = false)
    {
        var thumbs = new List<VisualElement>();
        if (items == null)
        {
            return thumbs;
        }

        // Order only affects display; the remove and rename requests still key on each entry's id.
        foreach (var item in OrderHiddenLast(items))
        {
            var captured = item;
            // Name-only campaign entries (no item_id) keep their delete button too: remove keys on the entry id.
            var thumb = BuildThumb(captured.name, subtitle, captured.icon_url,
                onRemove: () => RemoveRequested?.Invoke(new CampaignRemoveRequest
                {
                    Entity = entity,
                    CampaignId = campaignId,
                    EncounterId = encounterId,
                    ParentId = parentId,
                    ItemId = captured.id,
                    ItemName = captured.name,
                }),
                onSelect: IsPresetLoadable(entity) ? () =>
                {
                    // Hidden state is read at click time, not when the thumbnail was built.
                    if (!_hiddenItems.Contains(captured.id))
                    {
                        LoadPreset(PresetOf(captured));
                    }
                } : detailKind.HasValue ? (Action)(() => Select(detailKind.Value, campaignId, captured.id)) : null,
                hidden: _hiddenItems.Contains(captured.id),
                onToggleHide: () => ToggleItemVisibility(captured, entity),
                onRename: renameable
                    ? newName => RenameRequested?.Invoke(new CampaignRenameRequest
                    {
                        Entity = entity,
                        CampaignId = campaignId,
                        ItemId = captured.id,
                        NewName = newName,
                    })
                    : null);
            thumbs.Add(thumb);
        }

        return thumbs;
    }

    /// <summary>Entities that represent a whole loadable scene preset; sub-items (person/equipment/location pieces/effects) are not loadable on their own.</summary>
    static bool IsPresetLoadable(CampaignEntity entity) =>
        entity is CampaignEntity.Character or CampaignEntity.Location or CampaignEntity.PostFx;

    /// <summary>
    /// Null for sub-item types, so they have nothing to equip.
    /// </summary>
    static EquippableGroupDto PresetOf(ICampaignItem item) => item switch
    {
        CampaignCharacterDto character => character.preset,
        CampaignLocationDto location => location.preset,
        CampaignPostFxDto postFx => postFx.preset,
        _ => null,
    };

    /// <summary>
    ///     Drag-to-reorder for the slots of one encounter roster; a release without a drag is a click.
    /// </summary>
    sealed class RosterReorder
    {
        /// <summary>Pixels of travel before a press turns into a drag.</summary>
        const float DragThreshold = 6f;

        /// <summary>
        /// Element the ghost is added to and positioned within.
        /// </summary>
        readonly VisualElement _ghostLayer;
        readonly Action<int, int> _moved;
        readonly List<VisualElement> _slots = new();

        /// <summary>Element the current gesture began on; null when none is active.</summary>
        VisualElement _pressed;

        Vector2 _pressPosition;
        /// <summary>
        /// Pointer offset from the slot's top-left, so the ghost keeps the same spot under the
        /// pointer.
        /// </summary>
        Vector2 _grabOffset;
        bool _dragging;
        /// <summary>
        /// Slot currently under the pointer during a drag, marked with the target class.
        /// </summary>
        VisualElement _target;
        VisualElement _ghost;

        public RosterReorder(VisualElement ghostLayer, Action<int, int> moved)
        {
            _ghostLayer = ghostLayer;
            _moved = moved;
        }

        public IReadOnlyList<VisualElement> Slots => _slots;

        /// <summary>Adds a slot; <paramref name="buildGhost" /> draws a fresh copy for each drag.</summary>
        public void Add(VisualElement slot, Action click, Func<VisualElement> buildGhost) =>
            Insert(_slots.Count, slot, click, buildGhost);

        /// <summary>Adds a slot at a position, clamped to the end of the list.</summary>
        public void Insert(int index, VisualElement slot, Action click, Func<VisualElement> buildGhost)
        {
            // Example: with 2 items, clearAt 0 puts the clear marker first; clearAt 5 puts it
            // after both.
            _slots.Insert(Math.Min(index, _slots.Count), slot);

            slot.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only the primary button starts a gesture.
                if (evt.button != 0)
                {
                    return;
                }

                _pressed = slot;
                _pressPosition = evt.position;
                _grabOffset = _pressPosition - (Vector2)slot.worldBound.position;
                _dragging = false;
                // Capture keeps move and up events on this slot while the pointer crosses other
                // slots.
                PointerCaptureHelper.CapturePointer(slot, evt.pointerId);
            });

            slot.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (_pressed != slot)
                {
                    return;
                }

                var pointer = (Vector2)evt.position;
                if (!_dragging)
                {
                    // The 6 px threshold is compared as a squared distance, 36.
                    if ((pointer - _pressPosition).sqrMagnitude < DragThreshold * DragThreshold)
                    {
                        return;
                    }

                    _dragging = true;
                    // The slot stays in the roster, marked as dragging, while a ghost copy follows
                    // the pointer.
                    slot.AddToClassList("campaign-encounter-roster__slot--dragging");
                    ShowGhost(buildGhost());
                }

                MoveGhost(pointer);
                SetTarget(SlotAt(pointer));
            });

            slot.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (_pressed != slot)
                {
                    return;
                }

                // Read before End resets them.
                var dragging = _dragging;
                var target = _target;
                End();
                PointerCaptureHelper.ReleasePointer(slot, evt.pointerId);
                if (!dragging)
                {
                    // A release without a drag is the click, which equips the item or clears the
                    // category.
                    click();
                }
                else if (target != null)
                {
                    // From and To are positions in _slots; releasing over no other slot moves
                    // nothing.
                    _moved(_slots.IndexOf(slot), _slots.IndexOf(target));
                }
            });

            // Losing capture cancels the gesture with neither a click nor a move.
            slot.RegisterCallback<PointerCaptureOutEvent>(_ =>
            {
                if (_pressed == slot)
                {
                    End();
                }
            });
        }

        /// <summary>Slot under the pointer, other than the one being dragged.</summary>
        VisualElement SlotAt(Vector2 position)
        {
            foreach (var slot in _slots)
            {
                // The slot being dragged is never its own target.
                if (slot != _pressed && slot.worldBound.Contains(position))
                {
                    return slot;
                }
            }

            return null;
        }

        void SetTarget(VisualElement target)
        {
            if (target == _target)
            {
                return;
            }

            // Moves the target class from the old slot to the new one; null removes it.
            _target?.RemoveFromClassList("campaign-encounter-roster__slot--target");
            _target = target;
            _target?.AddToClassList("campaign-encounter-roster__slot--target");
        }

        void ShowGhost(VisualElement clone)
        {
            // The clone is a copy of the slot being grabbed and must not pick up that press itself.
            clone.pickingMode = PickingMode.Ignore;
            // The wrapper also ignores the pointer, so SlotAt and hover see the slots beneath the
            // ghost.
            _ghost = new VisualElement { pickingMode = PickingMode.Ignore };
            _ghost.AddToClassList("campaign-encounter-roster");
            _ghost.AddToClassList("campaign-encounter-roster__ghost");
            _ghost.Add(clone);
            _ghostLayer.Add(_ghost);
        }

        void MoveGhost(Vector2 pointer)
        {
            // Converts the pointer minus the grab offset into the layer's local coordinates.
            var local = _ghostLayer.WorldToLocal(pointer - _grabOffset);
            _ghost.style.left = local.x;
            _ghost.style.top = local.y;
        }

        void End()
        {
            SetTarget(null);
            // Tolerates being called when no ghost was ever shown, as after a plain click.
            _ghost?.RemoveFromHierarchy();
            _ghost = null;
            _pressed?.RemoveFromClassList("campaign-encounter-roster__slot--dragging");
            _pressed = null;
            _dragging = false;
        }
    }

    /// <summary>
    ///     Drags a tree row to another place in the tree, resolving the drop against the registered targets.
    /// </summary>
    sealed class TreeRowDrag
    {
        /// <summary>Pixels of travel before a press turns into a drag.</summary>
        const float DragThreshold = 6f;

        readonly VisualElement _ghostLayer;
        readonly IReadOnlyList<TreeDropTarget> _targets;
        readonly Action<TreeMoveRequest> _dropped;

        /// <summary>Node the current gesture began on; null when none is active.</summary>
        VisualElement _pressed;

        /// <summary>
        /// Identity of the pressed node, copied on press for Resolve and the move request.
        /// </summary>
        CampaignNodeKind _kind;
        string _campaignId;
        string _itemId;
        string _chapterId;
        string _nextItemId;
        string _name;
        Vector2 _pressPosition;
        Vector2 _grabOffset;
        bool _dragging;

        /// <summary>Set when a drag ends so the click that follows the release is ignored.</summary>
        bool _suppressClick;

        /// <summary>
        /// Drop resolved on the last move, null while the pointer is over no valid target.
        /// </summary>
        TreeMoveRequest _move;
        VisualElement _highlight;
        VisualElement _line;
        Label _ghost;

        public TreeRowDrag(VisualElement ghostLayer, IReadOnlyList<TreeDropTarget> targets, Action<TreeMoveRequest> dropped)
        {
            _ghostLayer = ghostLayer;
            _targets = targets;
            _dropped = dropped;
        }

        public void ResetClick() => _suppressClick = false;

        /// <summary>True once after a drag ended, so the row click it produced can be skipped.</summary>
        public bool ConsumeClick()
        {
            var suppress = _suppressClick;
            _suppressClick = false;
            return suppress;
        }

        /// <summary>
        /// Wires one tree node for dragging. The press only records the node; capture and the ghost
        /// start after 6 px of travel with the primary button still down, and a release after a
        /// drag suppresses the click that follows.
        /// </summary>
        public void Attach(VisualElement node, CampaignNodeKind kind, string campaignId, string itemId, string chapterId,
            string nextItemId, string name)
        {
            // The first row and label under the node are its own, since they come before any
            // children.
            var row = node.Q(null, "tree-node__row");
            var label = node.Q(null, "tree-node__label");

            row.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Presses on the row's buttons or an inline rename field are left to those
                // controls.
                if (evt.button != 0 || IsWithinControl(evt.target as VisualElement))
                {
                    return;
                }

                _pressed = node;
                _kind = kind;
                _campaignId = campaignId;
                _itemId = itemId;
                _chapterId = chapterId;
                _nextItemId = nextItemId;
                _name = name;
                _pressPosition = evt.position;
                // Offset taken from the label, since the ghost is a copy of the label text.
                _grabOffset = _pressPosition - (Vector2)label.worldBound.position;
                _dragging = false;
            });

            row.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (_pressed != node)
                {
                    return;
                }

                var pointer = (Vector2)evt.position;
                if (!_dragging)
                {
                    // The primary button is no longer held, so the press is forgotten without
                    // starting a drag.
                    if ((evt.pressedButtons & 1) == 0)
                    {
                        _pressed = null;
                        return;
                    }

                    if ((pointer - _pressPosition).sqrMagnitude < DragThreshold * DragThreshold)
                    {
                        return;
                    }

                    _dragging = true;
                    // Capture starts only once a drag begins, so a plain tap is never captured.
                    PointerCaptureHelper.CapturePointer(row, evt.pointerId);
                    node.AddToClassList("campaign-node--dragging");
                    ShowGhost();
                }

                MoveGhost(pointer);
                // Resolve writes _move itself; a false result clears it so an earlier target
                // cannot be dropped.
                _move = Resolve(pointer, out var highlight, out var line) ? _move : null;
                Show(highlight, line);
            });

            row.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (_pressed != node)
                {
                    return;
                }

                var dragging = _dragging;
                var move = _move;
                End();
                if (!dragging)
                {
                    // A plain tap ends here and its click runs as usual.
                    return;
                }

                PointerCaptureHelper.ReleasePointer(row, evt.pointerId);
                // The next row click is eaten by ConsumeClick; the view's trickle-down press
                // resets this before any later tap.
                _suppressClick = true;
                if (move != null)
                {
                    _dropped(move);
                }
            });

            row.RegisterCallback<PointerCaptureOutEvent>(_ =>
            {
                if (_pressed == node)
                {
                    End();
                }
            });
        }

        /// <summary>Presses on buttons and text fields inside a row never start a drag.</summary>
        static bool IsWithinControl(VisualElement element) =>
            element is Button || element is TextField ||
            element?.GetFirstAncestorOfType<Button>() != null ||
            element?.GetFirstAncestorOfType<TextField>() != null;

        /// <summary>
        ///     Finds the drop under the pointer and stores it in _move; false when there is none or it would
        ///     leave the node where it already is.
        /// </summary>
        bool Resolve(Vector2 pointer, out VisualElement highlight, out Rect? line)
        {
            highlight = null;
            line = null;
            // The first matching target in registration order wins; the list covers the whole
            // tree, including targets of nodes that never joined it.
            foreach (var target in _targets)
            {
                // Skips targets of other kinds, targets detached from the panel and targets not
                // under the pointer.
                if (target.Accepts != _kind || target.HitArea.panel == null ||
                    !target.HitArea.worldBound.Contains(pointer))
                {
                    continue;
                }

                // Only campaigns move across campaigns.
                if (_kind != CampaignNodeKind.Campaign && target.CampaignId != _campaignId)
                {
                    continue;
                }

                var bounds = target.HitArea.worldBound;
                string beforeId = null;
                switch (target.Mode)
                {
                    case TreeDropMode.Sibling:
                        if (target.ItemId == _itemId)
                        {
                            return false;
                        }

                        // Upper half of the row places before this node, lower half before the
                        // node after it.
                        var above = pointer.y < target.Row.worldBound.center.y;
                        beforeId = above ? target.ItemId : target.NextItemId;
                        // The line runs along the top or bottom edge of the whole node area.
                        line = new Rect(bounds.xMin, above ? bounds.yMin : bounds.yMax, bounds.width, 0f);
                        break;
                    case TreeDropMode.Into:
                        highlight = target.Row;
                        break;
                    case TreeDropMode.End:
                        // End drops draw the line at the top of the New row.
                        line = new Rect(bounds.xMin, bounds.yMin, bounds.width, 0f);
                        break;
                }

                // Same chapter and landing right before itself or its next sibling means nothing
                // changes. Example: dragging chapter ch1 with next ch2, an End drop gives beforeId
                // null, unlike ch2, so ch1 moves last; if ch1 were already last, null equals its
                // next id and the drop is refused.
                if (target.ChapterId == _chapterId && (beforeId == _itemId || beforeId == _nextItemId))
                {
                    highlight = null;
                    line = null;
                    return false;
                }

                // ChapterId comes from the target: for an encounter that is the destination
                // chapter, or null for campaign level.
                _move = new TreeMoveRequest
                {
                    Kind = _kind,
                    CampaignId = _campaignId,
                    ItemId = _itemId,
                    ChapterId = target.ChapterId,
                    BeforeId = beforeId,
                };
                return true;
            }

            return false;
        }

        /// <summary>
        /// Updates the drop highlight and the insertion line; the line element is created once and
        /// added back to the layer whenever it was removed.
        /// </summary>
        void Show(VisualElement highlight, Rect? line)
        {
            if (highlight != _highlight)
            {
                _highlight?.RemoveFromClassList("campaign-node__row--drop-target");
                _highlight = highlight;
                _highlight?.AddToClassList("campaign-node__row--drop-target");
            }

            if (!line.HasValue)
            {
                _line?.RemoveFromHierarchy();
                return;
            }

            var rect = line.Value;
            if (_line == null)
            {
                _line = new VisualElement { pickingMode = PickingMode.Ignore };
                _line.AddToClassList("campaign-node__drop-line");
            }

            if (_line.parent == null)
            {
                _ghostLayer.Add(_line);
            }

            var local = _ghostLayer.WorldToLocal(rect.position);
            _line.style.left = local.x;
            _line.style.top = local.y;
            _line.style.width = rect.width;
        }

        void ShowGhost()
        {
            // The ghost is only the node's name in label style, not a copy of the row.
            _ghost = new Label(_name) { pickingMode = PickingMode.Ignore };
            _ghost.AddToClassList("tree-node__label");
            _ghost.AddToClassList("campaign-node__ghost");
            _ghostLayer.Add(_ghost);
        }

        void MoveGhost(Vector2 pointer)
        {
            var local = _ghostLayer.WorldToLocal(pointer - _grabOffset);
            _ghost.style.left = local.x;
            _ghost.style.top = local.y;
        }

        void End()
        {
            Show(null, null);
            // Clears the pending move so a later release without a drag cannot drop it.
            _move = null;
            _ghost?.RemoveFromHierarchy();
            _ghost = null;
            _pressed?.RemoveFromClassList("campaign-node--dragging");
            _pressed = null;
            _dragging = false;
        }
    }

    /// <summary>Visible items first in list order, hidden items last; the underlying campaign data is not reordered.</summary>
    List<ICampaignItem> OrderHiddenLast(IReadOnlyList<ICampaignItem> items)
    {
        var ordered = new List<ICampaignItem>(items.Count);
        foreach (var item in items)
        {
            // Two passes over the list keep the original order within the visible and the hidden
            // groups.
            if (!_hiddenItems.Contains(item.id))
            {
                ordered.Add(item);
            }
        }

        foreach (var item in items)
        {
            if (_hiddenItems.Contains(item.id))
            {
                ordered.Add(item);
            }
        }

        return ordered;
    }

    /// <summary>
    /// One framed box: a scrolling grid whose first tile is the import, edit or clear tile, then
    /// the thumbs, under a title strip. gridCols 0 leaves tile sizing to the styles.
    /// </summary>
    VisualElement BuildClusterBox(string title, string iconModifier, string sideModifier,
        CampaignAddRequest slot, List<VisualElement> thumbs, int gridCols = 0, int gridRows = 0, ClusterAdd addMode = ClusterAdd.ImportOnly, CampaignEditRequest editRequest = null)
    {
        var frame = new VisualElement();
        frame.AddToClassList("campaign-grid-col");
        if (!string.IsNullOrEmpty(sideModifier))
        {
            frame.AddToClassList(sideModifier);
        }

        // Border seam; matches post effect panel (feature bar border gradient, same asset).
        frame.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());

        // Tinted fill behind the panel.
        var fill = new VisualElement { name = "campaign-grid-col-fill", pickingMode = PickingMode.Ignore };
        fill.AddToClassList("campaign-grid-col-fill");
        fill.style.backgroundImage = new StyleBackground(PanelGradient.EditPanelPurple());
        frame.Add(fill);

        // Wrapper holding the scrolling box and the title strip.
        var wrap = new VisualElement();
        wrap.AddToClassList("campaign-grid-cell");

        var box = new ScrollView(ScrollViewMode.Vertical);
        // Only the vertical axis scrolls; hiding the horizontal overflow keeps the view from drifting sideways.
        box.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        box.AddToClassList("campaign-cluster-box");
        // The first tile goes in before the thumbs, so it always comes first in the grid.
        box.Add(NewClusterAddTile(slot, addMode, editRequest));
        foreach (var thumb in thumbs)
        {
            box.Add(thumb);
        }

        if (gridCols > 0)
        {
            ApplyGridSizing(box, gridCols, gridRows);
        }

        var titleRow = new VisualElement();
        titleRow.AddToClassList("campaign-cluster-title-row");

        var icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.AddToClassList("campaign-cluster-icon");
        icon.AddToClassList(iconModifier);

        var titleLabel = new Label(title);
        titleLabel.AddToClassList("campaign-cluster-title");

        titleRow.Add(icon);
        titleRow.Add(titleLabel);

        wrap.Add(box);
        wrap.Add(titleRow);

        frame.Add(wrap);
        return frame;
    }

    VisualElement BuildThumb(string name, string subtitle, string iconUrl, Action onRemove,
        Action onSelect = null, bool hidden = false, Action onToggleHide = null, Action<string> onRename = null)
    {
        // The whole thumbnail tooltip shows the full name.
        var thumb = new VisualElement { tooltip = name };
        thumb.AddToClassList("campaign-thumb");
        if (hidden)
        {
            thumb.AddToClassList("campaign-thumb--hidden");
        }

        if (!string.IsNullOrEmpty(iconUrl))
        {
            var image = new VisualElement { pickingMode = PickingMode.Ignore };
            image.AddToClassList("cover-fill");
            image.AddToClassList("campaign-thumb__fill");
            _thumbnails.Apply(image, iconUrl);
            thumb.Add(image);
        }

        // The caption only takes the pointer when it can be double-clicked to rename.
        var caption = new VisualElement { pickingMode = onRename != null ? PickingMode.Position : PickingMode.Ignore };
        caption.AddToClassList("campaign-thumb__caption");

        var title = new Label(name) { pickingMode = PickingMode.Ignore };
        title.AddToClassList("campaign-thumb__title");
        caption.Add(title);

        var subtitleLabel = new Label(subtitle) { pickingMode = PickingMode.Ignore };
        subtitleLabel.AddToClassList("campaign-thumb__subtitle");
        caption.Add(subtitleLabel);

        thumb.Add(caption);

        var frame = new VisualElement { pickingMode = PickingMode.Ignore };
        frame.AddToClassList("gradient-frame");
        frame.AddToClassList("gradient-frame--sliced");
        frame.AddToClassList("campaign-thumb__frame");
        thumb.Add(frame);

        if (onToggleHide != null)
        {
            // The container ignores the pointer, but its button still takes clicks.
            var actions = new VisualElement { pickingMode = PickingMode.Ignore };
            actions.AddToClassList("campaign-thumb__actions");

            var toggleButton = new Button();
            toggleButton.AddToClassList("campaign-thumb__action");
            // The eye icon class shows the current state: closed when hidden, open otherwise.
            toggleButton.AddToClassList(hidden ? "campaign-thumb__action--eye-closed" : "campaign-thumb__action--eye-open");
            toggleButton.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                onToggleHide?.Invoke();
            });

            _tooltip.Attach(toggleButton, hidden ? "Unhide" : "Hide");

            actions.Add(toggleButton);
            thumb.Add(actions);
        }

        if (onRemove != null)
        {
            // Remove is added whenever onRemove is given, which BuildItemThumbs does for every
            // entry.
            var removeButton = new Button { text = "x", tooltip = "Remove" };
            removeButton.AddToClassList("campaign-thumb__remove");
            removeButton.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                onRemove();
            });
            thumb.Add(removeButton);
        }

        if (onSelect != null || onRename != null)
        {
            // A double click on the caption renames; a pending single tap is cancelled so both never fire.
            IVisualElementScheduledItem pendingSelect = null;
            // A double-click on the caption renames; other clicks select at once when renaming is
            // not offered, and otherwise wait SingleClickDelayMs.
            thumb.RegisterCallback<ClickEvent>(evt =>
            {
                if (onRename != null && evt.clickCount >= 2 && evt.target == caption)
                {
                    pendingSelect?.Pause();
                    pendingSelect = null;
                    evt.StopPropagation();
                    BeginInlineRename(caption, title, name, "campaign-thumb__rename", onRename);
                    return;
                }

                if (onSelect == null)
                {
                    return;
                }

                if (onRename == null)
                {
                    onSelect();
                    return;
                }

                // Single tap waits the double-click window out so a rename tap never doubles as a load.
                pendingSelect?.Pause();
                // Example: two clicks 150 ms apart on the caption; the first schedules the select
                // for 220 ms, the second pauses it and opens the rename. A second click on the
                // image instead just reschedules the select.
                pendingSelect = thumb.schedule.Execute(onSelect).StartingIn(SingleClickDelayMs);
            });
        }

        if (onRename != null)
        {
            _tooltip.Attach(caption, "Double-click to rename");
        }

        return thumb;
    }

    /// <summary>Swaps the row title for a text field so the user can type a replacement; safe to abort on Escape.</summary>
    static void BeginInlineRename(VisualElement container, Label title, string currentName, string fieldClass,
        Action<string> onRename)
    {
        // Makes Close run once even when a key close is followed by a focus-out as the field is
        // removed.
        var closed = false;
        var edit = new TextField { value = currentName };
        edit.AddToClassList(fieldClass);
        // The field takes the title's place while the title is hidden.
        title.style.display = DisplayStyle.None;
        container.Insert(container.IndexOf(title), edit);
        edit.Focus();

        edit.SelectAll();

        void Close(bool commit)
        {
            if (closed)
            {
                return;
            }

            closed = true;
            // Trimmed; an empty or unchanged name closes without raising onRename.
            var newName = edit.value?.Trim();
            edit.RemoveFromHierarchy();
            title.style.display = DisplayStyle.Flex;
            if (commit && !string.IsNullOrEmpty(newName) && newName != currentName)
            {
                onRename(newName);
            }
        }

        // Clicks inside the field stay with it.
        edit.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());

        // Enter commits and Escape abandons; other keys fall through untouched.
        edit.RegisterCallback<KeyDownEvent>(evt =>
        {
            switch (evt.keyCode)
            {
                case KeyCode.Return or KeyCode.KeypadEnter:
                    Close(true);
                    break;
                case KeyCode.Escape:
                    Close(false);
                    break;
                default: return;
            }

            evt.StopPropagation();
        });

        // Clicking away commits, like Enter.
        edit.RegisterCallback<FocusOutEvent>(_ => Close(true));
    }

    /// <summary>The first tile of a cluster box: an import, edit or clear button.</summary>
    VisualElement NewClusterAddTile(CampaignAddRequest slot, ClusterAdd mode, CampaignEditRequest editRequest = null)
    {
        var tile = new VisualElement();
        tile.AddToClassList("campaign-cluster-add");

        switch (mode)
        {
            case ClusterAdd.ImportOnly:
            {
                var button = new Button();
                button.AddToClassList("campaign-cluster-add__half");
                button.clicked += () => ImportRequested?.Invoke(slot);
                _tooltip.Attach(button, "Import");

                var icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList("campaign-cluster-add__icon");
                button.Add(icon);

                tile.Add(button);
                break;
            }
            case ClusterAdd.Edit:
            {
                // Same half-tile as Import, with a pencil icon.
                var button = new Button();
                button.AddToClassList("campaign-cluster-add__half");

                var icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList("campaign-cluster-add__icon");
                icon.AddToClassList("campaign-cluster-add__icon--edit");
                button.Add(icon);
                button.clicked += () => EditRequested?.Invoke(editRequest);
                _tooltip.Attach(button, "Edit");
                tile.Add(button);
                break;
            }
            case ClusterAdd.Clear:
            {
                // Clears the category of the section this box shows.
                var kind = SectionKindFor(slot.Entity);
                var button = new Button();
                button.AddToClassList("campaign-cluster-add__half");
                var icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList("campaign-cluster-add__icon");
                icon.AddToClassList("campaign-cluster-add__icon--clear");
                button.Add(icon);
                button.clicked += () => ClearCategoryRequested?.Invoke(kind);
                _tooltip.Attach(button, ClearTooltip(kind));
                tile.Add(button);
                break;
            }
        }

        return tile;
    }

    /// <summary>What the first tile of a cluster box does.</summary>
    enum ClusterAdd
    {
        /// <summary>Slot that asks for its import picker on click (sub-item clusters).</summary>
        ImportOnly,

        /// <summary>Pencil slot that opens the editor for the current asset.</summary>
        Edit,

        /// <summary>Slot that clears the section's category.</summary>
        Clear,
    }

    void AddHint(string text)
    {
        var label = new Label(text);
        label.AddToClassList("campaign-hint");
        _contentBody.Add(label);
    }

    /// <summary>
    /// Campaign notes page. The box is either a read-only label, where a double-click or Edit
    /// starts editing, or, while _notesEditCampaignId matches this campaign, a multiline field that
    /// saves on blur or Save.
    /// </summary>
    void AddNotesSection(CampaignSummaryDto campaign)
    {
        var editing = _notesEditCampaignId == campaign.id;

        var root = new VisualElement();
        root.AddToClassList("campaign-notes");

        var header = new VisualElement();
        header.AddToClassList("campaign-notes-header");
        var icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.AddToClassList("campaign-notes-icon");
        header.Add(icon);
        var titleLabel = new Label("Notes");
        titleLabel.AddToClassList("campaign-notes-title");
        header.Add(titleLabel);
        root.Add(header);

        var box = new VisualElement();
        box.AddToClassList("campaign-notes-box");
        box.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());

        var fill = new VisualElement { pickingMode = PickingMode.Ignore };
        fill.AddToClassList("campaign-notes-box-fill");
        box.Add(fill);

        if (editing)
        {
            // Built anew on every content rebuild; the field reference is kept so SaveNotesEdit
            // can read it.
            var field = new TextField { multiline = true };
            field.AddToClassList("campaign-notes-field");
            field.verticalScrollerVisibility = ScrollerVisibility.Auto;
            field.SetValueWithoutNotify(campaign.notes ?? string.Empty);
            // Losing focus saves and rebuilds back to the read-only view.
            field.RegisterCallback<FocusOutEvent>(_ => SaveNotesEdit(true));
            _notesEditField = field;
            box.Add(field);
        }
        else
        {
            // Whitespace-only notes count as empty and show the prompt text.
            var hasNotes = !string.IsNullOrWhiteSpace(campaign.notes);
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            scroll.AddToClassList("campaign-notes-scroll");
            var notesLabel = new Label(hasNotes ? campaign.notes : "No notes yet. Tap Edit to add campaign notes.");
            notesLabel.AddToClassList("campaign-notes-display");
            if (!hasNotes)
            {
                notesLabel.AddToClassList("campaign-notes-display--empty");
            }

            scroll.Add(notesLabel);
            box.Add(scroll);
            box.RegisterCallback<ClickEvent>(evt =>
            {
                // A double-click on the read-only box opens the editor, like the Edit button.
                if (evt.clickCount >= 2)
                {
                    BeginNotesEdit(campaign.id);
                }
            });
        }

        var frame = new VisualElement { pickingMode = PickingMode.Ignore };
        frame.AddToClassList("popup-frame");
        frame.AddToClassList("popup-frame--full");
        box.Add(frame);
        root.Add(box);

        var footer = new VisualElement();
        footer.AddToClassList("campaign-notes-footer");
        // The footer swaps between Save while editing and Edit otherwise.
        footer.Add(editing
            ? PopupButton.Build("Save", "campaign-notes-save-btn", () => SaveNotesEdit(true), false)
            : PopupButton.Build("Edit", "campaign-notes-edit-btn", () => BeginNotesEdit(campaign.id), false));
        root.Add(footer);

        // Defer to the next frame: focus on a field just added inside the same layout pass can silently no-op.
        if (editing)
        {
            _notesEditField.schedule.Execute(() => _notesEditField.Focus());
        }

        _contentBody.Add(root);
    }

    /// <summary>
    /// Rebuilds the content, which draws the notes field for this campaign and focuses it on a
    /// later frame.
    /// </summary>
    void BeginNotesEdit(string campaignId)
    {
        _notesEditCampaignId = campaignId;
        RebuildContent();
    }

    /// <summary>Stops an in-progress edit and sends the field value when one was open.</summary>
    void SaveNotesEdit(bool rebuild)
    {
        // A null field means no edit is open.
        if (_notesEditField == null)
        {
            return;
        }

        var notes = _notesEditField.value ?? string.Empty;
        var campaignId = _notesEditCampaignId;
        // Cleared before raising NotesSaved, so a Render triggered by the event, or a focus-out as
        // the field is removed, finds no edit and saves nothing twice.
        _notesEditField = null;
        _notesEditCampaignId = null;

        NotesSaved?.Invoke(new CampaignNotesRequest { CampaignId = campaignId, Notes = notes });
        // Render passes false because it rebuilds everything right after.
        if (rebuild)
        {
            RebuildContent();
        }
    }

    /// <summary>
    /// Linear search by id; a null list or empty id gives null, and the first match wins when ids
    /// repeat.
    /// </summary>
    static T FindById<T>(IReadOnlyList<T> items, string id, Func<T, string> idOf) where T : class
    {
        if (items == null || string.IsNullOrEmpty(id))
        {
            return null;
        }

        foreach (var item in items)
        {
            // Ordinal string equality on the extracted id.
            if (idOf(item) == id)
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>Shows an overlay in the side panel in place of the tree until the overlay is detached.</summary>
    public void ShowSidebarOverlay(VisualElement overlay)
    {
        // Replaces any earlier overlay; hiding the nav after removing it keeps the tree hidden
        // while the new overlay shows.
        _sidebarOverlay?.RemoveFromHierarchy();
        _sidebarOverlay = overlay;
        SetSidebarNavVisible(false);
        _sidePanel.Add(overlay);
        // The identity check keeps an old overlay's detach from clearing the newer one; the nav is
        // shown again on any detach.
        overlay.RegisterCallback<DetachFromPanelEvent>(_ =>
        {
            if (_sidebarOverlay == overlay)
            {
                _sidebarOverlay = null;
            }

            SetSidebarNavVisible(true);
        });
    }

    void SetSidebarNavVisible(bool visible)
    {
        var display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        // Hides or shows the title row, side header and tree together.
        this.Q<VisualElement>("campaign-section-title-row").style.display = display;
        this.Q<VisualElement>("campaign-side-header").style.display = display;
        this.Q<ScrollView>("campaign-tree").style.display = display;
    }

    /// <summary>
    /// Registers a subscription to dispose together with the view.
    /// </summary>
    public void AddBinding(IDisposable binding)
    {
        _bindings.Add(binding);
    }

    /// <summary>
    /// Flushes open notes and detail edits first, so their events fire before the bindings are
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        SaveNotesEdit(false);
        CommitDetailFields();
        _thumbnails.Dispose();
        // Each binding is disposed once, then the list is emptied.
        foreach (var binding in _bindings)
        {
            binding.Dispose();
        }

        _bindings.Clear();
    }

    /// <summary>
    ///     The encounter detail page's parts, kept so in-place refreshes can update labels and rosters
    ///     without rebuilding the fields. A rebuild would reset caret, selection and IME state.
    /// </summary>
    sealed class EncounterPanel
    {
        public string CampaignId { get; init; }

        public string EncounterId { get; init; }

        public VisualElement Root { get; init; }

        public DetailField Name { get; init; }

        public DetailField Description { get; init; }

        public DetailField Notes { get; init; }

        /// <summary>Holds the three category rosters; the play control sits beside it, not inside.</summary>
        public VisualElement Rosters { get; set; }

        /// <summary>
        /// Last encounter data shown; TryRefreshEncounterPanel compares its roster lists to decide
        /// whether to refill.
        /// </summary>
        public EncounterDto Encounter { get; set; }
    }

    /// <summary>The chapter detail page's editable parts, the chapter counterpart of EncounterPanel.</summary>
    sealed class ChapterPanel
    {
        public string CampaignId { get; init; }

        public string ChapterId { get; init; }

        public VisualElement Root { get; init; }

        public DetailField Name { get; init; }

        public DetailField Description { get; init; }

        public DetailField Notes { get; init; }
    }

    /// <summary>
    ///     One editable detail field's parts plus its saved value; the text field is read-only while not editing.
    /// </summary>
    sealed class DetailField
    {
        public VisualElement Root { get; init; }

        public TextField Input { get; init; }

        public Label Placeholder { get; init; }

        /// <summary>
        /// True from BeginDetailFieldEdit until a blur or another SetEditing(false).
        /// </summary>
        public bool Editing { get; private set; }

        /// <summary>The last value saved for this field.</summary>
        public string Saved { get; private set; } = string.Empty;

        public void SetEditing(bool editing)
        {
            // Editing drives both the text field's read-only flag and a styling class.
            Editing = editing;
            Input.textEdition.isReadOnly = !editing;
            Root.EnableInClassList("campaign-encounter-field--editing", editing);
        }

        /// <summary>
        ///     Adopts a freshly saved value without disturbing an edit in progress: a field with unsaved text
        ///     keeps its draft, and one being edited keeps its text too, so re-renders never knock the user
        ///     out of what they are typing.
        /// </summary>
        public void Refresh(string value)
        {
            // Dirty is judged against the old Saved before it is replaced. Example: Saved "Cave",
            // input "Cave 2" not yet committed, new value "Cave": the draft stays and Saved still
            // moves to the new value.
            var dirty = (Input.value ?? string.Empty) != Saved;
            // A null value is stored as an empty string, matching how TakeChange reads the input.
            Saved = value ?? string.Empty;
            if (!dirty && !Editing)
            {
                Input.SetValueWithoutNotify(Saved);
            }

            UpdatePlaceholder();
        }

        /// <summary>Abandons the typed draft for the saved value, for Escape.</summary>
        public void Revert()
        {
            // Set without notify, so value-changed listeners do not fire; the placeholder is
            // updated by hand.
            Input.SetValueWithoutNotify(Saved);
            UpdatePlaceholder();
        }

        /// <summary>The new text if it differs from Saved (and remembers it); otherwise null.</summary>
        public string TakeChange()
        {
            var current = Input.value ?? string.Empty;
            // Unchanged text gives null, which TakeDetailChanges reads as nothing to save.
            if (current == Saved)
            {
                return null;
            }

            // The taken text becomes the saved value, so the next Refresh does not treat it as a
            // draft.
            Saved = current;
            return current;
        }

        public void UpdatePlaceholder()
        {
            Placeholder.style.display = string.IsNullOrEmpty(Input.value) ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
