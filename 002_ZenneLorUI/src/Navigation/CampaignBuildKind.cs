namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    /// Selects which build type the unified <c>buildForCampaign</c> RPC
    /// creates. The UI calls <c>buildForCampaign(kind)</c> once and the
    /// engine populates the matching field on the campaign payload
    /// (characterBuild / stageSetBuild / postFxBuild).
    /// </summary>
    public enum CampaignBuildKind
    {
        Character = 0,
        StageSet = 1,
        PostFx = 2,
    }
}
