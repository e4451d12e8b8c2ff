/*
 * Declares the three results of searching for a source: found, not found or ambiguous.
 */
namespace VelvoVo.ZenneLor.Core.AssetEditing;

public enum SourceSearchOutcome
{
    Found,
    NotFound,
    Ambiguous
}
