namespace VelvoVo.ZenneLor.UI.Screens.Campaign
{
    /// <summary>
    /// Tags the structural role of a node in the campaign tree. Drives
    /// label color + which context-menu options appear.
    /// </summary>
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
