/*
 * Adds a factory for the Settings screen to the router; each run builds the view from its template
 * and chrome, constructs a presenter over it with the password, logout, camera, edit mode,
 * ArTuning and update dependencies plus the settings entry, and returns the view.
 */
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.Settings;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>Registers the Settings screen factory.</summary>
    public static class SettingsScreenModule
    {
        public static void Register(GameContext ctx)
        {
            ctx.Router.Register(ScreenId.Settings, () =>
            {
                var view = new SettingsView(ctx.Templates[ScreenId.Settings], ctx.Chrome);
                new SettingsPresenter(
                    view, ctx.ChangePasswordUseCase, ctx.LogoutUseCase, ctx.Router, ctx.Logger,
                    ctx.SelectCameraUseCase,
                    ctx.CameraPreferences, ctx.SessionStore, ctx.EditModeStore,
                    ctx.SetEditModeUseCase, ctx.SetArTuningUseCase, ctx.ArTuningPreferences,
                    ctx.UpdateStore, ctx.CheckForUpdateUseCase, ctx.InstallUpdateUseCase,
                    ctx.SettingsEntry);
                return view;
            });
        }
    }
}
