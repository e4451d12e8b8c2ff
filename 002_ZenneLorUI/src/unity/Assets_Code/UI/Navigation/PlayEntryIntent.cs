using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    /// One-shot handoff from an outfit source (campaign history, or "everything equipped") into
    /// Play: which slot category to focus and which outfit to load. Mirrors the
    /// <see cref="BuilderEntryIntent"/> seam.
    /// </summary>
    public sealed class PlayEntryIntent
    {
        public readonly struct PlayTarget
        {
            public SlotAspect? Category { get; init; }
            public string OutfitId { get; init; }
        }

        private PlayTarget? _pending;

        public void Request(SlotAspect? category, string outfitId)
        {
            _pending = new PlayTarget { Category = category, OutfitId = outfitId };
        }

        public PlayTarget? Consume()
        {
            var target = _pending;
            _pending = null;
            return target;
        }
    }
}
