/*
 * Applies the same try-then-keep pattern to the inference pipeline. Preview applies the pipeline
 * to the running session and records it in the store. Save only writes it to the pipeline
 * preferences and does not touch the session.
 */
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.AR
{
    public sealed class SelectInferencePipelineUseCase
    {
        private readonly IArSessionController _controller;
        private readonly IPipelinePreferences _pipelinePreferences;
        private readonly ArSessionStore _arSessionStore;
        private readonly ILogger _logger;

        public SelectInferencePipelineUseCase(
            IArSessionController controller,
            IPipelinePreferences pipelinePreferences,
            ArSessionStore arSessionStore,
            ILogger logger)
        {
            _controller = controller;
            _pipelinePreferences = pipelinePreferences;
            _arSessionStore = arSessionStore;
            _logger = logger;
        }

        public void Preview(InferencePipelineDto pipeline)
        {
            // The controller is updated before the store, so store listeners see the pipeline only
            // after the session has taken it. If this call throws, the store stays unchanged.
            _controller.SelectInferencePipeline(pipeline);
            _arSessionStore.SetActivePipeline(pipeline);
            _logger.Log($"Pipeline preview: {pipeline}");
        }

        public void Save(InferencePipelineDto pipeline)
        {
            _pipelinePreferences.SetPipeline(pipeline);
            _logger.Log($"Pipeline saved: {pipeline}");
        }
    }
}
