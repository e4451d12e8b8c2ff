/*
 * Builds a modal picker of cards that can be searched, scrolled a row at a time and clicked.
 * Callers pass either a flat list through SetItems or titled sections through SetGroups. Both
 * paths end in RebuildCards, which throws away every card element and rebuilds from the stored
 * groups, the current search text and the set of opened section keys. The search box and section
 * headers also call RebuildCards. Clicking a card raises Picked, and Escape or the close button
 * raises Cancelled. A tab click only raises TabSelected, so the listener must supply the new tab's
 * cards. All thumbnails go through one ThumbnailLoader, which is disposed when the modal leaves
 * its panel.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using VelvoVo.ZenneLor.Contracts.Media;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.UI.Components;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.Campaign
{
    /// <summary>
    /// A single pickable entry. An IsCreate card is drawn with a plus sign instead of a thumbnail
    /// and passes every search filter.
    /// </summary>
    public sealed class LibraryCard
    {
        public string Id
        {
            get;
            init;
        }

        public string Title
        {
            get;
            init;
        }

        public string Subtitle
        {
            get;
            init;
        }

        /// <summary>
        /// Read only for cards whose IsCreate is false; it is handed to the thumbnail loader.
        /// </summary>
        public string IconUrl
        {
            get;
            init;
        }

        public bool IsCreate
        {
            get;
            init;
        }
    }

    /// One collapsible block of cards in the modal, with its own header and an empty-state line.
    public sealed class LibraryGroup
    {
        /// <summary>
        /// Identifies the group in the set of opened sections. When it is null the Title is used,
        /// so groups with no Key and the same title open and close together.
        /// </summary>
        public string Key
        {
            get;
            init;
        }

        public string Title
        {
            get;
            init;
        }

        /// <summary>
        /// Defaults to an empty array, and RebuildCards also treats null as empty.
        /// </summary>
        public IReadOnlyList<LibraryCard> Cards
        {
            get;
            init;
        } = Array.Empty<LibraryCard>();

        /// <summary>
        /// When false, the group is always drawn open and is dropped entirely if no card matches.
        /// When true, the group starts closed, keeps its header even with no cards (unless a search
        /// is running), and opens only once its key is in the opened set.
        /// </summary>
        public bool Collapsible
        {
            get;
            init;
        }

        /// <summary>
        /// Shown inside an open group that has no cards; when null, a fixed line is used instead.
        /// </summary>
        public string EmptyText
        {
            get;
            init;
        }
    }

    public sealed partial class ImportLibraryModal : VisualElement
    {
        /// <summary>
        /// Scroller distance for one press of an arrow button; ScrollCards clamps it to the
        /// scroller's range.
        /// </summary>
        private const float CardRowStep = 170f;

        /// <summary>
        /// Width of the flat card container at or above which cards stay left-aligned; below it,
        /// the row is centred.
        /// </summary>
        private const float TwoCardMinWidth = 380f;

        /// <summary>
        /// The same threshold as TwoCardMinWidth, applied to the card row inside one titled
        /// section.
        /// </summary>
        private const float TwoCardsInSection = 340f;

        private readonly ThumbnailLoader _thumbnails;

        private readonly VisualElement _tabs;

        private readonly ScrollView _cardsScroll;

        private readonly VisualElement _cards;

        private readonly Label _empty;

        /// <summary>
        /// Kept in label order, so a button's position in this list equals its tab index.
        /// </summary>
        private readonly List<Button> _tabButtons = new List<Button>();

        /// <summary>
        /// Keys from GroupKey for the sections the user opened. It is never cleared by SetGroups,
        /// so a section whose key reappears in new data stays open.
        /// </summary>
        private readonly HashSet<string> _expandedGroups = new HashSet<string>();

        private IReadOnlyList<LibraryGroup> _groups = Array.Empty<LibraryGroup>();

        /// <summary>
        /// Raw search text; RebuildCards trims it on every rebuild.
        /// </summary>
        private string _query = string.Empty;

        /// <summary>
        /// Set by each RebuildCards and read by the container's geometry callback, which centres
        /// cards only in flat mode.
        /// </summary>
        private bool _grouped;

        /// <summary>
        /// Reset to 0 by SetTabs and otherwise changed only by clicking a different tab.
        /// </summary>
        public int SelectedTab
        {
            get;
            private set;
        }

        /// <summary>
        /// Raised with the clicked card's data, IsCreate cards included.
        /// </summary>
        public event Action<LibraryCard> Picked;

        public event Action Cancelled;

        /// <summary>
        /// Raised only when a tab other than the current one is clicked.
        /// </summary>
        public event Action<int> TabSelected;

        /// <summary>The same modal with its default empty text in the current language.</summary>
        public ImportLibraryModal(LanguageStore languageStore, string title, string sectionLabel, IImageLoader imageLoader, string emptyText = null)
            : this(title, sectionLabel, imageLoader, emptyText ?? languageStore.Translate("Nothing to import here yet."))
        {
        }

        /// <summary>
        /// Builds the whole element tree once, in this child order: title row, tab row, close
        /// button, search panel, up arrow, scroll view, down arrow, empty label. The tab row and
        /// empty label start hidden, and no cards exist until SetItems or SetGroups runs.
        /// </summary>
        public ImportLibraryModal(string title, string sectionLabel, IImageLoader imageLoader, string emptyText = "Nothing to import here yet.")
        {
            _thumbnails = new ThumbnailLoader(imageLoader);
            AddToClassList("import-overlay");
            // Position picking plus focusable lets the overlay receive pointer events and hold
            // keyboard focus, which the Escape handler needs.
            pickingMode = PickingMode.Position;
            focusable = true;
            RegisterCallback<KeyDownEvent>(delegate (KeyDownEvent evt)
            {
                if (evt.keyCode == KeyCode.Escape)
                {
                    Cancelled?.Invoke();
                    // Stopping propagation keeps the Escape from also reaching elements further up
                    // the panel.
                    evt.StopPropagation();
                }
            });
            RegisterCallback<DetachFromPanelEvent>(delegate
            {
                // The loader is disposed each time the modal leaves its panel.
                _thumbnails.Dispose();
            });
            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            VisualElement titleRow = new VisualElement();
            titleRow.AddToClassList("play-section-title-row");
            base.Add(titleRow);
            Label titleLabel = new Label(title);
            titleLabel.AddToClassList("scene-title");
            titleLabel.AddToClassList("play-section-title");
            titleRow.Add(titleLabel);
            Label subtitleLabel = new Label("  - " + sectionLabel);
            subtitleLabel.AddToClassList("scene-subtitle");
            titleRow.Add(subtitleLabel);
            // The sections this modal switches between, under the heading rather than above it,
            // and hidden until tabs are set.
            _tabs = new VisualElement();
            _tabs.AddToClassList("import-tabs");
            _tabs.style.display = DisplayStyle.None;
            base.Add(_tabs);
            Button closeButton = new Button();
            closeButton.AddToClassList("nav-icon-btn");
            closeButton.AddToClassList("import-close");
            closeButton.clicked += delegate
            {
                Cancelled?.Invoke();
            };
            base.Add(closeButton);
            VisualElement topPanel = new VisualElement();
            topPanel.AddToClassList("side-panel-top");
            VisualElement search = new VisualElement();
            search.AddToClassList("play-search");
            search.AddToClassList("side-search");
            VisualElement searchGlow = new VisualElement
            {
                pickingMode = PickingMode.Ignore
            };
            searchGlow.AddToClassList("play-search-glow");
            search.Add(searchGlow);
            VisualElement searchIcon = new VisualElement
            {
                pickingMode = PickingMode.Ignore
            };
            searchIcon.AddToClassList("play-search-icon");
            search.Add(searchIcon);
            TextField searchInput = new TextField();
            searchInput.AddToClassList("play-search-input");
            search.Add(searchInput);
            searchInput.RegisterValueChangedCallback(delegate (ChangeEvent<string> evt)
            {
                // A null new value is stored as empty so the Trim in RebuildCards always has a
                // string; each keystroke causes a full rebuild.
                _query = evt.newValue ?? string.Empty;
                RebuildCards();
            });
            search.RegisterCallback<FocusInEvent>(delegate
            {
                // Focus events from the input bubble up to this container, which toggles its
                // active styling.
                search.AddToClassList("play-search--active");
            });
            search.RegisterCallback<FocusOutEvent>(delegate
            {
                search.RemoveFromClassList("play-search--active");
            });
            topPanel.Add(search);
            base.Add(topPanel);
            Button upButton = new Button();
            upButton.AddToClassList("side-cards-arrow");
            upButton.AddToClassList("side-cards-arrow--up");
            upButton.clicked += delegate
            {
                ScrollCards(-1);
            };
            base.Add(upButton);
            _cardsScroll = new ScrollView(ScrollViewMode.Vertical);
            _cardsScroll.AddToClassList("side-panel-cards");
            base.Add(_cardsScroll);
            // Cards go into the scroll view's content container, so they move with its scroll
            // offset.
            _cards = _cardsScroll.contentContainer;
            // Flex spreads free space between cards, so a lone card drifts off to the left. Ungrouped
            // panels only: a grouped panel runs one lane per section, and centring those would centre
            // every card even when a row holds two.
            _cards.RegisterCallback<GeometryChangedEvent>(delegate (GeometryChangedEvent evt)
            {
                if (!_grouped)
                {
                    CentreLoneCard(_cards, evt.newRect.width, TwoCardMinWidth);
                }
            });
            Button downButton = new Button();
            downButton.AddToClassList("side-cards-arrow");
            downButton.AddToClassList("side-cards-arrow--down");
            downButton.clicked += delegate
            {
                ScrollCards(1);
            };
            base.Add(downButton);
            _empty = new Label(emptyText);
            _empty.AddToClassList("import-empty");
            _empty.style.display = DisplayStyle.None;
            base.Add(_empty);
        }

        // Takes focus a tick after it opens, so Escape reaches it.
        private void OnAttachToPanel(AttachToPanelEvent evt)
        {
            schedule.Execute(() => Focus());
        }

        /// Builds the section tabs, or hides the row when there are none.
        public void SetTabs(IReadOnlyList<string> labels)
        {
            // Both the tab row and the button list are cleared, so no button from an earlier call
            // keeps an index.
            _tabs.Clear();
            _tabButtons.Clear();
            for (int i = 0; i < labels.Count; i++)
            {
                // Each click handler captures its own copy, since every iteration shares the loop
                // variable i.
                int index = i;
                Button button = new Button
                {
                    text = labels[i]
                };
                button.AddToClassList("import-tab");
                button.clicked += delegate
                {
                    SelectTab(index);
                };
                _tabs.Add(button);
                _tabButtons.Add(button);
            }
            // Resetting to 0 raises no TabSelected. With zero labels, index 0 matches no button
            // and nothing is highlighted.
            SelectedTab = 0;
            HighlightSelectedTab();
            _tabs.style.display = ((labels.Count > 0) ? DisplayStyle.Flex : DisplayStyle.None);
        }

        /// Replaces the cards with a single ungrouped set.
        public void SetItems(IReadOnlyList<LibraryCard> items)
        {
            // Wraps the items in one untitled, non-collapsible group, so RebuildCards stays in
            // flat mode. An empty list drops that group and shows the empty label.
            SetGroups(new LibraryGroup[1]
            {
                new LibraryGroup
                {
                    Cards = (items ?? Array.Empty<LibraryCard>())
                }
            });
        }

        /// Replaces the cards with collapsible sections.
        public void SetGroups(IReadOnlyList<LibraryGroup> groups)
        {
            // A null list is stored as empty, so the rebuild shows only the empty label.
            _groups = (groups ?? Array.Empty<LibraryGroup>());
            RebuildCards();
        }

        private void SelectTab(int index)
        {
            // Clicking the tab that is already selected does nothing. A new tab also scrolls the
            // cards back to the top.
            if (index != SelectedTab)
            {
                SelectedTab = index;
                HighlightSelectedTab();
                _cardsScroll.scrollOffset = Vector2.zero;
                this.TabSelected?.Invoke(index);
            }
        }

        private void HighlightSelectedTab()
        {
            for (int i = 0; i < _tabButtons.Count; i++)
            {
                // EnableInClassList adds the class on a match and removes it otherwise, so at most
                // one button looks active.
                _tabButtons[i].EnableInClassList("import-tab--active", i == SelectedTab);
            }
        }

        private void ScrollCards(int direction)
        {
            // Example: value 100, range 0 to 250, direction 1 gives 100 + 170 = 270, clamped to
            // 250.
            Scroller verticalScroller = _cardsScroll.verticalScroller;
            verticalScroller.value = Mathf.Clamp(verticalScroller.value + direction * CardRowStep, verticalScroller.lowValue, verticalScroller.highValue);
        }

        /// <summary>
        /// Filters every group's cards against the trimmed query, then draws either loose cards or
        /// headed sections, and finally decides whether the empty label shows.
        /// </summary>
        private void RebuildCards()
        {
            _cards.Clear();
            _grouped = false;
            // Headers only appear once some group has a title, so an untitled set keeps the flat
            // layout: no headers, cards filling the panel rather than wrapping at half width.
            foreach (LibraryGroup group in _groups)
            {
                if (!string.IsNullOrEmpty(group.Title))
                {
                    _grouped = true;
                }
            }
            _cardsScroll.EnableInClassList("import-cards--grouped", _grouped);
            if (_grouped)
            {
                // Flat mode's geometry callback may have left centring on the shared container.
                // Clearing it hands alignment back to the stylesheet for the section lanes.
                _cards.style.justifyContent = StyleKeyword.Null;
            }
            string query = _query.Trim();
            bool searching = query.Length > 0;
            bool anyShown = false;
            foreach (LibraryGroup group in _groups)
            {
                List<LibraryCard> shown = new List<LibraryCard>();
                foreach (LibraryCard card in group.Cards ?? Array.Empty<LibraryCard>())
                {
                    // IsCreate cards always pass. Other cards pass when there is no query, or when
                    // their title contains it ignoring case, so "ore" matches "Forest". A null
                    // title never matches a query.
                    if (card.IsCreate || !searching || (card.Title != null && card.Title.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        shown.Add(card);
                    }
                }
                // A group is dropped when nothing matched and it is either not collapsible or a
                // search is running. An empty collapsible group stays as a header while not
                // searching.
                if (shown.Count == 0 && (!group.Collapsible || searching))
                {
                    continue;
                }
                // An empty collapsible group also counts as shown, so its header keeps the empty
                // label hidden.
                anyShown = true;
                // Flat mode adds cards straight to the container, with no group wrapper or header.
                if (!_grouped)
                {
                    foreach (LibraryCard card in shown)
                    {
                        _cards.Add(BuildCard(card));
                    }
                    continue;
                }
                // A search forces every shown group open without touching the opened set, so
                // clearing the search restores each group's earlier state.
                bool expanded = !group.Collapsible || searching || _expandedGroups.Contains(GroupKey(group));
                VisualElement groupElement = new VisualElement();
                groupElement.AddToClassList("import-group");
                _cards.Add(groupElement);
                // An untitled group still gets its own lane but no header, so no click can toggle
                // it.
                if (!string.IsNullOrEmpty(group.Title))
                {
                    groupElement.Add(BuildGroupHeader(group, expanded, searching));
                }
                // A closed group shows only its header.
                if (!expanded)
                {
                    continue;
                }
                if (shown.Count == 0)
                {
                    Label emptyLabel = new Label(group.EmptyText ?? "Nothing here.");
                    emptyLabel.AddToClassList("import-group-empty");
                    groupElement.Add(emptyLabel);
                    continue;
                }
                VisualElement cards = new VisualElement();
                cards.AddToClassList("import-group-cards");
                // Two cards only fill the row once the panel is wide enough for them; below that
                // they wrap and sit off to the left, so the row centres itself once that happens.
                cards.RegisterCallback<GeometryChangedEvent>(delegate (GeometryChangedEvent evt)
                {
                    CentreLoneCard(cards, evt.newRect.width, TwoCardsInSection);
                });
                groupElement.Add(cards);
                foreach (LibraryCard card in shown)
                {
                    cards.Add(BuildCard(card));
                }
            }
            // The empty label appears only when no group produced a lane or card.
            _empty.style.display = (anyShown ? DisplayStyle.None : DisplayStyle.Flex);
        }

        private static void CentreLoneCard(VisualElement cards, float width, float twoCardWidth)
        {
            // Example: width 300 against 380 gives Center; width 400 gives FlexStart. The style is
            // written only when the value changes.
            Justify value = ((width >= twoCardWidth) ? Justify.FlexStart : Justify.Center);
            if (cards.style.justifyContent.value != value)
            {
                cards.style.justifyContent = value;
            }
        }

        private static string GroupKey(LibraryGroup group)
        {
            return group.Key ?? group.Title;
        }

        private VisualElement BuildGroupHeader(LibraryGroup group, bool expanded, bool searching)
        {
            VisualElement header = new VisualElement();
            header.AddToClassList("import-group-header");
            if (group.Collapsible)
            {
                header.AddToClassList("import-group-header--collapsible");
                header.EnableInClassList("import-group-header--collapsed", !expanded);
                VisualElement chevron = new VisualElement
                {
                    pickingMode = PickingMode.Ignore
                };
                chevron.AddToClassList("import-group-header__chevron");
                header.Add(chevron);
                if (!searching)
                {
                    // During a search no click handler is attached, since every group is forced
                    // open then.
                    header.RegisterCallback<ClickEvent>(delegate
                    {
                        // ToggleGroup rebuilds everything, including this header.
                        ToggleGroup(GroupKey(group));
                    });
                }
            }
            Label titleLabel = new Label(group.Title)
            {
                pickingMode = PickingMode.Ignore
            };
            titleLabel.AddToClassList("import-group-header__label");
            header.Add(titleLabel);
            return header;
        }

        private void ToggleGroup(string key)
        {
            // HashSet.Add returns false when the key is already present.
            if (!_expandedGroups.Add(key))
            {
                // Already open: collapse it instead.
                _expandedGroups.Remove(key);
            }
            RebuildCards();
        }

        private VisualElement BuildCard(LibraryCard item)
        {
            // The tooltip carries the title, which also appears in the caption.
            VisualElement card = new VisualElement
            {
                tooltip = item.Title
            };
            card.AddToClassList("side-card");
            VisualElement fill = new VisualElement
            {
                pickingMode = PickingMode.Ignore
            };
            fill.AddToClassList("side-card-fill");
            if (item.IsCreate)
            {
                card.AddToClassList("import-card--create");
                Label plus = new Label("+")
                {
                    pickingMode = PickingMode.Ignore
                };
                plus.AddToClassList("import-card__plus");
                fill.Add(plus);
            }
            else
            {
                // Only non-create cards request a thumbnail; the loader draws it on the fill
                // element.
                _thumbnails.Apply(fill, item.IconUrl);
            }
            VisualElement caption = new VisualElement
            {
                pickingMode = PickingMode.Ignore
            };
            caption.AddToClassList("side-card-caption");
            Label titleLabel = new Label(item.Title)
            {
                pickingMode = PickingMode.Ignore
            };
            titleLabel.AddToClassList("side-card-title");
            caption.Add(titleLabel);
            // A null subtitle still produces an empty label, so every caption has the same two
            // children.
            Label subtitleLabel = new Label(item.Subtitle ?? string.Empty)
            {
                pickingMode = PickingMode.Ignore
            };
            subtitleLabel.AddToClassList("side-card-subtitle");
            caption.Add(subtitleLabel);
            fill.Add(caption);
            card.Add(fill);
            VisualElement frame = new VisualElement
            {
                pickingMode = PickingMode.Ignore
            };
            frame.AddToClassList("gradient-frame");
            frame.AddToClassList("gradient-frame--sliced");
            frame.AddToClassList("side-card-frame");
            card.Add(frame);
            // The card's children all ignore picking, so a click anywhere on it lands here; the
            // handler captures this card's data.
            card.RegisterCallback<ClickEvent>(delegate
            {
                this.Picked?.Invoke(item);
            });
            return card;
        }
    }
}
