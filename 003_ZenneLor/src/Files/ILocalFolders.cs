using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Files;

/// <summary>
/// The folders on the machine the app is running on.
/// </summary>
public interface ILocalFolders
{
    /// <summary>Where this machine keeps its work when nothing else is said.</summary>
    string DefaultWorkingFolder { get; }

    /// <summary>The asset repository the build comes from, wherever it is on this machine; null when it is not there at all.</summary>
    string? FindAssetRepository();

    bool Exists(string path);

    bool FileExists(string path);

    Result<bool> Create(string path);
}
