/*
 * Builds a modal save dialog as a UI Toolkit element with a name field, a collapsible tree of
 * scope radios, a status label and a Save button. The constructor assembles the layout, and
 * BuildAdvancedPanel recursively turns the static ScopeTree into nested radios, registering each
 * in _radios and _radioByNode. SelectScope uses those registries to check one radio and mark its
 * descendants as subsumed. At save time _expanded decides the aspect: collapsed saves
 * SlotAspect.All, expanded saves _selectedAspect. The Save button and Return/Enter share
 * OnSaveClicked; Escape and the close button raise Cancelled, and callers report failures back
 * through ShowError.
 */
using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.UI.Components;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.SceneBuilder
{
    // FaeScape save modal: a name field on top, with an "Advanced" expander that
    // reveals a nested, indented FaeScape scope radio tree.
    // Collapsed = quick save (whole FaeScape, consistent default); expanded = the
    // user's deliberate slot choice from Save All .. Save PostFX.
    // Raises Confirmed(fileName, aspect) on "Save" and Cancelled on close (X) or Escape.
    // Does not touch any service. Localized via LanguageStore.
    public sealed class SaveSceneModal : VisualElement
    {
        /// <summary>
        /// Raised only from OnSaveClicked, with a trimmed, non-empty name.
        /// </summary>
        public event Action<string, SlotAspect> Confirmed;
        public event Action Cancelled;

        // The visible scope menu (extra spacing before Save PostFX sets it apart).
        private static readonly ScopeNode[] ScopeTree =
        {
            new ScopeNode
            {
                // The tree is static and shared by every modal instance, so each instance maps
                // these same node objects to its own radios in _radioByNode.
                Label  = Localizable.Text("Save All"),
                Aspect = SlotAspect.All,
                Children = new[]
                {
                    new ScopeNode
                    {
                        Label = Localizable.Text("Save Scene"),
                        Aspect = SlotAspect.Scene,
                        Children = new[]
                        {
                            new ScopeNode
                            {
                                Label = Localizable.Text("Save Character"), Aspect = SlotAspect.Character,
                                Children = new[]
                                {
                                    new ScopeNode { Label = Localizable.Text("Save Person"), Aspect = SlotAspect.Person },
                                    new ScopeNode { Label = Localizable.Text("Save Equipment"), Aspect = SlotAspect.Equipment },
                                },
                            },
                            new ScopeNode
                            {
                                Label = Localizable.Text("Save Stage Set"), Aspect = SlotAspect.Set,
                                Children = new[]
                                {
                                    new ScopeNode { Label = Localizable.Text("Save Effects"), Aspect = SlotAspect.Environment },
                                    new ScopeNode { Label = Localizable.Text("Save Location"), Aspect = SlotAspect.Location },
                                },
                            },
                        },
                    },
                    new ScopeNode { Label = Localizable.Text("Save PostFX"), Aspect = SlotAspect.PostFX, GapAbove = true },
                },
            },
        };

        private readonly TextField _nameField;
        private readonly Label _title;
        private readonly Label _status;
        private readonly Button _expandToggle;
        /// <summary>
        /// Flat list in the pre-order build sequence (parent before children); SelectScope walks it
        /// to update every radio at once.
        /// </summary>
        private readonly List<RadioButton> _radios = new List<RadioButton>();
        /// <summary>
        /// Keys are the shared static nodes, compared by reference because ScopeNode does not
        /// override Equals.
        /// </summary>
        private readonly Dictionary<ScopeNode, RadioButton> _radioByNode = new Dictionary<ScopeNode, RadioButton>();
        private bool _expanded;
        /// <summary>
        /// Tracks the last chosen radio even while collapsed, but OnSaveClicked reads it only when
        /// _expanded is true.
        /// </summary>
        private SlotAspect _selectedAspect;

        /// <summary>
        /// Restored as the title whenever the modal collapses.
        /// </summary>
        private readonly string _quickTitle;
        private readonly LanguageStore _languageStore;

        public SaveSceneModal(LanguageStore languageStore, string initialName = null, string quickTitle = null,
            SlotAspect initialScope = SlotAspect.All)
        {
            _languageStore = languageStore;
            // A null quickTitle falls back to the translated "FaeScape" text.
            _quickTitle = quickTitle ?? languageStore.Translate("FaeScape");

            AddToClassList("popup-scrim");
            // Lets the scrim itself be a pointer target, not just its children.
            pickingMode = PickingMode.Position;

            VisualElement card = new VisualElement { name = "save-scene-modal" };
            card.AddToClassList("popup-card");
            card.AddToClassList("popup-card--full");
            card.AddToClassList("save-modal__card");
            Add(card);
            card.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());

            VisualElement fill = new VisualElement { name = "save-scene-fill" };
            fill.AddToClassList("popup-card-fill");
            // The decorative fill and frame never become pointer targets, so clicks reach the
            // card's real controls.
            fill.pickingMode = PickingMode.Ignore;
            card.Add(fill);

            VisualElement frame = new VisualElement { name = "save-scene-frame" };
            frame.AddToClassList("popup-frame");
            frame.AddToClassList("popup-frame--full");
            frame.pickingMode = PickingMode.Ignore;
            card.Add(frame);

            VisualElement titleRow = new VisualElement();
            titleRow.AddToClassList("popup-title-row");
            card.Add(titleRow);

            _title = new Label(_quickTitle) { name = "save-scene-title" };
            _title.AddToClassList("popup-title");
            titleRow.Add(_title);

            // Only raises Cancelled; the modal stays in the hierarchy unless a subscriber removes
            // it.
            VisualElement closeBtn = new Button(() => Cancelled?.Invoke())
            {
                text = "x",
                name = "save-scene-close-btn",
            };
            closeBtn.AddToClassList("popup-close");
            titleRow.Add(closeBtn);

            // Name row
            VisualElement nameRow = new VisualElement { name = "save-scene-name-row" };
            nameRow.AddToClassList("save-modal__name-row");
            card.Add(nameRow);

            Label nameLabel = new Label(languageStore.Translate("Name")) { name = "save-scene-name-label" };
            nameLabel.AddToClassList("popup-field-label");
            nameLabel.AddToClassList("save-modal__name-label");
            nameRow.Add(nameLabel);

            VisualElement nameBox = new VisualElement { name = "save-scene-name-search" };
            nameBox.AddToClassList("search");
            nameBox.AddToClassList("save-modal__search");
            VisualElement nameGlow = new VisualElement { name = "save-scene-name-glow" };
            nameGlow.AddToClassList("search-glow");
            nameBox.Add(nameGlow);
            _nameField = new TextField { name = "save-scene-name-field" };
            _nameField.AddToClassList("save-modal__name-field");
            // The prefilled name is set without raising a change event.
            _nameField.SetValueWithoutNotify(initialName ?? string.Empty);
            nameBox.Add(_nameField);
            // The box's active style follows the field's focus.
            _nameField.RegisterCallback<FocusInEvent>(_ => nameBox.AddToClassList("search--active"));
            _nameField.RegisterCallback<FocusOutEvent>(_ => nameBox.RemoveFromClassList("search--active"));
            nameRow.Add(nameBox);

            // The toggle's text is not set here; SetExpanded fills it in at the end of the
            // constructor.
            _expandToggle = new Button(() => SetExpanded(!_expanded)) { name = "save-scene-advanced-toggle" };
            _expandToggle.AddToClassList("save-modal__expander");
            card.Add(_expandToggle);

            // Must run before the initial-scope block, because SelectScope reads _radioByNode and
            // would throw on a node that has no radio yet.
            card.Add(BuildAdvancedPanel());

            _status = new Label { name = "save-scene-status" };
            _status.AddToClassList("popup-status");
            card.Add(_status);

            VisualElement buttonRow = new VisualElement();
            buttonRow.AddToClassList("popup-row");
            buttonRow.AddToClassList("save-modal__save-row");
            buttonRow.Add(PopupButton.Build(languageStore.Translate("Save"), "save-scene-confirm-btn", OnSaveClicked));
            card.Add(buttonRow);

            // Example: initialScope Equipment is found three levels down, so it is selected and
            // the modal opens expanded. All, or an aspect missing from the tree, leaves the modal
            // collapsed, with Save All already selected by BuildAdvancedPanel.
            ScopeNode node = FindScopeNode(ScopeTree, initialScope);
            if (node != null && initialScope != SlotAspect.All)
            {
                SelectScope(node);
                SetExpanded(true);
            }
            else
            {
                // Collapsed = quick save (FaeScape default); the expander is the opt-in path.
                SetExpanded(false);
            }

            // Focus is deferred to a scheduled callback, since the element is not yet in a panel
            // during construction.
            schedule.Execute(() => _nameField.Focus());
            // Registered on the root, so keys pressed in the name field bubble up to it;
            // StopPropagation keeps ancestors from handling the same key.
            RegisterCallback<KeyDownEvent>(evt =>
            {
                // Enter uses the same path as the Save button, so blank names are ignored here
                // too.
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    OnSaveClicked();
                    evt.StopPropagation();
                }
                else if (evt.keyCode == KeyCode.Escape)
                {
                    Cancelled?.Invoke();
                    evt.StopPropagation();
                }
            });
        }

        /// <summary>
        /// Builds every scope radio, then selects the root "Save All" node as the default; that
        /// call needs all radios registered first.
        /// </summary>
        private VisualElement BuildAdvancedPanel()
        {
            VisualElement panel = new VisualElement { name = "save-scene-advanced" };
            panel.AddToClassList("save-modal__advanced");

            VisualElement scope = new VisualElement { name = "save-scene-scope" };
            scope.AddToClassList("save-modal__scope");
            foreach (ScopeNode node in ScopeTree)
            {
                scope.Add(BuildScopeNode(node));
            }
            panel.Add(scope);

            SelectScope(ScopeTree[0]);
            return panel;
        }

        /// <summary>
        /// Recurses depth-first. Each node gets a wrapper holding its radio row plus, for branches,
        /// a child container, so nesting in the element tree mirrors ScopeTree.
        /// </summary>
        private VisualElement BuildScopeNode(ScopeNode node)
        {
            VisualElement wrap = new VisualElement();
            wrap.AddToClassList("save-modal__scope-node");
            if (node.GapAbove)
            {
                wrap.AddToClassList("save-modal__scope-node--gap");
            }

            VisualElement row = new VisualElement();
            row.AddToClassList("save-modal__scope-row");
            wrap.Add(row);

            // Null and empty Children are both treated as leaves.
            bool isBranch = node.Children != null && node.Children.Length > 0;

            RadioButton radio = new RadioButton(_languageStore.Translate(node.Label));
            radio.AddToClassList("save-modal__radio");
            _radioByNode[node] = radio;
            // The click handler covers re-clicking an already-checked radio, which raises no value
            // change. SelectScope updates radios with SetValueWithoutNotify, so these callbacks do
            // not re-trigger each other.
            radio.RegisterCallback<ClickEvent>(_ => SelectScope(node));
            radio.RegisterValueChangedCallback(evt =>
            {
                // Turning off is ignored; the radio that turned on does the selecting.
                if (evt.newValue)
                {
                    SelectScope(node);
                }
            });
            _radios.Add(radio);
            row.Add(radio);

            if (isBranch)
            {
                wrap.AddToClassList("save-modal__scope-node--branch");

                VisualElement children = new VisualElement();
                children.AddToClassList("save-modal__scope-children");
                foreach (ScopeNode child in node.Children)
                {
                    children.Add(BuildScopeNode(child));
                }
                wrap.Add(children);
            }

            return wrap;
        }

        /// <summary>
        /// Example: selecting Save Scene gives Character, Person, Equipment, Stage Set, Effects and
        /// Location the subsumed class. Save All and Save PostFX stay plain, and only Save Scene is
        /// checked.
        /// </summary>
        private void SelectScope(ScopeNode selected)
        {
            _selectedAspect = selected.Aspect;
            // The indexer throws if the node's radio has not been built.
            RadioButton selectedRadio = _radioByNode[selected];

            // Choosing an aspect includes everything nested under it, so those
            // radios get the subsumed style rather than reading as a flat choice.
            HashSet<RadioButton> subsumed = new HashSet<RadioButton>();
            CollectDescendantRadios(selected, subsumed);

            foreach (RadioButton r in _radios)
            {
                // Leaves exactly one radio checked and clears the subsumed class from radios
                // outside the selected subtree.
                r.SetValueWithoutNotify(r == selectedRadio);
                r.EnableInClassList("save-modal__radio--subsumed", subsumed.Contains(r));
            }
        }

        /// <summary>
        /// Pre-order depth-first search that returns the first node whose Aspect matches, or null
        /// when none does. Null Children ends a branch.
        /// </summary>
        private static ScopeNode FindScopeNode(IEnumerable<ScopeNode> nodes, SlotAspect aspect)
        {
            if (nodes == null)
            {
                return null;
            }
            foreach (ScopeNode node in nodes)
            {
                if (node.Aspect == aspect)
                {
                    return node;
                }
                ScopeNode found = FindScopeNode(node.Children, aspect);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Gathers all descendants, not just direct children. TryGetValue skips nodes without a
        /// radio instead of throwing.
        /// </summary>
        private void CollectDescendantRadios(ScopeNode node, HashSet<RadioButton> into)
        {
            if (node.Children == null)
            {
                return;
            }
            foreach (ScopeNode child in node.Children)
            {
                if (_radioByNode.TryGetValue(child, out RadioButton radio))
                {
                    into.Add(radio);
                }
                CollectDescendantRadios(child, into);
            }
        }

        /// <summary>
        /// Changes only the root's class, the title and the toggle text; the advanced panel's
        /// visibility depends on the stylesheet's handling of the expanded class. _selectedAspect
        /// is kept, so re-expanding restores the earlier choice.
        /// </summary>
        private void SetExpanded(bool expanded)
        {
            _expanded = expanded;
            EnableInClassList("save-modal--expanded", expanded);
            _title.text = expanded ? _languageStore.Translate("Advanced Save") : _quickTitle;
            _expandToggle.text = expanded
                ? _languageStore.Translate("−  FaeScape")
                : _languageStore.Translate("+  Advanced");
        }

        private void OnSaveClicked()
        {
            // Example: "  Forest  " becomes "Forest"; an all-space name becomes empty.
            string name = TrimmedName();
            // A blank name returns silently: no status message, no event.
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            // A previous error is hidden before Confirmed is raised, so a subscriber can call
            // ShowError again on a new failure.
            ClearStatus();
            // A collapsed modal ignores the radio selection and saves everything.
            SlotAspect aspect = _expanded ? _selectedAspect : SlotAspect.All;
            Confirmed?.Invoke(name, aspect);
        }

        // Shows a save failure; an empty message falls back to a generic retry hint.
        public void ShowError(string message)
        {
            // A non-empty message is also passed through Translate before display.
            _status.text = string.IsNullOrEmpty(message) ? _languageStore.Translate("Couldn't save. Try again.") : _languageStore.Translate(message);
            _status.style.display = DisplayStyle.Flex;
        }

        private void ClearStatus()
        {
            _status.text = string.Empty;
            _status.style.display = DisplayStyle.None;
        }

        private string TrimmedName()
        {
            // A null field value is treated as empty.
            return (_nameField.value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Plain data node for ScopeTree; GapAbove only adds the extra-spacing class in
        /// BuildScopeNode.
        /// </summary>
        private sealed class ScopeNode
        {
            public string Label;
            public SlotAspect Aspect;
            public ScopeNode[] Children;
            public bool GapAbove;
        }
    }
}
