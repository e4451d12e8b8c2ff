using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Models;

/// <summary>
/// Reading decoded textures into tile previews, their alpha channels and
/// packs.
/// </summary>
public interface IModelTextures
{
    /// <summary>
    /// A square preview of the texture, with its alpha channel on an opaque
    /// checker. Null when it cannot be read.
    /// </summary>
    Task<byte[]?> ThumbnailAsync(ModelTextureDto texture);

    /// <summary>
    /// The texture's alpha channel. Null when it cannot be read.
    /// </summary>
    Task<ModelAlphaGridDto?> AlphaAsync(ModelTextureDto texture);

    /// <summary>
    /// The texture as RGBA from bottom row to top, at the texture's own size.
    /// Null when it cannot be read.
    /// </summary>
    Task<byte[]?> PackAsync(ModelTextureDto texture);
}
