/*
 * Converts AR pose smoothing between a slider step and a factor from 0.70 to 0.95, and sends it to
 * the session controller or saved preferences. Previewing changes only the controller, and saving
 * changes only the preferences. ApplySaved reads the saved factor, snaps it to the nearest step,
 * writes it back if it moved, and applies it.
 */
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.AR;

public sealed class SetArTuningUseCase
{
    /// <summary>
    /// Eleven steps give ten intervals of 0.025, so the default step 7 maps to 0.70 + 7 × 0.025 =
    /// 0.875.
    /// </summary>
    public const int SmoothingStepCount = 11;
    public const int DefaultSmoothingStep = 7;

    const float MinSmoothingFactor = 0.70f;
    const float MaxSmoothingFactor = 0.95f;
    const float SnapTolerance = 0.0001f;

    readonly IArSessionController _controller;
    readonly IArTuningPreferences _preferences;
    readonly ILogger _logger;

    public SetArTuningUseCase(IArSessionController controller, IArTuningPreferences preferences, ILogger logger)
    {
        _controller = controller;
        _preferences = preferences;
        _logger = logger;
    }

    public int SavedSmoothingStep
    {
        get
        {
            var saved = _preferences.GetSmoothingFactor();
            return saved == null ? DefaultSmoothingStep : SmoothingStepOf(saved.Value);
        }
    }

    public void ApplySaved()
    {
        var factor = SmoothingFactorAt(SavedSmoothingStep);
        var saved = _preferences.GetSmoothingFactor();

        // When nothing is saved, the default factor is applied but not written to preferences.
        if (saved != null && System.Math.Abs(saved.Value - factor) > SnapTolerance)
        {
            _preferences.SetSmoothingFactor(factor);
            _logger.Log($"AR smoothing factor {saved.Value:F3} moved to the nearest step, {factor:F3}");
        }

        _controller.SetPoseSmoothingFactor(factor);
    }

    public void PreviewSmoothingStep(int step)
    {
        _controller.SetPoseSmoothingFactor(SmoothingFactorAt(step));
    }

    public void SaveSmoothingStep(int step)
    {
        var factor = SmoothingFactorAt(step);
        _preferences.SetSmoothingFactor(factor);
        _logger.Log($"AR smoothing factor saved: {factor:F3}");
    }

    public static float SmoothingFactorAt(int step)
    {
        // Clamping keeps the result between 0.70 and 0.95 whatever step the caller passes.
        return MinSmoothingFactor + ClampStep(step) * StepSize;
    }

    static float StepSize => (MaxSmoothingFactor - MinSmoothingFactor) / (SmoothingStepCount - 1);

    static int SmoothingStepOf(float factor)
    {
        // Example: a factor of 0.88 gives 0.18 / 0.025 = 7.2, which rounds to step 7.
        return ClampStep((int)System.Math.Round((factor - MinSmoothingFactor) / StepSize));
    }

    static int ClampStep(int step)
    {
        if (step < 0) return 0;
        if (step >= SmoothingStepCount) return SmoothingStepCount - 1;
        return step;
    }
}
