/*
 * Numbers each screen: account screens take 0 to 4 and in-app screens take 10 to 18.
 */
namespace VelvoVo.ZenneLor.UI.Navigation
{
    public enum ScreenId
    {
        Login = 0,
        ChangePassword = 1,
        CreateAccount = 2,
        EnterKey = 3,
        ResetPassword = 4,

        /// <summary>
        /// PreARScreens (9) and PostARScreens (90) sit just outside the 10 to 18 range.
        /// </summary>
        PreARScreens = 9,

        Build = 10,
        SceneBuilder = 11,
        CharacterBuilder = 12,
        SetBuilder = 13,
        PostEffectsBuilder = 14,
        Play = 15,
        Settings = 16,
        Screenshots = 17,
        Campaign = 18,

        PostARScreens = 90
    }
}
