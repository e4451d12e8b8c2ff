/*
 * Defines the card and group records and a UI Toolkit overlay that shows them as clickable cards,
 * with an optional tab row, a search field and collapsible sections. SetItems and SetGroups store
 * the groups and call RebuildCards. RebuildCards also runs on every search edit and group toggle,
 * and it recreates every card element from _groups, _query and _expandedGroups. Switching a tab
 * only highlights it, scrolls back to the top and raises TabSelected; the cards change only when
 * SetItems or SetGroups is called again. Clicking a card raises Picked, and Escape or the close
 * button raises Cancelled. The thumbnail loader is disposed when the overlay leaves its panel.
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
    /// One entry in the modal; it is passed back unchanged through Picked when clicked.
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
        /// Handed to the thumbnail loader for the card's fill; ignored when IsCreate is set.
        /// </summary>
        public string IconUrl
        {
            get;
            init;
        }

        /// <summary>
        /// Create cards draw a "+" instead of a thumbnail and always pass the search filter.
        /// </summary>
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
        /// Identifies the group in the expanded set; GroupKey falls back to Title when this is
        /// null.
        /// </summary>
        public string Key
        {
            get;
            init;
        }

        /// <summary>
        /// A non-empty title on any one group switches the whole modal to the grouped layout.
        /// </summary>
        public string Title
        {
            get;
            init;
        }

        /// <summary>
        /// A null list is treated as empty by RebuildCards.
        /// </summary>
        public IReadOnlyList<LibraryCard> Cards
        {
            get;
            init;
        } = Array.Empty<LibraryCard>();

        /// <summary>
        /// Collapsible groups start collapsed and stay listed with no cards while no search is
        /// active; non-collapsible groups with no matching cards are skipped.
        /// </summary>
        public bool Collapsible
        {
            get;
            init;
        }

        /// <summary>
        /// Shown only for an expanded group in the grouped layout that has no cards left; "Nothing
        /// here." is used when null.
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
        /// Matches the 170-unit step ScrollCards applies per arrow click.
        /// </summary>
        private const float CardRowStep = 170f;

        /// <summary>
        /// Same 380 width that the ungrouped geometry callback passes to CentreLoneCard.
        /// </summary>
        private const float TwoCardMinWidth = 380f;

        /// <summary>
        /// Section-row width at which two cards fit side by side.
        /// </summary>
        private const float TwoCardsInSection = 340f;

        private readonly ThumbnailLoader _thumbnails;

        private readonly VisualElement _tabs;

        private readonly ScrollView _cardsScroll;

        private readonly VisualElement _cards;

        private readonly Label _empty;

        private readonly List<Button> _tabButtons = new List<Button>();

        /// <summary>
        /// Keys of collapsible groups the user opened. Nothing here clears it, so a replaced group
        /// with the same key stays open.
        /// </summary>
        private readonly HashSet<string> _expandedGroups = new HashSet<string>();

        private IReadOnlyList<LibraryGroup> _groups = Array.Empty<LibraryGroup>();

        private string _query = string.Empty;

        /// <summary>
        /// Recomputed by every RebuildCards and read by the container's geometry callback.
        /// </summary>
        private bool _grouped;

        /// <summary>
        /// SetTabs resets this to 0 without raising TabSelected.
        /// </summary>
        public int SelectedTab
        {
            get;
            private set;
        }

        public event Action<LibraryCard> Picked;

        public event Action Cancelled;

        public event Action<int> TabSelected;

        /// <summary>The same modal with its default empty text in the current language.</summary>
        public ImportLibraryModal(LanguageStore languageStore, string title, string sectionLabel, IImageLoader imageLoader, string emptyText = null)
            : this(title, sectionLabel, imageLoader, emptyText ?? languageStore.Translate("Nothing to import here yet."))
        {
        }

        /// <summary>
        /// Adds children in this order: title row, tab row, close button, search row, up arrow,
        /// card scroll view, down arrow, empty label. No cards appear until SetItems or SetGroups
        /// is called.
        /// </summary>
        public ImportLibraryModal(string title, string sectionLabel, IImageLoader imageLoader, string emptyText = "Nothing to import here yet.")
        {
            _thumbnails = new ThumbnailLoader(imageLoader);
            AddToClassList("import-overlay");
            pickingMode = PickingMode.Position;
            focusable = true;
            RegisterCallback<KeyDownEvent>(delegate (KeyDownEvent evt)
            {
                if (evt.keyCode == KeyCode.Escape)
                {
                    Cancelled?.Invoke();
                    // Stops Escape here so ancestors don't handle it too.
                    evt.StopPropagation();
                }
            });
            RegisterCallback<DetachFromPanelEvent>(delegate
            {
                _thumbnails.Dispose();
            });
            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            VisualElement visualElement = new VisualElement();
            visualElement.AddToClassList("play-section-title-row");
            base.Add(visualElement);
            Label label = new Label(title);
            label.AddToClassList("scene-title");
            label.AddToClassList("play-section-title");
            visualElement.Add(label);
            Label label2 = new Label("  - " + sectionLabel);
            label2.AddToClassList("scene-subtitle");
            visualElement.Add(label2);
            // The sections this modal switches between, under the heading rather than above it,
            // and hidden until tabs are set.
            _tabs = new VisualElement();
            _tabs.AddToClassList("import-tabs");
            _tabs.style.display = DisplayStyle.None;
            base.Add(_tabs);
            Button button = new Button();
            button.AddToClassList("nav-icon-btn");
            button.AddToClassList("import-close");
            button.clicked += delegate
            {
                Cancelled?.Invoke();
            };
            base.Add(button);
            VisualElement visualElement2 = new VisualElement();
            visualElement2.AddToClassList("side-panel-top");
            VisualElement search = new VisualElement();
            search.AddToClassList("play-search");
            search.AddToClassList("side-search");
            VisualElement visualElement3 = new VisualElement
            {
                pickingMode = PickingMode.Ignore
            };
            visualElement3.AddToClassList("play-search-glow");
            search.Add(visualElement3);
            VisualElement visualElement4 = new VisualElement
            {
                pickingMode = PickingMode.Ignore
            };
            visualElement4.AddToClassList("play-search-icon");
            search.Add(visualElement4);
            TextField textField = new TextField();
            textField.AddToClassList("play-search-input");
            search.Add(textField);
            textField.RegisterValueChangedCallback(delegate (ChangeEvent<string> evt)
            {
                // A null value becomes empty, and every edit rebuilds all cards.
                _query = evt.newValue ?? string.Empty;
                RebuildCards();
            });
            search.RegisterCallback<FocusInEvent>(delegate
            {
                search.AddToClassList("play-search--active");
            });
            search.RegisterCallback<FocusOutEvent>(delegate
            {
                search.RemoveFromClassList("play-search--active");
            });
            visualElement2.Add(search);
            base.Add(visualElement2);
            Button button2 = new Button();
            button2.AddToClassList("side-cards-arrow");
            button2.AddToClassList("side-cards-arrow--up");
            button2.clicked += delegate
            {
                ScrollCards(-1);
            };
            base.Add(button2);
            _cardsScroll = new ScrollView(ScrollViewMode.Vertical);
            _cardsScroll.AddToClassList("side-panel-cards");
            base.Add(_cardsScroll);
            // Cards go into the scroll view's content container, so they scroll under the arrows.
            _cards = _cardsScroll.contentContainer;
            // Flex spreads free space between cards, so a lone card drifts off to the left. Ungrouped
            // panels only: a grouped panel runs one lane per section, and centring those would centre
            // every card even when a row holds two.
            _cards.RegisterCallback<GeometryChangedEvent>(delegate (GeometryChangedEvent evt)
            {
                if (!_grouped)
                {
                    // With a width of 400 the cards pack from the start; at 300 they are centred.
                    CentreLoneCard(_cards, evt.newRect.width, 380f);
                }
            });
            Button button3 = new Button();
            button3.AddToClassList("side-cards-arrow");
            button3.AddToClassList("side-cards-arrow--down");
            button3.clicked += delegate
            {
                ScrollCards(1);
            };
            base.Add(button3);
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
            _tabs.Clear();
            _tabButtons.Clear();
            for (int i = 0; i < labels.Count; i++)
            {
                // Per-iteration copy, so each button's closure selects its own tab and not the
                // final loop value.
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
            // Resets the selection even when labels is empty, and raises no event.
            SelectedTab = 0;
            HighlightSelectedTab();
            _tabs.style.display = ((labels.Count > 0) ? DisplayStyle.Flex : DisplayStyle.None);
        }

        /// Replaces the cards with a single ungrouped set.
        public void SetItems(IReadOnlyList<LibraryCard> items)
        {
            // Wraps the items in one untitled group, so RebuildCards takes the flat path.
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
            _groups = (groups ?? Array.Empty<LibraryGroup>());
            RebuildCards();
        }

        private void SelectTab(int index)
        {
            // Clicking the active tab does nothing, and no event is raised.
            if (index != SelectedTab)
            {
                SelectedTab = index;
                HighlightSelectedTab();
                // A new section starts at the top of the list.
                _cardsScroll.scrollOffset = Vector2.zero;
                this.TabSelected?.Invoke(index);
            }
        }

        private void HighlightSelectedTab()
        {
            for (int i = 0; i < _tabButtons.Count; i++)
            {
                _tabButtons[i].EnableInClassList("import-tab--active", i == SelectedTab);
            }
        }

        private void ScrollCards(int direction)
        {
            Scroller verticalScroller = _cardsScroll.verticalScroller;
            // Clamped to the scroller's range; from 100, one step up gives -70, which is then
            // clamped to lowValue.
            verticalScroller.value = Mathf.Clamp(verticalScroller.value + (float)direction * 170f, verticalScroller.lowValue, verticalScroller.highValue);
        }

        private void RebuildCards()
        {
            _cards.Clear();
            // Reset before the scan, so clearing every title returns the modal to the flat layout.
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
                // Clears the inline justify left by the flat layout's callback, so the stylesheet
                // controls the grouped container.
                _cards.style.justifyContent = StyleKeyword.Null;
            }
            // Whitespace-only input counts as no search.
            string query = _query.Trim();
            bool searching = query.Length > 0;
            bool anyShown = false;
            foreach (LibraryGroup group in _groups)
            {
                List<LibraryCard> shown = new List<LibraryCard>();
                foreach (LibraryCard card in group.Cards ?? Array.Empty<LibraryCard>())
                {
                    // Case-insensitive substring match on Title. Create cards always stay, and
                    // cards with a null title are hidden while searching.
                    if (card.IsCreate || !searching || (card.Title != null && card.Title.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        shown.Add(card);
                    }
                }
                // A group with nothing to show is dropped, unless it is collapsible and no search
                // is running, in which case its header still appears.
                if (shown.Count == 0 && (!group.Collapsible || searching))
                {
                    continue;
                }
                anyShown = true;
                if (!_grouped)
                {
                    foreach (LibraryCard card2 in shown)
                    {
                        _cards.Add(BuildCard(card2));
                    }
                    continue;
                }
                // Non-collapsible groups are always open, and a search forces every group open so
                // matches aren't hidden.
                bool expanded = !group.Collapsible || searching || _expandedGroups.Contains(GroupKey(group));
                VisualElement visualElement = new VisualElement();
                visualElement.AddToClassList("import-group");
                _cards.Add(visualElement);
                // In the grouped layout, an untitled group gets its cards but no header.
                if (!string.IsNullOrEmpty(group.Title))
                {
                    visualElement.Add(BuildGroupHeader(group, expanded, searching));
                }
                if (!expanded)
                {
                    continue;
                }
                if (shown.Count == 0)
                {
                    Label label = new Label(group.EmptyText ?? "Nothing here.");
                    label.AddToClassList("import-group-empty");
                    visualElement.Add(label);
                    continue;
                }
                VisualElement cards = new VisualElement();
                cards.AddToClassList("import-group-cards");
                // Two cards only fill the row once the panel is wide enough for them; below that
                // they wrap and sit off to the left, so the row centres itself once that happens.
                cards.RegisterCallback<GeometryChangedEvent>(delegate (GeometryChangedEvent evt)
                {
                    // With sections 340 wide or more, a row's cards pack from the start; narrower
                    // sections centre a wrapped lone card.
                    CentreLoneCard(cards, evt.newRect.width, TwoCardsInSection);
                });
                visualElement.Add(cards);
                foreach (LibraryCard card3 in shown)
                {
                    cards.Add(BuildCard(card3));
                }
            }
            // The shared empty label appears only when no group produced any output.
            _empty.style.display = (anyShown ? DisplayStyle.None : DisplayStyle.Flex);
        }

        private static void CentreLoneCard(VisualElement cards, float width, float twoCardWidth)
        {
            // Example: a width of 350 against 380 gives Center; against 340 it gives FlexStart.
            Justify value = ((width >= twoCardWidth) ? Justify.FlexStart : Justify.Center);
            // Writing only on change avoids dirtying the layout from inside a geometry callback
            // when nothing differs.
            if (cards.style.justifyContent.value != value)
            {
                cards.style.justifyContent = value;
            }
        }

        private static string GroupKey(LibraryGroup group)
        {
            // When both Key and Title are null the key is null, which the HashSet accepts as a
            // single shared entry.
            return group.Key ?? group.Title;
        }

        private VisualElement BuildGroupHeader(LibraryGroup group, bool expanded, bool searching)
        {
            VisualElement visualElement = new VisualElement();
            visualElement.AddToClassList("import-group-header");
            if (group.Collapsible)
            {
                visualElement.AddToClassList("import-group-header--collapsible");
                // The collapsed class reflects the state RebuildCards computed, so during a search
                // it never shows as collapsed.
                visualElement.EnableInClassList("import-group-header--collapsed", !expanded);
                VisualElement visualElement2 = new VisualElement
                {
                    pickingMode = PickingMode.Ignore
                };
                visualElement2.AddToClassList("import-group-header__chevron");
                visualElement.Add(visualElement2);
                // During a search groups are forced open, so the header takes no click; the
                // rebuild after the query clears adds the handler back.
                if (!searching)
                {
                    visualElement.RegisterCallback<ClickEvent>(delegate
                    {
                        ToggleGroup(GroupKey(group));
                    });
                }
            }
            Label label = new Label(group.Title)
            {
                pickingMode = PickingMode.Ignore
            };
            label.AddToClassList("import-group-header__label");
            visualElement.Add(label);
            return visualElement;
        }

        private void ToggleGroup(string key)
        {
            // HashSet.Add returns false when the key is already present.
            if (!_expandedGroups.Add(key))
            {
                // Already open: collapse it instead.
                _expandedGroups.Remove(key);
            }
            // A full rebuild redraws headers and contents for the new state.
            RebuildCards();
        }

        private VisualElement BuildCard(LibraryCard item)
        {
            // The closure captures this local, so Picked gets this card's record.
            LibraryCard captured = item;
            VisualElement visualElement = new VisualElement
            {
                tooltip = item.Title
            };
            visualElement.AddToClassList("side-card");
            VisualElement visualElement2 = new VisualElement
            {
                pickingMode = PickingMode.Ignore
            };
            visualElement2.AddToClassList("side-card-fill");
            if (item.IsCreate)
            {
                visualElement.AddToClassList("import-card--create");
                Label label = new Label("+")
                {
                    pickingMode = PickingMode.Ignore
                };
                label.AddToClassList("import-card__plus");
                visualElement2.Add(label);
            }
            else
            {
                // The thumbnail is applied to the fill element, under the caption.
                _thumbnails.Apply(visualElement2, item.IconUrl);
            }
            VisualElement visualElement3 = new VisualElement
            {
                pickingMode = PickingMode.Ignore
            };
            visualElement3.AddToClassList("side-card-caption");
            Label label2 = new Label(item.Title)
            {
                pickingMode = PickingMode.Ignore
            };
            label2.AddToClassList("side-card-title");
            visualElement3.Add(label2);
            // A null subtitle still produces an empty label, so captions keep the same structure.
            Label label3 = new Label(item.Subtitle ?? string.Empty)
            {
                pickingMode = PickingMode.Ignore
            };
            label3.AddToClassList("side-card-subtitle");
            visualElement3.Add(label3);
            visualElement2.Add(visualElement3);
            visualElement.Add(visualElement2);
            VisualElement visualElement4 = new VisualElement
            {
                pickingMode = PickingMode.Ignore
            };
            visualElement4.AddToClassList("gradient-frame");
            visualElement4.AddToClassList("gradient-frame--sliced");
            visualElement4.AddToClassList("side-card-frame");
            visualElement.Add(visualElement4);
            // The whole card is the click target; its children ignore picking.
            visualElement.RegisterCallback<ClickEvent>(delegate
            {
                this.Picked?.Invoke(captured);
            });
            return visualElement;
        }
    }
}
