/*
 * Holds the current user's equippable groups as a read-only list that is swapped for a new one
 * rather than edited in place, and raises Changed after each swap so subscribers can redraw. Only
 * this assembly writes it: SetOutfits loads the whole list, ReplaceOutfit swaps records matched by
 * id, and RemoveOutfit filters by id. OutfitLookup adds extension methods that scan the list
 * linearly, by id or by trimmed, case-insensitive name plus saved category.
 */
using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.PostEffects;
using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.Core.Outfits
{
    /// <summary>
    /// The loaded equippable groups for the current user. Populated by <see cref="LoadOutfitsUseCase"/>.
    /// </summary>
    public sealed class OutfitStore
    {
        public IReadOnlyList<EquippableGroupDto> Outfits { get; private set; } = Array.Empty<EquippableGroupDto>();

        public event Action Changed;

        internal void SetOutfits(IReadOnlyList<EquippableGroupDto> outfits)
        {
            // A null list becomes an empty array so readers of Outfits never see null; Changed
            // still fires.
            Outfits = outfits ?? (IReadOnlyList<EquippableGroupDto>)Array.Empty<EquippableGroupDto>();
            Changed?.Invoke();
        }

        // Swaps one outfit's record (rename). No-op when the id isn't loaded.
        internal void ReplaceOutfit(EquippableGroupDto outfit)
        {
            if (outfit == null || string.IsNullOrEmpty(outfit.id))
            {
                return;
            }

            // Rebuilt as a fresh list rather than mutated in place.
            var next = new List<EquippableGroupDto>(Outfits.Count);
            bool found = false;
            foreach (EquippableGroupDto o in Outfits)
            {
                // Every entry sharing the id is replaced, so duplicates in the list all take the
                // new record.
                if (o.id == outfit.id)
                {
                    next.Add(outfit);
                    found = true;
                }
                else
                {
                    next.Add(o);
                }
            }

            // When no id matches, Outfits keeps its old reference and Changed is not raised.
            if (!found)
            {
                return;
            }

            Outfits = next;
            Changed?.Invoke();
        }

        // Drops one outfit (after a successful delete). Changed fires even when the id wasn't
        // loaded, so the views redraw regardless.
        internal void RemoveOutfit(string outfitId)
        {
            if (string.IsNullOrEmpty(outfitId))
            {
                return;
            }

            var next = new List<EquippableGroupDto>(Outfits.Count);
            foreach (EquippableGroupDto o in Outfits)
            {
                // All entries with that id are dropped; for example, ids a, b, a with outfitId a
                // leave just b.
                if (o.id != outfitId)
                {
                    next.Add(o);
                }
            }

            Outfits = next;
            Changed?.Invoke();
        }
    }

    /// <summary>Name and id lookup over a loaded <see cref="OutfitStore"/>.</summary>
    public static class OutfitLookup
    {
        public static EquippableGroupDto FindByName(this OutfitStore store, string name, SlotAspect category)
        {
            if (store == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            string trimmed = name.Trim();
            foreach (EquippableGroupDto outfit in store.Outfits)
            {
                // Names are trimmed and compared ignoring case, so " Red " matches "red"; entries
                // with no name are skipped.
                if (string.IsNullOrEmpty(outfit.name) || !string.Equals(outfit.name.Trim(), trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The first name match whose saved category equals the requested one wins; a
                // same-named outfit in another category is passed over.
                if (OutfitContentReader.SavedCategory(outfit) == category)
                {
                    return outfit;
                }
            }

            return null;
        }

        public static EquippableGroupDto FindById(this OutfitStore store, string outfitId)
        {
            if (store == null || string.IsNullOrEmpty(outfitId))
            {
                return null;
            }

            foreach (EquippableGroupDto outfit in store.Outfits)
            {
                // Exact, case-sensitive id comparison; the first hit is returned.
                if (outfit.id == outfitId)
                {
                    return outfit;
                }
            }

            return null;
        }
    }
}
