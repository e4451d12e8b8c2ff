/*
 * Names the sources a preview can be drawn from.
 */
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.AssetLibrary;

public enum PreviewSource
{
    Registry,
    WorkingCopy,
    NewBundle
}
