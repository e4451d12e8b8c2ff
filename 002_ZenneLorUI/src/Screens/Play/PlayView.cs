/*
 * Builds the play screen from a cloned UI Toolkit template, turns its clicks, key presses and card
 * drags into public events, and redraws itself whenever Render is handed a PlayViewState. The view
 * never changes its own data in response to input: it raises an event, and what the screen shows
 * next comes from the following Render call. Render rebuilds the side list of save cards, rotates
 * and refills the hotbar rows, refills the per-aspect equipped lists and effect dots, and settles
 * the header rename against the newly shown outfit. The shown-hotbar offset and the count of rows
 * that fit are set by Render and by layout, and the keyboard and drop handlers read them to map a
 * key or drop onto a hotbar. Thumbnails are cached by URL and owned by the view; Dispose disposes
 * added bindings, destroys those textures and makes loads still in flight discard their results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Media;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Localization;
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder;
using VelvoVo.ZenneLor.UI.Screens.SceneBuilder;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.Play
{
    /// <summary>
    /// Play screen: the scene header with its rename, the hotbars of Quick Save Keys stepped a row
    /// at a time, the equipped items per aspect, the post-effect buttons, and the right sidebar of
    /// saves, filtered by the feature buttons or grouped by the All Saves button.
    /// </summary>
    public sealed class PlayView : VisualElement, IDisposable
    {
        /// <summary>
        /// Side card geometry in pixels. The derived constants below are computed from these four,
        /// so changing one also moves the scroll step and both two-card breakpoints.
        /// </summary>
        const float SideCardWidth = 150f;
        const float SideCardHeight = 150f;
        const float SideCardMargin = 10f;
        const float SideGridPadding = 20f;
        /// <summary>
        /// One card plus its margins above and below: 150 + 2 × 10 = 170, the vertical distance
        /// ScrollSideCards moves per arrow press.
        /// </summary>
        const float SideCardHeightOuter = SideCardHeight + 2 * SideCardMargin;
        /// <summary>
        /// Width at which the ungrouped side list packs cards from the left instead of centring
        /// them: 2 × 150 + 4 × 10 + 2 × 20 = 380. It counts the grid padding on both sides.
        /// </summary>
        const float TwoCardMinWidth = 2 * SideCardWidth + 4 * SideCardMargin + 2 * SideGridPadding;
        /// <summary>
        /// The same two-card breakpoint for a grouped section's grid, without the outer grid
        /// padding: 2 × 150 + 4 × 10 = 340.
        /// </summary>
        const float TwoCardsInSection = 2 * SideCardWidth + 4 * SideCardMargin;
        /// <summary>
        /// Horizontal step of an equipped list's back and forward arrows, one item per press.
        /// </summary>
        const float EquippedItemWidthOuter = 84f;
        /// <summary>
        /// Put on an equipped list's arrow while its scroller sits at that end;
        /// UpdateEquippedArrows toggles it.
        /// </summary>
        const string EquippedArrowHiddenClass = "play-equipped-arrow--hidden";
        /// <summary>
        /// Put on every hotbar row beyond those that fit in the control panel. FitHotbarRows starts
        /// its loop at row 1, so the first row never receives it.
        /// </summary>
        const string HotbarRowHiddenClass = "play-hotbar-row--hidden";
        // HotkeyFlashMs = The press highlight shown when a Quick Save Key is toggled from the keyboard
        const long HotkeyFlashMs = 150;

        // HotbarModifiers = The Held Modifier Keys that select each hotbar of Quick Save Keys —
        // plain for the first, shift+, ctrl+ and alt+ for the next three ("Shift-1" and so on)
        static readonly EventModifiers[] HotbarModifiers =
        {
            EventModifiers.None, EventModifiers.Shift, EventModifiers.Control, EventModifiers.Alt
        };

        // The Mac keystroke prefixes say "Opt" where Windows says "Alt"
        static readonly bool IsMac = Application.platform == RuntimePlatform.OSXPlayer ||
            Application.platform == RuntimePlatform.OSXEditor;

        // The Hotkey Menu's two-level list: the category itself, then the rest of
        // the same panel group indented one level (Label, category icon name, indent, category)
        static readonly (string Label, string Icon, int Indent, SlotAspect Category)[] HotkeyMenuCategories =
        {
            (Localizable.Text("FaeScape"), "quick-save", 0, SlotAspect.All),
            (Localizable.Text("Scene"), "scene", 0, SlotAspect.Scene),
            (Localizable.Text("Character"), "character", 0, SlotAspect.Character),
            (Localizable.Text("Person"), "person", 1, SlotAspect.Person),
            (Localizable.Text("Equipment"), "equipment", 1, SlotAspect.Equipment),
            (Localizable.Text("Stage Set"), "stage-set", 0, SlotAspect.Set),
            (Localizable.Text("Location"), "location", 1, SlotAspect.Location),
            (Localizable.Text("Effects"), "effects", 1, SlotAspect.Environment),
            (Localizable.Text("Post Effects"), "post-effects", 0, SlotAspect.PostFX)
        };

        readonly Button _saveBtn;
        readonly Button _loadBtn;
        readonly Button _screenshotBtn;
        /// <summary>
        /// Each sidebar feature button paired with the category it filters by; null is the button
        /// showing every category. Render compares these categories with the state's selected
        /// category to mark the active one.
        /// </summary>
        readonly (Button Button, SlotAspect? Category)[] _featureButtons;
        readonly Button _allSavesBtn;
        /// <summary>
        /// One HotbarRow per template element with the play-hotbar-row class, in query order. Row 0
        /// must exist: KeysPerHotbar, the hotbar step buttons and the fitting code all read it.
        /// </summary>
        readonly HotbarRow[] _hotbarRows;
        /// <summary>
        /// The hotbar shown in the first row. Row r shows hotbar (_shownHotbar + r) modulo the row
        /// count, so the rows rotate together.
        /// </summary>
        int _shownHotbar;
        readonly CardHotkeyDrag _cardDrag;
        readonly PopupMenu _hotkeyMenu;
        /// <summary>
        /// The number key whose press last triggered a Quick Save Key. Further key-down events for
        /// it, including auto-repeat, are ignored until its key-up resets this to KeyCode.None.
        /// </summary>
        KeyCode _heldHotkeyKey;
        readonly VisualElement _sidePanel;
        readonly VisualElement[] _sidePanelContent;
        /// <summary>
        /// The element currently covering the side panel's content, or null when the ordinary
        /// content is shown.
        /// </summary>
        VisualElement _sidebarOverlay;
        readonly ScrollView _sideCards;
        /// <summary>
        /// True while the All Saves layout with titled sections is shown. The top-level justify
        /// handler then stays out, because each section justifies its own grid.
        /// </summary>
        bool _grouped;
        readonly VisualElement _searchContainer;
        readonly TextField _searchInput;
        readonly Button _cardsUp;
        readonly Button _cardsDown;
        readonly Label _sceneName;
        readonly Label _sceneType;
        readonly Button _renameBtn;
        readonly IImageLoader _imageLoader;
        readonly NavigationBarView _navigationBar;
        bool _disposed;
        readonly HoverTooltip _tooltip;
        readonly LanguageStore _languageStore;
        /// <summary>
        /// How many hotbar rows are visible. It stays 1 until FitHotbarRows has a measured row
        /// height, and keyboard flashes and drops both consult it.
        /// </summary>
        int _shownRowCount = 1;
        readonly Dictionary<SlotAspect, ScrollView> _equippedLists = new Dictionary<SlotAspect, ScrollView>();
        readonly Dictionary<PeEffect, VisualElement> _effectDots = new Dictionary<PeEffect, VisualElement>();
        /// <summary>
        /// Textures loaded by ApplyThumbnail, keyed by URL and shared by save cards, hover cards,
        /// hotkey icons and equipped items. The view owns them and destroys them in Dispose.
        /// </summary>
        readonly Dictionary<string, Texture2D> _thumbnailCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Disposables handed in through AddBinding; Dispose disposes each one and empties the
        /// list.
        /// </summary>
        readonly List<IDisposable> _bindings = new List<IDisposable>();

        /// <summary>
        /// Each event only reports the user's intent with the data needed to act on it. None of the
        /// handlers that raise them alter what the screen shows.
        /// </summary>
        public event Action SaveRequested;
        public event Action BackRequested;
        public event Action NewSceneRequested;
        public event Action LoadFromFileRequested;
        public event Action ScreenshotRequested;
        public event Action PostFxRequested;
        public event Action<EquippableGroupDto> OutfitSelected;
        public event Action<EquippableGroupDto> OutfitDeleteRequested;
        public event Action<EquippableGroupDto> OutfitExportRequested;
        public event Action<EquippableGroupDto, string> RenameRequested;
        public event Action ClearAllRequested;
        public event Action NewOutfitRequested;
        public event Action<SlotAspect?> SaveCategorySelected;
        public event Action<string> SearchChanged;
        public event Action AllSavesSelected;
        /// <summary>
        /// Hotbar number, key index within that hotbar, and the save dropped onto that key.
        /// </summary>
        public event Action<int, int, EquippableGroupDto> HotkeyAssigned;
        /// <summary>
        /// Hotbar number and key index, raised for a single left click or for a matching number
        /// key.
        /// </summary>
        public event Action<int, int> HotkeyPressed;
        public event Action<int, int> HotkeyClearRequested;
        /// <summary>
        /// Hotbar number, key index and the category picked from the key's right-click menu.
        /// </summary>
        public event Action<int, int, SlotAspect> HotkeyCategoryChosen;
        /// <summary>
        /// Carries +1 from the next-hotbar button and -1 from the previous-hotbar button.
        /// </summary>
        public event Action<int> HotbarStepRequested;
        public event Action<EverythingEquippedEntry> EquippedItemEditRequested;
        public event Action<EverythingEquippedEntry> EquippedItemRemoveRequested;
        public event Action<SlotAspect> EquippedAddRequested;
        public event Action<PeEffect> PostEffectRequested;

        public PlayView(VisualTreeAsset template, IImageLoader imageLoader, ScreenChromeContext chrome,
            bool fileDropSupported = false)
        {
            // Every element looked up by name or class below has to exist in the cloned template.
            // Q returns null for a missing element, and the member access on the next line would
            // then throw.
            template.CloneTree(this);
            UxmlText.Translate(this, chrome.LanguageStore);
            style.flexGrow = 1f;
            _languageStore = chrome.LanguageStore;
            new ScreenChrome(this, ScreenId.Play, chrome);
            _navigationBar = new NavigationBarView(this);
            _imageLoader = imageLoader;
            _tooltip = new HoverTooltip(this);
            new OfflineIndicator(this, chrome.SessionStore, _tooltip, chrome.LanguageStore);
            new GearLoadIndicator(this, chrome.GearLoadStore, chrome.LanguageStore);

            this.Q<VisualElement>("app-secondary-nav").style.backgroundImage =
                new StyleBackground(PanelGradient.FeatureBarBorder());
            // A single StyleBackground value is built once and assigned to both side borders.
            var border = new StyleBackground(PanelGradient.FeatureBarBorder());
            this.Q<VisualElement>("side-border-left").style.backgroundImage = border;
            this.Q<VisualElement>("side-border-right").style.backgroundImage = border;

            var backButton = this.Q<Button>("play-back-btn");
            backButton.clicked += () => BackRequested?.Invoke();
            _tooltip.Attach(backButton, _languageStore.Translate("Back"));

            var newSceneButton = this.Q<Button>("play-new-scene-btn");
            newSceneButton.clicked += () => NewSceneRequested?.Invoke();
            _tooltip.Attach(newSceneButton, _languageStore.Translate("New Scene"));

            _saveBtn = this.Q<Button>("play-start-btn");
            _saveBtn.clicked += () => SaveRequested?.Invoke();
            _tooltip.Attach(_saveBtn, _languageStore.Translate("Save"));

            _loadBtn = this.Q<Button>("play-load-btn");
            _loadBtn.clicked += () => LoadFromFileRequested?.Invoke();
            // The tooltip mentions dropping a file only when fileDropSupported is set;
            // IsLoadButtonAt is the hit test that goes with that option.
            _tooltip.Attach(_loadBtn, fileDropSupported
                ? _languageStore.Translate("Load Outfit From File — or drop a file here")
                : _languageStore.Translate("Load Outfit From File"));

            _screenshotBtn = this.Q<Button>("play-preview-screenshot");
            _screenshotBtn.clicked += () => ScreenshotRequested?.Invoke();
            _tooltip.Attach(_screenshotBtn, _languageStore.Translate("Screenshot"));

            var postFxButton = this.Q<Button>("play-postfx-btn");
            postFxButton.clicked += () => PostFxRequested?.Invoke();
            _tooltip.Attach(postFxButton, _languageStore.Translate("PostFX"));

            _allSavesBtn = this.Q<Button>("play-feature-logo");
            _allSavesBtn.clicked += () => AllSavesSelected?.Invoke();
            _tooltip.Attach(_allSavesBtn, _languageStore.Translate("All Saves"));

            // The everything button comes first with a null category. Both Render's active marking
            // and FeatureTooltip treat null as that button.
            _featureButtons = new (Button Button, SlotAspect? Category)[]
            {
                (this.Q<Button>("play-feature-everything"), null),
                (this.Q<Button>("play-feature-scene"), SlotAspect.Scene),
                (this.Q<Button>("play-feature-character"), SlotAspect.Character),
                (this.Q<Button>("play-feature-person"), SlotAspect.Person),
                (this.Q<Button>("play-feature-equipment"), SlotAspect.Equipment),
                (this.Q<Button>("play-feature-set"), SlotAspect.Set),
                (this.Q<Button>("play-feature-location"), SlotAspect.Location),
                (this.Q<Button>("play-feature-effects"), SlotAspect.Environment),
                (this.Q<Button>("play-feature-postfx"), SlotAspect.PostFX)
            };
            // Deconstructing in the foreach gives each lambda its own category copy, so every
            // button reports its own filter when clicked.
            foreach (var (button, category) in _featureButtons)
            {
                button.clicked += () => SaveCategorySelected?.Invoke(category);
                _tooltip.Attach(button, FeatureTooltip(category));
                // The frame ignores picking, so pointer events pass through it to the button
                // underneath.
                var featureFrame = new VisualElement { pickingMode = PickingMode.Ignore };
                featureFrame.AddToClassList("feature-frame");
                button.Add(featureFrame);
            }

            // Rows are found by class and keep the template's order. That order defines which flat
            // key index CardHotkeyDrag reports for a given key.
            _hotbarRows = this.Query<VisualElement>(null, "play-hotbar-row").ToList()
                .Select(host => new HotbarRow(host)).ToArray();
            _hotkeyMenu = new PopupMenu(this);
            foreach (var row in _hotbarRows)
            {
                // The tooltip text is built on hover, not now, because Render changes row.Hotbar
                // each time the rows rotate.
                _tooltip.Attach(row.Number, () => HotbarTooltip(row.Hotbar));
                for (var keyIndex = 0; keyIndex < row.Hotkeys.Count; keyIndex++)
                {
                    // A per-iteration copy of the loop counter. Without it every closure would see
                    // the counter's final value.
                    var index = keyIndex;
                    _tooltip.Attach(row.Hotkeys[keyIndex], () => HotkeyTooltip(row.Contents[index]));
                    row.Hotkeys[keyIndex].RegisterCallback<ClickEvent>(evt =>
                    {
                        // Only a left click with click count 1 presses the key. The second click
                        // of a double click arrives with count 2, so a double click presses the
                        // key once.
                        if (evt.button == (int)MouseButton.LeftMouse && evt.clickCount == 1)
                        {
                            HotkeyPressed?.Invoke(row.Hotbar, index);
                        }
                    });
                    // Right presses open the key's menu. Stopping propagation keeps the press from
                    // reaching ancestors; the view's trickle-down ResetClick handler has already
                    // run by then.
                    row.Hotkeys[keyIndex].RegisterCallback<PointerDownEvent>(evt =>
                    {
                        if (evt.button != (int)MouseButton.RightMouse)
                        {
                            return;
                        }

                        evt.StopPropagation();
                        OpenHotkeyMenu(row, index, evt.position);
                    });
                }
            }

            // The drag helper gets every key of every row in one flat list, row by row, so a drop
            // index equals row × KeysPerHotbar + key. OnHotkeyDropped splits it apart again.
            _cardDrag = new CardHotkeyDrag(this, _hotbarRows.SelectMany(row => row.Hotkeys).ToList(), OnHotkeyDropped);
            // Registered in the trickle-down phase, so a card drag's click suppression is cleared
            // at the start of every press, before any card handler sees that press.
            RegisterCallback<PointerDownEvent>(_ => _cardDrag.ResetClick(), TrickleDown.TrickleDown);

            // Only the first row holds the hotbar step buttons, which is why the first row is the
            // one FitHotbarRows never hides.
            var firstRow = _hotbarRows[0].Host;
            var nextHotbar = firstRow.Q<Button>("play-hotbar-up");
            nextHotbar.clicked += () => HotbarStepRequested?.Invoke(1);
            _tooltip.Attach(nextHotbar, _languageStore.Translate("Next Hotbar"));
            var previousHotbar = firstRow.Q<Button>("play-hotbar-down");
            previousHotbar.clicked += () => HotbarStepRequested?.Invoke(-1);
            _tooltip.Attach(previousHotbar, _languageStore.Translate("Previous Hotbar"));

            var controlPanel = this.Q<VisualElement>("play-control-panel");
            var boxRow = this.Q<VisualElement>("play-box-row");
            // Each layout change of the control panel recomputes how many hotbar rows fit beneath
            // the box row.
            controlPanel.RegisterCallback<GeometryChangedEvent>(_ => FitHotbarRows(controlPanel, boxRow));

            // The key handlers sit on the panel's root, so the number keys work wherever focus is.
            // They are moved to the new panel on attach and removed on detach, and a detached view
            // stops receiving keys.
            RegisterCallback<AttachToPanelEvent>(evt =>
            {
                evt.destinationPanel.visualTree.RegisterCallback<KeyDownEvent>(OnPanelKeyDown);
                evt.destinationPanel.visualTree.RegisterCallback<KeyUpEvent>(OnPanelKeyUp);
            });
            RegisterCallback<DetachFromPanelEvent>(evt =>
            {
                evt.originPanel.visualTree.UnregisterCallback<KeyDownEvent>(OnPanelKeyDown);
                evt.originPanel.visualTree.UnregisterCallback<KeyUpEvent>(OnPanelKeyUp);
            });

            // Only these four aspects have equipped lists. RenderEquippedItems drops entries whose
            // base aspect is not among them.
            foreach (var (aspect, key) in new[]
            {
                (SlotAspect.Person, "person"),
                (SlotAspect.Equipment, "equipment"),
                (SlotAspect.Location, "location"),
                (SlotAspect.Environment, "effects")
            })
            {
                // The element names are built from the key, so the template must contain a list, a
                // back button and a forward button for each of these four keys.
                var list = this.Q<ScrollView>("play-equipped-list-" + key);
                var back = this.Q<Button>("play-equipped-back-" + key);
                var forward = this.Q<Button>("play-equipped-forward-" + key);
                back.clicked += () => ScrollEquippedList(list, -1);
                forward.clicked += () => ScrollEquippedList(list, 1);
                // Both arrows start hidden; the first scroll or geometry update decides which of
                // them to show.
                back.AddToClassList(EquippedArrowHiddenClass);
                forward.AddToClassList(EquippedArrowHiddenClass);
                // The arrows are re-evaluated on scrolling, on a content size change and on a
                // viewport size change, since any of the three can move the list's ends.
                list.horizontalScroller.valueChanged += _ => UpdateEquippedArrows(list, back, forward);
                list.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => UpdateEquippedArrows(list, back, forward));
                list.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => UpdateEquippedArrows(list, back, forward));
                _equippedLists[aspect] = list;
            }

            foreach (var (effect, key, label) in new[]
            {
                (PeEffect.Color, "color", _languageStore.Translate("Color")),
                (PeEffect.Bloom, "bloom", _languageStore.Translate("Bloom")),
                (PeEffect.Distortion, "distortion", _languageStore.Translate("Distortion")),
                (PeEffect.Vignette, "vignette", _languageStore.Translate("Vignette"))
            })
            {
                var button = this.Q<Button>("play-effect-" + key);
                button.clicked += () => PostEffectRequested?.Invoke(effect);
                _tooltip.Attach(button, label);
                // Each effect button gets a dot, stored by effect so Render can show or hide it
                // from the state's active post effects.
                _effectDots[effect] = EquippedDot.AddTo(button);
            }

            _sideCards = this.Q<ScrollView>("side-panel-cards");
            _sidePanel = this.Q<VisualElement>("play-side-panel");
            // The elements hidden while a sidebar overlay is shown and shown again when it leaves.
            // The side panel's search box is not among them.
            _sidePanelContent = new[]
            {
                this.Q<VisualElement>("play-section-title-row"),
                this.Q<VisualElement>("side-panel-top"),
                this.Q<VisualElement>("side-cards-up"),
                _sideCards,
                this.Q<VisualElement>("side-cards-down")
            };

            _searchContainer = this.Q<VisualElement>("side-search");
            _searchInput = this.Q<TextField>("side-search-input");
            // Focus entering or leaving the input inside the container toggles the container's
            // active class.
            _searchContainer.RegisterCallback<FocusInEvent>(_ => _searchContainer.AddToClassList("play-search--active"));
            _searchContainer.RegisterCallback<FocusOutEvent>(_ => _searchContainer.RemoveFromClassList("play-search--active"));
            // SearchChanged fires on every edit of the field, not only on commit.
            _searchInput.RegisterValueChangedCallback(evt => SearchChanged?.Invoke(evt.newValue));

            _sceneName = this.Q<Label>("play-section-title");
            _sceneType = this.Q<Label>("play-section-type");
            _renameBtn = this.Q<Button>("play-rename-btn");
            _renameBtn.clicked += BeginHeaderRename;
            _tooltip.Attach(_renameBtn, _languageStore.Translate("Rename"));

            _cardsUp = this.Q<Button>("side-cards-up");
            _cardsDown = this.Q<Button>("side-cards-down");
            _cardsUp.clicked += () => ScrollSideCards(-1);
            _cardsDown.clicked += () => ScrollSideCards(1);
            // Content size changes re-justify the cards and update the arrows; viewport size
            // changes only update the arrows.
            _sideCards.contentContainer.RegisterCallback<GeometryChangedEvent>(OnSideCardsGeometryChanged);
            _sideCards.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => UpdateSideCardsArrows());
        }

        /// <summary>
        /// Tests a drop point against the load button, with FileDropTarget's default slack. The
        /// meaning of the two fractions follows FileDropTarget.Hits.
        /// </summary>
        public bool IsLoadButtonAt(float fractionX, float fractionY)
        {
            return FileDropTarget.Hits(_loadBtn, fractionX, fractionY, FileDropTarget.DefaultSlackPixels);
        }

        /// <summary>
        /// The order below matters in two places: _shownHotbar has to be set before the rows are
        /// rendered, and _currentOutfit has to be set before the header rename is checked and
        /// shown.
        /// </summary>
        public void Render(PlayViewState state)
        {
            RebuildSideCards(state);
            foreach (var (button, category) in _featureButtons)
            {
                // A feature button is active only outside the All Saves view and when its category
                // equals the selected one. The everything button's null matches a null selection.
                button.EnableInClassList("feature-btn--active",
                    !state.ShowAllSaves && state.SelectedCategory == category);
            }

            _allSavesBtn.EnableInClassList("feature-logo--active", state.ShowAllSaves);
            // Read by RenderHotbarRows on the next line to rotate the rows.
            _shownHotbar = state.ShownHotbar;
            RenderHotbarRows(state.Hotbars);
            RenderEquippedItems(state.EquippedItems);
            foreach (var (effect, dot) in _effectDots)
            {
                EquippedDot.SetShown(dot, state.ActivePostEffects.Contains(effect));
            }

            // Without a selected scene name the header shows the library title and an empty type
            // line.
            if (string.IsNullOrEmpty(state.SelectedSceneName))
            {
                _sceneName.text = _languageStore.Translate("Main Library");
                _sceneType.text = string.Empty;
            }
            else
            {
                _sceneName.text = Capitalize(state.SelectedSceneName);
                // The type line shows the selected outfit's content label after a separator, or
                // nothing when no outfit is selected.
                _sceneType.text = state.SelectedOutfit != null
                    ? "  - " + OutfitContent.ContentLabel(_languageStore, state.SelectedOutfit)
                    : string.Empty;
            }

            _currentOutfit = state.SelectedOutfit;
            // A rename open on another outfit than the one now shown is abandoned
            if (_cancelHeaderRename != null && _headerRenameOutfitId != _currentOutfit?.id)
            {
                // Abandoning runs the closed callback passed in BeginHeaderRename, which clears
                // both rename fields before ShowHeaderRename below reads them.
                _cancelHeaderRename();
            }

            ShowHeaderRename();
        }

        // The header's rename button shows while an outfit is selected and no rename is open
        void ShowHeaderRename()
        {
            var shown = _currentOutfit != null && _cancelHeaderRename == null;
            _renameBtn.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Opens the header rename for the currently shown outfit. It does nothing when no outfit
        /// is shown or when a rename is already open.
        /// </summary>
        void BeginHeaderRename()
        {
            var outfit = _currentOutfit;
            if (outfit == null || _cancelHeaderRename != null)
            {
                return;
            }

            // The outfit id is stored so that Render can tell whether a later state still shows
            // the outfit being renamed.
            _headerRenameOutfitId = outfit.id;
            // The closed callback runs inside BeginRename's close before renamed does. So the
            // rename fields are already cleared when RenameRequested fires, and a Render triggered
            // from that event sees no open rename. The outfit captured here is the one renamed.
            _cancelHeaderRename = BeginRename(_sceneName, "play-section-rename", outfit.name,
                newName => RenameRequested?.Invoke(outfit, newName),
                () =>
                {
                    _cancelHeaderRename = null;
                    _headerRenameOutfitId = null;
                    ShowHeaderRename();
                });
            // With _cancelHeaderRename now set, this hides the rename button while the field is
            // open.
            ShowHeaderRename();
        }

        // Replaces the side panel's content with an overlay until the overlay leaves the panel
        public void ShowSidebarOverlay(VisualElement overlay)
        {
            // Removing the previous overlay fires its detach handler, which clears the field and
            // shows the content again; the next lines then set the new overlay and hide the
            // content.
            _sidebarOverlay?.RemoveFromHierarchy();
            _sidebarOverlay = overlay;
            SetSidePanelContentVisible(false);
            _sidePanel.Add(overlay);
            // The handler ignores an overlay that has already been replaced, so a stale overlay
            // leaving later cannot reveal content beneath a newer one.
            overlay.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                if (_sidebarOverlay != overlay)
                {
                    return;
                }

                _sidebarOverlay = null;
                SetSidePanelContentVisible(true);
            });
        }

        void SetSidePanelContentVisible(bool visible)
        {
            foreach (var element in _sidePanelContent)
            {
                element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        // The Hotkey Menu category for an aspect, in the user's language
        public static string HotkeyCategoryLabel(SlotAspect aspect)
        {
            // Linear search of the menu list; an aspect with no entry there falls back to its enum
            // name.
            foreach (var choice in HotkeyMenuCategories)
            {
                if (choice.Category == aspect)
                {
                    return choice.Label;
                }
            }

            return aspect.ToString();
        }

        // Hotbar tooltip, naming its keystroke range — "Hotbar 2 (Shift-1 to ...)"
        string HotbarTooltip(int hotbar)
        {
            // Hotbars are numbered from 1 for display, so hotbar index 1 is titled "Hotbar 2".
            var title = _languageStore.Translate("Hotbar {0}", hotbar + 1);
            // Hotbars past the four modifier combinations have no keystrokes, so their tooltip is
            // only the title.
            if (hotbar >= HotbarModifiers.Length)
            {
                return title;
            }

            // The range runs from the first key to the last, computed from the row's key count.
            return _languageStore.Translate("{0} ({1} to {2})", title, KeystrokeLabel(hotbar, 0),
                KeystrokeLabel(hotbar, KeysPerHotbar - 1));
        }

        // A Quick Save Key's keystroke — its number, prefixed by the hotbar's
        // modifier ("Shift-1"); empty on a hotbar no modifier covers
        string KeystrokeLabel(int hotbar, int index)
        {
            if (hotbar >= HotbarModifiers.Length)
            {
                return string.Empty;
            }

            // Keys are labelled from 1, so index 0 shows "1" and index 2 shows "3".
            var key = (index + 1).ToString();
            return HotbarModifiers[hotbar] switch
            {
                EventModifiers.Shift => _languageStore.Translate("Shift-{0}", key),
                EventModifiers.Control => _languageStore.Translate("Ctrl-{0}", key),
                EventModifiers.Alt => IsMac ? _languageStore.Translate("Opt-{0}", key) : _languageStore.Translate("Alt-{0}", key),
                _ => key
            };
        }

        // Quick-Save-Key tooltip — its save's name and scope, or the empty key's invitation to drag one in here
        string HotkeyTooltip(PlayHotkey hotkey)
        {
            if (hotkey == null)
            {
                return _languageStore.Translate("Drag a save from the library here");
            }

            // Only the first letter of the save's name is capitalised.
            var tooltip = Capitalize(hotkey.Name);
            return hotkey.ScopeLabel == null ? tooltip : $"{tooltip} ({hotkey.ScopeLabel})";
        }

        /// <summary>
        /// Read from the first row, so every row must hold the same number of keys. Drop splitting
        /// and the keyboard range check both depend on it.
        /// </summary>
        int KeysPerHotbar => _hotbarRows[0].Hotkeys.Count;

        void RenderHotbarRows(IReadOnlyList<IReadOnlyList<PlayHotkey>> hotbars)
        {
            for (var row = 0; row < _hotbarRows.Length; row++)
            {
                var displayed = _hotbarRows[row];
                // Example with four rows and _shownHotbar = 2: the rows show hotbars 2, 3, 0 and
                // 1, labelled 3, 4, 1 and 2. Because the modulo uses the row count, the rows
                // together cover as many hotbars as there are rows.
                displayed.Hotbar = (_shownHotbar + row) % _hotbarRows.Length;
                displayed.Number.text = (displayed.Hotbar + 1).ToString();
                // A hotbar missing from the state, or a null list, renders as a row of empty keys.
                RenderHotkeys(displayed, hotbars != null && displayed.Hotbar < hotbars.Count
                    ? hotbars[displayed.Hotbar] : null);
            }
        }

        // Refills a row's Quick Save Keys — only a key whose icon changed gets a new icon element
        void RenderHotkeys(HotbarRow row, IReadOnlyList<PlayHotkey> hotkeys)
        {
            for (var keyIndex = 0; keyIndex < row.Hotkeys.Count; keyIndex++)
            {
                // Keys past the end of the supplied list are treated as empty.
                var hotkey = hotkeys != null && keyIndex < hotkeys.Count ? hotkeys[keyIndex] : null;
                // The old icon URL is read before the slot is overwritten, so the comparison below
                // can detect a change.
                var previous = row.Contents[keyIndex]?.IconUrl;
                row.Contents[keyIndex] = hotkey;
                row.KeyLabels[keyIndex].text = KeystrokeLabel(row.Hotbar, keyIndex);

                // The existing icon element and its loaded background are kept when one exists and
                // the URL is unchanged. This also covers an empty key that stays empty.
                if (row.Icons[keyIndex] != null && hotkey?.IconUrl == previous)
                {
                    continue;
                }

                row.Icons[keyIndex]?.RemoveFromHierarchy();
                // The fresh icon is inserted as the key's first child, so it is drawn beneath the
                // key's later children such as its keystroke label.
                var icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList("play-hotkey-icon");
                row.Hotkeys[keyIndex].Insert(0, icon);
                row.Icons[keyIndex] = icon;
                // An empty key, or a save without an icon URL, keeps a blank icon element and
                // starts no load.
                if (string.IsNullOrEmpty(hotkey?.IconUrl))
                {
                    continue;
                }

                ApplyThumbnail(icon, hotkey.IconUrl);
            }
        }

        // Shows as many hotbar rows as fit in the control panel beneath its box row — always the
        // first, the rest hidden when there's no room for them
        void FitHotbarRows(VisualElement controlPanel, VisualElement boxRow)
        {
            // Before the first layout the height is NaN, and the method returns without changing
            // the visible rows.
            var rowHeight = _hotbarRows[0].Host.layout.height;
            if (float.IsNaN(rowHeight) || rowHeight <= 0f)
            {
                return;
            }

            var available = controlPanel.contentRect.height - boxRow.layout.height;
            // The +0.5 absorbs half-pixel rounding. Example: 119.6 px available with 40 px rows
            // gives floor(120.1 / 40) = 3 rows. The clamp keeps at least one row and never more
            // than exist.
            var fits = Mathf.Clamp(Mathf.FloorToInt((available + 0.5f) / rowHeight), 1, _hotbarRows.Length);
            // An unchanged count skips rewriting every row's class.
            if (fits == _shownRowCount)
            {
                return;
            }

            _shownRowCount = fits;
            for (var row = 1; row < _hotbarRows.Length; row++)
            {
                _hotbarRows[row].Host.EnableInClassList(HotbarRowHiddenClass, row >= fits);
            }
        }

        // One of the shown rows for a hotbar — null when the shown rows don't stage it
        HotbarRow ShownRowFor(int hotbar)
        {
            // Only rows counted as visible are searched, so a hotbar that is present only on a
            // hidden row returns null.
            for (var row = 0; row < _shownRowCount; row++)
            {
                if (_hotbarRows[row].Hotbar == hotbar)
                {
                    return _hotbarRows[row];
                }
            }

            return null;
        }

        void OnHotkeyDropped(int key, EquippableGroupDto outfit)
        {
            // A drop on a key of a hidden row assigns nothing
            var row = key / KeysPerHotbar;
            if (row >= _shownRowCount)
            {
                return;
            }

            // Example with 9 keys per row: flat index 12 gives row 1 and key 3. The event reports
            // the hotbar that row currently shows, not the row number.
            HotkeyAssigned?.Invoke(_hotbarRows[row].Hotbar, key % KeysPerHotbar, outfit);
        }

        // The number keys press the Quick Save Keys of the hotbar the held modifier keys select —
        // never from a text field or while a popup is open, and a held key doesn't repeat
        void OnPanelKeyDown(KeyDownEvent evt)
        {
            // The index check also rejects a number key above the row's key count. Comparing with
            // _heldHotkeyKey drops key repeats of a key already handled.
            var index = HotkeyIndexFor(evt.keyCode);
            if (index < 0 || index >= KeysPerHotbar || evt.keyCode == _heldHotkeyKey)
            {
                return;
            }

            var hotbar = HotbarFor(evt.modifiers);
            // Any modifier combination other than the four hotbar ones is ignored, as are keys
            // typed into a text field.
            if (hotbar < 0 || IsTextInput(evt.target as VisualElement))
            {
                return;
            }

            // An open hotkey menu, or any element with the popup-scrim class inside the view,
            // blocks the number keys.
            if (_hotkeyMenu.IsOpen || this.Q(null, "popup-scrim") != null)
            {
                return;
            }

            // The key is recorded before the event is raised, so repeats are ignored even if
            // handling the press takes time.
            _heldHotkeyKey = evt.keyCode;
            var shownRow = ShownRowFor(hotbar);
            if (shownRow != null)
            {
                // Only a visible row flashes, but the press below is raised for the hotbar in
                // either case.
                FlashHotkey(shownRow.Hotkeys[index]);
            }

            HotkeyPressed?.Invoke(hotbar, index);
        }

        // The hotbar the held modifier keys select; -1 for any other combination. Modifier flags
        // other than shift, control, alt and command are ignored
        static int HotbarFor(EventModifiers modifiers)
        {
            // Command is kept in the mask but is not among HotbarModifiers, so any combination
            // that includes it maps to -1. Example: Shift alone gives 1, while Shift plus Control
            // gives -1. Flags such as caps lock or the numeric keypad are masked out first.
            var held = modifiers & (EventModifiers.Shift | EventModifiers.Control | EventModifiers.Alt | EventModifiers.Command);
            return Array.IndexOf(HotbarModifiers, held);
        }

        void OnPanelKeyUp(KeyUpEvent evt)
        {
            // Only releasing the recorded key clears it; releasing any other key leaves the repeat
            // guard in place.
            if (evt.keyCode == _heldHotkeyKey)
            {
                _heldHotkeyKey = KeyCode.None;
            }
        }

        // A Quick Save Key's right-click menu — Clear, then the categories to choose a save from
        void OpenHotkeyMenu(HotbarRow row, int index, Vector2 position)
        {
            // The hotbar is read now and captured by the items, so a Render that rotates the rows
            // while the menu is open does not change which key the choice applies to.
            var hotbar = row.Hotbar;
            var items = new List<PopupMenuItem>
            {
                new()
                {
                    Label = _languageStore.Translate("Clear"),
                    IconClass = "play-hotkey-menu-icon--clear",
                    Enabled = row.Contents[index] != null,
                    Chosen = () => HotkeyClearRequested?.Invoke(hotbar, index)
                },
                PopupMenuItem.Separator
            };
            foreach (var choice in HotkeyMenuCategories)
            {
                var aspect = choice.Category;
                items.Add(new PopupMenuItem
                {
                    Label = _languageStore.Translate(choice.Label),
                    IconClass = $"play-hotkey-menu-icon--{choice.Icon}",
                    Indent = choice.Indent,
                    Chosen = () => HotkeyCategoryChosen?.Invoke(hotbar, index, aspect)
                });
            }

            _hotkeyMenu.Show(position, items);
        }

        // The Quick Save Key a number key 1-9 names; -1 for any other key
        static int HotkeyIndexFor(KeyCode keyCode)
        {
            // Both the top-row digits and the keypad digits map 1–9 to indexes 0–8; for example
            // Keypad3 gives 2. This relies on each of the two KeyCode ranges being contiguous.
            return (int)keyCode >= (int)KeyCode.Alpha1 && (int)keyCode <= (int)KeyCode.Alpha9
                ? (int)keyCode - (int)KeyCode.Alpha1
                : (int)keyCode >= (int)KeyCode.Keypad1 && (int)keyCode <= (int)KeyCode.Keypad9
                    ? (int)keyCode - (int)KeyCode.Keypad1
                    : -1;
        }

        // A focused field types numbers; its keys never double as hotkeys
        static bool IsTextInput(VisualElement element)
        {
            // Also matches elements inside a TextField, such as its inner text element, which can
            // be the actual event target.
            return element is TextField || element?.GetFirstAncestorOfType<TextField>() != null;
        }

        // Briefly highlights a Quick Save Key pressed from the keyboard
        static void FlashHotkey(VisualElement hotkey)
        {
            hotkey.AddToClassList("play-hotkey--pressed");
            // The highlight is removed after HotkeyFlashMs; the repeat guard keeps a held key from
            // stacking flashes.
            hotkey.schedule.Execute(() => hotkey.RemoveFromClassList("play-hotkey--pressed"))
                .StartingIn(HotkeyFlashMs);
        }

        // Equipped row — refills each per-aspect list from the entries, and ends each with an add cell
        void RenderEquippedItems(IReadOnlyList<EverythingEquippedEntry> entries)
        {
            // Every list is emptied and rebuilt on each Render; no equipped item element survives
            // between renders.
            foreach (var list in _equippedLists.Values)
            {
                list.Clear();
            }

            foreach (var entry in entries ?? Array.Empty<EverythingEquippedEntry>())
            {
                // An entry whose slot has no base aspect, or whose aspect has no list, is dropped
                // without an element.
                var aspect = SlotRegistry.BaseAspectOf(entry.Slot);
                if (aspect.HasValue && _equippedLists.TryGetValue(aspect.Value, out var list))
                {
                    list.Add(BuildEquippedItem(entry));
                }
            }

            // The add cell goes last in every list, including a list with no items, so each aspect
            // always shows its + cell.
            foreach (var (aspect, list) in _equippedLists)
            {
                list.Add(BuildEquippedAddCell(aspect));
            }
        }

        // An aspect's equipped list ends with a + cell that asks to add to that aspect
        VisualElement BuildEquippedAddCell(SlotAspect aspect)
        {
            var cell = new VisualElement();
            cell.AddToClassList("play-equipped-item");
            cell.AddToClassList("play-equipped-item--add");
            var plus = new Label("+") { pickingMode = PickingMode.Ignore };
            plus.AddToClassList("import-card__plus");
            cell.Add(plus);
            var frame = new VisualElement { pickingMode = PickingMode.Ignore };
            frame.AddToClassList("gradient-frame");
            frame.AddToClassList("play-equipped-item-frame");
            cell.Add(frame);

            // The add cell carries the same item classes as an equipped item, plus its own
            // modifier class.
            _tooltip.Attach(cell, EquippedAddTooltip(aspect));
            cell.RegisterCallback<ClickEvent>(_ => EquippedAddRequested?.Invoke(aspect));
            return cell;
        }

        /// <summary>
        /// Only the four aspects that have lists reach here, so the default case serves
        /// Environment.
        /// </summary>
        string EquippedAddTooltip(SlotAspect aspect) => aspect switch
        {
            SlotAspect.Person => _languageStore.Translate("Add to Person"),
            SlotAspect.Equipment => _languageStore.Translate("Add Equipment"),
            SlotAspect.Location => _languageStore.Translate("Add to Location"),
            _ => _languageStore.Translate("Add Effects")
        };

        static void ScrollEquippedList(ScrollView list, int direction)
        {
            // Example: from 0, a forward press moves to 84, clamped to the scroller's range. The
            // Max keeps the upper bound from falling below the lower when the content is narrower
            // than the viewport.
            var scroller = list.horizontalScroller;
            scroller.value = Mathf.Clamp(scroller.value + direction * EquippedItemWidthOuter,
                scroller.lowValue, Mathf.Max(scroller.lowValue, scroller.highValue));
        }

        static void UpdateEquippedArrows(ScrollView list, VisualElement back, VisualElement forward)
        {
            var scroller = list.horizontalScroller;
            // A one-pixel tolerance at each end lets an arrow hide even when the scroller stops
            // just short of its limit.
            back.EnableInClassList(EquippedArrowHiddenClass, scroller.value <= scroller.lowValue + 1f);
            forward.EnableInClassList(EquippedArrowHiddenClass, scroller.value >= scroller.highValue - 1f);
        }

        VisualElement BuildEquippedItem(EverythingEquippedEntry entry)
        {
            var item = entry.Item;
            var element = new VisualElement();
            element.AddToClassList("play-equipped-item");
            // An item without an icon URL shows its name as a label instead of a thumbnail.
            if (!string.IsNullOrEmpty(item.icon_url))
            {
                ApplyThumbnail(element, item.icon_url);
            }
            else
            {
                var fallback = new Label(item.name) { pickingMode = PickingMode.Ignore };
                fallback.AddToClassList("play-equipped-label");
                element.Add(fallback);
            }

            // A gradient frame strokes the item
            var frame = new VisualElement { pickingMode = PickingMode.Ignore };
            frame.AddToClassList("gradient-frame");
            frame.AddToClassList("play-equipped-item-frame");
            element.Add(frame);
            _tooltip.Attach(element, item.name);

            // Delete and edit buttons; a click elsewhere on the item edits it too
            var actions = new VisualElement();
            actions.AddToClassList("play-equipped-actions");
            var remove = new Button();
            remove.AddToClassList("play-equipped-action");
            remove.AddToClassList("play-equipped-action--delete");
            // Stopping propagation keeps the item's own click handler, which edits, from also
            // running on a delete.
            remove.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                EquippedItemRemoveRequested?.Invoke(entry);
            });
            var edit = new Button();
            edit.AddToClassList("play-equipped-action");
            edit.AddToClassList("play-equipped-action--edit");
            // The edit button also stops propagation, so a single click raises one edit request
            // rather than two.
            edit.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                EquippedItemEditRequested?.Invoke(entry);
            });
            actions.Add(remove);
            actions.Add(edit);
            element.Add(actions);

            element.RegisterCallback<ClickEvent>(_ => EquippedItemEditRequested?.Invoke(entry));
            return element;
        }

        // Header rename — the outfit shown, and the open rename's closer and outfit id
        EquippableGroupDto _currentOutfit;
        /// <summary>
        /// Non-null exactly while the header rename field is open; calling it abandons that edit.
        /// </summary>
        Action _cancelHeaderRename;
        string _headerRenameOutfitId;

        // Swaps a label for a text field in its place that renames on Enter or focus loss and
        // abandons on Escape; the returned action abandons the edit from outside, and closed runs
        // whenever the edit closes
        static Action BeginRename(Label title, string fieldClass, string name, Action<string> renamed,
            Action closed = null)
        {
            // The field is inserted at the label's index in the same parent, so it takes the
            // label's place. The label is only hidden and is shown again on close.
            var parent = title.parent;
            var edit = new TextField { value = name };
            edit.AddToClassList(fieldClass);
            title.style.display = DisplayStyle.None;
            parent.Insert(parent.IndexOf(title), edit);
            edit.Focus();
            // Focus and select-all let typing replace the whole old name at once.
            edit.SelectAll();

            // Close runs at most once. Escape calls close(false), and removing the field can then
            // raise a focus-out whose close(true) would otherwise commit the abandoned name.
            var isClosed = false;
            void close(bool commit)
            {
                if (isClosed)
                {
                    return;
                }

                isClosed = true;
                // The value is read and trimmed before the field is removed from the hierarchy.
                var value = edit.value?.Trim();
                edit.RemoveFromHierarchy();
                title.style.display = DisplayStyle.Flex;
                // Closed runs before renamed, so callers see the rename as over when they receive
                // the new name.
                closed?.Invoke();
                // A rename is raised only for a non-empty trimmed value that differs from the old
                // name. Example: old "Foo", typed " Foo " gives no event; typed "   " gives none
                // either.
                if (commit && !string.IsNullOrEmpty(value) && value != name)
                {
                    renamed(value);
                }
            }

            // Clicks and the closing keys in the field mean nothing to the rest of the screen
            edit.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
            edit.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    close(true);
                }
                else if (evt.keyCode == KeyCode.Escape)
                {
                    close(false);
                }
                else
                {
                    // Every other key passes through untouched, so normal typing keeps working.
                    return;
                }

                evt.StopPropagation();
            });
            // Leaving the field commits the edit, under the same rules as Enter.
            edit.RegisterCallback<FocusOutEvent>(_ => close(true));
            // The returned action closes without committing, which is how Render abandons a header
            // rename.
            return () => close(false);
        }

        // The side cards scroll a card row at a time
        void ScrollSideCards(int direction)
        {
            // Example: from 0, a down press moves the list by 170. The clamp keeps the value
            // inside the scroller's range.
            var scroller = _sideCards.verticalScroller;
            scroller.value = Mathf.Clamp(scroller.value + direction * SideCardHeightOuter,
                scroller.lowValue, scroller.highValue);
        }

        // The arrows are disabled while the side list has nothing to scroll
        void UpdateSideCardsArrows()
        {
            // A high value above 0 means the content is taller than the viewport.
            var canScroll = _sideCards.verticalScroller.highValue > 0f;
            _cardsUp.SetEnabled(canScroll);
            _cardsDown.SetEnabled(canScroll);
        }

        // Centres the cards until a second card fits beside the first
        void OnSideCardsGeometryChanged(GeometryChangedEvent evt)
        {
            // Grouped sections justify their own grids, so the top-level container is left alone
            // while grouped.
            if (!_grouped)
            {
                JustifyCards(_sideCards.contentContainer, evt.newRect.width, TwoCardMinWidth);
            }

            UpdateSideCardsArrows();
        }

        // Packs the cards from the left once two fit on a row, centres them otherwise —
        // written only on a change
        static void JustifyCards(VisualElement cards, float width, float twoCardWidth)
        {
            // Example: at a width of 380 or more the cards pack from the left; at 379 they are
            // centred.
            var justify = width >= twoCardWidth ? Justify.FlexStart : Justify.Center;
            if (cards.style.justifyContent.value != justify)
            {
                cards.style.justifyContent = justify;
            }
        }

        // Matching outfits come first — a stable partition, so the order inside each part
        // holds; an empty query leaves the listing untouched
        static IReadOnlyList<EquippableGroupDto> OrderByMatch(IReadOnlyList<EquippableGroupDto> outfits, string query)
        {
            // The caller passes a trimmed query. An empty one returns the same list instance,
            // unsorted.
            if (query.Length == 0)
            {
                return outfits;
            }

            var hits = new List<EquippableGroupDto>(outfits.Count);
            var rest = new List<EquippableGroupDto>(outfits.Count);
            foreach (var outfit in outfits)
            {
                (outfit.name != null && outfit.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                    ? hits : rest).Add(outfit);
            }

            // Example: [a, Bx, c, dx] with query "x" becomes [Bx, dx, a, c].
            hits.AddRange(rest);
            return hits;
        }

        // The side panel shows either the selected category's saves between its Clear box and the
        // new-outfit card, or, for All Saves, an all-items Clear box and then a titled section per group
        void RebuildSideCards(PlayViewState state)
        {
            // The whole list is rebuilt on every Render, with new cards and new drag handlers for
            // each.
            _sideCards.Clear();
            // A null query counts as empty, so nothing is reordered or dimmed.
            var query = state.SearchQuery?.Trim() ?? string.Empty;
            _grouped = state.ShowAllSaves;
            _sideCards.EnableInClassList("import-cards--grouped", _grouped);

            if (_grouped)
            {
                // Clearing the inline justification hands it back to the stylesheet, because the
                // sections' own grids justify themselves.
                _sideCards.contentContainer.style.justifyContent = StyleKeyword.Null;
                // A first section without a title holds the Clear box, and passing null makes it
                // name all items.
                AddSideSection(null).Add(BuildClearAllBox(null));
                foreach (var section in state.OutfitSections)
                {
                    var cards = AddSideSection(section.Title);
                    // Matches move to the front within each section separately; sections
                    // themselves keep the state's order.
                    foreach (var outfit in OrderByMatch(section.Outfits, query))
                    {
                        cards.Add(BuildOutfitCard(outfit, state.SelectedOutfitId, query));
                    }
                }

                return;
            }

            // Justify at once from the last known width
            var sideWidth = _sideCards.contentContainer.layout.width;
            // Before the first layout the width is NaN; the content geometry handler justifies the
            // cards once a width exists.
            if (!float.IsNaN(sideWidth))
            {
                JustifyCards(_sideCards.contentContainer, sideWidth, TwoCardMinWidth);
            }

            // In the ungrouped layout the order is the Clear box, then the saves, then the
            // new-outfit card.
            _sideCards.Add(BuildClearAllBox(state.SelectedCategory));
            foreach (var outfit in OrderByMatch(state.Outfits ?? Array.Empty<EquippableGroupDto>(), query))
            {
                _sideCards.Add(BuildOutfitCard(outfit, state.SelectedOutfitId, query));
            }

            _sideCards.Add(BuildNewOutfitCard(state.SelectedCategory));
        }

        // A grouped section of the side list — an optional header above its card grid
        VisualElement AddSideSection(string title)
        {
            var section = new VisualElement();
            section.AddToClassList("import-group");
            _sideCards.Add(section);

            // A null or empty title gives a section without a header, as used for the Clear box
            // section.
            if (!string.IsNullOrEmpty(title))
            {
                var header = new VisualElement();
                header.AddToClassList("import-group-header");
                var label = new Label(title) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("import-group-header__label");
                header.Add(label);
                section.Add(header);
            }

            var cards = new VisualElement();
            cards.AddToClassList("import-group-cards");
            // Each section's grid switches between centred and left-packed at its own width, using
            // the padding-less breakpoint.
            cards.RegisterCallback<GeometryChangedEvent>(e =>
                JustifyCards(cards, e.newRect.width, TwoCardsInSection));
            section.Add(cards);
            return cards;
        }

        // A save card — the thumbnail with the save's name and its kind in a caption at the foot,
        // the selected outline, rename/export/delete actions, and a click that loads it
        VisualElement BuildOutfitCard(EquippableGroupDto outfit, string selectedId, string query)
        {
            // The card is named after the save's id.
            var card = new VisualElement { name = "side-card-" + outfit.id };
            card.AddToClassList("side-card");
            // An empty selected id never marks a card, even one whose id is empty too.
            if (!string.IsNullOrEmpty(selectedId) && outfit.id == selectedId)
            {
                card.AddToClassList("side-card--selected");
            }

            // A card the search doesn't match is dimmed
            var matches = query.Length == 0
                || outfit.name != null && outfit.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
            card.EnableInClassList("side-card--dimmed", !matches);

            var cover = new VisualElement();
            cover.AddToClassList("side-card-fill");
            // A save without a URL keeps a plain fill and loads nothing.
            if (!string.IsNullOrEmpty(outfit.url))
            {
                ApplyThumbnail(cover, outfit.url);
            }

            // The save's name at the foot of its thumbnail, its kind beneath
            var caption = new VisualElement { pickingMode = PickingMode.Ignore };
            caption.AddToClassList("side-card-caption");
            var title = new Label(Capitalize(outfit.name)) { pickingMode = PickingMode.Ignore };
            title.AddToClassList("side-card-title");
            var type = new Label(OutfitContent.ContentLabel(_languageStore, outfit)) { pickingMode = PickingMode.Ignore };
            type.AddToClassList("side-card-subtitle");
            caption.Add(title);
            caption.Add(type);
            cover.Add(caption);

            card.Add(cover);

            // The sliced gradient frame stroking the card
            var frame = new VisualElement { pickingMode = PickingMode.Ignore };
            frame.AddToClassList("gradient-frame");
            frame.AddToClassList("gradient-frame--sliced");
            frame.AddToClassList("side-card-frame");
            card.Add(frame);

            var actions = new VisualElement();
            actions.AddToClassList("side-card-actions");
            actions.Add(BuildCardAction("rename", _languageStore.Translate("Rename"),
                () =>
                {
                    // One rename open at a time
                    if (caption.Q<TextField>() != null)
                    {
                        return;
                    }

                    // Only the title label of this card is swapped for a field, and the abandon
                    // action BeginRename returns is not kept here.
                    BeginRename(title, "side-card-rename", outfit.name,
                        newName => RenameRequested?.Invoke(outfit, newName));
                }));
            actions.Add(BuildCardAction("export", _languageStore.Translate("Export save"),
                () => OutfitExportRequested?.Invoke(outfit)));
            actions.Add(BuildCardAction("delete", _languageStore.Translate("Delete"),
                () => OutfitDeleteRequested?.Invoke(outfit)));
            card.Add(actions);

            // Returning null from the factory shows no hover card while a rename field is open on
            // this card.
            _tooltip.AttachContent(card, () =>
                // No hover card over an open rename field
                caption.Q<TextField>() != null ? null : BuildOutfitHoverCard(outfit));
            // Any press on the card hides its hover card, so it doesn't cover a drag or a click.
            card.RegisterCallback<PointerDownEvent>(_ => _tooltip.Hide());
            card.RegisterCallback<ClickEvent>(evt =>
            {
                // The click that ends a drag reaches here too; consuming the flag stops it from
                // loading the save.
                if (_cardDrag.ConsumeClick())
                {
                    return;
                }

                // A double click doesn't load the card a second time
                if (evt.clickCount >= 2)
                {
                    return;
                }

                OutfitSelected?.Invoke(outfit);
            });
            // Dragging the card onto a Quick Save Key assigns this save to it
            _cardDrag.Attach(card, cover, outfit);
            return card;
        }

        /// <summary>
        /// Builds one card action button with a modifier class for its kind, a tooltip and a click
        /// handler.
        /// </summary>
        Button BuildCardAction(string kind, string tooltip, Action act)
        {
            var button = new Button();
            button.AddToClassList("side-card-action");
            button.AddToClassList($"side-card-action--{kind}");
            _tooltip.Attach(button, tooltip);
            button.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();   // the actions are not the card's load click
                act();
            });
            return button;
        }

        // The hover card for one save: its name over its kind, and its scaled picture
        VisualElement BuildOutfitHoverCard(EquippableGroupDto outfit)
        {
            // The hover card is named after the save's id, and its title is capitalised like the
            // card's own title.
            var card = new HoverCard(Capitalize(outfit.name)) { name = "side-card-hover-" + outfit.id };
            card.AddSubtitle(OutfitContent.ContentLabel(_languageStore, outfit));
            card.AddPicture(picture =>
            {
                // A save without a URL gets a hover card with an empty picture.
                if (!string.IsNullOrEmpty(outfit.url))
                {
                    ApplyThumbnail(picture, outfit.url);
                }
            }, true);
            return card;
        }

        // The trailing new-outfit card — a plus and its label inside the sliced gradient frame
        VisualElement BuildNewOutfitCard(SlotAspect? category)
        {
            // The new-outfit card shares the save card's classes and frame so it sits in the same
            // grid, but it has no drag, actions or hover card.
            var card = new VisualElement { name = "side-new-outfit" };
            card.AddToClassList("side-card");
            card.AddToClassList("import-card--create");
            var cover = new VisualElement { pickingMode = PickingMode.Ignore };
            cover.AddToClassList("side-card-fill");

            var plus = new Label("+") { pickingMode = PickingMode.Ignore };
            plus.AddToClassList("import-card__plus");
            cover.Add(plus);

            // The label sits in the same caption band as a save card's name
            var caption = new VisualElement { pickingMode = PickingMode.Ignore };
            caption.AddToClassList("side-card-caption");
            var label = new Label(NewOutfitLabel(category)) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("side-card-title");
            caption.Add(label);
            cover.Add(caption);

            card.Add(cover);

            var frame = new VisualElement { pickingMode = PickingMode.Ignore };
            frame.AddToClassList("gradient-frame");
            frame.AddToClassList("gradient-frame--sliced");
            frame.AddToClassList("side-card-frame");
            card.Add(frame);

            // The request carries no category; the label above is the only place the category
            // appears.
            card.RegisterCallback<ClickEvent>(_ => NewOutfitRequested?.Invoke());
            return card;
        }

        /// <summary>
        /// The default case covers PostFX and any other value not listed.
        /// </summary>
        string NewOutfitLabel(SlotAspect? category) => category switch
        {
            null => _languageStore.Translate("New FaeScape"),
            SlotAspect.Scene => _languageStore.Translate("New Scene"),
            SlotAspect.Character => _languageStore.Translate("New Character"),
            SlotAspect.Person => _languageStore.Translate("New Person"),
            SlotAspect.Equipment => _languageStore.Translate("New Equipment"),
            SlotAspect.Set => _languageStore.Translate("New Stage Set"),
            SlotAspect.Location => _languageStore.Translate("New Location"),
            SlotAspect.Environment => _languageStore.Translate("New Effects"),
            _ => _languageStore.Translate("New PostFX")
        };

        // The Clear box: names the selected category, or all items when none is selected, and asks
        // to clear it from the current scene
        VisualElement BuildClearAllBox(SlotAspect? category)
        {
            // FeatureTooltip supplies an untranslated text, which is translated here; a null
            // category becomes "all items".
            var target = category == null
                ? _languageStore.Translate("all items")
                : _languageStore.Translate(FeatureTooltip(category));
            var box = new VisualElement
            {
                name = "side-clear-all",
                tooltip = _languageStore.Translate("Clear {0} from the current scene (saved presets are kept)", target)
            };
            box.AddToClassList("side-card");
            box.AddToClassList("side-card--clear");
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("side-clear-icon");
            box.Add(icon);
            var label = new Label(_languageStore.Translate("Clear {0}", target))
            {
                pickingMode = PickingMode.Ignore
            };
            label.AddToClassList("side-clear-label");
            box.Add(label);
            // The event carries no category, even though the box's text names one.
            box.RegisterCallback<ClickEvent>(_ => ClearAllRequested?.Invoke());
            return box;
        }

        /// <summary>
        /// A value not listed returns its enum name.
        /// </summary>
        static string FeatureTooltip(SlotAspect? category) => category switch
        {
            null => Localizable.Text("FaeScapes"),
            SlotAspect.Scene => Localizable.Text("Scene"),
            SlotAspect.Character => Localizable.Text("Character"),
            SlotAspect.Person => Localizable.Text("Person"),
            SlotAspect.Equipment => Localizable.Text("Equipment"),
            SlotAspect.Set => Localizable.Text("Stage Set"),
            SlotAspect.Location => Localizable.Text("Location"),
            SlotAspect.Environment => Localizable.Text("Effects"),
            SlotAspect.PostFX => Localizable.Text("Post FX"),
            _ => category.ToString()
        };

        static string Capitalize(string value)
        {
            // Only the first character changes, using char.ToUpper; null and empty strings are
            // returned unchanged. Example: "ribbon" becomes "Ribbon".
            return string.IsNullOrEmpty(value) ? value : char.ToUpper(value[0]) + value.Substring(1);
        }

        /// <summary>
        /// Runs fire-and-forget. A failed or missing load leaves the target's background as it was,
        /// and nothing is reported back to the caller.
        /// </summary>
        async void ApplyThumbnail(VisualElement target, string url)
        {
            // A cached texture is applied at once, without awaiting anything.
            if (_thumbnailCache.TryGetValue(url, out var cached))
            {
                target.style.backgroundImage = new StyleBackground(cached);
                return;
            }

            if (_imageLoader == null)
            {
                return;
            }

            var result = await _imageLoader.FetchAsync(url);
            // The view may have been disposed during the await; its cache is then already emptied,
            // and the result is discarded.
            if (_disposed || !result.IsSuccess || result.Value == null)
            {
                return;
            }

            // Another load of the same URL may have finished during the await. Its texture is
            // reused, so one URL never holds two textures. Example: two cards sharing a URL both
            // start fetching, and the second to finish reuses the first's texture.
            if (_thumbnailCache.TryGetValue(url, out var loaded))
            {
                target.style.backgroundImage = new StyleBackground(loaded);
                return;
            }

            // The 2×2 size is only a starting point, since LoadImage resizes the texture to the
            // image. Passing true marks it no longer readable after the upload.
            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(result.Value, true))
            {
                // A texture that fails to decode is destroyed, so it doesn't stay in memory
                // without being cached.
                UnityEngine.Object.Destroy(texture);
                return;
            }

            // The new texture is cached before it is applied, and it stays owned by the cache
            // until Dispose.
            _thumbnailCache[url] = texture;
            target.style.backgroundImage = new StyleBackground(texture);
        }

        /// <summary>
        /// Bindings added here live as long as the view and are disposed with it.
        /// </summary>
        public void AddBinding(IDisposable binding)
        {
            _bindings.Add(binding);
        }

        public void Dispose()
        {
            // The flag is set first so that thumbnail loads still awaiting a fetch drop their
            // results instead of refilling the cleared cache.
            _disposed = true;
            foreach (var binding in _bindings)
            {
                binding.Dispose();
            }

            _bindings.Clear();
            // Every cached texture is destroyed, including those still shown by elements of this
            // view.
            foreach (var texture in _thumbnailCache.Values)
            {
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }

            _thumbnailCache.Clear();
            _navigationBar.Dispose();
        }

        // One hotbar row — its host, its Hotbar Number, its Quick Save Keys with their icons and
        // keystroke labels, and the Play Hotkeys they currently hold
        sealed class HotbarRow
        {
            /// <summary>
            /// Keys are the Buttons with the play-hotkey class inside the host. Icons, KeyLabels
            /// and Contents are arrays parallel to Hotkeys, indexed by key position. Icons start as
            /// nulls, so the first RenderHotkeys creates each icon element.
            /// </summary>
            public HotbarRow(VisualElement host)
            {
                Host = host;
                Number = host.Q<Label>("play-hotbar-number");
                Hotkeys = host.Query<Button>(null, "play-hotkey").ToList();
                Icons = new VisualElement[Hotkeys.Count];
                KeyLabels = Hotkeys.Select(hotkey => hotkey.Q<Label>(null, "play-hotkey-key")).ToArray();
                Contents = new PlayHotkey[Hotkeys.Count];
            }

            public VisualElement Host { get; }
            public Label Number { get; }
            public List<Button> Hotkeys { get; }
            public VisualElement[] Icons { get; }
            public Label[] KeyLabels { get; }
            public PlayHotkey[] Contents { get; }
            /// <summary>
            /// Set by RenderHotbarRows each render; tooltips, the key menu, drops and ShownRowFor
            /// read it.
            /// </summary>
            public int Hotbar { get; set; }
        }

        // Dragging a save card onto a Quick Save Key assigns it there. Past a small threshold a ghost of
        // the card's picture follows the pointer over the screen, and the click that ends the drag
        // doesn't load the card
        sealed class CardHotkeyDrag
        {
            /// <summary>
            /// Compared squared against the pointer's travel, so a drag starts once it has moved 6
            /// pixels in any direction.
            /// </summary>
            const float DragThreshold = 6f;

            /// <summary>
            /// The element the ghost is added to; the view passes itself.
            /// </summary>
            readonly VisualElement _ghostLayer;
            /// <summary>
            /// The flat list of keys across all rows; HotkeyAt returns indexes into it.
            /// </summary>
            readonly IReadOnlyList<VisualElement> _hotkeys;
            readonly Action<int, EquippableGroupDto> _dropped;
            /// <summary>
            /// The card currently pressed. One field is shared by all cards, so only one press or
            /// drag is tracked at a time.
            /// </summary>
            VisualElement _pressed;
            Vector2 _pressPosition;
            bool _dragging;
            /// <summary>
            /// Set when a drag ends, and read and cleared by the card's click handler through
            /// ConsumeClick.
            /// </summary>
            bool _suppressClick;
            VisualElement _ghost;
            /// <summary>
            /// Index of the highlighted drop key, or -1 when the pointer is over none.
            /// </summary>
            int _target = -1;

            public CardHotkeyDrag(VisualElement ghostLayer, IReadOnlyList<VisualElement> hotkeys,
                Action<int, EquippableGroupDto> dropped)
            {
                _ghostLayer = ghostLayer;
                _hotkeys = hotkeys;
                _dropped = dropped;
            }

            // Cleared at every press on the screen, so a drag's suppression never outlives it
            public void ResetClick() => _suppressClick = false;

            // True when the preceding press was a drag rather than a tap
            public bool ConsumeClick()
            {
                var suppressed = _suppressClick;
                _suppressClick = false;
                return suppressed;
            }

            public void Attach(VisualElement card, VisualElement picture, EquippableGroupDto outfit)
            {
                card.RegisterCallback<PointerDownEvent>(evt =>
                {
                    // The card's buttons and rename field are clicked, never dragged
                    if (evt.button != (int)MouseButton.LeftMouse || IsWithinControl(evt.target as VisualElement))
                    {
                        return;
                    }

                    // Recording the press only arms a possible drag; nothing visible happens until
                    // the threshold is passed.
                    _pressed = card;
                    _pressPosition = evt.position;
                    _dragging = false;
                });
                card.RegisterCallback<PointerMoveEvent>(evt =>
                {
                    // Moves over other cards are ignored while this card holds the press.
                    if (_pressed != card)
                    {
                        return;
                    }

                    var position = (Vector2)evt.position;
                    if (!_dragging)
                    {
                        // Bit 1 of pressedButtons is the left button. If it is no longer held, the
                        // release was missed, and the armed press is dropped.
                        if ((evt.pressedButtons & 1) == 0)
                        {
                            _pressed = null;
                            return;
                        }

                        // Example: a travel of (4, 4) gives 32, below 36, so no drag starts; (5,
                        // 4) gives 41 and starts one.
                        if ((position - _pressPosition).sqrMagnitude < DragThreshold * DragThreshold)
                        {
                            return;
                        }

                        _dragging = true;
                        // Capturing the pointer keeps move and up events coming to this card while
                        // the pointer is over the hotbars.
                        card.CapturePointer(evt.pointerId);
                        ShowGhost(picture);
                    }

                    MoveGhost(position);
                    // The key under the pointer is highlighted as the drop target, or the
                    // highlight is cleared when the pointer is over no key.
                    SetTarget(HotkeyAt(position));
                });
                card.RegisterCallback<PointerUpEvent>(evt =>
                {
                    if (_pressed != card)
                    {
                        return;
                    }

                    // Both values are read before End resets them.
                    var wasDragging = _dragging;
                    var target = _target;
                    End();
                    // A release without a drag leaves the click to load the card as usual.
                    if (!wasDragging)
                    {
                        return;
                    }

                    // The pointer is released after End has cleared _pressed, so the capture-out
                    // handler finds nothing to end a second time.
                    card.ReleasePointer(evt.pointerId);
                    // Marks the click that follows this release, so the card's click handler skips
                    // loading it.
                    _suppressClick = true;

                    // Dropped off every Quick Save Key — nothing happens
                    if (target >= 0)
                    {
                        _dropped(target, outfit);
                    }
                });
                // Losing the capture ends the drag without a drop.
                card.RegisterCallback<PointerCaptureOutEvent>(_ =>
                {
                    if (_pressed == card)
                    {
                        End();
                    }
                });
                // A card removed mid-press, for example by a Render rebuilding the list, ends the
                // drag, removing its ghost and highlight.
                card.RegisterCallback<DetachFromPanelEvent>(_ =>
                {
                    if (_pressed == card)
                    {
                        End();
                    }
                });
            }

            /// <summary>
            /// True for a Button or TextField, or any element inside one; the caller ignores
            /// presses that start there.
            /// </summary>
            static bool IsWithinControl(VisualElement element) =>
                element is Button || element is TextField || element?.GetFirstAncestorOfType<Button>() != null
                || element?.GetFirstAncestorOfType<TextField>() != null;

            /// <summary>
            /// Returns the first key whose world rectangle contains the pointer position, or -1
            /// when none does.
            /// </summary>
            int HotkeyAt(Vector2 position)
            {
                for (var index = 0; index < _hotkeys.Count; index++)
                {
                    if (_hotkeys[index].worldBound.Contains(position))
                    {
                        return index;
                    }
                }

                return -1;
            }

            void SetTarget(int index)
            {
                // An unchanged target skips the class churn on every pointer move.
                if (index == _target)
                {
                    return;
                }

                if (_target >= 0)
                {
                    _hotkeys[_target].RemoveFromClassList("play-hotkey--drop-target");
                }

                _target = index;
                if (_target >= 0)
                {
                    _hotkeys[_target].AddToClassList("play-hotkey--drop-target");
                }
            }

            void ShowGhost(VisualElement picture)
            {
                _ghost = new VisualElement { pickingMode = PickingMode.Ignore };
                _ghost.AddToClassList("play-hotkey-ghost");
                // The ghost copies the picture's current background, so a thumbnail that hasn't
                // loaded yet gives a ghost without an image.
                _ghost.style.backgroundImage = picture.style.backgroundImage;
                var frame = new VisualElement { pickingMode = PickingMode.Ignore };
                frame.AddToClassList("gradient-frame");
                frame.AddToClassList("play-hotkey-frame");
                _ghost.Add(frame);
                _ghostLayer.Add(_ghost);
            }

            void MoveGhost(Vector2 pointer)
            {
                // Pointer positions are in panel coordinates and are converted into the layer's
                // own space before being applied as left and top.
                var local = _ghostLayer.WorldToLocal(pointer);
                _ghost.style.left = local.x;
                _ghost.style.top = local.y;
            }

            void End()
            {
                // End clears the highlight, the ghost and the press state, but leaves
                // _suppressClick for the click that follows.
                SetTarget(-1);
                _ghost?.RemoveFromHierarchy();
                _ghost = null;
                _pressed = null;
                _dragging = false;
            }
        }
    }
}
