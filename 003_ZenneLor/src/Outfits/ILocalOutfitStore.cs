using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Outfits;

/// <summary>
/// Outfits kept on this machine. The list itself is not synced between
/// machines.
/// </summary>
public interface ILocalOutfitStore
{
    Task<Result<bool>> IsImportedAsync();

    /// <summary>
    /// Returns how many outfits were taken in. Importing twice would put
    /// every outfit in twice, so a store that already has some
    /// refuses instead.
    /// </summary>
    Task<Result<int>> ImportAsync(IReadOnlyList<ImportedOutfitDto> outfits);

    /// <summary>
    /// Takes in the starter outfits among them, by their own ids, so a
    /// second copy of the same set never goes in. Returns how many
    /// were taken in.
    /// </summary>
    Task<Result<int>> AddStartersAsync(IStarterOutfitSource starters);
}
