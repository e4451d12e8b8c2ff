using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    /// Remembers the user's last successful play request across navigation — the play menu
    /// routes through it, and screens that hand off to a play mode (the character builder's
    /// Play button) request through the same single slot.
    /// </summary>
    public sealed class PlayEntryIntent
    {
        /// <summary>The pending play request as one value — single slot, set and consumed once.</summary>
        public readonly struct PlayTarget
        {
            public SlotAspect? Category { get; init; }

            public bool AllSaves { get; init; }

            public string OutfitId { get; init; }
        }

        private PlayTarget? _pending;

        public void Request(SlotAspect? category, string outfitId, bool allSaves = false)
        {
            _pending = new PlayTarget { Category = category, OutfitId = outfitId, AllSaves = allSaves };
        }

        /// <summary>
        /// Consume-once read of the pending request; null when nothing was requested.
        /// </summary>
        public PlayTarget? Consume()
        {
            var consumed = _pending;
            _pending = null;
            return consumed;
        }
    }
}
