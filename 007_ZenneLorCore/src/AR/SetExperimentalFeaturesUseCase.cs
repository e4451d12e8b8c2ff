/*
 * Reads and writes on/off choices for experimental AR features, treating any feature with nothing
 * stored as on. The only choice it pushes to the AR session controller is hair segmentation. Save
 * stores the value first and then reapplies the stored choices, so the session follows the stored
 * value and not the argument directly.
 */
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.AR;

public sealed class SetExperimentalFeaturesUseCase
{
    public const bool DefaultIsOn = true;

    readonly IArSessionController _controller;
    readonly IExperimentalFeaturesPreferences _preferences;
    readonly ILogger _logger;

    public SetExperimentalFeaturesUseCase(IArSessionController controller, IExperimentalFeaturesPreferences preferences, ILogger logger)
    {
        _controller = controller;
        _preferences = preferences;
        _logger = logger;
    }

    public bool IsOn(ExperimentalFeature feature)
    {
        return _preferences.Get(feature) ?? DefaultIsOn;
    }

    public void ApplySaved()
    {
        // With no controller, nothing is applied, but stored choices still take effect on a later
        // call.
        _controller?.SetHairSegmentationEnabled(IsOn(ExperimentalFeature.HairSegmentation));
    }

    public void Save(ExperimentalFeature feature, bool isOn)
    {
        _preferences.Set(feature, isOn);
        ApplySaved();
        _logger.Log($"Experimental feature {feature} saved: {(isOn ? "on" : "off")}");
    }
}
