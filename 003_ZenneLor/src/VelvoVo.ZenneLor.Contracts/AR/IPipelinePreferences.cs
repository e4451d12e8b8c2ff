/*
 * Reads and writes the stored inference pipeline choice. Reads may yield null.
 */
namespace VelvoVo.ZenneLor.Contracts.AR;

public interface IPipelinePreferences {
    InferencePipelineDto? GetPipeline();
    void SetPipeline(InferencePipelineDto pipeline);
}
