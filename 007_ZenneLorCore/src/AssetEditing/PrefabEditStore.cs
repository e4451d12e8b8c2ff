using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>The prefab loaded for the Editing panel and the clone it's been changed on — nothing here
    /// reaches the working folder until Save. All mutations happen on the Unity main thread; <see cref="Changed"/>
    /// is the single repaint signal (EditorWindow's Repaint is thread-affine).</summary>
    public sealed class PrefabEditStore
    {
        // The slot the little panel is pointed at — only read through SelectedSlot, which pins it into range, so
        // nothing has to zero it when the shown prefab or the selected node is swapped.
        private int _selectedSlot;

        public event Action Changed;

        /// <summary>The <c>.prefab</c> in the working folder this is showing — or was trying to (on a
        /// <see cref="LoadFailed"/>); null while there's no session or nothing is selected.</summary>
        public string PrefabPath { get; private set; }

        /// <summary>What's actually on the disk: the prefab as loaded, moved on only as far as what the disk moved
        /// on to — a Save, or a bulk change like Extract, which writes its own clone at the prefab's path. The
        /// loaded prefab is never edited in place (Unity's reload cache would hand the same instance back); this
        /// is the side that <see cref="IsDirty"/> compares to.</summary>
        public PrefabSnapshotDto Saved { get; private set; }
        /// <summary>What the fields, the colour-slot lists or the material editor are showing: what you're
        /// changing, on an in-memory clone of <see cref="Saved"/> until Save writes it. Referentially equal to
        /// Saved while clean, which is what the UI gates its buttons and twist-downs on.</summary>
        public PrefabSnapshotDto Draft { get; private set; }
        /// <summary>True while <see cref="Draft"/> is not <see cref="Saved"/> — the panel's exit gate and the
        /// edit inherit wait on this.</summary>
        public bool IsDirty => !ReferenceEquals(Draft, Saved);

        /// <summary>Which colour slot the fields are pointed at — 0 when the selected node has no such slot, so it
        /// sticks when the shown list gets shorter and comes back into range by itself.</summary>
        public int SelectedSlot => SelectedNode?.Materials is { } materials && _selectedSlot < materials.Count
            ? _selectedSlot : 0;

        /// <summary>True while a Save's pass through the Hub is under way (between its Begin and Done/Failed) — the
        /// panel's buttons wait on this, so the bracket lives here rather than in a use case.</summary>
        public bool IsSaving { get; private set; }
        /// <summary>What a failed step reported; null otherwise, though a clean save's warnings (the clone's
        /// legacy-shader ones) sit in <see cref="Message"/>. Cleared on every new attempt or edit.</summary>
        public string Error { get; private set; }
        /// <summary>The note under the buttons — what a clean save carried, or what a change did or refused; cleared
        /// on every edit and new attempt.</summary>
        public string Message { get; private set; }

        /// <summary>True while a tint's pass through the Hub is under way — the panel's tint row waits on this, so
        /// the bracket lives here rather than in a use case.</summary>
        public bool IsTinting { get; private set; }

        /// <summary>What the last tint left behind: one <c>-&gt; slot colour: before -&gt; after</c> line per
        /// material it changed (written under each swatch), or empty for a recolour from scratch — the "tint some
        /// more" state the tint row reads. Reset to empty on every new prefab, the way the Hub resets its own on a
        /// new item. Kept between the tint's steps rather than only while <see cref="IsTinting"/>: the second step
        /// only runs once the user has looked at the before/after column, which takes however long they take.</summary>
        public IReadOnlyList<string> TintReport { get; private set; } = Array.Empty<string>();

        /// <summary>What has happened to each tool this show — a run lasts until the prefab changes,
        /// so the buttons sit greened from the first run until the next show or restart. Written only through
        /// <see cref="ToolFinished"/>; reads through <see cref="OutcomeOf"/>.</summary>
        private readonly Dictionary<PrefabTool, PrefabToolOutcome> _outcomes = new Dictionary<PrefabTool, PrefabToolOutcome>();
        /// <summary>Which tool is running right now, or null. Its button shows as a spinner while its own fix
        /// runs.</summary>
        public PrefabTool? RunningTool { get; private set; }
        /// <summary>What the tool's last finished run reported — null until it has run (or since the last
        /// show). What the panel greens or reddens a button with, and the text of its green one-liner;
        /// <see cref="ToolRuns"/> is the seen signal that lets an unchanged repeat of it repaint.</summary>
        public PrefabToolOutcome OutcomeOf(PrefabTool tool) => _outcomes.TryGetValue(tool, out var outcome) ? outcome : null;
        /// <summary>Counts the tools' finished runs — what lets an unchanged repeat (a second fix, the shader
        /// check) prompt a repaint even if nothing else moved.</summary>
        public int ToolRuns { get; private set; }

        /// <summary>The node the fields are pointed at — "" while nothing in the working folder is shown or
        /// nothing has been picked. Only Clear and a new prefab reset it.</summary>
        public string SelectedNodePath { get; private set; } = string.Empty;
        /// <summary>The node the fields are currently pointed at — the first node when the pointed path is
        /// missing, null while there's nothing to point at (no session, no prefab).</summary>
        public PrefabNodeDto SelectedNode => Draft?.Nodes?.FirstOrDefault(node => node.Path == SelectedNodePath)
                                             ?? Draft?.Nodes?.FirstOrDefault();
        /// <summary>The material at a path (returns null if not found).</summary>
        public PrefabMaterialDto MaterialAt(string path) =>
            path == null ? null : Draft?.Materials?.FirstOrDefault(material => material.Path == path);

        public PrefabEditStore() { }

        // Mutation surface — all called from the Unity main thread

        internal void Loaded(PrefabSnapshotDto snapshot)
        {
            bool sameSession = snapshot != null && PrefabPath == snapshot.PrefabPath;
            PrefabPath = snapshot?.PrefabPath;
            Saved = snapshot;
            Draft = snapshot;
            Error = null;
            Message = null;
            if (!sameSession)
            {
                TintReport = Array.Empty<string>();
                // A different prefab — the tools' runs and the mesh check are about the last one, so they
                // go. A re-Show of the same one (switching panels, restarting it) keeps them.
                _outcomes.Clear();
                Needs = PrefabNeeds.None;
                MetallicQuestions = Array.Empty<MetallicQuestion>();
                SelectedNodePath = string.Empty; // only a new prefab unpoints the fields; a re-Show keeps them pointed where they are
                _selectedSlot = 0;
            }
            Changed?.Invoke();
        }
        internal void Renamed(PrefabSnapshotDto snapshot, string message)
        {
            PrefabPath = snapshot.PrefabPath;
            Saved = snapshot;
            Draft = snapshot;
            Error = null;
            Message = message;
            Changed?.Invoke();
        }
        internal void LoadFailed(string prefabPath, string error)
        {
            PrefabPath = prefabPath;
            Saved = null;
            Draft = null;
            Error = error;
            Changed?.Invoke();
        }
        /// <summary>Nothing is shown (Clear).</summary>
        internal void Cleared()
        {
            if (PrefabPath == null && Error == null) return;
            PrefabPath = null;
            Saved = null;
            Draft = null;
            Error = null;
            Message = null;
            SelectedNodePath = string.Empty;
            _selectedSlot = 0;
            TintReport = Array.Empty<string>();
            _outcomes.Clear();
            Needs = PrefabNeeds.None;
            MetallicQuestions = Array.Empty<MetallicQuestion>();
            Changed?.Invoke();
        }
        /// <summary>The user picked a node — the fields switch to its values; "" picks the first.</summary>
        internal void NodeSelected(string path)
        {
            SelectedNodePath = path ?? string.Empty;
            _selectedSlot = 0;
            Changed?.Invoke();
        }
        /// <summary>The user picked a colour slot.</summary>
        internal void SlotSelected(int slot)
        {
            _selectedSlot = Math.Max(0, slot);
            Changed?.Invoke();
        }
        internal void Edited(PrefabSnapshotDto draft)
        {
            Draft = draft;
            Error = null;
            Message = null;
            Changed?.Invoke();
        }
        /// <summary>A material editor's read-back: both the saved side and <see cref="Draft"/> are replaced at
        /// once.</summary>
        internal void MaterialsListed(PrefabSnapshotDto saved, PrefabSnapshotDto draft)
        {
            Saved = saved;
            Draft = draft;
            Changed?.Invoke();
        }
        internal void EditFailed(string error)
        {
            Error = error;
            Changed?.Invoke();
        }
        internal void Noted(string message)
        {
            Message = message;
            Changed?.Invoke();
        }
        internal void Reverted()
        {
            Draft = Saved;
            Error = null;
            Message = null;
            Changed?.Invoke();
        }
        internal void BeginSaving()
        {
            IsSaving = true;
            Error = null;
            Message = null;
            Changed?.Invoke();
        }
        internal void SaveDone(PrefabSnapshotDto snapshot, string message)
        {
            IsSaving = false;
            Saved = snapshot;
            Draft = snapshot;
            Message = message;
            Changed?.Invoke();
        }
        internal void SaveFailed(string error)
        {
            IsSaving = false;
            Error = error;
            Changed?.Invoke();
        }

        internal void BeginTinting()
        {
            IsTinting = true;
            Error = null;
            Message = null;
            Changed?.Invoke();
        }
        /// <summary>A tint's done: the new state (what the prefab shows after, its edits discarded), and what it
        /// changed — one before/after line per material, or null when there was no left-over state to compare
        /// (a recolour from scratch).</summary>
        internal void Tinted(PrefabSnapshotDto snapshot, IReadOnlyList<string> report, string message)
        {
            IsTinting = false;
            Saved = snapshot;
            Draft = snapshot;
            TintReport = report ?? Array.Empty<string>();
            Message = message;
            Changed?.Invoke();
        }

        /// <summary>A tool's run under way — shown as its button's spinner. Drops the one earlier reading the
        /// panel holds for it, so the run's reading is the next to land (finished runs prompt repaint even
        /// when identical).</summary>
        internal void ToolStarted(PrefabTool tool)
        {
            RunningTool = tool;
            _outcomes.Remove(tool);
            Changed?.Invoke();
        }
        /// <summary>A tool's run done. A new <paramref name="snapshot"/> for the shown prefab re-baselines Saved,
        /// the way a done Save does — a null one, or one for another prefab, changes nothing.</summary>
        internal void ToolFinished(PrefabTool tool, PrefabToolOutcome outcome, PrefabSnapshotDto snapshot)
        {
            RunningTool = null;
            _outcomes[tool] = outcome;
            ToolRuns++;
            if (snapshot != null && snapshot.PrefabPath == PrefabPath)
            {
                Saved = snapshot;
                Draft = snapshot;
            }
            Changed?.Invoke();
        }

        /// <summary>The swatches the metallic check raised a question about, null kinds already filled from the
        /// swatch itself (Unity decides the default) — the pody reads them as its buttons.</summary>
        public IReadOnlyList<MetallicQuestion> MetallicQuestions { get; private set; } = Array.Empty<MetallicQuestion>();

        /// <summary>The check stopped to ask: these ones have no answer yet, which is what the pody is for.</summary>
        internal void MetallicAsked(IReadOnlyList<MetallicQuestion> questions)
        {
            MetallicQuestions = questions ?? Array.Empty<MetallicQuestion>();
            Changed?.Invoke();
        }

        /// <summary>One of the pody's buttons: the question from here on has a kind, so the check can say to
        /// its asker what was decided.</summary>
        internal void MetallicPicked(int index, MetallicQuestion question)
        {
            if (index < 0 || index >= MetallicQuestions.Count) return;
            var questions = MetallicQuestions.ToList();
            questions[index] = question;
            MetallicQuestions = questions;
            Changed?.Invoke();
        }

        /// <summary>The check carried on and said: the pody clears (any button off by then ignores the click).</summary>
        internal void MetallicAnswered()
        {
            if (MetallicQuestions.Count == 0) return;
            MetallicQuestions = Array.Empty<MetallicQuestion>();
            Changed?.Invoke();
        }

        public PrefabNeeds Needs { get; private set; } = PrefabNeeds.None;
        /// <summary>A report that may be for an older prefab than the one showing — only the shown one's lands,
        /// since a tool finishing can prompt one more read of the old prefab than another ToolFinished delivers.</summary>
        internal void Diagnosed(string prefabPath, PrefabNeeds needs)
        {
            if (prefabPath != PrefabPath) return;
            Needs = needs ?? PrefabNeeds.None;
            Changed?.Invoke();
        }
    }
}
