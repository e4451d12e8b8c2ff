/*
 * Controls an AR session. It covers playback lifecycle calls, choosing a camera, image source,
 * pipeline and body segmentation through the AR DTOs, reading camera names, and two tuning
 * setters.
 */
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.AR;

public interface IArSessionController {
    void Play();
    void Pause();
    void Resume();
    void Stop();
    void SelectCamera(int index);
    void SelectImageSource(ImageSourceTypeDto type);
    void SelectInferencePipeline(InferencePipelineDto pipeline);
    void SelectBodySegmentation(BodySegmentationDto segmentation);
    IReadOnlyList<string> GetAvailableInputCameraNames();
    void SetPoseSmoothingFactor(float value);
    void SetHairSegmentationEnabled(bool enabled);
}
