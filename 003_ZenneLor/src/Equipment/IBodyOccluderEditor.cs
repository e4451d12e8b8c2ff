/*
 * Edits a body occluder. It reads the model, previews cutouts with the region optionally shown,
 * ends the preview, then applies the cutouts and a record to a prefab path.
 */
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

public interface IBodyOccluderEditor {
    Result<OccluderModelDto> Read();

    Result<bool> ShowPreview(OccluderMeshDto cutouts, bool showRegion);

    void EndPreview();

    Result<OccluderResultDto> Apply(string prefabPath, OccluderMeshDto cutouts, OccluderRecordDto record);
}
