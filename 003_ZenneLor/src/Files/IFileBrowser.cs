namespace VelvoVo.ZenneLor.Contracts.Files;

/// <summary>
/// Picking a file, or a folder, off the machine the app is running on -
/// an uploaded bundle or a screenshot is filed up from disk. Null when
/// the pick is put off, or when there are no pickers, in which case
/// there is nothing to do about it.
/// </summary>
public interface IFileBrowser
{
    Task<string?> OpenSingleFileAsync(string title, string[] extensions);

    /// <summary>
    /// A file of any of the given kinds - an image here, a model or a video
    /// there - with a filter for what the platform can show it as. Empty kinds
    /// shows every file, without one.
    /// </summary>
    Task<string?> OpenSingleFileOfKindsAsync(
        string title,
        IReadOnlyList<FileKindDto> kinds);

    /// <summary>
    /// Asks where to put a file. Writes the bytes there unless the picker does
    /// the writing itself - Android's Storage Access Framework gives back a
    /// content URI, which is not a file System.IO can open.
    /// </summary>
    Task<string?> SaveFileAsync(
        string title,
        string defaultName,
        string? extension,
        byte[]? data);

    /// <summary>
    /// A folder to write into. With a start folder the picker opens on it.
    /// </summary>
    Task<string?> OpenFolderAsync(string title, string? startFolder);
}
