/*
 * Lists nine kinds of campaign content, from Character through Chapter.
 */
namespace VelvoVo.ZenneLor.UI.Screens.Campaign
{
    public enum CampaignEntity
    {
        Character,
        Location,
        Encounter,
        Person,
        Equipment,
        LocationPiece,
        Effect,
        PostFx,
        Chapter,
    }
}
