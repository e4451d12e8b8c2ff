/*
 * Builds the scene builder screen from a UXML template and acts as a passive view: it turns button
 * clicks, field edits and menu choices into events, and draws whatever a SceneBuilderViewState
 * passed to Render describes. Render fans out to helpers for the feature and slot tabs, the
 * equipped row and detail, the transform and hair controls, the inventory tools, the item grid,
 * the everything-equipped grids and the colorables. Several helpers copy what they drew into
 * _rendered fields. Later clicks, tooltips and the tag menu read those fields, and the helpers use
 * them to rebuild elements only when their structure changed. Item icons are fetched
 * asynchronously and cached per URL. Dispose stops pending icon loads from applying, drops the
 * layout subscription, disposes added bindings and destroys cached textures.
 */
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Media;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Contracts.Layout;
using VelvoVo.ZenneLor.Core.Layout;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Localization;
using VelvoVo.ZenneLor.UI.Navigation;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.SceneBuilder
{
    public sealed class SceneBuilderView : VisualElement, IDisposable
    {
        private readonly Label _characterName;
        private readonly Label _characterLibrary;
        // Set in campaign build mode, so the library label shows whatever the nav size; see SetCampaignBuildTheme.
        private bool _forceLibraryVisible;
        private readonly Label _characterAspect;
        private readonly Label _characterSlot;
        private readonly Button _newCharacterBtn;
        private readonly Button _transformToggleBtn;
        private readonly LayoutStore _layoutStore;
        /// <summary>
        /// Tab buttons and their equipped dots, keyed by each category's primary slot;
        /// RebuildSlotTabs empties and refills both whenever the active aspect changes.
        /// </summary>
        private readonly Dictionary<Slot, Button> _slotButtons = new();
        private readonly Dictionary<Slot, VisualElement> _slotDots = new();
        /// <summary>
        /// Per-category equipped counts from the last Render. The slot dots and tab tooltips read
        /// it through CategoryCount, so a tooltip shows the count that is current when it is
        /// hovered.
        /// </summary>
        private IReadOnlyDictionary<Slot, int> _renderedCategoryCounts = new Dictionary<Slot, int>();
        private readonly Button _featurePerson, _featureGear, _featureLocation, _featureEnvironment, _featurePostfx;
        private readonly VisualElement _featureGroupCharacter, _featureGroupSet, _featureGroupPostfx;
        private readonly VisualElement _featureDividerCharacterSet, _featureDividerSetPostfx;
        private readonly VisualElement _slotTabs;
        /// <summary>
        /// Aspect whose slot tabs are currently built. It is null before the first Render, so that
        /// call always builds the tabs.
        /// </summary>
        private SlotAspect? _renderedTabsAspect;
        private readonly FeatureBarDots _featureBarDots;
        private readonly VisualElement _itemsGrid;
        /// <summary>
        /// The highlighted item card and its item id. The id outlives grid rebuilds, and
        /// BuildItemCard uses it to find and re-highlight the matching new card.
        /// </summary>
        private VisualElement _selectedItemCard;
        private string _selectedItemId;
        private readonly Dictionary<SlotAspect, VisualElement> _paperDollSections = new();
        private readonly Dictionary<SlotAspect, VisualElement> _paperDollGrids = new();
        private readonly Button _paperDollLogoBtn;
        private readonly VisualElement _paperDollScroll;
        private readonly HoverTooltip _tooltip;
        /// <summary>
        /// Textures decoded by ApplyIcon, keyed by icon URL. This view owns them and destroys them
        /// in Dispose.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _iconCache = new();
        private readonly LanguageStore _languageStore;
        private readonly VisualElement _equippedRow;
        private readonly Label _equippedName;
        private readonly VisualElement _equippedThumbnail;
        private readonly Label _equippedDescription;
        private readonly Button _equippedUnequipBtn;
        private readonly IImageLoader _imageLoader;
        /// <summary>
        /// Set by Dispose. An icon fetch that finishes afterwards drops its bytes instead of
        /// creating a texture.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Subslot index and equipped list from the last Render. The detail panel's unequip button
        /// checks against them, so an index equal to the list length (the add box) raises no
        /// unequip.
        /// </summary>
        private int _renderedSelectedSubslot;
        private IReadOnlyList<InventoryItemDto> _renderedEquipped = Array.Empty<InventoryItemDto>();
        private readonly Button _transformScale, _transformPosition, _transformRotate, _transformShoulders, _transformHair;
        private readonly Vector3FieldElement _vector3Field;
        private readonly VisualElement _hairControls;
        private readonly Toggle _hairOn;
        private readonly Toggle _hairShow;
        /// <summary>
        /// Hair shape sliders keyed by shape. AddHairSlider fills this once in the constructor, and
        /// SetHairSlider looks sliders up in it.
        /// </summary>
        private readonly Dictionary<SbHairShape, StepperSliderElement> _hairSliders = new();
        private readonly VisualElement _hairParts;
        /// <summary>
        /// Part list last drawn in the hair parts box. It is compared by id and name to decide
        /// whether the part toggles must be rebuilt.
        /// </summary>
        private IReadOnlyList<SbHairPartState> _renderedHairParts = Array.Empty<SbHairPartState>();
        private readonly Label _hairStatus;
        private readonly Toggle _scaleLinkToggle;
        // Slider curve used while the controls are on Scale.
        private static readonly MultiplierSliderCurve ScaleCurve = new(low: 0.1f, quarter: 0.5f, threeQuarter: 1.4142135f, high: 2.0f);
        /// <summary>
        /// Mode whose range the vector field shows. The axis-change handler reads it, so each edit
        /// is tagged with the mode the user was looking at.
        /// </summary>
        private SbTransformMode _renderedMode = SbTransformMode.Position;
        private readonly VisualElement _colorablesList;
        private readonly HsvColorPicker _hsvPicker;
        /// <summary>
        /// Colorable list, values, selection and admin flag from the last Render. The list
        /// reference, its count and the flag decide whether rows are rebuilt, and the selection
        /// routes picker edits; -1 means nothing is selected.
        /// </summary>
        private IReadOnlyList<ColorableDescriptor> _renderedColorables = Array.Empty<ColorableDescriptor>();
        private IReadOnlyList<Rgba> _renderedColorValues = Array.Empty<Rgba>();
        private int _renderedSelectedColorable = -1;
        private bool _renderedColorablesAdmin;
        private readonly Button _saveBtn;
        private readonly Button _importBtn;
        private readonly Button _screenshotBtn;
        private readonly Button _previewPostfxBtn;
        private readonly VisualElement _searchContainer;
        private readonly TextField _searchInput;
        private readonly Button _sortBtn;
        private readonly Button _tagBtn;
        private readonly Label _tagBtnLabel;
        private readonly PopupMenu _tagMenu;
        private readonly VisualElement _otherSlotsRow;
        private readonly VisualElement _otherSlotsBox;
        /// <summary>
        /// Tag, other-slots and sort state from the last Render. The sort and tag tooltips, the tag
        /// menu and the other-slots click handler read these fields.
        /// </summary>
        private IReadOnlyList<InventoryCategoryDto> _renderedTags = Array.Empty<InventoryCategoryDto>();
        private InventoryCategoryDto _renderedSelectedTag;
        private bool _renderedShowOtherSlots;
        private bool _renderedSortDescending;
        private readonly VisualElement _editPanel;
        private readonly VisualElement _uploadBox;
        private readonly Label _uploadHint;
        /// <summary>
        /// Disposables handed in through AddBinding and disposed together with the view.
        /// </summary>
        private readonly List<IDisposable> _bindings = new();

        public event Action<SlotAspect> AspectSelected;
        public event Action<Slot> SlotSelected;
        public event Action<SbTransformMode> TransformModeSelected;
        public event Action<InventoryItemDto> ItemSelected;
        public event Action<InventoryItemDto, bool> ItemPublishToggleRequested;
        public event Action<InventoryItemDto> ItemAddNoteRequested;
        public event Action<InventoryItemDto> ItemDeleteRequested;
        public event Action<string> SearchChanged;
        public event Action SortToggled;
        public event Action<InventoryCategoryDto> TagSelected;
        public event Action<bool> OtherSlotsToggled;
        public event Action<int> SubslotSelected;
        public event Action<int> SubslotUnequipRequested;
        public event Action<SbTransformMode, SbAxis, float> AxisValueChanged;
        public event Action<bool> ScaleLinkToggled;
        public event Action<int> ColorableSelected;
        public event Action<int, Rgba> ColorChanged;
        public event Action<int, string> ColorableNameChanged;
        public event Action<bool> HairOccluderToggled;
        public event Action<SbHairShape, float> HairShapeChanged;
        public event Action<string, bool> HairPartToggled;
        public event Action<bool> HairRegionToggled;
        public event Action SaveRequested;
        public event Action ImportRequested;
        public event Action ScreenshotRequested;
        public event Action NewCharacterRequested;
        public event Action UploadRequested;
        public event Action PostEffectsRequested;
        public event Action BackRequested;
        public event Action TransformToggleRequested;
        public event Action PaperDollToggled;
        public event Action<EverythingEquippedEntry> PaperDollItemSelected;
        public event Action<EverythingEquippedEntry> PaperDollItemDeleteRequested;

        public VisualElement PreviewFrame { get; }

        /// <summary>
        /// Wires the template's named elements and the code-built controls to the view's events.
        /// Most clicks only raise an event and leave redrawing to the next Render.
        /// fileDropSupported changes nothing but the import button's tooltip text.
        /// </summary>
        public SceneBuilderView(VisualTreeAsset template, IImageLoader imageLoader, ScreenChromeContext chrome, ScreenId screenId, bool fileDropSupported = false)
        {
            // The tree is cloned first because every Q lookup below finds elements the template
            // adds to this element, and the Translate call on the next line walks the cloned text.
            template.CloneTree(this);
            UxmlText.Translate(this, chrome.LanguageStore);
            style.flexGrow = 1;

            _languageStore = chrome.LanguageStore;

            // The chrome object is constructed with this element and is not stored by the view.
            new ScreenChrome(this, screenId, chrome);

            _imageLoader = imageLoader;
            _characterName = this.Q<Label>("sb-character-name");
            _characterLibrary = this.Q<Label>("sb-character-library");
            _characterAspect = this.Q<Label>("sb-character-aspect");
            _characterSlot = this.Q<Label>("sb-character-slot");
            _newCharacterBtn = this.Q<Button>("sb-new-scene-btn");

            _layoutStore = chrome.LayoutStore;
            // The view subscribes and then applies once, so the library label matches the current
            // nav size before any change arrives; Dispose removes this handler.
            _layoutStore.Changed += ApplyLibraryVisibility;
            ApplyLibraryVisibility();

            this.Q<VisualElement>("sb-feature-sidebar").style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());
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
            // Each of the five feature buttons gets a frame child that ignores picking, so pointer
            // events over the frame still land on the button.
            foreach (var featureBtn in new[] { _featurePerson, _featureGear, _featureLocation, _featureEnvironment, _featurePostfx })
            {
                var frame = new VisualElement { pickingMode = PickingMode.Ignore };
                frame.AddToClassList("feature-frame");
                featureBtn.Add(frame);
            }
            _slotTabs = this.Q<VisualElement>("sb-slot-tabs");
            _itemsGrid = this.Q<VisualElement>("sb-items-grid");
            _equippedRow = this.Q<VisualElement>("sb-equipped-row");
            _paperDollLogoBtn = this.Q<Button>("sb-feature-logo");
            _paperDollScroll = this.Q<VisualElement>("sb-paper-doll-scroll");
            _paperDollLogoBtn.clicked += () => PaperDollToggled?.Invoke();
            // The UXML names use these keys, and Environment's section and grid go by "effects".
            // RenderPaperDoll buckets entries by exactly these four aspects.
            foreach (var (aspect, key) in new[]
            {
                (SlotAspect.Person, "person"), (SlotAspect.Equipment, "equipment"),
                (SlotAspect.Location, "location"), (SlotAspect.Environment, "effects"),
            })
            {
                _paperDollSections[aspect] = this.Q<VisualElement>($"sb-paper-doll-section-{key}");
                _paperDollGrids[aspect] = this.Q<VisualElement>($"sb-paper-doll-grid-{key}");
            }
            // One tooltip instance serves every Attach call in this view and is also handed to the
            // offline indicator.
            _tooltip = new HoverTooltip(this);
            new OfflineIndicator(this, chrome.SessionStore, _tooltip, chrome.LanguageStore);
            new GearLoadIndicator(this, chrome.GearLoadStore, chrome.LanguageStore);
            _equippedName = this.Q<Label>("sb-equipped-name");
            _equippedThumbnail = this.Q<VisualElement>("sb-equipped-thumbnail");
            // Overlay frame for the thumbnail; it ignores picking, so it takes no clicks.
            var equippedThumbnailFrame = new VisualElement { pickingMode = PickingMode.Ignore };
            equippedThumbnailFrame.AddToClassList("gradient-frame");
            equippedThumbnailFrame.AddToClassList("sb-equipped-thumbnail__frame");
            _equippedThumbnail.Add(equippedThumbnailFrame);
            _equippedDescription = this.Q<Label>("sb-equipped-description");
            _equippedUnequipBtn = this.Q<Button>("sb-equipped-unequip");
            // Guarded by the stored list length: when the add box is selected the index equals the
            // count, and no unequip is raised.
            _equippedUnequipBtn.clicked += () =>
            {
                if (_renderedSelectedSubslot < _renderedEquipped.Count)
                {
                    SubslotUnequipRequested?.Invoke(_renderedSelectedSubslot);
                }
            };
            _transformScale = this.Q<Button>("sb-transform-scale");
            _transformPosition = this.Q<Button>("sb-transform-position");
            _transformRotate = this.Q<Button>("sb-transform-rotate");
            _transformShoulders = this.Q<Button>("sb-transform-shoulders");
            _transformHair = this.Q<Button>("sb-transform-hair");
            var transformHost = this.Q<VisualElement>("sb-transform-controls-host");
            _vector3Field = new Vector3FieldElement { name = "sb-transform-vector3" };
            // The axis index is cast straight to SbAxis. The mode is read when the edit happens,
            // from the value the last RenderTransformControls call stored.
            _vector3Field.AxisChanged += (axisIndex, value) => AxisValueChanged?.Invoke(_renderedMode, (SbAxis)axisIndex, value);
            transformHost.Add(_vector3Field);
            // Starts ticked. RenderTransformControls shows it only in Scale mode, and each change
            // is reported without the view keeping the value.
            _scaleLinkToggle = new Toggle { name = "sb-scale-link-toggle", text = _languageStore.Translate("Scale X-Y-Z Together"), value = true };
            _scaleLinkToggle.AddToClassList("sb-scale-link-toggle");
            _scaleLinkToggle.RegisterValueChangedCallback(evt => ScaleLinkToggled?.Invoke(evt.newValue));
            _vector3Field.FooterLeft.Add(_scaleLinkToggle);
            _hairControls = this.Q<VisualElement>("sb-hair-controls");
            _hairOn = this.Q<Toggle>("sb-hair-on");
            _hairShow = this.Q<Toggle>("sb-hair-show");
            _hairParts = this.Q<VisualElement>("sb-hair-parts");
            _hairStatus = this.Q<Label>("sb-hair-status");
            BuildHairSliders(this.Q<VisualElement>("sb-hair-shape"));
            _hairOn.RegisterValueChangedCallback(evt => HairOccluderToggled?.Invoke(evt.newValue));
            _hairShow.RegisterValueChangedCallback(evt => HairRegionToggled?.Invoke(evt.newValue));
            _colorablesList = this.Q<VisualElement>("sb-colorables-list");
            var pickerHost = this.Q<VisualElement>("sb-color-picker-host");
            _hsvPicker = new HsvColorPicker();
            pickerHost.Add(_hsvPicker);
            // Picker edits go to the colorable selected in the last Render; with none (-1) they
            // are dropped.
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
            // One gradient object is shared as the background of both the equipped panel and the
            // edit panel.
            var panelGradient = PanelGradient.EditPanel();
            this.Q<VisualElement>("sb-equipped").style.backgroundImage = new StyleBackground(panelGradient);
            this.Q<VisualElement>("sb-edit").style.backgroundImage = new StyleBackground(panelGradient);
            PreviewFrame = this.Q<VisualElement>("sb-preview-frame");
            _uploadBox = this.Q<VisualElement>("sb-upload");
            _uploadHint = this.Q<Label>("sb-upload-hint");
            // The upload button is added in code after the template pass, so its label is
            // translated here directly.
            _uploadBox.Add(PopupButton.Build(_languageStore.Translate("Upload File"), "sb-upload-btn",
                () => UploadRequested?.Invoke(), darker: false));
            // Focus events from the inner text field bubble up to the container, which carries the
            // active class while the field has focus.
            _searchContainer.RegisterCallback<FocusInEvent>(_ => _searchContainer.AddToClassList("sb-search--active"));
            _searchContainer.RegisterCallback<FocusOutEvent>(_ => _searchContainer.RemoveFromClassList("sb-search--active"));
            // Every change raises SearchChanged with the full text; the view does no filtering
            // itself.
            _searchInput.RegisterValueChangedCallback(evt => SearchChanged?.Invoke(evt.newValue));
            _sortBtn = this.Q<Button>("sb-sort-btn");
            _tagBtn = this.Q<Button>("sb-tag-btn");
            _tagBtnLabel = this.Q<Label>("sb-tag-btn-label");
            _otherSlotsRow = this.Q<VisualElement>("sb-other-slots");
            _otherSlotsBox = this.Q<VisualElement>("sb-other-slots-box");
            // One menu instance, reused by every OpenTagMenu call.
            _tagMenu = new PopupMenu(this);
            // The checkbox's tick, drawn on as a class toggle only.
            var otherSlotsMark = new Label("✓") { pickingMode = PickingMode.Ignore };
            otherSlotsMark.AddToClassList("eula-checkbox-mark");
            _otherSlotsBox.Add(otherSlotsMark);
            _sortBtn.clicked += () => SortToggled?.Invoke();
            _tagBtn.clicked += OpenTagMenu;
            // Sends the inverse of the last rendered checkbox state instead of flipping it
            // locally, so the tick changes only when Render passes the new ShowOtherSlots.
            // Example: with false rendered, a click raises true.
            _otherSlotsRow.RegisterCallback<ClickEvent>(_ => OtherSlotsToggled?.Invoke(!_renderedShowOtherSlots));
            // Tooltips given as lambdas are evaluated at hover time and reflect the last Render;
            // tooltips given as fixed strings are translated once, here.
            _tooltip.Attach(_sortBtn, () => _languageStore.Translate(_renderedSortDescending ? "Sorted by name, Z to A" : "Sorted by name, A to Z"));
            _tooltip.Attach(_tagBtn, () => _renderedSelectedTag == null
                ? _languageStore.Translate("Filter by tag")
                : _languageStore.Translate("Showing items tagged “{0}”", _renderedSelectedTag.name));
            _tooltip.Attach(_otherSlotsRow, _languageStore.Translate("Also list the items made for other slots"));
            // Four feature tabs select an aspect; the post-fx tab and the preview post-fx button
            // both raise PostEffectsRequested instead.
            _featurePerson.clicked += () => AspectSelected?.Invoke(SlotAspect.Person);
            _featureGear.clicked += () => AspectSelected?.Invoke(SlotAspect.Equipment);
            _featureLocation.clicked += () => AspectSelected?.Invoke(SlotAspect.Location);
            _featureEnvironment.clicked += () => AspectSelected?.Invoke(SlotAspect.Environment);
            _featurePostfx.clicked += () => PostEffectsRequested?.Invoke();
            // FeatureBarDots gets the logo and all five feature buttons; RenderEquippedDots passes
            // it the per-feature counts on each Render.
            _featureBarDots = new FeatureBarDots(_languageStore, _tooltip,
                logo: _paperDollLogoBtn,
                person: _featurePerson, equipment: _featureGear, location: _featureLocation, environment: _featureEnvironment, postFx: _featurePostfx);
            _transformScale.clicked += () => TransformModeSelected?.Invoke(SbTransformMode.Scale);
            _tooltip.Attach(_transformScale, _languageStore.Translate("Scale"));
            _transformPosition.clicked += () => TransformModeSelected?.Invoke(SbTransformMode.Position);
            _tooltip.Attach(_transformPosition, _languageStore.Translate("Position"));
            _transformRotate.clicked += () => TransformModeSelected?.Invoke(SbTransformMode.Rotate);
            _tooltip.Attach(_transformRotate, _languageStore.Translate("Rotate"));
            _transformShoulders.clicked += () => TransformModeSelected?.Invoke(SbTransformMode.Shoulders);
            _tooltip.Attach(_transformShoulders, _languageStore.Translate("Shoulders") + "\n" + _languageStore.Translate("Move the shoulders, the part that follows your body: up or down for a shorter or longer neck, forward or back to sit better on your shoulders"));
            _transformHair.clicked += () => TransformModeSelected?.Invoke(SbTransformMode.HideHair);
            _tooltip.Attach(_transformHair, _languageStore.Translate("Hide Hair") + "\n" + _languageStore.Translate("Hide your own hair around this item, so it doesn't show beyond a hat or through a wig"));
            _tooltip.Attach(_hairOn, _languageStore.Translate("Hides your own hair around this item: hair sticking out beyond your head goes, while hair lying on your head or falling from under the item stays. Under a hat, 3D hair is kept inside it too"));
            _tooltip.Attach(_hairShow, _languageStore.Translate("Tints where your hair is hidden, everywhere but on your head and below the item, while this tab is open"));
            _saveBtn.clicked += () => SaveRequested?.Invoke();
            _importBtn.clicked += () => ImportRequested?.Invoke();
            _screenshotBtn.clicked += () => ScreenshotRequested?.Invoke();
            _previewPostfxBtn.clicked += () => PostEffectsRequested?.Invoke();
            _tooltip.Attach(_saveBtn, _languageStore.Translate("Save"));
            _tooltip.Attach(_importBtn, fileDropSupported
                ? _languageStore.Translate("Import Outfit — or drop a file here")
                : _languageStore.Translate("Import Outfit"));
            _tooltip.Attach(_previewPostfxBtn, _languageStore.Translate("PostFX"));
            _tooltip.Attach(_screenshotBtn, _languageStore.Translate("Screenshot"));
            _newCharacterBtn.clicked += () => NewCharacterRequested?.Invoke();
            _tooltip.Attach(_newCharacterBtn, _languageStore.Translate("New Scene"));
            var backBtn = this.Q<Button>("sb-back-btn");
            backBtn.clicked += () => BackRequested?.Invoke();
            _transformToggleBtn = this.Q<Button>("sb-transform-toggle-btn");
            _transformToggleBtn.clicked += () => TransformToggleRequested?.Invoke();
            // Runs after the search field and its callbacks are in place.
            ApplySearchPlaceholder();
            // The vector field and the picker are built in code and added after the template
            // translation near the top of the constructor, so their text is translated separately
            // here.
            UxmlText.Translate(_vector3Field, _languageStore);
            UxmlText.Translate(_hsvPicker, _languageStore);
        }

        // Nudges the search field so its placeholder renders while it is empty.
        private void ApplySearchPlaceholder()
        {
            if (_searchInput == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(_searchInput.value))
            {
                // Roll an empty field to a space and back so its text element refreshes.
                _searchInput.SetValueWithoutNotify(" ");
                _searchInput.SetValueWithoutNotify(string.Empty);
            }

            _searchInput.MarkDirtyRepaint();
        }

        // The library label shows while the primary nav is shown, or when forced on in campaign build mode.
        private void ApplyLibraryVisibility()
        {
            // Example: with the nav hidden and no forcing, the label gets None; with the nav
            // hidden but campaign mode on, it gets Flex.
            bool show = _forceLibraryVisible || _layoutStore.PrimaryNavSize != PrimaryNavSize.Hidden;
            _characterLibrary.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Applies a complete state on each call. The equipped row and item grid are cleared and
        /// rebuilt every time, while slot tabs, colorable rows and hair part toggles are rebuilt
        /// only when their structure changed. Order matters here: RenderTransformControls stores
        /// the mode the axis handler reads, and RenderHairControls then decides whether the vector
        /// field or the hair controls are visible.
        /// </summary>
        public void Render(SceneBuilderViewState state)
        {
            _characterName.text = state.CharacterName;
            _characterAspect.text = state.AspectLabel;
            _characterSlot.text = state.SlotLabel;
            SetActive(_featurePerson, "feature-btn--active", state.ActiveAspect == SlotAspect.Person);
            SetActive(_featureGear, "feature-btn--active", state.ActiveAspect == SlotAspect.Equipment);
            SetActive(_featureLocation, "feature-btn--active", state.ActiveAspect == SlotAspect.Location);
            SetActive(_featureEnvironment, "feature-btn--active", state.ActiveAspect == SlotAspect.Environment);
            // Tabs are rebuilt only on an aspect change; their active class below is updated on
            // every call.
            if (_renderedTabsAspect != state.ActiveAspect)
            {
                RebuildSlotTabs(state.ActiveAspect);
                _renderedTabsAspect = state.ActiveAspect;
            }

            foreach (var (slot, button) in _slotButtons)
            {
                SetActive(button, "sb-slot-tab--active", slot == state.ActiveSlot);
            }

            RenderEquippedDots(state);
            SetActive(_transformScale, "sb-transform-tab--active", state.TransformMode == SbTransformMode.Scale);
            SetActive(_transformPosition, "sb-transform-tab--active", state.TransformMode == SbTransformMode.Position);
            SetActive(_transformRotate, "sb-transform-tab--active", state.TransformMode == SbTransformMode.Rotate);
            SetActive(_transformShoulders, "sb-transform-tab--active", state.TransformMode == SbTransformMode.Shoulders);
            // The Shoulders and Hide Hair tabs get their active class first and are then hidden
            // when the state says the item can't use them.
            _transformShoulders.style.display = state.CanMoveShoulders ? DisplayStyle.Flex : DisplayStyle.None;
            SetActive(_transformHair, "sb-transform-tab--active", state.TransformMode == SbTransformMode.HideHair);
            _transformHair.style.display = state.CanHideHair ? DisplayStyle.Flex : DisplayStyle.None;
            // The selected subslot can equal the equipped count, which means the add box; that
            // counts as no item. Example: with two items and subslot 2, hasItem is false, the axes
            // are disabled and the upload box shows.
            bool hasItem = state.SelectedSubslot < state.EquippedItems.Count;
            RenderEquippedRow(state.EquippedItems, state.SelectedSubslot, state.CanEquipMore);
            RenderEquippedDetail(state.EquippedItems, state.SelectedSubslot);
            RenderTransformControls(state.TransformMode, state.SelectedTransform, hasItem);
            // Hair state is passed only in HideHair mode; any other mode passes null, which hides
            // the hair controls and shows the vector field.
            RenderHairControls(state.TransformMode == SbTransformMode.HideHair ? state.HairOccluder : null);
            RenderInventoryTools(state);
            // filtered is true with a non-blank search or a selected tag, and only then can an
            // empty grid show "No items match".
            RenderItems(state.Items, state.OtherSlotItems, filtered: !string.IsNullOrWhiteSpace(state.SearchQuery) || state.SelectedTag != null, isAdmin: state.IsAdmin);
            // While the everything-equipped view is open, the logo button highlights and the view replaces the equipped row and the slot tabs.
            _paperDollLogoBtn.EnableInClassList("feature-logo--active", state.ShowEverythingEquipped);
            _paperDollScroll.style.display = state.ShowEverythingEquipped ? DisplayStyle.Flex : DisplayStyle.None;
            _equippedRow.style.display = state.ShowEverythingEquipped ? DisplayStyle.None : DisplayStyle.Flex;
            _slotTabs.style.display = state.ShowEverythingEquipped ? DisplayStyle.None : DisplayStyle.Flex;
            if (state.ShowEverythingEquipped)
            {
                // The paper doll grids are redrawn only while they are shown; while hidden they
                // keep their last contents.
                RenderPaperDoll(state.AllEquippedItems, state.SearchQuery);
            }
            _transformToggleBtn.style.display = state.ShowTransformToggle ? DisplayStyle.Flex : DisplayStyle.None;
            RenderColorables(state.Colorables, state.ColorableValues, state.ColorableNames, state.SelectedColorable, state.IsAdmin);
            // With no item in the selected subslot, the upload box shows and the edit panel takes its empty look.
            bool noItem = !hasItem;
            _uploadBox.EnableInClassList("sb-upload--visible", noItem);
            _editPanel.EnableInClassList("sb-edit-panel--no-item", noItem);
        }

        /// <summary>
        /// Counts are stored before the dots are set, so CategoryCount reads this Render's values;
        /// a primary slot missing from the counts shows no dot.
        /// </summary>
        private void RenderEquippedDots(SceneBuilderViewState state)
        {
            _featureBarDots.Render(state.FeatureCounts);
            _renderedCategoryCounts = state.CategoryEquippedCounts;
            foreach (var (primary, dot) in _slotDots)
            {
                EquippedDot.SetShown(dot, CategoryCount(primary) > 0);
            }
        }

        /// <summary>
        /// A null map or a missing key counts as zero.
        /// </summary>
        private int CategoryCount(Slot primary) =>
            _renderedCategoryCounts != null && _renderedCategoryCounts.TryGetValue(primary, out var count) ? count : 0;

        /// <summary>
        /// Reconciles the colorable rows with the state, then the picker. Row children are
        /// positional: child 0 is the swatch, and child 1 is the name field in admin mode or the
        /// label otherwise. The value loop below relies on that layout.
        /// </summary>
        private void RenderColorables(IReadOnlyList<ColorableDescriptor> colorables, IReadOnlyList<Rgba> values, IReadOnlyList<string> names, int selected, bool isAdmin)
        {
            colorables ??= Array.Empty<ColorableDescriptor>();
            values ??= Array.Empty<Rgba>();
            // Rebuild the rows when the list, its length or the admin mode changes.
            bool structureChanged = !ReferenceEquals(_renderedColorables, colorables)
                || _renderedColorables.Count != colorables.Count
                || _renderedColorablesAdmin != isAdmin;
            // When the rows are kept, only the swatches, the active class and the names are
            // refreshed below.
            if (structureChanged)
            {
                _colorablesList.Clear();
                for (int i = 0; i < colorables.Count; i++)
                {
                    // Copy of the loop variable, so each row's handlers report their own index.
                    int index = i;
                    var row = new Button { name = $"sb-colorable-{i}" };
                    row.AddToClassList("sb-colorable-row");
                    row.clicked += () => ColorableSelected?.Invoke(index);
                    var swatch = new VisualElement();
                    swatch.AddToClassList("sb-colorable-swatch");
                    row.Add(swatch);
                    if (isAdmin)
                    {
                        var field = new TextField { name = $"sb-colorable-name-{i}" };
                        field.AddToClassList("sb-colorable-name-field");
                        field.RegisterValueChangedCallback(evt => ColorableNameChanged?.Invoke(index, evt.newValue));
                        // Keep presses in the field from reaching the row button.
                        field.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation());
                        row.Add(field);
                    }
                    else
                    {
                        var label = new Label();
                        label.AddToClassList("sb-colorable-label");
                        row.Add(label);
                    }
                    _colorablesList.Add(row);
                }
            }
            for (int i = 0; i < colorables.Count; i++)
            {
                var row = _colorablesList[i];
                // When values is shorter than the list, the affected rows fall back to the
                // descriptor default. Example: three colorables with one value use the default for
                // rows 1 and 2.
                var value = HsvColorPicker.ColorPart(i < values.Count ? values[i] : colorables[i].DefaultColor);
                row.ElementAt(0).style.backgroundColor = new StyleColor(new Color(value.R, value.G, value.B, value.A));
                row.EnableInClassList("sb-colorable-row--active", i == selected);
                // The name comes from names when it has an entry at i, and from the descriptor
                // otherwise. A null name shows as empty in the admin field and as "#i" in the
                // label, e.g. "#2" for the third row.
                var part = names != null && i < names.Count ? names[i] : colorables[i].DisplayName;
                var second = row.childCount > 1 ? row.ElementAt(1) : null;
                if (second is TextField field)
                {
                    field.SetValueWithoutNotify(part ?? string.Empty);
                }
                else if (second is Label label)
                {
                    label.text = part ?? $"#{i}";
                }
            }

            // Captured before the stored selection is overwritten, so the picker branch below can
            // tell whether the selection moved.
            int previousSelected = _renderedSelectedColorable;
            _renderedColorables = colorables;
            _renderedColorValues = values;
            _renderedSelectedColorable = selected;
            _renderedColorablesAdmin = isAdmin;
            // A selected index outside the list counts as none: the picker is disabled and its
            // intensity control is hidden.
            bool hasSelection = selected >= 0 && selected < colorables.Count;
            _hsvPicker.SetEnabled(hasSelection);
            _hsvPicker.ShowIntensity = hasSelection && colorables[selected].IsHdr;
            if (hasSelection)
            {
                var effective = selected < values.Count ? values[selected] : colorables[selected].DefaultColor;
                // Reload the picker when the rows were rebuilt or another colorable was selected; otherwise just update its color.
                if (structureChanged || selected != previousSelected)
                {
                    _hsvPicker.LoadColor(colorables[selected].DefaultColor, effective);
                }
                else
                {
                    _hsvPicker.SetColor(effective);
                }
            }
        }

        /// <summary>
        /// Chooses the range, step, curve and reset value for the mode and pushes them, with the
        /// current delta, to the shared vector field. The axes are enabled only when the selected
        /// subslot holds an item.
        /// </summary>
        private void RenderTransformControls(SbTransformMode mode, TransformDelta delta, bool hasItem)
        {
            // Range, step and reset value per mode; Scale runs on its multiplier curve.
            float min, max;
            float? stepOverride = null;
            ISliderCurve curve = null;
            float resetValue = 0f;
            AxisVec3 value;
            switch (mode)
            {
                case SbTransformMode.Position:
                    min = -1000.0f; max = 1000.0f;
                    // The step works out to 2 (0.01 × 200) on a -1000 to 1000 range.
                    stepOverride = 0.01f * 200.0f;
                    value = delta.PositionPercent;
                    break;
                // Rotate sets no step override and no curve, so null is passed on for both.
                case SbTransformMode.Rotate:
                    min = -180.0f; max = 180.0f;
                    value = delta.RotationDegrees;
                    break;
                case SbTransformMode.Shoulders:
                    min = -1000.0f; max = 1000.0f;
                    stepOverride = 0.01f * 200.0f;
                    value = delta.ShoulderPercent;
                    break;
                // Scale spans ScaleCurve's low to high (0.1 to 2.0), resets to 1 and steps by
                // 0.01.
                case SbTransformMode.Scale:
                    min = ScaleCurve.Low; max = ScaleCurve.High; curve = ScaleCurve;
                    resetValue = 1.0f;
                    stepOverride = 0.01f;
                    value = delta.ScaleFactor;
                    break;
                // Any mode without its own case, HideHair among them, gets a -1 to 1 range and
                // zero values.
                default:
                    min = -1.0f; max = 1.0f;
                    value = AxisVec3.Zero;
                    break;
            }

            // Stored first; the axis handler wired in the constructor reads it for every later
            // edit.
            _renderedMode = mode;
            _vector3Field.SetRangeAndValues(min, max, value.X, value.Y, value.Z, curve);
            _vector3Field.SetStepOverride(stepOverride);
            _vector3Field.ResetValue = resetValue;
            _vector3Field.SetEnabledAxes(hasItem);
            _scaleLinkToggle.style.display = mode == SbTransformMode.Scale ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Builds the six hair shape sliders once, in this order, each with its own range and step.
        /// Only Head Height uses a geometric curve, and its low, high and step come from that curve
        /// object.
        /// </summary>
        private void BuildHairSliders(VisualElement column)
        {
            AddHairSlider(column, SbHairShape.Edge, _languageStore.Translate("Edge"),
                _languageStore.Translate("Moves the line the bottom cutout hangs from up or down from the item's lowest point, as a percentage of the item's height. Below it, inside the circle, your hair shows"),
                -100f, 100f, 1f);
            AddHairSlider(column, SbHairShape.Radius, _languageStore.Translate("Radius"),
                _languageStore.Translate("The radius of the circle hanging from the line, as a percentage of the item's width. Bigger, its top is flatter and wider, so more hair shows below the item"),
                5f, 300f, 1f);
            AddHairSlider(column, SbHairShape.Tilt, _languageStore.Translate("Tilt"),
                _languageStore.Translate("Turns the line, and the circle with it, in degrees: for an item worn at a tilt"),
                -45f, 45f, 1f);
            AddHairSlider(column, SbHairShape.Head, _languageStore.Translate("Head"),
                _languageStore.Translate("The size of the average head fitted to you, as a percentage. Hair lying on your head shows inside it; hair sticking out beyond it is hidden. A little over 100 leaves room for hair pressed under the item"),
                70f, 150f, 1f);
            var headSize = new GeometricSliderCurve(50f, 200f);
            AddHairSlider(column, SbHairShape.Height, _languageStore.Translate("Head Height"),
                _languageStore.Translate("Makes the average head taller (over 100) or flatter (under 100) about its centre, as a percentage of its height as fitted, its width kept: to fit the cutout around your face"),
                headSize.Low, headSize.High, headSize.StepOf(1.01f), headSize);
            AddHairSlider(column, SbHairShape.Lift, _languageStore.Translate("Head Lift"),
                _languageStore.Translate("Raises (+) or lowers (−) the average head from where it's fitted to you, in centimetres: to sit it on your skull"),
                -5f, 5f, 0.25f);
        }

        /// <summary>
        /// Each slider starts at the low end of its range until RenderHairControls sets the real
        /// value. Its edits are reported together with its shape. It is also registered in
        /// _hairSliders so SetHairSlider can find it; a second slider for the same shape would
        /// replace the first there.
        /// </summary>
        private void AddHairSlider(VisualElement column, SbHairShape part, string label, string tooltip, float low, float high, float step, ISliderCurve curve = null)
        {
            var slider = new StepperSliderElement(label) { StepOverride = step };
            slider.AddToClassList("sb-hair-slider");
            slider.SetRangeAndValue(low, high, low, curve);
            slider.ValueChanged += value => HairShapeChanged?.Invoke(part, value);
            _tooltip.Attach(slider, tooltip);
            column.Add(slider);
            _hairSliders[part] = slider;
        }

        /// <summary>
        /// A null state hides the hair panel and shows the vector field, and a non-null state does
        /// the reverse. Each control is then filled without raising its change event. CanToggle
        /// governs only the on switch, while CanChange governs the region switch, the sliders and
        /// the part toggles.
        /// </summary>
        private void RenderHairControls(SbHairOccluderState state)
        {
            bool shown = state != null;
            _hairControls.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            _vector3Field.style.display = shown ? DisplayStyle.None : DisplayStyle.Flex;
            if (!shown)
            {
                return;
            }
            _hairOn.SetValueWithoutNotify(state.IsOn);
            _hairOn.SetEnabled(state.CanToggle);
            _hairShow.SetValueWithoutNotify(state.ShowRegion);
            _hairShow.SetEnabled(state.CanChange);
            SetHairSlider(SbHairShape.Edge, state.Edge, state.CanChange);
            SetHairSlider(SbHairShape.Radius, state.Radius, state.CanChange);
            SetHairSlider(SbHairShape.Tilt, state.Tilt, state.CanChange);
            SetHairSlider(SbHairShape.Head, state.Head, state.CanChange);
            SetHairSlider(SbHairShape.Height, state.Height, state.CanChange);
            SetHairSlider(SbHairShape.Lift, state.Lift, state.CanChange);
            RenderHairParts(state.Parts ?? Array.Empty<SbHairPartState>(), state.CanChange);
            _hairStatus.text = state.Status ?? string.Empty;
            // The status line is hidden when the status is null or empty.
            _hairStatus.style.display = string.IsNullOrEmpty(state.Status) ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>
        /// Looks the slider up by shape; every shape used in RenderHairControls is registered by
        /// BuildHairSliders.
        /// </summary>
        private void SetHairSlider(SbHairShape part, float value, bool enabled)
        {
            var slider = _hairSliders[part];
            // Leave a slider's value alone while focus is inside it.
            if (slider.focusController?.focusedElement is not VisualElement focused || !slider.Contains(focused))
            {
                slider.SetValueWithoutNotify(value);
            }
            // The enabled state is updated even when the value was left alone.
            slider.SetEnabled(enabled);
        }

        /// <summary>
        /// Toggles are built whenever there are parts, but the box shows only with two or more; for
        /// example, a single part is built but hidden. Toggles are rebuilt only when ids or names
        /// change. After that, every toggle's tick and enabled state are refreshed by position.
        /// </summary>
        private void RenderHairParts(IReadOnlyList<SbHairPartState> parts, bool enabled)
        {
            bool shown = parts.Count > 1;
            _hairParts.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            if (!SameHairParts(parts, _renderedHairParts))
            {
                _hairParts.Clear();
                foreach (var part in parts)
                {
                    // The part id is captured per part for its toggle's handler.
                    var wanted = part.Id;
                    var toggle = new Toggle { text = part.Name ?? string.Empty };
                    toggle.AddToClassList("sb-hair-part");
                    toggle.RegisterValueChangedCallback(evt => HairPartToggled?.Invoke(wanted, evt.newValue));
                    _tooltip.Attach(toggle, _languageStore.Translate("Ticked, the item's bottom edge and size are found from {0}", part.Name ?? string.Empty));
                    _hairParts.Add(toggle);
                }
            }
            _renderedHairParts = parts;
            // Bounded by both counts, which match after a rebuild.
            for (int i = 0; i < parts.Count && i < _hairParts.childCount; i++)
            {
                if (_hairParts[i] is Toggle toggle)
                {
                    toggle.SetValueWithoutNotify(parts[i].IsIncluded);
                    toggle.SetEnabled(enabled);
                }
            }
        }

        /// <summary>
        /// Order-sensitive comparison of ids and names. IsIncluded is ignored, so a tick change
        /// alone never forces a rebuild.
        /// </summary>
        private static bool SameHairParts(IReadOnlyList<SbHairPartState> parts, IReadOnlyList<SbHairPartState> rendered)
        {
            if (parts.Count != rendered.Count)
            {
                return false;
            }
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i].Id != rendered[i].Id || parts[i].Name != rendered[i].Name)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Stores the list and index the unequip button checks, then shows the selected item's
        /// name, description and icon. A null entry at a valid index shows an empty name, while an
        /// index outside the list shows "(no item selected)".
        /// </summary>
        private void RenderEquippedDetail(IReadOnlyList<InventoryItemDto> equipped, int selectedSubslot)
        {
            equipped ??= Array.Empty<InventoryItemDto>();
            _renderedEquipped = equipped;
            _renderedSelectedSubslot = selectedSubslot;
            bool hasSelection = selectedSubslot >= 0 && selectedSubslot < equipped.Count;
            var item = hasSelection ? equipped[selectedSubslot] : null;
            _equippedName.text = item?.name ?? (hasSelection ? string.Empty : _languageStore.Translate("(no item selected)"));
            _equippedDescription.text = item?.description ?? string.Empty;
            _equippedUnequipBtn.SetEnabled(hasSelection);
            if (item != null && !string.IsNullOrEmpty(item.icon_url))
            {
                ApplyIcon(_equippedThumbnail, item.icon_url);
            }
            else
            {
                // Clears the inline background, so no earlier item's icon stays behind.
                _equippedThumbnail.style.backgroundImage = StyleKeyword.None;
            }
        }

        /// <summary>
        /// Rebuilt from scratch on every Render: one box per equipped entry, each selecting its
        /// index when clicked, plus a trailing add box when more can be equipped. The add box's
        /// index equals the count, so selecting it yields no item. Example: with three entries, the
        /// add box is index 3.
        /// </summary>
        private void RenderEquippedRow(IReadOnlyList<InventoryItemDto> equipped, int selectedSubslot, bool canEquipMore)
        {
            _equippedRow.Clear();
            equipped ??= Array.Empty<InventoryItemDto>();
            for (int i = 0; i < equipped.Count; i++)
            {
                // Per-iteration copy, so each box and its remove button report their own index.
                int capturedIndex = i;
                var entry = equipped[i];
                var box = new VisualElement { name = $"sb-equipped-{i}" };
                box.AddToClassList("sb-equipped-box");
                if (i == selectedSubslot)
                {
                    box.AddToClassList("sb-equipped-box--selected");
                }
                if (entry != null && !string.IsNullOrEmpty(entry.icon_url))
                {
                    ApplyIcon(box, entry.icon_url);
                }
                box.RegisterCallback<ClickEvent>(_ => SubslotSelected?.Invoke(capturedIndex));
                var removeBtn = new Button { text = "x" };
                removeBtn.AddToClassList("sb-equipped-box__remove");
                // The remove button unequips its subslot without the click also selecting the box.
                removeBtn.clicked += () => SubslotUnequipRequested?.Invoke(capturedIndex);
                removeBtn.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
                box.Add(removeBtn);
                _equippedRow.Add(box);
            }
            // Without room for more, no add box is drawn, so the row offers no way to select index
            // Count.
            if (!canEquipMore)
            {
                return;
            }
            int addIndex = equipped.Count;
            var addBox = new Label("+") { name = "sb-equipped-add" };
            addBox.AddToClassList("sb-equipped-box");
            addBox.AddToClassList("sb-equipped-box--add");
            if (addIndex == selectedSubslot)
            {
                addBox.AddToClassList("sb-equipped-box--selected");
            }
            addBox.RegisterCallback<ClickEvent>(_ => SubslotSelected?.Invoke(addIndex));
            _equippedRow.Add(addBox);
        }

        // The sort, tag and other-slots tools hide while the everything-equipped view is open.
        private void RenderInventoryTools(SceneBuilderViewState state)
        {
            bool showInventoryTools = !state.ShowEverythingEquipped;
            _sortBtn.style.display = showInventoryTools ? DisplayStyle.Flex : DisplayStyle.None;
            // The tag button stays visible while a tag is selected even if no tags are available,
            // so the filter can still be cleared.
            _tagBtn.style.display = showInventoryTools && (state.TagsAvailable || state.SelectedTag != null) ? DisplayStyle.Flex : DisplayStyle.None;
            _otherSlotsRow.style.display = showInventoryTools ? DisplayStyle.Flex : DisplayStyle.None;
            _sortBtn.text = state.SortDescending ? _languageStore.Translate("Z–A") : _languageStore.Translate("A–Z");
            _tagBtnLabel.text = state.SelectedTag?.name ?? _languageStore.Translate("All tags");
            _tagBtn.EnableInClassList("sb-tool-btn--active", state.SelectedTag != null);
            _otherSlotsBox.EnableInClassList("eula-checkbox--checked", state.ShowOtherSlots);
            // A null tag list is stored as empty, so OpenTagMenu can iterate it without a check.
            _renderedTags = state.Tags ?? Array.Empty<InventoryCategoryDto>();
            _renderedSelectedTag = state.SelectedTag;
            _renderedShowOtherSlots = state.ShowOtherSlots;
            _renderedSortDescending = state.SortDescending;
        }

        // Opens the tag menu just below the tag button.
        private void OpenTagMenu()
        {
            // The first entry clears the filter by raising null, and it is marked when no tag is
            // selected.
            var items = new List<PopupMenuItem> { new()
                {
                    Label = _languageStore.Translate("All tags"),
                    Selected = _renderedSelectedTag == null,
                    Chosen = () => TagSelected?.Invoke(null),
                } };
            // The separator is added only when there are tags below it.
            if (_renderedTags.Count > 0)
            {
                items.Add(PopupMenuItem.Separator);
            }
            foreach (var tag in _renderedTags)
            {
                items.Add(new PopupMenuItem
                {
                    Label = tag.name,
                    Selected = tag.id == _renderedSelectedTag?.id,
                    Chosen = () => TagSelected?.Invoke(tag),
                });
            }
            // Anchored at the button's bottom-left corner in panel coordinates.
            var bounds = _tagBtn.worldBound;
            _tagMenu.Show(new Vector2(bounds.xMin, bounds.yMax), items);
        }

        /// <summary>
        /// Clears and rebuilds the grid on each call. _selectedItemCard is reset here and set again
        /// by BuildItemCard when a new card carries the remembered id. Items made for other slots
        /// follow a divider, which appears only when there are some.
        /// </summary>
        private void RenderItems(IReadOnlyList<InventoryItemDto> items, IReadOnlyList<InventoryItemDto> otherSlotItems, bool filtered, bool isAdmin)
        {
            _itemsGrid.Clear();
            _selectedItemCard = null;
            items ??= Array.Empty<InventoryItemDto>();
            foreach (var item in items)
            {
                _itemsGrid.Add(BuildItemCard(item, isAdmin));
            }
            if (otherSlotItems != null && otherSlotItems.Count > 0)
            {
                var divider = new Label(_languageStore.Translate("Made for other slots")) { pickingMode = PickingMode.Ignore };
                divider.AddToClassList("sb-items-grid__divider");
                _itemsGrid.Add(divider);
                foreach (var item in otherSlotItems)
                {
                    _itemsGrid.Add(BuildItemCard(item, isAdmin));
                }
            }
            // The child count includes the divider, so the empty message appears only when both
            // lists are empty and a filter is on; an unfiltered empty grid stays blank.
            if (_itemsGrid.childCount == 0 && filtered)
            {
                var emptyLabel = new Label(_languageStore.Translate("No items match")) { pickingMode = PickingMode.Ignore };
                emptyLabel.AddToClassList("sb-items-grid__empty");
                _itemsGrid.Add(emptyLabel);
            }
        }

        /// <summary>
        /// Gives a card its icon, frame overlay, hover card and selection click. Admin controls go
        /// only on items that aren't local uploads, and the delete button only on local uploads, so
        /// no card gets both.
        /// </summary>
        private VisualElement BuildItemCard(InventoryItemDto item, bool isAdmin)
        {
            var card = new VisualElement { name = "sb-item-" + item.id };
            card.AddToClassList("sb-item-card");
            // Restores the highlight by id after a rebuild.
            if (item.id == _selectedItemId)
            {
                card.AddToClassList("sb-item-card--selected");
                _selectedItemCard = card;
            }
            if (!string.IsNullOrEmpty(item.icon_url))
            {
                ApplyIcon(card, item.icon_url);
            }
            var frame = new VisualElement { pickingMode = PickingMode.Ignore };
            frame.AddToClassList("gradient-frame");
            frame.AddToClassList("sb-item-card__frame");
            card.Add(frame);
            if (isAdmin && !item.is_local_upload)
            {
                card.EnableInClassList("sb-item-card--unpublished", !item.is_published);
                card.Add(BuildAdminBar(item));
            }
            // One's own uploads (is_local_upload) can be deleted outright
            if (item.is_local_upload)
            {
                card.Add(BuildDeleteButton(item));
            }
            // The hover content is built by the factory each time it is needed, not here.
            _tooltip.AttachContent(card, () => BuildItemHoverCard(item));
            // The highlight moves at once, before ItemSelected is raised, so the selection shows
            // without waiting for the next Render; the id is kept for later rebuilds.
            card.RegisterCallback<ClickEvent>(_ =>
            {
                _selectedItemCard?.RemoveFromClassList("sb-item-card--selected");
                _selectedItemCard = card;
                _selectedItemId = item.id;
                card.AddToClassList("sb-item-card--selected");
                ItemSelected?.Invoke(item);
            });
            return card;
        }

        private VisualElement BuildItemHoverCard(InventoryItemDto item)
        {
            // The picture callback receives the card's icon element and fills it through
            // ApplyIcon, which shares the view's icon cache.
            var card = new HoverCard(item.name) { name = "sb-item-hover-card-" + item.id };
            card.AddPicture(icon =>
            {
                if (!string.IsNullOrEmpty(item.icon_url)) ApplyIcon(icon, item.icon_url);
            }, false);
            card.AddText(item.description);
            return card;
        }

        /// <summary>
        /// Sorts every equipped entry into the four paper doll grids by the base aspect of its
        /// slot, hides sections with no entries, and fills each grid with matching names first. An
        /// entry whose slot has no base aspect, or whose aspect has no grid, is left out. The query
        /// is trimmed, so " hat " matches like "hat".
        /// </summary>
        private void RenderPaperDoll(IReadOnlyList<EverythingEquippedEntry> entries, string searchQuery)
        {
            var query = searchQuery?.Trim() ?? string.Empty;
            var byAspect = new Dictionary<SlotAspect, List<EverythingEquippedEntry>>();
            // Every grid aspect gets a list, even an empty one, so the loop below can index
            // byAspect directly.
            foreach (var aspect in _paperDollGrids.Keys)
            {
                byAspect[aspect] = new List<EverythingEquippedEntry>();
            }
            foreach (var entry in entries ?? Array.Empty<EverythingEquippedEntry>())
            {
                var aspect = SlotRegistry.BaseAspectOf(entry.Slot);
                if (aspect != null && byAspect.TryGetValue(aspect.Value, out var bucket))
                {
                    bucket.Add(entry);
                }
            }
            foreach (var (aspect, grid) in _paperDollGrids)
            {
                var aspectEntries = byAspect[aspect];
                grid.Clear();
                _paperDollSections[aspect].style.display = aspectEntries.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                foreach (var entry in OrderByMatch(aspectEntries, query))
                {
                    grid.Add(BuildPaperDollCard(entry, query));
                }
            }
        }

        // A card of the everything-equipped view: the name under the art, a plain tooltip, and delete and edit buttons. A click elsewhere on the card selects the item.
        private VisualElement BuildPaperDollCard(EverythingEquippedEntry entry, string query)
        {
            var item = entry.Item;
            // The name combines id, slot and subslot, so the same item equipped twice gets
            // distinct element names.
            var card = new VisualElement { name = $"sb-paper-doll-{item.id}-{entry.Slot}-{entry.Subslot}" };
            card.AddToClassList("sb-item-card");
            // Case-insensitive substring test: an empty query matches everything, and a null name
            // never matches a non-empty query. Example: "bo" keeps "Boots" bright and dims "Hat".
            bool matches = query.Length == 0 || (item.name != null && item.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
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
            _tooltip.Attach(card, item.description);
            // Each action button stops its click so the card's own click doesn't fire as well.
            var actions = new VisualElement();
            actions.AddToClassList("sb-paper-doll-actions");
            var deleteBtn = new Button { tooltip = _languageStore.Translate("Delete") };
            deleteBtn.AddToClassList("sb-paper-doll-action");
            deleteBtn.AddToClassList("sb-paper-doll-action--delete");
            deleteBtn.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                PaperDollItemDeleteRequested?.Invoke(entry);
            });
            var editBtn = new Button { tooltip = _languageStore.Translate("Edit") };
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
            // A click on the card body selects the entry just like the edit button does.
            card.RegisterCallback<ClickEvent>(_ => PaperDollItemSelected?.Invoke(entry));
            return card;
        }

        // Entries whose name matches the query come first; each group keeps its order.
        private static IReadOnlyList<EverythingEquippedEntry> OrderByMatch(IReadOnlyList<EverythingEquippedEntry> entries, string query)
        {
            // An empty query returns the input list itself, with no copy made.
            if (query.Length == 0)
            {
                return entries;
            }
            var matches = new List<EverythingEquippedEntry>(entries.Count);
            var rest = new List<EverythingEquippedEntry>(entries.Count);
            foreach (var entry in entries)
            {
                var name = entry.Item?.name;
                (name != null && name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ? matches : rest).Add(entry);
            }
            // Appending the rest after the matches turns the matches list into the full ordered
            // result.
            matches.AddRange(rest);
            return matches;
        }

        /// <summary>
        /// Raises ItemDeleteRequested on click and stops the click event, so the card underneath is
        /// not selected as well.
        /// </summary>
        private Button BuildDeleteButton(InventoryItemDto item)
        {
            var btn = new Button { name = "sb-item-delete-" + item.id };
            btn.AddToClassList("sb-item-card__delete-btn");
            btn.clicked += () => ItemDeleteRequested?.Invoke(item);
            btn.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
            _tooltip.Attach(btn, _languageStore.Translate("Delete this upload"));
            return btn;
        }

        private VisualElement BuildAdminBar(InventoryItemDto item)
        {
            var bar = new VisualElement { name = "sb-item-admin-" + item.id };
            bar.AddToClassList("sb-item-card__admin-bar");
            // Clicks on the admin bar must not select the card underneath.
            bar.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
            bar.Add(BuildNoteButton(item));
            bar.Add(BuildPublishToggle(item));
            return bar;
        }

        private Button BuildNoteButton(InventoryItemDto item)
        {
            // Stops its own click too, before the event reaches the admin bar.
            var btn = new Button { text = "✎", name = "sb-item-note-" + item.id };
            btn.AddToClassList("sb-item-card__note-btn");
            btn.clicked += () => ItemAddNoteRequested?.Invoke(item);
            btn.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
            _tooltip.Attach(btn, "Add a note to the registry");
            return btn;
        }

        private Button BuildPublishToggle(InventoryItemDto item)
        {
            // The published flag is read once, when the card is built. A click asks for the
            // opposite state, and the label and class change only when a later Render rebuilds the
            // card. Example: a draft card raises (item, true).
            bool isPublished = item.is_published;
            var btn = new Button { text = isPublished ? "LIVE" : "DRAFT" };
            btn.AddToClassList("sb-item-card__publish");
            btn.EnableInClassList("sb-item-card__publish--live", isPublished);
            btn.clicked += () => ItemPublishToggleRequested?.Invoke(item, !isPublished);
            btn.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
            _tooltip.Attach(btn, isPublished ? "Published — click to unpublish" : "Draft — click to publish");
            return btn;
        }

        /// <summary>
        /// Sets the target's background from the cache at once, or fetches, decodes and caches the
        /// image. As an async void method it returns to the caller at the first await, and the
        /// background appears only when the fetch completes; a failed decode leaves the target as
        /// it was.
        /// </summary>
        private async void ApplyIcon(VisualElement target, string url)
        {
            if (_iconCache.TryGetValue(url, out var cached))
            {
                target.style.backgroundImage = new StyleBackground(cached);
                return;
            }
            // Without a loader, only icons already in the cache can show.
            if (_imageLoader == null)
            {
                return;
            }
            Result<byte[]> result = await _imageLoader.FetchAsync(url);
            if (_disposed || !result.IsSuccess || result.Value == null)
            {
                return;  // the target keeps its stylesheet art
            }
            // Checked again after the await: another call for the same URL may have filled the
            // cache in the meantime, and reusing that texture avoids making a second one for the
            // URL.
            if (_iconCache.TryGetValue(url, out cached))
            {
                target.style.backgroundImage = new StyleBackground(cached);
                return;
            }
            // The 2×2 size is a placeholder: LoadImage resizes the texture to the image, and its
            // true argument marks the texture non-readable after upload.
            var tex = new Texture2D(2, 2);
            if (!tex.LoadImage(result.Value, true))
            {
                // For bytes that don't decode, the unused texture is destroyed and nothing is
                // cached, so a later call tries the URL again.
                UnityEngine.Object.Destroy(tex);
                return;
            }
            _iconCache[url] = tex;
            target.style.backgroundImage = new StyleBackground(tex);
        }

        // Shows or hides each feature tab, its group, and the dividers between visible groups.
        public void SetAspectTabsVisible(bool person, bool equipment, bool location, bool environment, bool postFx = true)
        {
            // Example: with only equipment and postFx on, the character and post-fx groups show,
            // the set group hides, and both dividers hide, because each divider needs the set
            // group.
            bool showCharacterGroup = person || equipment;
            bool showSetGroup = location || environment;
            SetDisplayed(_featurePerson, person);
            SetDisplayed(_featureGear, equipment);
            SetDisplayed(_featureLocation, location);
            SetDisplayed(_featureEnvironment, environment);
            SetDisplayed(_featurePostfx, postFx);
            SetDisplayed(_featureGroupCharacter, showCharacterGroup);
            SetDisplayed(_featureGroupSet, showSetGroup);
            SetDisplayed(_featureGroupPostfx, postFx);
            SetDisplayed(_featureDividerCharacterSet, showCharacterGroup && showSetGroup);
            SetDisplayed(_featureDividerSetPostfx, showSetGroup && postFx);
        }

        private static void SetDisplayed(VisualElement element, bool shown)
        {
            if (element != null)
            {
                element.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        // Whether a file drag at the given screen fractions is over the import button.
        public bool IsImportButtonAt(float fractionX, float fractionY) =>
            FileDropTarget.Hits(_importBtn, fractionX, fractionY, FileDropTarget.DefaultSlackPixels);

        // Campaign build mode: forces the library label on and hides the new-scene, post-fx and import buttons.
        public void SetCampaignBuildTheme(bool on)
        {
            // The force flag is set before ApplyLibraryVisibility runs, because that method reads
            // it.
            EnableInClassList("builder-campaign-mode", on);
            _forceLibraryVisible = on;
            ApplyLibraryVisibility();
            SetDisplayed(_newCharacterBtn, !on);
            SetDisplayed(_previewPostfxBtn, !on);
            SetDisplayed(_importBtn, !on);
        }

        public void SetLibraryLabel(string text)
        {
            // Sets only the text; whether the label shows is decided by ApplyLibraryVisibility.
            if (_characterLibrary != null)
            {
                _characterLibrary.text = text;
            }
        }

        /// <summary>
        /// Clears the tab strip and both maps, then adds one tab per category of the aspect. A
        /// category is a slot list whose first entry is its primary slot. The tab name, classes,
        /// SlotSelected payload and both map keys all use that primary.
        /// </summary>
        private void RebuildSlotTabs(SlotAspect aspect)
        {
            _slotTabs.Clear();
            _slotButtons.Clear();
            _slotDots.Clear();
            foreach (var category in SlotRegistry.CategoriesFor(aspect))
            {
                var primary = category[0];
                var kebab = SlotRegistry.Kebab(primary);
                var tab = new Button { name = "sb-tab-" + kebab };
                tab.AddToClassList("sb-slot-tab");
                tab.AddToClassList("sb-slot-tab--" + kebab);
                tab.clicked += () => SlotSelected?.Invoke(primary);
                var label = _languageStore.TranslateIn("slot", SlotRegistry.CategoryDisplayName(aspect, primary));
                // The label is translated once here, while the item count in the tooltip is read
                // at hover time from the latest Render.
                _tooltip.Attach(tab, () => EquippedDot.WithItemCount(_languageStore, label, CategoryCount(primary)));
                _slotTabs.Add(tab);
                _slotButtons[primary] = tab;
                _slotDots[primary] = EquippedDot.AddTo(tab);
            }
        }

        private static void SetActive(VisualElement el, string className, bool isActive)
        {
            el.EnableInClassList(className, isActive);
        }

        public void AddBinding(IDisposable binding)
        {
            // Bindings added here are disposed by Dispose, in the order they were added.
            _bindings.Add(binding);
        }

        public void Dispose()
        {
            // The flag is set first, so an icon fetch still awaiting sees it and returns before
            // creating a texture.
            _disposed = true;
            _layoutStore.Changed -= ApplyLibraryVisibility;
            foreach (var binding in _bindings)
            {
                binding.Dispose();
            }
            _bindings.Clear();
            // Destroys every cached texture; elements that still use one as a background are not
            // reset here.
            foreach (var texture in _iconCache.Values)
            {
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }
            _iconCache.Clear();
        }
    }
}
