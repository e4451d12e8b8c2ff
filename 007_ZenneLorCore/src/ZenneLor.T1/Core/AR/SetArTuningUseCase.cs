/*
 * Pairs a preview and a save method for each of two tuning values, the pose smoothing factor and
 * the body material threshold. Neither path touches ArSessionStore, so its Changed event never
 * reports tuning changes. Values are passed through without range checks, and only saves are
 * logged.
 */
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.AR
{
    /// <summary>
    /// AR 調整値のプレビュー/保存を行う。プレビューは再生中のセッションへ即時反映するのみ、保存は永続化のみを行う。
    /// </summary>
    public sealed class SetArTuningUseCase
    {
        private readonly IArSessionController _controller;
        private readonly IArTuningPreferences _preferences;
        private readonly ILogger _logger;

        public SetArTuningUseCase(
            IArSessionController controller, IArTuningPreferences preferences, ILogger logger)
        {
            _controller = controller;
            _preferences = preferences;
            _logger = logger;
        }

        public void PreviewSmoothingFactor(float value)
        {
            _controller.SetPoseSmoothingFactor(value);
        }

        public void SaveSmoothingFactor(float value)
        {
            _preferences.SetSmoothingFactor(value);
            // F2 affects only the log text; for example, 0.4567 logs as 0.46 while the full value
            // is saved.
            _logger.Log($"AR smoothing factor saved: {value:F2}");
        }

        public void PreviewBodyMaterialThreshold(float value)
        {
            _controller.SetBodyMaterialThreshold(value);
        }

        public void SaveBodyMaterialThreshold(float value)
        {
            _preferences.SetBodyMaterialThreshold(value);
            _logger.Log($"AR body material threshold saved: {value:F2}");
        }
    }
}
