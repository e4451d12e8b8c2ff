/*
 * Bends a neck. It reads the model, previews a bend at a trial vector with optional weights, turns
 * the preview to a new trial vector, ends it, and applies the bend to a prefab.
 */
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

public interface INeckBender {
    Result<NeckModelDto> Read();

    Result<bool> ShowPreview(NeckBendDto bend, AxisVec3 trial, bool showWeights);

    void TurnPreview(AxisVec3 trial);

    void EndPreview();

    Result<NeckBendResultDto> Apply(string prefabPath, NeckBendDto bend);
}
