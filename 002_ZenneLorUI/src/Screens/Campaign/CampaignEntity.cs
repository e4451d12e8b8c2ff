namespace VelvoVo.ZenneLor.UI.Screens.Campaign
{
    /// <summary>
    /// Identifies which sub-entity to load when the unified
    /// <c>loadSavedForCampaign</c> RPC is fired. Drives Garvolin's switch on
    /// the engine side.
    /// </summary>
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
