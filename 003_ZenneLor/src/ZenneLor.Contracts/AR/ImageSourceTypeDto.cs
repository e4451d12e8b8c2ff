namespace VelvoVo.ZenneLor.Contracts.AR
{
    /// <summary>
    /// Mirror of MediaPipe's ImageSourceType enum. Kept as a separate type so the
    /// contracts project stays free of any MediaPipe dependency.
    /// </summary>
    public enum ImageSourceTypeDto
    {
        WebCamera = 0,
        Image,
        Video
    }
}
