using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Slots;
using System;
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Core.Equipment
{
    /// <summary>Session-only (in-memory) record of which item is equipped in which slot / index.
    /// One item id per (slotKey, index); the id list is the source of truth for count. Database
    /// metadata remains the source of truth for the item itself — only the (slot, index) → id
    /// mapping is held here.
    /// Subscribe to Changed to refresh UI when the set mutates.</summary>
    public sealed class EquipmentStore
    {
        private static readonly IReadOnlyList<string> EmptyIds = Array.Empty<string>();

        private readonly Dictionary<string, List<string>> _slotToItemIds =
            new Dictionary<string, List<string>>();

        // Per-(slot, index) additional transform delta applied on top of the catalogue default.
        // Populated alongside _slotToItemIds in SetAt / RemoveAt; resets to identity when a
        // slot's item changes. Session-only — does NOT persist to the catalogue row.
        private readonly Dictionary<string, List<TransformDelta>> _slotToTransforms =
            new Dictionary<string, List<TransformDelta>>();

        // Per-(slot, index) colour state. Inner list is indexed by the item's colorable index
        // (0..N-1); a null entry means "use the asset's baked original". Populated alongside
        // the others in SetAt / RemoveAt.
        private readonly Dictionary<string, List<List<Rgba?>>> _slotToColors =
            new Dictionary<string, List<List<Rgba?>>>();

        // Per-(slot, index) hair-occluder choice. One entry per occupied subslot, parallel to
        // _slotToItemIds / _slotToTransforms / _slotToColors: SetAt / RemoveAt grow and trim it,
        // and equipping into a (slot, index) resets the entry to null, so a freshly equipped
        // subslot starts with no override.
        private readonly Dictionary<string, List<HairOccluderSettingsDto>> _slotToHairOccluders =
            new Dictionary<string, List<HairOccluderSettingsDto>>();

        public event Action? Changed;

        /// <summary>Item ids currently equipped in the given kebab-case slot, in index order.</summary>
        public IReadOnlyList<string> GetEquipped(string slotKey)
        {
            if (!_slotToItemIds.TryGetValue(slotKey, out var list)) return EmptyIds;
            return list;
        }

        /// <summary>Total equipped across the given slots. Used for the front-page "X equipped"
        /// counter without needing the caller to materialise slots first.</summary>
        public int CountEquipped(IEnumerable<Slot> slots)
        {
            var n = 0;
            foreach (var slot in slots) n += GetEquipped(SlotRegistry.Kebab(slot)).Count;
            return n;
        }

        /// <summary>Transform delta for the given (slot, index), or identity if no override has
        /// been set (never mounted, or freshly equipped this session).</summary>
        public TransformDelta GetTransform(string slotKey, int index)
        {
            if (!_slotToTransforms.TryGetValue(slotKey, out var list)) return TransformDelta.Identity;
            if (index < 0 || index >= list.Count) return TransformDelta.Identity;
            return list[index];
        }

        /// <summary>Per-(slot, index) colour list — one entry per colorable. Any null entry means
        /// "use the asset's baked colour". Returns an empty list when the subslot has no
        /// tracked colours (not equipped this session); callers should treat that as "use
        /// the original for every colorable".</summary>
        public IReadOnlyList<Rgba?> GetColors(string slotKey, int index)
        {
            if (!_slotToColors.TryGetValue(slotKey, out var list)) return Array.Empty<Rgba?>();
            if (index < 0 || index >= list.Count) return Array.Empty<Rgba?>();
            return list[index];
        }

        /// <summary>The (slot, index) subslot's hair-occluder choice for the session. Null
        /// means no choice has been recorded for the subslot (or it is not tracked).</summary>
        public HairOccluderSettingsDto? GetHairOccluder(string slotKey, int index)
        {
            if (!_slotToHairOccluders.TryGetValue(slotKey, out var list)) return null;
            if (index < 0 || index >= list.Count) return null;
            return list[index];
        }

        internal void SetAt(string slotKey, int index, string itemId)
        {
            var ids = GetOrCreateIds(slotKey);
            var deltas = GetOrCreateTransforms(slotKey);
            var colors = GetOrCreateColors(slotKey);
            var occluders = GetOrCreateHairOccluders(slotKey);
            if (index < 0 || index > ids.Count)
                throw new ArgumentOutOfRangeException(
                    nameof(index),
                    $"Subslot index {index} out of range for slot '{slotKey}' (count={ids.Count}).");

            if (index == ids.Count)
            {
                ids.Add(itemId);
                deltas.Add(TransformDelta.Identity);
                colors.Add(new List<Rgba?>());
                occluders.Add(null);
            }
            else
            {
                ids[index] = itemId;
                // New item in this subslot — any in-progress transform / colour edits on the
                // old item don't carry over.
                deltas[index] = TransformDelta.Identity;
                colors[index] = new List<Rgba?>();
                occluders[index] = null;
            }
            Changed?.Invoke();
        }

        internal void RemoveAt(string slotKey, int index)
        {
            if (!_slotToItemIds.TryGetValue(slotKey, out var list)) return;
            if (index < 0 || index >= list.Count) return;
            list.RemoveAt(index);
            // Keep the delta list parallel — on the off-chance a remove ran before SetAt
            // populated the list, the guard prevents an index-desync exception.
            if (_slotToTransforms.TryGetValue(slotKey, out var deltas) && index < deltas.Count)
                deltas.RemoveAt(index);
            if (_slotToColors.TryGetValue(slotKey, out var colors) && index < colors.Count)
                colors.RemoveAt(index);
            if (_slotToHairOccluders.TryGetValue(slotKey, out var occluders) && index < occluders.Count)
                occluders.RemoveAt(index);
            Changed?.Invoke();
        }

        /// <summary>Records a per-(slot, index) additional transform; called by
        /// <c>SetSubslotTransformUseCase</c>. No-op when (slot, index) has no tracked
        /// subslot.</summary>
        internal void SetTransform(string slotKey, int index, TransformDelta delta)
        {
            if (!_slotToTransforms.TryGetValue(slotKey, out var list)) return;
            if (index < 0 || index >= list.Count) return;
            list[index] = delta;
            Changed?.Invoke();
        }

        /// <summary>Records a per-(slot, index) hair-occluder choice; called by
        /// <c>SetSubslotHairOccluderUseCase</c>. No-op when (slot, index) has no tracked
        /// subslot.</summary>
        internal void SetHairOccluder(string slotKey, int index, HairOccluderSettingsDto settings)
        {
            if (!_slotToHairOccluders.TryGetValue(slotKey, out var list)) return;
            if (index < 0 || index >= list.Count) return;
            list[index] = settings;
            Changed?.Invoke();
        }

        /// <summary>Records one subslot's colour slot. Called by
        /// <c>SetSubslotColorUseCase</c>. Grows the inner list to cover
        /// <paramref name="colorIndex"/> with null padding so a single-slot edit doesn't
        /// require the caller to know the asset's full colorable count. No-op when
        /// (slot, index) has no tracked subslot.</summary>
        internal void SetColor(string slotKey, int index, int colorIndex, Rgba color)
        {
            if (!_slotToColors.TryGetValue(slotKey, out var outer)) return;
            if (index < 0 || index >= outer.Count) return;
            if (colorIndex < 0) return;
            var inner = outer[index];
            while (inner.Count <= colorIndex) inner.Add(null);
            inner[colorIndex] = color;
            Changed?.Invoke();
        }

        internal void ClearAll()
        {
            _slotToItemIds.Clear();
            _slotToTransforms.Clear();
            _slotToColors.Clear();
            _slotToHairOccluders.Clear();
            Changed?.Invoke();
        }

        private List<string> GetOrCreateIds(string slotKey)
        {
            if (!_slotToItemIds.TryGetValue(slotKey, out var list))
            {
                list = new List<string>();
                _slotToItemIds[slotKey] = list;
            }
            return list;
        }

        private List<TransformDelta> GetOrCreateTransforms(string slotKey)
        {
            if (!_slotToTransforms.TryGetValue(slotKey, out var list))
            {
                list = new List<TransformDelta>();
                _slotToTransforms[slotKey] = list;
            }
            return list;
        }

        private List<List<Rgba?>> GetOrCreateColors(string slotKey)
        {
            if (!_slotToColors.TryGetValue(slotKey, out var list))
            {
                list = new List<List<Rgba?>>();
                _slotToColors[slotKey] = list;
            }
            return list;
        }

        private List<HairOccluderSettingsDto> GetOrCreateHairOccluders(string slotKey)
        {
            if (!_slotToHairOccluders.TryGetValue(slotKey, out var list))
            {
                list = new List<HairOccluderSettingsDto>();
                _slotToHairOccluders[slotKey] = list;
            }
            return list;
        }
    }
}
