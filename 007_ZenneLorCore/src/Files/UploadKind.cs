/*
 * Classifies an upload as an image, a video, a model or unsupported.
 */
namespace VelvoVo.ZenneLor.Core.Files;

public enum UploadKind
{
    Unsupported,
    Image,
    Video,
    Model
}
