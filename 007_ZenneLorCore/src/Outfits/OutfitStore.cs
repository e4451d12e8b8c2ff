using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Outfits;

namespace VelvoVo.ZenneLor.Core.Outfits
{
    /// <summary>
    /// Holds the user's outfits so multiple parts of the app can read them and react to changes.
    /// </summary>
    public sealed class OutfitStore
    {
        public IReadOnlyList<EquippableGroupDto> Outfits { get; private set; } = Array.Empty<EquippableGroupDto>();

        public event Action Changed;

        internal void SetOutfits(IReadOnlyList<EquippableGroupDto> outfits)
        {
            Outfits = outfits ?? Array.Empty<EquippableGroupDto>();
            Changed?.Invoke();
        }

        /// <summary>
        /// Swaps in an updated copy of an existing outfit (matched by <see cref="EquippableGroupDto.id"/>)
        /// without touching anything else, so the list still reflects local modifications after an
        /// edit like <see cref="RenameOutfitUseCase"/> — which does not reload from the repository.
        /// </summary>
        internal void ReplaceOutfit(EquippableGroupDto outfit)
        {
            if (outfit == null || string.IsNullOrEmpty(outfit.id)) return;

            var next = new List<EquippableGroupDto>(Outfits.Count);
            var replaced = false;
            foreach (var existing in Outfits)
            {
                if (existing.id == outfit.id)
                {
                    next.Add(outfit);
                    replaced = true;
                }
                else
                {
                    next.Add(existing);
                }
            }

            if (!replaced) return;
            Outfits = next;
            Changed?.Invoke();
        }

        internal void RemoveOutfit(string outfitId)
        {
            if (string.IsNullOrEmpty(outfitId)) return;
            var next = new List<EquippableGroupDto>(Outfits.Count);
            foreach (var existing in Outfits)
            {
                if (existing.id != outfitId) next.Add(existing);
            }
            Outfits = next;
            Changed?.Invoke();
        }
    }
}
