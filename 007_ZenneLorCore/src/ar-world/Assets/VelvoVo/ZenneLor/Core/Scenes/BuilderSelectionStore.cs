/*
 * Remembers the last slot recorded for each slot aspect, and which aspect was recorded most
 * recently. Writes go only through the internal Record and ClearAspect methods.
 */
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.Core.Scenes
{
    public sealed class BuilderSelectionStore
    {
        /// <summary>
        /// Defaults to World before anything is recorded, so it can name an aspect that has no
        /// stored slot.
        /// </summary>
        public SlotAspect LastAspect { get; private set; } = SlotAspect.World;

        public bool TryGetLastSlot(SlotAspect aspect, out Slot slot)
        {
            return _lastSlotByAspect.TryGetValue(aspect, out slot);
        }

        internal void Record(SlotAspect aspect, Slot slot)
        {
            LastAspect = aspect;
            _lastSlotByAspect[aspect] = slot;
        }

        /// <summary>
        /// Removes only that aspect's slot; LastAspect is left unchanged even when it names the
        /// cleared aspect.
        /// </summary>
        internal void ClearAspect(SlotAspect aspect)
        {
            _lastSlotByAspect.Remove(aspect);
        }

        readonly Dictionary<SlotAspect, Slot> _lastSlotByAspect = new Dictionary<SlotAspect, Slot>();
    }
}
