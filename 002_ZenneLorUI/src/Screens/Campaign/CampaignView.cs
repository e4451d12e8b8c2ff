/*
 * Renders the campaign screen as a tree of campaigns, their encounters, chapters and a Libraries
 * branch on the side, plus a content panel for whichever node `_state.Selection` names. The view
 * never changes campaign data or the selection itself: each click, rename, drag, hide or edit
 * leaves as an event carrying a request, and the new state comes back through Render. Render first
 * flushes pending notes and detail edits, then rebuilds the tree and the content. Local UI state
 * kept in fields survives every Render: expanded branches, hidden items, the details-versus-play
 * mode and the open notes editor. Dragging in the tree is handled by the nested TreeRowDrag, which
 * reads the drop targets that RebuildTree records. Dragging in an encounter's rosters is handled
 * by RosterReorder.
 */
using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.Core.Campaign;
using VelvoVo.ZenneLor.Contracts.Campaign;
using VelvoVo.ZenneLor.Contracts.Media;
using VelvoVo.ZenneLor.Contracts.Outfits;
using UnityEngine.UIElements;
using UnityEngine;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.UI.Screens.Campaign
{
    /// <summary>
    /// Campaign self-contained view:
    ///
    ///   [Campaign Mode | Add new campaign]       [search] [x]  | Campaign - [Name] notes
    ///   Tree: campaign[name | del] > Characters, Stage Set, Encounters ...   | [content]
    /// </summary>
    public sealed class CampaignView : VisualElement, IDisposable
    {
        /// <summary>
        /// Each user action leaves the view only through these events. Raising NodeSelected does
        /// not move the highlight: IsSelected reads `_state.Selection`, so the tree and content
        /// follow a new selection only once a subscriber calls Render with it. Without subscribers,
        /// clicks do nothing except toggle expansion or hiding.
        /// </summary>
        public event Action<string>               CampaignActivated;
        public event Action                       CampaignListRequested;
        public event Action<string>               CampaignDeleteRequested;
        public event Action<string, string>       CampaignRenameRequested;
        public event Action<CampaignCopyRequest>  CopyRequested;
        public event Action<CampaignSelection>    NodeSelected;
        public event Action<string>               SearchChanged;
        public event Action<CampaignAddRequest>   AddRequested;
        public event Action<CampaignEditRequest>  EditRequested;
        public event Action<CampaignAddRequest>   ImportRequested;
        public event Action<CampaignRemoveRequest> RemoveRequested;
        public event Action<CampaignRenameRequest> RenameRequested;
        public event Action<CampaignNotesRequest>  NotesSaved;
        public event Action<EncounterDetailsRequest>   EncounterDetailsSaved;
        public event Action<EncounterMoveRequest>      EncounterItemMoved;
        public event Action<ChapterDetailsRequest>     ChapterDetailsSaved;
        public event Action<TreeMoveRequest>           TreeItemMoved;
        public event Action                       ScreenshotRequested;
        public event Action                       BackRequested;
        public event Action                       NewSceneRequested;
        public event Action<EquippableGroupDto>   PresetLoadRequested;
        public event Action<CampaignNodeKind>     ClearCategoryRequested;
        /// <summary>
        /// Raised by ToggleItemVisibility only for scene sub-items that carry a non-empty item_id.
        /// The bool is true when the item has just become hidden and false when it is shown again.
        /// </summary>
        public event Action<string, bool>         ItemVisibilityToggled; // (studio item_id, hidden)
        public event Action                       FilterRequested;
        public event Action                       AddCampaignRequested;

        /// <summary>
        /// Used by BuildThumb on renameable thumbs. A single click is held back this long before it
        /// selects, so that a second click arriving within 220 ms can cancel it and start an inline
        /// rename instead.
        /// </summary>
        private const long SingleClickDelayMs = 220L;

        /// <summary>
        /// Keys of the expanded branches. A campaign uses its raw id; the other branches use the
        /// NodeKey forms, such as "c1/libs". Being in the set means expanded. ToggleExpanded flips
        /// membership, and ExpandToSelection and OnTreeDrop only add keys. The set survives every
        /// Render.
        /// </summary>
        private readonly HashSet<string> _expanded   = new();
        /// <summary>
        /// Local ids of the items the user has hidden in the content grids. OrderHiddenLast sorts
        /// them to the end of a grid, and SelectAndLoad, LoadItem and the thumb click all skip
        /// loading their preset. UnhideItemsInPreset removes entries when a loaded preset uses
        /// them.
        /// </summary>
        private readonly HashSet<string> _hiddenItems = new();
        /// <summary>
        /// Filled only for hidden scene sub-items, as local item id to studio item_id.
        /// UnhideItemsInPreset uses it to match a preset's saved_auras against hidden items.
        /// ToggleItemVisibility keeps it in step with `_hiddenItems`.
        /// </summary>
        private readonly Dictionary<string, string> _hiddenSubItemItemId = new(); // item id -> studio item_id
        /// <summary>
        /// Rebuilt on every RebuildTree. The same list instance is handed to `_treeDrag` in the
        /// constructor, so clearing and refilling it here is what TreeRowDrag.Resolve sees. The
        /// list must therefore never be replaced, only cleared.
        /// </summary>
        private readonly List<TreeDropTarget> _treeDropTargets = new();
        /// <summary>
        /// Replaced with a new set on each Render and SetActiveItems, never edited in place.
        /// </summary>
        private HashSet<string> _activeItemIds = new();
        /// <summary>
        /// Tree rows of the items under the currently selected encounter, recorded by
        /// AddEncounterChildren. SetActiveItems uses them to re-highlight rows without a rebuild.
        /// The list is cleared at the start of RebuildTree, so it never points at detached rows.
        /// </summary>
        private readonly List<(string Id, VisualElement Row)> _encounterItemRows = new();
        private CampaignViewState _state = new();
        /// <summary>
        /// The "Kind/CampaignId/ItemId" token of the last selection ExpandToSelection acted on.
        /// </summary>
        private string _expandedForSelection;
        /// <summary>
        /// `_notesEditCampaignId` and `_notesEditField` are set together by AddNotesSection while
        /// notes are in edit mode, and cleared together by SaveNotesEdit. A non-null field
        /// therefore means unsaved campaign notes may be on screen.
        /// </summary>
        private string _notesEditCampaignId;
        private TextField _notesEditField;
        /// <summary>
        /// The detail panel currently shown in the content body; at most one of the two is
        /// non-null. RebuildContent nulls both before creating one. TryRefreshEncounterPanel and
        /// TryRefreshChapterPanel reuse these instances so unsaved text survives a rebuild.
        /// </summary>
        private EncounterPanel _encounterPanel;
        private ChapterPanel _chapterPanel;
        private readonly VisualElement _treeContent;
        private readonly VisualElement _contentBody;
        private readonly VisualElement _sidePanel;
        private readonly Label _title;
        private readonly Label _subtitle;
        private readonly TextField _searchInput;
        private readonly ThumbnailLoader _thumbnails;
        private readonly HoverTooltip _tooltip;
        private readonly LanguageStore _languageStore;
        private readonly TreeRowDrag _treeDrag;
        /// <summary>
        /// False means play mode (rosters with notes only); true means details mode. The flag is
        /// not tied to one encounter. EnterEncounter resets it, and the details button flips it.
        /// </summary>
        private bool _encounterDetailsShown;
        /// <summary>
        /// `_pointerDown` is true between a press and a release anywhere in the view.
        /// `_detailCommitPending` records a detail-field blur that happened mid-press, whose commit
        /// OnPointerReleased then runs.
        /// </summary>
        private bool _pointerDown;
        private bool _detailCommitPending;
        /// <summary>
        /// Incremented by each Render so that a nested Render, started by a commit event, can be
        /// detected by the outer call.
        /// </summary>
        private int _renderCount;
        private VisualElement _sidebarOverlay;
        /// <summary>
        /// Disposables handed in through AddBinding. All of them are disposed, and the list
        /// cleared, in Dispose.
        /// </summary>
        private readonly List<IDisposable> _bindings = new();

        /// <summary>
        /// The template must contain every element the Q lookups below name. Q returns null for a
        /// missing name, and the member access that follows would then throw during construction.
        /// </summary>
        public CampaignView(VisualTreeAsset template, ScreenChromeContext chrome, IImageLoader imageLoader)
        {
            template.CloneTree(this);
            ZenneLor.UI.Localization.UxmlText.Translate(this, chrome.LanguageStore);
            style.flexGrow = 1f;
            _languageStore = chrome.LanguageStore;
            _thumbnails = new ThumbnailLoader(imageLoader);
            // ScreenChrome, OfflineIndicator and GearLoadIndicator are built for their effect on
            // this element. The view keeps no reference to them.
            new ScreenChrome(this, ScreenId.Campaign, chrome);
            _tooltip = new HoverTooltip(this);
            // Receives the `_treeDropTargets` list by reference and calls OnTreeDrop with the
            // resolved move when a tree drag ends over a legal target.
            _treeDrag = new TreeRowDrag(this, _treeDropTargets, OnTreeDrop);
            new OfflineIndicator(this, chrome.SessionStore, _tooltip, chrome.LanguageStore);
            new GearLoadIndicator(this, chrome.GearLoadStore, chrome.LanguageStore);

            _treeContent = this.Q<ScrollView>("campaign-tree").contentContainer;
            _contentBody = this.Q<VisualElement>("campaign-content-body");
            _sidePanel   = this.Q<VisualElement>("campaign-side-panel");
            _title       = this.Q<Label>("campaign-section-title");
            _subtitle    = this.Q<Label>("campaign-section-type");

            var searchBox = this.Q<VisualElement>("campaign-search");
            searchBox.RegisterCallback<FocusInEvent>(_ => searchBox.AddToClassList("campaign-search--active"));
            searchBox.RegisterCallback<FocusOutEvent>(_ => searchBox.RemoveFromClassList("campaign-search--active"));
            _searchInput = this.Q<TextField>("campaign-search-input");
            _searchInput.RegisterValueChangedCallback(evt => SearchChanged?.Invoke(evt.newValue));

            this.Q<Button>("campaign-filter-btn").clicked += () => FilterRequested?.Invoke();
            var addButton = this.Q<Button>("campaign-add-btn");
            addButton.clicked += () => AddCampaignRequested?.Invoke();
            _tooltip.Attach(addButton, _languageStore.Translate("Add new campaign"));
            var backButton = this.Q<Button>("campaign-back-btn");
            backButton.clicked += () => BackRequested?.Invoke();
            _tooltip.Attach(backButton, _languageStore.Translate("Back"));
            var newSceneButton = this.Q<Button>("campaign-new-scene-btn");
            newSceneButton.clicked += () => NewSceneRequested?.Invoke();
            _tooltip.Attach(newSceneButton, _languageStore.Translate("New Scene"));
            var screenshotButton = this.Q<Button>("campaign-preview-screenshot");
            screenshotButton.clicked += () => ScreenshotRequested?.Invoke();
            _tooltip.Attach(screenshotButton, _languageStore.Translate("Screenshot"));

            var bar = new StyleBackground(PanelGradient.FeatureBarBorder());
            this.Q<VisualElement>("campaign-side-border-left").style.backgroundImage = bar;
            this.Q<VisualElement>("campaign-side-border-right").style.backgroundImage = bar;

            // TrickleDown runs this before any child handler. `_pointerDown` is therefore already
            // set when the same press blurs a detail field. Any click suppression left over from
            // an earlier drag is also cleared, so this press's own click is not swallowed.
            RegisterCallback<PointerDownEvent>(_ => { _pointerDown = true; _treeDrag.ResetClick(); },
                TrickleDown.TrickleDown);
            // Also TrickleDown, so the release is seen even when a child handles it.
            // OnPointerReleased then runs any commit deferred during the press.
            RegisterCallback<PointerUpEvent>(_ => OnPointerReleased(), TrickleDown.TrickleDown);
        }

        /// <summary>
        /// Replaces the whole view from a new state. The order matters: flush edits, check for
        /// re-entry, take the state, expand towards the selection, then rebuild the tree and the
        /// content.
        /// </summary>
        public void Render(CampaignViewState state)
        {
            // Example: `_renderCount` is 4, so this pass is 5. If a commit event below leads the
            // owner to call Render again, that call becomes pass 6 and draws the newer state.
            int pass = ++_renderCount;
            // Both flushes run before `_state` is replaced, so their events refer to what is still
            // on screen. Saving the notes also ends notes edit mode on every Render.
            SaveNotesEdit(rebuild: false);
            CommitDetailFields();
            // The nested Render has already drawn a newer state. Continuing would overwrite it
            // with this older one.
            if (pass != _renderCount) return; // commit callbacks re-rendered; this pass is stale
            // A null state is drawn as an empty one, which shows the "No campaigns" placeholder
            // and the choose-a-campaign hint.
            _state = state ?? new CampaignViewState();
            _activeItemIds = new HashSet<string>(_state.ActiveItemIds ?? Array.Empty<string>());
            // Must run before RebuildTree, because it only adds keys to `_expanded` and the tree
            // reads them when it is built.
            ExpandToSelection();
            RebuildTree();
            RebuildContent();
        }

        /// <summary>Update which encounter rows are highlighted active without rebuilding the tree/content.</summary>
        public void SetActiveItems(IReadOnlyCollection<string> itemIds)
        {
            _activeItemIds = new HashSet<string>(itemIds ?? Array.Empty<string>());
            ApplyActiveTreeRows();
            if (_encounterPanel != null) ApplyActiveItems(_encounterPanel);
        }

        /// <summary>Expand the tree down to the selected node — once per change of selection, so a
        /// collapse done afterwards sticks. Clicking away can select nothing, which keeps the last
        /// branch visible instead of snapping shut.</summary>
        private void ExpandToSelection()
        {
            var selection = _state.Selection;
            if (selection == null || string.IsNullOrEmpty(selection.CampaignId)) return;

            // Example token: "Encounter/c1/e7". Comparing it with the last token makes the
            // expansion happen once per change of selection.
            var token = $"{selection.Kind}/{selection.CampaignId}/{selection.ItemId}";
            // Re-rendering the same selection leaves `_expanded` alone, so a branch the user
            // collapsed after selecting stays collapsed.
            if (token == _expandedForSelection) return;
            _expandedForSelection = token;

            // Only item selections open their ancestors. Selecting a campaign, chapter or section
            // node expands nothing, although its token is still recorded above.
            if (!IsLeafKind(selection.Kind)) return;

            _expanded.Add(selection.CampaignId);
            // Encounters hang under the campaign or under one of its chapters, never under
            // Libraries. The encounter's own children are not expanded. The chapter key is added
            // only when ChapterIdOf confirms the chapter exists in this campaign.
            if (selection.Kind == CampaignNodeKind.Encounter)
            {
                var campaign = FindById(_state.Campaigns, selection.CampaignId, c => c.id);
                var encounter = FindById(campaign?.encounters, selection.ItemId, e => e.id);
                var chapterId = ChapterIdOf(campaign, encounter);
                if (chapterId != null) _expanded.Add(ChapterKey(selection.CampaignId, chapterId));
                return;
            }

            // SectionKey maps a leaf kind to the key of its All* section; for example, Character
            // gives "c1/chars". Opening Libraries plus that section reveals the selected item.
            _expanded.Add(LibrariesKey(selection.CampaignId));
            _expanded.Add(SectionKey(selection.CampaignId, selection.Kind));
        }

        private static bool IsLeafKind(CampaignNodeKind kind) =>
            kind == CampaignNodeKind.Character
            || kind == CampaignNodeKind.Location
            || kind == CampaignNodeKind.PostFx
            || kind == CampaignNodeKind.Encounter;

        // ---- tree -----------------------------------------------------------

        private void RebuildTree()
        {
            // Drop targets and encounter item rows point at elements of the old tree, so both
            // lists are emptied before new rows are built.
            _treeContent.Clear();
            _treeDropTargets.Clear();
            _encounterItemRows.Clear();
            var campaigns = VisibleCampaigns();
            if (campaigns.Count == 0)
            {
                // The placeholder wording depends on whether a search query is active.
                var empty = new Label(string.IsNullOrEmpty(_state.SearchQuery) ? _languageStore.Translate("No campaigns") : _languageStore.Translate("No matching campaigns"));
                empty.AddToClassList("tree-placeholder");
                _treeContent.Add(empty);
                return;
            }

            for (int ci = 0; ci < campaigns.Count; ci++)
            {
                var campaign = campaigns[ci];
                // When `_state.ActiveCampaignId` is set, VisibleCampaigns returns only that
                // campaign, so the loop then runs once.
                bool isActive = campaign.id == _state.ActiveCampaignId;
                // The open campaign is the working tree: it is never collapsed.
                bool exp = isActive || IsSearching() || _expanded.Contains(campaign.id);
                bool sel = IsSelected(CampaignNodeKind.Campaign, campaign.id, null);
                // The campaign row passes rowToggles false, so a row click activates the campaign
                // rather than toggling it; only the chevron toggles. The active campaign gets no
                // toggle at all. Its onUp replaces the chevron with a ".." button that asks for
                // the campaign list.
                var group = CreateNode(campaign.name, isLeaf: false, expanded: exp, selected: sel,
                    onLabelClick: () => CampaignActivated?.Invoke(campaign.id),
                    onToggle: isActive ? null : () => ToggleExpanded(campaign.id),
                    onDelete: () => CampaignDeleteRequested?.Invoke(campaign.id),
                    onRename: newName => CampaignRenameRequested?.Invoke(campaign.id, newName),
                    rowToggles: false,
                    onUp: isActive ? () => CampaignListRequested?.Invoke() : null,
                    actionNoun: "campaign",
                    onCopy: () => CopyRequested?.Invoke(new CampaignCopyRequest
                    {
                        CampaignId = campaign.id,
                        Name = campaign.name
                    }));
                group.AddToClassList("campaign-root-node");
                var campaignRow = group.Q(className: "tree-node__row");
                // The id of the next visible campaign, or null for the last one.
                // TreeRowDrag.Resolve uses it to reject a drop that would leave the campaign where
                // it is. Example: with [a, b, c] and b dragged, the next id is "c".
                string campaignNextId = ci + 1 < campaigns.Count ? campaigns[ci + 1].id : null;
                _treeDrag.Attach(group, CampaignNodeKind.Campaign, campaign.id, campaign.id, null,
                    campaignNextId, campaign.name);
                // HitArea is the whole group, children included, so hovering anywhere over another
                // campaign's subtree offers a before/after drop. Whether it lands before or after
                // is decided against that campaign's row only.
                _treeDropTargets.Add(new TreeDropTarget
                {
                    Accepts = CampaignNodeKind.Campaign, Mode = TreeDropMode.Sibling,
                    HitArea = group, Row = campaignRow, CampaignId = campaign.id,
                    ItemId = campaign.id, NextItemId = campaignNextId
                });
                // Dropping an encounter on the campaign row moves it out of any chapter. The
                // target has no ChapterId, and Into mode gives no BeforeId.
                _treeDropTargets.Add(new TreeDropTarget
                {
                    Accepts = CampaignNodeKind.Encounter, Mode = TreeDropMode.Into,
                    HitArea = campaignRow, Row = campaignRow, CampaignId = campaign.id
                });

                // CreateChildren only adds a collapsed class. The children are built whether or
                // not the branch is expanded.
                var campaignChildren = CreateChildren(exp);

                // Encounters sit one level below the campaign, on its left edge.
                foreach (var node in BuildEncounterLeaves(campaign)) campaignChildren.Add(node);

                // Chapters group encounters and share the campaign's left edge with them.
                foreach (var node in BuildChapters(campaign)) campaignChildren.Add(node);

                // BuildLibraries returns null only while searching with no matches in any section.
                var libraries = BuildLibraries(campaign);
                if (libraries != null) campaignChildren.Add(libraries);

                group.Add(campaignChildren);
                _treeContent.Add(group);
            }
        }

        /// <summary>
        /// Character, stage-set and post-FX browsers, grouped into one collapsible node. The
        /// branch itself names no single section, so it selects nothing and keeps whichever
        /// section is open.
        /// </summary>
        private VisualElement BuildLibraries(CampaignSummaryDto campaign)
        {
            // Collects the three sections in a fixed order: characters, stage sets, post FX.
            var sections = new List<VisualElement>();
            void Add(string label, CampaignNodeKind kind, List<VisualElement> leaves)
            {
                // While searching, an empty section is left out; otherwise it is shown even when
                // empty, so its import and add icons stay reachable.
                if (IsSearching() && leaves.Count == 0) return;
                sections.Add(BuildSection(campaign.id, label, kind, SectionKey(campaign.id, kind), leaves));
            }

            Add(_languageStore.Translate("All Characters"), CampaignNodeKind.AllCharacters, BuildCharacterLeaves(campaign));
            Add(_languageStore.Translate("All StageSets"), CampaignNodeKind.AllLocations, BuildLocationLeaves(campaign));
            Add(_languageStore.Translate("All PostFX"), CampaignNodeKind.AllPostFx, BuildPostFxLeaves(campaign));
            // All three sections can be left out only while searching, so outside a search the
            // Libraries branch is always present.
            if (sections.Count == 0) return null;

            var key = LibrariesKey(campaign.id);
            bool exp = IsSearching() || _expanded.Contains(key);
            // Uses rowToggles true with no label click, so clicking anywhere on the row only
            // expands or collapses it.
            var librariesNode = CreateNode(_languageStore.Translate("Libraries"), isLeaf: false, expanded: exp, selected: false,
                onLabelClick: null,
                onToggle: () => ToggleExpanded(key),
                onDelete: null,
                onRename: null,
                rowToggles: true,
                actionNoun: "campaign");

            var children = CreateChildren(exp);
            foreach (var section in sections) children.Add(section);
            librariesNode.Add(children);
            return librariesNode;
        }

        /// <summary>
        /// Replaces the chevron on the active campaign's row. The click stops propagating here;
        /// otherwise the row's own handler would also raise CampaignActivated.
        /// </summary>
        private VisualElement CreateUpButton(Action onUp)
        {
            var node = new VisualElement();
            node.AddToClassList("tree-node__toggle");
            node.AddToClassList("campaign-node__up");

            var arrow = new VisualElement { pickingMode = PickingMode.Ignore };
            arrow.AddToClassList("tree-node__chevron");
            arrow.AddToClassList("campaign-node__up-arrow");
            node.Add(arrow);

            var label = new Label("..") { pickingMode = PickingMode.Ignore };
            label.AddToClassList("tree-node__label");
            node.Add(label);

            node.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                onUp();
            });
            _tooltip.Attach(node, _languageStore.Translate("Back to all campaigns"));
            return node;
        }

        /// <summary>
        /// A section with no items is built as a leaf, so it gets no working chevron, but it can
        /// still be clicked to select it. With items, rowToggles makes one row click both toggle
        /// the branch and select the section.
        /// </summary>
        private VisualElement BuildSection(string campaignId, string label, CampaignNodeKind kind,
            string key, List<VisualElement> leaves)
        {
            bool hasLeaves = leaves.Count > 0;
            bool exp = IsSearching() || _expanded.Contains(key);
            bool sel = IsSelected(kind, campaignId, null);
            var node = CreateNode(label, isLeaf: !hasLeaves, expanded: exp, selected: sel,
                onLabelClick: () => Select(kind, campaignId, null),
                onToggle: hasLeaves ? () => ToggleExpanded(key) : null,
                onDelete: null,
                rowIcons: SectionRowIcons(campaignId, kind),
                onRename: null,
                rowToggles: true,
                actionNoun: "campaign");

            if (hasLeaves)
            {
                var children = CreateChildren(exp);
                foreach (var leaf in leaves) children.Add(leaf);
                node.Add(children);
            }
            return node;
        }

        /// <summary>
        /// <see cref="CampaignNodeKind.AllCharacters"/>, <see cref="CampaignNodeKind.AllLocations"/> or
        /// <see cref="CampaignNodeKind.AllPostFx"/> row actions: import from Studio, or create a fresh
        /// default preset (edit flow) — no item list required.
        /// </summary>
        private (string Icon, string Tooltip, Action OnClick)[] SectionRowIcons(string campaignId, CampaignNodeKind kind)
        {
            var entity = RosterEntity(kind);
            if (entity == null) return null;

            // Copied into a non-nullable local once, so both lambdas capture the plain enum value.
            var importEntity = entity.Value;
            return new (string, string, Action)[]
            {
                ("campaign-node__icon--import", ImportTooltip(importEntity),
                    () => ImportRequested?.Invoke(new CampaignAddRequest
                    {
                        Entity = importEntity,
                        CampaignId = campaignId,
                        EncounterId = null,
                    })),
                ("campaign-node__icon--add", NewTooltip(importEntity),
                    () => EditRequested?.Invoke(new CampaignEditRequest
                    {
                        Entity = importEntity,
                        CampaignId = campaignId,
                        TargetId = null,
                        TargetName = null,
                    })),
            };
        }

        /// <summary>
        /// The reverse of SectionKindFor for the three library kinds; every other kind gives null.
        /// </summary>
        private static CampaignEntity? RosterEntity(CampaignNodeKind kind) => kind switch
        {
            CampaignNodeKind.AllCharacters => CampaignEntity.Character,
            CampaignNodeKind.AllLocations => CampaignEntity.Location,
            CampaignNodeKind.AllPostFx => CampaignEntity.PostFx,
            _ => null,
        };

        /// <summary>
        /// Any entity other than Location and PostFx, including non-library ones, falls back to the
        /// character text.
        /// </summary>
        private string ImportTooltip(CampaignEntity entity) => _languageStore.Translate(entity switch
        {
            CampaignEntity.Location => Localizable.Text("Import Stage Set"),
            CampaignEntity.PostFx => Localizable.Text("Import PostFX"),
            _ => Localizable.Text("Import Character"),
        });

        private string NewTooltip(CampaignEntity entity) => _languageStore.Translate(entity switch
        {
            CampaignEntity.Location => Localizable.Text("New Stage Set"),
            CampaignEntity.PostFx => Localizable.Text("New PostFX"),
            _ => Localizable.Text("New Character"),
        });

        /// <summary>
        /// None for entities that have no All* section. NewClusterAddTile's Clear mode relies on
        /// this to know which category to clear.
        /// </summary>
        private static CampaignNodeKind SectionKindFor(CampaignEntity entity) => entity switch
        {
            CampaignEntity.Character => CampaignNodeKind.AllCharacters,
            CampaignEntity.Location => CampaignNodeKind.AllLocations,
            CampaignEntity.PostFx => CampaignNodeKind.AllPostFx,
            _ => CampaignNodeKind.None,
        };

        private string ClearTooltip(CampaignNodeKind kind) => _languageStore.Translate(kind switch
        {
            CampaignNodeKind.AllCharacters => Localizable.Text("Clear Character"),
            CampaignNodeKind.AllLocations => Localizable.Text("Clear Stage Set"),
            CampaignNodeKind.AllPostFx => Localizable.Text("Clear PostFX"),
            _ => Localizable.Text("Clear"),
        });

        /// <summary>Appended to the tooltips of reorderable roster tiles.</summary>
        private string ReorderHint => _languageStore.Translate("Drag to reorder");

        /// <summary>
        /// Each post-FX leaf is shown when its name or the campaign's name matches the search. A
        /// row click selects it and, unless it is hidden, loads its preset.
        /// </summary>
        private List<VisualElement> BuildPostFxLeaves(CampaignSummaryDto campaign)
        {
            var leaves = new List<VisualElement>();
            if (campaign.post_fx != null)
                foreach (var c in campaign.post_fx)
                    if (ItemMatchesSearch(campaign, c.name))
                        leaves.Add(CreateNode(c.name, isLeaf: true, expanded: false,
                            selected: IsSelected(CampaignNodeKind.PostFx, campaign.id, c.id),
                            onLabelClick: SelectAndLoad(CampaignNodeKind.PostFx, campaign.id, c),
                            onToggle: null,
                            onDelete: RemoveFromTree(CampaignEntity.PostFx, campaign.id, c.id, c.name),
                            rowIcons: null,
                            onRename: RenameFromTree(CampaignEntity.PostFx, campaign.id, c.id),
                            rowToggles: true,
                            actionNoun: "PostFX"));
            return leaves;
        }

        /// <summary>
        /// Same construction as BuildPostFxLeaves, applied to the campaign's characters.
        /// </summary>
        private List<VisualElement> BuildCharacterLeaves(CampaignSummaryDto campaign)
        {
            var leaves = new List<VisualElement>();
            if (campaign.characters != null)
                foreach (var c in campaign.characters)
                    if (ItemMatchesSearch(campaign, c.name))
                        leaves.Add(CreateNode(c.name, isLeaf: true, expanded: false,
                            selected: IsSelected(CampaignNodeKind.Character, campaign.id, c.id),
                            onLabelClick: SelectAndLoad(CampaignNodeKind.Character, campaign.id, c),
                            onToggle: null,
                            onDelete: RemoveFromTree(CampaignEntity.Character, campaign.id, c.id, c.name),
                            rowIcons: null,
                            onRename: RenameFromTree(CampaignEntity.Character, campaign.id, c.id),
                            rowToggles: true,
                            actionNoun: "character"));
            return leaves;
        }

        /// <summary>
        /// Same construction as BuildPostFxLeaves, applied to the campaign's stage sets.
        /// </summary>
        private List<VisualElement> BuildLocationLeaves(CampaignSummaryDto campaign)
        {
            var leaves = new List<VisualElement>();
            if (campaign.locations != null)
                foreach (var l in campaign.locations)
                    if (ItemMatchesSearch(campaign, l.name))
                        leaves.Add(CreateNode(l.name, isLeaf: true, expanded: false,
                            selected: IsSelected(CampaignNodeKind.Location, campaign.id, l.id),
                            onLabelClick: SelectAndLoad(CampaignNodeKind.Location, campaign.id, l),
                            onToggle: null,
                            onDelete: RemoveFromTree(CampaignEntity.Location, campaign.id, l.id, l.name),
                            rowIcons: null,
                            onRename: RenameFromTree(CampaignEntity.Location, campaign.id, l.id),
                            rowToggles: true,
                            actionNoun: "stage set"));
            return leaves;
        }

        /// <summary>
        /// Builds the click action for a library leaf. The selection event always fires. The preset
        /// is loaded only when the item has one and is not hidden, so a hidden item can be
        /// inspected without being put in the scene.
        /// </summary>
        private Action SelectAndLoad(CampaignNodeKind kind, string campaignId, ICampaignItem item) => () =>
        {
            Select(kind, campaignId, item.id);
            var preset = PresetOf(item);
            if (preset != null && !_hiddenItems.Contains(item.id)) LoadPreset(preset);
        };

        /// <summary>
        /// Builds the delete action for a tree row. The ids and name are captured when the row is
        /// built, so the request names the item as it was in that render.
        /// </summary>
        private Action RemoveFromTree(CampaignEntity entity, string campaignId, string itemId, string itemName) =>
            () => RemoveRequested?.Invoke(new CampaignRemoveRequest
            {
                Entity = entity,
                CampaignId = campaignId,
                ItemId = itemId,
                ItemName = itemName,
            });

        /// <summary>
        /// Builds the rename action for a tree row. BeginInlineRename calls it only with a trimmed,
        /// non-empty name that differs from the current one.
        /// </summary>
        private Action<string> RenameFromTree(CampaignEntity entity, string campaignId, string itemId) =>
            newName => RenameRequested?.Invoke(new CampaignRenameRequest
            {
                Entity = entity,
                CampaignId = campaignId,
                ItemId = itemId,
                NewName = newName,
            });

        /// <summary>
        /// Encounter rows, either every encounter of the campaign or only those of one chapter.
        /// Each expands to the same three groups (characters, stage set, post FX) the middle
        /// editor panel uses, so they can be managed from the tree.
        /// </summary>
        private List<VisualElement> BuildEncounterLeaves(CampaignSummaryDto campaign, string chapterId = null,
            bool showAll = false)
        {
            var leaves = new List<VisualElement>();
            var campaignId = campaign.id;

            var visible = new List<EncounterDto>();
            if (campaign.encounters != null)
                foreach (var e in campaign.encounters)
                    if (ChapterIdOf(campaign, e) == chapterId &&
                        (showAll || ItemMatchesSearch(campaign, e.name)))
                        visible.Add(e);

            for (int ei = 0; ei < visible.Count; ei++)
            {
                var encounter = visible[ei];
                string id = encounter.id;
                // The next visible sibling, or null for the last encounter. This is the id Resolve
                // compares BeforeId against to spot a no-op drop.
                string nextId = ei + 1 < visible.Count ? visible[ei + 1].id : null;
                var key = EncounterKey(campaignId, id);
                // Unlike chapters, encounter rows do not open automatically during a search; only
                // their own key expands them.
                bool childrenExpanded = _expanded.Contains(key);
                // rowToggles false: clicking the row enters (plays) the encounter, and only the
                // chevron expands its characters, stage set and post FX groups.
                var node = CreateNode(encounter.name, isLeaf: false, expanded: childrenExpanded,
                    selected: IsSelected(CampaignNodeKind.Encounter, campaignId, id),
                    onLabelClick: () => EnterEncounter(campaignId, encounter),
                    onToggle: () => ToggleExpanded(key),
                    onDelete: RemoveFromTree(CampaignEntity.Encounter, campaignId, id, encounter.name),
                    onRename: RenameFromTree(CampaignEntity.Encounter, campaignId, id),
                    rowToggles: false,
                    actionNoun: "encounter",
                    onCopy: () => CopyRequested?.Invoke(new CampaignCopyRequest
                    {
                        CampaignId = campaignId,
                        EncounterId = id,
                        Name = encounter.name
                    }));
                node.Add(BuildEncounterChildren(campaignId, encounter, childrenExpanded));
                // The chapterId passed here becomes the drag's source chapter. Resolve compares it
                // with the target's chapter to detect a drop onto the current position.
                _treeDrag.Attach(node, CampaignNodeKind.Encounter, campaignId, id, chapterId, nextId,
                    encounter.name);
                _treeDropTargets.Add(new TreeDropTarget
                {
                    Accepts = CampaignNodeKind.Encounter, Mode = TreeDropMode.Sibling,
                    HitArea = node, Row = node.Q(className: "tree-node__row"),
                    CampaignId = campaignId, ChapterId = chapterId, ItemId = id, NextItemId = nextId
                });
                leaves.Add(node);
            }

            // While searching, the new-encounter row is left out, and so is the end-of-list drop
            // target that depends on it.
            if (IsSearching()) return leaves;
            var newRow = NewItemRow(_languageStore.Translate("+ New Encounter"), () =>
                AddRequested?.Invoke(new CampaignAddRequest
                {
                    Entity = CampaignEntity.Encounter,
                    CampaignId = campaignId,
                    ChapterId = chapterId,
                }));
            // An End drop sends a move with a null BeforeId into this campaign and chapter,
            // placing the encounter after the last one.
            _treeDropTargets.Add(new TreeDropTarget
            {
                Accepts = CampaignNodeKind.Encounter, Mode = TreeDropMode.End,
                HitArea = newRow, CampaignId = campaignId, ChapterId = chapterId
            });
            leaves.Add(newRow);
            return leaves;
        }

        /// <summary>
        /// Chapter nodes, one per chapter, each holding the encounters assigned to it.
        /// </summary>
        private List<VisualElement> BuildChapters(CampaignSummaryDto campaign)
        {
            var chapters = new List<VisualElement>();
            var campaignId = campaign.id;

            var visible = new List<(ChapterDto Chapter, List<VisualElement> Encounters)>();
            if (campaign.chapters != null)
                foreach (var chapter in campaign.chapters)
                {
                    // A chapter is kept when its name matches or any of its encounters does.
                    // Outside a search the encounter list always holds at least the "+ New
                    // Encounter" row, so every chapter is kept.
                    bool chapterMatches = ItemMatchesSearch(campaign, chapter.name);
                    var encounters = BuildEncounterLeaves(campaign, chapter.id, showAll: chapterMatches);
                    if (chapterMatches || encounters.Count > 0) visible.Add((chapter, encounters));
                }

            for (int ci = 0; ci < visible.Count; ci++)
            {
                var (chapter, childNodes) = visible[ci];
                string chapterId = chapter.id;
                // The next visible chapter's id, used the same way as the encounter nextId for
                // no-op detection.
                string next = ci + 1 < visible.Count ? visible[ci + 1].Chapter.id : null;
                var key = ChapterKey(campaignId, chapterId);
                // Chapters open automatically during a search, so matching encounters inside them
                // can be seen.
                bool childrenExpanded = IsSearching() || _expanded.Contains(key);
                // rowToggles true: one row click toggles the chapter and also selects it, which
                // opens its details panel.
                var node = CreateNode(chapter.name, isLeaf: false, expanded: childrenExpanded,
                    selected: IsSelected(CampaignNodeKind.Chapter, campaignId, chapterId),
                    onLabelClick: () => Select(CampaignNodeKind.Chapter, campaignId, chapterId),
                    onToggle: () => ToggleExpanded(key),
                    onDelete: RemoveFromTree(CampaignEntity.Chapter, campaignId, chapterId, chapter.name),
                    onRename: RenameFromTree(CampaignEntity.Chapter, campaignId, chapterId),
                    rowToggles: true,
                    actionNoun: "chapter");

                var children = CreateChildren(childrenExpanded);
                foreach (var child in childNodes) children.Add(child);
                node.Add(children);

                var row = node.Q(className: "tree-node__row");
                _treeDrag.Attach(node, CampaignNodeKind.Chapter, campaignId, chapterId, null, next,
                    chapter.name);
                _treeDropTargets.Add(new TreeDropTarget
                {
                    Accepts = CampaignNodeKind.Chapter, Mode = TreeDropMode.Sibling,
                    HitArea = node, Row = row, CampaignId = campaignId,
                    ItemId = chapterId, NextItemId = next
                });
                // Dropping an encounter on the chapter row appends it to this chapter, because
                // Into mode gives a null BeforeId.
                _treeDropTargets.Add(new TreeDropTarget
                {
                    Accepts = CampaignNodeKind.Encounter, Mode = TreeDropMode.Into,
                    HitArea = row, Row = row, CampaignId = campaignId, ChapterId = chapterId
                });
                chapters.Add(node);
            }

            if (IsSearching()) return chapters;
            var newRow = NewItemRow(_languageStore.Translate("+ New Chapter"), () =>
                AddRequested?.Invoke(new CampaignAddRequest
                {
                    Entity = CampaignEntity.Chapter,
                    CampaignId = campaignId,
                }));
            // The End target for chapters carries no ChapterId, matching the chapter's own drag,
            // whose chapterId is also null.
            _treeDropTargets.Add(new TreeDropTarget
            {
                Accepts = CampaignNodeKind.Chapter, Mode = TreeDropMode.End,
                HitArea = newRow, CampaignId = campaignId
            });
            chapters.Add(newRow);
            return chapters;
        }

        /// <summary>
        /// "Play" from the tree: show the encounter and load every kind the encounter can supply, so it is
        /// the selection that decides what plays — not whatever preset happened to be left loaded.
        /// </summary>
        private void EnterEncounter(string campaignId, EncounterDto encounter,
            CampaignEntity? except = null)
        {
            // Read before Select. Select only raises an event, so `_state.Selection` still shows
            // the previous pick here whatever the subscriber does later.
            bool freshSelection = !IsSelected(CampaignNodeKind.Encounter, campaignId, encounter.id);
            // Entering an encounter plays it, it never opens its details editor.
            bool detailsWereShown = _encounterDetailsShown;
            // Play mode is forced before the selection event, so any Render that this event
            // triggers already lays out the panel without details.
            _encounterDetailsShown = false;
            Select(CampaignNodeKind.Encounter, campaignId, encounter.id);

            // A fresh pick always restores the encounter, even one that was playing when its details opened.
            if (freshSelection)
            {
                EquipEncounterDefaults(encounter, except);
                return;
            }

            // The switched-off defaults are not part of any encounter's saved loadout, so re-picking
            // the playing encounter (e.g. from the middle-panel list) must not add them back.
            if (detailsWereShown && _encounterPanel != null) LayOutEncounterPanel(_encounterPanel);
        }

        /// <summary>
        /// Example: clicking a second character under an encounter enters it with Character
        /// excluded. Its stage set and post FX defaults load, but its first character does not;
        /// then the clicked character loads.
        /// </summary>
        private void PlayEncounterItem(string campaignId, EncounterDto encounter, CampaignEntity entity,
            ICampaignItem item)
        {
            EnterEncounter(campaignId, encounter, entity);
            LoadItem(item);
        }

        /// <summary>
        /// Loads the first item of each category, skipping the excluded one. A category with no
        /// items is left as it is.
        /// </summary>
        private void EquipEncounterDefaults(EncounterDto encounter, CampaignEntity? except = null)
        {
            if (except != CampaignEntity.Character) LoadFirstItem(encounter.characters);
            if (except != CampaignEntity.Location) LoadFirstItem(encounter.stage_set);

            if (except == CampaignEntity.PostFx) return;
            // When EncounterClearIndex returns 0, which is the position FillEncounterRosters gives
            // the clear tile, the clear tile comes first in the post-FX order. Post FX is then
            // cleared instead of loading the first preset.
            if (CampaignStore.EncounterClearIndex(encounter) == 0)
                ClearCategoryRequested?.Invoke(CampaignNodeKind.AllPostFx);
            else
                LoadFirstItem(encounter.post_fx);
        }

        /// <summary>
        /// When an encounter is dropped into a chapter, that chapter is opened first, so the moved
        /// encounter is visible once the tree is rebuilt from the new state.
        /// </summary>
        private void OnTreeDrop(TreeMoveRequest move)
        {
            if (move.Kind == CampaignNodeKind.Encounter && move.ChapterId != null)
                _expanded.Add(ChapterKey(move.CampaignId, move.ChapterId));
            TreeItemMoved?.Invoke(move);
        }

        /// <summary>
        /// The three groups are simply stacked in one container, with no headers. Each ends with
        /// its own add row unless a search is active.
        /// </summary>
        private VisualElement BuildEncounterChildren(string campaignId, EncounterDto encounter, bool expanded)
        {
            var children = CreateChildren(expanded);
            AddEncounterChildren(children, campaignId, encounter, CampaignEntity.Character, "character",
                _languageStore.Translate("+ Add Character"), encounter.characters);
            AddEncounterChildren(children, campaignId, encounter, CampaignEntity.Location, "stage set",
                _languageStore.Translate("+ Add Location"), encounter.stage_set);
            AddEncounterChildren(children, campaignId, encounter, CampaignEntity.PostFx, "post effect",
                _languageStore.Translate("+ Add Post Effects"), encounter.post_fx);
            return children;
        }

        /// <summary>
        /// The nouns passed in must be the ones NodeActionTooltip and RemoveFromEncounterTooltip
        /// expect: "character", "stage set" and "post effect".
        /// </summary>
        private void AddEncounterChildren(VisualElement children, string campaignId, EncounterDto encounter,
            CampaignEntity entity, string noun, string addLabel,
            IReadOnlyList<ICampaignItem> items)
        {
            string encounterId = encounter.id;
            // Only the selected encounter's item rows are highlighted and recorded for
            // SetActiveItems. Rows under other encounters never show the active state.
            bool active = IsSelected(CampaignNodeKind.Encounter, campaignId, encounterId);
            if (items != null)
                foreach (var item in items)
                {
                    string itemId = item.id;
                    string name = item.name;

                    // The item rows are never marked selected and offer no rename. Delete removes
                    // the item from this encounter only, because the request carries EncounterId.
                    // Edit opens the item in that encounter's context.
                    var child = CreateNode(name, isLeaf: true, expanded: false, selected: false,
                        onLabelClick: () => PlayEncounterItem(campaignId, encounter, entity, item),
                        onToggle: null,
                        onDelete: () => RemoveRequested?.Invoke(new CampaignRemoveRequest
                        {
                            Entity = entity,
                            CampaignId = campaignId,
                            EncounterId = encounterId,
                            ItemId = itemId,
                            ItemName = name,
                        }),
                        rowIcons: null,
                        onRename: null,
                        rowToggles: true,
                        actionNoun: noun,
                        onEdit: () => EditRequested?.Invoke(new CampaignEditRequest
                        {
                            Entity = entity,
                            CampaignId = campaignId,
                            TargetId = itemId,
                            TargetName = name,
                            EncounterId = encounterId
                        }),
                        deleteTooltip: RemoveFromEncounterTooltip(noun));
                    if (active)
                    {
                        child.EnableInClassList("campaign-node--active", _activeItemIds.Contains(itemId));
                        _encounterItemRows.Add((itemId, child));
                    }
                    children.Add(child);
                }
            // No add rows while searching, as with the other tree lists.
            if (IsSearching()) return;

            // The add row imports directly into this encounter, since EncounterId is set on the
            // request.
            children.Add(NewItemRow(addLabel, () => ImportRequested?.Invoke(new CampaignAddRequest
            {
                Entity = entity,
                CampaignId = campaignId,
                EncounterId = encounterId,
            })));
        }

        /// <summary>
        /// Any noun other than the two named falls back to the character text.
        /// </summary>
        private string RemoveFromEncounterTooltip(string noun) => _languageStore.Translate(noun switch
        {
            "stage set" => Localizable.Text("Remove stage set from the encounter"),
            "post effect" => Localizable.Text("Remove post effect from the encounter"),
            _ => Localizable.Text("Remove character from the encounter"),
        });

        /// <summary>
        /// Example: ("Copy", "chapter") matches no case, so the fallback builds "Copy chapter" and
        /// passes that string to Translate unchanged.
        /// </summary>
        private string NodeActionTooltip(string verb, string actionNoun) => _languageStore.Translate((verb, actionNoun) switch
        {
            ("Copy", "campaign") => Localizable.Text("Copy campaign"),
            ("Copy", "encounter") => Localizable.Text("Copy encounter"),
            ("Rename", "campaign") => Localizable.Text("Rename campaign"),
            ("Rename", "encounter") => Localizable.Text("Rename encounter"),
            ("Rename", "chapter") => Localizable.Text("Rename chapter"),
            ("Rename", "character") => Localizable.Text("Rename character"),
            ("Rename", "stage set") => Localizable.Text("Rename stage set"),
            ("Rename", "PostFX") => Localizable.Text("Rename PostFX"),
            ("Edit", "character") => Localizable.Text("Edit character"),
            ("Edit", "stage set") => Localizable.Text("Edit stage set"),
            ("Edit", "post effect") => Localizable.Text("Edit post effect"),
            ("Delete", "campaign") => Localizable.Text("Delete campaign"),
            ("Delete", "encounter") => Localizable.Text("Delete encounter"),
            ("Delete", "chapter") => Localizable.Text("Delete chapter"),
            ("Delete", "character") => Localizable.Text("Delete character"),
            ("Delete", "stage set") => Localizable.Text("Delete stage set"),
            ("Delete", "PostFX") => Localizable.Text("Delete PostFX"),
            _ => verb + " " + actionNoun,
        });

        /// <summary>
        /// A leaf with no delete, rename, copy or edit action, so CreateNode gives it no action
        /// buttons; only its click runs.
        /// </summary>
        private VisualElement NewItemRow(string label, Action onClick)
        {
            var row = CreateNode(label, isLeaf: true, expanded: false, selected: false,
                onLabelClick: onClick, onToggle: null, actionNoun: "campaign");
            row.AddToClassList("campaign-node--new");
            return row;
        }

        /// <summary>The encounter's chapter id, or null when it names no chapter of the campaign.</summary>
        private static string ChapterIdOf(CampaignSummaryDto campaign, EncounterDto encounter)
        {
            var chapterId = encounter?.chapter_id;
            return chapterId != null && FindById(campaign?.chapters, chapterId, c => c.id) != null
                ? chapterId : null;
        }

        /// <summary>
        /// Single box per row:
        ///   [label + icons only]                 — group header (leaf=false, no onToggle)
        ///   [v] [label    ] [icons]              — group header (leaf=false, onToggle set)
        ///   [label + icons]                      — leaf node (leaf=true)
        ///
        /// rowIcons: icon buttons placed on the right of the row. Each entry is
        /// (css class, tooltip, onClick).
        ///
        /// onEdit/deleteTooltip: instance rows show an edit icon before the remove x.
        /// </summary>
        private VisualElement CreateNode(
            string label,
            bool isLeaf,
            bool expanded,
            bool selected,
            Action onLabelClick,
            Action onToggle,
            Action onDelete = null,
            (string Icon, string Tooltip, Action OnClick)[] rowIcons = null,
            Action<string> onRename = null,
            bool rowToggles = true,
            Action onUp = null,
            string actionNoun = "campaign",
            Action onCopy = null,
            Action onEdit = null,
            string deleteTooltip = null)
        {
            var node = new VisualElement();
            node.AddToClassList("tree-node");
            if (isLeaf) node.AddToClassList("tree-node--leaf");
            // The collapsed class is applied only to branches; a leaf never shows as collapsed.
            if (!isLeaf && !expanded) node.AddToClassList("tree-node--collapsed");
            if (selected) node.AddToClassList("tree-node--selected");

            var row = new VisualElement();
            row.AddToClassList("tree-node__row");

            // A branch with no onToggle still gets a chevron element, but the chevron has no
            // handler or tooltip.
            bool toggleable = !isLeaf && onToggle != null;
            // The up button takes the chevron's place entirely, so the active campaign row has no
            // chevron.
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
                if (toggleable)
                {
                    toggle.tooltip = expanded ? _languageStore.Translate("Collapse") : _languageStore.Translate("Expand");
                    toggle.RegisterCallback<ClickEvent>(evt =>
                    {
                        // Stops the row's click handler from also running. With rowToggles that
                        // handler would toggle a second time, cancelling the first.
                        evt.StopPropagation();
                        onToggle();
                    });
                }
                row.Add(toggle);
            }

            var labelEl = new Label(label);
            labelEl.AddToClassList("tree-node__label");
            row.Add(labelEl);

            // Only branches with an onToggle and rowToggles true expand on a row click.
            bool toggleOnClick = toggleable && rowToggles;
            if (toggleOnClick || onLabelClick != null)
            {
                row.RegisterCallback<ClickEvent>(_ =>
                {
                    // A drag release is followed by a click on the same row. ConsumeClick reports
                    // it once, so a drop does not also select or toggle.
                    if (_treeDrag.ConsumeClick()) return; // a drag dropped, not a click
                    // Toggling runs first and rebuilds the tree at once; the label action then
                    // raises its event.
                    if (toggleOnClick) onToggle();
                    onLabelClick?.Invoke();
                });
            }

            // Any one of the four actions gives the row an actions container. The buttons appear
            // in the order copy, rename, edit, delete.
            bool instanceRow = onCopy != null || onRename != null || onEdit != null || onDelete != null;
            if (instanceRow)
            {
                var actions = new VisualElement();
                actions.AddToClassList("campaign-node__actions");
                if (onCopy != null)
                {
                    var copyBtn = new Button();
                    copyBtn.AddToClassList("campaign-node__action");
                    copyBtn.AddToClassList("campaign-node__copy");
                    copyBtn.RegisterCallback<ClickEvent>(evt =>
                    {
                        evt.StopPropagation();
                        onCopy();
                    });
                    _tooltip.Attach(copyBtn, NodeActionTooltip("Copy", actionNoun));
                    actions.Add(copyBtn);
                }

                if (onRename != null)
                {
                    var renameBtn = new Button();
                    renameBtn.AddToClassList("campaign-node__action");
                    renameBtn.AddToClassList("campaign-node__edit");
                    renameBtn.RegisterCallback<ClickEvent>(evt =>
                    {
                        evt.StopPropagation();
                        // Rename swaps the row's label for a text box in place. The rename button
                        // shares the edit button's style class.
                        BeginInlineRename(row, labelEl, label, "campaign-node__rename", onRename);
                    });
                    _tooltip.Attach(renameBtn, NodeActionTooltip("Rename", actionNoun));
                    actions.Add(renameBtn);
                }

                if (onEdit != null)
                {
                    var editBtn = new Button();
                    editBtn.AddToClassList("campaign-node__action");
                    editBtn.AddToClassList("campaign-node__edit");
                    editBtn.RegisterCallback<ClickEvent>(evt =>
                    {
                        evt.StopPropagation();
                        onEdit();
                    });
                    _tooltip.Attach(editBtn, NodeActionTooltip("Edit", actionNoun));
                    actions.Add(editBtn);
                }

                if (onDelete != null)
                {
                    var deleteBtn = new Button { text = "x" };
                    deleteBtn.AddToClassList("campaign-node__action");
                    deleteBtn.AddToClassList("campaign-node__delete");
                    deleteBtn.RegisterCallback<ClickEvent>(evt =>
                    {
                        evt.StopPropagation();
                        onDelete();
                    });
                    // Encounter item rows pass their own remove-from-encounter text here; other
                    // rows use the generic delete text.
                    _tooltip.Attach(deleteBtn, deleteTooltip ?? NodeActionTooltip("Delete", actionNoun));
                    actions.Add(deleteBtn);
                }
                row.Add(actions);
            }

            if (rowIcons != null && rowIcons.Length > 0)
            {
                var icons = new VisualElement();
                icons.AddToClassList("campaign-node__icons");
                // The trailing class is added only when the row also has action buttons.
                if (instanceRow) icons.AddToClassList("campaign-node__icons--trailing");
                foreach (var (icon, tooltip, onClick) in rowIcons)
                {
                    var iconBtn = new Button();
                    iconBtn.AddToClassList("campaign-node__icon");
                    iconBtn.AddToClassList(icon);
                    iconBtn.RegisterCallback<ClickEvent>(evt =>
                    {
                        evt.StopPropagation();
                        onClick();
                    });
                    _tooltip.Attach(iconBtn, tooltip);
                    icons.Add(iconBtn);
                }
                row.Add(icons);
            }

            node.Add(row);
            return node;
        }

        private static VisualElement CreateChildren(bool expanded)
        {
            var children = new VisualElement();
            children.AddToClassList("tree-node__children");
            if (!expanded) children.AddToClassList("tree-node__children--collapsed");
            return children;
        }

        /// <summary>
        /// HashSet.Add returns false when the key is already present, which turns the call into a
        /// removal. Only the tree is rebuilt; the content panel stays as it is.
        /// </summary>
        private void ToggleExpanded(string key)
        {
            if (!_expanded.Add(key)) _expanded.Remove(key);
            RebuildTree();
        }

        /// <summary>
        /// Only the content is rebuilt, because hidden state shows only in the content grids. An
        /// empty id is ignored.
        /// </summary>
        private void ToggleHidden(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return;
            if (!_hiddenItems.Add(itemId)) _hiddenItems.Remove(itemId);
            RebuildContent();
        }

        /// <summary>
        /// For a scene sub-item with a studio item_id, the studio is told first, based on the state
        /// before the flip below. Other items change only locally.
        /// </summary>
        private void ToggleItemVisibility(ICampaignItem item, CampaignEntity entity)
        {
            if (IsSceneSubItem(entity))
            {
                var subItem = item as CampaignItemDto;
                if (subItem != null && !string.IsNullOrEmpty(subItem.item_id))
                {
                    // True when the item is about to become hidden, because `_hiddenItems` has not
                    // been flipped yet.
                    bool hidden = !_hiddenItems.Contains(item.id);
                    ItemVisibilityToggled?.Invoke(subItem.item_id, hidden);
                    if (hidden) _hiddenSubItemItemId[item.id] = subItem.item_id;
                    else _hiddenSubItemItemId.Remove(item.id);
                }
            }
            ToggleHidden(item.id);
        }

        /// <summary>
        /// Unhides any hidden items the preset uses, rebuilding the content when one changed, and
        /// then asks for the preset to load.
        /// </summary>
        private void LoadPreset(EquippableGroupDto preset)
        {
            if (UnhideItemsInPreset(preset)) RebuildContent();
            PresetLoadRequested?.Invoke(preset);
        }

        /// <summary>Loading a preset surfaces any scene items it uses that were hidden.</summary>
        private bool UnhideItemsInPreset(EquippableGroupDto preset)
        {
            // Nothing to do when the preset has no saved_auras or no hidden sub-items are tracked.
            if (preset?.saved_auras == null || _hiddenSubItemItemId.Count == 0) return false;
            var presetItemIds = new HashSet<string>();
            foreach (var kv in preset.saved_auras)
            {
                // Collects every non-empty item_id across all aura lists, skipping null lists and
                // null entries.
                if (kv.Value == null) continue;
                foreach (var d in kv.Value)
                    if (!string.IsNullOrEmpty(d?.item_id)) presetItemIds.Add(d.item_id);
            }
            if (presetItemIds.Count == 0) return false;

            bool changed = false;
            // Loops over a copy of the keys so that entries can be removed from the dictionary
            // inside the loop.
            foreach (var localId in new List<string>(_hiddenSubItemItemId.Keys))
            {
                if (presetItemIds.Contains(_hiddenSubItemItemId[localId]))
                {
                    _hiddenItems.Remove(localId);
                    _hiddenSubItemItemId.Remove(localId);
                    changed = true;
                }
            }
            return changed;
        }

        private static bool IsSceneSubItem(CampaignEntity entity) =>
            entity == CampaignEntity.Person || entity == CampaignEntity.Equipment ||
            entity == CampaignEntity.LocationPiece || entity == CampaignEntity.Effect;

        // Raises only the selection event; call sites that also load pair it with LoadPreset.
        private void Select(CampaignNodeKind kind, string campaignId, string itemId) =>
            NodeSelected?.Invoke(new CampaignSelection
            {
                Kind = kind,
                CampaignId = campaignId,
                ItemId = itemId,
            });

        /// <summary>
        /// All three parts must match. Campaign and section nodes pass a null itemId, matching
        /// selections whose ItemId is null.
        /// </summary>
        private bool IsSelected(CampaignNodeKind kind, string campaignId, string itemId)
        {
            var s = _state.Selection;
            return s != null && s.Kind == kind && s.CampaignId == campaignId && s.ItemId == itemId;
        }

        /// <summary>
        /// Examples for campaign "c1": "c1/libs", "c1/chapter/ch2", "c1/encounter/e3". The campaign
        /// node itself uses the plain "c1".
        /// </summary>
        private static string NodeKey(string campaignId, string section) => campaignId + "/" + section;
        private static string LibrariesKey(string campaignId) => NodeKey(campaignId, "libs");
        private static string ChapterKey(string campaignId, string chapterId) =>
            NodeKey(campaignId, "chapter/" + chapterId);
        private static string EncounterKey(string campaignId, string encounterId) =>
            NodeKey(campaignId, "encounter/" + encounterId);

        /// <summary>
        /// Each item kind maps to the same key as its All* section, so ExpandToSelection opens the
        /// section that holds the selected item. Other kinds give null.
        /// </summary>
        private static string SectionKey(string campaignId, CampaignNodeKind kind) => kind switch
        {
            CampaignNodeKind.AllCharacters or CampaignNodeKind.Character => NodeKey(campaignId, "chars"),
            CampaignNodeKind.AllLocations or CampaignNodeKind.Location => NodeKey(campaignId, "locs"),
            CampaignNodeKind.AllPostFx or CampaignNodeKind.PostFx => NodeKey(campaignId, "postfx"),
            _ => null,
        };

        /// <summary>
        /// With an active campaign only that campaign is listed, whatever the search. If its id is
        /// not in the list, the result is empty and the "No campaigns" placeholder appears.
        /// </summary>
        private List<CampaignSummaryDto> VisibleCampaigns()
        {
            var campaigns = new List<CampaignSummaryDto>();
            if (!string.IsNullOrEmpty(_state.ActiveCampaignId))
            {
                foreach (var campaign in _state.Campaigns)
                    if (campaign.id == _state.ActiveCampaignId) campaigns.Add(campaign);
                return campaigns;
            }

            foreach (var campaign in _state.Campaigns)
                if (CampaignMatchesSearch(campaign)) campaigns.Add(campaign);
            return campaigns;
        }

        /// <summary>
        /// A campaign stays in the list when its name, or the name of any character, stage set,
        /// post FX, encounter or chapter, contains the query. A blank or whitespace query keeps
        /// every campaign.
        /// </summary>
        private bool CampaignMatchesSearch(CampaignSummaryDto campaign)
        {
            if (string.IsNullOrEmpty(_state.SearchQuery?.Trim())) return true;
            if (MatchesSearch(campaign.name)) return true;
            if (AnyNameMatches(campaign.characters, c => c.name)) return true;
            if (AnyNameMatches(campaign.locations, l => l.name)) return true;
            if (AnyNameMatches(campaign.post_fx, p => p.name)) return true;
            if (AnyNameMatches(campaign.encounters, e => e.name)) return true;
            return AnyNameMatches(campaign.chapters, c => c.name);
        }

        private bool AnyNameMatches<T>(IReadOnlyList<T> items, Func<T, string> nameOf)
        {
            if (items == null) return false;
            foreach (var item in items)
                if (MatchesSearch(nameOf(item))) return true;
            return false;
        }

        /// <summary>
        /// A whitespace-only query counts as no search.
        /// </summary>
        private bool IsSearching() => !string.IsNullOrEmpty(_state.SearchQuery?.Trim());

        /// <summary>
        /// Case-insensitive substring test on the trimmed query. For example, "dra" matches "Dragon
        /// Lair". A null name never matches a real query.
        /// </summary>
        private bool MatchesSearch(string name)
        {
            string query = _state.SearchQuery?.Trim();
            if (string.IsNullOrEmpty(query)) return true;
            return name != null && name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Entity/character search: match the campaign name or the child item name.</summary>
        private bool ItemMatchesSearch(CampaignSummaryDto campaign, string itemName)
        {
            if (!IsSearching()) return true;
            if (campaign != null && MatchesSearch(campaign.name)) return true;
            return MatchesSearch(itemName);
        }

        /// <summary>
        /// Applies the tree's item filter to the All* grids, so the content panel shows the same
        /// items the tree does.
        /// </summary>
        private List<T> FilterBySearch<T>(CampaignSummaryDto campaign, IReadOnlyList<T> items, Func<T, string> nameOf)
        {
            var filtered = new List<T>();
            if (items == null) return filtered;
            foreach (var item in items)
                if (ItemMatchesSearch(campaign, nameOf(item))) filtered.Add(item);
            return filtered;
        }

        // ---- content panel --------------------------------------------------

        private void RebuildContent()
        {
            // When the shown encounter or chapter panel still matches the selection, it is updated
            // in place and nothing is torn down.
            if (TryRefreshEncounterPanel() || TryRefreshChapterPanel()) return;
            _contentBody.Clear();
            // Cleared with the content, so CommitDetailFields no longer reads fields that have
            // left the screen.
            _encounterPanel = null;
            _chapterPanel = null;
            _subtitle.text = string.Empty;

            var sel = _state.Selection ?? new CampaignSelection();
            var campaign = FindById(_state.Campaigns, sel.CampaignId, c => c.id);
            // No selection, or a campaign id that is no longer in the state, shows the general
            // hint.
            if (sel.Kind == CampaignNodeKind.None || campaign == null)
            {
                _title.text = _languageStore.Translate("Campaign");
                AddHint(_languageStore.Translate("Choose a campaign to manage its characters, stage sets, and encounters."));
                return;
            }

            // The default subtitle names the campaign. The Campaign case overrides it.
            _subtitle.text = "  - " + campaign.name;

            switch (sel.Kind)
            {
                case CampaignNodeKind.Campaign:
                    _title.text = campaign.name;
                    _subtitle.text = "  - " + _languageStore.Translate("Campaign");
                    AddNotesSection(campaign);
                    break;

                // For All* sections a thumb click loads the item's preset. BuildItemThumbs prefers
                // preset loading for these entities, so the detailKind passed here is not reached.
                case CampaignNodeKind.AllCharacters:
                    _title.text = _languageStore.Translate("All Characters");
                    AddSingleBoxCluster(_languageStore.Translate("Characters"), "campaign-cluster-icon--characters",
                        new CampaignAddRequest { Entity = CampaignEntity.Character, CampaignId = campaign.id },
                        BuildItemThumbs(FilterBySearch(campaign, campaign.characters, c => c.name),
                            CampaignEntity.Character, _languageStore.Translate("Character"), campaign.id, null, detailKind: CampaignNodeKind.Character,
                            renameable: true),
                        ClusterAdd.Clear);
                    break;

                case CampaignNodeKind.Character:
                    var ch = FindById(campaign.characters, sel.ItemId, c => c.id);
                    // An item that vanished from the state keeps the campaign name as title and
                    // shows a hint instead of the cluster.
                    if (ch == null) { _title.text = campaign.name; AddHint(_languageStore.Translate("This character no longer exists.")); break; }
                    _title.text = ch.name;
                    AddCharacterCluster(campaign, ch);
                    break;

                case CampaignNodeKind.AllLocations:
                    _title.text = _languageStore.Translate("All StageSets");
                    AddSingleBoxCluster(_languageStore.Translate("Stage Set"), "campaign-cluster-icon--stage-set",
                        new CampaignAddRequest { Entity = CampaignEntity.Location, CampaignId = campaign.id },
                        BuildItemThumbs(FilterBySearch(campaign, campaign.locations, l => l.name), CampaignEntity.Location, _languageStore.Translate("Stage Set"),
                            campaign.id, null, detailKind: CampaignNodeKind.Location, renameable: true),
                        ClusterAdd.Clear);
                    break;

                case CampaignNodeKind.Location:
                    var lo = FindById(campaign.locations, sel.ItemId, l => l.id);
                    if (lo == null) { _title.text = campaign.name; AddHint(_languageStore.Translate("This stage set no longer exists.")); break; }
                    _title.text = lo.name;
                    AddStageSetCluster(campaign, lo);
                    break;

                case CampaignNodeKind.AllPostFx:
                    _title.text = _languageStore.Translate("All PostFX");
                    AddSingleBoxCluster(_languageStore.Translate("PostFX"), "campaign-cluster-icon--postfx",
                        new CampaignAddRequest { Entity = CampaignEntity.PostFx, CampaignId = campaign.id },
                        BuildItemThumbs(FilterBySearch(campaign, campaign.post_fx, p => p.name), CampaignEntity.PostFx, _languageStore.Translate("PostFX"), campaign.id, null, detailKind: CampaignNodeKind.PostFx,
                            renameable: true),
                        ClusterAdd.Clear);
                    break;

                case CampaignNodeKind.PostFx:
                    var pf = FindById(campaign.post_fx, sel.ItemId, p => p.id);
                    if (pf == null) { _title.text = campaign.name; AddHint(_languageStore.Translate("This post-FX preset no longer exists.")); break; }
                    _title.text = pf.name;
                    AddPostFxCluster(campaign, pf);
                    break;

                case CampaignNodeKind.Encounter:
                    var enc = FindById(campaign.encounters, sel.ItemId, e => e.id);
                    if (enc == null) { _title.text = campaign.name; AddHint(_languageStore.Translate("This encounter no longer exists.")); break; }
                    _title.text = enc.name;
                    AddEncounterPanel(campaign, enc);
                    break;

                case CampaignNodeKind.Chapter:
                    var chapter = FindById(campaign.chapters, sel.ItemId, c => c.id);
                    if (chapter == null) { _title.text = campaign.name; AddHint(_languageStore.Translate("This chapter no longer exists.")); break; }
                    _title.text = chapter.name;
                    AddChapterPanel(campaign, chapter);
                    break;
            }
        }

        /// <summary>
        /// Every cluster goes into one grid inside one cluster container, appended to the content
        /// body.
        /// </summary>
        private void AddCluster(params VisualElement[] boxes)
        {
            var cluster = new VisualElement();
            cluster.AddToClassList("campaign-cluster");
            var grid = new VisualElement();
            grid.AddToClassList("campaign-cluster-grid");
            foreach (var box in boxes) grid.Add(box);
            cluster.Add(grid);
            _contentBody.Add(cluster);
        }

        /// <summary>One box for a single-category cluster, laid out as a four-column grid.</summary>
        private void AddSingleBoxCluster(string title, string iconModifier, CampaignAddRequest addRequest,
            List<VisualElement> thumbs, ClusterAdd addMode = ClusterAdd.ImportOnly,
            CampaignEditRequest editRequest = null)
        {
            AddCluster(BuildClusterBox(title, iconModifier, null, addRequest, thumbs, gridCols: 4, addMode: addMode, editRequest: editRequest));
        }

        /// <summary>
        /// Even-division grid for a scrolling cluster box. Cells are fit to the scroll viewport's own
        /// width and height on every geometry change, so the scrollbar and padding are already
        /// accounted for: <c>cols</c> tiles per row and, when <paramref name="rows"/> is set, that many
        /// rows before the box scrolls.
        /// </summary>
        private static void ApplyGridSizing(ScrollView box, int cols, int rows)
        {
            float lastWidth = -1f;
            float lastHeight = -1f;
            box.contentViewport.RegisterCallback<GeometryChangedEvent>(evt =>
            {
                float viewport = evt.newRect.width;
                float viewportHeight = evt.newRect.height;
                // A zero-sized viewport before layout is ignored.
                if (viewport <= 0f || viewportHeight <= 0f) return;

                // Example: a 440 px viewport with 4 columns gives floor(110 - 30) = 80 px cells.
                float cellWidth = Mathf.Floor(viewport / cols - 30f);
                // Example: a 300 px high viewport with 2 rows gives floor(150 - 20) = 130 px. With
                // rows at 0 the cell is square.
                float cellHeight = rows > 0 ? Mathf.Floor(viewportHeight / rows - 20f) : cellWidth;
                if (cellWidth < 1f || cellHeight < 1f) return;
                // The children's styles are written only when the computed size changes.
                if (cellWidth == lastWidth && cellHeight == lastHeight) return;
                lastWidth = cellWidth;
                lastHeight = cellHeight;

                // Includes the add/edit tile: it is a child of the same container.
                foreach (var thumb in box.contentContainer.Children())
                {
                    thumb.style.width = cellWidth;
                    thumb.style.height = cellHeight;
                }
            });
        }

        /// <summary>
        /// The panel object is stored before it is laid out. TryRefreshEncounterPanel and
        /// CommitDetailFields later work on the same DetailField instances.
        /// </summary>
        private void AddEncounterPanel(CampaignSummaryDto campaign, EncounterDto encounter)
        {
            var root = new VisualElement();
            root.AddToClassList("campaign-encounter");

            var panel = new EncounterPanel
            {
                CampaignId = campaign.id,
                EncounterId = encounter.id,
                Root = root,
                Name = NewDetailField(encounter.name, _languageStore.Translate("Encounter name"), multiline: false, "campaign-encounter-field--name"),
                Description = NewDetailField(encounter.description, _languageStore.Translate("Add a description"), multiline: true, "campaign-encounter-field--description"),
                Notes = NewDetailField(encounter.notes, _languageStore.Translate("Add notes"), multiline: true, "campaign-encounter-field--notes"),
                Encounter = encounter,
            };
            _encounterPanel = panel;
            LayOutEncounterPanel(panel);
            _contentBody.Add(root);
        }

        /// <summary>
        /// Two modes on the same panel: play (the rosters with only the notes beside them) or
        /// details (the rosters with name, description and notes).
        /// </summary>
        private void LayOutEncounterPanel(EncounterPanel panel)
        {
            bool playing = !_encounterDetailsShown;
            var root = panel.Root;
            root.Clear();
            root.EnableInClassList("campaign-encounter--playing", playing);

            var side = new VisualElement();
            side.AddToClassList("campaign-encounter-side");
            side.Add(BuildEncounterDetailsButton(panel, !playing));

            var rosters = new ScrollView(ScrollViewMode.Vertical);
            rosters.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            rosters.AddToClassList("campaign-encounter-rosters");
            side.Add(rosters);
            // Replaced on every layout, since the old scroll view was removed by the Clear above.
            panel.Rosters = rosters.contentContainer;
            FillEncounterRosters(panel);
            root.Add(side);

            // In play mode only the notes field is placed. The name and description fields stay
            // detached until details mode is shown again.
            root.Add(BuildDetailsBox(panel.Name, panel.Description, panel.Notes, notesOnly: playing));
        }

        /// <summary>
        /// Refreshes the open encounter panel when something else's event rebuilt the tree.
        /// Must refresh the instance already on screen: recreating the panel would discard an
        /// unsaved edit.
        /// </summary>
        private bool TryRefreshEncounterPanel()
        {
            var panel = _encounterPanel;
            var sel = _state.Selection;
            // The parent check fails once the content body has been cleared, which forces a full
            // rebuild.
            if (panel == null || panel.Root.parent != _contentBody || sel == null) return false;
            if (sel.Kind != CampaignNodeKind.Encounter || sel.CampaignId != panel.CampaignId ||
                sel.ItemId != panel.EncounterId) return false;

            var campaign = FindById(_state.Campaigns, sel.CampaignId, c => c.id);
            var encounter = FindById(campaign?.encounters, sel.ItemId, e => e.id);
            // A vanished encounter returns false, so RebuildContent rebuilds the content and shows
            // the no-longer-exists hint.
            if (encounter == null) return false;

            _title.text = encounter.name;
            _subtitle.text = "  - " + campaign.name;
            // Refresh updates each field's saved value but leaves text being edited, or edited and
            // unsaved, in place.
            panel.Name.Refresh(encounter.name);
            panel.Description.Refresh(encounter.description);
            panel.Notes.Refresh(encounter.notes);

            // The lists are compared by reference. A new list instance in the new state counts as
            // changed even with equal contents and rebuilds the tiles. Otherwise only the
            // highlights are updated.
            bool rosterChanged = encounter.characters != panel.Encounter.characters ||
                encounter.stage_set != panel.Encounter.stage_set ||
                encounter.post_fx != panel.Encounter.post_fx ||
                encounter.post_fx_clear_index != panel.Encounter.post_fx_clear_index;
            // Updated in either case, so the next refresh compares against this state.
            panel.Encounter = encounter;
            if (rosterChanged) FillEncounterRosters(panel);
            else ApplyActiveItems(panel);
            return true;
        }

        private void FillEncounterRosters(EncounterPanel panel)
        {
            var encounter = panel.Encounter;
            var container = panel.Rosters;
            // Emptied before BuildEncounterRoster fills it again with the new tiles.
            panel.ItemTiles.Clear();

            // The add tile opens the catalog locked to this entity, so one tap adds to this encounter.
            var characters = BuildEncounterRoster(panel, CampaignEntity.Character,
                _languageStore.Translate("Characters"), "campaign-cluster-icon--characters", encounter.characters);
            var stageSet = BuildEncounterRoster(panel, CampaignEntity.Location,
                _languageStore.Translate("Stage Set"), "campaign-cluster-icon--stage-set", encounter.stage_set);
            var postFx = BuildEncounterRoster(panel, CampaignEntity.PostFx,
                _languageStore.Translate("PostFX"), "campaign-cluster-icon--postfx", encounter.post_fx,
                CampaignStore.EncounterClearIndex(encounter));
            characters.AddToClassList("campaign-encounter-roster--first");
            postFx.AddToClassList("campaign-encounter-roster--last");
            // The old rosters are removed only after the new ones are built.
            container.Clear();
            container.Add(characters);
            container.Add(stageSet);
            container.Add(postFx);
            ApplyActiveItems(panel);
        }

        /// <summary>Highlights the rows of the entities loaded in the playing encounter.</summary>
        private void ApplyActiveItems(EncounterPanel panel)
        {
            foreach (var (id, tile) in panel.ItemTiles)
                tile.EnableInClassList("campaign-encounter-roster__item--active", _activeItemIds.Contains(id));
        }

        private void ApplyActiveTreeRows()
        {
            foreach (var (id, row) in _encounterItemRows)
                row.EnableInClassList("campaign-node--active", _activeItemIds.Contains(id));
        }

        /// <summary>
        /// One encounter category for the middle panel: a small icon plus one tile per item, and an
        /// optional clear tile among them.
        /// </summary>
        private VisualElement BuildEncounterRoster(EncounterPanel panel, CampaignEntity entity, string title,
            string iconModifier, IReadOnlyList<ICampaignItem> items, int clearAt = -1)
        {
            string campaignId = panel.CampaignId;
            string encounterId = panel.EncounterId;

            var roster = new VisualElement();
            roster.AddToClassList("campaign-encounter-roster");

            var icon = new VisualElement();
            icon.AddToClassList("campaign-cluster-icon");
            icon.AddToClassList(iconModifier);
            icon.AddToClassList("campaign-encounter-roster__icon");
            _tooltip.Attach(icon, title);
            roster.Add(icon);

            // Moves are reported as indices into the shared slot order, which includes the clear
            // tile. Example: items [A, B] with the clear tile at 1 give slots A, clear, B.
            // Dragging B onto A reports From 2, To 0.
            var slots = new RosterReorder(panel.Root,
                (from, to) => EncounterItemMoved?.Invoke(new EncounterMoveRequest
                {
                    CampaignId = campaignId,
                    EncounterId = encounterId,
                    Entity = entity,
                    From = from,
                    To = to,
                }));

            if (items != null)
            {
                var childNoun = EncounterChildNoun(entity);
                foreach (var item in items)
                {
                    var tile = BuildEncounterRosterItem(item, iconModifier);
                    // The edit and remove buttons sit inside the tile. RosterReorder ignores
                    // presses on buttons, so these clicks never start a drag.
                    tile.Add(BuildRosterItemAction("campaign-encounter-roster__action--edit", string.Empty,
                        NodeActionTooltip("Edit", childNoun), () => EditRequested?.Invoke(
                            new CampaignEditRequest
                            {
                                Entity = entity,
                                CampaignId = campaignId,
                                TargetId = item.id,
                                TargetName = item.name,
                                EncounterId = encounterId
                            })));
                    tile.Add(BuildRosterItemAction("campaign-encounter-roster__action--remove", "x",
                        RemoveFromEncounterTooltip(childNoun), () =>
                            RemoveRequested?.Invoke(new CampaignRemoveRequest
                            {
                                Entity = entity,
                                CampaignId = campaignId,
                                EncounterId = encounterId,
                                ItemId = item.id,
                                ItemName = item.name,
                            })));
                    _tooltip.Attach(tile, item.name + "\n" + ReorderHint);
                    // A plain click loads the item's preset (unless it is hidden) without changing
                    // the selection. The ghost is a fresh copy of the tile without its buttons.
                    slots.Add(tile, click: () => LoadItem(item),
                        buildGhost: () => BuildEncounterRosterItem(item, iconModifier));
                    panel.ItemTiles.Add((item.id, tile));
                }
            }

            // The clear tile closes the category and sits in its order, not with the add tile.
            if (clearAt >= 0)
            {
                var kind = SectionKindFor(entity);
                var clearTile = BuildEncounterRosterClear();
                _tooltip.Attach(clearTile, ClearTooltip(kind) + "\n" + ReorderHint);
                // Insert clamps the index to the slot count, so an index beyond the last item puts
                // the clear tile at the end.
                slots.Insert(clearAt, clearTile,
                    click: () => ClearCategoryRequested?.Invoke(kind),
                    buildGhost: BuildEncounterRosterClear);
            }

            // The add button is kept out of the slots, so it can be neither dragged nor dropped
            // on.
            var add = new Button { text = "+" };
            add.AddToClassList("campaign-encounter-roster__add");
            add.clicked += () => ImportRequested?.Invoke(new CampaignAddRequest
            {
                Entity = entity,
                CampaignId = campaignId,
                EncounterId = encounterId,
            });
            _tooltip.Attach(add, ImportTooltip(entity));

            // The first slot sits in the default square; the rest, ending with the add tile, fill the list.
            var slotList = new List<VisualElement>(slots.Slots) { add };

            var defaultSquare = new VisualElement();
            defaultSquare.AddToClassList("campaign-encounter-roster__default");
            // With no items and no clear tile, the add button itself becomes the first slot in the
            // default square.
            defaultSquare.Add(slotList[0]);
            roster.Add(defaultSquare);

            var extra = new VisualElement();
            extra.AddToClassList("campaign-encounter-roster__list");
            for (int i = 1; i < slotList.Count; i++) extra.Add(slotList[i]);
            roster.Add(extra);

            return roster;
        }

        /// <summary>
        /// Returns the nouns that AddEncounterChildren also uses, so both views resolve the same
        /// tooltips.
        /// </summary>
        private static string EncounterChildNoun(CampaignEntity entity) => entity switch
        {
            CampaignEntity.Location => "stage set",
            CampaignEntity.PostFx => "post effect",
            _ => "character",
        };

        private Button BuildRosterItemAction(string modifier, string text, string tooltip, Action onClick)
        {
            var button = new Button(onClick) { text = text };
            button.AddToClassList("campaign-encounter-roster__action");
            button.AddToClassList(modifier);
            _tooltip.Attach(button, tooltip);
            return button;
        }

        /// <summary>
        /// Shows the item's icon image when it has a URL; otherwise shows the category glyph. The
        /// same builder produces the drag ghost.
        /// </summary>
        private VisualElement BuildEncounterRosterItem(ICampaignItem item, string iconModifier)
        {
            var tile = new VisualElement();
            tile.AddToClassList("campaign-encounter-roster__item");

            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            if (!string.IsNullOrEmpty(item.icon_url))
            {
                icon.AddToClassList("cover-fill");
                _thumbnails.Apply(icon, item.icon_url);
            }
            else
            {
                icon.AddToClassList("campaign-cluster-icon");
                icon.AddToClassList(iconModifier);
                icon.AddToClassList("campaign-encounter-roster__glyph");
            }
            tile.Add(icon);

            // Ring drawn over the glyph or the cover-fill image.
            var ring = new VisualElement { pickingMode = PickingMode.Ignore };
            ring.AddToClassList("campaign-encounter-roster__ring");
            tile.Add(ring);
            return tile;
        }

        private static VisualElement BuildEncounterRosterClear()
        {
            var tile = new VisualElement();
            tile.AddToClassList("campaign-encounter-roster__clear");

            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("campaign-cluster-add__icon");
            icon.AddToClassList("campaign-cluster-add__icon--clear");
            tile.Add(icon);
            return tile;
        }

        /// <summary>The button that swaps the middle panel between play and details mode.</summary>
        private VisualElement BuildEncounterDetailsButton(EncounterPanel panel, bool detailsShown)
        {
            var button = new Button();
            button.AddToClassList("campaign-encounter-details-btn");
            button.EnableInClassList("campaign-encounter-details-btn--open", detailsShown);

            var pad = new VisualElement { pickingMode = PickingMode.Ignore };
            pad.AddToClassList("campaign-encounter-details-btn__pad");
            button.Add(pad);

            var arrow = new VisualElement { pickingMode = PickingMode.Ignore };
            arrow.AddToClassList("campaign-encounter-details-btn__arrow");
            button.Add(arrow);

            button.clicked += () =>
            {
                _encounterDetailsShown = !detailsShown;
                LayOutEncounterPanel(panel);
            };
            _tooltip.Attach(button, detailsShown ? _languageStore.Translate("Hide the encounter details") : _languageStore.Translate("Encounter details"));
            return button;
        }

        /// <summary>
        /// Empty or null lists load nothing, so that category keeps whatever is already loaded.
        /// </summary>
        private void LoadFirstItem(IReadOnlyList<ICampaignItem> items)
        {
            if (items == null || items.Count == 0) return;
            LoadItem(items[0]);
        }

        /// <summary>
        /// Items without a preset, and hidden items, are skipped.
        /// </summary>
        private void LoadItem(ICampaignItem item)
        {
            var preset = PresetOf(item);
            if (preset != null && !_hiddenItems.Contains(item.id)) LoadPreset(preset);
        }

        /// <summary>
        /// Chapters always show the full details layout; they have no rosters and no play mode.
        /// </summary>
        private void AddChapterPanel(CampaignSummaryDto campaign, ChapterDto chapter)
        {
            var nameField = NewDetailField(chapter.name, _languageStore.Translate("Chapter name"), multiline: false, "campaign-encounter-field--name");
            var descriptionField = NewDetailField(chapter.description, _languageStore.Translate("Add a description"), multiline: true, "campaign-encounter-field--description");
            var notesField = NewDetailField(chapter.notes, _languageStore.Translate("Add notes"), multiline: true, "campaign-encounter-field--notes");

            var root = new VisualElement();
            root.AddToClassList("campaign-chapter");
            root.Add(BuildDetailsBox(nameField, descriptionField, notesField, notesOnly: false));

            _chapterPanel = new ChapterPanel
            {
                CampaignId = campaign.id,
                ChapterId = chapter.id,
                Root = root,
                Name = nameField,
                Description = descriptionField,
                Notes = notesField,
            };
            _contentBody.Add(root);
        }

        /// <summary>Chapter twin of <see cref="TryRefreshEncounterPanel"/>; see that for why.</summary>
        private bool TryRefreshChapterPanel()
        {
            var panel = _chapterPanel;
            var sel = _state.Selection;
            if (panel == null || panel.Root.parent != _contentBody || sel == null) return false;
            if (sel.Kind != CampaignNodeKind.Chapter || sel.CampaignId != panel.CampaignId ||
                sel.ItemId != panel.ChapterId) return false;

            var campaign = FindById(_state.Campaigns, sel.CampaignId, c => c.id);
            var chapter = FindById(campaign?.chapters, sel.ItemId, c => c.id);
            // A removed chapter falls through to the full rebuild and its hint.
            if (chapter == null) return false;

            _title.text = chapter.name;
            _subtitle.text = "  - " + campaign.name;
            panel.Name.Refresh(chapter.name);
            panel.Description.Refresh(chapter.description);
            panel.Notes.Refresh(chapter.notes);
            return true;
        }

        /// <summary>
        /// Adding a field root here moves it out of its previous parent, so one DetailField can
        /// follow the panel between layouts.
        /// </summary>
        private VisualElement BuildDetailsBox(DetailField name, DetailField description, DetailField notes, bool notesOnly)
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

            var notesLabel = new Label(_languageStore.Translate("Notes"));
            notesLabel.AddToClassList("campaign-encounter-label");
            box.Add(name.Root);
            box.Add(description.Root);
            box.Add(notesLabel);
            box.Add(notes.Root);
            var popupFrame = new VisualElement { pickingMode = PickingMode.Ignore };
            popupFrame.AddToClassList("popup-frame");
            popupFrame.AddToClassList("popup-frame--full");
            box.Add(popupFrame);
            return box;
        }

        /// <summary>
        /// The edit lifecycle of one name / description / notes field. The field is read-only until
        /// editing begins (its edit icon or a double-click); Escape reverts, and leaving it commits.
        /// </summary>
        private sealed class DetailField
        {
            public VisualElement Root { get; init; }
            public TextField Input { get; init; }
            public Label Placeholder { get; init; }

            public bool Editing { get; private set; }

            /// <summary>
            /// Toggles only the read-only flag and a style class. Focus is handled by the callers.
            /// </summary>
            public void SetEditing(bool editing)
            {
                Editing = editing;
                Input.textEdition.isReadOnly = !editing;
                Root.EnableInClassList("campaign-encounter-field--editing", editing);
            }

            /// <summary>
            /// Example: Saved "Cave", input "Cave!" from typing, and the new state says "Lair".
            /// Saved becomes "Lair" but the input keeps "Cave!", which TakeChange will send later.
            /// </summary>
            public void Refresh(string value)
            {
                // Computed against the old saved value, before it is replaced.
                bool unsavedEdits = (Input.value ?? string.Empty) != Saved;
                Saved = value ?? string.Empty;
                // Never yank text out from under someone who is mid-typing.
                if (!unsavedEdits && !Editing) Input.SetValueWithoutNotify(Saved);
                UpdatePlaceholder();
            }

            /// <summary>
            /// Restores the saved text without raising a change event, then updates the placeholder
            /// by hand.
            /// </summary>
            public void Revert()
            {
                Input.SetValueWithoutNotify(Saved);
                UpdatePlaceholder();
            }

            /// <summary>The current value when it differs from the saved one, which it then becomes; null otherwise.</summary>
            public string TakeChange()
            {
                string current = Input.value ?? string.Empty;
                if (current == Saved) return null;
                Saved = current;
                return current;
            }

            /// <summary>
            /// The placeholder shows only while the input is empty.
            /// </summary>
            public void UpdatePlaceholder()
            {
                Placeholder.style.display = string.IsNullOrEmpty(Input.value)
                    ? DisplayStyle.Flex : DisplayStyle.None;
            }

            public string Saved { get; private set; } = string.Empty;
        }

        /// <summary>
        /// Shared name / description / notes editor. Held on both panels so the commit routing sees
        /// the same change-tracking instance that is shown on screen.
        /// </summary>
        private DetailField NewDetailField(string value, string placeholder, bool multiline, string modifier)
        {
            var wrapper = new VisualElement();
            wrapper.AddToClassList("campaign-encounter-field");
            wrapper.AddToClassList(modifier);

            var input = new TextField { multiline = multiline };
            input.AddToClassList("campaign-encounter-input");
            input.textSelection.selectAllOnFocus = false;
            input.textSelection.selectAllOnMouseUp = false; // click lands where the pointer is, not select-all
            if (multiline) input.verticalScrollerVisibility = ScrollerVisibility.Auto;
            wrapper.Add(input);

            var placeholderLabel = new Label(placeholder) { pickingMode = PickingMode.Ignore };
            placeholderLabel.AddToClassList("campaign-encounter-placeholder");
            wrapper.Add(placeholderLabel);

            // Edit icon: enters edit mode with the caret at the end.
            var editAffordance = new VisualElement();
            editAffordance.AddToClassList("campaign-encounter-field__edit");
            wrapper.Add(editAffordance);

            var field = new DetailField
            {
                Root = wrapper,
                Input = input,
                Placeholder = placeholderLabel,
            };
            // Made read-only first, so the initial value is set on a field that is not editing.
            field.SetEditing(false);
            // Input and Saved are both empty at this point, so Refresh counts no unsaved edit and
            // writes the value into the input.
            field.Refresh(value);

            editAffordance.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                BeginDetailFieldEdit(field, caretAtEnd: true);
            });
            _tooltip.Attach(editAffordance, _languageStore.Translate("Edit"));

            // TrickleDown lets the wrapper see the double press before the text field handles it.
            // The caret then stays where the press put it.
            wrapper.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.clickCount >= 2) BeginDetailFieldEdit(field, caretAtEnd: false);
            }, TrickleDown.TrickleDown);

            input.RegisterValueChangedCallback(_ => field.UpdatePlaceholder());
            // Focus-out is the single exit from editing. It makes the field read-only, then
            // commits now or after the pointer is released.
            input.RegisterCallback<FocusOutEvent>(_ =>
            {
                if (!field.Editing) return; // blurred without entering edit (e.g. when created unfocused)
                field.SetEditing(false);
                OnDetailFieldBlur();
            });
            // Keys are ignored while the field is not editing. Escape reverts before the blur, so
            // the commit finds that field unchanged. In a multiline field Enter is left alone and
            // inserts a line break.
            input.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (!field.Editing) return;
                bool commit = !multiline && (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter);
                if (evt.keyCode == KeyCode.Escape) field.Revert();
                else if (!commit) return;
                evt.StopPropagation();
                // Blurring raises the focus-out handler above, which ends the edit and commits.
                input.focusController?.focusedElement?.Blur();
            });
            return field;
        }

        /// <summary>
        /// A second start while already editing does nothing, so the caret is not moved again.
        /// </summary>
        private static void BeginDetailFieldEdit(DetailField field, bool caretAtEnd)
        {
            if (field.Editing) return;
            var input = field.Input;
            field.SetEditing(true);
            input.Focus();
            // Placing the caret is deferred to a later scheduler tick so it happens after
            // focusing. At the end for the edit icon; otherwise at the cursor index the field
            // already has.
            input.schedule.Execute(() =>
            {
                int at = caretAtEnd ? (input.value ?? string.Empty).Length : input.textSelection.cursorIndex;
                input.textSelection.SelectRange(at, at);
            });
        }

        private void OnDetailFieldBlur()
        {
            // Focus can leave by pointer (clicking away) without this being a press: wait for the next
            // release rather than committing mid-gesture.
            if (_pointerDown) { _detailCommitPending = true; return; }
            CommitDetailFields();
        }

        /// <summary>
        /// The commit is deferred to a later scheduler tick rather than run here, so the release
        /// that caused it finishes first.
        /// </summary>
        private void OnPointerReleased()
        {
            _pointerDown = false;
            if (_detailCommitPending) schedule.Execute(CommitDetailFields);
        }

        /// <summary>
        /// Commits whatever detail field changed. Runs on focus leave, before a tree/content
        /// rebuild and on dispose; only the fields that changed are sent, the rest stay null.
        /// </summary>
        private void CommitDetailFields()
        {
            // Cleared first, so a deferred commit that runs after a direct one finds nothing
            // pending.
            _detailCommitPending = false;
            var panel = _encounterPanel;
            if (panel != null && TakeDetailChanges(panel.Name, panel.Description, panel.Notes,
                    out var name, out var description, out var notes))
                EncounterDetailsSaved?.Invoke(new EncounterDetailsRequest
                {
                    CampaignId = panel.CampaignId,
                    EncounterId = panel.EncounterId,
                    Name = name,
                    Description = description,
                    Notes = notes,
                });
            var chapter = _chapterPanel;
            // The out variables are reused for the chapter's values.
            if (chapter != null && TakeDetailChanges(chapter.Name, chapter.Description, chapter.Notes,
                    out name, out description, out notes))
                ChapterDetailsSaved?.Invoke(new ChapterDetailsRequest
                {
                    CampaignId = chapter.CampaignId,
                    ChapterId = chapter.ChapterId,
                    Name = name,
                    Description = description,
                    Notes = notes,
                });
        }

        /// <summary>
        /// Takes the change from every field and returns whether any changed; unchanged fields come
        /// back null.
        /// </summary>
        private static bool TakeDetailChanges(DetailField nameField, DetailField descriptionField, DetailField notesField,
            out string name, out string description, out string notes)
        {
            // A blank or whitespace name is reverted to the saved one first. Example: "   " is
            // reverted, so name comes back null and the stored name is kept.
            if (string.IsNullOrWhiteSpace(nameField.Input.value)) nameField.Revert();
            // All three calls run unconditionally, so each field's saved value is updated even
            // when an earlier one changed.
            name = nameField.TakeChange();
            description = descriptionField.TakeChange();
            notes = notesField.TakeChange();
            return name != null || description != null || notes != null;
        }

        /// <summary>
        /// Two columns, person and equipment, each led by an edit tile that opens the character
        /// rather than an import tile. Their thumbs are not preset-loadable and have no detail
        /// kind, so a click does nothing; hide and remove still work.
        /// </summary>
        private void AddCharacterCluster(CampaignSummaryDto campaign, CampaignCharacterDto character)
        {
            var campaignId = campaign.id;
            var characterEdit = new CampaignEditRequest
            {
                Entity = CampaignEntity.Character,
                CampaignId = campaignId,
                TargetId = character.id,
                TargetName = character.name,
            };

            // ParentId is the character's id, so add and remove requests from these thumbs target
            // the character's parts.
            var personCol = BuildClusterBox(_languageStore.Translate("Person"), "campaign-cluster-icon--person",
                "campaign-grid-col--left",
                new CampaignAddRequest { Entity = CampaignEntity.Person, CampaignId = campaignId, ParentId = character.id },
                BuildItemThumbs(character.person, CampaignEntity.Person, _languageStore.Translate("Person"), campaignId, null, character.id),
                gridCols: 2, addMode: ClusterAdd.Edit, editRequest: characterEdit);
            var equipmentCol = BuildClusterBox(_languageStore.Translate("Equipment"), "campaign-cluster-icon--equipment",
                "campaign-grid-col--right",
                new CampaignAddRequest { Entity = CampaignEntity.Equipment, CampaignId = campaignId, ParentId = character.id },
                BuildItemThumbs(character.equipment, CampaignEntity.Equipment, _languageStore.Translate("Equipment"), campaignId, null, character.id),
                gridCols: 2, addMode: ClusterAdd.Edit, editRequest: characterEdit);
            AddCluster(personCol, equipmentCol);
        }

        /// <summary>One Stage Set, with the same left/right layout as a Character cluster.</summary>
        private void AddStageSetCluster(CampaignSummaryDto campaign, CampaignLocationDto location)
        {
            var campaignId = campaign.id;
            var locationEdit = new CampaignEditRequest
            {
                Entity = CampaignEntity.Location,
                CampaignId = campaignId,
                TargetId = location.id,
                TargetName = location.name,
            };

            var locationCol = BuildClusterBox(_languageStore.Translate("Location"), "campaign-cluster-icon--location",
                "campaign-grid-col--left",
                new CampaignAddRequest { Entity = CampaignEntity.LocationPiece, CampaignId = campaignId, ParentId = location.id },
                BuildItemThumbs(location.location, CampaignEntity.LocationPiece, _languageStore.Translate("Location"), campaignId, null, location.id),
                gridCols: 2, addMode: ClusterAdd.Edit, editRequest: locationEdit);
            var effectsCol = BuildClusterBox(_languageStore.Translate("Effects"), "campaign-cluster-icon--effects",
                "campaign-grid-col--right",
                new CampaignAddRequest { Entity = CampaignEntity.Effect, CampaignId = campaignId, ParentId = location.id },
                BuildItemThumbs(location.effects, CampaignEntity.Effect, _languageStore.Translate("Effect"), campaignId, null, location.id),
                gridCols: 2, addMode: ClusterAdd.Edit, editRequest: locationEdit);
            AddCluster(locationCol, effectsCol);
        }

        /// <summary>
        /// One post-FX preset: its settings as read-only tiles in a single box, with an edit tile.
        /// </summary>
        private void AddPostFxCluster(CampaignSummaryDto campaign, CampaignPostFxDto postFx)
        {
            var thumbs = new List<VisualElement>();
            if (postFx.settings != null)
                foreach (var setting in postFx.settings)
                    thumbs.Add(BuildSettingTile(setting.label, setting.value));
            AddSingleBoxCluster(_languageStore.Translate("PostFX"), "campaign-cluster-icon--postfx",
                new CampaignAddRequest { Entity = CampaignEntity.PostFx, CampaignId = campaign.id, ParentId = postFx.id },
                thumbs, ClusterAdd.Edit,
                new CampaignEditRequest
                {
                    Entity = CampaignEntity.PostFx,
                    CampaignId = campaign.id,
                    TargetId = postFx.id,
                    TargetName = postFx.name,
                });
        }

        /// <summary>
        /// Example: label "Bloom", value "Intensity 0.5". The label is translated and the value
        /// becomes Translate("Intensity {0}", "0.5"). Other values are shown as they are.
        /// </summary>
        private VisualElement BuildSettingTile(string label, string value)
        {
            label = _languageStore.Translate(label);
            if (value != null && value.StartsWith("Intensity ", StringComparison.Ordinal))
                value = _languageStore.Translate("Intensity {0}", value.Substring("Intensity ".Length));

            var tile = new VisualElement { tooltip = $"{label}: {value}" };
            tile.AddToClassList("info-tile");
            var labelEl = new Label(label) { pickingMode = PickingMode.Ignore };
            labelEl.AddToClassList("info-tile__label");
            tile.Add(labelEl);
            var valueEl = new Label(value) { pickingMode = PickingMode.Ignore };
            valueEl.AddToClassList("info-tile__value");
            tile.Add(valueEl);
            var frame = new VisualElement { pickingMode = PickingMode.Ignore };
            frame.AddToClassList("gradient-frame");
            frame.AddToClassList("gradient-frame--sliced");
            tile.Add(frame);
            return tile;
        }

        /// <summary>Plain thumbnail children with their own remove button, for one cluster column.</summary>
        private List<VisualElement> BuildItemThumbs(IReadOnlyList<ICampaignItem> items, CampaignEntity entity,
            string subtitle, string campaignId, string encounterId, string parentId = null,
            CampaignNodeKind? detailKind = null, bool renameable = false)
        {
            var thumbs = new List<VisualElement>();
            if (items == null) return thumbs;
            foreach (var child in OrderHiddenLast(items))
            {
                // Each lambda below captures this per-iteration copy.
                var captured = child;
                thumbs.Add(BuildThumb(captured.name, subtitle, captured.icon_url,
                    onRemove: () => RemoveRequested?.Invoke(new CampaignRemoveRequest
                    {
                        Entity = entity,
                        CampaignId = campaignId,
                        EncounterId = encounterId,
                        ParentId = parentId,
                        ItemId = captured.id,
                        ItemName = captured.name,
                    }),
                    onSelect: IsPresetLoadable(entity)
                        ? () => { if (!_hiddenItems.Contains(captured.id)) LoadPreset(PresetOf(captured)); }
                        : detailKind != null ? () => Select(detailKind.Value, campaignId, captured.id) : (Action)null,
                    hidden: _hiddenItems.Contains(captured.id),
                    onToggleHide: () => ToggleItemVisibility(captured, entity),
                    onRename: renameable ? newName =>
                        RenameRequested?.Invoke(new CampaignRenameRequest
                        {
                            Entity = entity,
                            CampaignId = campaignId,
                            ItemId = captured.id,
                            NewName = newName,
                        }) : null));
            }
            return thumbs;
        }

        /// <summary>Only these entities' catalog items embed a preset.</summary>
        private static bool IsPresetLoadable(CampaignEntity entity) =>
            entity == CampaignEntity.Character || entity == CampaignEntity.Location || entity == CampaignEntity.PostFx;

        /// <summary>
        /// Items of any other type give null, so nothing is loaded for them.
        /// </summary>
        private static EquippableGroupDto PresetOf(ICampaignItem item) => item switch
        {
            CampaignCharacterDto character => character.preset,
            CampaignLocationDto location => location.preset,
            CampaignPostFxDto pf => pf.preset,
            _ => null,
        };

        /// <summary>Visible thumbs first, hidden thumbs after, preserving relative order within each group.</summary>
        private List<ICampaignItem> OrderHiddenLast(IReadOnlyList<ICampaignItem> items)
        {
            var ordered = new List<ICampaignItem>(items.Count);
            foreach (var item in items)
                if (!_hiddenItems.Contains(item.id)) ordered.Add(item);
            foreach (var item in items)
                if (_hiddenItems.Contains(item.id)) ordered.Add(item);
            return ordered;
        }

        /// <summary>
        /// One cluster column: a scrolling box holding the add/edit/clear tile followed by the thumbs,
        /// with the category icon and title below it.
        /// </summary>
        private VisualElement BuildClusterBox(string title, string iconModifier, string sideModifier,
            CampaignAddRequest addRequest, List<VisualElement> thumbs, int gridCols = 0, int gridRows = 0,
            ClusterAdd addMode = ClusterAdd.ImportOnly, CampaignEditRequest editRequest = null)
        {
            var column = new VisualElement();
            column.AddToClassList("campaign-grid-col");
            if (!string.IsNullOrEmpty(sideModifier)) column.AddToClassList(sideModifier);
            column.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());

            var fill = new VisualElement { name = "campaign-grid-col-fill", pickingMode = PickingMode.Ignore };
            fill.AddToClassList("campaign-grid-col-fill");
            fill.style.backgroundImage = new StyleBackground(PanelGradient.EditPanelPurple());
            column.Add(fill);

            var cell = new VisualElement();
            cell.AddToClassList("campaign-grid-cell");

            var box = new ScrollView(ScrollViewMode.Vertical);
            box.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            box.AddToClassList("campaign-cluster-box");
            box.Add(NewClusterAddTile(addRequest, addMode, editRequest));
            foreach (var thumb in thumbs) box.Add(thumb);
            if (gridCols > 0) ApplyGridSizing(box, gridCols, gridRows);

            var titleRow = new VisualElement();
            titleRow.AddToClassList("campaign-cluster-title-row");
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("campaign-cluster-icon");
            icon.AddToClassList(iconModifier);
            var titleLabel = new Label(title);
            titleLabel.AddToClassList("campaign-cluster-title");
            titleRow.Add(icon);
            titleRow.Add(titleLabel);

            cell.Add(box);
            cell.Add(titleRow);
            column.Add(cell);
            return column;
        }

        /// <summary>
        /// The thumb is built from optional parts: image, caption, frame, hide toggle, remove
        /// button, and click and rename handling. Each part appears only when its argument is
        /// given.
        /// </summary>
        private VisualElement BuildThumb(string name, string subtitle, string iconUrl, Action onRemove,
            Action onSelect = null, bool hidden = false, Action onToggleHide = null, Action<string> onRename = null)
        {
            var thumb = new VisualElement { tooltip = name };
            thumb.AddToClassList("campaign-thumb");
            if (hidden) thumb.AddToClassList("campaign-thumb--hidden");

            if (!string.IsNullOrEmpty(iconUrl))
            {
                var image = new VisualElement { pickingMode = PickingMode.Ignore };
                image.AddToClassList("cover-fill");
                image.AddToClassList("campaign-thumb__fill");
                _thumbnails.Apply(image, iconUrl);
                thumb.Add(image);
            }

            // The caption only takes pointer events when it can be double-clicked to rename.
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

            // The eye icon shows the current state: closed when hidden, open when visible.
            if (onToggleHide != null)
            {
                var actions = new VisualElement { pickingMode = PickingMode.Ignore };
                actions.AddToClassList("campaign-thumb__actions");
                var eyeBtn = new Button();
                eyeBtn.AddToClassList("campaign-thumb__action");
                eyeBtn.AddToClassList(hidden ? "campaign-thumb__action--eye-closed" : "campaign-thumb__action--eye-open");
                eyeBtn.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    onToggleHide?.Invoke();
                });
                _tooltip.Attach(eyeBtn, hidden ? _languageStore.Translate("Unhide") : _languageStore.Translate("Hide"));
                actions.Add(eyeBtn);
                thumb.Add(actions);
            }

            if (onRemove != null)
            {
                var removeBtn = new Button { text = "x", tooltip = _languageStore.Translate("Remove") };
                removeBtn.AddToClassList("campaign-thumb__remove");
                removeBtn.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    onRemove();
                });
                thumb.Add(removeBtn);
            }

            if (onSelect != null || onRename != null)
            {
                IVisualElementScheduledItem pendingSelect = null;
                thumb.RegisterCallback<ClickEvent>(evt =>
                {
                    // Example: a click at 0 ms schedules a select for 220 ms. A second click on
                    // the caption at 150 ms cancels it and starts an inline rename. If the second
                    // click lands elsewhere on the thumb, the select is rescheduled instead.
                    if (onRename != null && evt.clickCount >= 2 && evt.target == caption)
                    {
                        pendingSelect?.Pause();
                        pendingSelect = null;
                        evt.StopPropagation();
                        BeginInlineRename(caption, title, name, "campaign-thumb__rename", onRename);
                        return;
                    }
                    if (onSelect == null) return;
                    // Without rename there is nothing to wait for, so the select runs at once.
                    if (onRename == null)
                    {
                        onSelect();
                        return;
                    }
                    // Delay the select so a second click can still turn it into a rename.
                    pendingSelect?.Pause();
                    pendingSelect = thumb.schedule.Execute(onSelect).StartingIn(SingleClickDelayMs);
                });
            }

            if (onRename != null) _tooltip.Attach(caption, _languageStore.Translate("Double-click to rename"));
            return thumb;
        }

        private enum ClusterAdd { ImportOnly, Edit, Clear }

        /// <summary>
        /// Sibling drops before or after an existing row. Into appends to the row's campaign or
        /// chapter. End appends at the list's new-item row.
        /// </summary>
        private enum TreeDropMode { Sibling, Into, End }

        /// <summary>One legal drop position in the campaign tree.</summary>
        private sealed class TreeDropTarget
        {
            public CampaignNodeKind Accepts { get; init; }
            public TreeDropMode Mode { get; init; }
            /// <summary>Everything counted as "over this target" while dragging.</summary>
            public VisualElement HitArea { get; init; }
            /// <summary>Row whose vertical midline decides before/after a sibling drop.</summary>
            public VisualElement Row { get; init; }
            public string CampaignId { get; init; }
            public string ChapterId { get; init; }
            public string ItemId { get; init; }
            public string NextItemId { get; init; }
        }

        /// <summary>
        /// Drag ordering for the encounter roster tiles. The ghost lives on the panel root, so it
        /// floats above the scroll content and never displaces siblings.
        /// </summary>
        private sealed class RosterReorder
        {
            /// <summary>
            /// Compared squared below: 6 px gives 36.
            /// </summary>
            private const float DragThreshold = 6f; // px before a press becomes a drag
            private readonly VisualElement _ghostLayer;
            private readonly Action<int, int> _moved;

            /// <summary>Item and clear tiles in their shared order.</summary>
            public System.Collections.Generic.IReadOnlyList<VisualElement> Slots => _slots;

            public RosterReorder(VisualElement ghostLayer, Action<int, int> moved)
            {
                _ghostLayer = ghostLayer;
                _moved = moved;
            }

            public void Add(VisualElement slot, Action click, Func<VisualElement> buildGhost) =>
                Insert(_slots.Count, slot, click, buildGhost);

            /// <summary>Slot at a given position in the shared order (the category clear tile).</summary>
            public void Insert(int index, VisualElement slot, Action click, Func<VisualElement> buildGhost)
            {
                // An index beyond the end is clamped, so the slot is appended.
                _slots.Insert(Math.Min(index, _slots.Count), slot);
                slot.RegisterCallback<PointerDownEvent>(evt =>
                {
                    // Only left-button presses that do not land on a tile button arm a drag. The
                    // pointer is captured at once, so moves and the release keep arriving even off
                    // the tile.
                    if (evt.button != (int)MouseButton.LeftMouse || IsWithinButton(evt.target as VisualElement)) return;
                    _pressed = slot;
                    _pressPosition = evt.position;
                    // The pointer's offset inside the tile, so the ghost keeps the point the user
                    // grabbed.
                    _grabOffset = (Vector2)evt.position - slot.worldBound.position;
                    _dragging = false;
                    PointerCaptureHelper.CapturePointer(slot, evt.pointerId);
                });
                slot.RegisterCallback<PointerMoveEvent>(evt =>
                {
                    // Every slot has its own handler; only the pressed one reacts.
                    if (_pressed != slot) return;
                    var pointer = (Vector2)evt.position;
                    if (!_dragging)
                    {
                        if ((pointer - _pressPosition).sqrMagnitude < DragThreshold * DragThreshold) return;
                        _dragging = true;
                        slot.AddToClassList("campaign-encounter-roster__slot--dragging");
                        ShowGhost(buildGhost());
                    }
                    MoveGhost(pointer);
                    // Recomputed on every move. Over no other slot the target becomes null and the
                    // drop reports nothing.
                    SetTarget(SlotAt(pointer));
                });
                slot.RegisterCallback<PointerUpEvent>(evt =>
                {
                    if (_pressed != slot) return;
                    // Copied before End clears them.
                    bool dragging = _dragging;
                    var target = _target;
                    End();
                    PointerCaptureHelper.ReleasePointer(slot, evt.pointerId);
                    // A press that never passed the threshold counts as a click on the tile.
                    if (!dragging) { click(); return; }
                    // Dropped over the dragged slot itself, or over no slot, nothing is reported.
                    if (target != null) _moved(_slots.IndexOf(slot), _slots.IndexOf(target));
                });
                // Losing capture cancels the drag without a move.
                slot.RegisterCallback<PointerCaptureOutEvent>(_ => { if (_pressed == slot) End(); });
            }

            /// <summary>
            /// The tile buttons (Edit/Remove) are not drag targets: a press that lands
            /// on one of them belongs to it and must not arm a reorder drag.
            /// </summary>
            private static bool IsWithinButton(VisualElement element) =>
                element is Button || element?.GetFirstAncestorOfType<Button>() != null;

            /// <summary>
            /// The first slot in order whose world bounds contain the pointer, never the pressed
            /// slot itself.
            /// </summary>
            private VisualElement SlotAt(Vector2 position)
            {
                foreach (var slot in _slots)
                    if (slot != _pressed && slot.worldBound.Contains(position)) return slot;
                return null;
            }

            /// <summary>
            /// Moves the target style from the old hovered slot to the new one. Nothing changes
            /// when the target is the same.
            /// </summary>
            private void SetTarget(VisualElement target)
            {
                if (target == _target) return;
                _target?.RemoveFromClassList("campaign-encounter-roster__slot--target");
                _target = target;
                _target?.AddToClassList("campaign-encounter-roster__slot--target");
            }

            /// <summary>
            /// The clone is wrapped in a container carrying the roster classes and put on the ghost
            /// layer, outside the scroll content.
            /// </summary>
            private void ShowGhost(VisualElement clone)
            {
                clone.pickingMode = PickingMode.Ignore;
                _ghost = new VisualElement { pickingMode = PickingMode.Ignore };
                _ghost.AddToClassList("campaign-encounter-roster");
                _ghost.AddToClassList("campaign-encounter-roster__ghost");
                _ghost.Add(clone);
                _ghostLayer.Add(_ghost);
            }

            /// <summary>
            /// Converts the grab-adjusted world point into the ghost layer's local space.
            /// </summary>
            private void MoveGhost(Vector2 pointer)
            {
                var origin = _ghostLayer.WorldToLocal(pointer - _grabOffset);
                _ghost.style.left = origin.x;
                _ghost.style.top = origin.y;
            }

            /// <summary>
            /// Clears all drag state; both a release and a lost capture call it.
            /// </summary>
            private void End()
            {
                SetTarget(null);
                _ghost?.RemoveFromHierarchy();
                _ghost = null;
                _pressed?.RemoveFromClassList("campaign-encounter-roster__slot--dragging");
                _pressed = null;
                _dragging = false;
            }

            private readonly System.Collections.Generic.List<VisualElement> _slots = new();
            private VisualElement _pressed;
            private Vector2 _pressPosition;
            private Vector2 _grabOffset;
            private bool _dragging;
            private VisualElement _target;
            private VisualElement _ghost;
        }

        /// <summary>
        /// Drag ordering for campaign-tree rows: campaigns, chapters and encounters, which can also
        /// be dropped into another chapter.
        /// </summary>
        private sealed class TreeRowDrag
        {
            private const float DragThreshold = 6f;
            private readonly VisualElement _ghostLayer;
            private readonly IReadOnlyList<TreeDropTarget> _targets;
            private readonly Action<TreeMoveRequest> _dropped;
            private VisualElement _pressed;
            private CampaignNodeKind _kind;
            private string _campaignId;
            private string _itemId;
            private string _chapterId;
            private string _nextItemId;
            private string _name;
            private Vector2 _pressPosition;
            private Vector2 _grabOffset;
            private bool _dragging;
            private bool _suppressClick;
            private TreeMoveRequest _move;
            private VisualElement _highlight;
            private VisualElement _line;
            private Label _ghost;

            public TreeRowDrag(VisualElement ghostLayer, IReadOnlyList<TreeDropTarget> targets,
                Action<TreeMoveRequest> dropped)
            {
                _ghostLayer = ghostLayer;
                _targets = targets;
                _dropped = dropped;
            }

            /// <summary>
            /// Called on every press through the root's trickle-down handler, so a suppression
            /// whose click never came is dropped.
            /// </summary>
            public void ResetClick() => _suppressClick = false;

            /// <summary>
            /// Returns true once after a drag release, so that click is skipped, then resets.
            /// </summary>
            public bool ConsumeClick()
            {
                bool suppress = _suppressClick;
                _suppressClick = false;
                return suppress;
            }

            public void Attach(VisualElement node, CampaignNodeKind kind, string campaignId,
                string itemId, string chapterId, string nextItemId, string name)
            {
                var row = node.Q(className: "tree-node__row");
                var label = node.Q(className: "tree-node__label");
                row.RegisterCallback<PointerDownEvent>(evt =>
                {
                    // Presses on buttons or text fields, such as row action icons or an inline
                    // rename box, do not arm a drag. Unlike the roster, nothing is captured until
                    // the drag starts.
                    if (evt.button != (int)MouseButton.LeftMouse || IsWithinControl(evt.target as VisualElement)) return;
                    _pressed = node;
                    _kind = kind;
                    _campaignId = campaignId;
                    _itemId = itemId;
                    _chapterId = chapterId;
                    _nextItemId = nextItemId;
                    _name = name;
                    _pressPosition = evt.position;
                    _grabOffset = (Vector2)evt.position - label.worldBound.position;
                    _dragging = false;
                });
                row.RegisterCallback<PointerMoveEvent>(evt =>
                {
                    if (_pressed != node) return;
                    var pointer = (Vector2)evt.position;
                    if (!_dragging)
                    {
                        // The button was released before the drag started, possibly outside the
                        // row, since nothing was captured yet. The press is dropped.
                        if ((evt.pressedButtons & 1) == 0) { _pressed = null; return; }
                        if ((pointer - _pressPosition).sqrMagnitude < DragThreshold * DragThreshold) return;
                        _dragging = true;
                        PointerCaptureHelper.CapturePointer(row, evt.pointerId);
                        node.AddToClassList("campaign-node--dragging");
                        ShowGhost();
                    }
                    MoveGhost(pointer);
                    // Resolve stores the move in `_move` itself when it returns true; otherwise
                    // the move is cleared.
                    _move = Resolve(pointer, out var highlight, out var line) ? _move : null;
                    Show(highlight, line);
                });
                row.RegisterCallback<PointerUpEvent>(evt =>
                {
                    if (_pressed != node) return;
                    bool dragging = _dragging;
                    var move = _move;
                    End();
                    // A plain click leaves suppression off, so the row's click handler runs
                    // normally.
                    if (!dragging) return;
                    PointerCaptureHelper.ReleasePointer(row, evt.pointerId);
                    // The click that follows this release is swallowed by ConsumeClick.
                    _suppressClick = true;
                    if (move != null) _dropped(move);
                });
                row.RegisterCallback<PointerCaptureOutEvent>(_ =>
                {
                    if (_pressed == node) End();
                });
            }

            /// <summary>
            /// Covers the control itself and any element inside a Button or TextField.
            /// </summary>
            private static bool IsWithinControl(VisualElement element) =>
                element is Button or TextField || element?.GetFirstAncestorOfType<Button>() != null ||
                element?.GetFirstAncestorOfType<TextField>() != null;

            /// <summary>
            /// Targets are tried in the order RebuildTree added them, and the first one under the
            /// pointer decides.
            /// </summary>
            private bool Resolve(Vector2 pointer, out VisualElement highlight, out Rect? line)
            {
                highlight = null;
                line = null;
                foreach (var target in _targets)
                {
                    // Skips targets for another kind, and targets whose elements are no longer
                    // attached to a panel.
                    if (target.Accepts != _kind || target.HitArea.panel == null) continue;
                    if (!target.HitArea.worldBound.Contains(pointer)) continue;
                    // Chapters and encounters can only move within their own campaign; campaigns
                    // may drop on any campaign.
                    if (_kind != CampaignNodeKind.Campaign && target.CampaignId != _campaignId) continue;

                    var bound = target.HitArea.worldBound;
                    string beforeId = null;
                    switch (target.Mode)
                    {
                        case TreeDropMode.Sibling:
                            // Over the dragged row's own target the search stops with no drop.
                            if (target.ItemId == _itemId) return false;
                            // Example: the row's centre is at y 100. At pointer y 90 the drop
                            // lands before this row, so BeforeId is its id. At y 110 BeforeId is
                            // its next sibling, or null for the last row.
                            bool before = pointer.y < target.Row.worldBound.center.y;
                            beforeId = before ? target.ItemId : target.NextItemId;
                            line = new Rect(bound.xMin, before ? bound.yMin : bound.yMax, bound.width, 0f);
                            break;
                        case TreeDropMode.Into:
                            highlight = target.Row;
                            break;
                        case TreeDropMode.End:
                            line = new Rect(bound.xMin, bound.yMin, bound.width, 0f);
                            break;
                    }

                    // Example: in [e1, e2, e3] with e2 dragged, below e1 gives BeforeId e2 and
                    // above e3 gives e3. Both leave e2 where it is, so they are rejected. An Into
                    // or End drop in its own chapter is rejected only when e2 is already last.
                    if (target.ChapterId == _chapterId && (beforeId == _itemId || beforeId == _nextItemId))
                    {
                        highlight = null;
                        line = null;
                        return false;
                    }
                    // ChapterId comes from the target, so dropping into another chapter moves the
                    // encounter there.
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
            /// The highlight and the drop line are shown independently; either can be absent.
            /// </summary>
            private void Show(VisualElement highlight, Rect? line)
            {
                if (highlight != _highlight)
                {
                    _highlight?.RemoveFromClassList("campaign-node__row--drop-target");
                    _highlight = highlight;
                    _highlight?.AddToClassList("campaign-node__row--drop-target");
                }
                if (line == null)
                {
                    _line?.RemoveFromHierarchy();
                    return;
                }
                // The line element is created once and reused. It is re-added to the ghost layer
                // whenever an earlier call removed it.
                _line ??= new VisualElement { pickingMode = PickingMode.Ignore };
                _line.AddToClassList("campaign-node__drop-line");
                if (_line.parent == null) _ghostLayer.Add(_line);
                var origin = _ghostLayer.WorldToLocal(line.Value.position);
                _line.style.left = origin.x;
                _line.style.top = origin.y;
                _line.style.width = line.Value.width;
            }

            /// <summary>
            /// The ghost is only a label with the row's name.
            /// </summary>
            private void ShowGhost()
            {
                _ghost = new Label(_name) { pickingMode = PickingMode.Ignore };
                _ghost.AddToClassList("tree-node__label");
                _ghost.AddToClassList("campaign-node__ghost");
                _ghostLayer.Add(_ghost);
            }

            private void MoveGhost(Vector2 pointer)
            {
                var origin = _ghostLayer.WorldToLocal(pointer - _grabOffset);
                _ghost.style.left = origin.x;
                _ghost.style.top = origin.y;
            }

            /// <summary>
            /// Also removes the highlight and the line through Show(null, null).
            /// </summary>
            private void End()
            {
                Show(null, null);
                _move = null;
                _ghost?.RemoveFromHierarchy();
                _ghost = null;
                _pressed?.RemoveFromClassList("campaign-node--dragging");
                _pressed = null;
                _dragging = false;
            }
        }

        /// <summary>
        /// Rosters and Encounter are settable because each layout replaces the roster container and
        /// each refresh replaces the encounter data. ItemTiles is refilled by FillEncounterRosters.
        /// </summary>
        private sealed class EncounterPanel
        {
            public string CampaignId { get; init; }
            public string EncounterId { get; init; }
            public VisualElement Root { get; init; }
            public DetailField Name { get; init; }
            public DetailField Description { get; init; }
            public DetailField Notes { get; init; }
            public VisualElement Rosters { get; set; }
            public EncounterDto Encounter { get; set; }
            public List<(string Id, VisualElement Tile)> ItemTiles { get; } = new();
        }

        private sealed class ChapterPanel
        {
            public string CampaignId { get; init; }
            public string ChapterId { get; init; }
            public VisualElement Root { get; init; }
            public DetailField Name { get; init; }
            public DetailField Description { get; init; }
            public DetailField Notes { get; init; }
        }

        /// <summary>
        /// Import raises the add request as given. Edit raises the edit request. Clear derives the
        /// category from the add request's entity through SectionKindFor.
        /// </summary>
        private VisualElement NewClusterAddTile(CampaignAddRequest addRequest, ClusterAdd mode,
            CampaignEditRequest editRequest = null)
        {
            var tile = new VisualElement();
            tile.AddToClassList("campaign-cluster-add");

            if (mode == ClusterAdd.ImportOnly)
            {
                var importBtn = new Button();
                importBtn.AddToClassList("campaign-cluster-add__half");
                importBtn.clicked += () => ImportRequested?.Invoke(addRequest);
                _tooltip.Attach(importBtn, _languageStore.Translate("Import"));
                var importIcon = new VisualElement { pickingMode = PickingMode.Ignore };
                importIcon.AddToClassList("campaign-cluster-add__icon");
                importBtn.Add(importIcon);
                tile.Add(importBtn);
            }
            else if (mode == ClusterAdd.Edit)
            {
                var editBtn = new Button();
                editBtn.AddToClassList("campaign-cluster-add__half");
                var editIcon = new VisualElement { pickingMode = PickingMode.Ignore };
                editIcon.AddToClassList("campaign-cluster-add__icon");
                editIcon.AddToClassList("campaign-cluster-add__icon--edit");
                editBtn.Add(editIcon);
                editBtn.clicked += () => EditRequested?.Invoke(editRequest);
                _tooltip.Attach(editBtn, _languageStore.Translate("Edit"));
                tile.Add(editBtn);
            }
            else if (mode == ClusterAdd.Clear)
            {
                var kind = SectionKindFor(addRequest.Entity);
                var clearBtn = new Button();
                clearBtn.AddToClassList("campaign-cluster-add__half");
                var clearIcon = new VisualElement { pickingMode = PickingMode.Ignore };
                clearIcon.AddToClassList("campaign-cluster-add__icon");
                clearIcon.AddToClassList("campaign-cluster-add__icon--clear");
                clearBtn.Add(clearIcon);
                clearBtn.clicked += () => ClearCategoryRequested?.Invoke(kind);
                _tooltip.Attach(clearBtn, ClearTooltip(kind));
                tile.Add(clearBtn);
            }
            return tile;
        }

        private void AddHint(string text)
        {
            var label = new Label(text);
            label.AddToClassList("campaign-hint");
            _contentBody.Add(label);
        }

        /// <summary>
        /// Shows an editor when `_notesEditCampaignId` names this campaign; otherwise a read-only
        /// viewer. The footer button matches the mode: Save while editing, Edit otherwise.
        /// </summary>
        private void AddNotesSection(CampaignSummaryDto campaign)
        {
            bool editing = _notesEditCampaignId == campaign.id;

            var section = new VisualElement();
            section.AddToClassList("campaign-notes");

            var headerRow = new VisualElement();
            headerRow.AddToClassList("campaign-notes-header");
            var headerIcon = new VisualElement { pickingMode = PickingMode.Ignore };
            headerIcon.AddToClassList("campaign-notes-icon");
            headerRow.Add(headerIcon);
            var headerTitle = new Label(_languageStore.Translate("Notes"));
            headerTitle.AddToClassList("campaign-notes-title");
            headerRow.Add(headerTitle);
            section.Add(headerRow);

            var box = new VisualElement();
            box.AddToClassList("campaign-notes-box");
            box.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());
            var boxFill = new VisualElement { pickingMode = PickingMode.Ignore };
            boxFill.AddToClassList("campaign-notes-box-fill");
            box.Add(boxFill);

            if (editing)
            {
                var notesField = new TextField { multiline = true };
                notesField.AddToClassList("campaign-notes-field");
                notesField.verticalScrollerVisibility = ScrollerVisibility.Auto;
                // Initial value, set without raising a change event.
                notesField.SetValueWithoutNotify(campaign.notes ?? string.Empty);
                // Saving is blur-driven like the other fields.
                notesField.RegisterCallback<FocusOutEvent>(_ => SaveNotesEdit(rebuild: true));
                _notesEditField = notesField;
                box.Add(notesField);
            }
            else
            {
                bool hasNotes = !string.IsNullOrWhiteSpace(campaign.notes);
                var scroll = new ScrollView(ScrollViewMode.Vertical);
                scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
                scroll.AddToClassList("campaign-notes-scroll");
                var display = new Label(hasNotes ? campaign.notes : _languageStore.Translate("No notes yet. Tap Edit to add campaign notes."));
                display.AddToClassList("campaign-notes-display");
                if (!hasNotes) display.AddToClassList("campaign-notes-display--empty");
                scroll.Add(display);
                box.Add(scroll);
                // Double-click on the viewer (NOT on the campaign tree row) enters edit. A single click
                // does nothing, so casual clicks in the viewer never yank the player into an edit box.
                box.RegisterCallback<ClickEvent>(evt =>
                {
                    if (evt.clickCount >= 2) BeginNotesEdit(campaign.id);
                });
            }

            // Gradient frame painted over the box after both branches.
            var popupFrame = new VisualElement { pickingMode = PickingMode.Ignore };
            popupFrame.AddToClassList("popup-frame");
            popupFrame.AddToClassList("popup-frame--full");
            box.Add(popupFrame);

            section.Add(box);

            var footer = new VisualElement();
            footer.AddToClassList("campaign-notes-footer");
            footer.Add(editing
                ? PopupButton.Build(_languageStore.Translate("Save"), "campaign-notes-save-btn",
                    () => SaveNotesEdit(rebuild: true), darker: false)
                : PopupButton.Build(_languageStore.Translate("Edit"), "campaign-notes-edit-btn",
                    () => BeginNotesEdit(campaign.id), darker: false));
            section.Add(footer);

            if (editing)
            {
                // Focus is deferred to a scheduler tick, after the section has been added to the
                // content body below.
                _notesEditField.schedule.Execute(() => _notesEditField.Focus());
            }

            _contentBody.Add(section);
        }

        /// <summary>Campaign Notes are a deliberate, non-destructive viewer→textbox action (double-click).</summary>
        private void BeginNotesEdit(string campaignId)
        {
            _notesEditCampaignId = campaignId;
            RebuildContent();
        }

        /// <summary>
        /// Save the Campaign Notes textbox (reads the live field value), then leave edit mode.
        /// </summary>
        private void SaveNotesEdit(bool rebuild)
        {
            if (_notesEditField == null) return;
            string notes = _notesEditField.value ?? string.Empty;
            string campaignId = _notesEditCampaignId;
            // Cleared before the event, so a Render started by a NotesSaved subscriber finds no
            // open editor and does not save twice.
            _notesEditField = null;
            _notesEditCampaignId = null;
            NotesSaved?.Invoke(new CampaignNotesRequest { CampaignId = campaignId, Notes = notes });
            if (rebuild) RebuildContent();
        }

        /// <summary>
        /// A linear scan that returns the first match. A null list or an empty id returns null.
        /// </summary>
        private static T FindById<T>(IReadOnlyList<T> items, string id, Func<T, string> idOf) where T : class
        {
            if (items == null || string.IsNullOrEmpty(id)) return null;
            foreach (var item in items)
                if (idOf(item) == id) return item;
            return null;
        }

        // ---- inline rename --------------------------------------------------

        /// <summary>
        /// Swaps the entity's name label for a text box at the exact same spot, so the edit reads as
        /// renaming the entity in place rather than a modal dialog. Enter or focus-out commits,
        /// Escape cancels, and an empty name keeps the current one — committing an empty string would
        /// erase the entity.
        /// </summary>
        private static void BeginInlineRename(VisualElement container, Label title, string currentName,
            string fieldClass, Action<string> onRename)
        {
            // Close can be reached from both the key handler and focus-out; the flag makes any
            // later call do nothing.
            bool closed = false;
            var edit = new TextField { value = currentName };
            edit.AddToClassList(fieldClass);
            title.style.display = DisplayStyle.None;
            container.Insert(container.IndexOf(title), edit);
            edit.Focus();
            edit.SelectAll();

            void Close(bool commit)
            {
                if (closed) return;
                closed = true;
                string name = edit.value?.Trim();
                edit.RemoveFromHierarchy();
                title.style.display = DisplayStyle.Flex;
                // Example: "  Orc Camp " is sent as "Orc Camp". Empty names, unchanged names and
                // Escape send nothing.
                if (commit && !string.IsNullOrEmpty(name) && name != currentName) onRename(name);
            }

            // Stops clicks inside the box from reaching the row or thumb handlers, which would
            // select or toggle.
            edit.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
            edit.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter) Close(true);
                else if (evt.keyCode == KeyCode.Escape) Close(false);
                else return;
                evt.StopPropagation();
            });
            edit.RegisterCallback<FocusOutEvent>(_ => Close(true));
        }

        // ---- sidebar overlay ------------------------------------------------

        /// <summary>
        /// Show <paramref name="overlay"/> on the campaign side panel, above the tree/button-row.
        /// The title row and the header band are hidden so the overlay gets the full panel height;
        /// everything is restored when the overlay leaves the panel for any reason (Done, selecting
        /// a campaign, backing out).
        /// </summary>
        public void ShowSidebarOverlay(VisualElement overlay)
        {
            // Removes any previous overlay before the new one is recorded. Its detach handler
            // leaves `_sidebarOverlay` alone once the field no longer points at it.
            _sidebarOverlay?.RemoveFromHierarchy();
            _sidebarOverlay = overlay;
            SetSidebarNavVisible(false);
            _sidePanel.Add(overlay);
            // However the overlay leaves the panel, the title row, header and tree are shown
            // again.
            overlay.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                if (_sidebarOverlay == overlay) _sidebarOverlay = null;
                SetSidebarNavVisible(true);
            });
        }

        /// <summary>
        /// The elements are looked up by name on each call.
        /// </summary>
        private void SetSidebarNavVisible(bool visible)
        {
            var display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            this.Q<VisualElement>("campaign-section-title-row").style.display = display;
            this.Q<VisualElement>("campaign-side-header").style.display = display;
            this.Q<ScrollView>("campaign-tree").style.display = display;
        }

        public void AddBinding(IDisposable binding) => _bindings.Add(binding);

        /// <summary>
        /// The flushes may raise NotesSaved and detail-save events, so subscribers should still be
        /// listening when Dispose runs.
        /// </summary>
        public void Dispose()
        {
            // Persist any pending notes textbox content before tearing down (covers navigate-away).
            SaveNotesEdit(rebuild: false);
            // Same for pending encounter/chapter detail edits.
            CommitDetailFields();

            _thumbnails.Dispose();
            // The list is cleared after disposing, so a second Dispose does not dispose the
            // bindings again.
            foreach (var b in _bindings) b.Dispose();
            _bindings.Clear();
        }
    }
}
