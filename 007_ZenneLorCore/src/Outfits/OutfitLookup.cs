using System;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.Core.Outfits
{
    /// <summary>
    /// Finds saved outfits in <see cref="OutfitStore"/>.
    /// </summary>
    public static class OutfitLookup
    {
        /// <summary>
        /// Finds a saved outfit by name (trimmed, case-insensitive) and declared category
        /// together, so outfits of different categories may share a name.
        /// </summary>
        public static EquippableGroupDto FindByName(this OutfitStore store, string name, SlotAspect category)
        {
            if (store == null || string.IsNullOrWhiteSpace(name)) return null;
            var target = name.Trim();
            foreach (var outfit in store.Outfits)
            {
                if (string.IsNullOrEmpty(outfit.name)) continue;
                if (!string.Equals(outfit.name.Trim(), target, StringComparison.OrdinalIgnoreCase)) continue;
                if (OutfitContentReader.SavedCategory(outfit) != category) continue;
                return outfit;
            }
            return null;
        }

        public static EquippableGroupDto FindById(this OutfitStore store, string outfitId)
        {
            if (store == null || string.IsNullOrEmpty(outfitId)) return null;
            foreach (var outfit in store.Outfits)
            {
                if (outfit.id == outfitId) return outfit;
            }
            return null;
        }

        /// <summary>
        /// The saved outfit's category, or null if the outfit is not in the store.
        /// </summary>
        public static SlotAspect? CategoryOf(this OutfitStore store, string outfitId)
        {
            var outfit = store.FindById(outfitId);
            return outfit == null ? null : (SlotAspect?)OutfitContentReader.SavedCategory(outfit);
        }

        /// <summary>
        /// Whether the tracked draft outfit belongs to the category being saved: always for
        /// <see cref="SlotAspect.All"/> and <see cref="SlotAspect.Scene"/>, otherwise only
        /// when the stored outfit has that category.
        /// </summary>
        public static bool SaveLinksDraft(
            this OutfitStore store,
            string draftOutfitId,
            SlotAspect category)
        {
            if (category == SlotAspect.All || category == SlotAspect.Scene) return true;
            var stored = store.CategoryOf(draftOutfitId);
            return stored.HasValue && stored.Value == category;
        }

        /// <summary>
        /// The editor's default name for a new outfit: <c>FaeScape 1</c>, <c>FaeScape 2</c>, … in
        /// that category.
        /// </summary>
        public static string NextDefaultName(this OutfitStore store, SlotAspect category)
        {
            var stem = DefaultNamePrefix(category);
            var highest = 0;
            if (store != null)
            {
                foreach (var outfit in store.Outfits)
                {
                    if (OutfitContentReader.SavedCategory(outfit) != category) continue;
                    highest = Math.Max(highest, NumberAfter(outfit.name, stem));
                }
            }
            return $"{stem} {highest + 1}";
        }

        /// <summary>
        /// Aspect names are used as they are, except All, Set and Environment, which get display
        /// names.
        /// </summary>
        private static string DefaultNamePrefix(SlotAspect category) => category switch
        {
            SlotAspect.All => "FaeScape",
            SlotAspect.Set => "Stage Set",
            SlotAspect.Environment => "Effects",
            _ => category.ToString()
        };

        private static int NumberAfter(string name, string prefix)
        {
            var token = prefix + " ";
            if (string.IsNullOrEmpty(name) || !name.StartsWith(token, StringComparison.OrdinalIgnoreCase)) return 0;
            return int.TryParse(name.Substring(token.Length).Trim(), out var n) ? n : 0;
        }
    }
}
