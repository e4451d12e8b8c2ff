/*
 * Builds a UI Toolkit save prompt: a name field, a toggle between quick and advanced mode, a tree
 * of scope radio buttons, a status label and a Save button, and reports the outcome only through
 * the Confirmed and Cancelled events. The constructor builds every element, then collapses to
 * quick mode and defers focus to the name field. Radio clicks go through SelectScope, which
 * records the chosen aspect and re-syncs every radio from the shared _radios list and _radioByNode
 * map. On save, the trimmed name must be non-empty, and the aspect comes from the tree only while
 * expanded. A caller reports a failed save with ShowError, which leaves the modal open.
 */
using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.UI.Components;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.SceneBuilder
{
    /// <summary>
    /// Full-screen save prompt for the Scene Builder's manual save flow. Two modes inside one card:
    /// Quick Save keeps to one idea (a name and a confirm) and saves everything; Advanced Save
    /// reveals the aspect scope tree.
    /// </summary>
    /// <remarks>
    /// The tree is Save All &gt; {Save Scene &gt; {Save Character &gt; (Save Person, Save Equipment),
    /// Save Stage Set &gt; (Save Effects, Save Location)}, Save PostFX}. Picking a row marks the rows
    /// below it as subsumed.
    /// </remarks>
    public sealed class SaveSceneModal : VisualElement
    {
        /// <summary>(trimmed name, scope aspect). Not raised when the name is empty.</summary>
        public event Action<string, SlotAspect> Confirmed;

        /// <summary>
        /// Raised by the close button and by the Escape key; the modal does not remove itself.
        /// </summary>
        public event Action Cancelled;

        private readonly TextField _nameField;
        private readonly Label _title;
        private readonly Label _status;
        private readonly Button _expandToggle;
        /// <summary>
        /// Every radio in depth-first build order, parent before children; SelectScope walks this
        /// list to set or clear each one.
        /// </summary>
        private readonly List<RadioButton> _radios = new List<RadioButton>();
        /// <summary>
        /// Keys are ScopeNode instances, compared by reference since ScopeNode does not override
        /// equality; filled by BuildScopeNode before any SelectScope call.
        /// </summary>
        private readonly Dictionary<ScopeNode, RadioButton> _radioByNode = new Dictionary<ScopeNode, RadioButton>();
        /// <summary>
        /// Decides in OnSaveClicked whether the tree selection is used at all.
        /// </summary>
        private bool _expanded;
        /// <summary>
        /// Set only by SelectScope; BuildAdvancedPanel selects the root, so it starts as Composed.
        /// </summary>
        private SlotAspect _selectedAspect;
        private readonly string _quickTitle;

        public SaveSceneModal(string initialName = null, string quickTitle = "Quick Save")
        {
            _quickTitle = quickTitle;
            AddToClassList("popup-scrim");
            // Position picking lets the scrim itself catch pointer events.
            pickingMode = PickingMode.Position;

            var card = new VisualElement { name = "save-scene-modal" };
            card.AddToClassList("popup-card");
            card.AddToClassList("popup-card--full");
            card.AddToClassList("save-modal__card");
            Add(card);
            card.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());

            var fill = new VisualElement { name = "save-scene-fill" };
            fill.AddToClassList("popup-card-fill");
            // The fill and frame layers ignore picking so clicks reach the controls stacked above
            // them.
            fill.pickingMode = PickingMode.Ignore;
            card.Add(fill);

            var frame = new VisualElement { name = "save-scene-frame" };
            frame.AddToClassList("popup-frame");
            frame.AddToClassList("popup-frame--full");
            frame.pickingMode = PickingMode.Ignore;
            card.Add(frame);

            var titleRow = new VisualElement();
            titleRow.AddToClassList("popup-title-row");
            card.Add(titleRow);
            _title = new Label(_quickTitle) { name = "save-scene-title" };
            _title.AddToClassList("popup-title");
            titleRow.Add(_title);
            var close = new Button(() => Cancelled?.Invoke()) { name = "save-scene-close-btn", text = "x" };
            close.AddToClassList("popup-close");
            titleRow.Add(close);

            var nameRow = new VisualElement { name = "save-scene-name-row" };
            nameRow.AddToClassList("save-modal__name-row");
            card.Add(nameRow);
            var nameLabel = new Label("Name") { name = "save-scene-name-label" };
            nameLabel.AddToClassList("popup-field-label");
            nameLabel.AddToClassList("save-modal__name-label");
            nameRow.Add(nameLabel);
            var nameBox = new VisualElement { name = "save-scene-name-search" };
            nameBox.AddToClassList("search");
            nameBox.AddToClassList("save-modal__search");
            var nameGlow = new VisualElement { name = "save-scene-name-glow" };
            nameGlow.AddToClassList("search-glow");
            nameBox.Add(nameGlow);
            _nameField = new TextField { name = "save-scene-name-field" };
            _nameField.AddToClassList("save-modal__name-field");
            // A null initialName becomes an empty field, and no change event fires during
            // construction.
            _nameField.SetValueWithoutNotify(initialName ?? string.Empty);
            nameBox.Add(_nameField);
            _nameField.RegisterCallback<FocusInEvent>(_ => nameBox.AddToClassList("search--active"));
            _nameField.RegisterCallback<FocusOutEvent>(_ => nameBox.RemoveFromClassList("search--active"));
            nameRow.Add(nameBox);

            // Each press flips between quick and advanced mode; the current tree selection is kept
            // across flips.
            _expandToggle = new Button(() => SetExpanded(!_expanded)) { name = "save-scene-advanced-toggle" };
            _expandToggle.AddToClassList("save-modal__expander");
            card.Add(_expandToggle);

            // Building the panel calls SelectScope, which only needs the radio collections, so it
            // can run before _status exists.
            card.Add(BuildAdvancedPanel());

            _status = new Label { name = "save-scene-status" };
            _status.AddToClassList("popup-status");
            card.Add(_status);

            var actions = new VisualElement();
            actions.AddToClassList("popup-row");
            actions.AddToClassList("save-modal__save-row");
            actions.Add(PopupButton.Build("Save", "save-scene-confirm-btn", OnSaveClicked, isDanger: false));
            card.Add(actions);

            // Must run after _title and _expandToggle are assigned, since SetExpanded writes to
            // both.
            SetExpanded(false);
            // Deferred through the scheduler so the focus request runs later, once the modal is in
            // a panel.
            schedule.Execute(() => _nameField.Focus());
            // Keys typed in the name field bubble up to this handler; Enter tries to save and
            // Escape cancels, and both stop propagation even when an empty name makes the save do
            // nothing.
            RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == UnityEngine.KeyCode.Return || evt.keyCode == UnityEngine.KeyCode.KeypadEnter)
                {
                    OnSaveClicked();
                    evt.StopPropagation();
                }
                else if (evt.keyCode == UnityEngine.KeyCode.Escape)
                {
                    Cancelled?.Invoke();
                    evt.StopPropagation();
                }
            });
        }

        private VisualElement BuildAdvancedPanel()
        {
            var panel = new VisualElement { name = "save-scene-advanced" };
            panel.AddToClassList("save-modal__advanced");
            var scope = new VisualElement { name = "save-scene-scope" };
            scope.AddToClassList("save-modal__scope");
            foreach (var node in ScopeTree)
            {
                scope.Add(BuildScopeNode(node));
            }

            panel.Add(scope);
            // Selecting the root checks Save All, marks all eight other rows as subsumed and sets
            // the aspect to Composed.
            SelectScope(ScopeTree[0]);
            return panel;
        }

        /// <summary>
        /// Recursively builds one row plus a nested container for its children, registering each
        /// radio before its children so _radios stays in parent-first order.
        /// </summary>
        private VisualElement BuildScopeNode(ScopeNode node)
        {
            var box = new VisualElement();
            box.AddToClassList("save-modal__scope-node");
            if (node.GapAbove)
            {
                box.AddToClassList("save-modal__scope-node--gap");
            }

            var row = new VisualElement();
            row.AddToClassList("save-modal__scope-row");
            box.Add(row);
            bool branch = node.Children != null && node.Children.Length > 0;

            var radio = new RadioButton(node.Label);
            radio.AddToClassList("save-modal__radio");
            _radioByNode[node] = radio;
            // A click on an already-checked radio raises no value change, so the click callback
            // re-applies the selection; the value-changed callback covers changes that arrive
            // without a click, and calling SelectScope twice gives the same result.
            radio.RegisterCallback<ClickEvent>(_ => SelectScope(node));
            radio.RegisterValueChangedCallback(evt =>
            {
                if (evt.newValue)
                {
                    SelectScope(node);
                }
            });
            _radios.Add(radio);
            row.Add(radio);

            if (branch)
            {
                box.AddToClassList("save-modal__scope-node--branch");
                var children = new VisualElement();
                children.AddToClassList("save-modal__scope-children");
                foreach (var child in node.Children)
                {
                    children.Add(BuildScopeNode(child));
                }

                box.Add(children);
            }

            return box;
        }

        /// <summary>
        /// Example: selecting Save Character sets the aspect to Battle, checks only that radio, and
        /// marks Save Person and Save Equipment as subsumed; a leaf such as Save PostFX marks
        /// nothing subsumed.
        /// </summary>
        private void SelectScope(ScopeNode selected)
        {
            _selectedAspect = selected.Aspect;
            var chosenRadio = _radioByNode[selected];
            var subsumed = new HashSet<RadioButton>();
            CollectDescendantRadios(selected, subsumed);
            foreach (var radio in _radios)
            {
                // SetValueWithoutNotify keeps this loop from firing the value-changed callback and
                // re-entering SelectScope.
                radio.SetValueWithoutNotify(ReferenceEquals(radio, chosenRadio));
                radio.EnableInClassList("save-modal__radio--subsumed", subsumed.Contains(radio));
            }
        }

        /// <summary>
        /// Collects all descendants, not just direct children, depth-first; a node with no Children
        /// array ends that branch.
        /// </summary>
        private void CollectDescendantRadios(ScopeNode node, HashSet<RadioButton> into)
        {
            if (node.Children == null)
            {
                return;
            }

            foreach (var child in node.Children)
            {
                if (_radioByNode.TryGetValue(child, out var radio))
                {
                    into.Add(radio);
                }

                CollectDescendantRadios(child, into);
            }
        }

        /// <summary>
        /// The class on the modal root carries the mode for styling, while the title and toggle
        /// text are set here directly.
        /// </summary>
        private void SetExpanded(bool expanded)
        {
            _expanded = expanded;
            EnableInClassList("save-modal--expanded", expanded);
            // In quick mode the title falls back to the caller-supplied text.
            _title.text = expanded ? "Advanced Save" : _quickTitle;
            _expandToggle.text = expanded ? "−  Quick Save" : "+  Advanced";
        }

        /// <summary>
        /// An empty or whitespace-only name returns silently, with no event and no status change.
        /// </summary>
        private void OnSaveClicked()
        {
            string trimmed = TrimmedName();
            if (string.IsNullOrEmpty(trimmed))
            {
                return;
            }

            ClearStatus();
            // Quick mode always saves Composed, even if the hidden tree holds another selection.
            SlotAspect scope = _expanded ? _selectedAspect : SlotAspect.Composed;
            Confirmed?.Invoke(trimmed, scope);
        }

        /// <summary>Shows a failure inside the modal (e.g. "name already exists"); keeps it open.</summary>
        public void ShowError(string message)
        {
            // A null or empty message still shows a generic failure text.
            _status.text = string.IsNullOrEmpty(message) ? "Couldn't save. Try again." : message;
            _status.style.display = DisplayStyle.Flex;
        }

        private void ClearStatus()
        {
            _status.text = string.Empty;
            _status.style.display = DisplayStyle.None;
        }

        private string TrimmedName()
        {
            // Null becomes empty before trimming, so a name of only spaces counts as empty.
            return (_nameField.value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Plain data for one tree row; GapAbove only adds a spacing class, and Children may be
        /// null for leaves.
        /// </summary>
        private sealed class ScopeNode
        {
            public string Label;
            public SlotAspect Aspect;
            public ScopeNode[] Children;
            public bool GapAbove;
        }

        /// <summary>
        /// Shared by every modal instance; each instance builds its own radios and maps them by
        /// these same node objects. BuildAdvancedPanel builds all roots but selects only the first,
        /// and here there is one root.
        /// </summary>
        private static readonly ScopeNode[] ScopeTree = new[]
        {
            new ScopeNode
            {
                Label = "Save All",
                Aspect = SlotAspect.Composed,
                Children = new[]
                {
                    new ScopeNode
                    {
                        // Selecting this row subsumes the two character and stage-set subtrees but
                        // not Save PostFX, which is a sibling under Save All.
                        Label = "Save Scene",
                        Aspect = SlotAspect.Scene,
                        Children = new[]
                        {
                            new ScopeNode
                            {
                                Label = "Save Character",
                                Aspect = SlotAspect.Battle,
                                Children = new[]
                                {
                                    new ScopeNode { Label = "Save Person", Aspect = SlotAspect.Person },
                                    new ScopeNode { Label = "Save Equipment", Aspect = SlotAspect.Equipment },
                                },
                            },
                            new ScopeNode
                            {
                                Label = "Save Stage Set",
                                Aspect = SlotAspect.Backdrop,
                                Children = new[]
                                {
                                    new ScopeNode { Label = "Save Effects", Aspect = SlotAspect.Effect },
                                    new ScopeNode { Label = "Save Location", Aspect = SlotAspect.World },
                                },
                            },
                        },
                    },
                    new ScopeNode { Label = "Save PostFX", Aspect = SlotAspect.PostFx, GapAbove = true },
                },
            },
        };
    }
}
