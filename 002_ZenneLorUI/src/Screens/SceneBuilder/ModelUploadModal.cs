/*
 * Builds a UI Toolkit form once from a set of headings, fills it from a view state on every Render
 * call, and turns clicks back into events carrying part, answer, material and map indexes. The
 * constructor creates every fixed element. Render stores the state and then updates text, enabled
 * flags and visibility. The part rows, material rows and answer buttons are rebuilt or resized
 * only when their counts or texts change. Tooltips read the stored state when the pointer hovers,
 * not when they are built. Two scrims are placed by measuring the preview element after layout,
 * through geometry callbacks that are registered on attach and removed on detach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.UI.Components;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.SceneBuilder
{
    /// <summary>
    /// The full anchor form: the model's parts, its animation, its blend shapes, and its textures.
    /// Its card draws its own border, fill, frame and close cross. The model preview stays visible
    /// beside it, and popups such as texture pack pickers are placed relative to that preview.
    /// What it shows is decided by <see cref="ModelUploadPresenter"/>.
    /// </summary>
    public sealed class ModelUploadModal : VisualElement
    {
        /// <summary>
        /// How far each deeper mesh object is nested, so a hierarchy reads as a hierarchy.
        /// </summary>
        private const float IndentPixels = 16f;

        /// <summary>The framed area the popups sit beside and below - the one frame it does not cover.</summary>
        private readonly VisualElement _preview;
        /// <summary>
        /// Holds the card and any pickers. Its width is set to the preview's left edge in Place.
        /// </summary>
        private readonly VisualElement _beside;
        /// <summary>
        /// Starts at the preview's left edge and just under its bottom edge, as set in Place.
        /// </summary>
        private readonly VisualElement _below;
        /// <summary>
        /// Shows text from getters that are called at hover time, so it follows whatever state was
        /// rendered last.
        /// </summary>
        private readonly HoverTooltip _tooltip;
        private readonly Label _title;
        private readonly Button _close;
        private readonly ScrollView _body;
        private readonly VisualElement _partsSection;
        private readonly Label _partsSummary;
        private readonly ScrollView _parts;
        private readonly Question _animation;
        private readonly Question _blendShapes;
        private readonly VisualElement _materialsSection;
        private readonly Label _missing;
        private readonly VisualElement _materials;
        private readonly Label _error;
        private readonly Label _status;
        private readonly Button _cancel;
        private readonly Button _create;
        /// <summary>
        /// The last state passed to Render. It is null until the first Render, and the tooltip
        /// getters read it later.
        /// </summary>
        private ModelUploadViewState _state;

        /// <summary>Fires with (part index, is it in).</summary>
        public event Action<int, bool> PartToggled;
        /// <summary>Fires with the index of the clip chosen.</summary>
        public event Action<int> AnimationChosen;
        /// <summary>Fires with the index of the shape set chosen.</summary>
        public event Action<int> BlendShapesChosen;
        /// <summary>Fires with (material index, map index).</summary>
        public event Action<int, int> MapClicked;
        /// <summary>
        /// Raised only by the Create button in the footer.
        /// </summary>
        public event Action CreateClicked;
        /// <summary>
        /// Raised by the close cross, the Cancel button and Escape, so all three lead to one
        /// handler.
        /// </summary>
        public event Action Cancelled;

        /// <summary>
        /// Cleared when the form leaves its panel.
        /// </summary>
        private readonly ThumbnailTextures _thumbnails = new ThumbnailTextures();
        /// <summary>
        /// Matches state.Parts by index. The rows are rebuilt only when the number of parts
        /// changes.
        /// </summary>
        private readonly List<PartRow> _partRows = new List<PartRow>();
        /// <summary>
        /// Matches state.Materials by index. Rows are added or removed at the end so the count
        /// follows each Render.
        /// </summary>
        private readonly List<MaterialRow> _materialRows = new List<MaterialRow>();

        /// <summary>
        /// The preview is only measured and listened to, never added to this element. Position
        /// picking lets the form catch pointer events over its own area, and being focusable lets
        /// it receive Escape.
        /// </summary>
        public ModelUploadModal(VisualElement preview, ModelUploadHeadings headings)
        {
            _preview = preview;
            AddToClassList("model-upload");
            pickingMode = PickingMode.Position;
            focusable = true;

            // Two scrims: one beside the preview, which holds the card, and one below it.
            _beside = new VisualElement();
            _beside.AddToClassList("popup-scrim");
            Add(_beside);
            _below = new VisualElement();
            _below.AddToClassList("popup-scrim");
            Add(_below);

            // The card uses the popup-card border underlay - a feature-bar gradient behind a fill -
            // stretched to the full size by popup-card--full.
            VisualElement card = new VisualElement { name = "model-upload" };
            card.AddToClassList("popup-card");
            card.AddToClassList("popup-card--full");
            card.AddToClassList("model-upload__card");
            card.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());
            _beside.Add(card);

            // The fill and frame layers cover the whole card and let clicks through.
            VisualElement fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.AddToClassList("popup-card-fill");
            card.Add(fill);
            VisualElement frame = new VisualElement { pickingMode = PickingMode.Ignore };
            frame.AddToClassList("popup-frame");
            frame.AddToClassList("popup-frame--full");
            card.Add(frame);

            VisualElement titleRow = new VisualElement();
            titleRow.AddToClassList("popup-title-row");
            titleRow.AddToClassList("model-upload__title-row");
            card.Add(titleRow);
            _title = new Label { name = "model-upload-title" };
            _title.AddToClassList("popup-title");
            _title.AddToClassList("model-upload__title");
            titleRow.Add(_title);
            // The cross raises the same event as the Cancel button. Render keeps both enabled or
            // disabled together through CanCancel.
            _close = new Button(() => Cancelled?.Invoke()) { text = "x", name = "model-upload-close-btn" };
            _close.AddToClassList("popup-close");
            titleRow.Add(_close);
            _body = new ScrollView(ScrollViewMode.Vertical) { name = "model-upload-body" };
            _body.AddToClassList("model-upload__body");
            card.Add(_body);

            // --- The parts, then one section per question, then the textures.
            _partsSection = AddSection(headings.Parts, out VisualElement partsHeading);
            _partsSummary = new Label { name = "model-upload-parts-summary" };
            _partsSummary.AddToClassList("model-upload__summary");
            partsHeading.Add(_partsSummary);
            _parts = new ScrollView(ScrollViewMode.Vertical) { name = "model-upload-parts" };
            _parts.AddToClassList("model-upload__parts");
            _partsSection.Add(_parts);

            // The heading row is discarded here because Question adds its sentence, answers and
            // hint under the heading inside the same section.
            _animation = new Question(AddSection(headings.Animation, out _), index => AnimationChosen?.Invoke(index));
            _blendShapes = new Question(AddSection(headings.BlendShapes, out _), index => BlendShapesChosen?.Invoke(index));

            _materialsSection = AddSection(headings.Textures, out _);
            _missing = new Label { name = "model-upload-missing" };
            _missing.AddToClassList("model-upload__text");
            _missing.AddToClassList("model-upload__missing");
            _materialsSection.Add(_missing);
            _materials = new VisualElement { name = "model-upload-materials" };
            _materialsSection.Add(_materials);

            _error = new Label { name = "model-upload-error" };
            _error.AddToClassList("model-upload__error");
            card.Add(_error);

            VisualElement footer = new VisualElement();
            footer.AddToClassList("popup-row");
            footer.AddToClassList("popup-row--bottom");
            footer.AddToClassList("model-upload__buttons");
            card.Add(footer);
            _cancel = PopupButton.Build(headings.Cancel, "model-upload-cancel-btn", () => Cancelled?.Invoke(),
                true);
            footer.Add(_cancel);
            _status = new Label { name = "model-upload-status" };
            _status.AddToClassList("model-upload__status");
            footer.Add(_status);
            _create = PopupButton.Build(headings.Create, "model-upload-create-btn",
                () => CreateClicked?.Invoke(), false);
            footer.Add(_create);

            _tooltip = new HoverTooltip(this);
            // The missing-textures tooltip reads MissingNames from the current state each time it
            // is shown.
            _tooltip.Attach(_missing, () => _state.MissingNames);

            // Escape cancels, like the card's cross, and is stopped here so it cannot also reach
            // the viewer behind it.
            RegisterCallback<KeyDownEvent>(evt =>
            {
                // A disabled Cancel button also blocks Escape. While CanCancel is false, the key
                // is ignored and left to propagate.
                if (evt.keyCode != KeyCode.Escape || !_cancel.enabledSelf)
                {
                    return;
                }
                Cancelled?.Invoke();
                evt.StopPropagation();
            });

            // Measured, not assumed: the preview's frame is where the popups line up. Once
            // attached, the form takes focus so Escape reaches it.
            RegisterCallback<GeometryChangedEvent>(_ => Place());
            RegisterCallback<AttachToPanelEvent>(_ =>
            {
                // The preview callback is added on attach and removed on detach, so a detached
                // form stops reacting to the preview moving.
                _preview.RegisterCallback<GeometryChangedEvent>(OnPreviewMoved);
                // Focus is deferred to a later scheduler tick rather than taken inside the attach
                // event itself.
                schedule.Execute(() => Focus());
            });
            RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                _preview.UnregisterCallback<GeometryChangedEvent>(OnPreviewMoved);
                _thumbnails.Clear();
            });
        }

        /// <summary>
        /// Appends a new section to the scrolling body, so the order of calls in the constructor
        /// sets the order on screen. It hands back the heading row so a caller can add more to that
        /// line.
        /// </summary>
        private VisualElement AddSection(string heading, out VisualElement headingRow)
        {
            VisualElement section = new VisualElement();
            section.AddToClassList("model-upload__section");
            _body.Add(section);
            headingRow = new VisualElement();
            headingRow.AddToClassList("model-upload__heading-row");
            section.Add(headingRow);
            Label label = new Label(heading);
            label.AddToClassList("model-upload__heading");
            headingRow.Add(label);
            return section;
        }

        private void OnPreviewMoved(GeometryChangedEvent evt) => Place();

        /// <summary>
        /// Puts each scrim where the preview actually is, after layout has run.
        /// </summary>
        private void Place()
        {
            // Converts the preview's world rectangle into this element's coordinates. For example,
            // a preview at world x 400 inside a form at world x 100 gives xMin 300.
            Rect frame = this.WorldToLocal(_preview.worldBound);
            // Before layout has run, the bound can be NaN or have no width. The method then does
            // nothing and waits for the next geometry event.
            if (float.IsNaN(frame.width) || frame.width <= 0f)
            {
                return;
            }
            // The scrim beside the preview ends where the preview begins; the one below starts at
            // the preview's left edge, under its bottom edge.
            _beside.style.right = StyleKeyword.Auto;
            _beside.style.width = frame.xMin;
            _below.style.left = frame.xMin;
            _below.style.top = frame.yMax;
        }

        /// <summary>
        /// Shows a popup, such as a texture pack picker, beside the preview.
        /// </summary>
        public void ShowPicker(VisualElement picker) => _beside.Add(picker);

        /// <summary>
        /// Can be called any number of times. The state is stored first so that tooltips and map
        /// getters see the new state straight away.
        /// </summary>
        public void Render(ModelUploadViewState state)
        {
            _state = state;

            _title.text = state.Title;
            // A null status or error becomes empty text, and a null error also hides the error
            // label.
            _status.text = state.Status ?? string.Empty;
            _error.text = state.Error ?? string.Empty;
            Show(_error, state.Error != null);

            _cancel.SetEnabled(state.CanCancel);
            _close.SetEnabled(state.CanCancel);
            _create.SetEnabled(state.CanCreate);
            // Disabling the body's content container disables every part toggle, answer button and
            // map tile inside it at once.
            _body.contentContainer.SetEnabled(state.CanChoose);

            _partsSummary.text = state.PartsSummary ?? string.Empty;
            // A model with no parts hides the whole Parts section, including its heading and
            // summary.
            Show(_partsSection, state.Parts.Count > 0);
            RenderParts(state.Parts);

            _animation.Render(state.Animation);
            _blendShapes.Render(state.BlendShapes);

            Show(_materialsSection, state.Materials.Count > 0);
            _missing.text = state.MissingTextures ?? string.Empty;
            Show(_missing, state.MissingTextures != null);
            RenderMaterials(state.Materials);
        }

        /// <summary>
        /// None removes the element from layout entirely, so hidden sections take up no space.
        /// </summary>
        private static void Show(VisualElement element, bool isShown)
            => element.style.display = isShown ? DisplayStyle.Flex : DisplayStyle.None;

        private void RenderParts(IReadOnlyList<ModelUploadPartState> parts)
        {
            // When the count is unchanged, the existing rows are kept and only their check state
            // and styling are refreshed below.
            if (_partRows.Count != parts.Count)
            {
                _parts.Clear();
                _partRows.Clear();
                for (int i = 0; i < parts.Count; i++)
                {
                    _partRows.Add(BuildPart(i, parts[i]));
                }
            }
            for (int i = 0; i < parts.Count; i++)
            {
                PartRow row = _partRows[i];
                // Setting the value without notifying keeps Render from raising PartToggled again
                // and starting a loop back to whoever handles it.
                row.Box.SetValueWithoutNotify(parts[i].IsIn);
                row.Box.showMixedValue = parts[i].IsMixed;
                // Only rows that are fully out are dimmed. A row with IsIn false and IsMixed true
                // shows the mixed mark and is not dimmed.
                row.Root.EnableInClassList("model-upload__part--out", !parts[i].IsIn && !parts[i].IsMixed);
            }
        }

        private PartRow BuildPart(int index, ModelUploadPartState state)
        {
            VisualElement root = new VisualElement();
            root.AddToClassList("model-upload__part");
            // Nesting depth becomes left padding: depth 0 gets 0px, and depth 2 gets 32px.
            root.style.paddingLeft = state.Depth * IndentPixels;

            Toggle box = new Toggle();
            box.AddToClassList("model-upload__box");
            // Raises the toggle's new value for the index captured when the row was built.
            box.RegisterValueChangedCallback(change => PartToggled?.Invoke(index, change.newValue));
            root.Add(box);

            Label name = new Label(state.Name);
            name.AddToClassList("model-upload__part-name");
            name.EnableInClassList("model-upload__part-name--group", state.IsGroup);
            name.RegisterCallback<ClickEvent>(_ =>
                PartToggled?.Invoke(index, !box.value || box.showMixedValue));
            root.Add(name);

            // Info ignores the pointer, so clicks on it reach the row beneath.
            Label info = new Label(state.Info ?? state.Triangles ?? string.Empty) { pickingMode = PickingMode.Ignore };
            info.AddToClassList("model-upload__summary");
            root.Add(info);

            _parts.Add(root);
            return new PartRow(root, box);
        }

        private void RenderMaterials(IReadOnlyList<ModelUploadMaterialState> materials)
        {
            // Surplus rows are removed from the end. For example, with 5 rows and 3 materials,
            // rows 4 and then 3 are removed.
            for (int i = _materialRows.Count - 1; i >= materials.Count; i--)
            {
                _materialRows[^1].Root.RemoveFromHierarchy();
                _materialRows.RemoveAt(_materialRows.Count - 1);
            }
            while (_materialRows.Count < materials.Count)
            {
                // The new row's index equals the current count, so each row's material index
                // matches its position. Its squares are created once, from that material's map
                // count at this moment.
                _materialRows.Add(BuildMaterial(_materialRows.Count, materials[_materialRows.Count].Maps));
            }
            for (int m = 0; m < materials.Count; m++)
            {
                // Names and squares are refreshed on every Render, even for rows that were reused.
                _materialRows[m].Name.text = materials[m].Name;
                IReadOnlyList<ModelUploadMapState> maps = materials[m].Maps;
                for (int k = 0; k < maps.Count; k++)
                {
                    ModelUploadMapState map = materials[m].Maps[k];
                    VisualElement square = _materialRows[m].Squares[k];
                    // A square counts as empty only when it has neither a texture nor a colour.
                    square.EnableInClassList("model-upload__map-square--empty",
                        !map.HasTexture && map.Colour == null);
                    // A texture takes priority over a colour: the colour is passed only when there
                    // is no texture.
                    _thumbnails.Show(square, map.Thumbnail, map.HasTexture ? null : map.Colour);
                }
            }
        }

        private MaterialRow BuildMaterial(int material, IReadOnlyList<ModelUploadMapState> maps)
        {
            VisualElement root = new VisualElement();
            root.AddToClassList("model-upload__material");
            _materials.Add(root);
            Label name = new Label();
            name.AddToClassList("model-upload__material-name");
            root.Add(name);

            VisualElement grid = new VisualElement();
            grid.AddToClassList("model-upload__maps");
            root.Add(grid);

            List<VisualElement> squares = new List<VisualElement>();
            for (int k = 0; k < maps.Count; k++)
            {
                // A per-iteration copy of the index, so each tile's click and tooltip closures
                // keep their own map index.
                int map = k;
                // A whole button, never just the square: the square is too small and too empty to
                // click on its own.
                Button tile = new Button(() => MapClicked?.Invoke(material, map));
                tile.AddToClassList("model-upload__map");
                // The tooltip looks up the map in the state current at hover time, so its text
                // follows later Renders without the tile being rebuilt.
                _tooltip.Attach(tile, () => _state.Materials[material].Maps[map].Tooltip);
                grid.Add(tile);

                VisualElement square = new VisualElement { pickingMode = PickingMode.Ignore };
                square.AddToClassList("model-upload__map-square");
                tile.Add(square);
                squares.Add(square);

                Label label = new Label(maps[k].Label) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("model-upload__map-label");
                tile.Add(label);
            }
            return new MaterialRow(root, name, squares);
        }

        /// <summary>
        /// The parts of a rendered part row that Render needs again: the row, to dim it, and the
        /// checkbox.
        /// </summary>
        private sealed class PartRow
        {
            public readonly VisualElement Root;
            public readonly Toggle Box;

            public PartRow(VisualElement root, Toggle box)
            {
                Root = root;
                Box = box;
            }
        }

        /// <summary>
        /// The parts of a rendered material row that Render needs again: the row, its name label,
        /// and one square per map in map order.
        /// </summary>
        private sealed class MaterialRow
        {
            public readonly VisualElement Root;
            public readonly Label Name;
            public readonly IReadOnlyList<VisualElement> Squares;

            public MaterialRow(VisualElement root, Label name, IReadOnlyList<VisualElement> squares)
            {
                Root = root;
                Name = name;
                Squares = squares;
            }
        }

        /// <summary>One question's section: its sentence, its answers, and what the choice means.</summary>
        private sealed class Question
        {
            private readonly VisualElement _section;
            private readonly Label _text;
            private readonly VisualElement _answers;
            private readonly Label _hint;
            private readonly Action<int> _onChosen;
            /// <summary>
            /// Starts empty, so the first Render with any answers builds the buttons. An empty
            /// answer list matches it, and no buttons are built.
            /// </summary>
            private IReadOnlyList<string> _shown = Array.Empty<string>();

            public Question(VisualElement section, Action<int> onChosen)
            {
                _section = section;
                _onChosen = onChosen;
                _text = new Label();
                _text.AddToClassList("model-upload__text");
                section.Add(_text);
                _answers = new VisualElement();
                _answers.AddToClassList("model-upload__answers");
                section.Add(_answers);
                _hint = new Label();
                _hint.AddToClassList("model-upload__summary");
                _hint.AddToClassList("model-upload__hint");
                section.Add(_hint);
            }

            public void Render(ModelUploadQuestionState state)
            {
                // A null state hides the whole section, including its heading, for models where
                // the question does not apply.
                Show(_section, state != null);
                if (state == null)
                {
                    return;
                }
                _text.text = state.Text;
                _hint.text = state.Hint ?? string.Empty;
                Show(_hint, state.Hint != null);
                // Compares the answer texts one by one, so buttons are rebuilt only when the
                // answers change and not on every Render.
                if (!_shown.SequenceEqual(state.Answers))
                {
                    Build(state.Answers);
                }
                for (int i = 0; i < _answers.childCount; i++)
                {
                    // Only the button whose index equals Selected is marked. A Selected value
                    // outside the range, such as -1, leaves every button unmarked.
                    _answers[i].EnableInClassList("model-upload__answer--selected", i == state.Selected);
                }
            }

            private void Build(IReadOnlyList<string> answers)
            {
                _answers.Clear();
                // Remembers the answers that were built, for the comparison on the next Render.
                _shown = answers;
                for (int i = 0; i < answers.Count; i++)
                {
                    int index = i;
                    // Each button reports the index it was built at, through the callback given to
                    // the constructor.
                    Button button = new Button(() => _onChosen(index)) { text = answers[i] };
                    button.AddToClassList("model-upload__answer");
                    _answers.Add(button);
                }
            }
        }
    }

    /// <summary>The form's sentences, looked up by the caller so this class never reaches for text.</summary>
    public sealed class ModelUploadHeadings
    {
        /// <summary>
        /// The properties are init-only, so the headings are fixed once the object initializer has
        /// run.
        /// </summary>
        public string Parts { get; init; }
        public string Animation { get; init; }
        public string BlendShapes { get; init; }
        public string Textures { get; init; }
        public string Create { get; init; }
        public string Cancel { get; init; }
    }
}
