using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Campaign
{
    /// <summary>
    /// One entry from GET /me/campaigns — an entire campaign, with every track
    /// (characters, locations, post-FX) and every chapter folded in. The app pulls
    /// this on launch, saves it locally, and hands it to the AR Campaign Presenter,
    /// which switches it at scene boundaries; nothing after launch needs the network.
    ///
    /// During editing (PUT /me/campaigns/{id}) stage identity is <c>id</c> plus either
    /// one of the curated picks (<c>item_id</c>) or the name+icon_url recorded on
    /// the StageElement (matched against the account's published items).
    /// </summary>
    public sealed class CampaignSummaryDto
    {
        public string id { get; init; }
        public string name { get; init; }
        public string icon_url { get; init; }
        public string notes { get; init; }

        // Cross-chapter defaults; reordered and edited by PUT /me/campaigns/{id}.
        public IReadOnlyList<CampaignCharacterDto> characters { get; init; }
        public IReadOnlyList<CampaignLocationDto> locations { get; init; }
        public IReadOnlyList<EncounterDto> encounters { get; init; }
        public IReadOnlyList<CampaignPostFxDto> post_fx { get; init; }

        // The spine — the campaign's chapters.
        public IReadOnlyList<ChapterDto> chapters { get; init; }
    }

    public sealed class ChapterDto
    {
        public string id { get; init; }
        public string name { get; init; }
        public string description { get; init; }
        public string notes { get; init; }
    }

    public sealed class EncounterDto
    {
        public string id { get; init; }
        public string name { get; init; }
        public string chapter_id { get; init; }
        public string description { get; init; }
        public string notes { get; init; }
        public VelvoVo.ZenneLor.Contracts.Outfits.EquippableGroupDto default_quickload { get; init; }

        public IReadOnlyList<CampaignCharacterDto> characters { get; init; }
        public IReadOnlyList<CampaignLocationDto> stage_set { get; init; }
        public IReadOnlyList<CampaignPostFxDto> post_fx { get; init; }

        // Index of the post-FX this encounter resets to; null/-1 = no reset.
        public int? post_fx_clear_index { get; init; }
    }

    public interface ICampaignItem
    {
        string id { get; }
        string name { get; }
        string icon_url { get; }
    }

    public sealed class CampaignCharacterDto : ICampaignItem
    {
        public string id { get; init; }
        public string name { get; init; }
        public string icon_url { get; init; }
        public IReadOnlyList<CampaignItemDto> person { get; init; }
        public IReadOnlyList<CampaignItemDto> equipment { get; init; }
        public VelvoVo.ZenneLor.Contracts.Outfits.EquippableGroupDto preset { get; init; }
    }

    public sealed class CampaignLocationDto : ICampaignItem
    {
        public string id { get; init; }
        public string name { get; init; }
        public string icon_url { get; init; }
        public IReadOnlyList<CampaignItemDto> location { get; init; }
        public IReadOnlyList<CampaignItemDto> effects { get; init; }
        public VelvoVo.ZenneLor.Contracts.Outfits.EquippableGroupDto preset { get; init; }
    }

    public sealed class CampaignItemDto : ICampaignItem
    {
        public string id { get; init; }
        public string name { get; init; }
        public string icon_url { get; init; }
        public string item_id { get; init; }
    }

    public sealed class CampaignPostFxDto : ICampaignItem
    {
        public string id { get; init; }
        public string name { get; init; }
        public string icon_url { get; init; }
        public IReadOnlyList<CampaignPostFxSettingDto> settings { get; init; }
        public VelvoVo.ZenneLor.Contracts.Outfits.EquippableGroupDto preset { get; init; }
    }

    public sealed class CampaignPostFxSettingDto
    {
        public string label { get; init; }
        public string value { get; init; }
    }
}
