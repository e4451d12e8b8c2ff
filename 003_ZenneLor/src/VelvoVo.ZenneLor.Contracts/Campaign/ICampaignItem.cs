/*
 * Common identity and display fields shared by campaign entries.
 */
namespace VelvoVo.ZenneLor.Contracts.Campaign;

public interface ICampaignItem {
    string? id { get; }

    string? name { get; }

    string? icon_url { get; }
}
