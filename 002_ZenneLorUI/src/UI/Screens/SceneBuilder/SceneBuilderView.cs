/*
 * Builds the scene builder screen from a UXML template, finds its named child elements, and turns
 * button, field and picker gestures into public C# events. A host supplies a SceneBuilderViewState
 * snapshot to Render, which updates the screen in a fixed order: aspect buttons, slot tabs,
 * equipped dots, transform tabs, equipped row and detail, vector field, item grid, paper doll,
 * colorables, and the upload box. The tab strip and colorable rows are rebuilt only when their
 * inputs change; the item grid, equipped row and paper doll grids are cleared and rebuilt on every
 * call. Fields named _rendered… keep the last rendered values so that later click and change
 * handlers can report the subslot, mode or colorable index from that snapshot. Icons are fetched
 * asynchronously and cached by URL, and Dispose releases the cached textures, the added bindings
 * and the layout-store subscription.
 */
using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Media;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Layout;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.SceneBuilder
{
    /// Behavioral script over the SceneBuilder VisualElement tree. Pure-by-construction:
    /// `Render(SceneBuilderViewState)` projects state into DOM; UI events fire as named C#
    /// events for the Host to wire to a ViewModel.
    ///
    /// Slot tabs are rebuilt only when the active aspect changes (the tab set is
    /// aspect-specific); aspect/active-tab/equipped-slot changes are CSS-class toggles.
    public sealed class SceneBuilderView : VisualElement, IDisposable
    {
        // Character info bar (top-left)
        private readonly Label _characterName;
        private readonly Label _characterLibrary;
        /// <summary>
        /// Set only by SetCampaignBuildTheme; when true, ApplyLibraryVisibility shows the library
        /// label whatever the layout store reports.
        /// </summary>
        private bool _forceLibraryVisible;
        private readonly Label _characterAspect;
        private readonly Label _characterSlot;
        private readonly Button _newCharacterBtn;

        // Transform sub-menu toggle button
        private readonly Button _transformToggleBtn;

        // Responsive layout
        private readonly LayoutStore _layoutStore;
        // Left nav bar
        private readonly Button _featurePerson;
        private readonly Button _featureGear;
        private readonly Button _featureLocation;
        private readonly Button _featureEnvironment;
        private readonly Button _featurePostfx;
        // Feature-bar group containers and dividers
        private readonly VisualElement _featureGroupCharacter;
        private readonly VisualElement _featureGroupSet;
        private readonly VisualElement _featureGroupPostfx;
        private readonly VisualElement _featureDividerCharacterSet;
        private readonly VisualElement _featureDividerSetPostfx;

        // Slot tabs (top)
        private readonly VisualElement _slotTabs;
        /// <summary>
        /// Aspect whose tab buttons are currently built; null until the first Render, so the first
        /// call always builds the tabs.
        /// </summary>
        private SlotAspect? _renderedTabsAspect;
        private readonly FeatureBarDots _featureBarDots;

        // Middle column
        private readonly VisualElement _itemsGrid;
        /// <summary>
        /// The card object is dropped on every grid rebuild, but _selectedItemId survives, so a
        /// rebuilt card with the same id gets the selected class back.
        /// </summary>
        private VisualElement _selectedItemCard;
        private string _selectedItemId;

        // Paper doll
        private readonly Button _paperDollLogoBtn;
        private readonly VisualElement _paperDollScroll;
        /// <summary>
        /// Filled in the constructor for the four aspects; RenderPaperDoll uses the grids' keys as
        /// its bucket set, so entries mapping to any other aspect are not shown.
        /// </summary>
        private readonly Dictionary<SlotAspect, VisualElement> _paperDollSections = new Dictionary<SlotAspect, VisualElement>();
        private readonly Dictionary<SlotAspect, VisualElement> _paperDollGrids = new Dictionary<SlotAspect, VisualElement>();
        // Body row
        private readonly HoverTooltip _tooltip;
        private readonly VisualElement _equippedRow;
        private readonly Label _equippedName;
        private readonly VisualElement _equippedThumbnail;
        private readonly Label _equippedDescription;
        private readonly Button _equippedUnequipBtn;
        private readonly IImageLoader _imageLoader;
        private bool _disposed;
        /// <summary>
        /// Maps an icon URL to its decoded texture; entries live until Dispose destroys them.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _iconCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Last equipped list and selected subslot, written by RenderEquippedDetail and read by the
        /// detail panel's unequip button when it is clicked.
        /// </summary>
        private IReadOnlyList<InventoryItemDto> _renderedEquipped = Array.Empty<InventoryItemDto>();
        private int _renderedSelectedSubslot;

        // Transform controls
        private readonly Button _transformScale;
        private readonly Button _transformPosition;
        private readonly Button _transformRotate;
        private readonly Vector3FieldElement _vector3Field;
        private readonly Toggle _scaleLinkToggle;
        /// <summary>
        /// Both maps are keyed by the first slot of each category in the active aspect and are
        /// refilled by RebuildSlotTabs.
        /// </summary>
        private readonly Dictionary<Slot, Button> _slotButtons = new Dictionary<Slot, Button>();
        private readonly Dictionary<Slot, VisualElement> _slotDots = new Dictionary<Slot, VisualElement>();
        /// <summary>
        /// Counts from the latest state; tab tooltips read them lazily through CategoryCount, so an
        /// open tooltip shows the current value.
        /// </summary>
        private IReadOnlyDictionary<Slot, int> _renderedCategoryCounts = new Dictionary<Slot, int>();
        /// <summary>
        /// Mode that AxisChanged events are reported under; it stays Position until the first
        /// Render calls RenderTransformControls.
        /// </summary>
        private SbTransformMode _renderedMode = SbTransformMode.Position;

        // Colorables
        private readonly VisualElement _colorablesList;
        private readonly HsvColorPicker _hsvPicker;
        /// <summary>
        /// Previous colorable inputs, compared in RenderColorables to decide between rebuilding
        /// rows and updating them in place.
        /// </summary>
        private IReadOnlyList<ColorableDescriptor> _renderedColorables = Array.Empty<ColorableDescriptor>();
        private IReadOnlyList<Rgba> _renderedColorValues = Array.Empty<Rgba>();
        /// <summary>
        /// -1 means no colorable is selected; the picker's ColorChanged handler drops changes while
        /// it is negative.
        /// </summary>
        private int _renderedSelectedColorable = -1;
        private bool _renderedColorablesAdmin;

        // Routing hub
        private readonly Button _saveBtn;
        private readonly Button _importBtn;
        private readonly Button _screenshotBtn;
        private readonly Button _previewPostfxBtn;

        // Search
        private readonly VisualElement _searchContainer;
        private readonly TextField _searchInput;

        // Edit panel
        private readonly VisualElement _editPanel;
        private readonly VisualElement _uploadBox;
        private readonly Label _uploadHint;

        // Disposables
        private readonly List<IDisposable> _bindings = new List<IDisposable>();

        /// <summary>
        /// Each event is raised from a callback registered in the constructor or on elements built
        /// by the render helpers; a host subscribes to them.
        /// </summary>
        public event Action<SlotAspect> AspectSelected;
        public event Action<Slot> SlotSelected;
        public event Action<SbTransformMode> TransformModeSelected;
        public event Action<InventoryItemDto> ItemSelected;
        public event Action<InventoryItemDto, bool> ItemPublishToggleRequested;
        public event Action<InventoryItemDto> ItemAddNoteRequested;
        public event Action<InventoryItemDto> ItemDeleteRequested;
        public event Action<string> SearchChanged;
        public event Action<int> SubslotSelected;
        public event Action<int> SubslotUnequipRequested;
        public event Action<SbTransformMode, SbAxis, float> AxisValueChanged;
        public event Action<bool> ScaleLinkToggled;
        public event Action<int> ColorableSelected;
        public event Action<int, Rgba> ColorChanged;
        public event Action<int, string> ColorableNameChanged;
        public event Action SaveRequested;
        public event Action ImportRequested;
        public event Action ScreenshotRequested;
        public event Action NewCharacterRequested;
        public event Action UploadRequested;
        public event Action PostEffectsRequested; // fires for both the button-rail PostFX tab and the preview overlay button
        public event Action BackRequested;
        public event Action TransformToggleRequested;
        public event Action PaperDollToggled;
        public event Action<EverythingEquippedEntry> PaperDollItemSelected;
        public event Action<EverythingEquippedEntry> PaperDollItemDeleteRequested;

        public SceneBuilderView(VisualTreeAsset template, IImageLoader imageLoader, ScreenChromeContext chrome, ScreenId screenId, bool fileDropSupported = false)
        {
            // Runs first because every Q lookup below searches the cloned children; a name missing
            // from the template makes Q return null, and later member access on that field would
            // throw.
            template.CloneTree(this);
            style.flexGrow = 1;

            // The instance is not stored; only what its constructor does to this element remains.
            new ScreenChrome(this, screenId, chrome);

            _imageLoader = imageLoader;

            _characterName = this.Q<Label>("sb-character-name");
            _characterLibrary = this.Q<Label>("sb-character-library");
            _characterAspect = this.Q<Label>("sb-character-aspect");
            _characterSlot = this.Q<Label>("sb-character-slot");
            _newCharacterBtn = this.Q<Button>("sb-new-scene-btn");

            _layoutStore = chrome.LayoutStore;
            // The handler is attached before it is applied once so that the initial display
            // matches the current layout; Dispose detaches it.
            _layoutStore.Changed += ApplyLibraryVisibility;
            ApplyLibraryVisibility();
            this.Q<VisualElement>("sb-feature-sidebar").style.backgroundImage =
                new StyleBackground(PanelGradient.FeatureBarBorder());

            _featurePerson = this.Q<Button>("sb-feature-person");
            _featureGear = this.Q<Button>("sb-feature-gear");
            _featureLocation = this.Q<Button>("sb-feature-location");
            _featureEnvironment = this.Q<Button>("sb-feature-environment");
            _featurePostfx = this.Q<Button>("sb-feature-postfx");

            _featureGroupCharacter = this.Q<VisualElement>("sb-feature-group-character");
            _featureGroupSet = this.Q<VisualElement>("sb-feature-group-set");
            _featureGroupPostfx = this.Q<VisualElement>("sb-feature-group-postfx");
            _featureDividerCharacterSet = this.Q<VisualElement>("sb-feature-divider-character-set");
            _featureDividerSetPostfx = this.Q<VisualElement>("sb-feature-divider-set-postfx");

            // Each feature button gets a non-picking frame child so that clicks fall through to
            // the button itself.
            var featureButtons = new[] { _featurePerson, _featureGear, _featureLocation, _featureEnvironment, _featurePostfx };
            foreach (var fb in featureButtons)
            {
                var frame = new VisualElement { pickingMode = PickingMode.Ignore };
                frame.AddToClassList("feature-frame");
                fb.Add(frame);
            }

            _slotTabs = this.Q<VisualElement>("sb-slot-tabs");
            _itemsGrid = this.Q<VisualElement>("sb-items-grid");
            _equippedRow = this.Q<VisualElement>("sb-equipped-row");

            _paperDollLogoBtn = this.Q<Button>("sb-feature-logo");
            _paperDollScroll = this.Q<VisualElement>("sb-paper-doll-scroll");
            _paperDollLogoBtn.clicked += () => PaperDollToggled?.Invoke();
            // Pairs each aspect with its element-name suffix, e.g. Location looks up
            // sb-paper-doll-section-location and sb-paper-doll-grid-location.
            foreach (var (aspect, key) in new[] { (SlotAspect.Person, "person"), (SlotAspect.Equipment, "equipment"), (SlotAspect.Location, "location"), (SlotAspect.Effects, "effects") })
            {
                _paperDollSections[aspect] = this.Q<VisualElement>("sb-paper-doll-section-" + key);
                _paperDollGrids[aspect] = this.Q<VisualElement>("sb-paper-doll-grid-" + key);
            }
            _tooltip = new HoverTooltip(this);
            // Like ScreenChrome, these indicators are built for their effect on this element and
            // are not kept.
            new OfflineIndicator(this, chrome.SessionStore, _tooltip);
            new GearLoadIndicator(this, chrome.GearLoadStore);
            _equippedName = this.Q<Label>("sb-equipped-name");
            _equippedThumbnail = this.Q<VisualElement>("sb-equipped-thumbnail");
            // The frame ignores picking so that it does not block pointer events on the thumbnail.
            var equippedThumbnailGf = new VisualElement { pickingMode = PickingMode.Ignore };
            equippedThumbnailGf.AddToClassList("gradient-frame");
            equippedThumbnailGf.AddToClassList("sb-equipped-thumbnail__frame");
            _equippedThumbnail.Add(equippedThumbnailGf);
            _equippedDescription = this.Q<Label>("sb-equipped-description");
            _equippedUnequipBtn = this.Q<Button>("sb-equipped-unequip");
            _equippedUnequipBtn.clicked += () =>
            {
                // A selected subslot equal to Count is the "+" add slot, with nothing to unequip;
                // e.g. two equipped items with subslot 2 selected returns here.
                if (_renderedSelectedSubslot >= _renderedEquipped.Count) return;
                SubslotUnequipRequested?.Invoke(_renderedSelectedSubslot);
            };

            _transformScale = this.Q<Button>("sb-transform-scale");
            _transformPosition = this.Q<Button>("sb-transform-position");
            _transformRotate = this.Q<Button>("sb-transform-rotate");

            // Hook up the reusable Vector3 numeric-input component into the transform controls host.
            var transformHost = this.Q<VisualElement>("sb-transform-controls-host");
            _vector3Field = new Vector3FieldElement { name = "sb-transform-vector3" };
            // The widget reports an axis index, which is cast to SbAxis and paired with
            // _renderedMode, so the value applies to whichever mode Render last showed.
            _vector3Field.AxisChanged += (axisIndex, value) =>
                AxisValueChanged?.Invoke(_renderedMode, (SbAxis)axisIndex, value);
            transformHost.Add(_vector3Field);

            // The "Scale X-Y-Z Together" checkbox lives in the Vector3 widget's footer.
            _scaleLinkToggle = new Toggle { name = "sb-scale-link-toggle", text = "Scale X-Y-Z Together" };
            // The box starts checked; Render never rewrites its value and only toggles its
            // visibility for Scale mode.
            _scaleLinkToggle.value = true;
            _scaleLinkToggle.AddToClassList("sb-scale-link-toggle");
            _scaleLinkToggle.RegisterValueChangedCallback(evt => ScaleLinkToggled?.Invoke(evt.newValue));
            _vector3Field.FooterLeft.Add(_scaleLinkToggle);

            _colorablesList = this.Q<VisualElement>("sb-colorables-list");

            var pickerHost = this.Q<VisualElement>("sb-color-picker-host");
            _hsvPicker = new HsvColorPicker();
            pickerHost.Add(_hsvPicker);
            // Forwards picker edits tagged with the selected colorable index from the last render,
            // and does nothing while no colorable is selected.
            _hsvPicker.ColorChanged += rgba =>
            {
                if (_renderedSelectedColorable < 0)
                {
                    return;
                }
                ColorChanged?.Invoke(_renderedSelectedColorable, rgba);
            };

            _saveBtn = this.Q<Button>("sb-preview-proceed");
            _importBtn = this.Q<Button>("sb-preview-import");
            _screenshotBtn = this.Q<Button>("sb-preview-screenshot");
            _previewPostfxBtn = this.Q<Button>("sb-preview-postfx");

            _searchContainer = this.Q<VisualElement>("sb-search");
            _searchInput = this.Q<TextField>("sb-search-input");

            _editPanel = this.Q<VisualElement>("sb-edit-panel");
            // A single gradient instance is shared as the background of both panels.
            var editPanelGradient = PanelGradient.EditPanel();
            this.Q<VisualElement>("sb-equipped").style.backgroundImage = new StyleBackground(editPanelGradient);
            this.Q<VisualElement>("sb-edit").style.backgroundImage = new StyleBackground(editPanelGradient);
            _uploadBox = this.Q<VisualElement>("sb-upload");
            _uploadHint = this.Q<Label>("sb-upload-hint");
            // The upload button raises UploadRequested; the box's visibility is toggled by Render
            // through the sb-upload--visible class.
            _uploadBox.Add(PopupButton.Build("Upload File", "sb-upload-btn", () => UploadRequested?.Invoke()));

            // FocusIn and FocusOut bubble, so focusing the inner text field toggles the active
            // class on the container.
            _searchContainer.RegisterCallback<FocusInEvent>(_ => _searchContainer.AddToClassList("sb-search--active"));
            _searchContainer.RegisterCallback<FocusOutEvent>(_ => _searchContainer.RemoveFromClassList("sb-search--active"));
            // Raised on every value change of the field; the view does no filtering itself, it
            // only dims and reorders using the query that comes back in state.
            _searchInput.RegisterValueChangedCallback(evt => SearchChanged?.Invoke(evt.newValue));

            // The environment button maps to SlotAspect.Effects; the PostFX button raises
            // PostEffectsRequested instead of selecting an aspect.
            _featurePerson.clicked += () => AspectSelected?.Invoke(SlotAspect.Person);
            _featureGear.clicked += () => AspectSelected?.Invoke(SlotAspect.Equipment);
            _featureLocation.clicked += () => AspectSelected?.Invoke(SlotAspect.Location);
            _featureEnvironment.clicked += () => AspectSelected?.Invoke(SlotAspect.Effects);
            _featurePostfx.clicked += () => PostEffectsRequested?.Invoke();

            // Receives counts through RenderEquippedDots on each Render.
            _featureBarDots = new FeatureBarDots(
                _tooltip, _paperDollLogoBtn,
                _featurePerson, _featureGear, _featureLocation, _featureEnvironment, _featurePostfx);

            _transformScale.clicked += () => TransformModeSelected?.Invoke(SbTransformMode.Scale);
            _transformPosition.clicked += () => TransformModeSelected?.Invoke(SbTransformMode.Position);
            _transformRotate.clicked += () => TransformModeSelected?.Invoke(SbTransformMode.Rotate);

            _saveBtn.clicked += () => SaveRequested?.Invoke();
            _importBtn.clicked += () => ImportRequested?.Invoke();
            _screenshotBtn.clicked += () => ScreenshotRequested?.Invoke();
            _previewPostfxBtn.clicked += () => PostEffectsRequested?.Invoke();

            _tooltip.Attach(_saveBtn, "Save");
            // The hint about dropping a file appears only when the host reports that file drops
            // are supported.
            _tooltip.Attach(_importBtn, fileDropSupported
                ? "Import Outfit — or drop a file here"
                : "Import Outfit");
            _tooltip.Attach(_previewPostfxBtn, "PostFX");
            _tooltip.Attach(_screenshotBtn, "Screenshot");

            _newCharacterBtn.clicked += () => NewCharacterRequested?.Invoke();
            _tooltip.Attach(_newCharacterBtn, "New Scene");

            var backBtn = this.Q<Button>("sb-back-btn");
            backBtn.clicked += () => BackRequested?.Invoke();

            _transformToggleBtn = this.Q<Button>("sb-transform-toggle-btn");
            _transformToggleBtn.clicked += () => TransformToggleRequested?.Invoke();

            // Runs last, once the search field has been looked up.
            ApplySearchPlaceholder();
        }

        /// <summary>
        /// Nudges an empty search field through a non-empty value and back, then
        /// marks it for repaint so its placeholder renders.
        /// </summary>
        private void ApplySearchPlaceholder()
        {
            if (_searchInput == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(_searchInput.value))
            {
                // SetValueWithoutNotify keeps this round trip from raising SearchChanged.
                _searchInput.SetValueWithoutNotify(" ");
                _searchInput.SetValueWithoutNotify(string.Empty);
            }
            _searchInput.MarkDirtyRepaint();
        }

        private void ApplyLibraryVisibility()
        {
            // A primary nav size of 0 hides the library label unless campaign mode has forced it
            // visible.
            bool visible = _forceLibraryVisible || _layoutStore.PrimaryNavSize != 0;
            _characterLibrary.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void Render(SceneBuilderViewState state)
        {
            // Plain text labels are copied from state unchanged on every call.
            _characterName.text = state.CharacterName;
            _characterAspect.text = state.AspectLabel;
            _characterSlot.text = state.SlotLabel;

            // At most one of the four aspect buttons is active; Effects lights the environment
            // button.
            SetActive(_featurePerson, "feature-btn--active", state.ActiveAspect == SlotAspect.Person);
            SetActive(_featureGear, "feature-btn--active", state.ActiveAspect == SlotAspect.Equipment);
            SetActive(_featureLocation, "feature-btn--active", state.ActiveAspect == SlotAspect.Location);
            SetActive(_featureEnvironment, "feature-btn--active", state.ActiveAspect == SlotAspect.Effects);

            // Nullable comparison: on the first call null differs from any aspect, so the tabs are
            // built; later calls rebuild only when the aspect changes.
            if (_renderedTabsAspect != state.ActiveAspect)
            {
                RebuildSlotTabs(state.ActiveAspect);
                _renderedTabsAspect = state.ActiveAspect;
            }

            // A tab is active only when ActiveSlot equals the category's primary slot used as the
            // key, so a non-primary active slot highlights no tab.
            foreach (var kv in _slotButtons)
            {
                var slot = kv.Key;
                var btn = kv.Value;
                SetActive(btn, "sb-slot-tab--active", slot == state.ActiveSlot);
            }

            RenderEquippedDots(state);

            SetActive(_transformScale, "sb-transform-tab--active", state.TransformMode == SbTransformMode.Scale);
            SetActive(_transformPosition, "sb-transform-tab--active", state.TransformMode == SbTransformMode.Position);
            SetActive(_transformRotate, "sb-transform-tab--active", state.TransformMode == SbTransformMode.Rotate);

            // A subslot index equal to the equipped count points at the "+" add box, which counts
            // as having no item.
            bool hasItem = state.SelectedSubslot < state.EquippedItems.Count;
            // The row is rendered before the detail, and the detail stores the list and subslot
            // that the unequip button reads.
            RenderEquippedRow(state.EquippedItems, state.SelectedSubslot, state.CanEquipMore);
            RenderEquippedDetail(state.EquippedItems, state.SelectedSubslot);
            RenderTransformControls(state.TransformMode, state.SelectedTransform, hasItem);
            RenderItems(state.Items, state.SearchQuery, state.IsAdmin);

            // The paper-doll view replaces the equipped row and slot tabs; its grids are rebuilt
            // only while it is shown and otherwise keep their last contents hidden.
            _paperDollLogoBtn.EnableInClassList("feature-logo--active", state.ShowEverythingEquipped);
            _paperDollScroll.style.display = state.ShowEverythingEquipped ? DisplayStyle.Flex : DisplayStyle.None;
            _equippedRow.style.display = state.ShowEverythingEquipped ? DisplayStyle.None : DisplayStyle.Flex;
            _slotTabs.style.display = state.ShowEverythingEquipped ? DisplayStyle.None : DisplayStyle.Flex;
            if (state.ShowEverythingEquipped)
            {
                RenderPaperDoll(state.AllEquippedItems, state.SearchQuery);
            }

            _transformToggleBtn.style.display = state.ShowTransformToggle ? DisplayStyle.Flex : DisplayStyle.None;

            RenderColorables(state.Colorables, state.ColorableValues, state.ColorableNames, state.SelectedColorable, state.IsAdmin);

            // Upload box + edit panel background read the "no item selected" state
            bool noItemEdits = !hasItem;
            // With no item selected, the upload box is shown and the edit panel takes its no-item
            // style.
            _uploadBox.EnableInClassList("sb-upload--visible", noItemEdits);
            _editPanel.EnableInClassList("sb-edit-panel--no-item", noItemEdits);
        }

        private void RenderEquippedDots(SceneBuilderViewState state)
        {
            // State counts every item in the aspect (equipped in ANY subslot, not just
            // the selected one); the dot still hangs on the category's primary tab.
            _featureBarDots.Render(state.FeatureCounts);
            // The counts are stored before the dots are updated so that CategoryCount and the tab
            // tooltips see the same values.
            _renderedCategoryCounts = state.CategoryEquippedCounts;
            foreach (var kv in _slotDots)
            {
                var primary = kv.Key;
                // A tab's dot is shown when its category has at least one equipped item.
                EquippedDot.SetShown(kv.Value, CategoryCount(primary) > 0);
            }
        }

        /// <summary>
        /// A null map or a missing slot both count as zero.
        /// </summary>
        private int CategoryCount(Slot primary) =>
            _renderedCategoryCounts != null && _renderedCategoryCounts.TryGetValue(primary, out var n) ? n : 0;

        private void RenderColorables(IReadOnlyList<ColorableDescriptor> colorables, IReadOnlyList<Rgba> values, IReadOnlyList<string> names, int selected, bool isAdmin)
        {
            // Null inputs become empty arrays, so a null list after a non-empty one fails the
            // reference check below and clears all rows.
            if (colorables == null) colorables = Array.Empty<ColorableDescriptor>();
            if (values == null) values = Array.Empty<Rgba>();

            // Rows are rebuilt when the list reference, its count, or the admin flag changes;
            // otherwise the existing rows are reused and only refreshed by the loop below.
            if (!ReferenceEquals(_renderedColorables, colorables)
                || _renderedColorables.Count != colorables.Count
                || _renderedColorablesAdmin != isAdmin)
            {
                _colorablesList.Clear();
                for (int i = 0; i < colorables.Count; i++)
                {
                    // Copies the loop variable so each row's closure reports its own index.
                    int index = i;
                    var row = new Button { name = $"sb-colorable-{i}" };
                    row.AddToClassList("sb-colorable-row");
                    row.clicked += () => ColorableSelected?.Invoke(index);

                    // The swatch must stay child 0 and the name control child 1, because the
                    // update loop reads them by position.
                    var swatch = new VisualElement();
                    swatch.AddToClassList("sb-colorable-swatch");
                    row.Add(swatch);

                    // Admins get an editable name field that raises ColorableNameChanged; everyone
                    // else gets a read-only label.
                    if (isAdmin)
                    {
                        var nameField = new TextField { name = $"sb-colorable-name-{i}" };
                        nameField.AddToClassList("sb-colorable-name-field");
                        nameField.RegisterValueChangedCallback(evt => ColorableNameChanged?.Invoke(index, evt.newValue));
                        // Stop pointer-down inside the focused field from bubbling to
                        // the row button, which would otherwise select.
                        nameField.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation());
                        row.Add(nameField);
                    }
                    else
                    {
                        var nameLabel = new Label();
                        nameLabel.AddToClassList("sb-colorable-label");
                        row.Add(nameLabel);
                    }

                    _colorablesList.Add(row);
                }
            }

            // Runs on every render; a colorable without a supplied value shows its default, e.g.
            // three colorables and two values leave row 2 at DefaultColor.
            for (int i = 0; i < colorables.Count; i++)
            {
                var row = _colorablesList[i];
                var descriptor = colorables[i];
                var value = i < values.Count ? values[i] : descriptor.DefaultColor;
                row.ElementAt(0).style.backgroundColor = new Color(value.R, value.G, value.B, value.A);
                row.EnableInClassList("sb-colorable-row--active", i == selected);

                // A name from state wins over the descriptor's; a null result shows as empty in
                // the field and as #i in the label, e.g. #2.
                string displayName = names != null && i < names.Count ? names[i] : descriptor.DisplayName;
                var trailing = row.childCount > 1 ? row.ElementAt(1) : null;
                // SetValueWithoutNotify keeps the refresh from echoing ColorableNameChanged back
                // to the host.
                if (trailing is TextField nameField) nameField.SetValueWithoutNotify(displayName ?? string.Empty);
                else if (trailing is Label nameLabel) nameLabel.text = displayName ?? $"#{i}";
            }

            // Captured before the fields are overwritten so the picker can tell a new selection
            // from a repeat render.
            int previousSelected = _renderedSelectedColorable;
            _renderedColorables = colorables;
            _renderedColorValues = values;
            _renderedSelectedColorable = selected;
            _renderedColorablesAdmin = isAdmin;

            // The picker is usable only when the selected index falls inside the colorable list.
            _hsvPicker.SetEnabled(selected >= 0 && selected < colorables.Count);
            if (selected >= 0 && selected < colorables.Count)
            {
                var current = selected < values.Count ? values[selected] : colorables[selected].DefaultColor;
                // A newly selected colorable is loaded with both its default and its current
                // color; the same selection only receives the current color.
                if (selected != previousSelected)
                {
                    _hsvPicker.LoadColor(colorables[selected].DefaultColor, current);
                }
                else
                {
                    _hsvPicker.SetColor(current);
                }
            }
        }

        private void RenderTransformControls(SbTransformMode mode, TransformDelta delta, bool hasItem)
        {
            float min;
            float max;
            float? stepOverride = null;
            AxisVec3 v;
            // Each mode sets its own range and step: Position is ±500 with step 2, Rotate ±180
            // with the widget's own step, Scale ±5 with step 0.2, and any other mode ±1 with zero
            // values.
            switch (mode)
            {
                case SbTransformMode.Position:
                    min = -500f;
                    max = 500f;
                    stepOverride = 2f;
                    v = delta.PositionPercent;
                    break;
                case SbTransformMode.Rotate:
                    min = -180f;
                    max = 180f;
                    v = delta.RotationDegrees;
                    break;
                case SbTransformMode.Scale:
                    min = -5f;
                    max = 5f;
                    stepOverride = 0.2f;
                    v = delta.ScaleFactor;
                    break;
                default:
                    min = -1f;
                    max = 1f;
                    v = AxisVec3.Zero;
                    break;
            }

            // Must be set before the field is updated so that any AxisChanged raised afterwards
            // reports this mode.
            _renderedMode = mode;
            _vector3Field.SetRangeAndValues(min, max, v.X, v.Y, v.Z);
            _vector3Field.SetStepOverride(stepOverride);
            // The axes are editable only while the selected subslot holds an item.
            _vector3Field.SetEnabledAxes(hasItem);

            // The link toggle is shown only in Scale mode.
            _scaleLinkToggle.style.display = mode == SbTransformMode.Scale
                ? DisplayStyle.Flex
                : DisplayStyle.None;
        }

        private void RenderEquippedDetail(IReadOnlyList<InventoryItemDto> equipped, int selectedSubslot)
        {
            if (equipped == null) equipped = Array.Empty<InventoryItemDto>();
            // Stored for the unequip button's click handler, which checks the subslot against this
            // list.
            _renderedEquipped = equipped;
            _renderedSelectedSubslot = selectedSubslot;

            // Checks both bounds, so a negative subslot also counts as no item.
            bool hasItem = selectedSubslot >= 0 && selectedSubslot < equipped.Count;
            var item = hasItem ? equipped[selectedSubslot] : null;

            // An out-of-range subslot shows "(no item selected)", while an in-range slot with a
            // null item or null name shows an empty name.
            _equippedName.text = item?.name ?? (hasItem ? string.Empty : "(no item selected)");
            _equippedDescription.text = item?.description ?? string.Empty;
            _equippedUnequipBtn.SetEnabled(hasItem);

            // Without an icon URL the thumbnail background is cleared, so an earlier item's icon
            // does not linger.
            if (item != null && !string.IsNullOrEmpty(item.icon_url))
            {
                ApplyIcon(_equippedThumbnail, item.icon_url);
            }
            else
            {
                _equippedThumbnail.style.backgroundImage = StyleKeyword.None;
            }
        }

        private void RenderEquippedRow(IReadOnlyList<InventoryItemDto> equipped, int selectedSubslot, bool canEquipMore)
        {
            // Rebuilt from scratch each call, so every closure below captures the index from this
            // render.
            _equippedRow.Clear();
            if (equipped == null) equipped = Array.Empty<InventoryItemDto>();

            for (int i = 0; i < equipped.Count; i++)
            {
                int capturedIndex = i;
                var item = equipped[i];

                var box = new VisualElement { name = $"sb-equipped-{i}" };
                box.AddToClassList("sb-equipped-box");
                if (i == selectedSubslot) box.AddToClassList("sb-equipped-box--selected");

                if (item != null && !string.IsNullOrEmpty(item.icon_url))
                {
                    ApplyIcon(box, item.icon_url);
                }

                // Clicking anywhere on the box selects that subslot by index.
                box.RegisterCallback<ClickEvent>(_ => SubslotSelected?.Invoke(capturedIndex));

                // Remove button — its own click handler consumes the event so the
                // box's own click doesn't double-fire.
                var removeBtn = new Button { text = "x" };
                removeBtn.AddToClassList("sb-equipped-box__remove");
                removeBtn.clicked += () => SubslotUnequipRequested?.Invoke(capturedIndex);
                // Stops the ClickEvent here so that it does not reach the box's handler.
                removeBtn.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
                box.Add(removeBtn);

                _equippedRow.Add(box);
            }

            // The "+" box is added only while the host reports room for another item.
            if (!canEquipMore) return;

            // The add box selects index Count, e.g. with three items it raises SubslotSelected(3),
            // which Render then treats as no item.
            int addIndex = equipped.Count;
            var addBox = new Label("+") { name = "sb-equipped-add" };
            addBox.AddToClassList("sb-equipped-box");
            addBox.AddToClassList("sb-equipped-box--add");
            if (addIndex == selectedSubslot) addBox.AddToClassList("sb-equipped-box--selected");
            addBox.RegisterCallback<ClickEvent>(_ => SubslotSelected?.Invoke(addIndex));
            _equippedRow.Add(addBox);
        }

        /// <summary>
        /// Stable partition: matching names come first in their original order, followed by the
        /// rest; e.g. Red Hat, Boots, Hatch with query "hat" becomes Red Hat, Hatch, Boots. An
        /// empty query returns the input list itself, and the query must not be null.
        /// </summary>
        private static IReadOnlyList<InventoryItemDto> OrderByMatch(IReadOnlyList<InventoryItemDto> items, string query)
        {
            if (query.Length == 0) return items;
            var matching = new List<InventoryItemDto>(items.Count);
            var rest = new List<InventoryItemDto>(items.Count);
            foreach (var item in items)
            {
                (item.name != null && item.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ? matching : rest).Add(item);
            }
            matching.AddRange(rest);
            return matching;
        }

        private void RenderItems(IReadOnlyList<InventoryItemDto> items, string searchQuery, bool isAdmin)
        {
            // The grid is rebuilt on every render; only the card reference is reset, and the
            // selected id is kept.
            _itemsGrid.Clear();
            _selectedItemCard = null;

            // A null item list leaves the grid empty.
            if (items == null) return;

            // The query is trimmed and a null becomes empty, which both OrderByMatch and the match
            // test below require.
            string query = searchQuery?.Trim() ?? string.Empty;

            foreach (var item in OrderByMatch(items, query))
            {
                var capturedItem = item;

                var card = new VisualElement { name = $"sb-item-{item.id}" };
                card.AddToClassList("sb-item-card");
                // Reapplies the selection by id so that it survives the rebuild.
                if (item.id == _selectedItemId)
                {
                    card.AddToClassList("sb-item-card--selected");
                    _selectedItemCard = card;
                }

                // Non-matching cards dim rather than collapse.
                bool matches = query.Length == 0
                    || (item.name != null && item.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
                card.EnableInClassList("sb-item-card--dimmed", !matches);

                if (!string.IsNullOrEmpty(item.icon_url))
                {
                    ApplyIcon(card, item.icon_url);
                }

                var frame = new VisualElement { pickingMode = PickingMode.Ignore };
                frame.AddToClassList("gradient-frame");
                frame.AddToClassList("sb-item-card__frame");
                card.Add(frame);

                // The admin bar and the unpublished styling apply only to items that are not local
                // uploads.
                if (isAdmin && !item.is_local_upload)
                {
                    card.EnableInClassList("sb-item-card--unpublished", !item.is_published);
                    card.Add(BuildAdminBar(capturedItem));
                }

                // Only local uploads get a delete button.
                if (item.is_local_upload)
                {
                    card.Add(BuildDeleteButton(capturedItem));
                }

                // Hover tooltip with the popup card
                _tooltip.AttachContent(card, () => BuildItemHoverCard(capturedItem));

                // The selected class moves to this card and the id is recorded before ItemSelected
                // is raised, so a handler that re-renders still sees this card as selected.
                card.RegisterCallback<ClickEvent>(_ =>
                {
                    _selectedItemCard?.RemoveFromClassList("sb-item-card--selected");
                    _selectedItemCard = card;
                    _selectedItemId = capturedItem.id;
                    card.AddToClassList("sb-item-card--selected");
                    ItemSelected?.Invoke(capturedItem);
                });

                _itemsGrid.Add(card);
            }
        }

        private VisualElement BuildItemHoverCard(InventoryItemDto item)
        {
            // The outer card carries the border gradient and a fill child carries the panel
            // gradient; a description label is added only when the text is non-empty.
            var card = new VisualElement { name = $"sb-item-hover-card-{item.id}" };
            card.AddToClassList("sb-item-hover-card");
            card.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());

            var fill = new VisualElement();
            fill.AddToClassList("popup-card-fill");
            fill.style.backgroundImage = new StyleBackground(PanelGradient.EditPanel());
            card.Add(fill);

            var name = new Label(item.name ?? string.Empty);
            name.AddToClassList("sb-panel-title");
            name.AddToClassList("sb-item-hover-card__name");
            card.Add(name);

            var icon = new VisualElement();
            icon.AddToClassList("sb-item-hover-card__icon");
            if (!string.IsNullOrEmpty(item.icon_url))
            {
                ApplyIcon(icon, item.icon_url);
            }
            var iconFrame = new VisualElement();
            iconFrame.AddToClassList("gradient-frame");
            iconFrame.AddToClassList("sb-item-hover-card__icon-frame");
            icon.Add(iconFrame);
            card.Add(icon);

            if (!string.IsNullOrEmpty(item.description))
            {
                var description = new Label(item.description);
                description.AddToClassList("sb-item-hover-card__description");
                card.Add(description);
            }

            return card;
        }

        private void RenderPaperDoll(IReadOnlyList<EverythingEquippedEntry> entries, string searchQuery)
        {
            string query = searchQuery?.Trim() ?? string.Empty;

            // Buckets are created for every aspect that has a grid, so each grid is cleared below
            // even when it has no entries.
            var grouped = new Dictionary<SlotAspect, List<EverythingEquippedEntry>>();
            foreach (var aspect in _paperDollGrids.Keys)
            {
                grouped[aspect] = new List<EverythingEquippedEntry>();
            }
            var all = entries ?? Array.Empty<EverythingEquippedEntry>();
            foreach (var entry in all)
            {
                // Entries whose slot has no base aspect, or whose aspect has no grid, are skipped.
                var aspect = SlotRegistry.BaseAspectOf(entry.Slot);
                if (aspect == null) continue;
                if (grouped.TryGetValue(aspect.Value, out var bucket))
                {
                    bucket.Add(entry);
                }
            }

            foreach (var kv in _paperDollGrids)
            {
                var aspect = kv.Key;
                var container = kv.Value;
                var bucket = grouped[aspect];

                container.Clear();
                // Sections with no entries are hidden entirely rather than shown empty.
                _paperDollSections[aspect].style.display = bucket.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;

                // Matching entries come first within each aspect, and non-matching ones are dimmed
                // by BuildPaperDollCard.
                foreach (var entry in OrderByMatch(bucket, query))
                {
                    container.Add(BuildPaperDollCard(entry, query));
                }
            }
        }

        private VisualElement BuildPaperDollCard(EverythingEquippedEntry entry, string query)
        {
            var item = entry.Item;
            // The name includes the slot and subslot, so the same item equipped twice gets two
            // distinct element names.
            var card = new VisualElement { name = $"sb-paper-doll-{item.id}-{entry.Slot}-{entry.Subslot}" };
            card.AddToClassList("sb-item-card");

            bool matches = query.Length == 0
                || (item.name != null && item.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
            card.EnableInClassList("sb-item-card--dimmed", !matches);

            var nameLabel = new Label(item.name ?? string.Empty);
            nameLabel.AddToClassList("sb-item-card__label");
            card.Add(nameLabel);

            if (!string.IsNullOrEmpty(item.icon_url))
            {
                ApplyIcon(card, item.icon_url);
            }

            var frame = new VisualElement { pickingMode = PickingMode.Ignore };
            frame.AddToClassList("gradient-frame");
            frame.AddToClassList("sb-item-card__frame");
            card.Add(frame);

            // The tooltip text is the item's description as given.
            _tooltip.Attach(card, item.description);

            var actions = new VisualElement();
            actions.AddToClassList("sb-paper-doll-actions");

            var deleteBtn = new Button { tooltip = "Delete" };
            deleteBtn.AddToClassList("sb-paper-doll-action");
            deleteBtn.AddToClassList("sb-paper-doll-action--delete");
            // Both action buttons stop propagation so that the card's own click handler does not
            // fire again; Edit raises the same event as a click on the card.
            deleteBtn.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                PaperDollItemDeleteRequested?.Invoke(entry);
            });

            var editBtn = new Button { tooltip = "Edit" };
            editBtn.AddToClassList("sb-paper-doll-action");
            editBtn.AddToClassList("sb-paper-doll-action--edit");
            editBtn.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                PaperDollItemSelected?.Invoke(entry);
            });

            actions.Add(deleteBtn);
            actions.Add(editBtn);
            card.Add(actions);

            // Clicking the card body selects the entry for editing.
            card.RegisterCallback<ClickEvent>(_ => PaperDollItemSelected?.Invoke(entry));

            return card;
        }

        private static IReadOnlyList<EverythingEquippedEntry> OrderByMatch(IReadOnlyList<EverythingEquippedEntry> entries, string query)
        {
            if (query.Length == 0) return entries;
            var matching = new List<EverythingEquippedEntry>(entries.Count);
            var rest = new List<EverythingEquippedEntry>(entries.Count);
            foreach (var entry in entries)
            {
                // An entry with a null item or a null name is treated as a non-match and goes to
                // the end.
                var name = entry.Item?.name;
                (name != null && name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ? matching : rest).Add(entry);
            }
            matching.AddRange(rest);
            return matching;
        }

        private Button BuildDeleteButton(InventoryItemDto item)
        {
            var btn = new Button { name = $"sb-item-delete-{item.id}" };
            btn.AddToClassList("sb-item-card__delete-btn");
            btn.clicked += () => ItemDeleteRequested?.Invoke(item);
            // Keeps a delete click from also selecting the card.
            btn.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
            _tooltip.Attach(btn, "Delete this upload");
            return btn;
        }

        private VisualElement BuildAdminBar(InventoryItemDto item)
        {
            var bar = new VisualElement { name = $"sb-item-admin-{item.id}" };
            bar.AddToClassList("sb-item-card__admin-bar");

            // Stopping clicks on the bar covers its whole area, including the gaps between its
            // buttons, so none of them select the card.
            bar.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());

            bar.Add(BuildNoteButton(item));
            bar.Add(BuildPublishToggle(item));
            return bar;
        }

        private Button BuildNoteButton(InventoryItemDto item)
        {
            var btn = new Button { text = "✎", name = $"sb-item-note-{item.id}" };
            btn.AddToClassList("sb-item-card__note-btn");
            btn.clicked += () => ItemAddNoteRequested?.Invoke(item);
            btn.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
            _tooltip.Attach(btn, "Add a note to the registry");
            return btn;
        }

        private Button BuildPublishToggle(InventoryItemDto item)
        {
            // The state is captured when the button is built; a click requests the opposite state,
            // and the label changes only when a later render rebuilds the card.
            bool currentlyPublished = item.is_published;
            var btn = new Button { text = currentlyPublished ? "LIVE" : "DRAFT" };
            btn.AddToClassList("sb-item-card__publish");
            btn.EnableInClassList("sb-item-card__publish--live", currentlyPublished);

            btn.clicked += () => ItemPublishToggleRequested?.Invoke(item, !currentlyPublished);
            // Stop clicks from bubbling to the card's own ClickEvent handler (which
            // would also fire ItemSelected for the publish-toggle click).
            btn.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
            _tooltip.Attach(btn, currentlyPublished
                ? "Published — click to unpublish"
                : "Draft — click to publish");
            return btn;
        }

        private async void ApplyIcon(VisualElement card, string url)
        {
            // Cards are rebuilt on every render, so decoded textures are cached here,
            // keyed on the URL, and reused across re-renders. Released on Dispose.
            if (_iconCache.TryGetValue(url, out var cached))
            {
                card.style.backgroundImage = new StyleBackground(cached);
                return;
            }
            // Without a loader, only URLs that are already cached get an icon.
            if (_imageLoader == null) return;

            var result = await _imageLoader.FetchAsync(url);
            // The await can finish after Dispose or after a failed fetch; in both cases the card
            // is left unchanged.
            if (_disposed || !result.IsSuccess || result.Value == null) return;

            // A concurrent card may have decoded the same URL while the fetch ran.
            if (_iconCache.TryGetValue(url, out cached))
            {
                card.style.backgroundImage = new StyleBackground(cached);
                return;
            }

            // The 2×2 size is a placeholder that LoadImage replaces with the decoded image's size;
            // passing true marks the texture non-readable after upload, and a texture that fails
            // to decode is destroyed rather than cached.
            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(result.Value, true))
            {
                UnityEngine.Object.Destroy(texture);
                return;
            }

            // Cached before being applied so that later renders with the same URL reuse this
            // texture.
            _iconCache[url] = texture;
            card.style.backgroundImage = new StyleBackground(texture);
        }

        public void SetAspectTabsVisible(bool person, bool equipment, bool location, bool environment, bool postFx = true)
        {
            // A group is shown when any of its buttons is; a divider is shown only between two
            // visible groups, e.g. person with PostFX shows the character and PostFX groups and
            // hides both dividers.
            bool groupCharacterVisible = person || equipment;
            bool groupSetVisible = location || environment;

            SetDisplayed(_featurePerson, person);
            SetDisplayed(_featureGear, equipment);
            SetDisplayed(_featureLocation, location);
            SetDisplayed(_featureEnvironment, environment);
            SetDisplayed(_featurePostfx, postFx);

            SetDisplayed(_featureGroupCharacter, groupCharacterVisible);
            SetDisplayed(_featureGroupSet, groupSetVisible);
            SetDisplayed(_featureGroupPostfx, postFx);

            SetDisplayed(_featureDividerCharacterSet, groupCharacterVisible && groupSetVisible);
            SetDisplayed(_featureDividerSetPostfx, groupSetVisible && postFx);
        }

        private static void SetDisplayed(VisualElement element, bool shown)
        {
            // A null element is ignored, which lets callers pass lookups that found nothing.
            if (element == null) return;
            element.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// Fraction-based hit test (0-1 of the viewport) against the import button's geometry.
        public bool IsImportButtonAt(float fractionX, float fractionY) =>
            FileDropTarget.Hits(_importBtn, fractionX, fractionY);

        /// <summary>
        /// Campaign-library mode: applies the campaign-mode skin, keeps the character
        /// library label visible, and hides the new-scene, PostFX and import buttons.
        /// </summary>
        public void SetCampaignBuildTheme(bool on)
        {
            // Campaign mode adds the skin class, forces the library label on, and hides the
            // new-scene, PostFX and import buttons; turning it off shows those buttons again.
            EnableInClassList("builder-campaign-mode", on);
            _forceLibraryVisible = on;
            ApplyLibraryVisibility();
            SetDisplayed(_newCharacterBtn, !on);
            SetDisplayed(_previewPostfxBtn, !on);
            SetDisplayed(_importBtn, !on);
        }

        /// <summary>Sets the character library label text.</summary>
        public void SetLibraryLabel(string text)
        {
            // The label is updated only if the template provided it.
            if (_characterLibrary != null) _characterLibrary.text = text;
        }

        private void RebuildSlotTabs(SlotAspect aspect)
        {
            // All three collections are cleared together so that tabs from the previous aspect
            // leave no stale buttons or dots behind.
            _slotTabs.Clear();
            _slotButtons.Clear();
            _slotDots.Clear();

            var categories = SlotRegistry.CategoriesFor(aspect);
            foreach (var category in categories)
            {
                // A category's first slot is the key for its tab, its dot, its count and the slot
                // sent with SlotSelected.
                var slot = category[0];
                var kebab = SlotRegistry.Kebab(slot);
                var btn = new Button { name = $"sb-tab-{kebab}" };
                btn.AddToClassList("sb-slot-tab");
                btn.AddToClassList($"sb-slot-tab--{kebab}");
                btn.clicked += () => SlotSelected?.Invoke(slot);

                // Live count rides over 'Name (3)' while the popup is open.
                string label = SlotRegistry.CategoryDisplayName(aspect, slot);
                // The tooltip text is built when it is shown, so the count comes from the latest
                // _renderedCategoryCounts.
                _tooltip.Attach(btn, () => EquippedDot.WithItemCount(label, CategoryCount(slot)));

                _slotTabs.Add(btn);
                _slotButtons[slot] = btn;
                _slotDots[slot] = EquippedDot.AddTo(btn);
            }
        }

        private static void SetActive(VisualElement el, string className, bool isActive)
        {
            // A thin wrapper that keeps the Render calls uniform.
            el.EnableInClassList(className, isActive);
        }

        /// <summary>
        /// Bindings added here are disposed with the view.
        /// </summary>
        public void AddBinding(IDisposable binding) => _bindings.Add(binding);

        public void Dispose()
        {
            // Set first so that icon fetches still pending return without touching the cache after
            // it has been cleared.
            _disposed = true;
            _layoutStore.Changed -= ApplyLibraryVisibility;
            foreach (var b in _bindings) b.Dispose();
            _bindings.Clear();
            foreach (var texture in _iconCache.Values)
            {
                // Destroys every texture in the icon cache and then empties it.
                if (texture != null) UnityEngine.Object.Destroy(texture);
            }
            _iconCache.Clear();
        }
    }
}
