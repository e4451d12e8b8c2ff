using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.Settings;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.App.Bootstrap.Screens
{
    /// <summary>
    /// Registers the Settings screen: General (control
    /// keypad) / Tab Guide pages; Settings → MORE TOOLS. Opening the screen
    /// restarts the active session with the selected detection camera — pausing camera
    /// streaming would leave the mobile preview pinned to the first frame. The EDIT MODE
    /// switch hides/reveals the builder's full studio toolbar. The left-click
    /// drag toggle inside the Control keypad makes LMB a click-drag look channel in the
    /// builder and play mode (viewer-like orbit/pan) — presenter-local.
    /// </summary>
    public static class SettingsScreenModule
    {
        public static void Register(GameContext ctx)
        {
            ctx.Router.Register(ScreenId.Settings, () =>
            {
                var view = new SettingsView(
                    ctx.Templates[ScreenId.Settings],
                    ctx.Chrome);
                // The presenter wires the view's viewer-model in its constructor.
                new SettingsPresenter(
                    view,
                    ctx.LanguageStore,
                    ctx.SetLanguageUseCase,
                    ctx.ChangePasswordUseCase,
                    ctx.LogoutUseCase,
                    ctx.Router,
                    ctx.Logger,
                    ctx.SelectCameraUseCase,
                    ctx.CameraPreferences,
                    ctx.SessionStore,
                    ctx.EditModeStore,
                    ctx.SetEditModeUseCase,
                    ctx.SetArTuningUseCase,
                    ctx.SelectBodySegmentationUseCase,
                    ctx.SetExperimentalFeaturesUseCase,
                    ctx.UpdateStore,
                    ctx.CheckForUpdateUseCase,
                    ctx.InstallUpdateUseCase,
                    ctx.SettingsEntry,
                    ctx.CreditsText);
                return view;
            });
        }
    }
}
