using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Models;

/// <summary>
/// The model shown in the 3D preview, drawn so as to look like it does on
/// the avatar, with the slot's place and scale. Only one model is shown at a
/// time - starting a new one replaces the old.
/// </summary>
public interface IModelPreviewer
{
    /// <summary>
    /// Puts the model on, on the avatar, in the slot's own place and size.
    /// </summary>
    Task<Result<bool>> ShowAsync(string slotKey, ModelDto item);

    /// <summary>
    /// What is being shown, as a picture filling the icon's frame. Null when
    /// nothing is being shown.
    /// </summary>
    byte[]? RenderIcon();

    /// <summary>Takes the model off, and puts everything back as it was.</summary>
    void Clear();
}
