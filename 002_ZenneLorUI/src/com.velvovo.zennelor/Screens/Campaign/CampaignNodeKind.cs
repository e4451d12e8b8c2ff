/*
 * Kinds of campaign node: None, Campaign, three All groupings, then single-item kinds.
 */
namespace VelvoVo.ZenneLor.UI.Screens.Campaign
{
    public enum CampaignNodeKind
    {
        None,
        Campaign,
        AllCharacters,
        AllLocations,
        AllPostFx,
        Character,
        Location,
        Encounter,
        PostFx,
        Chapter,
    }
}
