namespace VelvoVo.ZenneLor.Contracts.AR
{
    /// <summary>
    /// Mirror of MediaPipe's InferenceMode. Implementers map this to whatever
    /// their backend expects.
    /// </summary>
    public enum InferenceModeDto
    {
        CPU = 0,
        GPU
    }
}
