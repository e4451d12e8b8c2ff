/*
 * Declares the states an item's linked folder can be in.
 */
using VelvoVo.ZenneLor.Core.AssetLibrary;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

public enum ItemFolderState
{
    NotLinked,
    NoCheckout,
    Pulled,
    NotPulled,
    Missing
}
