/*
 * Loads and saves the whole campaign list as one unit.
 */
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Campaign;

public interface ICampaignPreferences {
    IReadOnlyList<CampaignSummaryDto> GetCampaigns();
    void SaveCampaigns(IReadOnlyList<CampaignSummaryDto> campaigns);
}
