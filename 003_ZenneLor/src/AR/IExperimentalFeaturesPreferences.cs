/*
 * Holds an on/off flag for each experimental feature, keyed by the enum. Get returns a nullable
 * bool, so a feature can have no stored answer.
 */
namespace VelvoVo.ZenneLor.Contracts.AR;

public enum ExperimentalFeature {
    HairSegmentation,
    VideoUploads,
    ModelUploads,
}

public interface IExperimentalFeaturesPreferences {
    bool? Get(ExperimentalFeature feature);
    void Set(ExperimentalFeature feature, bool isOn);
}
