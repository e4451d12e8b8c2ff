/*
 * Names the four RGBA channels as separate values, in red, green, blue, alpha order.
 */
namespace VelvoVo.ZenneLor.Contracts.Models;

public enum ModelChannel
{
    Red,
    Green,
    Blue,
    Alpha
}
