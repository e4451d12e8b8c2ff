namespace VelvoVo.ZenneLor.Contracts.Files;

/// <summary>
/// Keeps shop item thumbnails on disk keyed by the image's content hash,
/// so the same pixels fetched from two URLs land in one file.
/// </summary>
public interface IThumbnailStore
{
    /// <summary>
    /// Saves the PNG and returns a file:// URL the avatar screen's
    /// image loader can read. Null when the platform has no cache folder.
    /// </summary>
    string? Save(byte[] png, string? keyHint = null);
}
