using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Campaign
{
    /// <summary>
    /// Panel persistence for the campaigns — a local cache of the account's
    /// GET /me/campaigns payload, which is also the presenter's offline stage
    /// source: a campaign run never has to touch the network. The API echoes
    /// id/name/icon_url into the dto so the campaign items resolve to local
    /// items without a fetch.
    /// </summary>
    public interface ICampaignPreferences
    {
        IReadOnlyList<CampaignSummaryDto> GetCampaigns();
        void SaveCampaigns(IReadOnlyList<CampaignSummaryDto> campaigns);
    }
}
