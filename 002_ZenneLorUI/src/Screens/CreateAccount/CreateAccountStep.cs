/*
 * Names two account-creation steps, Form (0) and Confirm (1).
 */
namespace VelvoVo.ZenneLor.UI.Screens.CreateAccount
{
    public enum CreateAccountStep
    {
        Form,
        Confirm,
    }
}
