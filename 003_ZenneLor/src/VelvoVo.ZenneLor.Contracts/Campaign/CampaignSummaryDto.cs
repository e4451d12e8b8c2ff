/*
 * A tree of campaign data. A campaign holds chapters, characters, locations, encounters and
 * post-processing entries. Encounters point at chapters by chapter_id and carry their own cast,
 * stage set and post-fx. Characters, locations and post-fx entries each hold nested lists and an
 * optional preset group, and nested CampaignItemDto entries point to items by item_id. Every list
 * is nullable, so readers must handle null as well as empty.
 */
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Campaign;

public sealed class CampaignSummaryDto {
    public string? id { get; init; }

    public string? name { get; init; }

    public string? icon_url { get; init; }

    public string? notes { get; init; }

    public IReadOnlyList<CampaignCharacterDto>? characters { get; init; }

    public IReadOnlyList<CampaignLocationDto>? locations { get; init; }

    public IReadOnlyList<EncounterDto>? encounters { get; init; }

    public IReadOnlyList<CampaignPostFxDto>? post_fx { get; init; }

    public IReadOnlyList<ChapterDto>? chapters { get; init; }
}

public sealed class ChapterDto {
    public string? id { get; init; }

    public string? name { get; init; }

    public string? description { get; init; }

    public string? notes { get; init; }
}

public sealed class EncounterDto {
    public string? id { get; init; }

    public string? name { get; init; }

    /// <summary>
    /// A string link to a ChapterDto id. Nothing in these types checks that the id exists.
    /// </summary>
    public string? chapter_id { get; init; }

    public string? description { get; init; }

    public string? notes { get; init; }

    public Outfits.EquippableGroupDto? default_quickload { get; init; }

    public IReadOnlyList<CampaignCharacterDto>? characters { get; init; }

    public IReadOnlyList<CampaignLocationDto>? stage_set { get; init; }

    public IReadOnlyList<CampaignPostFxDto>? post_fx { get; init; }

    /// <summary>
    /// Nullable, so an encounter may carry no clear index at all.
    /// </summary>
    public int? post_fx_clear_index { get; init; }
}

/// <summary>
/// Shares id, name and icon_url with the other campaign entries through ICampaignItem, so code that
/// needs only those fields can treat every kind alike.
/// </summary>
public sealed class CampaignCharacterDto : ICampaignItem {
    public string? id { get; init; }

    public string? name { get; init; }

    public string? icon_url { get; init; }

    public IReadOnlyList<CampaignItemDto>? person { get; init; }

    public IReadOnlyList<CampaignItemDto>? equipment { get; init; }

    public Outfits.EquippableGroupDto? preset { get; init; }
}

public sealed class CampaignLocationDto : ICampaignItem {
    public string? id { get; init; }

    public string? name { get; init; }

    public string? icon_url { get; init; }

    public IReadOnlyList<CampaignItemDto>? location { get; init; }

    public IReadOnlyList<CampaignItemDto>? effects { get; init; }

    public Outfits.EquippableGroupDto? preset { get; init; }
}

public sealed class CampaignItemDto : ICampaignItem {
    public string? id { get; init; }

    public string? name { get; init; }

    public string? icon_url { get; init; }

    /// <summary>
    /// id identifies this entry itself. item_id separately names the item it refers to.
    /// </summary>
    public string? item_id { get; init; }
}

public sealed class CampaignPostFxDto : ICampaignItem {
    public string? id { get; init; }

    public string? name { get; init; }

    public string? icon_url { get; init; }

    public IReadOnlyList<CampaignPostFxSettingDto>? settings { get; init; }

    public Outfits.EquippableGroupDto? preset { get; init; }
}

/// <summary>
/// Label and value are both stored as strings, whatever the setting holds.
/// </summary>
public sealed class CampaignPostFxSettingDto {
    public string? label { get; init; }

    public string? value { get; init; }
}
