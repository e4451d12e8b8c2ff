/*
 * Drives the model upload dialog from a shared upload store: each store change either tears the
 * dialog down or rebuilds its whole view state and pushes any new thumbnails into an open texture
 * picker. User actions in the dialog and picker are forwarded to the upload use case, which
 * updates the store and so triggers the next render. The picker's tile order is kept in
 * `_pickable`, so that thumbnails arriving later land on the right tiles. Dispose stops listening,
 * cancels the upload and removes both modals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.Core.Models;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Models;
using VelvoVo.ZenneLor.UI.Components;

namespace VelvoVo.ZenneLor.UI.Screens.SceneBuilder
{
    /// <summary>
    /// Shows the modal while a model is being uploaded, and closes it when the upload goes idle.
    /// </summary>
    public sealed class ModelUploadPresenter : IDisposable
    {
        /// <summary>
        /// Parent element that the upload modal is added to; `_preview` is passed into the modal
        /// itself.
        /// </summary>
        private readonly VisualElement _screen;
        private readonly VisualElement _preview;
        private readonly LanguageStore _languageStore;
        private readonly ModelUploadStore _store;
        private readonly ModelUploadUseCase _upload;
        private readonly IFileBrowser _fileBrowser;
        /// <summary>
        /// Null whenever no dialog is shown. OnStoreChanged creates it lazily on the first change
        /// whose stage is not Closed.
        /// </summary>
        private ModelUploadModal _modal;
        private ThumbnailPickerModal _picker;
        private bool _isDisposed;
        /// <summary>
        /// Texture indices in picker tile order, offset by one because tile 0 is "None". It is
        /// empty whenever no picker is open.
        /// </summary>
        private IReadOnlyList<int> _pickable = Array.Empty<int>();

        public ModelUploadPresenter(
            VisualElement screen,
            VisualElement preview,
            LanguageStore languageStore,
            ModelUploadStore store,
            ModelUploadUseCase upload,
            IFileBrowser fileBrowser)
        {
            _screen = screen;
            _preview = preview;
            _languageStore = languageStore;
            _store = store;
            _upload = upload;
            _fileBrowser = fileBrowser;
            // Subscribed for the presenter's lifetime and removed in Dispose.
            _store.Changed += OnStoreChanged;
        }

        /// <summary>
        /// Raised with the slot key and subslot index captured before creation started, and only
        /// when creation succeeds.
        /// </summary>
        public event Action<string, int> Created;

        /// <summary>Starts reading a model file for the given slot.</summary>
        public async Task<bool> OpenAsync(string slotKey, int subslotIndex, string path)
        {
            // After Dispose nothing is started and the call reports success.
            if (_isDisposed) { return true; }
            var result = await _upload.OpenAsync(slotKey, subslotIndex, path);
            return result.IsSuccess;
        }

        public void Dispose()
        {
            // Unsubscribes before cancelling, so any store change the cancel causes no longer
            // reaches this presenter.
            _isDisposed = true;
            _store.Changed -= OnStoreChanged;
            _upload.Cancel();
            Close();
        }

        private void OnStoreChanged()
        {
            // Closed is the only stage that removes the dialog. Every other stage keeps it open
            // and re-renders it.
            if (_store.Stage == ModelUploadStage.Closed)
            {
                Close();
                return;
            }
            if (_modal == null) { Open(); }

            _modal.Render(BuildState());

            // Tile numbers are offset by one past "None". For example, `_pickable[0]` maps to tile
            // 1. Textures with no thumbnail entry yet are skipped and filled in on a later change.
            for (var index = 0; _picker != null && index < _pickable.Count; index++)
            {
                if (_store.Thumbnails.TryGetValue(_pickable[index], out var bytes))
                {
                    _picker.SetThumbnail(index + 1, bytes);
                }
            }
        }

        private void Open()
        {
            // Headings are translated once, when the modal is built, not on every render.
            _modal = new ModelUploadModal(_preview, new ModelUploadHeadings
            {
                Parts = _languageStore.Translate("Objects"),
                Animation = _languageStore.Translate("Animation"),
                BlendShapes = _languageStore.Translate("Blend Shapes"),
                Textures = _languageStore.Translate("Textures"),
                Create = _languageStore.Translate("Create Item"),
                Cancel = _languageStore.Translate("Cancel")
            });
            _modal.PartToggled += OnPartToggled;
            _modal.AnimationChosen += OnAnimationChosen;
            _modal.BlendShapesChosen += OnBlendShapesChosen;
            _modal.MapClicked += OnMapClicked;
            _modal.CreateClicked += OnCreateClicked;
            // Cancelling the dialog only cancels the upload. The dialog itself is removed later,
            // when the store reaches the Closed stage.
            _modal.Cancelled += _upload.Cancel;
            _screen.Add(_modal);
        }

        private void Close()
        {
            // The picker lives inside the modal, so it is closed first, which also clears
            // `_pickable`.
            ClosePicker();
            _modal?.RemoveFromHierarchy();
            _modal = null;
        }

        private ModelUploadViewState BuildState()
        {
            // Choosing is the only stage where parts, answers and maps can be edited. Create also
            // needs at least one object kept, and cancel is blocked only while the item is being
            // made.
            var ready = _store.Stage == ModelUploadStage.Choosing;
            return new ModelUploadViewState
            {
                Title = _store.Name,
                Status = StatusNow(),
                Error = _store.Error == null ? null : _languageStore.Translate(_store.Error),
                CanChoose = ready,
                CanCreate = ready && _store.Objects.Count > 0,
                CanCancel = _store.Stage != ModelUploadStage.Creating,
                Parts = BuildParts(),
                PartsSummary = PartsSummary(),
                Animation = AnimationQuestion(),
                BlendShapes = BlendShapesQuestion(),
                Materials = _store.ShownMaterials.Select(BuildMaterial).ToList(),
                MissingTextures = MissingTextures(),
                MissingNames = _store.Model == null ? null : string.Join("\n", _store.Model.MissingTextures)
            };
        }

        private string StatusNow()
        {
            // Reading and Creating take priority. Otherwise a status is shown only while the
            // preview is refreshing, and null hides it.
            if (_store.Stage == ModelUploadStage.Reading) { return _languageStore.Translate("Reading the model…"); }
            if (_store.Stage == ModelUploadStage.Creating) { return _languageStore.Translate("Making the item…"); }
            return _store.IsPreviewing ? _languageStore.Translate("Updating the view…") : null;
        }

        private IReadOnlyList<ModelUploadPartState> BuildParts()
        {
            // With fewer than two parts there is nothing to toggle, so the parts list is left
            // empty.
            if (_store.Parts.Count < 2) { return Array.Empty<ModelUploadPartState>(); }
            return _store.Parts
                .Select(part => new ModelUploadPartState
                {
                    Name = _languageStore.Translate(part.Name),
                    Triangles = _languageStore.Translate("{0} triangles", part.Triangles.ToString("N0")),
                    IsIn = _store.Objects.Contains(part.Object)
                })
                .ToList();
        }

        private string PartsSummary()
        {
            // Parts with zero triangles are left out of the total. With parts A(100), B(0) and
            // C(50), and the objects of A and C kept, this gives "2 of 2 · 150 triangles". The
            // first number is the size of `_store.Objects` itself.
            var withTriangles = _store.Parts.Where(part => part.Triangles > 0).ToList();
            var kept = withTriangles.Where(part => _store.Objects.Contains(part.Object)).Sum(part => part.Triangles);
            return _languageStore.Translate("{0} of {1} · {2} triangles", _store.Objects.Count, withTriangles.Count, kept.ToString("N0"));
        }

        private void OnPartToggled(int index, bool isIn)
        {
            // The index is a position in `_store.Parts`, matching the order BuildParts renders.
            // The whole part's meshes are switched together.
            _upload.SetObjects(_store.Parts[index].Meshes, isIn);
        }

        private ModelUploadQuestionState AnimationQuestion()
        {
            var animations = _store.Animations;
            if (animations.Count == 0) { return null; }
            // A single animation is asked as Keep or Leave Out. Answer 1 then falls through to -1
            // in OnAnimationChosen, because 1 is not below a count of 1.
            if (animations.Count == 1)
            {
                return new ModelUploadQuestionState
                {
                    Text = _languageStore.Translate("It has an animation. Keep it?"),
                    Answers = KeepOrNot(),
                    Selected = _store.Animation >= 0 ? 0 : 1
                };
            }
            var none = new[] { _languageStore.Translate("None") };
            return new ModelUploadQuestionState
            {
                Text = _languageStore.Translate("It has {0} animations. Which one should it play?", animations.Count),
                Answers = animations.Select(animation => _store.Model.Animations[animation].Name).Concat(none).ToList(),
                Selected = _store.Animation >= 0 ? IndexOf(animations, _store.Animation) : animations.Count
            };
        }

        private void OnAnimationChosen(int answer)
        {
            var animations = _store.Animations;
            // Answers past the animation list, which is "None" or "Leave Out", map to -1. For
            // animations [2, 5], answer 1 sets 5 and answer 2 sets -1.
            _upload.SetAnimation(answer < animations.Count ? animations[answer] : -1);
        }

        private ModelUploadQuestionState BlendShapesQuestion()
        {
            if (_store.BlendShapeCount == 0) { return null; }
            return new ModelUploadQuestionState
            {
                Text = _store.BlendShapeCount == 1
                    ? _languageStore.Translate("It has a blend shape, which changes its form. Keep it?")
                    : _languageStore.Translate("It has {0} blend shapes, which change its form. Keep them?", _store.BlendShapeCount),
                Hint = _store.FaceShapeCount == 0
                    ? _languageStore.Translate("None is named for a part of the face, so only an animation would move them.")
                    : _store.FaceShapeCount == 1
                        ? _languageStore.Translate("One of them follows your face.")
                        : _languageStore.Translate("{0} of them follow your face.", _store.FaceShapeCount),
                Answers = KeepOrNot(),
                Selected = _store.KeepsBlendShapes ? 0 : 1
            };
        }

        private void OnBlendShapesChosen(int answer)
        {
            // Answer 0 is "Keep" and anything else is "Leave Out", matching the order from
            // KeepOrNot.
            _upload.SetKeepsBlendShapes(answer == 0);
        }

        private string[] KeepOrNot()
        {
            return new[] { _languageStore.Translate("Keep"), _languageStore.Translate("Leave Out") };
        }

        private static int IndexOf(IReadOnlyList<int> list, int value)
        {
            // Linear search that returns -1 when the value is absent.
            for (var index = 0; index < list.Count; index++)
            {
                if (list[index] == value) { return index; }
            }
            return -1;
        }

        private ModelUploadMaterialState BuildMaterial(int index)
        {
            // The index is a material index in the store, taken from `ShownMaterials`.
            var material = _store.Materials[index];
            return new ModelUploadMaterialState
            {
                Name = material.Name,
                Maps = ModelMaps.Kinds.Select(kind => BuildMap(material, kind)).ToList()
            };
        }

        private ModelUploadMapState BuildMap(ModelMaterialDto material, ModelMapKind kind)
        {
            // -1 means the material has no map of this kind. The tooltip then gives only the
            // purpose, and no texture name is looked up.
            var texture = material.Maps.TryGetValue(kind, out var map) ? map.Texture : -1;
            var colour = material.Colour;
            return new ModelUploadMapState
            {
                Label = LabelOf(kind),
                Tooltip = texture < 0 ? PurposeOf(kind) : $"{PurposeOf(kind)}\n{_store.Model.Textures[texture].Name}",
                HasTexture = texture >= 0,
                Thumbnail = ThumbnailOf(texture),
                Colour = kind == ModelMapKind.Colour ? new Color(colour.X, colour.Y, colour.Z) : (Color?)null
            };
        }

        private string LabelOf(ModelMapKind kind)
        {
            return kind switch
            {
                ModelMapKind.Colour => _languageStore.Translate("Color"),
                ModelMapKind.Normal => _languageStore.Translate("Normal"),
                ModelMapKind.Metallic => _languageStore.Translate("Metallic"),
                ModelMapKind.Roughness => _languageStore.Translate("Roughness"),
                ModelMapKind.Occlusion => _languageStore.Translate("Occlusion"),
                _ => _languageStore.Translate("Emission")
            };
        }

        private string PurposeOf(ModelMapKind kind)
        {
            return kind switch
            {
                ModelMapKind.Colour => _languageStore.Translate("Its colors"),
                ModelMapKind.Normal => _languageStore.Translate("Its small bumps and folds"),
                ModelMapKind.Metallic => _languageStore.Translate("Where it's metal"),
                ModelMapKind.Roughness => _languageStore.Translate("Where it's dull and where it shines"),
                ModelMapKind.Occlusion => _languageStore.Translate("The shade in its creases"),
                _ => _languageStore.Translate("Where it glows")
            };
        }

        private string MissingTextures()
        {
            // With no model loaded, the count is 0 and no warning is shown.
            var missing = _store.Model?.MissingTextures.Count ?? 0;
            return missing switch
            {
                0 => null,
                1 => _languageStore.Translate("A texture the model asks for wasn't found beside it. Check the squares below."),
                _ => _languageStore.Translate("{0} textures the model asks for weren't found beside it. Check the squares below.", missing)
            };
        }

        private void OnMapClicked(int shownMaterial, int map)
        {
            // Clicks are ignored outside the Choosing stage, for example while reading or
            // creating.
            if (_store.Stage == ModelUploadStage.Choosing)
            {
                OpenPicker(_store.ShownMaterials[shownMaterial], ModelMaps.Kinds[map]);
            }
        }

        private void OpenPicker(int material, ModelMapKind kind)
        {
            // Only one picker exists at a time. Opening a new one closes the old one and resets
            // `_pickable`.
            ClosePicker();

            var textures = _store.Model.Textures;
            var chosen = _store.Materials[material].Maps.TryGetValue(kind, out var current) ? current.Texture : -1;

            // Unreadable textures are dropped unless already assigned. The current texture is
            // sorted first, then textures whose names suit the kind, then the rest by name
            // ignoring case. The current one therefore always survives WithoutCopies as tile 1.
            var pickable = WithoutCopies(Enumerable.Range(0, textures.Count)
                .Where(index => index == chosen || !IsUnreadable(index))
                .OrderBy(index => index == chosen ? 0 : 1)
                .ThenBy(index => ModelMaps.IsNamedFor(kind, textures[index].Name) ? 0 : 1)
                .ThenBy(index => textures[index].Name, StringComparer.OrdinalIgnoreCase));
            // Tile 0 is always "None", so every texture tile index is one more than its position
            // in `pickable`.
            var tiles = Enumerable.Empty<ThumbnailTileState>()
                .Append(new ThumbnailTileState { Name = _languageStore.Translate("None") })
                .Concat(pickable.Select(index => new ThumbnailTileState
                {
                    Name = textures[index].Name,
                    Thumbnail = ThumbnailOf(index)
                }))
                .ToList();
            _pickable = pickable;
            _picker = new ThumbnailPickerModal(
                _store.Materials[material].Name + " — " + LabelOf(kind),
                tiles,
                chosen < 0 ? 0 : 1,
                _languageStore.Translate("Cancel"),
                _languageStore.Translate("Choose a File"));
            _picker.Chosen += tile =>
            {
                ClosePicker();
                // Uses the local `pickable` captured here, not the field, because ClosePicker has
                // just emptied the field. Tile 0 clears the map with -1.
                _ = _upload.SetMapAsync(material, kind, tile > 0 ? pickable[tile - 1] : -1);
            };
            _picker.Cancelled += ClosePicker;
            _picker.ActionClicked += () => ChooseFile(material, kind);
            _modal.ShowPicker(_picker);
        }

        /// <summary>Keeps the first of any two textures that have the same name and the same picture, so the grid isn't twice as big as it needs to be.</summary>
        private IReadOnlyList<int> WithoutCopies(IEnumerable<int> textures)
        {
            var kept = new List<int>();
            foreach (var index in textures)
            {
                var name = _store.Model.Textures[index].Name;
                var thumbnail = ThumbnailOf(index);
                // A texture without a thumbnail is never counted as a copy. A texture is compared
                // only with those already kept, so the earlier one in the sorted order wins.
                var copies = thumbnail != null && kept.Any(other =>
                    string.Equals(_store.Model.Textures[other].Name, name, StringComparison.OrdinalIgnoreCase)
                    && ThumbnailOf(other) is { } otherThumbnail
                    && otherThumbnail.AsSpan().SequenceEqual(thumbnail));
                if (!copies) { kept.Add(index); }
            }
            return kept;
        }

        private byte[] ThumbnailOf(int texture)
        {
            // Returns null both when there is no entry and when the entry is null.
            return _store.Thumbnails.TryGetValue(texture, out var bytes) ? bytes : null;
        }

        private bool IsUnreadable(int texture)
        {
            // A texture counts as unreadable only when its entry exists with null bytes. A texture
            // with no entry is kept in the picker.
            return _store.Thumbnails.TryGetValue(texture, out var bytes) && bytes == null;
        }

        private async void ChooseFile(int material, ModelMapKind kind)
        {
            var path = await _fileBrowser.OpenSingleFileAsync(
                _languageStore.Translate("Choose a Texture"),
                ModelImages.Extensions.ToArray());
            // The stage is checked again after the dialog returns, because it can change while the
            // file browser is open. An empty or null path means nothing was chosen.
            if (string.IsNullOrEmpty(path) || _store.Stage != ModelUploadStage.Choosing) { return; }

            ClosePicker();
            // A negative index means the texture was not added, and the map stays as it was.
            var texture = await _upload.AddTextureAsync(path);
            if (texture >= 0) { await _upload.SetMapAsync(material, kind, texture); }
        }

        private void ClosePicker()
        {
            if (_picker == null) { return; }
            _picker.RemoveFromHierarchy();
            _picker = null;
            _pickable = Array.Empty<int>();
            // Focus goes back to the dialog, if there still is one.
            _modal?.Focus();
        }

        private async void OnCreateClicked()
        {
            // The slot is read before awaiting, so Created reports the slot this upload was for
            // even if the store's values change during creation.
            var slotKey = _store.SlotKey;
            var index = _store.SubslotIndex;
            // The `N` format gives the GUID as 32 hex digits without hyphens, so each created item
            // gets a fresh name.
            var result = await _upload.CreateAsync($"upload-{Guid.NewGuid():N}");
            if (result.IsSuccess) { Created?.Invoke(slotKey, index); }
        }
    }
}
