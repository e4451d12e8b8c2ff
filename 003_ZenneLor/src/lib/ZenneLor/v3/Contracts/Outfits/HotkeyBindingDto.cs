using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.Contracts.Outfits
{
    // The wire shape for an outfit hotkey binding: which outfit, campaign or
    // campaign item, if any, the key loads, and at which scope. Every field is
    // independently nullable.
    public sealed class HotkeyBindingDto
    {
        public string outfit_id { get; init; }
        public string campaign_id { get; init; }
        public string campaign_item_id { get; init; }
        public SlotAspect? scope { get; init; }
    }
}
