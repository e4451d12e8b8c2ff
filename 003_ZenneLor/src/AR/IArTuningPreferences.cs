/*
 * Stores a smoothing factor, and the nullable getter can report that no value is stored.
 */
namespace VelvoVo.ZenneLor.Contracts.AR;

public interface IArTuningPreferences {
    float? GetSmoothingFactor();
    void SetSmoothingFactor(float value);
}
