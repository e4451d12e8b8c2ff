namespace VelvoVo.ZenneLor.Contracts.Models;

/// <summary>
/// The files of one model, read off the machine the avatar is running on.
/// </summary>
public interface IModelFolder
{
    /// <summary>The model's file as it was read, for telling one from another.</summary>
    string ModelPath { get; }

    /// <summary>
    /// The images the file holds, in file order.
    /// </summary>
    IReadOnlyList<string> Images { get; }

    /// <summary>
    /// Where a texture a material names was found, in the form
    /// <see cref="Read"/> is asked for. Null where the file was not found.
    /// </summary>
    string? Find(string namedPath);

    /// <summary>
    /// Bytes of a file this folder holds. Only a path given by the model's
    /// own file or by <see cref="Find"/> is read; anything else is refused.
    /// </summary>
    byte[] Read(string path);
}
