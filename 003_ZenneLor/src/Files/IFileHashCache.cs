/*
 * Declares a store that saves a list of file hashes and loads it back.
 */
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Files;

public interface IFileHashCache
{
    IReadOnlyList<FileHashDto> Load();

    void Save(IReadOnlyList<FileHashDto> hashes);
}
