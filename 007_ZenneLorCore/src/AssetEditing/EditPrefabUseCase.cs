/*
 * Edits to an open prefab's draft build a new snapshot, hand it to the store and redraw the
 * character through the preview, which is given both the new draft and the one it replaced. The
 * store holds the shared state: the saved and draft snapshots, the selection, the dirty and saving
 * flags, and the last error or note. Transform, material, colour, smoothness, texture and copy
 * edits check CanEdit before changing anything, directly or through CanResetTransform, while
 * selection and Revert only look at the draft and store flags. Material conversion and copying
 * change assets on disk, re-read the prefab, and lay the draft's edited materials over the fresh
 * list before redrawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// Edits go into the draft and are drawn on the open prefab's character
    /// at once, so the change can be inspected before anything is written.
    /// An edit that can't be drawn is reported as failed.
    /// </summary>
    public sealed class EditPrefabUseCase
    {
        private readonly IPrefabEditor _prefabEditor;
        private readonly PrefabEditStore _store;
        private readonly PrefabPreview _preview;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public EditPrefabUseCase(
            IPrefabEditor prefabEditor,
            IItemPreviewer itemPreviewer,
            PrefabEditStore store,
            ItemReviewStore itemReviewStore,
            SessionStore sessionStore,
            ILogger logger)
        {
            _prefabEditor = prefabEditor;
            _store = store;
            // The preview is built here from the editor, the previewer and the review store rather
            // than passed in, so each use case has its own.
            _preview = new PrefabPreview(prefabEditor, itemPreviewer, itemReviewStore);
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>
        /// Every editing method returns false or fails at once when this is false: the session must
        /// be an admin, a prefab must be open, and no save may be running.
        /// </summary>
        private bool CanEdit => _sessionStore.IsAdmin && _store.Draft != null && !_store.IsSaving;

        public void SelectNode(string path)
        {
            // Selection needs only an open draft, not admin rights.
            if (_store.Draft != null) _store.NodeSelected(path);
        }

        public void SelectSlot(int slot)
        {
            // Picking the slot that is already selected doesn't notify the store again.
            if (_store.Draft != null && slot != _store.SelectedSlot) _store.SlotSelected(slot);
        }

        public bool SetTransform(string nodePath, PrefabTransformPart part, int axis, float value)
        {
            // The axis must be 0, 1 or 2, and NaN or infinite values are refused before the draft
            // is touched.
            if (!CanEdit || axis < 0 || axis > 2 || float.IsNaN(value) || float.IsInfinity(value)) return false;

            var before = Node(nodePath);
            if (before == null) return false;

            // Only one component of one part is replaced, and any part other than Position or
            // Rotation is treated as Scale. For example, Rotation with axis 1 and value 90 keeps
            // position, scale and the other two rotation components as they were.
            PrefabNodeDto node = part switch
            {
                PrefabTransformPart.Position => With(before, before.Position.With(axis, value), before.Rotation, before.Scale),
                PrefabTransformPart.Rotation => With(before, before.Position, before.Rotation.With(axis, value), before.Scale),
                _ => With(before, before.Position, before.Rotation, before.Scale.With(axis, value)),
            };
            return Apply(PrefabDrafts.WithNode(_store.Draft, node));
        }

        /// <summary>
        /// True when the node holds a transform different to the one the prefab
        /// was read with.
        /// </summary>
        public bool CanResetTransform(string nodePath)
        {
            var now = Node(nodePath);
            var saved = SavedNode(nodePath);
            // Both lookups tolerate a missing draft or saved snapshot, and a node absent from
            // either gives false.
            return CanEdit && now != null && saved != null && !PrefabDrafts.SameTransform(now, saved);
        }

        /// <summary>
        /// Puts the node's transform back to the one the prefab was read with.
        /// When that leaves the draft the same as the saved prefab, the draft is
        /// reverted outright, so it no longer counts as changed.
        /// </summary>
        public bool ResetTransform(string nodePath)
        {
            // CanResetTransform has already checked CanEdit and that the node exists in both
            // snapshots, so the lookups below are not null.
            if (!CanResetTransform(nodePath)) return false;

            var saved = SavedNode(nodePath);
            var node = PrefabDrafts.WithNode(_store.Draft,
                With(Node(nodePath), saved.Position, saved.Rotation, saved.Scale));
            // When other edits remain, this is an ordinary edit through Apply.
            if (!PrefabDrafts.Unchanged(node, _store.Saved)) return Apply(node);

            // The draft is kept before Reverted so the preview can be drawn against what was on
            // screen.
            var before = _store.Draft;
            _store.Reverted();
            var shown = _preview.Show(_store.Saved, before);
            if (!shown.IsSuccess)
            {
                // The store stays reverted here; only the drawing error is recorded.
                _store.EditFailed(shown.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Points one of the open prefab's slots at another material. The
        /// character is redrawn so the change is there to inspect before
        /// saving.
        /// </summary>
        public bool SetMaterial(string nodePath, int slot, string materialPath)
        {
            var node = Node(nodePath);
            var material = _store.MaterialAt(materialPath);
            // The material must be one the store lists, and the slot must fall inside the node's
            // material list.
            if (!CanEdit || node?.Materials == null || slot < 0 || slot >= node.Materials.Count || material == null)
                return false;

            // The built-in Standard shader shows pink here, so the material is
            // made URP Lit first.
            if (!BuiltInShaders.IsStandard(material.Shader)) return Assign(node, slot, materialPath);

            // On success the converted material's path comes back through the out parameter, and
            // it may be a copy's path rather than the original.
            var note = ConvertToLit(material, out var litMaterialPath);
            if (note == null) return false;

            // The node is looked up again because the conversion replaced the draft, and the slot
            // is pointed at the Lit path.
            var assigned = Assign(Node(nodePath), slot, litMaterialPath!);
            // The note is recorded only when the slot was actually assigned.
            if (assigned) _store.Noted(note);
            return assigned;
        }

        private bool Assign(PrefabNodeDto node, int slot, string materialPath)
        {
            // Choosing the material already in the slot succeeds without a new snapshot or redraw.
            if (node.Materials[slot] == materialPath) return true;

            // A fresh array is built, so the node in the previous draft keeps its own list.
            var materials = node.Materials.ToArray();
            materials[slot] = materialPath;
            return Apply(PrefabDrafts.WithNode(_store.Draft, new PrefabNodeDto
            {
                Path = node.Path, Name = node.Name, Depth = node.Depth,
                Position = node.Position, Rotation = node.Rotation, Scale = node.Scale,
                Materials = materials, HasMesh = node.HasMesh,
            }));
        }

        /// <summary>
        /// Switches a built-in Standard material to URP Lit: a copy beside the
        /// prefab when the original is read only, the original converted in
        /// place otherwise. Returns the note to show, or null when it failed.
        /// </summary>
        private string? ConvertToLit(PrefabMaterialDto material, out string? litPath)
        {
            // Cleared first, so every failure return leaves it null.
            litPath = null;

            var conversion = _prefabEditor.ConvertToLit(material.Path, _store.PrefabPath);
            if (!conversion.IsSuccess)
            {
                _store.EditFailed(material.Name + " uses the built-in Standard shader, which shows pink here, and couldn't be made URP Lit: " + conversion.Error);
                return null;
            }

            // The prefab is read again so the converted material, or its copy, appears in its new
            // state.
            var read = _prefabEditor.Read(_store.PrefabPath);
            if (!read.IsSuccess)
            {
                _store.EditFailed(read.Error);
                return null;
            }

            litPath = conversion.Value.MaterialPath;
            var before = _store.Draft;

            // Changed in place, so every use is Lit now. Edits to it not saved
            // yet were made for the Standard shader, so they are dropped.
            var changedInPlace = !conversion.Value.Copied;
            // Unsaved edits count as dropped only for an in-place conversion whose draft entry
            // differs from the saved entry.
            var editsDropped = changedInPlace
                && before.Materials.FirstOrDefault(edited => edited.Path == material.Path)
                    != _store.Saved?.Materials?.FirstOrDefault(saved => saved.Path == material.Path);

            if (!_store.IsDirty)
            {
                // With nothing unsaved, the fresh read becomes both the saved snapshot and the
                // draft.
                _store.MaterialsListed(read.Value, read.Value);
            }
            else
            {
                // An out parameter can't be used inside a lambda, so the path is copied to a local
                // first.
                var convertedPath = litPath;
                // Each freshly read material keeps its draft version when one exists, except the
                // converted-in-place one, which takes the fresh Lit version; a material new in the
                // read, such as a copy, enters as read.
                var materials = read.Value.Materials.Select(fresh =>
                    changedInPlace && fresh.Path == convertedPath
                        ? fresh
                        : before.Materials.FirstOrDefault(edited => edited.Path == fresh.Path) ?? fresh).ToList();
                _store.MaterialsListed(read.Value, new PrefabSnapshotDto
                {
                    PrefabPath = before.PrefabPath,
                    Nodes = before.Nodes,
                    Materials = materials,
                    Textures = read.Value.Textures,
                });
            }

            // A drawing failure is recorded, but the conversion has already happened on disk, so
            // the note is still returned.
            var shown = _preview.Show(_store.Draft, before);
            if (!shown.IsSuccess) _store.EditFailed(shown.Error);

            // The copy's name is taken from the refreshed store, falling back to the original's
            // name.
            var adopted = _store.MaterialAt(litPath!)?.Name ?? material.Name;
            _logger.Log("[PrefabEdit] Made " + material.Path + " (" + material.Shader + ") URP Lit"
                        + (changedInPlace ? string.Empty : " as " + litPath)
                        + " for " + _store.PrefabPath + ".");
            var messages = new List<string>
            {
                changedInPlace
                    ? material.Name + " was on the built-in Standard shader, which shows pink here, so it's URP Lit now, wherever it's used."
                    : material.Name + " is on the built-in Standard shader, which shows pink here, and is read only, so the slot has "
                      + adopted + ", a URP Lit copy of it beside the prefab.",
            };
            // Warnings from the conversion follow the main message, and a null list adds nothing.
            messages.AddRange(conversion.Value.Warnings ?? Array.Empty<string>());
            if (editsDropped) messages.Add("Its edits not saved were for the Standard shader, so they were dropped.");
            return string.Join(" ", messages);
        }

        public bool SetColour(string materialPath, Rgba colour)
        {
            var material = _store.MaterialAt(materialPath);
            // The material must itself be editable and have a colour property.
            if (!CanEdit || material == null || !material.CanEdit || material.ColourProperty == null) return false;
            return Apply(PrefabDrafts.WithMaterial(_store.Draft, PrefabDrafts.WithColour(material, colour)));
        }

        public bool SetSmoothness(string materialPath, float smoothness)
        {
            var material = _store.MaterialAt(materialPath);
            if (!CanEdit || material == null || !material.CanEdit || material.Smoothness == null
                || float.IsNaN(smoothness) || float.IsInfinity(smoothness)) return false;

            // The value is held to the range 0 to 1, so 1.4 becomes 1 and -0.2 becomes 0; an
            // unchanged value succeeds without a redraw.
            var clamped = Math.Max(0f, Math.Min(1f, smoothness));
            if (material.Smoothness == clamped) return true;
            return Apply(PrefabDrafts.WithMaterial(_store.Draft, PrefabDrafts.WithSmoothness(material, clamped)));
        }

        public bool SetTexture(string materialPath, string property, string? texturePath)
        {
            var material = _store.MaterialAt(materialPath);
            if (!CanEdit || material == null || !material.CanEdit || string.IsNullOrEmpty(property)) return false;

            // The property is sought in Textures, then in MoreTextures; if neither lists it, it is
            // accepted only when it is the material's main texture property.
            var referenced = material.Textures?.FirstOrDefault(texture => texture.Property == property)
                             ?? material.MoreTextures?.FirstOrDefault(texture => texture.Property == property);
            var inShader = referenced?.InShader ?? property == material.TextureProperty;
            if (!inShader) return false;

            // A null path clears the texture; any other path must name a texture in the draft,
            // whose preview image goes with it.
            var picked = texturePath == null
                ? null
                : (_store.Draft.Textures ?? Array.Empty<PrefabTextureDto>()).FirstOrDefault(known => known.Path == texturePath);
            if (texturePath != null && picked == null) return false;

            return Apply(PrefabDrafts.WithMaterial(_store.Draft,
                PrefabDrafts.WithTexture(material, property, texturePath, picked?.PreviewPng)));
        }

        /// <summary>
        /// Copies the material one of the open prefab's slots uses to beside
        /// the prefab, and points that slot at the copy.
        /// </summary>
        public Result<string> CopyMaterial(string nodePath, int slot)
        {
            var node = Node(nodePath);
            // The slot must hold a material path to copy.
            if (!CanEdit || node?.Materials == null || slot < 0 || slot >= node.Materials.Count || node.Materials[slot] == null)
                return Result<string>.Fail(Localizable.Text("Choose a slot with a material."));

            var copied = _prefabEditor.CopyMaterial(node.Materials[slot], _store.PrefabPath);
            if (!copied.IsSuccess)
            {
                _store.EditFailed(copied.Error);
                // The failed result is returned as it came, error included.
                return copied;
            }

            // The prefab is read again so the copy joins the materials; edits
            // already in the draft are kept, and the textures come from what
            // was read.
            var read = _prefabEditor.Read(_store.PrefabPath);
            if (!read.IsSuccess)
            {
                _store.EditFailed(read.Error);
                return Result<string>.Fail(read.Error);
            }

            var draft = _store.Draft;
            // The fresh list is taken from disk with the draft's edited materials laid over it by
            // path.
            var materials = read.Value.Materials
                .Select(material => draft.Materials.FirstOrDefault(edited => edited.Path == material.Path) ?? material)
                .ToList();
            _store.MaterialsListed(read.Value, new PrefabSnapshotDto
            {
                PrefabPath = draft.PrefabPath,
                Nodes = draft.Nodes,
                Materials = materials,
                Textures = read.Value.Textures,
            });
            _logger.Log("[PrefabEdit] Copied " + node.Materials[slot] + " to " + copied.Value + " for " + _store.PrefabPath + ".");

            // This must follow MaterialsListed, since SetMaterial refuses paths the store doesn't
            // list; a copy still on the Standard shader is converted there too.
            SetMaterial(nodePath, slot, copied.Value);
            return copied;
        }

        /// <summary>
        /// Puts the open prefab's character back as the asset authored it.
        /// </summary>
        public void Revert()
        {
            // Nothing happens when there are no changes or a save is running.
            if (!_store.IsDirty || _store.IsSaving) return;
            var before = _store.Draft;
            _store.Reverted();
            _preview.Show(_store.Saved, before);
        }

        /// <summary>
        /// A null path is matched as an empty string.
        /// </summary>
        private PrefabNodeDto? Node(string path) =>
            _store.Draft?.Nodes?.FirstOrDefault(node => node.Path == (path ?? string.Empty));

        private PrefabNodeDto? SavedNode(string path) =>
            _store.Saved?.Nodes?.FirstOrDefault(node => node.Path == (path ?? string.Empty));

        private bool Apply(PrefabSnapshotDto draft)
        {
            var before = _store.Draft;
            // The new draft is stored before drawing, so it stays stored even when the redraw
            // fails.
            _store.Edited(draft);
            var shown = _preview.Show(draft, before);
            if (!shown.IsSuccess)
            {
                _store.EditFailed(shown.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Path, name, depth, materials and mesh flag are copied over; only the transform is
        /// replaced.
        /// </summary>
        private static PrefabNodeDto With(PrefabNodeDto node, AxisVec3 position, AxisVec3 rotation, AxisVec3 scale) => new()
        {
            Path = node.Path, Name = node.Name, Depth = node.Depth,
            Position = position, Rotation = rotation, Scale = scale,
            Materials = node.Materials, HasMesh = node.HasMesh,
        };
    }
}
