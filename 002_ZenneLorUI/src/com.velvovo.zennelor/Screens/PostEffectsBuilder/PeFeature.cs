/*
 * Lists six post-effect feature choices, Everything first and PostFx last.
 */
namespace VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder
{
    public enum PeFeature
    {
        Everything,
        Person,
        Gear,
        Location,
        Environment,
        PostFx
    }
}
