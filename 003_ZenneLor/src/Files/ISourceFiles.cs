using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Files;

/// <summary>
/// The files of an editable copy of the app, and reading and writing them.
/// Absent where this machine has no copy at all, which says everything the
/// screens need to know about them.
/// </summary>
public interface ISourceFiles
{
    /// <summary>
    /// Every file under a folder.
    /// </summary>
    IReadOnlyList<string> ListFiles(string root);

    string ReadText(string path);

    byte[] ReadBytes(string path);

    Result<bool> Copy(string from, string to);

    Result<bool> Replace(string from, string to);

    string Md5Of(string path);

    /// <summary>A file's last change, to the second; empty when it cannot be read.</summary>
    string StampOf(string path);

    /// <summary>Whether a file with this identity is somewhere under a project's folder.</summary>
    bool ProjectHasAsset(string destination, string guid);

    /// <summary>Brings a newly-made bundle's files into the project the bundle is about.</summary>
    void ImportCopies(string folder);

    /// <summary>Deletes a folder recursively, for an asset folder DVC no longer has.</summary>
    Result<int> DeleteFolder(string folder);

    /// <summary>Moves a file or a whole folder onto another path.</summary>
    Result<bool> Move(string from, string to);
}
