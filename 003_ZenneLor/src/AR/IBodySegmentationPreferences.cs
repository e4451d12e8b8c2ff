/*
 * Reads and writes a body segmentation level, and a null read means no level is held.
 */
namespace VelvoVo.ZenneLor.Contracts.AR;

public interface IBodySegmentationPreferences {
    int? GetBodySegmentationLevel();
    void SetBodySegmentationLevel(int level);
}
