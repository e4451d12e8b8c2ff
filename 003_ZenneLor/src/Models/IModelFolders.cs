namespace VelvoVo.ZenneLor.Contracts.Models;

/// <summary>
/// Reads one model off the machine the avatar is running on - its file, and
/// the pictures alongside it. Null where there is nothing to read.
/// </summary>
public interface IModelFolders
{
    IModelFolder? Open(string modelPath);
}
