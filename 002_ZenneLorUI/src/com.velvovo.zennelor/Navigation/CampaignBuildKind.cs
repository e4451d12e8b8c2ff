/*
 * Names three campaign build kinds with explicit values 0 to 2.
 */
namespace VelvoVo.ZenneLor.UI.Navigation
{
    public enum CampaignBuildKind
    {
        Character = 0,
        StageSet = 1,
        PostFx = 2,
    }
}
