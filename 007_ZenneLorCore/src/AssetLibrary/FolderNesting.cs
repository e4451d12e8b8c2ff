/*
 * Names the model part states: Left, Some and All.
 */
namespace VelvoVo.ZenneLor.Core.AssetLibrary;

public enum ModelPartState
{
    Left,
    Some,
    All
}
