/*
 * Names two password-reset steps, Request (0) and Reset (1).
 */
namespace VelvoVo.ZenneLor.UI.Screens.ResetPassword
{
    public enum ResetPasswordStep
    {
        Request,
        Reset,
    }
}
