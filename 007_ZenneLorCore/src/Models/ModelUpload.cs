/*
 * Names the stages of a model upload, from closed through reading and choosing to creating.
 */
namespace VelvoVo.ZenneLor.Core.Models;

public enum ModelUploadStage
{
    Closed,
    Reading,
    Choosing,
    Creating
}
