namespace VelvoVo.ZenneLor.Contracts.AR
{
    /// <summary>
    /// Panel persistence for the chosen inference pipeline. Null from the
    /// getter when unset — the host then falls back to its own current
    /// default, and that is what gets persisted.
    /// </summary>
    public interface IPipelinePreferences
    {
        InferencePipelineDto? GetPipeline();
        void SetPipeline(InferencePipelineDto pipeline);
    }
}
