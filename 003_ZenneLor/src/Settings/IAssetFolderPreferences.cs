namespace VelvoVo.ZenneLor.Contracts.Settings;

/// <summary>
/// Where this machine keeps asset work: the working folder it starts in, and
/// the source folder the build comes from, set once rather than searched for
/// on every start.
/// </summary>
public interface IAssetFolderPreferences
{
    string GetWorkingFolder();

    void SetWorkingFolder(string path);

    string GetSourceFolder();

    void SetSourceFolder(string path);

    /// <summary>Where this machine's model repository is cloned; empty when it is not wanted.</summary>
    string GetModelRoot();

    void SetModelRoot(string path);

    /// <summary>The DVC program to drive; empty until someone says which one they use.</summary>
    string GetDvcProgram();

    void SetDvcProgram(string path);
}
