/*
 * Lists app screens; PreARScreens (9) and PostARScreens (90) are range bounds, so Build through
 * Campaign take values 10 to 18.
 */
namespace VelvoVo.ZenneLor.UI.Navigation
{
    public enum ScreenId
    {
        Login,
        ChangePassword,
        CreateAccount,
        EnterKey,
        ResetPassword,
        PreARScreens = 9,
        Build,
        SceneBuilder,
        CharacterBuilder,
        SetBuilder,
        PostEffectsBuilder,
        Play,
        Settings,
        Screenshots,
        Campaign,
        PostARScreens = 90
    }
}
