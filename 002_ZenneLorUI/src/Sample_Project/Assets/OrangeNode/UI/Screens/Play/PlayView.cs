/*
 * Builds and drives the play screen's UI Toolkit view from a cloned template: a control panel with
 * rows of hotbar slots, category buttons, equipped-item strips and post-effect buttons, plus a
 * side panel of save cards. The view holds no game logic; user actions leave as events, and the
 * owner pushes a PlayViewState back through Render, which rebuilds cards, slots and strips from
 * that state. Digit keys, with or without a modifier, reach hotbar slots through handlers hooked
 * onto the panel root while the view is attached. The nested CardHotkeyDrag lets a card be dragged
 * onto a slot. Thumbnails are fetched through the image loader and cached by URL until Dispose
 * destroys them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Media;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder;
using VelvoVo.ZenneLor.UI.Screens.SceneBuilder;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.Play
{
    /// <summary>
    /// Every event is raised with the null-conditional operator, so a control whose event has no
    /// subscriber does nothing when used.
    /// </summary>
    public sealed class PlayView : VisualElement, IDisposable
    {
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
        /// <summary>
        /// Carries null for the everything button and the button's aspect for each other category
        /// button.
        /// </summary>
        public event Action<SlotAspect?> SaveCategorySelected;
        public event Action<string> SearchChanged;
        public event Action EverythingEquippedRequested;
        /// <summary>
        /// Arguments are the hotbar, the slot index within that hotbar, and the dragged save.
        /// </summary>
        public event Action<int, int, EquippableGroupDto> HotkeyAssigned;
        /// <summary>
        /// Raised both by a left single click on a slot and by its modifier+digit keystroke, as
        /// hotbar and slot index.
        /// </summary>
        public event Action<int, int> HotkeyPressed;
        public event Action<int, int> HotkeyClearRequested;
        public event Action<int, int, SlotAspect> HotkeyCategoryChosen;
        /// <summary>
        /// Carries +1 from the up button and -1 from the down button; the view does not rotate rows
        /// itself but waits for a Render with the new ShownHotbar.
        /// </summary>
        public event Action<int> HotbarStepRequested;
        public event Action<EverythingEquippedEntry> EquippedItemEditRequested;
        public event Action<EverythingEquippedEntry> EquippedItemRemoveRequested;
        public event Action<PeEffect> PostEffectRequested;

        private readonly Button _saveBtn;
        private readonly Button _loadBtn;
        private readonly Button _screenshotBtn;
        private readonly (Button Button, SlotAspect? Category)[] _featureButtons;
        private readonly VisualElement _paperDollDot;
        /// <summary>
        /// Read lazily by the paper-doll tooltip, so hovering shows the count from the last Render.
        /// </summary>
        private int _equippedItemCount;
        private readonly HotbarRow[] _hotbarRows;
        /// <summary>
        /// First hotbar shown; row r of the strip shows hotbar (_shownHotbar + r) modulo the row
        /// count.
        /// </summary>
        private int _shownHotbar;
        /// <summary>
        /// How many rows FitHotbarRows currently leaves visible. It starts at one because the first
        /// row is never hidden, and drops and keystroke flashes only reach rows below this count.
        /// </summary>
        private int _shownRowCount = 1;
        /// <summary>
        /// Keyed by aspect and filled once in the constructor with the four strips the template
        /// provides.
        /// </summary>
        private readonly Dictionary<SlotAspect, ScrollView> _equippedLists = new Dictionary<SlotAspect, ScrollView>();
        private readonly Dictionary<PeEffect, VisualElement> _effectDots = new Dictionary<PeEffect, VisualElement>();
        private readonly CardHotkeyDrag _cardDrag;
        private readonly PopupMenu _hotkeyMenu;
        /// <summary>
        /// Key accepted at its last press, so auto-repeat KeyDown events are ignored until the
        /// matching KeyUp clears it; only one held key is tracked.
        /// </summary>
        private KeyCode _heldHotkeyKey;
        /// <summary>
        /// Decoded textures keyed by URL, shared by side cards, hotbar icons and equipped items;
        /// the view owns them and destroys them in Dispose.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _thumbnailCache = new Dictionary<string, Texture2D>();
        private readonly List<IDisposable> _bindings = new List<IDisposable>();
        private readonly VisualElement _sidePanel;
        /// <summary>
        /// Elements hidden while a sidebar overlay is shown and given back their display when it
        /// detaches.
        /// </summary>
        private readonly VisualElement[] _sidePanelContent;
        private VisualElement _sidebarOverlay;
        private readonly ScrollView _sideCards;
        /// <summary>
        /// The one pending single-click selection; any later card click pauses it, which is what
        /// lets a double click rename without also selecting.
        /// </summary>
        private IVisualElementScheduledItem _pendingCardSelect;
        private readonly VisualElement _searchContainer;
        private readonly TextField _searchInput;
        private readonly Button _cardsUp;
        private readonly Button _cardsDown;
        private readonly Label _sceneName;
        private readonly Label _sceneType;
        private readonly IImageLoader _imageLoader;
        private readonly NavigationBarView _navigationBar;
        private bool _disposed;
        private readonly HoverTooltip _tooltip;

        /// <summary>
        /// Window in which a second click turns a card press into a rename instead of a selection.
        /// </summary>
        private const long SingleClickDelayMs = 220;
        private const long HotkeyFlashMs = 150;

        // Hotbar 0 takes the bare digits, hotbars 1-3 take Shift, Ctrl and Alt (Opt on macOS)
        // with a digit. Any other modifier combination reaches no hotbar.
        static readonly EventModifiers[] HotbarModifiers = { EventModifiers.None, EventModifiers.Shift, EventModifiers.Control, EventModifiers.Alt };
        /// <summary>
        /// Only changes how the Alt hotbar is labelled (Opt versus Alt); the key mapping is the
        /// same on every platform.
        /// </summary>
        static readonly bool IsMac = Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor;

        /// <summary>
        /// Order, labels, icon suffixes and indents of the category entries in the slot's
        /// right-click menu; Indent is handed to each PopupMenuItem as is.
        /// </summary>
        private static readonly (string Label, string Icon, int Indent, SlotAspect Aspect)[] HotkeyMenuCategories =
        {
            ("QuickSave", "quick-save", 0, SlotAspect.QuickSave),
            ("Scene", "scene", 0, SlotAspect.Scene),
            ("Character", "character", 0, SlotAspect.Character),
            ("Person", "person", 1, SlotAspect.Person),
            ("Equipment", "equipment", 1, SlotAspect.Equipment),
            ("Stage Set", "stage-set", 0, SlotAspect.StageSet),
            ("Location", "location", 1, SlotAspect.Location),
            ("Effects", "effects", 1, SlotAspect.Effects),
            ("Post Effects", "post-effects", 0, SlotAspect.PostEffects)
        };
        private const float SideCardWidth = 150f;
        private const float SideCardHeight = 150f;
        private const float SideCardMargin = 10f;
        private const float SideGridPadding = 20f;
        /// <summary>
        /// 150 + 10 * 2 = 170, one card plus its margins; the step ScrollSideCards moves per click.
        /// </summary>
        private const float SideCardHeightOuter = SideCardHeight + SideCardMargin * 2f;
        /// <summary>
        /// (150 + 20) * 2 + 20 * 2 = 380: below this width two cards no longer fit per line, and
        /// the card grid is centred instead of left-aligned.
        /// </summary>
        private const float TwoCardMinWidth = (SideCardWidth + SideCardMargin * 2f) * 2f + SideGridPadding * 2f;
        private const string EquippedArrowHiddenClass = "play-equipped-arrow--hidden";
        private const string HotbarRowHiddenClass = "play-hotbar-row--hidden";
        /// <summary>
        /// 84 = a 64-wide item with 10 of margin on each side; the step of one equipped-strip arrow
        /// click.
        /// </summary>
        private const float EquippedItemWidthOuter = 64f + 10f * 2f;

        /// <summary>
        /// Queries elements by name from the cloned template, so every name used below must exist
        /// in it; the constructor only wires handlers, and content first appears with Render.
        /// </summary>
        public PlayView(VisualTreeAsset template, IImageLoader imageLoader, ScreenChromeContext chrome, bool fileDropSupported = false)
        {
            template.CloneTree(this);
            style.flexGrow = 1f;
            new ScreenChrome(this, ScreenId.Play, chrome, true);
            _navigationBar = new NavigationBarView(this);
            _imageLoader = imageLoader;
            _tooltip = new HoverTooltip(this);
            new OfflineIndicator(this, chrome.SessionStore, _tooltip);
            new GearLoadIndicator(this, chrome.GearLoadStore);

            var featureBar = this.Q<VisualElement>("app-secondary-nav");
            featureBar.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());
            // Both side borders share one background value; the feature bar gets its own.
            var sideBackdrop = new StyleBackground(PanelGradient.FeatureBarBorder());
            this.Q<VisualElement>("side-border-left").style.backgroundImage = sideBackdrop;
            this.Q<VisualElement>("side-border-right").style.backgroundImage = sideBackdrop;

            // Control panel actions.
            var backBtn = this.Q<Button>("play-back-btn");
            backBtn.clicked += () => BackRequested?.Invoke();
            _tooltip.Attach(backBtn, "Back");

            var newSceneBtn = this.Q<Button>("play-new-scene-btn");
            newSceneBtn.clicked += () => NewSceneRequested?.Invoke();
            _tooltip.Attach(newSceneBtn, "New Scene");

            _saveBtn = this.Q<Button>("play-start-btn"); // Save
            _saveBtn.clicked += () => SaveRequested?.Invoke();
            _tooltip.Attach(_saveBtn, "Save");

            _loadBtn = this.Q<Button>("play-load-btn"); // Load
            _loadBtn.clicked += () => LoadFromFileRequested?.Invoke();
            // The drop hint only appears in the tooltip when the caller reports that file drops
            // are supported.
            _tooltip.Attach(_loadBtn, fileDropSupported
                ? "Load Outfit From File \u2014 or drop a file here"
                : "Load Outfit From File");

            _screenshotBtn = this.Q<Button>("play-preview-screenshot");
            _screenshotBtn.clicked += () => ScreenshotRequested?.Invoke();
            _tooltip.Attach(_screenshotBtn, "Screenshot");

            var postFxBtn = this.Q<Button>("play-postfx-btn");
            postFxBtn.clicked += () => PostFxRequested?.Invoke();
            _tooltip.Attach(postFxBtn, "PostFX");

            // The paper-doll logo is the "Everything Equipped" dropdown trigger.
            var everythingButton = this.Q<Button>("play-feature-logo");
            everythingButton.clicked += () => EverythingEquippedRequested?.Invoke();
            // The dot on the paper-doll button is shown by Render while anything is equipped.
            _paperDollDot = EquippedDot.AddTo(everythingButton);
            // The tooltip text is built through the lambda on each hover, so it reflects the
            // latest item count.
            _tooltip.Attach(everythingButton, () => EquippedDot.WithItemCount("Everything Equipped", _equippedItemCount));

            // Category buttons filter the library to that slot aspect.
            _featureButtons = new (Button, SlotAspect?)[]
            {
                (this.Q<Button>("play-feature-everything"), null),
                (this.Q<Button>("play-feature-scene"), SlotAspect.Scene),
                (this.Q<Button>("play-feature-character"), SlotAspect.Character),
                (this.Q<Button>("play-feature-person"), SlotAspect.Person),
                (this.Q<Button>("play-feature-equipment"), SlotAspect.Equipment),
                (this.Q<Button>("play-feature-set"), SlotAspect.StageSet),
                (this.Q<Button>("play-feature-location"), SlotAspect.Location),
                (this.Q<Button>("play-feature-effects"), SlotAspect.Effects),
                (this.Q<Button>("play-feature-postfx"), SlotAspect.PostEffects)
            };
            // Deconstruction gives each iteration its own locals, so every click lambda captures
            // its own category.
            foreach ((Button featureButton, SlotAspect? capturedCategory) in _featureButtons)
            {
                featureButton.clicked += () => SaveCategorySelected?.Invoke(capturedCategory);
                _tooltip.Attach(featureButton, FeatureTooltip(capturedCategory));

                // Full-bleed overlay elements stacked inside each feature button for the frame and icon glow.
                var featureFrame = new VisualElement { pickingMode = PickingMode.Ignore };
                featureFrame.AddToClassList("feature-frame");
                featureButton.Add(featureFrame);
            }

            // Hotbar rows stack above the box row; FitHotbarRows shows as many as the
            // control panel's height allows.
            _hotbarRows = this.Query<VisualElement>(className: "play-hotbar-row").ToList().Select(host => new HotbarRow(host)).ToArray();
            _hotkeyMenu = new PopupMenu(this);
            foreach (var row in _hotbarRows)
            {
                // The lambda reads row.Hotbar at hover time, so it follows the rotation
                // RenderHotbarRows applies.
                _tooltip.Attach(row.Number, () => HotbarTooltip(row.Hotbar));

                for (int hotkey = 0; hotkey < row.Hotkeys.Count; hotkey++)
                {
                    // Per-iteration copy of the loop counter for the closures below; capturing the
                    // for variable itself would give every handler its final value.
                    int index = hotkey;

                    _tooltip.Attach(row.Hotkeys[hotkey], () => HotkeyTooltip(row.Contents[index]));
                    row.Hotkeys[hotkey].RegisterCallback<ClickEvent>(evt =>
                    {
                        // Only a left single click fires; the second click of a double click has
                        // clickCount 2 and is ignored.
                        if (evt.button == 0 && evt.clickCount == 1)
                        {
                            HotkeyPressed?.Invoke(row.Hotbar, index);
                        }
                    });
                    // A right press opens the category menu; stopping propagation keeps the press
                    // from bubbling to the slot's ancestors.
                    row.Hotkeys[hotkey].RegisterCallback<PointerDownEvent>(evt =>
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

            // The drag sees one flat list of every slot, row after row, so a drop index is row *
            // KeysPerHotbar + slot, which OnHotkeyDropped splits back.
            _cardDrag = new CardHotkeyDrag(this, _hotbarRows.SelectMany(row => row.Hotkeys).ToList(), OnHotkeyDropped);

            // Every press clears a click suppression left over from an earlier drag, on the
            // way down - before any card sees the press.
            RegisterCallback<PointerDownEvent>(_ => _cardDrag.ResetClick(), TrickleDown.TrickleDown);

            // The step buttons live only in the first row's host.
            var up = _hotbarRows[0].Host.Q<Button>("play-hotbar-up");
            up.clicked += () => HotbarStepRequested?.Invoke(1);
            _tooltip.Attach(up, "Next Hotbar");
            var down = _hotbarRows[0].Host.Q<Button>("play-hotbar-down");
            down.clicked += () => HotbarStepRequested?.Invoke(-1);
            _tooltip.Attach(down, "Previous Hotbar");

            var controlPanel = this.Q<VisualElement>("play-control-panel");
            var boxRow = this.Q<VisualElement>("play-box-row");
            // Refits the visible rows on every control-panel resize.
            controlPanel.RegisterCallback<GeometryChangedEvent>(_ => FitHotbarRows(controlPanel, boxRow));

            // Digit keys reach the hotbar slots from anywhere on the page: the handlers sit
            // on the panel's visual-tree root while this view is attached.
            RegisterCallback<AttachToPanelEvent>(evt =>
            {
                evt.destinationPanel.visualTree.RegisterCallback<KeyDownEvent>(OnPanelKeyDown);
                evt.destinationPanel.visualTree.RegisterCallback<KeyUpEvent>(OnPanelKeyUp);
            });
            // Unhooking on detach keeps a later re-attach from stacking a second pair of key
            // handlers on the root.
            RegisterCallback<DetachFromPanelEvent>(evt =>
            {
                evt.originPanel.visualTree.UnregisterCallback<KeyDownEvent>(OnPanelKeyDown);
                evt.originPanel.visualTree.UnregisterCallback<KeyUpEvent>(OnPanelKeyUp);
            });

            // Every equipped-item strip scrolls horizontally, grown as items arrive; its arrows
            // stay hidden while the items fit.
            foreach (var (slot, id) in new[] { (SlotAspect.Person, "person"), (SlotAspect.Equipment, "equipment"), (SlotAspect.Location, "location"), (SlotAspect.Effects, "effects") })
            {
                var list = this.Q<ScrollView>("play-equipped-list-" + id);
                var back = this.Q<Button>("play-equipped-back-" + id);
                var forward = this.Q<Button>("play-equipped-forward-" + id);
                back.clicked += () => ScrollEquippedList(list, -1);
                forward.clicked += () => ScrollEquippedList(list, 1);
                back.AddToClassList(EquippedArrowHiddenClass);
                forward.AddToClassList(EquippedArrowHiddenClass);
                // Arrows are re-evaluated when the scroll value moves and when either the content
                // or the viewport resizes, since each changes the scroll range.
                list.horizontalScroller.valueChanged += _ => UpdateEquippedArrows(list, back, forward);
                list.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => UpdateEquippedArrows(list, back, forward));
                list.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => UpdateEquippedArrows(list, back, forward));
                // Only these four aspects have strips; RenderEquippedItems skips entries whose
                // base aspect is any other.
                _equippedLists[slot] = list;
            }

            // PostEffects preset buttons.
            var postEffectButtons = new (PeEffect Effect, string Id, string Tooltip)[]
            {
                (PeEffect.Color, "color", "Color"),
                (PeEffect.Bloom, "bloom", "Bloom"),
                (PeEffect.Distortion, "distortion", "Distortion"),
                (PeEffect.Vignette, "vignette", "Vignette")
            };
            foreach (var (effect, id, effectTooltip) in postEffectButtons)
            {
                var btn = this.Q<Button>("play-effect-" + id);
                btn.clicked += () => PostEffectRequested?.Invoke(effect);
                _tooltip.Attach(btn, effectTooltip);
                // Each effect button gets a dot that Render shows while that effect is active.
                _effectDots[effect] = EquippedDot.AddTo(btn);
            }

            _sideCards = this.Q<ScrollView>("side-panel-cards");
            _sidePanel = this.Q<VisualElement>("play-side-panel");
            _sidePanelContent = new[]
            {
                this.Q<VisualElement>("play-section-title-row"),
                this.Q<VisualElement>("side-panel-top"),
                this.Q<VisualElement>("side-cards-up"),
                _sideCards,
                this.Q<VisualElement>("side-cards-down")
            };

            // Search marks itself active while it has keyboard focus.
            _searchContainer = this.Q<VisualElement>("side-search");
            _searchInput = this.Q<TextField>("side-search-input");
            // Focus events bubble from the inner text input to the container, which is where the
            // active class is toggled.
            _searchContainer.RegisterCallback<FocusInEvent>(_ => _searchContainer.AddToClassList("play-search--active"));
            _searchContainer.RegisterCallback<FocusOutEvent>(_ => _searchContainer.RemoveFromClassList("play-search--active"));
            // The view does not filter here; the query returns through PlayViewState.SearchQuery
            // on the next Render.
            _searchInput.RegisterValueChangedCallback(evt => SearchChanged?.Invoke(evt.newValue));

            _sceneName = this.Q<Label>("play-section-title");
            _sceneType = this.Q<Label>("play-section-type");

            _cardsUp = this.Q<Button>("side-cards-up");
            _cardsDown = this.Q<Button>("side-cards-down");
            _cardsUp.clicked += () => ScrollSideCards(-1);
            _cardsDown.clicked += () => ScrollSideCards(1);
            // Content geometry drives both the centring and the arrows; viewport geometry only
            // affects the arrows.
            _sideCards.contentContainer.RegisterCallback<GeometryChangedEvent>(OnSideCardsGeometryChanged);
            _sideCards.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => UpdateSideCardsArrows());

        }

        /// <summary>Whether a file dragged over the window - at this panel-space fraction of the
        /// tree - lands on the Load button, so the hover cue can mark just that button.</summary>
        public bool IsLoadButtonAt(float fractionX, float fractionY) =>
            FileDropTarget.Hits(_loadBtn, fractionX, fractionY, 8f);

        /// <summary>
        /// Rebuilds the whole screen from the state. _shownHotbar is stored before RenderHotbarRows
        /// because that method reads it to map rows to hotbars. Side cards and equipped items are
        /// recreated on each call, while hotbar icons are reused when their URL is unchanged.
        /// </summary>
        public void Render(PlayViewState state)
        {
            RebuildSideCards(state.Outfits, state.SelectedOutfitId, state.SearchQuery, state.SelectedCategory);

            foreach (var (button, category) in _featureButtons)
            {
                // The button whose category is null is active when the state has no category
                // selected.
                button.EnableInClassList("feature-btn--active", state.SelectedCategory == category);
            }

            _equippedItemCount = state.EquippedItemCount;
            EquippedDot.SetShown(_paperDollDot, _equippedItemCount > 0);

            _shownHotbar = state.ShownHotbar;
            RenderHotbarRows(state.Hotbars);

            RenderEquippedItems(state.EquippedItems);

            foreach (var (effect, dot) in _effectDots)
            {
                EquippedDot.SetShown(dot, state.ActivePostEffects.Contains(effect));
            }

            // With no scene name the heading reads the library and the type label is blanked;
            // otherwise the type suffix appears only when a selected outfit exists.
            if (string.IsNullOrEmpty(state.SelectedSceneName))
            {
                _sceneName.text = "Main Library";
                _sceneType.text = string.Empty;
            }
            else
            {
                _sceneName.text = Capitalize(state.SelectedSceneName);
                _sceneType.text = state.SelectedOutfit != null ? "  - " + OutfitContent.ContentLabel(state.SelectedOutfit) : string.Empty;
            }
        }

        /// <summary>Shows a replacement for the side panel's normal content -
        /// only one overlay at a time, and the panel's own UI returns once it
        /// leaves.</summary>
        public void ShowSidebarOverlay(VisualElement overlay)
        {
            // Removing the old overlay may run its detach handler while the field still points at
            // it; the lines after re-hide the content and record the new overlay, so the end state
            // is the same either way.
            _sidebarOverlay?.RemoveFromHierarchy();
            _sidebarOverlay = overlay;
            SetSidePanelContentVisible(false);
            _sidePanel.Add(overlay);
            // The identity check stops a replaced overlay that detaches later from bringing the
            // content back under the current overlay.
            overlay.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                if (_sidebarOverlay != overlay) return;
                _sidebarOverlay = null;
                SetSidePanelContentVisible(true);
            });
        }

        private void SetSidePanelContentVisible(bool visible)
        {
            foreach (var element in _sidePanelContent)
            {
                element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        /// <summary>The hotkey menu's label for a category, or the aspect's own name when
        /// the menu has no row for it.</summary>
        public static string HotkeyCategoryLabel(SlotAspect aspect)
        {
            // Linear scan of the nine menu entries; an aspect the menu does not list falls back to
            // its enum name.
            foreach (var (label, _, _, candidate) in HotkeyMenuCategories)
            {
                if (candidate == aspect) return label;
            }

            return aspect.ToString();
        }

        /// <summary>
        /// Example with nine slots per row: hotbar 1 reads "Hotbar 2 (Shift-1 to Shift-9)"; hotbars
        /// from 4 up have no modifier and show only "Hotbar n".
        /// </summary>
        private string HotbarTooltip(int hotbar)
        {
            string label = $"Hotbar {hotbar + 1}";
            return hotbar >= HotbarModifiers.Length
                ? label
                : $"{label} ({KeystrokeLabel(hotbar, 0)} to {KeystrokeLabel(hotbar, KeysPerHotbar - 1)})";
        }

        /// <summary>The modifier+digit that reaches a hotbar button - "1" on hotbar 0, "Shift-1"
        /// and so on; empty past the fixed bank.</summary>
        private static string KeystrokeLabel(int hotbar, int index)
        {
            if (hotbar >= HotbarModifiers.Length) return string.Empty;
            string digit = (index + 1).ToString();
            // Example: hotbar 3, index 0 gives "Opt-1" on macOS and "Alt-1" elsewhere.
            return HotbarModifiers[hotbar] switch
            {
                EventModifiers.Shift => "Shift-" + digit,
                EventModifiers.Control => "Ctrl-" + digit,
                EventModifiers.Alt => (IsMac ? "Opt-" : "Alt-") + digit,
                _ => digit
            };
        }

        /// <summary>
        /// An empty slot invites a drag; a filled one shows its capitalised name, with its scope in
        /// brackets when it has one.
        /// </summary>
        private static string HotkeyTooltip(PlayHotkey hotkey) =>
            hotkey == null
                ? "Drag a save from the library here"
                : hotkey.ScopeLabel == null ? Capitalize(hotkey.Name) : $"{Capitalize(hotkey.Name)} ({hotkey.ScopeLabel})";

        /// <summary>
        /// Slot count of the first row, used for every row: the flat drop index and the keystroke
        /// range both assume all rows hold the same number of slots.
        /// </summary>
        private int KeysPerHotbar => _hotbarRows[0].Hotkeys.Count;

        private void RenderHotbarRows(IReadOnlyList<IReadOnlyList<PlayHotkey>> hotbars)
        {
            for (int row = 0; row < _hotbarRows.Length; row++)
            {
                var host = _hotbarRows[row];
                // Rows rotate through the hotbars: with four rows and _shownHotbar 2, rows 0 to 3
                // show hotbars 2, 3, 0 and 1. The modulus is the row count, so a hotbar index at
                // or beyond it is never placed in a row.
                host.Hotbar = (_shownHotbar + row) % _hotbarRows.Length;
                host.Number.text = (host.Hotbar + 1).ToString();
                // A null state list or one shorter than the hotbar index leaves the row's slots
                // empty instead of throwing.
                RenderHotkeys(host, hotbars != null && host.Hotbar < hotbars.Count ? hotbars[host.Hotbar] : null);
            }
        }

        private void RenderHotkeys(HotbarRow row, IReadOnlyList<PlayHotkey> hotkeys)
        {
            for (int hotkey = 0; hotkey < row.Hotkeys.Count; hotkey++)
            {
                // Slots past the end of the given list are treated as empty.
                var content = hotkeys != null && hotkey < hotkeys.Count ? hotkeys[hotkey] : null;
                // Read before Contents is overwritten, so the reuse check below compares against
                // what the slot showed until now.
                string previousUrl = row.Contents[hotkey]?.IconUrl;
                row.Contents[hotkey] = content;
                row.KeyLabels[hotkey].text = KeystrokeLabel(row.Hotbar, hotkey);

                // Drags re-render the side cards too; skip the image refetch when the
                // surviving icon already shows this thumbnail.
                if (row.Icons[hotkey] != null && content?.IconUrl == previousUrl)
                {
                    continue;
                }

                // A changed or first-time slot drops its old icon and gets a fresh one at child
                // index 0, ahead of the slot's other children such as its key label.
                row.Icons[hotkey]?.RemoveFromHierarchy();
                var icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList("play-hotkey-icon");
                row.Hotkeys[hotkey].Insert(0, icon);
                row.Icons[hotkey] = icon;
                // An empty slot still keeps a blank icon element, so the next Render has an icon
                // to compare against.
                if (!string.IsNullOrEmpty(content?.IconUrl))
                {
                    ApplyThumbnail(icon, content.IconUrl);
                }
            }
        }

        /// <summary>Shows as many hotbar rows as fit above the box row in the control panel,
        /// one per row height; the first row always stays and the rest are hidden.
        /// </summary>
        private void FitHotbarRows(VisualElement controlPanel, VisualElement boxRow)
        {
            // Before the first layout the height is NaN or zero; returning keeps the rows as they
            // are until a later geometry event.
            float rowHeight = _hotbarRows[0].Host.layout.height;
            if (float.IsNaN(rowHeight) || rowHeight <= 0f)
            {
                return;
            }

            // EPS absorbs float gaps: a budget that fits exactly two rows must not read as
            // 1.99-something and drop the second to floor().
            int count = Mathf.Clamp(
                Mathf.FloorToInt((controlPanel.contentRect.height - boxRow.layout.height + 0.5f) / rowHeight),
                1,
                _hotbarRows.Length);
            // Worked example: panel content 100 tall, box row 40, row height 30 gives (60 + 0.5) /
            // 30 = 2.01, floored to 2 and clamped into 1 to the row count. An unchanged count
            // skips the class updates below.
            if (count == _shownRowCount)
            {
                return;
            }

            _shownRowCount = count;
            // Starting at 1 leaves the first row visible; rows at or past count get the hidden
            // class and the others lose it.
            for (int row = 1; row < _hotbarRows.Length; row++)
            {
                _hotbarRows[row].Host.EnableInClassList(HotbarRowHiddenClass, row >= count);
            }
        }

        /// <summary>The shown row currently holding a hotbar - null while fitting has it off
        /// screen, in which case a keystroke for it simply has no button to flash.</summary>
        private HotbarRow ShownRowFor(int hotbar)
        {
            for (int row = 0; row < _shownRowCount; row++)
            {
                if (_hotbarRows[row].Hotbar == hotbar)
                {
                    return _hotbarRows[row];
                }
            }

            return null;
        }

        private void OnHotkeyDropped(int key, EquippableGroupDto outfit)
        {
            // Example with nine slots per row: flat index 11 is row 1, slot 2. The event reports
            // the row's current hotbar, not the row number.
            int row = key / KeysPerHotbar;
            if (row >= _shownRowCount)
            {
                return; // that hotbar is off screen - nothing to land on
            }

            HotkeyAssigned?.Invoke(_hotbarRows[row].Hotbar, key % KeysPerHotbar, outfit);
        }

        private void OnPanelKeyDown(KeyDownEvent evt)
        {
            int index = HotkeyIndexFor(evt.keyCode);
            // Checks run in order: a digit within the slot range and not a repeat, then a modifier
            // combination with a hotbar and no text focus, then no open overlay.
            if (index < 0 || index >= KeysPerHotbar || evt.keyCode == _heldHotkeyKey)
            {
                return; // not a keystroke slot, or the key's auto-repeat - held fires once
            }

            int hotbar = HotbarFor(evt.modifiers);
            if (hotbar < 0 || IsTextInput(evt.target as VisualElement))
            {
                return; // that hotbar has no slots, or the key is typing into a field
            }

            // Any element carrying the popup-scrim class inside this view counts as an open
            // overlay.
            if (_hotkeyMenu.IsOpen || this.Q<VisualElement>(className: "popup-scrim") != null)
            {
                return; // overlays (the hotkey menu among them) own the keyboard
            }

            // Recorded only once the press is accepted, so a rejected press does not block the
            // next one.
            _heldHotkeyKey = evt.keyCode;
            var row = ShownRowFor(hotbar);
            if (row != null)
            {
                FlashHotkey(row.Hotkeys[index]); // the pressed slot briefly brightens
            }

            // Fired even when the hotbar has no shown row; only the flash is skipped then.
            HotkeyPressed?.Invoke(hotbar, index);
        }

        private static int HotbarFor(EventModifiers modifiers)
        {
            // Only Shift, Control, Alt and Command survive the mask, so Caps Lock or the Numeric
            // flag a keypad digit carries do not change the result: Shift with Caps Lock still
            // maps to hotbar 1. Command, or any two modifiers together, matches no entry and
            // IndexOf returns -1.
            int combination = (int)modifiers & (int)(EventModifiers.Shift | EventModifiers.Control | EventModifiers.Alt | EventModifiers.Command);
            return Array.IndexOf(HotbarModifiers, (EventModifiers)combination);
        }

        private void OnPanelKeyUp(KeyUpEvent evt)
        {
            // Only the key-up of the held key releases it; other key-ups leave it set.
            if (evt.keyCode == _heldHotkeyKey) _heldHotkeyKey = KeyCode.None;
        }

        /// <summary>
        /// The hotbar is read when the menu opens, so a choice still targets that hotbar even if
        /// the rows rotate while the menu is up.
        /// </summary>
        private void OpenHotkeyMenu(HotbarRow row, int index, Vector2 position)
        {
            int hotbar = row.Hotbar;

            var items = new List<PopupMenuItem>
            {
                new PopupMenuItem
                {
                    // Clear is disabled when the slot holds nothing.
                    Label = "Clear",
                    IconClass = "play-hotkey-menu-icon--clear",
                    Enabled = row.Contents[index] != null,
                    Chosen = () => HotkeyClearRequested?.Invoke(hotbar, index)
                },
                PopupMenuItem.Separator
            };
            // Each category entry captures its own aspect through the deconstructed loop locals.
            foreach (var (label, icon, indent, aspect) in HotkeyMenuCategories)
            {
                items.Add(new PopupMenuItem
                {
                    Label = label,
                    IconClass = "play-hotkey-menu-icon--" + icon,
                    Indent = indent,
                    Chosen = () => HotkeyCategoryChosen?.Invoke(hotbar, index, aspect)
                });
            }

            _hotkeyMenu.Show(position, items);
        }

        /// <summary>Digits 1..9, top row or keypad, map to slots 0..8;
        /// anything else fills no slot.</summary>
        private static int HotkeyIndexFor(KeyCode keyCode)
        {
            // Unity's digit key codes are consecutive, so subtraction gives the slot: Alpha3 minus
            // Alpha1 is 2. The zero key maps to no slot.
            if (keyCode >= KeyCode.Alpha1 && keyCode <= KeyCode.Alpha9) return (int)keyCode - (int)KeyCode.Alpha1;
            if (keyCode >= KeyCode.Keypad1 && keyCode <= KeyCode.Keypad9) return (int)keyCode - (int)KeyCode.Keypad1;
            return -1;
        }

        // Keys typed into a text field (or anything inside one) are left to that field.
        private static bool IsTextInput(VisualElement element) =>
            element is TextField || element?.GetFirstAncestorOfType<TextField>() != null;

        // A quick-key press marks the slot as pressed for a beat, then lets it
        // settle back to its resting state.
        private static void FlashHotkey(VisualElement hotkey)
        {
            // Removal runs on the element's own scheduler after 150 ms; a repeat press inside that
            // window adds nothing, and the first timer still removes the class.
            hotkey.AddToClassList("play-hotkey--pressed");
            hotkey.schedule.Execute(() => hotkey.RemoveFromClassList("play-hotkey--pressed")).StartingIn(HotkeyFlashMs);
        }

        private void RenderEquippedItems(IReadOnlyList<EverythingEquippedEntry> entries)
        {
            // Every strip is emptied first, so a strip whose aspect has no entries ends up blank.
            foreach (var list in _equippedLists.Values)
            {
                list.Clear();
            }

            // A null list renders as no items.
            foreach (var entry in entries ?? Array.Empty<EverythingEquippedEntry>())
            {
                // Entries are filed under their slot's base aspect; a null base aspect, or one
                // without a strip, is skipped.
                if (SlotRegistry.BaseAspectOf(entry.Slot) is { } baseAspect && _equippedLists.TryGetValue(baseAspect, out var list))
                {
                    list.Add(BuildEquippedItem(entry));
                }
            }
        }

        private static void ScrollEquippedList(ScrollView list, int direction)
        {
            var scroller = list.horizontalScroller;
            // The upper bound is never below lowValue, so a strip with no overflow cannot get an
            // inverted clamp range; each click moves one item width.
            scroller.value = Mathf.Clamp(scroller.value + direction * EquippedItemWidthOuter, scroller.lowValue, Mathf.Max(scroller.lowValue, scroller.highValue));
        }

        private static void UpdateEquippedArrows(ScrollView list, VisualElement back, VisualElement forward)
        {
            var scroller = list.horizontalScroller;
            // One unit of tolerance at each end hides an arrow at the edge despite float drift;
            // when the content fits, value, low and high all coincide and both arrows hide.
            back.EnableInClassList(EquippedArrowHiddenClass, scroller.value <= scroller.lowValue + 1f);
            forward.EnableInClassList(EquippedArrowHiddenClass, scroller.value >= scroller.highValue - 1f);
        }

        /// <summary>
        /// Shows the icon as the item's background when it has one, otherwise its name as text.
        /// </summary>
        private VisualElement BuildEquippedItem(EverythingEquippedEntry entry)
        {
            var item = entry.Item;
            var root = new VisualElement();
            root.AddToClassList("play-equipped-item");

            if (!string.IsNullOrEmpty(item.icon_url))
            {
                ApplyThumbnail(root, item.icon_url);
            }
            else
            {
                var label = new Label(item.name) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("play-equipped-label");
                root.Add(label);
            }

            var frame = new VisualElement { pickingMode = PickingMode.Ignore };
            frame.AddToClassList("gradient-frame");
            frame.AddToClassList("play-equipped-item-frame");
            root.Add(frame);
            _tooltip.Attach(root, item.name);

            // A row of two buttons: a delete that unequips the item, and an edit button.
            var actions = new VisualElement();
            actions.AddToClassList("play-equipped-actions");

            // Both action buttons stop their click from bubbling, so the root's edit handler below
            // does not fire as well.
            var deleteButton = new Button();
            deleteButton.AddToClassList("play-equipped-action");
            deleteButton.AddToClassList("play-equipped-action--delete");
            deleteButton.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                EquippedItemRemoveRequested?.Invoke(entry);
            });

            var editButton = new Button();
            editButton.AddToClassList("play-equipped-action");
            editButton.AddToClassList("play-equipped-action--edit");
            editButton.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                EquippedItemEditRequested?.Invoke(entry);
            });

            actions.Add(deleteButton);
            actions.Add(editButton);
            root.Add(actions);

            // A click anywhere else on the item requests an edit, the same as the edit button.
            root.RegisterCallback<ClickEvent>(_ => EquippedItemEditRequested?.Invoke(entry));
            return root;
        }

        /// <summary>
        /// Swaps the title for a text field in place; the field closes on Enter (commit), Escape
        /// (discard) or losing focus (commit).
        /// </summary>
        private void BeginCardRename(VisualElement caption, Label title, EquippableGroupDto outfit)
        {
            var edit = new TextField { value = outfit.name };
            edit.AddToClassList("side-card-rename");

            title.style.display = DisplayStyle.None;
            caption.Insert(caption.IndexOf(title), edit);
            edit.Focus();
            edit.SelectAll();

            // Guards a single close: removing the field takes its focus away, which can raise
            // FocusOut and would otherwise call Close a second time.
            bool closed = false;
            void Close(bool commit)
            {
                if (closed) return;
                closed = true;
                string typed = edit.value?.Trim();
                edit.RemoveFromHierarchy();
                title.style.display = DisplayStyle.Flex;
                // Names that are blank or unchanged after trimming raise nothing; example: "  Coat
                // " typed on a save named "Coat" is dropped.
                if (commit && !string.IsNullOrEmpty(typed) && typed != outfit.name)
                {
                    RenameRequested?.Invoke(outfit, typed);
                }
            }

            // Keeps clicks inside the field from reaching the card, which would otherwise schedule
            // a selection or start another rename.
            edit.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
            edit.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter) { Close(true); evt.StopPropagation(); }
                else if (evt.keyCode == KeyCode.Escape) { Close(false); evt.StopPropagation(); }
            });
            edit.RegisterCallback<FocusOutEvent>(_ => Close(true));
        }

        private void ScrollSideCards(int direction)
        {
            var scroller = _sideCards.verticalScroller;
            // Moves one card row (170) per click, clamped to the scroller range.
            scroller.value = Mathf.Clamp(scroller.value + direction * SideCardHeightOuter, scroller.lowValue, scroller.highValue);
        }

        private void UpdateSideCardsArrows()
        {
            // A highValue above zero means the content is taller than the viewport; both arrows
            // enable or disable together.
            bool hasOverflow = _sideCards.verticalScroller.highValue > 0f;
            _cardsUp.SetEnabled(hasOverflow);
            _cardsDown.SetEnabled(hasOverflow);
        }

        private void OnSideCardsGeometryChanged(GeometryChangedEvent evt)
        {
            var justify = evt.newRect.width >= TwoCardMinWidth ? Justify.FlexStart : Justify.Center;
            // Writes only when the value differs, so repeated geometry passes leave the inline
            // style untouched.
            if (_sideCards.contentContainer.style.justifyContent.value != justify)
            {
                _sideCards.contentContainer.style.justifyContent = justify;
            }
            UpdateSideCardsArrows();
        }

        private static IReadOnlyList<EquippableGroupDto> OrderByMatch(IReadOnlyList<EquippableGroupDto> outfits, string query)
        {
            // An empty query keeps the given order and returns the same list instance.
            if (query.Length == 0) return outfits;
            var matches = new List<EquippableGroupDto>(outfits.Count);
            var rest = new List<EquippableGroupDto>(outfits.Count);
            foreach (var outfit in outfits)
            {
                (outfit.name != null && outfit.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ? matches : rest).Add(outfit);
            }
            // Stable partition: matches first, then the rest, each in original order. Example with
            // query "red": [Blue, Red Coat, Bored] becomes [Red Coat, Bored, Blue].
            matches.AddRange(rest);
            return matches;
        }

        private void RebuildSideCards(IReadOnlyList<EquippableGroupDto> outfits, string selectedId, string searchQuery, SlotAspect? category)
        {
            // The clear box is always the first child, even when outfits is null.
            _sideCards.Clear();
            _sideCards.Add(BuildClearAllBox(category));
            if (outfits == null) return;
            // A null query counts as empty, and surrounding spaces are trimmed before matching.
            string query = searchQuery?.Trim() ?? string.Empty;
            foreach (var outfit in OrderByMatch(outfits, query))
            {
                var capturedOutfit = outfit;
                var card = new VisualElement { name = "side-card-" + outfit.id };
                card.AddToClassList("side-card");
                if (!string.IsNullOrEmpty(selectedId) && outfit.id == selectedId)
                {
                    card.AddToClassList("side-card--selected");
                }
                // Same test as OrderByMatch; non-matching cards stay in the list but carry the
                // dimmed class.
                bool isMatch = query.Length == 0
                    || (outfit.name != null && outfit.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
                card.EnableInClassList("side-card--dimmed", !isMatch);

                // Always present so the newly arrived image has a large element to fill.
                var fill = new VisualElement();
                fill.AddToClassList("side-card-fill");
                if (!string.IsNullOrEmpty(outfit.url))
                {
                    ApplyThumbnail(fill, outfit.url);
                }

                var caption = new VisualElement { pickingMode = PickingMode.Position }; // rename goes via double-click on the card
                caption.AddToClassList("side-card-caption");
                _tooltip.Attach(caption, "Double-click to rename");

                var title = new Label(Capitalize(outfit.name)) { pickingMode = PickingMode.Ignore };
                title.AddToClassList("side-card-title");
                var subtitle = new Label(OutfitContent.ContentLabel(outfit)) { pickingMode = PickingMode.Ignore };
                subtitle.AddToClassList("side-card-subtitle");

                caption.Add(title);
                caption.Add(subtitle);
                fill.Add(caption);
                card.Add(fill);

                // Frame overlay - gradient border; selection shows via the card's side-card--selected class.
                var frame = new VisualElement { pickingMode = PickingMode.Ignore };
                frame.AddToClassList("gradient-frame");
                frame.AddToClassList("gradient-frame--sliced");
                frame.AddToClassList("side-card-frame");
                card.Add(frame);

                // Delete control - outside the rename gesture.
                var deleteButton = new Button { text = "x", tooltip = "Delete" };
                deleteButton.AddToClassList("side-card-delete");
                deleteButton.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    OutfitDeleteRequested?.Invoke(capturedOutfit);
                });
                card.Add(deleteButton);

                // Export button - requests an export of the save. Outside
                // the rename gesture like the delete one.
                var exportButton = new Button();
                exportButton.AddToClassList("side-card-export");
                _tooltip.Attach(exportButton, "Export save");
                exportButton.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    OutfitExportRequested?.Invoke(capturedOutfit);
                });
                card.Add(exportButton);

                card.RegisterCallback<ClickEvent>(evt =>
                {
                    if (_cardDrag.ConsumeClick()) return; // the press-release that followed a hotkey drop
                    _pendingCardSelect?.Pause(); // reschedulable - no per-card instances accumulate
                    _pendingCardSelect = null;
                    // Trace: a click at 0 ms schedules selection for 220 ms; a second click at 150
                    // ms arrives with clickCount 2, finds that selection paused above, and opens
                    // the rename instead.
                    if (evt.clickCount >= 2)
                    {
                        evt.StopPropagation();
                        BeginCardRename(caption, title, capturedOutfit);
                        return;
                    }
                    _pendingCardSelect = card.schedule
                        .Execute(() => OutfitSelected?.Invoke(capturedOutfit))
                        .StartingIn(SingleClickDelayMs);
                });

                // Drag handlers go on the card, and the fill element supplies the ghost's picture.
                _cardDrag.Attach(card, fill, capturedOutfit);

                _sideCards.Add(card);
            }
        }

        /// <summary>
        /// Its tooltip and caption name the current scope; example: the PostEffects category reads
        /// "Clear Post FX", and no category reads "Clear all items".
        /// </summary>
        private VisualElement BuildClearAllBox(SlotAspect? category)
        {
            // Feature-led clears name their feature; the all-items mode covers everything.
            string scope = category == null ? "all items" : FeatureTooltip(category);
            var box = new VisualElement
            {
                name = "side-clear-all",
                tooltip = $"Clear {scope} from the current scene (saved presets are kept)"
            };
            box.AddToClassList("side-card");
            box.AddToClassList("side-card--clear");

            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("side-clear-icon");
            box.Add(icon);

            var caption = new Label("Clear " + scope) { pickingMode = PickingMode.Ignore };
            caption.AddToClassList("side-clear-label");
            box.Add(caption);

            box.RegisterCallback<ClickEvent>(_ => ClearAllRequested?.Invoke());
            return box;
        }

        /// <summary>
        /// Null stands for the everything button, labelled "Quick Loads"; unlisted aspects fall
        /// back to their enum name.
        /// </summary>
        private static string FeatureTooltip(SlotAspect? category) => category switch
        {
            null => "Quick Loads",
            SlotAspect.Scene => "Scene",
            SlotAspect.Character => "Character",
            SlotAspect.Person => "Person",
            SlotAspect.Equipment => "Equipment",
            SlotAspect.StageSet => "Stage Set",
            SlotAspect.Location => "Location",
            SlotAspect.Effects => "Effects",
            SlotAspect.PostEffects => "Post FX",
            _ => category.ToString()
        };

        /// <summary>
        /// Only the first character is upper-cased; null and empty strings pass through unchanged.
        /// </summary>
        private static string Capitalize(string value)
        {
            return string.IsNullOrEmpty(value)
                ? value
                : char.ToUpper(value[0]) + value.Substring(1);
        }

        /// <summary>
        /// async void, so callers don't wait and the image lands on the target whenever the fetch
        /// finishes. Each successful decode is cached by URL, so later requests for the same URL
        /// set the texture synchronously.
        /// </summary>
        private async void ApplyThumbnail(VisualElement target, string url)
        {
            if (_thumbnailCache.TryGetValue(url, out var cached))
            {
                target.style.backgroundImage = new StyleBackground(cached);
                return;
            }

            if (_imageLoader == null) return;
            var fetched = await _imageLoader.FetchAsync(url);
            // The view may have been disposed during the await; the result is then dropped, so no
            // texture is created after the cache was destroyed.
            if (_disposed || !fetched.IsSuccess || fetched.Value == null) return;
            // Another fetch of the same URL may have finished during the await; reusing its
            // texture keeps one texture per URL.
            if (_thumbnailCache.TryGetValue(url, out var raced))
            {
                target.style.backgroundImage = new StyleBackground(raced);
                return;
            }

            // LoadImage resizes this 2x2 texture to the decoded image; the true argument marks it
            // non-readable, so its CPU-side copy is released after upload.
            var texture = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(texture, fetched.Value, true))
            {
                // A failed decode destroys the placeholder instead of leaking it.
                UnityEngine.Object.Destroy(texture);
                return;
            }
            _thumbnailCache[url] = texture;
            target.style.backgroundImage = new StyleBackground(texture);
        }

        /// <summary>
        /// Bindings handed over here are disposed together with the view.
        /// </summary>
        public void AddBinding(IDisposable binding) { _bindings.Add(binding); }

        public void Dispose()
        {
            // Set first, so thumbnail fetches that finish later stop at their disposed check.
            _disposed = true;
            foreach (var binding in _bindings) binding.Dispose();
            _bindings.Clear();
            foreach (var texture in _thumbnailCache.Values)
            {
                if (texture != null) UnityEngine.Object.Destroy(texture);
            }
            _thumbnailCache.Clear();
            _navigationBar.Dispose();
        }

        // One shown hotbar strip: the row's own click handlers resolve the current hotbar at
        // click time, so re-pointing a row after a rotation routes every click correctly.
        private sealed class HotbarRow
        {
            public VisualElement Host { get; }
            public Label Number { get; }
            public List<Button> Hotkeys { get; }
            /// <summary>
            /// Current icon element per slot, null until the slot is first rendered.
            /// </summary>
            public VisualElement[] Icons { get; }
            public Label[] KeyLabels { get; }
            /// <summary>
            /// Last rendered slot contents, read by the slot tooltips and by the menu's Clear
            /// entry.
            /// </summary>
            public PlayHotkey[] Contents { get; }
            /// <summary>
            /// Hotbar this row currently shows; reassigned on each RenderHotbarRows.
            /// </summary>
            public int Hotbar { get; set; }

            public HotbarRow(VisualElement host)
            {
                Host = host;
                Number = host.Q<Label>("play-hotbar-number");
                // Slots are found by class inside the host in tree order, and that order is the
                // slot index.
                Hotkeys = host.Query<Button>(className: "play-hotkey").ToList();
                Icons = new VisualElement[Hotkeys.Count];
                KeyLabels = Hotkeys.Select(hotkey => hotkey.Q<Label>(className: "play-hotkey-key")).ToArray();
                Contents = new PlayHotkey[Hotkeys.Count];
            }
        }

        /// <summary>
        /// Drags a card onto a quick-select button: a press anywhere on the card outside its
        /// buttons and text fields carries it. A drop over a hotbar slot assigns the card
        /// there; any finished drag swallows the click that follows it.
        /// </summary>
        private sealed class CardHotkeyDrag
        {
            /// <summary>
            /// Compared squared against the press offset: a move of (4, 4) gives 32 &lt; 36 and
            /// stays a press, while (5, 4) gives 41 and starts the drag.
            /// </summary>
            private const float DragThreshold = 6f;

            private readonly VisualElement _ghostLayer;
            private readonly IReadOnlyList<VisualElement> _hotkeys;
            private readonly Action<int, EquippableGroupDto> _dropped;
            /// <summary>
            /// Card whose press is in progress; one drag object serves every card, and each handler
            /// checks this field to act only for its own card.
            /// </summary>
            private VisualElement _pressed;
            private Vector2 _pressPosition;
            private bool _dragging;
            /// <summary>
            /// Set by a finished drag and cleared by the next card click or by any new press on the
            /// view.
            /// </summary>
            private bool _suppressClick;
            /// <summary>
            /// Index into the flat slot list of the slot under the pointer, or -1 for none.
            /// </summary>
            private int _target = -1;
            private VisualElement _ghost;

            public CardHotkeyDrag(VisualElement ghostLayer, IReadOnlyList<VisualElement> hotkeys, Action<int, EquippableGroupDto> dropped)
            {
                _ghostLayer = ghostLayer;
                _hotkeys = hotkeys;
                _dropped = dropped;
            }

            public void ResetClick() => _suppressClick = false;

            public bool ConsumeClick()
            {
                bool suppressed = _suppressClick;
                _suppressClick = false;
                return suppressed;
            }

            public void Attach(VisualElement card, VisualElement picture, EquippableGroupDto outfit)
            {
                card.RegisterCallback<PointerDownEvent>(evt =>
                {
                    // Non-left presses, and presses on the card's buttons or its rename field,
                    // start nothing.
                    if (evt.button != 0 || IsWithinControl(evt.target as VisualElement)) return;
                    _pressed = card;
                    _pressPosition = evt.position;
                    _dragging = false;
                });
                card.RegisterCallback<PointerMoveEvent>(evt =>
                {
                    if (_pressed != card) return;
                    var pointer = (Vector2)evt.position;
                    if (!_dragging)
                    {
                        // a lost-capture debris frame arrives with no button held - it must
                        // not start (or keep) a drag
                        if ((evt.pressedButtons & 1) == 0)
                        {
                            _pressed = null;
                            return;
                        }
                        if ((pointer - _pressPosition).sqrMagnitude < DragThreshold * DragThreshold) return;
                        _dragging = true;
                        // capture keeps the drag alive through pointer-ups on any other element
                        card.CapturePointer(evt.pointerId);
                        ShowGhost(picture);
                    }
                    // Runs on every move once dragging, including the move that started it.
                    MoveGhost(pointer);
                    SetTarget(HotkeyAt(pointer));
                });
                card.RegisterCallback<PointerUpEvent>(evt =>
                {
                    if (_pressed != card) return;
                    // Drag state is copied before End resets it.
                    bool dragged = _dragging;
                    int target = _target;
                    End();
                    if (!dragged) return;
                    // Released after End, so a capture-out event this may raise finds no pressed
                    // card and does nothing.
                    card.ReleasePointer(evt.pointerId);
                    _suppressClick = true; // the click this release triggers must not open the scene
                    if (target >= 0)
                    {
                        // The outer view turns this flat index into a hotbar and slot.
                        _dropped(target, outfit);
                    }
                });

                // Capture can die on its own - a re-render detaches the pressed footprint - so
                // the drag shuts down through the same paths that could not end it themselves.
                card.RegisterCallback<PointerCaptureOutEvent>(_ => { if (_pressed == card) End(); });
                card.RegisterCallback<DetachFromPanelEvent>(_ => { if (_pressed == card) End(); });
            }

            /// <summary>
            /// Checks the pressed element and its ancestors for a button or a text field.
            /// </summary>
            private static bool IsWithinControl(VisualElement element) =>
                element is Button || element is TextField || element?.GetFirstAncestorOfType<Button>() != null || element?.GetFirstAncestorOfType<TextField>() != null;

            private int HotkeyAt(Vector2 position)
            {
                for (int i = 0; i < _hotkeys.Count; i++)
                {
                    // The pointer position and worldBound are both in panel space; the first slot
                    // containing the point wins.
                    if (_hotkeys[i].worldBound.Contains(position)) return i;
                }
                return -1;
            }

            private void SetTarget(int index)
            {
                // Moves the highlight class from the old target to the new one; an unchanged
                // target does nothing.
                if (index == _target) return;
                if (_target >= 0) _hotkeys[_target].RemoveFromClassList("play-hotkey--drop-target");
                _target = index;
                if (_target >= 0) _hotkeys[_target].AddToClassList("play-hotkey--drop-target");
            }

            private void ShowGhost(VisualElement picture)
            {
                // The ghost carries the card's picture inside a gradient frame.
                _ghost = new VisualElement { pickingMode = PickingMode.Ignore };
                _ghost.AddToClassList("play-hotkey-ghost");
                // Copies the picture's inline background, so a card whose thumbnail has not loaded
                // yet gives a ghost without a picture.
                _ghost.style.backgroundImage = picture.style.backgroundImage;
                var frame = new VisualElement { pickingMode = PickingMode.Ignore };
                frame.AddToClassList("gradient-frame");
                frame.AddToClassList("play-hotkey-frame");
                _ghost.Add(frame);
                _ghostLayer.Add(_ghost);
            }

            private void MoveGhost(Vector2 pointer)
            {
                // Converts the panel-space pointer into the ghost layer's space before setting the
                // ghost's left and top.
                Vector2 local = _ghostLayer.WorldToLocal(pointer);
                _ghost.style.left = local.x;
                _ghost.style.top = local.y;
            }

            /// <summary>
            /// Clears the highlight, removes the ghost and forgets the press; it leaves
            /// _suppressClick and pointer capture to the caller.
            /// </summary>
            private void End()
            {
                SetTarget(-1);
                _ghost?.RemoveFromHierarchy();
                _ghost = null;
                _pressed = null;
                _dragging = false;
            }
        }
    }
}
