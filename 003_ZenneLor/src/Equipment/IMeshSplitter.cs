/*
 * Lists mesh parts by string id and reads a part's surface. It previews a split in given colours,
 * ends that preview, and applies the split to a prefab.
 */
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

public interface IMeshSplitter {
    IReadOnlyList<MeshPartDto> ListParts();
    Result<MeshSurfaceDto> ReadSurface(string partId, bool allTextures);
    Result<bool> ShowSplit(string partId, MeshSplitDto split, IReadOnlyList<Rgba> colours);
    void EndPreview();
    Result<MeshSplitResultDto> Apply(string partId, string prefabPath, MeshSplitDto split);
}
